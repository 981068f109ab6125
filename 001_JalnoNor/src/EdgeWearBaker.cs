using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Bakes wear into the model's CONVEX edges ("paint all convex edges").
///
/// Where two faces join and the surface bends OUT, material is worn away first in the
/// real world. This bakes a line along every such edge into the edge-wear layer.
///
/// HOW IT WORKS
/// Coincident vertices are welded (tolerance = weldFraction of the mesh diagonal). For every
/// edge shared by two faces whose normals differ by at least minAngleDegrees, the edge is
/// convex when the second face's opposite vertex lies behind the first face's plane.
/// Each convex edge is drawn as a thick line along its UV path into a CPU copy of the
/// layer's render texture, which is then blitted back.
///
/// The region variant only stamps the points of a line that project inside a screen
/// rectangle and are not occluded (raycast against temporary mesh colliders).
/// </summary>
public class EdgeWearBaker : MonoBehaviour
{
    // Edges whose two face normals differ by less than this angle are left alone.
    public float minAngleDegrees = 25f;

    // wearColor is the line color; alpha = strength.
    public Color wearColor = Color.white;
    public float strength = 1f;

    // Width multiplier: the stamp's half-width in texels is widthScale * resolution / 1024.
    public float widthScale = 1f;

    // Tolerance for the weld vertex-match pass only (so coincident copies on
    // either side of a seam merge). Fraction of the mesh diagonal.
    public float weldFraction = 0.0001f;

    // The draw streams: every frame it draws triangles until it has spent this many ms,
    // then yields, and the next frame picks up where it stopped.
    public float frameBudgetMs = 20f;

    public PaintEngine paintEngine;
    public LayerManager layerManager;
    // Supplies the loaded model for the region bake (AppManager.modelImporter).
    public AppManager appManager;

    // Edge-wear alpha breakup: a multiplicative noise field sampled at each stamped
    // point, scaled by the mesh diagonal.
    public BakeBreakupNoise breakup;

    // The bake resolution (render texture width) and the stamp's half-width in texels.
    int bakeResolution;
    int halfWidth;

    // Diagonal of the mesh bounds, recorded per bake; the breakup noise is scaled by it.
    float bakeDiag;

    public float progress;            // 0..1 progress for the progress bar
    public bool lastBakeCancelled;    // true if last bake was cancelled
    bool cancelRequested;

    // Number of stamped line steps in the current region bake.
    int regionWrittenSteps;

    readonly List<MeshCollider> addedColliders = new List<MeshCollider>();

    struct EdgeFace
    {
        public Vector3 normal;
        public Vector3 opposite;
        public Vector3 midpoint;
    }

    struct RegionCtx
    {
        public bool active;
        public Camera cam;
        public Rect hole;
        public Vector3 camPos;
        public float eps;
        public Transform xform;
    }

    // Draws into the given edge-wear layer of every active paint manager.
    // Returns true if any submesh was drawn (caller persists save-state).
    public bool BakeEdgeWearIntoLayer(int layerIndex)
    {
        if (paintEngine == null || layerManager == null) return false;
        if (!layerManager.HasLayers()) return false;

        // Strength is clamped to 0..1 into the alpha, so BlendPixel's overwrite at alpha 1 and
        // skip at alpha 0 cover the ends.
        Color lineColor = new Color(wearColor.r, wearColor.g, wearColor.b, Mathf.Clamp01(strength));

        bool anyDrawn = false;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            // A submesh hidden by the splitter does NOT receive edge-wear bake marks.
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;

            var layers = pm.LayersController.Layers;
            if (layers == null) continue;
            if (layerIndex < 0 || layerIndex >= layers.Count) continue;

            var layer = layers[layerIndex];
            RenderTexture rt = layer.RenderTexture;
            if (rt == null) continue;

            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null) continue;

            // The tape guard snapshot is taken before the CPU edit and handed back after it,
            // wrapping the whole write.
            RenderTexture wearSnap = layerManager.BeginTapeGuard(rt);

