using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The project-save file swap: a file written to a temp is installed over
/// the live name, and the previous file is kept as <c>&lt;x&gt;.bak</c>.
/// </summary>
public static class SaveSwap
{
    public const string BackupSuffix = ".bak";

    /// <summary>
    /// Sibling backup path for <paramref name="filePath"/>.
    /// </summary>
    public static string BackupPathFor(string filePath)
    {
        return filePath + BackupSuffix;
    }

    /// <summary>
    /// Installs <paramref name="tempPath"/> as <paramref name="filePath"/>.
    /// With no prior file, the temp is simply moved into place. Otherwise
    /// <see cref="File.Replace(string, string, string, bool)"/> swaps it in,
    /// keeping the old file as the backup; on an <see cref="IOException"/>
    /// it falls back to moving the old file aside and the temp into place,
    /// restoring the old file if that final move fails. Every step runs
    /// through <see cref="FileOpRetry.Run"/>.
    /// </summary>
    /// <param name="tempPath">Sibling temp to install.</param>
    /// <param name="filePath">Final destination.</param>
    public static void Install(string tempPath, string filePath)
    {
        string backupPath = BackupPathFor(filePath);

        // With no live file there is nothing to back up, so the temp is only renamed.
        if (!File.Exists(filePath))
        {
            // No prior file to preserve.
            FileOpRetry.Run(() => File.Move(tempPath, filePath),
                "install new project file");
            return;
        }

        try
        {
            // File.Replace overwrites any existing backup; an IOException here falls through to
            // the manual swap, while other exceptions propagate.
            FileOpRetry.Run(() => File.Replace(tempPath, filePath,
                backupPath, true), "replace project file");
            return;
        }
        catch (IOException e)
        {
            Debug.LogWarning($"[SaveSwap] File.Replace unavailable here " +
                             $"({e.Message}); falling back to move-aside.");
        }

        // Preserve-then-rename: an existing .bak is removed first, since
        // File.Move onto an existing destination throws.
        FileOpRetry.Run(() =>
        {
            // The delete and move retry together, so a retry after a partial run finds no stale
            // backup in the way.
            if (File.Exists(backupPath)) File.Delete(backupPath);
            File.Move(filePath, backupPath);
        }, "move previous project file aside");

        try
        {
            FileOpRetry.Run(() => File.Move(tempPath, filePath),
                "install new project file");
        }
        catch
        {
            // Don't leave the project without a live file: put the prior
            // one back in place.
            try
            {
                // The backup is restored only when the live name is still free, so a file that did
                // land is not overwritten.
                if (!File.Exists(filePath) && File.Exists(backupPath))
                    File.Move(backupPath, filePath);
            }
            catch (Exception restoreFailure)
            {
                Debug.LogError($"[SaveSwap] Could not restore the previous " +
                               $"project file after a failed install. It is " +
                               $"at '{backupPath}'. {restoreFailure.Message}");
            }
            // The original install failure is rethrown even when the restore succeeds.
            throw;
        }
    }
}
