/*
 * Builds a GameObject whose mesh is a regular dodecahedron centred on the origin, with flat
 * shading and a separate UV atlas cell for each of its twelve faces. Build creates the mesh once
 * and gives that same mesh to both the MeshFilter and the MeshCollider. For each face direction,
 * the mesh builder takes the five corners with the largest dot product along that direction. It
 * orders them around the direction with SortRingByAngle, then writes five unshared vertices and a
 * three-triangle fan for the face.
 */
using UnityEngine;

/// <summary>
/// Builds a runtime dodecahedron test object. Each of the twelve faces gets its own cell
/// in a 4x3 UV atlas.
/// </summary>
public static class DodecahedronMeshFactory
{
    /// <summary>
    /// The four columns times three rows give exactly twelve cells, one for each face, so the face
    /// index alone picks the cell.
    /// </summary>
    private const int AtlasCols = 4;
    private const int AtlasRows = 3;

    public static GameObject Build()
    {
        GameObject root = new GameObject("Dodecahedron");
        Mesh mesh = BuildDodecahedronMesh();

        MeshFilter meshFilter = root.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = mesh;

        MeshRenderer meshRenderer = root.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = QuadMeshFactory.BuildMaterial();

        MeshCollider meshCollider = root.AddComponent<MeshCollider>();
        meshCollider.sharedMesh = mesh;

        return root;
    }

    private static Mesh BuildDodecahedronMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "TestDodecahedron";

        Vector3[] corners = BuildCorners();
        Vector3[] faceDirections = BuildFaceDirections();

        // Each face has its own five vertices (12 × 5 = 60) so that it can carry a flat normal and
        // UVs in its own cell. Each pentagon becomes three triangles, so 12 × 3 = 36 triangles in
        // all.
        Vector3[] vertices = new Vector3[60];
        Vector3[] normals = new Vector3[60];
        Vector2[] uvs = new Vector2[60];
        int[] triangles = new int[36 * 3];

        int vertexCount = 0;
        int triangleCount = 0;
        for (int face = 0; face < faceDirections.Length; face++)
        {
            Vector3 normal = faceDirections[face].normalized;
            // The face corners must be found before the centroid and the angle sort, because both
            // need them.
            int[] ring = FiveClosest(corners, normal);

            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < 5; i++)
                centroid += corners[ring[i]];
            centroid /= 5f;

            SortRingByAngle(corners, ring, centroid, normal);

            float cellW = 1f / AtlasCols;
            float cellH = 1f / AtlasRows;
            // The column is face % 4 and the row is face / 4. For face 5 this is column 1, row 1,
            // giving a centre of (0.375, 0.5) and a radius of min(0.25, 0.333) × 0.45 = 0.1125,
            // which keeps the pentagon inside its cell.
            float centerU = (face % AtlasCols) * cellW + cellW * 0.5f;
            float centerV = (face / AtlasCols) * cellH + cellH * 0.5f;
            float radius = Mathf.Min(cellW, cellH) * 0.45f;

            for (int i = 0; i < 5; i++)
            {
                // Ring position i maps to pentagon point i in UV space, so the UV layout follows
                // the angular order from SortRingByAngle and not the true corner positions.
                vertices[vertexCount + i] = corners[ring[i]];
                normals[vertexCount + i] = normal;

                // Start with a vertex at the top, spaced 72 deg around.
                float theta = Mathf.PI * 0.5f + i * (2f * Mathf.PI / 5f);
                uvs[vertexCount + i] = new Vector2(
                    centerU + radius * Mathf.Cos(theta),
                    centerV + radius * Mathf.Sin(theta));
            }

            // This tests the sign of the first triangle's winding against the face normal. The
            // index order is then swapped when needed, so every face winds the same way relative
            // to its outward direction.
            bool wantsFrontFacing =
                Vector3.Dot(Vector3.Cross(
                    vertices[vertexCount + 1] - vertices[vertexCount],
                    vertices[vertexCount + 2] - vertices[vertexCount]), normal) > 0f;

            // This fans out from ring vertex 0 and emits (0,1,2), (0,2,3) and (0,3,4), which
            // covers the convex pentagon.
            for (int i = 1; i <= 3; i++)
            {
                int a = vertexCount;
                int b = vertexCount + i;
                int c = vertexCount + i + 1;

                if (wantsFrontFacing)
                {
                    triangles[triangleCount] = a;
                    triangles[triangleCount + 1] = b;
                    triangles[triangleCount + 2] = c;
                }
                else
                {
                    triangles[triangleCount] = a;
                    triangles[triangleCount + 1] = c;
                    triangles[triangleCount + 2] = b;
                }

                triangleCount += 3;
            }

