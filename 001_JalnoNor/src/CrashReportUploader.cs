using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends a redacted log excerpt and basic machine info to the JalnoNor
/// error‑report server. It sends exactly what it is handed and nothing more.
///
/// With no https endpoint configured this logs that nothing was sent and
/// sends nothing.
/// </summary>
public class CrashReportUploader : MonoBehaviour
{
    /// <summary>Where reports are sent. Empty means nothing is ever sent.</summary>
    public string endpointUrl = "";

    /// <summary>Optional header key expected by the server. Empty = none.</summary>
    public string apiKey = "";

    /// <summary>How long to wait for the server before giving up, in seconds.</summary>
    public int timeoutSeconds = 15;

    /// <summary>True while a report is being sent.</summary>
    public bool sending;

    /// <summary>The last outcome, for whatever UI shows it.</summary>
    public string lastResult = "";

    /// <summary>True only when a real https endpoint has been configured.</summary>
    public bool IsConfigured()
    {
        // Only an https scheme counts; any other or empty URL leaves the uploader inert, so Send
        // returns before building anything.
        return !string.IsNullOrEmpty(endpointUrl)
               && endpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends one report. Builds the payload from the given scan result, a fully
    /// redacted copy of the log and basic machine info. Call only after consent.
    /// </summary>
    public void Send(PlayerLogScanResult scan, string userNote)
    {
        if (!IsConfigured())
        {
            // Without a destination, say so and do not pretend anything was sent.
            Debug.Log("[CrashReportUploader] No endpoint configured; nothing sent.");
            return;
        }
        // A second call while a post is in flight is dropped, not queued, so at most one report is
        // ever on the wire.
        if (sending)
        {
            return;
        }
        if (scan == null)
        {
            return;
        }

        // Building reads and redacts the log on the main thread before the coroutine starts; an
        // empty result means the log was missing or redaction failed, and then nothing is posted.
        var json = BuildJson(scan, userNote);
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[CrashReportUploader] Report not built; nothing sent.");
            return;
        }

        StartCoroutine(Post(json));
    }

    private IEnumerator Post(string json)
    {
        // Set inside the coroutine rather than in Send; Send and the coroutine's first step run in
        // the same frame, so no second Send can slip in between.
        sending = true;

        using (var req = new UnityWebRequest(endpointUrl, UnityWebRequest.kHttpVerbPOST))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            req.uploadHandler = new UploadHandlerRaw(bytes);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // UnityWebRequest treats 0 as no timeout, so the value is clamped to at least one
            // second; a setting of 0 or -5 becomes 1.
            req.timeout = Mathf.Max(1, timeoutSeconds);
            if (!string.IsNullOrEmpty(apiKey))
            {
                req.SetRequestHeader("X-JalnoNor-Key", apiKey);
            }

            // Only a transport or HTTP failure lands in the else branch; any 2xx response counts
            // as sent.
            yield return req.SendWebRequest();

            if (req.result == UnityWebRequest.Result.Success)
            {
                lastResult = "sent (" + req.responseCode + ")";
                Debug.Log("[CrashReportUploader] Report sent.");
            }
            else
            {
                lastResult = "failed: " + req.error;
                Debug.LogWarning("[CrashReportUploader] Report not delivered: " + req.error);
            }
        }

        // Cleared after the using block, so the request is disposed before another Send can start
        // one.
        sending = false;
    }

    /// <summary>
    /// Builds the JSON body: a few basic machine details and the redacted log.
    /// Returns empty when the log could not be prepared.
    /// </summary>
    public string BuildJson(PlayerLogScanResult scan, string userNote)
    {
        string log;
        try
        {
            // The tail of the log is enough and keeps the upload small. Redaction
            // runs over the whole excerpt before it is sent.
            log = LogRedactor.Redact(PlayerLogScan.ReadTail(scan.logPath, 512 * 1024));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CrashReportUploader] Could not prepare the log: " + e.Message);
            return "";
        }

        // The redactor returns empty on failure, and that empty log is passed on as empty so the
        // whole report is refused rather than sent unredacted.
        if (string.IsNullOrEmpty(log))
        {
            return "";
        }

        var sb = new StringBuilder(log.Length + 2048);
        sb.Append('{');
        Field(sb, "product", Application.productName, first: true);
        Field(sb, "version", Application.version, first: false);
        Field(sb, "unity", Application.unityVersion, first: false);
        Field(sb, "platform", Application.platform.ToString(), first: false);
        Field(sb, "os", SystemInfo.operatingSystem, first: false);
        Field(sb, "cpu", SystemInfo.processorType, first: false);
        Field(sb, "gpu", SystemInfo.graphicsDeviceName, first: false);
        Field(sb, "gpuApi", SystemInfo.graphicsDeviceVersion, first: false);
        Field(sb, "systemMemoryMB", SystemInfo.systemMemorySize.ToString(), first: false);
        Field(sb, "graphicsMemoryMB", SystemInfo.graphicsMemorySize.ToString(), first: false);
        // Formatted by hand with a literal Z because DateTime.UtcNow has no offset, giving a value
        // such as 2000-01-31 13:05:09Z.
        Field(sb, "sentAt", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z", first: false);
        Field(sb, "errorCount", scan.errorCount.ToString(), first: false);
        Field(sb, "exceptionCount", scan.exceptionCount.ToString(), first: false);
        Field(sb, "endedAbruptly", scan.endedAbruptly ? "true" : "false", first: false);
        Field(sb, "firstError", RedactField(scan.firstErrorLine), first: false);
        Field(sb, "note", userNote ?? "", first: false);

        // Signatures as a JSON array of strings.
        sb.Append(",\"signatures\":[");
        for (int i = 0; i < scan.signatures.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(Escape(RedactField(scan.signatures[i]))).Append('"');
        }
        sb.Append(']');

        // The log goes last so the small fields stay at the front of a body that can be about half
        // a megabyte.
        Field(sb, "log", log, first: false);
        sb.Append('}');
        return sb.ToString();
    }

    private static string RedactField(string s)
    {
        return string.IsNullOrEmpty(s) ? "" : LogRedactor.Redact(s).TrimEnd('\n');
    }

    private static void Field(StringBuilder sb, string key, string value, bool first)
    {
        if (!first) sb.Append(',');
        sb.Append('"').Append(Escape(key)).Append("\":\"").Append(Escape(value)).Append('"');
    }

    /// <summary>Escapes a string for safe embedding in a JSON string.</summary>
    public static string Escape(string s)
    {
        // Null and empty both become an empty JSON string, so a missing value such as a null note
        // still yields "key":"".
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        var sb = new StringBuilder(s.Length + 16);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < ' ' || c > '~')
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
