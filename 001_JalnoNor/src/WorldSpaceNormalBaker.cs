/*
 * Fills the output texels from the rasterizer's per-texel world normals, encoding each normalised
 * normal as colour and marking it written. Unmapped texels get flat grey with zero alpha and stay
 * unwritten. The routine finishes in one step.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes the world-space normal map of the low-poly: each mapped texel stores its interpolated world
/// normal as RGB = n * 0.5 + 0.5 (linear data).
/// </summary>
public class WorldSpaceNormalBaker : MeshMapBaker
{
    [Tooltip("Store Z in green and Y in blue (Z-up tools).")]
    public bool swapYZ;

    public override string MapName => "World Space Normal";
    public override bool LinearTexture => true;

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result)
    {
        bool[] mapped = rasterizer.texelMapped;
        Vector3[] nrm = rasterizer.texelWorldNormal;
        int n = 0;
        for (int i = 0; i < res * res; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0.5f, 0.5f, 0.5f, 0f);
                continue;
            }
            // A zero-length normal falls back to straight up, which encodes as (0.5, 1, 0.5)
            // without the swap.
            Vector3 v = nrm[i].sqrMagnitude > 1e-12f ? nrm[i].normalized : Vector3.up;
            if (swapYZ) v = new Vector3(v.x, v.z, v.y);
            pixels[i] = new Color(v.x * 0.5f + 0.5f, v.y * 0.5f + 0.5f, v.z * 0.5f + 0.5f, 1f);
            written[i] = true;
            n++;
        }
        onProgress(1f, "writing normals");
        // The bake succeeds only if at least one texel was mapped.
        result(n > 0);
        yield break;
    }
}
