using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Pixel operations the stages share: clamping, box blurs, luminance, range normalisation and
    /// conversion to and from 8-bit RGBA bytes.
    /// </summary>
    public static class PhotoImageOps
    {
        public static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        public static double Clamp01(double v)
        {
            return v < 0d ? 0d : (v > 1d ? 1d : v);
        }

        /// <summary>Hermite step from e0 to e1; equal edges give a hard step at e0.</summary>
        public static double Smoothstep(float e0, float e1, double x)
        {
            if (e1 == e0) return x < e0 ? 0d : 1d;
            double t = Clamp01((x - e0) / (e1 - e0));
            return t * t * (3d - 2d * t);
        }

        /// <summary>Rec. 709 luminance of the colour channels.</summary>
        public static PhotoImageGray Luminance(PhotoImageRGBA src)
        {
            var g = new PhotoImageGray(src.w, src.h);
            for (int i = 0; i < g.data.Length; i++)
                g.data[i] = 0.2126f * src.data[i * 4] + 0.7152f * src.data[i * 4 + 1] + 0.0722f * src.data[i * 4 + 2];
            return g.Inherit(src);
        }

        public static PhotoImageGray InvertGray(PhotoImageGray g)
        {
            var o = new PhotoImageGray(g.w, g.h);
            for (int i = 0; i < o.data.Length; i++) o.data[i] = 1f - g.data[i];
            return o.Inherit(g);
        }

        /// <summary>Gray as opaque RGBA with R = G = B.</summary>
        public static PhotoImageRGBA GrayToRGBA(PhotoImageGray g)
        {
            var o = new PhotoImageRGBA(g.w, g.h);
            for (int i = 0; i < g.data.Length; i++)
            {
                o.data[i * 4] = o.data[i * 4 + 1] = o.data[i * 4 + 2] = g.data[i];
                o.data[i * 4 + 3] = 1f;
            }
            return o.Inherit(g);
        }

        /// <summary>
        /// Box blur of the given radius repeated passes times (three passes come close to a
        /// Gaussian). Edges wrap on a tiling image and repeat the border otherwise; a radius under 1
        /// returns a copy.
        /// </summary>
        public static PhotoImageGray BlurGray(PhotoImageGray g, int radius, int passes)
        {
            var o = new PhotoImageGray(g.w, g.h);
            o.Inherit(g);
            o.data = Blur(g.data, g.w, g.h, 1, radius, passes, g.wrap);
            return o;
        }

        /// <summary>BlurGray on all four channels.</summary>
        public static PhotoImageRGBA BlurRGBA(PhotoImageRGBA img, int radius, int passes)
        {
            var o = new PhotoImageRGBA(img.w, img.h);
            o.Inherit(img);
            o.data = Blur(img.data, img.w, img.h, 4, radius, passes, img.wrap);
            return o;
        }

        static float[] Blur(float[] src, int w, int h, int ch, int r, int passes, bool wrap)
        {
            var a = (float[])src.Clone();
            if (r < 1 || passes < 1) return a;
            var b = new float[a.Length];
            for (int p = 0; p < passes; p++)
            {
                for (int y = 0; y < h; y++)
                    for (int c = 0; c < ch; c++) BoxLine(a, b, y * w * ch + c, ch, w, r, wrap);
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < ch; c++) BoxLine(b, a, x * ch + c, w * ch, h, r, wrap);
            }
            return a;
        }

        /// <summary>Running-sum box filter along one row or column of n samples, stride apart.</summary>
        static void BoxLine(float[] src, float[] dst, int start, int stride, int n, int r, bool wrap)
        {
            double sum = 0;
            for (int k = -r; k <= r; k++) sum += src[start + At(k, n, wrap) * stride];
            double inv = 1d / (2 * r + 1);
            for (int i = 0; i < n; i++)
            {
                dst[start + i * stride] = (float)(sum * inv);
                sum += src[start + At(i + r + 1, n, wrap) * stride] - src[start + At(i - r, n, wrap) * stride];
            }
        }

        static int At(int i, int n, bool wrap)
        {
            if (wrap) return ((i % n) + n) % n;
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        /// <summary>
        /// Stretch to [0,1] between the clipPct and 1 - clipPct percentiles of all pixels; a flat
        /// image becomes uniform 0.5. PhotoMatte.NormalizeMasked uses the same rules on a subset.
        /// </summary>
        public static PhotoImageGray NormalizeGray(PhotoImageGray g, float clipPct)
        {
            var sorted = (float[])g.data.Clone();
            Array.Sort(sorted);
            if (clipPct < 0) clipPct = 0;
            int n = sorted.Length;
            int lo = Math.Max(0, Math.Min(n - 1, PhotoJsMath.JsFloor(n * (double)clipPct)));
            int hi = Math.Max(0, Math.Min(n - 1, PhotoJsMath.JsFloor(n * (1d - clipPct))));
            double min = sorted[lo], span = sorted[hi] - min;
            var o = new PhotoImageGray(g.w, g.h);
            for (int i = 0; i < o.data.Length; i++)
                o.data[i] = span < 1e-6 ? 0.5f : (float)Clamp01((g.data[i] - min) / span);
            return o.Inherit(g);
        }

        /// <summary>
        /// 8-bit RGBA bytes with the bottom row first (the order Texture2D pixels use). dither adds
        /// a fixed 4x4 ordered pattern under one step, so smooth ramps do not band.
        /// </summary>
        public static byte[] ToBytesBottomUp(PhotoImageRGBA img, bool dither)
        {
            var bytes = new byte[img.w * img.h * 4];
            for (int y = 0; y < img.h; y++)
            {
                int srcRow = (img.h - 1 - y) * img.w;
                for (int x = 0; x < img.w; x++)
                {
                    double d = dither ? (Bayer[(y & 3) * 4 + (x & 3)] + 0.5) / 16d : 0.5;
                    for (int c = 0; c < 4; c++)
                    {
                        double v = Clamp01((double)img.data[(srcRow + x) * 4 + c]) * 255d + d;
                        bytes[(y * img.w + x) * 4 + c] = (byte)Math.Min(255d, Math.Floor(v));
                    }
                }
            }
            return bytes;
        }

        static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>The inverse of ToBytesBottomUp without dither: bottom-up RGBA bytes to a
        /// top-down image.</summary>
        public static PhotoImageRGBA FromBytesBottomUp(int w, int h, byte[] bytes)
        {
            var img = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                int srcRow = (h - 1 - y) * w;
                for (int i = 0; i < w * 4; i++) img.data[y * w * 4 + i] = bytes[srcRow * 4 + i] / 255f;
            }
            return img;
        }
    }

    /// <summary>HSV value and saturation maps.</summary>
    public static class PhotoColor
    {
        /// <summary>max(R, G, B).</summary>
        public static PhotoImageGray ValueMap(PhotoImageRGBA src)
        {
            var g = new PhotoImageGray(src.w, src.h);
            for (int i = 0; i < g.data.Length; i++)
                g.data[i] = Math.Max(src.data[i * 4], Math.Max(src.data[i * 4 + 1], src.data[i * 4 + 2]));
            return g.Inherit(src);
        }

        /// <summary>(max - min) / max of the colour channels; 0 for black.</summary>
        public static PhotoImageGray SaturationMap(PhotoImageRGBA src)
        {
            var g = new PhotoImageGray(src.w, src.h);
            for (int i = 0; i < g.data.Length; i++)
            {
                float r = src.data[i * 4], gr = src.data[i * 4 + 1], b = src.data[i * 4 + 2];
                float max = Math.Max(r, Math.Max(gr, b)), min = Math.Min(r, Math.Min(gr, b));
                g.data[i] = max > 1e-6f ? (max - min) / max : 0f;
            }
            return g.Inherit(src);
        }
    }

    /// <summary>Rounding as the JavaScript original does it (Math.floor / Math.ceil to an int).</summary>
    public static class PhotoJsMath
    {
        public static int JsFloor(double v)
        {
            return (int)Math.Floor(v);
        }

        public static int JsCeil(double v)
        {
            return (int)Math.Ceiling(v);
        }
    }
}
