/*
 * Holds the parameters of an edge-normal bevel painting tool, keeps six of them in PlayerPrefs,
 * and tracks whether the tool is active. Initialize stores the engine and app references and then
 * loads the saved preferences. Each setter clamps its input, returns early when nothing changes,
 * and otherwise increments fieldVersion and writes the new value to PlayerPrefs. NoteDabLanded
 * uses a latch so that, once per activation, it either reports that PBR Display is off or turns it
 * on.
 */
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bridge between SMP's EDGE NORMAL paint tool and SMP-Lite.
/// </summary>
public class EdgeNormalToolController : MonoBehaviour
{
    [Header("Bevel parameters")]
    public float bevelWidth = 0.02f;
    public bool roundConvexEdges = true;
    public bool roundConcaveEdges = true;
    public float weldEpsilon = 0.0005f;
    public float cornerBlend = 0.85f;
    public int uvPaddingTexels = 4;
    public float brushPlateauFraction = 0.7f;
    public float maxTiltDegrees = 75f;
    public bool autoEnablePbrDisplay = true;

    [Header("Edge Snap")]
    public bool snapToEdge = true;
    public float snapSearchBrushMultiple = 1f;
    public float maskInnerFraction = 0.75f;

    [Header("SMP-Lite references")]
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;

    /// <summary>
    /// Kept between 0 and 89 degrees by SetSharpAngle and LoadPreferences.
    /// </summary>
    public float sharpAngleThresholdDegrees = 0f;
    public bool cornerSumFaces = false;
    /// <summary>
    /// Increases each time a setter changes a bevel value and on every LoadPreferences call, so a
    /// different number means the parameters may have changed.
    /// </summary>
    public int fieldVersion = 0;
    private bool active = false;
    /// <summary>
    /// Latch so that the PBR Display check acts only once per activation; SetActive(false) clears
    /// it.
    /// </summary>
    private bool handledDisplayOff = false;

    public const string KeyWidth = "smp.edgenormal.width";
    public const string KeyAngle = "smp.edgenormal.angle";
    public const string KeyConvex = "smp.edgenormal.convex";
    public const string KeyConcave = "smp.edgenormal.concave";
    public const string KeySnap = "smp.edgenormal.snap";
    public const string KeyCorner = "smp.edgenormal.corner";

    /// <summary>
    /// Maps cornerBlend to a power from 8 down to 1: 0 gives 8, 1 gives 1, and the default 0.85
    /// gives 8 - 7 * 0.85 = 2.05.
    /// </summary>
    public float CornerPower => Mathf.Lerp(8f, 1f, Mathf.Clamp01(cornerBlend));
    public bool IsActive => active;
    public PaintChannel Channel => PaintChannel.Normal;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        // doc is intentionally unused.
        if (engine != null)
        {
            paintEngine = engine;
        }

        if (app != null)
        {
            appManager = app;
        }

        LoadPreferences();
    }

    /// <summary>
    /// Decal/slot-owned state. Never grab the active brush here.
    /// </summary>
    public void SetActive(bool on)
    {
        if (active == on) return;
        active = on;

        if (!on)
        {
            // Clearing on deactivation lets the next activation report or fix a disabled display
            // again.
            handledDisplayOff = false;
        }
    }

    /// <summary>
    /// Called after a dab lands. Handles PBR Display being off once per activation.
    /// </summary>
    public void NoteDabLanded()
    {
        if (handledDisplayOff) return;
        // These early returns leave the latch unset, so the check runs again on later dabs until
        // the engine exists and the display is off.
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;

        // The latch is set before acting, so even a failed enable attempt is not retried during
        // this activation.
        handledDisplayOff = true;

        if (!autoEnablePbrDisplay)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Edge Normal is painting, but PBR Display is OFF so you cannot see it. Turn on Lighting > BASE MATERIAL > PBR Display.");
            }
            return;
        }

        // A result greater than zero counts as success.
        int ok = paintEngine.SetSmpPbrDisplay(true);

        if (statusBar == null) return;

        statusBar.SetStatus(ok > 0
            ? "Turned PBR Display on so you can see the bevels."
            : "Edge Normal paints the normal channel, but PBR Display could not be turned on - check Lighting > BASE MATERIAL.");
    }

    public void SetBevelWidth(float value)
    {
        float v = Mathf.Clamp(value, 0.001f, 0.5f);
        // A value that clamps to the current one changes nothing: SetBevelWidth(0.7) clamps to
        // 0.5, and if the width is already 0.5 neither the version nor the preference is touched.
        if (Mathf.Approximately(v, bevelWidth)) return;

        bevelWidth = v;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyWidth, bevelWidth);
    }

    public void SetSharpAngle(float degrees)
    {
        float v = Mathf.Clamp(degrees, 0f, 89f);
        if (Mathf.Approximately(v, sharpAngleThresholdDegrees)) return;

        sharpAngleThresholdDegrees = v;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyAngle, sharpAngleThresholdDegrees);
    }

    public void SetRoundConvex(bool on)
    {
        if (roundConvexEdges == on) return;
        roundConvexEdges = on;
        fieldVersion++;
        PlayerPrefs.SetInt(KeyConvex, on ? 1 : 0);
    }

    public void SetRoundConcave(bool on)
    {
        if (roundConcaveEdges == on) return;
        roundConcaveEdges = on;
        fieldVersion++;
        PlayerPrefs.SetInt(KeyConcave, on ? 1 : 0);
    }

    public void SetCornerBlend(float value)
    {
        float v = Mathf.Clamp01(value);
        if (Mathf.Approximately(v, cornerBlend)) return;
        cornerBlend = v;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyCorner, cornerBlend);
    }

    public void SetSnapToEdge(bool on)
    {
        // Snap does not bump fieldVersion.
        snapToEdge = on;
        PlayerPrefs.SetInt(KeySnap, on ? 1 : 0);
    }

    public void LoadPreferences()
    {
        // Defaults match the field initializers, and stored values are clamped with the same
        // ranges the setters use. Fields without a key, such as weldEpsilon, keep their inspector
        // values.
        bevelWidth = Mathf.Clamp(PlayerPrefs.GetFloat(KeyWidth, 0.02f), 0.001f, 0.5f);
        sharpAngleThresholdDegrees = Mathf.Clamp(PlayerPrefs.GetFloat(KeyAngle, 0f), 0f, 89f);
        roundConvexEdges = PlayerPrefs.GetInt(KeyConvex, 1) != 0;
        roundConcaveEdges = PlayerPrefs.GetInt(KeyConcave, 1) != 0;
        snapToEdge = PlayerPrefs.GetInt(KeySnap, 1) != 0;
        cornerBlend = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyCorner, 0.85f));
        fieldVersion++;
    }
}
