using UnityEngine;
using UnityEngine.UIElements;

// make a one page note ! as a ui element.
public static partial class NoteGlyphs
{
    /// This makes a note page """icon"""
    public static VisualElement BoxNote(float size, Color col, bool filled)
    {
        // The icon is a fixed size box that ignores picking, so clicks and hover land on whatever
        // holds it; the filled flag is never read.
        var icon = new VisualElement();
        icon.name = "note-glyph";
        icon.pickingMode = PickingMode.Ignore;
        icon.style.width = size;
        icon.style.height = size;
        icon.style.flexShrink = 0f;

        // Page body: a full border box with its top right corner clipped.
        var page = new VisualElement();
        page.style.position = Position.Absolute;
        page.style.left = 0f;
        page.style.top = 0f;
        page.style.right = 0f;
        page.style.bottom = 0f;
        page.style.width = Length.Percent(100f);
        page.style.height = Length.Percent(100f);
        page.style.borderTopWidth = 1f;
        page.style.borderBottomWidth = 1f;
        page.style.borderLeftWidth = 1f;
        page.style.borderRightWidth = 1f;
        page.style.borderTopColor = col;
        page.style.borderBottomColor = col;
        page.style.borderLeftColor = col;
        page.style.borderRightColor = col;
        page.style.overflow = Overflow.Hidden;
        icon.Add(page);

        // This is the clipped top corner - it reads as a folded page.
        var fold = new VisualElement();
        fold.style.position = Position.Absolute;
        fold.style.right = 0f;
        fold.style.top = 0f;
        // The fold is a square of about a third of the icon, pinned to the top right corner and
        // turned 45 degrees; the page clips it, so only a triangle shows.
        fold.style.width = size * 0.34f;
        fold.style.height = size * 0.34f;
        fold.style.backgroundColor = Color.clear;
        // Four borders of 0.17 size meet in the middle of a 0.34 square, filling it with col. At
        // 24 px each border is 4.08 px.
        fold.style.borderTopWidth = size * 0.17f;
        fold.style.borderBottomWidth = size * 0.17f;
        fold.style.borderLeftWidth = size * 0.17f;
        fold.style.borderRightWidth = size * 0.17f;
        fold.style.borderTopColor = col;
        fold.style.borderBottomColor = col;
        fold.style.borderLeftColor = col;
        fold.style.borderRightColor = col;
        fold.style.rotate = new Rotate(45f);
        page.Add(fold);

        // A page of writing: four rules, the short one last
        float pad = size * 0.1f; //notebook borders
        // Each rule is at least 1 px thick, so at small sizes the lines still show. At 24 px a
        // rule is 1.68 px.
        float rule = Mathf.Max(1f, size * 0.07f);
        float[] tops = { 0.30f, 0.46f, 0.62f, 0.77f };
        float[] ends = { 0.67f, 0.67f, 0.53f, 0.43f };
        for (int i = 0; i < tops.Length; i++)
        {
            var line = new VisualElement();
            line.style.position = Position.Absolute;
            line.style.left = pad;
            line.style.top = size * tops[i];
            // The rule width runs from the 0.1 pad to its end fraction. At 24 px the first rule is
            // 24 * 0.57 = 13.68 px wide.
            line.style.width = size * (ends[i] - 0.1f);
            line.style.height = rule;
            line.style.backgroundColor = col;
            page.Add(line);
        }
        return icon;
    }
}
