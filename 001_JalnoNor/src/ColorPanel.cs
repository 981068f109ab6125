using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The colour panel: shows a colour in its picker swatch without changing the brush.</summary>
public class ColorPanel : MonoBehaviour
{
    [Tooltip("The main UI holding the picker swatch.")]
    public UIDocument uiDocument;

    [Tooltip("Name of the swatch element that shows the picker's colour.")]
    public string swatchName = "color-fab";

    /// <summary>The colour the picker shows.</summary>
    public Color shownColor = Color.white;

    public void ShowColorInPicker(Color color)
    {
        shownColor = color;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement swatch = root != null ? root.Q<VisualElement>(swatchName) : null;
        if (swatch != null) swatch.style.backgroundColor = new Color(color.r, color.g, color.b, 1f);
    }
}
