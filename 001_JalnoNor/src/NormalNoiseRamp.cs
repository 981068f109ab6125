using UnityEngine;

/// <summary>
/// Angle-to-color for the per-texel normal-noise survey — a simple
/// WHITE -> yellow -> red thermometer. Angles up to QuietDegrees are white; RedDegrees
/// and above are red.
/// </summary>
public static class NormalNoiseRamp
{
    public const float QuietDegrees = 1.5f;
    public const float RedDegrees = 10f;

    public const int BandCount = 9;

    /// <summary>
    /// Two linear halves: QuietDegrees..5.75 runs white to yellow and 5.75..RedDegrees yellow to
    /// red; above RedDegrees stays red.
    /// </summary>
    public static Color Evaluate(float degrees)
    {
        if (degrees <= QuietDegrees) return Color.white;
        float t = Mathf.Clamp01((degrees - QuietDegrees) / (RedDegrees - QuietDegrees));
        Color white = Color.white;
        Color yellow = new Color(0.95f, 0.62f, 0.15f, 1f);
        Color red = new Color(0.88f, 0.10f, 0.08f, 1f);
        if (t <= 0.5f) return Color.Lerp(white, yellow, t * 2f);
        return Color.Lerp(yellow, red, (t - 0.5f) * 2f);
    }

    /// <summary>
    /// Bands span 0..RedDegrees in 1.25 degree steps; bands 0 and 1 (0 and 1.25 degrees) are both
    /// white.
    /// </summary>
    public static Color Band(int b) => Evaluate(RedDegrees * (b / (float)(BandCount - 1)));
}