            bool drew = BakeSubmeshInto(rt, mesh, pm.SubMesh, lineColor);

            layerManager.EndTapeGuard(pm, wearSnap, rt);

            if (drew)
            {
                layer.SaveState();
                anyDrawn = true;
            }
        }

        if (anyDrawn)
        {
            // The blending mode is set to Normal only once something was drawn.
            layerManager.SetLayerBlendingMode(layerIndex, BlendingMode.Normal);

            layerManager.RenderAll();
        }

        return anyDrawn;
    }

    // Progressive bake: the per-triangle loop yields in frame-budget slices so the
    // progress screen can update and offer a cancel button.
    public void StartBakeEdgeWearIntoLayer(int layerIndex, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        if (isBaking)
        {
            Debug.LogWarning("[EdgeWear] A bake is already running.");
            if (onDone != null) onDone(false);
            return;
        }
        if (paintEngine == null || layerManager == null || !layerManager.HasLayers())
        {
            Debug.LogWarning("[EdgeWear] No paint layers available.");
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeEdgeWearIntoLayerRoutine(layerIndex, onProgress, onDone));
    }

    // Cancel the in-progress progressive bake.
    public void RequestCancel()
    {
        if (isBaking) cancelRequested = true;
    }

    public bool isBaking;

    // Region-scoped bake: only line points that project inside holeScreen and are
    // visible from the camera are stamped.
    public void StartBakeEdgeWearInRegion(int layerIndex, Rect holeScreen, Camera cam, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        if (isBaking)
        {
            Debug.LogWarning("[EdgeWear] A bake is already running.");
            if (onDone != null) onDone(false);
            return;
        }
        if (paintEngine == null || layerManager == null || !layerManager.HasLayers())
        {
            Debug.LogWarning("[EdgeWear] No paint layers available.");
            if (onDone != null) onDone(false);
            return;
        }
        if (cam == null) cam = Camera.main;
        if (cam == null)
        {
            Debug.LogWarning("[EdgeWear] No camera for the region bake.");
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeEdgeWearInRegionRoutine(layerIndex, holeScreen, cam, onProgress, onDone));
    }

    IEnumerator BakeEdgeWearInRegionRoutine(int layerIndex, Rect holeScreen, Camera cam, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        if (onProgress != null) onProgress(0f, "Preparing...");

        Color lineColor = new Color(wearColor.r, wearColor.g, wearColor.b, Mathf.Clamp01(strength));

        GameObject model = FindModelForRegion();
        if (model == null)
        {
            isBaking = false;
            progress = 1f;
            if (onProgress != null) onProgress(1f, null);
            if (onDone != null) onDone(false);
            yield break;
        }

        SetupColliders(model);
        float modelDiag = ComputeModelDiag(model);
        // The occlusion tolerance is 1% of the model diagonal, plus a small floor so a zero-sized
        // model still gets a positive margin. For example, a 2-unit model gives an eps of 0.0201.
        float eps = modelDiag * 0.01f + 0.0001f;
        Vector3 camPos = cam.transform.position;

        List<PaintManager> pms = CollectPaintManagers();

        float startTime = Time.realtimeSinceStartup;
        bool any = false;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < pms.Count && !cancelRequested; i++)
        {
            PaintManager pm = pms[i];
            var layers = pm.LayersController.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) continue;

            var layer = layers[layerIndex];
            RenderTexture rt = layer.RenderTexture;
            if (rt == null) continue;

            Mesh mesh = GetMesh(pm.ObjectForPainting, true);
            if (mesh == null) continue;

            RegionCtx region = new RegionCtx
            {
                active = true,
                cam = cam,
                hole = holeScreen,
                camPos = camPos,
                eps = eps,
                xform = pm.ObjectForPainting.transform
            };

            RenderTexture snap = layerManager.BeginTapeGuard(rt);
            bool drew = false;
            yield return BakeSubmeshIntoRoutine(rt, mesh, pm.SubMesh, lineColor, i, pms.Count, onProgress, sw, region, r => drew = r);
            // The tape guard ends even on cancel, before the loop is left, so a started guard is
            // always closed.
            layerManager.EndTapeGuard(pm, snap, rt);
            // A cancelled submesh gets no save state and stops the loop; submeshes finished
            // earlier keep their blits and saves.
            if (cancelRequested) break;

            if (drew)
            {
                layer.SaveState();
                any = true;
            }
        }

        // Colliders added for the raycasts are removed on every path past setup, including cancel.
        CleanupColliders();

        if (any)
        {
            layerManager.SetLayerBlendingMode(layerIndex, BlendingMode.Normal);
            layerManager.RenderAll();
        }

        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[EdgeWear] Region bake done in " + (Time.realtimeSinceStartup - startTime).ToString("F2") + "s" + (lastBakeCancelled ? " (CANCELLED)." : "."));
        if (onDone != null) onDone(any && !lastBakeCancelled);
    }

    GameObject FindModelForRegion()
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>();
        if (appManager == null || appManager.modelImporter == null)
        {
            Debug.LogWarning("[EdgeWear] No AppManager/model for the region bake.");
            return null;
        }
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null)
            Debug.LogWarning("[EdgeWear] No model loaded for the region bake.");
        return model;
    }

    // Gives every visible mesh of the model a collider for the occlusion raycasts;
    // colliders added here are removed again by CleanupColliders.
    void SetupColliders(GameObject model)
    {
        addedColliders.Clear();
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!mf.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh)) continue;
            MeshCollider col = mf.GetComponent<MeshCollider>();
            if (col == null)
            {
                col = mf.gameObject.AddComponent<MeshCollider>();
                addedColliders.Add(col);
            }
            // Existing colliders are reused but have their mesh replaced. Only colliders added
            // here are destroyed afterwards.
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
            SkinnedMeshSnapshot.PointColliderAtPosed(smr, col);
        }
    }

    void CleanupColliders()
    {
        for (int i = 0; i < addedColliders.Count; i++)
        {
            if (addedColliders[i] != null) Destroy(addedColliders[i]);
        }
        addedColliders.Clear();
    }

    // Diagonal of the combined bounds of the model's active renderers (1 if empty).
    float ComputeModelDiag(GameObject model)
    {
        Bounds bounds = default(Bounds);
        bool first = true;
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
        float diag = bounds.size.magnitude;
        // An empty or zero-size model falls back to 1 so the tolerance derived from it stays
        // positive.
        return diag > 0f ? diag : 1f;
    }

    bool IsVisibleThroughHole(Vector3 worldPos, RegionCtx region)
    {
        Vector3 screen = region.cam.WorldToScreenPoint(worldPos);
        // Points behind the camera give a non-positive depth and would otherwise project into the
        // rectangle mirrored.
        if (screen.z <= 0f) return false;
        if (!region.hole.Contains(new Vector2(screen.x, screen.y))) return false;

        Vector3 toCam = region.camPos - worldPos;
        float dist = toCam.magnitude;
        // A point at the camera position has no ray direction and counts as visible.
        if (dist <= 1e-06f) return true;

        Vector3 dir = toCam / dist;
        RaycastHit hit;
        // A hit is treated as occluding only when it lands at least eps short of the point, so the
        // surface holding the point does not hide itself.
        if (Physics.Raycast(region.camPos, -dir, out hit, dist + region.eps) && hit.distance < dist - region.eps)
            return false;
        return true;
    }

    IEnumerator BakeEdgeWearIntoLayerRoutine(int layerIndex, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        if (onProgress != null) onProgress(0f, "Preparing...");

        Color lineColor = new Color(wearColor.r, wearColor.g, wearColor.b, Mathf.Clamp01(strength));

        List<PaintManager> pms = CollectPaintManagers();

        float startTime = Time.realtimeSinceStartup;
        bool any = false;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < pms.Count && !cancelRequested; i++)
        {
            PaintManager pm = pms[i];
            var layers = pm.LayersController.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) continue;

            var layer = layers[layerIndex];
            RenderTexture rt = layer.RenderTexture;
            if (rt == null) continue;

            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null) continue;

            RenderTexture snap = layerManager.BeginTapeGuard(rt);
            bool drew = false;
            yield return BakeSubmeshIntoRoutine(rt, mesh, pm.SubMesh, lineColor, i, pms.Count, onProgress, sw, default(RegionCtx), r => drew = r);
            layerManager.EndTapeGuard(pm, snap, rt);
            if (cancelRequested) break;

            if (drew)
            {
                layer.SaveState();
                any = true;
            }
        }

        if (any)
        {
            layerManager.SetLayerBlendingMode(layerIndex, BlendingMode.Normal);
            layerManager.RenderAll();
        }

        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[EdgeWear] Async bake done in " + (Time.realtimeSinceStartup - startTime).ToString("F2") + "s" + (lastBakeCancelled ? " (CANCELLED)." : "."));
        if (onDone != null) onDone(any && !lastBakeCancelled);
    }

    // Active paint managers whose submesh is not hidden by the splitter.
    List<PaintManager> CollectPaintManagers()
    {
        List<PaintManager> pms = new List<PaintManager>();
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            pms.Add(pm);
        }
        return pms;
    }

    IEnumerator BakeSubmeshIntoRoutine(RenderTexture rt, Mesh mesh, int submesh, Color lineColor, int submeshIndex, int submeshCount, System.Action<float, string> onProgress, System.Diagnostics.Stopwatch sw, RegionCtx region, System.Action<bool> result)
    {
        // The counter is reset per submesh, so the zero-step check applies to this submesh only.
        regionWrittenSteps = 0;
        if (submesh < 0 || submesh >= mesh.subMeshCount)
        {
            result(false);
            yield break;
        }
        int[] indices = mesh.GetTriangles(submesh);
        if (indices.Length < 3)
        {
            result(false);
            yield break;
        }
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (uvs.Count == 0)
        {
            result(false);
            yield break;
        }
        Vector3[] verts = mesh.vertices;

        bakeResolution = rt.width;
        // For example, a 2048 texture with widthScale 1 gives a half-width of 2, so the stamp is
        // 5x5 texels. Anything below 512 at scale 1 rounds to 0, which leaves a single texel.
        halfWidth = Mathf.Max(0, Mathf.RoundToInt(widthScale * bakeResolution / 1024f));
        float diag = mesh.bounds.size.magnitude;
        bakeDiag = diag > 0f ? diag : 1f;
        // The weld tolerance has a floor so that PosId never divides by zero on a degenerate mesh
        // or when weldFraction is 0.
        float eps = Mathf.Max(1e-06f, bakeDiag * weldFraction);

        HashSet<long> convexEdges = ClassifyConvexEdges(indices, verts, eps);
        if (convexEdges.Count == 0)
        {
            result(false);
            yield break;
        }

        // A frame is yielded after classification, which has no budget check of its own, so the
        // progress screen can redraw before the draw loop starts.
        yield return null;
        if (cancelRequested)
        {
            result(false);
            yield break;
        }
        // The stopwatch is restarted so the time spent classifying is not charged against this
        // frame's draw budget.
        sw.Restart();

        Texture2D tex = ReadBack(rt);

        int triCount = indices.Length / 3;
        float baseProgress = (float)submeshIndex / submeshCount;
        float span = 1f / submeshCount;
        Dictionary<Vector3Int, int> posIds = new Dictionary<Vector3Int, int>();

        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int i0 = indices[i];
            int i1 = indices[i + 1];
            int i2 = indices[i + 2];
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i0, i1, eps, lineColor, region);
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i1, i2, eps, lineColor, region);
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i2, i0, eps, lineColor, region);

            if (sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                // The progress counts triangles finished in this submesh, scaled into this
                // submesh's equal share of the total. For example, submesh 2 of 4 at half its
                // triangles gives 0.25 + 0.25 * 0.5 = 0.375.
                int done = i / 3 + 1;
                progress = baseProgress + span * ((float)done / triCount);
                if (onProgress != null)
                {
                    onProgress(progress, "Submesh " + (submeshIndex + 1) + " of " + submeshCount + " - " + done.ToString("N0") + " / " + triCount.ToString("N0")
                        + (region.active ? " triangles (visible edges only)" : " triangles (" + convexEdges.Count.ToString("N0") + " worn edges)"));
                }
                yield return null;
                if (cancelRequested)
                {
                    Destroy(tex);
                    result(false);
                    yield break;
                }
                sw.Restart();
            }
        }

        // A region bake that stamped no point writes nothing back, so the layer is not marked
        // changed and no save state is taken.
        if (region.active && regionWrittenSteps == 0)
        {
            Destroy(tex);
            result(false);
            yield break;
        }

        tex.Apply();
        // The edited CPU copy replaces the whole render texture, so the layer must not change
        // between ReadBack and this blit.
        Graphics.Blit(tex, rt);
        Destroy(tex);
        result(true);
    }

    bool BakeSubmeshInto(RenderTexture rt, Mesh mesh, int submesh, Color lineColor)
    {
        if (submesh < 0 || submesh >= mesh.subMeshCount) return false;
        int[] indices = mesh.GetTriangles(submesh);
        if (indices.Length < 3) return false;
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (uvs.Count == 0) return false;
        Vector3[] verts = mesh.vertices;

        bakeResolution = rt.width;
        halfWidth = Mathf.Max(0, Mathf.RoundToInt(widthScale * bakeResolution / 1024f));
        float diag = mesh.bounds.size.magnitude;
        bakeDiag = diag > 0f ? diag : 1f;
        float eps = Mathf.Max(1e-06f, bakeDiag * weldFraction);

        HashSet<long> convexEdges = ClassifyConvexEdges(indices, verts, eps);
        if (convexEdges.Count == 0) return false;

        Texture2D tex = ReadBack(rt);

        Dictionary<Vector3Int, int> posIds = new Dictionary<Vector3Int, int>();
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int i0 = indices[i];
            int i1 = indices[i + 1];
            int i2 = indices[i + 2];
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i0, i1, eps, lineColor);
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i1, i2, eps, lineColor);
            DrawEdgeIfConvex(tex, convexEdges, posIds, verts, uvs, i2, i0, eps, lineColor);
        }

        tex.Apply();
        Graphics.Blit(tex, rt);
        Destroy(tex);
        return true;
    }

    // Copies the render texture into a readable RGBA32 texture.
    Texture2D ReadBack(RenderTexture rt)
    {
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
        // The copy is applied only so the texture starts consistent; the drawing calls SetPixel
        // and Apply again before the blit.
        tex.Apply();
        RenderTexture.active = previous;
        return tex;
    }

    HashSet<long> ClassifyConvexEdges(int[] indices, Vector3[] verts, float eps)
    {
        Dictionary<Vector3Int, int> posIds = new Dictionary<Vector3Int, int>();
        Dictionary<long, EdgeFace> first = new Dictionary<long, EdgeFace>();
        Dictionary<long, int> counts = new Dictionary<long, int>();
        HashSet<long> convex = new HashSet<long>();
        float cosThresh = Mathf.Cos(minAngleDegrees * Mathf.Deg2Rad);

        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int i0 = indices[i];
            int i1 = indices[i + 1];
            int i2 = indices[i + 2];
            Vector3 p0 = verts[i0];
            Vector3 p1 = verts[i1];
            Vector3 p2 = verts[i2];
            Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            AddEdge(first, counts, convex, posIds, verts, eps, cosThresh, i0, i1, p2, normal);
            AddEdge(first, counts, convex, posIds, verts, eps, cosThresh, i1, i2, p0, normal);
            AddEdge(first, counts, convex, posIds, verts, eps, cosThresh, i2, i0, p1, normal);
        }
        return convex;
    }

    // Records the first face of a welded edge; on the second face, marks the edge convex
    // when the normals differ enough and the second face's opposite vertex lies behind
    // the first face's plane.
    void AddEdge(Dictionary<long, EdgeFace> first, Dictionary<long, int> counts, HashSet<long> convex, Dictionary<Vector3Int, int> posIds, Vector3[] verts, float eps, float cosThresh, int ia, int ib, Vector3 opposite, Vector3 normal)
    {
        int idA = PosId(posIds, verts[ia], eps);
        int idB = PosId(posIds, verts[ib], eps);
        long key = EdgeKey(idA, idB);
        Vector3 midpoint = (verts[ia] + verts[ib]) * 0.5f;

        int count;
        counts.TryGetValue(key, out count);
        if (count == 0)
        {
            counts[key] = 1;
            EdgeFace face;
            face.normal = normal;
            face.opposite = opposite;
            face.midpoint = midpoint;
            first[key] = face;
            return;
        }

        counts[key] = count + 1;
        // Only the second face decides; a third or later face on the same welded edge
        // (non-manifold) leaves the earlier result as it was.
        if (count != 1) return;
        if (convex.Contains(key)) return;

        EdgeFace firstFace = first[key];
        // Normals closer than minAngleDegrees are skipped; the dot is clamped because normalized
        // vectors can give a product slightly above 1. With the default 25 degrees, cosThresh is
        // about 0.906, so only dots at or below that go on to the convexity test.
        if (Mathf.Clamp(Vector3.Dot(firstFace.normal, normal), -1f, 1f) > cosThresh) return;
        // The edge bends outward when the second face's opposite vertex lies behind the first
        // face's plane; a vertex in front means a concave fold and the edge is left unmarked.
        if (Vector3.Dot(firstFace.normal, opposite - firstFace.midpoint) < 0f)
            convex.Add(key);
    }

    int PosId(Dictionary<Vector3Int, int> posIds, Vector3 p, float eps)
    {
        // Welding snaps each position to a grid of size eps, so copies of a vertex split along a
        // UV seam share one id. Two points just either side of a cell boundary can still land in
        // different cells even when they are closer than eps.
        Vector3Int cell = new Vector3Int(Mathf.RoundToInt(p.x / eps), Mathf.RoundToInt(p.y / eps), Mathf.RoundToInt(p.z / eps));
        int id;
        if (!posIds.TryGetValue(cell, out id))
        {
            // Ids are handed out in first-seen order, so each posIds dictionary gives valid ids
            // only for its own pass; the draw passes rebuild theirs and rely on producing the same
            // cells from the same eps.
            id = posIds.Count;
            posIds[cell] = id;
        }
        return id;
    }

    static long EdgeKey(int a, int b)
    {
        int lo = a < b ? a : b;
        int hi = a < b ? b : a;
        // Low and high ids are packed into one 64-bit key with the smaller id first, so an edge
        // matches whichever way round a triangle lists it. The uint cast stops sign extension from
        // overwriting the high half.
        return ((long)lo << 32) | (uint)hi;
    }

    void DrawEdgeIfConvex(Texture2D tex, HashSet<long> convex, Dictionary<Vector3Int, int> posIds, Vector3[] verts, List<Vector2> uvs, int ia, int ib, float eps, Color lineColor, RegionCtx region = default(RegionCtx))
    {
        int idA = PosId(posIds, verts[ia], eps);
        int idB = PosId(posIds, verts[ib], eps);
        if (!convex.Contains(EdgeKey(idA, idB))) return;
        DrawThickLineUV(tex, uvs[ia], uvs[ib], verts[ia], verts[ib], lineColor, region);
    }

    // Bresenham walk between the two UV points, stamping a square at each step.
    void DrawThickLineUV(Texture2D tex, Vector2 uvA, Vector2 uvB, Vector3 pA, Vector3 pB, Color color, RegionCtx region = default(RegionCtx))
    {
        int res = bakeResolution;
        int x0 = Mathf.RoundToInt(uvA.x * (res - 1));
        int y0 = Mathf.RoundToInt(uvA.y * (tex.height - 1));
        int x1 = Mathf.RoundToInt(uvB.x * (res - 1));
        int y1 = Mathf.RoundToInt(uvB.y * (tex.height - 1));
        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int err = dx - dy;
        bool useBreakup = breakup != null && breakup.useBreakup;
        int steps = Mathf.Max(dx, dy);
        int step = 0;

        while (true)
        {
            // t is the fraction of Bresenham steps taken; steps is the longer axis span, which is
            // the exact count of stamps, so t reaches 1 on the last one.
            float t = steps > 0 ? (float)step / steps : 0f;
            // The 3D point is only interpolated when breakup or the region test needs it;
            // otherwise pA stands for the whole line.
            Vector3 p = useBreakup || region.active ? Vector3.Lerp(pA, pB, t) : pA;

            bool visible = true;
            if (region.active)
                visible = IsVisibleThroughHole(region.xform.TransformPoint(p), region);

            if (visible)
            {
                Color c = color;
                if (useBreakup)
                    c.a = color.a * breakup.SampleMultiplier(p, bakeDiag);
                Stamp(tex, x0, y0, c);
                if (region.active) regionWrittenSteps++;
            }

            // The end is tested after stamping, so both endpoints are always stamped, and a
            // zero-length line still stamps once.
            if (x0 == x1 && y0 == y1) break;

            int e2 = 2 * err;
            if (e2 > -dy)
            {
                err -= dy;
                x0 += sx;
            }
            if (e2 < dx)
            {
                err += dx;
                y0 += sy;
            }
            step++;
        }
    }

    void Stamp(Texture2D tex, int cx, int cy, Color color)
    {
        for (int y = cy - halfWidth; y <= cy + halfWidth; y++)
        {
            for (int x = cx - halfWidth; x <= cx + halfWidth; x++)
            {
                BlendPixel(tex, x, y, color);
            }
        }
    }

    // Source-over blend of src onto the texel.
    void BlendPixel(Texture2D tex, int x, int y, Color src)
    {
        // Stamps near the texture border are clipped per texel, with bakeResolution being the
        // width.
        if (x < 0 || x >= bakeResolution || y < 0 || y >= tex.height) return;

        float a = src.a;
        if (a >= 1f)
        {
            // At full alpha the texel is overwritten outright, giving an opaque result.
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 1f));
            return;
        }
        if (a <= 0f) return;

        Color dst = tex.GetPixel(x, y);
        // Straight-alpha source-over. For example, a = 0.5 over dst.a = 0.5 gives outA = 0.75.
        float outA = a + dst.a * (1f - a);
        if (outA <= 0f)
        {
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 0f));
            return;
        }
        float r = (src.r * a + dst.r * dst.a * (1f - a)) / outA;
        float g = (src.g * a + dst.g * dst.a * (1f - a)) / outA;
        float b = (src.b * a + dst.b * dst.a * (1f - a)) / outA;
        tex.SetPixel(x, y, new Color(r, g, b, outA));
    }

    Mesh GetMesh(GameObject go, bool posed = false)
    {
        if (go == null) return null;
        MeshFilter mf = go.GetComponent<MeshFilter>();
        // A MeshFilter's mesh is preferred; for a skinned mesh the bind-pose mesh is used, or with
        // posed the snapshot in the current pose that the region colliders also hold.
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = go.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return posed ? SkinnedMeshSnapshot.MeshFor(smr) : smr.sharedMesh;
        return null;
    }
}
