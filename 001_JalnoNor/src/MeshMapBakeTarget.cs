using UnityEngine;
using XDPaint;

/// <summary>One sub-mesh a <see cref="MeshMapBaker"/> bakes: its paint manager, posed mesh, transform and layer size.</summary>
public struct MeshMapBakeTarget
{
    public PaintManager pm;
    /// <summary>Index in PaintEngine.activePaintManagers.</summary>
    public int positional;
    public Mesh mesh;
    public Transform transform;
    public int submesh;
    /// <summary>Width of the target layer's texture; 0 when unknown.</summary>
    public int layerResolution;
}
