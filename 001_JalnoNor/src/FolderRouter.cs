using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Central per-use-case folder routing: every place that opens or saves a file
/// asks the router where to start instead of scattering per-site persistence.
/// <para>Priority for <see cref="Start"/> (first non-empty wins):</para>
/// <list type="number">
/// <item>the purpose's folder inside the configured <b>default content
/// directory</b>, when that directory is a known content tree;</item>
/// <item>an explicit <b>default folder</b> for that purpose (Default models /
/// textures / exports / projects);</item>
/// <item>the purpose's folder in the content tree of the loaded model
/// (<see cref="ContentTreeDetector"/>);</item>
/// <item>the last folder used for that purpose (per-purpose memory);</item>
/// <item>empty, so the dialog uses the OS last location.</item>
/// </list>
/// </summary>
public static class FolderRouter
{
    /// <summary>Where a file dialog for this purpose should start.</summary>
    public static string Start(FolderPurpose purpose)
    {
        // Start and StartOr share this order, and ExplainStart must follow it in the same order.
        string contentTree = ContentDirectoryFolder(purpose);
        if (!string.IsNullOrEmpty(contentTree)) return contentTree;
        string explicitDefault = AsFolder(ExplicitDefault(purpose));
        if (!string.IsNullOrEmpty(explicitDefault)) return explicitDefault;
        string detected = DetectedFolder(purpose);
        if (!string.IsNullOrEmpty(detected)) return detected;
        return AsFolder(LastUsed(purpose));
    }

    /// <summary>
    /// Where a dialog for this purpose should start, with a caller preference
    /// that slots into the priority chain rather than bypassing it:
    /// content directory wins, then an explicit default, then a real content
    /// tree the current model detects, then <paramref name="preferred"/> (eg.
    /// an existing file's folder) when non-empty, then per-purpose memory. An
    /// empty/invalid preference behaves exactly like <see cref="Start"/>.
    /// </summary>
    public static string StartOr(FolderPurpose purpose, string preferred)
    {
        string contentTree = ContentDirectoryFolder(purpose);
        if (!string.IsNullOrEmpty(contentTree)) return contentTree;
        string explicitDefault = AsFolder(ExplicitDefault(purpose));
        if (!string.IsNullOrEmpty(explicitDefault)) return explicitDefault;
        string detected = DetectedFolder(purpose);
        if (!string.IsNullOrEmpty(detected)) return detected;
        // The caller's preference comes after a detected tree, so a model's tree still beats, for
        // example, an existing file's folder.
        string preferredFolder = AsFolder(preferred);
        if (!string.IsNullOrEmpty(preferredFolder)) return preferredFolder;
        return AsFolder(LastUsed(purpose));
    }

    /// <summary>
    /// Records where a file dialog for this purpose ended up using. Cancels
    /// must never be charged (the chosen path is empty for those).
    /// </summary>
    public static void RecordUse(FolderPurpose purpose, string chosenPathOrFolder)
    {
        // AsFolder of an empty path is "", so a cancelled dialog records nothing.
        string folder = AsFolder(chosenPathOrFolder);
        if (string.IsNullOrEmpty(folder)) return;
        // The stored key is the numeric value of the enum, so renumbering FolderPurpose would mix
        // up saved folders.
        UserPreferences.SaveLastUsedFolder((int)purpose, folder);
    }

    /// <summary>
    /// Human-readable label for how <see cref="Start"/> would pick the dialog's
    /// starting folder — for UI affordances that must stay in lockstep with the
    /// routing decisions above.
    /// </summary>
    public static string ExplainStart(FolderPurpose purpose)
    {
        if (!string.IsNullOrEmpty(ContentDirectoryFolder(purpose))) return "Default content directory";
        if (!string.IsNullOrEmpty(AsFolder(ExplicitDefault(purpose)))) return "Default folder setting";
        if (!string.IsNullOrEmpty(DetectedFolder(purpose)))
        {
            var detector = ContentTreeDetector.Instance();
            // Detected() has already made sure the detector is fresh, so its kind matches the
            // folder that was found.
            string treeName = detector != null ? ContentTreeRules.DisplayName(detector.kind) : "content";
            return "Detected " + treeName + " project of the loaded model";
        }
        if (!string.IsNullOrEmpty(AsFolder(LastUsed(purpose)))) return "Last used";
        return "OS last location";
    }

    /// <summary>
    /// The per-purpose folder from the Default Content Directory: the
    /// configured folder's OWN content tree, mapped by purpose through the
    /// same candidate rules the detector uses (eg. a LightWave content
    /// directory opens model dialogs at Objects and texture dialogs at
    /// Images). "" when no content directory is configured, it is not a
    /// content tree, or it has no folder for the purpose — the normal priority
    /// chain then continues unchanged.
    /// </summary>
    private static string ContentDirectoryFolder(FolderPurpose purpose)
    {
        string contentDirectory = UserPreferences.GetContentDirectory();
        if (string.IsNullOrEmpty(contentDirectory)) return "";

        // Only the configured folder itself is tested; its parents are never walked, so a
        // subfolder of a tree does not count.
        ContentTreeKind kind = ContentTreeRules.KindAt(contentDirectory);
        if (kind == ContentTreeKind.None) return "";

        return ContentTreeRules.Subfolder(contentDirectory, kind, purpose);
    }

    /// <summary>The configured default folder for a purpose ("" if unset).</summary>
    private static string ExplicitDefault(FolderPurpose purpose)
    {
        switch (purpose)
        {
            case FolderPurpose.ImportModel: return UserPreferences.GetModelsFolder();
            case FolderPurpose.ImportTexture: return UserPreferences.GetTexturesFolder();
            case FolderPurpose.ExportModel: return UserPreferences.GetExportModelsFolder();
            case FolderPurpose.ExportTexture: return UserPreferences.GetExportTexturesFolder();
            case FolderPurpose.Project: return UserPreferences.GetProjectFolder();
            default: return "";
        }
    }

    /// <summary>The detected content tree's folder for a purpose ("" when no
    /// tree is detected or the tree has no folder for it) — per purpose, never
    /// leaking another use case's folder.</summary>
    private static string DetectedFolder(FolderPurpose purpose)
    {
        return ContentTreeDetector.Detected(purpose);
    }

    /// <summary>The remembered last-used folder for a purpose.</summary>
    private static string LastUsed(FolderPurpose purpose)
    {
        return UserPreferences.GetLastUsedFolder((int)purpose);
    }

    /// <summary>
    /// Normalises a stored path to a folder the dialog can start in: directories
    /// pass through, files (and paths whose parent folder exists) yield their
    /// directory, and anything else yields "" so the chain continues.
    /// </summary>
    public static string AsFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        try
        {
            if (Directory.Exists(path)) return path;
            // A saved file path turns into the folder that holds it.
            if (File.Exists(path)) return Path.GetDirectoryName(path);

            // A file that has since been deleted still gives its folder, as long as that folder
            // exists.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory)) return directory;
        }
        catch (Exception)
        {
            return "";
        }
        return "";
    }
}
