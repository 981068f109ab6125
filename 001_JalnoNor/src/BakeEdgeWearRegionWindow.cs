using UnityEngine;
using UnityEngine.UIElements;

// The "Bake Edge Wear in Region" tool, in its own draggable / resizable UI window.
//
//   * window = VisualElement (absolute) with a TITLE BAR, a CONTROLS panel (the bake
//     settings + Bake button) and a TRANSPARENT HOLE beside it.
//   * The title bar is dragged to move the window (StyleLength.left / StyleLength.top).
//   * A resize grip at the hole's bottom-right corner is dragged to resize; the hole grows to
//     fit. The window and the hole ignore picking, so the 3D view under the hole stays usable.
//
// It does not own the bake logic; it calls the EdgeWearBaker. The caller wires uiDocument,
// the baker, layer manager, status bar, progress dialog and the orbit camera, and toggles
// visibility.
//
// Resize: a grip VisualElement at the hole's bottom-right corner, captured via
// PointerCaptureHelper, grows the window's width/height by the drag delta. The hole follows
// (flex-grow 1 under a min so the surface stays usable).
public class BakeEdgeWearRegionWindow : MonoBehaviour
{
    // -- Wired by the caller -----------------------------------------------------

    public EdgeWearBaker edgeWearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;

    // The app's OrbitCamera, used to resolve the live screen camera before a bake.
    // Read-only side-channel: the bake never drives it.
    public OrbitCamera orbitCamera;

    // The live screen camera, resolved in Initialize / before a bake.
    // Falls back to Camera.main when nothing else resolves.
    public Camera viewCamera;

    public UIDocument uiDocument;

    // -- UI -----------------------------------------------------------------------

    public float startWidth  = 440f;
    public float startHeight = 320f;
    public float minWidth    = 280f;
    public float minHeight   = 200f;

    public float titleBarHeight = 26f;
    public float settingsWidth  = 168f;

    private bool builtUI;
    private VisualElement window;
    private VisualElement body;
    private VisualElement controls;
    private VisualElement hole;
    private Button bakeButton;
    private Button closeButton;
    private Slider angleSlider;
    private Slider strengthSlider;
    private Slider widthSlider;
    private Slider weldSlider;
    private Label angleValue;
    private Label strengthValue;
    private Label widthValue;
    private Label weldValue;
    private bool visible;
    private bool baking;

