using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The polygon sizes an imported mesh had before triangulation, per submesh, in the order the
/// mesh's triangles were emitted (a polygon of n corners became n - 2 consecutive triangles).
/// Rides on the mesh's GameObject so OBJ export can write quads and n-gons back.
/// </summary>
public class SourcePolygons : MonoBehaviour
{
    /// <summary>The mesh the sizes describe; a rebuilt mesh no longer matches.</summary>
    public Mesh mesh;

    private List<int[]> sizes = new List<int[]>();

    /// <summary>All polygons recorded, triangles included.</summary>
    public int faceCount { get; private set; }

    /// <summary>Polygons with more than three corners.</summary>
    public int polygonFaceCount { get; private set; }

    /// <summary>
    /// Records faceSizes (one array per submesh) on go for mesh. Returns null (and records
    /// nothing) when every face is a triangle or the sizes do not fit the mesh's submeshes.
    /// </summary>
    public static SourcePolygons Attach(GameObject go, Mesh mesh, List<int[]> faceSizes)
    {
        if (go == null || mesh == null || faceSizes == null || faceSizes.Count != mesh.subMeshCount) return null;
        int faces = 0, polygons = 0;
        for (int s = 0; s < faceSizes.Count; s++)
        {
            int[] sub = faceSizes[s] ?? new int[0];
            if (!Fits(sub, mesh.GetTriangles(s).Length)) return null;
            faces += sub.Length;
            foreach (int n in sub) if (n > 3) polygons++;
        }
        if (polygons == 0) return null;
        SourcePolygons record = go.GetComponent<SourcePolygons>();
        if (record == null) record = go.AddComponent<SourcePolygons>();
        record.mesh = mesh;
        record.sizes = new List<int[]>(faceSizes);
        record.faceCount = faces;
        record.polygonFaceCount = polygons;
        return record;
    }

    /// <summary>Every record under root (root included); empty when root is null.</summary>
    public static List<SourcePolygons> Under(GameObject root)
    {
        return root != null ? new List<SourcePolygons>(root.GetComponentsInChildren<SourcePolygons>(true)) : new List<SourcePolygons>();
    }

    /// <summary>The record for mesh whose sizes still fit submesh, or null.</summary>
    public static SourcePolygons For(List<SourcePolygons> records, Mesh mesh, int submesh)
    {
        if (records == null || mesh == null) return null;
        foreach (SourcePolygons r in records)
        {
            if (r != null && r.mesh == mesh && r.SizesFor(submesh) != null) return r;
        }
        return null;
    }

    /// <summary>Sizes for the mesh under root, or null when none are recorded.</summary>
    public static int[] SizesUnder(GameObject root, Mesh mesh, int submesh)
    {
        SourcePolygons r = For(Under(root), mesh, submesh);
        return r != null ? r.SizesFor(submesh) : null;
    }

    /// <summary>
    /// Appends the submesh's recorded sizes to sizes (setting hasSource), or one 3 per triangle
    /// when there is no matching record, so merged meshes keep a size list aligned to their triangles.
    /// </summary>
    public static void AppendSizes(List<SourcePolygons> records, Mesh mesh, int submesh, int triangleIndexCount, List<int> sizes, ref bool hasSource)
    {
        SourcePolygons r = For(records, mesh, submesh);
        int[] own = r != null ? r.SizesFor(submesh) : null;
        if (own != null && Fits(own, triangleIndexCount))
        {
            sizes.AddRange(own);
            hasSource = true;
            return;
        }
        for (int i = 0; i < triangleIndexCount / 3; i++) sizes.Add(3);
    }

    /// <summary>The sizes of submesh, or null when they no longer fit its triangles.</summary>
    public int[] SizesFor(int submesh)
    {
        if (mesh == null || submesh < 0 || submesh >= sizes.Count || submesh >= mesh.subMeshCount) return null;
        return Fits(sizes[submesh], mesh.GetTriangles(submesh).Length) ? sizes[submesh] : null;
    }

    private static bool Fits(int[] faceSizes, int triangleIndexCount)
    {
        int triangles = 0;
        foreach (int n in faceSizes)
        {
            if (n < 3) return false;
            triangles += n - 2;
        }
        return triangles * 3 == triangleIndexCount;
    }
}
