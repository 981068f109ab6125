using UnityEngine;

/// <summary>
/// What the jar's glass wall does to a label inside it, seen from the viewer: eye rays are traced
/// to the outside of the wall, bent by the glass (refractive index 1.5) and followed to the label
/// on the inside of the wall. The map pairs each label angle (0 = facing the viewer) with where it
/// appears on the flat picture plane through the jar's axis, how much it is foreshortened there,
/// and how far round the label can be seen at all.
/// </summary>
public static class HeadJarOptics
{
    /// <summary>Glass wall thickness assumed outside the measured inside diameter, in millimetres.</summary>
    public const float WallMm = 3f;
    /// <summary>Refractive index of jar glass.</summary>
    public const float GlassIndex = 1.5f;
    /// <summary>Viewing distance standing in for "infinitely far" (a distance of zero).</summary>
    public const float FarMm = 1e6f;

    /// <summary>Samples of the visible label from the front to the edge of view.</summary>
    public class Map
    {
        /// <summary>Label angle of each sample, ascending from 0.</summary>
        public float[] angleDeg;
        /// <summary>Picture-plane x of each sample, in millimetres from the axis.</summary>
        public float[] apparentXmm;
        /// <summary>Label millimetres per picture-plane millimetre at each sample (about 1 facing, growing at the sides).</summary>
        public float[] stretch;
        /// <summary>Half-angle of label the eye can reach through the glass.</summary>
        public float usableHalfAngleDeg;

        /// <summary>Picture-plane x for a label angle (degrees, either sign); NaN past the edge of view.</summary>
        public float ApparentX(float deg)
        {
            float a = Mathf.Abs(deg);
            if (a > usableHalfAngleDeg) return float.NaN;
            int n = angleDeg.Length;
            for (int i = 1; i < n; i++)
            {
                if (angleDeg[i] < a) continue;
                float t = (a - angleDeg[i - 1]) / Mathf.Max(1e-6f, angleDeg[i] - angleDeg[i - 1]);
                return Mathf.Sign(deg) * Mathf.Lerp(apparentXmm[i - 1], apparentXmm[i], t);
            }
            return Mathf.Sign(deg) * apparentXmm[n - 1];
        }
    }

    /// <summary>The map for a jar seen from <paramref name="viewDistanceMm"/> from its axis (0 = infinitely far).</summary>
    public static Map Solve(HeadJarSpec jar, float viewDistanceMm, int samples)
    {
        if (jar == null || samples < 2) return null;
        float r = jar.RadiusMm, ro = r + WallMm;
        float d = Distance(viewDistanceMm, ro);
        float phiMax = Mathf.Acos(ro / d) * 0.9999f;
        Map map = new Map { angleDeg = new float[samples], apparentXmm = new float[samples], stretch = new float[samples] };
        for (int i = 0; i < samples; i++)
        {
            Trace(r, ro, d, phiMax * i / (samples - 1), out float theta, out float x);
            map.angleDeg[i] = theta * Mathf.Rad2Deg;
            map.apparentXmm[i] = x;
        }
        for (int i = 0; i < samples; i++)
        {
            int a = Mathf.Max(0, i - 1), b = Mathf.Min(samples - 1, i + 1);
            float dx = map.apparentXmm[b] - map.apparentXmm[a];
            float arc = (map.angleDeg[b] - map.angleDeg[a]) * Mathf.Deg2Rad * r;
            map.stretch[i] = Mathf.Abs(dx) > 1e-6f ? Mathf.Abs(arc / dx) : float.PositiveInfinity;
        }
        map.usableHalfAngleDeg = map.angleDeg[samples - 1];
        return map;
    }

    /// <summary>The viewing distance to trace with: 0 or less means infinitely far; never inside the jar.</summary>
    public static float Distance(float viewDistanceMm, float radiusMm)
    {
        return viewDistanceMm <= 0f ? FarMm : Mathf.Max(viewDistanceMm, radiusMm * 1.05f);
    }

    /// <summary>Picture-plane x of the label point at angle t (radians) on radius r, seen straight (no glass) from distance d.</summary>
    public static float ProjectX(float r, float d, float t)
    {
        return r * Mathf.Sin(t) * d / (d - r * Mathf.Cos(t));
    }

    /// <summary>Picture-plane scale for heights at angle t: nearer label points look larger.</summary>
    public static float DepthScale(float r, float d, float t)
    {
        return d / (d - r * Mathf.Cos(t));
    }

    /// <summary>
    /// Follows the eye ray that meets the outside of the wall at angle <paramref name="phi"/>: the
    /// label angle it reaches inside (<paramref name="theta"/>) and where it appears on the picture plane.
    /// </summary>
    private static void Trace(float r, float ro, float d, float phi, out float theta, out float x)
    {
        Vector2 eye = new Vector2(0f, d);
        Vector2 p = new Vector2(ro * Mathf.Sin(phi), ro * Mathf.Cos(phi));
        Vector2 dir = (p - eye).normalized;
        x = -dir.x * d / dir.y;
        Vector2 n = new Vector2(Mathf.Sin(phi), Mathf.Cos(phi));
        float cosI = -Vector2.Dot(n, dir);
        float eta = 1f / GlassIndex;
        float k = 1f - eta * eta * (1f - cosI * cosI);
        Vector2 t = eta * dir + (eta * cosI - Mathf.Sqrt(Mathf.Max(0f, k))) * n;
        // Ray p + s t against the inner circle |q| = r (nearest hit).
        float b = Vector2.Dot(p, t), c = Vector2.Dot(p, p) - r * r;
        float disc = b * b - c;
        float s = -b - Mathf.Sqrt(Mathf.Max(0f, disc));
        Vector2 q = p + s * t;
        theta = Mathf.Atan2(q.x, q.y);
    }
}
