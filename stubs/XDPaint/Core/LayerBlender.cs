// Stand-in for the XDPaint package: the CPU version of the layer compositing its shaders do on the GPU.
using UnityEngine;

namespace XDPaint.Core
{
    /// <summary>
    /// Blends layer pixels with the standard blend-mode formulas and source-over alpha compositing:
    /// the blended colour B(Cb, Cs) is mixed in where the backdrop is opaque, and the layer's alpha
    /// (texel alpha times layer opacity) covers the backdrop.
    /// </summary>
    internal static class LayerBlender
    {
        /// <summary>Composites <paramref name="src"/> over <paramref name="dst"/> in place.</summary>
        public static void CompositeOver(Color[] dst, Color[] src, BlendingMode mode, float opacity)
        {
            for (int i = 0; i < dst.Length; i++)
            {
                dst[i] = Over(dst[i], src[i], mode, opacity);
            }
        }

        /// <summary>One pixel of <paramref name="s"/> (at layer opacity) over backdrop <paramref name="b"/>.</summary>
        public static Color Over(Color b, Color s, BlendingMode mode, float opacity)
        {
            float aS = Mathf.Clamp01(s.a * opacity);
            float aB = Mathf.Clamp01(b.a);
            if (aS <= 0f)
            {
                return b;
            }
            Color bl = Blend(mode, b, s);
            float aO = aS + aB * (1f - aS);
            float r = Mix(b.r, s.r, bl.r, aS, aB) / aO;
            float g = Mix(b.g, s.g, bl.g, aS, aB) / aO;
            float bb = Mix(b.b, s.b, bl.b, aS, aB) / aO;
            return new Color(r, g, bb, aO);
        }

        private static float Mix(float cb, float cs, float blended, float aS, float aB)
        {
            float csMixed = (1f - aB) * cs + aB * blended;
            return aS * csMixed + (1f - aS) * aB * cb;
        }

        /// <summary>The blend function B(Cb, Cs) of a mode, on opaque colours.</summary>
        public static Color Blend(BlendingMode mode, Color b, Color s)
        {
            switch (mode)
            {
                case BlendingMode.DarkerColor: return Lum(s) < Lum(b) ? s : b;
                case BlendingMode.LighterColor: return Lum(s) > Lum(b) ? s : b;
                case BlendingMode.Hue: return SetLum(SetSat(s, Sat(b)), Lum(b));
                case BlendingMode.Saturation: return SetLum(SetSat(b, Sat(s)), Lum(b));
                case BlendingMode.Color: return SetLum(s, Lum(b));
                case BlendingMode.Luminosity: return SetLum(b, Lum(s));
            }
            return new Color(Channel(mode, b.r, s.r), Channel(mode, b.g, s.g), Channel(mode, b.b, s.b), 1f);
        }

        /// <summary>Separable blend of one channel: backdrop cb, source cs.</summary>
        private static float Channel(BlendingMode mode, float cb, float cs)
        {
            switch (mode)
            {
                case BlendingMode.Darken: return Mathf.Min(cb, cs);
                case BlendingMode.Multiply: return cb * cs;
                case BlendingMode.ColorBurn: return Burn(cb, cs);
                case BlendingMode.LinearBurn: return Mathf.Max(0f, cb + cs - 1f);
                case BlendingMode.Lighten: return Mathf.Max(cb, cs);
                case BlendingMode.Screen: return Screen(cb, cs);
                case BlendingMode.ColorDodge: return Dodge(cb, cs);
                case BlendingMode.LinearDodge: return Mathf.Min(1f, cb + cs);
                case BlendingMode.Overlay: return HardLight(cs, cb);
                case BlendingMode.SoftLight: return SoftLight(cb, cs);
                case BlendingMode.HardLight: return HardLight(cb, cs);
                case BlendingMode.VividLight: return cs <= 0.5f ? Burn(cb, 2f * cs) : Dodge(cb, 2f * cs - 1f);
                case BlendingMode.LinearLight: return Mathf.Clamp01(cb + 2f * cs - 1f);
                case BlendingMode.PinLight: return cs <= 0.5f ? Mathf.Min(cb, 2f * cs) : Mathf.Max(cb, 2f * cs - 1f);
                case BlendingMode.HardMix: return cb + cs >= 1f ? 1f : 0f;
                case BlendingMode.Difference: return Mathf.Abs(cb - cs);
                case BlendingMode.Exclusion: return cb + cs - 2f * cb * cs;
                case BlendingMode.Subtract: return Mathf.Max(0f, cb - cs);
                case BlendingMode.Divide: return cs <= 0f ? (cb > 0f ? 1f : 0f) : Mathf.Min(1f, cb / cs);
                default: return cs;
            }
        }

        private static float Screen(float cb, float cs) { return cb + cs - cb * cs; }

        private static float HardLight(float cb, float cs)
        {
            return cs <= 0.5f ? cb * 2f * cs : Screen(cb, 2f * cs - 1f);
        }

        private static float Dodge(float cb, float cs)
        {
            if (cb <= 0f) return 0f;
            if (cs >= 1f) return 1f;
            return Mathf.Min(1f, cb / (1f - cs));
        }

        private static float Burn(float cb, float cs)
        {
            if (cb >= 1f) return 1f;
            if (cs <= 0f) return 0f;
            return 1f - Mathf.Min(1f, (1f - cb) / cs);
        }

        private static float SoftLight(float cb, float cs)
        {
            if (cs <= 0.5f)
            {
                return cb - (1f - 2f * cs) * cb * (1f - cb);
            }
            float d = cb <= 0.25f ? ((16f * cb - 12f) * cb + 4f) * cb : Mathf.Sqrt(cb);
            return cb + (2f * cs - 1f) * (d - cb);
        }

        private static float Lum(Color c) { return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b; }

        private static Color SetLum(Color c, float l)
        {
            float d = l - Lum(c);
            return ClipColor(new Color(c.r + d, c.g + d, c.b + d, 1f));
        }

        private static Color ClipColor(Color c)
        {
            float l = Lum(c);
            float n = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            float x = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (n < 0f && l - n > 0f)
            {
                c = new Color(l + (c.r - l) * l / (l - n), l + (c.g - l) * l / (l - n), l + (c.b - l) * l / (l - n), 1f);
            }
            if (x > 1f && x - l > 0f)
            {
                c = new Color(l + (c.r - l) * (1f - l) / (x - l), l + (c.g - l) * (1f - l) / (x - l), l + (c.b - l) * (1f - l) / (x - l), 1f);
            }
            return c;
        }

        private static float Sat(Color c)
        {
            return Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        }

        private static Color SetSat(Color c, float s)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            float range = max - min;
            return new Color(Scale(c.r, min, range, s), Scale(c.g, min, range, s), Scale(c.b, min, range, s), 1f);
        }

        private static float Scale(float v, float min, float range, float s)
        {
            return range > 0f ? (v - min) * s / range : 0f;
        }
    }
}
