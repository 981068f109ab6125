using UnityEngine;

/// <summary>
/// CPU copies between pixel rects of different sizes, used to lay composited part textures onto
/// the avatar templates. Rects are in texture pixels with the origin at the bottom-left.
/// </summary>
public static class RobloxTemplateResampler
{
    /// <summary>
    /// Copies source rect <paramref name="s"/> into destination rect <paramref name="d"/>, stretching
    /// it to fit. Each destination pixel averages a samples x samples grid over its footprint in the
    /// source (1 point-samples). Pixels outside either buffer are skipped.
    /// </summary>
    public static void CopyRect(Color32[] src, int sw, int sh, RectInt s,
                                Color32[] dst, int dw, int dh, RectInt d, int samples)
    {
        if (src == null || dst == null || s.width <= 0 || s.height <= 0 || d.width <= 0 || d.height <= 0) return;
        int n = Mathf.Max(1, samples);
        float scaleX = s.width / (float)d.width;
        float scaleY = s.height / (float)d.height;

        for (int y = 0; y < d.height; y++)
        {
            int dy = d.y + y;
            if (dy < 0 || dy >= dh) continue;
            for (int x = 0; x < d.width; x++)
            {
                int dx = d.x + x;
                if (dx < 0 || dx >= dw) continue;

                int r = 0, g = 0, b = 0, a = 0, count = 0;
                for (int j = 0; j < n; j++)
                {
                    float fy = s.y + (y + (j + 0.5f) / n) * scaleY;
                    int sy = Mathf.Clamp(Mathf.FloorToInt(fy), s.y, s.y + s.height - 1);
                    if (sy < 0 || sy >= sh) continue;
                    for (int i = 0; i < n; i++)
                    {
                        float fx = s.x + (x + (i + 0.5f) / n) * scaleX;
                        int sx = Mathf.Clamp(Mathf.FloorToInt(fx), s.x, s.x + s.width - 1);
                        if (sx < 0 || sx >= sw) continue;
                        Color32 c = src[sy * sw + sx];
                        // Colour is weighted by alpha so transparent texels do not darken edges.
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; a += c.a;
                        count++;
                    }
                }
                if (count == 0) continue;
                dst[dy * dw + dx] = a == 0
                    ? new Color32(0, 0, 0, 0)
                    : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / count));
            }
        }
    }

    /// <summary>
    /// The texture scaled down (aspect kept) so neither side exceeds <paramref name="maxSize"/>;
    /// the texture itself when it already fits.
    /// </summary>
    public static Texture2D FitWithin(Texture2D source, int maxSize, int samples)
    {
        if (source == null || maxSize <= 0 || (source.width <= maxSize && source.height <= maxSize)) return source;
        float scale = maxSize / (float)Mathf.Max(source.width, source.height);
        int w = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
        int h = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
        Color32[] dst = new Color32[w * h];
        CopyRect(source.GetPixels32(), source.width, source.height, new RectInt(0, 0, source.width, source.height),
                 dst, w, h, new RectInt(0, 0, w, h), samples);
        Texture2D result = new Texture2D(w, h, TextureFormat.RGBA32, false);
        result.SetPixels32(dst);
        result.Apply();
        return result;
    }
}
