using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The portrait (9:16) safe frame of a vertical-video framing: the largest 9:16 rect centred in the
/// viewport. Rects are returned in the local space of <c>space</c>, the element the caller positions in.
/// </summary>
public static class TikTokSafeFrame
{
    public const float Aspect = 9f / 16f;

    /// <summary>The 9:16 frame centred in the viewport. False while the viewport has no layout.</summary>
    public static bool TryGet(VisualElement viewport, VisualElement space, out Rect safe)
    {
        safe = new Rect();
        Rect v;
        if (!TryGetViewport(viewport, space, out v)) return false;
        float w = Mathf.Min(v.width, v.height * Aspect);
        float h = w / Aspect;
        safe = new Rect(v.x + (v.width - w) * 0.5f, v.y + (v.height - h) * 0.5f, w, h);
        return true;
    }

    /// <summary>The viewport's rect in <paramref name="space"/>. False while it has no layout.</summary>
    public static bool TryGetViewport(VisualElement viewport, VisualElement space, out Rect inner)
    {
        inner = new Rect();
        if (viewport == null || space == null) return false;
        Rect wb = viewport.worldBound;
        if (float.IsNaN(wb.width) || wb.width < 1f || wb.height < 1f) return false;
        Vector2 min = space.WorldToLocal(new Vector2(wb.xMin, wb.yMin));
        inner = new Rect(min.x, min.y, wb.width, wb.height);
        return true;
    }
}
