using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using XDPaint;
using BlendingMode = XDPaint.Core.BlendingMode;

/// <summary>
/// Shared machinery for passes that bake a map directly onto the mesh: anything
/// fully describable by a per-texel color function.
///
/// A map is implemented by subclassing this and overriding:
///   * MapName              - layer name + export file suffix
///   * LayerBlend           - how the finished layer is composited
///   * BakeSubmeshRoutine() - the actual shading, per texel
///
/// The base finds the current model, collects the paint targets, rasterizes each
/// sub-mesh with MeshBakeRasterizer, pads the seams of the baked region, writes
/// the result into the layer and reports progress. A bake can run synchronously
/// or as a coroutine and can be cancelled.
/// </summary>
public abstract class MeshMapBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public TextureExporter textureExporter;

    /// <summary>
    /// Name of the layer the map is baked into. "" = MapName.
    /// </summary>
    public string         layerNameOverride    = "";
    /// <summary>
    /// Texels to flood past the baked islands. 0 disables.
    /// </summary>
    public int            seamPadPixels        = 4;
    public MeshBakeRasterizer rasterizer;
    public int            resolution           = 0;  // 0 = match the paint layer

    /// <summary>
    /// Skip sub-meshes the layer manager reports as hidden.
    /// </summary>
    public bool           skipHiddenSubmeshes  = true;

    public float frameBudgetMs = 20f;

    public bool   isBaking;
    public float  progress;
    public bool   lastBakeCancelled;
    public int    lastSubmeshesBaked;
    public Texture2D lastBaked;

    // Positional indices of the sub-meshes the last bake wrote.
    public List<int> lastBakedPositional = new List<int>();
    // Baked textures the baker owns. They are destroyed when the next bake
    // starts or on OnDestroy.
    public List<Texture2D> lastBakedTextures = new List<Texture2D>();

    private bool cancelRequested;
    private bool runSynchronous;
    private object layerHandle;
    private List<MeshCollider> addedColliders = new List<MeshCollider>();

    // ---------------- the overrides every map provides ----------------

    /// Display name: layer name and export file suffix.
    public abstract string MapName { get; }

    /// Bakes one sub-mesh into <paramref name="pixels"/>, marking each texel it
    /// writes, reporting progress and finally the result.
    protected abstract IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result);

    /// True when the map needs mesh colliders on the model while baking.
    public virtual bool NeedsModelColliders
    {
        get { return false; }
    }

    /// How the finished layer is composited.
    public virtual BlendingMode LayerBlend
    {
        get { return BlendingMode.Normal; }
    }

    /// True when the baked texture holds linear data.
    public virtual bool LinearTexture
    {
        get { return false; }
    }

    protected virtual void OnBeforeBake(GameObject model)
    {
    }

    protected virtual void OnAfterBake()
    {
    }

    protected bool Cancelled()
    {
        return cancelRequested;
    }

    protected bool Synchronous()
    {
        return runSynchronous;
    }

    public string LayerName()
    {
        if (!string.IsNullOrEmpty(layerNameOverride)) return layerNameOverride;
        return MapName;
    }

    /// <summary>
    /// Finds (or creates) the layer this map bakes into and makes it active.
    /// Returns its index, or -1 when no layer is available.
    /// </summary>
    public int EnsureLayer()
    {
        if (layerManager == null || !layerManager.HasLayers()) return -1;

        int index = layerManager.IndexOfLayer(layerHandle);
        if (index < 0) index = layerManager.FindLayerByName(LayerName());
        if (index < 0)
        {
            index = layerManager.AddLayerWithTexture(LayerName(), Texture2D.blackTexture, false);
            if (index < 0)
            {
                Debug.LogWarning("[" + MapName + "] Could not create the layer.");
                return -1;
            }
            Debug.Log("[" + MapName + "] Created layer '" + LayerName() + "' at index " + index + ".");
        }

        layerManager.SetActiveLayer(index);
        layerHandle = layerManager.GetLayerHandle(index);
        return index;
    }

    [ContextMenu("Bake Into Own Layer")]
    public bool BakeIntoOwnLayer()
    {
        int index = EnsureLayer();
        if (index < 0) return false;
        return BakeIntoLayer(index);
    }

    public void StartBakeIntoOwnLayer(Action<float, string> onProgress, Action<bool> onDone)
    {
        int index = EnsureLayer();
        if (index < 0)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartBakeIntoLayer(index, onProgress, onDone);
    }

    /// <summary>
    /// Bakes into the given layer in one go, without yielding.
    /// </summary>
    public bool BakeIntoLayer(int layerIndex)
    {
        if (isBaking)
        {
            Debug.LogWarning("[" + MapName + "] A bake is already running.");
            return false;
        }

        // The routine is drained on the caller's thread; with synchronous set it never yields, so
        // this loop ends once the whole bake is done.
        IEnumerator routine = BakeRoutine(layerIndex, null, null, true);
        // Success needs at least one written sub-mesh and no cancel, matching the value passed to
        // onDone.
        while (routine.MoveNext()) { }
        return lastSubmeshesBaked > 0 && !lastBakeCancelled;
    }

    /// <summary>
    /// Bakes into the given layer as a coroutine.
    /// </summary>
    public void StartBakeIntoLayer(int layerIndex, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking)
        {
            Debug.LogWarning("[" + MapName + "] A bake is already running.");
            if (onDone != null) onDone(false);
            return;
        }
        if (layerManager == null || !layerManager.HasLayers() || paintEngine == null)
        {
            Debug.LogWarning("[" + MapName + "] No paint layers available.");
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(layerIndex, onProgress, onDone, false));
    }

    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    private IEnumerator BakeRoutine(int layerIndex, Action<float, string> onProgress, Action<bool> onDone, bool synchronous)
    {
        // isBaking is set before any yield, so a second Start or BakeIntoLayer call during this
        // bake is refused.
        isBaking = true;
        runSynchronous = synchronous;
        cancelRequested = false;
        lastBakeCancelled = false;
        lastSubmeshesBaked = 0;
        progress = 0f;
        if (onProgress != null) onProgress(0f, "Preparing...");

        GameObject model = FindCurrentModel();
        // Every early exit has to clear isBaking itself, or no later bake could start.
        if (model == null || layerManager == null || !layerManager.HasLayers() || paintEngine == null)
        {
            isBaking = false;
            if (onDone != null) onDone(false);
            yield break;
        }

        EnsureRasterizer();
        List<MeshMapBakeTarget> targets = CollectTargets(layerIndex);
        if (targets.Count == 0)
        {
            Debug.LogWarning("[" + MapName + "] No active submeshes to bake (all hidden?).");
            isBaking = false;
            if (onDone != null) onDone(false);
            yield break;
        }

        // The previous bake's textures are released only once this bake is known to have targets,
        // so a bake with nothing to do leaves the last result exportable.
        DestroyOwnedTextures();
        if (NeedsModelColliders) SetupColliders(model);
        OnBeforeBake(model);

        float startTime = Time.realtimeSinceStartup;
        int baked = 0;
        for (int i = 0; i < targets.Count && !cancelRequested; i++)
        {
            MeshMapBakeTarget target = targets[i];
            // Resolution falls back from the explicit setting to the layer's own width and then to
            // 1024, so a layer without a render texture still gets a square buffer.
            int res = resolution > 0 ? resolution : target.layerResolution;
            if (res <= 0) res = 1024;

            // Each target owns an equal slice of the bar: with 4 targets, target 2 reports from
            // 0.5 to 0.75 as its sub-progress goes from 0 to 1.
            float baseProgress = (float)i / targets.Count;
            float span = 1f / targets.Count;
            string label = "Submesh " + (i + 1) + " of " + targets.Count;
            Report(onProgress, baseProgress, label + " - mapping UVs");

            rasterizer.resolution = res;
            // A sub-mesh the rasterizer rejects is skipped without counting as baked; it does not
            // fail the whole bake.
            if (!rasterizer.Rasterize(target.mesh, target.transform, target.submesh)) continue;

            // One frame is yielded after rasterizing so a cancel made meanwhile is seen before the
            // costly per-texel pass.
            if (!synchronous) yield return null;
            if (cancelRequested) break;

            // Buffers are row-major res*res; written marks which texels the map covered and drives
            // the seam padding.
            Color[] pixels = new Color[res * res];
            bool[] written = new bool[res * res];
            bool ok = false;
            IEnumerator sub = BakeSubmeshRoutine(target, res, pixels, written,
                (f, msg) => Report(onProgress, baseProgress + span * Mathf.Clamp01(f), label + " - " + msg),
                r => ok = r);
            while (sub.MoveNext())
            {
                // Synchronous bakes still step the sub-routine to the end but drop its yields.
                if (!synchronous) yield return sub.Current;
            }

            // Cancelled or failed sub-meshes leave their part of the layer untouched.
            if (cancelRequested || !ok) continue;

            Texture2D tex = BuildTexture(pixels, written, res);
            layerManager.OverwriteLayerWithImage(layerIndex, tex, target.positional);
            lastBaked = tex;
            // Positional index and texture are kept in step so each texture can be matched to the
            // sub-mesh it went into.
            lastBakedPositional.Add(target.positional);
            lastBakedTextures.Add(tex);
            baked++;
        }

        // OnAfterBake and collider cleanup run after the loop whether or not it was cancelled, so
        // temporary colliders never outlive a bake.
        OnAfterBake();
        if (NeedsModelColliders) CleanupColliders();

        if (baked > 0)
        {
            // Blend mode, visibility and the re-render are applied only when something was
            // written, so an empty or fully cancelled bake leaves the layer as it was.
            layerManager.SetLayerBlendingMode(layerIndex, LayerBlend);
            layerManager.SetLayerVisible(layerIndex, true);
            layerManager.RenderAll();
            // The handle is refreshed so EnsureLayer finds this layer again even if its index
            // moves.
            layerHandle = layerManager.GetLayerHandle(layerIndex);
        }

        lastSubmeshesBaked = baked;
        // A cancel that arrives after the last sub-mesh still marks the bake as cancelled.
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);

        Debug.Log("[" + MapName + "] Baked " + baked + " submesh(es) into layer '" + layerManager.GetLayerName(layerIndex)
                  + "' in " + (Time.realtimeSinceStartup - startTime).ToString("F2") + "s"
                  + (lastBakeCancelled ? " (CANCELLED)." : "."));
        if (onDone != null) onDone(baked > 0 && !lastBakeCancelled);
    }

    private void Report(Action<float, string> onProgress, float f, string msg)
    {
        progress = Mathf.Clamp01(f);
        if (onProgress != null) onProgress(progress, msg);
    }

    /// <summary>
    /// One target per initialized paint manager (by positional index), skipping
    /// hidden sub-meshes when requested.
    /// </summary>
    public List<MeshMapBakeTarget> CollectTargets(int layerIndex)
    {
        List<MeshMapBakeTarget> targets = new List<MeshMapBakeTarget>();
        if (paintEngine == null) return targets;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            // The loop index i is the positional index, so skipped managers leave gaps rather than
            // renumbering the rest.
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (skipHiddenSubmeshes && layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (pm.ObjectForPainting == null) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            MeshMapBakeTarget target = default(MeshMapBakeTarget);
            target.pm = pm;
            target.positional = i;
            target.mesh = mesh;
            target.transform = pm.ObjectForPainting.transform;
            // SubMesh is clamped into range; a mesh reporting zero sub-meshes uses 0.
            target.submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            target.layerResolution = 0;

            var layers = pm.LayersController.Layers;
            if (layers != null && layerIndex >= 0 && layerIndex < layers.Count
                && layers[layerIndex] != null && layers[layerIndex].RenderTexture != null)
            {
                // The layer width is taken as the square bake size.
                target.layerResolution = layers[layerIndex].RenderTexture.width;
            }
            targets.Add(target);
        }
        return targets;
    }

    public GameObject FindCurrentModel()
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>();
        if (appManager == null || appManager.modelImporter == null)
        {
            Debug.LogError("[" + MapName + "] No AppManager found.");
            return null;
        }

        GameObject model = appManager.modelImporter.currentModel;
        if (model == null) Debug.LogError("[" + MapName + "] No model loaded.");
        return model;
    }

    /// <summary>
    /// World bounds of every active renderer under the model.
    /// </summary>
    public static Bounds ModelBounds(GameObject model)
    {
        // With no active renderer the result is the default zero-size bounds at the origin.
        Bounds bounds = default(Bounds);
        bool first = true;
        if (model == null) return bounds;

        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.gameObject.activeInHierarchy) continue;
            if (first)
            {
                bounds = r.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        return bounds;
    }

    private void EnsureRasterizer()
    {
        if (rasterizer != null) return;
        rasterizer = GetComponent<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
    }

    private void SetupColliders(GameObject model)
    {
        addedColliders.Clear();

        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!mf.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh)) continue;
            MeshCollider col = mf.GetComponent<MeshCollider>();
            if (col == null)
            {
                col = mf.gameObject.AddComponent<MeshCollider>();
                // Only colliders created here are recorded, so cleanup never removes colliders the
                // model already had.
                addedColliders.Add(col);
            }
            col.sharedMesh = mf.sharedMesh;
        }

        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!smr.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(smr.sharedMesh)) continue;
            MeshCollider col = smr.GetComponent<MeshCollider>();
            if (col == null)
            {
                col = smr.gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(col);
            }
            // Skinned meshes get a collider matching the current pose rather than the bind-pose
            // sharedMesh.
            SkinnedMeshSnapshot.PointColliderAtPosed(smr, col);
        }
    }

    private void CleanupColliders()
    {
        for (int i = 0; i < addedColliders.Count; i++)
        {
            if (addedColliders[i] != null) Destroy(addedColliders[i]);
        }
        addedColliders.Clear();
    }

    private void OnDestroy()
    {
        CleanupColliders();
        DestroyOwnedTextures();
    }

    private void DestroyOwnedTextures()
    {
        for (int i = 0; i < lastBakedTextures.Count; i++)
        {
            if (lastBakedTextures[i] != null) Destroy(lastBakedTextures[i]);
        }
        lastBakedTextures.Clear();
        lastBakedPositional.Clear();
        lastBaked = null;
    }

    /// <summary>
    /// Pads the seams of the baked region and builds the texture.
    /// </summary>
    public Texture2D BuildTexture(Color[] pixels, bool[] written, int res)
    {
        if (seamPadPixels > 0)
            AOSeamDilator.Dilate(pixels, (bool[])written.Clone(), res, res, seamPadPixels, true);

        // The last argument marks the texture as linear so data maps are not sRGB-converted.
        Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, LinearTexture);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply(false);
        return tex;
    }

    [ContextMenu("Export Last Map To PNG")]
    public void ExportLast()
    {
        if (lastBaked == null)
        {
            Debug.LogWarning("[" + MapName + "] Nothing baked yet.");
            return;
        }

        // Spaces are removed from MapName, so "Ambient Occlusion" becomes
        // "Model_AmbientOcclusion.png".
        string fileName = (appManager != null ? appManager.currentModelName : "Model") + "_" + MapName.Replace(" ", "") + ".png";
        if (textureExporter != null)
        {
            textureExporter.ExportSingleTexture(lastBaked, fileName);
            return;
        }

        // Without an exporter the PNG goes to persistentDataPath and overwrites any file with the
        // same name.
        string path = Path.Combine(Application.persistentDataPath, fileName);
        File.WriteAllBytes(path, lastBaked.EncodeToPNG());
        Debug.Log("[" + MapName + "] Saved " + path);
    }
}
