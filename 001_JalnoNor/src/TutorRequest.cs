using System;
using System.Text;

// -------------------------------------------------------------------------
//  TutorRequest
//
//  Builds the JSON body for the Tutor's online question request. Keeping
//  the body's shape and field caps in one place means callers construct it
//  here and never hard-code the JSON themselves.
//
//  MaxQuestionChars = 500 characters, MaxStateChars = 1000 characters,
//  MaxHistoryChars = 1500 characters. Longer input is clipped client-side
//  rather than sent as is. Clipping is a plain code-unit substring.
// -------------------------------------------------------------------------
public static class TutorRequest
{
    // Field caps. Body below clips against these rather than trusting the
    // caller to have done so already.
    public const int MaxQuestionChars = 500;
    public const int MaxStateChars = 1000;

    // Cap on the recent-exchange context block (TutorHistory.RecentForRequest).
    public const int MaxHistoryChars = 1500;

    // The client-side request timeout, in seconds.
    public const int TimeoutSeconds = 25;

    // Builds the request body. `code` is clipped to 64 characters,
    // `deviceId` to 128, `version` to 32, `question` and `state` to
    // MaxQuestionChars / MaxStateChars, and `history` (the recent exchange
    // block from TutorHistory.RecentForRequest) to MaxHistoryChars.
    // `sentAtMs` is written as given.
    public static string Body(string code, string deviceId, string version, string question, string state, string history, long sentAtMs)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append('{');
        // code, deviceId and version are capped at 64, 128 and 32 characters.
        Field(sb, "code", Trim(code, 64), true);
        Field(sb, "deviceId", Trim(deviceId, 128), false);
        Field(sb, "version", Trim(version, 32), false);
        Field(sb, "question", Trim(question, MaxQuestionChars), false);
        Field(sb, "state", Trim(state, MaxStateChars), false);
        Field(sb, "history", Trim(history, MaxHistoryChars), false);
        // sentAtMs is written as a bare JSON number, not a string.
        sb.Append(",\"sentAtMs\":").Append(sentAtMs);
        sb.Append('}');
        return sb.ToString();
    }

    // Current UTC time in milliseconds since the Unix epoch.
    public static long NowMs()
    {
        // For example, one second after midnight UTC on the epoch day gives 1000.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    // Clips `s` to at most `max` characters (a .NET substring, which is
    // code-unit based). Null reads as empty.
    public static string Trim(string s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        if (s.Length <= max)
        {
            return s;
        }
        // A cut exactly between the two halves of a surrogate pair leaves half of that character
        // at the end.
        return s.Substring(0, max);
    }

    // Appends one `"key":"escaped value"` pair, with a leading comma
    // unless `first`.
    private static void Field(StringBuilder sb, string key, string value, bool first)
    {
        if (!first)
        {
            sb.Append(',');
        }
        // The key is not escaped; only the constant names passed by Body are used here.
        sb.Append('"').Append(key).Append("\":\"").Append(Escape(value)).Append('"');
    }

    // Escapes `s` for safe embedding in a JSON string literal: the named
    // two-character sequences for quote/backslash/newline/return/tab/
    // backspace/form feed, and \uXXXX for any other control character
    // (code point < 32 or DEL). Anything else passes through unchanged,
    // including non-ASCII characters.
    public static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(s.Length + 16);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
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
                    if (c < 32 || c == 127)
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
