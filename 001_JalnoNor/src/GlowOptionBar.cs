/*
 * Lazily builds a floating options strip inside the UI document for the glow brush: three
 * percentage chips bound to the brush's spread, intensity and falloff values, then a divider and a
 * hint label. SetVisible creates the strip on first show, switches its display, and then either
 * closes the chip bar's pop-up or refreshes its theme and values. Update ticks the chip bar each
 * frame only while the strip is displayed. Every chip edit writes straight to the brush and saves
 * its options. OnDestroy detaches the strip from its host.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The option strip that appears above the central toolbar while the Glow brush is
/// the active tool: one pop-up chip per setting, the same slider for all of them,
/// and only one control on screen at a time.
/// </summary>
public class GlowOptionBar : MonoBehaviour
{
    /// <summary>
    /// If the document has no root element yet, EnsureBar returns without building, and a later
    /// SetVisible(true) tries again.
    /// </summary>
    public UIDocument uiDocument;
    public UIThemeController theme;
    /// <summary>
    /// May be null: the chip getters then read 0 and the setters change nothing.
    /// </summary>
    public GlowBrushController glowBrush;

    VisualElement barRoot;
    VisualElement panel;
    PopupChipBar chipBar;
    VisualElement spreadChip;
    VisualElement glowChip;
    VisualElement falloffChip;
    Label hint;

    static readonly Color BarText = new Color(0.860f, 0.900f, 0.930f, 1f);

    /// <summary>Shown only while Glow is the active brush.</summary>
    public void SetVisible(bool on)
    {
        // Building is deferred to the first show. If it fails, barRoot stays null and the display
        // switch below is skipped.
        if (on) EnsureBar();
        if (barRoot != null)
            barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (!on)
        {
            // Hiding also closes any open pop-up so it is not left on screen without its bar.
            if (chipBar != null) chipBar.ClosePopup();
        }
        else if (chipBar != null)
        {
            chipBar.RefreshTheme();
            // Brush values or theme may have changed while the bar was hidden, so they are re-read
            // on every show.
            chipBar.RefreshValues();
        }
    }

    // Each frame while the bar is shown, let the chip bar update its pop-up.
    void Update()
    {
        // Ticks only while the bar is displayed (Flex), so a hidden bar does no per-frame work.
        if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex)
            chipBar.Tick(barRoot);
    }

    void EnsureBar()
    {
        // Guards against building a second bar on repeated shows.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // The true argument lets the lookup find an inactive theme controller as well.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var rootDoc = uiDocument.rootVisualElement;
        // Attaches to the first named container found, falling back to the document root itself.
        var host = rootDoc.Q("central-tool-settings")
                   ?? rootDoc.Q("viewport-overlay")
                   ?? rootDoc.Q("app")
                   ?? rootDoc;

        barRoot = new VisualElement();
        barRoot.name = "glow-options";
        // The outer row ignores picking so clicks on its empty area reach what lies underneath;
        // the panel keeps default picking.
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
        panel.style.backgroundColor = new Color(0.050f, 0.070f, 0.090f, 0.92f);
        panel.style.borderTopLeftRadius = 10;
        panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10;
        panel.style.borderBottomRightRadius = 10;
        var bd = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor = bd;
        panel.style.borderLeftColor = panel.style.borderRightColor = bd;

        // These chip bar settings are set before any chip is built.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 148f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // The formatter shows whole percents: 0.254 gives RoundToInt(25.4) = 25, shown as "25%".
        // The setter saves on every change.
        spreadChip = chipBar.BuildChip("Spread", 0.0f, 1.0f,
            () => glowBrush != null ? glowBrush.glowAmount : 0f,
            v => { if (glowBrush != null) { glowBrush.glowAmount = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How far the light travels out from the paint it came from. It is measured in TEXELS, not on the model, " +
            "so a stroke on a densely packed UV chart glows a shorter distance in world terms than the same stroke on a " +
            "generously packed one - raise it on a dense chart. Low keeps a tight rim right against the edge of the " +
            "line; high throws a soft wash well past it.");
        // A 0.01 snap step matches the 1% resolution of the label.
        chipBar.SetChipSnapStep(spreadChip, 0.01f);
        panel.Add(spreadChip);

        glowChip = chipBar.BuildChip("Glow", 0.0f, 1.0f,
            () => glowBrush != null ? glowBrush.glowIntensity : 0f,
            v => { if (glowBrush != null) { glowBrush.glowIntensity = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How much brighter the dense middle of the paint gets. The brush finds the centre by itself - the spine of a " +
            "line is where the most paint is packed around a pixel - so there is nothing to aim. Hold the brush in one " +
            "place and the core keeps climbing toward white, which is what a real bloom does; let go before it gets " +
            "there if you want to keep the hue.");
        chipBar.SetChipSnapStep(glowChip, 0.01f);
        glowChip.style.marginLeft = 8;
        panel.Add(glowChip);

        falloffChip = chipBar.BuildChip("Falloff", 0.0f, 1.0f,
            () => glowBrush != null ? glowBrush.glowFalloff : 0f,
            v => { if (glowBrush != null) { glowBrush.glowFalloff = v; glowBrush.SaveOptions(); } },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "How softly the brush's OWN edge fades, exactly as on the Blur brush. This is not the glow's falloff - it is " +
            "where the tool stops acting. Keep it high: a glow with a crisp circular edge reads as a stamp rather than " +
            "as light.");
        chipBar.SetChipSnapStep(falloffChip, 0.01f);
        falloffChip.style.marginLeft = 8;
        panel.Add(falloffChip);

        // Called only after all three chips exist.
        chipBar.EnsurePopup();

        var divider = new VisualElement();
        divider.pickingMode = PickingMode.Ignore;
        divider.style.width = 1;
        divider.style.height = 22;
        divider.style.marginLeft = 2;
        divider.style.marginRight = 10;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        panel.Add(divider);

        hint = new Label("Paint something first - Glow spreads the paint that is already there.");
        hint.name = "glow-hint";
        hint.pickingMode = PickingMode.Ignore;
        hint.style.color = BarText;
        hint.style.fontSize = 11;
        hint.style.opacity = 0.8f;
        hint.style.unityTextAlign = TextAnchor.MiddleLeft;
        hint.style.flexShrink = 1f;
        hint.style.minWidth = 0;
        // The hint may shrink down to zero width and is cut off with an ellipsis, so the tooltip
        // carries the full text.
        hint.style.maxWidth = 420;
        hint.style.overflow = Overflow.Hidden;
        hint.style.textOverflow = TextOverflow.Ellipsis;
        hint.tooltip = hint.text;
        panel.Add(hint);

        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden, and SetVisible sets the real display right after EnsureBar returns.
        barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Does nothing before the bar has been built.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null)
        {
            chipBar.RefreshTheme();
            chipBar.RefreshValues();
        }
    }

    void OnDestroy()
    {
        // Removes the bar from its host so it does not stay in the document after this component
        // is gone.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }
}
