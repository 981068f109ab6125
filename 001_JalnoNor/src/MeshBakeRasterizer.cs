using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Rasterizes a low-poly mesh's UV layout — the scaffolding a baked normal map is
/// built from.
///
/// For every occupied texel of a resolution×resolution map this records:
///
///   * the world-space position on the low-poly surface
///   * the world-space SHADING NORMAL interpolated across that point
///   * the world-space tangent and its handedness
///
/// The bake then asks, for each position/normal pair, where the high-poly surface
/// is along that normal, and encodes the difference.
/// </summary>
public class MeshBakeRasterizer : MonoBehaviour
{
    /// <summary>
    /// Optional per-vertex NORMAL overrides, parallel to the mesh's vertex array. Null, or a
    /// length that does not match the vertex count, means use the mesh's own normals.
    /// </summary>
    public Vector3[] overrideNormals;
    /// <summary>
    /// Optional per-vertex SCALAR, parallel to the mesh's vertex array, interpolated per texel
    /// into texelScalar. Null, or a length that does not match the vertex count, means no
    /// scalar output.
    /// </summary>
    public float[] overrideVertexScalar;

    /// <summary>World position per texel (resolution*resolution), in texel-index order.</summary>
    public Vector3[] texelWorldPos;
    /// <summary>World-space interpolated normal per texel.</summary>
    public Vector3[] texelWorldNormal;
    /// <summary>World-space interpolated tangent per texel — the bitangent is reconstructed as cross(normal,tangent)*sign.</summary>
    public Vector3[] texelWorldTangent;
    /// <summary>+1/-1 handedness per texel, folding in any mirrored transform and the mesh's own tangent w.</summary>
    public float[] texelTangentSign;
    /// <summary>
    /// These per-texel arrays are reallocated on every Rasterize, so a caller holding an older
    /// reference keeps the previous pass's data.
    /// </summary>
    public Vector2[] texelUV;
    public bool[] texelMapped;
    public float[] texelScalar;     // optional, null when no scalar source

    public int resolution = 1024;

    /// <summary>
    /// Rasterize the UV layout of 'mesh'.
    ///
    /// 'meshTransform' maps the mesh into world space. Taking it explicitly, rather
    /// than reading transform.localToWorldMatrix internally, is what lets the bake
    /// mesh have a DIFFERENT transform from the low-poly it was built from.
    /// </summary>
    public bool Rasterize(Mesh mesh, Transform meshTransform)
        => Rasterize(mesh, meshTransform, -1);

