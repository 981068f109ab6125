using UnityEngine;

namespace JalnoNor.PatternMaker
{
    /// <summary>
    /// Pixel helpers of the pattern maker. Buffers are square, row-major from the bottom row, and
    /// every read wraps around the edges, so whatever is built from them tiles.
    /// </summary>
    public static class PatternPixels
    {
        /// <summary>i wrapped into 0..n-1, negatives included.</summary>
        public static int Wrap(int i, int n)
        {
            int r = i % n;
            return r < 0 ? r + n : r;
        }

        public static float SmoothStep01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>A repeatable 0..1 value for a lattice point; x and y wrap with the period.</summary>
        public static float Hash01(int x, int y, int period, int seed)
        {
            if (period > 0) { x = Wrap(x, period); y = Wrap(y, period); }
            unchecked
            {
                uint h = (uint)x * 374761393u + (uint)y * 668265263u + (uint)seed * 2246822519u;
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>Value noise over a cells x cells lattice that tiles across u and v in 0..1.</summary>
        public static float TileValueNoise(float u, float v, int cells, int seed)
        {
            cells = Mathf.Max(1, cells);
            float x = u * cells, y = v * cells;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = SmoothStep01(x - x0), fy = SmoothStep01(y - y0);
            float a = Hash01(x0, y0, cells, seed), b = Hash01(x0 + 1, y0, cells, seed);
            float c = Hash01(x0, y0 + 1, cells, seed), d = Hash01(x0 + 1, y0 + 1, cells, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>Bilinear sample at u, v (0..1 across the image), wrapping past the edges.</summary>
        public static Color SampleBilinearWrap(Color32[] px, int w, int h, float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w), xb = Wrap(x0 + 1, w), ya = Wrap(y0, h) * w, yb = Wrap(y0 + 1, h) * w;
            Color bottom = Color.Lerp(px[ya + xa], px[ya + xb], fx);
            Color top = Color.Lerp(px[yb + xa], px[yb + xb], fx);
            return Color.Lerp(bottom, top, fy);
        }

        /// <summary>A new RGBA32 texture holding the pixels, repeat-wrapped and applied.</summary>
        public static Texture2D ToTexture(Color32[] px, int w, int h, string name)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// The texture with the inset fraction cut from each side (insetH left and right, insetV top
        /// and bottom), resampled bilinearly to size x size.
        /// </summary>
        public static Color32[] ReadResampledInset(Texture2D tex, int size, float insetH, float insetV, out int usedSize)
        {
            usedSize = size;
            Color32[] output = new Color32[size * size];
            if (tex == null) return output;
            Color32[] src = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            if (src == null || src.Length != w * h || w <= 0 || h <= 0) return output;
            insetH = Mathf.Clamp(insetH, 0f, 0.45f);
            insetV = Mathf.Clamp(insetV, 0f, 0.45f);
            float spanU = 1f - 2f * insetH, spanV = 1f - 2f * insetV;
            for (int y = 0; y < size; y++)
            {
                float sy = (insetV + (y + 0.5f) / size * spanV) * h - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, h - 1), y1 = Mathf.Min(h - 1, y0 + 1);
                float fy = Mathf.Clamp01(sy - y0);
                for (int x = 0; x < size; x++)
                {
                    float sx = (insetH + (x + 0.5f) / size * spanU) * w - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, w - 1), x1 = Mathf.Min(w - 1, x0 + 1);
                    float fx = Mathf.Clamp01(sx - x0);
                    Color c = Color.Lerp(Color.Lerp(src[y0 * w + x0], src[y0 * w + x1], fx),
                        Color.Lerp(src[y1 * w + x0], src[y1 * w + x1], fx), fy);
                    output[y * size + x] = c;
                }
            }
            return output;
        }

        /// <summary>Box blur of the given radius, repeated passes times, wrapping around the edges.</summary>
        public static Color32[] BlurWrap(Color32[] px, int size, int radius, int passes)
        {
            Color32[] cur = (Color32[])px.Clone();
            Color32[] tmp = new Color32[cur.Length];
            if (radius < 1) return cur;
            for (int p = 0; p < Mathf.Max(1, passes); p++)
            {
                BoxPass(cur, tmp, size, radius, true);
                BoxPass(tmp, cur, size, radius, false);
            }
            return cur;
        }

        static void BoxPass(Color32[] src, Color32[] dst, int size, int radius, bool horizontal)
        {
            int window = radius * 2 + 1;
            for (int line = 0; line < size; line++)
            {
                int r = 0, g = 0, b = 0, a = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    Color32 c = src[Index(line, Wrap(k, size), size, horizontal)];
                    r += c.r; g += c.g; b += c.b; a += c.a;
                }
                for (int i = 0; i < size; i++)
                {
                    dst[Index(line, i, size, horizontal)] = new Color32((byte)(r / window), (byte)(g / window), (byte)(b / window), (byte)(a / window));
                    Color32 outgoing = src[Index(line, Wrap(i - radius, size), size, horizontal)];
                    Color32 incoming = src[Index(line, Wrap(i + radius + 1, size), size, horizontal)];
                    r += incoming.r - outgoing.r; g += incoming.g - outgoing.g;
                    b += incoming.b - outgoing.b; a += incoming.a - outgoing.a;
                }
            }
        }

