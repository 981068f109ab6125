using UnityEngine;

/// <summary>
/// Keeps the original polygon edges of an imported mesh on its GameObject, since triangulation
/// loses them; the wireframe draws these instead of the triangle diagonals.
/// </summary>
public class MeshQuadEdges : MonoBehaviour
{
    /// <summary>The recorded edges, or null before SetEdges.</summary>
    public PolygonEdgeSet edges { get; private set; }

    /// <summary>Stores the edge set for this object's mesh.</summary>
    public void SetEdges(PolygonEdgeSet edgeSet)
    {
        edges = edgeSet;
    }
}
