using UnityEngine;

/// <summary>
/// Turns a camera capture into a brush texture: optionally keeps only the detail (the capture's
/// broad light and shade removed around its mean colour), and optionally makes it tile by
/// cross-fading each axis with a half-shifted copy of itself toward the edges.
/// </summary>
public static class QuickTextureMaker
{
    /// <summary>The square side a capture region of this many screen pixels is taken at.</summary>
    public static int OutputSide(int regionSide)
    {
        return Mathf.Clamp(regionSide, 16, 2048);
    }

    /// <summary>A new tile the caller owns, or null when the capture cannot be read.</summary>
    public static Texture2D Make(Texture2D capture, bool autoTile, bool detailOnly, string name)
    {
        if (capture == null) return null;
        int w = capture.width, h = capture.height;
        Color[] px = capture.GetPixels();
        if (px == null || px.Length != w * h || w < 4 || h < 4) return null;

        if (detailOnly) px = HighPass(px, w, h, Mathf.Max(2, Mathf.Min(w, h) / 8));
        if (autoTile)
        {
            px = HealAxis(px, w, h, true);
            px = HealAxis(px, w, h, false);
        }

        Texture2D tile = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Repeat };
        tile.SetPixels(px);
        tile.Apply();
        return tile;
    }

    // Each pixel lerps from the half-shifted copy (at the edges, where that copy is continuous
    // across the wrap) to itself (in the middle, where the copy's seam lies).
    static Color[] HealAxis(Color[] px, int w, int h, bool alongX)
    {
        int n = alongX ? w : h, half = n / 2;
        float band = n * 0.25f;
        Color[] output = new Color[px.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int t = alongX ? x : y;
                int sx = alongX ? (x + half) % w : x, sy = alongX ? y : (y + half) % h;
                float edge = Mathf.Min(t + 0.5f, n - t - 0.5f) / band;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(edge));
                output[y * w + x] = Color.Lerp(px[sy * w + sx], px[y * w + x], k);
            }
        }
        return output;
    }

    // Pixel minus its wrapped box-blurred surroundings, plus the image mean: the detail stays,
    // the broad light falloff goes.
    static Color[] HighPass(Color[] px, int w, int h, int radius)
    {
        Color mean = Color.clear;
        for (int i = 0; i < px.Length; i++) mean += px[i];
        mean /= px.Length;
        Color[] blur = BoxBlur(BoxBlur(px, w, h, radius, true), w, h, radius, false);
        Color[] output = new Color[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            Color c = px[i] - blur[i] + mean;
            output[i] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), px[i].a);
        }
        return output;
    }

    static Color[] BoxBlur(Color[] px, int w, int h, int r, bool alongX)
    {
        Color[] output = new Color[px.Length];
        int lines = alongX ? h : w, n = alongX ? w : h;
        for (int line = 0; line < lines; line++)
        {
            Color sum = Color.clear;
            for (int k = -r; k <= r; k++) sum += px[Idx(line, ((k % n) + n) % n, w, alongX)];
            for (int i = 0; i < n; i++)
            {
                output[Idx(line, i, w, alongX)] = sum / (2 * r + 1);
                sum += px[Idx(line, (i + r + 1) % n, w, alongX)] - px[Idx(line, ((i - r) % n + n) % n, w, alongX)];
            }
        }
        return output;
    }

    static int Idx(int line, int i, int w, bool alongX) => alongX ? line * w + i : i * w + line;
}
