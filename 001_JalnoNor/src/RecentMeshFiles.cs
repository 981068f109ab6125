/*
 * Keeps a most-recent-first list of mesh paths in PlayerPrefs as one newline-joined string under a
 * single key. List, Add and Remove each rebuild the list from that stored string, so nothing is
 * held in memory between calls. Edits go through RemoveMatches and are written back whole by Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The most-recently-used mesh list, kept in <see cref="PlayerPrefs"/>:
/// most recent first, capped at <see cref="MaxEntries"/>, surviving
/// relaunches. Paths match case-insensitively.
/// </summary>
public static class RecentMeshFiles
{
    public const int MaxEntries = 10;

    private const string Key = "smp.meshes.recent";

    public static List<string> List()
    {
        var result = new List<string>();
        string raw = PlayerPrefs.GetString(Key, "");
        if (string.IsNullOrEmpty(raw)) return result;
        // Blank or whitespace-only pieces are dropped, but kept entries are not trimmed.
        foreach (string p in raw.Split('\n'))
            if (!string.IsNullOrEmpty(p.Trim())) result.Add(p);
        return result;
    }

    public static void Add(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        List<string> list = List();
        // Removing case-insensitive matches first moves an existing entry to the front instead of
        // duplicating it. For example, re-adding "A.obj" when "a.obj" sits third leaves a single
        // entry, now first.
        RemoveMatches(list, path);
        list.Insert(0, path);
        while (list.Count > MaxEntries) list.RemoveAt(list.Count - 1);
        Save(list);
    }

    public static void Remove(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        List<string> list = List();
        // PlayerPrefs is written only when something was actually removed.
        if (RemoveMatches(list, path)) Save(list);
    }

    public static void Clear()
    {
        PlayerPrefs.DeleteKey(Key);
        PlayerPrefs.Save();
    }

    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string stem = Path.GetFileNameWithoutExtension(path);
        // A path with no file stem, such as one ending in a separator, is shown whole.
        return string.IsNullOrEmpty(stem) ? path : stem;
    }

    public static bool Exists(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try { return File.Exists(path); }
        catch (Exception) { return false; }
    }

    private static bool RemoveMatches(List<string> list, string path)
    {
        bool removed = false;
        // Walking backward keeps RemoveAt from shifting the entries not yet checked.
        for (int i = list.Count - 1; i >= 0; i--)
            if (string.Equals(list[i], path, StringComparison.OrdinalIgnoreCase))
            {
                list.RemoveAt(i);
                removed = true;
            }
        return removed;
    }

    private static void Save(List<string> list)
    {
        PlayerPrefs.SetString(Key, string.Join("\n", list.ToArray()));
        PlayerPrefs.Save();
    }
}
