/*
 * Builds a row of three buttons in code and attaches it to the panel's "viewport-overlay" element,
 * or to the panel root when there is none. Every frame it shows the row only while the icon
 * controller has an icon loaded, and refreshes the size and mode captions. Start hands the same
 * UIDocument to the size menu and the preview window before the buttons exist. The buttons pass
 * clicks to the size menu, to controller.SetHard and to the preview window.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The bar under the viewport while an icon is loaded: export size (opens the size menu),
/// Hard/Soft pixels and Preview.
/// </summary>
public class IconOptionBar : MonoBehaviour
{
    public IconBuilderController controller;
    public IconSizeMenu sizeMenu;
    public UIDocument uiDocument;

    private VisualElement bar;
    private Button sizeBtn;
    private Button modeBtn;

    void Start()
    {
        // Without a document or a root, Start returns early and bar stays null, so Update does
        // nothing.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return;
        if (sizeMenu != null) sizeMenu.Initialize(uiDocument);
        if (controller != null && controller.previewWindow != null) controller.previewWindow.Initialize(uiDocument);

        bar = new VisualElement();
        bar.name = "icon-option-bar";
        bar.AddToClassList("option-bar");
        bar.style.flexDirection = FlexDirection.Row;
        // The lambda reads the sizeBtn field, which is assigned before any click can happen, and
        // passes the button to the size menu.
        sizeBtn = new Button(() => { if (sizeMenu != null) sizeMenu.Toggle(sizeBtn); });
        sizeBtn.name = "icon-size-btn";
        // The mode caption follows on the next Update through ModeLabel.
        modeBtn = new Button(() => { if (controller != null) controller.SetHard(!controller.hardPixels); });
        modeBtn.name = "icon-mode-btn";
        var previewBtn = new Button(() => { if (controller != null && controller.previewWindow != null) controller.previewWindow.Open(); });
        previewBtn.name = "icon-preview-btn";
        previewBtn.text = "Preview";
        bar.Add(sizeBtn);
        bar.Add(modeBtn);
        bar.Add(previewBtn);
        (root.Q("viewport-overlay") ?? root).Add(bar);
    }

    void Update()
    {
        if (bar == null) return;
        bool shown = controller != null && controller.IsIconLoaded();
        // DisplayStyle.None also takes the row out of layout; with an export size of 64, the size
        // caption reads "64 x 64".
        bar.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        if (!shown) return;
        sizeBtn.text = controller.exportSize + " x " + controller.exportSize;
        modeBtn.text = controller.ModeLabel();
    }
}
