using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Nano Banana tool's option bar.
///
/// <para>Two value bars, SIZE and STRENGTH, are the live controls. PROMPT and KEY
/// open Settings > AI TOOLS, where the prompt and the API key are kept. The bar
/// also shows what the last try cost and a status line.</para>
/// </summary>
public class NanoBananaOptionBar : MonoBehaviour
{
    // ------------------------------------------------------------------ Inspector

    public ToolsPanel toolsPanel;
    public UIDocument uiDocument;
    public NanoBananaBrushController nanoBrush;
    public FeatureRevealHighlighter revealer;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    // -------------------------------------------------------------------- State

    VisualElement barRoot;
    PopupChipBar chipBar;
    Label statusLabel;
    Label spendLabel;
    string lastSpendText;

    bool shown;
    string lastStatus;

    // ================================================================== Setup

    /// <summary>Called by ToolsPanel after adding this component.</summary>
    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        toolsPanel = tools;
        ResolveRefs();
        // The bar is built lazily, on first show.
    }

    void ResolveRefs()
    {
        // Scene placement is optional wiring. This component still works without
        // any of these assigned.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (nanoBrush == null) nanoBrush = UnityEngine.Object.FindObjectOfType<NanoBananaBrushController>(true);
        if (revealer == null) revealer = UnityEngine.Object.FindObjectOfType<FeatureRevealHighlighter>(true);
        if (decalSettings == null) decalSettings = UnityEngine.Object.FindObjectOfType<DecalSettings>(true);
        if (paintEngine == null) paintEngine = UnityEngine.Object.FindObjectOfType<PaintEngine>(true);
    }

    void OnDestroy()
    {
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // ============================================================ Show / hide

    void Update()
    {
        // Run every frame so objects that appear after Initialize are still picked up; each lookup
        // is skipped once its field is set.
        ResolveRefs();

        bool want = toolsPanel != null && toolsPanel.CurrentTool == "nanobanana";
        // The second test rebuilds the bar when the tool is already shown but EnsureBar earlier
        // found no UI document or root, so a late document still gets a bar.
        if (want != shown || (want && barRoot == null))
        {
            if (want)
            {
                EnsureBar();
                if (barRoot != null) barRoot.style.display = DisplayStyle.Flex;
                if (chipBar != null)
                {
                    chipBar.RefreshTheme();
                    // SIZE can change while the bar is hidden, so the value bar
                    // is brought up to date when it shows.
                    chipBar.RefreshValues();
                }
            }
            else if (barRoot != null)
            {
                barRoot.style.display = DisplayStyle.None;
                // A popup left open on a hidden bar would still be standing there
                // when the tool comes back.
                if (chipBar != null) chipBar.ClosePopup();
            }
            shown = want;
        }

        if (!shown) return;

        // Tick and the two refreshes run only while the bar is shown, so a hidden bar costs
        // nothing beyond the lookup and the tool check.
        if (chipBar != null) chipBar.Tick(barRoot);
        RefreshStatus();
        RefreshSpend();
    }

    /// <summary>The status line: busy phase, the last refusal, a missing key, or
    /// the last result.</summary>
    void RefreshStatus()
    {
        // Order matters: busy outranks a refusal, a refusal outranks a missing key, and the last
        // result shows only when none of those apply.
        if (nanoBrush == null) { SetStatus("", OkText); return; }

        if (nanoBrush.busy)
        {
            // An empty phase falls back to a fixed word so the busy line is never blank.
            SetStatus(string.IsNullOrEmpty(nanoBrush.phase)
                ? "Working..." : nanoBrush.phase + "...", BusyText);
            return;
        }
        if (!string.IsNullOrEmpty(nanoBrush.lastRefusal))
        {
            SetStatus(nanoBrush.lastRefusal, WarnText);
            return;
        }
        if (!NanoBananaKeyStore.HasApiKey())
        {
            // A tool that silently does nothing looks broken, so the missing key
            // has to be said.
            SetStatus("No API key - press Key.", WarnText);
            return;
        }
        SetStatus(nanoBrush.lastResult, OkText);
    }

    /// <summary>What the last try cost and what today has come to. Kept on the bar
    /// so the price of each press is visible where the press is.</summary>
    void RefreshSpend()
    {
        if (spendLabel == null) return;
        string text = NanoBananaSpend.DescribeBar();
        // The label is written only when the text changes, which avoids restyling it every frame.
        if (text == lastSpendText) return;
        lastSpendText = text;
        spendLabel.text = text;
    }

    // ================================================================ Building

    void EnsureBar()
    {
        if (barRoot != null) return;
        // Leaves barRoot null when there is no document yet; Update then retries on later frames.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // The central bar the text tool already uses.
        VisualElement viewport = root.Q("central-tool-settings")
                               ?? root.Q("viewport-overlay")
                               ?? root.Q("app")
                               ?? root;

        barRoot = new VisualElement();
        barRoot.name = "nanobanana-options";
        // The full-width wrapper ignores the pointer so clicks beside the bar still reach the
        // viewport; only the inner bar and its children take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.paddingLeft = 10; bar.style.paddingRight = 10;
        bar.style.paddingTop = 5; bar.style.paddingBottom = 5;
        bar.style.height = 48;
        bar.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        bar.style.borderTopLeftRadius = 10; bar.style.borderTopRightRadius = 10;
        bar.style.borderBottomLeftRadius = 10; bar.style.borderBottomRightRadius = 10;
        Color edge = new Color(1, 1, 1, 0.14f);
        bar.style.borderTopWidth = bar.style.borderBottomWidth = bar.style.borderLeftWidth = bar.style.borderRightWidth = 1;
        bar.style.borderTopColor = bar.style.borderBottomColor = bar.style.borderLeftColor = bar.style.borderRightColor = edge;

        // One shared chip bar instance drives every value bar below - only one pop
        // box is ever visible at a time.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // With no DecalSettings the getter shows 0.25 while ApplySize writes nowhere but the
        // engine and preferences.
        bar.Add(chipBar.BuildChip("Size", sizeMin, sizeMax,
            () => decalSettings != null ? decalSettings.radius : 0.25f,
            v => ApplySize(v),
            v => v.ToString("0.000"),
            "Size: how much surface the square covers, in world units. It is the "
            + "SAME Size every brush uses. Bigger squares cost more and come back "
            + "with less detail per inch - this brush is at its best on a patch, "
            + "not a whole flank."));
        bar.Add(chipBar.BuildChip("Strength", 0f, 1f,
            () => nanoBrush != null ? nanoBrush.opacity : 1f,
            v => { if (nanoBrush != null) nanoBrush.opacity = Mathf.Clamp01(v); },
            v => v.ToString("0.00"),
            "Strength: how much of the generated patch replaces what was there. 1 "
            + "is a full replace. Below 1 the new detail is blended over the "
            + "original, which is the way to keep a hand-painted colour and borrow "
            + "only the texture."));
        // Built after both chips so the one shared pop box exists before the first Tick.
        chipBar.EnsurePopup();

        // The two text fields, behind one button each: both open Settings > AI TOOLS.
        Button promptBtn = new Button(OnPrompt) { text = "Prompt" };
        promptBtn.AddToClassList("mesh-btn-row");
        promptBtn.style.marginLeft = 14;
        promptBtn.tooltip = "What to ask for. Opens Settings > AI TOOLS, where your "
                          + "sentence lives - along with the framing rules JalnoNor "
                          + "always adds, shown so you can see the whole of what is sent.";
        bar.Add(promptBtn);
        Button keyBtn = new Button(OnKey) { text = "Key" };
        keyBtn.AddToClassList("mesh-btn-row");
        keyBtn.style.marginLeft = 8;
        keyBtn.tooltip = "Your API key. Opens Settings > AI TOOLS, where it is stored.";
        bar.Add(keyBtn);

        spendLabel = new Label("");
        // Position, unlike the status label, so the spend line's tooltip can be hovered.
        spendLabel.pickingMode = PickingMode.Position;
        spendLabel.style.color = OkText;
        spendLabel.style.fontSize = 11;
        spendLabel.style.marginLeft = 14;
        spendLabel.style.whiteSpace = WhiteSpace.NoWrap;
        spendLabel.tooltip = "What the last try cost, and what today has come to, on your "
                           + "own account. An ESTIMATE: it prices the returned image only, "
                           + "so it does not count the prompt and photo sent up, any credits "
                           + "or free-tier allowance, or a price change since this build. It "
                           + "counts a cancelled request too, because there is no way to "
                           + "un-send one. Rolls over at midnight, your local date.";
        bar.Add(spendLabel);

        statusLabel = new Label("");
        statusLabel.pickingMode = PickingMode.Ignore;
        statusLabel.style.color = WarnText;
        statusLabel.style.fontSize = 11;
        statusLabel.style.marginLeft = 14;
        statusLabel.style.whiteSpace = WhiteSpace.NoWrap;
        bar.Add(statusLabel);

        barRoot.Add(bar);
        viewport.Add(barRoot);
        // Hidden until Update decides the tool is current; Update sets Flex straight after
        // building.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnPrompt() { RevealAiSettings(); }
    void OnKey() { RevealAiSettings(); }

    /// <summary>Opens the shared AI settings section.</summary>
    public void RevealAiSettings()
    {
        if (revealer == null) revealer = UnityEngine.Object.FindObjectOfType<FeatureRevealHighlighter>(true);
        if (revealer != null) revealer.RevealElement("section-ai-tools");
    }

    void SetStatus(string text, Color c)
    {
        if (statusLabel == null) return;
        // Null is treated as empty, which also hides the label.
        string shown = text == null ? "" : text;
        // Same text: only the colour may differ, so the text and display are not touched again.
        if (shown == lastStatus) { statusLabel.style.color = c; return; }
        lastStatus = shown;
        statusLabel.text = shown;
        statusLabel.style.color = c;
        statusLabel.style.display = string.IsNullOrEmpty(shown) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void ApplySize(float v)
    {
        // RADIUS, the same Size every brush uses.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        // Saved on every change, so the chosen Size survives a restart.
        UserPreferences.SaveBrushRadius(v);
    }

    // ================================================================ Icon

    static Texture2D iconCache;

    /// <summary>The tool's icon: anything put at Resources/Icons/nanobanana wins,
    /// and until then a procedural one is drawn and cached.</summary>
    public static Texture2D NanoBananaIcon()
    {
        // Checked before the cache on every call, so an icon added to Resources replaces the drawn
        // one.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/nanobanana");
        if (loaded != null) return loaded;
        if (iconCache != null) return iconCache;

        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[64 * 64];
        Color32 mark = new Color32(255, 255, 255, 255);
        System.Action<int, int> set = (x, y) =>
        {
            // Points off the 64 by 64 canvas are dropped, so the stars near the edge can overrun
            // safely.
            if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
            // y up in the drawing below, down in the buffer.
            px[(63 - y) * 64 + x] = mark;
        };
        // Brackets span x 10 to 46 and y 18 to 54, each arm 12 pixels long and 4 thick.
        int x0 = 10, x1 = 46, y0 = 18, y1 = 54, r = 12, t = 4;
        // Corner brackets showing a framed area.
        for (int i = 0; i < r; i++)
        {
            for (int j = 0; j < t; j++)
            {
                set(x0 + i, y0 + j); set(x0 + j, y0 + i);
                set(x1 - i, y0 + j); set(x1 - j, y0 + i);
                set(x0 + i, y1 - j); set(x0 + j, y1 - i);
                set(x1 - i, y1 - j); set(x1 - j, y1 - i);
            }
        }
        // Two small four-point stars, off to the upper right.
        Spark(set, 50, 12, 9, 2);
        Spark(set, 58, 22, 5, 2);
        iconCache.SetPixels32(px);
        // false keeps the texture readable on the CPU; there are no mipmaps to rebuild.
        iconCache.Apply(false);
        iconCache.wrapMode = TextureWrapMode.Clamp;
        iconCache.filterMode = FilterMode.Bilinear;
        return iconCache;
    }

    /// <summary>A four-point star centred on (cx,cy), reaching r, tapering from
    /// half-thick to a point.</summary>
    static void Spark(System.Action<int, int> set, int cx, int cy, int r, int half)
    {
        for (int d = -r; d <= r; d++)
        {
            // Width shrinks linearly with distance from the centre. With r 9 and half 2: d 0 gives
            // 2, d 4 gives 2-8/9 = 1 in integer division, d 5 gives 2-10/9 = 1, and d 9 gives 0.
            int w = Mathf.Max(0, half - Mathf.Abs(d) * half / Mathf.Max(1, r));
            // The same span is set across both axes, which makes the four points.
            for (int k = -w; k <= w; k++) { set(cx + d, cy + k); set(cx + k, cy + d); }
        }
    }

    /// <summary>The Size value bar's range.</summary>
    public float sizeMin = 0.001f;
    public float sizeMax = 1f;

    public static readonly Color BarText = new Color(0.85f, 0.86f, 0.87f, 1f);
    public static readonly Color WarnText = new Color(1f, 0.72f, 0.2f, 1f);
    public static readonly Color BusyText = new Color(0.45f, 0.9f, 0.45f, 1f);
    public static readonly Color OkText = new Color(0.62f, 0.63f, 0.65f, 1f);
}
