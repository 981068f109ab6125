/*
 * Converts between Unity textures and PhotoImageRGBA/PhotoImageGray by way of interleaved RGBA
 * byte arrays, four bytes per pixel. Row order is left to PhotoImageOps' BottomUp methods, which
 * match the bottom-to-top rows of Texture2D pixel arrays.
 */
using UnityEngine;
using JalnoNor.PBR.Photo;

namespace JalnoNor.PBR
{
    public static class PhotoTextureBridge
    {
        // The source texture must be readable for GetPixels32.
        public static PhotoImageRGBA FromTexture(Texture2D src)
        {
            if (src == null) return null;
            Color32[] px = src.GetPixels32();
            // A 2x2 texture gives 4 pixels and 16 bytes, in r,g,b,a order per pixel.
            byte[] bytes = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            {
                bytes[i * 4 + 0] = px[i].r;
                bytes[i * 4 + 1] = px[i].g;
                bytes[i * 4 + 2] = px[i].b;
                bytes[i * 4 + 3] = px[i].a;
            }
            return PhotoImageOps.FromBytesBottomUp(src.width, src.height, bytes);
        }

        public static Texture2D ToTexture(PhotoImageRGBA img, string name, bool dither)
        {
            if (img == null) return null;
            byte[] bytes = PhotoImageOps.ToBytesBottomUp(img, dither);
            // Reads w*h*4 bytes, the layout ToBytesBottomUp returns.
            Color32[] px = new Color32[img.w * img.h];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(bytes[i * 4 + 0], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
            Texture2D t = new Texture2D(img.w, img.h, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels32(px);
            // Applied without mipmaps, and the texture stays readable.
            t.Apply(false);
            return t;
        }

        public static Texture2D GrayToTexture(PhotoImageGray g, string name, bool dither)
        {
            if (g == null) return null;
            // Gray images are expanded to RGBA first, then go through the same path.
            return ToTexture(PhotoImageOps.GrayToRGBA(g), name, dither);
        }
    }
}
