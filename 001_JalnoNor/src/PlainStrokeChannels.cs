using UnityEngine;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// State and fan-out logic for plain strokes that should touch PBR channels as well as albedo.
///
/// Owns the selectable PBR channel values: metallic, roughness, AO, height and normal strength,
/// persists them in PlayerPrefs, and decides which channels a plain stroke writes on a part.
/// </summary>
public class PlainStrokeChannels : MonoBehaviour
{
    [Header("References (scene)")] public PaintEngine paintEngine;
    public ChannelWriteMask writeMask;
    public PbrPaintMode pbrMode;

    [Header("Color only")]
    public bool colorOnly;

    [Header("PBR channels")]
    public float roughness = 0.5f;
    public float metallic = 0f;
    public float ambientOcclusion = 1f;
    public float height = 0.5f;

    /// <summary>
    /// Signed strength of the Normal channel, from -1 to 1.
    /// </summary>
    public float normalStrength = 0f;

    [Header("Decal settings")]
    public DecalSettings decalSettings;

    /// <summary>
    /// PlayerPrefs keys, named here so a save crossing scenes has one place to change.
    /// </summary>
    public const string KeyColorOnly = "smp.plainstroke.coloronly";
    public const string KeyRoughness = "smp.plainstroke.roughness";
    public const string KeyMetallic = "smp.plainstroke.metallic";
    public const string KeyAmbientOcclusion = "smp.plainstroke.ao";
    public const string KeyHeight = "smp.plainstroke.height";
    public const string KeyNormalStrength = "smp.plainstroke.normalstrength";

    /// <summary>
    /// The PBR channels a plain stroke can be committed onto, in the order their panels appear.
    /// Opacity is not among them.
    /// </summary>
    public static readonly PaintChannel[] CoverChannels = new PaintChannel[]
    {
        PaintChannel.Normal,
        PaintChannel.Metallic,
        PaintChannel.Rough,
        PaintChannel.AO,
        PaintChannel.Height,
    };

    /// <summary>
    /// Fired when a shared setting changes.
    /// </summary>
    public event System.Action OnChanged;

    /// <summary>
    /// Settle onto an engine and the mask it shares with the panel.
    /// </summary>
    public void Initialize(PaintEngine engine)
    {
        // A null engine keeps the one already assigned, so Initialize(null) reloads preferences
        // without losing the reference.
        if (engine != null) paintEngine = engine;
        // Preferences load before the mask is attached, so with a mask present, SyncFromMask
        // overwrites the stored colorOnly.
        LoadPreferences();
        AttachMask(writeMask);
    }

    /// <summary>
    /// Follow a mask another component also holds.
    /// </summary>
    /// <remarks>
    /// Subscribing here means a change of the mask re-reads <see cref="colorOnly"/>.
    /// </remarks>
    public void AttachMask(ChannelWriteMask mask)
    {
        // Unsubscribe from the old mask first, so re-attaching the same mask never leaves a double
        // subscription.
        if (writeMask != null) writeMask.OnChanged -= SyncFromMask;
        writeMask = mask;
        if (writeMask != null) writeMask.OnChanged += SyncFromMask;
        SyncFromMask();
    }

    void OnDestroy()
    {
        if (writeMask != null) writeMask.OnChanged -= SyncFromMask;
    }

    /// <summary>
    /// Derive <see cref="colorOnly"/> from the channel selection.
    /// </summary>
    public void SyncFromMask()
    {
        if (writeMask == null) return;
        bool before = colorOnly;
        // While a mask is attached, colorOnly is derived from it: true exactly when no channel is
        // being written.
        colorOnly = !writeMask.AnyChannelWriting();
        // The event fires only on an actual change, so repeated syncs stay quiet.
        if (colorOnly != before) OnChanged?.Invoke();
    }

