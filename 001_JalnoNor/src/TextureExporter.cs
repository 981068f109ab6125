using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TriLibCore.SFB;

/// <summary>
/// Exports textures as image files with a save file dialog.
/// </summary>
public class TextureExporter : MonoBehaviour
{
    /// <summary>
    /// Both events fire on the main thread from inside the export calls; one export can raise
    /// OnExportError for several maps and still raise OnExportComplete.
    /// </summary>
    public event System.Action<string> OnExportComplete;
    public event System.Action<string> OnExportError;

    [HideInInspector]
    public string lastExportPath = "";

    /// <summary>
    /// Export textures with folder browser dialog (only one dialog)
    /// </summary>
    public void ExportTextures(List<Texture2D> textures, string modelName)
    {
        if (textures == null || textures.Count == 0)
        {
            string msg = "No textures to export.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            return;
        }

        string folder = ModernFolderPicker.PickFolder("Choose Export Folder", "");
        if (string.IsNullOrEmpty(folder))
            return;

        ExportTexturesToFolder(textures, modelName, folder);
    }

    /// <summary>
    /// Export textures directly to selected folder (no dialogs)
    /// </summary>
    public void ExportTexturesToFolder(List<Texture2D> textures, string modelName, string folder)
    {
        if (textures == null || textures.Count == 0)
        {
            string msg = "No textures to export.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            return;
        }

        // Create folder if it doesn't exist
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        string baseName = SanitizeFilename(modelName);
        int exportedCount = 0;

        // The Settings choice decides the export format. Read it once here so
        // every texture in the set is written in the same format.
        TextureFileFormat format = TextureExportFormatSetting.Current();
        string ext = "." + TextureFileFormats.Extension(format);

        for (int i = 0; i < textures.Count; i++)
        {
            Texture2D tex = textures[i];
            if (tex == null) continue;

            string filename = baseName + "_Paint_" + i + ext;
            string savePath = Path.Combine(folder, filename);

            // Check if file exists and add suffix if needed
            int suffix = 1;
            // Existing files are never overwritten here; the name gets _1, _2 and so on until it
            // is free.
            while (File.Exists(savePath))
            {
                filename = baseName + "_Paint_" + i + "_" + suffix + ext;
                savePath = Path.Combine(folder, filename);
                suffix++;
            }

            try
            {
                // The watermark draws on the caller's texture itself, which is acceptable only
                // because that texture is destroyed right after.
                ApplyTrialWatermark(tex);
                byte[] pngData = TextureEncoder.Encode(tex, format);
                File.WriteAllBytes(savePath, pngData);
                exportedCount++;
                Debug.Log("[TextureExporter] Saved: " + savePath);
            }
            catch (Exception ex)
            {
                Debug.LogError("[TextureExporter] Failed to save " + savePath + ": " + ex.Message);
                if (OnExportError != null) OnExportError(ex.Message);
            }

            UnityEngine.Object.Destroy(tex);
        }

        // Skips CleanupTextures because each texture was already destroyed inside the loop.
        textures.Clear();
        lastExportPath = folder;

        string result = "Exported " + exportedCount + " texture(s) to: " + folder;
        Debug.Log("[TextureExporter] " + result);
        if (OnExportComplete != null) OnExportComplete(result);
    }

    /// <summary>
    /// Export textures named after a base name and a suffix using a save-file dialog
    /// in the file type chosen on Settings.
    /// Suffix e.g. "Base", "MetallicSmoothness", "Emissive".
    /// </summary>
    public void ExportNamedTextures(List<Texture2D> textures, List<string> suffixes, string baseName)
    {
        ExportNamedTextures(textures, suffixes, baseName, true);
    }

    public void ExportNamedTextures(List<Texture2D> textures, List<string> suffixes, string baseName, bool watermark)
    {
        string chosenFolder;
        string chosenStem;
        ExportNamedTexturesAsk(textures, suffixes, baseName, watermark, out chosenFolder, out chosenStem);
    }

