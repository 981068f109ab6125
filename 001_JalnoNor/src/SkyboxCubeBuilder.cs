using UnityEngine;
using JalnoNor.AssetForge;
using JalnoNor.Skybox;

/// <summary>
/// Builds a skybox as six inward-facing quads under one object, each quad
/// named after its cube face and given its own sky surface material.
///
/// The faces come from AssetForge.MeshBuild. Validate checks that they are
/// what the skybox pipeline relies on and can be run once on start.
/// </summary>
public class SkyboxCubeBuilder : MonoBehaviour
{
    [Tooltip("Edge length of the cube, in world units.")]
    public float size = 10f;

    [Tooltip("Name given to the parent object.")]
    public string cubeName = "Skybox";

    [Tooltip("Run Validate once on start.")]
    public bool runValidateOnStart;

    public Mesh[] lastFaceMeshes;

    private void Start()
    {
        if (runValidateOnStart) Validate();
    }

    /// <summary>
    /// Builds the cube under a new object and returns it. Caller owns the
    /// result; meshes are left as sharedMesh.
    /// </summary>
    public GameObject BuildCube()
    {
        // Every face's material is built from this one base texture, so all six start from the
        // same sheet.
        Texture2D baseTexture = QuadMeshFactory.BuildBaseTexture(2048);
        GameObject parent = new GameObject(cubeName);
        // Kept in a public field so the meshes handed to the filters and colliders stay reachable
        // after the build; the next build replaces the array.
        lastFaceMeshes = MeshBuild.MakeInwardCube(size);

        for (int i = 0; i < lastFaceMeshes.Length; i++)
        {
            // The loop index doubles as the CubeFace value, so face i of the mesh array must match
            // CubeFace i for the names to line up.
            string faceName = ((CubeFace)i).ToString();

            GameObject face = new GameObject(faceName);
            face.transform.SetParent(parent.transform, false);

            MeshFilter filter = face.AddComponent<MeshFilter>();
            filter.sharedMesh = lastFaceMeshes[i];

            MeshRenderer renderer = face.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = SkySurfaceMaterial.Build(faceName, baseTexture);

            // The collider shares the inward mesh rather than a copy.
            face.AddComponent<MeshCollider>().sharedMesh = lastFaceMeshes[i];
            face.AddComponent<SkySurfacePart>();
        }

        return parent;
    }

    /// <summary>
    /// Checks what the skybox pipeline relies on: six inward quads in
    /// CubeFace order named after their faces, every normal pointing at the
    /// cube centre, UVs on the corners of the sheet, triangles wound inward,
    /// and the shared edge table. Logs a single PASS line or the first failure.
    /// </summary>
    public bool Validate()
    {
        string failure = null;

        // Validate builds a fresh set instead of reading lastFaceMeshes, so it works before
        // BuildCube has ever run.
        Mesh[] faces = MeshBuild.MakeInwardCube(size);
        if (faces.Length != 6)
            failure = "expected 6 faces, got " + faces.Length;

        float half = size * 0.5f;
        // Faces are built in single precision, so every vertex lands near the
        // plane but not on it.
        float eps = size * 0.0001f + 0.0001f;

        // Checking failure in the loop condition stops at the first fault, and the face count
        // check above keeps i from running past a short array.
        for (int i = 0; failure == null && i < 6; i++)
        {
            CubeFace face = (CubeFace)i;
            Mesh mesh = faces[i];

            if (mesh.name != face.ToString())
            {
                failure = "face " + i + " named '" + mesh.name +
                          "', expected '" + face + "'";
                break;
            }

            Vector3 n, u, v;
            MeshBuild.FaceBasis(face, out n, out u, out v);
            Vector3 inward = -n;

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            int[] tris = mesh.triangles;

            for (int j = 0; failure == null && j < vertices.Length; j++)
            {
                // Must sit on its own plane.
                if (Mathf.Abs(Vector3.Dot(vertices[j], n) - half) > eps)
                {
                    failure = face + " vertex " + j + " off its face plane";
                    break;
                }
                // Inward normals are what turn a cube of quads into a skybox.
                if (Vector3.Dot(normals[j], inward) < 0.999f)
                {
                    failure = face + " normal " + j + " not inward";
                    break;
                }
                // Every UV must sit on a corner of the 0..1 canvas.
                if ((Mathf.Abs(uvs[j].x) > eps && Mathf.Abs(uvs[j].x - 1f) > eps) ||
                    (Mathf.Abs(uvs[j].y) > eps && Mathf.Abs(uvs[j].y - 1f) > eps))
                {
                    failure = face + " UV " + j + " not on the 0..1 canvas corners";
                    break;
                }
            }

            // The t + 2 bound skips a trailing partial triple instead of reading past the array.
            for (int t = 0; failure == null && t + 2 < tris.Length; t += 3)
            {
                Vector3 a = vertices[tris[t]];
                Vector3 b = vertices[tris[t + 1]];
                Vector3 c = vertices[tris[t + 2]];
                // The cross product of the two edges must point inward; a zero-area triangle also
                // fails because the test is <= 0.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), inward) <= 0f)
                {
                    failure = face + " triangle " + (t / 3) + " wound outward";
                    break;
                }
            }
        }

        // The edge table is only checked once every face has passed.
        if (failure == null && !CubeEdges.VerifyTable(size, out string edgeFail))
            failure = "edge table: " + edgeFail;

        if (failure == null)
        {
            Debug.Log("[SkyboxCubeBuilder] Validate PASS " +
                      "(6 faces, normals inward, UVs 0..1, 12 edges x2)");
            return true;
        }

        Debug.LogWarning("[SkyboxCubeBuilder] Validate FAIL: " + failure);
        return false;
    }
}
