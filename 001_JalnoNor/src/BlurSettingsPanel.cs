/*
 * Builds a "Blur" options bar with two 0 to 1 chips, Amount and Falloff, and shows it only while
 * the blur brush reports blurActive. Initialize loads saved values, copies them onto the brush and
 * builds the bar if the UI root already exists. Update watches blurActive each frame: on each
 * change it shows or hides the bar, refreshes or closes the popup, and it ticks the chip bar while
 * the brush is active. Chip edits go through SetAmount and SetFalloff, which clamp, save and push,
 * so the panel fields, preferences and brush stay in step.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings popup for the Blur tool. Two chip sliders: Amount (how much blurring) and Falloff
/// (how soft the edge is). Values are exposed on the BlurBrushController component so the tool
/// can read them, and they are saved to the user preferences.
/// Sits as an overlay anchored to the bottom of the 3D viewport.
/// </summary>
public class BlurSettingsPanel : MonoBehaviour
{
    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);
    static readonly Color TitleCol = new Color(1f, 1f, 1f, 0.9f);

    public BlurBrushController blurBrush;
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement uiRoot;

    float amount = 0.5f;
    float falloff = 0.5f;

    VisualElement barRoot;
    PopupChipBar chipBar;
    bool lastActive;

    public void Initialize(UIDocument doc, BlurBrushController brush)
    {
        uiDocument = doc;
        blurBrush = brush;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The brush's current value, or 0.5 when there is no brush, is only the default handed to
        // UserPreferences.
        amount = UserPreferences.GetBlurAmount(blurBrush != null ? blurBrush.blurAmount : 0.5f);
        falloff = UserPreferences.GetBlurFalloff(blurBrush != null ? blurBrush.blurFalloff : 0.5f);
        // The push comes before the root check, so the brush receives the loaded values even when
        // the bar cannot be built yet.
        PushToBrush();
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        EnsureBar();
    }

    void Update()
    {
        bool active = blurBrush != null && blurBrush.blurActive;
        // The work runs only when activity flips. Because lastActive starts false, the bar stays
        // hidden until the first frame in which blurActive is true.
        if (active != lastActive)
        {
            lastActive = active;
            // This builds the bar lazily when Initialize ran before the document had a root;
            // EnsureBar fetches rootVisualElement again from uiDocument.
            if (barRoot == null && active) EnsureBar();
            if (barRoot != null) barRoot.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;
            if (active && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!active && chipBar != null) chipBar.ClosePopup();
        }
        if (active && chipBar != null) chipBar.Tick(barRoot);
    }

    bool EnsureBar()
    {
        // A second call is a no-op, so Initialize and Update can both call this without building
        // two bars.
        if (barRoot != null) return true;
        if (uiRoot == null && uiDocument != null) uiRoot = uiDocument.rootVisualElement;
        if (uiRoot == null) return false;

        VisualElement host = uiRoot.Q("central-tool-settings");
        // The lookup falls back through named elements to the root itself, so the bar is always
        // attached once any root exists.
        if (host == null) host = uiRoot.Q("viewport-overlay") ?? uiRoot.Q("app") ?? uiRoot;

        barRoot = new VisualElement();
        barRoot.name = "blur-options";
        // The full-width row ignores picking, so pointer events outside the panel reach the
        // viewport below.
        barRoot.pickingMode = PickingMode.Ignore;
        var rs = barRoot.style;
        rs.flexDirection = FlexDirection.Row;
        rs.justifyContent = Justify.Center;
        rs.alignItems = Align.FlexEnd;

        VisualElement panel = new VisualElement();
        var ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.height = 48f;
        ps.paddingLeft = 8f; ps.paddingRight = 8f;
        ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.backgroundColor = PanelBg;
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = EdgeCol; ps.borderBottomColor = EdgeCol;
        ps.borderLeftColor = EdgeCol; ps.borderRightColor = EdgeCol;

        AddTitle(panel, "Blur");

        chipBar = new PopupChipBar(uiDocument, theme);

        // The getter lambda reads the field live, so later RefreshValues calls show the current
        // value; the setter goes through SetAmount.
        panel.Add(chipBar.BuildChip("Amount", 0f, 1f, () => amount, v => SetAmount(v),
            v => v.ToString("0.00"), "How much to blur (Gaussian neighbourhood radius)."));
        panel.Add(chipBar.BuildChip("Falloff", 0f, 1f, () => falloff, v => SetFalloff(v),
            v => v.ToString("0.00"), "How softly the effect fades from the brush center to its edge."));

        chipBar.EnsurePopup();

        barRoot.Add(panel);
        host.Add(barRoot);
        // The bar starts hidden; Update's change check is what reveals it.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    void AddTitle(VisualElement parent, string text)
    {
        var t = new Label(text);
        t.pickingMode = PickingMode.Ignore;
        t.style.unityFontStyleAndWeight = FontStyle.Bold;
        t.style.fontSize = 11f;
        t.style.color = TitleCol;
        t.style.marginRight = 6f;
        parent.Add(t);
    }

    void SetAmount(float v)
    {
        // Clamp01 keeps saved and pushed values in range; for example, 1.2 becomes 1 and -0.1
        // becomes 0.
        amount = Mathf.Clamp01(v);
        UserPreferences.SaveBlurAmount(amount);
        PushToBrush();
    }

    void SetFalloff(float v)
    {
        falloff = Mathf.Clamp01(v);
        UserPreferences.SaveBlurFalloff(falloff);
        PushToBrush();
    }

    void PushToBrush()
    {
        // With no brush, the value is still kept and saved, and is pushed only once a brush is
        // assigned and another setter runs.
        if (blurBrush == null) return;
        blurBrush.blurAmount = amount;
        blurBrush.blurFalloff = falloff;
    }
}
