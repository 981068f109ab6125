using System.Collections.Generic;
using System.IO;

/// <summary>
/// Looks for a save interrupted between writing and installing (see ProjectArchive.Pack): a
/// readable "&lt;project&gt;.saving" beside a recent project or an autosave slot.
/// </summary>
public static class InterruptedSave
{
    public const string TempSuffix = ".saving";

    /// <summary>The newest interrupted save, or null when there is none.</summary>
    public static InterruptedSaveFind Find()
    {
        var candidates = new List<string>(RecentProjectFiles.List());
        for (int i = 0; i < ProjectAutosave.SlotCount; i++) candidates.Add(ProjectAutosave.SlotPath(i));

        InterruptedSaveFind best = null;
        foreach (string target in candidates)
        {
            string temp = target + TempSuffix;
            if (!File.Exists(temp)) continue;
            // A temp without a manifest was cut off while being written; it is not a save.
            if (ProjectArchive.ReadManifestText(temp) == null) continue;
            var found = new InterruptedSaveFind { tempPath = temp, targetPath = target, writtenAt = File.GetLastWriteTime(temp) };
            if (best == null || found.writtenAt > best.writtenAt) best = found;
        }
        return best;
    }
}
