/*
 * For each visible, initialized paint manager with a bakeable posed mesh, BakeNoise looks up the
 * imported normal map for that renderer and submesh and passes it to Compose. Compose rasterizes
 * the mesh and repacks the map to the same square resolution, so index i in the map and in the
 * rasterizer's mapped mask name the same texel. It then scores each mapped texel, pads the result
 * across seams and returns a texture, which BakeNoise writes over the active layer for that
 * manager's index and then destroys. The rasterizer is shared state: its inputs are set before
 * Rasterize, and its mask is read after it.
 */
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes per-texel normal-map noise onto the active layer.
///
/// Metric: per mapped texel, the angle between its unit normal and the average of its
/// valid mapped 3x3 neighbors' unit normals, colored through NormalNoiseRamp.
///
/// Texels that cannot be judged (no normal map, undecodable normal, no valid neighbor,
/// off-seam) are white.
/// </summary>
public class NormalNoiseDiagnosisBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ImportedPbrMapCapture pbrCapture;
    public MeshBakeRasterizer rasterizer;

    [Tooltip("Survey/diagnosis resolution ceiling; clamped down to the normal map")]
    public int maxResolution = 2048;

    [Tooltip("Neighbor angle the noise report counts above")]
    public float reportDegrees = 3f;

    [Tooltip("Super-pad pixels copied along the seam after fill. 0 disables (ablation).")]
    public int seamPadPixels = 4;

    /// <summary>
    /// lastMappedTexels counts every mapped texel, lastComparedTexels only those with a decodable
    /// normal and at least one valid neighbor, and lastNoisyTexels those compared at or above
    /// reportDegrees; lastWorstDegrees keeps the largest angle seen. All are totals over every
    /// submesh of the latest call.
    /// </summary>
    public int lastMappedTexels;
    public int lastComparedTexels;
    public int lastNoisyTexels;
    public float lastWorstDegrees;
    public int lastBakedSubmeshes;
    public int lastNoMapSubmeshes;
    public int lastShrunkSubmeshes; // source normal map shrunk to maxResolution

    public bool BakeNoise()
    {
        lastMappedTexels = 0;
        lastComparedTexels = 0;
        lastNoisyTexels = 0;
        lastWorstDegrees = 0f;
        lastBakedSubmeshes = 0;
        lastNoMapSubmeshes = 0;
        lastShrunkSubmeshes = 0;
        // A missing reference or no active layer returns false with no layer written and every
        // counter left at zero.
        if (paintEngine == null || layerManager == null || rasterizer == null) return false;
        if (paintEngine.activePaintManagers == null) return false;

        int layerIndex = layerManager.GetActiveLayerIndex();
        if (layerIndex < 0) return false;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null || !MeshBakeRasterizer.IsBakeableMesh(mesh)) continue;

            Renderer rend = pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
            // Keeps the index inside [0, subMeshCount-1]; for example, SubMesh 5 on a 3-submesh
            // mesh looks up submesh 2, and a mesh reporting 0 submeshes uses 0.
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            ImportedPbrMapSet maps = pbrCapture != null ? pbrCapture.Lookup(rend, submesh) : null;
            Texture normalMap = maps != null ? maps.normalMap : null;
            // A submesh without a map is still baked, because Compose returns an all-white image
            // for it, so it counts in both lastNoMapSubmeshes and lastBakedSubmeshes.
            if (normalMap == null) lastNoMapSubmeshes++;

            var diag = Compose(mesh, pm.gameObject.transform, submesh, normalMap);
            if (diag == null) continue;

            layerManager.OverwriteLayerWithImage(layerIndex, diag, i);
            Destroy(diag);
            lastBakedSubmeshes++;
        }

        // True when at least one layer overwrite happened.
        return lastBakedSubmeshes > 0;
    }

    private Texture2D Compose(Mesh mesh, Transform meshTransform, int submesh, Texture normalMap)
    {
        // No rasterization happens here, so no texel counter moves for a submesh without a map.
        if (normalMap == null)
        {
            var blank0 = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var white0 = new Color[32 * 32];
            for (int p = 0; p < white0.Length; p++) white0[p] = Color.white;
            blank0.SetPixels(white0);
            blank0.Apply(false);
            return blank0;
        }

        // Example: a 4096x2048 map with maxResolution 2048 gives nativeSize 4096 and res 2048, and
        // counts as shrunk; a 16x16 map is raised to nativeSize 32 and gives res 32.
        int nativeSize = Mathf.Max(32, Mathf.Max(normalMap.width, normalMap.height));
        int res = Mathf.Min(maxResolution, nativeSize);
        if (nativeSize > res) lastShrunkSubmeshes++;
        // Clears the override inputs and sets the resolution before Rasterize, so that texelMapped
        // is laid out as res*res and matches the repacked map below.
        rasterizer.overrideNormals = null;
        rasterizer.overrideVertexScalar = null;
        rasterizer.resolution = res;
        if (!rasterizer.Rasterize(mesh, meshTransform, submesh)) return null;

        // A null repack skips this submesh, so its layer keeps its old content.
        var srcTex = PbrMapRepacker.BuildFromMap(normalMap, JalnoNor.PBR.PaintChannel.Normal, res, res, 1f);
        if (srcTex == null) return null;
        var map = srcTex.GetPixels();
        Destroy(srcTex);

        int n = res * res;
        var tm = rasterizer.texelMapped;
        var dec = new Vector3[n];
        var valid = new bool[n];
        for (int i = 0; i < n; i++)
        {
            if (!tm[i]) continue;
            var c = map[i];
            // Each channel maps from [0,1] to [-1,1], so (0.5, 0.5, 1) decodes to (0, 0, 1). A
            // near-zero vector stays invalid; every other vector is made unit length, so only its
            // direction is compared.
            var dn = new Vector3(c.r * 2 - 1, c.g * 2 - 1, c.b * 2 - 1);
            float len = dn.magnitude;
            if (len < 1e-5f) continue;
            dec[i] = dn / len;
            valid[i] = true;
        }

        var pix = new Color[n];
        var floorWhite = Color.white;
        for (int y = 0; y < res; y++)
        {
            int row = y * res;
            for (int x = 0; x < res; x++)
            {
                int i = row + x;
                if (!tm[i]) continue; // floor resolved after dilation
                lastMappedTexels++;
                if (!valid[i])
                {
                    pix[i] = floorWhite; // undecodable: no judgment
                    continue;
                }
                Vector3 sum = Vector3.zero;
                int cnt = 0;
                // The window is clamped at the borders, so a corner texel reads a 2x2 block with
                // at most 3 neighbors instead of 8. Neighbors are picked by texture adjacency
                // only; any mapped, valid texel counts, whatever chart it belongs to.
                int x0 = x > 0 ? x - 1 : x, x1 = x < res - 1 ? x + 1 : x;
                int y0 = y > 0 ? y - 1 : y, y1 = y < res - 1 ? y + 1 : y;
                for (int yy = y0; yy <= y1; yy++)
                {
                    int yrow = yy * res;
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        int j = yrow + xx;
                        if (j == i || !tm[j] || !valid[j]) continue;
                        sum += dec[j];
                        cnt++;
                    }
                }
                if (cnt == 0)
                {
                    pix[i] = floorWhite;
                    continue;
                }
                lastComparedTexels++;
                // The mean of the neighbors is left unnormalized because Vector3.Angle depends
                // only on direction. With reportDegrees 3, an angle of 5 counts as noisy and is
                // colored through NormalNoiseRamp.
                float ang = Vector3.Angle(dec[i], sum / cnt);
                if (ang >= reportDegrees) lastNoisyTexels++;
                if (ang > lastWorstDegrees) lastWorstDegrees = ang;
                pix[i] = NormalNoiseRamp.Evaluate(ang);
            }
        }

        // hit starts as a copy of the mapped mask, so Dilate can extend it without changing
        // rasterizer.texelMapped. Texels still not hit are set to white, because the default Color
        // in pix is transparent black. With padding off, only the unmapped texels are set to
        // white.
        if (seamPadPixels > 0)
        {
            var hit = (bool[])tm.Clone();
            AOSeamDilator.Dilate(pix, hit, res, res, seamPadPixels, true);
            for (int i = 0; i < n; i++) if (!hit[i]) pix[i] = floorWhite;
        }
        else
        {
            for (int i = 0; i < n; i++) if (!tm[i]) pix[i] = floorWhite;
        }

        var result = new Texture2D(res, res, TextureFormat.RGBA32, false);
        result.SetPixels(pix);
        result.Apply(false);
        return result;
    }
}
