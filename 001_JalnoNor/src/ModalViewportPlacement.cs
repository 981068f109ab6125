using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Centres a modal box over the "viewport-overlay" element, clamped inside the
/// box's parent, and keeps it centred when either one changes geometry.
/// </summary>
public static class ModalViewportPlacement
{
    /// Centre on the viewport rect each time the box or the viewport resizes.
    public static void CentreInViewport(VisualElement box, VisualElement root)
    {
        if (box == null || root == null)
            return;
        // The root itself may already be the viewport, as well as any element inside it.
        VisualElement viewport = root.name == "viewport-overlay" ? root : root.Q("viewport-overlay");
        if (viewport == null)
            return;
        // The box callback is never removed. The viewport callback removes itself the first time
        // the box is found detached from a panel, so a closed modal stops being tracked.
        box.RegisterCallback<GeometryChangedEvent>(evt => Apply(box, viewport));
        EventCallback<GeometryChangedEvent> onViewportGeometry = null;
        onViewportGeometry = evt =>
        {
            if (box.panel == null)
            {
                viewport.UnregisterCallback(onViewportGeometry);
                return;
            }
            Apply(box, viewport);
        };
        viewport.RegisterCallback(onViewportGeometry);
        // The call is made right away in case layout is already resolved; before that, Apply
        // returns early and waits for the first geometry event.
        Apply(box, viewport);
    }

    private static void Apply(VisualElement box, VisualElement viewport)
    {
        if (box == null || viewport == null || box.parent == null)
            return;
        Rect vw = viewport.worldBound;
        Rect parent = box.parent.worldBound;
        float w = box.layout.width;
        float h = box.layout.height;
        // Sizes of NaN or 1 or less mean layout has not run yet; placing then would use a
        // zero-size box.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f)
            return;
        if (float.IsNaN(vw.width) || vw.width <= 1f || vw.height <= 1f)
            return;

        // worldBound -> parent-local coordinates: subtract the parent's own world x/y.
        float x = vw.x - parent.x + (vw.width - w) * 0.5f;
        float y = vw.y - parent.y + (vw.height - h) * 0.5f;
        // The box is clamped inside its parent. If the box is larger than the parent, it is pinned
        // to 0,0.
        x = Mathf.Clamp(x, 0f, Mathf.Max(0f, parent.width - w));
        y = Mathf.Clamp(y, 0f, Mathf.Max(0f, parent.height - h));

        float curL = box.resolvedStyle.left;
        float curT = box.resolvedStyle.top;
        // Writing the same position again would trigger a new GeometryChangedEvent on the box and
        // loop; changes under half a unit are skipped.
        if (box.style.position.value == Position.Absolute
            && !float.IsNaN(curL) && !float.IsNaN(curT)
            && Mathf.Abs(curL - x) < 0.5f && Mathf.Abs(curT - y) < 0.5f)
            return;

        box.style.position = Position.Absolute;
        box.style.left = x;
        box.style.top = y;
    }
}
