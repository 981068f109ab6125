using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

/// <summary>
/// Adds an **Edge Angle** generator to the layer stack: one button draws
/// the selected layer's convex/concave wireframe into that layer.
///
/// Method: for the selected layer only, measure each triangle's edges once,
/// log the full angle range, then walk the layer's mesh and draw its UV
/// layout into the layer - flat triangle fills, crease lines coloured by
/// their exterior angle, and vertex dots scored by the creases meeting
/// there.
///
/// Convexity: an edge is convex when the opposite vertex of the second face
/// lies behind the first face's plane, measured from the edge's midpoint.
/// The mesh is taken from the painted object's MeshFilter or
/// SkinnedMeshRenderer.
/// </summary>
public class EdgeAngleBaker : MonoBehaviour
{
    /// <summary>Paint engine (set by LayerManager).</summary>
    public PaintEngine paintEngine;

    /// <summary>Layer manager (set by LayerManager).</summary>
    public LayerManager layerManager;

    /// <summary>Runtime bake resolution, taken from the layer texture.</summary>
    private int bakeResolution;

    /// <summary>Runtime bake height, taken from the layer texture.</summary>
    private int bakeHeight;

    /// <summary>Line stamp half-width in pixels.</summary>
    private int halfWidth;

    /// <summary>Vertex dot radius in pixels.</summary>
    private int dotRadius;

    /// <summary>True while an async bake is running.</summary>
    public bool isBaking;

    /// <summary>Skip a crease whose exterior angle lies within this many
    /// degrees of flat (180).</summary>
    public float flatDeadbandDegrees = 5f;

    /// <summary>Also stamp a coloured dot at every vertex where creases
    /// meet, scored by their combined exterior angles.</summary>
    public bool drawVertexDots = true;

    /// <summary>Vertex dot radius in pixels at a resolution of 1024.</summary>
    public float dotScale = 3f;

    /// <summary>Fill every triangle's UV footprint before drawing the
    /// creases, so the whole model reads as a map; the crease lines are
    /// drawn on top of the fills.</summary>
    public bool fillFlat = true;

    /// <summary>Opacity of every fill, line and dot the bake draws.</summary>
    public float strength = 1f;

    /// <summary>Line half-width in pixels at a resolution of 1024.</summary>
    public float widthScale = 1.5f;

    /// <summary>Weld distance as a fraction of the bounding-box
    /// diagonal: vertices closer than this count as one position when
    /// edges are matched.</summary>
    public float weldFraction = 0.0001f;

    /// <summary>Soft ceiling on ms spent per bake step: the iterative
    /// bake splits its work into slices of roughly this length,
    /// yielding between them so the editor stays responsive while the
    /// map bakes.</summary>
    public float frameBudgetMs = 20f;

    /// <summary>Bake progress 0..1, for a UI bar (read by the settings
    /// poll).</summary>
    public float progress;

    /// <summary>True when the last completed bake stopped early. A cancelled
    /// generator pass must fail instead of looking like a finished map.</summary>
    public bool lastBakeCancelled;

    /// <summary>Generator cancellation requested.</summary>
    private bool cancelRequested;

    /// <summary>Last bake's edge count, for the log.</summary>
    public int lastEdgeCount;

    /// <summary>Last bake's angle range, for the log.</summary>
    public float lastMinAngle;

    /// <summary>Last bake's angle range, for the log.</summary>
    public float lastMaxAngle;

    /// <summary>Bake the selected layer's edge-angle model, synchronously.</summary>
    public bool BakeEdgeAngleIntoLayer(int layerIndex)
    {
        if (paintEngine == null || layerManager == null)
        {
            return false;
        }

        if (!layerManager.HasLayers())
        {
            return false;
        }

        // The stats accumulate across every submesh's MeasureEdges. With several submeshes, the
        // logged count and range cover all of them.
        ResetStats();
        bool any = false;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null
                || layerManager.IsPositionalSubmeshHidden(p))
            {
                continue;
            }

