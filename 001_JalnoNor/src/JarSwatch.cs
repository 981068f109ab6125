using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One paint rendered as a jar: its brand, line, code, name and colour, plus
/// the UI elements JarSwatchArt builds for it.
/// </summary>
public class JarSwatch
{
    /// <summary>
    /// Position as a share of the viewport, so it holds when the viewport is resized.
    /// </summary>
    public float normX;     // normalized 0..1 inside the viewport
    public float normY;
    public VisualElement element;
    public VisualElement lid;
    public VisualElement fill;
    public VisualElement caret;

    public string brand = "";
    public string line = "";
    public string code = "";
    public string paintName = "";
    public string hex = "";
    public Color color = Color.white;

    /// <summary>
    /// The paint's full name.  A paint without a code leaves the code out
    /// instead of printing a double space where it belongs.
    /// </summary>
    public string DisplayName()
    {
        // Only the code is skipped; an empty brand or line still leaves a double space.
        if (string.IsNullOrEmpty(code))
            return brand + " " + line + " " + paintName;
        return brand + " " + line + " " + code + " " + paintName;
    }

    public string Tooltip()
    {
        // Converting to Color32 gives 0..255 channel values for the RGB line.
        Color32 b = color;
        return DisplayName() + "\n"
            + hex + "   RGB " + b.r + ", " + b.g + ", " + b.b + "\n"
            + "Click the glass to paint with it. Drag the lid to move it.\n"
            + "Alt+click the glass to put it away.\n"
            + "Click the caret on the lid, or right-click the jar, for more.";
    }

    public static JarSwatch FromEntry(PaintEntry e)
    {
        var j = new JarSwatch();
        // A null entry gives a blank white swatch instead of failing.
        if (e == null) return j;
        j.brand = e.brand;
        j.line = e.line;
        j.code = e.code;
        j.paintName = e.name;
        j.hex = e.hex;
        j.color = e.rgb;
        return j;
    }
}

/// <summary>
/// Builds the jar UI: a lid with a menu button at its right-hand end, a neck,
/// and a glass body carrying a coloured fill and a shine.
/// </summary>
public static class JarSwatchArt
{
    // Height of the glass fill, as a share of the glass.
    public const float FillPercent = 74f;

    public static VisualElement Build(JarSwatch jar)
    {
        if (jar == null) return null;

        var root = new VisualElement();
        root.AddToClassList("jar-swatch");
        root.tooltip = jar.Tooltip();

        // --- the lid
        var lid = new VisualElement();
        lid.AddToClassList("jar-lid");
        var band = new VisualElement();
        band.AddToClassList("jar-lid-band");
        lid.Add(band);

        // The menu button lives inside the lid, at its right-hand end.
        Button caret = new Button();
        caret.AddToClassList("jar-menu-btn");
        caret.tooltip = "More for this paint";
        var tri = new VisualElement();
        tri.AddToClassList("jar-menu-tri");
        tri.pickingMode = PickingMode.Ignore;
        // The triangle is drawn in code, and ignores picking so clicks reach the caret button.
        tri.generateVisualContent += RefWindowGlyphs.DrawMenuCaret;
        caret.Add(tri);
        lid.Add(caret);

        // --- the neck then the glass
        var neck = new VisualElement();
        neck.AddToClassList("jar-neck");

        var body = new VisualElement();
        body.AddToClassList("jar-body");

        var fill = new VisualElement();
        fill.AddToClassList("jar-fill");
        fill.style.height = Length.Percent(FillPercent);
        body.Add(fill);

        var shine = new VisualElement();
        shine.AddToClassList("jar-shine");
        shine.pickingMode = PickingMode.Ignore;
        body.Add(shine);

        root.Add(lid);
        root.Add(neck);
        root.Add(body);

        jar.element = root;
        jar.lid = lid;
        jar.fill = fill;
        jar.caret = caret;
        // Sets the fill colour and refreshes the tooltip now that element and fill are assigned.
        Tint(jar);
        return root;
    }

    // --- colour
    public static void Tint(JarSwatch jar)
    {
        if (jar == null || jar.fill == null) return;
        var c = jar.color;
        // Alpha is forced to 1 so the fill is always opaque whatever alpha the paint's colour
        // carries.
        c.a = 1f;
        jar.fill.style.backgroundColor = c;
        // Refreshes the tooltip as well, so its RGB line follows the colour after a change.
        if (jar.element != null) jar.element.tooltip = jar.Tooltip();
    }
}
