/*
 * Lazily builds an options strip for the gem tool in the central tool-settings host. It holds an
 * angle chip, a margin chip, a divider and a readout label. The chips run through a shared
 * PopupChipBar: they read the gem tool's maxAngleDegrees and marginMm, write them back and save
 * the options on each change. The chip bar is ticked every frame while the strip is shown.
 * SetVisible builds the strip on first show, refreshes theme and values, and clears the readout;
 * hiding the strip closes the popup.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options for the gem tool, drawn as chips in the central bar: two chips, the shared range popup
/// and one readout pill.
/// </summary>
public class GemOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;

    public UIThemeController theme;
    public GemToolController gemTool;

    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    private VisualElement barRoot;
    private VisualElement panel;
    private PopupChipBar chipBar;
    private VisualElement angleChip, softChip;
    private Label readout;

    /// <summary>
    /// If the strip cannot be built because there is no document, showing it does nothing, and the
    /// readout stays unset.
    /// </summary>
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SetReadout("");
    }

    /// <summary>
    /// Live count while the tool runs. Empty text shows a blank. The full phrase goes in the tooltip
    /// too, so nothing is lost to the narrow slot.
    /// </summary>
    public void SetReadout(string text)
    {
        if (readout == null) return;
        readout.text = string.IsNullOrEmpty(text) ? " " : text;
        // The tooltip is cleared for a blank readout, so no empty hover text appears.
        readout.tooltip = string.IsNullOrEmpty(text) ? "" : text;
    }

    private void Update()
    {
        // Ticks only while the inline display is Flex, so a strip hidden by any other means is not
        // ticked.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    private void EnsureBar()
    {
        // Builds once; later calls return at once.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement appRoot = uiDocument.rootVisualElement;
        VisualElement host = appRoot.Q("central-tool-settings");
        // Host fallback order is central-tool-settings, then viewport-overlay, then app, then the
        // root itself.
        if (host == null) host = appRoot.Q("viewport-overlay") ?? appRoot.Q("app") ?? appRoot;

        barRoot = new VisualElement();
        barRoot.name = "gem-options";
        // The full-width row ignores picking, so it does not block clicks beside the panel; the
        // panel itself still receives them.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8;
        panel.style.paddingRight = 8;
        panel.style.paddingTop = 5;
        panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10; panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10; panel.style.borderBottomRightRadius = 10;
        Color frame = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor = panel.style.borderLeftColor = panel.style.borderRightColor = frame;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Angle - the whole point of this tool.
        angleChip = chipBar.BuildChip("Angle", 1f, 89f, () => gemTool != null ? gemTool.maxAngleDegrees : 0f,
            v => { if (gemTool != null) { gemTool.maxAngleDegrees = v; gemTool.SaveOptions(); } },
            v => Mathf.RoundToInt(v).ToString() + " deg",
            "How far a polygon may tilt away from the one you CLICKED and still join the fill. Measured against the clicked face every time, not from neighbour to neighbour, so the run cannot creep around a curve a degree at a time. A few degrees keeps one facet; thirty swallows a whole rounded shoulder.");
        chipBar.SetChipSnapStep(angleChip, 1f);
        panel.Add(angleChip);

        // Softness - the only reason to reach for this instead of the paint bucket.
        softChip = chipBar.BuildChip("Margin", 0f, 50f, () => gemTool != null ? gemTool.marginMm : 0f,
            v => { if (gemTool != null) { gemTool.marginMm = v; gemTool.SaveOptions(); } },
            v => v.ToString("0.#") + " mm",
            "How far in from the edges of the flat run the fill fades - the whole reason to reach for this tool instead of the paint bucket. 0 fills hard to the edge. IT IS IN MILLIMETRES ON THE MODEL, not texels, so the same margin looks the same size on a big panel and a small facet however the UVs were packed. It fades only at the run's OWN boundary: a UV seam or a material change crossing the middle of the same flat face is not an edge and is not faded.");
        softChip.style.marginLeft = 8;
        chipBar.SetChipSnapStep(softChip, 0.5f);
        panel.Add(softChip);

        chipBar.EnsurePopup();

        // Hairline between the chips and the readout.
        VisualElement divider = new VisualElement();
        divider.pickingMode = PickingMode.Ignore;
        divider.style.width = 1; divider.style.height = 22;
        divider.style.marginLeft = 2; divider.style.marginRight = 10;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        panel.Add(divider);

        readout = new Label(" ");
        readout.name = "gem-readout";
        readout.pickingMode = PickingMode.Ignore;
        readout.style.color = BarText;
        readout.style.fontSize = 11;
        readout.style.opacity = 0.8f;
        readout.style.unityTextAlign = TextAnchor.MiddleLeft;
        // A shrinkable flex item with a zero minimum width can narrow inside the row. Together
        // with hidden overflow, this makes long text end in an ellipsis, and the label never grows
        // past 420 pixels.
        readout.style.flexShrink = 1f;
        readout.style.minWidth = 0;
        readout.style.maxWidth = 420;
        readout.style.overflow = Overflow.Hidden;
        readout.style.textOverflow = TextOverflow.Ellipsis;
        panel.Add(readout);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The strip is created hidden; SetVisible sets its display right after building it.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Does nothing before the first show, because chipBar exists only after EnsureBar has run.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void OnDestroy()
    {
        // Detaches the strip so the document is not left holding elements whose owner is gone.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
