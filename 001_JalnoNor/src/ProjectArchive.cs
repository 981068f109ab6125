using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// One place for moving a JalnoNor project between its two forms: the
/// project directory the app works from at runtime, and the single compressed
/// zip the artist shares.
///
/// The zip format is trivially simple on purpose: entries are stored with their
/// directory structure flattened - entry NAME is just the base filename, no
/// paths. Only the direct children of the project folder are packed.
/// </summary>
public static class ProjectArchive
{
    /// <summary>True when the path is a project ARCHIVE (either extension this
    /// app understands) rather than a project folder.</summary>
    public static bool IsArchivePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string extension = Path.GetExtension(path);
        // .smp is not listed here, so a bare manifest path is never treated as an archive.
        return string.Equals(extension, ".mpaintz", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".mpaint", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Packs the contents of stageDir (a project folder) into the
    /// archive at filePath, overwriting it. One zip entry per file.
    ///
    /// SAFETY: the archive is written WHOLE to &lt;destination&gt;.saving, flushed
    /// to disk, and only then swapped in via <see cref="SaveSwap.Install"/>. A
    /// failure before the swap leaves the previous saved project untouched.</summary>
    public static bool Pack(string stageDir, string filePath, out string error)
    {
        error = "";
        // The temp name sits beside the destination, so the final swap stays within one directory
        // and one volume.
        string tempPath = filePath + ".saving";
        bool built = false;

        try
        {
            // A leftover temp from an aborted save must not be mistaken for this one.
            FileOpRetry.Run(delegate {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }, "clear the previous temp file");

            string parent = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                // leaveOpen is true so the FileStream is still usable after the archive is
                // disposed, which the Flush(true) below needs.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    // Only files directly in stageDir are packed; subfolders are skipped, so every
                    // entry name is a plain file name and names cannot collide across folders.
                    string[] files = Directory.GetFiles(stageDir);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string source = files[i];
                        string entryName = Path.GetFileName(source);
                        // PNG is already deflate-compressed - storing it (NoCompression) costs a few
                        // percent of archive size and saves a full deflate pass per layer on
                        // every save. Everything else is deflated (Fastest).
                        CompressionLevel level = string.Equals(Path.GetExtension(source), ".png", StringComparison.OrdinalIgnoreCase)
                            ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
                        ZipArchiveEntry entry = archive.CreateEntry(entryName, level);
                        using (Stream entryStream = entry.Open())
                        using (FileStream source2 = File.OpenRead(source))
                            source2.CopyTo(entryStream);
                    }
                }
                // Disposing the ZipArchive wrote the central directory; now make the
                // data durable BEFORE the swap, so a power cut cannot leave a renamed
                // file whose contents never reached the disk.
                stream.Flush(true);
            }

            // built marks the point after which the temp file holds a complete archive; from here
            // a failure must keep it instead of deleting it.
            built = true;
            SaveSwap.Install(tempPath, filePath);
            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not write the project file. Check that the location is writable and has free space. Details: " + e.Message;

            if (built)
            {
                // The whole archive is on disk even though the swap failed - the
                // finished save survives, so it is recoverable rather than lost.
                Debug.LogWarning("[ProjectArchive] The packed archive was complete but could not be installed. It is kept at '"
                    + tempPath + "' and will be offered as a recovery on the next launch.");
                return false;
            }

            // Only an incomplete temp reaches this cleanup, and a cleanup failure is logged, not
            // rethrown, so the original error message is what the caller sees.
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (Exception cleanup)
            {
                Debug.LogWarning("[ProjectArchive] Could not remove temp file '" + tempPath + "': " + cleanup.Message);
            }

            return false;
        }
    }

    /// <summary>Unpacks an archive into destDir (emptied first so a stale
    /// leftover file never masquerades as a layer of this project).</summary>
    public static bool Unpack(string filePath, string destDir, out string error)
    {
        error = "";

        try
        {
            // The destination is deleted and recreated, so anything already in destDir is lost;
            // callers must pass a folder owned by the unpack.
            if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
            Directory.CreateDirectory(destDir);

            using (FileStream stream = File.OpenRead(filePath))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // The name is the base filename by construction (see Pack) -
                    // only the base filename is used rather than trusting it as a path.
                    string fileName = Path.GetFileName(entry.FullName);
                    // Entries whose name ends in a separator are directory entries with no file
                    // name and are skipped.
                    if (string.IsNullOrEmpty(fileName)) continue;

                    // Two entries with the same base name in different folders land on one target,
                    // and the later one wins because of FileMode.Create.
                    string target = Path.Combine(destDir, fileName);
                    using (Stream entryStream = entry.Open())
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                        entryStream.CopyTo(output);
                }
            }

            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not read this project file. It may be damaged or not a JalnoNor project. Details: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads just the manifest text (project.smp) out of an archive WITHOUT
    /// unpacking the whole thing - card metadata must not cost a full layer
    /// decompress per card, and must not WRITE the archive's contents anywhere.
    /// Returns null when the file or the manifest is missing.
    /// </summary>
    public static string ReadManifestText(string filePath)
    {
        // Every failure, including a file that is not a zip, becomes null plus a warning, so
        // callers cannot tell a damaged archive from a missing manifest.
        try
        {
            if (!File.Exists(filePath)) return null;

            using (FileStream stream = File.OpenRead(filePath))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // The lookup is by exact entry name, so a manifest stored under a folder path
                // inside the zip is not found and null is returned.
                ZipArchiveEntry entry = archive.GetEntry("project.smp");
                if (entry == null) return null;

                using (Stream entryStream = entry.Open())
                using (StreamReader reader = new StreamReader(entryStream))
                    return reader.ReadToEnd();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectArchive] Could not read manifest from '" + filePath + "': " + e.Message);
            return null;
        }
    }
}
