/*
 * Keeps the smudge brush's strength and falloff in two fields, loads them from UserPreferences on
 * Initialize and copies them onto the brush controller whenever they change. A row panel with a
 * title and two 0–1 chips built through PopupChipBar is attached under the first named host it
 * finds. Update watches the brush's smudgeActive flag. On each change it shows or hides the bar,
 * refreshing the chips on show and closing any open popup on hide. While active it ticks the chip
 * bar every frame. Chip edits flow back through the setters, which clamp, save and push to the
 * brush.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Smudge tool's central settings chip bar: two chips — Amount (how hard the paint is
/// dragged along the stroke) and Falloff (how softly the effect fades from the brush
/// center). Values persist through <see cref="UserPreferences"/>.
/// </summary>
public class SmudgeSettingsPanel : MonoBehaviour
{
    public SmudgeBrushController smudgeBrush;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement uiRoot;

    VisualElement barRoot;

    float strength = 0.5f;
    float falloff = 0.5f;

    // Popup-chip state (shared machinery in PopupChipBar).
    PopupChipBar chipBar;

    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);
    static readonly Color TitleCol = new Color(1f, 1f, 1f, 0.90f);

    public void Initialize(UIDocument doc, SmudgeBrushController brush)
    {
        uiDocument = doc;
        smudgeBrush = brush;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Saved preferences win; the brush's current values, or 0.5 without a brush, are only the
        // defaults when nothing is stored.
        strength = UserPreferences.GetSmudgeStrength(smudgeBrush != null ? smudgeBrush.smudgeStrength : 0.5f);
        falloff  = UserPreferences.GetSmudgeFalloff(smudgeBrush != null ? smudgeBrush.smudgeFalloff : 0.5f);
        // The brush receives the loaded values before the document check below, so it is
        // configured even when no UI can be built yet.
        PushToBrush();
        // With no live document, building is left to Update, which calls EnsureBar when the brush
        // becomes active.
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        EnsureBar();
    }

    /// <summary>
    /// Starts false, so a bar built during Initialize stays hidden until the first frame the brush
    /// reports active.
    /// </summary>
    bool lastActive;

    void Update()
    {
        bool active = smudgeBrush != null && smudgeBrush.smudgeActive;

        if (active != lastActive)
        {
            lastActive = active;
            // Lazy build covers the case where Initialize ran before the document's root existed.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null)
                barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            // Chip-bar tool transition: repaint and refresh on show, close the popup on hide.
            if (active && chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
            else if (!active && chipBar != null)
            {
                chipBar.ClosePopup();
            }
        }

        // Runs every frame while active, not just on the transition.
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    /// <summary>Ensures the chip bar exists, resolving its host root on demand.
    /// Shared by Initialize and Update.</summary>
    bool EnsureBar()
    {
        if (barRoot != null) return true;
        // Re-reads the root from the document, since it may have appeared after Initialize
        // returned early.
        if (uiRoot == null && uiDocument != null) uiRoot = uiDocument.rootVisualElement;
        if (uiRoot == null) return false; // hostless panel

        // Host lookup falls back by name and finally to the document root itself, so the bar
        // always gets a parent once a root exists.
        VisualElement host = uiRoot.Q("central-tool-settings")
                          ?? uiRoot.Q("viewport-overlay")
                          ?? uiRoot.Q("app")
                          ?? uiRoot;
        barRoot = new VisualElement();
        barRoot.name = "smudge-options";
        // The full-width row ignores picking so clicks beside the centered panel reach what lies
        // beneath.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48;
        panel.style.paddingLeft = 8;
        panel.style.paddingRight = 8;
        panel.style.paddingTop = 5;
        panel.style.paddingBottom = 5;
        panel.style.backgroundColor = PanelBg;
        panel.style.borderTopLeftRadius = 10;
        panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10;
        panel.style.borderBottomRightRadius = 10;
        panel.style.borderTopWidth = 1;
        panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = 1;
        panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = EdgeCol;
        panel.style.borderBottomColor = EdgeCol;
        panel.style.borderLeftColor = EdgeCol;
        panel.style.borderRightColor = EdgeCol;
        AddTitle(panel, "Smudge");
        // Shared popup-chip machinery (PopupChipBar) — the smudge panel keeps its
        // own title and panel style, built above.
        chipBar = new PopupChipBar(uiDocument, theme);
        // The getter lambdas read the fields live, so refreshed chips show values set elsewhere;
        // the two-decimal format turns 0.5 into "0.50".
        panel.Add(chipBar.BuildChip("Amount", 0f, 1f, () => strength, SetStrength,
            v => v.ToString("0.00"),
            "How hard the paint is dragged along the stroke."));
        panel.Add(chipBar.BuildChip("Falloff", 0f, 1f, () => falloff, SetFalloff,
            v => v.ToString("0.00"),
            "How softly the effect fades from the brush center to its edge."));
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Built hidden; Update reveals it on the next active transition.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    void AddTitle(VisualElement parent, string text)
    {
        var label = new Label(text);
        label.pickingMode = PickingMode.Ignore;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.fontSize = 11;
        label.style.color = TitleCol;
        label.style.marginRight = 6;
        parent.Add(label);
    }

    void SetStrength(float v)
    {
        // Out-of-range input is clamped before saving, e.g. 1.3 is stored and applied as 1.
        strength = Mathf.Clamp01(v);
        UserPreferences.SaveSmudgeStrength(strength);
        PushToBrush();
    }

    void SetFalloff(float v)
    {
        falloff = Mathf.Clamp01(v);
        UserPreferences.SaveSmudgeFalloff(falloff);
        PushToBrush();
    }

    void PushToBrush()
    {
        // Without a brush the values are still kept and saved by the setters.
        if (smudgeBrush == null) return;
        smudgeBrush.smudgeStrength = strength;
        smudgeBrush.smudgeFalloff = falloff;
    }
}
