// Stand-in for the CWUSD native plug-in (USD scene reading), which no package provides:
// every entry fails the way a missing native library does, so CWUSDBridge reports that USD
// import support is not installed.
using System;

/// <summary>Entry points of the native USD reader; here the library is absent.</summary>
public static class CWUSDNative
{
    private static Exception Missing()
    {
        return new DllNotFoundException("The CWUSD native library is not available in this build.");
    }

    public static uint CWUSD_ApiVersion() => throw Missing();
    public static int CWUSD_Load(string path, ref IntPtr handle) => throw Missing();
    public static IntPtr CWUSD_GetLastError() => throw Missing();
    public static void CWUSD_Free(IntPtr handle) => throw Missing();
    public static int CWUSD_GetSceneInfo(IntPtr handle, out ulong meshCount, out ulong nodeCount, out int upAxis, out double metersPerUnit) => throw Missing();
    public static int CWUSD_GetNode(IntPtr handle, ulong nodeIndex, ref int meshIndex, double[] matrix, ulong matrixLength) => throw Missing();
    public static IntPtr CWUSD_GetNodeName(IntPtr handle, ulong nodeIndex) => throw Missing();
    public static int CWUSD_GetMeshInfo(IntPtr handle, ulong meshIndex, out ulong vertexCount, out ulong indexCount, out int hasNormals, out int hasUVs) => throw Missing();
    public static IntPtr CWUSD_GetMeshName(IntPtr handle, ulong meshIndex) => throw Missing();
    public static int CWUSD_CopyPositions(IntPtr handle, ulong meshIndex, float[] positions, ulong length) => throw Missing();
    public static int CWUSD_CopyNormals(IntPtr handle, ulong meshIndex, float[] normals, ulong length) => throw Missing();
    public static int CWUSD_CopyUVs(IntPtr handle, ulong meshIndex, float[] uvs, ulong length) => throw Missing();
    public static int CWUSD_GetSubmeshCount(IntPtr handle, ulong meshIndex, out ulong submeshCount) => throw Missing();
    public static int CWUSD_GetSubmeshIndexCount(IntPtr handle, ulong meshIndex, ulong submeshIndex, ref ulong indexCount) => throw Missing();
    public static int CWUSD_CopySubmeshIndices(IntPtr handle, ulong meshIndex, ulong submeshIndex, uint[] indices, ulong length) => throw Missing();
}