    // Store the document and resolve the view camera.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
    }

    private void Update()
    {
        // Build the window once the document's visual tree is alive.
        if (!builtUI) TryBuildUI();
    }

    public void Toggle()
    {
        if (visible) Hide(); else Show();
    }

    public void Show()
    {
        if (!builtUI) TryBuildUI();
        if (window == null) return;
        visible = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // Re-apply the slider values on every show, because the baker may have been changed
        // elsewhere while the window was hidden. Each apply also saves the preference.
        PushSlidersToBaker();
    }

    public void Hide()
    {
        visible = false;
        if (window != null) window.style.display = DisplayStyle.None;
    }

    public bool IsVisible() => visible;

    // -- Build (called once by the Update poll) ----------------------------------

    private void TryBuildUI()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // rootVisualElement can exist before it is attached to a panel. Building then would leave
        // worldBound and layout meaningless, so wait for a later Update.
        if (root == null || root.panel == null) return;
        // Hosting under the "app" element keeps the window in the app's tree when that element
        // exists. Otherwise the window falls back to the document root.
        VisualElement host = root.Q("app") ?? root;
        BuildWindow(host);
        // This is set only after a successful build, so the Update poll keeps retrying until the
        // document is ready.
        builtUI = true;
    }

    private void BuildWindow(VisualElement host)
    {
        window = new VisualElement();
        window.name = "edgewear-bake-region-window";
        // The container ignores picking so that clicks through the hole reach the 3D view. The
        // title bar, controls and grip still pick by default.
        window.pickingMode = PickingMode.Ignore;
        var s = window.style;
        s.position        = Position.Absolute;
        // Start centred horizontally and 40% down, but never closer than 20 px to the edge. For
        // example, with a 1920-wide screen and startWidth 440, left = 740. Any screen narrower
        // than 480 gives 20.
        s.left            = Mathf.Max(20f, (Screen.width - startWidth)  * 0.5f);
        s.top             = Mathf.Max(20f, (Screen.height - startHeight) * 0.4f);
        s.width           = startWidth;
        s.height          = startHeight;
        s.flexDirection   = FlexDirection.Column;
        // The window starts hidden, and Show flips it to Flex.
        s.display         = DisplayStyle.None;

        // Title bar: the drag handle for moving the window.
        BuildTitleBar();

        // Body row: controls + the transparent hole (controls on the left).
        body = new VisualElement();
        body.name = "edgewear-bake-region-body";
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
        titleBar.name = "edgewear-bake-region-titlebar";
        var t = titleBar.style;
        t.flexDirection   = FlexDirection.Row;
        t.alignItems      = Align.Center;
        t.justifyContent  = Justify.SpaceBetween;
        t.height          = titleBarHeight;
        t.paddingLeft     = 8f;
        t.paddingRight    = 4f;
        t.backgroundColor = new Color(0.09f, 0.09f, 0.1f, 0.98f);
        t.borderTopLeftRadius  = 5f;
        t.borderTopRightRadius = 5f;

        var title = new Label("EDGE WEAR REGION");
        title.pickingMode = PickingMode.Ignore;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize                = 11f;
        title.style.color                   = new Color(0.85f, 0.85f, 0.9f, 1f);
        titleBar.Add(title);

        closeButton = new Button(Hide) { text = "X" };
        closeButton.tooltip = "Close the edge wear region window";
        StyleFlatButton(closeButton, 22f);
        titleBar.Add(closeButton);

        window.Add(titleBar);

        // Pointer drag to move.
        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp);
    }

    private void BuildControls()
    {
        controls = new VisualElement();
        controls.name = "edgewear-bake-region-controls";
        var c = controls.style;
        c.flexDirection      = FlexDirection.Column;
        c.width              = settingsWidth;
        // A fixed-width controls column means all extra width from a resize goes to the hole.
        c.flexShrink         = 0f;
        c.paddingLeft        = 8f;
        c.paddingRight       = 8f;
        c.paddingTop         = 8f;
        c.paddingBottom      = 8f;
        c.backgroundColor    = new Color(0.11f, 0.11f, 0.13f, 0.98f);
        c.borderBottomLeftRadius  = 5f;

        // Each saved preference falls back to the baker's current value, or to a constant when no
        // baker is wired.
        angleSlider    = BuildSliderRow("Angle",    5f,  80f, UserPreferences.GetEdgeWearAngle(edgeWearBaker != null ? edgeWearBaker.minAngleDegrees : 25f), out angleValue);
        angleSlider.RegisterValueChangedCallback(e => ApplyAngle(e.newValue));
        strengthSlider = BuildSliderRow("Strength", 0f,  1f,  UserPreferences.GetEdgeWearStrength(edgeWearBaker != null ? edgeWearBaker.strength : 1f), out strengthValue);
        strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));
        widthSlider    = BuildSliderRow("Width",    0.25f, 4f, UserPreferences.GetEdgeWearWidth(edgeWearBaker != null ? edgeWearBaker.widthScale : 1f), out widthValue);
        widthSlider.RegisterValueChangedCallback(e => ApplyWidth(e.newValue));
        // The baker stores weld as a fraction, but the slider shows it times 1000. The 0.0001
        // fallback becomes 0.1 on the slider, which sits inside its 0.01..2 range. ApplyWeld
        // divides by 1000 on the way back, so the two scales must stay in step.
        float wd = (edgeWearBaker != null ? edgeWearBaker.weldFraction : 0.0001f) * 1000f;
        weldSlider     = BuildSliderRow("Weld",     0.01f, 2f, UserPreferences.GetEdgeWearWeld(wd), out weldValue);
        weldSlider.RegisterValueChangedCallback(e => ApplyWeld(e.newValue));

        bakeButton = new Button(BakeNow) { text = "Bake Wear in Hole" };
        bakeButton.AddToClassList("tool-btn");
        bakeButton.AddToClassList("tool-btn-accent");
        bakeButton.AddToClassList("accent-soft-bg");
        bakeButton.AddToClassList("accent-fg");
        bakeButton.AddToClassList("accent-border");
        bakeButton.style.marginTop = 8f;
        controls.Add(bakeButton);

        body.Add(controls);

        // The slider values are pushed once at build time, because SetValueWithoutNotify did not
        // fire the change callbacks. This also writes the values back to preferences.
        ApplyAngle(angleSlider.value);
        ApplyStrength(strengthSlider.value);
        ApplyWidth(widthSlider.value);
        ApplyWeld(weldSlider.value);
    }

    private Slider BuildSliderRow(string label, float low, float high, float value, out Label valueLabel)
    {
        VisualElement row = new();
        row.style.flexDirection = FlexDirection.Column;
        row.style.marginBottom  = 4f;

        VisualElement labels = new();
        labels.style.flexDirection  = FlexDirection.Row;
        labels.style.justifyContent = Justify.SpaceBetween;
        Label l = new Label(label);
        l.style.fontSize = 11f;
        l.style.color    = new Color(0.78f, 0.78f, 0.82f, 1f);
        // This text is only a placeholder. The Apply calls at the end of BuildControls replace it
        // with the per-slider format.
        valueLabel = new Label(value.ToString("0.0"));
        valueLabel.style.fontSize = 11f;
        valueLabel.style.color    = new Color(0.78f, 0.78f, 0.82f, 1f);
        labels.Add(l);
        labels.Add(valueLabel);
        row.Add(labels);

        Slider s = new Slider(low, high);
        // Setting the value without notifying avoids calling the Apply methods before the value
        // labels are assigned.
        s.SetValueWithoutNotify(value);
        row.Add(s);

        controls.Add(row);
        return s;
    }

    private void BuildHole()
    {
        hole = new VisualElement();
        hole.name        = "edgewear-bake-region-hole";
        // The hole must stay transparent and non-picking so that the model under it can be orbited
        // and inspected.
        hole.pickingMode = PickingMode.Ignore;     // clicks pass through to the 3D mesh.
        var h = hole.style;
        h.flexGrow        = 1f;
        h.backgroundColor = Color.clear;
        // A thin annotation border so the artist can SEE the region being swept.
        Color borderColour = new Color(1f, 0.85f, 0.2f, 0.95f);
        h.borderTopWidth    = 2f;
        h.borderBottomWidth = 2f;
        h.borderLeftWidth   = 2f;
        h.borderRightWidth  = 2f;
        h.borderTopColor    = borderColour;
        h.borderBottomColor = borderColour;
        h.borderLeftColor   = borderColour;
        h.borderRightColor  = borderColour;
        h.borderBottomRightRadius = 5f;

        // The resize grip at the bottom-right corner.
        grip = new VisualElement();
        grip.name = "edgewear-bake-region-grip";
        var g = grip.style;
        // The grip is positioned absolutely, so it stays in the corner without taking space from
        // the hole's flex layout.
        g.position        = Position.Absolute;
        g.right           = 0f;
        g.bottom          = 0f;
        g.width           = 18f;
        g.height          = 18f;
        g.backgroundColor = new Color(1f, 0.85f, 0.2f, 0.9f);
        g.borderTopLeftRadius = 6f;
        grip.tooltip = "Drag to resize the bake region";
        grip.RegisterCallback<PointerDownEvent>(OnGripPointerDown);
        grip.RegisterCallback<PointerMoveEvent>(OnGripPointerMove);
        grip.RegisterCallback<PointerUpEvent>(OnGripPointerUp);
        hole.Add(grip);

        body.Add(hole);
    }

    private void StyleFlatButton(Button b, float size)
    {
        var s = b.style;
        s.width       = size;
        s.height      = size;
        s.marginLeft  = 0f;
        s.marginRight = 0f;
        s.marginTop   = 0f;
        s.marginBottom= 0f;
        s.paddingLeft = 0f;
        s.paddingRight= 0f;
        s.paddingTop  = 0f;
        s.paddingBottom=0f;
        s.backgroundColor = new Color(0f, 0f, 0f, 0f);
        s.borderTopWidth  = 0f;
        s.borderBottomWidth=0f;
        s.borderLeftWidth = 0f;
        s.borderRightWidth= 0f;
        s.color = new Color(0.85f, 0.85f, 0.9f, 1f);
        s.unityFontStyleAndWeight = FontStyle.Bold;
    }

    // -- Control wiring ------------------------------------------------------------

    private void ApplyAngle(float v)
    {
        if (edgeWearBaker != null) edgeWearBaker.minAngleDegrees = v;
        if (angleValue != null) angleValue.text = Mathf.RoundToInt(v) + " deg";
        UserPreferences.SaveEdgeWearAngle(v);
    }

    private void ApplyStrength(float v)
    {
        if (edgeWearBaker != null) edgeWearBaker.strength = v;
        if (strengthValue != null) strengthValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveEdgeWearStrength(v);
    }

    private void ApplyWidth(float v)
    {
        if (edgeWearBaker != null) edgeWearBaker.widthScale = v;
        if (widthValue != null) widthValue.text = v.ToString("0.0");
        UserPreferences.SaveEdgeWearWidth(v);
    }

    private void ApplyWeld(float v)
    {
        // This is the inverse of the *1000 used when building the slider. A slider value of 0.5
        // gives a weldFraction of 0.0005.
        if (edgeWearBaker != null) edgeWearBaker.weldFraction = v / 1000f;
        if (weldValue != null) weldValue.text = v.ToString("0.00");
        UserPreferences.SaveEdgeWearWeld(v);
    }

    // Push the slider values into the baker so the bake uses the latest values.
    private void PushSlidersToBaker()
    {
        if (angleSlider != null)    ApplyAngle(angleSlider.value);
        if (strengthSlider != null) ApplyStrength(strengthSlider.value);
        if (widthSlider != null)    ApplyWidth(widthSlider.value);
        if (weldSlider != null)     ApplyWeld(weldSlider.value);
    }

    private void BakeNow()
    {
        // The baking flag is only raised on the progress-dialog path. The baker's own isBaking
        // check below also covers the path that runs without a dialog.
        if (baking || edgeWearBaker == null || layerManager == null) return;
        if (edgeWearBaker.isBaking) return;     // a bake is already running.
        // Resolve the live screen camera. Prefer the app's OrbitCamera (the GameObject with
        // the OrbitCamera component); fall back to Camera.main.
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        int idx = layerManager.GetActiveLayerIndex();
        if (idx < 0) { if (statusBar != null) statusBar.SetStatus("Load a model before baking edge wear."); return; }

        // The transparent hole's rect in SCREEN-pixel coords (bottom-left origin).
        Rect holeScreen = ComputeHoleScreenRect();
        // A hole with no layout yet comes back as an empty Rect from ComputeHoleScreenRect, so
        // this check also stops a bake before the window has been laid out. Anything under 4 px on
        // either side is refused.
        if (holeScreen.width < 4f || holeScreen.height < 4f)
        {
            if (statusBar != null) statusBar.SetStatus("Make the bake region bigger first.");
            return;
        }

        // Sliders may have moved while other code changed the baker's fields. Re-applying them
        // right before the bake makes the bake use what the sliders show.
        PushSlidersToBaker();

        // Without a progress dialog there is no cancel or progress feedback. RunBake then reports
        // the result through the status bar itself.
        if (bakeProgress == null)
        {
            RunBake(idx, holeScreen, null, null);
            return;
        }

        // The flag and the disabled button are set before bakeProgress.Show and RunBake, so a
        // second click during the bake is ignored. Both are reset only in the completion callback.
        baking = true;
        SetBakeButton("Baking...", false);
        if (statusBar != null) statusBar.SetStatus("Baking edge wear in the region...");

        bakeProgress.Show("Baking Edge Wear (Region)",
            "Drawing wear only along the hard edges visible through the hole. You can cancel any time.",
            () => edgeWearBaker.RequestCancel());
        RunBake(idx, holeScreen, (p, detail) => bakeProgress.SetProgress(p, detail), ok =>
        {
            string msg = ok ? "Edge wear baked into the visible region."
                            : (edgeWearBaker.lastBakeCancelled ? "Region edge wear bake cancelled." : "No visible hard edges in the hole to bake.");
            bakeProgress.Finish(ok, msg);
            if (statusBar != null) statusBar.SetStatus(msg);
            SetBakeButton("Bake Wear in Hole", true);
            baking = false;
        });
    }

    // Drive the baker's region bake. When onDone is given it handles the result; otherwise
    // the status bar and the Bake button are updated here. onProgress may be null.
    private void RunBake(int index, Rect holeScreen, System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        edgeWearBaker.StartBakeEdgeWearInRegion(index, holeScreen, viewCamera, onProgress, success =>
        {
            // When the caller supplies onDone, it owns the status text, the button reset and
            // clearing baking. Returning here keeps that work from running twice.
            if (onDone != null) { onDone(success); return; }
            string msg = success ? "Edge wear baked into the visible region."
                                 : (edgeWearBaker.lastBakeCancelled ? "Region edge wear bake cancelled." : "No visible hard edges in the hole to bake.");
            if (statusBar != null) statusBar.SetStatus(msg);
            SetBakeButton("Bake Wear in Hole", true);
            baking = false;
        });
    }

    private void SetBakeButton(string text, bool enabled)
    {
        if (bakeButton == null) return;
        bakeButton.text = text;
        bakeButton.SetEnabled(enabled);
    }

    // The hole's rect in bottom-left-origin screen-pixel coords. The hole is the visible
    // region the camera renders behind the window.
    private Rect ComputeHoleScreenRect()
    {
        if (hole == null) return new Rect();
        Rect hr = hole.worldBound;
        float x = hr.xMin;
        float w = hr.width;
        // worldBound has a top-left origin with Y growing down, while the baker takes a
        // bottom-left screen rect. For example, with Screen.height 1080 and a hole from y 400 to
        // 700 in panel space, the result is y = 380 and h = 300. This assumes panel units match
        // screen pixels.
        float y = Screen.height - hr.yMax;   // flip Y: panel top-left origin -> screen bottom-left.
        float h = hr.height;
        return new Rect(x, y, w, h);
    }

    // -- Window drag (title bar) -------------------------------------------------

    private VisualElement titleBar;
    private bool moving;
    private Vector2 dragStartPointer;
    private Vector2 dragStartLeftTop;

    private void OnTitlePointerDown(PointerDownEvent evt)
    {
        // Only the primary button starts a drag. Other buttons fall through without stopping
        // propagation.
        if (evt.button != 0 || window == null) return;
        moving = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        // The start corner is taken from worldBound and written back as left/top. This keeps the
        // window under the pointer only while the host sits at the panel origin.
        dragStartLeftTop = new Vector2(r.xMin, r.yMin);
        // Capturing the pointer keeps move and up events arriving while the pointer leaves the
        // thin title bar during a fast drag.
        PointerCaptureHelper.CapturePointer(titleBar, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnTitlePointerMove(PointerMoveEvent evt)
    {
        // Moves without capture are ignored, so a stray pointer crossing the bar does not drag the
        // window.
        if (!moving || !PointerCaptureHelper.HasPointerCapture(titleBar, evt.pointerId)) return;
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        window.style.left = dragStartLeftTop.x + delta.x;
        window.style.top  = dragStartLeftTop.y + delta.y;
        evt.StopPropagation();
    }

    private void OnTitlePointerUp(PointerUpEvent evt)
    {
        // A pointer up with no drag in progress is ignored. Release only happens if the capture is
        // still held.
        if (!moving) return;
        moving = false;
        if (PointerCaptureHelper.HasPointerCapture(titleBar, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(titleBar, evt.pointerId);
        evt.StopPropagation();
    }

    // -- Window resize (grip at hole's bottom-right) -----------------------------

    private VisualElement grip;
    private bool resizing;
    private Vector2 dragStartSize;

    private void OnGripPointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0 || window == null) return;
        resizing = true;
        // dragStartPointer is shared with the title drag. This works because only one drag
        // captures the pointer at a time.
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        dragStartSize = new Vector2(r.width, r.height);
        PointerCaptureHelper.CapturePointer(grip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripPointerMove(PointerMoveEvent evt)
    {
        if (!resizing || !PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId)) return;
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        // Width and height are clamped to minWidth and minHeight, so the hole keeps usable space.
        // Only the lower bound is enforced, and the window can grow past the screen edge.
        window.style.width  = Mathf.Max(minWidth,  dragStartSize.x + delta.x);
        window.style.height = Mathf.Max(minHeight, dragStartSize.y + delta.y);
        evt.StopPropagation();
    }

    private void OnGripPointerUp(PointerUpEvent evt)
    {
        if (!resizing) return;
        resizing = false;
        if (PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(grip, evt.pointerId);
        evt.StopPropagation();
    }
}
