using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The contextual options bar for the Bump tool.
///
/// Mode / Dest are two controls, not one:
///
///   - Raise/Carve is a VALUE: which way the stroke pushes the surface.
///   - Height/Normal is a DESTINATION: which map the stroke is written to.
/// </summary>
public class BumpSettingsPanel : MonoBehaviour
{
    // Relief is VIEWER-ONLY: it scales how hard the painted height catches
    // the light, and changing it never rewrites what a stroke already put down.
    public const string KeyRelief = "smp.bump.relief";

    public BumpToolController bumpTool;
    public PaintEngine paintEngine;
    public UIThemeController theme;
    public StampManager stampManager;
    public StampsWindowController stampsWindow;

    UIDocument uiDocument;
    VisualElement barRoot;
    PopupChipBar chipBar;
    SegmentedControl modeSeg;
    SegmentedControl destSeg;
    BumpBrushCell brushCell;
    DarkDropdown profileDrop;

    // The two Relief chips are alternatives, not a pair: only one channel is
    // written per stroke, so only one slider is meaningful at a time. They
    // are swapped in SyncChipVisibility().
    VisualElement reliefChip;        // Height
    VisualElement normalReliefChip;  // Normal
    VisualElement greyChip;          // Height: the grey the stroke paints toward

    float relief = 1f;
    /// <summary>
    /// Starts false, so a tool already active on the first Update still runs the activation branch
    /// once.
    /// </summary>
    bool lastShown;

    public void Initialize(UIDocument doc, BumpToolController tool, PaintEngine engine)
    {
        uiDocument = doc;
        bumpTool = tool;
        if (engine != null) paintEngine = engine;
        // The true argument lets inactive objects be found, so these can resolve even while their
        // panels are hidden.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        if (stampsWindow == null) stampsWindow = FindObjectOfType<StampsWindowController>(true);

        // The same 0 to 8 range as the Relief chip and ApplyRelief, so a stored value outside it
        // cannot reach the slider.
        relief = Mathf.Clamp(PlayerPrefs.GetFloat(KeyRelief, 1f), 0f, 8f);

        // The tool's saved settings are reloaded before EnsureBar, because the segments, dropdown
        // and chips read their starting values from the tool.
        if (bumpTool != null) bumpTool.LoadPreferences();

        EnsureBar();
        // The bar starts hidden, and Update shows it only once the tool reports active.
        HideBar();
    }

    void Update()
    {
        // Work here is edge-triggered: the controls are re-read from the tool only on the frame
        // the active state flips, not every frame.
        bool active = barRoot != null && bumpTool != null && bumpTool.IsActive;
        if (active != lastShown)
        {
            lastShown = active;
            if (active)
            {
                if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
                if (modeSeg != null) modeSeg.SetValue(bumpTool.raise ? "raise" : "carve");
                if (destSeg != null) destSeg.SetValue(bumpTool.writeNormalChannel ? "normal" : "height");
                // Every control is re-read from the tool here, because the tool's settings may
                // have changed while the bar was hidden.
                if (profileDrop != null) profileDrop.SetIndex(bumpTool.profile);
                SyncChipVisibility();
                RefreshBrushCell(force: true);
                // Re-assert the view strength into the engine on activate.
                ApplyRelief(relief);
            }
            else
            {
                if (chipBar != null) chipBar.ClosePopup();
                if (profileDrop != null) profileDrop.ClosePopup();
            }
        }
        // HideBar runs every inactive frame, so the bar and its popups stay closed even if
        // something else shows them.
        if (!active) { HideBar(); return; }

        barRoot.style.display = DisplayStyle.Flex;
        if (chipBar != null) chipBar.Tick(barRoot);
        // Unforced, so the swatch is restyled only when the stamp or grey has changed since the
        // last frame.
        RefreshBrushCell(force: false);
    }

    /// Viewer-only: stores the relief and hands it to the engine.
    public void ApplyRelief(float value)
    {
        // Clamping here covers every caller, chip or not, and only the clamped value is saved and
        // sent to the engine.
        relief = Mathf.Clamp(value, 0f, 8f);
        PlayerPrefs.SetFloat(KeyRelief, relief);
        if (paintEngine != null) paintEngine.SetBumpStrength(relief);
    }

    // --- bar -----------------------------------------------------------

