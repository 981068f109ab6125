/*
 * Carries one rebuilt submesh from UVUnwrapBaker: the new mesh, its placement under the model
 * root, its source and the atlas statistics.
 */
using UnityEngine;

public class UVUnwrapSubmeshResult
{
    public string baseName;
    public Mesh newMesh;
    public Matrix4x4 toRootLocal;
    public Mesh sourceMesh;
    public int sourceSubmeshIndex;
    public int newVertexCount;
    public int triangleCount;
    public int[] polygonSizes;
    public int chartCount;
    public float utilization;
    public int atlasWidth;
    public int atlasHeight;
    public int resolution;
    public MeshSkinData skin;
}
