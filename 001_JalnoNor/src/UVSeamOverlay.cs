using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Display-only overlay of the painted object's UV seams. Built per paint manager
/// from its posed mesh (PaintEngine.GetPaintManagerPosedMesh) plus the mesh's own
/// UVs, drawn as flat-coloured LINES (MeshTopology.Lines) slightly offset along the
/// vertex normal.
///
/// SEAM DEFINITION: an edge is a seam when it appears in exactly one triangle, OR
/// its endpoints carry different UVs in another triangle that uses it. Edges are
/// matched by welded POSITION, with the first-encountered UV kept per edge.
///
/// Normal offset: a flat unlit line drawn exactly on the surface z-fights with the
/// base mesh; pushing each emitted vertex along its mesh normal by
/// normalOffsetFraction * bounds-extents-magnitude lifts it clear.
///
/// Line meshes with more than 65,535 vertices switch to a 32-bit index buffer.
/// </summary>
public class UVSeamOverlay : MonoBehaviour
{
    [Tooltip("Overlay line colour (orange default).")]
    public Color lineColor = new Color(1f, 0.45f, 0.1f, 1f);

    [Tooltip("Fraction of the mesh's bounds-extents-magnitude to lift each seam vertex along its normal (z-fight avoidance).")]
    public float normalOffsetFraction = 0.0025f;

    [Tooltip("Position quantisation weld, as a fraction of the mesh's bounds-extents-magnitude.")]
    public float weldFraction = 0.0001f;

    [Tooltip("UV distance above which the same edge seen in two triangles counts as a UV seam.")]
    public float uvEpsilon = 0.0001f;

    /// <summary>Raised with the new state whenever SetEnabled is called.</summary>
    public event Action<bool> OnEnabledChanged;

    public PaintEngine paintEngine;
    /// <summary>
    /// This starts false whatever preference was saved; something outside must call SetEnabled to
    /// restore it.
    /// </summary>
    private bool seamsOn;
    private bool needsRebuild;
    private Material lineMaterial;

    /// <summary>Hides the overlay from captures without changing the seam setting.</summary>
    public bool captureHidden;

    private class OverlayEntry
    {
        public GameObject go;
        public int submeshIndex;
    }

    private readonly List<OverlayEntry> overlayObjects = new List<OverlayEntry>();

