using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// Owns the Bump tool's settings: strokes go into ONE of the TWO authoring
/// channels, with the options bar's Height|Normal Dest choosing which.
/// Raise/Carve is a value inside that choice. See BumpSettingsPanel's class
/// comment.
/// </summary>
public class BumpToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;

    bool active;
    bool warnedDisplayOff;

    // Persisted under KeyRaise.
    public bool raise = true;
    public bool writeNormalChannel;
    public float step = 0.25f; // how far one stroke moves the surface
    public float neutral = 0.5f;
    // The height value a stroke paints toward: 1 raises, 0 carves, 0.5 does nothing.
    public float greyValue = 1f;
    public float normalRelief = 8f;

    // Normal: the step signed by the direction. Height: the step scaled by
    // the grey's signed factor.
    public float SignedStep {
        get {
            // In Normal mode greyValue is ignored and only raise gives the sign. For example, step
            // 0.25 on carve gives -0.25.
            if (writeNormalChannel) return (raise ? 1f : -1f) * Mathf.Clamp01(step);
            // In Height mode raise is ignored, and the sign and size come from the grey. For
            // example, step 0.25 at grey 0.75 gives 0.25 × 0.5 = 0.125, and grey 0.5 gives 0.
            return Mathf.Clamp01(step) * GreyFactor;
        }
    }
    public float GreyFactor {
        // Maps grey 0 to 1 onto -1 to +1. For example, 0 gives -1, 0.5 gives 0, and 1 gives +1.
        get { return Mathf.Clamp01(greyValue) * 2f - 1f; }
    }
    public Color GreyColor {
        get {
            float grey = Mathf.Clamp01(greyValue);
            return new Color(grey, grey, grey, 1f);
        }
    }
    public JalnoNor.PBR.PaintChannel Channel {
        get { return writeNormalChannel ? JalnoNor.PBR.PaintChannel.Normal : JalnoNor.PBR.PaintChannel.Height; }
    }

    // Height's cross-section. Indexes the options-bar dropdown.
    public int profile;
    public const int ProfileRound = 0;
    public const int ProfileChisel = 1;
    public const int ProfileSoft = 2;
    public const int ProfilePeak = 3;
    // The dropdown's choices, in index order (Round, Chisel, Soft, Peak).
    public static readonly string[] ProfileNames = new string[] { "Round", "Chisel", "Soft", "Peak" };
    public const string KeyRaise = "smp.bump.raise";
    public const string KeyStep = "smp.bump.step";
    public const string KeyChannel = "smp.bump.normalchannel";
    public const string KeyNormalRelief = "smp.bump.normalrelief";
    public const string KeyProfile = "smp.bump.profile";
    public const string KeyGrey = "smp.bump.grey";

    public bool IsActive { get { return active; } }

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        LoadPreferences();
    }

    public void SetActive(bool on)
    {
        // Repeat calls with the same state are ignored, so the display warning is not re-armed or
        // re-sent.
        if (active == on) return;
        active = on;
        if (on)
        {
            ReportDisplayStateOnce();
        }
        else
        {
            // Re-arms the warning so the next activation can report again.
            warnedDisplayOff = false;
        }
    }

    /// Sets the direction, persists it, and moves the grey to the matching
    /// extreme (white to raise, black to carve).
    public void SetRaise(bool on)
    {
        raise = on;
        PlayerPrefs.SetInt(KeyRaise, raise ? 1 : 0);
        // This bypasses SetGrey, whose direction logic would set raise again from the grey.
        SetGreyInternal(on ? 1f : 0f);
    }

    public void SetStep(float value)
    {
        step = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyStep, step);
    }

    public void SetWriteNormalChannel(bool on)
    {
        writeNormalChannel = on;
        PlayerPrefs.SetInt(KeyChannel, writeNormalChannel ? 1 : 0);
    }

    public void SetProfile(int index)
    {
        // Clamping against ProfileNames keeps the index valid for the dropdown, however many names
        // it has.
        profile = Mathf.Clamp(index, 0, ProfileNames.Length - 1);
        PlayerPrefs.SetInt(KeyProfile, profile);
    }

    /// Above mid-grey raises, below carves; exactly mid-grey leaves the
    /// direction as it is.
    public void SetGrey(float value)
    {
        SetGreyInternal(value);
        float clamped = Mathf.Clamp01(value);
        // Approximately is used so a slider landing near mid-grey keeps the current direction
        // rather than flipping on rounding.
        if (!Mathf.Approximately(clamped, 0.5f))
        {
            raise = clamped > 0.5f;
            PlayerPrefs.SetInt(KeyRaise, raise ? 1 : 0);
        }
    }

    void SetGreyInternal(float value)
    {
        greyValue = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(KeyGrey, greyValue);
    }

    public void SetNormalRelief(float value)
    {
        normalRelief = Mathf.Clamp(value, 0f, 32f);
        PlayerPrefs.SetFloat(KeyNormalRelief, normalRelief);
    }

    public void LoadPreferences()
    {
        raise = PlayerPrefs.GetInt(KeyRaise, 1) != 0;
        // Loaded after raise so that a missing grey key defaults to the extreme matching the saved
        // direction.
        greyValue = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyGrey, raise ? 1f : 0f));
        step = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStep, 0.25f));
        writeNormalChannel = PlayerPrefs.GetInt(KeyChannel, 0) != 0;
        normalRelief = Mathf.Clamp(PlayerPrefs.GetFloat(KeyNormalRelief, 8f), 0f, 32f);
        profile = Mathf.Clamp(PlayerPrefs.GetInt(KeyProfile, ProfileRound), 0, ProfileNames.Length - 1);
    }

    void ReportDisplayStateOnce()
    {
        if (warnedDisplayOff) return;
        // Set before the display check, so one activation warns at most once, even if the PBR
        // display is off.
        warnedDisplayOff = true;
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        if (statusBar != null)
        {
            statusBar.SetStatus("Bump paints the " + (writeNormalChannel ? "normal" : "height")
                + " channel. Turn on Lighting > BASE MATERIAL > PBR Display to see it.");
        }
    }
}
