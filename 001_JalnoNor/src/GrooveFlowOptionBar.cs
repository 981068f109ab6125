using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// Value sliders for Groove Flow, floated between the top bar and the viewport.
///
/// Built from PopupChipBar, so every slider is one the user has already learned - the same chip, the
/// same popup, the same drag places, scroll over it, double click resets, click Value to type. There
/// is nothing here that behaves differently from the rest of the app, which is the whole point: four
/// custom controls invite the idea that Groove Flow is a separate little app.
///
/// These chips set how a run is MEASURED. They are not the fill, so they say nothing about what a
/// classic fill or a wicked fill leaves behind - that, and only that, is what Settings chooses.
public class GrooveFlowOptionBar : MonoBehaviour {
    public UIDocument uiDocument;
    public UIThemeController theme;
    public GrooveFlowController grooveFlow;

    /// <summary>
    /// Upper bound of the Bleed chip. The setter rounds, so Bleed is always a whole number of
    /// texels from 0 to 32.
    /// </summary>
    public const int BleedMax = 32;
    public const float TopGap = 6f;

    // Always white-on-dark around this strip: it sits on the viewport on a dark panel of its own,
    // so the text colour does not follow the theme.
    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    VisualElement bar;
    VisualElement panel;

    PopupChipBar chipBar;
    VisualElement tolChip;
    VisualElement bleedChip;
    VisualElement budgetChip;
    VisualElement floorChip;
    Toggle cavityToggle;
    Label readout;

    // Shown or hidden with Groove Flow. Built lazily because the UIDocument is not up the first few
    // frames - once found, reused.
    public void SetVisible(bool on) {
        if (on) EnsureBar();
        // While the UIDocument is not up, bar stays null and hiding does nothing. A later show
        // calls EnsureBar again and builds it then.
        if (bar != null) bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Hiding also closes any open chip popup, so it cannot stay floating over the viewport
        // after its chip is gone.
        if (!on) { if (chipBar != null) chipBar.ClosePopup(); return; }
        // Theme and values are re-read on every show, because the controller's fields or the theme
        // may have changed while the bar was hidden.
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        RefreshCavityDependents();
        // Clears the previous session's readout. SetReadout turns the empty string into a single
        // space.
        SetReadout("");
    }

    /// The strip under the chips - which chip clicks, how many texels, why it refused. The text is only
    /// known once a stroke has run, so it cannot be part of the chip.
    public void SetReadout(string text) {
        if (readout == null) return;
        // A space rather than empty text keeps the label one line tall, so the panel does not
        // change height when a message comes and goes.
        readout.text = string.IsNullOrEmpty(text) ? " " : text;
    }

    void Update() {
        // Chips tick only while the bar is shown, so a hidden bar does no per-frame work.
        if (chipBar != null && bar != null && bar.style.display == DisplayStyle.Flex)
            chipBar.Tick(bar);
    }

