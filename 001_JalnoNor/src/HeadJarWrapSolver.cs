using UnityEngine;

/// <summary>
/// Turns a flat head photo into the label strip that, wrapped round the jar, shows the photo
/// undistorted from the front: each strip pixel (an angle round the wall and a height) is traced
/// from the viewer's eye (perspective from the viewing distance, optionally through the glass) to
/// the flat picture plane through the jar's axis and takes the photo colour found there.
/// </summary>
public static class HeadJarWrapSolver
{
    /// <summary>Label strip pixels per millimetre.</summary>
    public const float PixelsPerMm = 8f;

    public class Settings
    {
        /// <summary>Width of the photo as it should appear in the jar, in millimetres.</summary>
        public float photoWidthMm = 80f;
        /// <summary>Viewer's distance from the jar's axis, in millimetres; 0 means infinitely far (the flat stretch).</summary>
        public float viewDistanceMm = 1000f;
        /// <summary>Eye height above the middle of the label, in millimetres.</summary>
        public float eyeHeightOffsetMm = 150f;
        /// <summary>Flip left-right, for printing on film that goes inside the jar facing in.</summary>
        public bool mirrorForInwardPrint = true;
        /// <summary>Bend the view through the glass wall (see <see cref="HeadJarOptics"/>).</summary>
        public bool useWallOptics;
    }

    /// <summary>The label strip (transparent where no photo lands); null without a photo or jar.</summary>
    public static Texture2D Build(Texture2D photo, HeadJarSpec jar, Settings s)
    {
        if (photo == null || jar == null || s == null || photo.width < 2 || photo.height < 2) return null;
        int w = Mathf.Clamp(Mathf.RoundToInt(jar.ArcLengthMm * PixelsPerMm), 8, 8192);
        int h = Mathf.Clamp(Mathf.RoundToInt(jar.usableHeightMm * PixelsPerMm), 8, 8192);
        float r = jar.RadiusMm;
        float d = HeadJarOptics.Distance(s.viewDistanceMm, r);
        HeadJarOptics.Map glass = s.useWallOptics ? HeadJarOptics.Solve(jar, s.viewDistanceMm, 361) : null;
        float photoW = Mathf.Max(1f, s.photoWidthMm);
        float photoH = photoW * photo.height / photo.width;
        float arc = jar.labelArcDegrees * Mathf.Deg2Rad;
        float eye = s.viewDistanceMm > 0f ? s.eyeHeightOffsetMm : 0f;
        Color32[] src = photo.GetPixels32();
        Color32[] dst = new Color32[w * h];

        for (int x = 0; x < w; x++)
        {
            float t = ((x + 0.5f) / w - 0.5f) * arc;
            float px;
            if (glass != null)
            {
                px = glass.ApparentX(t * Mathf.Rad2Deg);
                if (float.IsNaN(px)) continue;
            }
            else
            {
                if (Mathf.Cos(t) <= r / d) continue;
                px = HeadJarOptics.ProjectX(r, d, t);
            }
            float scale = HeadJarOptics.DepthScale(r, d, t);
            float u = px / photoW + 0.5f;
            if (s.mirrorForInwardPrint) u = 1f - u;
            if (u < 0f || u >= 1f) continue;
            for (int y = 0; y < h; y++)
            {
                float wallY = ((y + 0.5f) / h - 0.5f) * jar.usableHeightMm;
                float py = eye + (wallY - eye) * scale;
                float v = py / photoH + 0.5f;
                if (v < 0f || v >= 1f) continue;
                dst[y * w + x] = Bilinear(src, photo.width, photo.height, u, v);
            }
        }
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = "HeadJarWrap";
        tex.SetPixels32(dst);
        tex.Apply();
        return tex;
    }

    private static Color32 Bilinear(Color32[] px, int w, int h, float u, float v)
    {
        float fx = u * w - 0.5f, fy = v * h - 0.5f;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, w - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, h - 1);
        int x1 = Mathf.Min(w - 1, x0 + 1), y1 = Mathf.Min(h - 1, y0 + 1);
        float ax = Mathf.Clamp01(fx - x0), ay = Mathf.Clamp01(fy - y0);
        Color a = Color.Lerp(px[y0 * w + x0], px[y0 * w + x1], ax);
        Color b = Color.Lerp(px[y1 * w + x0], px[y1 * w + x1], ax);
        return Color.Lerp(a, b, ay);
    }
}
