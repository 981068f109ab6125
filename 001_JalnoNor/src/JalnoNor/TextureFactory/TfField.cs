using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Field arithmetic + field->texture glue.
    ///
    /// A "field" here is a float[width*height] of 0..1 values, row-major,
    /// stored top-down (canvas orientation); it is flipped into Unity's
    /// bottom-up storage when turned into a texture.
    /// </summary>
    public static class TfField
    {
        public static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        public static double Clamp01(double v)
        {
            return v < 0d ? 0d : (v > 1d ? 1d : v);
        }

        /// <summary>Normalise into 0..1 by the field's own min/max, in place.</summary>
        public static void NormalizeInPlace(float[] buf)
        {
            // Extremes are tracked in double. An empty buffer leaves span at -infinity, which hits
            // the early return.
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int i = 0; i < buf.Length; i++)
            {
                double v = buf[i];
                if (v < min) min = v;
                if (v > max) max = v;
            }
            double span = max - min;
            // A constant field is left as is rather than divided by a near-zero span.
            if (span < 1e-9) return;
            double inv = 1d / span;
            for (int i = 0; i < buf.Length; i++) buf[i] = (float)((buf[i] - min) * inv);
        }

        /// <summary>Gain around the midpoint, re-centred on 0.5 and clamped.</summary>
        public static void ApplyContrast(float[] buf, double contrast, double midpoint)
        {
            // Example: with midpoint 0.5 and contrast 2, 0.6 becomes 0.7 and 0.75 becomes 1.0
            // after the clamp.
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)Clamp01((buf[i] - midpoint) * contrast + 0.5);
        }

        public static void ApplyBrightness(float[] buf, double amount)
        {
            if (amount == 0d) return;
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)Clamp01(buf[i] + amount);
        }

        public static void InvertInPlace(float[] buf)
        {
            // No clamp here, so values outside 0..1 stay outside.
            for (int i = 0; i < buf.Length; i++) buf[i] = (float)(1d - buf[i]);
        }

        /// <summary>Adds a centred grain field scaled by amount, clamped to 0..1.</summary>
        public static void AddGrain(float[] buf, float[] grainField, double amount)
        {
            if (amount == 0d) return;
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)Clamp01(buf[i] + (grainField[i] - 0.5) * amount);
        }

        /// <summary>Blend multiply by a second field: mix=0 leaves it, mix=1 full.</summary>
        public static void MultiplyField(float[] buf, float[] other, double mix)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                // The factor is a blend between 1 and the other field. Example: mix 0.5 and other
                // 0 halve the value.
                double factor = 1d - mix + other[i] * mix;
                buf[i] = (float)Clamp01(buf[i] * factor);
            }
        }

        public static void Range(float[] field, out float min, out float max)
        {
            float mn = float.PositiveInfinity, mx = float.NegativeInfinity;
            for (int i = 0; i < field.Length; i++)
            {
                float v = field[i];
                if (v < mn) mn = v;
                if (v > mx) mx = v;
            }
            // Clamped so the result fits the 0..1 LUT domain. An empty field gives min 1 and max
            // 0.
            min = Clamp01(mn);
            max = Clamp01(mx);
        }

        /// <summary>Field -> grayscale Texture2D, field given top-down in canvas
        /// orientation (flipped to Unity's bottom-up storage).</summary>
        public static Texture2D ToGrayscaleTexture(float[] field, int width, int height, string name)
        {
            var pixels = new Color32[width * height];
            for (int i = 0; i < field.Length; i++)
            {
                byte v = (byte)Mathf.RoundToInt(Clamp01(field[i]) * 255f);
                pixels[FlipIndex(i, width, height)] = new Color32(v, v, v, 255);
            }
            return MakeTexture(pixels, width, height, name);
        }

        /// <summary>Pixel buffer (bottom-up, Unity storage) -> Texture2D.</summary>
        public static Texture2D MakeTexture(Color32[] bottomUpPixels, int width, int height, string name)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = string.IsNullOrEmpty(name) ? "TextureFactoryTile" : name
            };
            // Repeat wrapping lets the seamless fields tile when sampled past the edges.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // Expects exactly width*height pixels in bottom-up row order.
            tex.SetPixels32(bottomUpPixels);
            // Uploads without mipmaps and keeps the texture readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>Index of the same pixel with its row flipped (self-inverse:
        /// canvas row y <-> Unity row height-1-y), preserving x.</summary>
        public static int FlipIndex(int i, int width, int height)
        {
            // Example: with width 4 and height 3, i = 1 (row 0, column 1) maps to 2*4 + 1 = 9, and
            // 9 maps back to 1.
            int y = i / width, x = i - y * width;
            return ((height - 1 - y) * width) + x;
        }
    }
}
