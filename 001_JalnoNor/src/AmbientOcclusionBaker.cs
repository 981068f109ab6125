/*
 * Bakes ambient occlusion for the loaded model and puts it on the model as a Multiply paint layer,
 * multiplies it into material textures, or saves it as a PNG. Each bake gives the model's meshes
 * temporary colliders, rasterizes a mesh or submesh into per-texel world positions and normals,
 * traces hemisphere rays from those texels into a hit-distance histogram, and then turns the
 * histogram into a grey texture using strength, break-up noise, supersample reduction and seam
 * dilation. The rasterizer's arrays are shared state: the trace reads whatever the latest
 * Rasterize call filled. isBaking and cancelRequested link the coroutine bakes to RequestCancel,
 * and lastBakedAO holds the most recent texture.
 */
using System.Collections;
using System.IO;
using UnityEngine;

public class AmbientOcclusionBaker : MonoBehaviour
{
    /// <summary>
    /// Output texture size in texels per side. Traces run at this size times SupersampleFactor,
    /// except the whole-model and region bakes, which trace at this size directly.
    /// </summary>
    public int resolution = 512;
    /// <summary>
    /// Rays per texel. It is passed to the tracer and forms part of the cache signature, so
    /// changing it makes cached traces stale.
    /// </summary>
    public int sampleCount = 64;
    public float rayDistance = 0f; // 0 = auto-compute from bounds
    /// <summary>
    /// Offset passed to the tracer with every trace. It is also part of the cache key, like
    /// sampleCount.
    /// </summary>
    public float normalBias = 0.01f;

    // Optional supersampling of the trace; clamped to SupersampleMin..SupersampleMax.
    public const int SupersampleMin = 1;
    /// <summary>
    /// With resolution 512 and supersample 2 the trace runs at 1024, and
    /// BuildAOTextureFromHistogram reduces it back to 512.
    /// </summary>
    public const int SupersampleMax = 4;
    public int supersample = 1;

    // Fraction of the model's bounds used as the ray distance when rayDistance is 0.
    public float autoRadiusFraction = 0.2f;

    // Remaps occlusion from the measured hit distances instead of a binary hit-or-miss;
    // the power factor shapes the falloff curve.
    public bool useDistanceFalloff = true;
    /// <summary>
    /// Exponent handed to RemapFalloff. It only has an effect when useDistanceFalloff is true.
    /// </summary>
    public float falloffPower = 1.5f;

    // Overall strength of the baked occlusion: 1 keeps the full bake, 0 bakes clean white.
    public float occlusionStrength = 1f;

    // Pixels the bake's content is grown out across each island's empty seam padding; 0 leaves the gutters untouched.
    public int seamPadPixels = 4;

    // Name of the dedicated baked-AO layer.
    public string aoLayerName = "Ambient Occlusion";

    // The layer name earlier builds created, still looked for when finding the layer.
    public string aoLayerLegacyName = "AO";

    // Time budget per frame, in milliseconds, for the region bake's visibility scan.
    public float frameBudgetMs = 20f;

    /// <summary>
    /// Found with FindObjectOfType on first use if left unset. It supplies the current model and
    /// the export file name.
    /// </summary>
    public AppManager appManager;

    /// <summary>
    /// Must be assigned before Start runs, or this component never hears OnPaintCleared.
    /// </summary>
    public PaintEngine paintEngine;

    /// <summary>
    /// Looked up or added lazily by EnsureTracer when left empty.
    /// </summary>
    public HemisphereTracer tracer;

    // A submesh's traced hit distances, reused while the bake inputs match.
    public HemisphereTraceCache traceCache;

    /// <summary>
    /// When null, the save paths fall back to writing a fixed file name under
    /// Application.persistentDataPath.
    /// </summary>
    public TextureExporter textureExporter;

    /// <summary>
    /// When null or without layers, applying falls back to the material path and the layer bakes
    /// refuse to start.
    /// </summary>
    public LayerManager layerManager;

    /// <summary>
    /// Optional. When absent or with useBreakup off, occlusion goes unmodulated.
    /// </summary>
    public BakeBreakupNoise breakup;

    // Renders a model's bake mesh into texel space.
    public MeshBakeRasterizer rasterizer;

    // Grows colour outward across the bake's empty seam padding.
    public AOSeamDilator seamDilator;

    /// <summary>
    /// The layer bakes destroy the previous texture before they replace this reference. After a
    /// per-submesh bake it holds only the last submesh's texture.
    /// </summary>
    public Texture2D lastBakedAO;

    /// <summary>
    /// Set for the whole run of either coroutine. Only one coroutine bake may run at a time.
    /// </summary>
    public bool isBaking;
    /// <summary>
    /// Updated inside the trace callbacks. Set to 1 once a coroutine bake ends, whether it finished
    /// or was cancelled.
    /// </summary>
    public float progress;   // 0..1
    public bool lastBakeCancelled;
    /// <summary>
    /// Polled between frames by the coroutines and by the tracer's cancel callback. Reset at the
    /// start of every coroutine bake.
    /// </summary>
    private bool cancelRequested;

    // Handle of the AO layer, used to find it again after the layer order has changed.
    private object aoLayerHandle;

    // True while AO is applied to the model, as a layer or multiplied into its materials.
    public bool aoApplied { get; private set; }
    /// <summary>
    /// Keyed by renderer. Holds the texture of the first material seen on that renderer, used as a
    /// fallback when restoring.
    /// </summary>
    private System.Collections.Generic.Dictionary<Renderer, Texture> originalTextures = new System.Collections.Generic.Dictionary<Renderer, Texture>();
    /// <summary>
    /// Keyed by material instance. Lets RemoveAOFromModel put each material's own texture back.
    /// </summary>
    private System.Collections.Generic.Dictionary<Material, Texture> originalMaterialTextures = new System.Collections.Generic.Dictionary<Material, Texture>();
    /// <summary>
    /// Only colliders this component added, so CleanupColliders never removes one the model already
    /// had.
    /// </summary>
    private System.Collections.Generic.List<MeshCollider> addedColliders = new System.Collections.Generic.List<MeshCollider>();

    /// <summary>
    /// Raised only by BakeAO, not by the layer bakes.
    /// </summary>
    public event System.Action<Texture2D> OnAOBaked;

    [ContextMenu("Bake AO")]
    public void BakeAOFromCurrentModel()
    {
        // Returns null after logging an error when there is no AppManager, importer or loaded
        // model.
        GameObject model = FindCurrentModel();
        if (model == null) return;

        // Blocking whole-model bake. A failed bake stores null here.
        lastBakedAO = BakeAO(model);
        Debug.Log("[AOBaker] AO baked. Use 'Save AO to PNG' or 'Bake AO + Combine with Paint' from context menu.");
    }

