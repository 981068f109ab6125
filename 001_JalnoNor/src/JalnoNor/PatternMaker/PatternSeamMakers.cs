using UnityEngine;

namespace JalnoNor.PatternMaker
{
    // ============================================================ OFFSET + HEAL

    // WRAP-SHIFT by half the canvas (the old seams all cross at the middle), then heal
    // across the new cross seams by blending each pixel toward its mirror across the line.
    public class OffsetHealSeamMaker : MonoBehaviour
    {
        public SeamHealMode mode;
        public SeamAxis axis;

        [Range(0.02f, 0.30f)]
        public float healWidth = 0.18f;

        public Color32[] Generate(Color32[] source, int size)
        {
            // 1. The wrap-shift itself: same pixels, seams now at the old middles. Exact and
            //    lossless.
            int half = size / 2;
            var shifted = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Reading at an offset of half the canvas moves the old edges into the middle;
                    // an odd size leaves one extra pixel on one side.
                    int sx = PatternPixels.Wrap(x + half, size);
                    int sy = PatternPixels.Wrap(y + half, size);
                    shifted[y * size + x] = source[sy * size + sx];
                }

            // 2. The heal pass, landing on the shift's cross seams: the edit is symmetric
            //    about each cross line, so it touches both sides at once.
            int band = Mathf.Max(0, Mathf.RoundToInt(healWidth * size));
            if (band > 0)
            {
                bool blurX = axis != SeamAxis.Y; // across the middle vertical line
                bool blurY = axis != SeamAxis.X; // across the middle horizontal line
                // A pass over the SHIFTED image must never read pixels it already rewrote.
                var read = (Color32[])shifted.Clone();
                for (int y=0; y<size; y++)
                    for (int x=0; x<size; x++)
                    {
                        Color32 cur = read[y*size+x];
                        Color   c   = cur;
                        float   applied = 0f;
                        if (blurX)
                        {
                            float d = Mathf.Abs(x - half);
                            if (d < band)
                            {
                                float w = HealWeight(d, band);
                                // The pixel at half-k mirrors to half+k, and Wrap keeps the index
                                // in range for any x.
                                int mx = PatternPixels.Wrap(2*half - x, size);
                                c = ApplyHeal(c, cur, read[y*size+mx], w, ref applied);
                            }
                        }
                        if (blurY)
                        {
                            float d = Mathf.Abs(y - half);
                            if (d < band)
                            {
                                float w = HealWeight(d, band);
                                int my = PatternPixels.Wrap(2*half - y, size);
                                c = ApplyHeal(c, cur, read[my*size+x], w, ref applied);
                            }
                        }
                        Color32 o = (Color32)c;
                        // Alpha is taken from the shifted pixel, so healing changes colour only.
                        o.a = cur.a;
                        shifted[y*size+x] = o;
                    }
            }
            return shifted;
        }

        float HealWeight(float d, int band)
        {
            // The weight is 1 on the line and falls smoothly to 0 at the edge of the band.
            return PatternPixels.SmoothStep01(1f - d / band);
        }

