/*
 * Builds and runs a draggable, resizable UI Toolkit panel that reports on one analysis snapshot
 * from an ArtCriticController and drives an ArtCriticOverlay's views. Initialize finds the host
 * element and calls Build to create the header, the analyze row and the scrolling body. Subscribe
 * then wires the controller's OnAnalyzed event and the overlay's view and band events back into
 * the panel. Show buttons go through ShowView or ShowFinding. When no snapshot exists yet, those
 * methods park the request in pendingView and start an analysis, and HandleAnalyzed launches the
 * view once results arrive. RefreshReadout rebuilds the verdict, findings and numbers from the
 * reading that matches the overlay's source, while window position lives in desiredLeft and
 * desiredTop, is clamped to the parent on each apply and is saved when a header drag ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// The Art Critic panel. One deliberate ANALYZE snapshots the viewport
/// and measures it. Everything below it describes that one frame: the
/// verdict, the findings and the numbers.
///
/// The overlay views are for display only. Off, or closing the panel,
/// takes them down again.
public class ArtCriticWindow : MonoBehaviour
{
    /// <summary>
    /// Initialize looks theme up when it is unassigned; critic and overlay are left as assigned and
    /// may be null, so every handler that uses them checks for null first.
    /// </summary>
    [Header("References")]
    public UIDocument uiDocument;
    public ArtCriticController critic;
    public ArtCriticOverlay overlay;
    public UIThemeController theme;

    [Header("Window")]
    [Tooltip("Window width.")]
    public float windowWidth = 386f;
    /// <summary>
    /// A value of zero or less here means "derive it": Build replaces it with maxBodyHeight + 120,
    /// so the default 560 gives a 680-pixel window. After that the resize grip writes it directly.
    /// </summary>
    public float windowHeight;
    /// <summary>
    /// Besides sizing the default height, this is the height ApplyPosition falls back to when the
    /// window has no layout height and windowHeight is not positive.
    /// </summary>
    public float maxBodyHeight = 560f;
    /// <summary>
    /// Lower bounds for grip resizing; they also floor the maximum, so a parent narrower than
    /// minWidth still lets the window be minWidth wide.
    /// </summary>
    public float minWidth = 300f;
    public float minHeight = 200f;
    [Tooltip("Grip tint.")]
    public Color gripColor = new Color(0.29f, 0.58f, 1f, 0.85f);
    [Tooltip("Gap between the analyze row and the scrolling body.")]
    public float headerGap = 14f;
    [Tooltip("Right margin reserved for the scrollbar, so analysis text never runs under it.")]
    public float scrollbarClearance = 14f;

    [Header("Colors")]
    public Color titleColor = new Color(0.94f, 0.95f, 0.97f, 1f);
    public Color bodyColor = new Color(0.80f, 0.83f, 0.89f, 1f);
    public Color dimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public Color numberColor = new Color(1f, 1f, 1f, 0.95f);
    public Color cautionColor = new Color(1f, 0.78f, 0.35f, 1f);

    /// <summary>
    /// OnOpenChanged is raised by every SetOpen call, including calls that leave the open state
    /// unchanged.
    /// </summary>
    public bool IsOpen => open;
    public event Action<bool> OnOpenChanged;

    // ----------------------------------------------------------------
    // Runtime
    // ----------------------------------------------------------------
    VisualElement window;
    /// <summary>
    /// The header is the drag handle; its pointer callbacks move the window.
    /// </summary>
    VisualElement header;
    ScrollView body;
    /// <summary>
    /// The element the window is added to, so it becomes window.parent and is what position and
    /// size are clamped against; its geometry changes also re-clamp a placed window.
    /// </summary>
    VisualElement host;
    /// <summary>
    /// Held so OnDestroy can unregister the same trickle-down Escape handler that Build registered
    /// on it.
    /// </summary>
    VisualElement keyRoot;
    bool open;

    // Drag and resize.
    bool dragging;
    /// <summary>
    /// -1 means no drag pointer; move and up events from any other pointer id are ignored, so a
    /// second touch cannot hijack a drag.
    /// </summary>
    int dragPointerId = -1;
    bool resizing;
    int resizePointerId = -1;
    /// <summary>
    /// Resizing works from the pointer's total offset since pointer-down plus the starting size,
    /// not from per-move deltas, so clamping on one move does not accumulate into later ones.
    /// </summary>
    Vector2 resizeStart;
    float resizeStartW, resizeStartH;

    // Desired top-left, in the host's coords. Every write is clamped
    // against the host when applied.
    float desiredLeft = 120f, desiredTop = 90f;
    /// <summary>
    /// Becomes true after a header drag or after a restore that saw real sizes; until then host
    /// geometry changes are ignored and each open attempts a restore.
    /// </summary>
    bool placed = false;
    /// <summary>
    /// Set on open while not placed; the window's geometry callback keeps retrying RestorePosition
    /// until one run sees real sizes and clears it.
    /// </summary>
    bool wantRestore = false;

    // ----------------------------------------------------------------
    // Content
    // ----------------------------------------------------------------
    public VisualElement content;
    public VisualElement analyzeRow;
    public VisualElement resizeGrip;
    /// <summary>
    /// One block per entry from ArtCriticEntries.Build, each rendered below the numbers with its
    /// own Show button and optional controls.
    /// </summary>
    List<ArtCriticEntries.Block> blocks;
    VisualElement verdictBox, findingsBox, numbersBox;
    SegmentedControl sourceSeg;
    Button analyzeBtn, offBtn, sweepBtn;
    PillSlider isoLowSlider, isoHighSlider, squintSlider, expandSlider;
    Label isoReadout, squintReadout, expandReadout;
    SegmentedControl levelsSeg;
    /// <summary>
    /// Maps a view to its block's Show button so HandleViewChanged can highlight it; if two blocks
    /// share a view, the later block's button replaces the earlier one here.
    /// </summary>
    readonly Dictionary<ArtCriticView, Button> viewButtons = new Dictionary<ArtCriticView, Button>();
    Button toolbarBtn;
    /// <summary>
    /// Off means nothing is waiting; pendingAlbedo is only read together with a pending view.
    /// </summary>
    ArtCriticView pendingView = ArtCriticView.Off;
    bool pendingAlbedo;

    /// <summary>
    /// With a null document or root this returns before building, leaving window null so later
    /// size, position and open calls only flip flags. The host is the first of "viewport-overlay",
    /// "app" or the root itself that exists.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = doc != null ? doc.rootVisualElement : null;
        if (root == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        Build();

        // The toolbar button is optional.
        toolbarBtn = root.Q<Button>("art-critic-btn");
        // The button is optional; without it SyncToolbarButton has nothing to tint, since
        // SetButtonHeld ignores a null button.
        if (toolbarBtn != null) toolbarBtn.clicked += Toggle;
        if (host != null)
            host.RegisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);
        // Closing after Build hides the new window, hides any overlay view, clears the toolbar
        // highlight and raises OnOpenChanged(false).
        SetOpen(false);
        // OnEnable may already have subscribed; Subscribe removes before adding, so calling it
        // again leaves a single handler per event.
        Subscribe();
    }

    // A toolbar toggle must show its own latched state: without this the
    // button could read "off" while the window is open.
    void SyncToolbarButton()
    {
        SetButtonHeld(toolbarBtn, open);
    }

    /// <summary>
    /// References assigned after enabling are picked up by the Subscribe call at the end of
    /// Initialize.
    /// </summary>
    void OnEnable() { Subscribe(); }

    /// <summary>
    /// Only the controller and overlay subscriptions are dropped here; UI callbacks stay registered
    /// until OnDestroy.
    /// </summary>
    void OnDisable()
    {
        if (critic != null) critic.OnAnalyzed -= HandleAnalyzed;
        if (overlay != null)
        {
            overlay.OnViewChanged -= HandleViewChanged;
            overlay.OnBandChanged -= HandleBandChanged;
        }
    }

    /// <summary>
    /// These callbacks live on elements outside the window (parent, key root, toolbar button),
    /// which can outlive this component, so they are removed explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (host != null)
            host.UnregisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);
        if (keyRoot != null)
            keyRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        if (toolbarBtn != null) toolbarBtn.clicked -= Toggle;
    }

    public void Subscribe()
    {
        // The remove-then-add pairs make Subscribe idempotent: running it from OnEnable and from
        // Initialize still yields one call per event.
        if (critic != null)
        {
            critic.OnAnalyzed -= HandleAnalyzed;
            critic.OnAnalyzed += HandleAnalyzed;
        }
        if (overlay != null)
        {
            overlay.OnViewChanged -= HandleViewChanged;
            overlay.OnViewChanged += HandleViewChanged;
            overlay.OnBandChanged -= HandleBandChanged;
            overlay.OnBandChanged += HandleBandChanged;
        }
    }

    public void Toggle() { SetOpen(!open); }
    public void Open() { SetOpen(true); }
    public void Close() { SetOpen(false); }

    /// <summary>
    /// Before Build the window is null, so only the flag, the overlay and the toolbar highlight
    /// change.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // Until the window has been placed, opening it restores the
            // saved position.
            if (!placed)
            {
                // The restore may run before layout has sizes; wantRestore lets the window's
                // geometry callback finish it later.
                wantRestore = true;
                RestorePosition();
            }
            // Escape is handled on the key root, not on the window, so focus here only moves
            // keyboard focus into the panel.
            if (window != null) window.Focus();
        }
        else if (overlay != null)
        {
            // Closing the panel takes the overlay down - otherwise a
            // stale view would stay on the model with no panel left
            // to turn it off.
            overlay.Hide();
        }
        // The toolbar highlight and the event are updated on both open and close paths.
        SyncToolbarButton();
        OnOpenChanged?.Invoke(open);
    }

    // ================================================================
    // Build
    // ================================================================
    void Build()
    {
        // Without a parent element nothing is built; window stays null and ApplySize,
        // ApplyPosition and RestorePosition return at once.
        if (host == null) return;

        window = new VisualElement { name = "art-critic-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;
        window.style.paddingTop = 0;
        window.style.paddingRight = 0;
        window.style.paddingBottom = 0;
        window.style.paddingLeft = 0;
        // With a fixed width and height set from windowWidth and windowHeight, anything taller
        // than the window is clipped instead of spilling past its edges.
        window.style.overflow = Overflow.Hidden;
        // Focusable so the window can take focus when opened; Escape is
        // caught on the root.
        window.focusable = true;
        // Focusable for SetOpen's Focus call, but a tab index of -1 keeps it out of Tab
        // navigation.
        window.tabIndex = -1;
        // The key root is chosen separately from the parent: "app" if present, else the document
        // root.
        keyRoot = uiDocument != null && uiDocument.rootVisualElement != null
            ? uiDocument.rootVisualElement.Q("app") ?? uiDocument.rootVisualElement
            : null;
        // Trickle-down means the root sees KeyDown before the focused element does, so Escape
        // works wherever focus sits inside that root.
        if (keyRoot != null)
            keyRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Each geometry change retries a pending restore; the first run that sees real window and
        // parent sizes sets placed and clears wantRestore, ending the retries.
        window.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            if (wantRestore) RestorePosition();
        });

        // Children are added in display order: header, then the content column holding the analyze
        // row and the scroll body.
        BuildHeader();

        content = new VisualElement { name = "art-critic-content" };
        content.style.flexGrow = 1f;
        content.style.flexShrink = 1f;
        // A minimum height of zero lets the column shrink below its content, so overflow goes to
        // the ScrollView's scrollbar instead of stretching the window.
        content.style.minHeight = 0f;
        content.style.paddingLeft = 14;
        content.style.paddingRight = 14;
        content.style.paddingBottom = 10f;
        content.style.paddingTop = 8f;
        window.Add(content);

        BuildAnalyzeRow();

        body = new ScrollView(ScrollViewMode.Vertical);
        body.style.flexGrow = 1f;
        body.style.flexShrink = 1f;
        // Zero basis plus grow makes the body take exactly the height left under the header and
        // analyze row.
        body.style.flexBasis = 0f;
        body.style.minHeight = 0f;
        body.style.marginTop = headerGap;
        body.style.paddingLeft = 12;
        body.style.paddingRight = 0;
        // The padding goes on the content container, not the ScrollView, so text stops short of
        // the area where the vertical scrollbar is drawn.
        body.contentContainer.style.paddingRight = scrollbarClearance;
        content.Add(body);

        // These run in the order they appear in the body: source choice, verdict, findings and
        // numbers, then the per-view blocks.
        BuildSourceRow();
        BuildVerdict();
        BuildFindings();
        BuildNumbers();

        blocks = ArtCriticEntries.Build();
        // Only the final block is passed last = true, which drops its bottom divider and trims its
        // spacing.
        for (int i = 0; i < blocks.Count; i++)
            body.Add(BuildBlock(blocks[i], i == blocks.Count - 1));

        // Added after the content, so as a later sibling the grip is drawn over it in the
        // bottom-right corner.
        BuildResizeGrip();

        if (windowHeight <= 0f) windowHeight = maxBodyHeight + 120f;
        ApplySize();
        host.Add(window);

        // Fills the placeholder verdict and sets button highlights to match whatever view the
        // overlay already has.
        RefreshReadout();
        HandleViewChanged(overlay != null ? overlay.view : ArtCriticView.Off);
    }

    void BuildHeader()
    {
        // The header is drawn as a row: close button, a title that grows to fill, and a fixed
        // spacer.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.backgroundColor = new Color(0.047f, 0.047f, 0.059f, 0.72f);
        header.style.minHeight = 30f;
        header.style.flexShrink = 0f;
        header.style.marginTop = 0f;
        header.style.marginLeft = 0f;
        header.style.marginRight = 0f;
        header.style.marginBottom = 0f;
        header.style.paddingLeft = 6;
        header.style.paddingRight = 6;

        var close = WindowChromeButtons.CreateCloseButton(Close, "Close the Art Critic");
        close.style.marginLeft = 0f;
        header.Add(close);

        var label = new Label("Art Critic");
        label.AddToClassList("mesh-panel-title");
        // Ignoring picks lets presses on the title fall through to the header, so the title area
        // starts a drag too.
        label.pickingMode = PickingMode.Ignore;
        label.style.color = titleColor;
        label.style.flexGrow = 1f;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        header.Add(label);

        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        // The spacer sits opposite the close button, so the centred title is offset only by the
        // difference between their widths.
        spacer.style.width = 28f;
        spacer.style.flexShrink = 0f;
        header.Add(spacer);

        // OnHeaderDown skips presses that land on a button, so the close button still works inside
        // the drag area.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);
    }

    // ---------------- Analyze / Off

    void BuildAnalyzeRow()
    {
        // The row stays outside the ScrollView and does not shrink, keeping Analyze and Off
        // visible while the body scrolls.
        var row = new VisualElement();
        analyzeRow = row;
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingLeft = 12;
        row.style.paddingRight = 12;
        row.style.marginTop = 8;
        row.style.flexShrink = 0f;
        row.style.paddingBottom = 10;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = new Color(1f, 1f, 1f, 0.09f);

        var hint = Body("Take a snapshot of the current view and measure it. Nothing is painted and no layer is touched.", dimColor, 10, 0f);
        hint.style.flexGrow = 1f;
        hint.style.flexShrink = 1f;
        row.Add(hint);

        // Off only hides the overlay view; the readout and snapshot results are left in place.
        offBtn = MakeRowButton("art-critic-off-btn", "Off", "Take the overlay down and show the model again. The measurements stay.", () =>
        {
            if (overlay != null) overlay.Hide();
        });
        offBtn.style.minWidth = 46;
        row.Add(offBtn);

        // The button calls RunAnalyze, and the results come back through OnAnalyzed into
        // HandleAnalyzed.
        analyzeBtn = MakeRowButton("art-critic-analyze-btn", "Analyze", "Capture the viewport as it is now and measure it, lit and unlit.", RunAnalyze);
        analyzeBtn.style.minWidth = 68;
        row.Add(analyzeBtn);

        content.Add(row);
    }

    void BuildSourceRow()
    {
        var wrap = new VisualElement();
        wrap.style.marginTop = 4;
        wrap.style.marginBottom = 4;

        var label = Body("Measure and show", dimColor, 10, 0f);
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        wrap.Add(label);

        sourceSeg = new SegmentedControl(theme);
        // Picking "albedo" when the overlay has none sets the control back to "lit" and leaves the
        // overlay untouched.
        sourceSeg.onChange = v =>
        {
            if (overlay == null) return;
            if (v == "albedo" && !overlay.HasAlbedo())
            {
                // Do not leave the control claiming a source we do not
                // have - re-sync it to what is actually on.
                sourceSeg.SetValue("lit");
                return;
            }
            // The readout is rebuilt after switching because ReadingOnShow picks the lit or albedo
            // reading from overlay.showAlbedo.
            overlay.SetSource(v == "albedo");
            RefreshReadout();
        };
        var choice = sourceSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "lit", label = "Lit view", tooltip = "The model as it looks now, paint times lighting." },
            new SegmentedControl.Option { value = "albedo", label = "Paint only", tooltip = "The base color with the lighting taken out of it. Flat here and not flat lit means the range is coming from your lights; the reverse means your lights are flattening paint that has range." }
        }, "lit");
        choice.style.marginTop = 5;
        wrap.Add(choice);

        body.Add(wrap);
    }

    // ---------------- Content blocks

    void BuildVerdict()
    {
        verdictBox = new VisualElement { name = "art-critic-verdict" };
        verdictBox.style.marginTop = 10;
        verdictBox.style.paddingTop = 8;
        verdictBox.style.paddingBottom = 8;
        verdictBox.style.paddingLeft = 9;
        verdictBox.style.paddingRight = 9;
        verdictBox.style.backgroundColor = new Color(1f, 1f, 1f, 0.045f);
        verdictBox.style.borderTopLeftRadius = 6;
        verdictBox.style.borderTopRightRadius = 6;
        verdictBox.style.borderBottomLeftRadius = 6;
        verdictBox.style.borderBottomRightRadius = 6;
        body.Add(verdictBox);
    }

    void BuildFindings()
    {
        findingsBox = new VisualElement { name = "art-critic-findings" };
        findingsBox.style.marginTop = 12;
        body.Add(findingsBox);
    }

    void BuildNumbers()
    {
        numbersBox = new VisualElement { name = "art-critic-numbers" };
        numbersBox.style.marginTop = 12;
        numbersBox.style.paddingBottom = 12;
        numbersBox.style.borderBottomWidth = 1;
        numbersBox.style.borderBottomColor = new Color(1f, 1f, 1f, 0.09f);
        body.Add(numbersBox);
    }

    /// <summary>
    /// Each block shows a title row with its Show button, the summary, an optional caution, the
    /// detail, any legend, and any controls its entry asks for.
    /// </summary>
    VisualElement BuildBlock(ArtCriticEntries.Block block, bool last)
    {
        var wrap = new VisualElement();
        wrap.style.marginTop = 10;
        wrap.style.marginBottom = last ? 4 : 10;
        wrap.style.paddingBottom = last ? 0 : 10;
        if (!last)
        {
            wrap.style.borderBottomWidth = 1;
            wrap.style.borderBottomColor = new Color(1f, 1f, 1f, 0.09f);
        }

        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;
        titleRow.style.justifyContent = Justify.SpaceBetween;

        var title = new Label(block.title);
        title.pickingMode = PickingMode.Ignore;
        title.style.fontSize = 13;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.color = titleColor;
        title.style.flexShrink = 1f;
        titleRow.Add(title);

        // The button's tooltip reuses the block summary; clicking goes through ShowView, which may
        // run an analysis first.
        var viewBtn = MakeRowButton(block.buttonName, "Show", block.summary, () => ShowView(block.view));
        viewBtn.style.minWidth = 62;
        titleRow.Add(viewBtn);
        viewButtons[block.view] = viewBtn;

        wrap.Add(titleRow);
        wrap.Add(Body(block.summary, dimColor, 11, 2f));

        if (!string.IsNullOrEmpty(block.caution))
        {
            // The caution comes BEFORE the detail, so it is read first.
            var cau = Body(block.caution, cautionColor, 10, 6f);
            cau.style.unityFontStyleAndWeight = FontStyle.Bold;
            wrap.Add(cau);
        }

        wrap.Add(Body(block.detail, bodyColor, 11, 6f));

        // The view's own legend and controls, inline with its block.
        if (block.showsValueRamp) wrap.Add(BuildValueRampLegend());
        if (block.showsHeatRamp) wrap.Add(BuildHeatLegend());
        // Control kinds not listed add nothing. The slider, readout and segment fields hold
        // whichever block most recently built that kind of control.
        switch (block.controls)
        {
            case ArtCriticEntries.Controls.IsolateBand: wrap.Add(BuildIsolateControls()); break;
            case ArtCriticEntries.Controls.GroupLevels: wrap.Add(BuildLevelControls()); break;
            case ArtCriticEntries.Controls.SquintSize: wrap.Add(BuildSquintControls()); break;
            case ArtCriticEntries.Controls.ExpandAmount: wrap.Add(BuildExpandControls()); break;
        }
        return wrap;
    }

    /// <summary>
    /// Ten equal segments, one per value band, each tooltip naming the band and its range; the
    /// three end labels are spread by space-between, so "50" sits in the middle.
    /// </summary>
    VisualElement BuildValueRampLegend()
    {
        var box = new VisualElement();
        box.style.marginTop = 8;

        var strip = new VisualElement();
        strip.style.flexDirection = FlexDirection.Row;
        strip.style.height = 14;
        var border = new Color(1f, 1f, 1f, 0.35f);
        strip.style.borderTopWidth = 1;
        strip.style.borderBottomWidth = 1;
        strip.style.borderLeftWidth = 1;
        strip.style.borderRightWidth = 1;
        strip.style.borderTopColor = border;
        strip.style.borderBottomColor = border;
        strip.style.borderLeftColor = border;
        strip.style.borderRightColor = border;
        for (int i = 0; i < 10; i++)
        {
            var seg = new VisualElement();
            seg.style.flexGrow = 1f;
            seg.style.backgroundColor = ArtCriticValueRamp.Band(i);
            seg.tooltip = ArtCriticValueRamp.BandName(i) + ", value " + ArtCriticValueRamp.BandRange(i);
            strip.Add(seg);
        }
        box.Add(strip);

        var ends = new VisualElement();
        ends.style.flexDirection = FlexDirection.Row;
        ends.style.justifyContent = Justify.SpaceBetween;
        ends.style.marginTop = 3;
        ends.Add(End("value 0"));
        ends.Add(End("50"));
        ends.Add(End("100"));
        box.Add(ends);

        return box;
    }

    VisualElement BuildHeatLegend()
    {
        var box = new VisualElement();
        box.style.marginTop = 8;

        var strip = new VisualElement();
        strip.style.flexDirection = FlexDirection.Row;
        strip.style.height = 14;
        // Sample i maps to i / 31, so i = 0 gives 0 and i = 31 gives exactly 1, covering both ends
        // of the heat ramp.
        for (int i = 0; i < 32; i++)
        {
            var seg = new VisualElement();
            seg.style.flexGrow = 1f;
            seg.style.backgroundColor = ArtCriticHeatRamp.At(i / 31f);
            strip.Add(seg);
        }
        box.Add(strip);

        var ends = new VisualElement();
        ends.style.flexDirection = FlexDirection.Row;
        ends.style.justifyContent = Justify.SpaceBetween;
        ends.style.marginTop = 3;
        ends.Add(End("flat / lost"));
        ends.Add(End("strong / hard"));
        box.Add(ends);

        return box;
    }

    Label End(string text)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style = { fontSize = 9, color = dimColor }
        };
    }

    VisualElement BuildIsolateControls()
    {
        var wrap = new VisualElement { style = { marginTop = 10 } };
        // The starting text matches the slider defaults of 45 and 55; SyncBandReadout rewrites it
        // from the overlay's stored band.
        isoReadout = Body("Band: value 45 to 55", numberColor, 11, 0f);
        isoReadout.style.unityFontStyleAndWeight = FontStyle.Bold;
        wrap.Add(isoReadout);

        isoLowSlider = new PillSlider(theme);
        isoLowSlider.onChanged = v =>
        {
            if (overlay == null) return;
            // The animating flag is cleared before the band is set, and the sweep button is
            // re-synced from that flag when SyncSweepButton next runs.
            overlay.animating = false;
            // The slider's 0 to 100 maps to the overlay's 0 to 1 (45 gives 0.45), and the other
            // end is taken from the overlay, so each slider moves only its own end.
            overlay.SetBand(v * 0.01f, overlay.isoHigh);
            ShowView(ArtCriticView.Isolate);
            // The band is re-read from the overlay instead of using v, so the sliders and readout
            // show whatever values SetBand actually stored.
            HandleBandChanged(overlay.isoLow, overlay.isoHigh);
        };
        var lowRow = isoLowSlider.Build(0f, 100f, 45f);
        lowRow.style.marginTop = 6;
        wrap.Add(LabeledRow("Low", lowRow));

        isoHighSlider = new PillSlider(theme);
        isoHighSlider.onChanged = v =>
        {
            if (overlay == null) return;
            overlay.animating = false;
            // Same flow as the low slider, setting only the high end: 55 on the slider gives 0.55.
            overlay.SetBand(overlay.isoLow, v * 0.01f);
            ShowView(ArtCriticView.Isolate);
            HandleBandChanged(overlay.isoLow, overlay.isoHigh);
        };
        var highRow = isoHighSlider.Build(0f, 100f, 55f);
        highRow.style.marginTop = 6;
        wrap.Add(LabeledRow("High", highRow));

        // The sweep is opt-in, so nothing starts moving on its own.
        sweepBtn = MakeRowButton("art-critic-sweep-btn", "Sweep", "Run the band from black to white on its own. The regions of the image appear in value order, which is the fastest way to read a value structure.", () =>
        {
            // The button text and highlight come from overlay.animating after the toggle, through
            // SyncSweepButton.
            if (overlay == null) return;
            overlay.ToggleAnimate();
            SyncSweepButton();
        });
        sweepBtn.style.marginTop = 8;
        sweepBtn.style.marginLeft = 0f;
        sweepBtn.style.minWidth = 70f;
        sweepBtn.style.alignSelf = Align.FlexStart;
        wrap.Add(sweepBtn);

        return wrap;
    }

    VisualElement BuildLevelControls()
    {
        var wrap = new VisualElement { style = { marginTop = 10 } };
        levelsSeg = new SegmentedControl(theme);
        levelsSeg.onChange = v =>
        {
            if (overlay == null) return;
            // "two" gives 2, "five" gives 5, and any other value, including "three", gives 3.
            int levels = v == "two" ? 2 : v == "five" ? 5 : 3;
            overlay.SetLevels(levels);
            ShowView(ArtCriticView.Group);
        };
        var choice = levelsSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "two", label = "2", tooltip = "Light and dark only. The harshest test in the window." },
            new SegmentedControl.Option { value = "three", label = "3", tooltip = "Shadow, mid, light - the classic planning breakdown." },
            new SegmentedControl.Option { value = "five", label = "5", tooltip = "Enough steps to keep secondary forms while still simplifying." }
        }, "three");
        wrap.Add(choice);
        return wrap;
    }

    VisualElement BuildSquintControls()
    {
        var wrap = new VisualElement { style = { marginTop = 10 } };
        squintReadout = Body("Working size: 48 pixels on the long edge", numberColor, 11, 0f);
        squintReadout.style.unityFontStyleAndWeight = FontStyle.Bold;
        wrap.Add(squintReadout);

        squintSlider = new PillSlider(theme);
        squintSlider.onChanged = v =>
        {
            if (overlay == null) return;
            // The slider runs 16 to 160 and is rounded, so 47.6 becomes 48; the readout then shows
            // the overlay's stored squintLongEdge, not the slider value.
            overlay.SetSquintLongEdge(Mathf.RoundToInt(v));
            ShowView(ArtCriticView.Squint);
            if (squintReadout != null)
                squintReadout.text = "Working size: " + overlay.squintLongEdge + " pixels on the long edge";
        };
        var row = squintSlider.Build(16f, 160f, 48f);
        row.style.marginTop = 6;
        wrap.Add(LabeledRow("Size", row));

        var note = Body("Lower is a harder squint. Around 32 is the thumbnail test.", dimColor, 10, 5f);
        wrap.Add(note);
        return wrap;
    }

    VisualElement BuildExpandControls()
    {
        var wrap = new VisualElement { style = { marginTop = 10 } };
        expandReadout = Body("Preview strength: 100 percent", numberColor, 11, 0f);
        expandReadout.style.unityFontStyleAndWeight = FontStyle.Bold;
        wrap.Add(expandReadout);

        expandSlider = new PillSlider(theme);
        expandSlider.onChanged = v =>
        {
            if (overlay == null) return;
            // The slider's 0 to 100 becomes 0 to 1 for the overlay; the readout shows the rounded
            // slider value, so 99.6 reads "100 percent".
            overlay.SetExpandAmount(v * 0.01f);
            ShowView(ArtCriticView.Expand);
            if (expandReadout != null)
                expandReadout.text = "Preview strength: " + Mathf.RoundToInt(v) + " percent";
        };
        var row = expandSlider.Build(0f, 100f, 100f);
        row.style.marginTop = 6;
        wrap.Add(LabeledRow("Amount", row));

        var note = Body("Zero is the original. Sliding between the two is the comparison; the picture at full strength on its own is not.", dimColor, 10, 5f);
        wrap.Add(note);
        return wrap;
    }

    VisualElement LabeledRow(string caption, VisualElement control)
    {
        // A fixed 46-pixel, non-wrapping caption keeps the sliders of different blocks lined up.
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginTop = 4 } };
        var l = new Label(caption);
        l.pickingMode = PickingMode.Ignore;
        l.style.fontSize = 10;
        l.style.color = dimColor;
        l.style.width = 46;
        l.style.flexShrink = 0f;
        l.style.whiteSpace = WhiteSpace.NoWrap;
        row.Add(l);
        control.style.flexGrow = 1f;
        control.style.flexShrink = 1f;
        row.Add(control);
        return row;
    }

    // ================================================================
    // Actions
    // ================================================================
    void RunAnalyze()
    {
        // With no controller this does nothing; results arrive through OnAnalyzed, not as a return
        // value.
        if (critic != null) critic.Analyze();
    }

    // A view launched before any analysis has nothing to show it, so
    // analyze first and let HandleAnalyzed launch it - one click, not
    // "click ANALYZE, then click the button again".
    public void ShowView(ArtCriticView v)
    {
        // A request is deferred only when critic and its capture exist and hold no snapshot; if
        // either is null the view is set directly. A later request before analysis finishes
        // replaces the pending one.
        if (overlay == null) return;
        if (critic != null && critic.capture != null && !critic.capture.HasSnapshot())
        {
            pendingView = v;
            critic.Analyze();
            return;
        }
        overlay.SetView(v);
    }

    // Launch a finding's view on the PAINT-ONLY source when that is what
    // the finding is about ("the base color has the range" belongs with
    // the flat paint read, not with the lit one).
    public void ShowFinding(ArtCriticView v, bool wantAlbedo)
    {
        // Deferral works as in ShowView, and the albedo wish is parked as well so HandleAnalyzed
        // can apply it.
        if (overlay == null) return;
        if (critic != null && critic.capture != null && !critic.capture.HasSnapshot())
        {
            pendingView = v;
            pendingAlbedo = wantAlbedo;
            critic.Analyze();
            return;
        }
        // The source is switched only when albedo is available; otherwise the view still opens on
        // the current source.
        bool swap = wantAlbedo && overlay.HasAlbedo();
        if (swap)
        {
            overlay.SetSource(true);
            if (sourceSeg != null) sourceSeg.SetValue("albedo");
        }
        overlay.SetView(v);
        // The readout is rebuilt only after a swap, since only then does ReadingOnShow return a
        // different reading.
        if (swap) RefreshReadout();
    }

    void HandleAnalyzed()
    {
        // The readout is rebuilt first, so the panel shows the new snapshot before any pending
        // view opens.
        RefreshReadout();
        if (pendingView != ArtCriticView.Off)
        {
            var v = pendingView;
            bool wantAlbedo = pendingAlbedo;
            // The pending request is cleared before it is used, so it launches at most once; if
            // there is still no snapshot it is dropped instead of starting another analysis.
            pendingView = ArtCriticView.Off;
            pendingAlbedo = false;
            if (overlay != null && critic != null && critic.capture != null && critic.capture.HasSnapshot())
            {
                bool swap = wantAlbedo && overlay.HasAlbedo();
                if (swap)
                {
                    overlay.SetSource(true);
                    if (sourceSeg != null) sourceSeg.SetValue("albedo");
                }
                overlay.SetView(v);
                if (swap) RefreshReadout();
            }
        }
        else if (overlay != null && overlay.view != ArtCriticView.Off)
        {
            // A fresh snapshot - redraw the live view.
            overlay.Redraw();
        }
        // After a new snapshot, a paint-only source that is no longer available is switched back
        // to lit.
        SyncSourceAvailability();
    }

    void HandleViewChanged(ArtCriticView v)
    {
        // At most one button is held: the Show button for the current view, or Off when the view
        // is Off. Finding-row buttons are not in this map and are never highlighted.
        foreach (var kv in viewButtons)
            SetButtonHeld(kv.Value, kv.Key == v && v != ArtCriticView.Off);
        SetButtonHeld(offBtn, v == ArtCriticView.Off);
        SyncSweepButton();
    }

    void HandleBandChanged(float low, float high)
    {
        // The overlay stores 0 to 1 and the sliders show 0 to 100. The without-notify setters keep
        // onChanged, and so SetBand and ShowView, from firing again.
        if (isoLowSlider != null) isoLowSlider.SetValueWithoutNotify(low * 100f);
        if (isoHighSlider != null) isoHighSlider.SetValueWithoutNotify(high * 100f);
        SyncBandReadout();
    }

    void SyncBandReadout()
    {
        if (isoReadout == null || overlay == null) return;
        // Band ends are shown on the 0 to 100 scale, rounded: 0.456 gives 46.
        isoReadout.text = "Band: value " + Mathf.RoundToInt(overlay.isoLow * 100f) + " to " + Mathf.RoundToInt(overlay.isoHigh * 100f);
    }

    void SyncSweepButton()
    {
        if (sweepBtn == null || overlay == null) return;
        // Text and highlight both follow overlay.animating, so the button reads "Stop" while a
        // sweep runs.
        sweepBtn.text = overlay.animating ? "Stop" : "Sweep";
        SetButtonHeld(sweepBtn, overlay.animating);
    }

    void SyncSourceAvailability()
    {
        if (sourceSeg == null || overlay == null) return;
        // Only acts when albedo is showing but no longer available, switching overlay and control
        // back to lit together.
        if (!overlay.HasAlbedo() && overlay.showAlbedo)
        {
            overlay.SetSource(false);
            sourceSeg.SetValue("lit");
        }
    }

    // ================================================================
    // Readout refresh
    // ================================================================
    public void RefreshReadout()
    {
        // A null verdictBox means Build never ran. Each call clears and rebuilds all three
        // sections, so no content from an earlier snapshot survives.
        if (verdictBox == null) return;
        verdictBox.Clear();
        findingsBox.Clear();
        numbersBox.Clear();
        SyncSourceAvailability();

        // There are three states: not analysed yet (a prompt), analysed but invalid (the reason or
        // a default message), and valid (full verdict, findings and numbers).
        if (critic == null || !critic.hasRun)
        {
            verdictBox.Add(Body("Press ANALYZE to take a snapshot of the current view. Everything below fills in from what it measures.", dimColor, 11, 0f));
            return;
        }

        var r = ReadingOnShow();
        if (r == null || !r.valid)
        {
            // An invalidReason from the reading is shown when present; otherwise a generic line.
            var none = Body(r != null && !string.IsNullOrEmpty(r.invalidReason) ? r.invalidReason : "Nothing measurable in the last snapshot.", cautionColor, 11, 0f);
            verdictBox.Add(none);
            return;
        }

        // Numbers are rounded separately: massPct 72.4, massLow 38.6 and massHigh 61.2 read "72
        // percent of … falls between value 39 and 61."
        var mass = Body(Mathf.RoundToInt(r.massPct) + " percent of " + r.sourceLabel
            + " falls between value " + Mathf.RoundToInt(r.massLow) + " and " + Mathf.RoundToInt(r.massHigh) + ".",
            titleColor, 12, 0f);
        mass.style.unityFontStyleAndWeight = FontStyle.Bold;
        verdictBox.Add(mass);

        verdictBox.Add(Body("Effective range " + Mathf.RoundToInt(r.effectiveRange) + " points (" + r.rangeWord
            + "), median " + Mathf.RoundToInt(r.median) + ".", bodyColor, 11, 4f));

        // The attribution line is read from the controller, not the reading, so it is shown for
        // either source.
        if (!string.IsNullOrEmpty(critic.attribution))
            verdictBox.Add(Body(critic.attribution, dimColor, 10, 6f));

        var fhead = Body("What stood out", titleColor, 12, 0f);
        fhead.style.unityFontStyleAndWeight = FontStyle.Bold;
        findingsBox.Add(fhead);

        // With no findings a neutral line replaces the list; otherwise findings appear in the
        // controller's order.
        if (critic.findings.Count == 0)
        {
            findingsBox.Add(Body("Nothing crossed a threshold worth mentioning in this snapshot. That is a statement about the measurements, not a verdict on the image - the views below are still worth a look.", dimColor, 11, 5f));
        }
        else
        {
            for (int i = 0; i < critic.findings.Count; i++)
                findingsBox.Add(BuildFindingRow(critic.findings[i]));
        }

        var nhead = Body("The measurements", titleColor, 12, 0f);
        nhead.style.unityFontStyleAndWeight = FontStyle.Bold;
        numbersBox.Add(nhead);
        numbersBox.Add(Body("Measured on " + r.sourceLabel + ", model pixels only. Values are on the painter's 0 to 100 scale.", dimColor, 10, 3f));
        numbersBox.Add(NumberRow("Median value", Num(r.median)));
        numbersBox.Add(NumberRow("5th to 95th percentile", Num(r.p05) + " to " + Num(r.p95)));
        numbersBox.Add(NumberRow("Effective range", Num(r.effectiveRange) + "  (" + r.rangeWord + ")"));
        // Each percentage is rounded on its own, so the three shown can add up to 99 or 101.
        numbersBox.Add(NumberRow("Shadow / mid / light", Mathf.RoundToInt(r.shadowPct) + " / " + Mathf.RoundToInt(r.midPct) + " / " + Mathf.RoundToInt(r.highPct) + " percent"));
        numbersBox.Add(NumberRow("Average local contrast", Num(r.meanLocalContrast)));
        numbersBox.Add(NumberRow("Flattest patch", Num(r.flattestContrast)));
        numbersBox.Add(NumberRow("Strongest contrast", Num(r.focalContrast) + "  (" + r.focalWhere + ")"));
        numbersBox.Add(NumberRow("Edges detected", Mathf.RoundToInt(r.edgePct) + " percent of the surface"));
        numbersBox.Add(NumberRow("Of those, hard", Mathf.RoundToInt(r.hardEdgePct) + " percent"));
        // Coverage is a 0 to 1 fraction: 0.43 shows as 43 percent.
        numbersBox.Add(NumberRow("Model fills", Mathf.RoundToInt(r.coverage * 100f) + " percent of the frame"));
    }

    // The reading the panel is reporting on - the paint-only one when
    // that source is showing, otherwise the lit one.
    ArtCriticReading ReadingOnShow()
    {
        // Returns null only without a controller. When paint-only is showing but that reading is
        // null or invalid, the lit reading is used instead.
        if (critic == null) return null;
        if (overlay != null && overlay.showAlbedo)
        {
            var a = critic.albedo;
            if (a != null && a.valid) return a;
        }
        return critic.lit;
    }

    /// <summary>
    /// A finding row has a title, the observation, why it matters, and up to two action buttons.
    /// </summary>
    VisualElement BuildFindingRow(ArtCriticFinding f)
    {
        var row = new VisualElement();
        row.style.marginTop = 9;
        row.style.paddingLeft = 9;
        row.style.borderLeftWidth = 2;
        row.style.borderLeftColor = new Color(1f, 1f, 1f, 0.16f);

        var t = Body(f.title, titleColor, 11, 0f);
        t.style.unityFontStyleAndWeight = FontStyle.Bold;
        row.Add(t);

        row.Add(Body(f.observation, numberColor, 11, 2f));
        row.Add(Body(f.whyItMatters, dimColor, 10, 3f));

        // Each finding offers the view that SHOWS IT and, where one
        // exists, one that previews the change - so "what stood out" is
        // actionable rather than a wall of numbers.
        var actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.flexWrap = Wrap.Wrap;
        actions.style.alignItems = Align.Center;
        actions.style.marginTop = 6;

        // A Show button needs both a view other than Off and a non-empty label.
        if (f.show != ArtCriticView.Off && !string.IsNullOrEmpty(f.showLabel))
        {
            var v = f.show;
            bool wantAlbedo = f.showAlbedo;
            var tipShow = wantAlbedo
                ? "Switch to the paint with the lighting taken out, in the view that shows this."
                : "Switch the viewport to the view that shows this.";
            var show = MakeRowButton("", f.showLabel, tipShow, () => ShowFinding(v, wantAlbedo));
            show.style.marginTop = 0;
            show.style.marginLeft = 0;
            show.style.marginBottom = 4;
            actions.Add(show);
        }
        if (f.tryView != ArtCriticView.Off && !string.IsNullOrEmpty(f.tryLabel))
        {
            var tv = f.tryView;
            // The Try button reuses the finding's showAlbedo flag, so both buttons open on the
            // same source.
            bool wantAlbedo = f.showAlbedo;
            var tipTry = "Preview this, on screen only. Nothing is painted, no layer is touched, and the preview has its own strength slider so you can slide it back to the original and compare.";
            var tryBtn = MakeRowButton("", f.tryLabel, tipTry, () => ShowFinding(tv, wantAlbedo));
            tryBtn.style.marginTop = 0;
            // The left gap is added only when a Show button already sits in the row.
            tryBtn.style.marginLeft = actions.childCount > 0 ? 8 : 0;
            tryBtn.style.marginBottom = 4;
            actions.Add(tryBtn);
        }
        // A row with no actions gets no empty action container.
        if (actions.childCount > 0) row.Add(actions);
        return row;
    }

    VisualElement NumberRow(string label, string value)
    {
        // The label may wrap and shrink while the value keeps its width on one line, pinned right
        // by space-between.
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.SpaceBetween, alignItems = Align.FlexStart, marginTop = 5 } };
        var l = new Label(label);
        l.pickingMode = PickingMode.Ignore;
        l.style.fontSize = 10;
        l.style.color = dimColor;
        l.style.flexShrink = 1f;
        l.style.whiteSpace = WhiteSpace.Normal;
        row.Add(l);
        var v = new Label(value);
        v.pickingMode = PickingMode.Ignore;
        v.style.fontSize = 10;
        v.style.color = numberColor;
        v.style.flexShrink = 0f;
        v.style.marginLeft = 10;
        v.style.whiteSpace = WhiteSpace.NoWrap;
        row.Add(v);
        return row;
    }

    /// <summary>
    /// Values under 10 in size keep one decimal and larger ones are whole: 4.26 gives "4.3", 9.96
    /// gives "10.0", 57.6 gives "58".
    /// </summary>
    static string Num(float v)
    {
        return Mathf.Abs(v) < 10f ? v.ToString("0.0") : Mathf.RoundToInt(v).ToString();
    }

    // ================================================================
    // Small widgets
    // ================================================================
    // Row buttons in the shared "mesh-btn-row" style.
    Button MakeRowButton(string elementName, string label, string tooltip, Action onClick)
    {
        // An empty name leaves the button unnamed, as finding-row buttons are. Margins are reset
        // to a left gap of 8 for callers to adjust, and zero shrink keeps the label from being
        // squeezed.
        var b = new Button(onClick);
        if (!string.IsNullOrEmpty(elementName)) b.name = elementName;
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("mesh-btn-row");
        b.style.marginLeft = 8;
        b.style.marginRight = 0;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
        b.style.flexShrink = 0f;
        return b;
    }

    void SetButtonHeld(Button b, bool held)
    {
        // A null button is ignored, which covers the optional toolbar button and controls not
        // built.
        if (b == null) return;
        if (held)
        {
            // Held buttons are tinted with the theme's vivid accent, or a fixed colour without a
            // theme: 16 percent alpha fill, full-colour text, 55 percent borders.
            Color a = theme != null ? theme.GetAccentVivid() : new Color(0.18f, 0.90f, 0.79f);
            b.style.backgroundColor = new Color(a.r, a.g, a.b, 0.16f);
            b.style.color = a;
            b.style.borderTopColor = new Color(a.r, a.g, a.b, 0.55f);
            b.style.borderBottomColor = new Color(a.r, a.g, a.b, 0.55f);
            b.style.borderLeftColor = new Color(a.r, a.g, a.b, 0.55f);
            b.style.borderRightColor = new Color(a.r, a.g, a.b, 0.55f);
        }
        else
        {
            // StyleKeyword.Null removes the inline values, so the button falls back to its USS
            // class styling.
            b.style.backgroundColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
            b.style.borderTopColor = StyleKeyword.Null;
            b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null;
            b.style.borderRightColor = StyleKeyword.Null;
        }
    }

    Label Body(string text, Color color, int size, float marginTop)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                fontSize = size,
                color = color,
                whiteSpace = WhiteSpace.Normal,
                marginTop = marginTop
            }
        };
    }

    // ================================================================
    // Escape
    // ================================================================
    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Because this sits on the key root, Escape closes the panel from anywhere under that root
        // while it is open. Stopping propagation keeps the key from reaching other handlers.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    // ================================================================
    // Resize grip
    // ================================================================
    void BuildResizeGrip()
    {
        // With 14 by 14 pixels and a radius of 7, the grip draws as a circle in the bottom-right
        // corner.
        resizeGrip = new VisualElement
        {
            name = "art-critic-resize-grip",
            tooltip = "Drag to resize"
        };
        resizeGrip.style.position = Position.Absolute;
        resizeGrip.style.right = 5;
        resizeGrip.style.bottom = 5;
        resizeGrip.style.width = 14;
        resizeGrip.style.height = 14;
        resizeGrip.style.backgroundColor = gripColor;
        resizeGrip.style.borderTopLeftRadius = 7;
        resizeGrip.style.borderTopRightRadius = 7;
        resizeGrip.style.borderBottomLeftRadius = 7;
        resizeGrip.style.borderBottomRightRadius = 7;

        resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
        resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
        resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        window.Add(resizeGrip);
    }

    void OnGripDown(PointerDownEvent evt)
    {
        // Only the primary button starts a resize. Capturing the pointer keeps move and up events
        // arriving when the cursor leaves the small grip.
        if (evt.button != 0) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        resizeStart = evt.position;
        resizeStartW = windowWidth;
        resizeStartH = windowHeight;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        // For example, a width of 386 dragged 100 to the right asks for 486; with the parent 800
        // wide and the window at left 500, maxW is 300, so the width becomes 300.
        Vector2 d = (Vector2)evt.position - resizeStart;
        // Clamped so the window cannot be resized past the host's right
        // or bottom edge.
        float hostW = window.parent != null ? window.parent.contentRect.width : 0f;
        float hostH = window.parent != null ? window.parent.contentRect.height : 0f;
        // If the parent has no real size yet there is no upper limit, only the minimums.
        float maxW = hostW > 1f ? Mathf.Max(minWidth, hostW - window.resolvedStyle.left) : float.MaxValue;
        float maxH = hostH > 1f ? Mathf.Max(minHeight, hostH - window.resolvedStyle.top) : float.MaxValue;
        windowWidth = Mathf.Clamp(resizeStartW + d.x, minWidth, maxW);
        windowHeight = Mathf.Clamp(resizeStartH + d.y, minHeight, maxH);
        ApplySize();
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        // Releasing re-applies the position, since the final size can change how far the window
        // may sit from the edges.
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        ApplyPosition();
        evt.StopPropagation();
    }

    public void ApplySize()
    {
        // Position is applied after size because the clamp limits depend on the window's size.
        if (window == null) return;
        window.style.width = windowWidth;
        window.style.height = windowHeight;
        ApplyPosition();
    }

    // ================================================================
    // Header drag
    // ================================================================
    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // A press on a button, or on an element inside one, is left alone so the button gets its
        // click.
        if (target is Button || target?.parent is Button) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // Each move shifts by that event's delta, unlike the grip, which works from the
        // pointer-down origin.
        Vector2 d = evt.deltaPosition;
        MoveBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        // The position is written to preferences once per drag, when it ends, not on every move.
        SavePosition();
        evt.StopPropagation();
    }

    void MoveBy(float dx, float dy)
    {
        if (window == null) return;
        // Explicit placement supersedes any pending startup restore.
        wantRestore = false;
        // The drag builds on the resolved position, which is already clamped, so after pushing
        // against an edge the window moves back as soon as the pointer reverses.
        float l = window.resolvedStyle.left;
        float t = window.resolvedStyle.top;
        // Before the first layout, resolved left and top can be NaN; the layout rectangle is used
        // instead.
        if (float.IsNaN(l)) l = window.layout.x;
        if (float.IsNaN(t)) t = window.layout.y;
        desiredLeft = l + dx;
        desiredTop = t + dy;
        ApplyPosition();
        placed = true;
    }

    void ApplyPosition()
    {
        if (window == null) return;
        // Clamping works on copies, so desiredLeft and desiredTop keep the requested values and a
        // later, larger parent can let the window move back toward them.
        float left = desiredLeft;
        float top = desiredTop;
        var hostEl = window.parent;
        if (hostEl != null)
        {
            // Clamp against the host's live geometry; skipped while the
            // host has not been laid out yet.
            float hostW = hostEl.contentRect.width;
            float hostH = hostEl.contentRect.height;
            float w = window.layout.width;
            float h = window.layout.height;
            // Before the window's first layout pass, the stored width stands in for the layout
            // width.
            if (float.IsNaN(w) || w <= 1f) w = windowWidth;
            // Before the window's first layout pass, fall back to the
            // stored size.
            if (float.IsNaN(h) || h <= 1f) h = windowHeight > 0f ? windowHeight : maxBodyHeight;
            if (hostW > 1f && hostH > 1f)
            {
                // Example: a parent 800 wide and a window 386 wide allow left values up to 414. A
                // window wider than its parent is pinned to 0 by the Max.
                left = Mathf.Clamp(left, 0f, Mathf.Max(0f, hostW - w));
                top = Mathf.Clamp(top, 0f, Mathf.Max(0f, hostH - h));
            }
        }
        // The inline left and top are rewritten on each apply, even when nothing was clamped.
        window.style.left = left;
        window.style.top = top;
    }

    void OnHostGeometryChanged(GeometryChangedEvent evt)
    {
        // Until the window is placed, the restore path owns positioning, so parent resizes are
        // ignored.
        if (!placed) return;
        ApplyPosition();
    }

    public void RestorePosition()
    {
        // May run before the first layout pass; the window only counts
        // as placed once both the host and the window have real sizes.
        if (window == null) return;
        var hostEl = window.parent;
        float hostW = hostEl != null ? hostEl.contentRect.width : 0f;
        float hostH = hostEl != null ? hostEl.contentRect.height : 0f;

        // -1 means nothing saved; if either coordinate is negative, both fall back to the defaults
        // 120 and 90.
        float x = UserPreferences.GetArtCriticX(-1f);
        float y = UserPreferences.GetArtCriticY(-1f);
        bool hasSaved = x >= 0f && y >= 0f;
        if (!hasSaved) { x = 120f; y = 90f; }

        desiredLeft = x;
        desiredTop = y;
        ApplyPosition();

        float w = window.layout.width;
        float h = window.layout.height;
        // The position still applies when sizes are unknown, but only a run with real window and
        // parent sizes ends the retries and marks the window placed.
        bool hostReady = !float.IsNaN(w) && !float.IsNaN(h) && w > 1f && h > 1f
            && hostW > 1f && hostH > 1f;
        if (hostReady)
        {
            wantRestore = false;
            placed = true;
        }
    }

    void SavePosition()
    {
        if (window == null) return;
        // Never store a NaN position.
        if (float.IsNaN(desiredLeft) || float.IsNaN(desiredTop)) return;
        // The stored values are the desired coordinates, which can lie outside the parent;
        // ApplyPosition clamps them when they are restored.
        UserPreferences.SaveArtCriticPosition(desiredLeft, desiredTop);
    }
}
