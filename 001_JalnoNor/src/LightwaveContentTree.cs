using System.Collections.Generic;
using System.IO;

/// <summary>
/// Finds the LightWave Content Directory a model lies in: the nearest folder above the model
/// that holds an Objects folder beside an Images or Scenes folder.
/// </summary>
public class LightwaveContentTree
{
    /// <summary>The standard LightWave content folders looked for.</summary>
    public static readonly string[] FolderNames = { "Objects", "Images", "Scenes" };

    /// <summary>The outcome of a detection.</summary>
    public class Report
    {
        public bool detected;
        public string contentFolder = "";
        public List<string> foundFolders = new List<string>();

        /// <summary>The content folders found, comma separated.</summary>
        public string FoundFolderNames()
        {
            return string.Join(", ", foundFolders);
        }
    }

    public static Report Detect(string lwoPath)
    {
        var report = new Report();
        if (string.IsNullOrEmpty(lwoPath)) return report;
        try
        {
            DirectoryInfo dir = new FileInfo(lwoPath).Directory;
            for (; dir != null; dir = dir.Parent)
            {
                var found = new List<string>();
                foreach (string name in FolderNames)
                    if (Directory.Exists(Path.Combine(dir.FullName, name))) found.Add(name);
                if (found.Contains("Objects") && found.Count >= 2)
                {
                    report.detected = true;
                    report.contentFolder = dir.FullName;
                    report.foundFolders = found;
                    return report;
                }
            }
        }
        catch (System.Exception)
        {
        }
        return report;
    }
}