    void EnsureBar() {
        if (bar != null) return;
        // Nothing is built until the document has a root. Bar stays null, and the next
        // SetVisible(true) tries again.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Attach to the viewport overlay if it exists, otherwise to the app element, otherwise to
        // the document root.
        VisualElement overlay = root.Q("viewport-overlay") ?? (root.Q("app") ?? root);

        bar = new VisualElement();
        bar.name = "groove-flow-options";
        // The row spans the full width but ignores picking, so clicks beside the panel still reach
        // the viewport. Only the panel and its chips take input.
        bar.pickingMode = PickingMode.Ignore;
        bar.style.position = Position.Absolute;
        bar.style.left = 0; bar.style.right = 0;
        bar.style.top = TopGap;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Column;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 10; panel.style.paddingRight = 10;
        panel.style.paddingTop = 4; panel.style.paddingBottom = 4;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.96f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius =
            panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth =
            panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor =
            panel.style.borderLeftColor = panel.style.borderRightColor = edge;

        VisualElement chips = new VisualElement();
        chips.style.flexDirection = FlexDirection.Row;
        chips.style.alignItems = Align.Center;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 132f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Every setter writes the controller and saves at once. With no controller the getters
        // show 0 and the setters do nothing.
        tolChip = chipBar.BuildChip("Tolerance", 0f, 1f,
            () => grooveFlow != null ? grooveFlow.tolerance : 0f,
            (float v) => { if (grooveFlow != null) { grooveFlow.tolerance = v; grooveFlow.SaveOptions(false); } },
            (float v) => v.ToString("0.00"),
            "How far a texel's concavity may sit from the one you CLICKED and still join the run. " +
            "Measured from the seed, not from a fixed threshold - so clicking deeper in a groove widens " +
            "the run by itself. Too high and the run escapes into an armpit or the underside of a skirt, " +
            "which are genuinely concave; that trips the budget and paints nothing.");
        chips.Add(tolChip);

        bleedChip = chipBar.BuildChip("Bleed", 0f, BleedMax,
            () => grooveFlow != null ? grooveFlow.bleedTexels : 0f,
            (float v) => { if (grooveFlow != null) { grooveFlow.bleedTexels = Mathf.RoundToInt(v); grooveFlow.SaveOptions(false); } },
            (float v) => Mathf.RoundToInt(v).ToString(),
            "Texels over which the run fades out at its own edge. 0 is a hard edge, which reads as a decal " +
            "and aliases on any groove that is not axis aligned. A few texels is the wicked look thinned " +
            "paint gives.");
        bleedChip.style.marginLeft = 8;
        // A snap step of 1 matches the rounding in the setter, so the chip never shows a fraction
        // the value cannot hold.
        chipBar.SetChipSnapStep(bleedChip, 1f);
        chips.Add(bleedChip);

        budgetChip = chipBar.BuildChip("Max texels", 1000f, 400000f,
            () => grooveFlow != null ? grooveFlow.maxTexels : 0f,
            (float v) => { if (grooveFlow != null) { grooveFlow.maxTexels = Mathf.RoundToInt(v); grooveFlow.SaveOptions(false); } },
            (float v) => Mathf.RoundToInt(v).ToString(),
            "The refusal budget. If the run grows past this the fill paints NOTHING and says so - a partial " +
            "fill of a flood that escaped the groove looks like an arbitrary shape rather than like a " +
            "mistake, and undo cannot tell you which it was.");
        budgetChip.style.marginLeft = 8;
        // Steps of 1000 over 1000 to 400000 give 400 snap positions, one per thousand texels.
        chipBar.SetChipSnapStep(budgetChip, 1000f);
        chips.Add(budgetChip);

        // Toggle, not a chip: Off and On is not a point on a range. Labelled first so the row reads
        // "Cavity  [checkbox]", the same order the chips use - the CheckboxToggle rule.
        cavityToggle = new Toggle();
        cavityToggle.text = "Cavity";
        cavityToggle.tooltip = "A SECOND gate on top of curvature, for grooves too soft or too wide for the " +
            "crease detector to see. Off by default because it needs a ray-traced crevice map, which takes a " +
            "moment the first time. Both gates must pass when both are on.";
        cavityToggle.style.marginLeft = 12;
        cavityToggle.style.color = BarText;
        CheckboxToggle.Attach(cavityToggle, theme);
        // With no controller the toggle starts off, which matches the getters that read 0.
        cavityToggle.value = grooveFlow != null && grooveFlow.useCavityGate;
        cavityToggle.RegisterValueChangedCallback(evt => {
            if (grooveFlow == null) return;
            grooveFlow.useCavityGate = evt.newValue;
            grooveFlow.SaveOptions(true);
            RefreshCavityDependents();
        });
        chips.Add(cavityToggle);

        floorChip = chipBar.BuildChip("Floor", 0f, 1f,
            () => grooveFlow != null ? grooveFlow.cavityFloor : 0f,
            (float v) => { if (grooveFlow != null) { grooveFlow.cavityFloor = v; grooveFlow.SaveOptions(false); } },
            (float v) => v.ToString("0.00"),
            "How occluded a texel must be to pass the Cavity gate. Only applies while Cavity is on.");
        floorChip.style.marginLeft = 8;
        chips.Add(floorChip);

        // The shared popup is created once, after every chip exists.
        chipBar.EnsurePopup();
        panel.Add(chips);

        readout = new Label(" ");
        readout.style.color = BarText;
        readout.style.fontSize = 11;
        readout.style.marginTop = 1;
        readout.style.unityTextAlign = TextAnchor.MiddleCenter;
        readout.pickingMode = PickingMode.Ignore;
        panel.Add(readout);

        bar.Add(panel);
        overlay.Add(bar);
        // The bar is built hidden. SetVisible alone decides whether it is shown.
        bar.style.display = DisplayStyle.None;
        // Greys out Floor from the start when the Cavity gate is off.
        RefreshCavityDependents();
    }

    /// Grey out the one chip the Cavity gate drives. Kept in ONE place.
    void RefreshCavityDependents() {
        // Before EnsureBar has run there is nothing to grey out.
        if (chipBar == null || floorChip == null) return;
        bool on = grooveFlow != null && grooveFlow.useCavityGate;
        chipBar.SetChipEnabled(floorChip, on);
        if (cavityToggle != null && theme != null) CheckboxToggle.Refresh(cavityToggle, theme);
    }

    public void RefreshTheme() {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        if (cavityToggle != null && theme != null) CheckboxToggle.Refresh(cavityToggle, theme);
    }

    void OnDestroy() {
        // The bar lives in the document's tree, not under this object, so it has to be removed
        // explicitly.
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
    }
}
