/*
 * Rebuilds the UV layout of each triangle submesh of the loaded model and creates new meshes from
 * the result. BeginUnwrap captures snapshots on the main thread, either from the PaintEngine's
 * paint managers or from every renderer under the model. It then starts RunJob on a thread-pool
 * task, which calls the atlas bridge once per snapshot and fills jobResults and jobErrors. Update
 * polls the bridge's progress until jobDone is set, then calls FinishOnMainThread exactly once.
 * That method creates the Unity meshes, fills lastResults and raises OnFinished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

public class UVUnwrapBaker : MonoBehaviour
{
    /// <summary>
    /// When positive, this resolution is applied to every snapshot. When zero or less, paint mode
    /// derives it per submesh through ResolveSubmeshResolution and renderer mode falls back to
    /// 1024.
    /// </summary>
    public int resolution;
    /// <summary>
    /// This field and the ones down to repackForDensity are copied unchanged into the bridge's
    /// UnwrapOptions for every submesh in RunJob.
    /// </summary>
    public bool bruteForce = false;
    public int padding = 4;
    public int maxIterations = 1;
    public float normalSeamWeight = 4f;
    public float maxChartArea = 0f;
    public float maxBoundaryLength = 0f;
    public float maxCost;
    public bool repackForDensity = false;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public SubmeshPriorityController submeshPriority;
    public MeshSkinRemapper skinRemapper;
    /// <summary>
    /// Selects the capture path. True walks every Renderer under the current model and passes no UV
    /// hint. False requires the Painting state and reads the meshes of the paint managers.
    /// </summary>
    public bool snapshotFromRenderers = false;
    /// <summary>
    /// Set on the worker thread when a submesh returns zero charts, so the stored error is a
    /// DescribeFailure report rather than the bridge's own error text.
    /// </summary>
    public bool lastFailureWasDiagnostic;
    public bool lastRunHadPaint;
    public bool isRunning;
    /// <summary>
    /// Runs from 0 to 1 across all submeshes. For example, on submesh 2 of 4 (currentSubmesh 1) at
    /// 50%, it is (1 + 0.5) / 4 = 0.375.
    /// </summary>
    public float progress01;
    public string progressLabel = "";
    /// <summary>
    /// Raised with false and a message from BeginUnwrap when capture fails, and otherwise from
    /// Update once the job ends, with true and a summary on success.
    /// </summary>
    public event Action<bool, string> OnFinished;
    /// <summary>
    /// Cleared at each BeginUnwrap and filled by FinishOnMainThread in snapshot order.
    /// </summary>
    public List<UVUnwrapSubmeshResult> lastResults = new List<UVUnwrapSubmeshResult>();

    List<Snapshot> snapshots = new List<Snapshot>();
    /// <summary>
    /// Indexed like snapshots. The worker writes these arrays, and the main thread reads them only
    /// after jobDone is set.
    /// </summary>
    CWUVAtlasBridge.UnwrapResult[] jobResults;
    string[] jobErrors;
    /// <summary>
    /// Set in the worker's finally block, so Update sees completion even when the worker throws.
    /// </summary>
    volatile bool jobDone;
    /// <summary>
    /// Checked by the worker between submeshes, while CWUVAtlasBridge.RequestCancel deals with the
    /// submesh in progress.
    /// </summary>
    volatile bool cancelRequested;
    /// <summary>
    /// Drives the progress display and tells the worker's catch block which error slot receives the
    /// exception message.
    /// </summary>
    volatile int currentSubmesh;
    int submeshTotal;
    /// <summary>
    /// Guarantees FinishOnMainThread runs at most once per run after jobDone turns true.
    /// </summary>
    bool built;

    /// <summary>
    /// Holds a main-thread copy of one submesh, so the worker reads plain arrays instead of
    /// querying Mesh properties.
    /// </summary>
    class Snapshot
    {
        public string baseName;
        /// <summary>
        /// Maps the submesh's object space into the local space of the model root.
        /// </summary>
        public Matrix4x4 toRootLocal;
        public Mesh sourceMesh;
        public int sourceSubmeshIndex;
        /// <summary>
        /// Holds the whole mesh's vertex array, shared by all submeshes of that mesh, and indices
        /// point into it.
        /// </summary>
        public Vector3[] verts;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] indices;
        public bool hadTangents;
        public int resolution;
        public int triangleCount;
        public int[] faceGroups;
        public int[] faceIgnore;
        public float[] faceDensity;
        public int[] polygonSizes;
        public MeshSkinData skin;
        /// <summary>
        /// Filled by BuildMesh with skin data reordered to the new vertices. It is null when the
        /// mesh is unskinned or the remap failed.
        /// </summary>
        public MeshSkinData remappedSkin;
    }

    /// <summary>
    /// Does nothing while a run is active. On a capture failure, Fail has already fired OnFinished,
    /// so this method just returns.
    /// </summary>
    public void BeginUnwrap()
    {
        if (isRunning) { Debug.LogWarning("[UVUnwrapBaker] Already running."); return; }
        lastFailureWasDiagnostic = false;
        snapshots.Clear();
        lastResults.Clear();
        // Renderer snapshots carry no paint, so this records which path ran.
        lastRunHadPaint = !snapshotFromRenderers;
        if (snapshotFromRenderers)
        {
            if (!BuildSnapshotsFromRenderers()) return;
        }
        else
        {
            if (!BuildSnapshotsFromPaintManagers()) return;
        }
        if (snapshots.Count == 0) { Fail(snapshotFromRenderers ? "No mesh geometry to unwrap." : "No painted submeshes to unwrap."); return; }

        submeshTotal = snapshots.Count;
        jobResults = new CWUVAtlasBridge.UnwrapResult[submeshTotal];
        jobErrors = new string[submeshTotal];
        jobDone = false;
        cancelRequested = false;
        currentSubmesh = 0;
        built = false;
        isRunning = true;
        progress01 = 0f;
        progressLabel = "Preparing...";

        var jobSnaps = snapshots;
        // The task is not awaited. Update observes completion through jobDone.
        Task.Run(() => RunJob(jobSnaps));
    }

    /// <summary>
    /// Skips, without error, any manager that has no mesh, has an out-of-range submesh index, uses
    /// non-triangle topology or has an empty index list.
    /// </summary>
    bool BuildSnapshotsFromPaintManagers()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            Fail("Load and paint a model before rebuilding UVs.");
            return false;
        }
        if (paintEngine == null) { Fail("PaintEngine not wired."); return false; }

        // The source polygon records are gathered once for the model, and SizesFor looks them up
        // per submesh.
        var scene = SourcePolygons.Under(appManager.modelImporter != null ? appManager.modelImporter.currentModel : null);
        int count = paintEngine.GetSubmeshCount();
        for (int p = 0; p < count; p++)
        {
            var pm = paintEngine.GetPaintManagerByIndex(p);
            if (pm == null) continue;
            var mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            int sub = pm.SubMesh;
            if (sub < 0 || sub >= mesh.subMeshCount) continue;
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            var tris = mesh.GetTriangles(sub);
            if (tris == null || tris.Length == 0) continue;

            var snap = new Snapshot();
            snap.baseName = ResolveBaseName(p);
            snap.toRootLocal = ResolveToRootLocal(pm);
            snap.sourceMesh = mesh;
            snap.sourceSubmeshIndex = sub;
            snap.verts = mesh.vertices;
            var srcNormals = mesh.normals;
            // Normals and UVs are kept only when there is one per vertex. Otherwise they are null,
            // so the bridge never receives a mismatched array.
            snap.normals = (srcNormals != null && srcNormals.Length == snap.verts.Length) ? srcNormals : null;
            var srcUv = mesh.uv;
            snap.uv = (srcUv != null && srcUv.Length == snap.verts.Length) ? srcUv : null;
            var srcTangents = mesh.tangents;
            // Tangents are not copied. This flag only tells BuildMesh to recompute them for the
            // new UVs.
            snap.hadTangents = srcTangents != null && srcTangents.Length == snap.verts.Length;
            snap.indices = tris;
            snap.triangleCount = tris.Length / 3;
            snap.polygonSizes = SizesFor(scene, mesh, sub);
            // An explicit resolution wins. For example, resolution 0 with a first-layer render
            // texture 2048 wide gives 2048, which the priority controller may then adjust.
            snap.resolution = resolution > 0 ? resolution : ResolveSubmeshResolution(pm);
            if (submeshPriority != null) snap.resolution = submeshPriority.ApplyToResolution(p, snap.resolution);
            snap.skin = CaptureSkin(pm.gameObject, mesh);
            snapshots.Add(snap);
        }
        return true;
    }

    bool BuildSnapshotsFromRenderers()
    {
        GameObject go = (appManager != null && appManager.modelImporter != null) ? appManager.modelImporter.currentModel : null;
        if (go == null) { Fail("Load a model before rebuilding UVs."); return false; }
        // Combined below with each renderer's localToWorldMatrix to express the geometry in
        // root-local space.
        var goToRoot = go.transform.worldToLocalMatrix;

        // Slot names come from a component on the model and fall back to the importer's last
        // recorded names.
        var slotNames = go.GetComponent<ImportedMaterialSlotNames>();
        if (slotNames == null && appManager != null && appManager.modelImporter != null)
            slotNames = appManager.modelImporter.lastMaterialSlotNames;
        int fallbackResolution = resolution > 0 ? resolution : 1024;

        var scene = SourcePolygons.Under(go);
        // Inactive children are included as well.
        var meshRenderers = go.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in meshRenderers)
        {
            if (renderer == null) continue;
            var mesh = ResolveRendererMesh(renderer);
            if (mesh == null) continue;
            // Each array is read once per renderer and shared by all of that renderer's submesh
            // snapshots.
            var verts = mesh.vertices;
            if (verts == null || verts.Length == 0) continue;

            var srcNormals = mesh.normals;
            bool hasNormals = srcNormals != null && srcNormals.Length == verts.Length;
            var srcTangents = mesh.tangents;
            bool hadTangents = srcTangents != null && srcTangents.Length == verts.Length;
            var toLocal = goToRoot * renderer.transform.localToWorldMatrix;

            int subMeshCount = mesh.subMeshCount;
            for (int sub = 0; sub < subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                var tris = mesh.GetTriangles(sub);
                if (tris == null || tris.Length == 0) continue;

                var snap = new Snapshot();
                snap.baseName = ResolveRendererBaseName(renderer, sub, slotNames);
                snap.toRootLocal = toLocal;
                snap.sourceMesh = mesh;
                snap.sourceSubmeshIndex = sub;
                snap.verts = verts;
                snap.normals = hasNormals ? srcNormals : null;
                snap.uv = null;
                snap.hadTangents = hadTangents;
                snap.indices = tris;
                snap.triangleCount = tris.Length / 3;
                snap.polygonSizes = SizesFor(scene, mesh, sub);
                snap.resolution = fallbackResolution;
                snap.skin = CaptureSkin(renderer.gameObject, mesh);
                snapshots.Add(snap);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null when no source polygon record matches the mesh and submesh.
    /// </summary>
    static int[] SizesFor(List<SourcePolygons> records, Mesh mesh, int submesh)
    {
        var p = SourcePolygons.For(records, mesh, submesh);
        return p != null ? p.SizesFor(submesh) : null;
    }

    /// <summary>
    /// Meshes without bindposes return null. A skinned mesh with no remapper wired also returns
    /// null after a warning, so the rebuilt mesh is static.
    /// </summary>
    MeshSkinData CaptureSkin(GameObject owner, Mesh mesh)
    {
        if (mesh == null || mesh.bindposeCount == 0) return null;
        if (skinRemapper == null)
        {
            Debug.LogWarning("[UVUnwrapBaker] '" + mesh.name + "' is skinned but no MeshSkinRemapper is wired - it will rebuild as static geometry and stop animating. Wire one in TestSceneSetup.");
            return null;
        }
        var smr = skinRemapper.FindSkinnedRenderer(owner);
        return skinRemapper.Capture(smr, mesh);
    }

    /// <summary>
    /// Skinned renderers supply their sharedMesh, and other renderers need a MeshFilter. Anything
    /// else yields null, and the caller skips it.
    /// </summary>
    static Mesh ResolveRendererMesh(Renderer renderer)
    {
        if (renderer == null) return null;
        var smr = renderer as SkinnedMeshRenderer;
        if (smr != null) return smr.sharedMesh;
        var mf = renderer.GetComponent<MeshFilter>();
        if (mf != null) return mf.sharedMesh;
        return null;
    }

    /// <summary>
    /// Tries the authored slot name, then the material name with " (Instance)" removed, then the
    /// GameObject name. Each candidate is used only when PaintEngine does not treat it as generic,
    /// with "submesh" plus the index as the last resort.
    /// </summary>
    static string ResolveRendererBaseName(Renderer renderer, int submesh, ImportedMaterialSlotNames slotNames)
    {
        if (slotNames != null)
        {
            string authored = slotNames.NameForSlot(renderer, submesh);
            if (!PaintEngine.IsGenericSubmeshName(authored)) return authored;
        }

        var materials = renderer.sharedMaterials;
        if (materials != null && submesh < materials.Length && materials[submesh] != null)
        {
            string matName = materials[submesh].name.Replace(" (Instance)", "");
            if (!PaintEngine.IsGenericSubmeshName(matName)) return matName;
        }

        string goName = renderer.gameObject.name;
        if (!PaintEngine.IsGenericSubmeshName(goName)) return goName;

        return "submesh" + submesh;
    }

    /// <summary>
    /// The run still ends through Update, which reports the cancellation once the worker stops.
    /// </summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        CWUVAtlasBridge.RequestCancel();
        progressLabel = "Cancelling...";
    }

    /// <summary>
    /// Runs on a thread-pool thread and handles snapshots in order. It stops at the first
    /// cancellation, bridge failure, empty result or exception, which leaves the later result slots
    /// at their defaults.
    /// </summary>
    void RunJob(List<Snapshot> snaps)
    {
        try
        {
            for (int i = 0; i < snaps.Count; i++)
            {
                // The error is recorded at index i so that FinishOnMainThread finds it.
                if (cancelRequested) { jobErrors[i] = "Cancelled."; break; }
                currentSubmesh = i;
                var snap = snaps[i];

                // The bridge receives the rescaled positions. unwrapScale is only logged and
                // reported, and output vertices are later rebuilt from the original positions.
                var normVerts = NormalizePositions(snap.verts, out float unwrapScale);

                var input = new CWUVAtlasBridge.UnwrapInput
                {
                    positions = normVerts,
                    indices = snap.indices,
                    normals = snap.normals,
                    uvs = snap.uv,
                    faceGroups = snap.faceGroups,
                    faceIgnore = snap.faceIgnore,
                    faceDensity = snap.faceDensity,
                };

                // Stats are measured on the original positions, not the rescaled ones.
                var inStats = MeasureInput(snap.verts, snap.indices);
                Debug.Log("[UVUnwrapBaker][DIAG] submesh " + i + " unwrapScale=" + unwrapScale + " IN "
                    + DescribeInput(snap, inStats));

                var opts = new CWUVAtlasBridge.UnwrapOptions
                {
                    resolution = snap.resolution,
                    padding = padding,
                    bruteForce = bruteForce,
                    maxIterations = maxIterations,
                    normalSeamWeight = normalSeamWeight,
                    maxChartArea = maxChartArea,
                    maxBoundaryLength = maxBoundaryLength,
                    maxCost = maxCost,
                    repackForDensity = repackForDensity,
                };

                CWUVAtlasBridge.UnwrapResult result = default;
                string err = null;
                if (!CWUVAtlasBridge.TryUnwrap(input, opts, ref result, ref err))
                {
                    jobErrors[i] = err ?? "Unwrap failed.";
                    break;
                }
                var warn = CWUVAtlasBridge.GetLastWarning();
                Debug.Log("[UVUnwrapBaker][DIAG] submesh " + i + " OUT charts=" + result.chartCount
                    + " verts=" + (result.uvs != null ? result.uvs.Length : 0)
                    + " atlas=" + result.atlasWidth + "x" + result.atlasHeight
                    + " util=" + result.utilization + " | warn=\"" + warn + "\"");

                // A successful return with zero charts or no UVs still counts as a failure.
                // DescribeFailure then explains the likely cause from the input stats.
                if (result.chartCount <= 0 || result.uvs == null || result.uvs.Length == 0)
                {
                    jobErrors[i] = DescribeFailure(i, snap.baseName, inStats, unwrapScale, warn);
                    lastFailureWasDiagnostic = true;
                    Debug.LogError("[UVUnwrapBaker] " + jobErrors[i]);
                    break;
                }
                jobResults[i] = result;
            }
        }
        catch (Exception e)
        {
            // The bounds check keeps the message write inside jobErrors.
            if (currentSubmesh >= 0 && currentSubmesh < jobErrors.Length)
                jobErrors[currentSubmesh] = e.Message;
        }
        finally
        {
            jobDone = true;
        }
    }

    /// <summary>
    /// Progress changes only when the bridge reports it. For example, stage 1 at 40% on submesh 3
    /// of 5 shows "Submesh 3/5 - computing charts 40%" with progress01 = (2 + 0.4) / 5 = 0.48.
    /// </summary>
    void Update()
    {
        if (!isRunning) return;
        if (!jobDone)
        {
            if (CWUVAtlasBridge.GetProgress(out int stage, out int percent))
            {
                float within = Mathf.Clamp01(percent / 100f);
                float overall = currentSubmesh + within;
                progress01 = submeshTotal > 0 ? Mathf.Clamp01(overall / submeshTotal) : 0f;
                progressLabel = "Submesh " + (currentSubmesh + 1) + "/" + submeshTotal + " - " + StageName(stage) + " " + percent + "%";
            }
            return;
        }
        if (built) return;
        built = true;
        FinishOnMainThread();
    }

    void FinishOnMainThread()
    {
        string firstError = null;
        // Takes the first non-empty error in submesh order.
        for (int i = 0; i < jobErrors.Length; i++)
        {
            if (!string.IsNullOrEmpty(jobErrors[i])) { firstError = jobErrors[i]; break; }
        }
        // Cancellation takes precedence over any error when the message is chosen.
        if (cancelRequested || firstError != null)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, cancelRequested ? "UV rebuild cancelled." : "UV rebuild failed: " + firstError);
            return;
        }

        int totalCharts = 0;
        float sumUtil = 0f;
        // An exception while building meshes is reported through OnFinished rather than thrown
        // into Update.
        try
        {
            for (int si = 0; si < snapshots.Count; si++)
            {
                var snap = snapshots[si];
                var r = jobResults[si];
                var mesh = BuildMesh(snap, r);
                lastResults.Add(new UVUnwrapSubmeshResult
                {
                    baseName = snap.baseName,
                    newMesh = mesh,
                    toRootLocal = snap.toRootLocal,
                    sourceMesh = snap.sourceMesh,
                    sourceSubmeshIndex = snap.sourceSubmeshIndex,
                    newVertexCount = r.uvs != null ? r.uvs.Length : 0,
                    triangleCount = snap.triangleCount,
                    polygonSizes = snap.polygonSizes,
                    chartCount = r.chartCount,
                    utilization = r.utilization,
                    atlasWidth = r.atlasWidth,
                    atlasHeight = r.atlasHeight,
                    resolution = snap.resolution,
                    skin = snap.remappedSkin,
                });
                totalCharts += r.chartCount;
                sumUtil += r.utilization;
            }
        }
        catch (Exception e)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, "UV rebuild failed while building meshes: " + e.Message);
            return;
        }

        isRunning = false;
        progress01 = 1f;
        progressLabel = "Done";
        // Averages utilization over the snapshots. For example, 0.6 and 0.8 report 70%.
        float avgUtil = snapshots.Count > 0 ? sumUtil / snapshots.Count : 0f;
        string msg = snapshots.Count + " submesh(es), " + totalCharts + " charts, " + Mathf.RoundToInt(avgUtil * 100f) + "% avg utilization.";
        Fire(true, msg);
    }

    /// <summary>
    /// r.xrefs maps each output vertex to its source vertex, so one source vertex split across
    /// charts appears several times. outCount can therefore exceed the source count.
    /// </summary>
    Mesh BuildMesh(Snapshot snap, CWUVAtlasBridge.UnwrapResult r)
    {
        int outCount = r.uvs.Length;
        var newVerts = new Vector3[outCount];
        var newNormals = snap.normals != null ? new Vector3[outCount] : null;
        var newUv = new Vector2[outCount];

        for (int i = 0; i < outCount; i++)
        {
            int src = r.xrefs[i];
            // An out-of-range xref falls back to source vertex 0.
            if (src < 0 || src >= snap.verts.Length) src = 0;
            newVerts[i] = snap.verts[src];
            if (newNormals != null) newNormals[i] = snap.normals[src];
            newUv[i] = r.uvs[i];
        }

        var mesh = new Mesh();
        mesh.name = snap.baseName + "_uv";
        // Above 65534 vertices, the mesh switches to 32-bit indices. The index format is set
        // before the vertices are assigned.
        if (outCount > 65534) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = newVerts;
        if (newNormals != null) mesh.normals = newNormals;
        mesh.uv = newUv;
        mesh.subMeshCount = 1;
        mesh.SetTriangles(r.indices, 0);

        snap.remappedSkin = null;
        if (snap.skin != null && skinRemapper != null)
        {
            // Skin data is remapped through the same xrefs, so the weights follow the duplicated
            // vertices.
            var remapped = skinRemapper.Remap(snap.skin, r.xrefs);
            if (remapped != null && skinRemapper.ApplyToMesh(mesh, remapped))
                snap.remappedSkin = remapped;
            else
                Debug.LogWarning("[UVUnwrapBaker] Skin remap failed for '" + snap.baseName + "' - it will rebuild as static geometry.");
        }

        // Bounds are recomputed from the new vertices. Tangents are rebuilt only when the source
        // had them, because the new UVs change the tangent basis.
        mesh.RecalculateBounds();
        if (snap.hadTangents) MeshTangentSanitizer.RecalculateAndSanitize(mesh);
        return mesh;
    }

    /// <summary>
    /// Uses the loaded model's transform as the root when it is known, and otherwise the hierarchy
    /// root of the paint manager.
    /// </summary>
    Matrix4x4 ResolveToRootLocal(PaintManager pm)
    {
        Transform root = (appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null)
            ? appManager.modelImporter.currentModel.transform
            : pm.gameObject.transform.root;
        return root.worldToLocalMatrix * pm.gameObject.transform.localToWorldMatrix;
    }

    string ResolveBaseName(int positional)
    {
        string name = paintEngine.GetProperSubmeshName(positional);
        if (!string.IsNullOrEmpty(name)) return name;
        return "submesh" + positional;
    }

    /// <summary>
    /// Uses the width of the first layer's render texture, then the engine's paint resolution
    /// override, then 1024.
    /// </summary>
    int ResolveSubmeshResolution(PaintManager pm)
    {
        if (pm != null && pm.Initialized && pm.LayersController != null && pm.LayersController.Layers != null && pm.LayersController.Layers.Count > 0)
        {
            var layer = pm.LayersController.Layers[0];
            if (layer != null && layer.RenderTexture != null && layer.RenderTexture.width > 0)
                return layer.RenderTexture.width;
        }
        if (paintEngine != null && paintEngine.paintResolutionOverride > 0)
            return paintEngine.paintResolutionOverride;
        return 1024;
    }

    /// <summary>
    /// Rescales positions so the largest bounding-box extent becomes 1, but only when that extent
    /// lies outside (0.25, 100). For example, an extent of 0.01 gives scale 100 and a new array,
    /// while an extent of 10 returns the input array with scale 1.
    /// </summary>
    static Vector3[] NormalizePositions(Vector3[] verts, out float scale)
    {
        scale = 1f;
        if (verts == null || verts.Length == 0) return verts;

        Vector3 min = verts[0], max = verts[0];
        for (int i = 1; i < verts.Length; i++)
        {
            min = Vector3.Min(min, verts[i]);
            max = Vector3.Max(max, verts[i]);
        }
        Vector3 size = max - min;
        float maxExtent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // A flat or single-point box is returned unchanged with scale 1.
        if (maxExtent <= 1e-9f) return verts;

        scale = 1f / maxExtent;
        if (maxExtent > 0.25f && maxExtent < 100f)
        {
            scale = 1f;
            return verts;
        }

        var scaled = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) scaled[i] = verts[i] * scale;
        return scaled;
    }

    public struct InputStats
    {
        public int verts;
        public int tris;
        public Vector3 bboxSize;
        public double totalArea;
        public int degenerateTris;
        public int nanVerts;
    }

    /// <summary>
    /// Vertices with a NaN or infinite coordinate are counted and left out of the bounding box.
    /// Triangles with out-of-range indices count as degenerate and add no area.
    /// </summary>
    public static InputStats MeasureInput(Vector3[] v, int[] tris)
    {
        var s = new InputStats();
        if (v == null || v.Length == 0) return s;

        s.verts = v.Length;
        s.tris = tris != null ? tris.Length / 3 : 0;

        Vector3 min = Vector3.zero, max = Vector3.zero;
        bool any = false;
        for (int i = 0; i < v.Length; i++)
        {
            var p = v[i];
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) ||
                float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
            {
                s.nanVerts++;
                continue;
            }
            if (!any) { min = max = p; any = true; continue; }
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        s.bboxSize = any ? (max - min) : Vector3.zero;

        for (int t = 0; t + 2 < (tris != null ? tris.Length : 0); t += 3)
        {
            int ia = tris[t], ib = tris[t + 1], ic = tris[t + 2];
            if (ia < 0 || ib < 0 || ic < 0 || ia >= v.Length || ib >= v.Length || ic >= v.Length)
            {
                s.degenerateTris++;
                continue;
            }
            var cross = Vector3.Cross(v[ib] - v[ia], v[ic] - v[ia]);
            float area = cross.magnitude;
            // The triangle area is half the cross product's magnitude. For example, (0,0,0),
            // (1,0,0), (0,1,0) gives magnitude 1 and area 0.5. The degenerate threshold below is
            // applied to the magnitude, not to the area.
            s.totalArea += area * 0.5;
            if (area <= 1e-10f) s.degenerateTris++;
        }
        return s;
    }

    static string DescribeInput(Snapshot snap, InputStats st)
    {
        if (snap.verts == null || snap.verts.Length == 0) return "verts=0";
        return "verts=" + st.verts + " tris=" + st.tris + " res=" + snap.resolution + " normals=" + (snap.normals != null) + " uvHint=" + (snap.uv != null) + " " + DescribeStats(st);
    }

    public static string DescribeStats(InputStats st)
    {
        return "bbox=(" + st.bboxSize.x.ToString("G4") + "," + st.bboxSize.y.ToString("G4") + "," + st.bboxSize.z.ToString("G4")
            + ") totalArea=" + st.totalArea.ToString("G4")
            + " degenerateTris=" + st.degenerateTris + "/" + st.tris + " NaNverts=" + st.nanVerts;
    }

    /// <summary>
    /// A negative submeshIndex switches the wording to a whole mesh. The causes are tested in
    /// order: no geometry, invalid vertices, all triangles degenerate, largest extent under 0.001,
    /// and otherwise an unexplained refusal.
    /// </summary>
    public static string DescribeFailure(int submeshIndex, string submeshName, InputStats st, float unwrapScale, string warning)
    {
        string which;
        if (submeshIndex < 0)
            which = string.IsNullOrEmpty(submeshName) ? "this mesh" : "the " + submeshName;
        else
            which = "submesh " + submeshIndex + (string.IsNullOrEmpty(submeshName) ? "" : " (\"" + submeshName + "\")");

        string cause;
        if (st.verts == 0 || st.tris == 0)
            cause = "That submesh has no triangles to unwrap.";
        else if (st.nanVerts > 0)
            cause = "It has " + st.nanVerts + " invalid (NaN/infinite) vertices - the mesh itself is damaged, so "
                + "rescaling or re-importing at a different size will NOT help. Re-export it from the source package.";
        else if (st.degenerateTris >= st.tris)
            cause = "EVERY triangle has zero area even though the mesh has a real size - the vertices are collapsed or "
                + "duplicated on top of each other. Weld/clean the mesh in your modeling tool first.";
        else if (Mathf.Max(st.bboxSize.x, Mathf.Max(st.bboxSize.y, st.bboxSize.z)) < 0.001f)
            cause = "The submesh reaches xatlas microscopically small, so every face falls under its fixed "
                + "minimum-area limit. This is a mesh-SCALE problem: scale the mesh up in your modeling tool and "
                + "re-import.";
        else
            cause = "The mesh size and area look reasonable, so this is NOT the usual scale problem - xatlas refused it "
                + "for another reason. The warning it returned is the lead to follow.";

        return "Rebuild UVs failed: xatlas produced 0 charts for " + which + ". " + cause
            + "\n\nMeasurements handed to xatlas: " + DescribeStats(st) + " unwrapScale=" + unwrapScale.ToString("G4")
            + "\nxatlas warning: \"" + (string.IsNullOrEmpty(warning) ? "(none)" : warning) + "\"";
    }

    /// <summary>
    /// Unknown stage numbers display as "working".
    /// </summary>
    static string StageName(int stage)
    {
        switch (stage)
        {
            case 0: return "adding mesh";
            case 1: return "computing charts";
            case 2: return "packing";
            case 3: return "building";
            case 4: return "done";
            default: return "working";
        }
    }

    void Fail(string message)
    {
        Debug.LogWarning("[UVUnwrapBaker] " + message);
        Fire(false, message);
    }

    /// <summary>
    /// Does nothing when nobody has subscribed to OnFinished.
    /// </summary>
    void Fire(bool ok, string message)
    {
        if (OnFinished != null) OnFinished(ok, message);
    }
}
