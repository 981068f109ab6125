using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Projects low-poly texels onto a high-poly source. The source gets helper mesh colliders on their own
/// layer; each texel casts one ray from the cage (its surface point pushed out along the low normal by
/// the cage distance) back along the normal, and keeps where it met the high-poly, the smooth high-poly
/// normal there and the signed height of the high surface above the low one.
/// </summary>
public class HighPolyProjector : MonoBehaviour
{
    /// <summary>The result of projecting one texel.</summary>
    public struct HitSample
    {
        /// <summary>True when the ray met the high-poly within the cage.</summary>
        public bool mapped;
        /// <summary>Height of the high surface above the low one along the low normal (negative = below).</summary>
        public float signedDistance;
        /// <summary>World-space high-poly point.</summary>
        public Vector3 point;
        /// <summary>World-space smooth high-poly normal at the point.</summary>
        public Vector3 normal;
    }

    /// <summary>A helper collider made for the source and the mesh it is to be built from.</summary>
    public class PendingCollider
    {
        public MeshCollider collider;
        public Mesh mesh;
    }

    [Tooltip("Physics layer of the helper colliders; the projection rays see only this layer.")]
    public int highPolyLayer = 30;

    [Tooltip("Automatic cage distance as a fraction of the source's bounds diagonal.")]
    public float autoCageFraction = 0.03f;

    readonly List<GameObject> helpers = new List<GameObject>();
    readonly List<Mesh> bakedMeshes = new List<Mesh>();
    readonly Dictionary<Mesh, MeshData> meshData = new Dictionary<Mesh, MeshData>();

    class MeshData
    {
        public Vector3[] normals;
        public int[] triangles;
    }

    /// <summary>
    /// Creates one helper collider (child object on <see cref="highPolyLayer"/>) per mesh of the source
    /// objects. The colliders are returned unbuilt, to be cooked under progress by the caller.
    /// </summary>
    public List<PendingCollider> PrepareHighPolyColliders(List<GameObject> source)
    {
        CleanupHighPolyColliders();
        List<PendingCollider> pending = new List<PendingCollider>();
        if (source == null) return pending;
        foreach (GameObject go in source)
        {
            if (go == null) continue;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh)) pending.Add(MakeHelper(mf.transform, mf.sharedMesh));
            }
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!MeshBakeRasterizer.MeshHasTriangles(smr.sharedMesh)) continue;
                Mesh posed = new Mesh();
                smr.BakeMesh(posed, true);
                bakedMeshes.Add(posed);
                pending.Add(MakeHelper(smr.transform, posed));
            }
        }
        return pending;
    }

    PendingCollider MakeHelper(Transform parent, Mesh mesh)
    {
        GameObject helper = new GameObject("HighPolyBakeCollider");
        helper.layer = highPolyLayer;
        helper.transform.SetParent(parent, false);
        helpers.Add(helper);
        PendingCollider pc = new PendingCollider();
        pc.collider = helper.AddComponent<MeshCollider>();
        pc.collider.sharedMesh = null;
        pc.mesh = mesh;
        return pc;
    }

    /// <summary>Removes every helper collider and posed copy made by <see cref="PrepareHighPolyColliders"/>.</summary>
    public void CleanupHighPolyColliders()
    {
        foreach (GameObject h in helpers) if (h != null) Destroy(h);
        foreach (Mesh m in bakedMeshes) if (m != null) Destroy(m);
        helpers.Clear();
        bakedMeshes.Clear();
        meshData.Clear();
    }

    /// <summary>Cage distance derived from the world bounds of the source's renderers.</summary>
    public float AutoCageDistance(List<GameObject> source)
    {
        Bounds b = default(Bounds);
        bool first = true;
        if (source != null)
        {
            foreach (GameObject go in source)
            {
                if (go == null) continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (first) { b = r.bounds; first = false; }
                    else b.Encapsulate(r.bounds);
                }
            }
        }
        return Mathf.Max(1e-4f, b.size.magnitude * autoCageFraction);
    }

    /// <summary>
    /// Casts from <paramref name="pos"/> + normal * cage back along the normal over twice the cage, against
    /// the layers in <paramref name="mask"/>.
    /// </summary>
    public HitSample ProjectTexel(Vector3 pos, Vector3 normal, float cage, int mask)
    {
        HitSample s = default(HitSample);
        Vector3 n = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;
        Vector3 origin = pos + n * cage;
        RaycastHit hit;
        if (!Physics.Raycast(origin, -n, out hit, cage * 2f, mask, QueryTriggerInteraction.Ignore)) return s;
        s.mapped = true;
        s.point = hit.point;
        s.signedDistance = cage - hit.distance;
        s.normal = SmoothNormal(hit);
        return s;
    }

    /// <summary>The high-poly's interpolated vertex normal at the hit, or the face normal without normals.</summary>
    Vector3 SmoothNormal(RaycastHit hit)
    {
        MeshCollider mc = hit.collider as MeshCollider;
        Mesh mesh = mc != null ? mc.sharedMesh : null;
        if (mesh == null) return hit.normal;
        MeshData d;
        if (!meshData.TryGetValue(mesh, out d))
        {
            d = new MeshData();
            d.normals = mesh.normals;
            d.triangles = mesh.triangles;
            meshData[mesh] = d;
        }
        int t = hit.triangleIndex * 3;
        if (d.normals == null || d.normals.Length != mesh.vertexCount || t < 0 || t + 2 >= d.triangles.Length) return hit.normal;
        Vector3 bc = hit.barycentricCoordinate;
        Vector3 local = d.normals[d.triangles[t]] * bc.x + d.normals[d.triangles[t + 1]] * bc.y + d.normals[d.triangles[t + 2]] * bc.z;
        Vector3 world = mc.transform.TransformDirection(local);
        // Mirrored or scaled transforms: a direction transform is not the normal transform, so the
        // face normal decides the side.
        if (Vector3.Dot(world, hit.normal) < 0f) world = -world;
        return world.sqrMagnitude > 1e-12f ? world.normalized : hit.normal;
    }
}
