/*
 * At Start, loads two fonts from Resources and applies them. The proportional font is set on the
 * document root, for elements to inherit. The monospace font goes on each element that already
 * carries the mono class. If neither font loads, nothing is changed.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Applies the UI and monospace fonts to the UIToolkit document at startup. The fonts are loaded
/// from Resources/Fonts.
/// </summary>
public class FontController : MonoBehaviour
{
    public UIDocument uiDocument;

    [Tooltip("Resources-relative path to the proportional UI font")]
    public string uiFontResource = "Fonts/SpaceGrotesk";

    [Tooltip("Resources-relative path to the monospace font")]
    public string monoFontResource = "Fonts/JetBrainsMono";

    private Font uiFont;
    private Font monoFont;

    private void Start()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(true);

        uiFont = Resources.Load<Font>(uiFontResource);
        monoFont = Resources.Load<Font>(monoFontResource);

        if (uiFont == null && monoFont == null)
            return;

        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root != null) ApplyFonts(root);
        else if (uiDocument != null && uiDocument.rootVisualElement != null)
            uiDocument.rootVisualElement.schedule.Execute(() => ApplyFonts(uiDocument.rootVisualElement));
    }

    public void ApplyFonts(VisualElement root)
    {
        if (root == null) return;

        if (uiFont != null)
            root.style.unityFont = new StyleFont(uiFont);

        if (monoFont != null)
        {
            // Only elements present when this runs get the mono font; elements added later need
            // another ApplyFonts call.
            root.Query<VisualElement>(classes: "mono").ForEach(
                e => e.style.unityFont = new StyleFont(monoFont));
        }
    }
}
