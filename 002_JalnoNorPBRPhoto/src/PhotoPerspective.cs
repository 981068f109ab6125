using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Perspective correction: undo the lean when the camera was not square to the surface.
    /// Four corners in normalized source coordinates (0-1) are mapped onto the output
    /// rectangle through a homography, as pure math so the same solve serves any caller.
    /// </summary>
    public static class PhotoPerspective
    {
        // Gaussian-eliminate solve of the 8x8 homography system. Row-swap and elimination
        // order follows the JS port exactly, so the coefficients come out bit-for-bit the
        // same double values.
        public static double[] SolveHomography(double[][] src, double[][] dst)
        {
            // Eight unknowns, h0 to h7, with h8 fixed at 1; each corner pair gives one row for x'
            // and one for y'.
            double[][] A = new double[8][];
            double[] b = new double[8];
            for (int i = 0; i < 4; i++)
            {
                // Expects exactly four points in each array, each holding at least two values;
                // fewer throws on indexing.
                double x = src[i][0], y = src[i][1], xp = dst[i][0], yp = dst[i][1];
                A[i * 2] = new double[] { x, y, 1, 0, 0, 0, -x * xp, -y * xp };
                b[i * 2] = xp;
                A[i * 2 + 1] = new double[] { 0, 0, 0, x, y, 1, -x * yp, -y * yp };
                b[i * 2 + 1] = yp;
            }

            // Null means the four points are degenerate, for example three of them collinear or
            // two the same.
            double[] h = GaussianSolve(A, b);
            if (h == null) return null;
            return new double[] { h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1.0 };
        }

        // Strict greater keeps the first max on ties; a pivot under 1e-12 means the system is
        // singular and null is returned.
        static double[] GaussianSolve(double[][] A, double[] b)
        {
            // Gauss-Jordan elimination: every other row is cleared, not just those below, so no
            // back-substitution is needed afterwards.
            int n = b.Length;
            for (int i = 0; i < n; i++)
            {
                int max = i;
                for (int j = i + 1; j < n; j++)
                {
                    // Partial pivoting on the largest absolute value limits rounding growth.
                    if (Math.Abs(A[j][i]) > Math.Abs(A[max][i])) max = j;
                }
                if (Math.Abs(A[max][i]) < 1e-12) return null;

                // The swap also reorders A and b in place, so the caller's arrays are modified.
                double[] t = A[i]; A[i] = A[max]; A[max] = t;
                double tb = b[i]; b[i] = b[max]; b[max] = tb;

                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    double f = A[j][i] / A[i][i];
                    // Skipping zero factors saves work without changing the result.
                    if (f == 0.0) continue;
                    // Starting at column i is enough, because earlier columns of both rows are
                    // already zero.
                    for (int k = i; k < n; k++) A[j][k] -= f * A[i][k];
                    b[j] -= f * b[i];
                }
            }

            double[] x = new double[n];
            // A is diagonal now, so each unknown is the right side divided by its pivot.
            for (int i = 0; i < n; i++) x[i] = b[i] / A[i][i];
            return x;
        }

        // Apply the homography to a point; false where the projective divide would blow up.
        public static bool ApplyH(double[] h, double x, double y, out double outX, out double outY)
        {
            // w is the projective denominator; near zero, the point maps to infinity.
            double w = h[6] * x + h[7] * y + h[8];
            if (Math.Abs(w) < 1e-12) { outX = 0; outY = 0; return false; }
            outX = (h[0] * x + h[1] * y + h[2]) / w;
            outY = (h[3] * x + h[4] * y + h[5]) / w;
            return true;
        }

        static void SampleBilinear(PhotoImageRGBA src, double x, double y, float[] outD, int oi)
        {
            int w = src.w, h = src.h;
            // Clamping to the edge pixels means out-of-frame samples repeat the border instead of
            // reading past the buffer.
            if (x < 0) x = 0; else if (x > w - 1) x = w - 1;
            if (y < 0) y = 0; else if (y > h - 1) y = h - 1;
            // JsFloor keeps rounding identical to the JS port.
            int x0 = PhotoJsMath.JsFloor(x);
            int y0 = PhotoJsMath.JsFloor(y);
            // x1 and y1 are clamped too, so sampling at the last column or row reads the same
            // pixel twice instead of overrunning.
            int x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1);
            double fx = x - x0, fy = y - y0;
            int i00 = (y0 * w + x0) * 4, i10 = (y0 * w + x1) * 4,
                i01 = (y1 * w + x0) * 4, i11 = (y1 * w + x1) * 4;
            for (int c = 0; c < 4; c++)
            {
                double a = src.data[i00 + c] * (1 - fx) + src.data[i10 + c] * fx;
                double b = src.data[i01 + c] * (1 - fx) + src.data[i11 + c] * fx;
                outD[oi + c] = (float)(a * (1 - fy) + b * fy);
            }
        }

        // outW/outH <= 0 means "same size as the source".
        public static PhotoImageRGBA Rectify(PhotoImageRGBA source, float[][] corners, int outW, int outH)
        {
            // Anything other than exactly four corners returns the source itself, not a copy.
            if (corners == null || corners.Length != 4) return source;
            if (IsIdentity(corners)
                && (outW <= 0 || outW == source.w)
                && (outH <= 0 || outH == source.h)) return source;

            // Mapping onto the full output also covers a plain resize when the corners are the
            // default but the size changes.
            int ow = (outW > 0 ? outW : source.w);
            int oh = (outH > 0 ? outH : source.h);

            double[][] srcPts = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                // Scaling by w - 1 keeps 1.0 on the last pixel centre. For example, 0.5 on a
                // 101-wide image is x = 50.
                srcPts[i] = new double[]
                {
                    corners[i][0] * (source.w - 1),
                    corners[i][1] * (source.h - 1)
                };
            }

            double[][] dstPts = new double[][] {
                new double[]{0, 0}, new double[]{ow - 1, 0},
                new double[]{ow - 1, oh - 1}, new double[]{0, oh - 1}
            };

            // Solved from output to source, so each output pixel looks up where it came from and
            // no holes are left.
            double[] H = SolveHomography(dstPts, srcPts);
            if (H == null) return source;

            PhotoImageRGBA result = new PhotoImageRGBA(ow, oh);
            for (int y = 0; y < oh; y++)
            {
                for (int x = 0; x < ow; x++)
                {
                    int outIdx = (y * ow + x) * 4;
                    double sxd, syd;
                    // Pixels that fail the divide stay at zero color with alpha 1, so they come
                    // out opaque black.
                    if (!ApplyH(H, x, y, out sxd, out syd)) { result.data[outIdx + 3] = 1; continue; }

                    SampleBilinear(source, sxd, syd, result.data, outIdx);
                    // Alpha is forced to 1 after sampling, overwriting the sampled alpha, so any
                    // source transparency is dropped.
                    result.data[outIdx + 3] = 1;
                }
            }
            // The wrap flag is carried over, although warping can break tiling.
            result.wrap = source.wrap;
            return result;
        }

        public static PhotoImageRGBA Rectify(PhotoImageRGBA source, float[][] corners)
        {
            return Rectify(source, corners, 0, 0);
        }

        public static float[][] DefaultCorners()
        {
            return new float[][] {
                new float[]{0, 0}, new float[]{1, 0}, new float[]{1, 1}, new float[]{0, 1}
            };
        }

        // True where the corners are still the untouched default - the common, zero-cost case.
        public static bool IsIdentity(float[][] c)
        {
            // A missing or malformed corner set counts as identity, the same case in which Rectify
            // returns the source.
            if (c == null || c.Length != 4) return true;
            float[][] d = DefaultCorners();
            for (int i = 0; i < 4; i++)
            {
                // A 0.0001 tolerance lets float round-trips of the defaults still count as
                // identity.
                if (Math.Abs(c[i][0] - d[i][0]) > 0.0001f) return false;
                if (Math.Abs(c[i][1] - d[i][1]) > 0.0001f) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Perspective parameters: the four source corners that are mapped onto the output
    /// rectangle.
    /// </summary>
    public class PhotoPerspectiveParams
    {
        // Top-left, top-right, bottom-right, bottom-left in normalized source coordinates -
        // defaults to the full frame.
        public float[][] corners = PhotoPerspective.DefaultCorners();

        public PhotoPerspectiveParams Clone()
        {
            PhotoPerspectiveParams c = new PhotoPerspectiveParams();
            // Builds a fresh four-row array; a corners array with fewer than four entries throws
            // here.
            c.corners = new float[4][];
            for (int i = 0; i < 4; i++) c.corners[i] = new float[] { corners[i][0], corners[i][1] };
            return c;
        }
    }
}
