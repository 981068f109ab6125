using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Small procedural glyphs for the reference window header controls, drawn with Painter2D in the
/// element's own mesh pass. Keeping every caret and chevron in one file keeps the header visually
/// consistent.
/// </summary>
public static class RefWindowGlyphs
{
    /// <summary>Light grey, not white and not the accent blue — glyphs read as furniture, not motion.</summary>
    public static readonly Color GlyphColor = new Color(0.78f, 0.78f, 0.82f, 1f);

    /// <summary>Filled down-pointing triangle: the disclosure caret on the pill menus.</summary>
    public static void DrawMenuCaret(MeshGenerationContext ctx)
    {
        Rect r = ctx.visualElement.contentRect;
        // Under one pixel in either axis the triangle would be degenerate, so nothing is drawn.
        if (r.width < 1f || r.height < 1f) return;

        Painter2D p = ctx.painter2D;
        p.fillColor = GlyphColor;
        p.BeginPath();
        // The caret fills the whole content rect: a top edge across the full width and the tip at
        // the bottom centre.
        p.MoveTo(new Vector2(r.x, r.y));
        p.LineTo(new Vector2(r.x + r.width, r.y));
        p.LineTo(new Vector2(r.x + r.width * 0.5f, r.y + r.height));
        p.ClosePath();
        p.Fill();
    }

    /// <summary>Filled right-pointing triangle: the submenu indicator on pill menu rows that cascade.</summary>
    public static void DrawSubmenuArrow(MeshGenerationContext ctx)
    {
        Rect r = ctx.visualElement.contentRect;
        if (r.width < 1f || r.height < 1f) return;

        // Capped at 4x7 and centred, so the arrow stays small in tall rows. For example, a 12x12
        // rect gives a 4x7 arrow offset by (4, 2.5).
        float w = Mathf.Min(4f, r.width);
        float h = Mathf.Min(7f, r.height);
        float x = r.x + (r.width - w) * 0.5f;
        float y = r.y + (r.height - h) * 0.5f;

        Painter2D p = ctx.painter2D;
        p.fillColor = GlyphColor;
        p.BeginPath();
        p.MoveTo(new Vector2(x, y));
        p.LineTo(new Vector2(x + w, y + h * 0.5f));
        p.LineTo(new Vector2(x, y + h));
        p.ClosePath();
        p.Fill();
    }

    /// <summary>Shade UP control: hollow up-pointing chevron, bar near the BOTTOM.</summary>
    public static void DrawShadeUp(MeshGenerationContext ctx)
    {
        DrawShade(ctx, true);
    }

    /// <summary>Shade DOWN control: bar near the TOP, hollow down-pointing chevron below it.</summary>
    public static void DrawShadeDown(MeshGenerationContext ctx)
    {
        DrawShade(ctx, false);
    }

    /// <summary>
    /// The shade control glyph: a hollow chevron that never flips, with a thin bar across the end
    /// opposite its tip. Up rolls the window away, down opens it.
    /// </summary>
    static void DrawShade(MeshGenerationContext ctx, bool up)
    {
        Rect r = ctx.visualElement.contentRect;
        // Too small to draw anything readable.
        if (r.width < 3f || r.height < 4f) return;

        // The stroke scales with height but never drops below 1.5. For example, a 10px-high rect
        // gives 1.8.
        float barThick = Mathf.Max(1.5f, r.height * 0.18f);
        Painter2D p = ctx.painter2D;

        // The bar sits at the end opposite the chevron's tip, 2px thick, spanning the full width.
        float barY = up ? r.y + r.height - 2f - 0f : r.y;
        p.fillColor = GlyphColor;
        p.BeginPath();
        p.MoveTo(new Vector2(r.x,           barY));
        p.LineTo(new Vector2(r.x + r.width, barY));
        p.LineTo(new Vector2(r.x + r.width, barY + 2f));
        p.LineTo(new Vector2(r.x,           barY + 2f));
        p.ClosePath();
        p.Fill();

        // For example, at 10px wide the inset is 1.2, so the wings sit at 1.2 and 8.8 and the tip
        // at 5.
        float inset = Mathf.Max(1f, r.width * 0.12f);
        float left  = r.x + inset;
        float right = r.x + r.width - inset;
        float mid   = r.x + r.width * 0.5f;

        // On the bar side the chevron starts 1px clear of the 2px bar, so the two never touch.
        float top = up ? r.y : r.y + 2f + 1f;
        float bot = up ? r.y + r.height - 2f - 1f : r.y + r.height;
        // With under 2px of room the chevron would collapse into the bar, so only the bar is
        // drawn.
        if (bot - top < 2f) return;

        // Inset half a stroke so the outline stays inside the content rect instead of straddling it.
        float tipY   = up ? top + barThick * 0.5f : bot - barThick * 0.5f;
        float wingsY = up ? bot - barThick * 0.5f : top + barThick * 0.5f;

        p.strokeColor = GlyphColor;
        p.lineWidth = barThick;
        // A miter join keeps the tip sharp. Butt caps stop the wing ends from reaching past left
        // and right.
        p.lineJoin = LineJoin.Miter;
        p.lineCap = LineCap.Butt;
        p.BeginPath();
        p.MoveTo(new Vector2(left, wingsY));
        p.LineTo(new Vector2(mid, tipY));
        p.LineTo(new Vector2(right, wingsY));
        p.Stroke();
    }
}
