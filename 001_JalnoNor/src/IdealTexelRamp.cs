using UnityEngine;

/// <summary>
/// The Ideal Texels colour ramp: eleven bands, one per doubling of texel density away from the
/// target. Band 5 is on target (green); lower bands have too few texels and run warm (red at 0),
/// higher bands waste texels and run cool (violet at 10).
/// </summary>
public static class IdealTexelRamp
{
    public const int BandCount = 11;
    public const int OnTarget = 5;

    private static readonly Color[] Colors =
    {
        new Color(0.85f, 0.10f, 0.10f), new Color(0.95f, 0.30f, 0.10f), new Color(1.00f, 0.50f, 0.10f),
        new Color(1.00f, 0.72f, 0.15f), new Color(0.85f, 0.90f, 0.20f), new Color(0.20f, 0.80f, 0.30f),
        new Color(0.20f, 0.80f, 0.70f), new Color(0.20f, 0.65f, 0.95f), new Color(0.25f, 0.40f, 0.95f),
        new Color(0.45f, 0.30f, 0.90f), new Color(0.65f, 0.25f, 0.85f)
    };

    /// <summary>The bands the calibration card's key shows, with <see cref="KeyLabels"/>.</summary>
    public static readonly int[] KeyBands = { 9, 7, 5, 3, 1 };
    public static readonly string[] KeyLabels =
    {
        "Far too many texels: memory spent where nobody looks",
        "More texels than needed",
        "On target",
        "Too few texels: a little soft",
        "Far too few texels: visibly smeared"
    };

    public static Color Band(int band)
    {
        return Colors[Mathf.Clamp(band, 0, BandCount - 1)];
    }

    /// <summary>Band of a density given in doublings from the target (0 = on target, -1 = half).</summary>
    public static int BandFor(float doublings)
    {
        if (float.IsNaN(doublings)) return OnTarget;
        return Mathf.Clamp(OnTarget + Mathf.RoundToInt(doublings), 0, BandCount - 1);
    }

    /// <summary>Legend text of a band, e.g. "2x target" or "1/4 of target".</summary>
    public static string BandLabel(int band)
    {
        band = Mathf.Clamp(band, 0, BandCount - 1);
        int d = band - OnTarget;
        if (d == 0) return "On target";
        string edge = band == 0 || band == BandCount - 1 ? " or beyond" : "";
        if (d > 0) return (1 << d) + "x target" + edge + " (wasteful)";
        return "1/" + (1 << -d) + " of target" + edge + " (stretched)";
    }
}
