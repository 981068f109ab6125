using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Texture2D = UnityEngine.Texture2D;
using TextureFormat = UnityEngine.TextureFormat;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Matrix4x4 = UnityEngine.Matrix4x4;

/// <summary>
/// Keep-UVs export raster path.
///
/// MeshGroupExportBaker re-authors every vertex into a fresh atlas. This bake instead keeps each
/// member's ORIGINAL UVs and normals and only rasterises each member's painted composite into one
/// combined PNG, next to a mesh that's every member's untouched geometry concatenated.
///
/// Runs as main-thread snapshot -> worker -> main-thread build: snapshot every member's mesh and
/// composite pixels up front, hand a fully managed-data job (no Unity API) to Task.Run, publish the
/// result back on the main thread in Update.
/// </summary>
public class MeshGroupKeepUVBaker : MonoBehaviour
{
    /// <summary>
    /// With the default cap, members of 2048 and 8192 give min(8192, 4096) = 4096. Whatever the
    /// source, the result is never below 64.
    /// </summary>
    public int resolution;              // 0 = auto: the largest member composite dimension, capped at maxAutoResolution
    public int maxAutoResolution = 4096;
    /// <summary>
    /// Each pass grows painted regions by one texel into unmapped neighbours, so 2 passes cover a
    /// gap up to 2 texels wide.
    /// </summary>
    public int dilationPasses = 2;      // post-pass to push edge colours past the texel gaps every unwrap leaves
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;

    public bool isRunning;
    public float progress01;
    public string progressLabel = "";   // what the job is doing right now - Exporter forwards it to the status bar every frame

    public event Action<bool, string> OnFinished;   // (success, message)

    // Result readable once a run has finished successfully (the Exporter destroys lastMesh/lastTexture
    // once it's done writing a group's files).
    public Mesh lastMesh;
    public Texture2D lastTexture;
    public int lastMemberCount;
    public int lastResolution;
    // Diagnostics: texels written by more than one member (later writes win), and the fraction of
    // the map's texels any member wrote into - the rest is dilated fill.
    public int lastOverlapTexels;
    public float lastCoverage;
    // Per-source-polygon vertex counts for the OBJ writer; null when no source polygon data was found.
    public int[] polygonSizes;

    // Snapshot buffers - built on the main thread before Task.Run, read-only by the worker.
    Vector2[][] memberUVs;              // member[m] -> the member's own UVs, one per distinct vertex it uses
    int[][] memberIndices;              // member[m] -> its triangle corners, indexing into memberUVs[m]
    Color32[][] memberPixels;           // member[m] -> its composite texel buffer
    int[] memberTexW;
    int[] memberTexH;

    // The worker's baked output - the Unity texture itself is allocated back on the main thread.
    Color32[] bakedPixels;
    int bakeRes;
    int overlapTexels;
    int coveredTexels;
    string jobError;
    /// <summary>
    /// These flags are volatile because the worker writes them and the main thread reads them in
    /// Update, or the other way round.
    /// </summary>
    volatile bool jobDone;
    volatile bool cancelRequested;
    bool built;

    // ------------------------------------------------------------------ public API (same shape as MeshGroupExportBaker)

