using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads a single submesh slot's UV data and classifies it, for the submesh picker.
/// Coverage is measured on the UVs themselves.
/// </summary>
public class SubmeshUvCoverage : MonoBehaviour
{
    /// <summary>
    /// Below this UV-triangle area a triangle collapses to a sliver in paint
    /// space (a UV island line) and gathers no splats.
    /// </summary>
    public double uvAreaEpsilon = 1e-12;

    private readonly Dictionary<(long, int), Result> cache = new Dictionary<(long, int), Result>();
    private readonly Dictionary<(long, int), int> cacheVertexCount = new Dictionary<(long, int), int>();
    private readonly List<Vector2> uvScratch = new List<Vector2>();
    private readonly List<int> triScratch = new List<int>();
    private readonly Dictionary<long, MeshTris> triCache = new Dictionary<long, MeshTris>();

    /// <summary>
    /// Marks the result unknown with uvPresent left false, so Paintable and FullyUnmapped are both
    /// false and the picker cannot decide from it.
    /// </summary>
    private static Result MakeUnreadable() => new Result { unknown = true };

    /// <summary>
    /// Result for a mesh or slot that could not be measured — neither mapped nor
    /// unmapped, so a picker declines to decide from it either way.
    /// </summary>
    public static readonly Result Unreadable = MakeUnreadable();

    /// <summary>
    /// Measures the UV footprint of one submesh slot. Cached per mesh and slot, guarded
    /// by the mesh's vertex count.
    /// </summary>
    public Result Measure(Mesh mesh, int slot)
    {
        if (mesh == null)
        {
            return Unreadable;
        }

        if (slot < 0 || slot >= mesh.subMeshCount)
        {
            // A slot outside the mesh cannot be measured, and reports no
            // coverage either way rather than tripping the range error.
            return Unreadable;
        }

        if (!mesh.isReadable)
        {
            // GetUVs / GetTriangles throw on non-readable meshes. Report this rather
            // than faking a verdict.
            return Unreadable;
        }

        // Keyed by mesh id and slot. The vertex count stored alongside invalidates an entry when
        // the mesh's geometry changes under the same id.
        var key = (UnityIds.Of(mesh), slot);
        if (cache.TryGetValue(key, out var cached)
            && cacheVertexCount.TryGetValue(key, out var verticesAtMeasure)
            && verticesAtMeasure == mesh.vertexCount)
        {
            return cached;
        }

        var result = Scan(mesh, slot);
        // Each result is stored with the vertex count it was measured at, and the two dictionaries
        // must always be written together.
        cache[key] = result;
        cacheVertexCount[key] = mesh.vertexCount;
        return result;
    }

