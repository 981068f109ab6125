/*
 * Each frame, sets the cursor manager to its refusal cursor when the gate blocks painting and the
 * pointer is over paintable geometry rather than UI. ShouldRefuse returns false at the first unmet
 * condition: enforcement off, gate missing or not blocking, no pointer device, pointer over UI, or
 * no camera. It then casts a ray from the pointer through paintEngine's PaintRaycast, or through
 * Physics.Raycast when no engine is set, with the same mask in both cases. OnDisable resets the
 * flag so the cursor is not left refusing.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class HiddenLayerCursor : MonoBehaviour
{
    public HiddenLayerPaintGate gate;
    public PaintEngine paintEngine;
    public UICursorManager cursorManager;
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;

    public bool enforce = true;

    void Update()
    {
        if (cursorManager == null) return;
        cursorManager.refuseCursor = ShouldRefuse();
    }

    void OnDisable()
    {
        if (cursorManager != null) cursorManager.refuseCursor = false;
    }

    public bool ShouldRefuse()
    {
        if (!enforce) return false;
        if (gate == null || !gate.IsBlocking()) return false;

        if (!PointerInput.HasDevice()) return false;

        Vector2 screenPos = PointerInput.Position();
        if (IsPointerOverUI(screenPos)) return false;

        Camera cam = PaintCamera();
        if (cam == null) return false;

        Ray ray = cam.ScreenPointToRay(screenPos);
        bool hits;
        if (paintEngine != null)
        {
            hits = paintEngine.PaintRaycast(ray, float.PositiveInfinity,
                OrientationGizmo.PaintRaycastMask(), out RaycastHit hit);
            // triangleIndex is -1 for hits on colliders without mesh triangles, so only mesh hits
            // refuse.
            return hits && hit.triangleIndex >= 0;
        }
        hits = Physics.Raycast(ray, out RaycastHit hitLayer,
            float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        return hits && hitLayer.triangleIndex >= 0;
    }

    Camera PaintCamera()
    {
        if (orbitCamera != null)
        {
            Camera c = orbitCamera.GetComponent<Camera>();
            if (c != null) return c;
        }
        return Camera.main;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
