using UnityEngine;

/// <summary>
/// Colour ramp of the Edge Angle generator over exterior angles in degrees: 180 (flat) is green, concave
/// creases run through cyan to blue at 90 and below, convex creases through yellow to red at 270 and above.
/// </summary>
public static class EdgeAngleRamp
{
    static readonly float[] Stops = { 90f, 135f, 180f, 225f, 270f };
    static readonly Color[] Colors =
    {
        new Color(0f, 0.2f, 1f, 1f),
        new Color(0f, 0.85f, 1f, 1f),
        new Color(0.1f, 0.9f, 0.2f, 1f),
        new Color(1f, 0.9f, 0f, 1f),
        new Color(1f, 0.1f, 0f, 1f),
    };

    /// <summary>The flat (180 degree) colour.</summary>
    public static Color Green => Colors[2];

    /// <summary>Ramp colour for an exterior angle, clamped to the end stops.</summary>
    public static Color Evaluate(float degrees)
    {
        if (degrees <= Stops[0]) return Colors[0];
        for (int i = 1; i < Stops.Length; i++)
        {
            if (degrees <= Stops[i])
                return Color.Lerp(Colors[i - 1], Colors[i], (degrees - Stops[i - 1]) / (Stops[i] - Stops[i - 1]));
        }
        return Colors[Colors.Length - 1];
    }
}
