/*
 * Posts a captured texture, an optional style texture and a prompt as one JSON generateContent
 * request, then decodes the first image part of the reply into a new Texture2D for the caller.
 * Send checks the AI switch, the stored key, the capture and the busy flag, in that order, before
 * starting SendRoutine. SendRoutine keeps the single request in the running field so Cancel can
 * abort it, and busy refuses a second request until the coroutine ends. Outcomes reach onDone
 * either as a texture with an empty error or as null with a plain message.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends a photographed square (and the pinned style picture, if any) with the prompt to Google's
/// image model under the maker's own API key, and hands back the picture it returns. One request at
/// a time; nothing is sent while the AI tools are switched off or no key is stored.
/// </summary>
public class NanoBananaClient : MonoBehaviour
{
    [Tooltip("The image service's generateContent endpoint; {model} is replaced by the model name.")]
    public string endpoint = "https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent";

    [Tooltip("Seconds before a request gives up.")]
    public int timeoutSeconds = 120;

    /// <summary>True when the last request ended because Cancel was called.</summary>
    public bool lastRunCancelled;

    /// <summary>
    /// Set at the start of SendRoutine and cleared once the request has ended. Send refuses new
    /// work while it is set, and Cancel does nothing unless it is set.
    /// </summary>
    public bool busy;

    /// <summary>
    /// Only set while SendWebRequest is pending, so Cancel has something to abort.
    /// </summary>
    private UnityWebRequest running;
    private bool cancelled;

    /// <summary>
    /// Sends the square; onDone gets the returned picture, or null and the reason in plain words.
    /// </summary>
    public void Send(Texture2D capture, Texture2D style, string prompt, Action<Texture2D, string> onDone)
    {
        // A null callback returns before any check runs, so nothing is reported and nothing is
        // sent.
        if (onDone == null) return;
        if (!AiUnlock.IsEnabled()) { onDone(null, "The AI tools are switched off. Turn them on in Settings > AI TOOLS."); return; }
        string key = NanoBananaKeyStore.LoadApiKey();
        if (key.Length == 0) { onDone(null, "No API key yet. Click the key button in the top toolbar and paste one in."); return; }
        if (capture == null) { onDone(null, "There is no photograph to send."); return; }
        if (busy) { onDone(null, "A request is already running."); return; }
        StartCoroutine(SendRoutine(capture, style, prompt, key, NanoBananaKeyStore.LoadModel(), onDone));
    }

    /// <summary>Stops the running request; its callback reports the stop.</summary>
    public void Cancel()
    {
        if (!busy) return;
        // Set before Abort so SendRoutine reports a cancellation rather than the transport error
        // the abort produces.
        cancelled = true;
        if (running != null) running.Abort();
    }

    private IEnumerator SendRoutine(Texture2D capture, Texture2D style, string prompt, string key, string model, Action<Texture2D, string> onDone)
    {
        // Both flags are reset here, so a Cancel from the previous run cannot mark this one as
        // cancelled.
        busy = true;
        cancelled = false;
        lastRunCancelled = false;
        string body = BuildBody(capture, style, prompt);
        // The model name is escaped so characters such as '/' or ':' cannot change the URL path.
        string url = endpoint.Replace("{model}", Uri.EscapeDataString(model));
        string text = "", failure = null;
        using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
        {
            running = req;
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("x-goog-api-key", key);
            req.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
            req.timeout = timeoutSeconds;
            yield return req.SendWebRequest();
            running = null;
            text = req.downloadHandler != null ? req.downloadHandler.text : "";
            // The service's own error text wins; if the body has no "error" member, the generic
            // request description is used.
            if (OnlineHttp.Failed(req)) failure = ServiceError(text) ?? OnlineHttp.Describe(req, "The image service");
        }
        busy = false;
        // Checked before failure because an aborted request also counts as failed, and the user
        // should see the cancel message instead.
        if (cancelled)
        {
            lastRunCancelled = true;
            onDone(null, "Cancelled. Nothing was painted.");
            yield break;
        }
        if (failure != null) { onDone(null, failure); yield break; }

        string error;
        Texture2D picture = ReadPicture(text, out error);
        // Only a decoded picture is passed to NanoBananaSpend.Record, so refused, empty or
        // undecodable replies are not counted.
        if (picture != null) NanoBananaSpend.Record(model, "1K");
        onDone(picture, error);
    }

    // generateContent: one user turn of the prompt, the square, and the style picture when pinned.
    private static string BuildBody(Texture2D capture, Texture2D style, string prompt)
    {
        JsonArray parts = new JsonArray();
        string text = prompt ?? "";
        // The appended sentence refers to image order, so it must match the order in which parts
        // are added below: prompt text, capture, then style.
        if (style != null) text += "\n\nThe second image is a style reference: match its materials, colours and detail, but keep the framing of the first image.";
        parts.Add(new JsonObject { ["text"] = text });
        parts.Add(ImagePart(capture));
        if (style != null) parts.Add(ImagePart(style));
        JsonObject root = new JsonObject
        {
            ["contents"] = new JsonArray(new JsonObject { ["role"] = "user", ["parts"] = parts }),
            ["generationConfig"] = new JsonObject { ["responseModalities"] = new JsonArray("IMAGE") }
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// Encodes the whole texture as PNG, then Base64, inside one inline_data part.
    /// </summary>
    private static JsonObject ImagePart(Texture2D tex)
    {
        return new JsonObject
        {
            ["inline_data"] = new JsonObject { ["mime_type"] = "image/png", ["data"] = Convert.ToBase64String(tex.EncodeToPNG()) }
        };
    }

    // The first inline picture of the first candidate, decoded; otherwise why there is none.
    private static Texture2D ReadPicture(string json, out string error)
    {
        error = "";
        JsonValue root = JsonValue.Parse(json);
        // The reply is read through the project's JsonValue helpers. Parse is taken to yield null
        // or a non-object on unreadable text, and both cases end here.
        if (root == null || !root.IsObject) { error = "The image service answered with something JalnoNor could not read."; return null; }
        JsonValue feedback = root.Member("promptFeedback");
        string blocked = feedback != null ? feedback.Str("blockReason", "") : "";
        // A block reason at the prompt level means no candidates are worth reading.
        if (blocked.Length > 0) { error = "The image service refused this request (" + blocked + "). Change the prompt and try again."; return null; }
        JsonValue cands = root.Member("candidates");
        JsonValue first = cands != null ? cands.At(0) : null;
        JsonValue content = first != null ? first.Member("content") : null;
        JsonValue parts = content != null ? content.Member("parts") : null;
        string said = "";
        for (int i = 0; parts != null && i < parts.Count; i++)
        {
            JsonValue p = parts.At(i);
            if (p == null) continue;
            JsonValue data = p.Member("inlineData") ?? p.Member("inline_data");
            string b64 = data != null ? data.Str("data", "") : "";
            // Text parts are collected so they can explain a reply that holds no picture.
            if (b64.Length == 0) { said += p.Str("text", ""); continue; }
            try
            {
                // LoadImage resizes this placeholder to the decoded image's size. On failure the
                // texture is destroyed so it does not leak.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (t.LoadImage(Convert.FromBase64String(b64))) { t.name = "NanoBananaResult"; return t; }
                Destroy(t);
            }
            catch (FormatException)
            {
            }
            // Only the first image part is tried; a bad one ends the search instead of falling
            // through to later parts.
            error = "The image service sent a picture JalnoNor could not decode.";
            return null;
        }
        string reason = first != null ? first.Str("finishReason", "") : "";
        // With finishReason R and text T this reads "No picture came back (R): T"; with neither,
        // it reads "No picture came back.".
        error = "No picture came back" + (reason.Length > 0 ? " (" + reason + ")" : "") + (said.Length > 0 ? ": " + said : ".");
        return null;
    }

    // The service's own error message from an error body, or null.
    private static string ServiceError(string json)
    {
        JsonValue root = JsonValue.Parse(json);
        JsonValue err = root != null ? root.Member("error") : null;
        if (err == null) return null;
        string msg = err.Str("message", "");
        // A missing message falls back to the status, and a missing code to "?".
        return "The image service said: " + (msg.Length > 0 ? msg : err.Str("status", "error")) + " (" + err.Str("code", "?") + ")";
    }
}