        static int Index(int line, int i, int size, bool horizontal) => horizontal ? line * size + i : i * size + line;

        /// <summary>
        /// The layer rotated (degrees, about the centre), flipped and shifted (fractions of the
        /// size), sampled with wrap so the result still tiles.
        /// </summary>
        public static Color32[] TransformLayer(Color32[] px, int size, float rotation, float offsetX, float offsetY, bool flipH, bool flipV)
        {
            Color32[] output = new Color32[size * size];
            float rad = -rotation * Mathf.Deg2Rad;
            float ca = Mathf.Cos(rad), sa = Mathf.Sin(rad);
            bool plain = Mathf.Approximately(rotation, 0f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size - offsetX, v = (y + 0.5f) / size - offsetY;
                    if (flipH) u = 1f - u;
                    if (flipV) v = 1f - v;
                    if (!plain)
                    {
                        float du = u - 0.5f, dv = v - 0.5f;
                        u = 0.5f + du * ca - dv * sa;
                        v = 0.5f + du * sa + dv * ca;
                    }
                    output[y * size + x] = plain
                        ? px[Wrap(Mathf.FloorToInt(u * size), size) + Wrap(Mathf.FloorToInt(v * size), size) * size]
                        : (Color32)SampleBilinearWrap(px, size, size, u, v);
                }
            }
            return output;
        }

        /// <summary>
        /// Fades the layer's alpha to nothing toward its borders over a band of amount x half the
        /// size; detail roughens the fade line with tiling noise.
        /// </summary>
        public static Color32[] EdgeFade(Color32[] px, int size, float amount, float detail)
        {
            Color32[] output = (Color32[])px.Clone();
            float band = Mathf.Clamp01(amount) * 0.5f;
            if (band <= 0f) return output;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    if (detail > 0f) edge += (TileValueNoise(u, v, 8, 7) + 0.5f * TileValueNoise(u, v, 16, 13) - 0.75f) * band * Mathf.Clamp01(detail);
                    float k = SmoothStep01(edge / band);
                    int i = y * size + x;
                    output[i].a = (byte)Mathf.RoundToInt(px[i].a * k);
                }
            }
            return output;
        }

        /// <summary>Scales alpha by the mask (inverted when asked), by amount 0..1.</summary>
        public static Color32[] MaskAlpha(Color32[] px, float[] mask, float amount, bool invert)
        {
            Color32[] output = (Color32[])px.Clone();
            if (mask == null || mask.Length != px.Length) return output;
            amount = Mathf.Clamp01(amount);
            for (int i = 0; i < px.Length; i++)
            {
                float m = invert ? 1f - mask[i] : mask[i];
                output[i].a = (byte)Mathf.RoundToInt(px[i].a * Mathf.Lerp(1f, Mathf.Clamp01(m), amount));
            }
            return output;
        }
    }
}
