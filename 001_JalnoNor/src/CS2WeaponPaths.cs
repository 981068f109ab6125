using System.IO;
using UnityEngine;

/// <summary>Where downloaded weapon models live on this machine: one OBJ per weapon under the cache folder.</summary>
public static class CS2WeaponPaths
{
    /// <summary>The cache folder, under the app's persistent data.</summary>
    public static string Folder
    {
        get { return Path.Combine(Application.persistentDataPath, "CS2Weapons"); }
    }

    public static string ObjPath(string objStem)
    {
        return Path.Combine(Folder, objStem + ".obj");
    }

    public static bool HasObj(string objStem)
    {
        return !string.IsNullOrEmpty(objStem) && File.Exists(ObjPath(objStem));
    }

    /// <summary>How many of the weapons have their model on disk.</summary>
    public static int InstalledCount(CS2Weapon[] weapons)
    {
        int n = 0;
        if (weapons != null) foreach (CS2Weapon w in weapons) if (w != null && HasObj(w.objStem)) n++;
        return n;
    }

    /// <summary>Total size of every file in the cache folder.</summary>
    public static long CacheSizeBytes()
    {
        if (!Directory.Exists(Folder)) return 0;
        long total = 0;
        foreach (string f in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
        return total;
    }

    /// <summary>"0 B", "12.3 KB", "26.5 MB".</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024L * 1024L) return (bytes / 1024f).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024L * 1024L) return (bytes / (1024f * 1024f)).ToString("0.0") + " MB";
        return (bytes / (1024f * 1024f * 1024f)).ToString("0.00") + " GB";
    }
}
