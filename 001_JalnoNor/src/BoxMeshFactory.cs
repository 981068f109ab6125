/*
 * Creates a test cube GameObject whose mesh is shared by its renderer and its collider. Build
 * wraps the mesh from BuildBoxMesh in filter, renderer and collider components. BuildBoxMesh calls
 * AddFace once per face, and each call writes its own slice of the vertex, normal, UV and index
 * arrays. Tangents and bounds are computed only after all six faces are in the arrays.
 */
using UnityEngine;

/// <summary>
/// Builds a one-unit cube as a paintable test Box: 24 vertices (4 per face, for
/// flat per-face normals), one sub-mesh, and UVs laid out as a 3x2 atlas.
/// </summary>
public static class BoxMeshFactory
{
    public const float BoxSize = 1f;

    public static GameObject Build()
    {
        var root = new GameObject("Box");

        Mesh mesh = BuildBoxMesh();

        var mf = root.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        var mr = root.AddComponent<MeshRenderer>();
        mr.sharedMaterial = QuadMeshFactory.BuildMaterial();

        // The collider reuses the render mesh, so ray casts against it hit exactly the painted
        // surface.
        var mc = root.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;

        return root;
    }

    static Mesh BuildBoxMesh()
    {
        var mesh = new Mesh { name = "TestBox" };
        var verts = new Vector3[24];
        var normals = new Vector3[24];
        var uvs = new Vector2[24];
        var tris = new int[36];

        Vector3 right = Vector3.right;
        Vector3 up = Vector3.up;
        Vector3 forward = Vector3.forward;
        float half = BoxSize * 0.5f;

        // Each call passes the face centre plus the in-plane right and up axes, and those axes fix
        // both the outward normal and the UV orientation.
        AddFace(verts, normals, uvs, tris, 0, right * half, forward, up);
        AddFace(verts, normals, uvs, tris, 1, -right * half, -forward, up);
        AddFace(verts, normals, uvs, tris, 2, up * half, right, forward);
        AddFace(verts, normals, uvs, tris, 3, -up * half, -right, forward);
        AddFace(verts, normals, uvs, tris, 4, forward * half, -right, up);
        AddFace(verts, normals, uvs, tris, 5, -forward * half, right, up);

        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris;
        // RecalculateTangents needs the UVs, normals and triangles, so it must run after they are
        // assigned.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        return mesh;
    }

    static void AddFace(Vector3[] verts, Vector3[] normals, Vector2[] uvs, int[] tris,
                         int faceIndex, Vector3 center, Vector3 right, Vector3 up)
    {
        float half = BoxSize * 0.5f;
        // Negating the cross product gives an outward normal; for face 0, Cross(forward, up) =
        // (-1,0,0), negated to +x, matching its centre.
        Vector3 faceNormal = -Vector3.Cross(right, up);

        int baseIndex = faceIndex * 4;

        verts[baseIndex + 0] = center - right * half - up * half;
        verts[baseIndex + 1] = center + right * half - up * half;
        verts[baseIndex + 2] = center + right * half + up * half;
        verts[baseIndex + 3] = center - right * half + up * half;

        normals[baseIndex + 0] = faceNormal;
        normals[baseIndex + 1] = faceNormal;
        normals[baseIndex + 2] = faceNormal;
        normals[baseIndex + 3] = faceNormal;

        // 3x2 atlas layout: one cell per face.
        float u0 = (faceIndex % 3) * (1f / 3f);
        // Integer division puts faces 0-2 in the bottom row and 3-5 in the top row; face 4 gets u0
        // = 1/3, v0 = 0.5.
        float v0 = (faceIndex / 3) * 0.5f;
        uvs[baseIndex + 0] = new Vector2(u0, v0);
        uvs[baseIndex + 1] = new Vector2(u0 + 1f / 3f, v0);
        uvs[baseIndex + 2] = new Vector2(u0 + 1f / 3f, v0 + 0.5f);
        uvs[baseIndex + 3] = new Vector2(u0, v0 + 0.5f);

        int ti = faceIndex * 6;
        // Both triangles share the 0-2 diagonal and are wound clockwise seen from outside, which
        // Unity renders as front-facing.
        tris[ti + 0] = baseIndex + 0;
        tris[ti + 1] = baseIndex + 2;
        tris[ti + 2] = baseIndex + 1;
        tris[ti + 3] = baseIndex + 0;
        tris[ti + 4] = baseIndex + 3;
        tris[ti + 5] = baseIndex + 2;
    }
}
