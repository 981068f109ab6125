using UnityEngine;

namespace JalnoNor.PatternMaker
{
    // ================================================================== PATTERN BLENDING
    //
    // Blend modes for stacking pattern layers into one richer candidate (a wall = bricks
    // over stone over wood). Mode math runs on 0..1 straight colour.
    public static class PatternBlend
    {
        // The mode dropdown's order.
        public static readonly string[] ModeNames =
            { "Normal", "Multiply", "Screen", "Overlay", "Add", "Subtract", "Difference", "Darken", "Lighten" };

        // One channel of top over base (all 0..1).
        public static float Channel(float b, float t, PatternBlendMode mode)
        {
            switch (mode)
            {
                case PatternBlendMode.Multiply:   return b * t;
                case PatternBlendMode.Screen:     return 1f - (1f - b) * (1f - t);
                // Overlay switches on the base value: below 0.5 it multiplies, from 0.5 up it
                // screens.
                case PatternBlendMode.Overlay:    return b < 0.5f ? 2f * b * t : 1f - 2f * (1f - b) * (1f - t);
                case PatternBlendMode.Add:        return Mathf.Clamp01(b + t);
                case PatternBlendMode.Subtract:   return Mathf.Clamp01(b - t);
                case PatternBlendMode.Difference: return Mathf.Abs(b - t);
                case PatternBlendMode.Darken:     return Mathf.Min(b, t);
                case PatternBlendMode.Lighten:    return Mathf.Max(b, t);
                default:                          return t;
            }
        }

        // Colour-level composite: base/top colours, blend mode, top opacity.
        // Alpha comes from the base.
        public static Color BlendColor(Color baseC, Color top, PatternBlendMode mode, float amount)
        {
            amount = Mathf.Clamp01(amount);
            Color m = new Color(
                Channel(baseC.r, top.r, mode),
                Channel(baseC.g, top.g, mode),
                Channel(baseC.b, top.b, mode),
                baseC.a);
            // An amount of 0 returns the base unchanged and 1 returns the pure mode result.
            return Color.Lerp(baseC, m, amount);
        }

        // Same math per layer image, at the paint level: top's own alpha scaled by the
        // opacity slider decides where the change applies, so a transparent top layer
        // leaves the base untouched and blending adds no holes of its own.
        public static Color32 Composite(Color32 baseC, Color32 top, PatternBlendMode mode, float opacity)
        {
            float a = Mathf.Clamp01(opacity) * (top.a / 255f);
            // A fully transparent top pixel, or zero opacity, returns the base bit for bit with no
            // colour round trip.
            if (a <= 0f) return baseC;
            Color b = baseC, t = top;
            Color m = BlendColor(b, t, mode, a);
            m.a = b.a;
            return (Color32)m;
        }
    }

    // ============================================================ MIRROR TILE

    // Fold the source texture onto itself: `repeats` mirrored copies per axis, mirrored
    // across every internal boundary, so the folded image repeats seamlessly with no
    // blending - like flipping a real sheet in half and again.
    public class MirrorTileMaker : MonoBehaviour
    {
        public MirrorAxes axes;
        public int repeats = 1;

        public Color32[] Generate(Color32[] source, int size)
        {
            var output = new Color32[size * size];
            bool foldX = axes != MirrorAxes.Y; // X or Both folds across vertical lines
            bool foldY = axes != MirrorAxes.X;
            // Repeats below 1 are treated as 1, which gives one mirrored fold per axis.
            int r = Mathf.Max(1, repeats);
            int last = size - 1;

            for (int y = 0; y < size; y++)
            {
                float v = (y + 0.5f) / size;
                // An axis that is not folded copies straight through, so the source must also be
                // size by size.
                int sy = foldY ? TriangleSample(v, r, last) : Mathf.Clamp(y, 0, last);
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    int sx = foldX ? TriangleSample(u, r, last) : Mathf.Clamp(x, 0, last);
                    output[y * size + x] = source[sy * size + sx];
                }
            }
            return output;
        }

        // Triangle-wave source mapping: 0 -> 1 -> 0 across each repeat.
        int TriangleSample(float u, int repeats, int last)
        {
            float s = u * repeats;
            float f = s - Mathf.Floor(s);
            // For example with r = 1, u = 0.25 maps to the middle of the source, and u near 0 and
            // near 1 both map to the edge 0, so opposite edges match.
            return Mathf.Clamp(Mathf.RoundToInt((1f - Mathf.Abs(2f * f - 1f)) * last), 0, last);
        }
    }
}
