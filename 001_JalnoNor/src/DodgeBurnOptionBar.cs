using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Dodge &amp; Burn's per-stroke options, docked as a centered row.
///
/// GROUPS:
///  - DODGE / BURN: a SegmentedControl with two mutually exclusive options.
///  - RANGE - Shadows / Mids / Highlights: selects which tonal band the brush moves.
///  - EXPOSURE and FALLOFF: two PopupChipBar chips.
///  - A hint label explaining that the tool only moves tone already painted.
///
/// The row is parented under `central-tool-settings`, falling back to `viewport-overlay`,
/// `app`, and finally the document root.
///
/// This bar owns every element it creates and never disturbs siblings.
/// </summary>
public class DodgeBurnOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public DodgeBurnBrushController dodgeBurnBrush;

    VisualElement barRoot;
    VisualElement panel;

    PopupChipBar chipBar;
    VisualElement exposureChip, falloffChip;
    SegmentedControl modeSeg, rangeSeg;
    Label hint;

    // Segmented-control values. Strings, because SegmentedControl speaks strings.
    const string ModeDodge = "dodge";
    const string ModeBurn = "burn";
    const string RangeShadows = "shadows";
    const string RangeMids = "mids";
    const string RangeHighs = "highs";

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    /// <summary>Show/hide the bar; hiding also closes the popup. Showing builds the bar on first
    /// use once the document is available.</summary>
    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        // Hiding still works before the bar exists, because barRoot is null-checked rather than
        // built.
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // The popup is closed on hide so it does not stay open without its bar.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        // Each show re-reads the brush, because its values may have changed while the bar was
        // hidden, for example through a saved preference.
        SyncFromBrush();
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    void Update()
    {
        // Parent display isn't hierarchy-propagated: gate per-frame work on our own state.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    /// <summary>Mirrors the brush's current values back into the segmented controls.</summary>
    public void SyncFromBrush()
    {
        if (dodgeBurnBrush == null) return;
        if (modeSeg != null) modeSeg.SetValue(dodgeBurnBrush.burnMode ? ModeBurn : ModeDodge);
        if (rangeSeg != null) rangeSeg.SetValue(RangeValueOf(dodgeBurnBrush.range));
    }

    // Brush range indices: 0 = shadows, 1 = mids, 2 = highlights.
    static string RangeValueOf(int range)
    {
        // Any index other than 0 or 2 maps to mids, so an out-of-range stored value shows as Mids
        // rather than failing.
        if (range == 0) return RangeShadows;
        if (range == 2) return RangeHighs;
        return RangeMids;
    }

    static int RangeFromValue(string value)
    {
        if (value == RangeShadows) return 0;
        if (value == RangeHighs) return 2;
        // Unknown strings map to 1, which agrees with RangeValueOf's default.
        return 1;
    }

    void EnsureBar()
    {
        // barRoot set means the bar is already built; a missing document leaves it null, so a
        // later SetVisible(true) tries again.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        // CENTERED ROW: justify Center; the panel stays content-width and is centered by the row.
        barRoot = new VisualElement();
        barRoot.name = "dodgeburn-options";
        // Ignore on the full-width row lets clicks on its empty sides reach the viewport; only the
        // panel and its controls take input.
        barRoot.pickingMode = PickingMode.Ignore;
        IStyle rowStyle = barRoot.style;
        rowStyle.flexDirection = FlexDirection.Row;
        rowStyle.justifyContent = Justify.Center;
        rowStyle.alignItems = Align.Center;

        panel = new VisualElement();
        // Content-width panel, AlignItems center.
        IStyle gs = panel.style;
        gs.flexDirection = FlexDirection.Row;
        gs.alignItems = Align.Center;
        gs.paddingLeft = gs.paddingRight = 8f;
        gs.paddingTop = gs.paddingBottom = 5f;
        gs.height = 48f;
        gs.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        gs.borderTopLeftRadius = gs.borderTopRightRadius = 10f;
        gs.borderBottomLeftRadius = gs.borderBottomRightRadius = 10f;
        Color keyline = new Color(1f, 1f, 1f, 0.14f);
        gs.borderTopWidth = gs.borderBottomWidth = gs.borderLeftWidth = gs.borderRightWidth = 1f;
        gs.borderTopColor = gs.borderBottomColor = gs.borderLeftColor = gs.borderRightColor = keyline;

        // ---- GROUP 1: DODGE / BURN - a SEGMENTED CONTROL ----
        modeSeg = new SegmentedControl(theme);
        modeSeg.autoWidth = true;
        modeSeg.onChange = OnModeChanged;
        List<SegmentedControl.Option> modeOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ModeDodge, label = "Dodge", tooltip = "LIGHTEN the paint under the brush. Hold Alt as you press to burn instead for that one stroke, without touching this setting." },
            new SegmentedControl.Option { value = ModeBurn, label = "Burn", tooltip = "DARKEN the paint under the brush. Hold Alt as you press to dodge instead for that one stroke, without touching this setting." }
        };
        VisualElement modeRow = modeSeg.Build(modeOptions, dodgeBurnBrush != null && dodgeBurnBrush.burnMode ? ModeBurn : ModeDodge);
        panel.Add(modeRow);
        panel.Add(MakeDivider());

        // ---- GROUP 2: TONAL RANGE ----
        rangeSeg = new SegmentedControl(theme);
        rangeSeg.autoWidth = true;
        rangeSeg.onChange = OnRangeChanged;
        List<SegmentedControl.Option> rangeOptions = new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = RangeShadows, label = "Shadows", tooltip = "Push the DARK end hardest and leave the bright end nearly alone - how you open up a crevice or a grimed panel without the speculars on it moving." },
            new SegmentedControl.Option { value = RangeMids, label = "Mids", tooltip = "Push the MIDDLE of the tonal range hardest. This is the everyday one: it shapes the body of a surface and leaves both the deepest shadows and the hottest highlights where they are." },
            new SegmentedControl.Option { value = RangeHighs, label = "Highlights", tooltip = "Push the BRIGHT end hardest. Dodging here is how you make an edge catch the light; burning here pulls a blown highlight back down without greying the surface it sits on." }
        };
        VisualElement rangeRow = rangeSeg.Build(rangeOptions, RangeValueOf(dodgeBurnBrush != null ? dodgeBurnBrush.range : 1));
        panel.Add(rangeRow);
        panel.Add(MakeDivider());

        // ---- GROUPS 3 AND 4: EXPOSURE AND FALLOFF ----
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;         // horizontal value bar across the chip bottom
        chipBar.compactChip = true;
        exposureChip = chipBar.BuildChip("Exposure", 0f, 1f,
            () => dodgeBurnBrush != null ? dodgeBurnBrush.exposure : 0f,
            v => { if (dodgeBurnBrush != null) { dodgeBurnBrush.exposure = v; dodgeBurnBrush.SaveOptions(); } },
            v => (Mathf.RoundToInt(v * 100f)) + "%",
            "How hard each pass pushes. The effect BUILDS the longer you hold the brush on one spot - the same as a real darkroom dodge - so this is the size of one step, not a ceiling. Keep it low and work up to the amount you want; at a high setting the last part of a slow stroke will have gone further than the first.");
        chipBar.SetChipSnapStep(exposureChip, 0.01f);   // whole-percent steps
        panel.Add(exposureChip);
        falloffChip = chipBar.BuildChip("Falloff", 0f, 1f,
            () => dodgeBurnBrush != null ? dodgeBurnBrush.falloff : 0f,
            v => { if (dodgeBurnBrush != null) { dodgeBurnBrush.falloff = v; dodgeBurnBrush.SaveOptions(); } },
            v => (Mathf.RoundToInt(v * 100f)) + "%",
            "How softly the brush's OWN edge fades, exactly as on the Blur brush. Keep it high: light does not have a circular edge, and a hard-edged dodge reads as a stamp the moment you stop moving.");
        chipBar.SetChipSnapStep(falloffChip, 0.01f);
        falloffChip.style.marginLeft = 8f;
        panel.Add(falloffChip);
        // The popup is created once here after both chips exist, not on first open.
        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        // ---- HINT ----
        hint = new Label("Paint something first - Dodge and Burn only move tone that is already there.");
        hint.name = "dodgeburn-hint";
        hint.pickingMode = PickingMode.Ignore;
        IStyle hs = hint.style;
        hs.color = BarText;
        hs.fontSize = 11f;
        hs.opacity = 0.8f;
        hs.unityTextAlign = TextAnchor.MiddleLeft;
        // flexShrink 1 with minWidth 0 lets the hint shrink below its text width and end in an
        // ellipsis, instead of widening the bar.
        hs.flexShrink = 1f;
        hs.minWidth = 0f;
        hs.maxWidth = 360f;
        hs.overflow = Overflow.Hidden;
        hs.textOverflow = TextOverflow.Ellipsis;
        // The tooltip repeats the text so it can still be read in full once cut off.
        hint.tooltip = hint.text;
        panel.Add(hint);

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar is added hidden; SetVisible decides when it shows.
        barRoot.style.display = DisplayStyle.None;
    }

    static VisualElement MakeDivider()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f,
                height = 22f,
                marginLeft = 8f,
                marginRight = 8f,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    void OnModeChanged(string value)
    {
        if (dodgeBurnBrush == null) return;
        // Any value other than ModeBurn counts as dodge.
        dodgeBurnBrush.burnMode = value == ModeBurn;
        dodgeBurnBrush.SaveOptions();
    }

    void OnRangeChanged(string value)
    {
        if (dodgeBurnBrush == null) return;
        dodgeBurnBrush.range = RangeFromValue(value);
        dodgeBurnBrush.SaveOptions();
    }

    /// <summary>Theme rebuild hook: refreshes the chip bar's theme and values.</summary>
    public void RefreshTheme()
    {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    void OnDestroy()
    {
        // Detach our row from its parent.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }
}
