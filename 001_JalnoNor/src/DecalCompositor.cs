using UnityEngine;

/// <summary>Composites finished decal tiles into layer textures ("over" blend, straight alpha).</summary>
public class DecalCompositor : MonoBehaviour
{
    /// <summary>
    /// Blends overlay over target: each target texel becomes overlay·a + target·(1 − a), alpha
    /// a + target.a·(1 − a). The overlay is sampled bilinearly when its size differs.
    /// </summary>
    public void AlphaOver(Texture2D overlay, RenderTexture target)
    {
        if (overlay == null || target == null) return;
        int w = target.width, h = target.height;
        Texture2D dst = PaintEngine.ReadBack(target);
        if (dst == null) return;
        Color[] px = dst.GetPixels();
        for (int y = 0; y < h; y++)
        {
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                Color s = overlay.GetPixelBilinear((x + 0.5f) / w, v);
                if (s.a <= 0f) continue;
                int i = y * w + x;
                Color d = px[i];
                float a = s.a + d.a * (1f - s.a);
                Color c = a > 0f ? (s * s.a + d * d.a * (1f - s.a)) / a : Color.clear;
                c.a = a;
                px[i] = c;
            }
        }
        dst.SetPixels(px);
        dst.Apply();
        Graphics.Blit(dst, target);
        Destroy(dst);
    }
}
