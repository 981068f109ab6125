using UnityEngine;

/// <summary>
/// How the jar's front wall looks from the viewer: for angles round the wall from the point facing
/// the viewer, where each lands on the flat picture plane through the jar's axis (perspective from
/// the viewing distance), how much the wall is foreshortened there, and how far round the wall can
/// be seen at all (to the tangent from the eye).
/// </summary>
public static class HeadJarOptics
{
    /// <summary>Samples of the wall from 0 (facing the viewer) to 90 degrees.</summary>
    public class Map
    {
        public float[] angleDeg;
        /// <summary>Picture-plane x of each sample, in millimetres from the axis.</summary>
        public float[] apparentXmm;
        /// <summary>Wall millimetres per picture-plane millimetre at each sample (1 facing, growing at the sides).</summary>
        public float[] stretch;
        /// <summary>Half-angle of wall the eye can reach (the tangent from the eye).</summary>
        public float usableHalfAngleDeg;
    }

    /// <summary>The map for a jar seen from <paramref name="viewDistanceMm"/> from its axis, in <paramref name="samples"/> steps.</summary>
    public static Map Solve(HeadJarSpec jar, float viewDistanceMm, int samples)
    {
        if (jar == null || samples < 2) return null;
        float r = jar.RadiusMm;
        float d = Mathf.Max(viewDistanceMm, r * 1.01f);
        Map map = new Map
        {
            angleDeg = new float[samples],
            apparentXmm = new float[samples],
            stretch = new float[samples],
            usableHalfAngleDeg = Mathf.Acos(r / d) * Mathf.Rad2Deg,
        };
        for (int i = 0; i < samples; i++)
        {
            float deg = 90f * i / (samples - 1);
            float t = deg * Mathf.Deg2Rad;
            map.angleDeg[i] = deg;
            map.apparentXmm[i] = ProjectX(r, d, t);
            float dx = ProjectX(r, d, t + 1e-3f) - ProjectX(r, d, t - 1e-3f);
            map.stretch[i] = Mathf.Abs(dx) > 1e-6f ? (r * 2e-3f) / Mathf.Abs(dx) : float.PositiveInfinity;
        }
        return map;
    }

    /// <summary>Picture-plane x of the wall point at angle t (radians) for radius r seen from distance d.</summary>
    public static float ProjectX(float r, float d, float t)
    {
        return r * Mathf.Sin(t) * d / (d - r * Mathf.Cos(t));
    }

    /// <summary>Picture-plane scale for heights at angle t: nearer wall points look larger.</summary>
    public static float DepthScale(float r, float d, float t)
    {
        return d / (d - r * Mathf.Cos(t));
    }
}