    /// <summary>
    /// Kick off a keep-UVs bake. 'members' is the combine-group's member list (PaintEngine
    /// positional indices - in group order). Bails early, firing OnFinished with (false, message),
    /// on anything it needs that's missing; otherwise it snapshots synchronously, hands every
    /// managed array to Task.Run, and Update() publishes the baked Mesh + Texture2D when the
    /// worker finishes. Not reentrant.
    /// </summary>
    public void BeginBake(List<int> members)
    {
        if (isRunning)
        {
            // This bail-out fires OnFinished while the first bake is still running. A listener
            // that only tracks one job at a time would treat the first bake as finished.
            Fail("A combine is already running - wait for it to finish.");
            return;
        }
        if (paintEngine == null || layeredExporter == null)
        {
            Fail("JalnoNor could not start the combine (the exporter is not ready).");
            return;
        }
        if (members == null || members.Count < 2)
        {
            Fail("A combine group needs at least 2 meshes.");
            return;
        }

        // The previous result is dropped here, so a caller must read or take ownership of lastMesh
        // and lastTexture before the next BeginBake.
        if (lastMesh != null)    { Destroy(lastMesh);    lastMesh = null; }
        if (lastTexture != null) { Destroy(lastTexture); lastTexture = null; }

        GameObject modelRoot = (appManager != null && appManager.modelImporter != null) ? appManager.modelImporter.currentModel : null;
        if (modelRoot == null) { Fail("Load a model before exporting."); return; }
        Matrix4x4 worldToRoot = modelRoot.transform.worldToLocalMatrix;

        // --- snapshot, synchronously -----------------------------------------------------
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        bool allHaveNormals = true;

        var snapUVs = new List<Vector2[]>();          // member[m] -> member m's own original UVs
        var snapIndices = new List<int[]>();          // member[m] -> its triangle corners, member-local
        var snapPixels = new List<Color32[]>();       // member[m] -> composite texels
        var snapW = new List<int>();
        var snapH = new List<int>();

        // Source polygon sizes, appended per member so the OBJ writer can keep quads/n-gons.
        var sourcePolygons = SourcePolygons.Under(modelRoot);
        var mergedPolygonSizes = new List<int>();
        bool anyMirrored = false;

        int usableCount = 0;
        for (int m = 0; m < members.Count; m++)
        {
            PaintManager man = paintEngine.GetPaintManagerByIndex(members[m]);
            if (man == null || man.ObjectForPainting == null) continue;

            Mesh mesh = PaintEngine.GetPaintManagerMesh(man);
            if (mesh == null) continue;

            Vector3[] meshVerts = mesh.vertices;
            Vector2[] meshUVs = mesh.uv;
            Vector3[] meshNormals = mesh.normals;
            // Members without one UV per vertex are skipped rather than failing. Only the
            // usable-count check below rejects the group.
            if (meshVerts == null || meshVerts.Length == 0 || meshUVs == null || meshUVs.Length != meshVerts.Length) continue;

            // Clamping keeps an out-of-range SubMesh index from throwing, at the cost of reading a
            // different submesh.
            int subMesh = Mathf.Clamp(man.SubMesh, 0, mesh.subMeshCount - 1);
            if (mesh.GetTopology(subMesh) != MeshTopology.Triangles) continue;
            int[] meshTris = mesh.GetTriangles(subMesh);
            if (meshTris.Length < 3) continue;

            Texture2D comp = layeredExporter.GetSubmeshComposite(members[m], false);
            if (comp == null) continue;
            // Pixels are copied out and the texture destroyed at once, so only managed arrays
            // reach the worker.
            Color32[] px = comp.GetPixels32();
            int w = comp.width;
            int h = comp.height;
            Destroy(comp);

            Matrix4x4 toRootLocal = worldToRoot * man.ObjectForPainting.transform.localToWorldMatrix;
            // The normal matrix (inverse-transpose of the same transform) puts each source normal
            // into the same root-local space its vertices are going into, also under negative or
            // non-uniform scale.
            Matrix4x4 normalMatrix = toRootLocal.inverse.transpose;
            bool hasNormals = meshNormals != null && meshNormals.Length == meshVerts.Length;
            if (!hasNormals)
                allHaveNormals = false;

            // The combined index of a vertex is memberBase plus its member-local reference. The
            // worker uses only the member-local part, through memberIndices.
            int memberBase = vertices.Count;   // where this member's vertices start in the combined arrays

            // Each distinct vertex the submesh uses is copied once; members never share vertices,
            // so every member keeps its own geometry and UVs.
            var uniqueRef = new Dictionary<int, int>(meshTris.Length);   // local mesh vertex index -> member-local reference
            var memberUVsList = new List<Vector2>();
            var remap = new int[meshTris.Length];                         // triangle corner -> member-local reference

            for (int t = 0; t < meshTris.Length; t++)
            {
                int localIndex = meshTris[t];
                int reference;
                if (!uniqueRef.TryGetValue(localIndex, out reference))
                {
                    // References are handed out in first-use order. For example, triangles
                    // (5,9,2),(9,5,7) give 5→0, 9→1, 2→2, 7→3, and remap is [0,1,2,1,0,3].
                    reference = uniqueRef.Count;
                    uniqueRef[localIndex] = reference;
                    vertices.Add(toRootLocal.MultiplyPoint3x4(meshVerts[localIndex]));
                    // A zero placeholder keeps the normal list aligned with vertices. It is never
                    // uploaded, because missing normals on any member drop them all.
                    normals.Add(hasNormals ? normalMatrix.MultiplyVector(meshNormals[localIndex]).normalized : Vector3.zero);
                    uvs.Add(meshUVs[localIndex]);
                    memberUVsList.Add(meshUVs[localIndex]);
                }
                remap[t] = reference;
                indices.Add(memberBase + reference);
            }

            snapUVs.Add(memberUVsList.ToArray());
            snapIndices.Add(remap);
            snapPixels.Add(px);
            snapW.Add(w);
            snapH.Add(h);
            SourcePolygons.AppendSizes(sourcePolygons, mesh, subMesh, meshTris.Length, mergedPolygonSizes, ref anyMirrored);
            usableCount++;
        }

        polygonSizes = anyMirrored ? mergedPolygonSizes.ToArray() : null;

        // Members that are skipped still count toward the group size the exporter requested. A
        // group of three with one skipped member still merges the other two.
        if (usableCount < 2 || indices.Count < 3)
        {
            Fail("Group has fewer than 2 usable meshes (missing UVs or paint?).");
            return;
        }

        Mesh combined = null;
        try
        {
            combined = new Mesh();
            combined.name = "CombinedGroupKeepUV";
            // UInt32 whenever the combined vertex buffer could outgrow UInt16.
            if (vertices.Count > 65534)
                combined.indexFormat = IndexFormat.UInt32;
            combined.vertices = vertices.ToArray();
            if (allHaveNormals)
                combined.normals = normals.ToArray();
            // Original UVs, unchanged - the exported OBJ's 'vt' lines come straight off this mesh.
            combined.uv = uvs.ToArray();
            combined.subMeshCount = 1;
            combined.SetTriangles(indices, 0);
            combined.RecalculateBounds();
            if (!allHaveNormals)
                combined.RecalculateNormals();
            lastMesh = combined;
        }
        catch (Exception e)
        {
            if (combined != null) Destroy(combined);
            lastMesh = null;
            Fail("Could not merge the group's geometry: " + e.Message);
            return;
        }

        // --- resolution ------------------------------------------------------------------
        int autoRes = 0;
        for (int i = 0; i < snapW.Count; i++)
        {
            if (snapW[i] > autoRes) autoRes = snapW[i];
            if (snapH[i] > autoRes) autoRes = snapH[i];
        }
        // An explicit resolution bypasses the cap entirely. Only the automatic size is limited.
        bakeRes = resolution > 0 ? resolution : Mathf.Min(autoRes, Mathf.Max(64, maxAutoResolution));
        if (bakeRes < 64) bakeRes = 64;

        memberUVs = snapUVs.ToArray();
        memberIndices = snapIndices.ToArray();
        memberPixels = snapPixels.ToArray();
        memberTexW = snapW.ToArray();
        memberTexH = snapH.ToArray();
        lastMemberCount = usableCount;

        jobDone = false;
        cancelRequested = false;
        built = false;
        isRunning = true;
        progress01 = 0f;
        progressLabel = "Merging textures...";
        jobError = null;
        bakedPixels = null;
        overlapTexels = 0;
        coveredTexels = 0;

        // From here until jobDone the worker reads the snapshot arrays and writes the result
        // fields, so nothing else may touch them.
        Task.Run(() => RunJob());
    }

