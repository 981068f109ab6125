/*
 * Builds a small floating option bar in code the first time it is opened and keeps reusing it,
 * placing it over the viewport overlay, the app root or the document root, whichever is found
 * first. The segmented control turns its string values into gizmo modes, and RefreshMode turns the
 * gizmo's mode back into those strings so the two stay in step. SetOpen must be called with on set
 * to true before the refresh and hint methods can do anything, because they return quietly while
 * their elements are still null. Done hands control back by disarming the gizmo.
 */
using UnityEngine;
using UnityEngine.UIElements;

////////////////////////////////////////////////////////////
// Reference gizmo - option bar.
//
// A small bar over the viewport that switches the gizmo between moving, turning and
// sizing the reference, shows the current readout and a hint, and offers Done to put
// the gizmo away.
////////////////////////////////////////////////////////////
public class ReferenceGizmoOptionBar : MonoBehaviour
{
    /// <summary>
    /// Panel pixels between the top of the host and the bar.
    /// </summary>
    public const float TopGap = 8f;

    public UIDocument uiDocument;
    public UIThemeController theme;
    public ReferenceGizmoController gizmo;

    private VisualElement bar;
    private VisualElement panel;
    private SegmentedControl modeSeg;
    private Label readoutLabel;
    private Label hintLabel;
    private Button doneBtn;

    /// <summary>
    /// Show or hide the bar. When shown, the mode and readout are refreshed and the hint
    /// reflects whether the reference was just turned on so it can be aimed.
    /// </summary>
    public void SetOpen(bool on, bool ghostWasTurnedOn)
    {
        // The bar is only built when opening, so closing it before it ever existed creates nothing
        // and just returns.
        if (on) EnsureBar();
        // Still null when the document or its root is missing, in which case opening does nothing.
        if (bar == null) return;

        bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // When hiding, skip the refresh so no gizmo state is read for a bar nobody can see.
        if (!on) return;

        // Syncs the segmented control to the gizmo's current mode, since the control starts on
        // "move" whatever mode the gizmo is in.
        RefreshMode();
        RefreshReadout();
        SetHint(ghostWasTurnedOn
            ? "Reference shown so you can aim it. Drag a handle. Shift snaps. Right drag still orbits."
            : "Drag a handle. Shift snaps. Right drag still orbits the camera.");
    }

    ////////////////////////////////////////////////////////////
    // Built from code rather than from a .uxml document.
    ////////////////////////////////////////////////////////////
    private void EnsureBar()
    {
        // Guards against adding a second bar to the host on repeated opens.
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument lets the lookup find an inactive theme controller too.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;

        // Prefer the viewport overlay, then the app root, then the document root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        bar = new VisualElement();
        bar.name = "reference-gizmo-options";
        // The full-width strip ignores the pointer, so clicks beside the panel still reach the
        // viewport under it; the panel and its button keep the default picking.
        bar.pickingMode = PickingMode.Ignore;

        IStyle s = bar.style;
        s.position = Position.Absolute;
        s.left = 0f;
        s.right = 0f;
        s.top = TopGap;
        s.flexDirection = FlexDirection.Row;
        s.justifyContent = Justify.Center;
        s.alignItems = Align.Center; // <-- no stretch: let the panel size to its content

        panel = new VisualElement();
        IStyle ps = panel.style;
        ps.flexDirection = FlexDirection.Column;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 12f;
        ps.paddingRight = 12f;
        ps.paddingTop = 6f;
        ps.paddingBottom = 6f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.96f);
        ps.borderTopLeftRadius = 10f;
        ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f;
        ps.borderBottomRightRadius = 10f;
        Color edge = new Color(0.031f, 0.039f, 0.051f, 0.90f);
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = edge; ps.borderBottomColor = edge;
        ps.borderLeftColor = edge; ps.borderRightColor = edge;

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;

