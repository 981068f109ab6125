using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Centralized color-component picking.
///
/// A raycast hit gives a single mesh triangle. THIS CLASS RESOLVES THE PAINTING
/// UNIT — the set of triangles that move together when you paint the
/// color-component you hit.
///
///   Resolve(hit)             direct color-tab use: the hit COMPONENT's triangles
///   ResolveWithinAngle(...)  distance fill: the hit component LIMITED to where
///                            the surface is less than N degrees out of plane
///
/// Both return the same HitComponent shape, so the brush and painter-mode paths
/// consume them identically.
///
/// To keep color-component behavior consistent everywhere, new color code should
/// call these instead of ad hoc connectivity checks.
/// </summary>
public class MeshComponentResolver : MonoBehaviour
{
    [Header("Component / region picking")]
    [Tooltip("How close two vertex positions must be to count as the SAME vertex when deciding which triangles are connected. 0 = auto-scaled from the mesh size. Same-position triangles are ALWAYS weldable regardless — real models store many vertices per corner (UV/normal seams), so edge connectivity alone hard-splits them. See MeshConnectivity.")]
    public float componentWeldEpsilon = 0f;

    [Tooltip("Also treat triangles that share a VERTEX as touching. Only matters on non-manifold meshes (a rotating fan of triangles about one vertex), where it keeps a hinge from splitting. Safe because a hinge is co-planar. Default ON.")]
    public bool componentConnectByEdge = true;

    /// <summary>
    /// Resolve the topological color-component under a hit. This is DIRECT
    /// color-tab use — it matches the component the hit triangle belongs to, and
    /// nothing else; there is no angle test and no continuation across creases.
    /// Returns null if the hit has no readable mesh or triangle data.
    /// </summary>
    public HitComponent Resolve(RaycastHit hit)
    {
        if (!ResolveSeed(hit, out Renderer rend, out Mesh mesh, out int[][] subTris,
                         out MeshConnectivity.Components comp, out int seed))
            return null;

        // The seed is a global triangle index across all submeshes, so a component can span
        // submeshes.
        int label = comp.labelByGlobal[seed];
        bool[] include = new bool[comp.globalCount];
        for (int g = 0; g < comp.globalCount; g++)
            include[g] = (comp.labelByGlobal[g] == label);

        return Collect(rend, mesh, subTris, comp, include);
    }

    /// <summary>
    /// Distance fill: the hit's topological color-component LIMITED to where the
    /// surface is less than N degrees out of plane from the seed triangle.
    /// See MeshConnectivity.AngleLimitedRegion for the exact rule.
    /// </summary>
    public HitComponent ResolveWithinAngle(RaycastHit hit, float maxAngleCos)
    {
        if (!ResolveSeed(hit, out Renderer rend, out Mesh mesh, out int[][] subTris,
                         out MeshConnectivity.Components comp, out int seed))
            return null;

        bool[] include = MeshConnectivity.AngleLimitedRegion(comp, seed, maxAngleCos);
        if (include == null) return null;

        return Collect(rend, mesh, subTris, comp, include);
    }

