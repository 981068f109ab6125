using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

// Builds a single shared-UV mesh out of the whole loaded model - the "combine everything into one UV"
// step. Every renderer's mesh is concatenated into a single vertex stream and one UV layout is unwrapped
// across all of it through CWUVAtlasBridge, on a worker thread. Differing submeshes that happen to share
// an island will bleed together afterwards - that is the intended result of the step.
public class UVCombineBaker : MonoBehaviour
{
    public AppManager appManager;

    // ---- progress UI state -------------------------------------------------
    public bool isRunning;
    public float progress01;                // 0-1 for the dialog progress bar.
    public string progressLabel = "";       // "Unwrapping - computing charts 42%".
    /// <summary>
    /// Replaced only on success. A failed or cancelled run leaves the previous mesh in place.
    /// </summary>
    public Mesh lastCombinedMesh;            // non-null only after a successful combine.
    public int sourceMeshCount;              // meshes actually merged.
    public int combinedInputVertexCount;     // vertices fed to the engine (before UV split).
    public int newVertexCount;              // vertices in the final mesh after UV splitting.
    public int triangleCount;                // triangles fed to the engine.
    public int chartCount;
    public float utilization;
    public int atlasWidth;
    public int atlasHeight;
    public float lastUnwrapScale = 1f;
    // Source polygon sizes of the combined input, in order; null when no mesh carried source polygon data.
    public int[] combinedPolygonSizes;

    // Unwrap knobs passed straight to the engine.
    public int resolution = 2048;
    public int padding = 4;
    public bool bruteForce = true;
    public int maxIterations = 2;
    public float normalSeamWeight = 4f;

    public event Action<bool, string> OnFinished;

    /// <summary>
    /// Snapshot arrays owned by the worker between BeginCombine and jobDone; the main thread reads
    /// them only after jobDone.
    /// </summary>
    private Vector3[] snapVerts;
    private Vector3[] snapNormals;
    private int[] snapIndices;
    private bool snapHadNormals;
    private CWUVAtlasBridge.UnwrapResult jobResult;
    private string jobError;
    /// <summary>
    /// Volatile because the worker writes jobDone and the main thread writes cancelRequested, with
    /// each side reading the other's flag without a lock.
    /// </summary>
    private volatile bool jobDone;
    private volatile bool cancelRequested;
    /// <summary>
    /// Makes sure the finish step runs exactly once per job.
    /// </summary>
    private bool built;

