using UnityEngine;

// CIE Lab and the CIEDE2000 colour-difference formula, used to rank paints by how close
// they are to a sampled colour.
//
// The plain DeltaE2000 overload uses kL=kC=kH=1; MatchScore applies the weights and the
// chroma-gap penalty from PaintMatchTuning.

public static class PaintColorMatch
{
    // sRGB (0..1, UnityEngine.Color channels) -> CIE Lab, D65 illuminant.
    //
    // XYZ is in Y=1 scale; the D65 white point is the conventional Xn=0.95047, Yn=1, Zn=1.08883.
    public static void RgbToLab(Color c, out float L, out float A, out float B)
    {
        // sRGB -> linear RGB (not gamma 2.2 -- the sRGB transfer function has a linear toe).
        float r = Linear(c.r);
        float g = Linear(c.g);
        float b = Linear(c.b);

        // Linear RGB -> XYZ (Y is relative luminance, which is what makes the L channel meaningful).
        float x = r * 0.4124564f + g * 0.3575761f + b * 0.1804375f;
        float y = r * 0.2126729f + g * 0.7151522f + b * 0.0721750f;
        float z = r * 0.0193339f + g * 0.1191920f + b * 0.9503041f;

        // XYZ -> Lab against the D65 white point.
        float fx = LabF(x / 0.95047f);
        // Dividing by Yn=1 is kept so the three lines read the same; fy is also what L depends on.
        float fy = LabF(y / 1.0f);
        float fz = LabF(z / 1.08883f);

        // L spans 0..100 for in-gamut input: white gives fy=1 and L=116-16=100, black gives
        // fy=16/116 and L=0.
        L = 116.0f * fy - 16.0f;
        A = 500.0f * (fx - fy);
        B = 200.0f * (fy - fz);
    }

    // Inverse of the sRGB transfer function. Straight from the sRGB spec:
    //   u <= 0.04045 ? u / 12.92 : ((u + 0.055) / 1.055) ^ 2.4
    static float Linear(float u)
    {
        // The 0.04045 split and the 12.92 slope meet the power curve, so linear values run
        // continuously from 0 to 1.
        if (u <= 0.04045f) return u / 12.92f;
        return Mathf.Pow((u + 0.055f) / 1.055f, 2.4f);
    }

    // CIE f function: cube root, with the linear segment (7.787t + 16/116) near zero.
    static float LabF(float t)
    {
        // Below the 0.008856 threshold the cube root is too steep near zero; the linear segment
        // avoids it and still returns 16/116 at t=0, so black maps to L=0.
        if (t > 0.008856f) return Mathf.Pow(t, 1f / 3f);
        return 7.787f * t + 16f / 116f;
    }

    // CIEDE2000 colour-difference between two Lab colours with unit weights.
    //
    // Angles are in degrees throughout.
    public static float DeltaE2000(float L1, float a1, float b1, float L2, float a2, float b2)
    {
        return DeltaE2000(L1, a1, b1, L2, a2, b2, 1f, 1f, 1f);
    }