        Color ApplyHeal(Color current, Color32 cur, Color32 mirror, float w, ref float applied)
        {
            float strength = (mode == SeamHealMode.Gentle) ? 0.5f * w : w;
            // Scaling by (1 - applied) means that where both lines cross, the second heal only
            // adds to what is left, so the total never goes above 1.
            strength = Mathf.Clamp01(strength * (1f - applied));
            applied = Mathf.Clamp01(applied + strength);
            return Color.Lerp(current, mirror, strength);
        }
    }

    // ============================================================ PATCH SYNTHESIS

    // Texture recreation by overlapping PATCH PASTE: jittered, rotated and warped copies of the
    // source are laid over a wrapping grid, each tapered by a cosine window, and the result is
    // normalised by coverage, so the whole texture is resampled and tiles.
    public class PatchSynthSeamMaker : MonoBehaviour
    {
        public int seed;

        [Range(0.05f, 0.5f)]
        public float patchScale = 0.30f;   // patch size as a fraction of the texture
        [Range(0f, 0.9f)]
        public float overlap = 0.6f;       // how much neighbour patches cover
        [Range(0f, 0.5f)]
        public float shuffle = 0.15f;      // patch POSITION jitter, as a fraction of the texture
        [Range(0f, 1f)]
        public float warp = 0.25f;         // per-pixel content warp, as a fraction of the patch
        [Range(0f, 20f)]
        public float rotate = 8f;          // +/- patch rotation in degrees

        public Color32[] Generate(Color32[] source, int size)
        {
            int n = size * size;
            var accR = new float[n];
            var accG = new float[n];
            var accB = new float[n];
            var accA = new float[n];
            var wsum = new float[n];

            // Patch geometry: overlapping patches over a square grid of cells.
            int ps = Mathf.Max(2, Mathf.RoundToInt(Mathf.Clamp(patchScale, 0.05f, 0.5f) * size));
            // The overlap is scaled by 0.6, so even the maximum of 0.9 still leaves a step of 46%
            // of the patch; the step is never below 2 pixels.
            float step = Mathf.Max(2f, ps * (1f - 0.6f * Mathf.Clamp01(overlap)));
            int gridN = Mathf.Max(2, Mathf.RoundToInt(size / step));
            // The cell size is a float so that gridN cells cover the canvas exactly, and the last
            // patch wraps back onto the first.
            float cellSize = (float)size / gridN;
            // The warp noise runs at a low frequency, so it stretches content smoothly.
            int noiseCells = Mathf.Max(2, gridN * 2);
            float shuffleMax = Mathf.Clamp01(shuffle) * size;
            float warpMax = Mathf.Clamp01(warp) * ps;
            float invR = 1f / ps;

            for (int gy = 0; gy < gridN; gy++)
                for (int gx = 0; gx < gridN; gx++)
                {
                    float cx = (gx + 0.5f) * cellSize;
                    float cy = (gy + 0.5f) * cellSize;
                    float jx = PatternPixels.Hash01(gx, gy, gridN, seed);
                    float jy = PatternPixels.Hash01(gx + 31, gy + 17, gridN, seed);
                    float jr = PatternPixels.Hash01(gx + 7, gy + 53, gridN, seed);
                    float ccx = cx + (jx * 2f - 1f) * shuffleMax;
                    float ccy = cy + (jy * 2f - 1f) * shuffleMax;
                    // The source patch is spun around its own jittered centre before it lands
                    // at the cell, so contours turn around the patch, not around the world.
                    float ang = (jr * 2f - 1f) * rotate * Mathf.Deg2Rad;
                    float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);

                    int cellX = Mathf.RoundToInt(cx);
                    int cellY = Mathf.RoundToInt(cy);
                    for (int dy = -ps; dy <= ps; dy++)
                    {
                        // 2D COSINE WINDOW, computed once per row and per column: it tapers
                        // each patch to zero at its border, so neighbouring patches blend
                        // without a visible outline.
                        float wy = 0.5f + 0.5f * Mathf.Cos(Mathf.PI * dy * invR);
                        // At |dy| = ps the cosine window reaches zero, so the patch's edge rows
                        // add nothing.
                        if (wy <= 0f) continue;
                        for (int dx = -ps; dx <= ps; dx++)
                        {
                            float wx = 0.5f + 0.5f * Mathf.Cos(Mathf.PI * dx * invR);
                            if (wx <= 0f) continue;
                            float w = wx * wy;
                            // Output positions wrap, so patches near an edge continue on the
                            // opposite side, which keeps the result tileable.
                            int x = PatternPixels.Wrap(cellX + dx, size);
                            int y = PatternPixels.Wrap(cellY + dy, size);
                            int oi = y * size + x;
                            float tu = (x + 0.5f) / size;
                            float tv = (y + 0.5f) / size;
                            // The two offsets use separate seeds so that the x and y warp are not
                            // correlated.
                            float nu = PatternPixels.TileValueNoise(tu, tv, noiseCells, seed + 101);
                            float nv = PatternPixels.TileValueNoise(tu, tv, noiseCells, seed + 809);
                            float ox = (nu - 0.5f) * 2f * warpMax;
                            float oy = (nv - 0.5f) * 2f * warpMax;
                            // Rotate the source offset about the spun centre, THEN add the
                            // content warp.
                            float ocx = dx * ca - dy * sa;
                            float ocy = dx * sa + dy * ca;
                            float su = (ccx + ocx + ox) / size;
                            float sv = (ccy + ocy + oy) / size;
                            Color s = PatternPixels.SampleBilinearWrap(source, size, size, su, sv);
                            accR[oi] += s.r * w;
                            accG[oi] += s.g * w;
                            accB[oi] += s.b * w;
                            accA[oi] += s.a * w;
                            wsum[oi] += w;
                        }
                    }
                }

            var output = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                float wsum_i = wsum[i];
                // A pixel that no patch reached keeps its source value instead of dividing by a
                // near-zero weight.
                if (wsum_i <= 1e-6f) { output[i] = source[i]; continue; }
                float inv = 1f / wsum_i;
                // SUM-NORMALISED: every covered pixel is a re-rendered coverage composite,
                // so the whole texture carries one consistent resampling signature.
                output[i] = new Color(
                    Mathf.Clamp01(accR[i] * inv),
                    Mathf.Clamp01(accG[i] * inv),
                    Mathf.Clamp01(accB[i] * inv),
                    Mathf.Clamp01(accA[i] * inv));
            }
            return output;
        }
    }
}