            vertexCount += 5;
        }

        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        // Tangents are computed after the UVs and triangles have been assigned, because the
        // calculation reads both.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        return mesh;
    }

    private static Vector3[] BuildCorners()
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float invPhi = 1f / phi;
        float invPhiSq = phi;

        return new Vector3[]
        {
            // (+-1, +-1, +-1)
            new Vector3(-1f, -1f, -1f),
            new Vector3(-1f, -1f, 1f),
            new Vector3(-1f, 1f, -1f),
            new Vector3(-1f, 1f, 1f),
            new Vector3(1f, -1f, -1f),
            new Vector3(1f, -1f, 1f),
            new Vector3(1f, 1f, -1f),
            new Vector3(1f, 1f, 1f),
            // (0, +-1/phi, +-phi)
            new Vector3(0f, -invPhi, -invPhiSq),
            new Vector3(0f, -invPhi, invPhiSq),
            new Vector3(0f, invPhi, -invPhiSq),
            new Vector3(0f, invPhi, invPhiSq),
            // (+-1/phi, +-phi, 0)
            new Vector3(-invPhi, -invPhiSq, 0f),
            new Vector3(invPhi, -invPhiSq, 0f),
            new Vector3(-invPhi, invPhiSq, 0f),
            new Vector3(invPhi, invPhiSq, 0f),
            // (+-phi, 0, +-1/phi)
            new Vector3(-invPhiSq, 0f, -invPhi),
            new Vector3(invPhiSq, 0f, -invPhi),
            new Vector3(-invPhiSq, 0f, invPhi),
            new Vector3(invPhiSq, 0f, invPhi),
        };
    }

    /// <summary>
    /// Each of the twelve directions points at the centre of one face. The corners with the largest
    /// dot product along it are that face's five corners.
    /// </summary>
    private static Vector3[] BuildFaceDirections()
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;

        return new Vector3[]
        {
            new Vector3(0f, phi, 1f), new Vector3(0f, phi, -1f), new Vector3(0f, -phi, 1f), new Vector3(0f, -phi, -1f),
            new Vector3(1f, 0f, phi), new Vector3(1f, 0f, -phi), new Vector3(-1f, 0f, phi), new Vector3(-1f, 0f, -phi),
            new Vector3(phi, 1f, 0f), new Vector3(phi, -1f, 0f), new Vector3(-phi, 1f, 0f), new Vector3(-phi, -1f, 0f),
        };
    }

    // Returns the five indices of the five corner-vertices nearest to `dir`, sorted by descending dot product.
    private static int[] FiveClosest(Vector3[] corners, Vector3 dir)
    {
        int[] idx = new int[5];
        float[] dots = new float[5];
        for (int i = 0; i < 5; i++)
        {
            idx[i] = -1;
            dots[i] = float.NegativeInfinity;
        }

        // All twenty corners are scored, and the top five are kept in a list sorted by descending
        // dot product. Because the comparison is a strict '>', a corner that ties with an existing
        // entry goes below it.
        for (int i = 0; i < corners.Length; i++)
        {
            float d = Vector3.Dot(corners[i], dir);
            // Insert into pool maintained in descending order.
            for (int k = 0; k < 5; k++)
            {
                if (d > dots[k])
                {
                    // Entries from slot k onward are shifted down by one, which drops slot 4,
                    // before the new corner is written into slot k.
                    for (int j = 4; j > k; j--)
                    {
                        dots[j] = dots[j - 1];
                        idx[j] = idx[j - 1];
                    }
                    dots[k] = d;
                    idx[k] = i;
                    break;
                }
            }
        }

        return idx;
    }

    // Sort the five corner indices into a ring by their angle around `normal`.
    private static void SortRingByAngle(Vector3[] corners, int[] ring, Vector3 centroid, Vector3 normal)
    {
        Vector3 reference = corners[ring[0]] - centroid;
        // The reference vector is projected onto the face plane, so that the reference and the
        // tangent form an in-plane basis and the angles do not depend on the centroid's offset
        // along the normal.
        reference = (reference - normal * Vector3.Dot(reference, normal)).normalized;
        Vector3 tangent = Vector3.Cross(normal, reference);

        float[] angles = new float[ring.Length];
        for (int i = 0; i < ring.Length; i++)
        {
            Vector3 v = corners[ring[i]] - centroid;
            // Atan2 gives an angle in (-π, π] measured from the reference toward the tangent.
            // Ring[0] itself gets 0, so corners with negative angles end up ahead of it after the
            // sort.
            angles[i] = Mathf.Atan2(Vector3.Dot(v, tangent), Vector3.Dot(v, reference));
        }

        // Insertion sort over at most five elements.
        for (int i = 1; i < ring.Length; i++)
        {
            float key = angles[i];
            int keyIdx = ring[i];
            int j = i - 1;
            // Because the comparison is a strict '>', equal angles keep their input order. The
            // ring and angle arrays are moved together so that each index stays with its own
            // angle.
            while (j >= 0 && angles[j] > key)
            {
                angles[j + 1] = angles[j];
                ring[j + 1] = ring[j];
                j--;
            }
            angles[j + 1] = key;
            ring[j + 1] = keyIdx;
        }
    }
}