            var layers = pm.LayersController.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count)
            {
                continue;
            }

            ILayer layer = layers[layerIndex];
            RenderTexture rt = layer.RenderTexture;
            if (rt == null)
            {
                continue;
            }

            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null)
            {
                continue;
            }

            // The snapshot taken here must be handed back to EndTapeGuard after drawing, whatever
            // the bake returned.
            RenderTexture snap = layerManager.BeginTapeGuard(rt);
            bool ok = BakeSubmeshInto(rt, mesh, pm.SubMesh);
            layerManager.EndTapeGuard(pm, snap, rt);
            if (ok)
            {
                // State is saved only after a successful draw, so a submesh that is skipped leaves
                // no undo entry.
                layer.SaveState();
                any = true;
            }
        }
        if (any)
        {
            // the generated map composites in normal mode
            layerManager.SetLayerBlendingMode(layerIndex, BlendingMode.Normal);
            layerManager.RenderAll();
        }

        return any;
    }

    /// <summary>Start an async edge-angle bake into the selected layer.</summary>
    public void StartBakeEdgeAngleIntoLayer(int layerIndex,
        System.Action<float, string> onProgress = null,
        System.Action<bool> onDone = null)
    {
        // Only one bake may run at a time, because they share the cancel flag, progress and stats
        // fields. A rejected start still calls onDone so the caller is not left waiting.
        if (isBaking)
        {
            Debug.LogWarning("[EdgeAngle] A bake is already running.");
            if (onDone != null)
            {
                onDone(false);
            }
            return;
        }

        if (paintEngine == null || layerManager == null || !layerManager.HasLayers())
        {
            Debug.LogWarning("[EdgeAngle] No paint layers available.");
            if (onDone != null)
            {
                onDone(false);
            }
            return;
        }

        StartCoroutine(BakeEdgeAngleRoutine(layerIndex, onProgress, onDone));
    }

    /// <summary>Ask a running bake to stop at its next frame budget.</summary>
    public void RequestCancel()
    {
        if (isBaking)
        {
            // A cancel asked for while nothing is baking is ignored, so it cannot carry over and
            // abort the next bake.
            cancelRequested = true;
        }
    }

    /// <summary>The async bake: per submesh, prepare, measure the
    /// model's edges, read the layer back, then paint in
    /// frame-budget slices - so a dense model paints progressively
    /// while the viewport stays live.</summary>
    private System.Collections.IEnumerator BakeEdgeAngleRoutine(int layerIndex,
        System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        isBaking = true;
        // The flag is cleared at the start of each bake, so a cancel from an earlier run does not
        // stop this one.
        cancelRequested = false;
        lastBakeCancelled = false;
        progress = 0f;
        ResetStats();
        if (onProgress != null)
        {
            onProgress(0f, "Preparing...");
        }

        var pms = new System.Collections.Generic.List<PaintManager>();
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null
                || layerManager.IsPositionalSubmeshHidden(p))
            {
                continue;
            }
            pms.Add(pm);
        }

        float startTime = Time.realtimeSinceStartup;
        bool any = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < pms.Count && !cancelRequested; i++)
        {
            PaintManager pm = pms[i];
            var layers = pm.LayersController.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count)
            {
                continue;
            }
            ILayer layer = layers[layerIndex];
            RenderTexture rt = layer.RenderTexture;
            if (rt == null)
            {
                continue;
            }
            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null)
            {
                continue;
            }

            RenderTexture snap = layerManager.BeginTapeGuard(rt);
            bool drew = false;
            yield return BakeSubmeshIntoRoutine(rt, mesh, pm.SubMesh, i,
                pms.Count, onProgress, sw, (bool r) => { drew = r; });
            // The tape guard is closed even when the bake was cancelled or failed, so each
            // BeginTapeGuard is always matched.
            layerManager.EndTapeGuard(pm, snap, rt);
            // After a cancel, the submesh's layer state is neither saved nor counted. The break
            // also skips any remaining submeshes.
            if (cancelRequested)
            {
                break;
            }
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

        // This is recorded before isBaking clears. onDone reports success only when at least one
        // submesh drew and no cancel arrived.
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null)
        {
            onProgress(1f, null);
        }
        Debug.Log($"[EdgeAngle] Bake done in "
            + $"{Time.realtimeSinceStartup - startTime:F2}s, "
            + $"{lastEdgeCount:N0} edges, "
            + $"range {lastMinAngle:F1} to {lastMaxAngle:F1} deg"
            + (lastBakeCancelled ? " (CANCELLED)." : "."));
        if (onDone != null)
        {
            // A cancel reports false even if earlier submeshes already drew and had their state
            // saved.
            onDone(any && !lastBakeCancelled);
        }
    }

    /// <summary>Bake one submesh into the layer, synchronously. Returns
    /// false if nothing could be prepared (bad submesh, no triangles, no
    /// UVs).</summary>
    private bool BakeSubmeshInto(RenderTexture rt, Mesh mesh, int submesh)
    {
        if (!PrepareSubmesh(rt, mesh, submesh, out int[] indices, out var uvs,
                out Vector3[] verts, out float eps))
        {
            return false;
        }

        // The angles for the whole submesh must be complete before any crease is drawn, because a
        // line's colour needs both faces of its edge.
        var angles = MeasureEdges(indices, verts, eps);
        Texture2D tex = ReadLayer(rt);
        // This rebuilds the ids in the same triangle and corner order that MeasureEdges used, so
        // EdgeKey(pa, pb) matches the keys stored in angles. Visiting vertices in a different
        // order would scramble the lookups.
        var posIds = new System.Collections.Generic.Dictionary<Vector3Int, int>();

        // The fills go first so the crease lines and dots blend over them rather than being
        // covered.
        if (fillFlat)
        {
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                FillTri(tex, uvs, indices, i);
            }
        }

        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            EdgesOfTri(tex, angles, posIds, verts, uvs, indices, i, eps);
        }

        if (drawVertexDots)
        {
            var scores = VertexScores(angles);
            var drawn = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                DotsOfTri(tex, scores, posIds, verts, uvs, indices, i, eps,
                    drawn);
            }
        }

        tex.Apply();
        Graphics.Blit(tex, rt);
        Object.Destroy(tex);
        return true;
    }

    /// <summary>The iterative bake for one submesh: prepare, measure,
    /// read the layer back, then paint in budget-sized slices,
    /// yielding at every frame budget - so a dense model paints
    /// progressively. Reports success through
    /// <paramref name="result"/>.</summary>
    private System.Collections.IEnumerator BakeSubmeshIntoRoutine(
        RenderTexture rt, Mesh mesh, int submesh, int submeshIndex,
        int submeshCount, System.Action<float, string> onProgress,
        System.Diagnostics.Stopwatch sw, System.Action<bool> result)
    {
        int[] indices;
        System.Collections.Generic.List<Vector2> uvs;
        Vector3[] verts;
        float eps;
        if (!PrepareSubmesh(rt, mesh, submesh, out indices,
                out uvs, out verts, out eps))
        {
            result(false);
            yield break;
        }

        var angles = MeasureEdges(indices, verts, eps);
        // MeasureEdges runs in one go with no budget check, so a large mesh can stall a single
        // frame. The yield here lets that frame finish before the stopwatch restarts.
        yield return null;
        if (cancelRequested)
        {
            result(false);
            yield break;
        }

        sw.Restart();
        Texture2D tex = ReadLayer(rt);
        // This is a fresh weld table, separate from MeasureEdges' own. Ids come out in the same
        // order only because both walk the triangles, and each triangle's corners, in the same
        // sequence. DrawEdge relies on that order to find keys in angles.
        var posIds = new System.Collections.Generic.Dictionary<Vector3Int, int>();
        int triCount = indices.Length / 3;
        float baseProgress = (float)submeshIndex / submeshCount;
        float span = 1f / submeshCount;
        // optional fill pass, the crease pass, optional vertex dot pass
        int passCount = (fillFlat ? 1 : 0) + 1 + (drawVertexDots ? 1 : 0);
        float passSpan = span / passCount;
        int pass = 0;

        //pass 1 (optional): fill every triangle's UV footprint
        if (fillFlat)
        {
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                FillTri(tex, uvs, indices, i);
                if (sw.ElapsedMilliseconds >= frameBudgetMs)
                {
                    int tri = i / 3 + 1;
                    progress = baseProgress + passSpan * ((float)tri / triCount);
                    if (onProgress != null)
                    {
                        onProgress(progress, "Submesh " + (submeshIndex + 1)
                            + " of " + submeshCount + " - filling "
                            + tri.ToString("N0") + " / "
                            + triCount.ToString("N0") + " triangles");
                    }
                    yield return null;
                    if (cancelRequested)
                    {
                        // The readback texture is destroyed on every exit path. Without this, each
                        // cancelled slice would leak a Texture2D.
                        Object.Destroy(tex);
                        result(false);
                        yield break;
                    }
                    sw.Restart();
                }
            }

            // pass is the index of the crease pass within this submesh's span: 0 when there is no
            // fill pass, 1 after a fill pass.
            pass = 1;
        }

        //pass 2: crease lines - slices resume mid-walk by index
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            EdgesOfTri(tex, angles, posIds, verts, uvs, indices, i, eps);
            if (sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                int tri = i / 3 + 1;
                progress = baseProgress + passSpan * (pass + (float)tri / triCount);
                if (onProgress != null)
                {
                    onProgress(progress, "Submesh " + (submeshIndex + 1)
                        + " of " + submeshCount + " - " + tri.ToString("N0")
                        + " / " + triCount.ToString("N0") + " triangles ("
                        + angles.Count.ToString("N0") + " measured edges)");
                }
                yield return null;
                if (cancelRequested)
                {
                    Object.Destroy(tex);
                    result(false);
                    yield break;
                }
                sw.Restart();
            }
        }

        pass++;

        //pass 3 (optional): coloured vertex dots - one stamp per vertex
        if (drawVertexDots)
        {
            var scores = VertexScores(angles);
            var drawn = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                DotsOfTri(tex, scores, posIds, verts, uvs, indices, i,
                    eps, drawn);
                if (sw.ElapsedMilliseconds >= frameBudgetMs)
                {
                    int tri = i / 3 + 1;
                    progress = baseProgress + passSpan * (pass + (float)tri / triCount);
                    if (onProgress != null)
                    {
                        onProgress(progress, "Submesh " + (submeshIndex + 1)
                            + " of " + submeshCount + " - " + drawn.Count.ToString("N0")
                            + " vertex dots");
                    }
                    yield return null;
                    if (cancelRequested)
                    {
                        Object.Destroy(tex);
                        result(false);
                        yield break;
                    }
                    sw.Restart();
                }
            }
        }

        tex.Apply();
        Graphics.Blit(tex, rt);
        Object.Destroy(tex);
        result(true);
    }

    /// <summary>Validate the submesh, gather the mesh data and size the
    /// drawing from the layer. False means nothing to bake.</summary>
    private bool PrepareSubmesh(RenderTexture rt, Mesh mesh, int submesh,
        out int[] indices, out System.Collections.Generic.List<Vector2> uvs,
        out Vector3[] verts, out float eps)
    {
        indices = null;
        uvs = null;
        verts = null;
        eps = 0f;

        if (submesh < 0 || submesh >= mesh.subMeshCount)
        {
            return false;
        }

        indices = mesh.GetTriangles(submesh);
        if (indices.Length < 3)
        {
            return false;
        }

        uvs = new System.Collections.Generic.List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (uvs.Count == 0)
        {
            return false;
        }

        verts = mesh.vertices;

        // match the resolution of the layer texture
        bakeResolution = rt.width;
        bakeHeight = rt.height;
        // Line width and dot size scale with the layer's width, relative to 1024. Example:
        // widthScale 1.5 at 2048 gives a half-width of 3, so each line stamp is 7 pixels square.
        // The width can round down to 0, which leaves a single-pixel line, but a dot radius is at
        // least 1.
        halfWidth = Mathf.Max(0, Mathf.RoundToInt(widthScale
            * bakeResolution / 1024f));
        dotRadius = Mathf.Max(1, Mathf.RoundToInt(dotScale
            * bakeResolution / 1024f));
        float diag = mesh.bounds.size.magnitude;
        // eps never drops below 1e-6, and a zero-size mesh falls back to a diagonal of 1. This
        // keeps PosId from dividing by zero. Example: a diagonal of 2 with weldFraction 0.0001
        // gives cells 0.0002 wide.
        eps = Mathf.Max(1e-6f, (diag > 0f ? diag : 1f) * weldFraction);
        return true;
    }

    /// <summary>Read a layer texture back as an ARGB32 backing.</summary>
    private Texture2D ReadLayer(RenderTexture rt)
    {
        RenderTexture old = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.ARGB32, false);
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        tex.Apply();
        RenderTexture.active = old;
        return tex;
    }

    /// <summary>Reset the per-bake angle statistics before a measurement.</summary>
    private void ResetStats()
    {
        lastEdgeCount = 0;
        // These are the values logged for a mesh whose edges all have only one face.
        lastMinAngle = 180f;
        lastMaxAngle = 180f;
    }

    /// <summary>
    /// Exterior angle of an edge in degrees, 0..360 with flat at 180:
    /// the angle between the two face normals, added to 180 for a convex
    /// edge and subtracted for a concave one.
    /// </summary>
    public static float ExteriorAngle(Vector3 normalA, Vector3 normalB, bool convex)
    {
        // The dot product is clamped because rounding can push it just past ±1, and Acos would
        // then return NaN. The deviation runs from 0 to 180, so the result stays within 0..360.
        float deviation = Mathf.Acos(Mathf.Clamp(Vector3.Dot(normalA, normalB),
            -1f, 1f)) * Mathf.Rad2Deg;
        return convex ? 180f + deviation : 180f - deviation;
    }

    /// <summary>
    /// Welds coincident vertices by spatial hash, then measures every
    /// interior edge's exterior angle from the two adjoining faces'
    /// normals, stored under the welded position pair so every copy of a
    /// shared edge draws alike.
    /// </summary>
    private System.Collections.Generic.Dictionary<long, float> MeasureEdges(
        int[] indices, Vector3[] verts, float eps)
    {
        var posIds = new System.Collections.Generic.Dictionary<Vector3Int, int>();
        var first = new System.Collections.Generic.Dictionary<long, EdgeFace>();
        var counts = new System.Collections.Generic.Dictionary<long, int>();
        var angles = new System.Collections.Generic.Dictionary<long, float>();

        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int va = indices[i];
            int vb = indices[i + 1];
            int vc = indices[i + 2];
            Vector3 a = verts[va];
            Vector3 b = verts[vb];
            Vector3 c = verts[vc];
            // The normal follows the index winding. For a zero-area triangle, normalized returns
            // zero, so its edges get a deviation of 90 degrees.
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;

            AddEdge(first, counts, angles, posIds, verts, eps, va, vb, c, normal);
            AddEdge(first, counts, angles, posIds, verts, eps, vb, vc, a, normal);
            AddEdge(first, counts, angles, posIds, verts, eps, vc, va, b, normal);
        }

        foreach (var pair in angles)
        {
            // While the count is still zero, the first angle seeds min and max, replacing the 180
            // defaults from ResetStats. If no edges are measured, the range stays at 180 to 180.
            if (lastEdgeCount == 0)
            {
                lastMinAngle = pair.Value;
                lastMaxAngle = pair.Value;
            }
            else
            {
                if (pair.Value < lastMinAngle) lastMinAngle = pair.Value;
                if (pair.Value > lastMaxAngle) lastMaxAngle = pair.Value;
            }
            lastEdgeCount++;
        }

        return angles;
    }

    /// <summary>Record one edge occurrence, measuring its angle when its
    /// second face arrives. The edge is convex when the second face's
    /// opposite vertex lies behind the first face, seen from the edge's
    /// midpoint.</summary>
    private void AddEdge(
        System.Collections.Generic.Dictionary<long, EdgeFace> first,
        System.Collections.Generic.Dictionary<long, int> counts,
        System.Collections.Generic.Dictionary<long, float> angles,
        System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3[] verts, float eps, int ia, int ib, Vector3 opposite,
        Vector3 normal)
    {
        int pa = PosId(posIds, verts[ia], eps);
        int pb = PosId(posIds, verts[ib], eps);
        long key = EdgeKey(pa, pb);
        counts.TryGetValue(key, out int n);

        if (n == 0)
        {
            counts[key] = 1;
            first[key] = new EdgeFace
            {
                normal = normal,
                opposite = opposite,
                midpoint = (verts[ia] + verts[ib]) * 0.5f
            };
            return;
        }

        counts[key] = n + 1;
        // Only the second occurrence measures an angle. A third or later face on the same welded
        // edge (non-manifold) bumps the count but keeps the first measurement, and an edge seen
        // once (a border) never gets an angle, so it is never drawn.
        if (n != 1 || angles.ContainsKey(key))
        {
            return;
        }

        EdgeFace record = first[key];
        // The second face's opposite vertex lying on the negative side of the first face's plane
        // (dot below zero, measured from the edge midpoint) marks the edge as convex. Example: a
        // cube edge, where the neighbouring face's far corner lies behind the first face, gives an
        // exterior angle of 270.
        bool convex = Vector3.Dot(record.normal, opposite - record.midpoint) < 0f;
        angles[key] = ExteriorAngle(record.normal, normal, convex);
    }

    /// <summary>Combined-exposure score of a vertex from the exterior
    /// angles of the creases meeting there; 180 when none meet.</summary>
    public static float VertexExposure(int edgeCount, float sumExteriorDegrees)
    {
        if (edgeCount <= 0)
        {
            return 180f;
        }
        // Each meeting crease contributes half of its deviation from flat, so with all creases
        // flat the score stays at 180. Example: three creases at 270 give 180 - 270 + 405 = 315,
        // and three at 90 give 180 - 270 + 135 = 45.
        return 180f - 90f * edgeCount + sumExteriorDegrees * 0.5f;
    }

    /// <summary>Exposure score of every welded position, built from the
    /// edges adjoining it: sum and count of their exterior angles.</summary>
    private static System.Collections.Generic.Dictionary<int, float> VertexScores(
        System.Collections.Generic.Dictionary<long, float> angles)
    {
        var sums = new System.Collections.Generic.Dictionary<int, float>();
        var counts = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var pair in angles)
        {
            // This undoes EdgeKey, with the smaller welded id in the high 32 bits and the larger
            // in the low 32 bits. The mask keeps the low half unsigned before the cast back to
            // int.
            int a = (int)(pair.Key >> 32);
            int b = (int)(pair.Key & 0xffffffffL);
            Accumulate(sums, counts, a, pair.Value);
            Accumulate(sums, counts, b, pair.Value);
        }

        var scores = new System.Collections.Generic.Dictionary<int, float>(sums.Count);
        foreach (var pair in sums)
        {
            scores[pair.Key] = VertexExposure(counts[pair.Key], pair.Value);
        }
        return scores;
    }

    /// <summary>One edge's exterior angle folded into its position's
    /// running sum and edge count.</summary>
    private static void Accumulate(System.Collections.Generic.Dictionary<int, float> sum,
        System.Collections.Generic.Dictionary<int, int> count, int id, float deg)
    {
        float s;
        sum.TryGetValue(id, out s);
        sum[id] = s + deg;
        int c;
        count.TryGetValue(id, out c);
        count[id] = c + 1;
    }

    /// <summary>Welded id of a vertex - same rule as edge welding.</summary>
    private int PosId(System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3 p, float eps)
    {
        // Positions are snapped to a grid of eps-sized cells, so copies of a vertex split for UV
        // seams or hard normals share one id. Two points closer than eps can still fall on either
        // side of a cell boundary and stay apart.
        Vector3Int cell = new Vector3Int(
            Mathf.RoundToInt(p.x / eps),
            Mathf.RoundToInt(p.y / eps),
            Mathf.RoundToInt(p.z / eps));
        int id;
        if (!posIds.TryGetValue(cell, out id))
        {
            id = posIds.Count;
            posIds[cell] = id;
        }
        return id;
    }

    /// <summary>Order-independent key of a welded position pair: the
    /// smaller id in the high half, the larger in the low half.</summary>
    private static long EdgeKey(int a, int b)
    {
        int lo = a < b ? a : b;
        int hi = a < b ? b : a;
        // The cast to uint stops a negative hi from sign-extending over the high half. Ids come
        // from posIds.Count, so they are never negative in practice. Example: lo 2 and hi 5 give
        // 0x0000000200000005.
        return (long)lo << 32 | (uint)hi;
    }

    /// <summary>Fill one triangle's UV footprint in the ramp's flat colour.</summary>
    private void FillTri(Texture2D tex, System.Collections.Generic.List<Vector2> uvs,
        int[] indices, int i)
    {
        Color col = EdgeAngleRamp.Green;
        // The fill uses the same opacity as the lines and dots. With strength at 1, each pixel is
        // overwritten rather than blended.
        col.a = Mathf.Clamp01(strength);
        FillTriangleUV(tex, uvs[indices[i]], uvs[indices[i + 1]], uvs[indices[i + 2]], col);
    }

    /// <summary>Draw the three edges of one triangle.</summary>
    private void EdgesOfTri(Texture2D tex, System.Collections.Generic.Dictionary<long, float> angles,
        System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3[] verts, System.Collections.Generic.List<Vector2> uvs,
        int[] indices, int i, float eps)
    {
        int va = indices[i];
        int vb = indices[i + 1];
        int vc = indices[i + 2];
        DrawEdge(tex, angles, posIds, verts, uvs, va, vb, eps);
        DrawEdge(tex, angles, posIds, verts, uvs, vb, vc, eps);
        DrawEdge(tex, angles, posIds, verts, uvs, vc, va, eps);
    }

    /// <summary>Stamp a line between two UV positions with a Bresenham
    /// walk, coloured by the edge's measured exterior angle. Unmeasured
    /// and near-flat edges are skipped.</summary>
    private void DrawEdge(Texture2D tex, System.Collections.Generic.Dictionary<long, float> angles,
        System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3[] verts, System.Collections.Generic.List<Vector2> uvs,
        int ia, int ib, float eps)
    {
        int pa = PosId(posIds, verts[ia], eps);
        int pb = PosId(posIds, verts[ib], eps);
        if (!angles.TryGetValue(EdgeKey(pa, pb), out float deg))
        {
            return;
        }
        // Example: with a deadband of 5, angles strictly between 175 and 185 are skipped.
        if (Mathf.Abs(deg - 180f) < flatDeadbandDegrees)
        {
            return; //flat or near-flat
        }

        Color col = EdgeAngleRamp.Evaluate(deg);
        col.a = Mathf.Clamp01(strength);
        DrawThickLineUV(tex, uvs[ia], uvs[ib], col);
    }

    /// <summary>Stamp the dots of one triangle's three corners.</summary>
    private void DotsOfTri(Texture2D tex, System.Collections.Generic.Dictionary<int, float> scores,
        System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3[] verts, System.Collections.Generic.List<Vector2> uvs,
        int[] indices, int i, float eps, System.Collections.Generic.HashSet<int> drawn)
    {
        DrawDot(tex, scores, posIds, verts, uvs, indices[i], eps, drawn);
        DrawDot(tex, scores, posIds, verts, uvs, indices[i + 1], eps, drawn);
        DrawDot(tex, scores, posIds, verts, uvs, indices[i + 2], eps, drawn);
    }

    /// <summary>Stamp a disc at a vertex's UV, coloured by its position's
    /// exposure score - once per vertex.</summary>
    private void DrawDot(Texture2D tex, System.Collections.Generic.Dictionary<int, float> scores,
        System.Collections.Generic.Dictionary<Vector3Int, int> posIds,
        Vector3[] verts, System.Collections.Generic.List<Vector2> uvs,
        int vi, float eps, System.Collections.Generic.HashSet<int> drawn)
    {
        // The set is keyed by mesh vertex index, not welded id. Seam copies of a vertex each get
        // their own dot at their own UV, all coloured by the shared score.
        if (!drawn.Add(vi))
        {
            return;
        }
        // A position with no measured crease has no score and no dot, so VertexExposure's
        // zero-edge branch is never reached from here.
        if (!scores.TryGetValue(PosId(posIds, verts[vi], eps), out float score))
        {
            return;
        }

        Color col = EdgeAngleRamp.Evaluate(score);
        col.a = Mathf.Clamp01(strength);
        StampDisc(tex, uvs[vi], col);
    }

    /// <summary>Blend a filled disc of dotRadius pixels around a UV.</summary>
    private void StampDisc(Texture2D tex, Vector2 uv, Color color)
    {
        int res = bakeResolution;
        // UVs in 0..1 map to pixel 0..res-1. Values outside that range give coordinates that
        // BlendPixel drops, and UVs are never wrapped.
        int cx = Mathf.RoundToInt(uv.x * (res - 1));
        int cy = Mathf.RoundToInt(uv.y * (bakeHeight - 1));
        int r = dotRadius;
        int r2 = r * r;
        for (int dy = -r; dy <= r; dy++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy <= r2)
                {
                    BlendPixel(tex, cx + dx, cy + dy, color);
                }
            }
        }
    }

    /// <summary>Rasterise a UV triangle: every pixel whose centre lies
    /// inside (with a small tolerance) gets the colour blended in.</summary>
    private void FillTriangleUV(Texture2D tex, Vector2 uvA, Vector2 uvB, Vector2 uvC,
        Color color)
    {
        // The weights are allowed to be slightly negative, so pixel centres on shared borders fill
        // from both sides and no seam gaps are left between triangles.
        const float tolerance = 0.002f;
        int res = bakeResolution;
        Vector2 a = Vector2.Scale(uvA, new Vector2(res - 1, bakeHeight - 1));
        Vector2 b = Vector2.Scale(uvB, new Vector2(res - 1, bakeHeight - 1));
        Vector2 c = Vector2.Scale(uvC, new Vector2(res - 1, bakeHeight - 1));

        // This is twice the signed area. Its sign follows the UV winding, and dividing by it makes
        // the weights positive inside for either winding.
        float area = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        if (Mathf.Abs(area) < 1e-8f)
        {
            return; //degenerate in UV
        }
        float invArea = 1f / area;

        // The box is padded by a pixel and clamped to the texture, which keeps the tolerance band
        // reachable without writing out of range.
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))) - 1);
        int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))) + 1);
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))) - 1);
        int maxY = Mathf.Min(bakeHeight - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))) + 1);

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float px = x + 0.5f;
                float py = y + 0.5f;
                float w0 = ((b.x - px) * (c.y - py) - (b.y - py) * (c.x - px)) * invArea;
                if (w0 < -tolerance)
                {
                    continue;
                }
                float w1 = ((c.x - px) * (a.y - py) - (c.y - py) * (a.x - px)) * invArea;
                // The third weight is 1 - w0 - w1, so all three being at or above -tolerance is
                // the inside test.
                if (w1 < -tolerance || 1f - w0 - w1 < -tolerance)
                {
                    continue;
                }
                BlendPixel(tex, x, y, color);
            }
        }
    }

    /// <summary>Bresenham walk between two UVs, stamping a square of
    /// halfWidth at every step.</summary>
    private void DrawThickLineUV(Texture2D tex, Vector2 uvA, Vector2 uvB, Color color)
    {
        int res = bakeResolution;
        int x0 = Mathf.RoundToInt(uvA.x * (res - 1));
        int y0 = Mathf.RoundToInt(uvA.y * (bakeHeight - 1));
        int x1 = Mathf.RoundToInt(uvB.x * (res - 1));
        int y1 = Mathf.RoundToInt(uvB.y * (bakeHeight - 1));
        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        // This is integer Bresenham for all octants. The loop ends exactly at (x1, y1) because
        // each step moves toward it on at least one axis.
        int err = dx - dy;
        while (true)
        {
            Stamp(tex, x0, y0, color);
            if (x0 == x1 && y0 == y1)
            {
                break;
            }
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
        }
    }

    /// <summary>Blend a square of halfWidth pixels around a point.</summary>
    private void Stamp(Texture2D tex, int cx, int cy, Color color)
    {
        for (int y = cy - halfWidth; y <= cy + halfWidth; y++)
        {
            for (int x = cx - halfWidth; x <= cx + halfWidth; x++)
            {
                BlendPixel(tex, x, y, color);
            }
        }
    }

    /// <summary>Composite a colour over one pixel ("over" blending);
    /// out-of-range pixels are ignored.</summary>
    private void BlendPixel(Texture2D tex, int x, int y, Color src)
    {
        if (x < 0 || x >= bakeResolution || y < 0 || y >= bakeHeight)
        {
            return;
        }

        float sa = src.a;
        if (sa >= 1f)
        {
            // Full opacity overwrites the pixel outright, skipping the read.
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 1f));
            return;
        }
        if (sa <= 0f)
        {
            return;
        }

        Color dst = tex.GetPixel(x, y);
        // This is Porter-Duff "over" with straight, non-premultiplied colour. Example: source
        // alpha 0.5 over destination alpha 1 gives alpha 1, with the colour halfway between the
        // two.
        float outA = sa + dst.a * (1f - sa);
        if (outA <= 0f)
        {
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 0f));
            return;
        }
        float r = (src.r * sa + dst.r * dst.a * (1f - sa)) / outA;
        float g = (src.g * sa + dst.g * dst.a * (1f - sa)) / outA;
        float b = (src.b * sa + dst.b * dst.a * (1f - sa)) / outA;
        tex.SetPixel(x, y, new Color(r, g, b, outA));
    }

    /// <summary>The painted object's mesh, from its MeshFilter or
    /// SkinnedMeshRenderer.</summary>
    private Mesh GetMesh(GameObject go)
    {
        if (go == null)
        {
            return null;
        }

        MeshFilter filter = go.GetComponent<MeshFilter>();
        // A MeshFilter is preferred. The skinned path reads the bind-pose shared mesh, not the
        // deformed one.
        if (filter != null && filter.sharedMesh != null)
        {
            return filter.sharedMesh;
        }

        SkinnedMeshRenderer skinned = go.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null)
        {
            return skinned.sharedMesh;
        }

        return null;
    }

    /// <summary>First face seen on an edge: its normal, its opposite
    /// vertex and the edge's midpoint.</summary>
    private struct EdgeFace
    {
        public Vector3 normal;
        public Vector3 opposite;
        public Vector3 midpoint;
    }
}
