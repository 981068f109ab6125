using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Shadow flattening (optional), roll the image by half on both axes so the original outer
    /// edges meet at the center seam, then blend that seam back together from the flattened copy.
    /// </summary>
    public static class PhotoSeamless
    {
        /// <summary>
        /// feather=0 means the default max(4, floor(min/8)).
        /// </summary>
        public static PhotoImageRGBA MakeSeamless(PhotoImageRGBA source, int feather, bool flatten)
        {
            int w = source.w, h = source.h;
            // For example a 512x256 image gets feather max(4, 32) = 32.
            int f = feather > 0 ? feather : Math.Max(4, PhotoJsMath.JsFloor(Math.Min(w, h) / 8.0));
            var flattened = flatten ? FlattenLighting(source, 0) : source;
            var rolled = RollHalf(flattened);
            // After the half roll the old outer edges meet at column w/2 and row h/2, where the
            // seam is repaired.
            var repaired = RepairSeam(rolled, w / 2, h / 2, f);
            // The result is marked as wrapping because its outer edges are now the original
            // interior, which is continuous across the wrap.
            repaired.wrap = true;
            return repaired;
        }

        /// <summary>Convenience overload with the defaults (feather=auto, flatten on).</summary>
        public static PhotoImageRGBA MakeSeamless(PhotoImageRGBA source)
        {
            return MakeSeamless(source, 0, true);
        }

        /// <summary>Divide out the image's own broad (blurred) luminance, scaled to its mean,
        /// so broad lighting gradients are evened out.</summary>
        public static PhotoImageRGBA FlattenLighting(PhotoImageRGBA source, int radius)
        {
            int r = radius > 0 ? radius : Math.Max(8, PhotoJsMath.JsFloor(Math.Min(source.w, source.h) / 4.0));
            var lum = PhotoImageOps.Luminance(source);
            var smooth = PhotoImageOps.BlurGray(lum, r, 3);
            double mean = 0;
            for (int i = 0; i < smooth.data.Length; i++) mean += smooth.data[i];
            mean /= smooth.data.Length;
            var outImg = new PhotoImageRGBA(source.w, source.h);
            for (int i = 0; i < smooth.data.Length; i++)
            {
                // Pixels lit at the mean brightness keep their color, darker areas are scaled up
                // and brighter ones down; the 0.001 floor keeps near-black areas from dividing by
                // zero.
                double k = mean / Math.Max(0.001, smooth.data[i]);
                int o = i * 4;
                outImg.data[o] = (float)PhotoImageOps.Clamp01(source.data[o] * k);
                outImg.data[o + 1] = (float)PhotoImageOps.Clamp01(source.data[o + 1] * k);
                outImg.data[o + 2] = (float)PhotoImageOps.Clamp01(source.data[o + 2] * k);
                // Alpha is forced opaque, discarding the source alpha.
                outImg.data[o + 3] = 1;
            }
            return outImg.Inherit(source);
        }

        /// <summary>Offset the image by half on both U and V so former outer edges move to the center seam.</summary>
        public static PhotoImageRGBA RollHalf(PhotoImageRGBA source)
        {
            int w = source.w, h = source.h;
            int hx = w / 2, hy = h / 2;
            var outImg = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                int yy = (y + hy) % h;
                for (int x = 0; x < w; x++)
                {
                    int xx = (x + hx) % w;
                    int s = (yy * w + xx) * 4, d = (y * w + x) * 4;
                    outImg.data[d] = source.data[s];
                    outImg.data[d + 1] = source.data[s + 1];
                    outImg.data[d + 2] = source.data[s + 2];
                    outImg.data[d + 3] = source.data[s + 3];
                }
            }
            return outImg.Inherit(source);
        }

        static PhotoImageRGBA RepairSeam(PhotoImageRGBA source, int cx, int cy, int f)
        {
            int w = source.w, h = source.h;
            var outImg = source.Clone();
            BlendVertical(outImg, source, f, cx, w, h);
            // The horizontal pass reads a snapshot of the vertically blended image, so its
            // mirrored reads do not see rows it has already rewritten.
            var basis = outImg.Clone();
            BlendHorizontal(outImg, basis, f, cy, w, h);
            return outImg;
        }

        static void BlendVertical(PhotoImageRGBA outImg, PhotoImageRGBA src, int f, int cx, int w, int h)
        {
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // The seam runs between columns cx - 1 and cx, so both are at distance 0.
                int d = x < cx ? cx - 1 - x : x - cx;
                if (d >= f) continue;
                double a = Falloff(d, f);
                // Each pixel near the seam blends with its mirror across the seam, wrapped into
                // range.
                int xm = (((2 * cx - 1 - x) % w) + w) % w;
                int yp = ((y % h) + h) % h;
                int i = (y * w + x) * 4, j = (yp * w + xm) * 4;
                for (int c = 0; c < 3; c++) outImg.data[i + c] = (float)(src.data[i + c] * (1 - a) + src.data[j + c] * a);
                outImg.data[i + 3] = 1;
            }
        }

        static void BlendHorizontal(PhotoImageRGBA outImg, PhotoImageRGBA src, int f, int cy, int w, int h)
        {
            for (int y = 0; y < h; y++)
            {
                int d = y < cy ? cy - 1 - y : y - cy;
                if (d >= f) continue;
                double a = Falloff(d, f);
                int yp = (((2 * cy - 1 - y) % h) + h) % h;
                for (int x = 0; x < w; x++)
                {
                    int xp = ((x % w) + w) % w;
                    int i = (y * w + x) * 4, j = (yp * w + xp) * 4;
                    for (int c = 0; c < 3; c++) outImg.data[i + c] = (float)(src.data[i + c] * (1 - a) + src.data[j + c] * a);
                    outImg.data[i + 3] = 1;
                }
            }
        }

        /// <summary>Smooth falloff 0.5..0 across the repair feather width: 0.5*(1-(d/f)^2*(3-2(d/f))).</summary>
        static double Falloff(double d, double f)
        {
            double t = d / f;
            // At the seam d = 0 gives 0.5, an even mix of both sides, and the weight falls
            // smoothly to 0 at d = f.
            return 0.5 * (1 - t * t * (3 - 2 * t));
        }
    }
}
