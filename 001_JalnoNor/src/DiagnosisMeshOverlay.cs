/*
 * Show rebuilds all marks from scratch: it clears the old ones, then for each readable target
 * collects lifted copies of its unmapped triangles and one octahedron per broken triangle into
 * vertex and index lists, and AddOverlay turns each non-empty list into a child object with an
 * unlit colour material. The overlays list holds every created object so Clear and
 * SetCaptureHidden can reach them, and captureHidden is read at creation, so marks built during a
 * capture start hidden.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks on the mesh, not on a layer, the faults that hold no paint: solid magenta geometry over
/// faces with no UV area, and a small red marker at each broken face (a zero-area face cannot be
/// drawn itself). The marks are child objects of each renderer, on no layer and in no export;
/// Clear removes them, and screenshots hide them while they capture.
/// </summary>
public class DiagnosisMeshOverlay : MonoBehaviour
{
    [Tooltip("Marker size as a fraction of the renderer's bounds diagonal.")]
    public float markerFraction = 0.01f;

    [Tooltip("How far the unmapped-face overlay sits off the surface, as a fraction of the bounds diagonal.")]
    public float liftFraction = 0.0005f;

    /// <summary>Broken faces the last Show could not place (no finite vertex position).</summary>
    [HideInInspector] public int lastUnplaceable;

    readonly List<GameObject> overlays = new List<GameObject>();
    bool captureHidden;

    public bool HasOverlays => overlays.Count > 0;

    public void Show(List<PaintIssueTarget> targets)
    {
        Clear();
        if (targets == null) return;
        foreach (PaintIssueTarget target in targets)
        {
            // Vertex positions cannot be read from a mesh without CPU access, so such targets are
            // skipped.
            if (target == null || target.renderer == null || target.mesh == null || !target.mesh.isReadable) continue;
            // Mesh-space bounds diagonal, floored at 1e-4 so a degenerate mesh still gets visible
            // marks; with markerFraction 0.01, a 2-unit diagonal gives markers reaching 0.02 from
            // their centre.
            float size = Mathf.Max(1e-4f, target.mesh.bounds.size.magnitude);
            Vector3[] verts = target.mesh.vertices;
            List<Vector3> pos = new List<Vector3>();
            List<int> idx = new List<int>();
            foreach (List<int> sub in target.TrianglesFor(PaintIssueKind.UvUnmapped))
            {
                for (int i = 0; i + 2 < sub.Count; i += 3)
                {
                    Vector3 a = verts[sub[i]], b = verts[sub[i + 1]], c = verts[sub[i + 2]];
                    // The lift runs along the face normal to keep the overlay off the surface; a
                    // zero-area face normalizes to zero and gets no lift.
                    Vector3 lift = Vector3.Cross(b - a, c - a).normalized * size * liftFraction;
                    // Vertices are not shared between triangles, so each face keeps its own lift.
                    idx.Add(pos.Count); idx.Add(pos.Count + 1); idx.Add(pos.Count + 2);
                    pos.Add(a + lift); pos.Add(b + lift); pos.Add(c + lift);
                }
            }
            AddOverlay(target.renderer, "Diagnosis Unmapped", pos, idx, PaintIssueColors.For(PaintIssueKind.UvUnmapped));

            pos = new List<Vector3>();
            idx = new List<int>();
            float m = size * markerFraction;
            foreach (List<int> sub in target.TrianglesFor(PaintIssueKind.Geometry))
            {
                for (int i = 0; i + 2 < sub.Count; i += 3)
                {
                    Vector3 sum = Vector3.zero;
                    int finite = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 p = verts[sub[i + k]];
                        // Summing the components makes any NaN or infinity show up in one test;
                        // the marker sits at the mean of the finite corners, e.g. the midpoint of
                        // two when the third is NaN.
                        if (float.IsNaN(p.x + p.y + p.z) || float.IsInfinity(p.x + p.y + p.z)) continue;
                        sum += p;
                        finite++;
                    }
                    // Counts across all targets of this call, since Clear resets it first.
                    if (finite == 0) { lastUnplaceable++; continue; }
                    AddOctahedron(pos, idx, sum / finite, m);
                }
            }
            AddOverlay(target.renderer, "Diagnosis Broken", pos, idx, PaintIssueColors.For(PaintIssueKind.Geometry));
        }
    }

    public void Clear()
    {
        foreach (GameObject go in overlays)
            if (go != null) Destroy(go);
        overlays.Clear();
        lastUnplaceable = 0;
    }

    /// <summary>Hides the marks while a screenshot captures, and shows them again after.</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        foreach (GameObject go in overlays)
            if (go != null) go.SetActive(!hidden);
    }

    void AddOverlay(Renderer owner, string name, List<Vector3> pos, List<int> idx, Color color)
    {
        // An empty list creates no object.
        if (idx.Count == 0) return;
        Mesh mesh = new Mesh { name = name };
        // More than 65535 vertices need 32-bit indices.
        if (pos.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(pos);
        mesh.SetTriangles(idx, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject go = new GameObject(name);
        // Not keeping the world position lets the mesh-space vertices line up with the renderer's
        // transform.
        go.transform.SetParent(owner.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material mat = new Material(Shader.Find("Unlit/Color"));
        mat.color = color;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.SetActive(!captureHidden);
        overlays.Add(go);
    }

    static void AddOctahedron(List<Vector3> pos, List<int> idx, Vector3 c, float r)
    {
        int o = pos.Count;
        pos.Add(c + Vector3.right * r); pos.Add(c - Vector3.right * r);
        pos.Add(c + Vector3.up * r); pos.Add(c - Vector3.up * r);
        pos.Add(c + Vector3.forward * r); pos.Add(c - Vector3.forward * r);
        // Eight triangles, each joining one pole (up or down) with two neighbouring equator
        // points.
        int[] faces = { 2, 4, 0, 2, 1, 4, 2, 5, 1, 2, 0, 5, 3, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0 };
        foreach (int f in faces) idx.Add(o + f);
    }
}
