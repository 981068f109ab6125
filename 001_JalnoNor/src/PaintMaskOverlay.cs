using UnityEngine;

/// <summary>How the tape of the paint mask is drawn over the model: on/off, a few styles, hidden for screenshots.</summary>
public class PaintMaskOverlay : MonoBehaviour
{
    private static readonly string[] StyleNames = { "Blue", "Red", "Hatched", "Outline" };
    private static readonly Color[] StyleColors =
    {
        new Color(0.2f, 0.55f, 1f, 0.45f), new Color(1f, 0.25f, 0.2f, 0.45f),
        new Color(1f, 0.85f, 0.1f, 0.45f), new Color(0.2f, 1f, 0.6f, 0.8f),
    };

    public PaintMask paintMask;

    [Tooltip("Whether the tape is drawn.")]
    public bool showTape = true;

    [Tooltip("Index of the current style.")]
    public int style;

    private bool captureHidden;

    /// <summary>True when the tape is actually drawn now.</summary>
    public bool Visible => showTape && !captureHidden && paintMask != null && paintMask.hasTape;

    public void CycleStyle()
    {
        style = (style + 1) % StyleNames.Length;
    }

    public string StyleName()
    {
        return StyleNames[Mathf.Clamp(style, 0, StyleNames.Length - 1)];
    }

    public Color CurrentTapeColor()
    {
        return StyleColors[Mathf.Clamp(style, 0, StyleColors.Length - 1)];
    }

    /// <summary>Hides the tape while a screenshot is taken.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
    }
}
