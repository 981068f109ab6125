using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drag a floating panel by a handle (by default the panel itself), clamped to
/// its parent's content area.
/// </summary>
public static class FloatingWindowDrag
{
    /// <summary>
    /// Drag on the window itself.
    /// </summary>
    public static void Attach(VisualElement window)
    {
        Attach(window, window);
    }

    /// <summary>
    /// Presses on <paramref name="handle"/> move <paramref name="window"/>. A missing
    /// handle falls back to the window. On the first move, a right/bottom-anchored
    /// window is converted to left/top so the move does not stretch it.
    /// </summary>
    public static void Attach(VisualElement window, VisualElement handle)
    {
        if (window == null) { return; }
        if (handle == null) { handle = window; }
        // Drag state lives in locals captured by the handlers, so each attached window tracks its
        // own drag.
        bool dragging = false;
        int pointerId = -1;
        bool anchorFixed = false;
        float posX = 0f;
        float posY = 0f;
        VisualElement grab = handle;

        grab.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Presses that begin on a control are left to that control instead of starting a drag.
            if (!IsDragSurface(grab, evt.target as VisualElement))
            {
                return; // a control on the surface acts on its own press
            }

            dragging = true;
            pointerId = evt.pointerId;
            // The window's position before the drag starts.
            posX = window.layout.x;
            // The position is read once at press; each move then adds its delta to the last
            // clamped position, not to the layout.
            posY = window.layout.y;
            PointerCaptureHelper.CapturePointer(grab, evt.pointerId);
            evt.StopPropagation();
        });

        grab.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!dragging || evt.pointerId != pointerId)
            {
                return;
            }

            // Anchored to right/bottom, left/top are unset and adding a delta to
            // them does nothing; pin the window to left/top once before moving.
            if (!anchorFixed)
            {
                ConvertToLeftTop(window);
                anchorFixed = true;
            }

            Vector2 delta = evt.deltaPosition;
            MoveTo(window, posX + delta.x, posY + delta.y,
                out posX, out posY);
            evt.StopPropagation();
        });

        // Losing capture for any reason ends the drag, so a stolen pointer does not leave dragging
        // stuck on.
        grab.RegisterCallback<PointerCaptureOutEvent>(evt =>
        {
            dragging = false;
            pointerId = -1;
        });

        grab.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (!dragging || evt.pointerId != pointerId)
            {
                return;
            }

            dragging = false;
            pointerId = -1;
            if (PointerCaptureHelper.HasPointerCapture(grab, evt.pointerId))
            {
                PointerCaptureHelper.ReleasePointer(grab, evt.pointerId);
            }
            evt.StopPropagation();
        });
    }

    /// <summary>
    /// Whether a press landed on the window itself or on something it carries.
    /// Walks from the pressed element up to the window, refusing on any
    /// control in between.
    /// </summary>
    public static bool IsDragSurface(VisualElement window, VisualElement target)
    {
        for (VisualElement node = target; node != null; node = node.parent)
        {
            if (node == window)
            {
                return true;
            }

            // Any of these controls between the pressed element and the surface blocks the drag,
            // including a ScrollView around plain content.
            if (node is Button || node is TextField || node is Toggle ||
                node is SliderInt || node is Slider || node is ScrollView ||
                node is DarkDropdown)
            {
                return false;
            }
        }

        // Reached when the target is null or outside the surface.
        return false;
    }

    /// <summary>Replaces a right/bottom anchor with the window's current left/top position.</summary>
    private static void ConvertToLeftTop(VisualElement window)
    {
        float layoutX = window.layout.x;
        float layoutY = window.layout.y;
        if (float.IsNaN(layoutX) || float.IsNaN(layoutY))
        {
            // Left unchanged so the next move tries again; the caller still marks the anchor as
            // fixed.
            return; // no layout yet
        }

        // Both right and bottom are cleared; with left and top also set the window would be
        // stretched between them.
        window.style.right = StyleKeyword.Null;
        window.style.bottom = StyleKeyword.Null;
        window.style.left = layoutX;
        window.style.top = layoutY;
    }

    private static void MoveTo(VisualElement window, float left, float top,
        out float outLeft, out float outTop)
    {
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keep the window inside its parent's content area.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
        // Clamped values are handed back so the next delta starts from where the window actually
        // stopped.
        outLeft = left;
        outTop = top;
    }
}
