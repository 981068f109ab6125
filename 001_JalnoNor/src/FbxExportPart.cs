using UnityEngine;

/// <summary>One mesh (or one submesh of it) to write into an FBX, placed in the root's space, with its material.</summary>
public class FbxExportPart
{
    public string name;
    public Mesh mesh;
    /// <summary>The submesh to write, or -1 for the whole mesh.</summary>
    public int submeshIndex = -1;
    /// <summary>The part's placement under the export root.</summary>
    public Matrix4x4 localMatrix = Matrix4x4.identity;
    /// <summary>The part's material; null gets a plain fallback.</summary>
    public Material material;

    public static FbxExportPart FromSubmesh(string name, Mesh mesh, int submeshIndex, Matrix4x4 localMatrix, Material material)
    {
        return new FbxExportPart { name = name, mesh = mesh, submeshIndex = submeshIndex, localMatrix = localMatrix, material = material };
    }

    public static FbxExportPart FromMesh(string name, Mesh mesh, Material material)
    {
        return new FbxExportPart { name = name, mesh = mesh, material = material };
    }
}
