using System;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Seamless coherent noise - value noise summed over octaves (FBM), with an
    /// optional domain warp. Deterministic from a seed; all returned
    /// fields are 0..1 as float[width*height] (row-major).
    /// </summary>
    public class TfFbmOptions
    {
        public int octaves = 5;
        public int baseGrid = 4;             // lattice cells across the smallest octave
        public double gain = 0.5;            // amplitude falloff per octave
        public double lacunarity = 2.0;      // lattice density multiplier per octave
        public uint seed = 1u;
        public double warpAmp = 0.15;        // 0 = off, else peak warp as fraction of width/height
        public int warpGrid = 3;             // warp noise scale, in whole tiles
    }

    public static class TfNoise
    {
        // smoothstep - no visible interpolation blocking.
        private static double Smoothstep(double t)
        {
            // Zero slope at 0 and 1, so neighbouring lattice cells join without a crease.
            return t * t * (3.0 - 2.0 * t);
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        // Round half toward +inf.
        private static int JsRound(double v)
        {
            // Unlike Math.Round's default round-half-to-even, 2.5 gives 3 here.
            return (int)Math.Floor(v + 0.5);
        }

        /// <summary>
        /// Seamless value noise: a gridSize x gridSize lattice of random values,
        /// sampled with smooth bilinear-style interpolation wrapping at the
        /// lattice edges, so the result tiles across both axes.
        /// </summary>
        public static float[] ValueNoise(int width, int height, int gridSize, uint seed)
        {
            TfRng rng = TfPrng.MakeRng(seed);
            var grid = new float[gridSize * gridSize];
            for (int i = 0; i < grid.Length; i++) grid[i] = (float)rng.Next();

            var out_ = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                // y/height is below 1, so gy stays below gridSize. The modulo sends the last
                // cell's neighbour back to row 0, which makes the tile seamless. gridSize must be
                // at least 1.
                double gy = (y / (double)height) * gridSize;
                int gy0 = ((int)Math.Floor(gy)) % gridSize;
                int gy1 = (gy0 + 1) % gridSize;
                double fy = Smoothstep(gy - Math.Floor(gy));
                for (int x = 0; x < width; x++)
                {
                    double gx = (x / (double)width) * gridSize;
                    int gx0 = ((int)Math.Floor(gx)) % gridSize;
                    int gx1 = (gx0 + 1) % gridSize;
                    double fx = Smoothstep(gx - Math.Floor(gx));

                    double v00 = grid[gy0 * gridSize + gx0];
                    double v10 = grid[gy0 * gridSize + gx1];
                    double v01 = grid[gy1 * gridSize + gx0];
                    double v11 = grid[gy1 * gridSize + gx1];

                    double top = Lerp(v00, v10, fx);
                    double bottom = Lerp(v01, v11, fx);
                    out_[y * width + x] = (float)Lerp(top, bottom, fy);
                }
            }
            return out_;
        }

        /// <summary>
        /// fBm - sum of ValueNoise octaves at rising lacunarity & falling gain.
        /// Returns 0..1.
        /// </summary>
        public static float[] Fbm(int width, int height, TfFbmOptions o)
        {
            if (o == null) o = new TfFbmOptions();
            var sum = new float[width * height];
            double amp = 1.0;
            double ampSum = 0.0;
            int grid = o.baseGrid;
            for (int oct = 0; oct < o.octaves; oct++)
            {
                // Each octave gets its own seed derived from the base seed and octave index, so
                // layers differ yet repeat for the same seed.
                uint octSeed = TfPrng.HashSeed("fbm:" + o.seed + ":" + oct);
                float[] layer = ValueNoise(width, height, grid, octSeed);
                for (int i = 0; i < sum.Length; i++) sum[i] = (float)(sum[i] + layer[i] * amp);
                ampSum += amp;
                amp *= o.gain;
                // Example: baseGrid 4 and lacunarity 2 give grids 4, 8, 16, 32, 64. Grids never go
                // below 2.
                grid = Math.Max(2, JsRound(grid * o.lacunarity));
            }
            // Each layer is 0..1, so dividing by the weight total keeps the sum in 0..1. With zero
            // octaves the result stays all zeros.
            if (ampSum > 0)
            {
                for (int i = 0; i < sum.Length; i++) sum[i] = (float)(sum[i] / ampSum);
            }
            return sum;
        }

        /// <summary>Raw per-pixel white noise.</summary>
        public static float[] WhiteNoise(int width, int height, uint seed)
        {
            TfRng rng = TfPrng.MakeRng(seed);
            var out_ = new float[width * height];
            for (int i = 0; i < out_.Length; i++) out_[i] = (float)rng.Next();
            return out_;
        }

        /// <summary>
        /// Bilinear sample at fractional pixel coords, wrapping both axes, so
        /// warp lookups also tile seamlessly.
        /// </summary>
        public static double SampleWrapped(float[] field, int width, int height, double fx, double fy)
        {
            // C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by
            // width.
            double wx = fx % width;
            if (wx < 0) wx += width;
            double wy = fy % height;
            if (wy < 0) wy += height;

            int x0 = (int)Math.Floor(wx);
            int y0 = (int)Math.Floor(wy);
            int x1 = (x0 + 1) % width;
            // The neighbour wraps to column or row 0 at the far edge.
            int y1 = (y0 + 1) % height;
            double tx = wx - x0, ty = wy - y0;

            double v00 = field[y0 * width + x0];
            double v10 = field[y0 * width + x1];
            double v01 = field[y1 * width + x0];
            double v11 = field[y1 * width + x1];

            double top = v00 + (v10 - v00) * tx;
            double bottom = v01 + (v11 - v01) * tx;
            return top + (bottom - top) * ty;
        }

        /// <summary>
        /// fBm with a domain warp pass: the base field is displaced by a second,
        /// lower frequency pair of fBm fields. Returns 0..1.
        /// </summary>
        public static float[] WarpedFbm(int width, int height, TfFbmOptions o)
        {
            if (o == null) o = new TfFbmOptions();
            // The base uses a hashed seed, so it differs from a plain Fbm with the same seed.
            float[] base_ = Fbm(width, height, new TfFbmOptions
            {
                octaves = o.octaves,
                baseGrid = o.baseGrid,
                gain = o.gain,
                lacunarity = o.lacunarity,
                seed = TfPrng.HashSeed("warp.base:" + o.seed)
            });
            float[] wx = Fbm(width, height, new TfFbmOptions
            {
                octaves = 2,
                baseGrid = o.warpGrid,
                gain = 0.5,
                lacunarity = 2.0,
                seed = TfPrng.HashSeed("warp.x:" + o.seed)
            });
            float[] wy = Fbm(width, height, new TfFbmOptions
            {
                octaves = 2,
                baseGrid = o.warpGrid,
                gain = 0.5,
                lacunarity = 2.0,
                seed = TfPrng.HashSeed("warp.y:" + o.seed)
            });

            double ampX = o.warpAmp * width;
            double ampY = o.warpAmp * height;
            var out_ = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    // The offset spans ±warpAmp/2 of the size. Example: warpAmp 0.15 and width 256
                    // give at most ±19.2 pixels.
                    double dx = (wx[i] - 0.5) * ampX;
                    double dy = (wy[i] - 0.5) * ampY;
                    out_[i] = (float)SampleWrapped(base_, width, height, x + dx, y + dy);
                }
            }
            return out_;
        }

        /// <summary>
        /// 1-D value noise: a ring of random control points, sampled with smooth
        /// interpolation that wraps at the edges so the ring tiles.
        /// </summary>
        public static float[] ValueNoise1D(int length, int gridSize, uint seed)
        {
            TfRng rng = TfPrng.MakeRng(seed);
            var control = new float[gridSize];
            for (int i = 0; i < control.Length; i++) control[i] = (float)rng.Next();

            var out_ = new float[length];
            for (int x = 0; x < length; x++)
            {
                double u = (x / (double)length) * gridSize;
                // The modulo wraps the last segment back to control point 0, so the ring tiles.
                int i0 = ((int)Math.Floor(u)) % gridSize;
                int i1 = (i0 + 1) % gridSize;
                double fu = Smoothstep(u - Math.Floor(u));
                out_[x] = (float)Lerp(control[i0], control[i1], fu);
            }
            return out_;
        }
    }
}
