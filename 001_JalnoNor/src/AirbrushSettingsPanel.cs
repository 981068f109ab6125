/*
 * Shows a centered strip of three slider chips for the airbrush's flow, dab rate and softness
 * while the airbrush controller reports itself active, and hides it otherwise. Initialize must run
 * first: it loads saved PlayerPrefs values into the shared AirbrushSettings, builds the strip once
 * and leaves it hidden. Each frame, Update compares the active state with the previous frame,
 * refreshing theme and values when the strip opens and closing the popup when it hides, then ticks
 * the chip bar while shown. Every slider change writes straight into the settings object and into
 * PlayerPrefs.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Central popup-bar strip that opens while the Airbrush tool is active. Three chips:
/// Flow, Rate, Softness, each a slider that pops up on click.
/// </summary>
public class AirbrushSettingsPanel : MonoBehaviour
{
    public AirbrushController airbrushTool;
    public AirbrushSettings settings;
    public UIThemeController theme;

    /// <summary>
    /// Slider ranges for the Flow and Rate chips; Softness uses a fixed 0 to 1 range. The chips are
    /// built once, so changing these after Initialize has no effect.
    /// </summary>
    public float flowMin = 0.01f, flowMax = 0.5f;
    public float rateMin = 10f, rateMax = 240f;

    // PlayerPrefs keys the airbrush settings are persisted under.
    const string KeyFlow = "smp.airbrush.flow";
    const string KeyRate = "smp.airbrush.rate";
    const string KeySoftness = "smp.airbrush.softness";

    UIDocument uiDocument;
    VisualElement barRoot;          // the popup strip
    PopupChipBar chipBar;
    /// <summary>
    /// Active state from the previous frame, so the refresh and the popup close run only when the
    /// state changes, not every frame.
    /// </summary>
    bool lastShown;

    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    public void Initialize(UIDocument doc, AirbrushController tool, AirbrushSettings airbrushSettings)
    {
        uiDocument = doc;
        airbrushTool = tool;
        settings = airbrushSettings;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Runs before the bar is built so the chips start from the saved values.
        LoadPrefsIntoSettings();
        EnsureBar();
        HideBar();                  // until the airbrush tool actually opens
    }

    void Update()
    {
        bool show = barRoot != null && airbrushTool != null && airbrushTool.IsActive;
        if (show != lastShown)
        {
            lastShown = show;
            if (show && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!show && chipBar != null) chipBar.ClosePopup();
        }
        // HideBar runs on every inactive frame, not only on the change, so display is set back to
        // None and any popup is closed.
        if (!show) { HideBar(); return; }

        barRoot.style.display = DisplayStyle.Flex;
        chipBar?.Tick(barRoot);
    }

    void LoadPrefsIntoSettings()
    {
        // Each key falls back to the value already in the settings when nothing was saved, so a
        // first run keeps the current defaults.
        if (settings == null) return;
        settings.flowStrength = PlayerPrefs.GetFloat(KeyFlow, settings.flowStrength);
        settings.dabsPerSecond = PlayerPrefs.GetFloat(KeyRate, settings.dabsPerSecond);
        settings.softness = PlayerPrefs.GetFloat(KeySoftness, settings.softness);
    }

    void EnsureBar()
    {
        // Builds only once. It also returns without building when the document has no root, which
        // leaves barRoot null so that Update keeps treating the strip as hidden.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        // Attaches to the first container found by name, falling back through the overlay and app
        // containers to the document root.
        var host = root.Q("central-tool-settings")
               ?? root.Q("viewport-overlay")
               ?? root.Q("app") ?? root;

        barRoot = new VisualElement { name = "airbrush-options" };
        // The full-width strip does not pick pointer events itself, so only the panel and the
        // chips inside it take clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48; panel.style.paddingLeft = 8; panel.style.paddingRight = 8;
        panel.style.paddingTop = 5; panel.style.paddingBottom = 5;
        panel.style.backgroundColor = PanelBg;
        panel.style.borderTopLeftRadius = 10; panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10; panel.style.borderBottomRightRadius = 10;
        panel.style.borderTopWidth = 1; panel.style.borderBottomWidth = 1; panel.style.borderLeftWidth = 1; panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = EdgeCol; panel.style.borderBottomColor = EdgeCol;
        panel.style.borderLeftColor = EdgeCol; panel.style.borderRightColor = EdgeCol;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Without settings the panel is built with no chips, but the popup is still created.
        if (settings != null)
        {
            // Flow shows as a percentage, so 0.25 gives "25%". Rate shows whole dabs per second,
            // so 119.6 gives "120".
            AddChip(panel, "Flow", flowMin, flowMax, KeyFlow, () => settings.flowStrength, v => settings.flowStrength = v,
                v => Mathf.RoundToInt(v * 100f) + "%",
                "Flow: how much paint each pass lays down. Low builds a coat gradually.");
            AddChip(panel, "Rate", rateMin, rateMax, KeyRate, () => settings.dabsPerSecond, v => settings.dabsPerSecond = v,
                v => Mathf.RoundToInt(v).ToString(),
                "Rate: how quickly the coat builds while you hold the airbrush still.");
            AddChip(panel, "Softness", 0f, 1f, KeySoftness, () => settings.softness, v => settings.softness = v,
                v => Mathf.RoundToInt(v * 100f) + "%",
                "Softness: how gently the paint fades at the edge of the brush.");
        }

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        // Starts hidden; Update switches it to Flex once the tool is active.
        barRoot.style.display = DisplayStyle.None;
    }

    void AddChip(VisualElement panel, string name, float min, float max, string key,
                 Func<float> get, Action<float> rawSet, Func<float, string> format, string tooltip)
    {
        // Each setting persists to PlayerPrefs the moment the slider changes — that's
        // how Flow/Rate/Softness "remember across sessions".
        panel.Add(chipBar.BuildChip(name, min, max, get, v => { rawSet(v); PlayerPrefs.SetFloat(key, v); }, format, tooltip));
    }

    void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
    }
}
