/*
 * One named ghost selection is written to and read back from flat key=value lines. Append emits
 * the name, the hidden flag and a renderer count, then per renderer a submesh count, and per
 * submesh its index and a comma-separated int list. ParseBlock loads the lines into a dictionary
 * and walks the same keys, with the stored counts driving the loops. Any missing or unparsable
 * value falls back to a default rather than failing. Names are escaped so they cannot break the
 * one-pair-per-line format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

// One saved ghost selection: a named snapshot of the ghosted triangle set,
// per renderer and per submesh. Triangle indices have no world-space
// identity, so a selection only makes sense on the same mesh topology.
//
// Stored as flat "key=value" lines; the payload is plain int triangle lists.

public class GhostPaintData
{
    public string name = "Ghost";
    public bool hidden = true;          // Ghost toggled off at save time?
    public MeshGhoster.Selection selection = new MeshGhoster.Selection();

    /// <summary>
    /// A null or empty name becomes "Ghost", and a null selection becomes an empty one.
    /// </summary>
    public static GhostPaintData FromSelection(string name, bool hidden, MeshGhoster.Selection sel)
    {
        return new GhostPaintData
        {
            name = string.IsNullOrEmpty(name) ? "Ghost" : name,
            hidden = hidden,
            selection = sel ?? new MeshGhoster.Selection()
        };
    }

    /// <summary>
    /// Sums the lengths of every submesh's tris list across all renderers; a null selection gives
    /// 0.
    /// </summary>
    public int CountTriangles()
    {
        int n = 0;
        if (selection != null)
            foreach (var r in selection.renderers)
                foreach (var s in r.submeshes) n += s.tris.Count;
        return n;
    }

    // "key=value" lines for one entry, closed by a "---" line.
    public void Append(StringBuilder sb)
    {
        Line(sb, "ghost.name", Escape(name));
        Line(sb, "ghost.hidden", hidden ? "1" : "0");
        // A null selection writes rendererCount=0 and no renderer lines.
        int rc = selection != null ? selection.renderers.Count : 0;
        Line(sb, "ghost.rendererCount", rc.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < rc; i++)
        {
            var rm = selection.renderers[i];
            // Keys are positional: renderer 1, submesh slot 0 gives "r1.s0.submesh" and
            // "r1.s0.tris".
            string pre = "r" + i + ".";
            Line(sb, pre + "submeshCount", rm.submeshes.Count.ToString(CultureInfo.InvariantCulture));
            for (int s = 0; s < rm.submeshes.Count; s++)
            {
                var sm = rm.submeshes[s];
                string sp = pre + "s" + s + ".";
                // The stored submesh index is kept apart from its list position s, so it need not
                // equal s.
                Line(sb, sp + "submesh", sm.submesh.ToString(CultureInfo.InvariantCulture));
                Line(sb, sp + "tris", IntList(sm.tris));
            }
        }
        sb.Append("---\n");
    }

    public static GhostPaintData ParseBlock(List<string> lines)
    {
        var m = new Dictionary<string, string>();
        foreach (string raw in lines)
        {
            // Blank lines and lines with no '=' are skipped. Splitting at the first '=' lets a
            // value itself contain '='. A repeated key keeps its last value.
            if (raw.Length == 0) continue;
            int eq = raw.IndexOf('=');
            if (eq < 0) continue;
            m[raw.Substring(0, eq)] = raw.Substring(eq + 1);
        }
        var d = new GhostPaintData();
        d.name = Unescape(Get(m, "ghost.name", "Ghost"));
        // A missing key reads as hidden; any value other than "1" reads as not hidden.
        d.hidden = Get(m, "ghost.hidden", "1") == "1";
        // Keys past the stored counts are ignored. A missing submesh key still adds an entry, with
        // submesh 0 and an empty list.
        int rc = GetInt(m, "ghost.rendererCount", 0);
        for (int i = 0; i < rc; i++)
        {
            var rm = new MeshGhoster.RendererMarks();
            string pre = "r" + i + ".";
            int sc = GetInt(m, pre + "submeshCount", 0);
            for (int s = 0; s < sc; s++)
            {
                string sp = pre + "s" + s + ".";
                var sm = new MeshGhoster.SubmeshMarks();
                sm.submesh = GetInt(m, sp + "submesh", 0);
                sm.tris = ParseIntList(Get(m, sp + "tris", ""));
                rm.submeshes.Add(sm);
            }
            d.selection.renderers.Add(rm);
        }
        return d;
    }

    // ---- small helpers ----

    static void Line(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value).Append('\n');
    }

    static string IntList(List<int> values)
    {
        // Null and empty lists are both written as an empty value and read back as an empty list.
        if (values == null || values.Count == 0) return "";
        var sb = new StringBuilder();
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    static List<int> ParseIntList(string v)
    {
        var list = new List<int>();
        if (string.IsNullOrEmpty(v)) return list;
        // Parts that are not integers are dropped: "3,x,5" reads as [3, 5].
        foreach (string p in v.Split(','))
        {
            int x;
            if (int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
                list.Add(x);
        }
        return list;
    }

    static string Get(Dictionary<string, string> m, string k, string def)
    {
        string v; return m.TryGetValue(k, out v) ? v : def;
    }

    static int GetInt(Dictionary<string, string> m, string k, int def)
    {
        string v; int x;
        return m.TryGetValue(k, out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x) ? x : def;
    }

    // Newlines escaped so a name stays on one line.
    static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Backslashes are doubled first so the backslash added for each newline is not doubled
        // again. Carriage returns are removed and do not come back on read: "a\b" becomes "a\\b".
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "");
    }

    static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A backslash at the very end, or one followed by any character other than 'n' or '\',
            // is kept as a literal backslash.
            if (c == '\\' && i + 1 < s.Length)
            {
                char next = s[i + 1];
                if (next == 'n') { sb.Append('\n'); i++; continue; }
                if (next == '\\') { sb.Append('\\'); i++; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