    /// <summary>
    /// Restore the last-used plain channel choices.
    /// </summary>
    public void LoadPreferences()
    {
        colorOnly = PlayerPrefs.GetInt(KeyColorOnly, 0) != 0;
        roughness = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyRoughness, 0.5f));
        metallic = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMetallic, 0f));
        ambientOcclusion = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyAmbientOcclusion, 1f));
        height = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyHeight, 0.5f));
        // Normal is signed, so it is clamped to [-1, 1], while the other scalars are clamped to
        // [0, 1].
        normalStrength = Mathf.Clamp(PlayerPrefs.GetFloat(KeyNormalStrength, 0f), -1f, 1f);
    }

    public void SetColorOnly(bool on)
    {
        // Routed through the mask so the panel and this component
        // never describe the same stroke two different ways at once.
        if (writeMask != null)
        {
            // With a mask, colorOnly is not stored here; it comes back through SyncFromMask when
            // the mask raises OnChanged.
            writeMask.SetColorOnly(on);
            return;
        }
        if (colorOnly == on) return;
        colorOnly = on;
        PlayerPrefs.SetInt(KeyColorOnly, colorOnly ? 1 : 0);
        OnChanged?.Invoke();
    }

    public void SetRoughness(float value)
    {
        roughness = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyRoughness, roughness);
        OnChanged?.Invoke();
    }

    public void SetMetallic(float value)
    {
        metallic = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyMetallic, metallic);
        OnChanged?.Invoke();
    }

    public void SetAmbientOcclusion(float value)
    {
        ambientOcclusion = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyAmbientOcclusion, ambientOcclusion);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// The opacity the committing filter will settle.
    /// </summary>
    public void SetTargetOpacity(float value)
    {
        if (decalSettings == null) return;
        float clamped = Mathf.Clamp01(value);
        // Skip when nothing moves.
        if (Mathf.Approximately(decalSettings.targetAlpha, clamped)) return;
        decalSettings.targetAlpha = clamped;
        Fire();
    }

    /// <summary>
    /// Emit <see cref="OnChanged"/> on demand.
    /// </summary>
    /// <remarks>
    /// For external hooks that have restored this component's state programmatically
    /// and need downstream binders to resync.
    /// </remarks>
    public void Fire() => OnChanged?.Invoke();

    public void SetHeight(float value)
    {
        height = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyHeight, height);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// The normal strength, signed.
    /// </summary>
    public void SetNormalStrength(float value)
    {
        normalStrength = Mathf.Clamp(value, -1f, 1f);
        PlayerPrefs.SetFloat(KeyNormalStrength, normalStrength);
        OnChanged?.Invoke();
    }

    /// <summary>
    /// True when the normal strength is not zero.
    /// </summary>
    public bool NormalCarves() => Mathf.Abs(normalStrength) > 0.0005f;

    /// <summary>
    /// The PBR channels a plain stroke writes on the given part.
    /// </summary>
    /// <remarks>
    /// Nothing on color-only strokes and sky surfaces. Otherwise every channel the write mask
    /// allows, provided painting mode is on, albedo is suppressed, or the part already carries PBR.
    /// </remarks>
    public System.Collections.Generic.List<PaintChannel> FanOutChannels(PaintManager albedoPm,
        System.Collections.Generic.List<PaintChannel> into)
    {
        if (into == null) into = new System.Collections.Generic.List<PaintChannel>();

        into.Clear();
        if (colorOnly || paintEngine == null || albedoPm == null) return into;
        if (SkySurfacePart.IsSkySurface(albedoPm)) return into;

        bool painting = pbrMode != null && pbrMode.on;
        bool albedoSuppressed = writeMask != null && writeMask.AlbedoSuppressed();
        // A part with PBR channels already allocated fans out even when painting mode is off, so
        // existing channels stay in step with albedo.
        if (!painting && !albedoSuppressed && !PartCarriesPbr(albedoPm)) return into;

        for (int i = 0; i < CoverChannels.Length; i++)
        {
            PaintChannel ch = CoverChannels[i];
            if (writeMask != null && !writeMask.IsWriting(ch)) continue;
            into.Add(ch);
        }
        return into;
    }

    public bool PartCarriesPbr(PaintManager albedoPm)
    {
        if (paintEngine == null || albedoPm == null) return false;
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            // Any one channel with an allocated manager counts; the write mask is not consulted
            // here.
            if (paintEngine.ChannelManagerFor(albedoPm, CoverChannels[i]) != null)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when at least one PBR channel is allowed by the write mask, or there is no mask.
    /// </summary>
    public bool AnyChannelLit()
    {
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            // No mask returns true on the first pass, since CoverChannels is never empty.
            if (writeMask == null || writeMask.IsWriting(CoverChannels[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// True when at least one channel the mask allows already has an allocated manager.
    /// </summary>
    public bool AnyChannelAllocated()
    {
        if (colorOnly || paintEngine == null) return false;
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            if (writeMask != null && !writeMask.IsWriting(CoverChannels[i])) continue;
            if (HasAny(CoverChannels[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a plain stroke should also write PBR channels.
    /// </summary>
    public bool WillFanOut()
    {
        if (colorOnly) return false;
        // Painting mode with at least one lit channel fans out.
        if (pbrMode != null && pbrMode.on && AnyChannelLit()) return true;
        // Albedo suppression is also a reason to fan out: the user has
        // asked the stroke to drive PBR only.
        if (writeMask != null && writeMask.AlbedoSuppressed()) return true;
        // Fallback: fan out when any allowed channel already exists somewhere in the engine, not
        // only on the given part.
        return AnyChannelAllocated();
    }

    bool HasAny(PaintChannel ch)
    {
        var list = paintEngine.ChannelManagers(ch);
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null) return true;
        }
        return false;
    }

    /// <summary>
    /// The colour a channel's fill layer is stamped with, ready to write.
    ///
    /// Normal gets the flat tangent-space normal; every scalar goes through
    /// WearToolPreset.ChannelWriteColor.
    /// </summary>
    public Color ColorFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Normal)
            return WearToolPreset.ChannelWriteColor(0.5f, 0.5f, 1f, compensateColorSpace);
        float v;
        if (ch == PaintChannel.Metallic) v = metallic;
        else if (ch == PaintChannel.AO) v = ambientOcclusion;
        else if (ch == PaintChannel.Height) v = height;
        else v = roughness;
        return WearToolPreset.ChannelWriteColor(v, v, v, compensateColorSpace);
    }

    /// <summary>
    /// The per-channel scalar.
    /// </summary>
    public float ValueFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Metallic) return metallic;
        if (ch == PaintChannel.Rough) return roughness;
        if (ch == PaintChannel.AO) return ambientOcclusion;
        if (ch == PaintChannel.Height) return height;
        if (ch == PaintChannel.Normal) return normalStrength;
        // Opacity is readable and writable through these methods, though it is not in
        // CoverChannels.
        if (ch == PaintChannel.Opacity)
            return decalSettings != null ? Mathf.Clamp01(decalSettings.targetAlpha) : 1f;
        return 0f;
    }

    /// <summary>
    /// Lower edge of a channel's own scalar domain.
    /// </summary>
    public static float MinFor(PaintChannel ch) => ch == PaintChannel.Normal ? -1f : 0f;

    /// <summary>
    /// Every channel tops out at 1; only Normal differs at the low end.
    /// </summary>
    public static float MaxFor(PaintChannel ch) => 1f;

    public void SetValueFor(PaintChannel ch, float value)
    {
        if (ch == PaintChannel.Metallic) SetMetallic(value);
        else if (ch == PaintChannel.Rough) SetRoughness(value);
        else if (ch == PaintChannel.AO) SetAmbientOcclusion(value);
        else if (ch == PaintChannel.Height) SetHeight(value);
        else if (ch == PaintChannel.Normal) SetNormalStrength(value);
        else if (ch == PaintChannel.Opacity) SetTargetOpacity(value);
    }

    /// <summary>
    /// Whether <see cref="SetValueFor"/>/<see cref="ValueFor"/> have a writer for this
    /// channel.
    /// </summary>
    public static bool HasScalar(PaintChannel ch) => ch != PaintChannel.None;

    /// <summary>
    /// Relief amount for the Normal channel.
    /// </summary>
    public float normalRelief = 8f;

    /// <summary>
    /// Emit colours that let XDPaint's own colour-space toggle recover the intended value.
    /// </summary>
    public bool compensateColorSpace = true;
}
