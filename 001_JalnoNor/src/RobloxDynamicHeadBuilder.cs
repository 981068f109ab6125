using System.Collections.Generic;
using UnityEngine;

/// Builds a static, paintable stand-in for the Roblox dynamic head, plus an optional slightly inflated cage shell.
///
/// THE HEAD SHAPES
/// The head is a surface of revolution: one vertical profile swung around the Y axis to form a closed shell. Profile
/// points are (radius as a fraction of the half-width, height as 0..1 up the head), bottom to top; a radius of 0 is a
/// single point rather than a flat top hole, which is what closes the ends.
///
/// The UVs run u around the head and v up it, so the whole 0..1 square wraps the shell. FaceUvRect() gives the region
/// of that square the face guide is drawn in.
public class RobloxDynamicHeadBuilder : MonoBehaviour
{
    /// <summary>
    /// Full extents of the head. Only half of x and z is used, as the radii of the lathe.
    /// </summary>
    public Vector3 headSize   = new Vector3(1.196f, 1.203f, 1.2f);
    public Vector3 headCenter = Vector3.zero;

    public string headName = "Dynamic Head";
    public string cageName = "Head Cage";

    /// Radial segments around the circumference.
    public int headRadialSegments = 28;

    /// Vertical profile of the head shell, (radius fraction, height fraction), bottom to top, radius 0 at both ends
    /// so the shell is closed.
    public Vector2[] headProfile = new Vector2[]
    {
        new Vector2(0f,     0f),
        new Vector2(0.62f,  0f),
        new Vector2(0.700f, 0.040f),
        new Vector2(0.930f, 0.110f),
        new Vector2(0.990f, 0.180f),
        new Vector2(1f,     0.250f),
        new Vector2(1f,     0.500f),
        new Vector2(1f,     0.750f),
        new Vector2(0.990f, 0.820f),
        new Vector2(0.930f, 0.890f),
        new Vector2(0.700f, 0.960f),
        new Vector2(0.62f,  1f),
        new Vector2(0f,     1f),
    };

    /// Puts the head mesh's u seam at -Z rather than +Z.
    public bool faceSeamAtBack = true;

    // Outward offset of the cage shell; 0 or less means no cage.
    public float cageInflate = 0.017f;

    /// Builds the head and returns its root object. The caller loads it into the editor.
    public GameObject BuildHead()
    {
        // The mesh sits on a child at identity under this root, so moving the root never changes
        // the mesh coordinates.
        GameObject rig = new GameObject(headName);
        Material material = QuadMeshFactory.BuildMaterial();
        Mesh headMesh = BuildHeadMesh();

        GameObject renderer = new GameObject(headName);
        renderer.transform.SetParent(rig.transform, false);
        renderer.transform.localPosition = Vector3.zero;
        renderer.transform.localRotation = Quaternion.identity;
        renderer.transform.localScale = Vector3.one;

        // The head gets its own copy of the material, so painting it never touches the shared one.
        var meshFilter = renderer.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = headMesh;
        var meshRenderer = renderer.AddComponent<MeshRenderer>();
        Material headMaterial = new Material(material);
        headMaterial.name = headName;
        meshRenderer.sharedMaterial = headMaterial;

        // The collider shares the render mesh, so hits line up with the painted surface.
        var collider = renderer.AddComponent<MeshCollider>();
        collider.sharedMesh = headMesh;

        return rig;
    }

    /// <summary>
    /// The head is the uninflated lathe with the face centred. The cage is the same profile pushed
    /// outward.
    /// </summary>
    public Mesh BuildHeadMesh() => BuildLathe(headName, headSize, 0f, true);

    /// Null when cageInflate is not positive.
    public Mesh BuildCageMesh() =>
        cageInflate > 0f ? BuildLathe(cageName, headSize, cageInflate, false) : null;

