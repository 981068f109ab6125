using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The option bar that opens with the Guides feature: [+X] [Edit] [Y+]
/// [Clear All], a faint separator, then the count readout ("1 guide" /
/// "N guides" / "No guides"). The bar sits on a translucent near-black
/// rounded surface and is added to the "central-tool-settings" element
/// (falling back to "viewport-overlay", "app" or the document root).
/// Every button is a 28px "tbtn" / "tbtn-edged" pill with a 6px gap.
/// </summary>
public class GuidesOptionBar : MonoBehaviour
{
    public GuidesController controller;

    public const string BarName = "guides-options";

    /// <summary>The colour of the Edit label and underline while edit mode is on.</summary>
    public static readonly Color EditCyan = new Color(0x2E / 255f, 0xE6 / 255f, 0xC9 / 255f, 1f);

    /// <summary>
    /// A light grey-blue used only for the dim count readout.
    /// </summary>
    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    private VisualElement barRoot;
    private Button editBtn;
    private Label editLabel;
    private VisualElement editUnderline;
    private Label readout;
    /// <summary>
    /// Starts empty, so the first refresh always writes the text because the readout text is never
    /// empty.
    /// </summary>
    private string lastText = "";
    /// <summary>
    /// Transparent black forces the first Update after the bar opens to run SyncEditLook.
    /// </summary>
    private Color appliedAccent = new Color(0f, 0f, 0f, 0f);

