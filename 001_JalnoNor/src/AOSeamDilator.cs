using UnityEngine;

/// <summary>
/// Pads baked UV islands past their seams: every pass, each empty texel next to a filled one takes the
/// average of its filled neighbours (8-neighbourhood) and becomes filled, so bilinear sampling and mip
/// levels at island borders never pull in the empty background.
/// </summary>
public class AOSeamDilator : MonoBehaviour
{
    /// <summary>
    /// Grows the filled region of <paramref name="pixels"/> by <paramref name="passes"/> texels.
    /// <paramref name="filled"/> marks the source texels and is updated in place (callers pass a copy).
    /// With <paramref name="forceOpaque"/> the padded texels get alpha 1; otherwise they average the
    /// neighbours' alpha as well.
    /// </summary>
    public static void Dilate(Color[] pixels, bool[] filled, int width, int height, int passes, bool forceOpaque)
    {
        if (pixels == null || filled == null || width <= 0 || height <= 0) return;
        int count = width * height;
        if (pixels.Length < count || filled.Length < count) return;

        int[] front = new int[count];
        bool[] next = new bool[count];
        for (int pass = 0; pass < passes; pass++)
        {
            int n = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    if (filled[i]) continue;
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    int k = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int yy = y + dy;
                        if (yy < 0 || yy >= height) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0 || xx >= width || (dx == 0 && dy == 0)) continue;
                            int j = yy * width + xx;
                            if (!filled[j]) continue;
                            Color c = pixels[j];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                            k++;
                        }
                    }
                    if (k == 0) continue;
                    float inv = 1f / k;
                    pixels[i] = new Color(r * inv, g * inv, b * inv, forceOpaque ? 1f : a * inv);
                    front[n++] = i;
                }
            }
            if (n == 0) break;
            // Texels filled in this pass only seed the next one, so growth is exactly one ring per pass.
            for (int f = 0; f < n; f++) filled[front[f]] = true;
        }
    }
}
