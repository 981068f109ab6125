/// <summary>
/// The hosted Tutor's answer: a status word ("ok", "rate", "auth", "resting", "off", ...), the
/// answer text, an optional note, and how many questions are left today (-1 when not said).
/// </summary>
public class TutorResponse
{
    public string status = "";
    public string answer = "";
    public string note = "";
    public int remaining = -1;

    /// <summary>Why the body could not be read; "" when it could.</summary>
    public string parseError = "";

    public bool Ok { get { return status == "ok" && !string.IsNullOrEmpty(answer); } }

    /// <summary>
    /// Reads a response body. An empty or unreadable body leaves status empty (the caller labels it
    /// from the HTTP code) with parseError saying why.
    /// </summary>
    public static TutorResponse Parse(string text)
    {
        TutorResponse r = new TutorResponse();
        if (string.IsNullOrEmpty(text)) { r.parseError = "The Tutor sent back nothing."; return r; }
        JsonValue root = JsonValue.Parse(text);
        if (root == null || !root.IsObject)
        {
            r.parseError = "The Tutor's answer could not be read. " + JsonValue.LastError;
            return r;
        }
        r.status = root.Str("status", "").Trim().ToLowerInvariant();
        r.answer = root.Str("answer", "");
        r.note = root.Str("note", "");
        r.remaining = (int)root.Long("remaining", -1);
        if (r.status.Length == 0 && r.answer.Length > 0) r.status = "ok";
        return r;
    }

    /// <summary>
    /// The line under an answer that says where it came from. remaining below 0 leaves the count
    /// out; sentence false gives the short form for a log.
    /// </summary>
    public static string StatusLine(string status, int remaining, bool sentence)
    {
        string left = remaining >= 0 ? " " + remaining + (remaining == 1 ? " question" : " questions") + " left today." : "";
        string offline = sentence ? ", so this was answered offline from the manual." : "; answered offline.";
        switch (status)
        {
            case "ok": return (sentence ? "Answered by the online Tutor." : "Online answer.") + left;
            case "rate": return "The online Tutor has had too many questions for now" + offline + left;
            case "auth": return "The online Tutor did not accept this copy's registration" + offline;
            case "resting": return "The online Tutor is resting" + offline;
            case "off": return "The online Tutor could not be reached" + offline;
        }
        return "The online Tutor did not answer (" + status + ")" + offline;
    }
}
