using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One logical action exposed by the editor: a display row bound to the control that implements it.
/// </summary>
public class FeatureEntry
{
    public string displayName;
    public string description;
    public string keywords;
    public string locationPath;   // "Save > Export > Model..." navigation path shown under the name
    public Action invoke;         // opens/runs the one control that implements the feature
    public string revealElement;  // UQuery selector of that control (optional)
    public string revealTool;      // named tool if that control is a page (optional)
    public Action revealPrepare;    // optional scene/panel activation before the reveal selector runs
    public bool hidden;            // gated out: excluded from Search
    public string gateTag;         // key for grouped hidden updates (optional)
}

/// <summary>
/// Extensible feature list + pure ranking logic. Registration is a plain list append.
/// </summary>
public class FeatureRegistry : MonoBehaviour
{
    public List<FeatureEntry> entries = new List<FeatureEntry>();

    /// <summary>Register a feature and return its entry.</summary>
    public FeatureEntry Register(string displayName, string description, string keywords,
                                 string locationPath, Action invoke,
                                 string revealElement, string revealTool)
    {
        var entry = new FeatureEntry();
        // Text fields are turned from null into empty strings, so ScoreEntry can lowercase them
        // without null checks; entries added straight to the list skip this.
        entry.displayName = displayName ?? "";
        entry.description = description ?? "";
        entry.keywords = keywords ?? "";
        entry.locationPath = locationPath ?? "";
        entry.invoke = invoke;
        entry.revealElement = revealElement;
        entry.revealTool = revealTool;
        entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Ranked matches for a case-insensitive substring query over display name, keywords,
    /// description, and location path. Every whitespace-separated query word must match
    /// somewhere in the entry; name hits outrank keyword hits outrank description/location.
    /// Empty query or no match returns an empty list — never an error.
    /// </summary>
    public List<FeatureEntry> Search(string query, int maxResults)
    {
        var results = new List<FeatureEntry>();
        if (string.IsNullOrEmpty(query))
        {
            return results;
        }
        // Lowercased once here; ScoreEntry lowercases the entry fields, so the match is
        // case-insensitive on both sides.
        var words = query.ToLowerInvariant().Split(new[] { ' ', '\t' },
                                                   StringSplitOptions.RemoveEmptyEntries);
        // A query made only of spaces or tabs leaves no words and returns nothing.
        if (words.Length == 0)
        {
            return results;
        }
        var scores = new List<int>();
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].hidden)
            {
                continue;
            }   // gated out
            int score = ScoreEntry(entries[i], words);
            if (score <= 0)
            {
                continue;
            }
            // Insert keeping descending score order (stable: ties preserve registry order).
            int slot = results.Count;
            // Strict < stops at equal scores, so a later entry lands after earlier ones with the
            // same score.
            while (slot > 0 && scores[slot - 1] < score)
            {
                slot--;
            }
            results.Insert(slot, entries[i]);
            scores.Insert(slot, score);
        }
        // A maxResults of zero or less means no limit.
        if (maxResults > 0 && results.Count > maxResults)
        {
            results.RemoveRange(maxResults, results.Count - maxResults);
        }
        return results;
    }

    /// <summary>Group gate for hidden state: every entry with matching <see cref="FeatureEntry.gateTag"/>.</summary>
    public int SetGateHidden(string tag, bool hidden)
    {
        if (string.IsNullOrEmpty(tag))
        {
            return 0;
        }
        int changed = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            // Null gate tags never match, because an empty or null tag is rejected above.
            if (entries[i].gateTag != tag)
            {
                continue;
            }
            entries[i].hidden = hidden;
            // Counts every entry with the tag, including those already in the requested state.
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Per entry score: every query word must hit somewhere (else 0 = no match); order is
    /// name prefix (4) > name (3) > keywords (2) > description/location (1).
    /// </summary>
    public int ScoreEntry(FeatureEntry e, string[] words)
    {
        string name = e.displayName.ToLowerInvariant();
        string keys = e.keywords.ToLowerInvariant();
        string desc = e.description.ToLowerInvariant();
        string loc = e.locationPath.ToLowerInvariant();
        int total = 0;
        for (int i = 0; i < words.Length; i++)
        {
            string w = words[i];
            int pts = 0;
            // Each word scores only its best field; e.g. "exp mod" against the name "Export Model"
            // gives 4 + 3 = 7.
            if (name.StartsWith(w))
            {
                pts = 4;                 // name-prefix hit ranks above an inner name hit
            }
            else if (name.Contains(w))
            {
                pts = 3;
            }
            else if (keys.Contains(w))
            {
                pts = 2;
            }
            else if (desc.Contains(w) || loc.Contains(w))
            {
                pts = 1;
            }
            else
            {
                return 0;                // a word hits nothing: entry is not a candidate
            }
            total += pts;
        }
        return total;
    }
}
