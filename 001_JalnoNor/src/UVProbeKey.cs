using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Diagnostic UV probe.  It never touches the paint pipeline.
///
/// On the probe key it raycasts from the pointer and logs, for the hit triangle:
/// its index, its UVs, the barycentric hit UV, UV area, 3D area, UV-to-world ratio,
/// whether it is mirrored in UV, how many 3D neighbours are near or far in UV, and
/// whether the collider and the render mesh agree at that triangle index.
///
/// On the audit key it walks every triangle of the last probed mesh and reports the
/// orphans (no 3D neighbour that is also near in UV), plus degenerate, mirrored and
/// over-connected triangles.
///
/// Add to any GameObject.
/// </summary>
public class UVProbeKey : MonoBehaviour
{
    public Key probeKey = Key.Semicolon;
    public Key auditKey = Key.Quote;

    [Tooltip("Two triangles count as UV-connected when their UV centroids lie within this distance of each other.")]
    public float uvNeighbourThreshold = 0.02f;

    [Tooltip("Mask the probe ray with the same mask the paint path raycasts with.")]
    public bool useOrientationGizmoMask = true;

    // State remembered across clicks, so "is this a new triangle?" is answerable.
    public bool hasLastProbe;
    public int lastTriangleIndex = -1;
    public Vector2 lastHitUV;
    public float lastDet;
    public string lastMeshName = "";

    private readonly List<Vector2> cachedUVs = new List<Vector2>();
    private Mesh cachedMesh;
    private Transform cachedMeshTransform;
    private Mesh lastColliderMesh;
    private int[] cachedTris;
    private Vector3[] cachedVerts;

    // Vertex-position weld: triangles whose corners quantise to the same 3D position.
    private Dictionary<long, List<int>> weld;
    /// <summary>
    /// The mesh the weld was built for; BuildWeld reuses the weld only while this still equals
    /// cachedMesh.
    /// </summary>
    private Mesh weldBuiltFor;