    /// <summary>
    /// Rasterize the UV layout of ONE submesh, leaving every other texel unmapped.
    ///
    /// 'onlySubmesh' < 0 rasterizes every submesh.
    /// </summary>
    public bool Rasterize(Mesh mesh, Transform meshTransform, int onlySubmesh)
    {
        if (mesh == null || meshTransform == null)
        {
            Debug.LogError("[MeshBakeRasterizer] Null mesh or transform.");
            return false;
        }
        if (mesh.uv == null || mesh.uv.Length == 0)
        {
            Debug.LogError("[MeshBakeRasterizer] Mesh has no UV coordinates.");
            return false;
        }

        // Normals: baking reads shading normals per texel, so a mesh without them
        // must be recalculated BEFORE we copy them.
        if (mesh.normals == null || mesh.normals.Length == 0)
            mesh.RecalculateNormals();

        // Tangents are needed for the tangent-space encoding: T, B and N must all
        // come from the SAME interpolated frame the shader will build, or the map
        // decodes against a mismatched basis.
        bool hasTangents = mesh.tangents != null && mesh.tangents.Length == mesh.vertexCount;
        if (!hasTangents)
        {
            mesh.RecalculateTangents();
            // The check runs again because RecalculateTangents can still leave no usable tangents.
            // The fallback is then +X with sign +1.
            hasTangents = mesh.tangents != null && mesh.tangents.Length == mesh.vertexCount;
        }

        // Texel index is y × resolution + x. For example, at 1024 the texel (3, 2) is at index
        // 2051.
        int total = resolution * resolution;
        texelWorldPos = new Vector3[total];
        texelWorldNormal = new Vector3[total];
        texelWorldTangent = new Vector3[total];
        texelTangentSign = new float[total];
        texelUV = new Vector2[total];
        texelMapped = new bool[total];
        bool carry = overrideVertexScalar != null && overrideVertexScalar.Length == mesh.vertexCount;
        texelScalar = carry ? new float[total] : null;

        // Positions are in mesh space and are only interpolated here; they are converted to world
        // space per texel with TransformPoint.
        Vector3[] srcVerts = mesh.vertices; 

        // Override normals are used only when they match the vertex count.
        bool oneNormal = overrideNormals != null && overrideNormals.Length == mesh.vertexCount;
        Vector3[] srcNormals = oneNormal ? overrideNormals : mesh.normals;
        Vector4[] srcTangents = mesh.tangents;
        Vector2[] srcUV = mesh.uv;

        // Rasterize each submesh's triangles. Submeshes in an atlas can overlap in UV
        // space only by accident, so a plain "last write wins" is correct here.
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            // ONE submesh only: the other submeshes are left unmapped for this pass.
            if (onlySubmesh >= 0 && s != onlySubmesh) continue;

            int[] tris = mesh.GetTriangles(s);
            for (int t = 0; t < tris.Length / 3; t++)
            {
                int i0 = tris[t * 3 + 0];
                int i1 = tris[t * 3 + 1];
                int i2 = tris[t * 3 + 2];

                Vector2 uv0 = srcUV[i0], uv1 = srcUV[i1], uv2 = srcUV[i2];

                // UV -> pixel space
                Vector2 p0 = new Vector2(uv0.x * resolution, uv0.y * resolution);
                Vector2 p1 = new Vector2(uv1.x * resolution, uv1.y * resolution);
                Vector2 p2 = new Vector2(uv2.x * resolution, uv2.y * resolution);

                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
                // Ceil can reach resolution on a UV of exactly 1, so the box is clamped to
                // resolution - 1. UVs outside 0 to 1 are clipped, not wrapped.
                int maxX = Mathf.Min(resolution - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
                int maxY = Mathf.Min(resolution - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Sample the texel centre, not its corner, so the UV mapping matches rasterization.
                        Vector2 pp = new Vector2(x + 0.5f, y + 0.5f);
                        Vector3 w = Barycentric(pp, p0, p1, p2);

                        // Inside the triangle only. Texels the layout doesn't touch
                        // keep texelMapped=false.
                        if (w.x < 0f || w.y < 0f || w.z < 0f) continue;

                        int idx = y * resolution + x;

                        Vector3 worldPos = srcVerts[i0] * w.x + srcVerts[i1] * w.y + srcVerts[i2] * w.z;
                        Vector3 worldNormal = srcNormals[i0] * w.x + srcNormals[i1] * w.y + srcNormals[i2] * w.z;

                        texelWorldPos[idx] = meshTransform.TransformPoint(worldPos);

                        // The INPUT normal arrives in mesh space, so it must go through
                        // meshTransform too.
                        Vector3 worldN = meshTransform.worldToLocalMatrix.transpose.MultiplyVector(worldNormal).normalized;

                        // The bitangent is deliberately NEVER stored — it is redundant (cross(N,T)*sign).
                        Vector3 modelTangent = Vector3.right;
                        float sign = 1f;
                        if (hasTangents)
                        {
                            Vector4 tg = srcTangents[i0] * w.x + srcTangents[i1] * w.y + srcTangents[i2] * w.z;
                            modelTangent = new Vector3(tg.x, tg.y, tg.z).normalized;
                            // A zero w counts as +1 handedness.
                            sign = tg.w < 0f ? -1f : 1f;
                        }
                        texelWorldNormal[idx] = worldN;
                        texelWorldTangent[idx] = meshTransform.TransformVector(modelTangent).normalized;
                        // A mirrored transform (negative scale determinant) flips the tangent frame's handedness, so the bake must fold that sign in
                        // or a mirrored mesh's normal map comes out with its green channel inverted — see TransformHandedness.
                        texelTangentSign[idx] = sign * TransformHandedness(meshTransform);
                        texelUV[idx] = uv0 * w.x + uv1 * w.y + uv2 * w.z;
                        texelMapped[idx] = true;

                        if (carry) texelScalar[idx] = overrideVertexScalar[i0] * w.x + overrideVertexScalar[i1] * w.y + overrideVertexScalar[i2] * w.z;
                    }
                }
            }
        }