    // ------------------------------------------------------------------------
    // Shared resolution
    private bool ResolveSeed(RaycastHit hit, out Renderer rend, out Mesh mesh, out int[][] subTris,
                             out MeshConnectivity.Components comp, out int seed)
    {
        rend = null;
        mesh = null;
        subTris = null;
        comp = null;
        seed = -1;

        Collider col = hit.collider;
        if (col == null) return false;

        rend = col.GetComponent<Renderer>();
        // Falls back to a parent renderer for colliders placed on a child object.
        if (rend == null) rend = col.GetComponentInParent<Renderer>();
        if (rend == null) return false;

        mesh = GetRenderMesh(rend);
        if (mesh == null || !mesh.isReadable) return false;

        int submeshCount = mesh.subMeshCount;
        subTris = new int[submeshCount][];
        for (int sIdx = 0; sIdx < submeshCount; sIdx++)
        {
            subTris[sIdx] = (mesh.GetTopology(sIdx) == MeshTopology.Triangles)
                ? mesh.GetTriangles(sIdx) : null;
        }

        // Connectivity is rebuilt from scratch on every pick, so the cost grows with mesh size on
        // every click.
        comp = MeshConnectivity.Build(mesh.vertices, subTris, componentWeldEpsilon, componentConnectByEdge);
        if (comp.globalCount == 0) return false;

        // The seed is found through the PHYSICS mesh (hit.triangleIndex indexes
        // the COLLIDER, which need not be the render mesh), matched back to the
        // render mesh by vertex positions.
        MeshCollider mc = col as MeshCollider;
        // Only MeshColliders are supported, since triangleIndex has no meaning for primitive
        // colliders.
        if (mc == null || mc.sharedMesh == null || !mc.sharedMesh.isReadable) return false;
        Mesh colMesh = mc.sharedMesh;
        int triIndex = hit.triangleIndex;
        if (triIndex < 0) return false;

        int[] colTris = colMesh.triangles;
        // Guards against a collider mesh whose triangle count differs from the index the hit
        // reports.
        if (triIndex * 3 + 2 >= colTris.Length) return false;

        Vector3[] colVerts = colMesh.vertices;
        // Matched by positions because the collider mesh's indices need not line up with the
        // render mesh's. Returns a negative value when no render triangle sits there.
        seed = comp.FindTriangle(
            colVerts[colTris[triIndex * 3]],
            colVerts[colTris[triIndex * 3 + 1]],
            colVerts[colTris[triIndex * 3 + 2]]);
        return seed >= 0;
    }

    private static HitComponent Collect(Renderer rend, Mesh mesh, int[][] subTris,
                                        MeshConnectivity.Components comp, bool[] include)
    {
        int submeshCount = subTris.Length;

        HitComponent result = new HitComponent();
        result.renderer = rend;
        result.mesh = mesh;
        result.transform = rend.transform;
        result.submeshCount = submeshCount;
        result.triangleIndicesPerSubmesh = new List<int>[submeshCount];
        for (int sIdx = 0; sIdx < submeshCount; sIdx++)
            result.triangleIndicesPerSubmesh[sIdx] = new List<int>();

        for (int g = 0; g < comp.globalCount; g++)
        {
            if (!include[g]) continue;
            int sIdx = comp.globalSub[g];
            int[] tris = subTris[sIdx];
            if (tris == null) continue;
            int baseIdx = comp.globalLocal[g] * 3;
            // Skips indices that fall outside a submesh's triangle list instead of throwing.
            if (baseIdx + 2 >= tris.Length) continue;
            List<int> list = result.triangleIndicesPerSubmesh[sIdx];
            list.Add(tris[baseIdx]);
            list.Add(tris[baseIdx + 1]);
            list.Add(tris[baseIdx + 2]);
        }

        return result;
    }

    private static Mesh GetRenderMesh(Renderer rend)
    {
        if (rend == null) return null;
        // Ghost overlay renderers are never resolved, so a hit on one yields null.
        if (rend.GetComponent<GhostOverlayMarker>() != null) return null;
        return SkinnedMeshSnapshot.MeshFor(rend);
    }

    [System.Serializable]
    public class HitComponent
    {
        public Renderer renderer;
        public Mesh mesh;
        public Transform transform;
        public int submeshCount;
        public List<int>[] triangleIndicesPerSubmesh;

        public int TriangleCount
        {
            get
            {
                int n = 0;
                if (triangleIndicesPerSubmesh != null)
                    for (int i = 0; i < triangleIndicesPerSubmesh.Length; i++)
                        if (triangleIndicesPerSubmesh[i] != null) n += triangleIndicesPerSubmesh[i].Count / 3;
                return n;
            }
        }
    }
}
