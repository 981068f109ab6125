using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The manifest file's content: plain lines of "key = value", e.g.
///   version = 1.9
/// Deliberately not JSON - a few fields need no parser machinery, and a one-line-per-field file
/// is the easiest thing to get right by hand. Lines starting with '#' are comments.
/// </summary>
public class UpdateInfo
{
    /// <summary>Raw key/value pairs as read - keys lower-cased, values as written.</summary>
    public Dictionary<string, string> values = new Dictionary<string, string>();

    public string version = "";
    public string url = "";
    public string notes = "";

    /// <summary>
    /// True when the manifest parsed and its version means something - the only field that must exist.
    /// </summary>
    public bool IsUsable()
    {
        return VersionCompare.IsValid(version);
    }

    /// <summary>
    /// Parses manifest text. Never throws - unknown keys land in `values` and are ignored by callers.
    /// </summary>
    public static UpdateInfo Parse(string text)
    {
        UpdateInfo info = new UpdateInfo();
        if (string.IsNullOrEmpty(text)) return info;

        // Normalizes CRLF and lone CR so files saved on any platform split into the same lines.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            int eq = line.IndexOf('=');
            // eq <= 0 skips lines with no '=' and lines that start with '=', which have no key.
            if (eq <= 0) continue;

            string key = line.Substring(0, eq).Trim().ToLowerInvariant();
            // Only the first '=' splits, so a value may itself contain '=' (e.g. a url query).
            string value = line.Substring(eq + 1).Trim();
            if (key.Length == 0) continue;

            // Last occurrence wins - lets a hand-edited file override an earlier line simply.
            info.values[key] = value;
        }

        info.version = Get(info.values, "version");
        info.url = Get(info.values, "url");
        info.notes = Get(info.values, "notes");
        return info;
    }

    static string Get(Dictionary<string, string> map, string key)
    {
        string v;
        // Missing keys come back as "" rather than null, so callers can use IsNullOrEmpty alike.
        return map.TryGetValue(key, out v) ? v : "";
    }
}

/// <summary>
/// Numeric dot-version comparison: "1.9" vs "1.10" as numbers per part, deliberately NOT string
/// comparison (which would call "1.9" NEWER). A leading "v" is optional and ignored; missing parts
/// count as zero, so "1.9" == "1.9.0".
/// Unparseable versions compare as equal - a broken manifest must never look like an update.
/// </summary>
public static class VersionCompare
{
    /// <summary>
    /// Returns 1 if a > b, -1 if a < b, 0 if equal (or either is unusable - treated as equal).
    /// </summary>
    public static int Compare(string a, string b)
    {
        int[] pa = Parse(a);
        int[] pb = Parse(b);
        // Either side unparseable gives 0, which makes IsNewer false.
        if (pa == null || pb == null) return 0;

        // Shorter version is padded with zeros, so "1.9" and "1.9.0" compare equal.
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int va = i < pa.Length ? pa[i] : 0;
            int vb = i < pb.Length ? pb[i] : 0;
            if (va > vb) return 1;
            if (va < vb) return -1;
        }
        return 0;
    }

    /// <summary>
    /// True when `remote` is a strictly newer version than `local`.
    /// </summary>
    public static bool IsNewer(string remote, string local)
    {
        return Compare(remote, local) > 0;
    }

    /// <summary>
    /// True when the string is a usable dot-version (a leading "v" allowed, digits separated by dots).
    /// </summary>
    public static bool IsValid(string v)
    {
        return Parse(v) != null;
    }

    /// <summary>
    /// Parses "1.9"/"v1.9.1" into [1,9]/[1,9,1]; null when unusable.
    /// </summary>
    public static int[] Parse(string version)
    {
        if (string.IsNullOrEmpty(version)) return null;

        string v = version.Trim();
        if (v.Length == 0) return null;

        // Optional single leading "v"/"V".
        if (v[0] == 'v' || v[0] == 'V') v = v.Substring(1);

        // Strip a pre-release/build tail ("-beta", "+sha1") - "1.9.2-beta" still ranks as 1.9.2.
        int cut = v.Length;
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            if (!(c == '.' || (c >= '0' && c <= '9'))) { cut = i; break; }
        }
        v = v.Substring(0, cut);
        // A string with no leading digits, like "beta", is unusable.
        if (v.Length == 0) return null;

        string[] bits = v.Split('.');
        int[] nums = new int[bits.Length];
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i].Length == 0) return null;           // ".5" / "5." / "5..5" reject
            int n;
            // NumberStyles.None rejects signs and whitespace; values beyond int range fail
            // TryParse and reject the version.
            if (!int.TryParse(bits[i], NumberStyles.None, CultureInfo.InvariantCulture, out n)) return null;
            nums[i] = n;
        }
        return nums;
    }
}
