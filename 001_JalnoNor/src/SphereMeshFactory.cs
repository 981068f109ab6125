using UnityEngine;

/// <summary>
/// Runtime factory for the Test Sphere starter object: a root with mesh + renderer +
/// a mesh collider using the same 48x24 lat-long mesh, so the brush can hit it.
/// </summary>
public static class SphereMeshFactory
{
    public const float Radius = 0.5f;
    public const int Stacks = 24;
    public const int Slices = 48;

    public static GameObject Build()
    {
        GameObject sphere = new GameObject("Sphere");
        Mesh mesh = BuildSphereMesh();

        MeshFilter mf = sphere.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        var mr = sphere.AddComponent<MeshRenderer>();
        // Uses the quad factory's material so both test objects share one look.
        mr.sharedMaterial = QuadMeshFactory.BuildMaterial();

        MeshCollider col = sphere.AddComponent<MeshCollider>();
        // The collider shares the render mesh, so brush hits land on the same surface that is
        // drawn.
        col.sharedMesh = mesh;

        return sphere;
    }

    // Lat-long UV sphere: 49x25 verts, 2304 tris (24x48 quads x2). UVs run over the full 49
    // columns (u = col/48) so the wrap seam has its own UV + normal pair.
    private static Mesh BuildSphereMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "TestSphere";
        // 1225 vertices would fit in 16-bit indices; 32-bit is set regardless.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        int cols = Slices + 1; // 49: duplicated seam column
        int rows = Stacks + 1;
        int vertCount = rows * cols;

        Vector3[] verts = new Vector3[vertCount];
        Vector3[] normals = new Vector3[vertCount];
        Vector2[] uv = new Vector2[vertCount];

        for (int i = 0; i < rows; i++)
        {
            // theta: 0 at north pole -> PI at south pole
            float theta = Mathf.PI * i / Stacks;
            float sinT = Mathf.Sin(theta);
            float cosT = Mathf.Cos(theta);

            for (int j = 0; j < cols; j++)
            {
                // phi: 0 at +x -> 2PI around the y axis ; wraps once around
                float phi = 2f * Mathf.PI * j / Slices;
                float sinP = Mathf.Sin(phi);
                float cosP = Mathf.Cos(phi);

                // Unit normal first, then scaled by the radius, so the vertex and its normal
                // always point the same way.
                Vector3 n = new Vector3(sinT * cosP, cosT, sinT * sinP);
                int idx = i * cols + j;
                verts[idx] = n * Radius;
                normals[idx] = n;
                // v grows from bottom (0) to top (1); i=0 is north pole
                uv[idx] = new Vector2((float)j / Slices, 1f - (float)i / Stacks);
            }
        }

        // 2304 triangles x 3 = 6912 indices
        int[] tris = new int[Stacks * Slices * 6];
        int triPos = 0;
        for (int i = 0; i < Stacks; i++)
        {
            for (int j = 0; j < Slices; j++)
            {
                int a = i * cols + j;
                int b = (i + 1) * cols + j;
                // c and d are the next column; because of the duplicated seam column, j+1 never
                // needs wrapping.
                int c = a + 1;
                int d = b + 1;
                // Two triangles per quad
                tris[triPos++] = a;
                tris[triPos++] = c;
                tris[triPos++] = b;
                tris[triPos++] = c;
                tris[triPos++] = d;
                tris[triPos++] = b;
            }
        }

        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = tris;
        // Tangents are computed after UVs and normals are set, because they are derived from both.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
