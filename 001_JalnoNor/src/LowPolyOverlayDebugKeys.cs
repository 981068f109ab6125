using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Debug keys for the low-poly tool: F6 switches the debug mesh between raw stroke and flooded
/// region, F7 switches between the surface model and one face per stroke, F8 clears everything.
/// </summary>
public class LowPolyOverlayDebugKeys : MonoBehaviour
{
    public LowPolyBrushTool tool;

    private void Update()
    {
        Keyboard kb = Keyboard.current;
        if (tool == null || kb == null) return;
        if (kb.f6Key.wasPressedThisFrame && tool.debugMeshMaker != null)
        {
            tool.debugMeshMaker.useFloodedRegion = !tool.debugMeshMaker.useFloodedRegion;
            tool.SetStatus("Debug mesh shows the " + (tool.debugMeshMaker.useFloodedRegion ? "flooded region." : "raw stroke."));
        }
        if (kb.f7Key.wasPressedThisFrame)
        {
            tool.useSurfaceModel = !tool.useSurfaceModel;
            tool.SetStatus(tool.useSurfaceModel ? "Surface model: strokes grow shared surfaces." : "Face model: one face per stroke.");
        }
        if (kb.f8Key.wasPressedThisFrame) tool.ClearLowPoly();
    }
}
