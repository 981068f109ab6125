using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Moves a reference window MENU out of the window's own element subtree into the window root's
/// parent, so the window's padded containers no longer clip it, and positions it in world space:
/// against the window's on-screen rect and then clamped onto the screen.
/// </summary>
public static class RefWindowMenuPlacer
{
    /// <summary>Width used before the menu has been laid out at least once.</summary>
    public static float fallbackWidth = 190f;
    /// <summary>Clearance under the title row before the menu has real layout, so it never lands on the header.</summary>
    public static float fallbackHeaderHeight = 22f;

    /// <summary>
    /// Put the menu into the window root's PARENT, out of every padded container the window has, and put
    /// it at the right screen position. Doing this in one synchronous step before the menu is shown means
    /// nothing ever renders it where it would then be moved.
    /// </summary>
    public static void Detach(VisualElement menu, VisualElement windowRoot, VisualElement anchor)
    {
        if (menu == null || windowRoot == null) return;
        VisualElement overlay = windowRoot.parent;
        // Without a parent there is no overlay to host the menu, so it is left where it is.
        if (overlay == null) return;

        // Reparents only when needed; a menu already in the overlay is just repositioned.
        if (menu.parent != overlay)
            overlay.Add(menu);
        // position:absolute with left/top set means "measured against the PARENT".
        menu.style.position = Position.Absolute;
        // Clears right and bottom so left and top alone decide the position.
        menu.style.right = StyleKeyword.Auto;
        menu.style.bottom = StyleKeyword.Auto;
        // Keeps the menu above the window and any sibling added before it.
        menu.BringToFront();

        // Once now (the caller may read the menu's bounds this frame), and once next pass, after it
        // has taken its own size.
        Place(menu, windowRoot, anchor);
        menu.schedule.Execute(() => Place(menu, windowRoot, anchor));
    }

    /// <summary>
    /// Aligns the menu's right edge with the window's right edge and its top under <c>anchor</c> (or a
    /// header height below the window's top), then clamps it onto the screen. Computed in world space
    /// and converted to the parent's local space at the end.
    /// </summary>
    public static void Place(VisualElement menu, VisualElement windowRoot, VisualElement anchor)
    {
        if (menu == null || windowRoot == null) return;

        VisualElement host = menu.parent;
        if (host == null) return;

        Rect screen = host.worldBound;
        // The window's own on-screen rect.
        Rect win = windowRoot.worldBound;

        // Width falls back from the resolved style to layout, then to fallbackWidth. Height has no
        // fallback, so an unmeasured menu skips the vertical clamp.
        float mw = menu.resolvedStyle.width;
        if (mw <= 1f) mw = menu.layout.width;
        if (mw <= 1f) mw = fallbackWidth;
        float mh = menu.resolvedStyle.height;
        if (mh <= 1f) mh = menu.layout.height;

        // Right edge of the menu against the right edge of the window.
        float x = win.xMax - mw;
        float yTop = win.y + fallbackHeaderHeight;
        if (anchor != null)
        {
            Rect b = anchor.worldBound;
            // Only once the anchor's rect has actually been measured.
            if (b.height > 0f) yTop = b.yMax;
        }

        // Keep it on the screen vertically, once its height is known.
        if (mh > 1f)
        {
            // The bottom is clamped before the top, so a menu taller than the screen pins to the
            // top edge.
            if (yTop + mh > screen.yMax) yTop = screen.yMax - mh;
            if (yTop < screen.yMin) yTop = screen.yMin;
        }

        // Then off the right of the SCREEN.
        if (x + mw > screen.xMax) x = screen.xMax - mw;
        // And off the left of the SCREEN.
        if (x < screen.xMin) x = screen.xMin;

        // Every value so far is in world space; only the final point is converted to the host's
        // local space.
        Vector2 local = host.WorldToLocal(new Vector2(x, yTop));
        menu.style.left = local.x;
        menu.style.top = local.y;
    }

    /// <summary>
    /// Puts the menu back inside the window root and clears the offsets Detach and Place wrote.
    /// </summary>
    public static void Reattach(VisualElement menu, VisualElement windowRoot)
    {
        if (menu == null || windowRoot == null) return;
        if (menu.parent != windowRoot)
            windowRoot.Add(menu);
        // Null removes the inline offsets, so the stylesheet decides placement again.
        menu.style.left = StyleKeyword.Null;
        menu.style.top = StyleKeyword.Null;
        menu.style.right = StyleKeyword.Null;
        menu.style.bottom = StyleKeyword.Null;
    }
}
