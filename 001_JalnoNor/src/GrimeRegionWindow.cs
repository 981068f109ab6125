/*
 * Builds a floating UI Toolkit window whose transparent "hole" marks a screen region, and starts a
 * Grime bake limited to that region. The UI is built lazily on the first Update or Show that finds
 * a UIDocument with a live panel. The left column's sliders write straight into grimeBaker's
 * fields and save each value to UserPreferences. BakeNow turns the hole's bounds into a
 * bottom-left-origin rect and hands it to grimeBaker.StartBakeGrimeInRegion with progress and
 * completion callbacks. The baking flag blocks a second bake until the completion callback clears
 * it. The title bar and corner grip use pointer capture to move and resize the window.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Floating window that lays Grime only into the crevices seen through a draggable, resizable
/// "hole". Drag the hole over the part of the model you want and the bake fills just that.
/// Amount / Sharpness / Softness feed the Grime baker.
/// </summary>
public class GrimeRegionWindow : MonoBehaviour
{
    /// <summary>
    /// Receives the slider values through its amount, threshold and softness fields; BakeNow does
    /// nothing while this is null.
    /// </summary>
    public GrimeMaskBaker grimeBaker;
    public LayerManager   layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;   // optional: shows the "Baking Grime" dialog
    public AppManager     appManager;
    public OrbitCamera    orbitCamera; // points the mask bake at the current camera
    /// <summary>
    /// The same fallback chain runs in both Initialize and BakeNow, so a camera that only becomes
    /// available later is still found at bake time while this field stays null.
    /// </summary>
    public Camera         viewCamera;  // explicit camera override (falls back to orbitCamera / Main)
    public UIDocument     uiDocument;

    // ----- Sizing -----
    public float startWidth      = 440f;
    /// <summary>
    /// Used only when the window is built; BuildWindow centres it horizontally and places it 40%
    /// down. For a 1920x1080 screen, left = (1920-440)*0.5 = 740 and top = (1080-296)*0.4 = 313.6,
    /// with both clamped to at least 20.
    /// </summary>
    public float startHeight     = 296f;
    /// <summary>
    /// Clamp the whole window during a grip resize, not the hole. The hole gets what remains after
    /// the settingsWidth column and the title bar, so at 280x190 it is roughly 112 wide and 164
    /// tall.
    /// </summary>
    public float minWidth        = 280f;
    public float minHeight       = 190f;
    public float titleBarHeight  = 26f;
    public float settingsWidth   = 168f;

    /// <summary>
    /// Becomes true only after BuildWindow has run, so Update keeps retrying every frame until a
    /// UIDocument with an attached panel exists.
    /// </summary>
    private bool                builtUI;

    // ----- Window state -----
    private VisualElement       window;
    private VisualElement       titleBar;
    private VisualElement       body;
    private VisualElement       controls;        // settings column on the left
    private VisualElement       hole;            // the "see-through" transparent window over the model
    private VisualElement       grip;            // bottom-right resize handle
    private Button              bakeButton;
    private Button              closeButton;

    // Sliders / labels
    private Slider              amountSlider,    sharpnessSlider,    softnessSlider;
    private Label               amountValue,     sharpnessValue,     softnessValue;

    /// <summary>
    /// Tracks Show/Hide; Show sets it only when the window exists.
    /// </summary>
    private bool                visible;
    /// <summary>
    /// Set by BakeNow before the bake starts and cleared only in the bake's completion callback, so
    /// repeated clicks cannot start overlapping bakes.
    /// </summary>
    private bool                baking;

    // Dragging state
    private bool                moving,          resizing;
    /// <summary>
    /// Shared by both drags; each pointer-down overwrites the start pointer before its drag begins.
    /// </summary>
    private Vector2             dragStartPointer, dragStartLeftTop, dragStartSize;

    // Colors of the hole border and the resize grip.
    private static readonly Color HoleEdge   = new Color(0.62f, 0.44f, 0.20f, 0.95f);
    private static readonly Color GripFill   = new Color(0.62f, 0.44f, 0.20f, 0.90f);

    /* ============================================================
     *  LIFECYCLE
     * ============================================================ */

    public void Initialize(UIDocument doc)
    {
        // Camera lookup order: the explicit viewCamera, then the Camera component on orbitCamera,
        // then Camera.main.
        uiDocument = doc;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
    }

    private void Update()
    {
        // Retries each frame because the UIDocument's panel may not be attached yet on the first
        // frames.
        if (!builtUI) TryBuildUI();
    }

    /* ============================================================
     *  PUBLIC API
     * ============================================================ */

    public void Toggle() { if (visible) Hide(); else Show(); }

    public void Show()
    {
        if (!builtUI) TryBuildUI();
        // Still null when no UIDocument or panel could be found, in which case the window stays
        // hidden and visible stays false.
        if (window == null) return;
        visible = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // Re-applies the slider values so the baker's fields match the sliders each time the
        // window opens.
        PushSlidersToBaker();
    }

    public void Hide()
    {
        visible = false;
        // Only hides the window; a bake already running keeps going and its callback still resets
        // the button and flag.
        if (window != null) window.style.display = DisplayStyle.None;
    }

    public bool IsVisible() { return visible; }

    /* ============================================================
     *  UI BUILD HELPERS
     * ============================================================ */

    private void TryBuildUI()
    {
        // Passing true lets the search include inactive objects.
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // A null panel means the document is not attached yet; returning here leaves builtUI false
        // so Update tries again.
        if (root == null || root.panel == null) return;

        // Uses the element named "app" as the host when present, otherwise the document root.
        VisualElement app = root.Q("app") ?? root;
        BuildWindow(app);
        builtUI = true;
    }

    private void BuildWindow(VisualElement host)
    {
        window = new VisualElement();
        window.name = "grime-bake-region-window";
        // Ignoring picking lets clicks in empty parts of the window reach what lies beneath; the
        // title bar, controls and grip keep default picking so they still get pointer events.
        window.pickingMode = PickingMode.Ignore;
        var ws = window.style;
        // Wide-open window, near the center of the screen
        ws.position           = Position.Absolute;
        ws.left               = Mathf.Max(20f, (Screen.width - startWidth) * 0.5f);
        ws.top                = Mathf.Max(20f, (Screen.height - startHeight) * 0.4f);
        ws.width              = startWidth;
        ws.height             = startHeight;
        ws.flexDirection      = FlexDirection.Column;
        // Built hidden; only Show makes it visible.
        ws.display            = DisplayStyle.None;

        // Order matters: the title bar is added first so it sits on top in the column layout, and
        // body must exist before BuildControls and BuildHole, which add into it left to right.
        BuildTitleBar();

        body = new VisualElement();
        body.name = "grime-bake-region-body";
        body.pickingMode = PickingMode.Ignore;
        body.style.flexDirection = FlexDirection.Row;
        body.style.flexGrow      = 1f;
        window.Add(body);

        BuildControls();
        BuildHole();

        host.Add(window);
    }

    private void BuildTitleBar()
    {
        titleBar = new VisualElement();
        titleBar.name = "grime-bake-region-titlebar";
        var ts = titleBar.style;
        ts.flexDirection      = FlexDirection.Row;
        ts.alignItems         = Align.Center;
        ts.justifyContent     = Justify.SpaceBetween;
        ts.height             = titleBarHeight;
        ts.paddingLeft        = 8f;
        ts.paddingRight       = 4f;
        ts.backgroundColor    = new Color(0.09f, 0.09f, 0.10f, 0.98f);
        ts.borderTopLeftRadius  = 5f;
        ts.borderTopRightRadius = 5f;

        var title = new Label("GRIME REGION");
        title.pickingMode = PickingMode.Ignore;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize                = 11f;
        title.style.color                   = new Color(0.85f, 0.85f, 0.9f, 1f);

        // The close button only hides the window; it does not cancel a bake.
        closeButton = new Button(() => Hide());
        closeButton.text      = "X";
        closeButton.tooltip   = "Close the Grime region window";
        StyleFlatButton(closeButton, 22f);

        titleBar.Add(title);
        titleBar.Add(closeButton);
        window.Add(titleBar);

        // Move handling lives on the title bar, so dragging anywhere on it moves the whole window.
        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp);
    }

    private void BuildControls()
    {
        controls = new VisualElement();
        controls.name = "grime-bake-region-controls";
        var cs = controls.style;
        cs.flexDirection           = FlexDirection.Column;
        cs.width                   = settingsWidth;
        cs.flexShrink              = 0f;
        cs.paddingLeft             = 8f;
        cs.paddingRight            = 8f;
        cs.paddingTop              = 8f;
        cs.paddingBottom           = 8f;
        cs.backgroundColor         = new Color(0.11f, 0.11f, 0.13f, 0.98f);
        cs.borderBottomLeftRadius  = 5f;

        // Each slider's starting value comes from UserPreferences, called with the baker's current
        // field as argument, or a constant (1, 0.35, 0.25) when no baker is assigned.
        amountSlider    = BuildSliderRow("Amount",    0f, 1f, UserPreferences.GetGrimeAmount   (grimeBaker != null ? grimeBaker.amount    : 1f),     out amountValue);
        amountSlider   .RegisterValueChangedCallback(e => ApplyAmount(e.newValue));

        sharpnessSlider = BuildSliderRow("Sharpness", 0f, 1f, UserPreferences.GetGrimeSharpness(grimeBaker != null ? grimeBaker.threshold : 0.35f), out sharpnessValue);
        sharpnessSlider.RegisterValueChangedCallback(e => ApplySharpness(e.newValue));

        softnessSlider  = BuildSliderRow("Softness",  0f, 1f, UserPreferences.GetGrimeSoftness (grimeBaker != null ? grimeBaker.softness  : 0.25f),   out softnessValue);
        softnessSlider .RegisterValueChangedCallback(e => ApplySoftness(e.newValue));

        bakeButton = new Button(() => BakeNow());
        bakeButton.text = "Bake Grime in Hole";
        bakeButton.AddToClassList("tool-btn");
        bakeButton.AddToClassList("tool-btn-accent");
        bakeButton.AddToClassList("accent-soft-bg");
        bakeButton.AddToClassList("accent-fg");
        bakeButton.AddToClassList("accent-border");
        bakeButton.style.marginTop = 8f;
        controls.Add(bakeButton);

        body.Add(controls);

        // Initial push so the grime bake sees the saved slider values
        ApplyAmount   (amountSlider.value);
        ApplySharpness(sharpnessSlider.value);
        ApplySoftness (softnessSlider.value);
    }

    private Slider BuildSliderRow(string label, float low, float high, float value, out Label valueLabel)
    {
        var rowContainer = new VisualElement();
        rowContainer.style.flexDirection = FlexDirection.Column;
        rowContainer.style.marginBottom  = 4f;

        var headerRow = new VisualElement();
        headerRow.style.flexDirection    = FlexDirection.Row;
        headerRow.style.justifyContent   = Justify.SpaceBetween;

        var nameLabel = new Label(label);
        nameLabel.style.fontSize = 11f;
        nameLabel.style.color    = new Color(0.78f, 0.78f, 0.82f, 1f);

        // Starts in 0.00 format, but ApplyAmount rewrites the Amount label as a percentage as soon
        // as BuildControls finishes, e.g. 0.35 shows "35%".
        valueLabel = new Label(value.ToString("0.00"));
        valueLabel.style.fontSize = 11f;
        valueLabel.style.color    = new Color(0.78f, 0.78f, 0.82f, 1f);

        headerRow.Add(nameLabel);
        headerRow.Add(valueLabel);

        rowContainer.Add(headerRow);

        // A page size of 0 is passed to the slider constructor.
        var s = new Slider(low, high, SliderDirection.Horizontal, 0f);
        // Sets the value without raising a change event, so building a row neither writes to the
        // baker nor saves a preference.
        s.SetValueWithoutNotify(value);
        rowContainer.Add(s);

        // Appends to controls, so controls must already exist; rows appear in the order
        // BuildSliderRow is called.
        controls.Add(rowContainer);

        return s;
    }

    private void BuildHole()
    {
        hole = new VisualElement();
        hole.name = "grime-bake-region-hole";
        // Ignoring picking lets pointer events over the hole fall through to the 3D view behind
        // it, while the grip child keeps default picking and stays draggable.
        hole.pickingMode = PickingMode.Ignore;
        var hs = hole.style;
        hs.flexGrow           = 1f;
        hs.backgroundColor    = Color.clear;          // true transparency over the 3D viewport
        hs.borderTopWidth     = 2f;
        hs.borderBottomWidth  = 2f;
        hs.borderLeftWidth    = 2f;
        hs.borderRightWidth   = 2f;
        hs.borderTopColor     = HoleEdge;
        hs.borderBottomColor  = HoleEdge;
        hs.borderLeftColor    = HoleEdge;
        hs.borderRightColor   = HoleEdge;
        hs.borderBottomRightRadius = 5f;

        grip = new VisualElement();
        grip.name = "grime-bake-region-grip";
        var gs = grip.style;
        // Absolutely positioned in the hole's bottom-right corner, so it follows the hole as the
        // window resizes.
        gs.position           = Position.Absolute;
        gs.right              = 0f;
        gs.bottom             = 0f;
        gs.width              = 18f;
        gs.height             = 18f;
        gs.backgroundColor    = GripFill;
        gs.borderTopLeftRadius = 6f;
        grip.tooltip = "Drag to resize the bake region";

        grip.RegisterCallback<PointerDownEvent>(OnGripPointerDown);
        grip.RegisterCallback<PointerMoveEvent>(OnGripPointerMove);
        grip.RegisterCallback<PointerUpEvent>(OnGripPointerUp);

        hole.Add(grip);
        body.Add(hole);
    }

    /// <summary>
    /// Makes a square button of the given size with no margins, padding, borders or background,
    /// leaving only the bold text visible.
    /// </summary>
    private void StyleFlatButton(Button b, float size)
    {
        var s = b.style;
        s.width               = size;
        s.height              = size;
        s.marginLeft          = 0f;
        s.marginRight         = 0f;
        s.marginTop           = 0f;
        s.marginBottom        = 0f;
        s.paddingLeft         = 0f;
        s.paddingRight        = 0f;
        s.paddingTop          = 0f;
        s.paddingBottom       = 0f;
        s.backgroundColor     = new Color(0f, 0f, 0f, 0f);
        s.borderTopWidth      = 0f;
        s.borderBottomWidth   = 0f;
        s.borderLeftWidth     = 0f;
        s.borderRightWidth    = 0f;
        s.color               = new Color(0.85f, 0.85f, 0.9f, 1f);
        s.unityFontStyleAndWeight = FontStyle.Bold;
    }

    /* ============================================================
     *  SLIDER / BAKE HANDLERS
     * ============================================================ */

    private void ApplyAmount(float v)
    {
        // Writes to the baker, shows the value as a rounded percentage and saves it on every
        // change; for example 0.426 becomes "43%".
        if (grimeBaker != null) grimeBaker.amount = v;
        if (amountValue != null) amountValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveGrimeAmount(v);
    }

    private void ApplySharpness(float v)
    {
        // The Sharpness slider drives the baker's threshold field.
        if (grimeBaker != null) grimeBaker.threshold = v;
        if (sharpnessValue != null) sharpnessValue.text = v.ToString("0.00");
        UserPreferences.SaveGrimeSharpness(v);
    }

    private void ApplySoftness(float v)
    {
        // The Softness slider drives the baker's softness field and saves the value on every
        // change.
        if (grimeBaker != null) grimeBaker.softness = v;
        if (softnessValue != null) softnessValue.text = v.ToString("0.00");
        UserPreferences.SaveGrimeSoftness(v);
    }

    private void PushSlidersToBaker()
    {
        // Each slider is null-checked before its value is applied.
        if (amountSlider    != null) ApplyAmount   (amountSlider   .value);
        if (sharpnessSlider != null) ApplySharpness(sharpnessSlider.value);
        if (softnessSlider  != null) ApplySoftness (softnessSlider .value);
    }

    private void BakeNow()
    {
        // The local flag and the baker's own isBaking both block a new bake while one is running.
        if (baking || grimeBaker == null || layerManager == null) return;
        if (grimeBaker.isBaking) return;
        // Re-resolves the camera with the same order Initialize uses; with no camera at all the
        // bake silently does not start.
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null) return;

        // Each failed precondition reports a reason in the status bar, when one is set, and
        // returns before any state changes.
        if (!layerManager.HasLayers())
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before baking Grime.");
            return;
        }
        if (layerManager.GetActiveLayerIndex() < 0)
        {
            if (statusBar != null) statusBar.SetStatus("Select a layer to bake Grime into.");
            return;
        }

        // A missing hole yields a zero rect, which the 4-pixel check below rejects.
        Rect r = ComputeHoleScreenRect();
        // Regions narrower or shorter than 4 pixels are refused.
        if (r.width < 4f || r.height < 4f)
        {
            if (statusBar != null) statusBar.SetStatus("Make the bake region bigger first.");
            return;
        }

        // Pushes the current slider values once more so the bake uses exactly what the sliders
        // show.
        PushSlidersToBaker();
        baking = true;
        SetBakeButton("Baking...", false);
        if (statusBar != null) statusBar.SetStatus("Baking Grime in the region...");
        // The dialog's cancel action calls grimeBaker.RequestCancel; the bake then ends through
        // the same completion callback.
        if (bakeProgress != null)
            bakeProgress.Show("Baking Grime (Region)",
                "Laying grime only in the crevices visible through the hole. You can cancel any time.",
                () => grimeBaker.RequestCancel());

        // Progress values are forwarded to the dialog. On completion a failed result is split by
        // lastBakeCancelled into "cancelled" and "nothing visible", and the chosen text goes to
        // both the dialog and the status bar.
        grimeBaker.StartBakeGrimeInRegion(r, viewCamera,
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                string key = ok ? "Grime baked into the visible region."
                                : (grimeBaker.lastBakeCancelled ? "Region Grime bake cancelled."
                                                                : "Nothing visible in the hole to grime.");
                if (bakeProgress != null) bakeProgress.Finish(ok, key);
                if (statusBar != null) statusBar.SetStatus(key);
                SetBakeButton("Bake Grime in Hole", true);
                // Cleared last, after the button is re-enabled, so another bake can start only
                // once the UI has been reset.
                baking = false;
            });
    }

    private void SetBakeButton(string text, bool enabled)
    {
        // The button only exists after the UI has been built.
        if (bakeButton == null) return;
        bakeButton.text = text;
        bakeButton.SetEnabled(enabled);
    }

    // The hole's rect in screen coordinates, as of its current on-screen size and position.
    // Our screen Y is top‑left-based, the bake code expects bottom-left, so we flip it here.
    private Rect ComputeHoleScreenRect()
    {
        // Uses worldBound, so the rect reflects the hole's current laid-out position and size,
        // borders included.
        if (hole == null) return new Rect(0, 0, 0, 0);
        Rect wb       = hole.worldBound;
        float left    = wb.xMin;
        float width   = wb.width;
        // Flips Y to a bottom-left origin: with Screen.height 1080 and a hole whose bottom edge is
        // at 700, bottom = 380.
        float bottom  = Screen.height - wb.yMax;
        float height  = wb.height;
        return new Rect(left, bottom, width, height);
    }

    /* ============================================================
     *  WINDOW DRAGGING / RESIZING
     *  - Title bar drags the whole window.
     *  - Bottom-right grip resizes the window (hole grows/shrinks).
     * ============================================================ */

    private void OnTitlePointerDown(PointerDownEvent evt)
    {
        // Only the left mouse button starts a move.
        if (evt.button != (int)MouseButton.LeftMouse) return;
        if (window == null) return;
        moving = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        // Records the window's top-left at press time; each move sets left/top to this start plus
        // the total pointer offset rather than adding up per-event steps.
        dragStartLeftTop = new Vector2(r.xMin, r.yMin);
        // Capturing the pointer keeps move events coming when the cursor outruns the title bar.
        titleBar.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnTitlePointerMove(PointerMoveEvent evt)
    {
        // Moves are ignored unless this drag started here and the title bar still holds the
        // capture.
        if (!moving || !titleBar.HasPointerCapture(evt.pointerId)) return;
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        // For example, starting at left 740 with the pointer moved 50 to the right gives left 790.
        window.style.left = dragStartLeftTop.x + delta.x;
        window.style.top  = dragStartLeftTop.y + delta.y;
        evt.StopPropagation();
    }

    private void OnTitlePointerUp(PointerUpEvent evt)
    {
        // A pointer-up without a move in progress does nothing.
        if (!moving) return;
        moving = false;
        // Releases the capture only if the title bar still holds it.
        if (titleBar.HasPointerCapture(evt.pointerId))
            titleBar.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripPointerDown(PointerDownEvent evt)
    {
        // Only the left mouse button starts a resize.
        if (evt.button != (int)MouseButton.LeftMouse) return;
        if (window == null) return;
        resizing = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        // Records the window's size at press time; each move then adds the total pointer offset to
        // it.
        dragStartSize = new Vector2(r.width, r.height);
        // Capturing the pointer keeps the resize going when the cursor leaves the small grip.
        grip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripPointerMove(PointerMoveEvent evt)
    {
        // Events are ignored unless this resize started on the grip and the grip still holds the
        // capture.
        if (!resizing || !grip.HasPointerCapture(evt.pointerId)) return;
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        // Width and height are clamped to the minimums; for example a 440 width dragged 200 left
        // gives 240, which is raised to 280.
        window.style.width  = Mathf.Max(minWidth,  dragStartSize.x + delta.x);
        window.style.height = Mathf.Max(minHeight, dragStartSize.y + delta.y);
        evt.StopPropagation();
    }

    private void OnGripPointerUp(PointerUpEvent evt)
    {
        // A pointer-up without a resize in progress does nothing.
        if (!resizing) return;
        resizing = false;
        // Releases the capture only if the grip still holds it.
        if (grip.HasPointerCapture(evt.pointerId))
            grip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }
}
