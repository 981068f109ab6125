using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Where projects live on disk and how files inside one are named.
/// </summary>
public static class ProjectPaths
{
    public const string RootFolderName = "SimpleMeshProjects";
    public const string ManifestFileName = "project.smp";
    // Work folder for an in-progress save.
    public const string StageFolderName = "ProjectStage";
    // Working cache folder for the open project.
    public const string CacheFolderName = "ProjectCache";

    /// <summary>
    /// Save work folder holding the files while a project is being written.
    /// </summary>
    public static string SaveStageDirectory()
    {
        return Path.Combine(Application.persistentDataPath, StageFolderName);
    }

    /// <summary>
    /// Fresh, empty save work folder. An existing stage folder is rotated to
    /// <see cref="PreviousSaveStageDirectory"/>, replacing any earlier one;
    /// if that fails, it is cleared instead.
    /// </summary>
    public static string FreshSaveStageDirectory()
    {
        string dir = SaveStageDirectory();

        if (Directory.Exists(dir))
        {
            try
            {
                // The rotation deletes any older previous stage first, because Directory.Move
                // throws when the target exists.
                string old = PreviousSaveStageDirectory();
                if (Directory.Exists(old)) Directory.Delete(old, true);
                Directory.Move(dir, old);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[ProjectPaths] Could not rotate the save stage; " +
                           $"clearing it instead. {ex.Message}");
                // If even clearing fails, CreateDirectory below still succeeds on the existing
                // folder, so the stage may not be empty.
                try { Directory.Delete(dir, true); }
                catch (System.Exception ex2) { Debug.LogWarning("[ProjectPaths] Could not clear the save stage: " + ex2.Message); }
            }
        }

        // CreateDirectory is a no-op when the folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The previous stage folder once rotated out of the way: kept until the
    /// next fresh stage is being set up.
    /// </summary>
    public static string PreviousSaveStageDirectory()
    {
        return Path.Combine(Application.persistentDataPath, "ProjectStage_prev");
    }

