/*
 * Resizes RGBA images and keeps the source's wrap flag on the result. When an axis shrinks, each
 * output pixel averages a block of source pixels; when enlarging, it interpolates between the four
 * nearest source pixels. TargetSize turns an output mode into a width and height, and PotFloor
 * supplies the power-of-two edges for the "fitPot" mode.
 */
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Linear-container resampling (area-averaged box filter when shrinking, bilinear when
    /// enlarging) for bringing output maps to the output size's target, plus power-of-two
    /// helpers. Carries the source container's wrap flag across.
    /// </summary>
    public static class PhotoResample
    {
        /// <summary>
        /// Power-of-two edge lengths from 256 up to 8192.
        /// </summary>
        public static readonly int[] Sizes = { 256, 512, 1024, 2048, 4096, 8192 };

        /// <summary>Linear-container resize, box filter when shrinking, bilinear when enlarging.</summary>
        public static PhotoImageRGBA ResizeRGBA(PhotoImageRGBA source, int w, int h)
        {
            // An unchanged size returns the same instance, so the result shares its pixel data
            // with the source.
            if (source.w == w && source.h == h) return source;
            // The box filter is chosen if either axis shrinks, even when the other grows.
            PhotoImageRGBA resized = (w < source.w || h < source.h) ? AreaResize(source, w, h) : BilinearResize(source, w, h);
            resized.wrap = source.wrap;
            return resized;
        }

        static PhotoImageRGBA AreaResize(PhotoImageRGBA source, int w, int h)
        {
            var outImg = new PhotoImageRGBA(w, h);
            double rx = source.w / (double)w, ry = source.h / (double)h;
            for (int j = 0; j < h; j++)
            {
                int y0 = PhotoJsMath.JsFloor(j * ry), y1 = Math.Max(y0 + 1, Math.Min(source.h, PhotoJsMath.JsCeil((j + 1) * ry)));
                for (int i = 0; i < w; i++)
                {
                    // Each output pixel averages whole source pixels from the floor to the ceiling
                    // of its span, so a pixel shared by two spans counts in both. For 1000 to 256,
                    // rx = 3.90625: output 0 takes columns 0..3 and output 1 takes 3..7. The Max
                    // with x0 + 1 keeps n at least 1, even on an axis that grows.
                    int x0 = PhotoJsMath.JsFloor(i * rx), x1 = Math.Max(x0 + 1, Math.Min(source.w, PhotoJsMath.JsCeil((i + 1) * rx)));
                    double ra = 0, g = 0, b = 0, a = 0; int n = 0;
                    for (int sy = y0; sy < y1; sy++) for (int sx = x0; sx < x1; sx++)
                    {
                        int i0 = (sy * source.w + sx) * 4;
                        ra += source.data[i0]; g += source.data[i0 + 1]; b += source.data[i0 + 2]; a += source.data[i0 + 3]; n++;
                    }
                    int k = (j * w + i) * 4;
                    outImg.data[k] = (float)(ra / n); outImg.data[k + 1] = (float)(g / n); outImg.data[k + 2] = (float)(b / n); outImg.data[k + 3] = (float)(a / n);
                }
            }
            return outImg;
        }

        static PhotoImageRGBA BilinearResize(PhotoImageRGBA source, int w, int h)
        {
            var outImg = new PhotoImageRGBA(w, h);
            // Corner-aligned mapping: outputs 0 and w - 1 land on source 0 and source.w - 1.
            // Max(1, w - 1) avoids dividing by zero for a one-pixel output. For 2 to 4 pixels the
            // step is 1/3, so output 2 samples at 0.667, between source 0 and 1.
            double sx = (double)(source.w - 1) / Math.Max(1, w - 1), syScale = (double)(source.h - 1) / Math.Max(1, h - 1);
            for (int j = 0; j < h; j++)
            {
                double fy = j * syScale; int y0 = PhotoJsMath.JsFloor(fy), y1 = Math.Min(source.h - 1, y0 + 1); double ty = fy - y0;
                for (int i = 0; i < w; i++)
                {
                    double fx = i * sx; int x0 = PhotoJsMath.JsFloor(fx), x1 = Math.Min(source.w - 1, x0 + 1); double tx = fx - x0;
                    int i00 = (y0 * source.w + x0) * 4, i10 = (y0 * source.w + x1) * 4, i01 = (y1 * source.w + x0) * 4, i11 = (y1 * source.w + x1) * 4;
                    int k = (j * w + i) * 4;
                    for (int c = 0; c < 4; c++)
                    {
                        double topV = source.data[i00 + c] * (1 - tx) + source.data[i10 + c] * tx;
                        double botV = source.data[i01 + c] * (1 - tx) + source.data[i11 + c] * tx;
                        outImg.data[k + c] = (float)(topV * (1 - ty) + botV * ty);
                    }
                }
            }
            return outImg;
        }

        /// <summary>Target output size for a given source size and output mode. Throws on an
        /// unknown mode.</summary>
        public static void TargetSize(int sourceW, int sourceH, PhotoOutputParams p, out int w, out int h)
        {
            // A null parameter object or mode falls back to "source", which keeps the input size.
            string mode = p != null && p.mode != null ? p.mode : "source";
            if (mode == "source") { w = sourceW; h = sourceH; return; }
            // A size of zero or less falls back to a 2048 square.
            if (mode == "fixed") { int n = p.size > 0 ? p.size : 2048; w = n; h = n; return; }
            if (mode == "fitPot") { w = PotFloor(sourceW); h = PotFloor(sourceH); return; }
            throw new ArgumentException("Unknown output size mode: " + mode);
        }

        public static int PotFloor(int v)
        {
            int p = 1;
            while (p * 2 <= v) p *= 2;
            // Returns the largest power of two not above v, but never less than 16: 1000 gives 512
            // and 10 gives 16.
            return Math.Max(16, p);
        }
    }
}
