using UnityEngine;
using UnityEngine.UIElements;

// Shared text-field widgets for the notes UI: a single-line title and an auto-growing body
// editor in the same skin, differently sized. Keeping the look here keeps both in agreement.
public static class NotesTextField
{
    // Flat skin colors for the text, the input plate and its outline.
    static readonly Color TextWhite = new Color(0.902f, 0.914f, 0.937f, 1f);
    static readonly Color Plate = new Color(0.086f, 0.102f, 0.129f, 1f);
    static readonly Color Edge = new Color(0.149f, 0.169f, 0.204f, 1f);

    // The title: one row, bold.
    public static TextField Title(string value)
    {
        var f = new TextField { name = "note-title-field" };
        // A null value becomes an empty string, so the field never starts out holding null.
        f.value = value ?? "";
        f.isDelayed = false;
        // The toolbar styling goes on first so that Dress can then override font size, colors and
        // border.
        ToolbarNumberField.Apply(f);
        Dress(f, 13f, bold: true);
        // Sit flush, no side margins
        f.style.marginLeft = 0f;
        f.style.marginRight = 0f;
        return f;
    }

    // The notes: a multiline field whose height grows with the text.
    public static TextField Body(string value)
    {
        var f = new TextField { name = "note-body-field", multiline = true };
        f.value = value ?? "";
        f.isDelayed = false;
        var t = f.style;
        t.flexGrow = 0f;
        t.flexShrink = 0f;
        t.marginLeft = 0f;
        t.marginRight = 0f;
        t.marginTop = 0f;
        t.marginBottom = 0f;
        t.whiteSpace = WhiteSpace.Normal;       // wrap instead of horizontal scrolling
        Dress(f, 12f, bold: false);
        // Looked up by its class name, because the multiline input is a separate element from the
        // field box.
        var input = f.Q(className: "unity-text-field__input");
        if (input != null)
        {
            // the input needs the same explicit wrap, else it scrolls sideways like a code editor
            input.style.whiteSpace = WhiteSpace.Normal;
            input.style.flexGrow = 1f;
        }
        return f;
    }

    // Sets the input's font size. For a single-line field the box height follows the size,
    // never dropping below the toolbar field height.
    public static void SetFontSize(TextField f, float size, bool singleLine)
    {
        if (f == null) return;
        // Only the inner input gets the size; the outer field keeps its own style.
        var input = f.Q("unity-text-input");
        if (input != null) input.style.fontSize = size;
        if (!singleLine) return;

        // The 12 points leave room for padding and border; at size 13 the field is
        // max(fieldHeight, 25).
        float fieldH = Mathf.Max(ToolbarNumberField.fieldHeight, size + 12f);
        f.style.height = fieldH;
        f.style.minHeight = fieldH;
        if (input != null)
            input.style.minHeight = Mathf.Max(ToolbarNumberField.minTextHeight, size + 4f);
    }

    // Gives the unity-text-input box the dock's own plate, text color and a fixed outline.
    static void Dress(TextField f, float fontSize, bool bold)
    {
        var input = f.Q("unity-text-input");
        // Without the input element nothing is styled, and the field keeps the default look.
        if (input == null) return;
        var s = input.style;
        s.color = TextWhite;
        s.fontSize = fontSize;
        s.backgroundColor = Plate;
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        s.borderTopColor = Edge; s.borderBottomColor = Edge; s.borderLeftColor = Edge; s.borderRightColor = Edge;
        s.borderTopLeftRadius = 5; s.borderTopRightRadius = 5;
        s.borderBottomLeftRadius = 5; s.borderBottomRightRadius = 5;
        s.paddingLeft = 6; s.paddingRight = 6;
        if (bold) s.unityFontStyleAndWeight = FontStyle.Bold;
    }
}