    /// <summary>
    /// Save textures as named files in one go, forcing a single file format
    /// regardless of the Settings preference.
    /// </summary>
    public void ExportNamedTexturesForcedFormat(List<Texture2D> textures, List<string> suffixes,
        string baseName, bool watermark, TextureFileFormat format)
    {
        if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
        {
            string msg = "Nothing to export.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            CleanupTextures(textures);
            return;
        }

        string stem = SanitizeFilename(string.IsNullOrEmpty(baseName) ? "Texture" : baseName);
        string forcedExt = TextureFileFormats.Extension(format);

        ItemWithStream picked = NativeDialogs.SaveFilePanel(
            "Save Textures",
            FolderRouter.Start(FolderPurpose.ExportTexture),
            stem,
            forcedExt);
        if (picked == null || !picked.HasData)
        {
            CleanupTextures(textures);
            return;
        }

        string folder = Path.GetDirectoryName(picked.Name);
        if (string.IsNullOrEmpty(folder))
            folder = Directory.GetCurrentDirectory();
        string chosenStem = Path.GetFileNameWithoutExtension(picked.Name);
        if (string.IsNullOrEmpty(chosenStem))
            chosenStem = stem;

        // The dialog's own extension is ignored here; the forced format always decides the
        // encoder.
        if (WriteNamedTextures(textures, suffixes, chosenStem, folder, watermark, baseName, format))
            FolderRouter.RecordUse(FolderPurpose.ExportTexture, folder);
    }

