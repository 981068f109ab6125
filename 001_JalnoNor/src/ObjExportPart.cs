using UnityEngine;

// One material-owned part of an exported model: a submesh of a mesh, its transform into the
// root's local space, its material name and texture resolution.
public class ObjExportPart
{
    public Mesh mesh;
    public int submeshIndex;
    /// <summary>
    /// Vertices are multiplied by this before writing, so all parts share the root's space.
    /// </summary>
    public Matrix4x4 toRootLocal = Matrix4x4.identity; // root-local baked transform
    public string materialName;
    /// <summary>
    /// Passed to WriteBlankLibrary, which clamps it to 256..4096.
    /// </summary>
    public int resolution = 1024;
    // Polygon sizes of the part's faces; null = triangulated.
    public int[] polygonSizes;

    public ObjExportPart() { }

    public ObjExportPart(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal,
        string materialName, int resolution)
    {
        this.mesh = mesh;
        this.submeshIndex = submeshIndex;
        this.toRootLocal = toRootLocal;
        this.materialName = materialName;
        this.resolution = resolution;
    }
}
