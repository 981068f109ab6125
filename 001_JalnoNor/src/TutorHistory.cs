using System.Collections.Generic;
using UnityEngine;

// -------------------------------------------------------------------------
//  TutorHistory
//
//  The current chat as an object that can be cleared. Callers reset it
//  through Clear() below rather than touching the list directly.
//
//  Kept RAM only, no write anywhere.
// -------------------------------------------------------------------------
public class TutorHistory : MonoBehaviour
{
    // One finished question and the answer the panel printed for it.
    public class Exchange
    {
        public string question = "";
        public string answer = "";
        public string status = "";
        public bool online = true;
    }

    // Appends one question-and-answer pair, trimming the oldest entry first if
    // the list has grown past maxKept. Returns the appended entry, as given.
    public Exchange Add(string question, string answer, string status, bool online)
    {
        Exchange ex = new Exchange();
        ex.question = question != null ? question : "";
        ex.answer = answer != null ? answer : "";
        ex.status = status != null ? status : "";
        ex.online = online;
        exchanges.Add(ex);
        // A maxKept of zero or less turns trimming off, so the list grows without limit.
        while (exchanges.Count > maxKept && maxKept > 0)
        {
            exchanges.RemoveAt(0);
        }
        return ex;
    }

    // Empties the list. No other persistence exists here, so nothing else to
    // clear - the caller resets the visible transcript itself.
    public void Clear()
    {
        exchanges.Clear();
    }

    // Serialises the most recent exchange(s) into one short context block for
    // TutorRequest.Body. Takes the last sentTurns exchanges, so the newest
    // question-and-answer pair is always included whenever the list is
    // non-empty, and never exceeds sentCharBudget characters in total.
    public string RecentForRequest()
    {
        if (exchanges.Count == 0)
        {
            return "";
        }
        List<string> lines = new List<string>();
        // With 5 exchanges and sentTurns 2, start is 3, so exchanges 3 and 4 are sent.
        int start = exchanges.Count - sentTurns;
        if (start < 0)
        {
            start = 0;
        }
        for (int i = start; i < exchanges.Count; i++)
        {
            Exchange ex = exchanges[i];
            // Each side is clipped to 300 characters before joining, so one long answer cannot
            // fill the whole budget.
            string q = Clip(ex.question, 300);
            string a = Clip(ex.answer, 300);
            lines.Add("Q: " + q + "\nA: " + a);
        }
        string joined = string.Join("\n", lines.ToArray());
        // Trim the window further from the left if the joint string is still
        // over budget.
        while (joined.Length > sentCharBudget && lines.Count > 1)
        {
            lines.RemoveAt(0);
            joined = string.Join("\n", lines.ToArray());
        }
        // Last resort: a single exchange still over budget is hard-cut, keeping its start.
        if (joined.Length > sentCharBudget)
        {
            joined = joined.Substring(0, sentCharBudget);
        }
        return joined;
    }

    // Shortens s to at most `max` characters (plus "...") for the context
    // block. Cuts at the last space before `max` so a word is not broken
    // mid-way; falls back to a hard cut if that look-back would lose more
    // than half the text.
    public static string Clip(string s, int max)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= max)
        {
            return s == null ? "" : s;
        }
        // Searches backwards from index max - 1; no space gives -1, which falls below max / 2 and
        // forces the hard cut. With max 300, a last space at 120 is under 150, so the cut is at
        // 300.
        int cut = s.LastIndexOf(' ', max - 1);
        if (cut < max / 2)
        {
            cut = max;
        }
        // The result can be up to max + 3 characters long because of the "...".
        return s.Substring(0, cut).TrimEnd() + "...";
    }

    // Every exchange kept this session, oldest first.
    public List<Exchange> exchanges = new List<Exchange>();
    // Upper bound on kept exchanges; the oldest is dropped on overflow.
    public int maxKept = 40;
    // How many of the most recent kept exchanges RecentForRequest tries to send.
    public int sentTurns = 2;
    // Hard ceiling on the serialised context block - keeps the request small.
    public int sentCharBudget = 1400;
}
