using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the ordered set of brush presets and applies the active one. Apply
/// writes the preset's values into the shared settings components and records
/// the choice via UserPreferences.SaveBrushPreset for next launch.
///
/// Presets arrive two ways: the built-in defaults BuildDefaults writes in code,
/// and presets added at runtime from imported brushes (AddImportedPreset).
/// </summary>
public class BrushPresetLibrary : MonoBehaviour
{
    public DecalSettings settings;
    public DecalBridge bridge;
    public DecalBrushController brush;

    public List<BrushPreset> presets = new List<BrushPreset>();
    /// <summary>
    /// May be out of range; ActivePreset and ApplyActive clamp it.
    /// </summary>
    public int activePresetIndex;

    // Raised whenever presets are added or the active one changes, so the UI
    // can refresh without polling.
    public event Action OnActiveChanged;

    /// <summary>
    /// -1 until Initialize, so Update applies the first selection if Initialize never runs.
    /// </summary>
    private int appliedIndex = -1;

    public BrushPreset ActivePreset
    {
        get
        {
            if (presets == null || presets.Count == 0) return null;
            // Read-only clamp: an out-of-range index gives the nearest preset without changing
            // activePresetIndex.
            int index = Mathf.Clamp(activePresetIndex, 0, presets.Count - 1);
            return presets[index];
        }
    }

    public void Initialize()
    {
        if (presets == null) presets = new List<BrushPreset>();

        // Built-in defaults are created only when the list is empty.
        if (presets.Count == 0) BuildDefaults();

        // Restore the last-used preset by name; when none is saved or the saved
        // one isn't present, the current activePresetIndex is kept.
        string savedPreset = UserPreferences.GetBrushPreset(string.Empty);
        // An empty saved name means nothing was saved.
        if (!string.IsNullOrEmpty(savedPreset))
        {
            for (int i = 0; i < presets.Count; i++)
            {
                if (presets[i] != null && presets[i].presetName == savedPreset)
                {
                    activePresetIndex = i;
                    break;
                }
            }
        }

        // Mark the silently-restored preset as already applied so Update does not
        // rewrite settings behind the app's back. ApplyActive runs only once the
        // selection changes.
        appliedIndex = activePresetIndex;
    }

    private void Update()
    {
        // Apply when the active index changes.
        if (activePresetIndex != appliedIndex)
        {
            ApplyActive();
        }
    }

    public void ApplyActive()
    {
        // With no presets appliedIndex is left as it was, so Update keeps calling this each frame.
        if (presets == null || presets.Count == 0) return;

        activePresetIndex = Mathf.Clamp(activePresetIndex, 0, presets.Count - 1);
        // Set before the null check so a null preset is not retried every frame.
        appliedIndex = activePresetIndex;

        BrushPreset p = presets[activePresetIndex];
        if (p == null) return;

        // The preset drives the levers the stamped-dab pencil has: edge hardness
        // and opacity.
        if (settings != null)
        {
            settings.edgeHardness = Mathf.Clamp01(p.hardness);
            settings.opacity = Mathf.Clamp01(p.opacity);
        }

        // Stroke step = one brush DIAMETER scaled by the preset's fraction, so the
        // dab packing follows the brush size.
        if (brush != null)
        {
            // 0.05 matches the floor in AddImportedPreset.
            brush.dabSpacingFraction = Mathf.Max(0.05f, p.spacingFraction);
        }

        // Every apply saves the name, so the next Initialize restores it.
        UserPreferences.SaveBrushPreset(p.presetName);

        if (OnActiveChanged != null) OnActiveChanged();
    }

    public void BuildDefaults()
    {
        // Args -> name, hardness, falloffGamma, opacity, flow, sizeByPressure,
        //         minSizeFactor, opacityByPressure, minOpacityFactor
        presets.Add(MakePreset("Hard Round", 1f, 1f, 1f, 1f, true, -1));
        presets.Add(MakePreset("Soft Round", 0.35f, 1.2f, 1f, 1f, true, -1));
        presets.Add(MakePreset("Feather", 0f, 2f, 1f, 1f, true, -1, true, 0.15f));
        presets.Add(MakePreset("Airbrush", 0f, 1.5f, 0.35f, 1f, true, -1, true, 0f));
    }

    /// <summary>
    /// Builds a preset from an imported brush's hardness and spacing, appends it
    /// to the list, and returns it. Raises OnActiveChanged so the preset UI
    /// refreshes.
    ///
    /// <paramref name="hardness"/> is clamped to 0..1 since it comes straight
    /// from import data.
    /// <paramref name="spacingFraction"/> is a dab step as a fraction of the
    /// diameter; it's clamped to at least 0.05 so a near-zero value from import
    /// data can't pin the brush to effectively continuous-dab cost.
    /// </summary>
    public BrushPreset AddImportedPreset(string presetName, float hardness, float spacingFraction)
    {
        if (presets == null) presets = new List<BrushPreset>();

        string resolvedName = string.IsNullOrEmpty(presetName) ? "Imported" : presetName;

        // Spacing is set after construction rather than via an extra MakePreset
        // argument.
        BrushPreset preset = MakePreset(resolvedName, Mathf.Clamp01(hardness), 1f, 1f, 1f, true, -1);
        // 0.01 from a file becomes 0.05.
        preset.spacingFraction = Mathf.Max(0.05f, spacingFraction);

        presets.Add(preset);

        // Raised even though the active index is unchanged, so the list UI refreshes.
        if (OnActiveChanged != null) OnActiveChanged();

        return preset;
    }

    private BrushPreset MakePreset(string name, float hardness, float falloffGamma, float opacity, float flow, bool sizeByPressure, float minSizeFactor, bool opacityByPressure = false, float minOpacityFactor = 0f)
    {
        GameObject go = new GameObject("BrushPreset - " + name);
        // The presets are children of this object, so they are destroyed along with the library.
        go.transform.SetParent(transform, false);
        BrushPreset p = go.AddComponent<BrushPreset>();
        p.presetName = name;
        p.engine = BrushPreset.EnginePaint;
        p.hardness = hardness;
        p.falloffGamma = falloffGamma;
        p.opacity = opacity;
        p.flow = flow;
        p.sizeByPressure = sizeByPressure;
        p.minSizeFactor = minSizeFactor;
        p.opacityByPressure = opacityByPressure;
        p.minOpacityFactor = minOpacityFactor;
        return p;
    }
}
