using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The small set of labels, text boxes and colours the AI tool windows (and the Tutor) are built
/// from, so they all read alike.
/// </summary>
public static class NanoBananaWidgets
{
    public static readonly Color Text = new Color(0.86f, 0.88f, 0.92f, 1f);
    public static readonly Color TextDim = new Color(0.62f, 0.65f, 0.72f, 1f);
    public static readonly Color Warn = new Color(1f, 0.72f, 0.35f, 1f);
    public static readonly Color Ok = new Color(0.55f, 0.85f, 0.55f, 1f);

    /// <summary>A heading in small bold capitals.</summary>
    public static Label SectionLabel(string text)
    {
        Label l = new Label(text);
        l.pickingMode = PickingMode.Ignore;
        l.style.color = TextDim;
        l.style.fontSize = 10;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.marginLeft = 10;
        l.style.marginRight = 10;
        l.style.marginTop = 12;
        l.style.marginBottom = 2;
        return l;
    }

    /// <summary>A wrapping paragraph.</summary>
    public static Label Body(string text)
    {
        Label l = new Label(text);
        l.pickingMode = PickingMode.Ignore;
        l.style.color = Text;
        l.style.fontSize = 11;
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginLeft = 10;
        l.style.marginRight = 10;
        l.style.marginTop = 4;
        return l;
    }

    /// <summary>A one-line text box; masked shows dots instead of what is typed (for keys).</summary>
    public static TextField Line(bool masked)
    {
        TextField f = new TextField();
        f.isPasswordField = masked;
        f.maskChar = '*';
        f.style.marginLeft = 10;
        f.style.marginRight = 10;
        return f;
    }

    /// <summary>A wrapping text box of this height in pixels.</summary>
    public static TextField Multiline(float height)
    {
        TextField f = new TextField();
        f.multiline = true;
        f.style.whiteSpace = WhiteSpace.Normal;
        f.style.height = height;
        f.style.marginLeft = 10;
        f.style.marginRight = 10;
        return f;
    }

    /// <summary>Text that is shown but cannot be changed, on a darker block.</summary>
    public static Label ReadOnlyBlock(string text)
    {
        Label l = Body(text);
        l.style.color = TextDim;
        l.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
        l.style.paddingLeft = 8;
        l.style.paddingRight = 8;
        l.style.paddingTop = 6;
        l.style.paddingBottom = 6;
        l.style.marginTop = 6;
        return l;
    }
}