        Debug.Log("[MeshBakeRasterizer] Rasterized " + MappedTexelCount()
            + " / " + total + " texels at " + resolution + "px.");
        return true;
    }

    /// <summary>
    /// Reflection determinant of a transform: -1 when its lossy scale is mirrored (an odd number of negative components), +1 otherwise.
    ///
    /// This is the sign a tangent SPACE's handedness picks up when the transform mirrors, and it must be
    /// folded into the per-texel tangent sign or a MIRRORED MESH's normal map comes out with its green
    /// channel inverted. lossyScale is already world scale including every parent, so any mirrored
    /// ancestor counts too.
    /// </summary>
    public static float TransformHandedness(Transform t)
    {
        if (t == null) return 1f;
        Vector3 s = t.lossyScale;
        // The signs cancel in pairs: a scale of (-1, -1, 1) has a positive product and is not
        // mirrored.
        return (s.x * s.y * s.z < 0f) ? -1f : 1f;
    }

    /// <summary>
    /// Find a bakeable mesh on a model: the first active MeshFilter with one, otherwise
    /// the first SkinnedMeshRenderer with one (snapshotted).
    /// </summary>
    public bool FindBakeMesh(GameObject model, out Mesh mesh, out Transform meshTransform)
    {
        mesh = null;
        meshTransform = null;
        if (model == null) return false;

        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            // Inactive MeshFilters are skipped, but skinned renderers below are accepted even when
            // inactive.
            if (!mf.gameObject.activeInHierarchy) continue;
            if (!IsBakeableMesh(mf.sharedMesh)) continue;
            mesh = mf.sharedMesh;
            meshTransform = mf.transform;
            return true;
        }
        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!IsBakeableMesh(smr.sharedMesh)) continue;
            // SkinnedMeshSnapshot, not the bare shared mesh, so the posed shape is baked.
            mesh = SkinnedMeshSnapshot.MeshFor(smr);
            meshTransform = smr.transform;
            return mesh != null;
        }
        return false;
    }

    public static bool IsBakeableMesh(Mesh mesh)
    {
        if (mesh == null) return false;
        // The check also needs at least one triangle-topology submesh, since lines and points have
        // no area to rasterize.
        if (!mesh.HasVertexAttribute(VertexAttribute.TexCoord0)) return false;
        return MeshHasTriangles(mesh);
    }

    public static bool MeshHasTriangles(Mesh mesh)
    {
        if (mesh == null) return false;
        for (int i = 0; i < mesh.subMeshCount; i++)
            if (mesh.GetTopology(i) == MeshTopology.Triangles) return true;
        return false;
    }

    // ---- internals ---------------------------------------------------------

    /// <summary>
    /// Barycentric weights of p for a, b and c in triangle (a,b,c), summing to 1;
    /// (-1,-1,-1) for a degenerate triangle.
    /// </summary>
    public Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);

        float denom = d00 * d11 - d01 * d01;
        if (Mathf.Abs(denom) < 1e-12f)
            return new Vector3(-1f, -1f, -1f);   // degenerate UV triangle — reject
        float v = (d11 * d20 - d01 * d21) / denom;
        float w = (d00 * d21 - d01 * d20) / denom;
        float u = 1f - v - w;
        return new Vector3(u, v, w);
    }

    public int MappedTexelCount()
    {
        if (texelMapped == null) return 0;
        int n = 0;
        for (int i = 0; i < texelMapped.Length; i++) if (texelMapped[i]) n++;
        return n;
    }
}
