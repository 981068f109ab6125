using System.IO;

/// <summary>Where the Save Project dialog opens.</summary>
public static class ProjectDialogFolder
{
    /// <summary>
    /// The folder of the current project file when it still exists; otherwise the folder of the
    /// newest recent project that exists, then the projects start folder of the folder router.
    /// </summary>
    public static string SaveStart(string currentProjectFilePath)
    {
        if (!string.IsNullOrEmpty(currentProjectFilePath))
        {
            string dir = Directory.Exists(currentProjectFilePath) ? currentProjectFilePath : Path.GetDirectoryName(currentProjectFilePath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
        }
        string recent = RecentProjectFiles.MostRecentExistingFolder();
        if (!string.IsNullOrEmpty(recent)) return recent;
        return FolderRouter.Start(FolderPurpose.Project);
    }
}
