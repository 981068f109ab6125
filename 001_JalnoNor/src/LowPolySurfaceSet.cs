using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The low-poly surfaces of the model. A stroke joins the surface that already owns its triangles
/// or lies within the proximity distance with a similar normal; otherwise it starts a new one.
/// Each surface is redrawn as the convex outline of its members projected on its mean plane, so
/// separate patches of one surface share one set of points.
/// </summary>
public class LowPolySurfaceSet : MonoBehaviour
{
    [Tooltip("World distance within which a stroke joins an existing surface.")]
    public float proximityWorld = 0.05f;

    [Tooltip("Largest angle between a stroke and a surface it may join.")]
    public float joinAngleDegrees = 20f;

    [Tooltip("How far (mesh units) surfaces float off the model.")]
    public float lift = 0.001f;

    public Color surfaceColor = new Color(0.2f, 0.8f, 1f, 0.55f);

    /// <summary>Largest scale axis of the model, set by the tool, to turn world distances into mesh units.</summary>
    public float modelScale = 1f;

    public List<LowPolySurface> surfaces = new List<LowPolySurface>();

    private readonly Dictionary<int, LowPolySurface> owner = new Dictionary<int, LowPolySurface>();

    /// <summary>The proximity distance in mesh units.</summary>
    public float LocalProximity => proximityWorld / Mathf.Max(0.0001f, modelScale);

    public LowPolySurface SurfaceOwning(int triangle)
    {
        return owner.TryGetValue(triangle, out LowPolySurface s) ? s : null;
    }

    public int TotalMembers()
    {
        return owner.Count;
    }

    /// <summary>The surface the stroke belongs to (most votes by ownership, then by proximity), or null.</summary>
    public LowPolySurface FindSurfaceFor(MeshDissolveCore.Topology topology, LowPolyProximityGrid grid, HashSet<int> stroke, Vector3 normal)
    {
        float cos = Mathf.Cos(joinAngleDegrees * Mathf.Deg2Rad);
        var votes = new Dictionary<LowPolySurface, int>();
        foreach (int t in stroke)
        {
            LowPolySurface s = SurfaceOwning(t);
            if (s != null) votes[s] = (votes.TryGetValue(s, out int v) ? v : 0) + 1000;
        }
        if (votes.Count == 0 && grid != null && grid.IsBuiltFor(topology))
        {
            var near = new List<int>();
            foreach (int t in stroke)
            {
                near.Clear();
                grid.Near(grid.Centroid(t), LocalProximity, near);
                foreach (int n in near)
                {
                    LowPolySurface s = SurfaceOwning(n);
                    if (s != null) votes[s] = (votes.TryGetValue(s, out int v) ? v : 0) + 1;
                }
            }
        }
        LowPolySurface best = null;
        int bestVotes = 0;
        foreach (KeyValuePair<LowPolySurface, int> kv in votes)
        {
            if (kv.Value > bestVotes && Vector3.Dot(kv.Key.normal, normal) >= cos) { best = kv.Key; bestVotes = kv.Value; }
        }
        return best;
    }

    public LowPolySurface CreateSurface(Vector3 normal, Vector3 centre, Transform model)
    {
        var go = new GameObject("Surface " + (surfaces.Count + 1));
        go.transform.SetParent(model, false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
        go.AddComponent<MeshRenderer>().sharedMaterial = LowPolyOverlayMaterial.Create(go.name, surfaceColor, false);
        LowPolySurface surface = go.AddComponent<LowPolySurface>();
        surface.normal = normal;
        surface.centre = centre;
        surfaces.Add(surface);
        return surface;
    }

    /// <summary>Gives surface the stroke triangles no other surface owns; returns how many were added.</summary>
    public int Grow(LowPolySurface surface, MeshDissolveCore.Topology topology, LowPolyProximityGrid grid, HashSet<int> stroke)
    {
        int added = 0;
        foreach (int t in stroke)
        {
            if (owner.ContainsKey(t)) continue;
            owner[t] = surface;
            surface.members.Add(t);
            added++;
        }
        return added;
    }

    /// <summary>Recomputes the surface's plane and outline from its members and rebuilds its mesh.</summary>
    public void RebuildSurface(LowPolySurface surface, MeshDissolveCore.Topology topology, Mesh highPoly)
    {
        surface.normal = MeshDissolveCore.RegionNormal(topology, surface.members);
        surface.centre = MeshDissolveCore.RegionCentre(topology, surface.members);
        Vector3 n = surface.normal;
        Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(n, u);
        var points = new List<Vector2>();
        foreach (int t in surface.members)
        {
            for (int k = 0; k < 3; k++)
            {
                Vector3 d = MeshDissolveCore.Corner(topology, t, k) - surface.centre;
                points.Add(new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v)));
            }
        }
        List<Vector2> hull = ConvexHull(points);
        surface.ring.Clear();
        foreach (Vector2 h in hull) surface.ring.Add(surface.centre + u * h.x + v * h.y);

        var verts = new List<Vector3>();
        var tris = new List<int>();
        foreach (Vector3 p in surface.ring) verts.Add(p + n * lift);
        for (int i = 1; i + 1 < verts.Count; i++)
        {
            tris.Add(0);
            tris.Add(i);
            tris.Add(i + 1);
        }
        Mesh mesh = surface.GetComponent<MeshFilter>().sharedMesh;
        mesh.Clear();
        mesh.name = surface.name + (highPoly != null ? " of " + highPoly.name : "");
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    public void ClearAll()
    {
        foreach (LowPolySurface s in surfaces) if (s != null) Destroy(s.gameObject);
        surfaces.Clear();
        owner.Clear();
    }

    /// <summary>Counter-clockwise convex hull (monotone chain) of the points.</summary>
    private static List<Vector2> ConvexHull(List<Vector2> points)
    {
        var p = new List<Vector2>(points);
        p.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        var hull = new List<Vector2>();
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 q = p[pass == 0 ? i : p.Count - 1 - i];
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 1e-12f) hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
}
