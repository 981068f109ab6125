using UnityEngine;
using XDPaint;

/// <summary>
/// While the mesh-group window is open, a click on the model adds the submesh under the pointer
/// to the active group (or takes it out again), and hovering marks it in the highlight.
/// </summary>
public class MeshGroupViewportPicker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    public MeshGroupViewportHighlight highlight;
    [Tooltip("View camera; null uses Camera.main.")]
    public Camera viewCamera;
    [Tooltip("Clicks assign meshes only while this is on.")]
    public bool pickingActive;

    private int lastHover = -1;

    private void Update()
    {
        if (!pickingActive || paintEngine == null || !PointerInput.HasDevice()) return;
        int index = PickIndex(PointerInput.Position());
        if (highlight != null && index != lastHover)
        {
            if (highlight.hoveredIndex == lastHover) highlight.hoveredIndex = index;
            lastHover = index;
        }
        if (index >= 0 && PointerInput.WasPressedThisFrame() && assignment != null && !assignment.ToggleMembership(index))
            Debug.Log("[Groups] Create or select a group first (New Group).");
    }

    /// <summary>Positional submesh index under a screen point, or -1.</summary>
    private int PickIndex(Vector2 screen)
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return -1;
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(cam.ScreenPointToRay(screen), float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            || hit.collider == null || hit.triangleIndex < 0) return -1;
        Mesh mesh = hit.collider is MeshCollider mc ? mc.sharedMesh : null;
        int submesh = 0;
        if (mesh != null)
        {
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(s);
                if (hit.triangleIndex * 3 >= d.indexStart && hit.triangleIndex * 3 < d.indexStart + d.indexCount) { submesh = s; break; }
            }
        }
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm != null && pm.ObjectForPainting == hit.collider.gameObject && pm.SubMesh == submesh) return i;
        }
        return -1;
    }
}
