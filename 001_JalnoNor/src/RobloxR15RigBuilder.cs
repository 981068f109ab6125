using System.Text;
using UnityEngine;

/// <summary>
/// Builds a 15-part box rig laid out like an R15 avatar: one mesh, one MeshFilter, one
/// MeshCollider and one copied Material per part.
/// </summary>
public class RobloxR15RigBuilder : MonoBehaviour
{
    [Tooltip("Root object of the whole R15 rig.")]
    public string rootName = "Roblox R15 Avatar";

    [Tooltip("Height, in studs, of the Head centre above the rig's torso centre. Used when building the Head with the assigned RobloxDynamicHeadBuilder.")]
    public float headCenterY = 1.6015f;

    [Tooltip("If set, the Head part is built by this builder, re-centred on headCenterY. If unset, no Head part is built.")]
    public RobloxDynamicHeadBuilder headBuilder;

    [Tooltip("If true, BuildRig() runs RobloxR15Map.Validate() first and logs a warning when it fails.")]
    public bool validateMapOnBuild = true;

    /// <summary>True after BuildRig() if no Head part could be built. The caller should show "!" or similar.</summary>
    [HideInInspector] public bool lastBuildMissedHead;

    /// <summary>
    /// Builds the full 15-part R15 rig under a fresh root GameObject and returns it. Every child
    /// has a MeshFilter and MeshCollider on the part's own mesh and a MeshRenderer with its own
    /// copy of one base Material.
    /// </summary>
    public GameObject BuildRig()
    {
        // Validation only logs; a failed map still builds, so the warnings are the only signal
        // that exported UVs may be wrong.
        if (validateMapOnBuild && !RobloxR15Map.Validate())
            Debug.LogWarning("[RobloxR15RigBuilder] The R15 map failed validation - building anyway, but check the warnings above before exporting.");

        // Reset before the loop so a flag from an earlier build never survives a build that did
        // produce a Head.
        lastBuildMissedHead = false;

        GameObject root = new GameObject(rootName);
        // One base material per build; AddPart copies it, so this instance is never assigned to a
        // renderer itself.
        Material fillMat = QuadMeshFactory.BuildMaterial();
        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            Mesh mesh = BuildPartMesh(part);
            // A null mesh skips the part entirely, so the root can hold fewer than fifteen
            // children.
            if (mesh == null)
            {
                if (part == RobloxR15Map.Part.Head) lastBuildMissedHead = true;   // caller shows "!"
                continue;
            }
            AddPart(root, RobloxR15Map.PartName(part), mesh, fillMat);
        }
        return root;
    }

    /// <summary>
    /// One part's mesh, in studs. The Head comes from BuildHeadMesh(); every other part is
    /// the block from BuildPartBox().
    /// </summary>
    public Mesh BuildPartMesh(RobloxR15Map.Part part)
    {
        if (part == RobloxR15Map.Part.Head) return BuildHeadMesh();
        return BuildPartBox(part);
    }

    /// <summary>
    /// The Head part's mesh from headBuilder, built with its centre temporarily moved to
    /// (0, headCenterY, 0); headBuilder's own headCenter is restored afterwards. Returns null
    /// if headBuilder is unset - BuildRig() then skips the Head and sets lastBuildMissedHead.
    /// </summary>
    public Mesh BuildHeadMesh()
    {
        // Null here is the only way BuildRig() learns the Head is missing; it then sets
        // lastBuildMissedHead.
        if (headBuilder == null) return null;

        Vector3 saved = headBuilder.headCenter;
        // The head builder is positioned by its own headCenter field, so it is overwritten for
        // this one call.
        headBuilder.headCenter = new Vector3(0f, headCenterY, 0f);
        Mesh mesh;
        try
        {
            mesh = headBuilder.BuildHeadMesh();
        }
        finally
        {
            // Restored in finally so headBuilder keeps its own centre even when BuildHeadMesh()
            // throws.
            headBuilder.headCenter = saved;
        }
        // Renamed only on success; a null mesh is returned unchanged.
        if (mesh != null) mesh.name = RobloxR15Map.PartName(RobloxR15Map.Part.Head);
        return mesh;
    }

    /// <summary>
    /// The plain rectangle-prism mesh for a part, centred on RobloxR15Map.PartCenter(part) with
    /// RobloxR15Map.PartSize(part) dimensions and per-face UVs from RobloxR15Map.FaceRect.
    /// Returns null when the part has no size.
    /// </summary>
    public Mesh BuildPartBox(RobloxR15Map.Part part)
    {
        Vector3 center = RobloxR15Map.PartCenter(part);
        Vector3 size = RobloxR15Map.PartSize(part);
        // Unregistered parts (PartSize returns zero) land here, as does any segment with zero
        // pixel height.
        if (size.x <= 0f || size.y <= 0f || size.z <= 0f) return null;

        Mesh m = new Mesh();
        m.name = RobloxR15Map.PartName(part);

        // Six faces times four corners; AddFace writes slot faceIndex*4, so this sizing relies on
        // AllFaces holding six faces.
        Vector3[] verts = new Vector3[24];
        Vector3[] normals = new Vector3[24];
        Vector2[] uvs = new Vector2[24];
        // Six faces times two triangles times three indices.
        int[] tris = new int[36];

        for (int i = 0; i < RobloxTemplateMap.AllFaces.Length; i++)
        {
            RobloxTemplateMap.Face face = RobloxTemplateMap.AllFaces[i];
            // Per-face basis from RobloxRigBuilder; the face's extents come from this part's own size.
            RobloxRigBuilder.FaceBasis(face, out Vector3 normal, out Vector3 right, out Vector3 up);
            // Picks out the size along the face normal, keeping its sign: size (1, 0.5, 1) with
            // normal (0, -1, 0) gives (0, -0.5, 0).
            Vector3 worldSize = Vector3.Scale(size, normal);
            // Moves half that distance out from the block centre, which puts the quad on the box
            // surface.
            Vector3 worldCenter = center + worldSize * 0.5f;
            // Abs() makes the dot product pick the matching size axis whatever the sign of right:
            // right (-1, 0, 0) on size (2, 0.5, 1) gives hw = 1.
            float hw = Mathf.Abs(Vector3.Dot(size, Abs(right))) * 0.5f;
            float hh = Mathf.Abs(Vector3.Dot(size, Abs(up))) * 0.5f;
            // Template pixel rect converted to 0..1 UV space; unexported caps still get a UV here,
            // taken from the internal-cap rect.
            Rect uv = RobloxTemplateMap.RectToUV(RobloxR15Map.FaceRect(part, face));
            AddFace(verts, normals, uvs, tris, i, worldCenter, right, up, hw, hh, uv);
        }

        // Vertices go in before triangles; Unity rejects triangle indices that point past the
        // current vertex count.
        m.vertices = verts;
        m.normals = normals;
        m.uv = uvs;
        m.triangles = tris;
        // Tangents are computed from the normals and UVs, so this has to follow those assignments.
        m.RecalculateTangents();
        m.RecalculateBounds();
        return m;
    }

    private void AddPart(GameObject root, string name, Mesh mesh, Material baseMat)
    {
        GameObject go = new GameObject(name);
        // worldPositionStays = false together with the identity local transform leaves the part at
        // the positions baked into its mesh.
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        // A separate copy per part, so a texture or colour set on one part's material leaves the
        // other parts unchanged.
        Material mat = new Material(baseMat);          // own copy of the base material per part
        mat.name = name;
        renderer.sharedMaterial = mat;

        // The collider shares the render mesh, so editing that mesh also changes the collision
        // shape.
        MeshCollider col = go.AddComponent<MeshCollider>();
        col.sharedMesh = mesh;
    }

    private static void AddFace(Vector3[] verts, Vector3[] normals, Vector2[] uvs, int[] tris, int faceIndex,
        Vector3 center, Vector3 right, Vector3 up, float hw, float hh, Rect uv)
    {
        // Normal = -(right x up), matching the triangle winding below.
        Vector3 normal = -Vector3.Cross(right, up);

        // Corner order runs bottom-left, bottom-right, top-right, top-left, and the UV corners
        // below follow the same order.
        int vi = faceIndex * 4;
        verts[vi + 0] = center - right * hw - up * hh;
        verts[vi + 1] = center + right * hw - up * hh;
        verts[vi + 2] = center + right * hw + up * hh;
        verts[vi + 3] = center - right * hw + up * hh;
        normals[vi + 0] = normal;
        normals[vi + 1] = normal;
        normals[vi + 2] = normal;
        normals[vi + 3] = normal;
        uvs[vi + 0] = new Vector2(uv.xMin, uv.yMin);
        uvs[vi + 1] = new Vector2(uv.xMax, uv.yMin);
        uvs[vi + 2] = new Vector2(uv.xMax, uv.yMax);
        uvs[vi + 3] = new Vector2(uv.xMin, uv.yMax);

        int ti = faceIndex * 6;
        // The two triangles (0,2,1) and (0,3,2) cover the quad; reversing this order would flip
        // the face against the normal above.
        tris[ti + 0] = vi + 0; tris[ti + 1] = vi + 2; tris[ti + 2] = vi + 1;
        tris[ti + 3] = vi + 0; tris[ti + 4] = vi + 3; tris[ti + 5] = vi + 2;
    }

    private static Vector3 Abs(Vector3 v)
    {
        return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    /// <summary>Text summary of every part's centre and size.</summary>
    public string DescribeRig()
    {
        StringBuilder sb = new StringBuilder();
        // DescribeRig reads the map only; it does not reflect a built Head or headCenterY.
        sb.Append("R15 rig (studs, torso center = origin, avatar faces +Z):\n");
        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            sb.Append("  ").Append(RobloxR15Map.PartName(part))
              .Append("  center ").Append(RobloxR15Map.PartCenter(part))
              .Append("  size ").Append(RobloxR15Map.PartSize(part))
              .Append('\n');
        }
        return sb.ToString();
    }
}
