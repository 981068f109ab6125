using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Places a standalone floating window to the right of the tool dock,
/// top-aligned with the activated button. Used by any auxiliary window
/// (settings, preferences, …) so they all open in the same place.
/// </summary>
public static class DockWindowPlacement
{
    public const float GapPixels = 12f;
    public const float DefaultTop = 60f;

    /// <summary>Place the window right of the dock, anchored to anchorTop.</summary>
    public static bool PlaceRightOfDock(VisualElement window, float anchorTop = float.NaN)
    {
        if (window == null) return false;
        var root = window.parent;
        if (root == null) return false;

        float winW = window.layout.width;
        float winH = window.layout.height;
        float rootW = root.contentRect.width;
        float rootH = root.contentRect.height;
        // Before the first layout pass width and height are NaN or zero; placement fails and the
        // caller can retry later.
        if (float.IsNaN(winW) || float.IsNaN(winH) || winW <= 1f || winH <= 1f
            || rootW <= 1f || rootH <= 1f)
            return false;

        if (!TryPosition(window, anchorTop, out Vector2 pos))
            return false;

        // Clamp keeps the whole window inside the parent; if the window is larger than the parent
        // the max collapses to 0 and it pins to the top-left.
        window.style.left = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, rootW - winW));
        window.style.top = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, rootH - winH));
        return true;
    }

    /// <summary>Resolve the placement position without writing it (for slide animations).</summary>
    public static bool TryPosition(VisualElement window, float anchorTop, out Vector2 pos)
    {
        pos = Vector2.zero;
        if (window == null || window.parent == null || window.panel == null)
            return false;
        var root = window.parent;
        // Written as negated comparisons so a NaN size also fails.
        if (!(root.contentRect.width > 1f) || !(root.contentRect.height > 1f))
            return false;

        // Dock edge is in world space; converting to parent-local gives the window's left, e.g.
        // dock edge 80 plus gap 12 is world x 92.
        float sideX = root.WorldToLocal(new Vector2(DockRightEdge(window) + GapPixels, 0f)).x;
        float top = DefaultTop;
        // NaN means no anchor, so the fixed top of 60 is used.
        if (!float.IsNaN(anchorTop))
            top = window.parent.WorldToLocal(new Vector2(0f, anchorTop)).y;
        pos = new Vector2(sideX, top);
        return true;
    }

    public static float LastAnchorTop()
    {
        var anchor = DockLabelOverlay.LastActivatedButton;
        // A detached button or zero-height bound yields NaN, which falls back to the default top.
        if (anchor == null || anchor.panel == null) return float.NaN;
        Rect bounds = anchor.worldBound;
        if (!(bounds.height > 0f)) return float.NaN;
        return bounds.yMin;
    }

    /// <summary>Place a window using the last activated dock button as the anchor.</summary>
    public static bool Place(VisualElement window)
    {
        return PlaceRightOfDock(window, LastAnchorTop());
    }

    /// <summary>World x of the dock strip's right edge (includes the label column).</summary>
    public static float DockRightEdge(VisualElement anyElementInPanel)
    {
        var dock = FindDock(anyElementInPanel);
        // With no dock found, the element's own left edge is used so callers still get a finite x.
        if (dock == null)
            return anyElementInPanel != null ? anyElementInPanel.worldBound.xMin : 0f;
        // The label column width is added so windows clear the labels; a negative width is treated
        // as 0.
        return dock.worldBound.xMax + Mathf.Max(0f, DockLabelOverlay.LastColumnWidth);
    }

    private static VisualElement FindDock(VisualElement ve)
    {
        if (ve == null || ve.panel == null) return null;
        var root = ve.panel.visualTree;
        if (root == null) return null;
        return root.Q<VisualElement>("toolbar-center");
    }
}
