using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Turns the [[bracketed]] control names in a Tutor answer into chips, and shows a chip's control
/// on screen when it is clicked. It never presses anything.
/// </summary>
public class TutorReveals : MonoBehaviour
{
    public FeatureRegistry registry;
    public FeatureRevealHighlighter highlighter;

    /// <summary>One piece of an answer: plain text (entry null) or a control's name with its entry.</summary>
    public class Run
    {
        public FeatureEntry entry;
        public string text;
    }

    /// <summary>
    /// The answer in runs of plain text and chips. Names no visible feature goes by stay plain text
    /// without their brackets. Empty when there is no chip at all, so the caller shows one paragraph.
    /// </summary>
    public List<Run> Split(string answer)
    {
        List<Run> runs = new List<Run>();
        if (string.IsNullOrEmpty(answer) || registry == null) return runs;
        bool anyChip = false;
        int pos = 0;
        System.Text.StringBuilder plain = new System.Text.StringBuilder();
        while (pos < answer.Length)
        {
            int open = answer.IndexOf("[[", pos, StringComparison.Ordinal);
            int close = open >= 0 ? answer.IndexOf("]]", open + 2, StringComparison.Ordinal) : -1;
            if (open < 0 || close < 0) { plain.Append(answer, pos, answer.Length - pos); break; }
            plain.Append(answer, pos, open - pos);
            string name = answer.Substring(open + 2, close - open - 2).Trim();
            FeatureEntry entry = Find(name);
            if (entry == null) plain.Append(name);
            else
            {
                Flush(runs, plain);
                runs.Add(new Run { entry = entry, text = name });
                anyChip = true;
            }
            pos = close + 2;
        }
        Flush(runs, plain);
        if (!anyChip) runs.Clear();
        return runs;
    }

    private static void Flush(List<Run> runs, System.Text.StringBuilder plain)
    {
        if (plain.Length > 0 && plain.ToString().Trim().Length > 0) runs.Add(new Run { entry = null, text = plain.ToString().Trim() });
        plain.Length = 0;
    }

    private FeatureEntry Find(string name)
    {
        for (int i = 0; i < registry.entries.Count; i++)
        {
            FeatureEntry e = registry.entries[i];
            if (e != null && !e.hidden && string.Equals(e.displayName, name, StringComparison.OrdinalIgnoreCase)) return e;
        }
        return null;
    }

    /// <summary>Shows where the entry's control lives; false when it cannot be found on screen.</summary>
    public bool Reveal(FeatureEntry entry)
    {
        if (entry == null || highlighter == null) return false;
        if (string.IsNullOrEmpty(entry.revealElement) && string.IsNullOrEmpty(entry.revealTool)) return false;
        highlighter.Reveal(entry);
        if (string.IsNullOrEmpty(entry.revealElement)) return true;
        VisualElement root = highlighter.uiDocument != null ? highlighter.uiDocument.rootVisualElement : null;
        if (root == null) return false;
        string s = entry.revealElement;
        return (s.StartsWith(".") ? root.Q(null, s.Substring(1)) : root.Q(s)) != null;
    }
}