    /// <summary>
    /// Classifies a single triangle's footprint in the mesh's UV space — the same
    /// degeneracy rule as <see cref="Scan"/>, resolved for one triangle
    /// rather than counted over a slot.
    /// </summary>
    public Verdict MeasureTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || triangleIndex < 0)
        {
            return Verdict.Unknown;
        }

        if (!mesh.isReadable)
        {
            // GetTriangles / GetUVs throw on non-readable meshes — report the unknown,
            // never a fake verdict.
            return Verdict.Unknown;
        }

        var mt = TrisFor(mesh);
        if (mt == null)
        {
            return Verdict.Unknown;
        }
        if (!mt.uvPresent)
        {
            return Verdict.NoUvChannel;
        }

        int t = triangleIndex * 3;
        // triangleIndex counts triangles, not indices. Triangle 4 reads entries 12 to 14, so index
        // 14 must exist.
        if (t + 2 >= mt.triangles.Length)
        {
            return Verdict.Unknown;
        }

        int a = mt.triangles[t];
        int b = mt.triangles[t + 1];
        int c = mt.triangles[t + 2];

        int vertexCount = mt.uvs.Length;
        // Indices outside the UV array give Unknown here, while Scan counts the same case as
        // unmapped.
        if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
        {
            return Verdict.Unknown;
        }

        double area = UvArea(mt.uvs[a], mt.uvs[b], mt.uvs[c]);
        // The comparison is inclusive, so a triangle exactly at the threshold counts as mapped,
        // matching Scan's strict less-than for unmapped.
        return area >= uvAreaEpsilon ? Verdict.Mapped : Verdict.Collapsed;
    }

    /// <summary>
    /// The cached triangle + UV arrays for a mesh, plus the first triangle of each slot.
    /// Lets a caller rank several triangles without re-reading the mesh.
    ///
    /// <paramref name="slotFirstTri"/>: a slot with no triangles maps to the same start
    /// index as the next slot. Index <c>subMeshCount</c> holds the total triangle count.
    /// </summary>
    public bool TryGetMeshData(Mesh mesh, out int[] triangles, out Vector2[] uvs, out int[] slotFirstTri)
    {
        // The outputs are nulled first, so every false return leaves the caller with nulls.
        triangles = null;
        uvs = null;
        slotFirstTri = null;

        if (mesh == null || !mesh.isReadable)
        {
            return false;
        }

        var mt = TrisFor(mesh);
        if (mt == null || !mt.uvPresent)
        {
            return false;
        }

        // These arrays are the cached ones, shared with every caller and never copied, so a caller
        // must not modify them.
        triangles = mt.triangles;
        uvs = mt.uvs;
        slotFirstTri = mt.slotFirstTri;
        return true;
    }

    /// <summary>
    /// The mesh slot a triangle belongs to, or -1 when it cannot be resolved.
    /// </summary>
    public int SlotOfTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || !mesh.isReadable || triangleIndex < 0)
        {
            return -1;
        }

        var mt = TrisFor(mesh);
        if (mt == null || mt.slotFirstTri == null)
        {
            return -1;
        }

        // The last entry holds the total, so the loop stops one short. Empty slots have equal
        // bounds and never match.
        for (int slot = 0; slot + 1 < mt.slotFirstTri.Length; slot++)
        {
            if (triangleIndex >= mt.slotFirstTri[slot] && triangleIndex < mt.slotFirstTri[slot + 1])
            {
                return slot;
            }
        }

        // Reached for an index at or past the total triangle count.
        return -1;
    }

    public void ClearCache()
    {
        cache.Clear();
        cacheVertexCount.Clear();
        triCache.Clear();
    }

    /// <summary>
    /// Cached triangle + UV arrays for <paramref name="mesh"/>, with the first triangle
    /// of each slot. A recycled id is caught by the vertex-count guard, so a reimport
    /// cannot serve stale geometry.
    /// </summary>
    private MeshTris TrisFor(Mesh mesh)
    {
        var meshId = UnityIds.Of(mesh);
        // Only the vertex count is compared. An edit that keeps the count but changes triangles or
        // UVs still gets the cached arrays until ClearCache is called.
        if (triCache.TryGetValue(meshId, out var cached) && cached.vertexCount == mesh.vertexCount)
        {
            return cached;
        }

        var mt = new MeshTris();
        mt.vertexCount = mesh.vertexCount;
        mt.triangles = mesh.triangles;
        mt.uvs = mesh.uv;
        // UVs count as present only when there is one UV per vertex. Otherwise the per-triangle
        // lookups cannot be trusted.
        mt.uvPresent = mt.uvs != null && mt.uvs.Length == mesh.vertexCount && mt.uvs.Length > 0;

        int slots = mesh.subMeshCount;
        // One extra entry holds the total. Slots of 2, 0 and 5 triangles give [0, 2, 2, 7].
        mt.slotFirstTri = new int[slots + 1];
        int tri = 0;
        for (int s = 0; s < slots; s++)
        {
            mt.slotFirstTri[s] = tri;
            // Index count divided by 3. This assumes each slot is a triangle list.
            tri += mesh.GetTriangles(s).Length / 3;
        }
        mt.slotFirstTri[slots] = tri;

        triCache[meshId] = mt;
        return mt;
    }

    private class MeshTris
    {
        public int[] triangles;
        public Vector2[] uvs;
        public bool uvPresent;
        public int vertexCount;
        public int[] slotFirstTri;
    }

    public class Result
    {
        public bool uvPresent;
        public int mappedTriangles;
        public int unmappedTriangles;

        /// <summary>
        /// The mesh could not be read, so its real UV coverage is unmeasured —
        /// neither mapped nor unmapped.
        /// </summary>
        public bool unknown;

        /// <summary>
        /// Out-of-range and collapsed triangles both count as unmapped, so the total is every
        /// complete triangle in the slot.
        /// </summary>
        public int TotalTriangles => mappedTriangles + unmappedTriangles;

        public bool Paintable => uvPresent && mappedTriangles > 0;

        /// <summary>
        /// Needs at least one triangle, so an empty slot is neither paintable nor fully unmapped.
        /// </summary>
        public bool FullyUnmapped => uvPresent && TotalTriangles > 0 && mappedTriangles == 0;
    }

    /// <summary>
    /// A single triangle's footprint in its mesh's UV space — the same degeneracy rule
    /// as <see cref="Scan"/>, but for one triangle rather than a whole slot.
    /// </summary>
    public enum Verdict
    {
        /// <summary>The mesh could not be read, or the triangle is out of range.</summary>
        Unknown,
        /// <summary>The mesh has no usable UV channel at all — nothing to paint.</summary>
        NoUvChannel,
        /// <summary>The triangle collapses to a sliver in paint space — a UV island line.</summary>
        Collapsed,
        /// <summary>The triangle has real UV area — it gathers splats.</summary>
        Mapped,
    }

    /// <summary>
    /// The 2D cross product of the two edge vectors at vertex a, halved. Non-zero means
    /// the triangle has real UV area — the cross magnitude equals twice the triangle
    /// area — so a collapsed UV island gathers no splats even though its 3D footprint
    /// is large.
    /// </summary>
    private static double UvArea(Vector2 ua, Vector2 ub, Vector2 uc)
    {
        double abu = ub.x - ua.x;
        double abv = ub.y - ua.y;
        double acu = uc.x - ua.x;
        double acv = uc.y - ua.y;
        // Computed in double precision, so tiny UV islands near the 1e-12 threshold do not round
        // to zero the way they could in float. For (0,0), (1,0), (0,1) the result is 0.5.
        return 0.5 * System.Math.Abs(abu * acv - abv * acu);
    }

    private Result Scan(Mesh mesh, int slot)
    {
        var result = new Result();

        // Reads channel 0, the same channel mesh.uv returns, so Measure and MeasureTriangle agree
        // on UV presence.
        mesh.GetUVs(0, uvScratch);
        result.uvPresent = uvScratch.Count > 0 && uvScratch.Count == mesh.vertexCount;
        if (!result.uvPresent)
        {
            return result;
        }

        mesh.GetTriangles(triScratch, slot);

        int vertexCount = uvScratch.Count;
        // Stops at the last complete triple, so a trailing partial triangle is ignored.
        for (int t = 0; t + 2 < triScratch.Count; t += 3)
        {
            int a = triScratch[t];
            int b = triScratch[t + 1];
            int c = triScratch[t + 2];

            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
            {
                result.unmappedTriangles++;
                continue;
            }

            if (UvArea(uvScratch[a], uvScratch[b], uvScratch[c]) < uvAreaEpsilon)
            {
                result.unmappedTriangles++;
                continue;
            }

            result.mappedTriangles++;
        }

        return result;
    }
}
