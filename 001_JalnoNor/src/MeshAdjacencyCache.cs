using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds each mesh's MeshAdjacency once and hands it out until the mesh's vertex or index count
/// changes, when it is built again.
/// </summary>
public class MeshAdjacencyCache : MonoBehaviour
{
    /// <summary>Adjacencies built so far.</summary>
    public int buildCount;

    /// <summary>Requests refused because the mesh was null, unreadable or empty.</summary>
    public int rejectCount;

    private readonly Dictionary<Mesh, MeshAdjacency> byMesh = new Dictionary<Mesh, MeshAdjacency>();

    /// <summary>The adjacency of mesh, or null when it cannot be built.</summary>
    public MeshAdjacency Get(Mesh mesh)
    {
        if (mesh == null)
        {
            rejectCount++;
            return null;
        }
        long indices = 0;
        for (int s = 0; s < mesh.subMeshCount; s++) if (mesh.GetTopology(s) == MeshTopology.Triangles) indices += mesh.GetIndexCount(s);
        if (byMesh.TryGetValue(mesh, out MeshAdjacency cached) && cached.vertices.Length == mesh.vertexCount
            && cached.triangles.Length == indices)
        {
            return cached;
        }
        var adjacency = new MeshAdjacency();
        if (!adjacency.Build(mesh))
        {
            byMesh.Remove(mesh);
            rejectCount++;
            return null;
        }
        buildCount++;
        byMesh[mesh] = adjacency;
        return adjacency;
    }
}
