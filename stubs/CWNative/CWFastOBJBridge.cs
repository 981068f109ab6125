// Stand-in for the CWFastOBJ native plug-in (fast OBJ reading), which no package provides:
// it always declines, so FastObjImporter reads the file with its managed parser.
using UnityEngine;

/// <summary>Wrapper of the native OBJ reader; here the reader is absent and every load declines.</summary>
public static class CWFastOBJBridge
{
    /// <summary>One mesh as the native reader returns it: a single group, triangulated.</summary>
    public class MeshData
    {
        public Vector3[] positions;
        public Vector3[] normals;
        public Vector2[] uvs;
        public int[] indices;
        public bool hasNormals;
        public bool hasUvs;
        public int sourceFaces;
        public int generatedTriangles;
        public long byteCount;
        public double readMilliseconds;
        public double parseMilliseconds;
    }

    /// <summary>Version of the native reader; empty because none is loaded.</summary>
    public static string GetVersion()
    {
        return "";
    }

    /// <summary>Always false, with <paramref name="reason"/> saying the native reader is missing.</summary>
    public static bool TryLoad(string path, ref MeshData data, ref string reason)
    {
        reason = "the native CWFastOBJ plug-in is not available in this build";
        return false;
    }
}
