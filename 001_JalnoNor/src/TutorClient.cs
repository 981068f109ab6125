using System;
using System.Text;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Posts a question to the tutor Worker and hands back a parsed <see cref="TutorResponse"/>.
///
/// The shape mirrors <see cref="RegistrationServerClient"/> on purpose: same
/// <c>UnityWebRequest</c>-with-JSON pattern, same error convention, same user-agent
/// builder. A second client with a different style would be the thing to get wrong under
/// pressure.
///
/// Refusals are a 200 with a body, not a transport failure, so the UI can show what the tutor
/// actually said. What goes over the wire is the question, the plain-prose context already on
/// screen, and the local registration credential - nothing the reader could not see themselves.
/// No model key is ever here or anywhere in the viewer.
/// </summary>
public class TutorClient : MonoBehaviour
{
    public string tutorUrl = "";

    // The master switch for the whole tutor. Off means no button, no stray request, no question
    // leaving the device. It matches the "online checks off" contract: offline is one flag.
    public bool allowOnline = true;

    public RegistrationManager registration;
    public bool busy;

    public string lastStatus = "";
    public long lastHttpCode;

    public int lastRequestBytes;
    public int lastResponseBytes;
    public float lastSeconds;

    public bool Enabled
    {
        // URLs of 8 characters or fewer count as not configured, besides the empty string.
        get { return allowOnline && !string.IsNullOrEmpty(tutorUrl) && tutorUrl.Length > 8; }
    }

    public void Ask(string question, string state, string history, Action<TutorResponse> onDone)
    {
        // Without a callback there is no way to deliver a result, so nothing is sent.
        if (onDone == null) return;
        if (!Enabled)
        {
            TutorResponse off = new TutorResponse();
            off.status = "off";
            off.parseError = "No tutor URL is configured.";
            onDone(off);
            return;
        }
        // One request at a time; a second call is answered at once with a "rate" response instead
        // of queued.
        if (busy)
        {
            TutorResponse wait = new TutorResponse();
            wait.status = "rate";
            wait.parseError = "A question is already in flight.";
            onDone(wait);
            return;
        }
        StartCoroutine(AskRoutine(question, state, history, onDone));
    }

    private IEnumerator AskRoutine(string question, string state, string history,
        Action<TutorResponse> onDone)
    {
        // Set before the first yield so a call arriving during the request sees busy.
        busy = true;
        float t0 = Time.realtimeSinceStartup;
        lastStatus = "sending";

        string code = registration != null ? registration.code : "";
        // Same once-minted device id the server counts by; minted here if registration has none.
        string did = registration != null ? registration.deviceId : "";
        if (string.IsNullOrEmpty(did)) did = DeviceId.GetOrCreate();
        string body = TutorRequest.Body(code, did, Application.version,
            question, state, history, TutorRequest.NowMs());
        // Counts UTF-16 characters, not encoded bytes, so non-ASCII text reports fewer than
        // actually sent.
        lastRequestBytes = body.Length;

        using (UnityWebRequest req = new UnityWebRequest(tutorUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
            // Timeout is in seconds.
            req.timeout = 25;

            yield return req.SendWebRequest();

            lastSeconds = Time.realtimeSinceStartup - t0;
            lastHttpCode = req.responseCode;
            string text = req.downloadHandler != null ? req.downloadHandler.text : "";
            lastResponseBytes = text != null ? text.Length : 0;

            TutorResponse parsed = TutorResponse.Parse(text);

            // A transport failure carries no JSON body at all; keep what Parse said or label it.
            if (string.IsNullOrEmpty(parsed.status) && OnlineHttp.Failed(req))
            {
                parsed.status = StatusForCode(req);
            }

            lastStatus = parsed.Ok ? "ok" : "no answer: " + parsed.status;
            // Cleared before onDone so the callback can ask again immediately.
            busy = false;
            onDone(parsed);
        }
    }

    /// <summary>
    /// Maps an HTTP failure onto the viewer's status words: 429 is "rate", 401/403 is "auth",
    /// 503 is "resting", and anything else reads as "off".
    /// </summary>
    public static string StatusForCode(UnityWebRequest req)
    {
        // A null request and any unlisted code, including 0 from a timeout or no connection, map
        // to "off".
        if (req == null) return "off";
        long code = req.responseCode;
        if (code == 429) return "rate";
        if (code == 401 || code == 403) return "auth";
        if (code == 503) return "resting";
        return "off";
    }
}
