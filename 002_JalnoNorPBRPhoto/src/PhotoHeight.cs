using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Height from a photo. Brightness is split into a broad part (lighting and form) and a fine
    /// part (relief): the broad part is kept as form by macroAmount, or replaced by a depth map;
    /// the fine part is the detail, either taken as it is ("highpass") or read as slope along the
    /// light direction and integrated ("integrate"). The sum is normalised to [0,1] and then
    /// shaped: contrast, invert, level tilt, height cap and border fade.
    /// </summary>
    public static class PhotoHeight
    {
        public static PhotoImageGray GenerateHeight(PhotoImageRGBA source, PhotoHeightParams p, PhotoImageGray subjectMatte, PhotoImageGray depth)
        {
            if (p == null) p = new PhotoHeightParams();
            int w = source.w, h = source.h, n = w * h;
            PhotoImageGray lum = Decontaminate(source, PhotoImageOps.Luminance(source), p.decontaminate * p.decontamBias);

            // Broad brightness; edgeAware mixes in a guided filter, which keeps steep changes
            // (steeper than edgeThreshold) in the broad part instead of the detail.
            int lr = p.lightingRadius > 0 ? p.lightingRadius : Math.Max(8, Math.Min(w, h) / 8);
            PhotoImageGray broad = PhotoImageOps.BlurGray(lum, lr, 3);
            if (p.edgeAware > 0f)
                broad = PhotoStats.MixGray(broad, PhotoGuided.GuidedFilter(lum, lr, Math.Max(1e-6f, p.edgeThreshold)), Math.Min(1f, p.edgeAware));

            double broadMean = Mean(broad), depthMean = depth != null ? Mean(depth) : 0;
            float depthAmount = depth != null ? PhotoImageOps.Clamp01(p.depthAmount) : 0f;

            // The detail band: fine brightness smoothed at detailRadius; what is finer is micro.
            int dr = p.detailRadius > 0 ? p.detailRadius : Math.Max(1, (int)Math.Round(Math.Min(w, h) / 256.0));
            var fine = new PhotoImageGray(w, h).Inherit(source);
            for (int i = 0; i < n; i++) fine.data[i] = lum.data[i] - broad.data[i];
            PhotoImageGray band = PhotoImageOps.BlurGray(fine, dr, 2);
            PhotoImageGray detail = p.detailMode == "integrate" ? IntegrateAlongLight(band, broad, p.lightAzimuth) : band;

            var raw = new PhotoImageGray(w, h).Inherit(source);
            for (int i = 0; i < n; i++)
            {
                double form = p.macroAmount * (broad.data[i] - broadMean);
                if (depth != null) form += depthAmount * ((depth.data[i] - depthMean) * 0.5 - form);
                double d = detail.data[i] + p.microAmount * (fine.data[i] - band.data[i]);
                raw.data[i] = (float)(form + p.detailAmount * d);
            }

            PhotoImageGray hgt = PhotoMatte.NormalizeMasked(raw, p.clip, subjectMatte);
            for (int i = 0; i < n; i++)
            {
                double v = PhotoImageOps.Clamp01(0.5 + (hgt.data[i] - 0.5) * p.contrast);
                hgt.data[i] = (float)(p.invert ? 1 - v : v);
            }
            if (p.detilt == "plane" || p.detilt == "quadratic") Detilt(hgt, p.detilt == "quadratic", PhotoImageOps.Clamp01(p.detiltAmount));
            if (p.maxHeight < 1f)
                for (int i = 0; i < n; i++) hgt.data[i] = Math.Min(hgt.data[i], p.maxHeight);
            if (p.edgeFade > 0 && !source.wrap) EdgeFade(hgt, p.edgeFade);
            return hgt;
        }

        /// <summary>
        /// Removes pigment from brightness: where a pixel's chromaticity differs from its
        /// neighbourhood's, its brightness change is taken as colour, not relief, and pulled back
        /// toward the neighbourhood by strength.
        /// </summary>
        static PhotoImageGray Decontaminate(PhotoImageRGBA src, PhotoImageGray lum, float strength)
        {
            if (strength <= 0f) return lum;
            PhotoImageRGBA local = PhotoImageOps.BlurRGBA(src, 8, 2);
            PhotoImageGray localLum = PhotoImageOps.Luminance(local);
            var o = new PhotoImageGray(lum.w, lum.h).Inherit(lum);
            for (int i = 0; i < o.data.Length; i++)
            {
                double s = src.data[i * 4] + src.data[i * 4 + 1] + src.data[i * 4 + 2] + 1e-4;
                double m = local.data[i * 4] + local.data[i * 4 + 1] + local.data[i * 4 + 2] + 1e-4;
                double dist = 0;
                for (int c = 0; c < 3; c++) dist += Math.Abs(src.data[i * 4 + c] / s - local.data[i * 4 + c] / m);
                double keep = 1 - PhotoImageOps.Clamp01(strength * dist * 4);
                o.data[i] = (float)(localLum.data[i] + (lum.data[i] - localLum.data[i]) * keep);
            }
            return o;
        }

        /// <summary>
        /// Reads shading as slope toward the light (surface facing the light is bright) and
        /// integrates that gradient with PhotoPoisson. The light direction is the given azimuth, or
        /// the way the broad brightness rises. The result is scaled to the band's own RMS.
        /// </summary>
        static PhotoImageGray IntegrateAlongLight(PhotoImageGray band, PhotoImageGray broad, float? azimuth)
        {
            int w = band.w, h = band.h;
            double lx, ly;
            if (azimuth.HasValue)
            {
                double a = azimuth.Value * Math.PI / 180.0;
                lx = Math.Cos(a); ly = Math.Sin(a);
            }
            else
            {
                // The light lies the way the plane fitted to the broad brightness rises.
                double[] plane = Fit(broad, false);
                lx = plane != null ? plane[1] / w : 0; ly = plane != null ? plane[2] / h : 0;
                double len = Math.Sqrt(lx * lx + ly * ly);
                // No measurable ramp: assume the usual light from the upper left.
                if (len < 1e-7) { lx = -Math.Sqrt(0.5); ly = -Math.Sqrt(0.5); }
                else { lx /= len; ly /= len; }
            }
            var gx = new PhotoImageGray(w, h).Inherit(band);
            var gy = new PhotoImageGray(w, h).Inherit(band);
            double rms = 0;
            for (int i = 0; i < w * h; i++)
            {
                // Brightness ~ n.l with n ~ (-dH/dx, -dH/dy, 1), so grad H ~ -shade * l.
                gx.data[i] = (float)(-band.data[i] * lx);
                gy.data[i] = (float)(-band.data[i] * ly);
                rms += band.data[i] * band.data[i];
            }
            PhotoImageGray hgt = PhotoPoisson.Integrate(gx, gy, 4);
            double hrms = 0;
            for (int i = 0; i < w * h; i++) hrms += (hgt.data[i] - 0.5) * (hgt.data[i] - 0.5);
            double k = hrms > 1e-12 ? Math.Sqrt(rms / hrms) : 0;
            for (int i = 0; i < w * h; i++) hgt.data[i] = (float)((hgt.data[i] - 0.5) * k);
            return hgt;
        }

        /// <summary>The least-squares plane (or quadratic) fitted to the height, amount of it
        /// subtracted with its mean kept.</summary>
        static void Detilt(PhotoImageGray g, bool quadratic, float amount)
        {
            if (amount <= 0f) return;
            double[] coef = Fit(g, quadratic);
            if (coef == null) return;
            var basis = new double[coef.Length];
            for (int y = 0; y < g.h; y++)
                for (int x = 0; x < g.w; x++)
                {
                    Basis(basis, x, y, g.w, g.h);
                    double fit = 0;
                    // Term 0 is the constant, which stays: only the lean is removed.
                    for (int r = 1; r < coef.Length; r++) fit += coef[r] * basis[r];
                    int i = y * g.w + x;
                    g.data[i] = (float)PhotoImageOps.Clamp01(g.data[i] - amount * fit);
                }
        }

        /// <summary>Least-squares coefficients of Basis fitted to g (sampled on a grid of about
        /// 65536 points); null when singular.</summary>
        static double[] Fit(PhotoImageGray g, bool quadratic)
        {
            int k = quadratic ? 6 : 3, w = g.w, h = g.h;
            var ata = new double[k, k];
            var atb = new double[k];
            var basis = new double[k];
            int step = Math.Max(1, (int)Math.Sqrt(w * (double)h / 65536));
            for (int y = 0; y < h; y += step)
                for (int x = 0; x < w; x += step)
                {
                    Basis(basis, x, y, w, h);
                    for (int r = 0; r < k; r++)
                    {
                        atb[r] += basis[r] * g.data[y * w + x];
                        for (int c = 0; c < k; c++) ata[r, c] += basis[r] * basis[c];
                    }
                }
            return Solve(ata, atb);
        }

        /// <summary>1, u, v, u*u, u*v, v*v with u and v running -1..1 across the image, so every
        /// non-constant term averages near zero.</summary>
        static void Basis(double[] b, int x, int y, int w, int h)
        {
            double u = w > 1 ? 2.0 * x / (w - 1) - 1 : 0, v = h > 1 ? 2.0 * y / (h - 1) - 1 : 0;
            b[0] = 1; b[1] = u; b[2] = v;
            if (b.Length > 3) { b[3] = u * u - 1.0 / 3; b[4] = u * v; b[5] = v * v - 1.0 / 3; }
        }

        /// <summary>Gaussian elimination with partial pivoting; null when singular.</summary>
        static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            for (int i = 0; i < n; i++)
            {
                int max = i;
                for (int j = i + 1; j < n; j++) if (Math.Abs(a[j, i]) > Math.Abs(a[max, i])) max = j;
                if (Math.Abs(a[max, i]) < 1e-12) return null;
                for (int c = 0; c < n; c++) { double t = a[i, c]; a[i, c] = a[max, c]; a[max, c] = t; }
                double tb = b[i]; b[i] = b[max]; b[max] = tb;
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    double f = a[j, i] / a[i, i];
                    for (int c = i; c < n; c++) a[j, c] -= f * a[i, c];
                    b[j] -= f * b[i];
                }
            }
            var x = new double[n];
            for (int i = 0; i < n; i++) x[i] = b[i] / a[i, i];
            return x;
        }

        /// <summary>Relief fades to the mean height over the outer `px` pixels.</summary>
        static void EdgeFade(PhotoImageGray g, int px)
        {
            double mean = Mean(g);
            for (int y = 0; y < g.h; y++)
                for (int x = 0; x < g.w; x++)
                {
                    int d = Math.Min(Math.Min(x, g.w - 1 - x), Math.Min(y, g.h - 1 - y));
                    if (d >= px) continue;
                    double t = PhotoImageOps.Smoothstep(0f, px, d);
                    int i = y * g.w + x;
                    g.data[i] = (float)(mean + (g.data[i] - mean) * t);
                }
        }

        static double Mean(PhotoImageGray g)
        {
            double s = 0;
            for (int i = 0; i < g.data.Length; i++) s += g.data[i];
            return g.data.Length > 0 ? s / g.data.Length : 0;
        }
    }

    /// <summary>Guided filter (He et al.): edge-preserving smoothing of an image by itself.</summary>
    public static class PhotoGuided
    {
        /// <summary>
        /// Smooths src over radius while keeping changes whose local variance is well above eps;
        /// areas flatter than eps are averaged.
        /// </summary>
        public static PhotoImageGray GuidedFilter(PhotoImageGray src, int radius, float eps)
        {
            int n = src.data.Length;
            var sq = new PhotoImageGray(src.w, src.h).Inherit(src);
            for (int i = 0; i < n; i++) sq.data[i] = src.data[i] * src.data[i];
            PhotoImageGray mean = PhotoImageOps.BlurGray(src, radius, 1);
            PhotoImageGray meanSq = PhotoImageOps.BlurGray(sq, radius, 1);
            var a = new PhotoImageGray(src.w, src.h).Inherit(src);
            var b = new PhotoImageGray(src.w, src.h).Inherit(src);
            for (int i = 0; i < n; i++)
            {
                float variance = Math.Max(0f, meanSq.data[i] - mean.data[i] * mean.data[i]);
                a.data[i] = variance / (variance + eps);
                b.data[i] = mean.data[i] * (1f - a.data[i]);
            }
            PhotoImageGray ma = PhotoImageOps.BlurGray(a, radius, 1);
            PhotoImageGray mb = PhotoImageOps.BlurGray(b, radius, 1);
            var o = new PhotoImageGray(src.w, src.h).Inherit(src);
            for (int i = 0; i < n; i++) o.data[i] = ma.data[i] * src.data[i] + mb.data[i];
            return o;
        }
    }
}
