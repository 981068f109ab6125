using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>Curvature from height: above 0.5 where the surface bulges above its surroundings,
    /// below 0.5 in hollows.</summary>
    public static class PhotoCurvature
    {
        public static PhotoImageGray GenerateCurvature(PhotoImageGray height, PhotoCurvatureParams p)
        {
            int radius = p != null ? Math.Max(1, p.radius) : 2;
            float amount = p != null ? p.amount : 4f;
            PhotoImageGray around = PhotoImageOps.BlurGray(height, radius, 2);
            var o = new PhotoImageGray(height.w, height.h).Inherit(height);
            for (int i = 0; i < o.data.Length; i++)
                o.data[i] = PhotoImageOps.Clamp01(0.5f + amount * (height.data[i] - around.data[i]));
            return o;
        }
    }

    /// <summary>Ambient occlusion from height: how far each pixel sits below its neighbourhood,
    /// averaged over several radii. 1 is fully open.</summary>
    public static class PhotoAO
    {
        public static PhotoImageGray GenerateAO(PhotoImageGray height, PhotoAOParams p)
        {
            int[] radii = p != null && p.radii != null && p.radii.Length > 0 ? p.radii : new[] { 2, 8, 24 };
            float strength = p != null ? p.strength : 1f;
            float floor = p != null ? PhotoImageOps.Clamp01(p.floor) : 0f;
            var occ = new double[height.data.Length];
            foreach (int r in radii)
            {
                PhotoImageGray around = PhotoImageOps.BlurGray(height, Math.Max(1, r), 2);
                for (int i = 0; i < occ.Length; i++) occ[i] += Math.Max(0f, around.data[i] - height.data[i]) / radii.Length;
            }
            var o = new PhotoImageGray(height.w, height.h).Inherit(height);
            // At strength 1 a pit a quarter of the height range below its surroundings goes to the floor.
            for (int i = 0; i < occ.Length; i++)
                o.data[i] = (float)Math.Max(floor, PhotoImageOps.Clamp01(1 - strength * occ[i] * 4));
            return o;
        }
    }

    /// <summary>
    /// Albedo: the photo with its broad lighting divided out (delight), blown highlights pulled
    /// toward the colour around them, and saturation scaled. Alpha is kept.
    /// </summary>
    public static class PhotoAlbedo
    {
        public static PhotoImageRGBA GenerateAlbedo(PhotoImageRGBA source, PhotoAlbedoParams p)
        {
            if (p == null) p = new PhotoAlbedoParams();
            PhotoImageRGBA o = source.Clone();
            int n = source.w * source.h;
            if (p.delightRadius > 0 && p.delightAmount > 0f)
            {
                PhotoImageGray broad = PhotoImageOps.BlurGray(PhotoImageOps.Luminance(source), p.delightRadius, 3);
                double mean = 0;
                for (int i = 0; i < n; i++) mean += broad.data[i];
                mean /= n;
                for (int i = 0; i < n; i++)
                {
                    // A pixel lit at the mean keeps its colour; brighter lit areas are scaled down.
                    double gain = Math.Pow(mean / Math.Max(0.001, broad.data[i]), p.delightAmount);
                    for (int c = 0; c < 3; c++) o.data[i * 4 + c] = (float)PhotoImageOps.Clamp01(o.data[i * 4 + c] * gain);
                }
            }
            if (p.highlightFix > 0f)
            {
                PhotoImageRGBA around = PhotoImageOps.BlurRGBA(o, Math.Max(2, p.delightRadius / 8), 2);
                PhotoImageGray val = PhotoColor.ValueMap(source), sat = PhotoColor.SaturationMap(source);
                for (int i = 0; i < n; i++)
                {
                    // Bright and colourless reads as specular glare.
                    double t = p.highlightFix * PhotoImageOps.Smoothstep(0.8f, 1f, val.data[i]) * (1 - sat.data[i]);
                    for (int c = 0; c < 3; c++) o.data[i * 4 + c] += (float)((around.data[i * 4 + c] - o.data[i * 4 + c]) * t);
                }
            }
            if (p.saturation != 1f)
            {
                for (int i = 0; i < n; i++)
                {
                    float l = 0.2126f * o.data[i * 4] + 0.7152f * o.data[i * 4 + 1] + 0.0722f * o.data[i * 4 + 2];
                    for (int c = 0; c < 3; c++) o.data[i * 4 + c] = PhotoImageOps.Clamp01(l + (o.data[i * 4 + c] - l) * p.saturation);
                }
            }
            return o;
        }
    }

    /// <summary>
    /// Alpha (1 = kept): off keeps everything; "luminance" cuts pixels darker than threshold;
    /// "chromaKey" cuts pixels within keyTolerance of keyColor. softness widens the cut edge,
    /// despeckle removes specks up to that radius from both the kept and the cut parts.
    /// </summary>
    public static class PhotoAlpha
    {
        public static PhotoImageGray GenerateAlpha(PhotoImageRGBA source, PhotoAlphaParams p)
        {
            string mode = p != null && p.mode != null ? p.mode : "off";
            var o = new PhotoImageGray(source.w, source.h).Inherit(source);
            if (mode == "off")
            {
                for (int i = 0; i < o.data.Length; i++) o.data[i] = 1f;
                return o;
            }
            if (mode != "luminance" && mode != "chromaKey") throw new ArgumentException("Unknown alpha mode: " + mode);
            float[] key = p.keyColor != null && p.keyColor.Length == 3 ? p.keyColor : new[] { 0f, 1f, 0f };
            float edge = mode == "luminance" ? p.threshold : p.keyTolerance;
            for (int i = 0; i < o.data.Length; i++)
            {
                double v;
                if (mode == "luminance")
                    v = 0.2126 * source.data[i * 4] + 0.7152 * source.data[i * 4 + 1] + 0.0722 * source.data[i * 4 + 2];
                else
                {
                    double dr = source.data[i * 4] - key[0], dg = source.data[i * 4 + 1] - key[1], db = source.data[i * 4 + 2] - key[2];
                    v = Math.Sqrt(dr * dr + dg * dg + db * db);
                }
                double a = PhotoImageOps.Smoothstep(edge - p.softness, edge + p.softness, v);
                o.data[i] = (float)(p.invert ? 1 - a : a);
            }
            if (p.despeckle > 0)
            {
                // Opening drops kept specks, closing fills cut ones.
                o = MinMax(MinMax(o, p.despeckle, false), p.despeckle, true);
                o = MinMax(MinMax(o, p.despeckle, true), p.despeckle, false);
            }
            return o;
        }

        /// <summary>Square min (max when dilate) filter of the given radius, separable.</summary>
        static PhotoImageGray MinMax(PhotoImageGray g, int r, bool dilate)
        {
            int w = g.w, h = g.h;
            var tmp = new float[w * h];
            var o = new PhotoImageGray(w, h).Inherit(g);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float m = g.data[y * w + x];
                    for (int k = -r; k <= r; k++) m = Pick(m, g.data[y * w + g.Index(x + k, w)], dilate);
                    tmp[y * w + x] = m;
                }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float m = tmp[y * w + x];
                    for (int k = -r; k <= r; k++) m = Pick(m, tmp[g.Index(y + k, h) * w + x], dilate);
                    o.data[y * w + x] = m;
                }
            return o;
        }

        static float Pick(float a, float b, bool max)
        {
            return max ? Math.Max(a, b) : Math.Min(a, b);
        }
    }
}
