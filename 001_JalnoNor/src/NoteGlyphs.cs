using UnityEngine;
using UnityEngine.UIElements;

// Draws crisp glyphs as Painter2D strokes / triangle fills instead of UI Text
// labels. Used by the fold-note panel toggle and the toolbox tool button.
public static partial class NoteGlyphs
{
    public static readonly Color Green = new Color(0.514f, 0.855f, 0.502f, 1f);    // #83da80
    public static readonly Color GreenDim = new Color(0.514f, 0.855f, 0.502f, 0.7f);
    public static readonly Color Yellow = new Color(0.961f, 0.769f, 0.318f, 1f);  // #f5c451
    public static readonly Color YellowDim = new Color(0.961f, 0.769f, 0.318f, 0.55f);

    // A horizontal dash.
    public static VisualElement Minus(float size, Color color)
    {
        // Ignoring picking lets clicks reach the enclosing toggle or button.
        var element = new VisualElement { name = "note-minus-glyph", pickingMode = PickingMode.Ignore };
        element.style.width = size;
        element.style.height = size;
        // Min sizes plus flexShrink 0 keep the glyph square when the parent layout is tight.
        element.style.minWidth = size;
        element.style.minHeight = size;
        element.style.flexShrink = 0;

        element.generateVisualContent += ctx =>
        {
            var r = ctx.visualElement.contentRect;
            // Skips drawing while layout has not yet given the element a usable size.
            if (r.width < 2f || r.height < 2f)
                return;

            float pad = r.width * 0.14f;
            float midY = r.height * 0.5f;

            var p = ctx.painter2D;
            p.strokeColor = color;
            // The floor keeps the stroke visible at small sizes.
            p.lineWidth = Mathf.Max(1.8f, r.height * 0.15f);
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(new Vector2(pad, midY));
            p.LineTo(new Vector2(r.width - pad, midY));
            p.Stroke();
        };

        return element;
    }

    // An upward-right arrow (line from lower-left to upper-right with a
    // triangular head at the upper-right).
    public static VisualElement Arrow(float size, Color color)
    {
        var element = new VisualElement { name = "note-arrow-glyph", pickingMode = PickingMode.Ignore };
        element.style.width = size;
        element.style.height = size;
        element.style.minWidth = size;
        element.style.minHeight = size;
        element.style.flexShrink = 0;

        element.generateVisualContent += ctx =>
        {
            var r = ctx.visualElement.contentRect;
            if (r.width < 2f || r.height < 2f)
                return;

            float pad = r.width * 0.16f;
            // Painter2D y grows downward, so height - pad is the lower edge.
            Vector2 start = new Vector2(pad, r.height - pad);            // lower-left tail
            Vector2 tip = new Vector2(r.width - pad, pad);               // upper-right head tip

            var p = ctx.painter2D;

            Vector2 towardTip = (tip - start).normalized;
            float headLength = r.width * 0.42f;
            // The shaft stops 72% of the way into the head, so its round cap is hidden under the
            // triangle. At size 24: pad 3.84, headLength 10.08, and the shaft ends about 7.26
            // before the tip.
            Vector2 headFoot = tip - towardTip * headLength * 0.72f;

            // Shaft, drawn from the tail to the back of the head.
            p.strokeColor = color;
            p.lineWidth = Mathf.Max(1.6f, r.width * 0.13f);
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(start);
            p.LineTo(headFoot);
            p.Stroke();

            // Arrowhead, filled triangle pointing at tip.
            Vector2 normal = new Vector2(-towardTip.y, towardTip.x);
            float halfWidth = headLength * 0.44f;
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(tip);
            p.LineTo(tip - towardTip * headLength + normal * halfWidth);
            p.LineTo(tip - towardTip * headLength - normal * halfWidth);
            p.ClosePath();
            p.Fill();
        };

        return element;
    }

