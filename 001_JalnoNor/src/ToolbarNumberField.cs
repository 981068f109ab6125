using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Gives a text field the compact look of the tool bars' number fields: one fixed row height,
/// small type, no padding, dark input box, so it lines up with the bar's buttons and labels.
/// </summary>
public static class ToolbarNumberField
{
    public static float fieldHeight = 22f;
    /// <summary>Height of the text line inside the field; below fieldHeight so it fits.</summary>
    public static float minTextHeight = 14f;
    public static float fontSize = 11f;

    /// <summary>A null field is ignored; applying twice sets the same values.</summary>
    public static void Apply(TextField field)
    {
        if (field == null) return;
        field.style.height = fieldHeight;
        field.style.minHeight = fieldHeight;
        field.style.flexShrink = 0f;
        field.style.marginTop = 0f;
        field.style.marginBottom = 0f;
        field.style.paddingTop = 0f;
        field.style.paddingBottom = 0f;
        VisualElement input = field.Q("unity-text-input");
        if (input != null)
        {
            input.style.backgroundColor = new Color(0.11f, 0.12f, 0.15f, 1f);
            input.style.color = Color.white;
            input.style.fontSize = fontSize;
            input.style.minHeight = minTextHeight;
            input.style.paddingTop = 0f;
            input.style.paddingBottom = 0f;
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
        }
        foreach (TextElement te in field.Query<TextElement>().ToList())
        {
            te.style.fontSize = fontSize;
            te.style.minHeight = minTextHeight;
        }
    }
}
