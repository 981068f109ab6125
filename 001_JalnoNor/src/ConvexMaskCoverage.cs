/// <summary>How much of a baked map the convex-edge mask covers.</summary>
public static class ConvexMaskCoverage
{
    /// <summary>Fraction of mapped texels whose mask value is above threshold (0 when nothing is mapped).</summary>
    public static float BandedFraction(float[] mask, bool[] mapped, float threshold)
    {
        if (mask == null || mapped == null) return 0f;
        int total = 0, banded = 0;
        int n = System.Math.Min(mask.Length, mapped.Length);
        for (int i = 0; i < n; i++)
        {
            if (!mapped[i]) continue;
            total++;
            if (mask[i] > threshold) banded++;
        }
        return total > 0 ? banded / (float)total : 0f;
    }
}
