using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;

/// <summary>
/// Per-texel curvature for every active paintable submesh, computed on the CPU.
/// The submesh is rasterized into per-texel world positions and normals
/// (MeshBakeRasterizer), and a texel adjacency graph is built. For each texel the
/// turn of the normal across its neighbours is measured, then blurred over
/// several passes. Results are cached per paint manager and dropped when the
/// paint is cleared.
/// </summary>
public class CurvatureBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public MeshBakeRasterizer rasterizer;
    public LayerManager layerManager;
    /// <summary>
    /// Optional hard height override. Leave at 0 and the height is read
    /// from the imported model instead; a model with no measured height uses
    /// the reference height. Set >0 to force a height.
    /// </summary>
    public float modelHeightOverride = 0f;

    private void Start()
    {
        if (paintEngine != null)
            paintEngine.OnPaintCleared += HandlePaintCleared;
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        cache.Clear();
    }

    /// <summary>
    /// Any clear drops every cached map, not only the cleared manager's.
    /// </summary>
    private void HandlePaintCleared()
    {
        cache.Clear();
    }

    /// <summary>The height actually used for scaling: user override if set,
    /// else the imported model's measured height, else the reference.</summary>
    public float EffectiveModelHeight()
    {
        if (modelHeightOverride > 0f) return modelHeightOverride;
        // A missing AppManager counts as an unmeasured height.
        float h = appManager != null ? appManager.importedModelHeight : 0f;
        return h > 0f ? h : referenceModelHeight;
    }

    /// <summary>True when the measured model height is in use (no override set).</summary>
    public bool ModelHeightIsAuto()
    {
        return modelHeightOverride <= 0f && appManager != null && appManager.importedModelHeight > 0f;
    }

    /// <summary>True when NEITHER an override nor a measured model height is
    /// available - the reference height stands in.</summary>
    public bool ModelHeightIsUnknown()
    {
        return modelHeightOverride <= 0f
            && (appManager == null || appManager.importedModelHeight <= 0f);
    }

    /// <summary>
    /// Size-to-model factor: referenceModelHeight / modelHeight, so a model
    /// that is half as tall gets a curvature stride twice as long.
    /// 1.0 when scaling is OFF or when a height is <= 1e-6. Clamped to
    /// [minModelSizeFactor, maxModelSizeFactor].
    /// </summary>
    public float ModelSizeFactor()
    {
        if (!scaleWindowWithModelSize) return 1f;
        float h = EffectiveModelHeight();
        if (h <= 1e-6f || referenceModelHeight <= 1e-6f) return 1f;
        // Example: reference 1 with a 0.5 tall model gives 2; a 0.05 tall model would give 20 and
        // is clamped to 8.
        return Mathf.Clamp(referenceModelHeight / h, minModelSizeFactor, maxModelSizeFactor);
    }

    public int StrideFor(int res, int total)
    {
        // Resolution scaling and model-size scaling multiply.
        float factor = 1f;
        if (scaleWindowWithResolution)
            factor *= TexelAdjacencyBuilder.StrideForResolution(res, curvatureReferenceResolution);
        factor *= ModelSizeFactor();
        // Example: a resolution factor of 2 times a size factor of 1.5 rounds to 3; ClampStride
        // then bounds it against the texel count.
        return TexelAdjacencyBuilder.ClampStride(Mathf.RoundToInt(factor), total);
    }

    /// <summary>
    /// A cached curvature map is only trusted while this matches. It carries
    /// the model size, so a different-sized model does not reuse a map built
    /// for another.
    /// </summary>
    public int SettingsSignature()
    {
        // Quantized to thousandths so tiny float noise in the factor does not change the
        // signature; 0.125 becomes 125.
        int sizeQ = Mathf.RoundToInt(ModelSizeFactor() * 1000f);
        // Any change to these settings changes the signature, so cached maps go stale without the
        // cache being cleared and are rebuilt on the next bake.
        return ((((((unchecked(17 * 31) + curvatureResolution) * 31 + blurPasses) * 31
            + Mathf.RoundToInt(referencePercentile * 1000f)) * 31
            + curvatureReferenceResolution) * 31 + (scaleWindowWithResolution ? 1 : 0)) * 31
            + (scaleWindowWithModelSize ? 1 : 0)) * 31 + sizeQ;
    }
    public float referenceModelHeight = 1f;
    public float minModelSizeFactor = 0.125f;
    public float maxModelSizeFactor = 8f;

    public int curvatureResolution = 512;
    public int blurPasses = 4;
    public int curvatureReferenceResolution = 512;

    public bool scaleWindowWithResolution = true;
    public bool scaleWindowWithModelSize = true;

    public float referencePercentile = 0.98f;

    private readonly Dictionary<PaintManager, CurvatureData> cache = new Dictionary<PaintManager, CurvatureData>();

    public bool HasFreshCurvature(PaintManager pm)
    {
        CurvatureData data;
        // A stale entry stays in the dictionary until this manager is baked again.
        return pm != null && cache.TryGetValue(pm, out data) && data != null && data.signature == SettingsSignature();
    }

    public CurvatureData GetCurvature(PaintManager pm)
    {
        CurvatureData data;
        if (pm == null || !cache.TryGetValue(pm, out data) || data == null) return null;
        if (data.signature != SettingsSignature()) return null;
        return data;
    }

    public int PendingCount()
    {
        int pending = 0;
        if (paintEngine == null) return 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            // These skips must match BakeNextPending so the count equals what the bake loop will
            // still try. The index i is the positional submesh index passed to the layer manager.
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (!HasFreshCurvature(pm)) pending++;
        }
        return pending;
    }

    /// <summary>Bakes the first visible submesh whose curvature is missing or stale.
    /// Returns true if one was attempted.</summary>
    public bool BakeNextPending()
    {
        if (paintEngine == null || rasterizer == null) return false;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (!HasFreshCurvature(pm))
            {
                // Returns true even when BuildCurvature fails and caches nothing, so the same
                // manager stays first in line on the next call.
                BuildCurvature(pm);
                return true;
            }
        }
        return false;
    }

    public void BakeAll()
    {
        // A submesh that fails to rasterize stays pending; the ones after it are still baked.
        if (paintEngine == null || rasterizer == null) return;
        // Each visible stale submesh is attempted once.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (!HasFreshCurvature(pm)) BuildCurvature(pm);
        }
    }

    public void BuildCurvature(PaintManager pm)
    {
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null) return;
        Transform xform = pm.gameObject.transform;
        // Keeps the index inside the mesh's submeshes; a mesh with no submeshes uses 0.
        int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        // Set before Rasterize so the rasterized arrays match the res used below.
        rasterizer.resolution = curvatureResolution;
        if (!rasterizer.Rasterize(mesh, xform, submesh)) return;

        int res = curvatureResolution;
        int total = res * res;
        CurvatureData data = new CurvatureData();
        data.resolution = res;
        data.signature = SettingsSignature();
        data.xform = xform;
        // Cloned so the cache owns its arrays; the rasterizer is run again for other submeshes.
        data.mapped = (bool[])rasterizer.texelMapped.Clone();
        data.worldNormal = (Vector3[])rasterizer.texelWorldNormal.Clone();
        Vector3[] worldPos = (Vector3[])rasterizer.texelWorldPos.Clone();

        float[] raw;
        int[] neighbors;
        int[] strideNeighbors;
        int stride;
        data.curv = ComputeTexelCurvature(worldPos, data.worldNormal, data.mapped, res, blurPasses,
            out raw, out neighbors, out strideNeighbors, out stride);
        data.rawCurv = raw;
        data.neighbors = neighbors;
        data.strideNeighbors = strideNeighbors;
        data.stride = stride;

        // Stored in the object's local space so the map stays valid when the object moves;
        // unmapped texels stay zero.
        data.localPos = new Vector3[total];
        for (int t = 0; t < total; t++)
        {
            if (data.mapped[t])
                data.localPos[t] = xform.InverseTransformPoint(worldPos[t]);
        }

        data.maxConvex = PositivePercentile(data.curv, data.mapped, false, referencePercentile);
        data.maxConcave = PositivePercentile(data.curv, data.mapped, true, referencePercentile);
        data.maxConcaveRaw = PositivePercentile(data.rawCurv, data.mapped, true, referencePercentile);
        data.localDiag = mesh.bounds.size.magnitude;
        // Never 0, even for empty or zero-size bounds.
        if (data.localDiag <= 0f) data.localDiag = 1f;
        cache[pm] = data;

        int mappedCount;
        int openDirs;
        TexelAdjacencyBuilder.CountCompletions(data.neighbors, data.mapped, res, out mappedCount, out openDirs);
        string heightSource = ModelHeightIsUnknown() ? " (UNMEASURED - using the reference)"
            : ModelHeightIsAuto() ? " (auto)" : " (set)";
        // Each mapped texel has 4 directions; 1,000 mapped texels with 200 open gives 5.0.
        string openPercent = mappedCount > 0 ? (100f * openDirs / (mappedCount * 4f)).ToString("0.0") : "0";
        Debug.Log("[CurvatureBaker] Curvature baked for '" + pm.gameObject.name + "' submesh " + submesh
            + " at " + res + "px, stride " + data.stride + " texel(s) [res x"
            + ((float)res / curvatureReferenceResolution).ToString("0.##")
            + ", size x" + ModelSizeFactor().ToString("0.##")
            + " from a " + EffectiveModelHeight().ToString("0.###") + " tall model" + heightSource
            + "] (ref convex " + data.maxConvex.ToString("0.000")
            + ", ref concave " + data.maxConcave.ToString("0.000") + "). Neighborhood: "
            + mappedCount.ToString("N0") + " mapped texels, " + openDirs.ToString("N0")
            + " directions left open (" + openPercent
            + "% - these are real open mesh borders, NOT UV seams).");
    }

    public float[] ComputeTexelCurvature(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res, int blur)
    {
        float[] raw;
        int[] neighbors;
        return ComputeTexelCurvature(wpos, wnrm, mapped, res, blur, out raw, out neighbors);
    }

    public float[] ComputeTexelCurvature(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res, int blur, out float[] raw)
    {
        int[] neighbors;
        return ComputeTexelCurvature(wpos, wnrm, mapped, res, blur, out raw, out neighbors);
    }

    public float[] ComputeTexelCurvature(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res, int blur,
        out float[] raw, out int[] neighbors)
    {
        int[] strideNeighbors;
        int stride;
        return ComputeTexelCurvature(wpos, wnrm, mapped, res, blur, out raw, out neighbors, out strideNeighbors, out stride);
    }

    /// <summary>
    /// Signed curvature per texel: the mean change of the normal along each
    /// strided neighbour direction (positive = convex), then blurred over the
    /// adjacency graph. raw receives the unblurred values.
    /// </summary>
    public float[] ComputeTexelCurvature(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res, int blur,
        out float[] raw, out int[] neighbors, out int[] strideNeighbors, out int stride)
    {
        int total = res * res;
        float[] curv = new float[total];
        // raw aliases the unblurred array; the blur writes into fresh arrays, so raw keeps the
        // unblurred values.
        raw = curv;
        neighbors = null;
        strideNeighbors = null;
        stride = 1;
        // Null or undersized input gives all zeros, null neighbour arrays and stride 1.
        if (wpos == null || wnrm == null || mapped == null
            || wpos.Length < total || wnrm.Length < total || mapped.Length < total)
            return curv;

        // Four neighbour slots per texel at t * 4 + k; a negative entry or the texel itself means
        // no neighbour in that direction.
        neighbors = TexelAdjacencyBuilder.Build(wpos, wnrm, mapped, res);
        const int dirs = 4;
        stride = StrideFor(res, total);
        strideNeighbors = TexelAdjacencyBuilder.Stride(neighbors, wpos, total, stride);

        for (int t = 0; t < total; t++)
        {
            if (!mapped[t]) continue;
            float sum = 0f;
            int count = 0;
            for (int k = 0; k < dirs; k++)
            {
                int nb = strideNeighbors[t * dirs + k];
                if (nb < 0 || nb == t) continue;
                Vector3 delta = wpos[nb] - wpos[t];
                float dist = delta.magnitude;
                if (dist < 1e-9f) continue;
                // Normal change projected on the unit step direction. It is not divided by
                // distance, so the same bend reads larger at a wider stride. Normals spreading
                // apart along the step give a positive, convex value.
                sum += Vector3.Dot(wnrm[nb] - wnrm[t], delta / dist);
                count++;
            }
            // Texels with no usable neighbour keep 0.
            if (count > 0) curv[t] = sum / count;
        }

        // Box blur over the adjacency graph; the neighbourhood doubles each pass
        // until it reaches the stride, and wider strides get extra passes.
        int passes = Mathf.Max(0, blur);
        // No blur at all when blur is 0, whatever the stride.
        if (passes > 0) passes += TexelAdjacencyBuilder.StrideDoublings(stride);
        int[] graph = neighbors;
        int reach = 1;
        for (int p = 0; p < passes; p++)
        {
            // Each pass reads only the previous pass, so the result does not depend on texel
            // order. Unmapped texels stay 0.
            float[] next = new float[total];
            for (int t = 0; t < total; t++)
            {
                if (!mapped[t]) continue;
                float sum = curv[t];
                // The texel counts itself, so a texel with no neighbours keeps its value.
                int count = 1;
                for (int k = 0; k < dirs; k++)
                {
                    int nb = graph[t * dirs + k];
                    if (nb < 0 || nb == t) continue;
                    sum += curv[nb];
                    count++;
                }
                next[t] = sum / count;
            }
            curv = next;
            if (reach < stride)
            {
                reach *= 2;
                // Composing the graph with itself reaches twice as far. Example with stride 4:
                // pass 1 uses direct neighbours, pass 2 the two-step graph, later passes the
                // stride graph.
                graph = reach >= stride ? strideNeighbors : TexelAdjacencyBuilder.Compose(graph, graph, wpos, total);
            }
        }
        return curv;
    }

    /// <summary>The given percentile of the positive values (of the negated values
    /// when negate is set) among mapped texels; never below 0.0001.</summary>
    public static float PositivePercentile(float[] values, bool[] mapped, bool negate, float percentile)
    {
        if (values == null || values.Length == 0) return 0.0001f;
        List<float> positives = new List<float>(values.Length / 4);
        for (int i = 0; i < values.Length; i++)
        {
            if (mapped != null && !mapped[i]) continue;
            float v = negate ? -values[i] : values[i];
            if (v > 0f) positives.Add(v);
        }
        if (positives.Count == 0) return 0.0001f;
        positives.Sort();
        // Example: 100 positives at 0.98 give ceil(97.02), index 98.
        int idx = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(percentile) * (positives.Count - 1)), 0, positives.Count - 1);
        // The floor keeps the result usable as a divisor.
        return Mathf.Max(0.0001f, positives[idx]);
    }

    /// <summary>Writes the curvature map of a paint manager as a grayscale PNG
    /// into the persistent data folder and returns its path.</summary>
    public string DumpDebugPng(PaintManager pm)
    {
        if (pm == null) return null;
        if (!HasFreshCurvature(pm)) BuildCurvature(pm);
        CurvatureData data = GetCurvature(pm);
        // Still null when the bake above failed.
        if (data == null) return null;

        int res = data.resolution;
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[res * res];
        float scale = 1f / Mathf.Max(0.0001f, data.maxConvex);
        for (int i = 0; i < pixels.Length; i++)
        {
            if (!data.mapped[i])
            {
                // Unmapped texels are dark blue so they stand apart from the grey scale.
                pixels[i] = new Color(0f, 0f, 0.25f, 1f);
            }
            else
            {
                // Flat is mid grey, the convex reference maps to white and concave values darken;
                // values past the reference are clamped.
                float g = Mathf.Clamp01(0.5f + 0.5f * data.curv[i] * scale);
                pixels[i] = new Color(g, g, g, 1f);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        string path = Path.Combine(Application.persistentDataPath,
            "curvature_" + pm.gameObject.name + "_" + System.DateTime.Now.Ticks + ".png");
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Destroy(tex);
        Debug.Log("[CurvatureBaker] Debug PNG written: " + path);
        return path;
    }

    [ContextMenu("Dump Curvature PNG (active submesh)")]
    public void DumpActiveCurvaturePng()
    {
        if (paintEngine == null || paintEngine.activePaintManagers.Count == 0)
        {
            Debug.LogWarning("[CurvatureBaker] No active paint managers to dump.");
            return;
        }
        // Only the first active manager is dumped.
        DumpDebugPng(paintEngine.activePaintManagers[0]);
    }

    public class CurvatureData
    {
        public float[] curv;
        public float[] rawCurv;
        public float maxConcaveRaw;
        public Vector3[] localPos;
        public Vector3[] worldNormal;
        public bool[] mapped;
        public int[] neighbors;
        public int[] strideNeighbors;
        public int stride;
        public float localDiag;
        public float maxConvex;
        public float maxConcave;
        public int resolution;
        public int signature;
        public Transform xform;
    }
}