    /// Surface of revolution around Y. With centerFace (and faceSeamAtBack) the u seam sits at -Z.
    public Mesh BuildLathe(string name, Vector3 size, float inflate, bool centerFace)
    {
        var mesh = new Mesh { name = name };

        // Fewer than three segments cannot enclose the axis, so the count is clamped to at least
        // 3.
        int n = Mathf.Max(3, headRadialSegments);
        Vector2[] profile = headProfile;
        // The fallback profile is an open tube of radius 0.5 with no caps, because neither end has
        // radius 0.
        if (profile == null || profile.Length < 2)
            profile = new Vector2[] { new Vector2(0.5f, 0f), new Vector2(0.5f, 1f) };

        int rings = profile.Length;
        // One extra column duplicates the seam. For example, 28 segments and 13 rings give 29 × 13
        // = 377 vertices.
        int cols  = n + 1;
        var vertices = new Vector3[rings * cols];
        var uvs      = new Vector2[rings * cols];
        var tris     = new List<int>((rings - 1) * n * 6);

        float halfW = size.x * 0.5f;
        float halfD = size.z * 0.5f;
        // A seam of 0.5 shifts the angle by half a turn. u = 0 then lands at -Z and u = 0.5 at +Z,
        // which puts the face in the middle of the texture.
        float seam  = centerFace && faceSeamAtBack ? 0.5f : 0f;

        for (int ring = 0; ring < rings; ring++)
        {
            Vector2 p = profile[ring];
            float r = p.x;

            for (int i = 0; i < cols; i++)
            {
                // The last column repeats the first, so the u seam gets its own vertices.
                float u = (float)i / n;
                float angle = (u - seam) * Mathf.PI * 2f;
                float sin = Mathf.Sin(angle);
                float cos = Mathf.Cos(angle);

                float rx = sin * r * halfW;
                float rz = cos * r * halfD;
                // Height runs from -size.y/2 to +size.y/2 around headCenter.
                float y = (p.y - 0.5f) * size.y;

                if (inflate != 0f)
                {
                    // Push straight out from the axis, and up or down in proportion to the distance from mid-height.
                    // A pole stays on the axis, so the cage stays closed at both ends.
                    float len = Mathf.Sqrt(sin * sin + cos * cos);
                    if (len > 1e-5f && r > 0f) { rx += sin / len * inflate; rz += cos / len * inflate; }
                    // The vertical push is largest at the ends and zero at mid-height. For
                    // example, p.y = 1 rises by the full inflate and p.y = 0.75 by half of it.
                    y += Mathf.Sign((p.y  - 0.5f)) * inflate * Mathf.Abs(p.y - 0.5f) * 2f;
                }

                int v = ring * cols + i;
                vertices[v] = headCenter + new Vector3(rx, y, rz);
                uvs[v]      = new Vector2(u, p.y);
            }
        }

        for (int ring = 0; ring < rings - 1; ring++)
        {
            for (int i = 0; i < n; i++)
            {
                int a = ring * cols + i;
                int b = ring * cols + i + 1;
                int c = (ring + 1) * cols + i;
                int d = (ring + 1) * cols + i + 1;

                // A degenerate (pole) ring contributes nothing here - skip it rather than emit zero-area triangles.
                bool polesBelow = profile[ring].x      <= 0f;
                bool polesAbove = profile[ring + 1].x  <= 0f;

                // When the lower ring is a pole, a and b are the same point. Only the a-d-c
                // triangle is kept there, and the mirror case applies at the top pole.
                if (!polesBelow) { tris.Add(a); tris.Add(b); tris.Add(d); }
                if (!polesAbove) { tris.Add(a); tris.Add(d); tris.Add(c); }
            }
        }

        mesh.vertices  = vertices;
        mesh.uv        = uvs;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// With the seam at the back, u 0.25 to 0.75 is the front half of the head. v 0.45 to 0.72 is a
    /// band just above mid-height.
    /// </summary>
    public Rect FaceUvRect() => new Rect(0.25f, 0.45f, 0.5f, 0.27f);
}