    [ContextMenu("Save AO to PNG")]
    public void SaveLastAOToPNG()
    {
        // Needs a prior bake of any kind, because every bake path sets lastBakedAO.
        if (lastBakedAO == null)
        {
            Debug.LogWarning("[AOBaker] No AO texture to save. Run 'Bake AO' first.");
            return;
        }

        // Set textureExporter in inspector, or will use persistent path
        if (textureExporter != null)
        {
            // The model name gives the export a per-model file name. The fallback below always
            // writes the same name and overwrites the previous file.
            string name = appManager != null ? appManager.currentModelName : "Model";
            textureExporter.ExportSingleTexture(lastBakedAO, $"{name}_AO.png");
        }
        else
        {
            string path = Application.persistentDataPath;
            SaveAOTexture(lastBakedAO, path, "BakedAO.png");
        }
    }

    [ContextMenu("Bake AO + Combine with Paint")]
    public void BakeAndCombineWithPaint()
    {
        GameObject model = FindCurrentModel();
        if (model == null) return;

        // The bake result is checked here, but saving alone goes through SaveLastAOToPNG, which
        // checks again.
        lastBakedAO = BakeAO(model);
        if (lastBakedAO == null) return;

        // Without active painting there is no colour to combine, so the plain AO is exported
        // instead.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            Debug.LogWarning("[AOBaker] Paint mode not active. Saving AO only.");
            SaveLastAOToPNG();
            return;
        }

        var paintedTextures = paintEngine.GetPaintedTextures();
        if (paintedTextures.Count == 0)
        {
            Debug.LogWarning("[AOBaker] No painted textures found. Saving AO only.");
            SaveLastAOToPNG();
            return;
        }

