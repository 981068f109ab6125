/*
 * Builds a floating UI Toolkit window on demand and uses it to bake ambient occlusion into the AO
 * layer for a user-sized screen region. The element tree is created lazily, retried from Update
 * until the UIDocument's root is attached to a panel, and at most once per component. Slider
 * changes go straight to public fields on aoBaker and into UserPreferences. Bake turns the hole's
 * panel bounds into a bottom-left-origin screen rect and passes it, with the view camera, to
 * aoBaker.StartBakeAOInRegion, routing progress through the optional dialog. Move and resize share
 * the pointer-start fields and rely on pointer capture taken on down and released on up.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lightweight floating window for the "bake AO inside the hole" feature.
/// Hidden by default.
///
/// Layout:
///   [ title bar ................................... X ]
///   [ Reach | Strength | Falloff sliders | Bake button ]
///   [      transparent hole with yellow border       ]
///   [               drag resize grip (bottom-right)  ]
///
/// Behaviour:
///   - Title bar drags the whole window.
///   - Resize grip drags width/height (clamped to a sensible min).
///   - "Bake" reads sliders, takes the hole's screen rect, and bakes AO
///     into the AO layer for what is visible inside it.
/// </summary>
public class BakeRegionWindow : MonoBehaviour
{
    // ---------------- References ----------------
    public AmbientOcclusionBaker aoBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    /// <summary>
    /// Resolved in Initialize and again in BakeNow: the assigned value is kept, else the
    /// OrbitCamera's Camera, else Camera.main.
    /// </summary>
    public Camera viewCamera;

    // ---------------- UIDocument ----------------
    public UIDocument uiDocument;

    /// <summary>
    /// Set only after BuildWindow has run and never cleared, so the element tree is created at most
    /// once.
    /// </summary>
    private bool builtUI;
    private VisualElement window;
    private VisualElement titleBar;
    private VisualElement body;
    private VisualElement controls;
    private VisualElement hole;
    private VisualElement grip;
    private Button bakeButton;
    private Button closeButton;
    private Slider reachSlider;
    private Slider strengthSlider;
    private Slider falloffSlider;
    /// <summary>
    /// Value labels beside each slider header; the Apply methods rewrite their text in a
    /// per-setting format.
    /// </summary>
    private Label reachValue, strengthValue, falloffValue;

    // Sizing
    public float startWidth = 420f;
    public float startHeight = 280f;
    /// <summary>
    /// Lower bounds enforced only by the resize grip; the start size is used once, when the window
    /// is first placed.
    /// </summary>
    public float minWidth = 260f;
    public float minHeight = 150f;
    public float titleBarHeight = 26f;
    /// <summary>
    /// The controls column has this fixed width and flexShrink 0, so on resize only the hole grows
    /// or shrinks.
    /// </summary>
    public float settingsWidth = 158f;

    // Drag/resize state
    private bool visible;
    /// <summary>
    /// Guards against a second bake from this window; it is set true only on the progress-dialog
    /// path and cleared in both completion paths.
    /// </summary>
    private bool baking;
    private bool moving, resizing;
    /// <summary>
    /// Shared by move and resize: each drag stores the pointer position at press and computes
    /// offsets from it.
    /// </summary>
    private Vector2 dragStartPointer;
    private Vector2 dragStartLeftTop;
    private Vector2 dragStartSize;

    // ---------------- Public API ----------------

    public void Initialize(UIDocument doc)
    {
        // Camera fallback order matches BakeNow's, so either place can supply a camera.
        uiDocument = doc;
        if (viewCamera == null && orbitCamera != null)
        {
            viewCamera = orbitCamera.GetComponent<Camera>();
        }
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
    }

    void Update()
    {
        // Keeps retrying each frame until the document's root has a panel; TryBuildUI returns
        // quietly until then.
        if (!builtUI) TryBuildUI();
    }

    public void Toggle()
    {
        if (visible) Hide(); else Show();
    }

    public void Show()
    {
        // Show may be called before Update has built the UI, so it tries to build first and
        // silently does nothing if no panel is ready.
        if (!builtUI) TryBuildUI();
        if (window == null) return;
        visible = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // Re-applies the current slider values so the baker fields match what the window shows
        // each time it opens.
        PushSlidersToBaker();
    }

    public void Hide()
    {
        visible = false;
        if (window != null) window.style.display = DisplayStyle.None;
    }

    public bool IsVisible()
    {
        return visible;
    }

    // ---------------- UI building ----------------

    private void TryBuildUI()
    {
        if (uiDocument == null)
        {
            // The true argument also finds a UIDocument on an inactive object.
            uiDocument = FindObjectOfType<UIDocument>(true);
        }
        if (uiDocument == null) return;

        var root = uiDocument.rootVisualElement;
        // A root without a panel is not attached yet; returning leaves builtUI false so Update
        // retries.
        if (root == null || root.panel == null) return;

        // Prefers an element named "app" as the parent and falls back to the document root.
        VisualElement host = root.Q("app") ?? root;
        BuildWindow(host);
        builtUI = true;
    }

    private void BuildWindow(VisualElement host)
    {
        window = new VisualElement();
        window.name = "ao-bake-region-window";
        // The window and the hole ignore picking, so only the title bar, controls and grip receive
        // pointer events.
        window.pickingMode = PickingMode.Ignore;
        var ws = window.style;
        ws.position = Position.Absolute;
        // Centres horizontally and sits at 40% of the spare vertical space, at least 20 px from
        // the edges; for a 1920x1080 screen that is left 750, top 320.
        ws.left = Mathf.Max(20f, (Screen.width - startWidth) * 0.5f);
        ws.top  = Mathf.Max(20f, (Screen.height - startHeight) * 0.4f);
        ws.width = startWidth;
        ws.height = startHeight;
        ws.flexDirection = FlexDirection.Column;
        // Created hidden; Show switches display to Flex.
        ws.display = DisplayStyle.None;

        BuildTitleBar();

        // Body: settings panel on the left and a transparent hole on the right filling the rest.
        body = new VisualElement();
        body.name = "ao-bake-region-body";
        body.pickingMode = PickingMode.Ignore;
        body.style.flexDirection = FlexDirection.Row;
        body.style.flexGrow = 1f;
        window.Add(body);

        BuildControls();
        BuildHole();

        host.Add(window);
    }

    private void BuildTitleBar()
    {
        titleBar = new VisualElement();
        titleBar.name = "ao-bake-region-titlebar";
        var ts = titleBar.style;
        ts.flexDirection = FlexDirection.Row;
        ts.alignItems = Align.Center;
        ts.justifyContent = Justify.SpaceBetween;
        ts.height = titleBarHeight;
        ts.paddingLeft = 8f;
        ts.paddingRight = 4f;
        ts.backgroundColor = new Color(0.09f, 0.09f, 0.10f, 0.98f);
        ts.borderTopLeftRadius = 5f;
        ts.borderTopRightRadius = 5f;

        var titleLabel = new Label("AO BAKE REGION");
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleLabel.style.fontSize = 11f;
        titleLabel.style.color = new Color(0.85f, 0.85f, 0.90f, 1f);

        // Closing only hides the window; its elements and slider values stay for the next Show.
        closeButton = new Button(() => Hide()) { text = "X" };
        closeButton.tooltip = "Close the AO bake region window";
        StyleFlatButton(closeButton, 22f);

        titleBar.Add(titleLabel);
        titleBar.Add(closeButton);
        window.Add(titleBar);

        // Move, down and up are registered on the title bar itself; once the pointer is captured,
        // moves arrive there even outside its bounds.
        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown, TrickleDown.NoTrickleDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove, TrickleDown.NoTrickleDown);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp, TrickleDown.NoTrickleDown);
    }

    private void BuildControls()
    {
        controls = new VisualElement();
        controls.name = "ao-bake-region-controls";
        var cs = controls.style;
        cs.flexDirection = FlexDirection.Column;
        cs.width = settingsWidth;
        cs.flexShrink = 0f;
        cs.paddingLeft = 8f;
        cs.paddingRight = 8f;
        cs.paddingTop = 8f;
        cs.paddingBottom = 8f;
        cs.backgroundColor = new Color(0.11f, 0.11f, 0.13f, 0.98f);
        cs.borderBottomLeftRadius = 5f;

        // Starting value comes from UserPreferences, with the baker's current field (or a constant
        // if there is no baker) passed as the default.
        reachSlider = BuildSliderRow("Reach", 0.02f, 1f, UserPreferences.GetAOReach((aoBaker != null) ? aoBaker.autoRadiusFraction : 0.2f), out reachValue);
        reachSlider.RegisterValueChangedCallback(e => ApplyReach(e.newValue));

        strengthSlider = BuildSliderRow("Strength", 0f, 2f, UserPreferences.GetAOStrength((aoBaker != null) ? aoBaker.occlusionStrength : 1f), out strengthValue);
        strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));

        falloffSlider = BuildSliderRow("Falloff", 0.5f, 4f, UserPreferences.GetAOFalloff((aoBaker != null) ? aoBaker.falloffPower : 1.5f), out falloffValue);
        falloffSlider.RegisterValueChangedCallback(e => ApplyFalloff(e.newValue));

        bakeButton = new Button(() => BakeNow()) { text = "Bake AO in Hole" };
        bakeButton.AddToClassList("tool-btn");
        bakeButton.AddToClassList("tool-btn-accent");
        bakeButton.AddToClassList("accent-soft-bg");
        bakeButton.AddToClassList("accent-fg");
        bakeButton.AddToClassList("accent-border");
        bakeButton.style.marginTop = 8f;
        controls.Add(bakeButton);

        body.Add(controls);

        // Runs the Apply methods once the value labels exist, so the baker, the labels' unit
        // formats and saved preferences all match the starting slider values.
        ApplyReach(reachSlider.value);
        ApplyStrength(strengthSlider.value);
        ApplyFalloff(falloffSlider.value);
    }

    private Slider BuildSliderRow(string label, float low, float high, float value, out Label valueLabel)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Column;
        row.style.marginBottom = 4f;

        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.justifyContent = Justify.SpaceBetween;

        var labelElement = new Label(label);
        labelElement.style.fontSize = 11f;
        labelElement.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        // Provisional text only; ApplyReach/Strength/Falloff replace it right after construction.
        valueLabel = new Label(value.ToString("0.0"));
        valueLabel.style.fontSize = 11f;
        valueLabel.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        header.Add(labelElement);
        header.Add(valueLabel);
        row.Add(header);

        var slider = new Slider(low, high, SliderDirection.Horizontal, 0f);
        // Sets the value without raising a change event, so building the row does not invoke an
        // Apply method.
        slider.SetValueWithoutNotify(value);
        row.Add(slider);

        controls.Add(row);
        return slider;
    }

    private void BuildHole()
    {
        hole = new VisualElement();
        hole.name = "ao-bake-region-hole";
        hole.pickingMode = PickingMode.Ignore;
        var hs = hole.style;
        hs.flexGrow = 1f;
        // A clear background lets the rendered scene show through; only the yellow border marks
        // the bake region.
        hs.backgroundColor = Color.clear;

        Color border = new Color(1f, 0.85f, 0.20f, 0.95f); // bright yellow, clear against most renders
        hs.borderTopWidth = 2f;
        hs.borderBottomWidth = 2f;
        hs.borderLeftWidth = 2f;
        hs.borderRightWidth = 2f;
        hs.borderTopColor = border;
        hs.borderBottomColor = border;
        hs.borderLeftColor = border;
        hs.borderRightColor = border;
        hs.borderBottomRightRadius = 5f;

        // Resize grip in the bottom-right corner.
        grip = new VisualElement();
        grip.name = "ao-bake-region-grip";
        var gs = grip.style;
        // Pinned absolutely to the hole's bottom-right corner; unlike the hole, the grip keeps
        // default picking so it can be dragged.
        gs.position = Position.Absolute;
        gs.right = 0f;
        gs.bottom = 0f;
        gs.width = 18f;
        gs.height = 18f;
        gs.backgroundColor = new Color(border.r, border.g, border.b, 0.9f);
        gs.borderTopLeftRadius = 6f;
        grip.tooltip = "Drag to resize the bake region";

        grip.RegisterCallback<PointerDownEvent>(OnGripPointerDown, TrickleDown.NoTrickleDown);
        grip.RegisterCallback<PointerMoveEvent>(OnGripPointerMove, TrickleDown.NoTrickleDown);
        grip.RegisterCallback<PointerUpEvent>(OnGripPointerUp, TrickleDown.NoTrickleDown);

        hole.Add(grip);
        body.Add(hole);
    }

    private void StyleFlatButton(Button b, float size)
    {
        var s = b.style;
        s.width = size;
        s.height = size;
        s.marginLeft = 0f;
        s.marginRight = 0f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.paddingLeft = 0f;
        s.paddingRight = 0f;
        s.paddingTop = 0f;
        s.paddingBottom = 0f;
        s.backgroundColor = new Color(0f, 0f, 0f, 0f);
        s.borderTopWidth = 0f;
        s.borderBottomWidth = 0f;
        s.borderLeftWidth = 0f;
        s.borderRightWidth = 0f;
        s.color = new Color(0.85f, 0.85f, 0.90f, 1f);
        s.unityFontStyleAndWeight = FontStyle.Bold;
    }

    // ---------------- Settings ----------------

    private void ApplyReach(float v)
    {
        if (aoBaker != null) aoBaker.autoRadiusFraction = v;
        // Reach is shown as a percentage: 0.25 displays as "25%".
        if (reachValue != null) reachValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveAOReach(v);
    }

    private void ApplyStrength(float v)
    {
        if (aoBaker != null) aoBaker.occlusionStrength = v;
        // Strength shows one decimal and a multiplier sign, e.g. 1.5 becomes "1.5x".
        if (strengthValue != null) strengthValue.text = v.ToString("0.0") + "x";
        UserPreferences.SaveAOStrength(v);
    }

    private void ApplyFalloff(float v)
    {
        if (aoBaker != null) aoBaker.falloffPower = v;
        if (falloffValue != null) falloffValue.text = v.ToString("0.0");
        UserPreferences.SaveAOFalloff(v);
    }

    private void PushSlidersToBaker()
    {
        // Null checks allow this to run before the sliders exist; each Apply also saves the value
        // to preferences.
        if (reachSlider != null) ApplyReach(reachSlider.value);
        if (strengthSlider != null) ApplyStrength(strengthSlider.value);
        if (falloffSlider != null) ApplyFalloff(falloffSlider.value);
    }

    // ---------------- Bake ----------------

    private void BakeNow()
    {
        // Checks both this window's flag and the baker's own isBaking, so a bake started elsewhere
        // also blocks this one.
        if (baking || aoBaker == null || layerManager == null) return;
        if (aoBaker.isBaking) return;

        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        // A negative index is treated as no model loaded; the user gets a status message and
        // nothing is baked.
        int layerIndex = aoBaker.EnsureAOLayer();
        if (layerIndex < 0)
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before baking AO.");
            return;
        }

        Rect holeScreen = ComputeHoleScreenRect();
        // Regions under 4 pixels in either direction are rejected; an unbuilt hole yields a zero
        // rect and lands here too.
        if (holeScreen.width < 4f || holeScreen.height < 4f)
        {
            if (statusBar != null) statusBar.SetStatus("Make the bake region bigger first.");
            return;
        }

        // Sliders are pushed again so the bake uses exactly the values on screen.
        PushSlidersToBaker();

        if (bakeProgress == null)
        {
            // Without a dialog, RunBake's own completion branch reports the result and resets the
            // button.
            RunBake(layerIndex, holeScreen, null, null);
            return;
        }

        baking = true;
        SetBakeButton("Baking...", false);
        if (statusBar != null) statusBar.SetStatus("Baking AO in the region...");
        // The dialog's cancel action only asks the baker to stop; the completion callback later
        // tells a cancel from a failure via lastBakeCancelled.
        bakeProgress.Show(
            "Baking Ambient Occlusion (Region)",
            "Casting occlusion rays only through the visible area inside the hole. You can cancel any time.",
            () => aoBaker.RequestCancel());

        RunBake(layerIndex, holeScreen,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            ok =>
            {
                // Success message on ok; otherwise the cancelled flag decides between the cancel
                // message and the nothing-visible message.
                string msg = ok ? "AO baked into the visible region." :
                             aoBaker.lastBakeCancelled ? "Region AO bake cancelled." :
                             "Nothing visible in the hole to bake.";
                bakeProgress.Finish(ok, msg);
                if (statusBar != null) statusBar.SetStatus(msg);
                SetBakeButton("Bake AO in Hole", true);
                baking = false;
            });
    }

    private void RunBake(
        int index,
        Rect holeScreen,
        Action<float, string> onProgress,
        Action<bool> onDone)
    {
        // The baker reports back through this callback; onDone, when given, takes over all
        // completion handling.
        aoBaker.StartBakeAOInRegion(
            index, holeScreen, viewCamera,
            onProgress,
            ok =>
            {
                if (onDone != null) onDone(ok);
                else
                {
                    string msg = ok ? "AO baked into the visible region." :
                                 aoBaker.lastBakeCancelled ? "Region AO bake cancelled." :
                                 "Nothing visible in the hole to bake.";
                    if (statusBar != null) statusBar.SetStatus(msg);
                    SetBakeButton("Bake AO in Hole", true);
                    baking = false;
                }
            });
    }

    private void SetBakeButton(string text, bool enabled)
    {
        // Called from bake completion, which may run when the UI has not been built.
        if (bakeButton == null) return;
        bakeButton.text = text;
        bakeButton.SetEnabled(enabled);
    }

    /// <summary>
    /// Map the UI Toolkit hole rect (top-left, pixel space, +Y down) into a
    /// Unity screen rect (bottom-left, pixel space, +Y up).
    /// </summary>
    private Rect ComputeHoleScreenRect()
    {
        if (hole == null) return new Rect(0, 0, 0, 0);

        // worldBound is in panel space with Y growing downward from the top.
        Rect bound = hole.worldBound;
        float left = bound.xMin;
        float width = bound.width;
        float height = bound.height;
        // Flips Y so the rect's origin is its bottom edge: on a 1080-high screen, a hole spanning
        // y 200 to 500 gives bottomY 580 with height 300.
        float bottomY = Screen.height - bound.yMax; // bottom in bottom-left pixel space
        return new Rect(left, bottomY, width, height);
    }

    // ---------------- Title bar drag ----------------

    private void OnTitlePointerDown(PointerDownEvent evt)
    {
        // Only the primary button starts a move.
        if (evt.button != 0 || window == null) return;
        moving = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        // Records the window's top-left at press so each move sets an absolute position rather
        // than adding up per-event deltas.
        dragStartLeftTop = new Vector2(r.xMin, r.yMin);
        PointerCaptureHelper.CapturePointer(titleBar, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnTitlePointerMove(PointerMoveEvent evt)
    {
        if (!moving) return;
        if (!PointerCaptureHelper.HasPointerCapture(titleBar, evt.pointerId)) return;

        // Offset is measured from the press point, so dropped or merged move events do not cause
        // drift.
        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        window.style.left = dragStartLeftTop.x + delta.x;
        window.style.top = dragStartLeftTop.y + delta.y;
        evt.StopPropagation();
    }

    private void OnTitlePointerUp(PointerUpEvent evt)
    {
        if (!moving) return;
        moving = false;
        // Releases capture only when this element still holds it, then ends the move.
        if (PointerCaptureHelper.HasPointerCapture(titleBar, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(titleBar, evt.pointerId);
        }
        evt.StopPropagation();
    }

    // ---------------- Resize grip ----------------

    private void OnGripPointerDown(PointerDownEvent evt)
    {
        // Only the primary button starts a resize.
        if (evt.button != 0 || window == null) return;
        resizing = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect r = window.worldBound;
        // Only width and height change on resize; the top-left stays fixed, so the grip follows
        // the pointer.
        dragStartSize = new Vector2(r.width, r.height);
        PointerCaptureHelper.CapturePointer(grip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripPointerMove(PointerMoveEvent evt)
    {
        if (!resizing) return;
        if (!PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId)) return;

        Vector2 delta = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        // Clamped to the minimums: from 420 wide, dragging 200 px left gives 220, which becomes
        // 260.
        window.style.width = Mathf.Max(minWidth, dragStartSize.x + delta.x);
        window.style.height = Mathf.Max(minHeight, dragStartSize.y + delta.y);
        evt.StopPropagation();
    }

    private void OnGripPointerUp(PointerUpEvent evt)
    {
        if (!resizing) return;
        // Clears the resize flag before releasing capture, so later moves are ignored even if
        // capture was already lost.
        resizing = false;
        if (PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(grip, evt.pointerId);
        }
        evt.StopPropagation();
    }
}
