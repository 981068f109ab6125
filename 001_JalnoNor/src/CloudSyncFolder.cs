using System;
using System.IO;
using UnityEngine;

// Detects cloud-sync placeholders and synced folders.
//   IsPlaceholder    -- the file's own recall/offline attribute bits.
//   IsInSyncedFolder -- whether the path lives under a known sync client's configured root (OneDrive reads
//                       its account environment variables) or inside a folder named after a sync client.
public static class CloudSyncFolder
{
    public const int FileAttributeRecallOnDataAccess = 0x00400000;
    public const int FileAttributeRecallOnOpen = 0x00040000;
    public const int FileAttributeOffline = 0x00001000;

    // True if any of the recall-on-access or offline bits are set on the file itself.
    public static bool IsPlaceholder(string path)
    {
        try
        {
            // An empty or missing path gives false. Any exception while reading attributes is
            // logged and also gives false.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            int attrs = (int)File.GetAttributes(path);
            return (attrs & FileAttributeRecallOnDataAccess) != 0
                || (attrs & FileAttributeRecallOnOpen) != 0
                || (attrs & FileAttributeOffline) != 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CloudSyncFolder] Could not read attributes of '" + path + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the sync client's display name, or "" when the path matches none.
    /// </summary>
    public static string SyncClientFor(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";

        string full;
        // A path that cannot be made absolute is matched as given.
        try { full = Path.GetFullPath(path); }
        catch (Exception) { full = path; }

        // The OneDrive account roots from the environment are checked before any folder-name
        // match, and any hit reports "OneDrive".
        foreach (string envName in new string[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string root = SafeEnv(envName);
            if (!string.IsNullOrEmpty(root) && StartsWithFolder(full, root)) return "OneDrive";
        }

        // Not under any account root: fall back to the client folder names.
        string[] clientFolders = new string[]
        {
            "OneDrive", "Dropbox", "Google Drive", "GoogleDrive", "iCloudDrive", "iCloud Drive",
            "Creative Cloud Files", "Box", "pCloudDrive"
        };
        // Path components are compared whole and case-insensitively, from the root down, and the
        // first hit wins. "GoogleDrive" is reported as "Google Drive".
        string[] parts = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        for (int i = 0; i < parts.Length; i++)
        {
            for (int f = 0; f < clientFolders.Length; f++)
            {
                if (string.Equals(parts[i], clientFolders[f], StringComparison.OrdinalIgnoreCase))
                {
                    return clientFolders[f] == "GoogleDrive" ? "Google Drive" : clientFolders[f];
                }
            }
            // Organisation accounts name the folder 'OneDrive - <org>'.
            if (parts[i].StartsWith("OneDrive -", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
        }
        return "";
    }

    public static bool IsInSyncedFolder(string path)
    {
        return SyncClientFor(path).Length > 0;
    }

    static string SafeEnv(string name)
    {
        // An unset variable gives null, which the caller's IsNullOrEmpty check treats as no root.
        try { return Environment.GetEnvironmentVariable(name); }
        catch (Exception) { return ""; }
    }

    static bool StartsWithFolder(string full, string root)
    {
        try { root = Path.GetFullPath(root); }
        catch (Exception) { }
        // Trailing separators are trimmed so a root ending in a separator still matches. A root
        // that trims to nothing never matches.
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (root.Length == 0) return false;

        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // Without this, 'C:\OneDriveX' would match a root of 'C:\OneDrive'.
        return full.Length == root.Length
            || full[root.Length] == Path.DirectorySeparatorChar
            || full[root.Length] == Path.AltDirectorySeparatorChar;
    }
}