    void EnsureBar()
    {
        if (barRoot != null) return;
        // Without a document root the bar is not built, and everything else checks barRoot for
        // null, so the panel stays inert.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        VisualElement anchor = root.Q("central-tool-settings");
        // Falls back through wider anchors, ending at the document root, so the bar always has a
        // parent.
        if (anchor == null) anchor = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "bump-options";
        // The full-width row ignores the pointer so clicks outside the pill reach the viewport;
        // only the pill and its children pick.
        barRoot.pickingMode = PickingMode.Ignore;
        var barStyle = barRoot.style;
        barStyle.flexDirection = FlexDirection.Row;
        barStyle.justifyContent = Justify.Center;
        barStyle.alignItems = Align.Center;

        var barPill = new VisualElement();
        var pillStyle = barPill.style;
        pillStyle.flexDirection = FlexDirection.Row;
        pillStyle.alignItems = Align.Center;
        pillStyle.height = 48;
        pillStyle.paddingLeft = 8;
        pillStyle.paddingRight = 8;
        pillStyle.paddingTop = 5;
        pillStyle.paddingBottom = 5;
        pillStyle.backgroundColor = PanelBg;
        pillStyle.borderTopLeftRadius = 10;
        pillStyle.borderTopRightRadius = 10;
        pillStyle.borderBottomLeftRadius = 10;
        pillStyle.borderBottomRightRadius = 10;
        pillStyle.borderTopWidth = 1; pillStyle.borderBottomWidth = 1;
        pillStyle.borderLeftWidth = 1; pillStyle.borderRightWidth = 1;
        pillStyle.borderTopColor = EdgeCol; pillStyle.borderBottomColor = EdgeCol;
        pillStyle.borderLeftColor = EdgeCol; pillStyle.borderRightColor = EdgeCol;

        // The brush tip cell; see BumpBrushCell's class comment.
        brushCell = new BumpBrushCell();
        brushCell.stampManager = stampManager;
        brushCell.stampsWindow = stampsWindow;
        barPill.Add(brushCell.Build());

        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        var modeOptions = new List<SegmentedControl.Option>();
        modeOptions.Add(new SegmentedControl.Option {
            value = "raise",
            label = "Raise",
            tooltip = "Raise: the stroke pushes the surface out."
        });
        modeOptions.Add(new SegmentedControl.Option {
            value = "carve",
            label = "Carve",
            tooltip = "Carve: the stroke cuts the surface in. Panel lines, dents, scratches."
        });
        modeSeg.onChange = v => {
            // Anything but carve counts as raise. SetRaise also moves the grey to white or black,
            // so the chips are refreshed to show it.
            if (bumpTool != null) bumpTool.SetRaise(v != "carve");
            if (chipBar != null) chipBar.RefreshValues();
        };
        // With no tool the controls default to raise and height, matching the tool's own field
        // defaults.
        bool isRaise = bumpTool == null || bumpTool.raise;
        var modeRow = modeSeg.Build(modeOptions, isRaise ? "raise" : "carve");
        modeRow.style.marginRight = 8;
        barPill.Add(modeRow);

        destSeg = new SegmentedControl(theme);
        destSeg.autoWidth = true;
        var destOptions = new List<SegmentedControl.Option>();
        destOptions.Add(new SegmentedControl.Option {
            value = "height",
            label = "Height",
            tooltip = "Height: sculpt a real scalar. Strokes build up and Relief re-lights it afterwards. Best inside JalnoNor."
        });
        destOptions.Add(new SegmentedControl.Option {
            value = "normal",
            label = "Normal",
            tooltip = "Normal: stamp a normal map. Baked at paint time, and the only one that exports - glTF has no height slot."
        });
        destSeg.onChange = v => {
            if (bumpTool != null) bumpTool.SetWriteNormalChannel(v == "normal");
            // Dest decides which Relief chip and whether the Grey chip is shown, and also the
            // swatch tint.
            SyncChipVisibility();
        };
        bool isNormal = bumpTool != null && bumpTool.writeNormalChannel;
        var destRow = destSeg.Build(destOptions, isNormal ? "normal" : "height");
        destRow.style.marginRight = 8;
        barPill.Add(destRow);

        // Height profiles in one dropdown.
        profileDrop = new DarkDropdown();
        profileDrop.theme = theme;
        profileDrop.SetChoices(new List<string>(BumpToolController.ProfileNames));
        // With no tool the dropdown falls back to the first profile, matching the tool's default.
        profileDrop.SetIndex(bumpTool != null ? bumpTool.profile : BumpToolController.ProfileRound);
        profileDrop.tooltip = "Profile: the stroke's cross-section. Round is a dome, Chisel a flat floor with angled walls, Soft a gentle swell, Peak a narrow crease.";
        profileDrop.style.width = 96;
        profileDrop.style.flexShrink = 0;
        profileDrop.style.marginRight = 8;
        profileDrop.onIndexChanged += i => {
            if (bumpTool != null) bumpTool.SetProfile(i);
        };
        barPill.Add(profileDrop);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        barPill.Add(chipBar.BuildChip(
            "Depth", 0.02f, 1f,
            () => bumpTool != null ? bumpTool.step : 0.25f,
            v => { if (bumpTool != null) bumpTool.SetStep(v); },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Depth: how far one stroke moves the surface. Stroke again to go further."));

        greyChip = chipBar.BuildChip(
            "Grey", 0f, 1f,
            () => bumpTool != null ? bumpTool.greyValue : 1f,
            v => {
                if (bumpTool != null) bumpTool.SetGrey(v);
                // The grey implies raise or carve, so keep the mode row in step.
                SyncModeSeg();
            },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Grey: the height value this stroke paints toward. WHITE raises, BLACK carves, 50% does nothing - the same signed grey a picked texture uses. Depth still sets how far one stroke gets there. Height only.");
        barPill.Add(greyChip);

        // Two Relief chips, swapped by the Dest control - they are
        // alternatives (one channel per stroke), so showing both would read
        // as a pair.
        reliefChip = chipBar.BuildChip(
            "Relief", 0f, 8f, () => relief, ApplyRelief,
            v => v.ToString("0.0") + "x",
            "Relief: how hard the painted height catches the light. A view setting - turning it down does not flatten what you painted.");
        barPill.Add(reliefChip);

        normalReliefChip = chipBar.BuildChip(
            "Relief", 0f, 32f,
            () => bumpTool != null ? bumpTool.normalRelief : 8f,
            v => { if (bumpTool != null) bumpTool.SetNormalRelief(v); },
            v => v.ToString("0.0"),
            "Relief: how steep the stamped normal is. BAKED into the map as you paint - unlike Height's Relief, changing it does not restyle what is already down.");
        barPill.Add(normalReliefChip);

        // The shared popup is created after every chip is registered and before the first
        // visibility sync.
        chipBar.EnsurePopup();
        // Sets the chip visibility for the saved Dest before the bar is first shown.
        SyncChipVisibility();

        barRoot.Add(barPill);
        anchor.Add(barRoot);

        // Built hidden, and Update decides when to show it.
        barRoot.style.display = DisplayStyle.None;
    }

    /// Shows the chips that belong to the channel Dest writes to.
    void SyncChipVisibility()
    {
        bool normal = bumpTool != null && bumpTool.writeNormalChannel;
        if (reliefChip != null)
            reliefChip.style.display = normal ? DisplayStyle.None : DisplayStyle.Flex;
        if (normalReliefChip != null)
            normalReliefChip.style.display = normal ? DisplayStyle.Flex : DisplayStyle.None;
        if (greyChip != null)
            greyChip.style.display = normal ? DisplayStyle.None : DisplayStyle.Flex;
        // Forced because the tint source changes with Dest while the stamp index and grey may not.
        RefreshBrushCell(force: true);
    }

    /// Follows the controller's current direction rather than a stored
    /// label, since the grey chip can change it.
    void SyncModeSeg()
    {
        if (modeSeg == null || bumpTool == null) return;
        modeSeg.SetValue(bumpTool.raise ? "raise" : "carve");
    }

    /// In Normal mode the cell shows the flat grey; in Height mode it is
    /// tinted with the grey the stroke paints toward.
    void RefreshBrushCell(bool force)
    {
        if (brushCell == null) return;
        // Without a tool, or in Normal mode, the swatch uses the flat grey.
        Color flat = bumpTool == null || bumpTool.writeNormalChannel
            ? brushCell.flatGrey
            : bumpTool.GreyColor;
        brushCell.Refresh(flat, force);
    }

    void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
        if (profileDrop != null) profileDrop.ClosePopup();
    }

    void OnDestroy()
    {
        // Popups are closed so they do not outlive this panel.
        if (chipBar != null) chipBar.ClosePopup();
        if (profileDrop != null) profileDrop.ClosePopup();
    }

    // Cool dark panel behind the options bar, neutral rather than
    // theme-derived.
    static readonly Color PanelBg  = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol  = new Color(1f, 1f, 1f, 0.14f);
}
