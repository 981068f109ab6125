using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Packs up to three painted layers into one mask image for the packed finish styles: each
/// layer's coverage (alpha times its opacity) goes into the red, green or blue channel.
/// </summary>
public static class CS2ChannelPacker
{
    /// <summary>
    /// The packed mask at width x height: layer 0 in red, 1 in green, 2 in blue (a null layer
    /// leaves its channel black); alpha is opaque. Layers of another size are point-resampled.
    /// </summary>
    public static Texture2D Pack(List<Texture2D> layers, List<float> opacities, int width, int height)
    {
        Color32[] outPx = new Color32[width * height];
        for (int i = 0; i < outPx.Length; i++) outPx[i] = new Color32(0, 0, 0, 255);
        for (int ch = 0; ch < 3 && layers != null && ch < layers.Count; ch++)
        {
            Texture2D tex = layers[ch];
            if (tex == null) continue;
            float opacity = opacities != null && ch < opacities.Count ? Mathf.Clamp01(opacities[ch]) : 1f;
            Color32[] src = tex.GetPixels32();
            int sw = tex.width, sh = tex.height;
            for (int y = 0; y < height; y++)
            {
                int sy = Mathf.Min(sh - 1, y * sh / height);
                for (int x = 0; x < width; x++)
                {
                    int sx = Mathf.Min(sw - 1, x * sw / width);
                    byte v = (byte)Mathf.RoundToInt(src[sy * sw + sx].a * opacity);
                    int i = y * width + x;
                    if (ch == 0) outPx[i].r = v;
                    else if (ch == 1) outPx[i].g = v;
                    else outPx[i].b = v;
                }
            }
        }
        Texture2D packed = new Texture2D(width, height, TextureFormat.RGBA32, false);
        packed.SetPixels32(outPx);
        packed.Apply();
        return packed;
    }

    /// <summary>Share of the texture's pixels with any paint (alpha above zero); 0 for null.</summary>
    public static float Coverage(Texture2D tex)
    {
        if (tex == null) return 0f;
        Color32[] px = tex.GetPixels32();
        if (px.Length == 0) return 0f;
        int n = 0;
        for (int i = 0; i < px.Length; i++) if (px[i].a > 0) n++;
        return n / (float)px.Length;
    }

    /// <summary>
    /// The colour painted most on the layer: pixels are binned by colour (weighted by alpha) and
    /// the busiest bin's average is returned; <paramref name="fallback"/> when nothing is painted.
    /// </summary>
    public static Color32 DominantColor(Texture2D tex, Color32 fallback)
    {
        if (tex == null) return fallback;
        Color32[] px = tex.GetPixels32();
        int step = Mathf.Max(1, px.Length / 262144);
        Dictionary<int, long[]> bins = new Dictionary<int, long[]>();
        int best = -1;
        long bestWeight = 0;
        for (int i = 0; i < px.Length; i += step)
        {
            Color32 c = px[i];
            if (c.a == 0) continue;
            int key = (c.r >> 4) << 8 | (c.g >> 4) << 4 | (c.b >> 4);
            if (!bins.TryGetValue(key, out long[] b))
            {
                b = new long[4];
                bins[key] = b;
            }
            b[0] += c.r * c.a; b[1] += c.g * c.a; b[2] += c.b * c.a; b[3] += c.a;
            if (b[3] > bestWeight)
            {
                bestWeight = b[3];
                best = key;
            }
        }
        if (best < 0) return fallback;
        long[] w = bins[best];
        return new Color32((byte)(w[0] / w[3]), (byte)(w[1] / w[3]), (byte)(w[2] / w[3]), 255);
    }
}
