using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Central tool settings bar for Line mode: one value-bar chip so its fill style and chip behavior
/// match the rest of the app. Lives in the same host strip the brush settings row uses, and only shows
/// while the Line tool is active. Label is "Line Density".
/// </summary>
public class LineSettingsPanel : MonoBehaviour
{
    public LineToolController lineTool;
    public UIThemeController theme;

    // Density 0..1 maps to brush-spacing pixels as `Mathf.Lerp(maxSpacingPixels, minSpacingPixels,
    // density)`; values above 1 (up to maxDensity) keep the minimum spacing and are passed to the tool
    // as dot density.
    public float minSpacingPixels = 2f;
    public float maxSpacingPixels = 28f;
    public float maxDensity = 5f;

    private UIDocument uiDocument;
    private Slider densitySlider;
    private Label densityValue;
    private PopupChipBar chipBar;
    private VisualElement barRoot;
    private float density = 1f;
    private bool suppressCallback;

    /// <summary>
    /// Background and border of the pill; the alpha values keep the viewport faintly visible behind
    /// it.
    /// </summary>
    private static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    private static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    public void Initialize(UIDocument doc, LineToolController tool)
    {
        uiDocument = doc;
        lineTool = tool;
        var root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        densitySlider = root.Q<Slider>("line-density-slider");
        densityValue = root.Q<Label>("line-density-value");
        // The flag blocks the slider's own change event while Apply writes back to it, so Apply
        // does not run again for the same value.
        if (densitySlider != null) densitySlider.RegisterValueChangedCallback(evt => { if (!suppressCallback) Apply(evt.newValue); });

        EnsureBar();
        // Seed from the slider if present, else 1, through the saved preference; Apply then syncs
        // the slider, label and tool.
        float seed = densitySlider != null ? densitySlider.value : 1f;
        // The saved preference wins over the seed, which is used only when nothing is stored.
        Apply(UserPreferences.GetLineDensity(seed));

        // The bar starts hidden and Update shows it only while the line tool is active.
        HideBar();
    }

    private void Update()
    {
        if (barRoot != null && lineTool != null && lineTool.IsActive)
        {
            barRoot.style.display = DisplayStyle.Flex;
            // The chip bar is ticked only while visible; HideBar closes its popup whenever the
            // tool is not active.
            if (chipBar != null) chipBar.Tick(barRoot);
        }
        else HideBar();
    }

    // ---------------------------------------------------------------- bar

    private void EnsureBar()
    {
        // Initialize may run more than once; this guard keeps a single bar in the host.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;

        VisualElement host = root.Q("central-tool-settings");
        // Falls back through the other containers down to the document root, so the bar is always
        // attached somewhere.
        if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "line-options";
        // Only the chip inside takes input; the full-width strip does not block painting beside
        // it.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.alignItems = Align.Center;
        barRoot.style.justifyContent = Justify.Center;

        // floating pill wrapping the chip, so it reads as the brush settings row does
        var pill = new VisualElement();
        pill.style.flexDirection = FlexDirection.Row;
        pill.style.alignItems = Align.Center;
        pill.style.paddingLeft = 8f; pill.style.paddingRight = 8f;
        pill.style.paddingTop = 5f; pill.style.paddingBottom = 5f;
        pill.style.height = 48f;
        pill.style.backgroundColor = PanelBg;
        pill.style.borderTopLeftRadius = 10f; pill.style.borderTopRightRadius = 10f;
        pill.style.borderBottomLeftRadius = 10f; pill.style.borderBottomRightRadius = 10f;
        pill.style.borderTopWidth = 1f; pill.style.borderBottomWidth = 1f;
        pill.style.borderLeftWidth = 1f; pill.style.borderRightWidth = 1f;
        pill.style.borderTopColor = EdgeCol; pill.style.borderBottomColor = EdgeCol;
        pill.style.borderLeftColor = EdgeCol; pill.style.borderRightColor = EdgeCol;

        // small section title so the strip reads as this tool's settings
        var title = new Label("Line Tool");
        title.pickingMode = PickingMode.Ignore;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize = 11f;
        title.style.color = new Color(1f, 1f, 1f, 0.9f);
        title.style.marginRight = 8f;
        pill.Add(title);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 158f;
        chipBar.useValueBar = true;    // value bar (pill fill), not a hand-built track
        chipBar.compactChip = true;    // skinnier chip; value readout sits tight beside the label
        pill.Add(chipBar.BuildChip("Line Density", 0f, maxDensity, () => density, (float v) => Apply(v),
            (float v) => Mathf.RoundToInt(v * 100f) + "%",
            "Hold Shift for 45-degree increments.\n\nHow tightly dots pack along the line: 100% = a solid near-continuous line, up to 500% for extra-tight packing."));
        chipBar.EnsurePopup();

        barRoot.Add(pill);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
        if (chipBar != null) chipBar.ClosePopup();
    }

    // density changed -> tell the tool the dot density and dab spacing, sync slider, label and chip,
    // and save the preference.
    private void Apply(float value)
    {
        // Values outside 0..maxDensity are clamped; with the default of 5 the range shown is 0% to
        // 500%.
        density = Mathf.Clamp(value, 0f, maxDensity);
        if (lineTool != null)
        {
            lineTool.dotDensity = density;
            // Spacing stops shrinking at density 1: density 0 gives 28 px, 0.5 gives 15 px, and 1
            // or more gives 2 px, so values above 1 change only dotDensity.
            lineTool.dabSpacingPixels = Mathf.Lerp(maxSpacingPixels, minSpacingPixels, Mathf.Clamp01(density));
        }
        suppressCallback = true;
        // SetValueWithoutNotify already skips the callback; the flag guards the same loop a second
        // way.
        if (densitySlider != null) densitySlider.SetValueWithoutNotify(density);
        suppressCallback = false;
        if (densityValue != null) densityValue.text = Mathf.RoundToInt(density * 100f) + "%";
        if (chipBar != null) chipBar.RefreshValues();
        // Saved on every change, including the first Apply in Initialize, which writes back the
        // loaded value.
        UserPreferences.SaveLineDensity(density);
    }
}