        // Only the first painted texture is combined. Its colour is multiplied by the AO at the
        // AO's size.
        Texture2D combined = CombineAOWithColor(lastBakedAO, paintedTextures[0]);
        if (textureExporter != null)
        {
            string name = appManager != null ? appManager.currentModelName : "Model";
            textureExporter.ExportSingleTexture(combined, $"{name}_PaintAO.png");
        }
        else
        {
            string path = Application.persistentDataPath;
            SaveAOTexture(combined, path, "BakedPaintAO.png");
        }
    }

    private GameObject FindCurrentModel()
    {
        // Cached after the first successful lookup so later calls skip the scene search.
        if (appManager == null)
            appManager = FindObjectOfType<AppManager>();
        if (appManager == null || appManager.modelImporter == null)
        {
            Debug.LogError("[AOBaker] No AppManager found.");
            return null;
        }

        // The importer's current model is the root searched for renderers, meshes and colliders.
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null)
        {
            Debug.LogError("[AOBaker] No model loaded.");
            return null;
        }
        return model;
    }

    private void Start()
    {
        // Paired with the unsubscribe in OnDestroy on the same paintEngine reference.
        if (paintEngine != null)
            paintEngine.OnPaintCleared += HandlePaintCleared;
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
            paintEngine.OnPaintCleared -= HandlePaintCleared;
    }

    /// <summary>
    /// A paint clear removes the layers, so the stored layer handle and the applied flag no longer
    /// describe anything. The recorded material originals are forgotten as well, leaving a later
    /// RemoveAOFromModel nothing to restore.
    /// </summary>
    private void HandlePaintCleared()
    {
        aoApplied = false;
        aoLayerHandle = null;
        originalTextures.Clear();
        originalMaterialTextures.Clear();
    }

    // Locates the AO layer: by its handle first, then by name, then by the legacy name.
    private int FindAOLayerIndex()
    {
        if (layerManager == null) return -1;

        // The handle lookup comes first so a layer that was reordered or renamed is still found.
        // The name lookups cover a layer created before a handle was stored.
        int idx = layerManager.IndexOfLayer(aoLayerHandle);
        if (idx < 0) idx = layerManager.FindLayerByName(aoLayerName);
        if (idx < 0 && !string.IsNullOrEmpty(aoLayerLegacyName))
            idx = layerManager.FindLayerByName(aoLayerLegacyName);
        return idx;
    }

    // Returns the index of the AO layer, or -1 if it doesn't exist.
    public int GetAOLayerIndex()
    {
        // Performs no creation and no activation, unlike EnsureAOLayer.
        return FindAOLayerIndex();
    }

    // Find-or-create the AO layer (white, Multiply), make it active and return its index.
    public int EnsureAOLayer()
    {
        // Creating a layer needs an existing layer stack, so this returns -1 when there is none.
        if (layerManager == null || !layerManager.HasLayers()) return -1;

        int idx = FindAOLayerIndex();
        if (idx < 0)
        {
            // Starts as plain white, which Multiply leaves unchanged, so the new layer does not
            // alter the paint until a bake writes into it.
            idx = layerManager.AddLayerWithTexture(aoLayerName, Texture2D.whiteTexture, true);
            if (idx < 0)
            {
                Debug.LogWarning("[AOBaker] Could not create the Ambient Occlusion layer.");
                return -1;
            }
            Debug.Log("[AOBaker] Created the Ambient Occlusion layer (Multiply) at index " + idx + ".");
        }

        layerManager.SetActiveLayer(idx);
        // Storing the handle lets FindAOLayerIndex find this layer again even after the layer
        // order changes.
        aoLayerHandle = layerManager.GetLayerHandle(idx);
        return idx;
    }

    [ContextMenu("Apply AO to Model")]
    public void ApplyAOToModel()
    {
        if (lastBakedAO == null)
        {
            Debug.LogWarning("[AOBaker] No AO texture. Bake first.");
            return;
        }

        // The layer path wins whenever layers exist. The material path runs only when there are no
        // paint layers at all.
        if (layerManager != null && layerManager.HasLayers())
        {
            int idx = FindAOLayerIndex();
            if (idx < 0)
            {
                idx = layerManager.AddLayerWithTexture(aoLayerName, lastBakedAO, true);
                if (idx < 0)
                {
                    Debug.LogWarning("[AOBaker] Could not create AO layer.");
                    return;
                }
                Debug.Log("[AOBaker] Created AO layer (Multiply) at index " + idx + ".");
            }
            else
            {
                // An existing layer gets its texture replaced and is forced back to Multiply and
                // visible, undoing a hide done by RemoveAOFromModel.
                layerManager.SetLayerTexture(idx, lastBakedAO);
                layerManager.SetLayerBlendingMode(idx, XDPaint.Core.BlendingMode.Multiply);
                layerManager.SetLayerVisible(idx, true);
                Debug.Log("[AOBaker] Updated existing AO layer.");
            }
            aoLayerHandle = layerManager.GetLayerHandle(idx);
            aoApplied = true;
            return;
        }

        // No paint layers: multiply the AO into the material textures instead.
        ApplyAOToMaterials();
    }

    // Bakes AO per active submesh into the layer at layerIndex and sets that layer to
    // Multiply and visible. Hidden positional submeshes are skipped; submeshes with a fresh
    // cached trace are remapped instead of traced. Blocking.
    // False when nothing was baked.
    public bool BakeAOIntoLayer(int layerIndex)
    {
        // Both checks return false before any colliders are created, so nothing is left to clean
        // up.
        if (layerManager == null || !layerManager.HasLayers()) { Debug.LogWarning("[AOBaker] No paint layers available."); return false; }
        if (paintEngine == null) { Debug.LogWarning("[AOBaker] No PaintEngine wired."); return false; }

        var model = FindCurrentModel();
        if (model == null) return false;

        // Colliders stay on the model for the whole loop and are removed once after it.
        EnsureRasterizer();
        SetupColliders(model);
        float maxRayDist = ResolveRayDistance(model);
        // The trace uses traceReach, which can exceed maxRayDist, while the texture is remapped
        // with maxRayDist. A cached trace therefore stays usable when rayDistance changes but the
        // shared reach does not.
        float traceReach = SharedTraceReach(model, maxRayDist);
        int baked = 0, recomputed = 0;

        // The loop index i is the submesh's position among the active paint managers. It is used
        // both for the hidden check and as the target slot in the layer.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);   // posed source, baked at the pose it's painted at
            if (mesh == null) continue;
            Transform meshTransform = pm.gameObject.transform;

            // Keeps the submesh index inside the mesh. A SubMesh of 5 on a 3-submesh mesh becomes
            // 2, a negative one becomes 0, and a mesh with no submeshes gives 0.
            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            bool fromCache;
            var hist = GetOrTraceHistogram(pm, mesh, meshTransform, submesh, traceReach, out fromCache);
            if (hist == null) continue;
            // Counts only fresh traces, so the log can report how many were remapped from the
            // cache.
            if (!fromCache) recomputed++;

            Texture2D aoTex = BuildAOTextureFromHistogram(hist, maxRayDist, meshTransform, mesh.bounds.size.magnitude);
            // The layer index is the same for every submesh. The positional index i chooses which
            // submesh's image is overwritten.
            layerManager.OverwriteLayerWithImage(layerIndex, aoTex, i);
            // Each new submesh texture replaces the previous one, so lastBakedAO ends as the final
            // submesh's texture.
            if (lastBakedAO != null) Destroy(lastBakedAO);
            lastBakedAO = aoTex;

            baked++;
        }
        // Runs before the baked check so colliders are removed even when nothing was baked.
        CleanupColliders();

        if (baked == 0)
        {
            Debug.LogWarning("[AOBaker] No active submeshes to bake (all hidden?).");
            return false;
        }

        // Blend mode, visibility and the stored handle are set only after at least one submesh was
        // written.
        layerManager.SetLayerBlendingMode(layerIndex, XDPaint.Core.BlendingMode.Multiply);
        layerManager.SetLayerVisible(layerIndex, true);
        aoLayerHandle = layerManager.GetLayerHandle(layerIndex);
        aoApplied = true;
        Debug.Log($"[AOBaker] AO baked per-submesh into layer '{layerManager.GetLayerName(layerIndex)}' for {baked} active submesh(es) (in place, Multiply); "
            + $"{recomputed} traced, {baked - recomputed} remapped from the shared cache.");
        return true;
    }

    // Coroutine-driven bake into an existing AO layer. The hemisphere traces run through the
    // tracer's routine; each submesh's AO texture is written into the layer at layerIndex, which
    // is then set to Multiply / visible. onProgress receives (progress01, statusLabel);
    // statusLabel is null once the bake has finished. onDone receives a success bool.
    // Cancel with RequestCancel.
    public void StartBakeAOIntoLayer(int layerIndex, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        // Every rejection still calls onDone(false), so callers always get a completion callback.
        if (isBaking) { Debug.LogWarning("[AOBaker] A bake is already running."); onDone?.Invoke(false); return; }
        if (layerManager == null || !layerManager.HasLayers()) { Debug.LogWarning("[AOBaker] No paint layers available."); onDone?.Invoke(false); return; }
        if (paintEngine == null) { Debug.LogWarning("[AOBaker] No PaintEngine wired."); onDone?.Invoke(false); return; }
        StartCoroutine(BakeAOIntoLayerRoutine(layerIndex, onProgress, onDone));
    }

    public void RequestCancel()
    {
        // Has no effect when no bake is running. A flag left over from an earlier run is cleared
        // again at the start of the next one.
        if (isBaking) cancelRequested = true;
    }

    private IEnumerator BakeAOIntoLayerRoutine(int layerIndex, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        // The routine starts the same frame StartCoroutine is called, so this first progress
        // report arrives before StartBakeAOIntoLayer returns.
        onProgress?.Invoke(0f, "Preparing...");

        var model = FindCurrentModel();
        if (model == null)
        {
            // This early exit comes before SetupColliders, so there are no colliders to remove.
            isBaking = false;
            onDone?.Invoke(false);
            yield break;
        }

        EnsureRasterizer();
        SetupColliders(model);
        float maxRayDist = ResolveRayDistance(model);
        float traceReach = SharedTraceReach(model, maxRayDist);

        // Hidden positional submeshes are left out of the bake.
        var pms = new System.Collections.Generic.List<XDPaint.PaintManager>();
        // pms and positional always grow together. Entry i of pms is the paint manager whose layer
        // slot is positional[i].
        var positional = new System.Collections.Generic.List<int>();   // parallel: index of each submesh among the active paint managers
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            pms.Add(pm);
            positional.Add(i);
        }

        float startTime = Time.realtimeSinceStartup;
        int baked = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < pms.Count; i++)
        {
            // Cancellation is checked before each submesh and after each yield. Submeshes already
            // written stay in the layer.
            if (cancelRequested) break;
            var pm = pms[i];
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);   // posed source, baked at the pose it's painted at
            if (mesh == null) continue;
            Transform meshTransform = pm.gameObject.transform;

            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

            // Reuse this submesh's cached trace when the inputs match; otherwise rasterize it
            // so the trace below has texel positions to work from.
            EnsureTraceCache();
            // A fresh cache entry skips rasterizing entirely. CastOcclusionRaysRoutine then remaps
            // the cached histogram without tracing.
            var hist = traceCache.GetFresh(pm, TraceResolution(), sampleCount, traceReach, normalBias);
            if (hist == null)
            {
                // The rasterizer must run at the trace resolution because the tracer reads its
                // arrays at that size.
                rasterizer.resolution = TraceResolution();
                if (!rasterizer.Rasterize(mesh, meshTransform, submesh)) continue;
                // Yields one frame after rasterizing so the rasterize and the trace do not both
                // land in the same frame.
                yield return null;
                if (cancelRequested) break;
            }

            sw.Restart();
            Texture2D aoTex = null;
            // i and pms.Count here count only the submeshes being baked, so progress is split
            // evenly among them and not among all paint managers.
            yield return CastOcclusionRaysRoutine(hist, traceReach, maxRayDist, pm, i, pms.Count,
                onProgress, meshTransform, mesh.bounds.size.magnitude, t => aoTex = t);
            // A null texture means the trace failed or was cancelled. Either case ends the loop,
            // so later submeshes are not baked.
            if (cancelRequested || aoTex == null)
            {
                if (aoTex != null) Destroy(aoTex);
                break;
            }

            // positional[i], not i, gives the layer slot, because hidden and uninitialised paint
            // managers were left out of pms.
            layerManager.OverwriteLayerWithImage(layerIndex, aoTex, positional[i]);
            if (lastBakedAO != null) Destroy(lastBakedAO);
            lastBakedAO = aoTex;
            baked++;
        }

        CleanupColliders();

        if (baked > 0)
        {
            layerManager.SetLayerBlendingMode(layerIndex, XDPaint.Core.BlendingMode.Multiply);
            layerManager.SetLayerVisible(layerIndex, true);
            aoLayerHandle = layerManager.GetLayerHandle(layerIndex);
            aoApplied = true;
        }
        // Recorded before onDone so a caller can read lastBakeCancelled inside the callback.
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        // A null status label tells the listener the bake has ended.
        onProgress?.Invoke(1f, null);
        Debug.Log($"[AOBaker] Async AO bake: {baked} submesh(es) in {Time.realtimeSinceStartup - startTime:F2}s" +
            (lastBakeCancelled ? " (CANCELLED)." : "."));
        // A bake cancelled after writing two submeshes leaves them in the layer with aoApplied
        // true, yet reports false here.
        onDone?.Invoke(baked > 0 && !lastBakeCancelled);
    }

    // Traces a submesh's hit distances from the rasterized texels unless a cached histogram is
    // passed in, stores a new trace in the cache, and hands the built AO texture to result.
    // Nothing is handed over when the trace is cancelled or fails.
    private IEnumerator CastOcclusionRaysRoutine(HitDistanceHistogram hist, float traceReach, float maxRayDist,
        XDPaint.PaintManager pm, int submeshIndex, int submeshCount, System.Action<float, string> onProgress,
        Transform meshTransform, float localDiag, System.Action<Texture2D> result)
    {
        // Progress range for this submesh. For the second of 4 submeshes, baseProgress is 0.25 and
        // span is 0.25, so half the rays done gives 0.375.
        float baseProgress = (float)submeshIndex / submeshCount;
        float span = 1f / submeshCount;

        if (hist == null)
        {
            EnsureTracer();
            int res = TraceResolution();
            // The signature passed with the trace matches the one GetFresh compares, so a stored
            // histogram is found again with the same resolution, samples, reach and bias.
            int sig = HemisphereTraceCache.TraceSignature(res, sampleCount, traceReach, normalBias);

            HitDistanceHistogram traced = null;
            // The tracer receives copies of the rasterizer's arrays, independent of what the
            // rasterizer holds in the frames this trace spans.
            yield return tracer.TraceHistogramRoutine(
                (Vector3[])rasterizer.texelWorldPos.Clone(),
                (Vector3[])rasterizer.texelWorldNormal.Clone(),
                (bool[])rasterizer.texelMapped.Clone(),
                res, sampleCount, traceReach, normalBias, sig,
                (f, cast, total) =>
                {
                    progress = baseProgress + span * f;
                    onProgress?.Invoke(progress, $"Submesh {submeshIndex + 1} of {submeshCount} - {cast:N0} / {total:N0} rays");
                },
                () => cancelRequested,
                h => traced = h);
            // Exits without calling result, so the caller's texture stays null and its loop stops.
            if (cancelRequested || traced == null) yield break;

            hist = traced;
            EnsureTraceCache();
            // Only fresh traces are stored. A histogram passed in from the cache is not stored
            // again.
            traceCache.Store(pm, hist);
        }
        else
        {
            // Nothing to trace: the AO is remapped from the cached hit distances.
            progress = baseProgress + span * 0.5f;
            onProgress?.Invoke(progress, $"Submesh {submeshIndex + 1} of {submeshCount} - reusing the traced crevice map");
        }

        // The texture is remapped with maxRayDist even though the trace reached traceReach. Hits
        // beyond maxRayDist are left to the histogram's remap.
        result(BuildAOTextureFromHistogram(hist, maxRayDist, meshTransform, localDiag));
    }

    // Bakes AO only for the part of the model the camera sees inside holeScreen, merged over the
    // layer's existing content. Same callbacks as StartBakeAOIntoLayer.
    public void StartBakeAOInRegion(int layerIndex, Rect holeScreen, Camera cam, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        if (isBaking) { Debug.LogWarning("[AOBaker] A bake is already running."); onDone?.Invoke(false); return; }
        if (layerManager == null || !layerManager.HasLayers()) { Debug.LogWarning("[AOBaker] No paint layers available."); onDone?.Invoke(false); return; }
        if (paintEngine == null) { Debug.LogWarning("[AOBaker] No PaintEngine wired."); onDone?.Invoke(false); return; }
        // Falls back to Camera.main. It fails only when there is neither a given camera nor a main
        // camera.
        if (cam == null) cam = Camera.main;
        if (cam == null) { Debug.LogWarning("[AOBaker] No camera for the region bake."); onDone?.Invoke(false); return; }
        StartCoroutine(BakeAOInRegionRoutine(layerIndex, holeScreen, cam, onProgress, onDone));
    }

    private IEnumerator BakeAOInRegionRoutine(int layerIndex, Rect holeScreen, Camera cam, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        onProgress?.Invoke(0f, "Preparing...");

        var model = FindCurrentModel();
        if (model == null)
        {
            isBaking = false;
            onDone?.Invoke(false);
            yield break;
        }

        EnsureRasterizer();
        SetupColliders(model);
        float maxRayDist = ResolveRayDistance(model);
        // Tolerance for the visibility test, 1% of the model diagonal plus a small constant. With
        // a diagonal of 2 it is 0.0201, and with no active renderers it is 0.0001.
        float eps = ComputeBoundsFromRenderers(model) * 0.01f + 0.0001f;
        // The camera position is sampled once, so moving the camera during the bake does not
        // change which texels are tested.
        Vector3 camPos = cam.transform.position;

        var pms = new System.Collections.Generic.List<XDPaint.PaintManager>();
        var positional = new System.Collections.Generic.List<int>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            pms.Add(pm);
            positional.Add(i);
        }

        float startTime = Time.realtimeSinceStartup;
        int baked = 0;
        long totalWritten = 0L;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < pms.Count; i++)
        {
            if (cancelRequested) break;
            var pm = pms[i];
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            Transform meshTransform = pm.gameObject.transform;

            int submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            // Rasterizes at the base resolution, not the trace resolution. This routine neither
            // reads from nor writes to the trace cache.
            rasterizer.resolution = resolution;
            if (!rasterizer.Rasterize(mesh, meshTransform, submesh)) continue;
            yield return null;
            if (cancelRequested) break;

            sw.Restart();
            Texture2D merged = null;
            int written = 0;
            // The merged texture carries the layer's earlier content plus the new region, so
            // writing it replaces the whole submesh image without losing AO outside the region.
            yield return BakeRegionSubmeshRoutine(maxRayDist, holeScreen, cam, camPos, eps, i, pms.Count, positional[i], layerIndex,
                onProgress, sw, meshTransform, mesh.bounds.size.magnitude, (tex, n) => { merged = tex; written = n; });
            if (cancelRequested)
            {
                if (merged != null) Destroy(merged);
                break;
            }
            // A submesh with no visible texels in the region is skipped, and its layer image is
            // left untouched.
            if (merged == null || written == 0)
            {
                if (merged != null) Destroy(merged);
                continue;
            }

            layerManager.OverwriteLayerWithImage(layerIndex, merged, positional[i]);
            if (lastBakedAO != null) Destroy(lastBakedAO);
            lastBakedAO = merged;
            baked++;
            totalWritten += written;
        }

        CleanupColliders();

        if (baked > 0)
        {
            layerManager.SetLayerBlendingMode(layerIndex, XDPaint.Core.BlendingMode.Multiply);
            layerManager.SetLayerVisible(layerIndex, true);
            aoLayerHandle = layerManager.GetLayerHandle(layerIndex);
            aoApplied = true;
        }
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        onProgress?.Invoke(1f, null);
        Debug.Log($"[AOBaker] Region AO bake: {totalWritten} texel(s) across {baked} submesh(es) in {Time.realtimeSinceStartup - startTime:F2}s" +
            (lastBakeCancelled ? " (CANCELLED)." : "."));
        onDone?.Invoke(baked > 0 && !lastBakeCancelled);
    }

    // Bakes the texels of one rasterized submesh that face the camera, fall inside holeScreen
    // and are not hidden behind other geometry, merges them over the layer's existing content
    // and hands the texture and the number of texels written to result.
    private IEnumerator BakeRegionSubmeshRoutine(float maxRayDist, Rect holeScreen, Camera cam, Vector3 camPos, float eps,
        int submeshIndex, int submeshCount, int positional, int layerIndex, System.Action<float, string> onProgress,
        System.Diagnostics.Stopwatch sw, Transform meshTransform, float localDiag, System.Action<Texture2D, int> result)
    {
        Vector3[] wp = rasterizer.texelWorldPos;
        Vector3[] wn = rasterizer.texelWorldNormal;
        bool[] mapped = rasterizer.texelMapped;
        // Array size matches the rasterizer only because the caller rasterized at resolution just
        // before calling this routine.
        int total = resolution * resolution;
        bool[] inMask = new bool[total];
        int maskCount = 0;

        // Candidate texels: on screen inside the region and facing the camera, each with a ray from the camera.
        var candidate = new System.Collections.Generic.List<int>();
        var rayOrigin = new System.Collections.Generic.List<Vector3>();
        var rayDir = new System.Collections.Generic.List<Vector3>();
        var rayLen = new System.Collections.Generic.List<float>();
        var texelDist = new System.Collections.Generic.List<float>();
        // The screen scan is the costly part. It yields whenever the stopwatch passes
        // frameBudgetMs, and the stopwatch is restarted after each yield.
        for (int i = 0; i < total; i++)
        {
            if (!mapped[i]) continue;
            Vector3 screen = cam.WorldToScreenPoint(wp[i]);
            // z at or below zero means the point lies behind the camera. holeScreen is compared in
            // the pixel coordinates WorldToScreenPoint returns.
            if (screen.z <= 0f || !holeScreen.Contains(new Vector2(screen.x, screen.y))) continue;
            Vector3 toCam = camPos - wp[i];
            // Texels whose normal points away from the camera cannot be seen and are dropped
            // before any ray is cast.
            if (Vector3.Dot(wn[i], toCam) <= 0f) continue;

            float dist = toCam.magnitude;
            candidate.Add(i);
            rayOrigin.Add(camPos);
            // Unit direction from the camera toward the texel. The 1e-6 floor avoids dividing by
            // zero when the texel sits at the camera.
            rayDir.Add(-toCam / Mathf.Max(dist, 1e-6f));
            // Lengthened by eps so the ray reaches the texel's own surface.
            rayLen.Add(dist + eps);
            texelDist.Add(dist);

            if (sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress?.Invoke(progress, $"Submesh {submeshIndex + 1} of {submeshCount} - finding visible area...");
                yield return null;
                if (cancelRequested) yield break;
                sw.Restart();
            }
        }

        // A candidate is visible when its camera ray hits nothing before reaching it.
        if (candidate.Count > 0)
        {
            EnsureTracer();
            float[] hitDist = new float[candidate.Count];
            bool[] hit = tracer.TraceSingleRays(rayOrigin.ToArray(), rayDir.ToArray(), rayLen.ToArray(), hitDist);
            for (int k = 0; k < candidate.Count; k++)
            {
                // Visible when nothing is hit, or the hit is no nearer than texelDist minus eps.
                // For a texel 5 units away with eps 0.02, a hit at 4.99 is the surface itself,
                // while a hit at 3 occludes it.
                if (!hit[k] || !(hitDist[k] < texelDist[k] - eps))
                {
                    inMask[candidate[k]] = true;
                    maskCount++;
                }
            }
            yield return null;
            if (cancelRequested) yield break;
            sw.Restart();
        }

        if (maskCount == 0)
        {
            result(null, 0);
            yield break;
        }

        // Start from the layer's current content so texels outside the region keep their AO.
        Texture2D existing = layerManager.ReadLayerTexture(layerIndex, positional, resolution, resolution);
        Color[] merged = new Color[total];
        if (existing != null)
        {
            Color[] pixels = existing.GetPixels();
            for (int p = 0; p < total; p++)
                merged[p] = pixels[p].a > 0.5f ? new Color(pixels[p].r, pixels[p].g, pixels[p].b, 1f) : Color.white;
        }
        else
        {
            for (int p = 0; p < total; p++)
                merged[p] = Color.white;
        }

        bool useBreakup = breakup != null && breakup.useBreakup;
        float baseProgress = (float)submeshIndex / submeshCount;
        float span = 1f / submeshCount;

        EnsureTracer();
        HitDistanceHistogram regionHist = null;
        // Traces only the masked texels, at the full maxRayDist and not the shared reach, with 0
        // as the signature. The result is never stored in the trace cache.
        yield return tracer.TraceHistogramRoutine(wp, wn, inMask, resolution, sampleCount, maxRayDist, normalBias, 0,
            (f, cast, totalRays) =>
            {
                progress = baseProgress + span * f;
                onProgress?.Invoke(progress, $"Submesh {submeshIndex + 1} of {submeshCount} - {cast:N0} / {totalRays:N0} rays over {maskCount:N0} surface points");
            },
            () => cancelRequested,
            h => regionHist = h);
        // Cancel or failure ends the routine without calling result. The read-back layer texture
        // is destroyed first.
        if (cancelRequested || regionHist == null)
        {
            if (existing != null) Destroy(existing);
            yield break;
        }

        float[] occlusion = new float[total];
        if (useDistanceFalloff)
            regionHist.RemapFalloff(maxRayDist, falloffPower, occlusion);
        else
            regionHist.RemapBinary(maxRayDist, occlusion);

        int written = 0;
        for (int q = 0; q < total; q++)
        {
            if (!inMask[q]) continue;
            // Strength scales occlusion before clamping. Occlusion 0.6 at strength 0.5 gives 0.3
            // and a grey of 0.7, while at strength 2 it clamps to 1 and gives black.
            float occ = Mathf.Clamp01(occlusion[q] * occlusionStrength);
            // Break-up noise is sampled only where there is some occlusion, in the mesh's local
            // space so the pattern follows the mesh.
            if (useBreakup && occ > 0f)
            {
                Vector3 local = meshTransform != null ? meshTransform.InverseTransformPoint(wp[q]) : wp[q];
                occ *= breakup.SampleMultiplier(local, localDiag);
            }
            float v = 1f - occ;
            // Only masked texels are overwritten. Every other texel keeps the value taken from the
            // existing layer.
            merged[q] = new Color(v, v, v, 1f);
            written++;
        }

        if (seamPadPixels > 0)
        {
            EnsureSeamDilator();
            // Grows from every rasterized texel, not just the region, so gutters next to unchanged
            // texels are refilled from the existing content as well.
            bool[] filled = (bool[])mapped.Clone();
            AOSeamDilator.Dilate(merged, filled, resolution, resolution, seamPadPixels, true);
        }

        Texture2D tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
        tex.SetPixels(merged);
        tex.Apply();
        // The read-back copy is destroyed here. The new texture passes to the caller, which owns
        // it from then on.
        if (existing != null) Destroy(existing);
        result(tex, written);
    }

    // Fallback when there are no paint layers: multiplies the AO into each material's base texture.
    private void ApplyAOToMaterials()
    {
        GameObject model = FindCurrentModel();
        if (model == null) return;

        // Restores the earlier originals first, so the AO is multiplied into the clean texture and
        // not into one that already holds AO.
        if (aoApplied) RemoveAOFromModel();

        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true))
        {
            if (!rend.gameObject.activeInHierarchy) continue;
            // Reading Renderer.materials gives per-renderer material instances, so changing them
            // leaves the shared material assets alone.
            foreach (Material mat in rend.materials)
            {
                // Uses _BaseMap when the material has it and _MainTex otherwise. A material with
                // neither is skipped.
                string prop = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                if (!mat.HasProperty(prop)) continue;

                Texture original = mat.GetTexture(prop);
                // The first material's texture is kept per renderer, and each material's own
                // texture is kept so removal restores every material to its original.
                if (!originalTextures.ContainsKey(rend))
                    originalTextures[rend] = original;
                if (!originalMaterialTextures.ContainsKey(mat))
                    originalMaterialTextures[mat] = original;

                // A material without a texture gets a white readable texture, so the result is the
                // AO alone.
                Texture2D readable = TextureToReadable(original);
                if (readable == null) continue;
                Texture2D combined = CombineAOWithColor(lastBakedAO, readable);
                mat.SetTexture(prop, combined);
            }
        }

        aoApplied = true;
        Debug.Log("[AOBaker] AO multiplied into material textures (no paint layers available).");
    }

    [ContextMenu("Remove AO from Model")]
    public void RemoveAOFromModel()
    {
        // When an AO layer exists it is only hidden and this returns at once. Material textures
        // are restored only when no AO layer is found.
        if (layerManager != null && layerManager.HasLayers())
        {
            int idx = FindAOLayerIndex();
            if (idx >= 0)
            {
                layerManager.SetLayerVisible(idx, false);
                aoApplied = false;
                Debug.Log("[AOBaker] AO layer hidden.");
                return;
            }
        }

        // Also clears the flag when nothing was recorded, so aoApplied cannot stay true with
        // nothing to undo.
        if (!aoApplied || originalTextures.Count == 0)
        {
            aoApplied = false;
            Debug.LogWarning("[AOBaker] No AO to remove.");
            return;
        }

        foreach (var entry in originalTextures)
        {
            if (entry.Key == null) continue;
            foreach (Material mat in entry.Key.materials)
            {
                string prop = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                if (mat.HasProperty(prop))
                    mat.SetTexture(prop, originalMaterialTextures.TryGetValue(mat, out Texture own) ? own : entry.Value);
            }
        }

        originalTextures.Clear();
        originalMaterialTextures.Clear();
        aoApplied = false;
        Debug.Log("[AOBaker] Original textures restored.");
    }

    // Returns a readable copy of source, or a white texture at the bake resolution when there is none.
    private Texture2D TextureToReadable(Texture source)
    {
        if (source == null)
        {
            Texture2D white = new Texture2D(resolution, resolution);
            Color[] pixels = new Color[resolution * resolution];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.white;
            white.SetPixels(pixels);
            white.Apply();
            return white;
        }

        // Copies through a temporary render texture so sources that are not CPU-readable can still
        // be read with ReadPixels.
        RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height);
        Graphics.Blit(source, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        readable.Apply();
        // The previous active render texture is restored before release, so rendering that follows
        // is unaffected.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return readable;
    }

    private void EnsureRasterizer()
    {
        // Prefers a rasterizer already assigned, then one on this object, then any in the scene,
        // and adds one only as a last resort.
        if (rasterizer != null) return;
        rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
    }

    private void EnsureSeamDilator()
    {
        // Same lookup order as EnsureRasterizer.
        if (seamDilator != null) return;
        seamDilator = GetComponent<AOSeamDilator>();
        if (seamDilator == null) seamDilator = FindObjectOfType<AOSeamDilator>();
        if (seamDilator == null) seamDilator = gameObject.AddComponent<AOSeamDilator>();
    }

    // Bakes AO for the model's bake mesh at the base resolution. Blocking.
    public Texture2D BakeAO(GameObject model)
    {
        float startTime = Time.realtimeSinceStartup;

        // Logs the model's hierarchy and each object's components before baking.
        Debug.Log("[AOBaker] Model root: " + model.name + " | children: " + model.transform.childCount);
        foreach (Transform child in model.GetComponentsInChildren<Transform>())
        {
            string components = "";
            foreach (Component component in child.GetComponents<Component>())
                components = components + component.GetType().Name + ", ";
            Debug.Log("[AOBaker]   " + child.name + " [" + components.TrimEnd(',', ' ') + "]");
        }

        EnsureRasterizer();
        // The rasterizer chooses the single mesh to bake. Without one the bake stops before any
        // colliders are set up.
        if (!rasterizer.FindBakeMesh(model, out Mesh mesh, out Transform meshTransform))
        {
            Debug.LogError("[AOBaker] No mesh found on model or any children.");
            return null;
        }
        Debug.Log("[AOBaker] Bake mesh: " + meshTransform.name + " (" + mesh.vertexCount + " verts, " + mesh.subMeshCount + " submeshes)");

        SetupColliders(model);
        float maxRayDist = ResolveRayDistance(model);
        rasterizer.resolution = resolution;
        // Rasterizes with no submesh argument. A failure still removes the colliders that were
        // just added.
        if (!rasterizer.Rasterize(mesh, meshTransform))
        {
            CleanupColliders();
            return null;
        }

        EnsureTracer();
        // Traces at the base resolution with signature 0 and stores nothing in the cache, so the
        // texture needs no supersample reduction later.
        HitDistanceHistogram hist = tracer.TraceHistogram(
            (Vector3[])rasterizer.texelWorldPos.Clone(),
            (Vector3[])rasterizer.texelWorldNormal.Clone(),
            (bool[])rasterizer.texelMapped.Clone(),
            resolution, sampleCount, maxRayDist, normalBias, 0);
        if (hist == null)
        {
            CleanupColliders();
            return null;
        }

        Texture2D aoTex = BuildAOTextureFromHistogram(hist, maxRayDist, meshTransform, mesh.bounds.size.magnitude);
        CleanupColliders();

        float elapsed = Time.realtimeSinceStartup - startTime;
        Debug.Log("[AOBaker] Bake complete in " + elapsed.ToString("F2") + "s");
        // The event fires only after the colliders are removed and the texture is complete.
        OnAOBaked?.Invoke(aoTex);
        return aoTex;
    }

    // Gives every active mesh a collider for the ray traces; colliders added here are removed by CleanupColliders.
    private void SetupColliders(GameObject model)
    {
        // Clears the list rather than destroying its contents, so every setup must be followed by
        // CleanupColliders before the next one.
        addedColliders.Clear();

        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            // Meshes with no triangles are skipped because a collider built on them would give the
            // traces nothing to hit.
            if (!filter.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(filter.sharedMesh)) continue;
            MeshCollider col = filter.GetComponent<MeshCollider>();
            if (col == null)
            {
                col = filter.gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(col);
            }
            // Colliders that already existed also get their mesh replaced, and CleanupColliders
            // leaves them in place with that mesh.
            col.sharedMesh = filter.sharedMesh;
        }

        foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!skinned.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(skinned.sharedMesh)) continue;
            MeshCollider col = skinned.GetComponent<MeshCollider>();
            if (col == null)
            {
                col = skinned.gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(col);
            }
            // Skinned meshes get a collider matching the current pose, so rays hit the shape as it
            // is posed.
            SkinnedMeshSnapshot.PointColliderAtPosed(skinned, col);
        }

        Debug.Log("[AOBaker] Set up " + addedColliders.Count + " temporary colliders.");
    }

    private void CleanupColliders()
    {
        for (int i = 0; i < addedColliders.Count; i++)
        {
            // Entries already destroyed elsewhere compare equal to null in Unity and are skipped.
            if (addedColliders[i] != null)
                Destroy(addedColliders[i]);
        }
        addedColliders.Clear();
    }

    private float ResolveRayDistance(GameObject model)
    {
        // A positive rayDistance is used as given. Otherwise, with a diagonal of 10 and a fraction
        // of 0.2, the reach is 2, and the fraction is never taken below 0.01.
        if (rayDistance > 0f) return rayDistance;
        return ComputeBoundsFromRenderers(model) * Mathf.Max(0.01f, autoRadiusFraction);
    }

    private void EnsureTracer()
    {
        if (tracer != null) return;
        tracer = GetComponent<HemisphereTracer>();
        if (tracer == null) tracer = FindObjectOfType<HemisphereTracer>();
        if (tracer == null) tracer = gameObject.AddComponent<HemisphereTracer>();
    }

    private void EnsureTraceCache()
    {
        if (traceCache != null) return;
        traceCache = GetComponent<HemisphereTraceCache>();
        if (traceCache == null) traceCache = FindObjectOfType<HemisphereTraceCache>();
        if (traceCache == null)
        {
            traceCache = gameObject.AddComponent<HemisphereTraceCache>();
            traceCache.paintEngine = paintEngine;
        }
    }

    // Ray reach shared with the trace cache: at least the cache's fraction of the model bounds.
    public float SharedTraceReach(GameObject model, float requestedReach)
    {
        EnsureTraceCache();
        // The larger of the cache's share of the bounds and the requested reach. With a diagonal
        // of 10, a fraction of 0.3 and a request of 2, the reach is 3, so any request up to 3
        // keeps the same cache key.
        return Mathf.Max(ComputeBoundsFromRenderers(model) * Mathf.Max(0.01f, traceCache.traceReachFraction), requestedReach);
    }

    public int SupersampleFactor()
    {
        // Values outside 1..4 are clamped, so a supersample of 0 still traces at the base
        // resolution.
        return Mathf.Clamp(supersample, SupersampleMin, SupersampleMax);
    }

    public int TraceResolution()
    {
        return resolution * SupersampleFactor();
    }

    // Returns the cached histogram when it is fresh, otherwise rasterizes and traces the submesh and caches the result.
    private HitDistanceHistogram GetOrTraceHistogram(XDPaint.PaintManager pm, Mesh mesh, Transform meshTransform, int submesh, float traceReach, out bool fromCache)
    {
        EnsureTraceCache();
        // Assigned before any return, as an out parameter must be.
        fromCache = false;
        int res = TraceResolution();
        int sig = HemisphereTraceCache.TraceSignature(res, sampleCount, traceReach, normalBias);

        // A fresh histogram returns before anything is rasterized, which leaves the rasterizer's
        // arrays as they were.
        HitDistanceHistogram hist = traceCache.GetFresh(pm, res, sampleCount, traceReach, normalBias);
        if (hist != null)
        {
            fromCache = true;
            return hist;
        }

        rasterizer.resolution = res;
        if (!rasterizer.Rasterize(mesh, meshTransform, submesh)) return null;

        EnsureTracer();
        hist = tracer.TraceHistogram(
            (Vector3[])rasterizer.texelWorldPos.Clone(),
            (Vector3[])rasterizer.texelWorldNormal.Clone(),
            (bool[])rasterizer.texelMapped.Clone(),
            res, sampleCount, traceReach, normalBias, sig);
        if (hist != null)
            traceCache.Store(pm, hist);
        return hist;
    }

    // AO brightness per texel (1 = no occlusion); unmapped texels stay white.
    private float[] AOValuesFromHistogram(HitDistanceHistogram hist, float reach)
    {
        // Counts come from the histogram's own resolution, which may be the supersampled size and
        // not the output size.
        int count = hist.resolution * hist.resolution;
        float[] occlusion = new float[count];
        if (useDistanceFalloff)
            hist.RemapFalloff(reach, falloffPower, occlusion);
        else
            hist.RemapBinary(reach, occlusion);

        float[] ao = new float[count];
        for (int i = 0; i < count; i++)
        {
            // A null mapped array treats every texel as mapped.
            if (hist.mapped != null && !hist.mapped[i])
                ao[i] = 1f;
            else
                ao[i] = 1f - Mathf.Clamp01(occlusion[i] * occlusionStrength);
        }
        return ao;
    }

    private Texture2D BuildAOTextureFromHistogram(HitDistanceHistogram hist, float reach, Transform meshTransform, float localDiag)
    {
        float[] ao = AOValuesFromHistogram(hist, reach);
        // Break-up is applied at the traced resolution, before any reduction, so each supersample
        // is modulated at its own position.
        ApplyBreakupToAO(ao, hist.worldPos, hist.mapped, meshTransform, localDiag);

        int size = hist.resolution;
        bool[] mapped = hist.mapped;
        // Integer ratio of traced size to output size. A trace of 1536 at resolution 512 gives 3,
        // while a trace of 1000 gives 1 and skips the reduction.
        int factor = resolution > 0 ? hist.resolution / resolution : 1;

        // A supersampled trace is reduced to the bake resolution.
        if (factor >= 2 && resolution * factor == hist.resolution)
        {
            float[] reducedAO = new float[resolution * resolution];
            bool[] reducedMapped = new bool[resolution * resolution];
            if (AOSupersampleDownsample.Reduce(ao, hist.mapped, hist.resolution, reducedAO, reducedMapped, resolution, factor))
            {
                ao = reducedAO;
                mapped = reducedMapped;
                size = resolution;
            }
            else
            {
                // When the reduction fails, the texture is written at the traced size, which can
                // differ from the layer's resolution.
                Debug.LogWarning("[AOBaker] Supersample resolve refused " + hist.resolution + " -> " + resolution + " (factor " + factor + "); writing the AO at the traced size instead.");
            }
        }

        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            float v = ao[i];
            // Unmapped texels become white with zero alpha. The alpha marks them as empty when a
            // region bake later reads the layer back.
            pixels[i] = mapped[i] ? new Color(v, v, v, 1f) : new Color(1f, 1f, 1f, 0f);
        }

        if (seamPadPixels > 0)
        {
            EnsureSeamDilator();
            bool[] filled = (bool[])mapped.Clone();
            // Grows mapped values into the transparent gutters by seamPadPixels, which limits dark
            // or white seams where UV islands are sampled across their edges.
            AOSeamDilator.Dilate(pixels, filled, size, size, seamPadPixels, true);
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // Diagonal of the combined bounds of the model's active renderers.
    private float ComputeBoundsFromRenderers(GameObject model)
    {
        // With no active renderers the bounds stay at their default zero size, and the diagonal
        // returned is 0.
        Bounds bounds = default(Bounds);
        bool first = true;
        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true))
        {
            if (!rend.gameObject.activeInHierarchy) continue;
            if (first)
            {
                // The first renderer seeds the bounds, so the default zero bounds at the origin
                // are never encapsulated.
                bounds = rend.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(rend.bounds);
            }
        }

        float size = bounds.size.magnitude;
        Debug.Log("[AOBaker] Model bounds size: " + size.ToString("F2"));
        return size;
    }

    // Scales each mapped texel's occlusion by the break-up noise sampled at its mesh-local position.
    private void ApplyBreakupToAO(float[] aoValues, Vector3[] worldPos, bool[] mapped, Transform meshTransform, float localDiag)
    {
        if (breakup == null || !breakup.useBreakup) return;
        if (aoValues == null) return;
        if (worldPos == null || mapped == null) return;

        for (int i = 0; i < aoValues.Length; i++)
        {
            if (!mapped[i]) continue;
            // Works on occlusion, not brightness. An AO value of 0.7 is occlusion 0.3, and a
            // multiplier of 0.8 makes it 0.24, written back as 0.76.
            float occ = 1f - aoValues[i];
            // Fully lit texels are left alone, so noise never darkens an area that has no
            // occlusion.
            if (occ <= 0f) continue;
            Vector3 local = meshTransform != null ? meshTransform.InverseTransformPoint(worldPos[i]) : worldPos[i];
            occ *= breakup.SampleMultiplier(local, localDiag);
            aoValues[i] = 1f - occ;
        }
    }

    public string SaveAOTexture(Texture2D aoTex, string directory, string filename)
    {
        byte[] png = aoTex.EncodeToPNG();
        string path = Path.Combine(directory, filename);
        // WriteAllBytes replaces any file already at that path.
        File.WriteAllBytes(path, png);
        Debug.Log("[AOBaker] Saved AO texture: " + path);
        return path;
    }

    // Multiplies the colour texture's RGB by the AO's red channel, at the AO texture's size.
    public Texture2D CombineAOWithColor(Texture2D aoTex, Texture2D colorTex)
    {
        int width = aoTex.width;
        int height = aoTex.height;

        Texture2D readableColor = colorTex;
        // A readable colour texture is used directly. Otherwise a readable copy is made through a
        // temporary render texture.
        if (!colorTex.isReadable)
        {
            RenderTexture rt = RenderTexture.GetTemporary(colorTex.width, colorTex.height);
            Graphics.Blit(colorTex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            readableColor = new Texture2D(colorTex.width, colorTex.height);
            readableColor.ReadPixels(new Rect(0f, 0f, colorTex.width, colorTex.height), 0, 0);
            readableColor.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }

        Texture2D combined = new Texture2D(width, height, TextureFormat.RGBA32, false);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Color ao = aoTex.GetPixel(x, y);
                // The colour texture is sampled bilinearly at the AO texel's normalised position,
                // so the two textures need not be the same size.
                float u = (float)x / width;
                float v = (float)y / height;
                Color color = readableColor.GetPixelBilinear(u, v);
                // Only the AO's red channel is used, since the AO is grey. A colour red of 0.8
                // under an AO of 0.5 becomes 0.4, and the colour's alpha is kept.
                combined.SetPixel(x, y, new Color(color.r * ao.r, color.g * ao.r, color.b * ao.r, color.a));
            }
        }
        combined.Apply();
        return combined;
    }

    public string BakeAndSave(GameObject model, string directory, string filename)
    {
        Texture2D aoTex = BakeAO(model);
        // Returns null without writing a file when the bake fails, and the written path otherwise.
        if (aoTex == null) return null;
        return SaveAOTexture(aoTex, directory, filename);
    }
}
