/*
 * Builds line meshes over each painted submesh of the PaintEngine's active paint managers, for
 * display only. RequestEnable and SetEnabled only set flags, and the actual rebuild runs on the
 * next Update. That Update also finds the engine and subscribes once to its paint-ready and
 * paint-cleared events. Each line mesh sits on a child GameObject tracked in overlays. Its active
 * state is set from wireOn and captureHidden after each state change and rebuild, and one lazily
 * created material is shared by all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Display-only wireframe of the painted object: every edge of each painted submesh drawn as
/// lines slightly off the surface. Where the import kept the original polygon edges
/// (MeshQuadEdges), those are drawn instead of the triangle diagonals. Turning it on for a
/// heavy mesh asks for confirmation first.
/// </summary>
public class WireframeOverlay : MonoBehaviour
{
    [Tooltip("Line colour.")]
    public Color lineColor = new Color(0.1f, 0.1f, 0.1f, 0.9f);

    /// <summary>
    /// For example, bounds extents of magnitude 2 lift each line vertex by 0.003 units along its
    /// normal, which keeps the lines from fighting with the surface.
    /// </summary>
    [Tooltip("Fraction of the bounds-extents magnitude each line vertex is lifted along its normal.")]
    public float normalOffsetFraction = 0.0015f;

    [Tooltip("Polygon count above which turning the wireframe on asks for confirmation.")]
    public int confirmAbovePolygons = 500000;

    public PaintEngine paintEngine;

    /// <summary>Raised with the new state whenever the wireframe is turned on or off.</summary>
    public event Action<bool> OnEnabledChanged;

    private bool wireOn;
    private bool captureHidden;
    private Material lineMaterial;
    /// <summary>
    /// Set when turning on or when the engine reports paint ready while on; Update consumes it and
    /// rebuilds once.
    /// </summary>
    private bool needsRebuild;
    /// <summary>
    /// Guards the event subscription in Update so the handlers are added only once.
    /// </summary>
    private bool subscribed;
    private readonly List<GameObject> overlays = new List<GameObject>();

    public bool IsEnabled()
    {
        return wireOn;
    }

    /// <summary>Turns the wireframe on or off; on a heavy mesh, on waits for the confirm dialog.</summary>
    public void RequestEnable(bool on)
    {
        int polygons = on ? CountPolygons() : 0;
        // The dialog is looked up only when turning on above the threshold; if no dialog
        // controller exists in the scene, the wireframe is enabled without asking.
        var dialog = on && polygons > confirmAbovePolygons ? FindObjectOfType<WireframeConfirmDialogController>() : null;
        if (dialog != null) dialog.Show(polygons, () => SetEnabled(true), () => SetEnabled(false));
        else SetEnabled(on);
    }

    /// <summary>Hides the lines from screenshots without changing the setting.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        ApplyVisibility();
    }

    private void SetEnabled(bool on)
    {
        wireOn = on;
        // Turning off does not destroy the overlays; they are only deactivated, and the next
        // enable rebuilds them.
        needsRebuild = on;
        ApplyVisibility();
        OnEnabledChanged?.Invoke(wireOn);
    }

    private void Update()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (paintEngine == null) return;
        if (!subscribed)
        {
            subscribed = true;
            // Reads wireOn when the event fires, so paint becoming ready while the wireframe is
            // off queues no rebuild.
            paintEngine.OnPaintReady += () => needsRebuild = wireOn;
            paintEngine.OnPaintCleared += Clear;
        }
        if (!needsRebuild) return;
        // The flag is cleared before rebuilding, so a rebuild runs once per request rather than
        // every frame.
        needsRebuild = false;
        Rebuild();
    }

    private void Clear()
    {
        foreach (GameObject go in overlays) if (go != null) Destroy(go);
        overlays.Clear();
    }

    private int CountPolygons()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (paintEngine == null) return 0;
        int n = 0;
        foreach (XDPaint.PaintManager pm in paintEngine.activePaintManagers)
        {
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerPosedMesh(pm) : null;
            // Index count over three is the triangle count, so 3000 indices count as 1000
            // polygons.
            if (mesh != null && pm.SubMesh >= 0 && pm.SubMesh < mesh.subMeshCount) n += (int)mesh.GetIndexCount(pm.SubMesh) / 3;
        }
        return n;
    }

    private void Rebuild()
    {
        // Old overlays are destroyed first so repeated rebuilds don't stack duplicate line
        // objects.
        Clear();
        foreach (XDPaint.PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            Mesh source = PaintEngine.GetPaintManagerPosedMesh(pm);
            MeshQuadEdges quads = pm.ObjectForPainting.GetComponent<MeshQuadEdges>();
            Mesh lines = source != null ? BuildLines(source, pm.SubMesh, quads != null ? quads.edges : null) : null;
            if (lines == null) continue;
            var go = new GameObject("WireframeOverlay");
            // The line vertices are in the source mesh's local space, so parenting without keeping
            // world position makes them follow the painted object.
            go.transform.SetParent(pm.ObjectForPainting.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = lines;
            var mr = go.AddComponent<MeshRenderer>();
            if (lineMaterial == null) lineMaterial = LowPolyOverlayMaterial.Create("WireframeLines", lineColor, false);
            mr.sharedMaterial = lineMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            overlays.Add(go);
        }
        ApplyVisibility();
    }

    /// <summary>A line mesh of the submesh's edges (each once), or the recorded polygon edges when given.</summary>
    private Mesh BuildLines(Mesh source, int submesh, PolygonEdgeSet polygonEdges)
    {
        // Only triangle submeshes are drawn; any other topology, or a submesh out of range, yields
        // no lines.
        if (submesh < 0 || submesh >= source.subMeshCount || source.GetTopology(submesh) != MeshTopology.Triangles) return null;
        Vector3[] verts = source.vertices;
        Vector3[] normals = source.normals;
        bool lift = normals != null && normals.Length == verts.Length;
        float offset = source.bounds.extents.magnitude * normalOffsetFraction;
        // Recorded polygon edges win only when this submesh has some; otherwise each triangle edge
        // is listed once.
        int[] pairs = polygonEdges != null && polygonEdges.EdgesOf(submesh).Length > 0 ? polygonEdges.EdgesOf(submesh) : TriangleEdges(source.GetTriangles(submesh));
        if (pairs.Length == 0) return null;
        var lineVerts = new List<Vector3>(pairs.Length);
        var indices = new int[pairs.Length];
        for (int i = 0; i < pairs.Length; i++)
        {
            int v = pairs[i];
            // One bad vertex index drops the whole line mesh rather than drawing a partial one.
            if (v < 0 || v >= verts.Length) return null;
            lineVerts.Add(lift ? verts[v] + normals[v] * offset : verts[v]);
            // Each entry gets its own vertex with indices 0..n-1, so consecutive pairs form the
            // line segments.
            indices[i] = i;
        }
        var mesh = new Mesh { name = "WireframeLines" };
        // More than 65535 vertices cannot be addressed with the default 16-bit indices.
        if (lineVerts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(lineVerts);
        mesh.SetIndices(indices, MeshTopology.Lines, 0);
        mesh.bounds = source.bounds;
        return mesh;
    }

    private static int[] TriangleEdges(int[] tris)
    {
        var seen = new HashSet<long>();
        var pairs = new List<int>(tris.Length * 2);
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = tris[t + k], b = tris[t + (k + 1) % 3];
                // The smaller index goes in the high 32 bits, so edges (7,3) and (3,7) share one
                // key; degenerate edges with a equal to b are skipped.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (a == b || !seen.Add(key)) continue;
                pairs.Add(a);
                pairs.Add(b);
            }
        }
        return pairs.ToArray();
    }

    private void ApplyVisibility()
    {
        foreach (GameObject go in overlays) if (go != null) go.SetActive(wireOn && !captureHidden);
    }

    private void OnDestroy()
    {
        Clear();
        // The shared line material is created by this component and destroyed with it.
        if (lineMaterial != null) Destroy(lineMaterial);
    }
}
