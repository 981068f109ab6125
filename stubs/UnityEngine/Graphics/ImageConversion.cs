// Stand-in for the Unity engine (UnityEngine.ImageConversion): decodes with StbImageSharp, encodes with StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>Image file decoding into and encoding from Texture2D. Unity's row 0 is the bottom row, image files start at the top.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPG/TGA/BMP/PSD/GIF/HDR bytes into the texture, resizing it. False when the bytes are not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null)
            {
                return false;
            }
            int w = img.Width, h = img.Height;
            var px = new Color[w * h];
            byte[] d = img.Data;
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4, dst = y * w;
                for (int x = 0; x < w; x++, src += 4)
                {
                    px[dst + x] = new Color(d[src] / 255f, d[src + 1] / 255f, d[src + 2] / 255f, d[src + 3] / 255f);
                }
            }
            bool hasAlpha = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
            TextureFormat f = tex.format;
            if (f != TextureFormat.RGBA32 && f != TextureFormat.ARGB32 && f != TextureFormat.BGRA32 && f != TextureFormat.RGB24)
            {
                f = hasAlpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            }
            tex.SetDecoded(w, h, f, px);
            tex.Apply(true, markNonReadable);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return Encode(tex, (w, d, width, height, comp, s) => w.WritePng(d, width, height, comp, s));
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            return Encode(tex, (w, d, width, height, comp, s) => w.WriteJpg(d, width, height, comp, s, Math.Clamp(quality, 1, 100)), false);
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToTGA(this Texture2D tex)
        {
            return Encode(tex, (w, d, width, height, comp, s) => w.WriteTga(d, width, height, comp, s));
        }

        /// <summary>Encodes raw pixel data (8-bit RGBA rows from the bottom: byte[], Color32[] or Color[]) as PNG.</summary>
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            // The format and rowBytes arguments are not read here: every array is taken as tightly
            // packed 8-bit RGBA, whereas Unity encodes according to the given GraphicsFormat and
            // row stride. A short array leaves the remaining pixels zero, which is transparent
            // black.
            int n = (int)(width * height);
            var rgba = new byte[n * 4];
            switch (array)
            {
                case byte[] b:
                    Buffer.BlockCopy(b, 0, rgba, 0, Math.Min(b.Length, rgba.Length));
                    break;
                case Color32[] c32:
                    for (int i = 0; i < Math.Min(n, c32.Length); i++)
                    {
                        rgba[i * 4] = c32[i].r; rgba[i * 4 + 1] = c32[i].g; rgba[i * 4 + 2] = c32[i].b; rgba[i * 4 + 3] = c32[i].a;
                    }
                    break;
                case Color[] c:
                    for (int i = 0; i < Math.Min(n, c.Length); i++)
                    {
                        rgba[i * 4] = Texture2D.B(c[i].r); rgba[i * 4 + 1] = Texture2D.B(c[i].g); rgba[i * 4 + 2] = Texture2D.B(c[i].b); rgba[i * 4 + 3] = Texture2D.B(c[i].a);
                    }
                    break;
                default:
                    throw new ArgumentException("EncodeArrayToPNG: unsupported array type " + array?.GetType().Name);
            }
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(FlipRows(rgba, (int)width, (int)height, 4), (int)width, (int)height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        private static byte[] Encode(Texture2D tex, Action<ImageWriter, byte[], int, int, StbImageWriteSharp.ColorComponents, Stream> write, bool keepAlpha = true)
        {
            if (tex == null)
            {
                return null;
            }
            int w = tex.width, h = tex.height;
            bool alpha = keepAlpha && PixelLayout.Of(tex.format).Channels != 3;
            int comp = alpha ? 4 : 3;
            Color[] px = tex.CpuPixels;
            var data = new byte[w * h * comp];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * comp;
                for (int x = 0; x < w; x++, dst += comp)
                {
                    Color c = px[src + x];
                    data[dst] = Texture2D.B(c.r);
                    data[dst + 1] = Texture2D.B(c.g);
                    data[dst + 2] = Texture2D.B(c.b);
                    if (alpha)
                    {
                        data[dst + 3] = Texture2D.B(c.a);
                    }
                }
            }
            using var ms = new MemoryStream();
            write(new ImageWriter(), data, w, h, alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
            return ms.ToArray();
        }

        private static byte[] FlipRows(byte[] data, int w, int h, int comp)
        {
            var res = new byte[data.Length];
            int row = w * comp;
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(data, y * row, res, (h - 1 - y) * row, row);
            }
            return res;
        }
    }
}