    /// <summary>
    /// Removes the spent save stage after a successful save.
    /// </summary>
    public static void ClearSaveStageAfterSuccess()
    {
        string dir = SaveStageDirectory();
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[ProjectPaths] Could not clean the save stage: " +
                       $"{ex.Message}");
        }
    }

    /// <summary>
    /// The single working cache folder for what is open right now, kept
    /// apart from any project folder.
    /// </summary>
    public static string OpenCacheDirectory()
    {
        // Every open project shares this one cache folder.
        return Path.Combine(Application.persistentDataPath, CacheFolderName, "current");
    }

    /// <summary>
    /// Root folder that holds one sub-folder per project.
    /// </summary>
    public static string RootDirectory()
    {
        return Path.Combine(Application.persistentDataPath, RootFolderName);
    }

    public static string EnsureRoot()
    {
        string dir = RootDirectory();
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The folder of one project. The name is sanitized, so it is safe to
    /// pass a name typed by the user.
    /// </summary>
    public static string ProjectDirectory(string projectName)
    {
        // Two names that sanitize alike, e.g. "a:b" and "a?b" on Windows, map to the same folder.
        return Path.Combine(RootDirectory(), SanitizeName(projectName));
    }

    public static string ManifestPath(string projectName)
    {
        return Path.Combine(ProjectDirectory(projectName), ManifestFileName);
    }

    public static bool ProjectExists(string projectName)
    {
        return File.Exists(ManifestPath(projectName));
    }

    /// <summary>
    /// All saved project names, most recently saved first.
    /// </summary>
    public static List<string> ListProjects()
    {
        var result = new List<string>();
        string root = RootDirectory();
        if (!Directory.Exists(root)) return result;

        // Newest first.
        var dirs = new List<string>(Directory.GetDirectories(root));
        // Folders without a manifest sort as DateTime.MinValue, so they go last; they are filtered
        // out below anyway.
        dirs.Sort((AA, BB) =>
        {
            System.DateTime A = ManifestWriteTime(AA);
            System.DateTime B = ManifestWriteTime(BB);
            return B.CompareTo(A);
        });

        foreach (string dir in dirs)
        {
            // Only folders holding a manifest count as projects; the folder name is returned
            // unsanitized-as-stored.
            if (File.Exists(Path.Combine(dir, ManifestFileName)))
                result.Add(Path.GetFileName(dir));
        }
        return result;
    }

    private static System.DateTime ManifestWriteTime(string dir)
    {
        string m = Path.Combine(dir, ManifestFileName);
        if (!File.Exists(m)) return System.DateTime.MinValue;
        // UTC times are used for sorting so local clock changes do not reorder the list.
        return File.GetLastWriteTimeUtc(m);
    }

    /// <summary>
    /// Local time of a project's manifest's last write, for UI display.
    /// Returns <c>DateTime.MinValue</c> for a missing manifest.
    /// </summary>
    public static System.DateTime ManifestWriteTimeLocal(string projectName)
    {
        string m = ManifestPath(projectName);
        if (!File.Exists(m)) return System.DateTime.MinValue;
        // Local time is used here, unlike the UTC time used for sorting.
        return File.GetLastWriteTime(m);
    }

    /// <summary>
    /// Deletes a project folder and everything in it. A failure is logged
    /// rather than thrown. Returns true when the folder no longer exists
    /// afterwards (whether this call removed it or it was already missing).
    /// </summary>
    public static bool DeleteProject(string projectName)
    {
        string dir = ProjectDirectory(projectName);
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // A folder that is already gone also returns true.
            return true;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[ProjectPaths] Could not delete project '{projectName}': " +
                     $"{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Turns a user-typed name into one that is safe for a folder.
    /// </summary>
    public static string SanitizeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Untitled";

        // Invalid characters depend on the platform, so the same name may sanitize differently on
        // other systems.
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
        {
            bool bad = false;
            for (int i = 0; i < invalid.Length; i++)
                if (c == invalid[i]) { bad = true; break; }
            sb.Append(bad ? '_' : c);
        }

        // Trimming after the replacement can leave nothing (e.g. "   "), and "." or ".." would be
        // the projects root or its parent; all of these become "Untitled".
        string cleaned = sb.ToString().Trim();
        return cleaned.Length > 0 && cleaned != "." && cleaned != ".." ? cleaned : "Untitled";
    }

    /// <summary>
    /// Path of one submesh's OBJ in the project's folder.
    /// </summary>
    public static string SubmeshObjPath(string projectDir, int submesh)
    {
        return Path.Combine(projectDir, $"submesh{submesh}.obj");
    }

    /// <summary>
    /// Path of one layer PNG of a submesh in the given folder.
    /// </summary>
    public static string LayerPngPath(string projectDir, int submesh, int layer)
    {
        return Path.Combine(projectDir, $"submesh{submesh}_layer{layer}.png");
    }

    /// <summary>
    /// <see cref="SubmeshObjPath"/> but for a given base name.
    /// </summary>
    public static string SubmeshObjPathNamed(string projectDir, string baseName)
    {
        return Path.Combine(projectDir, $"{baseName}.obj");
    }

    /// <summary>
    /// <see cref="LayerPngPath"/> but for a given base name.
    /// </summary>
    public static string LayerPngPathNamed(string projectDir, string baseName, int layer)
    {
        return Path.Combine(projectDir, $"{baseName}_layer{layer}.png");
    }

    /// <summary>
    /// Path of one layer PNG of a paint channel, with the channel's token
    /// in the file name.
    /// </summary>
    public static string ChannelLayerPngPathNamed(string projectDir, string baseName,
        string channelToken, int layer)
    {
        return Path.Combine(projectDir, $"{baseName}_{channelToken}_layer{layer}.png");
    }

    /// <summary>
    /// Path of one reference image slot in the project's folder.
    /// </summary>
    public static string ReferencePngPath(string projectDir, int index)
    {
        return Path.Combine(projectDir, $"ref{index}.png");
    }

    /// <summary>
    /// Path of the paint mask saved alongside a project.
    /// </summary>
    public static string MaskPngPathNamed(string projectDir, string baseName)
    {
        return Path.Combine(projectDir, $"{baseName}_mask.png");
    }

    /// <summary>
    /// Path of one slot of the paint mask's saved states.
    /// </summary>
    public static string MaskSlotPngPathNamed(string projectDir, string baseName, int slot)
    {
        return Path.Combine(projectDir, $"{baseName}_maskslot{slot}.png");
    }

    /// <summary>
    /// Path of the transparency mask saved alongside a project.
    /// </summary>
    public static string TransMaskPngPathNamed(string projectDir, string baseName)
    {
        return Path.Combine(projectDir, $"{baseName}_transmask.png");
    }

    /// <summary>
    /// Path of a source model copy inside the project folder.
    /// </summary>
    public static string SourceModelPath(string projectDir, string fileName)
    {
        return Path.Combine(projectDir, fileName);
    }

    /// <summary>
    /// Path of the ghosts list in a project's folder.
    /// </summary>
    public static string GhostsPath(string projectDir)
    {
        return Path.Combine(projectDir, "ghosts.txt");
    }
}
