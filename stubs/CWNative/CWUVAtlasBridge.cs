// Stand-in for the CWUVAtlas native plug-in (xatlas UV unwrapping), which no package provides:
// every unwrap declines with a warning that the unwrapper is not available.

using UnityEngine;

/// <summary>Wrapper of the native UV atlas unwrapper; here the unwrapper is absent.</summary>
public static class CWUVAtlasBridge
{
    private const string Missing = "UV unwrapping is not available: the native UV atlas plug-in is not installed in this build.";

    /// <summary>Mesh handed to the unwrapper; the per-face arrays are optional.</summary>
    public class UnwrapInput
    {
        public Vector3[] positions;
        public Vector3[] normals;
        public Vector2[] uvs;
        public int[] indices;
        public int[] faceGroups;
        public int[] faceIgnore;
        public float[] faceDensity;
    }

    /// <summary>Chart and pack settings.</summary>
    public class UnwrapOptions
    {
        public int resolution;
        public int padding;
        public bool bruteForce;
        public int maxIterations;
        public float normalSeamWeight;
        public float maxChartArea;
        public float maxBoundaryLength;
        public float maxCost;
        public bool repackForDensity;
    }

    /// <summary>Unwrapped mesh: new vertices (xrefs name their source vertex), UVs and triangles.</summary>
    public class UnwrapResult
    {
        public Vector2[] uvs;
        public int[] xrefs;
        public int[] indices;
        public int chartCount;
        public float utilization;
        public int atlasWidth;
        public int atlasHeight;
    }

    private static string lastWarning = "";

    /// <summary>Always false, with <paramref name="error"/> saying the unwrapper is missing.</summary>
    public static bool TryUnwrap(UnwrapInput input, UnwrapOptions options, ref UnwrapResult result, ref string error)
    {
        lastWarning = Missing;
        error = Missing;
        Debug.LogWarning("[CWUVAtlas] " + Missing);
        return false;
    }

    /// <summary>Warning of the last unwrap.</summary>
    public static string GetLastWarning()
    {
        return lastWarning;
    }

    /// <summary>No unwrap runs, so there is never progress to report.</summary>
    public static bool GetProgress(out int stage, out int percent)
    {
        stage = 0;
        percent = 0;
        return false;
    }

    /// <summary>Nothing runs to cancel.</summary>
    public static void RequestCancel()
    {
    }
}
