/*
 * Corrects texture pixels in place: Invert flips red, green and blue, and FlipGreen flips only
 * green. Each uses a float path for 16-bit and float formats and a byte path otherwise.
 * ExtractChannel copies one of red, green or blue into a new grey linear texture. Unreadable
 * textures are logged and returned unchanged, or give null from ExtractChannel.
 */
using System;
using UnityEngine;
public static class MapPixelCorrections
{
    /// <summary>
    /// Changes and returns the same texture object, with alpha untouched; for example, byte 200
    /// becomes 55.
    /// </summary>
    public static Texture2D Invert(Texture2D tex)
    {
        if (tex == null) return null;

        if (IsHighPrecision(tex)) return InvertHighPrecision(tex);

        Color32[] px;
        // A failed read leaves the pixels as they were, and the same texture is still returned.
        try { px = tex.GetPixels32(); }
        catch (Exception e)
        {
            Debug.LogWarning("[MapPixelCorrections] Could not read " + tex.name + " to invert it, so it was left as it is: " + e.Message);
            return tex;
        }
        for (int i = 0; i < px.Length; i++)
        {
            px[i].r = (byte)(255 - px[i].r);
            px[i].g = (byte)(255 - px[i].g);
            px[i].b = (byte)(255 - px[i].b);
        }
        tex.SetPixels32(px);
        // Uploads with regenerated mipmaps and keeps the texture readable for later edits.
        tex.Apply(true, false);
        return tex;
    }

    public static Texture2D FlipGreen(Texture2D tex)
    {
        if (tex == null) return null;

        if (IsHighPrecision(tex)) return FlipGreenHighPrecision(tex);

        Color32[] px;
        try { px = tex.GetPixels32(); }
        catch (Exception e)
        {
            Debug.LogWarning("[MapPixelCorrections] Could not read " + tex.name + " to flip its green channel, so it was left as it is: " + e.Message);
            return tex;
        }
        for (int i = 0; i < px.Length; i++)
        {
            // For example, 0 becomes 255 and 128 becomes 127.
            px[i].g = (byte)(255 - px[i].g);
        }
        tex.SetPixels32(px);
        tex.Apply(true, false);
        return tex;
    }

    /// <summary>
    /// Relies on the order of TextureFormat values: everything from RHalf to RGBAFloat and from
    /// RG32 to RGBA64, plus R16, is read as floats, so values keep more than 8 bits.
    /// </summary>
    static bool IsHighPrecision(Texture2D tex)
    {
        TextureFormat f = tex.format;
        if (f == TextureFormat.R16
            || (f >= TextureFormat.RHalf && f <= TextureFormat.RGBAFloat)
            || (f >= TextureFormat.RG32 && f <= TextureFormat.RGBA64))
        {
            return true;
        }
        return false;
    }

    static Texture2D InvertHighPrecision(Texture2D tex)
    {
        Color[] px;
        try { px = tex.GetPixels(); }
        catch (Exception e)
        {
            Debug.LogWarning("[MapPixelCorrections] Could not read " + tex.name + " to invert it, so it was left as it is: " + e.Message);
            return tex;
        }
        for (int i = 0; i < px.Length; i++)
        {
            // Each colour value becomes 1 minus itself, so 0.25 becomes 0.75; alpha is kept.
            px[i] = new Color(1f - px[i].r, 1f - px[i].g, 1f - px[i].b, px[i].a);
        }
        tex.SetPixels(px);
        tex.Apply(true, false);
        return tex;
    }

    static Texture2D FlipGreenHighPrecision(Texture2D tex)
    {
        Color[] px;
        try { px = tex.GetPixels(); }
        catch (Exception e)
        {
            Debug.LogWarning("[MapPixelCorrections] Could not read " + tex.name + " to flip its green channel, so it was left as it is: " + e.Message);
            return tex;
        }
        for (int i = 0; i < px.Length; i++)
        {
            px[i].g = 1f - px[i].g;
        }
        tex.SetPixels(px);
        tex.Apply(true, false);
        return tex;
    }

    /// <summary>
    /// Index 0, 1 or 2 picks red, green or blue; any other index gives null. The source is left
    /// unchanged, and the caller owns the new texture.
    /// </summary>
    public static Texture2D ExtractChannel(Texture2D src, int channelIndex, string nameHint)
    {
        if (src == null) return null;
        if (channelIndex < 0 || channelIndex > 2) return null;

        Color32[] srcPixels;
        try { srcPixels = src.GetPixels32(); }
        catch (Exception e)
        {
            Debug.LogWarning("[MapPixelCorrections] Could not read the packed map " + src.name + ", so nothing was unpacked from it: " + e.Message);
            return null;
        }

        Color32[] outPixels = new Color32[srcPixels.Length];
        for (int i = 0; i < srcPixels.Length; i++)
        {
            byte v;
            switch (channelIndex)
            {
                case 0: v = srcPixels[i].r; break;
                case 1: v = srcPixels[i].g; break;
                default: v = srcPixels[i].b; break;
            }
            // The chosen value fills red, green and blue, and alpha is always 255.
            outPixels[i] = new Color32(v, v, v, 255);
        }

        // The final true makes the texture linear, so values are stored without sRGB conversion;
        // no mipmaps are created.
        Texture2D result = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, true);
        result.name = nameHint;
        result.SetPixels32(outPixels);
        // Uploads without mipmaps and keeps the texture readable.
        result.Apply(false, false);
        return result;
    }
}
