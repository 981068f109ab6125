/*
 * Sands a paint layer near each sub-mesh's sharp convex corners, either in one blocking call or as
 * a coroutine spread over frames. BakeRoutine walks the engine's active paint managers by position
 * and finds corners in mesh-local space with FindCorners. It rasterizes the sub-mesh to get a
 * world position per texel, lowers each texel's alpha by its distance to the nearest corner, and
 * writes the layer back. isBaking and cancelRequested are shared between the entry points and the
 * routine: a second start while busy is refused, and a cancel stops after the current sub-mesh
 * without writing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Sandpaper: finds the model's sharp protruding corners (welded vertices whose surrounding face angles
/// leave a large angular defect and that stick out of their neighbours' plane) and sands the paint of a
/// layer down around them: the layer's alpha falls off toward each corner within a radius, broken up by
/// the shared noise.
/// </summary>
public class SandpaperBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public BakeBreakupNoise breakup;
    /// <summary>
    /// Added in BakeRoutine when neither assigned nor found in the scene; its texelMapped and
    /// texelWorldPos arrays are read right after each Rasterize call.
    /// </summary>
    public MeshBakeRasterizer rasterizer;

    [Tooltip("Angular defect in degrees above which a vertex counts as a sharp corner (a box corner has 90).")]
    public float cornerDefectDegrees = 45f;

    [Tooltip("Sanding radius around a corner, as a fraction of the sub-mesh's bounds diagonal.")]
    public float radiusFraction = 0.05f;

    [Tooltip("How much paint is removed right at the corner.")]
    [Range(0f, 1f)] public float strength = 1f;

    public int seamPadPixels = 2;
    /// <summary>
    /// Milliseconds of texel work per frame in the coroutine path before it yields; the clock is
    /// only read every 4096 texels.
    /// </summary>
    public float frameBudgetMs = 20f;

    /// <summary>
    /// Set for the whole run of BakeRoutine; both entry points refuse to start while it is true.
    /// </summary>
    public bool isBaking;
    public bool lastBakeCancelled;
    /// <summary>Corners found by the last bake.</summary>
    public int lastCornerCount;

    bool cancelRequested;

    public void RequestCancel()
    {
        // Only matters during a bake, since BakeRoutine clears the flag when it starts.
        if (isBaking) cancelRequested = true;
    }

    /// <summary>Sands the layer in one go; true when any paint was removed.</summary>
    public bool BakeSandpaperIntoLayer(int layerIndex)
    {
        if (isBaking) return false;
        bool ok = false;
        IEnumerator r = BakeRoutine(layerIndex, null, b => ok = b, true);
        // With synchronous set the routine never yields, so this loop runs the whole bake and
        // onDone has set ok before it ends.
        while (r.MoveNext()) { }
        return ok;
    }

    public void StartBakeSandpaperIntoLayer(int layerIndex, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (isBaking)
        {
            // A busy baker reports failure at once instead of queuing the request.
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(layerIndex, onProgress, onDone, false));
    }

    IEnumerator BakeRoutine(int layerIndex, Action<float, string> onProgress, Action<bool> onDone, bool synchronous)
    {
        isBaking = true;
        cancelRequested = false;
        lastCornerCount = 0;
        int baked = 0;
        if (paintEngine != null && layerManager != null && layerManager.HasLayers())
        {
            if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
            if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
            int count = paintEngine.activePaintManagers.Count;
            for (int i = 0; i < count && !cancelRequested; i++)
            {
                PaintManager pm = paintEngine.activePaintManagers[i];
                // i is the positional sub-mesh index that the hidden check, ReadLayerTexture and
                // OverwriteLayerWithImage all take, so unusable managers are skipped rather than
                // dropped to keep i matched.
                if (pm == null || !pm.Initialized || pm.LayersController == null || layerManager.IsPositionalSubmeshHidden(i)) continue;
                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (mesh == null || pm.ObjectForPainting == null) continue;
                if (onProgress != null) onProgress((float)i / count, "Submesh " + (i + 1) + " of " + count + " - finding corners");
                Transform xf = pm.ObjectForPainting.transform;
                // A SubMesh past the mesh's count falls back to the last sub-mesh, and to 0 for a
                // mesh with none.
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
                List<Vector3> corners = FindCorners(mesh, sub);
                lastCornerCount += corners.Count;
                if (corners.Count == 0) continue;

                var layers = pm.LayersController.Layers;
                // Square texture sized by the target layer's render texture width, or 1024 when
                // the layer or its texture is missing.
                int res = layers != null && layerIndex < layers.Count && layers[layerIndex].RenderTexture != null ? layers[layerIndex].RenderTexture.width : 1024;
                rasterizer.resolution = res;
                if (!rasterizer.Rasterize(mesh, xf, sub)) continue;
                if (!synchronous) yield return null;

                float diag = mesh.bounds.size.magnitude;
                // Example: a bounds diagonal of 2 with radiusFraction 0.05 gives a radius of 0.1
                // mesh units; the floor keeps d / radius finite for a zero-sized mesh.
                float radius = Mathf.Max(1e-5f, diag * radiusFraction);
                Texture2D existing = layerManager.ReadLayerTexture(layerIndex, i, res, res);
                if (existing == null) continue;
                Color[] px = existing.GetPixels();
                Destroy(existing);
                bool[] mapped = rasterizer.texelMapped;
                Vector3[] wpos = rasterizer.texelWorldPos;
                int changed = 0;
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                for (int t = 0; t < res * res; t++)
                {
                    if (!mapped[t] || px[t].a <= 0f) continue;
                    // Corners are mesh-local, so each texel's world position goes back through the
                    // same transform; every corner is then checked, so cost grows with texels
                    // times corners.
                    Vector3 local = xf.InverseTransformPoint(wpos[t]);
                    float best = float.MaxValue;
                    foreach (Vector3 c in corners) best = Mathf.Min(best, (c - local).sqrMagnitude);
                    float d = Mathf.Sqrt(best);
                    if (d >= radius) continue;
                    // At d = 0 sand equals strength; at d = radius / 2 SmoothStep gives 0.5, so
                    // with strength 1 alpha is halved; at the radius it reaches 0.
                    float sand = strength * (1f - Mathf.SmoothStep(0f, 1f, d / radius));
                    if (breakup != null && breakup.useBreakup) sand *= breakup.SampleMultiplier(local, diag);
                    // Clamping keeps the factor in 0..1, so alpha can only fall even if the
                    // breakup multiplier pushes sand out of range.
                    px[t].a *= 1f - Mathf.Clamp01(sand);
                    changed++;
                    if (!synchronous && (t & 4095) == 0 && sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
                    {
                        yield return null;
                        sw.Restart();
                    }
                }
                // A cancelled sub-mesh is not written, but earlier writes stay and are still
                // rendered below.
                if (cancelRequested || changed == 0) continue;
                Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                tex.SetPixels(px);
                tex.Apply(false);
                layerManager.OverwriteLayerWithImage(layerIndex, tex, i);
                Destroy(tex);
                baked++;
            }
            if (baked > 0) layerManager.RenderAll();
        }
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[Sandpaper] " + lastCornerCount + " corner(s), " + baked + " submesh(es) sanded" + (lastBakeCancelled ? " (CANCELLED)." : "."));
        // Success needs at least one sub-mesh written and no cancel.
        if (onDone != null) onDone(baked > 0 && !lastBakeCancelled);
    }

    /// <summary>Mesh-local positions of the sharp convex corners of one sub-mesh (vertices welded by position).</summary>
    public List<Vector3> FindCorners(Mesh mesh, int submesh)
    {
        Vector3[] v = mesh.vertices;
        int[] tris = mesh.GetTriangles(submesh);
        // Weld cell of one hundred-thousandth of the bounds diagonal, so vertex copies split for
        // UVs or normals share a key and their angle sums add up over the whole fan.
        float weld = Mathf.Max(1e-6f, mesh.bounds.size.magnitude * 1e-5f);
        Dictionary<Vector3Int, int> ids = new Dictionary<Vector3Int, int>();
        List<Vector3> pos = new List<Vector3>();
        int[] id = new int[v.Length];
        // Every vertex of the mesh is welded, but only points used by this sub-mesh's triangles
        // get a non-zero ringN.
        for (int i = 0; i < v.Length; i++)
        {
            Vector3Int key = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
            int k;
            if (!ids.TryGetValue(key, out k)) { k = pos.Count; ids[key] = k; pos.Add(v[i]); }
            id[i] = k;
        }
        float[] angle = new float[pos.Count];
        Vector3[] normal = new Vector3[pos.Count];
        Vector3[] ring = new Vector3[pos.Count];
        int[] ringN = new int[pos.Count];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = id[tris[t]], b = id[tris[t + 1]], c = id[tris[t + 2]];
            // Triangles that collapse after welding add nothing.
            if (a == b || b == c || a == c) continue;
            Vector3 fn = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
            int[] tri = { a, b, c };
            for (int k = 0; k < 3; k++)
            {
                int p = tri[k], q = tri[(k + 1) % 3], r = tri[(k + 2) % 3];
                angle[p] += Vector3.Angle(pos[q] - pos[p], pos[r] - pos[p]);
                // Unnormalised cross products, so larger faces weigh more in the point's normal.
                normal[p] += fn;
                ring[p] += pos[q] + pos[r];
                // Each triangle adds both other corners, so shared neighbours count twice and ring
                // / ringN is a repeat-weighted mean.
                ringN[p] += 2;
            }
        }
        List<Vector3> corners = new List<Vector3>();
        for (int p = 0; p < pos.Count; p++)
        {
            // Defect is 360 minus the angle sum: a box corner sums 3 x 90 = 270, defect 90 >= 45,
            // so it passes; saddle points sum above 360 and drop out, while a point on an open
            // border also sums below 360.
            if (ringN[p] == 0 || 360f - angle[p] < cornerDefectDegrees) continue;
            // Protruding: the point lies on the outer side of its neighbours' centroid.
            if (Vector3.Dot(normal[p], pos[p] - ring[p] / ringN[p]) <= 0f) continue;
            corners.Add(pos[p]);
        }
        return corners;
    }
}
