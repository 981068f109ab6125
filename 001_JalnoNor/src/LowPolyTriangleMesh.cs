using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Copies a set of the model's triangles into an overlay mesh, lifted along their normals, for
/// the low-poly tool's stroke highlight and debug mesh.
/// </summary>
public static class LowPolyTriangleMesh
{
    /// <summary>Refills mesh with the given triangles of topology, lifted by lift (mesh units).</summary>
    public static void Fill(Mesh mesh, MeshDissolveCore.Topology topology, HashSet<int> set, float lift)
    {
        var verts = new List<Vector3>(set.Count * 3);
        var tris = new List<int>(set.Count * 3);
        foreach (int t in set)
        {
            for (int k = 0; k < 3; k++)
            {
                tris.Add(verts.Count);
                verts.Add(MeshDissolveCore.Corner(topology, t, k) + topology.normal[t] * lift);
            }
        }
        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    /// <summary>A child of parent with a MeshFilter (empty mesh) and an overlay MeshRenderer.</summary>
    public static GameObject Create(string name, Transform parent, Color color, bool alwaysOnTop)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = LowPolyOverlayMaterial.Create(name, color, alwaysOnTop);
        return go;
    }
}
