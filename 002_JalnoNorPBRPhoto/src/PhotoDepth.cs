using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Conversion between pipeline images and a monocular depth network's tensors: a square,
    /// ImageNet-normalised NCHW input and a relative depth output (larger = nearer).
    /// </summary>
    public static class PhotoDepthPreprocess
    {
        static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        /// <summary>The image resized to size x size, as planes R, G, B of (value - mean) / std.
        /// Null for no image or a size under 1.</summary>
        public static float[] ToNCHW(PhotoImageRGBA src, int size)
        {
            if (src == null || size < 1) return null;
            PhotoImageRGBA sq = PhotoResample.ResizeRGBA(src, size, size);
            int plane = size * size;
            var t = new float[3 * plane];
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < plane; i++) t[c * plane + i] = (sq.data[i * 4 + c] - Mean[c]) / Std[c];
            return t;
        }

        /// <summary>
        /// The network's outW x outH output stretched to [0,1] (1 = nearest) and resized to
        /// w x h. Null when the output is missing or shorter than outW * outH.
        /// </summary>
        public static PhotoImageGray FromModelOutput(float[] raw, int outW, int outH, int w, int h)
        {
            if (raw == null || outW < 1 || outH < 1 || raw.Length < outW * outH) return null;
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < outW * outH; i++) { min = Math.Min(min, raw[i]); max = Math.Max(max, raw[i]); }
            float span = max - min;
            var g = new PhotoImageGray(outW, outH);
            for (int i = 0; i < g.data.Length; i++) g.data[i] = span > 1e-12f ? (raw[i] - min) / span : 0.5f;
            if (outW == w && outH == h) return g;
            PhotoImageRGBA sized = PhotoResample.ResizeRGBA(PhotoImageOps.GrayToRGBA(g), w, h);
            var o = new PhotoImageGray(w, h);
            for (int i = 0; i < o.data.Length; i++) o.data[i] = sized.data[i * 4];
            return o;
        }
    }

    /// <summary>
    /// A known test subject for checking a depth model: a lit sphere with its true depth, and the
    /// scores that compare an estimate with it.
    /// </summary>
    public static class PhotoDepthProbe
    {
        public const int Size = 256;

        /// <summary>
        /// A 256x256 matte grey sphere on a mid-grey backdrop, lit from the left when sideLit
        /// (the case where brightness misleads) or from the front; truth is its height, 0 on the
        /// backdrop and 1 at the sphere's top.
        /// </summary>
        public static void BuildSphere(bool sideLit, out PhotoImageRGBA sphere, out PhotoImageGray truth)
        {
            sphere = new PhotoImageRGBA(Size, Size);
            truth = new PhotoImageGray(Size, Size);
            double lx = sideLit ? -0.8 : 0, lz = sideLit ? 0.6 : 1, radius = Size * 0.4, c = (Size - 1) / 2.0;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    double u = (x - c) / radius, v = (y - c) / radius, r2 = u * u + v * v;
                    double z = r2 < 1 ? Math.Sqrt(1 - r2) : 0;
                    // The sphere's unit normal is (u, v, z) itself.
                    float shade = r2 < 1 ? (float)(0.05 + 0.9 * Math.Max(0, u * lx + z * lz)) : 0.5f;
                    truth.data[i] = (float)z;
                    sphere.data[i * 4] = sphere.data[i * 4 + 1] = sphere.data[i * 4 + 2] = shade;
                    sphere.data[i * 4 + 3] = 1f;
                }
        }

        /// <summary>Pearson correlation over the pixels both images have; 0 when either is flat.</summary>
        public static double Correlation(PhotoImageGray a, PhotoImageGray b)
        {
            int n = Math.Min(a.data.Length, b.data.Length);
            if (n == 0) return 0;
            double ma = 0, mb = 0;
            for (int i = 0; i < n; i++) { ma += a.data[i]; mb += b.data[i]; }
            ma /= n; mb /= n;
            double sab = 0, saa = 0, sbb = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a.data[i] - ma, db = b.data[i] - mb;
                sab += da * db; saa += da * da; sbb += db * db;
            }
            return saa > 1e-18 && sbb > 1e-18 ? sab / Math.Sqrt(saa * sbb) : 0;
        }

        /// <summary>How much a depth map leans to one side: the difference of the left and right
        /// half means over the map's range (0 = balanced).</summary>
        public static double LeftRightAsymmetry(PhotoImageGray g)
        {
            int half = g.w / 2;
            if (half == 0) return 0;
            double left = 0, right = 0;
            float min = float.MaxValue, max = float.MinValue;
            for (int y = 0; y < g.h; y++)
                for (int x = 0; x < g.w; x++)
                {
                    float v = g.data[y * g.w + x];
                    min = Math.Min(min, v); max = Math.Max(max, v);
                    if (x < half) left += v;
                    else if (x >= g.w - half) right += v;
                }
            double span = max - min;
            return span > 1e-12 ? Math.Abs(left - right) / (half * (double)g.h) / span : 0;
        }
    }
}
