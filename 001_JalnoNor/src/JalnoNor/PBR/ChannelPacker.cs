using JalnoNor.Export;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// R/G/B/A splice helper: packs per-channel source textures into one RGBA texture and
    /// flips normal-map green. Works on plain Unity Texture2D pixels.
    /// </summary>
    public static class ChannelPacker
    {
        /// <summary>
        /// Packs one RGBA texture. Reads from per-slot R/G/B/A source textures; missing
        /// sources fall back to the slot's neutral value, encoded by its role.
        /// </summary>
        public static Texture2D Pack(PbrMapSpec spec, int width, int height,
            Texture2D rSrc, Texture2D gSrc, Texture2D bSrc, Texture2D aSrc,
            float rNeutral, float gNeutral, float bNeutral, float aNeutral)
        {
            // Zero or negative sizes become 1, so the output always holds at least one pixel.
            width  = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            int count = width * height;

            // Each source is read once up front; a null source leaves its array null, and Sample
            // then uses the slot's fallback.
            var rPx = rSrc != null ? rSrc.GetPixels32() : null;
            var gPx = gSrc != null ? gSrc.GetPixels32() : null;
            var bPx = bSrc != null ? bSrc.GetPixels32() : null;
            var aPx = aSrc != null ? aSrc.GetPixels32() : null;

            // Fallbacks are computed once per slot rather than per pixel.
            byte rFallback = SlotByte(spec.r, rNeutral);
            byte gFallback = SlotByte(spec.g, gNeutral);
            byte bFallback = SlotByte(spec.b, bNeutral);
            byte aFallback = SlotByte(spec.a, aNeutral);

            var outPixels = new Color32[count];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                byte rByte = Sample(spec.r, rPx, rSrc, x, y, width, height, rFallback);
                byte gByte = Sample(spec.g, gPx, gSrc, x, y, width, height, gFallback);
                byte bByte = Sample(spec.b, bPx, bSrc, x, y, width, height, bFallback);
                byte aByte = Sample(spec.a, aPx, aSrc, x, y, width, height, aFallback);
                outPixels[i] = new Color32(rByte, gByte, bByte, aByte);
            }

            // The last argument marks the texture as linear, so packed bytes are stored without
            // sRGB conversion.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
            {
                name = "PBR_Packed" + spec.suffix
            };
            tex.SetPixels32(outPixels);
            tex.Apply(updateMipmaps: false);
            return tex;
        }

        /// <summary>
        /// Flip the green channel of a normal map for OpenGL → DirectX delivery.
        /// Returns a new texture; the source is left unchanged.
        /// </summary>
        public static Texture2D FlipGreen(Texture2D normal)
        {
            if (normal == null) return null;
            var px = normal.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // Only green is inverted; for example 200 becomes 55 and the flat value 128
                // becomes 127.
                px[i] = new Color32(px[i].r, (byte)(255 - px[i].g), px[i].b, px[i].a);
            }
            // Created linear, like Pack, so the flipped bytes are kept as written.
            var tex = new Texture2D(normal.width, normal.height, TextureFormat.RGBA32, false, true)
            {
                name = normal.name + "_DX"
            };
            tex.SetPixels32(px);
            tex.Apply(updateMipmaps: false);
            return tex;
        }

        // --- helpers ---

        static byte SlotByte(PackSource src, float neutral)
        {
            switch (src)
            {
                case PackSource.Zero: return 0;
                case PackSource.One:  return 255;
                case PackSource.Smoothness:
                    // Smoothness stores the inverse of the neutral: a roughness neutral of 0.8
                    // gives Enc(0.2) = 51.
                    return Enc(1f - neutral);
                default:
                    return Enc(neutral);
            }
        }

        static byte Sample(PackSource src, Color32[] px, Texture2D tex,
            int x, int y, int w, int h, byte fallback)
        {
            if (src == PackSource.Zero) return 0;
            if (src == PackSource.One) return 255;
            // Constant slots never read a source, so they ignore missing textures.
            if (px == null || tex == null) return fallback;

            int sx = x;
            int sy = y;
            // Read encoded source straight through - no linear/sRGB remap.
            if (tex.width != w || tex.height != h)
            {
                // Nearest-neighbour rescale by integer division; for example a 512-wide output
                // reading a 256-wide source maps x = 300 to 150.
                sx = Mathf.Clamp(x * tex.width / w, 0, tex.width - 1);
                sy = Mathf.Clamp(y * tex.height / h, 0, tex.height - 1);
            }
            // Only the source's red byte is read, whichever slot it fills.
            byte v = px[sy * tex.width + sx].r;
            // Inverts the stored byte to turn roughness into smoothness: 51 becomes 204.
            if (src == PackSource.Smoothness) return (byte)(255 - v);
            return v;
        }

        static byte Enc(float v)
        {
            // Values are clamped to 0..1 before scaling, so 1.2 gives 255 and -0.1 gives 0; 0.5
            // rounds to 128.
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }
    }
}
