using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps a UIElements rename field's text input the same height and size as the
/// readout row, so the field does not grow taller than the text it holds.
/// </summary>
public static class RenameFieldStyler
{
    // Shared style values for the field and its text elements.
    public static float fontSize     = 11f;
    /// <summary>
    /// Kept below fieldHeight so the text line fits inside the field with no vertical padding.
    /// </summary>
    public static float minTextHeight = 14f;
    public static float fieldHeight  = 22f;

    /// <summary>
    /// A null field is ignored. Calling this again on the same field only re-sets the same values.
    /// </summary>
    public static void Apply(TextField field)
    {
        if (field == null) return;
        field.style.color      = Color.white;
        field.style.fontSize   = fontSize;
        field.style.height     = fieldHeight;
        field.style.minHeight  = fieldHeight;
        // With flexShrink 0 a crowded parent row cannot squeeze the field below fieldHeight.
        field.style.flexShrink = 0f;

        field.style.paddingTop    = 0f;
        field.style.paddingBottom = 0f;
        field.style.marginTop     = 0f;
        field.style.marginBottom  = 0f;

        // The input text element (.unity-text-input) gets the readout's text min-height
        // so the input box lines up with the readout.
        VisualElement input = field.Q("unity-text-input");
        if (input != null)
        {
            // Opaque dark backdrop behind the text.
            input.style.color           = Color.white;
            input.style.backgroundColor = new Color(0.15f, 0.15f, 0.15f, 1f);
            input.style.fontSize        = fontSize;
            input.style.paddingTop    = 0f;
            input.style.paddingBottom = 0f;
            input.style.marginTop     = 0f;
            input.style.marginBottom  = 0f;
            input.style.minHeight     = minTextHeight;
            input.style.flexShrink    = 0f;
            input.style.overflow      = Overflow.Visible;
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
        }

        // The input is only styled as text when the queried element is itself a TextElement;
        // otherwise its text children are covered by the query below.
        if (input is TextElement inputText)
        {
            ApplyToTextElement(inputText);
        }

        // Every TextElement under the field, the input included, gets the same font size, zero
        // padding and minimum height, so no inner label pushes the row taller than fieldHeight.
        foreach (var te in field.Query<TextElement>().ToList())
        {
            ApplyToTextElement(te);
        }
    }

    public static void ApplyToTextElement(TextElement te)
    {
        if (te == null) return;
        te.style.color           = Color.white;
        te.style.fontSize        = fontSize;
        te.style.paddingTop    = 0f;
        te.style.paddingBottom = 0f;
        te.style.marginTop     = 0f;
        te.style.marginBottom  = 0f;
        te.style.minHeight     = minTextHeight;
        te.style.flexShrink    = 0f;
        te.style.flexGrow      = 1f;
        te.style.overflow      = Overflow.Visible;
        te.style.unityTextAlign = TextAnchor.MiddleLeft;
    }
}
