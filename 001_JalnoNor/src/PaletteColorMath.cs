using UnityEngine;

/// <summary>
/// Shared color-space math for the palette generators. Inputs and outputs are
/// gamma sRGB with alpha 1; conversions go through linear light where needed.
/// </summary>
public static class PaletteColorMath
{
    public static float SrgbToLinear(float c)
    {
        // Standard sRGB decode: linear segment below 0.04045, 2.4 power curve above. Example: 0.5
        // gives about 0.214.
        return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    public static float LinearToSrgb(float c)
    {
        // Inverse of SrgbToLinear; the breakpoint 0.0031308 is 0.04045 / 12.92.
        return c <= 0.0031308f ? 12.92f * c : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;
    }

    public static Vector3 OklabToLinearRgb(float L, float a, float b)
    {
        float l_ = L + 0.3963377774f * a + 0.2158037573f * b;
        float m_ = L - 0.1055613458f * a - 0.0638541728f * b;
        float s_ = L - 0.0894841775f * a - 1.2914855480f * b;

        // Cubing undoes the cube root taken in ToOklch.
        float l = l_ * l_ * l_;
        float m = m_ * m_ * m_;
        float s = s_ * s_ * s_;

        return new Vector3(
            +4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s,
            -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s,
            -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s);
    }

    private static bool InGamut(Vector3 rgb)
    {
        // Allows 0.0005 of slack so float rounding on colours at the gamut edge does not force a
        // chroma cut.
        return rgb.x >= -0.0005f && rgb.x <= 1.0005f
            && rgb.y >= -0.0005f && rgb.y <= 1.0005f
            && rgb.z >= -0.0005f && rgb.z <= 1.0005f;
    }

    /// <summary>
    /// Build a color at perceptual lightness L, chroma C, hue h (degrees).
    /// Chroma that would drive any channel out of gamut is reduced by bisection
    /// along the chroma axis, so hue and lightness stay fixed.
    /// </summary>
    public static Color Oklch(float L, float C, float h)
    {
        float hr = h * Mathf.Deg2Rad;
        float a = Mathf.Cos(hr);
        float b = Mathf.Sin(hr);

        Vector3 rgb = OklabToLinearRgb(L, a * C, b * C);

        if (!InGamut(rgb))
        {
            float lo = 0f;
            float hi = C;
            // 18 halvings narrow the chroma interval to C / 2^18; lo always stays in gamut, since
            // chroma 0 is grey.
            for (int i = 0; i < 18; i++)
            {
                float mid = (lo + hi) * 0.5f;
                rgb = OklabToLinearRgb(L, a * mid, b * mid);
                if (InGamut(rgb)) lo = mid;
                else hi = mid;
            }
            // Recomputes at lo because the last mid tried may have been out of gamut.
            rgb = OklabToLinearRgb(L, a * lo, b * lo);
        }

        // Clamp covers the 0.0005 slack and out-of-range L, where even zero chroma fails.
        return new Color(
            LinearToSrgb(Mathf.Clamp01(rgb.x)),
            LinearToSrgb(Mathf.Clamp01(rgb.y)),
            LinearToSrgb(Mathf.Clamp01(rgb.z)),
            1f);
    }

    public static Vector3 ToOklch(Color c)
    {
        float r = SrgbToLinear(c.r);
        float g = SrgbToLinear(c.g);
        float b = SrgbToLinear(c.b);

        // Cbrt keeps the sign, since Mathf.Pow on a negative base with a fractional exponent gives
        // NaN.
        float l_ = Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
        float m_ = Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
        float s_ = Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);

        float L = 0.2104542553f * l_ + 0.7936177850f * m_ - 0.0040720468f * s_;
        float A = 1.9779984951f * l_ - 2.4285922050f * m_ + 0.4505937099f * s_;
        float B = 0.0259040371f * l_ + 0.7827717662f * m_ - 0.8086757660f * s_;

        float C = Mathf.Sqrt(A * A + B * B);
        float H = Mathf.Atan2(B, A) * Mathf.Rad2Deg;
        // Atan2 returns -180..180; this maps it to 0..360. Hue is meaningless when C is near zero.
        return new Vector3(L, C, (H + 360f) % 360f);
    }

    private static float Cbrt(float v)
    {
        return v < 0f ? -Mathf.Pow(-v, 1f / 3f) : Mathf.Pow(v, 1f / 3f);
    }

    /// <summary>
    /// Approximate color of a blackbody at the given temperature in kelvin.
    /// </summary>
    public static Color Blackbody(float kelvin)
    {
        float t = kelvin / 100f;
        float r, g, b;

        // Valid roughly for 1000-40000 K. At t 19 or below blue is zero, which also avoids the log
        // of t - 10 going non-positive.
        if (t <= 66f)
        {
            r = 255f;
            g = 99.4708025861f * Mathf.Log(t) - 161.1195681661f;
            b = t <= 19f ? 0f : 138.5177312231f * Mathf.Log(t - 10f) - 305.0447927307f;
        }
        else
        {
            // t > 66 keeps t - 60 positive for the negative exponents.
            r = 329.698727446f * Mathf.Pow(t - 60f, -0.1332047592f);
            g = 288.1221695283f * Mathf.Pow(t - 60f, -0.0755148492f);
            b = 255f;
        }

        return new Color(
            Mathf.Clamp(r, 0f, 255f) / 255f,
            Mathf.Clamp(g, 0f, 255f) / 255f,
            Mathf.Clamp(b, 0f, 255f) / 255f,
            1f);
    }

