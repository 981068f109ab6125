using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>
    /// Plain pixel drawing into a Color32 buffer (row 0 at the bottom) for generated guide
    /// images. Everything is clipped to the buffer and overwrites what is there.
    /// </summary>
    public static class GuideDraw
    {
        /// <summary>A one-pixel row at y from x0 to x1, both included.</summary>
        public static void HLine(Color32[] px, int w, int h, int y, int x0, int x1, Color32 c)
        {
            if (px == null || y < 0 || y >= h) return;
            if (x0 > x1) { int t = x0; x0 = x1; x1 = t; }
            x0 = Mathf.Max(0, x0);
            x1 = Mathf.Min(w - 1, x1);
            for (int x = x0; x <= x1; x++) px[y * w + x] = c;
        }

        /// <summary>
        /// A grass blade standing on baseY at cx: <paramref name="thickness"/> wide at the root,
        /// tapering to a point <paramref name="height"/> rows up, its tip shifted sideways by
        /// <paramref name="lean"/> pixels along a curve that bends most near the top.
        /// </summary>
        public static void BladeSilhouette(Color32[] px, int w, int h, int cx, int baseY, int height,
            int thickness, int lean, Color32 c)
        {
            if (height <= 0) return;
            for (int i = 0; i <= height; i++)
            {
                float t = (float)i / height;
                float centre = cx + lean * t * t;
                float half = Mathf.Max(0.5f, thickness * 0.5f * (1f - t));
                HLine(px, w, h, baseY + i, Mathf.RoundToInt(centre - half), Mathf.RoundToInt(centre + half) - 1, c);
            }
        }
    }
}
