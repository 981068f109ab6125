using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>Finds the main colours of the painted model: the most common opaque colours of its canvases.</summary>
public static class AutoSwatchSampler
{
    /// <summary>Up to <paramref name="maxSwatches"/> distinct colours, most common first (empty when nothing is painted).</summary>
    public static List<Color> Sample(PaintEngine paintEngine, LayerManager layerManager, int maxSwatches)
    {
        List<Color> result = new List<Color>();
        if (paintEngine == null || maxSwatches <= 0) return result;
        // Colours are counted in buckets of 16 levels per channel, each bucket keeping its mean.
        Dictionary<int, Vector4> buckets = new Dictionary<int, Vector4>();
        Dictionary<int, int> counts = new Dictionary<int, int>();
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
        {
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || !pm.Initialized) continue;
            Texture2D tex = pm.GetResultTexture(true);
            Color[] px = tex.GetPixels();
            Object.Destroy(tex);
            int step = Mathf.Max(1, px.Length / 65536);
            for (int p = 0; p < px.Length; p += step)
            {
                Color c = px[p];
                if (c.a < 0.5f) continue;
                int key = (Mathf.Clamp((int)(c.r * 16f), 0, 15) << 8) | (Mathf.Clamp((int)(c.g * 16f), 0, 15) << 4) | Mathf.Clamp((int)(c.b * 16f), 0, 15);
                buckets.TryGetValue(key, out Vector4 sum);
                buckets[key] = sum + new Vector4(c.r, c.g, c.b, 1f);
                counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
            }
        }
        List<int> keys = new List<int>(counts.Keys);
        keys.Sort((a, b) => counts[b].CompareTo(counts[a]));
        for (int k = 0; k < keys.Count && result.Count < maxSwatches; k++)
        {
            Vector4 s = buckets[keys[k]];
            result.Add(new Color(s.x / s.w, s.y / s.w, s.z / s.w, 1f));
        }
        return result;
    }
}
