/*
 * Shows a floating options bar over the 3D view only while the tools panel reports "quicktexture"
 * as the current tool, and hides it otherwise. Update resolves missing scene references every
 * frame, builds the bar lazily the first time it is wanted, and tracks visibility changes through
 * the shown flag. On each show, the toggles are refreshed from QuickTextureController without
 * firing their callbacks. User edits flow back through the controller's setters, and the Size chip
 * writes DecalSettings.radius, the paint engine and the saved preference together. While the bar
 * is shown, the status label mirrors the controller's lastRefusal. A static helper supplies the
 * tool icon, either from Resources or as a generated, cached camera texture.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Quick Texture options bar: pops over the 3D view between the tool bar and the status bar,
/// and shows nothing except while the Quick Texture tool is the one showing.
/// </summary>
public class QuickTextureOptionBar : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public UIDocument uiDocument;
    public QuickTextureController quickTexture;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    // DecalSettings.radius range - 0.001..1, and it is the square's WORLD size.
    public float sizeMin = 0.001f;
    /// <summary>
    /// These bounds are passed to the Size chip as its slider range.
    /// </summary>
    public float sizeMax = 1f;

    VisualElement barRoot;
    Toggle tileToggle;
    Toggle detailToggle;
    Toggle matchScaleToggle;
    Label statusLabel;
    PopupChipBar chipBar;
    /// <summary>
    /// Records the last applied visibility so the show/hide work runs only on transitions.
    /// </summary>
    bool shown;
    /// <summary>
    /// Caches the last status text so SetStatus skips unchanged frames.
    /// </summary>
    string lastStatus;

    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
    static readonly Color WarnText = new Color(1f, 0.78f, 0.35f, 1f);

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        toolsPanel = tools;
        ResolveRefs();
    }
    /// <summary>
    /// Each lookup runs only while its field is null, so assigned references are kept, and a
    /// destroyed component, which Unity compares equal to null, is found again. The search includes
    /// inactive objects.
    /// </summary>
    void ResolveRefs()
        {
            if (theme == null)
                theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
            if (quickTexture == null)
                quickTexture = UnityEngine.Object.FindObjectOfType<QuickTextureController>(true);
            if (decalSettings == null)
                decalSettings = UnityEngine.Object.FindObjectOfType<DecalSettings>(true);
            if (paintEngine == null)
                paintEngine = UnityEngine.Object.FindObjectOfType<PaintEngine>(true);
        }

    void OnDestroy()
    {
        // Detaches the bar from its host, because the UI element outlives this component
        // otherwise.
        if (barRoot != null && barRoot.parent != null)
            barRoot.parent.Remove(barRoot);
    }

    void Update()
    {
        ResolveRefs();

        // Compared by string, so the bar appears only when the tool's id is exactly
        // "quicktexture".
        bool want = toolsPanel != null && toolsPanel.CurrentTool == "quicktexture";

        // The second clause retries every frame while wanted, if EnsureBar returned early because
        // the document was not ready, even though shown is already true.
        if (want != shown || (want && barRoot == null))
        {
            if (want)
            {
                // Sync the toggles from the tool each time the bar is shown.
                EnsureBar();
                // SetValueWithoutNotify is used so the sync does not trigger the toggle callbacks
                // and write the same values back to the controller.
                PullFromTool();
                if (barRoot != null) barRoot.style.display = DisplayStyle.Flex;
                if (chipBar != null)
                {
                    // Chips are re-themed and re-read on each show to pick up theme or size
                    // changes made while the bar was hidden.
                    chipBar.RefreshTheme();
                    chipBar.RefreshValues();
                }
            }
            else if (barRoot != null)
            {
                barRoot.style.display = DisplayStyle.None;
                // Closes any open size popup, so it does not stay on screen after the bar hides.
                if (chipBar != null) chipBar.ClosePopup();
            }
            shown = want;
        }

        if (!shown) return;

        // Tick the chip bar every frame while the bar is shown.
        if (chipBar != null) chipBar.Tick(barRoot);

        // An empty string, rather than null, is passed when the controller is missing.
        SetStatus(quickTexture != null ? quickTexture.lastRefusal : "");
    }

    void PullFromTool()
    {
        if (quickTexture == null) return;
        if (tileToggle != null) tileToggle.SetValueWithoutNotify(quickTexture.autoTile);
        if (detailToggle != null) detailToggle.SetValueWithoutNotify(quickTexture.detailOnly);
        if (matchScaleToggle != null) matchScaleToggle.SetValueWithoutNotify(quickTexture.matchScale);
    }

    void EnsureBar()
    {
        // Builds only once; later shows only toggle display.
        if (barRoot != null) return;

        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Each Q returns null when the name is absent, so the ?? chain falls through to the next
        // candidate and ends at the document root.
        var root = uiDocument.rootVisualElement;

        // The overlay layer inside WindowRoot sits between the 3D view and the status bar; fall
        // back to the window root, then the UIDocument root, so the bar always attaches.
        var host = root.Q("central-tool-settings")
                   ?? root.Q("viewport-overlay")
                   ?? root.Q("app")
                   ?? root;

        barRoot = new VisualElement();
        barRoot.name = "quicktexture-options";
        // The full-width row ignores picks so that clicks beside the centered bar reach the 3D
        // view. The inner bar keeps default picking and receives clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.paddingLeft = 10f;
        bar.style.paddingRight = 10f;
        bar.style.paddingTop = 5f;
        bar.style.paddingBottom = 5f;
        // Fixed height so the chip and the checkboxes sit on one line.
        bar.style.height = 48f;
        bar.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        bar.style.borderTopLeftRadius = 10f;
        bar.style.borderTopRightRadius = 10f;
        bar.style.borderBottomLeftRadius = 10f;
        bar.style.borderBottomRightRadius = 10f;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        bar.style.borderTopWidth = 1f;
        bar.style.borderBottomWidth = 1f;
        bar.style.borderLeftWidth = 1f;
        bar.style.borderRightWidth = 1f;
        bar.style.borderTopColor = edge;
        bar.style.borderBottomColor = edge;
        bar.style.borderLeftColor = edge;
        bar.style.borderRightColor = edge;

        // Size chip: how much surface the capture square covers. That is DecalSettings.radius -
        // the same Size the brushes use.
        chipBar = new PopupChipBar(uiDocument, theme);
        // Compact chip with a value bar; the padding set below overrides the chip's defaults.
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        // Tighter chip padding than the toolbar's.
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // Arguments in order: label, slider range, a getter that reads radius (0.25 with no
        // settings), a setter through ApplySize, a three-decimal formatter, and the tooltip.
        bar.Add(chipBar.BuildChip(
            "Size",
            sizeMin, sizeMax,
            () => decalSettings != null ? decalSettings.radius : 0.25f,
            v => ApplySize(v),
            v => v.ToString("0.000"),
            "Size: how much surface the capture square covers, in world units. It is the SAME "
            + "Size every brush uses, so the patch you photograph is the patch a stroke would "
            + "cover. The square grows on screen as you zoom in."));

        // Build the chip's popup up front.
        chipBar.EnsurePopup();

        // Each toggle checks quickTexture when the event fires, so a change made before the
        // controller is found is dropped. The next show then resyncs the toggle from the tool.
        tileToggle = new Toggle();
        tileToggle.text = "Auto Tile";
        tileToggle.tooltip =
            "Make the capture seamlessly tileable before it joins the library, so a large "
            + "painted area has no grid of visible edges. It also flattens the lighting ramp "
            + "out of the photo, which is correct for a material. Off gives you the raw crop, "
            + "seams and all.";
        tileToggle.style.marginLeft = 14f;
        tileToggle.style.color = BarText;
        // CheckboxToggle.Attach is handed the theme, which ResolveRefs may have found earlier in
        // this frame.
        CheckboxToggle.Attach(tileToggle, theme);
        tileToggle.RegisterValueChangedCallback(evt =>
        {
            if (quickTexture != null) quickTexture.SetAutoTile(evt.newValue);
        });
        bar.Add(tileToggle);

        detailToggle = new Toggle();
        detailToggle.text = "Detail Only";
        detailToggle.tooltip =
            "Keep the STRUCTURE and throw the color away - the capture goes into the library as "
            + "grayscale, and the current color tints it when you paint. Use it to lift a weave "
            + "or a scale pattern off one part and lay it down in a different color somewhere "
            + "else.";
        detailToggle.style.marginLeft = 12f;
        detailToggle.style.color = BarText;
        CheckboxToggle.Attach(detailToggle, theme);
        detailToggle.RegisterValueChangedCallback(evt =>
        {
            if (quickTexture != null) quickTexture.SetDetailOnly(evt.newValue);
        });
        bar.Add(detailToggle);

        matchScaleToggle = new Toggle();
        matchScaleToggle.text = "Match Scale";
        matchScaleToggle.tooltip =
            "Set the brush's Tile Size to the real size of the patch you just photographed, so "
            + "the texture paints back at the size it was lifted at. The tool measured that "
            + "patch to draw the square, so it already knows the number. Off keeps whatever "
            + "Tile Size is set, which is almost never the right one and leaves you eyeballing "
            + "the slider. Only affects the Brush's Tiling mode; untiled dabs are already the "
            + "size of the brush.";
        matchScaleToggle.style.marginLeft = 12f;
        matchScaleToggle.style.color = BarText;
        CheckboxToggle.Attach(matchScaleToggle, theme);
        matchScaleToggle.RegisterValueChangedCallback(evt =>
        {
            if (quickTexture != null) quickTexture.SetMatchScale(evt.newValue);
        });
        bar.Add(matchScaleToggle);

        // Warning-colored, small, and on one line so a long refusal does not wrap and grow the
        // fixed-height bar.
        statusLabel = new Label("");
        statusLabel.pickingMode = PickingMode.Ignore;
        statusLabel.style.color = WarnText;
        statusLabel.style.fontSize = 11f;
        statusLabel.style.marginLeft = 14f;
        statusLabel.style.whiteSpace = WhiteSpace.NoWrap;
        bar.Add(statusLabel);

        barRoot.Add(bar);
        host.Add(barRoot);
        // Starts hidden; Update sets Flex right after EnsureBar when the tool is active.
        barRoot.style.display = DisplayStyle.None;
    }

    // ---- Plumbing ----------------------------------------------------------

    void SetStatus(string text)
    {
        if (statusLabel == null) return;
        // With null or empty text, the label is hidden entirely.
        if (text == lastStatus) return;
        lastStatus = text;
        statusLabel.text = text ?? "";
        statusLabel.style.display = string.IsNullOrEmpty(text)
            ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void ApplySize(float v)
    {
        // Writes three places so the brush size, the engine's live size and the saved preference
        // stay in agreement.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        UserPreferences.SaveBrushRadius(v);
    }

    // ================================================================
    //  Icon - Resources/Icons/quicktexture wins when present; otherwise a white camera
    //  on clear is drawn at runtime and cached.
    // ================================================================

    static Texture2D iconCache;

    public static Texture2D QuickTextureIcon()
    {
        // The resource is checked on every call before the cache, so a loaded asset always takes
        // precedence; only the generated fallback is cached.
        var loaded = Resources.Load<Texture2D>("Icons/quicktexture");
        if (loaded != null) return loaded;

        if (iconCache != null) return iconCache;

        // 64x64 RGBA without mipmaps. The pixel array starts all zero, so every pixel the drawing
        // below leaves untouched is transparent.
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Color32[64 * 64];
        var white = new Color32(255, 255, 255, 255);

        Action<int, int, bool> set = (x, y, on) =>
        {
            // Out-of-range coordinates are ignored, so the loops can overshoot without throwing.
            if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
            // Flip: texel rows from the BOTTOM here, icon art from the top.
            px[(63 - y) * 64 + x] = on ? white : new Color32(0, 0, 0, 0);
        };

        // Viewfinder bump on top.
        for (int y = 12; y <= 18; y++)
            for (int x = 20; x <= 32; x++)
                set(x, y, true);

        // Camera body - rect with clipped corners, filled.
        for (int y = 18; y <= 52; y++)
            for (int x = 8; x <= 56; x++)
            {
                // dx and dy are distances to the nearest vertical and horizontal body edge. Pixels
                // where their sum is under 4 are left clear, which cuts the corners diagonally.
                // Example: (8,18) gives 0+0 and stays clear; (10,20) gives 2+2=4 and is filled.
                int dx = x < 32 ? x - 8 : 56 - x;
                int dy = y < 35 ? y - 18 : 52 - y;
                if (dx + dy >= 4) set(x, y, true);
            }

        // Lens: clear a ring and the center, leaving a ring of body between them.
        float cx = 32f, cy = 35f, ro = 13f, ri = 9f;
        for (int y = 18; y <= 52; y++)
            for (int x = 8; x <= 56; x++)
            {
                // Distances are measured from pixel centers. A ring from radius 9 to 13 is
                // cleared, and so is a disc under radius 5. The white band between radius 5 and 9
                // remains as the lens.
                float fx = x + 0.5f, fy = y + 0.5f;
                float d = Mathf.Sqrt((fx - cx) * (fx - cx) + (fy - cy) * (fy - cy));
                if (d <= ro && d >= ri)
                    set(x, y, false);
                else if (d < ri - 4f)
                    set(x, y, false);
            }

        iconCache.SetPixels32(px);
        iconCache.Apply();
        // Keeps the generated texture out of the hierarchy and scene saves, so it lives for as
        // long as the static cache holds it.
        iconCache.hideFlags = HideFlags.HideAndDontSave;
        return iconCache;
    }

}
