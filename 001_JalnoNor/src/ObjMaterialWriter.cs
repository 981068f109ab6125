using System.Collections.Generic;

/// <summary>The companion .mtl of a single-material OBJ.</summary>
public static class ObjMaterialWriter
{
    /// <summary>
    /// Writes a .mtl named after <paramref name="objPath"/> with one material (named from
    /// <paramref name="baseName"/>) and its blank albedo image. Gives the .mtl file name (for
    /// mtllib) and the material name (for usemtl).
    /// </summary>
    public static bool WriteBlankMaterial(string objPath, string baseName, int resolution, out string mtlFileName, out string materialName)
    {
        materialName = null;
        bool ok = ObjMultiMaterialMtlWriter.WriteBlankLibrary(objPath, new List<string> { baseName }, new List<int> { resolution },
            out mtlFileName, out List<string> names, out _);
        if (ok) materialName = names[0];
        return ok;
    }
}