    /// <summary>Request a stop. Checked between triangles - the bake resets cleanly next time.</summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        progressLabel = "Cancelling...";
    }

    // ------------------------------------------------------------------ worker-thread job (no Unity API)

    /// <summary>
    /// Worker-thread entry (Task.Run) - pure managed-memory math, no Unity API anywhere in here:
    /// everything used below was snapshotted on the main thread by BeginBake.
    /// </summary>
    void RunJob()
    {
        try
        {
            // On cancel, jobError is set and bakedPixels stays null. Either one sends
            // FinishOnMainThread down the failure path.
            if (cancelRequested) { jobError = "Cancelled."; return; }
            bakedPixels = MergeTexels();
        }
        catch (Exception e)
        {
            jobError = e.Message;
        }
        finally
        {
            jobDone = true;
        }
    }

    /// <summary>
    /// Rasterises each member's triangles at their own UVs into the combined map, sampling the
    /// member's own composite. Overlap = another member already claimed the texel (later writes win).
    /// </summary>
    Color32[] MergeTexels()
    {
        int res = bakeRes;
        var pixels = new Color32[res * res];
        var owner = new int[res * res];   // -1 = none, else which member index wrote here (drives the overlap stat)
        for (int i = 0; i < owner.Length; i++) owner[i] = -1;

        for (int m = 0; m < memberUVs.Length; m++)
        {
            // Returning null on cancel is reported as a failure later, via the cancelRequested
            // check in FinishOnMainThread.
            if (cancelRequested) return null;

            Vector2[] mUVs = memberUVs[m];
            int[] mIdx = memberIndices[m];
            Color32[] mPx = memberPixels[m];
            int mW = memberTexW[m];
            int mH = memberTexH[m];

            int triCount = mIdx.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                if (cancelRequested) return null;

                Vector2 u0 = mUVs[mIdx[t * 3 + 0]];
                Vector2 u1 = mUVs[mIdx[t * 3 + 1]];
                Vector2 u2 = mUVs[mIdx[t * 3 + 2]];
                // UVs map onto the whole map with no per-member offset. Members whose UV islands
                // overlap compete for the same texels.
                Vector2 p0 = new Vector2(u0.x * res, u0.y * res);
                Vector2 p1 = new Vector2(u1.x * res, u1.y * res);
                Vector2 p2 = new Vector2(u2.x * res, u2.y * res);

                // The box is clamped to the map, so UVs outside 0..1 are cut off rather than
                // wrapped.
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
                int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
                int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        Vector3 bary = Barycentric(new Vector2(x + 0.5f, y + 0.5f), p0, p1, p2);
                        // Texel centres exactly on a shared edge pass for both triangles. The
                        // later triangle rewrites the same texel, and it counts as overlap only
                        // when the triangles belong to different members.
                        if (bary.x < 0f || bary.y < 0f || bary.z < 0f) continue;

                        int tidx = y * res + x;
                        // Samples are taken at the texel centre's UV in the member's own
                        // composite, so composites of different sizes still line up by UV.
                        float tu = (x + 0.5f) / res;
                        float tv = (y + 0.5f) / res;

                        int prev = owner[tidx];
                        // A texel counts as covered only on its first write, so coverage never
                        // exceeds res*res, and later members only add to the overlap count.
                        if (prev < 0) coveredTexels++;
                        else if (prev != m) overlapTexels++;

                        pixels[tidx] = SampleBilinear(mPx, mW, mH, tu, tv);
                        owner[tidx] = m;
                    }
                }
            }

            // The raster stage is scaled to 0.9, leaving the last tenth for dilation. For example,
            // member 2 of 4 reports 0.45.
            progress01 = 0.9f * ((m + 1f) / memberUVs.Length);
        }

        bool[] mapped = new bool[res * res];
        for (int i = 0; i < mapped.Length; i++) mapped[i] = owner[i] >= 0;
        Dilate(pixels, mapped, res, dilationPasses);

        progress01 = 1f;
        return pixels;
    }

    // ------------------------------------------------------------------ main thread

    void Update()
    {
        if (!isRunning) return;
        if (!jobDone) return;
        if (built) return;
        built = true;
        FinishOnMainThread();
    }

    /// <summary>
    /// Main-thread result pick-up: builds the Unity Texture2D from the worker's raw pixels
    /// (allocation + SetPixels32 can't happen off the main thread), frees the snapshot arrays,
    /// and publishes lastTexture.
    /// </summary>
    void FinishOnMainThread()
    {
        int res = bakeRes;
        int overlapSnap = overlapTexels;
        int coveredSnap = coveredTexels;
        ReleaseSnapshot();

        // Cancel wins over a successful result that arrived late, and the already-built mesh is
        // discarded with it.
        if (cancelRequested || !string.IsNullOrEmpty(jobError) || bakedPixels == null)
        {
            if (lastMesh != null) { Destroy(lastMesh); lastMesh = null; }
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, cancelRequested ? "Export cancelled." : ("Combine failed: " + (jobError ?? "no texture merged")));
            return;
        }

        try
        {
            // The map is always square at bakeRes, whatever the members' composite aspect ratios.
            var baked = new Texture2D(res, res, TextureFormat.RGBA32, false);
            baked.wrapMode = TextureWrapMode.Clamp;
            baked.SetPixels32(bakedPixels);
            baked.Apply(false);
            lastTexture = baked;
            lastResolution = res;
            lastOverlapTexels = overlapSnap;
            lastCoverage = res > 0 ? (float)coveredSnap / (res * res) : 0f;
        }
        catch (Exception e)
        {
            if (lastMesh != null) { Destroy(lastMesh); lastMesh = null; }
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, "Combine failed while building the texture: " + e.Message);
            return;
        }

        bakedPixels = null;
        isRunning = false;
        progress01 = 1f;
        progressLabel = "Done";
        string done = lastMemberCount + " meshes merged with their original UVs, " + res + "px texture, " + Mathf.RoundToInt(lastCoverage * 100f) + "% covered.";
        if (overlapSnap > 0)
            done += " " + Mathf.RoundToInt(overlapSnap * 100f / Mathf.Max(1, coveredSnap + overlapSnap)) + "% of the map is shared by 2+ meshes (last one wins).";
        Fire(true, done);
    }

    // Free the big managed snapshot arrays the moment the job result is out - otherwise successive
    // keep-UVs bakes in one session keep memberUVs/Indices/Pixels alive longer than needed.
    void ReleaseSnapshot()
    {
        memberUVs = null;
        memberIndices = null;
        memberPixels = null;
        memberTexW = null;
        memberTexH = null;
    }

    // ------------------------------------------------------------------ rasterizer math (worker-safe: plain floats only)

    static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a;
        Vector2 v1 = c - a;
        Vector2 v2 = p - a;
        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);
        float denom = d00 * d11 - d01 * d01;
        // Degenerate, zero-area triangles report outside on every axis, so they write no texels.
        if (Mathf.Abs(denom) < 1e-12f) return new Vector3(-1f, -1f, -1f);

        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        float u = 1f - v - w;
        return new Vector3(u, v, w);
    }

    static Color32 SampleBilinear(Color32[] pixels, int w, int h, float u, float v)
    {
        // This is edge-clamped sampling. For example, u = 0.5 on a 5-wide map gives fx = 2, which
        // is exactly texel 2.
        float fx = Mathf.Clamp01(u) * (w - 1);
        float fy = Mathf.Clamp01(v) * (h - 1);
        int x0 = Mathf.FloorToInt(fx);
        int y0 = Mathf.FloorToInt(fy);
        int x1 = Mathf.Min(x0 + 1, w - 1);
        int y1 = Mathf.Min(y0 + 1, h - 1);
        float tx = fx - x0;
        float ty = fy - y0;

        Color32 c00 = pixels[y0 * w + x0];
        Color32 c10 = pixels[y0 * w + x1];
        Color32 c01 = pixels[y1 * w + x0];
        Color32 c11 = pixels[y1 * w + x1];

        byte r = (byte)Lerp2(c00.r, c10.r, c01.r, c11.r, tx, ty);
        byte g = (byte)Lerp2(c00.g, c10.g, c01.g, c11.g, tx, ty);
        byte b = (byte)Lerp2(c00.b, c10.b, c01.b, c11.b, tx, ty);
        byte a = (byte)Lerp2(c00.a, c10.a, c01.a, c11.a, tx, ty);
        return new Color32(r, g, b, a);
    }

    static int Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
    {
        float top = a + (b - a) * tx;
        float bot = c + (d - c) * tx;
        float val = top + (bot - top) * ty;
        return Mathf.Clamp(Mathf.RoundToInt(val), 0, 255);
    }

    static void Dilate(Color32[] pixels, bool[] mapped, int res, int passes)
    {
        if (passes <= 0) return;

        for (int p = 0; p < passes; p++)
        {
            bool[] extend = null;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    int i = y * res + x;
                    // Only unmapped texels are filled. Painted texels are never changed by
                    // dilation.
                    if (mapped[i]) continue;

                    int sr = 0, sg = 0, sb = 0, sa = 0, count = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= res) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= res) continue;
                            int ni = ny * res + nx;
                            if (!mapped[ni]) continue;
                            Color32 c = pixels[ni];
                            sr += c.r; sg += c.g; sb += c.b; sa += c.a;
                            count++;
                        }
                    }
                    if (count == 0) continue;

                    // Each value is a plain average of the mapped 8-neighbours read before this
                    // pass, since new fills are only marked mapped after the sweep.
                    pixels[i] = new Color32((byte)(sr / count), (byte)(sg / count), (byte)(sb / count), (byte)(sa / count));
                    if (extend == null) extend = new bool[res * res];
                    extend[i] = true;
                }
            }
            // The loop stops early once a pass fills nothing, meaning no unmapped texel touches a
            // mapped one.
            if (extend == null) break;
            for (int i = 0; i < mapped.Length; i++) if (extend[i]) mapped[i] = true;
        }
    }

    // ------------------------------------------------------------------ plumbing

    void Fail(string message)
    {
        Debug.LogWarning("[MeshGroupKeepUVBaker] " + message);
        Fire(false, message);
    }

    void Fire(bool ok, string message)
    {
        if (OnFinished != null) OnFinished(ok, message);
    }
}
