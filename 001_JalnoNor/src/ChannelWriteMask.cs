using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Per-channel write masks for strokes: which PBR channels a stroke actually writes to.
/// The toggles are persisted in PlayerPrefs.
/// </summary>
public class ChannelWriteMask : MonoBehaviour
{
    // PlayerPrefs keys — kept distinct from the legacy bool so saved preferences don't collide.
    public const string KeyAlbedo   = "smp.chmask.albedo";
    /// <summary>
    /// Each flag is stored as an int, 1 for on and 0 for off; a missing key reads back as on.
    /// </summary>
    public const string KeyNormal   = "smp.chmask.normal";
    public const string KeyMetallic = "smp.chmask.metallic";
    public const string KeyRough    = "smp.chmask.rough";
    public const string KeyAO       = "smp.chmask.ao";
    public const string KeyHeight   = "smp.chmask.height";
    public const string KeyOpacity  = "smp.chmask.opacity";
    /// <summary>
    /// Read only once, when no per-channel key exists yet, to seed the per-channel flags.
    /// </summary>
    public const string KeyLegacyColorOnly = "smp.plainstroke.coloronly";

    public bool writeAlbedo   = true;
    public bool writeNormal   = true;
    public bool writeMetallic = true;
    public bool writeRough    = true;
    public bool writeAO       = true;
    public bool writeHeight   = true;

    // Opacity is persisted and queried like the others, but AnyWriting() does not count it.
    public bool writeOpacity  = true;

