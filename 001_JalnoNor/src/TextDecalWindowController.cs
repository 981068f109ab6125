/*
 * Builds a small UI Toolkit window the first time it is opened and attaches it to the document
 * root. Open shows it and focuses the text field; Close hides it. Create renders the field's text
 * with the configured font in the paint engine's brush colour (white without one), names the
 * texture after the text and hands it to the decal manager before hiding the window.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Text Decal window: a text field, and "Create Text Stamp", which renders the text with
/// TextStampGenerator in the brush colour and saves it as a decal.
/// </summary>
public class TextDecalWindowController : MonoBehaviour
{
    public UIDocument uiDocument;
    public TextDecalManager manager;
    public TextStampGenerator generator;
    public PaintEngine paintEngine;
    [Tooltip("Font the text is rendered with.")]
    public TMP_FontAsset font;

    private VisualElement window;
    private TextField textField;

    public void Open()
    {
        if (!EnsureWindow()) return;
        window.style.display = DisplayStyle.Flex;
        textField.Focus();
    }

    public void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }

    private bool EnsureWindow()
    {
        // The window is built once and reused; later calls only switch its display style.
        if (window != null) return true;
        // With no root to attach to, nothing is built and Open returns without showing anything.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        window = new VisualElement { name = "text-decal-window" };
        window.style.position = Position.Absolute;
        window.style.backgroundColor = new Color(0.08f, 0.1f, 0.12f, 0.95f);
        window.style.paddingLeft = 10; window.style.paddingRight = 10;
        window.style.paddingTop = 8; window.style.paddingBottom = 8;
        textField = new TextField("Text") { name = "text-decal-text" };
        Button create = new Button(Create) { name = "text-decal-create", text = "Create Text Stamp" };
        Button close = new Button(Close) { name = "text-decal-close", text = "Close" };
        window.Add(textField);
        window.Add(create);
        window.Add(close);
        uiDocument.rootVisualElement.Add(window);
        return true;
    }

    private void Create()
    {
        string text = textField != null ? textField.value : null;
        // Empty text, or a missing generator or manager, leaves the window open and does nothing.
        if (string.IsNullOrEmpty(text) || generator == null || manager == null) return;
        Color color = paintEngine != null ? paintEngine.brushColor : Color.white;
        Texture2D tex = generator.Generate(text, font, color);
        // A failed render is logged and the window stays open so the text can be edited.
        if (tex == null)
        {
            Debug.LogWarning("[TextDecal] Could not render '" + text + "'.");
            return;
        }
        tex.name = text;
        manager.Add(text, tex);
        Close();
    }
}
