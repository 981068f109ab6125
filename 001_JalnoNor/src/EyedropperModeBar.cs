/*
 * Shows a two-button Precise/Average picker only while the tools panel reports the eyedropper as
 * active. Update checks that flag every frame but acts only when it changes, and builds the bar
 * the first time it is shown, under the first of several named UI containers it finds. A click
 * passes the chosen mode to the eyedropper and then reads back its averageMode to decide which
 * button to highlight. As a result, the highlight shows the eyedropper's state, not just the
 * button that was clicked.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Floating Precise / Average toggle that follows the eyedropper, the same
/// pattern as the paint-mode bar beside the paint tool. It exists so the
/// second picking mode has an obvious home instead of the little toggle
/// inside tool settings - the average circle is driven by the brush size,
/// so the mode has to sit next to that control to read as its sibling.
/// </summary>
public class EyedropperModeBar : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public EyedropperController eyedropper;
    public UIThemeController theme;
    public UIDocument uiDocument;

    VisualElement bar;
    Button preciseBtn;
    Button averageBtn;
    /// <summary>
    /// Last visibility applied; compared with the panel flag so the display style is only touched
    /// on transitions.
    /// </summary>
    bool shown;

    /// <summary>
    /// Only stores the document; the bar is built the first time the eyedropper becomes active, so
    /// the document's root need not exist yet.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    void Update()
    {
        bool on = toolsPanel != null && toolsPanel.EyedropperActive;
        // Skips when nothing changed, except while active with no bar. If EnsureBar could not
        // build the bar (no document or root), shown is still set true, and this clause makes it
        // retry every frame until the build succeeds.
        if (on == shown && !(bar == null && on)) return;
        if (on)
        {
            EnsureBar();
            if (bar != null) bar.style.display = DisplayStyle.Flex;
            RefreshButtons();
        }
        else if (bar != null)
        {
            bar.style.display = DisplayStyle.None;
        }
        shown = on;
    }

    void EnsureBar()
    {
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // Falls back through the tool-settings area, the viewport overlay, the app container and
        // finally the root, so the bar still has a parent in layouts that lack the preferred
        // container.
        var parent = root.Q("central-tool-settings")
                     ?? root.Q("viewport-overlay")
                     ?? root.Q("app") ?? root;

        bar = new VisualElement();
        bar.name = "eyedropper-modes";
        // The full-width row ignores the pointer so it does not block clicks around the pill; the
        // pill and buttons keep default picking and still receive clicks.
        bar.pickingMode = PickingMode.Ignore;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;

        var pill = new VisualElement();
        pill.style.flexDirection = FlexDirection.Row;
        pill.style.alignItems = Align.Center;
        pill.style.paddingLeft = 8; pill.style.paddingRight = 8;
        pill.style.paddingTop = 5; pill.style.paddingBottom = 5;
        pill.style.marginLeft = 2; pill.style.marginRight = 2;
        pill.style.height = 48;
        pill.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        pill.style.borderTopLeftRadius = 10; pill.style.borderTopRightRadius = 10;
        pill.style.borderBottomLeftRadius = 10; pill.style.borderBottomRightRadius = 10;
        var border = new Color(1f, 1f, 1f, 0.14f);
        pill.style.borderTopWidth = 1; pill.style.borderBottomWidth = 1;
        pill.style.borderLeftWidth = 1; pill.style.borderRightWidth = 1;
        pill.style.borderTopColor = border; pill.style.borderBottomColor = border;
        pill.style.borderLeftColor = border; pill.style.borderRightColor = border;

        var seg = new VisualElement();
        seg.AddToClassList("segmented");
        seg.style.flexDirection = FlexDirection.Row;
        seg.style.alignItems = Align.Center;

        preciseBtn = BuildSeg("Precise", "Pick the exact pixel under the cursor");
        averageBtn = BuildSeg("Average", "Pick the average color inside the sample circle (the brush size sets the circle)");
        // false selects Precise and true selects Average; both go through SetMode so the highlight
        // is recomputed after the eyedropper is updated.
        preciseBtn.clicked += () => SetMode(false);
        averageBtn.clicked += () => SetMode(true);

        seg.Add(preciseBtn);
        seg.Add(averageBtn);
        pill.Add(seg);
        bar.Add(pill);
        parent.Add(bar);

        bar.style.display = DisplayStyle.None; // Update shows it while the eyedropper is active
        // Sets the starting highlight from the eyedropper's current mode even though the bar
        // starts hidden.
        RefreshButtons();
    }

    Button BuildSeg(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("seg-btn");
        // tool-settings buttons default to flex-grow 1 + flex-basis 0, which splits the
        // pill width evenly and can let either side's text overflow into the other. Fit
        // each to its content instead.
        b.style.flexGrow = 0;
        b.style.flexBasis = StyleKeyword.Auto;
        // minWidth stops a short label from collapsing its button once flex-grow no longer
        // stretches it.
        b.style.minWidth = 64;
        b.style.marginLeft = 0; b.style.marginRight = 0;
        b.style.paddingLeft = 10; b.style.paddingRight = 10;
        return b;
    }

    void SetMode(bool average)
    {
        if (eyedropper != null) eyedropper.SetAverageMode(average);
        RefreshButtons();
    }

    void RefreshButtons()
    {
        // With no eyedropper assigned this reads as Precise, so Precise is highlighted and Average
        // is not.
        bool avg = eyedropper != null && eyedropper.averageMode;
        SetSegActive(preciseBtn, !avg);
        SetSegActive(averageBtn, avg);
    }

    // Same accent treatment as the paint-mode bar's segmented buttons.
    void SetSegActive(Button btn, bool active)
    {
        if (btn == null) return;
        if (active)
        {
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
            // The classes are applied even without a theme; with one, inline colours from the
            // current accent are written on top, with bold text on light accents.
            if (theme != null)
            {
                var accent = theme.GetAccent();
                btn.style.backgroundColor = accent;
                btn.style.color = theme.ContrastText(accent);
                theme.SetBorderColor(btn, theme.ContrastEdge(accent));
                btn.style.unityFontStyleAndWeight = theme.AccentIsLight(accent)
                    ? FontStyle.Bold
                    : FontStyle.Normal;
            }
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            // Clearing the inline values with StyleKeyword.Null hands colour, weight and border
            // colours back to the stylesheet; removing the classes alone would leave the accent
            // overrides set by the active branch.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    void OnDestroy()
    {
        // Takes the bar back out of the shared UI tree so it does not outlive this component.
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
    }
}
