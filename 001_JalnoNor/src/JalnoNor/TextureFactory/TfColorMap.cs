using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Maps a 0..1 field through a palette LUT into pixels.
    ///
    /// Continuous palettes sample the LUT at the field value. Flat
    /// (categorical) palettes instead read the field's own range and spread
    /// the palette's stops across it, picking the nearest stop, so the full
    /// set of colours shows regardless of the actual field extent.
    /// </summary>
    public static class TfColorMap
    {
        /// <summary>
        /// 256-entry RGB LUT (768 bytes, R,G,B). Continuous palettes interpolate
        /// across the 0..1 domain; flat palettes place stops across the given
        /// value range.
        /// </summary>
        public static byte[] BuildLut(TfPalette palette, bool hasRange, float min, float max)
        {
            byte[] lut = new byte[256 * 3];
            System.Collections.Generic.List<TfPaletteStop> stops = palette.stops;
            bool mapRange = false;
            float stopStart = 0f;
            float start = 0f;
            float scale = 1f;

            // Range mapping applies only to flat palettes with a known field range. Example: stops
            // at 0 and 1 and a field spanning 0.2..0.6 give scale = 1 / 0.4 = 2.5, so LUT entry t
            // = 0.4 samples 0 + (0.4 - 0.2) * 2.5 = 0.5.
            if (palette.flat && hasRange)
            {
                float s = stops[0].t;
                float e = stops[stops.Count - 1].t;
                // A field of one value (or an empty field, whose Range gives min 1 and max 0)
                // skips the mapping and samples at t directly, avoiding a near-zero divisor.
                if (max - min > 1e-6f)
                {
                    mapRange = true;
                    stopStart = s;
                    start = min;
                    scale = (e - s) / (max - min);
                }
            }

            for (int i = 0; i < 256; i++)
            {
                float t = i / 255f;
                // LUT entries outside the field's range map past the end stops; NearestStop
                // settles them on the first or last stop.
                float sampleT = mapRange ? stopStart + (t - start) * scale : t;
                Color32 rgb = palette.flat ? NearestStop(stops, sampleT) : Interpolate(stops, sampleT);
                lut[i * 3] = rgb.r;
                lut[i * 3 + 1] = rgb.g;
                lut[i * 3 + 2] = rgb.b;
            }
            return lut;
        }

        /// <summary>
        /// Requires at least one stop. Because of the strict less-than, a tie keeps the earlier
        /// stop.
        /// </summary>
        private static Color32 NearestStop(System.Collections.Generic.List<TfPaletteStop> stops, float t)
        {
            Color32 best = stops[0].rgb;
            float bestD = float.PositiveInfinity;
            for (int i = 0; i < stops.Count; i++)
            {
                float d = Mathf.Abs(t - stops[i].t);
                if (d < bestD) { bestD = d; best = stops[i].rgb; }
            }
            return best;
        }

        private static Color32 Interpolate(System.Collections.Generic.List<TfPaletteStop> stops, float t)
        {
            // Values past either end clamp to that end's colour. The scan below assumes stops are
            // sorted by ascending t.
            if (t <= stops[0].t) return stops[0].rgb;
            TfPaletteStop last = stops[stops.Count - 1];
            if (t >= last.t) return last.rgb;
            for (int i = 1; i < stops.Count; i++)
            {
                TfPaletteStop b = stops[i];
                if (t <= b.t)
                {
                    TfPaletteStop a = stops[i - 1];
                    float span = b.t - a.t;
                    // Two stops at the same position give a hard edge: k = 0 takes the lower
                    // stop's colour.
                    float k = span < 1e-9f ? 0f : (t - a.t) / span;
                    return new Color32(Mix(a.rgb.r, b.rgb.r, k), Mix(a.rgb.g, b.rgb.g, k), Mix(a.rgb.b, b.rgb.b, k), 255);
                }
            }
            return last.rgb;
        }

        private static byte Mix(byte a, byte b, float k)
        {
            float v = a + (b - a) * k;
            // The clamp absorbs float drift before the byte cast.
            if (v < 0f) v = 0f; else if (v > 255f) v = 255f;
            return (byte)Mathf.RoundToInt(v);
        }

        /// <summary>
        /// Field -> top-down pixel rows.
        /// </summary>
        public static Color32[] FieldToPixels(float[] field, int width, int height, TfPalette palette)
        {
            float min01 = 0f, max01 = 1f;
            bool flat = palette.flat;
            // Only flat palettes need the field's extent; continuous palettes use the fixed 0..1
            // domain.
            if (flat) TfField.Range(field, out min01, out max01);
            byte[] lut = BuildLut(palette, flat, min01, max01);

            var pixels = new Color32[width * height];
            // The field must not be longer than width*height. v is 0..255, so o + 2 is at most
            // 767, inside the LUT.
            for (int i = 0; i < field.Length; i++)
            {
                int v = Mathf.RoundToInt(TfField.Clamp01(field[i]) * 255f);
                int o = v * 3;
                pixels[i] = new Color32(lut[o], lut[o + 1], lut[o + 2], 255);
            }
            return pixels;
        }

        /// <summary>
        /// Field -> Texture2D, flipped bottom-up for Unity.
        /// </summary>
        public static Texture2D FieldToTexture(float[] field, int width, int height, TfPalette palette, string name)
        {
            Color32[] topDown = FieldToPixels(field, width, height, palette);
            Color32[] flipped = FlipRows(topDown, width, height);
            return TfField.MakeTexture(flipped, width, height, name);
        }

        public static Color32[] FlipRows(Color32[] topDown, int width, int height)
        {
            // FlipIndex is self-inverse, so each source pixel lands in exactly one slot.
            var flipped = new Color32[topDown.Length];
            for (int i = 0; i < topDown.Length; i++)
                flipped[TfField.FlipIndex(i, width, height)] = topDown[i];
            return flipped;
        }

        /// <summary>
        /// Palette stops ordered from the highest position downward.
        /// </summary>
        public static System.Collections.Generic.List<Color32> StopsLightToDark(TfPalette palette)
        {
            var ordered = new System.Collections.Generic.List<TfPaletteStop>(palette.stops);
            // Sorts descending by t. List.Sort is unstable, so stops with equal t come out in an
            // unspecified order.
            ordered.Sort((a, b) => b.t.CompareTo(a.t));
            var rgbs = new System.Collections.Generic.List<Color32>();
            for (int i = 0; i < ordered.Count; i++) rgbs.Add(ordered[i].rgb);
            return rgbs;
        }
    }
}