    /// <summary>
    /// Piecewise-linear visible-light approximation. Outside 380-780 nm every
    /// channel is zero.
    /// </summary>
    public static Vector3 WavelengthToRgb(float w)
    {
        float r = 0f, g = 0f, b = 0f;

        // Above 780 nm every branch misses and falloff stays 1, so the result is zero too.
        if (w < 380f) return Vector3.zero;

        if (w >= 380f && w < 440f) { r = -(w - 440f) / 60f; b = 1f; }
        else if (w < 490f) { g = (w - 440f) / 50f; b = 1f; }
        else if (w < 510f) { g = 1f; b = -(w - 510f) / 20f; }
        else if (w < 580f) { r = (w - 510f) / 70f; g = 1f; }
        else if (w < 645f) { r = 1f; g = -(w - 645f) / 65f; }
        else if (w <= 780f) { r = 1f; }

        // Intensity falls off at the edges of the visible range.
        float falloff = 1f;
        // Example: 400 nm gives 0.3 + 0.7 * 0.5 = 0.65.
        if (w >= 380f && w < 420f) falloff = 0.3f + 0.7f * (w - 380f) / 40f;
        else if (w > 700f && w <= 780f) falloff = 0.3f + 0.7f * (780f - w) / 80f;

        return new Vector3(r * falloff, g * falloff, b * falloff);
    }

    public enum CvdType { Deuteranopia, Protanopia, Tritanopia }

    // Full-severity simulation matrices, linear light. Rows sum to ~1 so
    // achromatic colors stay achromatic.
    private static readonly float[] Deuteranopia = { 0.367322f, 0.860646f, -0.227968f, 0.280085f, 0.672501f, 0.047413f, -0.011820f, 0.042940f, 0.968881f };
    private static readonly float[] Protanopia   = { 0.152286f, 1.052583f, -0.204868f, 0.114503f, 0.786281f, 0.099216f, -0.003882f, -0.048116f, 1.051998f };
    private static readonly float[] Tritanopia   = { 1.255528f, -0.076749f, -0.178779f, -0.078411f, 0.930809f, 0.147602f, 0.004733f, 0.691367f, 0.303900f };

    /// <summary>
    /// How this color appears to someone with the given color-vision deficiency.
    /// The matrices are applied in linear light.
    /// </summary>
    public static Color SimulateCvd(Color c, CvdType type)
    {
        // Any value other than the two checked, including Tritanopia, uses the tritanopia matrix.
        float[] m = type == CvdType.Protanopia ? Protanopia
                  : type == CvdType.Deuteranopia ? Deuteranopia
                  : Tritanopia;

        float r = SrgbToLinear(c.r);
        float g = SrgbToLinear(c.g);
        float b = SrgbToLinear(c.b);

        float ro = m[0] * r + m[1] * g + m[2] * b;
        float go = m[3] * r + m[4] * g + m[5] * b;
        float bo = m[6] * r + m[7] * g + m[8] * b;

        return new Color(
            LinearToSrgb(Mathf.Clamp01(ro)),
            LinearToSrgb(Mathf.Clamp01(go)),
            LinearToSrgb(Mathf.Clamp01(bo)),
            1f);
    }

    /// <summary>
    /// Perceptual distance between two colors, measured as Euclidean distance
    /// in Oklab.
    /// </summary>
    public static float OklabDistance(Color a, Color b)
    {
        // Goes through polar LCh and converts back, because ToOklch returns only the polar form.
        Vector3 la = ToOklch(a);
        Vector3 lb = ToOklch(b);

        float ha = la.z * Mathf.Deg2Rad;
        float hb = lb.z * Mathf.Deg2Rad;

        float dL = la.x - lb.x;
        float da = la.y * Mathf.Cos(ha) - lb.y * Mathf.Cos(hb);
        float db = la.y * Mathf.Sin(ha) - lb.y * Mathf.Sin(hb);

        return Mathf.Sqrt(dL * dL + da * da + db * db);
    }

    public static string ToHex(Color c)
    {
        int r = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
        int g = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
        int b = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
        return "#" + r.ToString("x2") + g.ToString("x2") + b.ToString("x2");
    }

    /// <summary>
    /// Interpolate two hues along the shorter arc, in degrees.
    /// </summary>
    public static float MixHue(float a, float b, float t)
    {
        // Signed difference in -180..180. Example: a 350, b 10 gives d = 20, so t 0.5 gives 0.
        float d = (b - a + 540f) % 360f - 180f;
        return ((a + d * t) + 360f) % 360f;
    }
}