    /// <summary>Every channel this mask covers.</summary>
    public static readonly PaintChannel[] AllChannels = new PaintChannel[]
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
        PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height,
        PaintChannel.Opacity,
    };

    public event System.Action OnChanged;

    /// <summary>Short display name for a channel, for toasts and tooltips.</summary>
    public static string ShortNameOf(PaintChannel ch)
    {
        // Any channel without its own case, Height included, is named "Height".
        switch (ch)
        {
            case PaintChannel.Albedo:   return "Color";
            case PaintChannel.Normal:   return "Norm";
            case PaintChannel.Metallic: return "Metal";
            case PaintChannel.Rough:    return "Rough";
            case PaintChannel.AO:       return "AO";
            case PaintChannel.Opacity:  return "Opacity";
            default:                    return "Height";
        }
    }

    public void Initialize()
    {
        LoadPreferences();
    }

    public void LoadPreferences()
    {
        // The Albedo key acts as the marker that the per-channel layout has been saved before; if
        // only other keys exist, the legacy path runs and overwrites them.
        if (PlayerPrefs.HasKey(KeyAlbedo))
        {
            // New per-channel keys exist — restore directly.
            writeAlbedo   = PlayerPrefs.GetInt(KeyAlbedo,   1) != 0;
            writeNormal   = PlayerPrefs.GetInt(KeyNormal,   1) != 0;
            writeMetallic = PlayerPrefs.GetInt(KeyMetallic, 1) != 0;
            writeRough    = PlayerPrefs.GetInt(KeyRough,    1) != 0;
            writeAO       = PlayerPrefs.GetInt(KeyAO,       1) != 0;
            writeHeight   = PlayerPrefs.GetInt(KeyHeight,   1) != 0;
            writeOpacity  = PlayerPrefs.GetInt(KeyOpacity,  1) != 0;
            // Never leave every channel off.
            if (!AnyWriting())
            {
                // Albedo is the channel forced back on, so the mask never loads with nothing
                // writing. Opacity alone does not count.
                writeAlbedo = true;
                SavePreferences();
            }
        }
        else
        {
            // Migrate from legacy single bool.
            bool colorOnly = PlayerPrefs.GetInt(KeyLegacyColorOnly, 0) != 0;
            // Migration keeps Color and Opacity on and turns the other channels on or off
            // together, so a saved "colour only" of 1 gives Color and Opacity only.
            writeAlbedo   = true;
            writeNormal   = !colorOnly;
            writeMetallic = !colorOnly;
            writeRough    = !colorOnly;
            writeAO       = !colorOnly;
            writeHeight   = !colorOnly;
            writeOpacity  = true;
            // Saving at once means the next load takes the per-channel path and the legacy key is
            // no longer read.
            SavePreferences();
        }
    }

    // ------------------------------------------------------------------
    // Persistence
    // ------------------------------------------------------------------

    public void SavePreferences()
    {
        PlayerPrefs.SetInt(KeyAlbedo,   writeAlbedo   ? 1 : 0);
        PlayerPrefs.SetInt(KeyNormal,   writeNormal   ? 1 : 0);
        PlayerPrefs.SetInt(KeyMetallic, writeMetallic ? 1 : 0);
        PlayerPrefs.SetInt(KeyRough,    writeRough    ? 1 : 0);
        PlayerPrefs.SetInt(KeyAO,       writeAO       ? 1 : 0);
        PlayerPrefs.SetInt(KeyHeight,   writeHeight   ? 1 : 0);
        PlayerPrefs.SetInt(KeyOpacity,  writeOpacity  ? 1 : 0);
    }

    // ------------------------------------------------------------------
    // Query
    // ------------------------------------------------------------------

    public bool IsWriting(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return writeAlbedo;
            case PaintChannel.Normal:   return writeNormal;
            case PaintChannel.Metallic: return writeMetallic;
            case PaintChannel.Rough:    return writeRough;
            case PaintChannel.AO:       return writeAO;
            case PaintChannel.Opacity:  return writeOpacity;
            case PaintChannel.Height:
            // An unknown channel reads as Height, matching the fallback in Set and ShortNameOf.
            default:                    return writeHeight;
        }
    }

    public bool AnyWriting()
    {
        // Opacity is left out, so a mask with only Opacity on still counts as writing nothing.
        return writeAlbedo || writeNormal || writeMetallic || writeRough || writeAO || writeHeight;
    }

    /// <summary>True when any aux channel (N/M/R/AO/H) will receive back-paint.</summary>
    public bool AnyChannelWriting()
    {
        // Albedo and Opacity are excluded; only the channels that receive back-paint are counted.
        return writeNormal || writeMetallic || writeRough || writeAO || writeHeight;
    }

    /// <summary>True when an aux channel is on but the color-target channel is off — paint won't reach color.</summary>
    public bool AlbedoSuppressed()
    {
        return !writeAlbedo && AnyChannelWriting();
    }

    /// <summary>Set a single channel's write state. Enforces the "at least one channel writing"
    /// invariant — turning the last writing channel off re-enables Color rather than being refused.</summary>
    public void Set(PaintChannel ch, bool on)
    {
        // A request that changes nothing returns here without saving or raising OnChanged.
        if (IsWriting(ch) == on)
            return;
        switch (ch)
        {
            case PaintChannel.Albedo:   writeAlbedo   = on; break;
            case PaintChannel.Normal:   writeNormal   = on; break;
            case PaintChannel.Metallic: writeMetallic = on; break;
            case PaintChannel.Rough:    writeRough    = on; break;
            case PaintChannel.AO:       writeAO       = on; break;
            case PaintChannel.Opacity:  writeOpacity  = on; break;
            default:                    writeHeight   = on; break;
        }
        // With Albedo alone on, turning it off is undone here, so the call saves and fires with
        // the state unchanged.
        if (!AnyWriting()) writeAlbedo = true;
        SavePreferences(); Fire();
    }

    public void Toggle(PaintChannel ch) { Set(ch, !IsWriting(ch)); }

    /// <summary>Solo: if `ch` is the only writing channel, re-enable all; otherwise enable `ch` only.</summary>
    public void Solo(PaintChannel ch)
    {
        bool alreadySolo = IsWriting(ch);
        // The loop exits early once alreadySolo turns false; Opacity is not counted among the
        // other channels here.
        for (int i = 0; i < AllChannels.Length && alreadySolo; i++)
            if (AllChannels[i] != ch && AllChannels[i] != PaintChannel.Opacity && IsWriting(AllChannels[i])) alreadySolo = false;

        // Soloing a channel that is already the only one on restores every aux channel. Opacity is
        // left as it is.
        if (alreadySolo) { SetAll(true); return; }

        writeAlbedo   = ch == PaintChannel.Albedo;
        writeNormal   = ch == PaintChannel.Normal;
        writeMetallic = ch == PaintChannel.Metallic;
        writeRough    = ch == PaintChannel.Rough;
        writeAO       = ch == PaintChannel.AO;
        writeHeight   = ch == PaintChannel.Height;
        // Opacity is only ever switched on here, never off, so it survives a solo of any other
        // channel.
        if (ch == PaintChannel.Opacity) writeOpacity = true;
        SavePreferences(); Fire();
    }

    /// <summary>Set every aux channel at once; Color always stays on.</summary>
    public void SetAll(bool on)
    {
        // Opacity is not touched, so SetAll(false) leaves it as it was.
        writeAlbedo = true;
        writeNormal = writeMetallic = writeRough = writeAO = writeHeight = on;
        SavePreferences(); Fire();
    }

    public bool IsColorOnly() { return writeAlbedo && !AnyChannelWriting(); }
    public void SetColorOnly(bool on)
    {
        if (IsColorOnly() == on) return;
        // Leaving colour-only turns every aux channel back on, not the set that was on before.
        if (!on) { SetAll(true); return; }
        writeAlbedo = true;
        writeNormal = writeMetallic = writeRough = writeAO = writeHeight = false;
        SavePreferences();
        Fire();
    }

    public void Fire() { OnChanged?.Invoke(); }
}
