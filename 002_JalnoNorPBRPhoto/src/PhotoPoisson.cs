using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Poisson surface integration. A normal map holds a gradient field gx = dH/dx, gy = dH/dy;
    /// recovering the height H from that field is a least-squares problem, which is exactly the
    /// Poisson equation laplacian(H) = div(gx, gy):
    ///
    ///     H[x+1] - 2H[x] + H[x-1]
    ///   + H[y+1] - 2H[y] + H[y-1] = gx[x] - gx[x-1] + gy[y] - gy[y-1]
    ///
    /// The borders are zero-flux (Neumann): nothing flows across them. The result is shifted to a fixed mean
    /// height, which is what makes the solution unique.
    ///
    /// The solver itself is a matrix-free geometric multigrid V-cycle -- red-black Gauss-Seidel
    /// smoothing under the five-point stencil above plus a restriction/prolongation hierarchy.
    /// The smooth low-frequency error of this operator is what a 5-point stencil smoother is bad
    /// at and a coarser grid is good at.
    /// </summary>
    public static class PhotoPoisson
    {
        /// <summary>
        /// Integrate a gradient field into a height image, in half-texture units with mean 0.5
        /// (so unchanged flat gray integrates back to flat gray).
        /// </summary>
        public static PhotoImageGray Integrate(PhotoImageGray gx, PhotoImageGray gy, int cycles)
        {
            // Dimensions come from gx alone, so gy must have the same w and h or its indexing runs
            // past or short of its data.
            int w = gx.w, h = gx.h;
            double[] f = Divergence(gx, gy);
            double[] u = new double[w * h];
            // A negative cycle count falls back to 4 V-cycles, while 0 runs none and yields flat
            // 0.5 everywhere.
            int maxCycles = cycles >= 0 ? cycles : 4;
            for (int c = 0; c < maxCycles; c++) VCycle(u, f, w, h);
            // With Neumann borders the solution is fixed only up to a constant, so the mean is
            // subtracted and 0.5 added back.
            double mean = 0;
            for (int i = 0; i < u.Length; i++) mean += u[i];
            mean /= u.Length;
            var outImg = new PhotoImageGray(w, h);
            for (int i = 0; i < outImg.data.Length; i++) outImg.data[i] = (float)(u[i] - mean + 0.5);
            return outImg.Inherit(gx);
        }

        public static PhotoImageGray Integrate(PhotoImageGray gx, PhotoImageGray gy)
        {
            return Integrate(gx, gy, 4);
        }

        /// <summary>
        /// Divergence of the gradient field, backward differences, Neumann at both borders --
        /// the same boundary the gradient field itself has, so that the integration is consistent.
        /// </summary>
        public static double[] Divergence(PhotoImageGray gx, PhotoImageGray gy)
        {
            int w = gx.w, h = gx.h;
            var div = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // No flux crosses the border: none enters at x = 0 or y = 0 and none leaves at
                    // x = w - 1 or y = h - 1, the same zero-flux rule Smooth and Residual use.
                    double fxl = x > 0 ? gx.data[y * w + x - 1] : 0, fxr = x < w - 1 ? gx.data[y * w + x] : 0;
                    double fyl = y > 0 ? gy.data[(y - 1) * w + x] : 0, fyr = y < h - 1 ? gy.data[y * w + x] : 0;
                    div[y * w + x] = (fxr - fxl) + (fyr - fyl);
                }
            }
            return div;
        }

        // ---- Multigrid V-cycle --------------------------------------------------
        //
        // Solves the system A u = f where A is the five-point Laplacian with Neumann (zero-flux)
        // boundaries. Every piece of the hierarchy (smoothing, residual, restriction,
        // prolongation) uses the same boundary handling.

        /// <summary>One V-cycle of Poisson solving. Recurses while both dimensions stay >= 4.</summary>
        private static void VCycle(double[] u, double[] f, int w, int h)
        {
            // Below 4 pixels on an axis halving would leave a grid under 2, so the coarsest level
            // is solved by many smoothing sweeps instead.
            if (w < 4 || h < 4)
            {
                Smooth(u, f, w, h, 24);
                return;
            }

            // Pre-smooth, restrict the residual, recurse, prolongate, post-smooth.
            Smooth(u, f, w, h, 2);

            // Integer halving drops an odd last row or column; for example 9x7 becomes 4x3, and
            // Restrict clamps its reads to stay inside.
            int cw = w >> 1, ch = h >> 1;
            var r = Residual(u, f, w, h);
            double[] coarseF = Restrict(r, w, h, cw, ch);
            // The coarse grid solves for the error of the fine solution, not the solution itself,
            // so it starts from zero.
            var coarseU = new double[cw * ch]; // correction: zero initial guess
            VCycle(coarseU, coarseF, cw, ch);
            ProlongAdd(coarseU, cw, ch, u, w, h);

            Smooth(u, f, w, h, 2);
        }

        /// <summary>Red-black Gauss-Seidel sweeps: each half-sweep updates one "color" of the
        /// checkerboard in place, setting each cell to the value that zeroes its own equation's
        /// residual.</summary>
        private static void Smooth(double[] u, double[] f, int w, int h, int iterations)
        {
            // A one-pixel axis is left as it is, as Residual returns zero there.
            if (w < 2 || h < 2) return;
            for (int it = 0; it < iterations; it++)
            {
                for (int colour = 0; colour < 2; colour++)
                {
                    for (int y = 0; y < h; y++)
                    {
                        // Cells where x + y has the parity of colour are updated together; none of
                        // them neighbors another, so the order inside a half-sweep does not
                        // matter.
                        int start = ((y + colour) & 1);
                        for (int x = start; x < w; x += 2)
                        {
                            // Zero flux across the border: the missing neighbor of x = 0 or
                            // x = w - 1 is the pixel itself, so that side adds no difference.
                            int xl = x > 0 ? x - 1 : 0, xr = x < w - 1 ? x + 1 : w - 1;
                            int yu = y > 0 ? y - 1 : 0, yd = y < h - 1 ? y + 1 : h - 1;
                            // Solving (sum of 4 neighbors - 4u) = f for u gives this
                            // quarter-weighted update.
                            u[y * w + x] = 0.25 * (u[y * w + xl] + u[y * w + xr] + u[yu * w + x] + u[yd * w + x] - f[y * w + x]);
                        }
                    }
                }
            }
        }

        /// <summary>Residual r = f - (L u), with the same zero-flux stencil as Smooth. Grids
        /// narrower than 2 pixels on either axis return all-zero.</summary>
        private static double[] Residual(double[] u, double[] f, int w, int h)
        {
            var r = new double[w * h];
            if (w < 2 || h < 2) return r;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int xl = x > 0 ? x - 1 : 0, xr = x < w - 1 ? x + 1 : w - 1;
                    int yu = y > 0 ? y - 1 : 0, yd = y < h - 1 ? y + 1 : h - 1;
                    double lap = u[y * w + xl] + u[y * w + xr] + u[yu * w + x] + u[yd * w + x] - 4.0 * u[y * w + x];
                    r[y * w + x] = f[y * w + x] - lap;
                }
            }
            return r;
        }

        /// <summary>Restrict: average each 2x2 block, then scale by 4 so that the coarse grid's
        /// unit five-point stencil, whose steps are twice as long, matches the residual's
        /// magnitude; this is the standard factor for discretizing the Laplacian at 2h with the
        /// unchanged unit stencil.</summary>
        private static double[] Restrict(double[] fine, int w, int h, int cw, int ch)
        {
            var coarse = new double[cw * ch];
            for (int cy = 0; cy < ch; cy++)
            {
                for (int cx = 0; cx < cw; cx++)
                {
                    // Clamping covers an odd fine edge; it repeats the last row or column instead
                    // of reading past it.
                    int fx0 = Math.Min(w - 1, cx * 2), fx1 = Math.Min(w - 1, cx * 2 + 1);
                    int fy0 = Math.Min(h - 1, cy * 2), fy1 = Math.Min(h - 1, cy * 2 + 1);
                    double avg = 0.25 * (fine[fy0 * w + fx0] + fine[fy0 * w + fx1] + fine[fy1 * w + fx0] + fine[fy1 * w + fx1]);
                    // Averaging with 0.25 and then multiplying by 4 leaves the sum of the 2x2
                    // block.
                    coarse[cy * cw + cx] = avg * 4.0;
                }
            }
            return coarse;
        }

        /// <summary>Prolongate (bilinear, clamped) the coarse correction back onto the
        /// fine grid and add it in.</summary>
        private static void ProlongAdd(double[] coarse, int cw, int ch, double[] fine, int w, int h)
        {
            for (int y = 0; y < h; y++)
            {
                // Fine pixel y sits at coarse coordinate (y - 0.5) / 2; for example y = 3 maps to
                // 1.25, so it blends coarse rows 1 and 2 with weight 0.25 on row 2.
                double fy = (y - 0.5) * 0.5;
                int cy0 = Math.Max(0, Math.Min(ch - 1, PhotoJsMath.JsFloor(fy)));
                int cy1 = Math.Min(ch - 1, cy0 + 1);
                // At y = 0 the coordinate is -0.25, so the weight is clamped to 0 and the first
                // coarse row is used unblended.
                double ty = Math.Max(0.0, Math.Min(1.0, fy - cy0));
                for (int x = 0; x < w; x++)
                {
                    double fx = (x - 0.5) * 0.5;
                    int cx0 = Math.Max(0, Math.Min(cw - 1, PhotoJsMath.JsFloor(fx)));
                    int cx1 = Math.Min(cw - 1, cx0 + 1);
                    double tx = Math.Max(0.0, Math.Min(1.0, fx - cx0));
                    double top = coarse[cy0 * cw + cx0] * (1 - tx) + coarse[cy0 * cw + cx1] * tx;
                    double bot = coarse[cy1 * cw + cx0] * (1 - tx) + coarse[cy1 * cw + cx1] * tx;
                    fine[y * w + x] += top * (1 - ty) + bot * ty;
                }
            }
        }

        /// <summary>Forward-difference gradient of a gray image into a field (zero at the far
        /// borders).</summary>
        public static PhotoGradientField Gradient(PhotoImageGray g)
        {
            int w = g.w, h = g.h;
            var gx = new PhotoImageGray(w, h);
            var gy = new PhotoImageGray(w, h);
            gx.Inherit(g); gy.Inherit(g);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // At the far edge the neighbor is the pixel itself, so the last column of gx
                    // and the last row of gy are 0.
                    int xr = x < w - 1 ? x + 1 : x;
                    int yu = y < h - 1 ? y + 1 : y;
                    gx.data[y * w + x] = g.data[y * w + xr] - g.data[y * w + x];
                    gy.data[y * w + x] = g.data[yu * w + x] - g.data[y * w + x];
                }
            }
            return new PhotoGradientField(gx, gy);
        }
    }
}
