using UnityEngine;

/// <summary>
/// Per-texel distribution of hemisphere ray hit distances, 32 byte bins per texel spread evenly over
/// [0, traceReach]. Traced once, then remapped to occlusion for any reach up to traceReach without
/// casting again.
/// </summary>
public class HitDistanceHistogram
{
    /// <summary>Bins per texel.</summary>
    public const int BinCount = 32;

    public readonly int resolution;
    public readonly int sampleCount;
    public readonly float traceReach;
    public readonly bool[] mapped;
    public readonly Vector3[] worldPos;
    public readonly Vector3[] worldNormal;
    public readonly int traceSignature;
    /// <summary>resolution^2 * BinCount hit counts, texel-major.</summary>
    public readonly byte[] bins;

    public HitDistanceHistogram(int resolution, int sampleCount, float traceReach, bool[] mapped,
        Vector3[] worldPos, Vector3[] worldNormal, int traceSignature)
    {
        this.resolution = resolution;
        this.sampleCount = sampleCount;
        this.traceReach = traceReach;
        this.mapped = mapped;
        this.worldPos = worldPos;
        this.worldNormal = worldNormal;
        this.traceSignature = traceSignature;
        bins = new byte[resolution * resolution * BinCount];
    }

    /// <summary>Bin of a hit at the given distance; distances past the reach fall in the last bin.</summary>
    public int BinIndex(float distance)
    {
        if (traceReach <= 0f) return 0;
        int b = (int)(distance / traceReach * BinCount);
        return Mathf.Clamp(b, 0, BinCount - 1);
    }

    /// <summary>Fraction of rays per texel that hit within <paramref name="reach"/> (binary occlusion).</summary>
    public void RemapBinary(float reach, float[] occlusion)
    {
        Remap(reach, 0f, false, occlusion);
    }

    /// <summary>
    /// Occlusion per texel where each hit within <paramref name="reach"/> weighs (1 - d/reach)^power,
    /// d taken at the bin centre, so near hits darken more than far ones.
    /// </summary>
    public void RemapFalloff(float reach, float power, float[] occlusion)
    {
        Remap(reach, Mathf.Max(0.0001f, power), true, occlusion);
    }

    private void Remap(float reach, float power, bool falloff, float[] occlusion)
    {
        if (occlusion == null) return;
        int count = Mathf.Min(occlusion.Length, resolution * resolution);
        float binWidth = traceReach / BinCount;
        float[] weight = new float[BinCount];
        for (int b = 0; b < BinCount; b++)
        {
            float d = (b + 0.5f) * binWidth;
            if (d > reach) weight[b] = 0f;
            else weight[b] = falloff ? Mathf.Pow(1f - d / Mathf.Max(1e-6f, reach), power) : 1f;
        }
        float inv = sampleCount > 0 ? 1f / sampleCount : 0f;
        for (int i = 0; i < count; i++)
        {
            if (mapped != null && i < mapped.Length && !mapped[i])
            {
                occlusion[i] = 0f;
                continue;
            }
            float sum = 0f;
            int o = i * BinCount;
            for (int b = 0; b < BinCount; b++) sum += bins[o + b] * weight[b];
            occlusion[i] = Mathf.Clamp01(sum * inv);
        }
    }

    /// <summary>Rough memory held by this histogram, for cache reporting.</summary>
    public long ApproxBytes()
    {
        long n = bins.LongLength;
        if (mapped != null) n += mapped.LongLength;
        if (worldPos != null) n += worldPos.LongLength * 12;
        if (worldNormal != null) n += worldNormal.LongLength * 12;
        return n;
    }
}
