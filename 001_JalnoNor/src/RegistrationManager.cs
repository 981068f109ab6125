/*
 * Keeps a device identity and a cached licence in one small JSON file under the app's persistent
 * data folder, and checks that licence with a registration server. DeviceId creates the identity
 * once and stores it. RegistrationManager reads the same file on Awake, posts register and verify
 * requests through UnityWebRequest, and writes results back. It does this by reading, changing and
 * rewriting the file, so keys owned by the other class survive. RegistrationJson is the flat
 * string-to-string reader and writer both classes use, and RegistrationPaths names the file.
 * Whether the licence covers this build is decided locally, by comparing the build's release date
 * with the registration time plus the licence term.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

public static class DeviceId
{
    /// <summary>
    /// Returns the stored id when the cache has a non-empty one. Otherwise it builds a new id,
    /// reusing any stored suffix, and writes both back so later calls and RegistrationManager see
    /// the same value. If that write fails, each call makes a fresh id.
    /// </summary>
    public static string GetOrCreate()
    {
        var cache = ReadCache();
        if (cache.TryGetValue("deviceId", out var existing) && !string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        if (!cache.TryGetValue("userSuffix", out var suffix) || string.IsNullOrEmpty(suffix))
        {
            // Integer Random.Range excludes its upper bound, so this gives 0..899 plus 100: a
            // three-digit number from 100 to 999, such as "User427".
            suffix = "User" + (Random.Range(0, 900) + 100).ToString();
        }

        var id = Generate(suffix);
        cache["deviceId"] = id;
        cache["userSuffix"] = suffix;
        WriteCache(cache);
        return id;
    }

    static string PlatformTag()
    {
        return "WindowsPC";
    }

    /// <summary>
    /// Twelve random lowercase hex digits framed by fixed parts. With suffix "User427" the result
    /// looks like "Unity_Desktop_3fa09c1b22de_WindowsPC_User427". The last underscore sets off the
    /// suffix, which RegistrationManager.SuffixOf relies on.
    /// </summary>
    static string Generate(string suffix)
    {
        const string hex = "0123456789abcdef";
        var guid = new StringBuilder(12);
        for (var i = 0; i < 12; i++)
        {
            guid.Append(hex[Random.Range(0, hex.Length)]);
        }
        return "Unity_Desktop_" + guid + "_" + PlatformTag() + "_" + suffix;
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty dictionary, so callers treat all
    /// three like having no cache.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, string> ReadCache()
    {
        try
        {
            var path = RegistrationPaths.CacheFilePath();
            if (!System.IO.File.Exists(path))
            {
                return new System.Collections.Generic.Dictionary<string, string>();
            }
            return RegistrationJson.Parse(System.IO.File.ReadAllText(path));
        }
        catch (Exception)
        {
            return new System.Collections.Generic.Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Serializes the whole dictionary and replaces the file, so callers must pass every key they
    /// want kept. Failures are only logged.
    /// </summary>
    static void WriteCache(System.Collections.Generic.Dictionary<string, string> cache)
    {
        try
        {
            System.IO.File.WriteAllText(RegistrationPaths.CacheFilePath(), RegistrationJson.Write(cache));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[DeviceId] Could not write registration cache: " + e.Message);
        }
    }
}

public static class RegistrationJson
{
    /// <summary>
    /// Reads one flat object of string keys and string values. It stops at the first token it does
    /// not expect and returns the pairs read so far, so a truncated file still yields its leading
    /// entries. Input that does not start with '{' gives an empty result.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> Parse(string json)
    {
        var result = new System.Collections.Generic.Dictionary<string, string>();
        if (string.IsNullOrEmpty(json))
        {
            return result;
        }

        var i = 0;
        var length = json.Length;

        SkipWhitespace(json, ref i);
        if (i >= length || json[i] != '{')
        {
            return result;
        }
        i++;

        while (i < length)
        {
            SkipWhitespace(json, ref i);
            if (i < length && json[i] == '}')
            {
                i++;
                break;
            }

            if (i >= length || json[i] != '"')
            {
                break;
            }
            // ReadString expects i on the opening quote and leaves i just past the closing one.
            var key = ReadString(json, ref i);

            SkipWhitespace(json, ref i);
            if (i >= length || json[i] != ':')
            {
                break;
            }
            i++;

            SkipWhitespace(json, ref i);
            string value;
            if (i < length && json[i] == '"')
            {
                value = ReadString(json, ref i);
            }
            else
            {
                // Unquoted values such as numbers or true come back as their raw text, e.g. 42
                // becomes "42". This is why IsTrue and GetLong work on strings.
                value = ReadBareToken(json, ref i);
            }

            // Empty keys are dropped, and a repeated key keeps its last value.
            if (!string.IsNullOrEmpty(key))
            {
                result[key] = value;
            }

            SkipWhitespace(json, ref i);
            if (i < length && json[i] == ',')
            {
                i++;
                continue;
            }
            if (i < length && json[i] == '}')
            {
                i++;
                break;
            }
            break;
        }

        return result;
    }

    /// <summary>
    /// Every value is written quoted, so a number or a flag round-trips as a string. Null values
    /// become "".
    /// </summary>
    public static string Write(System.Collections.Generic.Dictionary<string, string> map)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        var first = true;
        if (map != null)
        {
            foreach (var kv in map)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Escape(kv.Key)).Append('"');
                sb.Append(':');
                sb.Append('"').Append(Escape(kv.Value ?? "")).Append('"');
            }
        }
        sb.Append('}');
        return sb.ToString();
    }

    static void SkipWhitespace(string s, ref int i)
    {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n'))
        {
            i++;
        }
    }

    static string ReadString(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            var c = s[i++];
            if (c == '"')
            {
                break;
            }
            if (c == '\\' && i < s.Length)
            {
                var esc = s[i++];
                switch (esc)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 <= s.Length)
                        {
                            if (System.Int32.TryParse(s.Substring(i, 4),
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out int code))
                            {
                                sb.Append((char)code);
                            }
                            i += 4;
                        }
                        break;
                    default: sb.Append(esc); break;
                }
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads up to a comma, closing brace or whitespace. The literal null maps to an empty string,
    /// matching how Get treats missing values.
    /// </summary>
    static string ReadBareToken(string s, ref int i)
    {
        var start = i;
        while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ' ' && s[i] != '\t' && s[i] != '\r' && s[i] != '\n')
        {
            i++;
        }
        var token = s.Substring(start, i - start);
        if (token == "null")
        {
            return "";
        }
        return token;
    }

    /// <summary>
    /// Escapes quote, backslash and the listed control characters, which covers what ReadString
    /// needs to read the text back unchanged.
    /// </summary>
    static string Escape(string s)
    {
        var escaped = new StringBuilder();
        foreach (var c in s ?? "")
        {
            switch (c)
            {
                case '"': escaped.Append("\\\""); break;
                case '\\': escaped.Append("\\\\"); break;
                case '\n': escaped.Append("\\n"); break;
                case '\r': escaped.Append("\\r"); break;
                case '\t': escaped.Append("\\t"); break;
                case '\b': escaped.Append("\\b"); break;
                case '\f': escaped.Append("\\f"); break;
                default: escaped.Append(c); break;
            }
        }
        return escaped.ToString();
    }
}

/// <summary>
/// Holds the licence state loaded from the cache file. It raises OnStateChanged after each load and
/// after each successful verify, so listeners can refresh.
/// </summary>
public class RegistrationManager : MonoBehaviour
{
    public string productId = "MPT";
    public string registerUrl = "https://www.store-host.example/store/register_device.php";
    public string purchaseUrl = "https://www.paint-shop.example/buy/";
    /// <summary>
    /// How long a successful check stays fresh before MaybeReverify contacts the server again.
    /// </summary>
    public int reverifyDays = 30;
    /// <summary>
    /// Length of the updates period counted from registeredAtMs. Builds released after it count as
    /// needing a renewed licence.
    /// </summary>
    public int licenseTermDays = 365;
    public int requestTimeoutSeconds = 10;
    /// <summary>
    /// Parsed as yyyy-MM-dd in UTC by BuildReleaseMs; any other format counts as undated.
    /// </summary>
    public string buildReleaseDateUtc = "2026-07-02";

    public string email = "";
    public string code = "";
    public string deviceId = "";
    public string userSuffix = "";
    /// <summary>
    /// Epoch milliseconds. Zero means never registered, which HasCachedLicense treats as no
    /// licence.
    /// </summary>
    public long registeredAtMs;
    public long lastVerifiedMs;
    public bool hasLicenseOnDisk;

    public event Action OnStateChanged;

    /// <summary>
    /// The long cast comes first so the product is computed in 64 bits. Thirty days is
    /// 2,592,000,000 ms, already above int's maximum of 2,147,483,647.
    /// </summary>
    long ReverifyMs
    {
        get { return (long)reverifyDays * 24L * 60L * 60L * 1000L; }
    }

    /// <summary>
    /// Same pattern; 365 days is 31,536,000,000 ms.
    /// </summary>
    long TermMs
    {
        get { return (long)licenseTermDays * 24L * 60L * 60L * 1000L; }
    }

    /// <summary>
    /// Loading in Awake fills the fields before any Start method queries them.
    /// </summary>
    void Awake()
    {
        LoadFromDisk();
    }

    static long NowMs()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    /// <summary>
    /// GetOrCreate runs first so the cache file holds a device id before it is read. The cached id
    /// then wins over the returned one; if the write failed, the generated id stays in use. Missing
    /// fields load as "" or 0.
    /// </summary>
    public void LoadFromDisk()
    {
        deviceId = DeviceId.GetOrCreate();
        var cache = ReadCache();
        email = Get(cache, "email");
        code = Get(cache, "code");
        userSuffix = Get(cache, "userSuffix");
        if (cache.ContainsKey("deviceId") && !string.IsNullOrEmpty(cache["deviceId"]))
        {
            deviceId = cache["deviceId"];
        }
        registeredAtMs = GetLong(cache, "registeredAtMs");
        lastVerifiedMs = GetLong(cache, "lastVerifiedMs");
        // Uses the same test as HasCachedLicense, taken as a snapshot at load time.
        hasLicenseOnDisk = !string.IsNullOrEmpty(code)
            && !string.IsNullOrEmpty(deviceId)
            && registeredAtMs > 0L;
        if (OnStateChanged != null)
        {
            OnStateChanged();
        }
    }

    public bool ShouldPromptOnLaunch()
    {
        // The launch prompt is the update prompt: it only appears when a licence exists
        // but no longer covers this build.
        return NeedsUpgrade();
    }

    /// <summary>
    /// A licence needs a code, a device id and a positive registration time. ClearCache empties the
    /// code, so this turns false after it.
    /// </summary>
    public bool HasCachedLicense()
    {
        return !string.IsNullOrEmpty(code)
            && !string.IsNullOrEmpty(deviceId)
            && registeredAtMs > 0L;
    }

    /// <summary>
    /// When the current purchase's updates end, in epoch milliseconds.
    /// </summary>
    public long UpdatesEndMs()
    {
        // Example: registered at R ms with a 365-day term, updates end at R + 31,536,000,000.
        return registeredAtMs + TermMs;
    }

    /// <summary>
    /// The UTC release date of this build, in epoch milliseconds.
    /// </summary>
    public long BuildReleaseMs()
    {
        // AssumeUniversal plus AdjustToUniversal makes the date midnight UTC rather than local
        // midnight.
        if (DateTime.TryParseExact(buildReleaseDateUtc, "yyyy-MM-dd",
            null, System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AdjustToUniversal, out var release))
        {
            return (long)(release - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
        Debug.LogWarning("[RegistrationManager] buildReleaseDateUtc '" + buildReleaseDateUtc
            + "' did not parse; treating this build as covered.");
        return 0L;
    }

    /// <summary>
    /// True when this build was released after the licence's updates end, so the licence
    /// needs renewing.
    ///
    /// An undated release is never flagged, so a parse failure or an unset date cannot lock
    /// anyone out.
    /// </summary>
    public bool NeedsUpgrade()
    {
        if (!HasCachedLicense())
        {
            return false;
        }
        // With a 365-day term, a build dated 400 days after registration returns true and one
        // dated 300 days after returns false. An undated build gives 0 here.
        return BuildReleaseMs() > UpdatesEndMs();
    }

    /// <summary>
    /// True when there is a licence and it still covers this build.
    /// </summary>
    public bool IsRegistered()
    {
        return HasCachedLicense() && !NeedsUpgrade();
    }

    public DateTime RegisteredAtLocal()
    {
        // MinValue stands for never registered; check for it before formatting.
        return registeredAtMs > 0L ? FromMs(registeredAtMs) : DateTime.MinValue;
    }

    /// <summary>
    /// The date this purchase's updates end, in local time.
    /// </summary>
    public DateTime UpdatesEndLocal()
    {
        return registeredAtMs > 0L ? FromMs(UpdatesEndMs()) : DateTime.MinValue;
    }

    static DateTime FromMs(long ms)
    {
        var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        utc = utc.AddMilliseconds(ms);
        // Converted to local time for display only; all stored values stay as UTC epoch
        // milliseconds.
        return utc.ToLocalTime();
    }

    /// <summary>
    /// The coroutine runs on this MonoBehaviour, so it stops if the GameObject is deactivated or
    /// destroyed before the request ends. onDone receives a success flag and a message for the
    /// user.
    /// </summary>
    public void Register(string userEmail, string activationCode, Action<bool, string> onDone)
    {
        StartCoroutine(RegisterRoutine(userEmail, activationCode, onDone));
    }

    System.Collections.IEnumerator RegisterRoutine(string userEmail, string activationCode, Action<bool, string> onDone)
    {
        // Uses the same id the cache holds, so the server binds the code to this device's stored
        // identity.
        var id = DeviceId.GetOrCreate();
        var payload = new System.Collections.Generic.Dictionary<string, string>
        {
            { "action", "register" },
            { "code", activationCode },
            { "device_id", id },
            { "product_id", productId }
        };

        bool networkError = false;
        System.Collections.Generic.Dictionary<string, string> result = null;

        // PostJson reports through one of its two callbacks. Yielding on it keeps this routine
        // paused until the request has finished.
        yield return StartCoroutine(PostJson(payload, r => result = r, () => networkError = true));

        if (networkError || result == null)
        {
            if (onDone != null)
            {
                onDone(false, "Could not reach the server. Check your internet connection.");
            }
            yield break;
        }

        if (IsTrue(result, "success"))
        {
            var now = NowMs();
            // Reading first keeps any other keys already in the file.
            var cache = ReadCache();
            cache["email"] = userEmail;
            cache["code"] = activationCode;
            cache["deviceId"] = id;
            // Keeps a suffix loaded earlier; otherwise it takes the text after the id's last
            // underscore.
            cache["userSuffix"] = string.IsNullOrEmpty(userSuffix) ? SuffixOf(id) : userSuffix;
            cache["registeredAtMs"] = now.ToString();
            cache["lastVerifiedMs"] = now.ToString();
            WriteCache(cache);
            // Reloading from the file, rather than setting fields directly, keeps fields and file
            // in agreement and fires OnStateChanged.
            LoadFromDisk();

            if (onDone != null)
            {
                onDone(true, "JalnoNor is registered. Thank you!");
            }
        }
        else
        {
            // The server's error text is shown as is; when it is missing, a generic message is
            // used.
            var msg = Get(result, "error");
            if (string.IsNullOrEmpty(msg))
            {
                msg = "Invalid email or activation code.";
            }
            if (onDone != null)
            {
                onDone(false, msg);
            }
        }
    }

    /// <summary>
    /// Calls onDone at once when there is no licence (false) or the last check is inside the
    /// reverify window (true). Only a stale check starts a request; with 30 days, a check 31 days
    /// old triggers VerifyRoutine.
    /// </summary>
    public void MaybeReverify(Action<bool> onDone)
    {
        if (!HasCachedLicense())
        {
            if (onDone != null)
            {
                onDone(false);
            }
            return;
        }
        if (NowMs() - lastVerifiedMs <= ReverifyMs)
        {
            if (onDone != null)
            {
                onDone(true);
            }
            return;
        }
        StartCoroutine(VerifyRoutine(onDone));
    }

    System.Collections.IEnumerator VerifyRoutine(Action<bool> onDone)
    {
        var payload = new System.Collections.Generic.Dictionary<string, string>
        {
            { "action", "verify" },
            { "code", code },
            { "device_id", deviceId },
            { "product_id", productId }
        };

        bool networkError = false;
        System.Collections.Generic.Dictionary<string, string> result = null;

        yield return StartCoroutine(PostJson(payload, r => result = r, () => networkError = true));

        if (networkError || result == null)
        {
            // Offline - trust the cached registration; try again next launch.
            if (onDone != null)
            {
                onDone(true);
            }
            yield break;
        }

        // Only a positive answer refreshes lastVerifiedMs, on disk and in memory, which restarts
        // the reverify window.
        if (IsTrue(result, "registered"))
        {
            var now = NowMs();
            var cache = ReadCache();
            cache["lastVerifiedMs"] = now.ToString();
            WriteCache(cache);
            lastVerifiedMs = now;
            if (OnStateChanged != null)
            {
                OnStateChanged();
            }
            if (onDone != null)
            {
                onDone(true);
            }
        }
        else
        {
            // Server no longer recognises this device.
            if (onDone != null)
            {
                // The cached licence is left in place; the caller decides what a false result
                // means.
                onDone(false);
            }
        }
    }

    /// <summary>
    /// Keeps the device id and user suffix so the device keeps its identity, and drops the licence
    /// fields. It then reloads so the in-memory state matches the file.
    /// </summary>
    public void ClearCache()
    {
        var kept = new System.Collections.Generic.Dictionary<string, string>();
        var previous = ReadCache();
        if (previous.ContainsKey("deviceId"))
        {
            kept["deviceId"] = previous["deviceId"];
        }
        if (previous.ContainsKey("userSuffix"))
        {
            kept["userSuffix"] = previous["userSuffix"];
        }
        WriteCache(kept);
        LoadFromDisk();
    }

    /// <summary>
    /// Sends the payload as a JSON body. A transport or HTTP failure calls onNetworkError;
    /// otherwise onResult is called. The request is disposed before either callback runs.
    /// </summary>
    System.Collections.IEnumerator PostJson(System.Collections.Generic.Dictionary<string, string> payload, Action<System.Collections.Generic.Dictionary<string, string>> onResult, Action onNetworkError)
    {
        var json = RegistrationJson.Write(payload);
        var bytes = Encoding.UTF8.GetBytes(json);

        var req = new UnityWebRequest(registerUrl, "POST");
        req.uploadHandler = new UploadHandlerRaw(bytes);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        // Mathf.Max keeps the timeout at one second or more, because UnityWebRequest treats 0 as
        // no timeout.
        req.timeout = Mathf.Max(1, requestTimeoutSeconds);

        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning("[RegistrationManager] Request failed: " + req.error);
            req.Dispose();
            if (onNetworkError != null)
            {
                onNetworkError();
            }
            yield break;
        }

        var body = req.downloadHandler != null ? req.downloadHandler.text : "";
        req.Dispose();

        var result = RegistrationJson.Parse(body);
        // An empty or unparseable body becomes an explicit failure with success and registered
        // both false. Register then shows the error message, and VerifyRoutine reports false
        // instead of taking the offline path.
        if (result.Count == 0)
        {
            result = new System.Collections.Generic.Dictionary<string, string>
            {
                { "success", "false" },
                { "registered", "false" },
                { "error", "Invalid server response." }
            };
        }
        if (onResult != null)
        {
            onResult(result);
        }
    }

    /// <summary>
    /// Same tolerant reader as in DeviceId, over the same file.
    /// </summary>
    System.Collections.Generic.Dictionary<string, string> ReadCache()
    {
        try
        {
            var path = RegistrationPaths.CacheFilePath();
            if (!System.IO.File.Exists(path))
            {
                return new System.Collections.Generic.Dictionary<string, string>();
            }
            return RegistrationJson.Parse(System.IO.File.ReadAllText(path));
        }
        catch (Exception)
        {
            return new System.Collections.Generic.Dictionary<string, string>();
        }
    }

    void WriteCache(System.Collections.Generic.Dictionary<string, string> cache)
    {
        try
        {
            System.IO.File.WriteAllText(RegistrationPaths.CacheFilePath(), RegistrationJson.Write(cache));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[RegistrationManager] Could not write registration cache: " + e.Message);
        }
    }

    /// <summary>
    /// Missing keys, null maps and null values all read as "", so callers never see null.
    /// </summary>
    static string Get(System.Collections.Generic.Dictionary<string, string> map, string key)
    {
        string value;
        if (map != null && map.TryGetValue(key, out value) && value != null)
        {
            return value;
        }
        return "";
    }

    static long GetLong(System.Collections.Generic.Dictionary<string, string> map, string key)
    {
        long value;
        // Anything that is not a whole number, including "", gives 0, which HasCachedLicense
        // treats as unregistered.
        return long.TryParse(Get(map, key), out value) ? value : 0L;
    }

    static bool IsTrue(System.Collections.Generic.Dictionary<string, string> map, string key)
    {
        // Case and surrounding spaces are ignored: " TRUE " and "1" count, but "yes" and "" do
        // not.
        var v = Get(map, key).Trim().ToLowerInvariant();
        return v == "true" || v == "1";
    }

    /// <summary>
    /// "Unity_Desktop_3fa09c1b22de_WindowsPC_User427" gives "User427". An id without an underscore,
    /// or ending in one, is returned whole.
    /// </summary>
    static string SuffixOf(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "";
        }
        var underscore = id.LastIndexOf('_');
        if (underscore < 0 || underscore >= id.Length - 1)
        {
            return id;
        }
        return id.Substring(underscore + 1);
    }
}

public static class RegistrationPaths
{
    public const string CacheFileName = ".registration";

    public static string CacheFilePath()
    {
        // The file sits in Unity's per-user persistent data folder, shared by DeviceId and
        // RegistrationManager.
        return System.IO.Path.Combine(Application.persistentDataPath, CacheFileName);
    }

    public static bool CacheExists()
    {
        return System.IO.File.Exists(CacheFilePath());
    }
}
