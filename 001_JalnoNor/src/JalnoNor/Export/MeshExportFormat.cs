namespace JalnoNor.Export
{
    /// <summary>The mesh file an export writes, or None for textures only.</summary>
    public enum MeshExportFormat
    {
        None = 0,
        Fbx = 1,
        Glb = 2,
        Obj = 3,
        Stl = 4
    }
}
