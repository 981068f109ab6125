using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Gives the PBR display a TONE MAP.
///
/// An HDR buffer carries light intensity with no upper limit, and a screen
/// cannot show that. Something has to map "arbitrarily bright" into
/// "displayable white" while keeping brighter regions brighter, instead of
/// clipping them all to one value.
///
/// The tone map is reached through the volume framework: a runtime
/// VolumeProfile holding a Tonemapping override, on a global Volume, seen by
/// a camera that runs post-processing. Toggling the tone map is toggling
/// that volume's enabled flag.
/// </summary>
public class PbrDisplayTonemap : MonoBehaviour
{
    // ------------------------------------------------------------------
    // SETTINGS
    // ------------------------------------------------------------------
    /// <summary>The view camera whose post-processing the volume rides on.
    /// Only used to warn when its post-processing is off; left null, that
    /// check is skipped.</summary>
    public Camera viewCamera;

    /// <summary>
    /// Whether the tone map may be turned on at all. When false, SetActive
    /// always switches it off.
    /// </summary>
    public bool tonemapEnabled = true;

    /// <summary>
    /// Which operator is used while the tone map is active. ACES by default.
    /// </summary>
    public UnityEngine.Rendering.Universal.TonemappingMode mode =
        UnityEngine.Rendering.Universal.TonemappingMode.ACES;

    /// <summary>
    /// The volume's priority, so it wins over lower-priority volumes.
    /// </summary>
    public float priority = 100f;

    // ------------------------------------------------------------------
    // STATE
    // ------------------------------------------------------------------
    Volume volume;
    VolumeProfile profile;
    Tonemapping tonemapping;
    bool warnedNoPost;

    public bool IsActive()
    {
        return volume != null && volume.enabled && tonemapEnabled;
    }

    /// <summary>Toggles the tone map. The volume is built lazily on the
    /// first enable, so nothing is created while the tone map stays
    /// off.</summary>
    public void SetActive(bool on)
    {
        // Runs on every call, even when nothing else changes or the volume does not exist yet.
        ModelFogApplier.ClearOnSmpSwitch();

        // Turning it off never builds the volume; with no volume there is nothing to switch off.
        if (on && !tonemapEnabled) on = false;
        if (on) Ensure();
        if (volume == null) return;

        if (tonemapping != null)
        {
            // The operator is pushed on every toggle, so a changed mode takes effect on the next
            // SetActive even without ApplyMode.
            tonemapping.mode.Override(mode);
            tonemapping.active = true;
        }

        volume.enabled = on;

        // Warns only once per component, and only when the camera's URP data can be found.
        if (on && viewCamera != null && !warnedNoPost)
        {
            UniversalAdditionalCameraData data = viewCamera.GetUniversalAdditionalCameraData();
            if (data != null && !data.renderPostProcessing)
            {
                warnedNoPost = true;
                Debug.LogWarning("[PbrDisplayTonemap] the view camera has post-processing OFF, " +
                                 "so the PBR display tone map has no effect. Enable Post Processing " +
                                 "on the camera's URP data.");
            }
        }

        if (logChanges)
            Debug.Log("[PbrDisplayTonemap] " + (on ? "on (" + mode + ")" : "off"));
    }

    public bool logChanges;

    /// <summary>Re-applies the operator to a live volume.</summary>
    public void ApplyMode()
    {
        // Does nothing until the first enable has built the volume.
        if (tonemapping != null) tonemapping.mode.Override(mode);
    }

    // ------------------------------------------------------------------
    // THE VOLUME
    // ------------------------------------------------------------------
    void Ensure()
    {
        if (volume != null) return;

        // A RUNTIME profile rather than an asset. HideFlags keep it out of
        // the hierarchy and out of saves.
        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.hideFlags = HideFlags.HideAndDontSave;

        // Passing true makes every parameter of the override start as overridden, not just the
        // mode.
        tonemapping = profile.Add<Tonemapping>(true);
        tonemapping.mode.Override(mode);

        // The Volume lives on this object; an existing one is reused.
        volume = gameObject.GetComponent<Volume>();
        // A reused Volume gets its settings and profile replaced here.
        if (volume == null) volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = priority;
        volume.weight = 1f;
        volume.sharedProfile = profile;
        // Built disabled; SetActive sets the enabled state straight after.
        volume.enabled = false;
    }

    void OnDestroy()
    {
        if (volume != null) volume.enabled = false;
        // HideAndDontSave objects are not unloaded with the scene, so the profile is destroyed by
        // hand.
        if (profile != null) Destroy(profile);
        profile = null;
        tonemapping = null;
    }
}
