using UnityEngine;

/// <summary>
/// Pure math for the procedural three-point studio cubemap.
///
/// Softbox panels with an angular extent and a soft edge, which give a smooth
/// perimeter fall-off.
/// </summary>
public static class StudioSoftboxMath
{
    /// <summary>
    /// Softbox panel angular extent falloff. The weight is 1 within the half extents
    /// on both axes and falls off smoothly across the soft band beyond them.
    /// </summary>
    public static float PanelWeight(Vector3 dir, Vector3 center,
                                    float halfWidthDeg, float halfHeightDeg,
                                    float softnessDeg)
    {
        if (center.sqrMagnitude < 1e-8f) return 0f;
        Vector3 n = center.normalized;
        Vector3 d = dir.normalized;
        // Source must face the sample; backfacing samples contribute nothing.
        if (Vector3.Dot(d, n) <= 0f) return 0f;

        // Near the poles, forward replaces up as the reference, since up would be almost parallel
        // to n and the cross product would collapse.
        Vector3 t = Vector3.Cross(Mathf.Abs(n.y) > 0.95f ? Vector3.forward : Vector3.up, n).normalized;
        Vector3 b = Vector3.Cross(n, t);
        // Asin of each projection gives a signed angle off the panel axis; the clamp guards
        // against rounding just past ±1.
        float xDeg = Mathf.Asin(Mathf.Clamp(Vector3.Dot(d, t), -1f, 1f)) * Mathf.Rad2Deg;
        float yDeg = Mathf.Asin(Mathf.Clamp(Vector3.Dot(d, b), -1f, 1f)) * Mathf.Rad2Deg;

        // Softness has a floor of 0.01 degrees, which prevents division by zero in EdgeFalloff.
        float soft = Mathf.Max(0.01f, softnessDeg);
        float wx = EdgeFalloff(Mathf.Abs(xDeg), Mathf.Max(0f, halfWidthDeg), soft);
        // Short-circuits when the horizontal weight is zero, so the second falloff is skipped.
        if (wx <= 0f) return 0f;
        float wy = EdgeFalloff(Mathf.Abs(yDeg), Mathf.Max(0f, halfHeightDeg), soft);
        return wx * wy;
    }

    static float EdgeFalloff(float angle, float half, float softness)
    {
        if (angle <= half) return 1f;
        if (angle >= half + softness) return 0f;
        // Example: half 9 and softness 2.5 at an angle of 10.25 give a ratio of 0.5, and a weight
        // of 0.5.
        return 1f - Mathf.SmoothStep(0f, 1f, (angle - half) / softness);
    }
}
