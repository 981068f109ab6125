/*
 * Builds a floating bar of two value chips, metallic and roughness, that edit the Wear tool's
 * preset, and shows it only while that tool is active. Initialize loads saved PlayerPrefs values
 * into the preset, builds the bar once under the central tool-settings host or a fallback, and
 * hides it. Each Update compares the tool's active state with the previous frame. On becoming
 * shown it refreshes the chips' theme and values; on becoming hidden it closes the popup; while
 * shown it ticks the chip bar. Every chip edit writes both the preset and PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wear tool options: two chips - Metallic and Rough - shown while the Wear tool is active
/// (WearToolController.IsActive). Values are kept in PlayerPrefs.
/// </summary>
public class WearSettingsPanel : MonoBehaviour
{
    public WearToolController wearTool;
    public UIThemeController theme;

    private const string KeyMetallic = "smp.wear.metallic";
    private const string KeyRough = "smp.wear.rough";

    private UIDocument uiDocument;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    /// <summary>
    /// Starts false, matching the bar hidden by Initialize, so the first frame the tool is active
    /// triggers a refresh.
    /// </summary>
    private bool lastShown;

    public void Initialize(UIDocument doc, WearToolController tool)
    {
        uiDocument = doc;
        wearTool = tool;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        LoadPrefsIntoPreset();
        EnsureBar();
        HideBar();
    }

    private void Update()
    {
        // Requires barRoot, so nothing is shown if EnsureBar could not build because the document
        // was missing.
        bool shown = barRoot != null && wearTool != null && wearTool.IsActive;
        if (shown != lastShown)
        {
            lastShown = shown;
            if (shown && chipBar != null)
            {
                chipBar.RefreshTheme();
                chipBar.RefreshValues();
            }
            if (!shown && chipBar != null)
            {
                chipBar.ClosePopup();
            }
        }
        if (!shown)
        {
            // Repeated every hidden frame, which keeps the bar and popup closed even if something
            // else reopened them.
            HideBar();
            return;
        }
        barRoot.style.display = DisplayStyle.Flex;
        if (chipBar != null) chipBar.Tick(barRoot);
    }

    private void LoadPrefsIntoPreset()
    {
        if (wearTool == null || wearTool.preset == null) return;
        // The preset's current value is the default when no value was saved yet.
        wearTool.preset.metallic = PlayerPrefs.GetFloat(KeyMetallic, wearTool.preset.metallic);
        wearTool.preset.rough = PlayerPrefs.GetFloat(KeyRough, wearTool.preset.rough);
    }

    private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings");
        // Falls back through the viewport overlay and app elements to the document root.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "wear-options";
        // Ignore lets clicks on the bar's empty row space pass through, while the panel keeps its
        // default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.height = 48f;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f;
        panel.style.paddingBottom = 5f;
        panel.style.backgroundColor = PanelBg;
        panel.style.borderTopLeftRadius = 10f;
        panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = 10f;
        panel.style.borderBottomRightRadius = 10f;
        panel.style.borderTopWidth = 1f;
        panel.style.borderBottomWidth = 1f;
        panel.style.borderLeftWidth = 1f;
        panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = EdgeCol;
        panel.style.borderBottomColor = EdgeCol;
        panel.style.borderLeftColor = EdgeCol;
        panel.style.borderRightColor = EdgeCol;

        // Must exist before AddChip, which builds each chip through it.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;

        // Getters fall back to 1 and 0.25 while no preset exists; the format shows 0.42 as "42%".
        AddChip(panel, "Metallic", 0f, 1f, KeyMetallic,
            () => wearTool != null && wearTool.preset != null ? wearTool.preset.metallic : 1f,
            v => { if (wearTool != null && wearTool.preset != null) wearTool.preset.metallic = v; },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Metallic: how much bare metal the stroke exposes. 100% is raw metal.");
        AddChip(panel, "Rough", 0f, 1f, KeyRough,
            () => wearTool != null && wearTool.preset != null ? wearTool.preset.rough : 0.25f,
            v => { if (wearTool != null && wearTool.preset != null) wearTool.preset.rough = v; },
            v => Mathf.RoundToInt(v * 100f) + "%",
            "Rough: how dull the exposed metal is. Low is polished, high is weathered.");

        // Called after both chips are added.
        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private void AddChip(VisualElement panel, string name, float min, float max, string key,
        System.Func<float> get, System.Action<float> rawSet,
        System.Func<float, string> format, string tooltip)
    {
        // Wraps the setter so every edit is also persisted under its key.
        panel.Add(chipBar.BuildChip(name, min, max, get, v =>
        {
            rawSet(v);
            PlayerPrefs.SetFloat(key, v);
        }, format, tooltip));
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
    }
}
