using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Projection helpers for note pins: from the model's local space to the world, and from the
/// world through the camera to a UI element's local coordinates.
/// </summary>
public static class NotesProjection
{
    /// <summary>A model-local point in world space; the point as it is when there is no model.</summary>
    public static Vector3 ModelLocalToWorld(Transform model, Vector3 local)
    {
        return model != null ? model.TransformPoint(local) : local;
    }

    /// <summary>
    /// Projects a world point into <paramref name="layer"/>'s local space. False when the point is
    /// behind the camera or the layer is not on a panel.
    /// </summary>
    public static bool WorldToLayer(Camera cam, VisualElement layer, Vector3 world, out Vector2 local)
    {
        local = Vector2.zero;
        if (cam == null || layer == null || layer.panel == null) return false;
        Vector3 s = cam.WorldToScreenPoint(world);
        if (!(s.z > 0f) || Screen.width <= 0 || Screen.height <= 0) return false;
        Vector2 panelPoint = ScreenToPanel(layer.panel, new Vector2(s.x, s.y));
        local = layer.WorldToLocal(panelPoint);
        return !float.IsNaN(local.x) && !float.IsNaN(local.y);
    }

    /// <summary>Screen pixels (bottom-left origin) to panel coordinates (top-left origin).</summary>
    public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen)
    {
        Rect r = panel.visualTree.worldBound;
        float sx = r.width >= 1f ? r.width / Screen.width : 1f;
        float sy = r.height >= 1f ? r.height / Screen.height : 1f;
        return new Vector2(screen.x * sx, (Screen.height - screen.y) * sy);
    }
}
