using System;
using System.Globalization;
using System.IO;

/// <summary>
/// The one place OnlineMaterials/ is spelled out, and every byte the downloader puts on disk.
///
/// <para>
/// Everything is a full path under Application.persistentDataPath.
/// </para>
/// </summary>
public static class OnlineMaterialPaths
{
    /// <summary>The folder name every cached file lives under.</summary>
    public const string FolderName = "OnlineMaterials";

    /// <summary>Where every cached map, archive and catalog lives. Deliberately not under Assets/.</summary>
    public static string RootDirectory()
    {
        // The cache sits outside Assets/ so the editor never imports it.
        return Path.Combine(UnityEngine.Application.persistentDataPath, FolderName);
    }

    /// <summary>One directory per (provider, asset, resolution).</summary>
    public static string AssetDirectory(string provider, string id, string res)
    {
        // Each part is sanitized on its own, so no id can add a separator or climb out of the
        // root.
        return Path.Combine(Path.Combine(Path.Combine(RootDirectory(), Sanitize(provider)), Sanitize(id)), Sanitize(res));
    }

    /// <summary>The single cached catalogue for a provider.</summary>
    public static string CatalogCachePath(string provider)
    {
        // One file per provider; a later save replaces the earlier one.
        return Path.Combine(RootDirectory(), "catalog_" + Sanitize(provider) + ".json");
    }

    /// <summary>Bytes cached. 0 when the folder is absent or unreadable.</summary>
    public static long CacheSizeBytes()
    {
        try
        {
            string root = RootDirectory();
            if (!Directory.Exists(root)) return 0L;

            long total = 0L;
            string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // A file that vanishes or cannot be read mid-count is skipped, not fatal.
                try { total += new FileInfo(files[i]).Length; } catch { }
            }
            return total;
        }
        catch { return 0L; }
    }

    /// <summary>Deletes the whole cache. True when there is no cache left afterwards.</summary>
    public static bool ClearCache()
    {
        try
        {
            string root = RootDirectory();
            if (!Directory.Exists(root)) return true;

            // Recursive delete; one locked file fails the whole call and returns false.
            Directory.Delete(root, true);
            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OnlineMaterialPaths] Could not clear the material cache: " + ex.Message);
            return false;
        }
    }

    /// <summary>Creates the directory if it is missing. True once it exists; false does not throw - a cache that cannot be written still downloads.</summary>
    public static bool EnsureDirectory(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) return false;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OnlineMaterialPaths] Could not create " + dir + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Writes bytes into an existing directory. False on failure rather than a throw.</summary>
    public static bool WriteBytes(string fullPath, byte[] data)
    {
        try
        {
            // Empty data is refused, so a zero-length file is never cached and mistaken for a hit.
            if (string.IsNullOrEmpty(fullPath) || data == null || data.Length == 0) return false;
            File.WriteAllBytes(fullPath, data);
            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OnlineMaterialPaths] Could not write " + fullPath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Reads a file as bytes. Null when it is missing or unreadable.</summary>
    public static byte[] ReadBytes(string fullPath)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return null;
            return File.ReadAllBytes(fullPath);
        }
        catch { return null; }
    }

    /// <summary>Reads a file as text. Null when it is missing or unreadable.</summary>
    public static string ReadText(string fullPath)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return null;
            return File.ReadAllText(fullPath);
        }
        catch { return null; }
    }

    /// <summary>Writes text, creating the directory first. False on failure rather than a throw.</summary>
    public static bool WriteText(string fullPath, string text)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            if (!EnsureDirectory(Path.GetDirectoryName(fullPath))) return false;
            File.WriteAllText(fullPath, text);
            return true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OnlineMaterialPaths] Could not write " + fullPath + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Hours since the file was last written. double.MaxValue when it does not exist or that cannot be read.</summary>
    public static double AgeHours(string fullPath)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return double.MaxValue;
            DateTime written = File.GetLastWriteTimeUtc(fullPath);
            // Measured in UTC on both sides, so time-zone changes do not shift the age.
            return (DateTime.UtcNow - written).TotalHours;
        }
        catch { return double.MaxValue; }
    }

    /// <summary>"12.4 MB", "812 KB", "1.10 GB", or "empty".</summary>
    public static string FormatSize(long bytes)
    {
        // Zero and negative sizes both read "empty".
        if (bytes <= 0L) return "empty";

        CultureInfo inv = CultureInfo.InvariantCulture;
        double gb = bytes / (1024.0 * 1024.0 * 1024.0);
        // Binary units: 1,181,116,006 bytes is 1.10 GB; 13,002,342 bytes is 12.4 MB.
        if (gb >= 1.0) return gb.ToString("F2", inv) + " GB";

        double mb = bytes / (1024.0 * 1024.0);
        if (mb >= 1.0) return mb.ToString("F1", inv) + " MB";

        // Below 1 MB the KB figure is rounded, so 512 bytes reads "1 KB" and 400 bytes reads "0
        // KB".
        return (bytes / 1024.0).ToString("F0", inv) + " KB";
    }

    /// <summary>Keeps a provider id, asset id or resolution safe as one path segment. Keeps letters, digits, '_', '-' and '.'; anything else becomes '_'.</summary>
    public static string Sanitize(string segment)
    {
        if (string.IsNullOrEmpty(segment)) return "unknown";

        char[] chars = segment.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.';
            if (!ok) chars[i] = '_';
        }

        // Trims dots so "." and ".." cannot become a segment that means the same or the parent
        // folder; spaces are already gone.
        string s = new string(chars).Trim('.', ' ');
        // Null, empty or all-dot input becomes "unknown", so two such assets share one folder.
        return string.IsNullOrEmpty(s) ? "unknown" : s;
    }
}