    // ---- cancel ------------------------------------------------------------

    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        // The flag only stops a job that has not started unwrapping. This call asks the engine
        // itself to stop an unwrap already in progress.
        CWUVAtlasBridge.RequestCancel();
        progressLabel = "Cancelling...";
    }

    // ---- main entry point ---------------------------------------------------

    public void BeginCombine()
    {
        if (isRunning)
        {
            Debug.LogWarning("[UVCombineBaker] Already running.");
            return;
        }

        GameObject root = appManager != null && appManager.modelImporter != null
            ? appManager.modelImporter.currentModel : null;
        if (root == null) { Fail("Load a model before combining."); return; }

        // Every renderer's mesh is transformed into the root's local space and concatenated. Nothing is
        // written back to the source meshes.
        Matrix4x4 toRootLocal = root.transform.worldToLocalMatrix;

        var outVerts = new List<Vector3>();
        var outNormals = new List<Vector3>();
        var outIndices = new List<int>();
        // Becomes false if any one mesh lacks normals, which drops normals for the whole input,
        // not just that mesh.
        bool anyNormals = true;
        int meshCount = 0;

        // Source-polygon sizes, only filled for meshes that carry source polygon data.
        var srcPoly = SourcePolygons.Under(root);
        var polySizes = new List<int>();
        bool polySizesHasSource = false;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int ri = 0; ri < renderers.Length; ri++)
        {
            Mesh m = ResolveMesh(renderers[ri]);
            if (m == null) continue;
            Vector3[] verts = m.vertices;
            if (verts == null || verts.Length == 0) continue;

            Matrix4x4 rendererToRoot = toRootLocal * renderers[ri].transform.localToWorldMatrix;
            // Inverse-transpose keeps normals perpendicular under non-uniform scale. They are
            // renormalized after.
            Matrix4x4 normalMatrix = rendererToRoot.inverse.transpose;

            int baseVertex = outVerts.Count;
            for (int i = 0; i < verts.Length; i++)
                outVerts.Add(rendererToRoot.MultiplyPoint3x4(verts[i]));

            Vector3[] meshNormals = m.normals;
            if (meshNormals != null && meshNormals.Length == verts.Length)
            {
                for (int i = 0; i < meshNormals.Length; i++)
                    outNormals.Add(normalMatrix.MultiplyVector(meshNormals[i]).normalized);
            }
            else
            {
                // This mesh has no usable normals: the whole input goes to the engine without normals, and
                // the output mesh recalculates them.
                anyNormals = false;
                // Zero padding keeps outNormals index-aligned with outVerts, even though these
                // entries are discarded.
                for (int i = 0; i < verts.Length; i++) outNormals.Add(Vector3.zero);
            }

            // Triangle submeshes only.
            int renderSubmeshCount = 0;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                if (m.GetTopology(sub) != MeshTopology.Triangles) continue;
                int[] tris = m.GetTriangles(sub);
                for (int i = 0; i < tris.Length; i++)
                    outIndices.Add(tris[i] + baseVertex);
                renderSubmeshCount += tris.Length;

                SourcePolygons.AppendSizes(srcPoly, m, sub, tris.Length, polySizes, ref polySizesHasSource);
            }
            // A mesh made only of lines or points adds vertices but is not counted as merged.
            if (renderSubmeshCount > 0) meshCount++;
        }

        if (meshCount == 0 || outIndices.Count < 3)
        {
            Fail("No mesh geometry found to combine.");
            return;
        }

        // The snapshot is taken on the main thread because Unity mesh and transform APIs cannot be
        // called from the worker.
        snapVerts = outVerts.ToArray();
        snapHadNormals = anyNormals;
        snapNormals = anyNormals ? outNormals.ToArray() : null;
        snapIndices = outIndices.ToArray();
        combinedPolygonSizes = polySizesHasSource ? polySizes.ToArray() : null;
        sourceMeshCount = meshCount;
        combinedInputVertexCount = snapVerts.Length;
        triangleCount = snapIndices.Length / 3;

        jobDone = false;
        cancelRequested = false;
        built = false;
        // Set only after every field is reset, just before the worker starts.
        isRunning = true;
        progress01 = 0f;
        progressLabel = "Preparing...";
        jobError = null;

        Task.Run(RunJob);
    }

    // ---- worker thread ------------------------------------------------------

    private void RunJob()
    {
        try
        {
            // A cancel that arrives before the worker starts skips the unwrap entirely.
            if (cancelRequested) { jobError = "Cancelled."; return; }

            // Normalize positions before they cross the native boundary.
            float scale;
            // The preflight below measures snapVerts, so its stats are in the original, unscaled
            // units.
            Vector3[] normalizedVerts = NormalizePositions(snapVerts, out scale);
            lastUnwrapScale = scale;

            var input = new CWUVAtlasBridge.UnwrapInput
            {
                positions = normalizedVerts,
                indices = snapIndices,
                normals = snapNormals,
                uvs = null,
            };
            var options = new CWUVAtlasBridge.UnwrapOptions
            {
                resolution = resolution,
                padding = padding,
                bruteForce = bruteForce,
                maxIterations = maxIterations,
                normalSeamWeight = normalSeamWeight,
            };

            // Preflight: input profile of the arrays the engine is about to receive, logged unconditionally
            // so a bad result already carries it.
            UVUnwrapBaker.InputStats inStats = UVUnwrapBaker.MeasureInput(snapVerts, snapIndices);
            Debug.Log("[UVCombineBaker][DIAG] unwrapScale=" + scale +
                      " IN verts=" + inStats.verts + " tris=" + inStats.tris + " " + UVUnwrapBaker.DescribeStats(inStats));

            CWUVAtlasBridge.UnwrapResult res = default(CWUVAtlasBridge.UnwrapResult);
            string warn = null;

            if (CWUVAtlasBridge.TryUnwrap(input, options, ref res, ref warn))
            {
                Debug.Log("[UVCombineBaker][DIAG] OUT charts=" + res.chartCount +
                          " verts=" + (res.uvs != null ? res.uvs.Length : 0) +
                          " atlas=" + res.atlasWidth + "x" + res.atlasHeight + " util=" + res.utilization +
                          " | warn=\"" + CWUVAtlasBridge.GetLastWarning() + "\"");
                // A reported success with no charts or no UVs is still treated as a failure.
                if (res.chartCount <= 0 || res.uvs == null || res.uvs.Length == 0)
                {
                    jobError = UVUnwrapBaker.DescribeFailure(-1, "combined mesh", inStats, scale,
                                                             CWUVAtlasBridge.GetLastWarning());
                    Debug.LogError("[UVCombineBaker] " + jobError);
                }
                else
                {
                    jobResult = res;
                }
            }
            else
            {
                jobError = warn ?? "Unwrap failed.";
            }
        }
        catch (Exception e)
        {
            jobError = e.Message;
        }
        finally
        {
            // Always set, even after an exception, so Update can move on to the finish step.
            jobDone = true;
        }
    }

    void Update()
    {
        if (!isRunning) return;

        if (!jobDone)
        {
            int stage, percent;
            if (CWUVAtlasBridge.GetProgress(out stage, out percent))
            {
                // Progress is polled on the main thread each frame while the job runs.
                progress01 = Mathf.Clamp01(percent / 100f);
                progressLabel = "Unwrapping - " + StageName(stage) + " " + percent + "%";
            }
            return;
        }

        if (built) return;
        built = true;
        FinishOnMainThread();
    }

    // ---- finish on main thread ----------------------------------------------

    private void FinishOnMainThread()
    {
        // A cancel wins even if the unwrap finished, so no result mesh is built.
        if (cancelRequested || !string.IsNullOrEmpty(jobError))
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, cancelRequested ? "Combine cancelled." : "Combine failed: " + jobError);
            return;
        }

        try
        {
            var res = jobResult;
            int n = 0;
            if (res.uvs != null) n = res.uvs.Length;

            Vector3[] verts = new Vector3[n];
            Vector3[] normals = snapHadNormals ? new Vector3[n] : null;
            Vector2[] uvs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                int x = res.xrefs[i];   // which input vertex this output vertex came from
                // Out-of-range references fall back to input vertex 0 rather than throwing.
                if (x < 0 || x >= snapVerts.Length) x = 0;
                verts[i] = snapVerts[x];
                if (normals != null) normals[i] = snapNormals[x];
                uvs[i] = res.uvs[i];
            }

            Mesh outMesh = new Mesh();
            outMesh.name = "CombinedUnwrap";
            // 16-bit indices address at most 65535 vertices. Past 65534 the mesh switches to
            // 32-bit indices.
            if (n > 65534) outMesh.indexFormat = IndexFormat.UInt32;
            outMesh.vertices = verts;
            if (normals != null) outMesh.normals = normals;
            outMesh.uv = uvs;
            outMesh.subMeshCount = 1;
            outMesh.SetTriangles(res.indices, 0);
            outMesh.RecalculateBounds();
            // Runs only after SetTriangles, because recalculating normals needs the triangles.
            if (normals == null) outMesh.RecalculateNormals();

            lastCombinedMesh = outMesh;
            newVertexCount = n;
            chartCount = res.chartCount;
            utilization = res.utilization;
            atlasWidth = res.atlasWidth;
            atlasHeight = res.atlasHeight;
            // combinedPolygonSizes was already set in BeginCombine.
        }
        catch (Exception e)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, "Combine failed while building the mesh: " + e.Message);
            return;
        }

        isRunning = false;
        progress01 = 1f;
        progressLabel = "Done";
        string msg = sourceMeshCount + " meshes merged, " + chartCount + " charts, " +
                     Mathf.RoundToInt(utilization * 100f) + "% utilization.";
        Fire(true, msg);
    }

    // ---- helpers ------------------------------------------------------------

    // Scales the whole combined bounding box to unit size by a uniform factor (so the shape is unchanged,
    // not stretched). Meshes whose largest extent is already in a moderate range pass through unchanged.
    private static Vector3[] NormalizePositions(Vector3[] verts, out float scale)
    {
        scale = 1f;
        if (verts == null || verts.Length == 0) return verts;

        Vector3 min = verts[0], max = verts[0];
        for (int i = 1; i < verts.Length; i++) { min = Vector3.Min(min, verts[i]); max = Vector3.Max(max, verts[i]); }
        Vector3 sz = max - min;
        float largest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
        // A flat or single-point input has no size to scale by, so it is passed through unchanged.
        if (largest <= 1e-9f) return verts;

        scale = 1f / largest;  // the whole combined mesh fits in a unit cube

        // Example: largest 10 is kept as is with scale 1; largest 500 gives scale 0.002; largest
        // 0.1 gives scale 10.
        if (largest > 0.25f && largest < 100f) { scale = 1f; return verts; }

        var result = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) result[i] = verts[i] * scale;
        return result;
    }

    private static Mesh ResolveMesh(Renderer renderer)
    {
        if (renderer == null) return null;
        // Checked first because a skinned renderer has no MeshFilter.
        if (renderer is SkinnedMeshRenderer smr) return smr.sharedMesh;
        var mf = renderer.GetComponent<MeshFilter>();
        if (mf != null) return mf.sharedMesh;
        return null;
    }

    private static string StageName(int stage)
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

    private void Fail(string message)
    {
        Debug.LogWarning("[UVCombineBaker] " + message);
        Fire(false, message);
    }

    private void Fire(bool ok, string message)
    {
        // Listeners are invoked synchronously. BeginCombine's early failures reach them before it
        // returns.
        if (OnFinished != null) OnFinished(ok, message);
    }
}
