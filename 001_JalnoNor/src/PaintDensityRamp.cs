using UnityEngine;

/// <summary>
/// Paint-density diagnosis ramp: five color stops from blue to red, sampled in 8 bands.
/// </summary>
public static class PaintDensityRamp
{
    public const int BandCount = 8;

    private static readonly Color[] Stops =
    {
        new Color(0.15f, 0.25f, 0.90f, 1f),   // deep blue: long since touched
        new Color(0.10f, 0.70f, 0.95f, 1f),   // cyan
        new Color(0.15f, 0.85f, 0.40f, 1f),   // green
        new Color(0.95f, 0.90f, 0.20f, 1f),   // yellow
        new Color(0.95f, 0.20f, 0.15f, 1f),   // red: just painted
    };

    public static Color Sample(float t)
    {
        // Five stops give four segments of 0.25 each, e.g. t = 0.6 gives scaled 2.4, 40% from
        // green to yellow.
        t = Mathf.Clamp01(t);
        float scaled = t * (Stops.Length - 1);
        // Clamped so t = 1 lerps fully into the last stop instead of reading past the array.
        int i = Mathf.Min(Stops.Length - 2, Mathf.FloorToInt(scaled));
        return Color.Lerp(Stops[i], Stops[i + 1], scaled - i);
    }

    /// <summary>Band-center color.</summary>
    public static Color Band(int band) => Sample((band + 0.5f) / BandCount);
}
