/// <summary>
/// Reduces a supersampled AO trace to the bake resolution: each output texel averages the mapped texels
/// of its factor x factor block and is mapped when any of them was.
/// </summary>
public static class AOSupersampleDownsample
{
    /// <summary>
    /// Averages <paramref name="src"/> (srcRes²) into <paramref name="dst"/> (dstRes²). False when the sizes
    /// do not match dstRes * factor = srcRes or the arrays are too small.
    /// </summary>
    public static bool Reduce(float[] src, bool[] srcMapped, int srcRes, float[] dst, bool[] dstMapped, int dstRes, int factor)
    {
        if (src == null || srcMapped == null || dst == null || dstMapped == null) return false;
        if (factor < 1 || dstRes * factor != srcRes) return false;
        if (src.Length < srcRes * srcRes || srcMapped.Length < srcRes * srcRes) return false;
        if (dst.Length < dstRes * dstRes || dstMapped.Length < dstRes * dstRes) return false;
        for (int y = 0; y < dstRes; y++)
        {
            for (int x = 0; x < dstRes; x++)
            {
                float sum = 0f;
                int n = 0;
                for (int sy = 0; sy < factor; sy++)
                {
                    int row = (y * factor + sy) * srcRes + x * factor;
                    for (int sx = 0; sx < factor; sx++)
                    {
                        if (!srcMapped[row + sx]) continue;
                        sum += src[row + sx];
                        n++;
                    }
                }
                int o = y * dstRes + x;
                dstMapped[o] = n > 0;
                dst[o] = n > 0 ? sum / n : 0f;
            }
        }
        return true;
    }
}