    /// <summary>
    /// GuidesController calls this: the bar appears only while Guides is up.
    /// </summary>
    public void SetVisible(bool on)
    {
        // The bar is built lazily on first show; hiding it before it exists does nothing.
        if (on)
            EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on)
        {
            RefreshReadout();
            SyncEditLook();
        }
    }

    /// <summary>Re-reads the store's count into the readout (text changes only).</summary>
    public void RefreshReadout()
    {
        // Does nothing until EnsureBar has created the readout.
        if (readout == null || controller == null || controller.store == null)
            return;
        int n = controller.store.Count;
        // For example, 0 gives "No guides", 1 gives "1 guide" and 5 gives "5 guides".
        string text = n == 0 ? "No guides" : (n == 1 ? "1 guide" : n + " guides");
        // Skips assigning the same text, so the label is not changed again on every store event.
        if (text == lastText)
            return;
        lastText = text;
        readout.text = text;
    }

    /// <summary>
    /// Look of the Edit button: ON = cyan label + a cyan line under the word,
    /// OFF = label in the theme accent with no underline.
    /// </summary>
    public void SyncEditLook()
    {
        // Before the bar is built there is nothing to colour.
        if (editLabel == null || editUnderline == null)
            return;
        bool edit = controller != null && controller.overlay != null && controller.overlay.editMode;
        // With edit off, the label uses the theme accent; with edit on, it is always EditCyan.
        editLabel.style.color = edit ? (StyleColor)EditCyan : (StyleColor)Accent();
        editUnderline.style.backgroundColor = edit ? (StyleColor)EditCyan : new StyleColor(Color.clear);
    }

    /// <summary>Re-applies the Edit look when the theme accent changes while the bar is shown.</summary>
    private void Update()
    {
        // While the bar is hidden, accent changes are skipped. SetVisible(true) runs SyncEditLook
        // again when the bar reopens.
        if (barRoot == null || barRoot.style.display == DisplayStyle.None)
            return;
        Color current = Accent();
        if (current == appliedAccent)
            return;
        appliedAccent = current;
        SyncEditLook();
    }

    private Color Accent()
    {
        if (controller != null && controller.theme != null)
            return controller.theme.GetAccentVivid();
        // This falls back to the same cyan as edit mode, so until a theme exists the on and off
        // looks differ only by the underline.
        return EditCyan; // fallback until a theme reports
    }

    private void EnsureBar()
    {
        // Builds the bar once; later calls only return.
        if (barRoot != null)
            return;
        // If the document or its root is missing, the bar is not built; the next SetVisible(true)
        // tries again.
        if (controller == null || controller.uiDocument == null)
            return;
        VisualElement root = controller.uiDocument.rootVisualElement;
        if (root == null)
            return;

        // Placement: the tool-settings slot, with document-level fallbacks.
        VisualElement host = root.Q<VisualElement>("central-tool-settings");
        // The search stops at the first match in this order, and the document root is the last
        // fallback, so a host is always found.
        if (host == null)
            host = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = BarName;
        // Only the bar's empty padding ignores clicks; the pill and its buttons still receive
        // them.
        barRoot.pickingMode = PickingMode.Ignore; // empty padding region passes clicks through
        IStyle c = barRoot.style;
        c.flexDirection = FlexDirection.Row;
        c.justifyContent = Justify.Center;
        c.alignItems = Align.Center;

        VisualElement pill = new VisualElement();
        IStyle s = pill.style;
        s.flexDirection = FlexDirection.Row;
        s.alignItems = Align.Center;
        s.paddingLeft = 8f;
        s.paddingRight = 8f;
        s.paddingTop = 5f;
        s.paddingBottom = 5f;
        // A 48px pill holds 28px buttons plus the 5px top and bottom padding.
        s.height = 48f;
        // Dark translucent surface + rounded corners + thin faint edges.
        s.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        s.borderTopLeftRadius = 10f;
        s.borderTopRightRadius = 10f;
        s.borderBottomLeftRadius = 10f;
        s.borderBottomRightRadius = 10f;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
        s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = edge;

        Button addH = MakeButton("+X", "Add a horizontal guide, across the viewport");
        // Each click handler checks controller at click time, because the field can be cleared
        // after the bar is built.
        addH.clicked += () => { if (controller != null) controller.AddHorizontal(); };
        pill.Add(addH);

        pill.Add(BuildEditButton());

        Button addV = MakeButton("Y+", "Add a vertical guide, down the viewport");
        addV.clicked += () => { if (controller != null) controller.AddVertical(); };
        pill.Add(addV);

        Button clear = MakeButton("Clear All", "Remove every guide in this scene");
        clear.clicked += () => { if (controller != null) controller.ClearAll(); };
        pill.Add(clear);

        // Separator rule between the buttons and the count readout -
        // a faint divider.
        VisualElement sep = new VisualElement();
        sep.pickingMode = PickingMode.Ignore;
        sep.style.width = 1f;
        sep.style.height = 22f;
        sep.style.marginLeft = 2f;
        sep.style.marginRight = 10f;
        sep.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        pill.Add(sep);

        // The count readout: dim - a passive count, not a control (clicks
        // pass through).
        readout = new Label("No guides");
        readout.name = "guides-count-readout";
        readout.pickingMode = PickingMode.Ignore;
        IStyle ri = readout.style;
        ri.color = BarText;
        ri.fontSize = 11f;
        ri.opacity = 0.8f;
        ri.marginRight = 2f;
        ri.unityTextAlign = TextAnchor.MiddleLeft;
        // The minimum width keeps the pill from resizing when the text changes, for example from
        // "1 guide" to "12 guides".
        ri.minWidth = 66f;
        pill.Add(readout);

        barRoot.Add(pill);
        host.Add(barRoot);

        // The bar is created hidden; SetVisible applies the display state right after EnsureBar
        // returns.
        barRoot.style.display = DisplayStyle.None; // opened by the feature
        RefreshReadout();
        SyncEditLook();
    }

    /// <summary>
    /// The Edit button: a bold "Edit" label with a line directly under it,
    /// coloured while edit mode is on (see SyncEditLook).
    /// </summary>
    private Button BuildEditButton()
    {
        // The button text is empty because the label and underline are added as child elements, so
        // the underline can sit under the word.
        editBtn = MakeButton("", "Move and remove guides. Alt+click a guide, or drag it off the side, to remove it");
        editBtn.clicked += () => { if (controller != null) controller.ToggleEdit(); };

        VisualElement content = new VisualElement();
        // Picking is ignored on the children so clicks land on the button itself and fire clicked.
        content.pickingMode = PickingMode.Ignore;
        content.style.flexDirection = FlexDirection.Column;
        content.style.alignItems = Align.Center;

        editLabel = new Label("Edit");
        editLabel.pickingMode = PickingMode.Ignore;
        editLabel.style.fontSize = 12f;
        editLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        editUnderline = new VisualElement();
        editUnderline.pickingMode = PickingMode.Ignore;
        editUnderline.style.height = 1f;
        editUnderline.style.marginTop = 1f;
        // The underline spans the content column, which is only as wide as the word "Edit".
        editUnderline.style.width = Length.Percent(100f);

        content.Add(editLabel);
        content.Add(editUnderline);
        editBtn.Add(content);
        return editBtn;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28f; // the pill height
        s.marginLeft = 0f;
        s.marginRight = 6f; // the button gap
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        return b;
    }

    /// <summary>
    /// Removes the bar from its host so the UI document does not keep an orphaned bar after this
    /// component is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }
}
