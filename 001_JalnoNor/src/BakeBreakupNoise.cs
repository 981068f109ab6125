using UnityEngine;

/// <summary>
/// Break-up noise for the mask bakers (AO, edge wear, grime, sandpaper): a seeded 3-D fractal value noise
/// over mesh-local space, sized relative to the model, that scales a baked mask per texel so it looks
/// patchy rather than uniform.
/// </summary>
public class BakeBreakupNoise : MonoBehaviour
{
    [Tooltip("Apply the break-up to the bakes.")]
    public bool useBreakup;

    [Tooltip("How strongly the noise cuts into the mask (0 = none, 1 = down to black).")]
    [Range(0f, 1f)] public float amount = 0.7f;

    [Tooltip("Grain: 0 = large blotches, 1 = fine speckle.")]
    [Range(0f, 1f)] public float grainScale = 0.5f;

    [Tooltip("Contrast of the noise around mid grey.")]
    public float contrast = 1.5f;

    [Tooltip("Seed of the pattern (0..1000).")]
    public float seed = 17f;

    /// <summary>
    /// Mask multiplier in 0..1 at <paramref name="pos"/>; <paramref name="modelDiag"/> is the bounds diagonal
    /// in the same space, which sets the feature size.
    /// </summary>
    public float SampleMultiplier(Vector3 pos, float modelDiag)
    {
        if (!useBreakup || amount <= 0f) return 1f;
        float feature = Mathf.Max(1e-6f, modelDiag) * Mathf.Lerp(0.25f, 0.01f, Mathf.Clamp01(grainScale));
        Vector3 p = pos / feature + new Vector3(seed * 1.37f, seed * 0.71f, seed * 2.13f);
        float n = 0f, norm = 0f, w = 1f;
        for (int o = 0; o < 4; o++)
        {
            n += ValueNoise(p) * w;
            norm += w;
            w *= 0.5f;
            p *= 2.03f;
        }
        n /= norm;
        n = Mathf.Clamp01((n - 0.5f) * Mathf.Max(0f, contrast) + 0.5f);
        return Mathf.Lerp(1f, n, Mathf.Clamp01(amount));
    }

    static float ValueNoise(Vector3 p)
    {
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
        float fx = Smooth(p.x - x), fy = Smooth(p.y - y), fz = Smooth(p.z - z);
        float a = Mathf.Lerp(Hash(x, y, z), Hash(x + 1, y, z), fx);
        float b = Mathf.Lerp(Hash(x, y + 1, z), Hash(x + 1, y + 1, z), fx);
        float c = Mathf.Lerp(Hash(x, y, z + 1), Hash(x + 1, y, z + 1), fx);
        float d = Mathf.Lerp(Hash(x, y + 1, z + 1), Hash(x + 1, y + 1, z + 1), fx);
        return Mathf.Lerp(Mathf.Lerp(a, b, fy), Mathf.Lerp(c, d, fy), fz);
    }

    static float Smooth(float t)
    {
        return t * t * (3f - 2f * t);
    }

    static float Hash(int x, int y, int z)
    {
        unchecked
        {
            uint h = (uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u ^ (uint)z * 0xcb1ab31fu;
            h ^= h >> 13;
            h *= 0x5bd1e995u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777215f;
        }
    }
}
