using UnityEngine;

/// <summary>
/// The Normal Direction diagnosis's ramp. Maps how far a normal points up (an up-dot from
/// -1 to 1) onto a green - yellow - red gradient, sampled in BandCount discrete bands.
/// </summary>
public static class NormalDirectionRamp
{
    /// <summary>The number of bands; band 0 is an up-dot of -1, the last band an up-dot of +1.</summary>
    public const int BandCount = 9;

    /// <summary>The gradient colour for an up-dot: green when pointing straight up, yellow
    /// when sideways, red when pointing straight down.</summary>
    public static Color Evaluate(float upDot)
    {
        // Example: upDot 1 gives lum 0 (green), 0 gives 0.5 (yellow), -1 gives 1 (red);
        // out-of-range input is clamped first.
        float lum = Mathf.Clamp01((1.0f - Mathf.Clamp(upDot, -1f, 1f)) * 0.5f);
        Color gh = new Color(0.10f, 0.80f, 0.20f, 1f);
        Color yh = new Color(0.95f, 0.88f, 0.20f, 1f);
        Color rh = new Color(0.88f, 0.10f, 0.08f, 1f);
        if (lum <= 0.5f)
            return Color.Lerp(gh, yh, lum * 2f);
        else
            return Color.Lerp(yh, rh, (lum - 0.5f) * 2f);
    }

    /// <summary>Delegates to Evaluate with an upDot derived from the band
    /// (band 0..BandCount-1 = -1..+1).</summary>
    public static Color Band(int b)
    {
        // With 9 bands the step is 0.25: band 4 is an up-dot of 0, which is yellow.
        return Evaluate(-1.0f + 2.0f * (b / (float)(BandCount - 1)));
    }
}
