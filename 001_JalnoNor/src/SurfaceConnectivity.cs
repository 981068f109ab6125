using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Solves the connected patch of triangles under a brush hit: a flood from the hit triangle over
/// the mesh adjacency that stops at the brush radius, at creases sharper than creaseAngleDegrees
/// between neighbours, and at faces turned more than maxAngleDegrees from the hit face.
/// </summary>
public class SurfaceConnectivity : MonoBehaviour
{
    [Tooltip("Whether the brush is limited to the connected surface under it.")]
    public bool connectivityEnabled = true;

    [Tooltip("Largest angle between neighbouring faces that the flood still crosses.")]
    public float creaseAngleDegrees = 60f;

    [Tooltip("Largest angle between a face and the hit face that the flood still takes.")]
    public float maxAngleDegrees = 89f;

    [Tooltip("Multiplier (at least 1) on the brush radius for the reach test.")]
    public float radiusSlack = 1.25f;

    [Tooltip("Each neighbour's own size, times this, is added to the reach.")]
    public float triangleReach = 1f;

    [Tooltip("World-space distance added to the reach.")]
    public float extraRadius;

    [Tooltip("Most triangles one solve may take.")]
    public int maxTriangles = 20000;

    [Tooltip("Adjacency source; found in the scene when not wired.")]
    public MeshAdjacencyCache adjacencyCache;

    /// <summary>Triangles of the last solve, in visit order.</summary>
    public readonly List<int> lastResult = new List<int>();
    public Mesh lastMesh;
    public int lastSeedTriangle = -1;
    public bool lastSolveValid;
    public int lastVisitedCount;
    public int lastRejectedByRadius;
    public int lastRejectedByCrease;
    public int lastRejectedByCone;

    /// <summary>A world-space length in the object space of t (divided by its largest scale axis).</summary>
    public float WorldToLocalRadius(Transform t, float worldRadius)
    {
        if (t == null) return worldRadius;
        Vector3 s = t.lossyScale;
        float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        return scale > 1e-8f ? worldRadius / scale : worldRadius;
    }

    /// <summary>Face normal of triangle t, flipped to the side of reference.</summary>
    public Vector3 OrientedNormal(MeshAdjacency adjacency, int t, Vector3 reference)
    {
        Vector3 n = adjacency.faceNormals[t];
        return Vector3.Dot(n, reference) < 0f ? -n : n;
    }

    /// <summary>Floods from the hit triangle into lastResult; false when there is no mesh or seed.</summary>
    public bool Solve(RaycastHit hit, float radius)
    {
        lastResult.Clear();
        lastSolveValid = false;
        lastVisitedCount = lastRejectedByRadius = lastRejectedByCrease = lastRejectedByCone = 0;
        lastSeedTriangle = hit.triangleIndex;
        var collider = hit.collider as MeshCollider;
        lastMesh = collider != null ? collider.sharedMesh : null;
        if (adjacencyCache == null) adjacencyCache = FindObjectOfType<MeshAdjacencyCache>();
        MeshAdjacency adj = lastMesh == null ? null
            : adjacencyCache != null ? adjacencyCache.Get(lastMesh) : Fresh(lastMesh);
        if (adj == null || hit.triangleIndex < 0 || hit.triangleIndex >= adj.triangleCount) return false;

        Transform ht = collider.transform;
        int seed = hit.triangleIndex;
        Vector3 seedNormal = OrientedNormal(adj, seed, ht.InverseTransformDirection(hit.normal));
        Vector3 localPoint = ht.InverseTransformPoint(hit.point);
        float baseLimit = WorldToLocalRadius(ht, radius) * Mathf.Max(1f, radiusSlack)
            + WorldToLocalRadius(ht, Mathf.Max(0f, extraRadius));
        float cosCrease = Mathf.Cos(Mathf.Clamp(creaseAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        float cosMax = Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);

        var visited = new HashSet<int> { seed };
        var queue = new Queue<int>();
        queue.Enqueue(seed);
        int cap = Mathf.Max(1, maxTriangles);
        while (queue.Count > 0 && lastResult.Count < cap)
        {
            int t = queue.Dequeue();
            lastResult.Add(t);
            Vector3 tn = OrientedNormal(adj, t, seedNormal);
            for (int k = 0; k < adj.neighborCount[t]; k++)
            {
                int nb = adj.GetNeighbor(t, k);
                if (!visited.Add(nb)) continue;
                lastVisitedCount++;
                float limit = baseLimit + adj.faceRadii[nb] * Mathf.Max(0f, triangleReach);
                Vector3 nn = OrientedNormal(adj, nb, seedNormal);
                if ((adj.faceCentroids[nb] - localPoint).magnitude > limit) lastRejectedByRadius++;
                else if (Vector3.Dot(tn, nn) < cosCrease) lastRejectedByCrease++;
                else if (Vector3.Dot(seedNormal, nn) < cosMax) lastRejectedByCone++;
                else queue.Enqueue(nb);
            }
        }
        lastSolveValid = true;
        return true;
    }

    private static MeshAdjacency Fresh(Mesh mesh)
    {
        var adjacency = new MeshAdjacency();
        return adjacency.Build(mesh) ? adjacency : null;
    }
}
