using System.Collections.Generic;
using UnityEngine;

/// <summary>Keeps each mesh's ConvexEdgeTable until the mesh's vertex or index count changes.</summary>
public class ConvexEdgeCache : MonoBehaviour
{
    public PaintEngine paintEngine;

    private readonly Dictionary<Mesh, KeyValuePair<long, ConvexEdgeTable>> tables = new Dictionary<Mesh, KeyValuePair<long, ConvexEdgeTable>>();

    private void Start()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += tables.Clear;
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= tables.Clear;
    }

    /// <summary>The convex edge table of mesh, built on first request; null when the mesh cannot be read.</summary>
    public ConvexEdgeTable GetTable(Mesh mesh)
    {
        if (mesh == null) return null;
        long signature = mesh.vertexCount;
        for (int s = 0; s < mesh.subMeshCount; s++) signature = signature * 31 + mesh.GetIndexCount(s);
        if (tables.TryGetValue(mesh, out KeyValuePair<long, ConvexEdgeTable> entry) && entry.Key == signature) return entry.Value;
        ConvexEdgeTable table = ConvexEdgeTable.Build(mesh);
        if (table != null) tables[mesh] = new KeyValuePair<long, ConvexEdgeTable>(signature, table);
        return table;
    }
}
