using UnityEngine;

/// <summary>
/// Converts greyscale brush images into RGBA alpha masks whose alpha carries the mark
/// coverage (luminance times the source alpha, optionally inverted).
///
/// Pixel reads go through GPU readback (Graphics.Blit to a temp, ReadPixels) so non-
/// readable brush textures work.
/// </summary>
public static class LuminanceAlpha
{
    /// <summary>Perceptual luminance 0..1.</summary>
    public static float Luma(Color32 c)
    {
        // Rec. 601 weights; they sum to 1, so white (255,255,255) gives 1.0 and black gives 0.
        return (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f;
    }

    /// <summary>True if a meaningful share of pixels carry real transparency (alpha < 250).</summary>
    public static bool HasUsefulAlpha(Color32[] px)
    {
        if (px == null)
        {
            return false;
        }
        int transparent = 0;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a < 250)
            {
                transparent++;
                // The threshold is at least 16 pixels, or 0.1% of the image for large images. For
                // example, 1024x1024 needs more than 1048 pixels below alpha 250, which stops a
                // few soft edge pixels from counting as real alpha.
                if (transparent > Mathf.Max(16, px.Length / 1000))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>True if the image is greyscale-ish (r,g,b near equal in most pixels).</summary>
    public static bool IsGreyscale(Color32[] px)
    {
        if (px == null || px.Length == 0)
        {
            return false;
        }
        int offenders = 0;
        // Allows at least 32 coloured pixels, or 1% of the image. For example, 256x256 tolerates
        // up to 655 pixels whose channel spread exceeds 10.
        int tolerance = Mathf.Max(32, px.Length / 100);
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            byte mx = c.r > c.g ? (c.r > c.b ? c.r : c.b) : (c.g > c.b ? c.g : c.b);
            byte mn = c.r < c.g ? (c.r < c.b ? c.r : c.b) : (c.g < c.b ? c.g : c.b);
            // This is the channel spread (max minus min). A spread above 10 out of 255 counts the
            // pixel as coloured.
            if (mx - mn > 10)
            {
                offenders++;
                if (offenders > tolerance)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True when the mean luminance of the image border ring is above 0.5. A light ring
    /// means the marks are dark, a dark ring means light marks.
    /// </summary>
    public static bool BorderIsLight(Color32[] px, int w, int h)
    {
        if (px == null || w <= 0 || h <= 0)
        {
            // Degenerate input defaults to "light", so callers treat marks as dark.
            return true;
        }
        // Ring thickness is 1/32 of the shorter side, at least 1. For example, 512x256 gives a
        // ring 8 pixels thick.
        int ring = Mathf.Max(1, Mathf.Min(w, h) / 32);
        double sum = 0.0;
        int count = 0;
        for (int y = 0; y < h; y++)
        {
            // Top and bottom rows count entirely; other rows count only their left and right ring
            // columns, so each pixel is summed once.
            bool ySide = y < ring || y >= h - ring;
            for (int x = 0; x < w; x++)
            {
                if (ySide || x < ring || x >= w - ring)
                {
                    sum += Luma(px[y * w + x]);
                    count++;
                }
            }
        }
        if (count == 0)
        {
            return true;
        }
        return (sum / count) > 0.5;
    }

    /// <summary>
    /// Reads a texture's pixels via GPU readback as RGBA32. Returns null for a null source.
    /// </summary>
    public static Color32[] ReadPixels(Texture2D src, out int w, out int h)
    {
        w = 0;
        h = 0;
        if (src == null)
        {
            return null;
        }
        // Clamped to 1 so GetTemporary and the Texture2D never receive a zero size.
        w = Mathf.Max(1, src.width);
        h = Mathf.Max(1, src.height);
        // Linear read/write stops an sRGB conversion from shifting the greyscale values during the
        // blit.
        RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The active target is saved before switching and restored afterwards, so the caller's
        // render target is left unchanged.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(src, temp);
        RenderTexture.active = temp;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // ReadPixels copies from RenderTexture.active, so this must run after temp is made active.
        tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        tex.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(temp);
        Color32[] px = tex.GetPixels32();
        // The CPU copy in px outlives the scratch texture, which is destroyed here to avoid
        // leaking one texture per call.
        Object.Destroy(tex);
        return px;
    }

    /// <summary>
    /// True when the texture is a greyscale alpha-brush: essentially opaque with nearly
    /// identical r, g, b per pixel.
    /// </summary>
    public static bool LooksLikeGreyscaleBrush(Color32[] px)
    {
        if (px == null || px.Length == 0)
        {
            return false;
        }
        // Only opaque images count, because a brush with real alpha already carries its mask.
        return !HasUsefulAlpha(px) && IsGreyscale(px);
    }

    /// <summary>
    /// Reads the texture and builds the RGBA mask. markIsDark=true inverts the luminance so
    /// dark pixels become the mark.
    /// </summary>
    public static Texture2D BuildMask(Texture2D src, bool markIsDark, string name)
    {
        int w, h;
        Color32[] px = ReadPixels(src, out w, out h);
        return BuildMask(px, w, h, markIsDark, name);
    }

    /// <summary>Builds the RGBA mask from already-read pixels (avoids a second readback).</summary>
    public static Texture2D BuildMask(Color32[] px, int w, int h, bool markIsDark, string name)
    {
        if (px == null || w <= 0 || h <= 0)
        {
            return null;
        }
        // This overwrites the caller's px array in place.
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            float coverage = Luma(c);
            if (markIsDark)
            {
                coverage = 1f - coverage;
            }
            // Coverage is multiplied by source alpha, so transparent source pixels never become
            // mark even when inverted.
            coverage = coverage * (c.a / 255f);
            byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(coverage * 255f), 0, 255);
            // RGB is forced to white, so the brush colour comes entirely from tinting and only
            // alpha carries the shape.
            px[i] = new Color32(255, 255, 255, v);
        }
        Texture2D mask = new Texture2D(w, h, TextureFormat.RGBA32, false);
        mask.SetPixels32(px);
        mask.Apply(false);
        mask.name = string.IsNullOrEmpty(name) ? "AlphaBrush" : name;
        // Clamp stops bilinear sampling at the edges from bleeding in the opposite border.
        mask.wrapMode = TextureWrapMode.Clamp;
        mask.filterMode = FilterMode.Bilinear;
        return mask;
    }

    /// <summary>
    /// Builds the RGBA mask with the mark direction taken from the image border (a light
    /// border means dark marks). Returns null when the source is unreadable.
    /// </summary>
    public static Texture2D BuildMaskAuto(Texture2D src, string name)
    {
        int w, h;
        Color32[] px = ReadPixels(src, out w, out h);
        if (px == null)
        {
            return null;
        }
        bool markIsDark = BorderIsLight(px, w, h);
        return BuildMask(px, w, h, markIsDark, name);
    }
}