    void Update()
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        // Probe runs before Audit, so pressing both keys in one frame audits the mesh just probed.
        if (kb[probeKey].wasPressedThisFrame) Probe();
        if (kb[auditKey].wasPressedThisFrame) Audit();
    }

    /// <summary>
    /// Walks every triangle and reports how many have NO 3D neighbour that is also a
    /// UV neighbour.  Press auditKey after a probe so the mesh is already loaded.
    /// </summary>
    public void Audit()
    {
        // Audit works only on the mesh cached by the last successful probe; it never raycasts
        // itself.
        if (cachedMesh == null)
        {
            Debug.Log("[UVProbe] audit needs a probe first - press the probe key on the model once.");
            return;
        }
        BuildWeld();
        int triCount = cachedTris.Length / 3;
        var orphans = new List<int>();
        var overConnected = new List<int>();
        int degenerate = 0;
        int mirrored = 0;
        for (int t = 0; t < triCount; t++)
        {
            int t0 = t * 3;
            int i0 = cachedTris[t0], i1 = cachedTris[t0 + 1], i2 = cachedTris[t0 + 2];
            // Corners past the UV count are skipped, so such a triangle is counted in triangles=
            // but in none of the categories.
            if (i0 >= cachedUVs.Count || i1 >= cachedUVs.Count || i2 >= cachedUVs.Count)
                continue;
            var u0 = cachedUVs[i0]; var u1 = cachedUVs[i1]; var u2 = cachedUVs[i2];
            var e1 = u1 - u0; var e2 = u2 - u0;
            float det = e1.x * e2.y - e2.x * e1.y;
            // A degenerate triangle with a tiny negative det is also counted as mirrored; the two
            // counts overlap.
            if (Mathf.Abs(det) < 1e-6f) degenerate++;
            if (det < 0f) mirrored++;

            var nb = NeighboursOf(t);
            // A triangle with no 3D neighbour at all is never an orphan, because orphan means
            // every neighbour exists and is far in UV.
            if (nb.Count == 0) continue;
            Vector2 c = (u0 + u1 + u2) / 3f;
            bool any = false;
            for (int n = 0; n < nb.Count; n++)
                if (Vector2.Distance(UVCentroid(nb[n]), c) <= uvNeighbourThreshold) { any = true; break; }
            if (!any) orphans.Add(t);
            // More than three neighbours means more than one triangle shares some edge position,
            // for example a coincident duplicate or a non-manifold edge.
            if (nb.Count > 3) overConnected.Add(t);
        }
        Debug.Log($"[UVProbe] AUDIT mesh={cachedMesh.name} triangles={triCount} orphans={orphans.Count} degenerateUV={degenerate} mirroredUV={mirrored} overConnected={overConnected.Count} threshold={uvNeighbourThreshold:F4}");
        // Only the first 60 of each list are logged, and the rest are summarised in one line to
        // keep the console readable.
        int shown = Mathf.Min(orphans.Count, 60);
        for (int i = 0; i < shown; i++)
        {
            int t = orphans[i];
            Debug.Log($"[UVProbe]   orphan tri={t} uvCentroid={UVCentroid(t):F5}");
        }
        if (orphans.Count > shown) Debug.Log($"[UVProbe]   ... and {orphans.Count - shown} more");
        int shownOver = Mathf.Min(overConnected.Count, 60);
        for (int i = 0; i < shownOver; i++)
        {
            int t = overConnected[i];
            Debug.Log($"[UVProbe]   overConnected tri={t} neighbours={NeighboursOf(t).Count} uvCentroid={UVCentroid(t):F5}");
        }
        if (overConnected.Count > shownOver) Debug.Log($"[UVProbe]   ... and {overConnected.Count - shownOver} more");
    }

    public void Probe()
    {
        Camera cam = Camera.main;
        if (cam == null) { Debug.Log("[UVProbe] no Camera.main"); return; }
        // PointerInput supplies the screen position, so the probe matches whatever pointer drives
        // painting.
        if (!PointerInput.HasDevice()) { Debug.Log("[UVProbe] no pointer device"); return; }

        Vector2 screen = PointerInput.Position();
        Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
        // The same mask the paint path raycasts with, so this reports what the paint
        // path is actually handed.  With it off the probe can land on an orientation
        // gizmo handle.
        int qmask = useOrientationGizmoMask ? OrientationGizmo.PaintRaycastMask() : Physics.AllLayers;
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, qmask))
        {
            Debug.Log($"[UVProbe] ray hit nothing at {screen:F0}");
            return;
        }

        // The mesh, from whichever component the object physically has.
        if (!LoadMeshFor(hit)) return;

        // hit.triangleIndex numbers the collider's triangles, but it is used to index the render
        // mesh; the MAPPING line below checks that the two agree.
        int t = hit.triangleIndex;
        int t0 = t * 3;
        // Guards against -1 (non-mesh colliders) and indices past the render mesh, which happens
        // when the collider mesh has more triangles.
        if (t < 0 || t0 + 2 >= cachedTris.Length) { Debug.Log($"[UVProbe] bad triangleIndex {t}"); return; }
        int i0 = cachedTris[t0], i1 = cachedTris[t0 + 1], i2 = cachedTris[t0 + 2];

        // Indexing assumes every corner has a UV; LoadMeshFor only rejects a mesh with no UV0 at
        // all.
        Vector2 u0 = cachedUVs[i0], u1 = cachedUVs[i1], u2 = cachedUVs[i2];
        Vector3 b = hit.barycentricCoordinate;

        // Barycentric interpolation of the triangle's three UVs.
        Vector2 hitUV = u0 * b.x + u1 * b.y + u2 * b.z;
        Vector2 e1 = u1 - u0, e2 = u2 - u0;
        // With e1=(1,0) and e2=(0,1), det is 1 and uvArea is 0.5; swapping two corners makes det
        // -1, which is reported as mirrored.
        float det = e1.x * e2.y - e2.x * e1.y;   // signed UV area * 2 = the mirroring determinant
        float uvArea = Mathf.Abs(det) * 0.5f;

        var uvCentroid = (u0 + u1 + u2) / 3f;

        // 3D side, for UV-to-world scale.
        Vector3 v0 = cachedVerts[i0], v1 = cachedVerts[i1], v2 = cachedVerts[i2];
        // Half the cross-product length; the corners (0,0,0), (1,0,0) and (0,1,0) give 0.5 in
        // mesh-local units.
        float worldArea = Vector3.Cross(v1 - v0, v2 - v0).magnitude * 0.5f;

        // Does the hit point actually lie on this triangle?  If its distance is a real
        // fraction of the triangle, the collider and the render mesh number their
        // triangles differently and every UV reported above is the wrong triangle's.
        Vector3 w0 = cachedMeshTransform.TransformPoint(v0);
        Vector3 w1 = cachedMeshTransform.TransformPoint(v1);
        Vector3 w2 = cachedMeshTransform.TransformPoint(v2);
        Vector3 closest = ClosestPointOnTriangle(hit.point, w0, w1, w2);
        float hitDist = Vector3.Distance(hit.point, closest);
        float triSpan = Mathf.Max(Vector3.Distance(w0, w1), Mathf.Max(Vector3.Distance(w1, w2), Vector3.Distance(w2, w0)));
        // Relative to the longest edge, so one threshold (5%) works at any model scale; a
        // zero-size triangle reports 0.
        float hitDistFrac = triSpan > 1e-9f ? hitDist / triSpan : 0f;

        string colliderDesc;
        // A null here covers box, sphere and other primitive colliders, as well as a MeshCollider
        // with no mesh.
        if (lastColliderMesh == null) colliderDesc = "collider is NOT a MeshCollider";
        else if (lastColliderMesh == cachedMesh) colliderDesc = "collider mesh IS the render mesh (same object)";
        else colliderDesc = $"collider mesh '{lastColliderMesh.name}' verts={lastColliderMesh.vertexCount} tris={lastColliderMesh.triangles.Length / 3}"
                          + $"  vs render '{cachedMesh.name}' verts={cachedMesh.vertexCount} tris={cachedTris.Length / 3}";

        // ---- Is this triangle an island? --------------------------------------
        // A 3D neighbour counts as near in UV when its UV centroid lies within
        // uvNeighbourThreshold of this triangle's UV centroid.  A triangle whose
        // neighbours are all far in UV is its own island.
        BuildWeld();
        var neighbours = NeighboursOf(t);
        int nearCount = 0;
        int farCount = 0;
        float nearestUvDist = float.MaxValue;
        float farthestUvDist = 0f;
        for (int n = 0; n < neighbours.Count; n++)
        {
            Vector2 nb = UVCentroid(neighbours[n]);
            float cedist = Vector2.Distance(nb, uvCentroid);
            if (cedist < nearestUvDist) nearestUvDist = cedist;
            if (cedist > farthestUvDist) farthestUvDist = cedist;
            if (cedist <= uvNeighbourThreshold) nearCount++; else farCount++;
        }
        // Without this reset an empty neighbour list would log float.MaxValue.
        if (neighbours.Count == 0) nearestUvDist = 0f;

        string verdict;
        // No neighbours at all falls through to INTERIOR, because the far count is also zero.
        if (neighbours.Count > 0 && nearCount == 0)
            verdict = "ORPHAN - every 3D neighbour is far away in UV. This triangle is its own island.";
        else if (farCount > 0)
            verdict = $"SEAM - some neighbours are far in UV, some are near.";
        else
            verdict = "INTERIOR - neighbours are adjacent in UV too.";

        Debug.Log($"[UVProbe] tri={t} mesh={cachedMesh.name}\n" +
                  $"  hitUV={hitUV:F5}  uvCentroid={uvCentroid:F5}\n" +
                  $"  uv0={u0:F5} uv1={u1:F5} uv2={u2:F5}\n" +
                  $"  det={det:F8} mirrored={det < 0f}  uvArea={uvArea:F8}  worldArea={worldArea:F8}  uvPerWorld={(worldArea > 1e-12f ? Mathf.Sqrt(uvArea / worldArea).ToString("F5") : "inf")}\n" +
                  $"  neighbours3D={neighbours.Count} nearInUV={nearCount} farInUV={farCount} nearestUVdist={nearestUvDist:F5} farthestUVdist={farthestUvDist:F5}\n" +
                  $"  {colliderDesc}\n" +
                  $"  MAPPING: hit.point is {hitDist:F6} from the render-mesh triangle ({hitDistFrac * 100f:F2}% of its longest edge) -> {(hitDistFrac > 0.05f ? "MISMATCH, the collider and render meshes do not agree at this index" : "ok, indices agree")}\n" +
                  $"  VERDICT: {verdict}");

        // Show the neighbours themselves, so an orphan is visibly a lone island, and
        // two coincident duplicates are visibly two triangles at one position.
        for (int n = 0; n < neighbours.Count; n++)
        {
            int nt = neighbours[n];
            Vector2 nc = UVCentroid(nt);
            // Three shared positions means the neighbour covers the same spot as this triangle.
            int sharedCorners = SharedCountWith(t, nt);
            Debug.Log($"[UVProbe]   neighbour tri={nt} uvCentroid={nc:F5} uvDist={Vector2.Distance(nc, uvCentroid):F5} sharedVerts={sharedCorners}" +
                      (sharedCorners >= 3 ? "  <-- COINCIDENT, duplicate triangle at the same position" : ""));
        }
        // The comparison is done only against the same mesh name, because UV distance across
        // different meshes means nothing.
        if (hasLastProbe && lastMeshName == cachedMesh.name)
            Debug.Log($"[UVProbe]   vs previous probe tri={lastTriangleIndex} uvDistance={Vector2.Distance(hitUV, lastHitUV):F5} (a dab centred on one reaches the other only if this is under the brush's UV radius)");

        // The probe state is updated last, so the comparison above still sees the previous probe.
        hasLastProbe = true;
        lastTriangleIndex = t;
        lastHitUV = hitUV;
        lastDet = det;
        lastMeshName = cachedMesh.name;
    }

    // Closest point on a 3D triangle to p (Ericson, Real-Time Collision Detection 5.1.5).
    public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // Each early return handles one Voronoi region of the triangle: a vertex, an edge, or the
        // interior at the end.
        if (d1 <= 0f && d2 <= 0f) return a;
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
        {
            float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return b + (c - b) * w;
        }
        // Interior case: va, vb and vc are proportional to the barycentric weights, and they are
        // normalised by their sum.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    private Vector2 UVCentroid(int tri)
    {
        int t0 = tri * 3;
        int i0 = cachedTris[t0], i1 = cachedTris[t0 + 1], i2 = cachedTris[t0 + 2];
        // A triangle with an out-of-range UV index gets the origin as its centroid, which can
        // wrongly make it near or far.
        if (i0 >= cachedUVs.Count || i1 >= cachedUVs.Count || i2 >= cachedUVs.Count) return Vector2.zero;
        return (cachedUVs[i0] + cachedUVs[i1] + cachedUVs[i2]) / 3f;
    }

    // positionally-keyed vertex -> triangles that use a vertex at that position
    private static long PosKey(Vector3 v)
    {
        // The 1e-4 quantum is fixed in mesh units, unlike the overlay's weld, which scales with
        // the bounds.
        long kx = (long)Mathf.Round(v.x * 10000f);
        long ky = (long)Mathf.Round(v.y * 10000f);
        long kz = (long)Mathf.Round(v.z * 10000f);
        return (kx * 73856093L) ^ (ky * 19349663L) ^ (kz * 83492791L);
    }

    private void BuildWeld()
    {
        // The weld is rebuilt only when the mesh changes; LoadMeshFor also clears it on a mesh
        // change.
        if (weld != null && weldBuiltFor == cachedMesh) return;
        weld = new Dictionary<long, List<int>>();
        weldBuiltFor = cachedMesh;
        int triCount = cachedTris.Length / 3;
        for (int t = 0; t < triCount; t++)
        {
            for (int c = 0; c < 3; c++)
            {
                int vi = cachedTris[t * 3 + c];
                if (vi >= cachedVerts.Length) continue;
                long key = PosKey(cachedVerts[vi]);
                if (!weld.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    weld[key] = list;
                }
                // The check stops a triangle that uses the same position twice from being listed
                // twice under it.
                if (!list.Contains(t)) list.Add(t);
            }
        }
    }

    // Triangles that share at least two welded vertex positions with `tri`.
    private readonly List<int> neighbourScratch = new List<int>();
    /// <summary>
    /// The list returned is shared scratch, so it is overwritten by the next call and must not be
    /// held across calls.
    /// </summary>
    private List<int> NeighboursOf(int tri)
    {
        neighbourScratch.Clear();
        if (weld == null) return neighbourScratch;
        var hits = new Dictionary<int, int>();
        for (int c = 0; c < 3; c++)
        {
            int vi = cachedTris[tri * 3 + c];
            if (vi >= cachedVerts.Length) continue;
            if (!weld.TryGetValue(PosKey(cachedVerts[vi]), out var list)) continue;
            for (int n = 0; n < list.Count; n++)
            {
                int other = list[n];
                if (other == tri) continue;
                hits.TryGetValue(other, out int count);
                hits[other] = count + 1;
            }
        }
        foreach (var kv in hits)
            if (kv.Value >= 2) neighbourScratch.Add(kv.Key);
        return neighbourScratch;
    }

    private int SharedCountWith(int a, int b)
    {
        int shared = 0;
        for (int i = 0; i < 3; i++)
        {
            int vi = cachedTris[a * 3 + i];
            if (vi >= cachedVerts.Length) continue;
            long key = PosKey(cachedVerts[vi]);
            for (int j = 0; j < 3; j++)
            {
                int vj = cachedTris[b * 3 + j];
                if (vj < cachedVerts.Length && PosKey(cachedVerts[vj]) == key) { shared++; break; }
            }
        }
        return shared;
    }

    private bool LoadMeshFor(RaycastHit hit)
    {
        Mesh m = null;
        // The transform defaults to the collider's, for the case where no mesh is found.
        Transform meshTransform = hit.collider.transform;
        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            m = mf.sharedMesh;
            meshTransform = mf.transform;
        }
        else
        {
            var smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
            if (smr != null && smr.sharedMesh != null)
            {
                // Use the posed snapshot rather than the bind-pose sharedMesh.
                m = SkinnedMeshSnapshot.MeshFor(smr);
                meshTransform = smr.transform;
            }
        }

        var mc = hit.collider as MeshCollider;
        lastColliderMesh = mc != null ? mc.sharedMesh : null;

        if (m == null) { Debug.Log("[UVProbe] hit object has no readable mesh"); return false; }

        // The cache is keyed by mesh identity; a skinned snapshot that is edited in place with the
        // same reference keeps its stale arrays.
        if (m != cachedMesh)
        {
            cachedMesh = m;
            cachedTris = m.triangles;
            cachedVerts = m.vertices;
            cachedUVs.Clear();
            m.GetUVs(0, cachedUVs);
            weld = null;   // force rebuild for the new mesh
        }
        // This is set on every probe, because the same mesh can be reached through a different
        // transform, and a stale one would break the MAPPING check.
        cachedMeshTransform = meshTransform;   // ALWAYS, even when the mesh is unchanged
        if (cachedUVs.Count == 0) { Debug.Log("[UVProbe] mesh has no UV0"); return false; }
        return true;
    }
}
