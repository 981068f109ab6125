using UnityEngine;

/// <summary>
/// Builds a six-part box rig laid out like a classic R6 avatar (studs, torso centre at the
/// origin, facing +Z): one mesh, MeshFilter, MeshCollider and copied Material per part, with each
/// face's UVs on its Shirt/Pants template rect from <see cref="RobloxTemplateMap"/>.
/// </summary>
public class RobloxRigBuilder : MonoBehaviour
{
    [Tooltip("Root object of the whole rig.")]
    public string rootName = "Roblox Avatar";

    private static readonly RobloxTemplateMap.Part[] parts = new RobloxTemplateMap.Part[]
    {
        RobloxTemplateMap.Part.Head, RobloxTemplateMap.Part.Torso,
        RobloxTemplateMap.Part.LeftArm, RobloxTemplateMap.Part.RightArm,
        RobloxTemplateMap.Part.LeftLeg, RobloxTemplateMap.Part.RightLeg,
    };

    /// <summary>Builds the rig under a fresh root and returns the root.</summary>
    public GameObject BuildRig()
    {
        GameObject root = new GameObject(rootName);
        Material baseMat = QuadMeshFactory.BuildMaterial();
        foreach (RobloxTemplateMap.Part part in parts)
        {
            string name = RobloxTemplateMap.PartName(part);
            Mesh mesh = BuildPartMesh(part);
            mesh.name = name;

            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material mat = new Material(baseMat);
            mat.name = name;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        return root;
    }

    /// <summary>Centre of a part's block in studs: head on top, arms beside, legs below the torso.</summary>
    public Vector3 PartCenter(RobloxTemplateMap.Part part)
    {
        switch (part)
        {
            case RobloxTemplateMap.Part.Head: return new Vector3(0f, 1.5f, 0f);
            case RobloxTemplateMap.Part.LeftArm: return new Vector3(-1.5f, 0f, 0f);
            case RobloxTemplateMap.Part.RightArm: return new Vector3(1.5f, 0f, 0f);
            case RobloxTemplateMap.Part.LeftLeg: return new Vector3(-0.5f, -2f, 0f);
            case RobloxTemplateMap.Part.RightLeg: return new Vector3(0.5f, -2f, 0f);
            default: return Vector3.zero;
        }
    }

    /// <summary>Width (X), height (Y) and depth (Z) of a part's block in studs.</summary>
    public Vector3 PartSize(RobloxTemplateMap.Part part)
    {
        switch (part)
        {
            case RobloxTemplateMap.Part.Torso: return new Vector3(2f, 2f, 1f);
            case RobloxTemplateMap.Part.Head: return new Vector3(2f, 1f, 1f);
            default: return new Vector3(1f, 2f, 1f);
        }
    }

    /// <summary>
    /// The outward normal of a face and the directions of increasing U (<paramref name="right"/>)
    /// and V (<paramref name="up"/>) on it, chosen so the unwrapped faces meet along the template's
    /// shared edges. normal = -(right x up).
    /// </summary>
    public static void FaceBasis(RobloxTemplateMap.Face face, out Vector3 normal, out Vector3 right, out Vector3 up)
    {
        switch (face)
        {
            case RobloxTemplateMap.Face.Back:
                normal = Vector3.back; right = Vector3.right; up = Vector3.up; break;
            case RobloxTemplateMap.Face.Left:
                normal = Vector3.left; right = Vector3.back; up = Vector3.up; break;
            case RobloxTemplateMap.Face.Right:
                normal = Vector3.right; right = Vector3.forward; up = Vector3.up; break;
            case RobloxTemplateMap.Face.Up:
                normal = Vector3.up; right = Vector3.left; up = Vector3.back; break;
            case RobloxTemplateMap.Face.Down:
                normal = Vector3.down; right = Vector3.left; up = Vector3.forward; break;
            default:
                normal = Vector3.forward; right = Vector3.left; up = Vector3.up; break;
        }
    }

    /// <summary>A part's box mesh; the head (not on the clothing sheets) takes the whole texture on each face.</summary>
    public Mesh BuildPartMesh(RobloxTemplateMap.Part part)
    {
        Vector3 center = PartCenter(part);
        Vector3 size = PartSize(part);
        int faceCount = RobloxTemplateMap.AllFaces.Length;
        Vector3[] verts = new Vector3[faceCount * 4];
        Vector3[] normals = new Vector3[faceCount * 4];
        Vector2[] uvs = new Vector2[faceCount * 4];
        int[] tris = new int[faceCount * 6];

        for (int f = 0; f < faceCount; f++)
        {
            RobloxTemplateMap.Face face = RobloxTemplateMap.AllFaces[f];
            FaceBasis(face, out Vector3 normal, out Vector3 right, out Vector3 up);
            Vector3 faceCenter = center + Vector3.Scale(size, normal) * 0.5f;
            float hw = Mathf.Abs(Vector3.Dot(size, right)) * 0.5f;
            float hh = Mathf.Abs(Vector3.Dot(size, up)) * 0.5f;
            Rect uv = part == RobloxTemplateMap.Part.Head
                ? new Rect(0f, 0f, 1f, 1f)
                : RobloxTemplateMap.RectToUV(RobloxTemplateMap.FaceRect(part, face));

            int vi = f * 4;
            verts[vi + 0] = faceCenter - right * hw - up * hh;
            verts[vi + 1] = faceCenter + right * hw - up * hh;
            verts[vi + 2] = faceCenter + right * hw + up * hh;
            verts[vi + 3] = faceCenter - right * hw + up * hh;
            uvs[vi + 0] = new Vector2(uv.xMin, uv.yMin);
            uvs[vi + 1] = new Vector2(uv.xMax, uv.yMin);
            uvs[vi + 2] = new Vector2(uv.xMax, uv.yMax);
            uvs[vi + 3] = new Vector2(uv.xMin, uv.yMax);
            for (int k = 0; k < 4; k++) normals[vi + k] = normal;

            int ti = f * 6;
            tris[ti + 0] = vi; tris[ti + 1] = vi + 2; tris[ti + 2] = vi + 1;
            tris[ti + 3] = vi; tris[ti + 4] = vi + 3; tris[ti + 5] = vi + 2;
        }

        Mesh mesh = new Mesh();
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
