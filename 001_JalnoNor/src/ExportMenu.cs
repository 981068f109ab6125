/*
 * Shows a dropdown card under an anchor element with Export and Export As items that forward to
 * the export window. The card is rebuilt on every Open, so each item's enabled state reflects the
 * moment it was opened. It closes on an item click, on a press outside both the card and the
 * anchor, or when this component is destroyed.
 */
using UnityEngine;
using UnityEngine.UIElements;

// The Export split-button's dropdown: a popup card with "Export" and
// "Export As...". Export is only enabled while TextureExportLink has a target.

public class ExportMenu : MonoBehaviour
{
    public ExportWindowController exportWindow;
    public TextureExportLink exportLink;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement popup;
    VisualElement anchorEl;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null) return;
        var root = doc.rootVisualElement;
        // Looks up the root by class "app", not by element name, and falls back to the document
        // root.
        appRoot = root.Q(null, "app") ?? root;
    }

    void OnDestroy() { Close(); }

    public bool IsOpen() { return popup != null; }

    public void Toggle(VisualElement anchor)
    {
        if (popup != null) Close();
        else Open(anchor);
    }

    public void Open(VisualElement anchor)
    {
        // Closing first removes any previous card and its root pointer handler, so the handler is
        // never registered twice.
        Close();
        if (appRoot == null || anchor == null) return;
        anchorEl = anchor;

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");
        popup.style.position = Position.Absolute;
        popup.style.minWidth = 170f;

        // This is checked only at open time; the item does not update if the target changes while
        // the card is showing.
        bool canExport = exportLink != null && exportLink.HasTarget();
        AddItem("Export", canExport, () => { if (exportWindow != null) exportWindow.Export(); });
        AddItem("Export As...", exportWindow != null, () => { if (exportWindow != null) exportWindow.ExportAs(); });

        appRoot.Add(popup);

        var b = anchor.worldBound;
        popup.style.left = b.x;
        // The card is left-aligned with the anchor and placed 2 px below its bottom edge.
        popup.style.top = b.yMax + 2f;
        popup.RegisterCallback<GeometryChangedEvent>(OnPopupGeometry);
        // Trickle-down lets the root see every press before its target handles it, which is how
        // outside clicks are detected.
        appRoot.RegisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
    }

    public void Close()
    {
        if (appRoot != null)
            appRoot.UnregisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
        if (popup != null) { popup.RemoveFromHierarchy(); popup = null; }
    }

    void AddItem(string text, bool enabled, System.Action action)
    {
        var btn = new Button();
        btn.text = text;
        btn.AddToClassList("layer-popup-item");
        btn.SetEnabled(enabled);
        // The card closes before the action runs, so it is gone even if the action opens other UI.
        btn.clicked += () => { Close(); action(); };
        popup.Add(btn);
    }

    void OnPopupGeometry(GeometryChangedEvent evt)
    {
        if (popup == null || uiDocument == null) return;
        float rootW = uiDocument.rootVisualElement.worldBound.width;
        float menuW = popup.worldBound.width;
        // Keeps a 4 px margin from the right edge. With a root 800 wide, a card 170 wide at x 700
        // would end at 870, past 796, so left becomes 626.
        if (popup.worldBound.x + menuW > rootW - 4f)
            popup.style.left = Mathf.Max(4f, rootW - menuW - 4f);
    }

    void OnAnyPointerDown(PointerDownEvent evt)
    {
        if (popup == null) return;
        // Walks up from the pressed element. A press inside the card or on the anchor keeps it
        // open, which leaves anchor clicks to the anchor's own handler.
        for (var t = evt.target as VisualElement; t != null; t = t.parent)
            if (t == popup || t == anchorEl) return;
        Close();
    }
}