    // The note-sheet glyph reused for the fold-note panel toggle: a portrait
    // sheet with the top-right corner folded. When "filled" the sheet body is
    // painted solid (like the tool button icon); the fold stays a darker cut.
    public static VisualElement Note(float size, Color color, bool filled)
    {
        var element = new VisualElement { name = "note-sheet-glyph", pickingMode = PickingMode.Ignore };
        element.style.width = size;
        element.style.height = size;
        element.style.minWidth = size;
        element.style.minHeight = size;
        element.style.flexShrink = 0;

        element.generateVisualContent += ctx =>
        {
            var r = ctx.visualElement.contentRect;
            // Tighter than the other glyphs because the sheet needs room for the inset, the fold
            // and the text lines.
            if (r.width < 4f || r.height < 4f)
                return;

            var p = ctx.painter2D;

            // Sheet occupies the full box with a small inset so the stroke is
            // not clipped. Folded top-right corner cut-out.
            float inset = r.width * 0.12f;
            float left = inset;
            float right = r.width - inset;
            float top = inset;
            float bottom = r.height - inset;
            // The fold is derived from width only, which assumes a square box. At size 24: inset
            // 2.88, sheet width 18.24, fold about 5.84.
            float fold = (right - left) * 0.32f;

            p.BeginPath();
            p.MoveTo(new Vector2(left, top));
            p.LineTo(new Vector2(right - fold, top));
            p.LineTo(new Vector2(right, top + fold));
            p.LineTo(new Vector2(right, bottom));
            p.LineTo(new Vector2(left, bottom));
            p.ClosePath();

            if (filled)
            {
                p.fillColor = color;
                p.Fill();
            }
            else
            {
                p.strokeColor = color;
                p.lineWidth = Mathf.Max(1.4f, r.width * 0.09f);
                p.Stroke();
            }

            // Folded corner crease (always drawn, in the panel/button's dark
            // background colour when filled so it reads as a cut-out). A fold
            // stroke is darker than the green-filled body so the green button
            // icon clearly shows the corner turned up, not just an outline.
            Color foldColor = filled ? new Color(0.06f, 0.07f, 0.09f, 1f) : color;
            p.strokeColor = foldColor;
            p.lineWidth = Mathf.Max(1.2f, r.width * 0.08f);
            p.BeginPath();
            p.MoveTo(new Vector2(right - fold, top));
            p.LineTo(new Vector2(right - fold, top + fold));
            p.LineTo(new Vector2(right, top + fold));
            p.Stroke();

            // A couple of text lines inside the sheet, drawn with the crease stroke.
            float lineLeft = left + (right - left) * 0.18f;
            float lineRight = right - (right - left) * 0.18f;
            for (int i = 0; i < 2; i++)
            {
                // The two lines sit at 58% and 78% of the sheet height, below the fold.
                float y = top + (bottom - top) * (0.58f + i * 0.20f);
                p.BeginPath();
                p.MoveTo(new Vector2(lineLeft, y));
                p.LineTo(new Vector2(lineRight, y));
                p.Stroke();
            }
        };

        return element;
    }

    // Procedural tool icon matching the Notes icon: a white portrait note with
    // the top-right corner folded. Generated once; shown on the toolbox button.
    private static Texture2D cachedToolIcon;

    public static Texture2D ToolIcon()
    {
        // A destroyed texture compares equal to null in Unity, so it would be rebuilt here rather
        // than returned.
        if (cachedToolIcon != null)
            return cachedToolIcon;

        const int size = 64;
        // Unity's texture constructor does not clear its pixels, so every pixel is set below
        // before upload.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "NotesToolIcon";
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        var pixels = new Color32[size * size];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(255, 255, 255, 0);

        // Sheet bounds (inset) and folded corner size on a 64px canvas.
        int left = 9, right = 55, bottom = 9, top = 55, fold = 16, stroke = 7;

        for (int y = bottom; y < top; y++)
        {
            for (int x = left; x < right; x++)
            {
                // Inside the folded corner triangle (top-right) is cut out.
                bool inFold = y < bottom + fold && x > right - fold + (y - bottom);
                if (inFold)
                    continue;

                bool onBorder = x < left + stroke || x >= right - stroke ||
                                y < bottom + stroke || y >= top - stroke;

                // Diagonal crease line along the fold.
                bool onCrease = y < bottom + fold &&
                                Mathf.Abs(x - (right - fold) - (y - bottom)) < stroke;

                // A few horizontal text lines.
                bool onText = x > left + stroke + 4 && x < right - stroke - 4 &&
                              ((y >= bottom + 34 && y < bottom + 34 + 7) ||
                               (y >= bottom + 46 && y < bottom + 46 + 7));

                if (onBorder || onCrease || onText)
                {
                    // SetPixels32 stores row 0 at the bottom of the texture, but y here counts
                    // down from the image's top edge, so rows are flipped. With bottom = 9 the
                    // fold therefore sits at the visual top-right.
                    int idx = (size - 1 - y) * size + x;
                    pixels[idx] = new Color32(255, 255, 255, 255);
                }
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are updated, and the pixel copy stays readable on the CPU.
        texture.Apply(false, false);

        cachedToolIcon = texture;
        return cachedToolIcon;
    }
}
