using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

// ============================================
// AbrImporter.cs
// ============================================
// Orchestrates loading a Photoshop (.abr) brush file. AbrParser turns the file
// into AbrBrush entries and this class turns those into JalnoNor's own
// runtime assets.
//
// Sampled brushes become StampManager image stamps. Every brush also becomes a
// BrushPreset carrying its hardness and spacing. The first brush that carries
// an angle jitter sets the global DecalSettings.rotationJitter.
// ============================================
public class AbrImporter : MonoBehaviour
{
    /// <summary>
    /// Tips are dropped without a stamp when this is unset, but presets are still added.
    /// </summary>
    public StampManager stampManager;
    public BrushPresetLibrary brushPresetLibrary;
    public DecalSettings decalSettings;

    public bool invertTips; // flip light/dark coverage of the decoded tips

    /// <summary>
    /// These counts and lastError are reset at the start of each ImportFromFile call.
    /// </summary>
    public int lastSampledCount;
    public int lastComputedCount;
    public string lastError;

    // Every brush parsed by this importer, in import order.
    public List<AbrBrush> importedBrushes = new List<AbrBrush>();

    /// <summary>
    /// Opens the native file picker and imports the chosen .abr. Returns the
    /// first imported sampled stamp's index, or -1 if nothing imported.
    /// </summary>
    public int ImportFromDialog()
    {
        ExtensionFilter[] filters = new[]
        {
            new ExtensionFilter("Photoshop Brushes", "abr"),
            new ExtensionFilter("All Files", "*")
        };

        string startPath = ImageDialogFolder.Start();

        if (!string.IsNullOrEmpty(startPath) && File.Exists(startPath))
        {
            // The start folder from ImageDialogFolder can be a file path, so it is reduced to its
            // folder before opening the picker.
            startPath = Path.GetDirectoryName(startPath);
        }

        IList<ItemWithStream> selection = NativeDialogs.OpenFilePanel(
            "Import Photoshop Brushes (.abr)",
            startPath,
            filters,
            false);

        // A cancelled dialog or a selection with no data is treated as importing nothing.
        if (selection == null || selection.Count == 0 || !selection[0].HasData)
        {
            return -1;
        }

        // Only the name is passed on; the file is read again from disk.
        return ImportFromFile(selection[0].Name);
    }

    /// <summary>
    /// Imports an .abr that's already on disk. Returns the first imported
    /// sampled stamp's index, or -1 if nothing imported.
    /// </summary>
    public int ImportFromFile(string filePath)
    {
        lastError = null;
        lastSampledCount = 0;
        lastComputedCount = 0;

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            lastError = "File not found.";
            return -1;
        }

        byte[] bytes;

        try
        {
            bytes = File.ReadAllBytes(filePath);
        }
        catch (Exception e)
        {
            lastError = e.Message;
            Debug.LogError("[AbrImporter] " + e.Message);
            return -1;
        }

        List<AbrBrush> brushes = AbrParser.Parse(bytes, invertTips, out string parseError);

        // A parse error still leaves any brushes decoded before it, and they are imported too.
        lastError = parseError;

        if (parseError != null)
        {
            Debug.LogWarning("[AbrImporter] " + parseError);
        }

        string baseName = Path.GetFileNameWithoutExtension(filePath);
        int firstSampledIndex = -1;
        bool appliedJitter = false;

        for (int i = 0; i < brushes.Count; i++)
        {
            AbrBrush brush = brushes[i];

            importedBrushes.Add(brush);

            // Angle jitter has no per-stamp equivalent in JalnoNor - it's a
            // single global DecalSettings.rotationJitter - so apply it once,
            // from the first brush that actually carries one.
            if (!appliedJitter && brush.angleJitterKnown)
            {
                if (decalSettings == null)
                {
                    // The true argument lets the search find inactive DecalSettings objects.
                    decalSettings = FindObjectOfType<DecalSettings>(true);
                }

                if (decalSettings != null)
                {
                    // Jitter 0..1 maps to 0..180 degrees; 0.25 gives +/-45.
                    float jitterDeg = Mathf.Clamp(brush.angleJitter * 180f, 0f, 180f);

                    decalSettings.rotationJitter = jitterDeg;
                    // The jitter is saved as a preference so it stays after a restart.
                    UserPreferences.SaveBrushRotationJitter(jitterDeg);
                    appliedJitter = true;
                    Debug.Log("[AbrImporter] Applied imported angle jitter: +/-" + Mathf.RoundToInt(jitterDeg) + " deg from '" + brush.name + "'.");
                }
            }

            string stampName = string.IsNullOrEmpty(brush.name)
                ? baseName
                : baseName + " - " + brush.name;

            if (brush.sampled && brush.tip != null && stampManager != null)
            {
                // The tip is passed to the stamp manager and then destroyed right after, so the
                // stamp needs its own copy of the pixels.
                int idx = stampManager.AddImageStampFromTexture(brush.tip, stampName, false);

                if (idx >= 0 && firstSampledIndex < 0)
                {
                    firstSampledIndex = idx;
                }

                // Destroy is used because runtime Texture2D objects are not garbage-collected by
                // Unity.
                Destroy(brush.tip);
                brush.tip = null;
                lastSampledCount += 1;
            }
            else if (!brush.sampled)
            {
                lastComputedCount += 1;
            }

            if (brushPresetLibrary != null)
            {
                // 0.25 is the fallback when the file gives no positive spacing.
                float spacing = brush.spacingFraction > 0f
                    ? brush.spacingFraction
                    : 0.25f;

                brushPresetLibrary.AddImportedPreset(stampName, brush.hardness, spacing);
            }
        }

        Debug.Log("[AbrImporter] Imported '" + baseName + "': " + lastSampledCount + " tip(s), " + lastComputedCount + " computed brush(es).");

        return firstSampledIndex;
    }
}