    /// <summary>
    /// kL, kC and kH divide their terms, so a weight above 1 makes that component count less. A
    /// weight of 0 divides by zero.
    /// </summary>
    public static float DeltaE2000(float L1, float a1, float b1, float L2, float a2, float b2, float kL, float kC, float kH)
    {
        // Step 1: chroma, and the chroma-mean a' rescaling.
        float C1 = Mathf.Sqrt(a1 * a1 + b1 * b1);
        float C2 = Mathf.Sqrt(a2 * a2 + b2 * b2);
        float Cbar = (C1 + C2) * 0.5f;
        // 6103515625 is 25^7. G falls from 0.5 for grey (Cbar=0) towards 0 for saturated colours;
        // at Cbar=25 it is 0.5*(1-sqrt(0.5)), about 0.146.
        float Cbar7 = Mathf.Pow(Cbar, 7f);

        // G stretches a' outward in proportion to how grey the colour is. It is what lets two
        // near-neutral colours of different chroma still get a sensibly small distance.
        float G = 0.5f * (1f - Mathf.Sqrt(Cbar7 / (Cbar7 + 6103515625.0f))); // 25^7

        float a1p = a1 * (1f + G);
        float a2p = a2 * (1f + G);
        float C1p = Mathf.Sqrt(a1p * a1p + b1 * b1);
        float C2p = Mathf.Sqrt(a2p * a2p + b2 * b2);

        // Hue angles in degrees, wrapped to 0..360.
        float h1p = Mathf.Atan2(b1, a1p) * Mathf.Rad2Deg;
        if (h1p < 0f) h1p += 360f;
        float h2p = Mathf.Atan2(b2, a2p) * Mathf.Rad2Deg;
        if (h2p < 0f) h2p += 360f;

        float dLp = L2 - L1;
        float dCp = C2p - C1p;

        // Hue difference: zero when either colour is achromatic, otherwise the raw difference
        // wrapped into (-180, 180].
        float dhp;
        // An exact float zero test, so only truly zero chroma counts as achromatic here.
        if (C1p * C2p == 0f)
        {
            dhp = 0f;
        }
        else
        {
            dhp = h2p - h1p;
            if (dhp > 180f) dhp -= 360f;
            else if (dhp < -180f) dhp += 360f;
        }
        // dHp is the chord length on the hue circle, not the angle: dhp=60 with C1p=C2p=10 gives
        // 2*10*sin(30°)=10.
        float dHp = 2f * Mathf.Sqrt(C1p * C2p) * Mathf.Sin(dhp * 0.5f * Mathf.Deg2Rad);

        // Bar-L, Bar-C, and Bar-h' on the primed coordinates.
        float LpMean = (L1 + L2) * 0.5f;
        float CpMean = (C1p + C2p) * 0.5f;

        // Mean hue is the circular mean of h1p and h2p. When either colour is achromatic the sum
        // is taken directly; otherwise, if the hues straddle the red axis (differ by more than 180)
        // we have to shift by 180 to average across the gap rather than the short way round.
        float hpMean;
        if (C1p * C2p == 0f)
        {
            // This is the sum, not the mean, because one hue is 0 for a grey colour; the non-zero
            // hue then passes through as the mean.
            hpMean = h1p + h2p;
        }
        else
        {
            hpMean = (h1p + h2p) * 0.5f;
            // Example: hues 350 and 10 give a mean of 180 and a gap over 180, so the mean becomes
            // 0, the red side.
            if (Mathf.Abs(h1p - h2p) > 180f)
            {
                if (hpMean < 180f) hpMean += 180f;
                else hpMean -= 180f;
            }
        }

        // T: the hue deviation function, four cosine terms capturing the perceptual
        // non-uniformity of hue.
        float T = 1f
            - 0.17f * Mathf.Cos((hpMean - 30f) * Mathf.Deg2Rad)
            + 0.24f * Mathf.Cos(2f * hpMean * Mathf.Deg2Rad)
            + 0.32f * Mathf.Cos((3f * hpMean + 6f) * Mathf.Deg2Rad)
            - 0.20f * Mathf.Cos((4f * hpMean - 63f) * Mathf.Deg2Rad);

        // S_L: lightness weighting. Centred on middle grey, so it boosts lightness differences that
        // land near L=50 where the eye is most sensitive, and flattens towards black and white.
        float dLc = LpMean - 50f;
        // At L=50, SL=1; at LpMean=0, dLc²=2500 and SL is about 1+0.015*2500/50.2, roughly 1.75,
        // so the same dL counts less there.
        float SL = 1f + 0.015f * (dLc * dLc) / Mathf.Sqrt(20f + dLc * dLc);

        float SC = 1f + 0.045f * CpMean;
        float SH = 1f + 0.015f * CpMean * T;

        // R_T: the rotation term for the blue region (hue ~275 deg).
        // R_T = -sin(2 * dTheta) * R_C; dTheta is a Gaussian in hue and R_C the seventh-power
        // chroma form.
        float dTheta = 30f * Mathf.Exp(-(((hpMean - 275f) / 25f) * ((hpMean - 275f) / 25f)));
        float CpMean7 = Mathf.Pow(CpMean, 7f);
        // RC approaches 2 for vivid colours and 0 for grey, so the blue rotation term only matters
        // when both colours are saturated.
        float RC = 2f * Mathf.Sqrt(CpMean7 / (CpMean7 + 6103515625.0f));
        float RT = -RC * Mathf.Sin(2f * dTheta * Mathf.Deg2Rad);

        float lightness = dLp / (kL * SL);
        float chroma = dCp / (kC * SC);
        float hue = dHp / (kH * SH);

        // RT multiplies the chroma and hue terms, so it only changes the result when both are
        // non-zero.
        return Mathf.Sqrt(lightness * lightness + chroma * chroma + hue * hue + RT * chroma * hue);
    }

    // Weighted CIEDE2000 plus a linear penalty on the chroma gap, both from PaintMatchTuning.
    public static float MatchScore(float L1, float a1, float b1, float L2, float a2, float b2)
    {
        // The tuned weights come from PaintMatchTuning, which is mutable static, so scores change
        // if those fields are edited at runtime.
        float de = DeltaE2000(L1, a1, b1, L2, a2, b2,
            PaintMatchTuning.LightnessWeight, PaintMatchTuning.ChromaWeight, PaintMatchTuning.HueWeight);
        float C1 = Mathf.Sqrt(a1 * a1 + b1 * b1);
        float C2 = Mathf.Sqrt(a2 * a2 + b2 * b2);
        // The gap uses raw a*b* chroma, not the primed C' from DeltaE2000. Example: C 5 vs 45 with
        // penalty 0.25 adds 10.
        return de + PaintMatchTuning.ChromaGapPenalty * Mathf.Abs(C1 - C2);
    }
}
