/*
 * Builds a preview of the jar's label as an open strip covering only the label's arc, not a closed
 * cylinder. Build clears any earlier preview, converts millimetres to metres and creates a mesh,
 * an unlit transparent material and a GameObject. Clear destroys all three, and OnDestroy calls
 * Clear. The label texture is only referenced by the material, so Clear leaves it alone.
 */
using UnityEngine;

/// <summary>
/// The 3D preview of the jar: a cylinder of the jar's size (metres, one unit per metre) with the
/// label strip wrapped over the arc it covers, centred on the side facing the camera (-Z).
/// </summary>
public class HeadJarCylinder : MonoBehaviour
{
    [Tooltip("Segments round the full circle.")]
    public int segments = 96;
    [Tooltip("Where the preview stands.")]
    public Vector3 position = Vector3.zero;

    /// <summary>The preview object while one is shown.</summary>
    public GameObject previewObject;

    private Mesh mesh;
    private Material material;

    public void Build(HeadJarSpec jar, Texture2D label)
    {
        // Clearing first means calling Build again replaces the old mesh, material and object
        // instead of leaking them.
        Clear();
        if (jar == null) return;
        float r = jar.RadiusMm / 1000f, hgt = jar.usableHeightMm / 1000f;
        float arc = jar.labelArcDegrees * Mathf.Deg2Rad;
        // The segment count scales with the arc's share of the full circle and never drops below
        // 8, e.g. 96 segments and a 120° arc give 32.
        int n = Mathf.Max(8, Mathf.RoundToInt(segments * jar.labelArcDegrees / 360f));
        Vector3[] v = new Vector3[(n + 1) * 2];
        Vector3[] nr = new Vector3[v.Length];
        Vector2[] uv = new Vector2[v.Length];
        int[] tris = new int[n * 6];
        for (int i = 0; i <= n; i++)
        {
            float u = i / (float)n;
            // The angle t runs from -arc/2 to +arc/2, so u = 0.5 lands at t = 0, where dir is (0,
            // 0, -1).
            float t = (u - 0.5f) * arc;
            Vector3 dir = new Vector3(Mathf.Sin(t), 0f, -Mathf.Cos(t));
            v[i * 2] = dir * r + Vector3.down * hgt * 0.5f;
            v[i * 2 + 1] = dir * r + Vector3.up * hgt * 0.5f;
            nr[i * 2] = nr[i * 2 + 1] = dir;
            uv[i * 2] = new Vector2(u, 0f);
            uv[i * 2 + 1] = new Vector2(u, 1f);
            if (i == n) continue;
            int b = i * 6, k = i * 2;
            // These two triangles join the bottom and top vertices of column i to those of column
            // i + 1, making one quad per segment.
            tris[b] = k; tris[b + 1] = k + 1; tris[b + 2] = k + 3;
            tris[b + 3] = k; tris[b + 4] = k + 3; tris[b + 5] = k + 2;
        }
        mesh = new Mesh();
        mesh.name = "HeadJarPreview";
        mesh.vertices = v;
        mesh.normals = nr;
        mesh.uv = uv;
        mesh.triangles = tris;
        mesh.RecalculateBounds();

        previewObject = new GameObject("Head Jar Preview");
        previewObject.transform.position = position;
        previewObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        material = new Material(Shader.Find("Unlit/Transparent"));
        material.mainTexture = label;
        previewObject.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    public void Clear()
    {
        if (previewObject != null) Destroy(previewObject);
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        previewObject = null;
        mesh = null;
        material = null;
    }

    private void OnDestroy()
    {
        Clear();
    }
}
