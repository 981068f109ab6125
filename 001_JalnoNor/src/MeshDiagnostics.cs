/*
 * Builds a plain-text diagnosis report for the loaded model's meshes. The report covers vertex and
 * triangle counts, NaN/Inf positions, degenerate triangles and UV coverage, and adds edge and
 * duplicate-vertex counts for meshes at or under a triangle limit. Mesh data is first copied into
 * plain arrays on the main thread, from the active paint managers or, when those yield nothing,
 * from every mesh under the current model. BeginDiagnosis then runs the analysis on a Task while
 * Update polls fields shared under one lock and forwards progress and the finished report through
 * the callbacks. RunDiagnosis does the same work inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using XDPaint;

// Diagnostics for the loaded model: mesh / UV analysis. The analysis runs on a
// background thread and the report is handed over once it is ready, with progress
// updates while it runs. Purely read-only: it never modifies a mesh.
public class MeshDiagnostics : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;
    public ModelImporter modelImporter;

    /// <summary>
    /// Read and written on the main thread only: BeginDiagnosis sets it and Update clears it when
    /// the result arrives, so a BeginDiagnosis call made while a task is in flight returns at once.
    /// </summary>
    public bool running;

    // Last completed report text.
    public string lastReport = "";

    /// <summary>
    /// All three callbacks run on the main thread: OnBegin directly from BeginDiagnosis, the other
    /// two from Update.
    /// </summary>
    public Action<string> OnComplete;    // report text
    public Action<string, int> OnBegin;  // file path, total triangle count
    public Action<string, string> OnProgress;  // (partial report so far, current activity)

    // A per-triangle area below this (m^2) counts as degenerate.
    public float degenerateAreaEpsilon = 1e-10f;
    // A UV-space area below this counts a triangle as UV-unmapped.
    public float uvAreaEpsilon = 1e-12f;
    // Positions are quantized to this grid (metres) to detect co-located vertices.
    public float weldGridSize = 0.00001f;
    // Above this triangle count the expensive edge / duplicate-vertex passes are
    // skipped so the diagnosis stays responsive on very large meshes.
    public int deepScanTriangleLimit = 400000;

    /// <summary>
    /// Guards every field below it, since the worker task writes them and Update reads them each
    /// frame.
    /// </summary>
    readonly object gate = new object();
    bool resultReady;
    /// <summary>
    /// Set by SetPartial/SetAction and cleared by Update when it forwards progress, so several
    /// updates between frames collapse into one OnProgress call carrying the latest text.
    /// </summary>
    bool progressDirty;
    string pendingReport = "";
    string progressPartial = "";
    string progressAction = "";

    // Synchronous variant: runs the same analysis inline on the calling thread and
    // returns the report string.
    public string RunDiagnosis()
    {
        // Follows the same capture-then-build order as BeginDiagnosis, but an exception thrown by
        // BuildReport propagates to the caller instead of becoming a failure report.
        string filePath = GetModelFilePath();
        long fileSize = GetFileSizeBytes(filePath);
        bool modelWasPresent = modelImporter != null && modelImporter.currentModel != null;
        List<RawRenderer> raws = CollectRaw();
        int polyCount = SumTriangles(raws);
        string header = BuildHeader(filePath, fileSize, polyCount);
        string report = BuildReport(header, modelWasPresent, raws);
        lastReport = report;
        return report;
    }

    // Readable state captured on the main thread so the background task never
    // touches Unity objects (Unity's API is not safe off the main thread).
    class RawRenderer
    {
        public string rendererName;
        /// <summary>
        /// True for entries made by ScanModel, whose slots list every submesh; paint-manager
        /// entries list only the painted slots.
        /// </summary>
        public bool fromScan;
        public bool hasMesh;
        public string meshName;
        /// <summary>
        /// When false, vertices, uv and submeshTris stay null and vertexCount and triangleCount
        /// stay 0, so unreadable meshes add nothing to the poly count.
        /// </summary>
        public bool readable;
        public int vertexCount;
        public int submeshCount;
        public string indexFormat;
        public Vector3 boundsSize;
        public Vector3[] vertices;
        public Vector2[] uv;
        public int[][] submeshTris; // per submesh: 3*numTris indices, null if unreadable
        public int triangleCount;   // total, summed across submeshTris
        public List<int> slots = new List<int>();
    }

    /// <summary>
    /// Per-renderer counters filled by Analyze; the three deep-scan counts stay 0 when deepScanned
    /// is false.
    /// </summary>
    class MeshStats
    {
        public int vertexCount;
        public int triangleCount;
        public int nanVertices;
        public int degenerateTriangles;       // zero-area or index-collapsed
        public int indexCollapsedTriangles;   // subset: an index appears more than once
        public int nonManifoldEdges;           // deep scan only
        public int boundaryEdges;              // deep scan only
        public int duplicateVertices;          // deep scan only
        public bool deepScanned;
        public bool uvPresent;
        public int mappedTriangles;
        public int unmappedTriangles;          // UV area below uvAreaEpsilon
        public List<int> fullyUnmappedSlots = new List<int>();
    }

    // Captures the model on the main thread, then analyzes it on a background task.
    // The result is picked up in Update.
    public void BeginDiagnosis()
    {
        if (running) return;
        running = true;

        // Clears any earlier result before the task starts so Update cannot pick up a stale report
        // for this run.
        lock (gate) { resultReady = false; pendingReport = ""; }

        string filePath = GetModelFilePath();
        long fileSize = GetFileSizeBytes(filePath);
        bool modelWasPresent = modelImporter != null && modelImporter.currentModel != null;
        // All Unity reads happen here on the main thread; the task closure receives only the
        // RawRenderer snapshots, the header string and the presence flag.
        List<RawRenderer> raws = CollectRaw();
        int polyCount = SumTriangles(raws);
        string header = BuildHeader(filePath, fileSize, polyCount);
        // Fires synchronously, before the task is queued, with the triangle total of readable
        // meshes only.
        if (OnBegin != null) OnBegin(filePath, polyCount);

        Task.Run(() => {
            string report;
            try {
                report = BuildReport(header, modelWasPresent, raws);
            }
            catch (Exception e) {
                // A failed analysis still yields a report with the header, and resultReady is
                // still set below, so Update always ends the run.
                report = header + System.Environment.NewLine + "Diagnosis failed while analyzing: " + e.Message;
            }
            // Both fields are written inside one lock, so Update never sees resultReady without
            // its report.
            lock (gate) { pendingReport = report; resultReady = true; }
        });
    }

    // Main-thread pickup of the background result.
    void Update()
    {
        if (!running) return;

        bool done = false;
        string report = null;
        bool hasProgress = false;
        string partial = null, action = null;
        lock (gate)
        {
            // A finished result takes priority: if progress is also pending in that frame, it is
            // dropped and only OnComplete fires.
            if (resultReady)
            {
                done = true;
                report = pendingReport;
            }
            else if (progressDirty)
            {
                hasProgress = true;
                partial = progressPartial;
                action = progressAction;
                progressDirty = false;
            }
        }

        // The callbacks run after the lock is released, so the worker is not held up while
        // handlers run.
        if (done)
        {
            running = false;
            lastReport = report;
            if (OnComplete != null) OnComplete(report);
        }
        else if (hasProgress)
        {
            if (OnProgress != null) OnProgress(partial, action);
        }
    }

    void SetPartial(string partial)
    {
        // Each call overwrites the previous text rather than queueing, so only the newest partial
        // report reaches Update; called from the worker task or inline from RunDiagnosis.
        lock (gate) { progressPartial = partial; progressDirty = true; }
    }

    void SetAction(string action)
    {
        lock (gate) { progressAction = action; progressDirty = true; }
    }

    string BuildHeader(string filePath, long fileSize, int polyCount)
    {
        // An empty path, which is what GetModelFilePath returns without an importer, is shown as
        // an unsaved or generated model.
        string name = string.IsNullOrEmpty(filePath) ? "(unsaved / generated model)" : filePath;
        var h = new StringBuilder();
        h.AppendLine("JalnoNor File Diagnosis for " + name);
        h.AppendLine("File Size: " + FormatFileSize(fileSize));
        h.AppendLine("Poly Count: " + polyCount);
        h.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        h.AppendLine("App version: " + Application.version);
        h.AppendLine("OS: " + SystemInfo.operatingSystem);
        h.AppendLine("GPU: " + SystemInfo.graphicsDeviceName);
        return h.ToString();
    }

    string GetModelFilePath()
    {
        return modelImporter != null ? modelImporter.currentFilePath : "";
    }

    long GetFileSizeBytes(string path)
    {
        // -1 means the size is unknown; it comes back for an empty path, a missing file, or any
        // exception from FileInfo, and FormatFileSize shows it as not saved to disk.
        if (string.IsNullOrEmpty(path)) return -1;
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? fi.Length : -1;
        }
        catch { return -1; }
    }

    static string FormatFileSize(long bytes)
    {
        if (bytes < 0) return "unknown (not saved to disk)";
        // Example: 1536 bytes gives kb = 1.5 and "1.5 KB"; 5,000,000 bytes gives mb ≈ 4.768 and
        // "4.77 MB".
        if (bytes < 1024) return bytes + " B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return kb.ToString("0.#") + " KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("0.##") + " MB";
        double gb = mb / 1024.0;
        return gb.ToString("0.##") + " GB";
    }

    static int SumTriangles(List<RawRenderer> raws)
    {
        int total = 0;
        for (int i = 0; i < raws.Count; i++) total += raws[i].triangleCount;
        return total;
    }

    // Paint managers when the model is live (renderer + painted submeshes), the
    // whole model when it is not, both so the report is useful outside paint mode.
    List<RawRenderer> CollectRaw()
    {
        // Paint managers come first; the full model scan is used only when they produce no
        // entries.
        List<RawRenderer> raws = CollectFromPaintManagers();
        if (raws.Count == 0) raws = ScanModel();
        return raws;
    }

    // One RawRenderer per distinct renderer, with every submesh slot that paints it;
    // the GameObject-level mesh is read once, not per manager.
    List<RawRenderer> CollectFromPaintManagers()
    {
        var raws = new List<RawRenderer>();
        // An empty list here makes CollectRaw fall back to ScanModel.
        if (paintEngine == null || paintEngine.activePaintManagers == null) return raws;
        var byGo = new Dictionary<GameObject, RawRenderer>();
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            // Entries are keyed by GameObject, so several managers painting one object share one
            // RawRenderer, and its mesh is read only for the first of them.
            if (!byGo.TryGetValue(pm.ObjectForPainting, out RawRenderer r))
            {
                r = new RawRenderer { rendererName = pm.ObjectForPainting.name };
                FillMesh(r, PaintEngine.GetPaintManagerMesh(pm));
                byGo[pm.ObjectForPainting] = r;
                raws.Add(r);
            }
            // Each submesh slot is recorded once per renderer even if several managers report it.
            if (!r.slots.Contains(pm.SubMesh)) r.slots.Add(pm.SubMesh);
        }
        // Sorted so the painted-slot list in the report is in ascending order regardless of
        // manager order.
        for (int i = 0; i < raws.Count; i++) raws[i].slots.Sort();
        return raws;
    }

    // Not in paint mode: the current model's renderers, all their submeshes.
    List<RawRenderer> ScanModel()
    {
        var raws = new List<RawRenderer>();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return raws;

        // Passing true includes inactive children, so hidden parts are diagnosed too.
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf == null || mf.sharedMesh == null) continue;
            AddScanned(raws, mf.gameObject.name, mf.sharedMesh);
        }
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null || smr.sharedMesh == null) continue;
            AddScanned(raws, smr.gameObject.name, smr.sharedMesh);
        }
        return raws;
    }

    void AddScanned(List<RawRenderer> raws, string name, Mesh mesh)
    {
        var r = new RawRenderer { rendererName = name, fromScan = true };
        FillMesh(r, mesh);
        // Not in paint mode: every submesh of the mesh is listed.
        if (r.hasMesh) for (int i = 0; i < r.submeshCount; i++) r.slots.Add(i);
        raws.Add(r);
    }

    // Main-thread snapshot of one mesh into plain arrays (no Unity API after this).
    void FillMesh(RawRenderer r, Mesh mesh)
    {
        if (mesh == null)
        {
            r.hasMesh = false;
            return;
        }
        r.hasMesh = true;
        r.meshName = mesh.name;
        r.readable = mesh.isReadable;
        r.submeshCount = mesh.subMeshCount;
        r.indexFormat = mesh.indexFormat.ToString();
        r.boundsSize = mesh.bounds.size;
        // Metadata above is kept for unreadable meshes, but geometry arrays are left null;
        // BuildReport skips the analysis when readable is false.
        if (!r.readable) return;
        r.vertices = mesh.vertices;
        r.vertexCount = r.vertices.Length;
        r.uv = mesh.uv;
        r.submeshTris = new int[r.submeshCount][];
        int total = 0;
        for (int s = 0; s < r.submeshCount; s++)
        {
            int[] tris = mesh.GetTriangles(s);
            r.submeshTris[s] = tris;
            // Indices come in groups of three; a submesh with 36 indices adds 12 triangles.
            total += tris.Length / 3;
        }
        r.triangleCount = total;
    }

    string BuildReport(string header, bool modelWasPresent, List<RawRenderer> raws)
    {
        var sb = new StringBuilder();
        sb.Append(header);
        sb.AppendLine("--------------------------------------------------");

        // With no entries, the message depends on whether the importer reported a model, and no
        // summary or paintability section follows.
        if (raws.Count == 0)
        {
            if (!modelWasPresent)
                sb.AppendLine("No model is loaded. Import a model, then run the diagnosis.");
            else
                sb.AppendLine("A model is loaded but no readable meshes were found on it.");
            return sb.ToString();
        }

        // The renderer/submesh info came from the raw model rather than PaintManagers.
        bool rawModelOnly = raws.Count > 0;
        // Ends true only when every entry came from ScanModel; a single paint-manager entry clears
        // it.
        for (int h = 0; h < raws.Count; h++) if (!raws[h].fromScan) { rawModelOnly = false; break; }

        int sharedCount = 0;
        int noUvCount = 0;
        int partialUvCount = 0;
        // Per-renderer detail is buffered here because the summary, which needs counts known only
        // after the loop, is written before it.
        var partial = new StringBuilder();

        SetAction("Starting analysis of " + raws.Count + " renderer(s)...");
        SetPartial(ProgressText(header, partial));

        for (int ri = 0; ri < raws.Count; ri++)
        {
            RawRenderer r = raws[ri];
            // A renderer counts as shared when it lists more than one slot; a scanned mesh with 3
            // submeshes has slots 0, 1, 2 and so counts as shared.
            bool shared = r.slots.Count > 1;
            if (shared) sharedCount++;
            SetAction("Analyzing renderer '" + r.rendererName + "' (" + (ri + 1) + "/" + raws.Count + ")");

            partial.AppendLine();
            partial.AppendLine("[Renderer \"" + r.rendererName + "\"]");

            // Renderers skipped here or at the readability check add to neither noUvCount nor
            // partialUvCount.
            if (!r.hasMesh)
            {
                partial.AppendLine("  No render mesh found (MeshFilter/SkinnedMeshRenderer missing).");
                continue;
            }
            partial.AppendLine("  Mesh: \"" + r.meshName + "\"");
            if (!r.readable)
            {
                partial.AppendLine("  READABLE: no - cannot inspect geometry.");
                partial.AppendLine("  (Enable Read/Write on import to diagnose this mesh.)");
                continue;
            }

            MeshStats s = Analyze(r, ri + 1, raws.Count);

            partial.AppendLine("  Vertices: " + s.vertexCount + "   Triangles: " + s.triangleCount + "   Submeshes: " + r.submeshCount);
            partial.AppendLine("  Index format: " + r.indexFormat + "   Bounds size: " + FormatVec(r.boundsSize));

            if (r.fromScan) partial.AppendLine("  Submeshes: all " + r.submeshCount + " (model is not loaded for painting)");
            else partial.AppendLine("  Painted submeshes on this renderer (local slots): " + JoinInts(r.slots));

            if (!s.uvPresent)
            {
                partial.AppendLine("  UV map: NONE - this mesh has no UVs and cannot be painted.");
                noUvCount++;
            }
            else
            {
                partial.AppendLine("  UV map: present. Mapped triangles: " + s.mappedTriangles + " of " + s.triangleCount);
                // partialUvCount counts a renderer once, however many of its triangles are
                // unmapped.
                if (s.unmappedTriangles > 0)
                {
                    partialUvCount++;
                    string fully = s.fullyUnmappedSlots.Count > 0 ? "  (fully-unmapped submesh slots: " + JoinInts(s.fullyUnmappedSlots) + ")" : "";
                    partial.AppendLine("  WARNING unmapped (zero-area UV) triangles: " + s.unmappedTriangles + fully);
                    partial.AppendLine("           unmapped geometry cannot be painted.");
                }
            }

            if (s.nanVertices > 0)
                partial.AppendLine("  WARNING NaN/Inf vertex positions: " + s.nanVertices);

            partial.AppendLine("  Degenerate (zero-area) triangles: " + s.degenerateTriangles + "   (index-collapsed: " + s.indexCollapsedTriangles + ")");

            if (s.deepScanned)
            {
                partial.AppendLine("  Non-manifold edges (>2 triangles): " + s.nonManifoldEdges);
                partial.AppendLine("  Open boundary edges: " + s.boundaryEdges);
                partial.AppendLine("  Duplicate vertex positions (weld candidates): " + s.duplicateVertices);
            }
            else
                partial.AppendLine("  Non-manifold / duplicate scan: skipped (mesh over " + deepScanTriangleLimit + " triangles).");

            if (!shared)
            {
                partial.AppendLine("  HIDE TEST: this submesh owns its renderer alone -> hiding it just");
                partial.AppendLine("             disables the collider (no re-cook). SAFE.");
            }
            else
            {
                partial.AppendLine("  HIDE TEST: renderer is SHARED by " + r.slots.Count + " submeshes. When painted, hiding any of them rebuilds a collider");
                partial.AppendLine("             clone. With the current parked-vertex clone this is SAFE;");
                partial.AppendLine("             the old collapse-to-vertex-0 clone crashed PhysX here.");
            }

            // Progress text is refreshed once per analyzed renderer, showing the header and all
            // detail written so far.
            SetPartial(ProgressText(header, partial));
        }

        sb.AppendLine("SUMMARY");
        if (rawModelOnly)
            sb.AppendLine("  Model is loaded but NOT in painting mode (see paintability note below).");
        sb.AppendLine("  Renderers: " + raws.Count + "   Shared (multi-submesh) renderers: " + sharedCount);
        sb.AppendLine("  Renderers with no UV map: " + noUvCount + "   partially mapped: " + partialUvCount);
        // The buffered per-renderer detail is appended after the summary, which completes the
        // report's layout.
        sb.Append(partial.ToString());

        sb.AppendLine();
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine("PAINTABILITY");
        // This branch needs every renderer to be analyzed and UV-less; with 3 renderers, one
        // unreadable and two without UVs, noUvCount is 2, so the second branch is taken instead.
        if (noUvCount == raws.Count)
        {
            sb.AppendLine("  This model has NO UV map on any mesh, so it cannot be painted as-is.");
            sb.AppendLine("  Generate UVs first: Mesh Tools > Rebuild UVs, or Combine + Unwrap for a");
            sb.AppendLine("  multi-piece model. The geometry itself is reported above.");
        }
        else if (noUvCount > 0 || partialUvCount > 0)
        {
            sb.AppendLine("  Some geometry is NOT UV-mapped and cannot be painted:");
            if (noUvCount > 0) sb.AppendLine("   - " + noUvCount + " renderer(s) have no UV map at all.");
            if (partialUvCount > 0) sb.AppendLine("   - " + partialUvCount + " renderer(s) are partially mapped (some triangles have zero-area / missing UVs).");
            sb.AppendLine("  Rebuild UVs (Mesh Tools) to make the unmapped areas paintable.");
        }
        else
        {
            sb.AppendLine("  All geometry is UV-mapped and paintable.");
        }

        return sb.ToString();
    }

    static string ProgressText(string header, StringBuilder body)
    {
        // The in-progress marker replaces the summary, which does not exist until the loop ends.
        return header + "--------------------------------------------------\n(diagnosis in progress...)\n" + body.ToString();
    }

    MeshStats Analyze(RawRenderer r, int rendererIndex, int rendererCount)
    {
        string rendererLabel = "Renderer " + rendererIndex + "/" + rendererCount + " '" + r.rendererName + "'";
        var stats = new MeshStats();
        Vector3[] verts = r.vertices;
        stats.vertexCount = r.vertexCount;
        stats.triangleCount = r.triangleCount;

        SetAction(rendererLabel + ": checking " + verts.Length + " vertices...");
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                stats.nanVertices++;
        }

        // UVs count only when there is exactly one per vertex and at least one vertex; a
        // mismatched or empty uv array marks the whole mesh as UV-less.
        stats.uvPresent = r.uv != null && r.uv.Length == r.vertexCount && r.vertexCount > 0;
        // The limit is inclusive: with the default 400000, a mesh of exactly 400000 triangles is
        // still deep-scanned.
        stats.deepScanned = stats.triangleCount <= deepScanTriangleLimit;

        var edgeCounts = stats.deepScanned ? new Dictionary<long, int>() : null;
        SetAction(rendererLabel + ": scanning " + stats.triangleCount + " triangles...");

        int processed = 0;
        // Throttles progress messages to one per 50000 triangles; a 120000-triangle mesh reports
        // at 50000 and 100000.
        int nextStatus = 50000;

        for (int slot = 0; slot < r.submeshTris.Length; slot++)
        {
            int[] tris = r.submeshTris[slot];
            if (tris == null) continue;

            int slotTriCount = 0;
            int slotUnmappedCount = 0;
            // Stepping while i + 2 is in range drops any trailing one or two indices that do not
            // form a full triangle.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                processed++;
                if (processed >= nextStatus)
                {
                    SetAction(rendererLabel + ": scanned " + processed + "/" + stats.triangleCount + " triangles...");
                    nextStatus += 50000;
                }

                int a = tris[i], b = tris[i + 1], c = tris[i + 2];

                // Index-collapsed: an index repeated within a triangle
                bool collapsed = (a == b || b == c || a == c);
                if (collapsed) stats.indexCollapsedTriangles++;

                // Zero-area geometric triangle
                if (collapsed || TriangleArea(verts, a, b, c) < degenerateAreaEpsilon)
                    stats.degenerateTriangles++;

                // UV footprint below uvAreaEpsilon counts as "no UV, can't paint".
                if (stats.uvPresent)
                {
                    slotTriCount++;
                    if (UvArea(r.uv, a, b, c) < uvAreaEpsilon)
                    {
                        slotUnmappedCount++;
                        stats.unmappedTriangles++;
                    }
                    else
                    {
                        stats.mappedTriangles++;
                    }
                }

                if (edgeCounts != null)
                {
                    AddEdge(edgeCounts, a, b);
                    AddEdge(edgeCounts, b, c);
                    AddEdge(edgeCounts, c, a);
                }
            }

            // A slot is listed only when it has triangles and all of them are unmapped; an empty
            // slot is never listed.
            if (stats.uvPresent && slotTriCount > 0 && slotUnmappedCount == slotTriCount)
                stats.fullyUnmappedSlots.Add(slot);
        }

        if (edgeCounts != null)
        {
            SetAction(rendererLabel + ": analyzing edges + duplicate vertices...");
            // Each count is how many triangles use that undirected edge: 1 is an open boundary, 2
            // is a normal interior edge and counts toward neither total, and more than 2 is
            // non-manifold.
            foreach (KeyValuePair<long, int> kv in edgeCounts)
            {
                if (kv.Value == 1) stats.boundaryEdges++;
                else if (kv.Value > 2) stats.nonManifoldEdges++;
            }
            stats.duplicateVertices = CountDuplicateVertices(verts);
        }

        return stats;
    }

    // Triangle area from the cross product of two edges.
    double TriangleArea(Vector3[] verts, int i0, int i1, int i2)
    {
        if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
            return 0.0; // out-of-range triangle index is malformed, treat as degenerate
        Vector3 v0 = verts[i0], v1 = verts[i1], v2 = verts[i2];
        // Computed in double from float differences; example: (0,0,0), (1,0,0), (0,1,0) gives the
        // cross product (0,0,1), len2 = 1 and area 0.5.
        double ax = v1.x - v0.x, ay = v1.y - v0.y, az = v1.z - v0.z;
        double bx = v2.x - v0.x, by = v2.y - v0.y, bz = v2.z - v0.z;
        double cx = ay * bz - az * by;
        double cy = az * bx - ax * bz;
        double cz = ax * by - ay * bx;
        double len2 = cx * cx + cy * cy + cz * cz;
        return 0.5 * Math.Sqrt(len2);
    }

    double UvArea(Vector2[] uv, int i0, int i1, int i2)
    {
        if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= uv.Length || i1 >= uv.Length || i2 >= uv.Length)
            return 0.0; // out-of-range triangle index is malformed, treat as unmapped
        Vector2 a = uv[i0], b = uv[i1], c = uv[i2];
        // Half the absolute 2D cross product; example: UVs (0,0), (1,0), (0,1) give 0.5 * |1*1 -
        // 0*0| = 0.5, while three identical UVs give 0 and count as unmapped.
        double ax = b.x - a.x, ay = b.y - a.y;
        double bx = c.x - a.x, by = c.y - a.y;
        return 0.5 * Math.Abs(ax * by - ay * bx);
    }

    void AddEdge(Dictionary<long, int> map, int i, int j)
    {
        // The smaller index is put first so both directions of an edge share one key; (5,2) and
        // (2,5) both become lo = 2, hi = 5, key = 2 * 2^32 + 5 = 8589934597.
        int lo = i < j ? i : j;
        int hi = i < j ? j : i;
        long key = ((long)lo << 32) | (uint)hi;
        int existing;
        map.TryGetValue(key, out existing);
        map[key] = existing + 1;
    }

    int CountDuplicateVertices(Vector3[] verts)
    {
        // With weldGridSize at 0 or below, inv is 0, so every vertex rounds to the same point and
        // all but the first count as duplicates.
        double inv = weldGridSize > 0f ? 1.0 / weldGridSize : 0.0;
        var seen = new HashSet<long>();
        int dupes = 0;
        for (int i = 0; i < verts.Length; i++)
        {
            long key = QuantizeKey(verts[i], inv);
            // Counts extra occurrences only: three vertices on one grid point add 2.
            if (!seen.Add(key)) dupes++;
        }
        return dupes;
    }

    long QuantizeKey(Vector3 v, double inv)
    {
        // Each coordinate is snapped to the nearest grid step; with the default size inv is
        // 100000, so x = 0.123456 becomes round(12345.6) = 12346.
        long x = (long)Math.Round(v.x * inv);
        long y = (long)Math.Round(v.y * inv);
        long z = (long)Math.Round(v.z * inv);
        // FNV-1a style combine of the three quantized coordinates.
        unchecked
        {
            long h = 1469598103934665603L;
            h = (h ^ x) * 1099511628211L;
            h = (h ^ y) * 1099511628211L;
            h = (h ^ z) * 1099511628211L;
            return h;
        }
    }

    static string FormatVec(Vector3 v)
    {
        // Up to three decimals with trailing zeros dropped; (1, 0.5, 2.25) formats as "(1, 0.5,
        // 2.25)".
        return "(" + v.x.ToString("0.###") + ", " + v.y.ToString("0.###") + ", " + v.z.ToString("0.###") + ")";
    }

    static string JoinInts(List<int> ints)
    {
        // A null or empty list prints as "-"; [0, 2] prints as "0, 2".
        if (ints == null || ints.Count == 0) return "-";
        var sb = new StringBuilder();
        for (int i = 0; i < ints.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(ints[i]);
        }
        return sb.ToString();
    }
}
