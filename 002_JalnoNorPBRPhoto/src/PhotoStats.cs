using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Per-pixel statistics (local variance/std-dev from blurred means), mixing and range
    /// remapping. Pure gray->gray operations.
    /// </summary>
    public static class PhotoStats
    {
        /// <summary>
        /// Local variance E[x^2] - (E[x])^2 from blurred means of x and x^2 over the given
        /// radius. Clamped at 0: the exact algebraic relation cancels catastrophically in float
        /// when a neighborhood is nearly constant and rounding drives the difference slightly
        /// negative, which would take sqrt of a negative number downstream.
        /// </summary>
        public static PhotoImageGray LocalVariance(PhotoImageGray g, int radius)
        {
            var sq = new PhotoImageGray(g.w, g.h);
            for (int i = 0; i < g.data.Length; i++) sq.data[i] = g.data[i] * g.data[i];
            sq.Inherit(g);
            var mean = PhotoImageOps.BlurGray(g, radius, 2);
            var meanSq = PhotoImageOps.BlurGray(sq, radius, 2);
            var outImg = new PhotoImageGray(g.w, g.h);
            for (int i = 0; i < outImg.data.Length; i++)
            {
                float v = meanSq.data[i] - mean.data[i] * mean.data[i];
                // Negative results from float cancellation are clamped to 0.
                outImg.data[i] = v > 0 ? v : 0f;
            }
            return outImg.Inherit(g);
        }

        /// <summary>Local standard deviation (sqrt of LocalVariance).</summary>
        public static PhotoImageGray LocalStdDev(PhotoImageGray g, int radius)
        {
            var outImg = LocalVariance(g, radius);
            for (int i = 0; i < outImg.data.Length; i++) outImg.data[i] = (float)Math.Sqrt(outImg.data[i]);
            return outImg;
        }

        public static PhotoImageGray MixGray(PhotoImageGray a, PhotoImageGray b, float t)
        {
            var outImg = new PhotoImageGray(a.w, a.h);
            for (int i = 0; i < outImg.data.Length; i++) outImg.data[i] = a.data[i] * (1 - t) + b.data[i] * t;
            return outImg.Inherit(a);
        }

        /// <summary>Remap [inLo,inHi] -> [outLo,outHi]. A degenerate range (inHi-inLo < 1e-6)
        /// yields outLo everywhere rather than dividing by ~0.</summary>
        public static PhotoImageGray RemapGray(PhotoImageGray g, float inLo, float inHi, float outLo, float outHi)
        {
            var outImg = new PhotoImageGray(g.w, g.h);
            float range = inHi - inLo;
            for (int i = 0; i < outImg.data.Length; i++)
            {
                // A degenerate input range makes t = 0, so every pixel becomes outLo.
                float t = range < 1e-6f ? 0f : (g.data[i] - inLo) / range;
                outImg.data[i] = outLo + PhotoImageOps.Clamp01(t) * (outHi - outLo);
            }
            return outImg.Inherit(g);
        }
    }
}