    // Ask for one target with a native save dialog, then write every map from
    // that one answer.
    public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes,
        string baseName, bool watermark, out string chosenFolder, out string chosenStem)
    {
        string meshNameFallback = baseName;
        return ExportNamedTexturesAsk(textures, suffixes, baseName, meshNameFallback, watermark,
            out chosenFolder, out chosenStem);
    }

    public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes,
        string baseName, string meshNameFallback, bool watermark,
        out string chosenFolder, out string chosenStem)
    {
        TextureFileFormat ignoredFormat;
        return ExportNamedTexturesAsk(textures, suffixes, baseName, meshNameFallback, watermark,
            out chosenFolder, out chosenStem, out ignoredFormat);
    }

    // The picked format is surfaced to the caller.
    public bool ExportNamedTexturesAsk(List<Texture2D> textures, List<string> suffixes,
        string baseName, string meshNameFallback, bool watermark,
        out string chosenFolder, out string chosenStem, out TextureFileFormat chosenFormat)
    {
        // Out values are set before any early return, so callers always receive defined values,
        // and chosenFolder stays empty on failure.
        chosenFolder = "";
        chosenStem = "";
        chosenFormat = TextureExportFormatSetting.Current();
        if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
        {
            string msg = "Nothing to export.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            CleanupTextures(textures);
            return false;
        }

        string stem = SanitizeFilename(string.IsNullOrEmpty(baseName) ? "Texture" : baseName);
        TextureFileFormat format = TextureExportFormatSetting.Current();

        ItemWithStream picked = NativeDialogs.SaveFilePanel(
            "Save Textures",
            FolderRouter.Start(FolderPurpose.ExportTexture),
            stem,
            TextureFileFormats.Extension(format));
        if (picked == null || !picked.HasData)
        {
            CleanupTextures(textures);
            return false;
        }

        string pickedPath = picked.Name;
        string folder = Path.GetDirectoryName(pickedPath);
        if (string.IsNullOrEmpty(folder))
            folder = Directory.GetCurrentDirectory();
        string chosenName = Path.GetFileNameWithoutExtension(pickedPath);
        if (string.IsNullOrEmpty(chosenName))
            chosenName = stem;

        // The file type the user actually entered decides what encoder runs;
        // Settings is only the default.
        chosenFormat = TextureFileFormats.FromPath(pickedPath, format);

        if (!WriteNamedTextures(textures, suffixes, chosenName, folder, watermark, meshNameFallback, chosenFormat))
            return false;

        chosenFolder = folder;
        FolderRouter.RecordUse(FolderPurpose.ExportTexture, folder);
        chosenStem = chosenName;
        return true;
    }

    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes,
        string stem, string folder, bool watermark)
    {
        return ExportNamedTexturesToFolder(textures, suffixes, stem, folder, watermark, stem);
    }

    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes,
        string stem, string folder, bool watermark, string meshNameFallback)
    {
        return ExportNamedTexturesToFolder(textures, suffixes, stem, folder, watermark,
            meshNameFallback, TextureExportFormatSetting.Current());
    }

    /// <summary>
    /// Write every texture into an EXISTING folder (no dialog).
    /// </summary>
    public bool ExportNamedTexturesToFolder(List<Texture2D> textures, List<string> suffixes,
        string stem, string folder, bool watermark, string meshNameFallback, TextureFileFormat format)
    {
        if (textures == null || textures.Count == 0 || suffixes == null || suffixes.Count != textures.Count)
        {
            string msg = "Nothing to export.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            CleanupTextures(textures);
            return false;
        }
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(stem))
        {
            string msg = "No export file is linked.";
            Debug.LogWarning("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            CleanupTextures(textures);
            return false;
        }
        return WriteNamedTextures(textures, suffixes, stem, folder, watermark, meshNameFallback, format);
    }

    /// <summary>
    /// Name collisions are not checked, so files with the same composed name are overwritten.
    /// Returns true only if at least one map was written.
    /// </summary>
    bool WriteNamedTextures(List<Texture2D> textures, List<string> suffixes,
        string stem, string folder, bool watermark, string meshNameFallback, TextureFileFormat format)
    {
        try
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            string msg = "Could not open the export folder: " + ex.Message;
            Debug.LogError("[TextureExporter] " + msg);
            if (OnExportError != null) OnExportError(msg);
            CleanupTextures(textures);
            return false;
        }

        int written = 0;
        string ext = "." + TextureFileFormats.Extension(format);

        for (int i = 0; i < textures.Count; i++)
        {
            Texture2D tex = textures[i];
            if (tex == null) continue;

            string fileName = ExportFileNamer.Compose(stem, suffixes[i], meshNameFallback) + ext;
            string savePath = Path.Combine(folder, fileName);

            try
            {
                if (watermark) ApplyTrialWatermark(tex);
                byte[] png = TextureEncoder.Encode(tex, format);
                // An empty buffer from the encoder fails the map and is reported.
                if (png == null || png.Length == 0)
                {
                    string msg = "Could not encode " + fileName
                        + " - the texture could not be read. Nothing was written.";
                    Debug.LogError("[TextureExporter] " + msg + " (" + TextureEncoder.EncoderName(format)
                        + " returned nothing.)");
                    if (OnExportError != null) OnExportError(msg);
                    // The texture is not destroyed here; CleanupTextures after the loop releases
                    // it with the rest.
                    continue;
                }
                File.WriteAllBytes(savePath, png);
                written++;

                // Report what was actually written: the size is read back from
                // the file on disk, next to the encoded length.
                long encodedLength = png.Length;
                string verified;
                try
                {
                    var onDisk = new FileInfo(savePath);
                    // Refresh forces a fresh read of file metadata so the logged size reflects the
                    // disk, not a cached state.
                    onDisk.Refresh();
                    verified = onDisk.Exists
                        ? onDisk.Length.ToString() + " bytes on disk, written " + onDisk.LastWriteTime.ToString()
                        : "NOT ON DISK after a write that did not throw";
                }
                catch (Exception stamp)
                {
                    verified = "could not be re-read: " + stamp.Message;
                }
                Debug.Log("[TextureExporter] Saved: " + savePath
                    + "\n  format: " + TextureFileFormats.Label(format)
                    + "   |   encoded: " + encodedLength + " bytes"
                    + "   |   " + verified);
            }
            catch (Exception ex)
            {
                Debug.LogError("[TextureExporter] Failed to save " + savePath + ": " + ex.Message);
                if (OnExportError != null) OnExportError(ex.Message);
            }
        }

        // Release the Texture2D instances we were handed, in every outcome.
        CleanupTextures(textures);

        // Credits are written next to the maps when there are any.
        if (onlineCredits != null)
            onlineCredits.WriteCreditsFile(folder, stem);

        lastExportPath = folder;
        string result = "Exported " + written + " texture(s) to: " + folder;
        Debug.Log("[TextureExporter] " + result);
        if (OnExportComplete != null) OnExportComplete(result);
        // Completion is reported even when written is 0, so listeners must not take
        // OnExportComplete as success.
        return written > 0;
    }

    void CleanupTextures(List<Texture2D> textures)
    {
        if (textures == null)
            return;
        for (int i = 0; i < textures.Count; i++)
        {
            if (textures[i] != null)
                UnityEngine.Object.Destroy(textures[i]);
        }
        textures.Clear();
    }

    /// <summary>
    /// Save a single texture (e.g. one AO map) with its own save dialog.
    /// </summary>
    public void ExportSingleTexture(Texture2D texture, string defaultName)
    {
        ExportSingleTexture(texture, defaultName, "", "Save Texture", false);
    }

    /// <summary>
    /// Save a single texture (e.g. one AO map) with its own save dialog, opening
    /// in a caller-chosen folder and optionally remembering it for next time.
    /// </summary>
    public bool ExportSingleTexture(Texture2D texture, string defaultName, string startFolder, string dialogTitle, bool rememberFolder)
    {
        if (texture == null)
        {
            if (OnExportError != null) OnExportError("Texture is null.");
            return false;
        }

        // Always PNG: the format decides both the encoder and the dialog filter.
        TextureFileFormat format = TextureFileFormat.Png;

        ItemWithStream item = NativeDialogs.SaveFilePanel(
            string.IsNullOrEmpty(dialogTitle) ? "Save Texture" : dialogTitle,
            FolderRouter.StartOr(FolderPurpose.ExportTexture, startFolder),
            defaultName,
            TextureFileFormats.Extension(format));
        if (item == null || !item.HasData) return false;

        // The PNG extension is enforced on the path because the user may type a different one in
        // the dialog.
        string savePath = SaveFileExtension.Ensure(item.Name, TextureFileFormats.Extension(format));
        Texture2D toEncode = null;
        bool written = false;
        try
        {
            Texture2D source = texture;
            if (trialWatermark != null && trialWatermark.ShouldWatermark())
            {
                toEncode = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                toEncode.SetPixels32(texture.GetPixels32());
                trialWatermark.ApplyWatermark(toEncode);
                source = toEncode;
            }

            byte[] data = TextureEncoder.Encode(source, format);
            // Never write an empty buffer over the user's file and call it an
            // export - say why nothing was saved, instead of reporting success.
            if (data == null || data.Length == 0)
            {
                string msg = "Could not encode this texture - it could not be read. Nothing was written.";
                Debug.LogError("[TextureExporter] " + msg + " (" + TextureEncoder.EncoderName(format)
                    + " returned nothing.)");
                if (OnExportError != null) OnExportError(msg);
                return false;
            }
            File.WriteAllBytes(savePath, data);

            lastExportPath = savePath;
            written = true;
            // Recording happens only after a successful write, so a failed save never changes the
            // remembered folder.
            if (rememberFolder) FolderRouter.RecordUse(FolderPurpose.ExportTexture, savePath);
            Debug.Log("[TextureExporter] Saved: " + savePath);
            if (OnExportComplete != null) OnExportComplete("Saved: " + savePath);
        }
        catch (Exception ex)
        {
            Debug.LogError("[TextureExporter] " + ex.Message);
            if (OnExportError != null) OnExportError(ex.Message);
        }
        finally
        {
            if (toEncode != null) Destroy(toEncode);
        }
        return written;
    }

    /// <summary>
    /// Write a texture to a known path with no dialog. Used when re-saving a map that
    /// is already linked to a file on disk (so Save overwrites instead of reopening a
    /// dialog). If nothing is linked yet, fall back to ExportSingleTexture above.
    /// </summary>
    public bool WriteTextureToPath(Texture2D texture, string path)
    {
        if (texture == null)
        {
            if (OnExportError != null) OnExportError("Texture is null.");
            return false;
        }
        if (string.IsNullOrEmpty(path))
        {
            if (OnExportError != null) OnExportError("No path to write to.");
            return false;
        }

        // The format follows the path's extension (PNG when there is none), and
        // the path is then given the matching extension.
        TextureFileFormat format = TextureFileFormats.FromPath(path, TextureFileFormat.Png);
        path = SaveFileExtension.Ensure(path, TextureFileFormats.Extension(format));

        Texture2D toEncode = null;
        bool written = false;
        try
        {
            Texture2D source = texture;
            if (trialWatermark != null && trialWatermark.ShouldWatermark())
            {
                toEncode = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                toEncode.SetPixels32(texture.GetPixels32());
                trialWatermark.ApplyWatermark(toEncode);
                source = toEncode;
            }

            byte[] data = TextureEncoder.Encode(source, format);
            // same guard as ExportSingleTexture: empty bytes are a failure, not an export
            if (data == null || data.Length == 0)
            {
                string msg = "Could not encode this image - it could not be read. Nothing was written.";
                Debug.LogError("[TextureExporter] " + msg);
                if (OnExportError != null) OnExportError(msg);
                return false;
            }

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, data);

            lastExportPath = path;
            written = true;
            Debug.Log("[TextureExporter] Saved (no dialog): " + path);
            if (OnExportComplete != null) OnExportComplete("Saved: " + path);
        }
        catch (Exception ex)
        {
            Debug.LogError("[TextureExporter] " + ex.Message);
            if (OnExportError != null) OnExportError(ex.Message);
        }
        finally
        {
            if (toEncode != null) Destroy(toEncode);
        }
        return written;
    }

    /// <summary>
    /// Unlike the single-texture paths, this modifies the texture in place instead of working on a
    /// copy.
    /// </summary>
    void ApplyTrialWatermark(Texture2D tex)
    {
        if (trialWatermark != null) trialWatermark.ApplyIfTrial(tex);
    }

    /// <summary>
    /// Only characters the platform rejects in file names are replaced; a null name throws, and
    /// reserved names pass through unchanged.
    /// </summary>
    public static string SanitizeFilename(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        foreach (char c in invalid)
            name = name.Replace(c, '_');
        return name;
    }

    public TrialWatermark trialWatermark;
    public OnlineMaterialCredits onlineCredits;
}