    public void Initialize(PaintEngine engine)
    {
        paintEngine = engine;
        if (paintEngine != null)
        {
            // The engine events are subscribed here and unsubscribed in OnDestroy; calling
            // Initialize twice would subscribe twice.
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += ClearOverlays;
        }
        // Off by default.
        seamsOn = false;
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= ClearOverlays;
        }
        ClearOverlays();
        // This is the Material created at runtime in GetLineMaterial, so this component owns it
        // and must destroy it.
        if (lineMaterial != null)
            Destroy(lineMaterial);
    }

    public void SetEnabled(bool on)
    {
        seamsOn = on;
        UserPreferences.SaveUVSeamOverlay(on);
        // Existing overlays are reused when the overlay is turned back on; a rebuild happens only
        // when none exist.
        if (on && overlayObjects.Count == 0)
            needsRebuild = true;
        ApplyVisibility();
        // The event passes the stored state, not the argument, though the two are the same here.
        OnEnabledChanged?.Invoke(seamsOn);
    }

    public bool IsEnabled()
    {
        return seamsOn;
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        ApplyVisibility();
    }

    private void HandlePaintReady()
    {
        // Nothing is built while the overlay is off; SetEnabled schedules the build later.
        if (seamsOn)
            needsRebuild = true;
    }

    /// <summary>Schedules a rebuild after the painted pose has changed.</summary>
    public void HandlePoseRebuilt()
    {
        if (seamsOn)
            needsRebuild = true;
        else
            ClearOverlays();
    }

    void Update()
    {
        // Rebuilds are deferred to Update, so several triggers in one frame cause a single
        // rebuild.
        if (needsRebuild)
        {
            needsRebuild = false;
            Rebuild();
        }
        else
        {
            // Visibility is re-checked every frame, because submesh hiding can change without
            // notice to this component.
            ApplyVisibility();
        }
    }

    private void Rebuild()
    {
        // Old overlays and their meshes are destroyed first, so turning the overlay off also
        // clears them.
        ClearOverlays();
        if (paintEngine == null)
            return;
        if (!seamsOn)
            return;

        var managers = paintEngine.activePaintManagers;
        for (int i = 0; i < managers.Count; i++)
        {
            XDPaint.PaintManager pm = managers[i];
            if (pm == null || pm.ObjectForPainting == null)
                continue;
            Mesh posed = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (posed == null)
                continue;
            // The loop index, not pm.SubMesh, is what the submesh visibility service is asked
            // about.
            BuildOverlayFor(pm.ObjectForPainting, posed, pm.SubMesh, i);
        }
        ApplyVisibility();
    }

    private void BuildOverlayFor(GameObject parent, Mesh sourceMesh, int localSubmesh, int positionalIndex)
    {
        Mesh seamMesh = BuildSeamMesh(sourceMesh, localSubmesh);
        if (seamMesh == null)
            return;

        var child = new GameObject("UVSeamOverlay");
        // worldPositionStays false keeps an identity local transform, so the mesh-local line
        // vertices line up with the parent.
        child.transform.SetParent(parent.transform, false);
        var mf = child.AddComponent<MeshFilter>();
        mf.sharedMesh = seamMesh;
        var mr = child.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetLineMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;

        overlayObjects.Add(new OverlayEntry { go = child, submeshIndex = positionalIndex });
    }

    /// <summary>
    /// Builds a lines-topology mesh of every seam edge for one submesh of the source
    /// mesh, offset along its normals. Null when the submesh is not a triangle
    /// submesh, has no matching UVs, or has no seam edges.
    /// </summary>
    private Mesh BuildSeamMesh(Mesh source, int localSubmesh)
    {
        Vector3[] verts = source.vertices;
        // An out-of-range submesh falls back to submesh 0 instead of failing.
        int sub = localSubmesh >= 0 && localSubmesh < source.subMeshCount ? localSubmesh : 0;
        // Only triangle submeshes carry seams.
        int[] tris = source.GetTopology(sub) == MeshTopology.Triangles ? source.GetTriangles(sub) : null;
        if (verts.Length == 0 || tris == null || tris.Length == 0)
            return null;
        Vector2[] uvs = source.uv;
        // The lookup needs one UV per vertex, because UVs are indexed by the same vertex index as
        // positions.
        if (uvs == null || uvs.Length != verts.Length)
            return null;

        Vector3[] normals = source.normals;
        bool hasNormals = normals != null && normals.Length == verts.Length;

        float extents = source.bounds.extents.magnitude;
        // The weld scales with the model; extents magnitude 2 with fraction 1e-4 gives 0.0002,
        // floored at 1e-6 for tiny meshes.
        float weld = Mathf.Max(extents * weldFraction, 1e-6f);
        int[] posId = BuildPositionIds(verts, weld);

        // Collect each undirected position-edge's incident triangle count and UV
        // endpoint pair; a seam is count==1 OR UV endpoints differ between incidences.
        var edges = new Dictionary<long, EdgeRecord>();
        for (int t = 0; t < tris.Length; t += 3)
        {
            AccumulateEdge(tris[t], tris[t + 1], posId, uvs, edges);
            AccumulateEdge(tris[t + 1], tris[t + 2], posId, uvs, edges);
            AccumulateEdge(tris[t + 2], tris[t], posId, uvs, edges);
        }

        // An offset of 2 * 0.0025 = 0.005 units for extents magnitude 2; with no normals the lines
        // sit on the surface.
        float offset = extents * normalOffsetFraction;
        var lineVerts = new List<Vector3>();
        var lineIdx = new List<int>();
        foreach (EdgeRecord rec in edges.Values)
        {
            bool isSeam = rec.seam || rec.count == 1;
            if (!isSeam)
                continue;
            // The line endpoints are the first-seen vertices, so the normals also come from that
            // incidence.
            Vector3 a = verts[rec.repLow];
            Vector3 b = verts[rec.repHigh];
            if (hasNormals)
            {
                a += normals[rec.repLow] * offset;
                b += normals[rec.repHigh] * offset;
            }
            int start = lineVerts.Count;
            lineVerts.Add(a);
            lineVerts.Add(b);
            lineIdx.Add(start);
            lineIdx.Add(start + 1);
        }
        if (lineIdx.Count == 0)
            return null;

        var mesh = new Mesh();
        mesh.name = "UVSeamLines";
        if (lineVerts.Count > 65535) // a 16-bit index buffer tops out at 65535
            mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(lineVerts);
        mesh.SetIndices(lineIdx.ToArray(), MeshTopology.Lines, 0);
        // The source bounds are reused so that culling matches the painted mesh.
        mesh.bounds = source.bounds;
        return mesh;
    }

    /// <summary>
    /// Groups vertex indices by their quantised 3D position (the weld), so verts that
    /// share a position but belong to different UV islands get the same id. Returns a
    /// posId per source vertex (dense 0..N-1 ids).
    /// </summary>
    private static int[] BuildPositionIds(Vector3[] verts, float weld)
    {
        // The cell size is weld; positions within one cell share an id, but neighbours across a
        // cell boundary do not.
        float inv = 1f / weld;
        var keyToId = new Dictionary<(long, long, long), int>();
        int[] posId = new int[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            var key = QuantizeKey(verts[i], inv);
            if (!keyToId.TryGetValue(key, out int id))
            {
                // Ids are handed out in order of first appearance, so they are dense and fit the
                // 32-bit halves of the edge key.
                id = keyToId.Count;
                keyToId[key] = id;
            }
            posId[i] = id;
        }
        return posId;
    }

    private static (long, long, long) QuantizeKey(Vector3 v, float inv)
    {
        long kx = (long)Mathf.Round(v.x * inv);
        long ky = (long)Mathf.Round(v.y * inv);
        long kz = (long)Mathf.Round(v.z * inv);
        return (kx, ky, kz);
    }

    private struct EdgeRecord
    {
        public int count;          // incident triangles seen so far
        public Vector2 uvLow;      // UVs as seen at the lower-posId endpoint in the first incidence
        public Vector2 uvHigh;     // UVs as seen at the higher-posId endpoint in the first incidence
        public int repLow;         // source vertex emitted for the lower-posId endpoint's position
        public int repHigh;        // source vertex emitted for the higher-posId endpoint's position
        public bool seam;          // UV endpoints disagree between the first and a later incidence
    }

    private void AccumulateEdge(int a, int b, int[] posId, Vector2[] uvs, Dictionary<long, EdgeRecord> edges)
    {
        int pa = posId[a];
        int pb = posId[b];
        // Endpoints welded to one position give no line.
        if (pa == pb)
            return; // degenerate (zero-length after weld)

        int low = Mathf.Min(pa, pb);
        int high = Mathf.Max(pa, pb);
        // Ordering the ids makes the key direction-free, so A-B and B-A find the same record.
        long key = ((long)low << 32) | (uint)high;

        // The UVs are stored per position end, so a reversed winding in the neighbour still
        // compares like ends.
        Vector2 uvLow = pa == low ? uvs[a] : uvs[b];
        Vector2 uvHigh = pa == low ? uvs[b] : uvs[a];
        int repLow = pa == low ? a : b;
        int repHigh = pa == low ? b : a;

        if (!edges.TryGetValue(key, out EdgeRecord rec))
        {
            rec.count = 1;
            rec.uvLow = uvLow;
            rec.uvHigh = uvHigh;
            rec.repLow = repLow;
            rec.repHigh = repHigh;
            rec.seam = false;
            edges[key] = rec;
            return;
        }

        rec.count++;
        // Every later incidence is compared against the first one.
        if (Vector2.Distance(rec.uvLow, uvLow) > uvEpsilon || Vector2.Distance(rec.uvHigh, uvHigh) > uvEpsilon)
            rec.seam = true;
        // EdgeRecord is a struct; the changed copy must be written back or the count and seam flag
        // are lost.
        edges[key] = rec;
    }

    private Material GetLineMaterial()
    {
        if (lineMaterial != null)
            return lineMaterial;
        // The shaders are tried from URP down to built-in fallbacks; if all are missing, the
        // Material constructor receives null.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");
        lineMaterial = new Material(shader);
        // URP Unlit reads _BaseColor and the fallbacks read _Color, so each is set only if the
        // shader has it.
        if (lineMaterial.HasProperty("_BaseColor"))
            lineMaterial.SetColor("_BaseColor", lineColor);
        if (lineMaterial.HasProperty("_Color"))
            lineMaterial.SetColor("_Color", lineColor);
        lineMaterial.renderQueue = 3001; // above opaque, chosen to stay visible over the mesh
        return lineMaterial;
    }

    private void ApplyVisibility()
    {
        foreach (OverlayEntry entry in overlayObjects)
        {
            if (entry == null || entry.go == null)
                continue;
            // The overlay shows only when it is on, not hidden for capture, and its submesh is not
            // hidden.
            bool vis = seamsOn && !captureHidden && !IsSubmeshHidden(entry.submeshIndex);
            if (entry.go.activeSelf != vis)
                entry.go.SetActive(vis);
        }
    }

    private bool IsSubmeshHidden(int positional)
    {
        var svc = paintEngine != null ? paintEngine.submeshVisibility : null;
        return svc != null && svc.IsSubmeshHidden(positional);
    }

    private void ClearOverlays()
    {
        foreach (OverlayEntry entry in overlayObjects)
        {
            if (entry != null && entry.go != null)
            {
                var mf = entry.go.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    Destroy(mf.sharedMesh);
                Destroy(entry.go);
            }
        }
        overlayObjects.Clear();
    }
}
