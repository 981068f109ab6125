using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns painted patches of the high-poly model into low-poly faces: the outline of each patch,
/// with points along straight runs dropped, triangulated in the patch's plane. A patch that
/// touches an existing face with a similar normal continues it (the outline is regenerated from
/// both), unless the regenerated outline would be smaller. All faces share one output mesh under
/// the model.
/// </summary>
public class LowPolyMeshBuilder : MonoBehaviour
{
    /// <summary>One low-poly face: its outline (mesh space) and the outline's triangles.</summary>
    public class Face
    {
        public List<Vector3> ring = new List<Vector3>();
        /// <summary>Indices into ring, three per triangle.</summary>
        public List<int> triangles = new List<int>();
        public HashSet<int> members = new HashSet<int>();
        public Vector3 normal;
        public float area;
    }

    [Tooltip("Outline points turning less than this (degrees) are dropped.")]
    public float straightAngleDegrees = 3f;

    [Tooltip("Largest angle between a patch and a face it may continue.")]
    public float continueAngleDegrees = 15f;

    [Tooltip("How far (mesh units) the faces float off the model.")]
    public float lift = 0.001f;

    public Color faceColor = new Color(1f, 0.55f, 0.1f, 0.6f);

    public List<Face> faces = new List<Face>();

    /// <summary>Why the last region did not continue an existing face ("first face" when there was none).</summary>
    public string lastContinueRefusal = "";

    /// <summary>Why the last continuation was refused.</summary>
    public string lastRefusal = "";

    /// <summary>Continuations refused because the outline would have shrunk.</summary>
    public int shrinkRefusals;

    /// <summary>The object carrying the output mesh, or null before the first face.</summary>
    public GameObject lowPolyObject;

    public int TriangleCount
    {
        get
        {
            int n = 0;
            foreach (Face f in faces) n += f.triangles.Count / 3;
            return n;
        }
    }

    /// <summary>
    /// Adds region as a face, or continues a touching face; returns the face, or null when the
    /// outline crosses itself or cannot be triangulated.
    /// </summary>
    public Face AddRegion(MeshDissolveCore.Topology topology, HashSet<int> region, Transform model)
    {
        Vector3 normal = MeshDissolveCore.RegionNormal(topology, region);
        Face target = FindContinuation(topology, region, normal);
        if (target != null)
        {
            var merged = new HashSet<int>(target.members);
            merged.UnionWith(region);
            Face regen = Outline(topology, merged);
            if (regen == null || regen.area < target.area)
            {
                shrinkRefusals++;
                lastRefusal = regen == null ? "the joined outline crosses itself"
                    : "area would shrink from " + target.area.ToString("0.####") + " to " + regen.area.ToString("0.####");
                return target;
            }
            faces[faces.IndexOf(target)] = regen;
            RebuildMesh(model);
            return regen;
        }
        Face face = Outline(topology, region);
        if (face == null) return null;
        faces.Add(face);
        RebuildMesh(model);
        return face;
    }

    /// <summary>Removes every face and the output object.</summary>
    public void ClearAll(Transform model)
    {
        faces.Clear();
        shrinkRefusals = 0;
        lastRefusal = lastContinueRefusal = "";
        if (lowPolyObject != null) Destroy(lowPolyObject);
        lowPolyObject = null;
    }

    private Face FindContinuation(MeshDissolveCore.Topology topology, HashSet<int> region, Vector3 normal)
    {
        if (faces.Count == 0)
        {
            lastContinueRefusal = "first face";
            return null;
        }
        float cos = Mathf.Cos(continueAngleDegrees * Mathf.Deg2Rad);
        bool touched = false;
        foreach (Face f in faces)
        {
            if (!Touches(topology, f.members, region)) continue;
            touched = true;
            if (Vector3.Dot(f.normal, normal) >= cos)
            {
                lastContinueRefusal = "";
                return f;
            }
        }
        lastContinueRefusal = touched ? "faces more than " + continueAngleDegrees + " degrees away" : "does not touch the painted area";
        return null;
    }

    private static bool Touches(MeshDissolveCore.Topology topology, HashSet<int> members, HashSet<int> region)
    {
        foreach (int t in region)
        {
            if (members.Contains(t)) return true;
            foreach (int nb in topology.neighbours[t]) if (members.Contains(nb)) return true;
        }
        return false;
    }

