using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The most-recently-used project list. Same shape as
/// <see cref="RecentMeshFiles"/>, kept in <see cref="PlayerPrefs"/> under its
/// own key, plus <see cref="MostRecentExistingFolder"/>.
/// </summary>
public static class RecentProjectFiles
{
    public const int MaxEntries = 10;

    private const string Key = "smp.projects.recent";

    public static List<string> List()
    {
        var result = new List<string>();
        string raw = PlayerPrefs.GetString(Key, "");
        if (string.IsNullOrEmpty(raw)) return result;
        // Same '\n'-joined storage as RecentMeshFiles, under its own key.
        foreach (string p in raw.Split('\n'))
            if (!string.IsNullOrEmpty(p.Trim())) result.Add(p);
        return result;
    }

    public static void Add(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        List<string> list = List();
        // Case-insensitive removal keeps one entry per path, moved to the front.
        RemoveMatches(list, path);
        list.Insert(0, path);
        while (list.Count > MaxEntries) list.RemoveAt(list.Count - 1);
        Save(list);
    }

    public static void Remove(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        List<string> list = List();
        if (RemoveMatches(list, path)) Save(list);
    }

    /// <summary>
    /// The folder to open the file browser at, or an empty string: the
    /// parent directory of the newest entry that still exists.
    /// </summary>
    public static string MostRecentExistingFolder()
    {
        foreach (string path in List())
        {
            // Entries that no longer exist are skipped, not removed from the list.
            if (!ProjectLocation.Exists(path)) continue;
            string folder = Path.GetDirectoryName(path);
            // A path with no directory part is skipped and the next entry is tried.
            if (!string.IsNullOrEmpty(folder)) return folder;
        }
        return "";
    }

    private static bool RemoveMatches(List<string> list, string path)
    {
        bool removed = false;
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