        Label tag = new Label("REFERENCE");
        tag.style.fontSize = 10f;
        tag.style.unityFontStyleAndWeight = FontStyle.Bold;
        tag.style.color = new StyleColor(new Color(0.62f, 0.66f, 0.72f, 1f));
        tag.style.marginRight = 10f;
        tag.pickingMode = PickingMode.Ignore;
        row.Add(tag);

        // This needs the theme found above; if none was found, the control is built with a null
        // theme.
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        // Set before Build so the handler is in place from the start.
        modeSeg.onChange = OnModeChanged;
        VisualElement seg = modeSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "move", label = "Move", tooltip = "Drag an arrow to slide the reference along that world axis." },
            new SegmentedControl.Option { value = "turn", label = "Turn", tooltip = "Drag a ring to rotate the reference about that world axis. Red is pitch, green is yaw, blue is roll, and each one writes the box of the same name in Meshes > REFERENCE MESH." },
            new SegmentedControl.Option { value = "size", label = "Size", tooltip = "Drag the box to scale the reference. UNIFORM only - the fit holds one scale multiplier, so there is nothing to stretch on one axis and this control does not pretend otherwise." }
        }, "move");
        row.Add(seg);

        readoutLabel = new Label("");
        readoutLabel.style.fontSize = 11f;
        readoutLabel.style.marginLeft = 12f;
        readoutLabel.style.color = new StyleColor(new Color(0.80f, 0.84f, 0.88f, 1f));
        readoutLabel.pickingMode = PickingMode.Ignore;
        row.Add(readoutLabel);

        doneBtn = new Button();
        doneBtn.text = "Done";
        doneBtn.tooltip = "Put the gizmo away and give the brushes the mouse back.";
        doneBtn.AddToClassList("tbtn");
        doneBtn.style.marginLeft = 14f;
        doneBtn.clicked += OnDoneClicked;
        AccentHoverButton.Attach(doneBtn, theme);
        row.Add(doneBtn);

        panel.Add(row);

        hintLabel = new Label("");
        hintLabel.style.fontSize = 10f;
        hintLabel.style.marginTop = 4f;
        hintLabel.style.color = new StyleColor(new Color(0.56f, 0.60f, 0.66f, 1f));
        hintLabel.pickingMode = PickingMode.Ignore;
        panel.Add(hintLabel);

        bar.Add(panel);
        host.Add(bar);
    }

    /// <summary>
    /// Any value other than "turn" or "size", including an unexpected one, falls back to Move.
    /// </summary>
    private void OnModeChanged(string value)
    {
        if (gizmo == null) return;

        if (value == "turn") gizmo.SetMode(ReferenceGizmoGeometry.Mode.Turn);
        else if (value == "size") gizmo.SetMode(ReferenceGizmoGeometry.Mode.Size);
        else gizmo.SetMode(ReferenceGizmoGeometry.Mode.Move);

        // Reads the gizmo's text again right after the mode change so the label does not show
        // stale text.
        RefreshReadout();
    }

    private void OnDoneClicked()
    {
        // Only disarms the gizmo; hiding the bar is not done here.
        if (gizmo != null) gizmo.Disarm();
    }

    public void RefreshMode()
    {
        if (modeSeg == null || gizmo == null) return;

        // Any mode other than Turn or Size shows as "move", which mirrors the fallback in
        // OnModeChanged.
        string v = gizmo.mode == ReferenceGizmoGeometry.Mode.Turn ? "turn"
                 : gizmo.mode == ReferenceGizmoGeometry.Mode.Size ? "size"
                 : "move";
        modeSeg.SetValue(v);
    }

    public void RefreshReadout()
    {
        // Does nothing until the bar has been built, so it is safe to call from the gizmo before
        // the bar is first opened.
        if (readoutLabel == null || gizmo == null) return;
        readoutLabel.text = gizmo.Readout();
    }

    public void SetHint(string text)
    {
        // Text set before the bar exists is dropped, not stored; SetOpen sets the hint again each
        // time it opens.
        if (hintLabel != null) hintLabel.text = text;
    }
}
