using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spatial hash of a mesh's triangle centroids (mesh space), so the low-poly surfaces can ask
/// which triangles lie near a stroke without walking the whole mesh.
/// </summary>
public class LowPolyProximityGrid : MonoBehaviour
{
    private MeshDissolveCore.Topology builtFor;
    private float cellSize = 1f;
    private Vector3[] centroids;
    private readonly Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>();

    public bool IsBuiltFor(MeshDissolveCore.Topology topology)
    {
        return topology != null && builtFor == topology;
    }

    /// <summary>Hashes every triangle of topology into cells of the given size (mesh units).</summary>
    public void Build(MeshDissolveCore.Topology topology, float cell)
    {
        cells.Clear();
        builtFor = topology;
        cellSize = Mathf.Max(cell, 1e-6f);
        int n = topology.c.globalCount;
        centroids = new Vector3[n];
        for (int t = 0; t < n; t++)
        {
            Vector3 c = (MeshDissolveCore.Corner(topology, t, 0) + MeshDissolveCore.Corner(topology, t, 1) + MeshDissolveCore.Corner(topology, t, 2)) / 3f;
            centroids[t] = c;
            Vector3Int key = Cell(c);
            if (!cells.TryGetValue(key, out List<int> list)) cells.Add(key, list = new List<int>());
            list.Add(t);
        }
    }

    /// <summary>Adds to result every triangle whose centroid lies within radius of point.</summary>
    public void Near(Vector3 point, float radius, List<int> result)
    {
        if (builtFor == null) return;
        Vector3Int lo = Cell(point - Vector3.one * radius), hi = Cell(point + Vector3.one * radius);
        float r2 = radius * radius;
        for (int x = lo.x; x <= hi.x; x++)
            for (int y = lo.y; y <= hi.y; y++)
                for (int z = lo.z; z <= hi.z; z++)
                {
                    if (!cells.TryGetValue(new Vector3Int(x, y, z), out List<int> list)) continue;
                    foreach (int t in list) if ((centroids[t] - point).sqrMagnitude <= r2) result.Add(t);
                }
    }

    /// <summary>Centroid of triangle t (after Build).</summary>
    public Vector3 Centroid(int t)
    {
        return centroids[t];
    }

    private Vector3Int Cell(Vector3 p)
    {
        return new Vector3Int(Mathf.FloorToInt(p.x / cellSize), Mathf.FloorToInt(p.y / cellSize), Mathf.FloorToInt(p.z / cellSize));
    }
}