    private Face Outline(MeshDissolveCore.Topology topology, HashSet<int> set)
    {
        List<List<Vector3>> loops = MeshDissolveCore.BoundaryLoops(topology, set);
        if (loops.Count == 0) return null;
        var face = new Face { normal = MeshDissolveCore.RegionNormal(topology, set), members = new HashSet<int>(set) };
        face.ring = Simplify(loops[0], straightAngleDegrees);
        if (!Triangulate(face.ring, face.normal, face.triangles)) return null;
        for (int i = 0; i < face.triangles.Count; i += 3)
        {
            face.area += Vector3.Cross(face.ring[face.triangles[i + 1]] - face.ring[face.triangles[i]],
                face.ring[face.triangles[i + 2]] - face.ring[face.triangles[i]]).magnitude * 0.5f;
        }
        return face;
    }

    /// <summary>The loop without the points where it turns less than angleDegrees.</summary>
    private static List<Vector3> Simplify(List<Vector3> loop, float angleDegrees)
    {
        var ring = new List<Vector3>(loop);
        float cos = Mathf.Cos(angleDegrees * Mathf.Deg2Rad);
        for (int i = 0; ring.Count > 3 && i < ring.Count;)
        {
            Vector3 a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
            Vector3 d0 = b - a, d1 = c - b;
            if (d0.sqrMagnitude < 1e-20f || d1.sqrMagnitude < 1e-20f || Vector3.Dot(d0.normalized, d1.normalized) >= cos) ring.RemoveAt(i);
            else i++;
        }
        return ring;
    }

    /// <summary>Ear-clips the ring in the plane of normal into triangles; false if it crosses itself.</summary>
    private static bool Triangulate(List<Vector3> ring, Vector3 normal, List<int> triangles)
    {
        triangles.Clear();
        if (ring.Count < 3) return false;
        Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(normal, u);
        var p = new List<Vector2>(ring.Count);
        float signed = 0f;
        foreach (Vector3 q in ring) p.Add(new Vector2(Vector3.Dot(q, u), Vector3.Dot(q, v)));
        for (int i = 0; i < p.Count; i++) signed += Cross(p[i], p[(i + 1) % p.Count]);
        var idx = new List<int>();
        for (int i = 0; i < p.Count; i++) idx.Add(i);
        float sign = signed >= 0f ? 1f : -1f;
        int guard = idx.Count * idx.Count;
        while (idx.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                if (Cross(p[ib] - p[ia], p[ic] - p[ib]) * sign <= 1e-12f) continue;
                bool inside = false;
                foreach (int j in idx)
                {
                    if (j == ia || j == ib || j == ic) continue;
                    if (Cross(p[ib] - p[ia], p[j] - p[ia]) * sign >= 0f && Cross(p[ic] - p[ib], p[j] - p[ib]) * sign >= 0f
                        && Cross(p[ia] - p[ic], p[j] - p[ic]) * sign >= 0f) { inside = true; break; }
                }
                if (inside) continue;
                AddTriangle(triangles, ia, ib, ic, sign);
                idx.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) return false;
        }
        if (idx.Count == 3) AddTriangle(triangles, idx[0], idx[1], idx[2], sign);
        return triangles.Count >= 3;
    }

    private static void AddTriangle(List<int> triangles, int a, int b, int c, float sign)
    {
        // The ring keeps the high-poly winding; counter-clockwise in (u, v) faces along +normal.
        triangles.Add(a);
        triangles.Add(sign > 0f ? b : c);
        triangles.Add(sign > 0f ? c : b);
    }

    private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    private void RebuildMesh(Transform model)
    {
        if (lowPolyObject == null)
        {
            lowPolyObject = new GameObject("LowPoly");
            lowPolyObject.transform.SetParent(model, false);
            lowPolyObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "LowPoly" };
            lowPolyObject.AddComponent<MeshRenderer>().sharedMaterial = LowPolyOverlayMaterial.Create("LowPoly", faceColor, false);
        }
        var verts = new List<Vector3>();
        var tris = new List<int>();
        foreach (Face f in faces)
        {
            int baseIndex = verts.Count;
            foreach (Vector3 q in f.ring) verts.Add(q + f.normal * lift);
            foreach (int i in f.triangles) tris.Add(baseIndex + i);
        }
        Mesh mesh = lowPolyObject.GetComponent<MeshFilter>().sharedMesh;
        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }
}
