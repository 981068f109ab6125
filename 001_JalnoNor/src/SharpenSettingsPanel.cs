/*
 * Shows a two-chip Amount/Falloff options bar for the sharpen brush, and shows or hides it based
 * on whether the brush reports itself active. Initialize loads both values from UserPreferences,
 * copies them onto the brush and then builds the bar. Update polls the brush every frame and
 * changes the bar's visibility only when the active flag flips. Edits from the chips go through
 * SetAmount or SetFalloff, which clamp the value, save it and write it back to the brush, so the
 * panel's fields, the saved preferences and the brush stay in step.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Sharpen brush options row listing Amount and Falloff. Slots into the
/// viewport central chip strip while the sharpen brush is active.
/// Both values are saved in the user preferences and pushed to the brush.
/// </summary>
public class SharpenSettingsPanel : MonoBehaviour
{
    public SharpenBrushController sharpenBrush;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement uiRoot;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    /// <summary>
    /// Starts false to match the bar being built hidden, so the first frame with the brush active
    /// counts as a change and shows it.
    /// </summary>
    private bool lastActive;

    private float amount = 0.5f;
    private float falloff = 0.5f;

    private static readonly Color PanelBg  = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol  = new Color(1f, 1f, 1f, 0.14f);
    private static readonly Color TitleCol = new Color(1f, 1f, 1f, 0.90f);

    public void Initialize(UIDocument doc, SharpenBrushController brush)
    {
        uiDocument = doc;
        sharpenBrush = brush;
        if (doc != null) uiRoot = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The brush's current value, or 0.5 with no brush, is passed as the default argument to
        // the preference lookup.
        amount  = UserPreferences.GetSharpenAmount(sharpenBrush != null ? sharpenBrush.sharpenAmount : 0.5f);
        falloff = UserPreferences.GetSharpenFalloff(sharpenBrush != null ? sharpenBrush.sharpenFalloff : 0.5f);
        PushToBrush();
        EnsureBar();
    }

    void Update()
    {
        // Visible while the sharpen brush is active.
        bool active = sharpenBrush != null && sharpenBrush.sharpenActive;
        if (active != lastActive)
        {
            lastActive = active;
            // Retries building the bar here because Initialize can fail to build it while the
            // document root is still null.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null)
                barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            // Refreshing on show lets the chips pick up theme or value changes made while the bar
            // was hidden.
            if (active && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!active && chipBar != null) chipBar.ClosePopup();
        }
        // Runs every frame while active, not only on the frame the state changes.
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    private bool EnsureBar()
    {
        // Guards against building a second bar, so it is safe to call from both Initialize and
        // Update.
        if (barRoot != null) return true;
        if (uiRoot == null && uiDocument != null) uiRoot = uiDocument.rootVisualElement;
        if (uiRoot == null) return false;

        // Slot into the viewport central chip strip.
        VisualElement centralStrip = uiRoot.Q("central-tool-settings");
        // Falls back through the overlay, then the app element, then the root itself, so the bar
        // always has a parent once uiRoot exists.
        if (centralStrip == null)
            centralStrip = uiRoot.Q("viewport-overlay") ?? uiRoot.Q("app") ?? uiRoot;

        barRoot = new VisualElement();
        barRoot.name = "sharpen-options";
        // Only the full-width wrapper ignores the pointer; the panel and chips inside it keep the
        // default picking mode.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;
        panel.style.paddingLeft = panel.style.paddingRight = 8f;
        panel.style.paddingTop = panel.style.paddingBottom = 5f;
        panel.style.backgroundColor = PanelBg;
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius =
            panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;
        panel.style.borderTopWidth = panel.style.borderBottomWidth =
            panel.style.borderLeftWidth = panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = panel.style.borderBottomColor =
            panel.style.borderLeftColor = panel.style.borderRightColor = EdgeCol;

        AddTitle(panel, "Sharpen");
        chipBar = new PopupChipBar(uiDocument, theme);

        panel.Add(chipBar.BuildChip(
            "Amount", 0f, 1f,
            () => amount,
            v => SetAmount(v),
            v => v.ToString("0.00"),
            "How hard to sharpen (unsharp strength)."));

        panel.Add(chipBar.BuildChip(
            "Falloff", 0f, 1f,
            () => falloff,
            v => SetFalloff(v),
            v => v.ToString("0.00"),
            "How softly the effect fades from the brush center to its edge."));

        chipBar.EnsurePopup();

        barRoot.Add(panel);
        centralStrip.Add(barRoot);

        // Start hidden; Update() shows it when the sharpen brush is active.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    private void AddTitle(VisualElement parent, string text)
    {
        var l = new Label(text);
        l.pickingMode = PickingMode.Ignore;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.fontSize = 11f;
        l.style.color = TitleCol;
        l.style.marginRight = 6f;
        parent.Add(l);
    }

    private void SetAmount(float v)
    {
        // A chip value of 1.3 is stored and saved as 1.0, and -0.2 as 0.
        amount = Mathf.Clamp01(v);
        UserPreferences.SaveSharpenAmount(amount);
        PushToBrush();
    }

    private void SetFalloff(float v)
    {
        falloff = Mathf.Clamp01(v);
        UserPreferences.SaveSharpenFalloff(falloff);
        PushToBrush();
    }

    private void PushToBrush()
    {
        // With no brush, the values are still kept here and saved, and they reach a brush only
        // through a later Initialize.
        if (sharpenBrush == null) return;
        sharpenBrush.sharpenAmount = amount;
        sharpenBrush.sharpenFalloff = falloff;
    }
}
