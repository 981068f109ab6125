/*
 * Builds a floating UI Toolkit window the first time a UIDocument with a live panel can be found,
 * and keeps it hidden until Show is called. The window holds a column of wear sliders and a
 * model-size field, plus a transparent bordered region that fills the rest of the window. Each
 * slider change writes its value into WearMaskBaker, updates the slider's label and saves it
 * through UserPreferences. Show first pulls the saved values back into the sliders, then pushes
 * them to the baker. BakeNow turns the region's panel rectangle into a Y-up screen rectangle and
 * passes it with the view camera to the baker. Title-bar drags move the window and grip drags
 * resize it, and both share the drag-start fields.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Floating "Bake Region" window for the Smart Wear tool. It opens a small movable window that
/// carries a transparent "viewport hole". While it is open the user orbits and zooms the model
/// through that hole. Pressing Bake applies the wear only to the surface visible through the hole.
/// </summary>
public class SmartWearRegionWindow : MonoBehaviour
{
    /// <summary>
    /// Scene references. A bake needs wearBaker and layerManager to be set; the status bar and
    /// progress dialog are skipped wherever they are null.
    /// </summary>
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    /// <summary>
    /// Resolved from the orbit camera's Camera, then from Camera.main. This happens both in
    /// Initialize and again at bake time.
    /// </summary>
    public Camera viewCamera;
    public UIDocument uiDocument;

    /// <summary>
    /// Starting size in panel units. At 1920x1080 the window opens at left = max(20,
    /// (1920-440)*0.5) = 740 and top = max(20, (1080-460)*0.4) = 248.
    /// </summary>
    public float startWidth = 440f;
    public float startHeight = 460f;
    /// <summary>
    /// These limits are applied only while dragging the grip, not to the starting size.
    /// </summary>
    public float minWidth = 280f;
    public float minHeight = 330f;
    public float titleBarHeight = 26f;
    /// <summary>
    /// Fixed width of the settings column. The region flexes into whatever width remains.
    /// </summary>
    public float settingsWidth = 168f;

    /// <summary>
    /// Becomes true only after BuildWindow has run, so Update and Show keep retrying the build
    /// until it succeeds.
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

    private Slider amountSlider;
    private Slider sharpnessSlider;
    private Slider softnessSlider;
    private Slider exposureSlider;
    private Slider cornersSlider;
    private Slider resSlider;
    private Label amountValue;
    private Label sharpnessValue;
    private Label softnessValue;
    private Label exposureValue;
    private Label cornersValue;
    private Label resValue;

    private Label sizeValue;
    private TextField sizeField;
    private Button sizeAutoButton;

    /// <summary>
    /// visible follows the window's display state. baking blocks a second bake until the completion
    /// callback clears it.
    /// </summary>
    private bool visible;
    private bool baking;
    private bool moving;
    private bool resizing;
    /// <summary>
    /// Drag snapshots taken on pointer down. Moves compute absolute positions from these instead of
    /// adding deltas each frame, so the window does not drift.
    /// </summary>
    private Vector2 dragStartPointer;
    private Vector2 dragStartLeftTop;
    private Vector2 dragStartSize;

    /// <summary>
    /// Stores the document and resolves a camera, preferring the orbit camera's own Camera over
    /// Camera.main.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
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

    /// <summary>
    /// Polls every frame because the document's root may have no panel yet on early frames.
    /// </summary>
    private void Update()
    {
        if (!builtUI)
        {
            TryBuildUI();
        }
    }

    public void Toggle()
    {
        if (visible)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// If the build still fails (no document, or no panel yet), Show returns and leaves visible
    /// false.
    /// </summary>
    public void Show()
    {
        if (!builtUI)
        {
            TryBuildUI();
        }

        if (window == null)
        {
            return;
        }

        visible = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        // Pulling first lets values saved since the window was last open reach the sliders before
        // they are pushed into the baker.
        PullSharedSettings();
        PushSlidersToBaker();
    }

    /// <summary>
    /// Only hides the window. A bake that is already running is not touched.
    /// </summary>
    public void Hide()
    {
        visible = false;
        if (window != null)
        {
            window.style.display = DisplayStyle.None;
        }
    }

    public bool IsVisible()
    {
        return visible;
    }

    /// <summary>
    /// The true argument lets the search also find a UIDocument on an inactive object. A root with
    /// no panel is not attached yet, so the build waits.
    /// </summary>
    private void TryBuildUI()
    {
        if (uiDocument == null)
        {
            uiDocument = FindObjectOfType<UIDocument>(true);
        }

        if (uiDocument == null)
        {
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;
        if (root == null || root.panel == null)
        {
            return;
        }

        // Use the app container when present, otherwise the document root.
        VisualElement host = root.Q("app") ?? root;
        // builtUI is set only after the window is fully built and added to the host.
        BuildWindow(host);
        builtUI = true;
    }

    /// <summary>
    /// The window and body ignore picking, so only their children (title bar, controls and grip)
    /// catch pointer events.
    /// </summary>
    private void BuildWindow(VisualElement host)
    {
        window = new VisualElement();
        window.name = "smartwear-bake-region-window";
        window.pickingMode = PickingMode.Ignore;
        IStyle s = window.style;
        s.position = Position.Absolute;
        s.left = Mathf.Max(20f, (Screen.width - startWidth) * 0.5f);
        s.top = Mathf.Max(20f, (Screen.height - startHeight) * 0.4f);
        s.width = startWidth;
        s.height = startHeight;
        s.flexDirection = FlexDirection.Column;
        // Starts hidden; Show switches it to Flex.
        s.display = DisplayStyle.None;

        // The title bar is added before the body, so the column layout places it on top.
        BuildTitleBar();

        body = new VisualElement();
        body.name = "smartwear-bake-region-body";
        body.pickingMode = PickingMode.Ignore;
        body.style.flexDirection = FlexDirection.Row;
        body.style.flexGrow = 1f;
        window.Add(body);

        // Controls are built before the region, so they sit on the left of the row.
        BuildControls();
        BuildHole();
        host.Add(window);
    }

    private void BuildTitleBar()
    {
        titleBar = new VisualElement();
        titleBar.name = "smartwear-bake-region-titlebar";
        titleBar.style.flexDirection = FlexDirection.Row;
        titleBar.style.alignItems = Align.Center;
        titleBar.style.justifyContent = Justify.SpaceBetween;
        titleBar.style.height = titleBarHeight;
        titleBar.style.paddingLeft = 8f;
        titleBar.style.paddingRight = 4f;
        titleBar.style.backgroundColor = new Color(0.09f, 0.09f, 0.1f, 0.98f);
        titleBar.style.borderTopLeftRadius = 5f;
        titleBar.style.borderTopRightRadius = 5f;

        Label title = new Label("SMART WEAR REGION");
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.fontSize = 11f;
        title.style.color = new Color(0.85f, 0.85f, 0.9f, 1f);
        title.pickingMode = PickingMode.Ignore;

        // The close button only hides the window; it does not cancel a bake.
        closeButton = new Button(Hide);
        closeButton.text = "X";
        closeButton.tooltip = "Close the Smart Wear region window";
        StyleFlatButton(closeButton, 22f);

        titleBar.Add(title);
        titleBar.Add(closeButton);
        window.Add(titleBar);

        // Drag handlers sit on the whole title bar, and each one stops propagation once it acts.
        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp);
    }

    private void BuildControls()
    {
        controls = new VisualElement();
        controls.name = "smartwear-bake-region-controls";
        controls.style.flexDirection = FlexDirection.Column;
        controls.style.width = settingsWidth;
        controls.style.flexShrink = 0f;
        controls.style.paddingLeft = 8f;
        controls.style.paddingRight = 8f;
        controls.style.paddingTop = 8f;
        controls.style.paddingBottom = 8f;
        controls.style.backgroundColor = new Color(0.11f, 0.11f, 0.13f, 0.98f);
        controls.style.borderBottomLeftRadius = 5f;

        // Seeds come from the baker's current fields, or from these constants when there is no
        // baker. Each seed is then passed as the default argument to the matching preference
        // getter.
        float seedAmount = wearBaker != null ? wearBaker.amount : 1f;
        float seedSharpness = wearBaker != null ? wearBaker.threshold : 0.35f;
        float seedSoftness = wearBaker != null ? wearBaker.softness : 0.25f;
        float seedExposure = wearBaker != null ? wearBaker.exposureInfluence : 1f;
        float seedCorners = wearBaker != null ? wearBaker.cornerBlobStrength : 0.9f;
        float seedResolution = wearBaker != null ? wearBaker.resolution : 512;

        // BuildSliderRow sets the initial value without notify, so these callbacks fire only on
        // later changes.
        amountSlider = BuildSliderRow("Amount", 0f, 1f, UserPreferences.GetSmartWearAmount(seedAmount), out amountValue);
        amountSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplyAmount(e.newValue));

        sharpnessSlider = BuildSliderRow("Sharpness", 0f, 1f, UserPreferences.GetSmartWearSharpness(seedSharpness), out sharpnessValue);
        sharpnessSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplySharpness(e.newValue));

        softnessSlider = BuildSliderRow("Softness", 0f, 1f, UserPreferences.GetSmartWearSoftness(seedSoftness), out softnessValue);
        softnessSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplySoftness(e.newValue));

        exposureSlider = BuildSliderRow("Exposure", 0f, 1f, UserPreferences.GetSmartWearExposure(seedExposure), out exposureValue);
        exposureSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplyExposure(e.newValue));

        cornersSlider = BuildSliderRow("Corners", 0f, 1f, UserPreferences.GetSmartWearCorners(seedCorners), out cornersValue);
        cornersSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplyCorners(e.newValue));

        // The resolution slider moves continuously from 256 to 1024, and ApplyResolution snaps it
        // to a step.
        resSlider = BuildSliderRow("Res", 256f, 1024f, UserPreferences.GetSmartWearResolution((int)seedResolution), out resValue);
        resSlider.RegisterValueChangedCallback((ChangeEvent<float> e) => ApplyResolution(e.newValue));

        BuildModelSizeRow();

        bakeButton = new Button(BakeNow);
        bakeButton.text = "Bake Wear in Hole";
        bakeButton.AddToClassList("tool-btn");
        bakeButton.AddToClassList("tool-btn-accent");
        bakeButton.AddToClassList("accent-soft-bg");
        bakeButton.AddToClassList("accent-fg");
        bakeButton.AddToClassList("accent-border");
        bakeButton.style.marginTop = 8f;
        controls.Add(bakeButton);

        body.Add(controls);

        // The initial values never fired the callbacks, so they are applied here explicitly. This
        // pushes them into the baker, replaces the "0.00" label text with percent or px text, and
        // saves them again.
        ApplyAmount(amountSlider.value);
        ApplySharpness(sharpnessSlider.value);
        ApplySoftness(softnessSlider.value);
        ApplyExposure(exposureSlider.value);
        ApplyCorners(cornersSlider.value);
        ApplyResolution(resSlider.value);
    }

    /// <summary>
    /// Builds the Model Size header with its status label, a text field for the height and an Auto
    /// button, then appends them to the controls column.
    /// </summary>
    private void BuildModelSizeRow()
    {
        VisualElement header = new VisualElement();
        header.style.flexDirection = FlexDirection.Column;
        header.style.marginBottom = 4f;
        VisualElement headerInner = new VisualElement();
        headerInner.style.flexDirection = FlexDirection.Row;
        headerInner.style.justifyContent = Justify.SpaceBetween;
        headerInner.Add(new Label("Model Size"));
        sizeValue = new Label();
        headerInner.Add(sizeValue);
        header.Add(headerInner);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        sizeField = new TextField();
        sizeField.style.width = 92f;
        sizeField.style.flexShrink = 0f;
        // Auto sends empty text through the same commit path as typed input.
        sizeAutoButton = new Button(() => CommitSize(""));
        sizeAutoButton.text = "Auto";
        sizeAutoButton.style.width = 48f;
        sizeAutoButton.style.flexShrink = 0f;
        row.Add(sizeField);
        row.Add(sizeAutoButton);
        header.Add(row);
        controls.Add(header);

        // Apply the persisted size hint right away so the first bake already uses it.
        float seedHeight = UserPreferences.GetSmartWearModelHeight(0f);
        // The seed height goes straight into the curvature baker's override, with 0 as the
        // getter's default.
        if (wearBaker != null && wearBaker.curvatureBaker != null)
        {
            wearBaker.curvatureBaker.modelHeightOverride = seedHeight;
        }

        // Commits on focus loss and on either Enter key, both reading the field's current text.
        sizeField.RegisterCallback<FocusOutEvent>(evt => CommitSize(sizeField.value));
        sizeField.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                CommitSize(sizeField.value);
            }
        });

        RefreshSize();
    }

    /// <summary>
    /// Needs controls to exist already, because the row is appended to it. The slider is returned
    /// and its value label comes back through the out parameter, so Apply methods can update the
    /// text later.
    /// </summary>
    private Slider BuildSliderRow(string label, float low, float high, float value, out Label valueLabel)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Column;
        row.style.marginBottom = 4f;
        VisualElement header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.justifyContent = Justify.SpaceBetween;
        Label nameLabel = new Label(label);
        nameLabel.style.fontSize = 11f;
        nameLabel.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        valueLabel = new Label(value.ToString("0.00"));
        valueLabel.style.fontSize = 11f;
        valueLabel.style.color = new Color(0.78f, 0.78f, 0.82f, 1f);
        header.Add(nameLabel);
        header.Add(valueLabel);
        row.Add(header);
        Slider slider = new Slider(low, high);
        slider.SetValueWithoutNotify(value);
        row.Add(slider);
        controls.Add(row);
        return slider;
    }

    /// <summary>
    /// The region is transparent and ignores picking, so the window does not catch pointer input
    /// over it. Its flexGrow fills the space beside the controls and below the title bar.
    /// </summary>
    private void BuildHole()
    {
        hole = new VisualElement();
        hole.name = "smartwear-bake-region-hole";
        hole.pickingMode = PickingMode.Ignore;
        hole.style.flexGrow = 1f;
        hole.style.backgroundColor = Color.clear;
        Color holeColor = new Color(1f, 0.85f, 0.2f, 0.95f);
        hole.style.borderTopWidth = 2f;
        hole.style.borderBottomWidth = 2f;
        hole.style.borderLeftWidth = 2f;
        hole.style.borderRightWidth = 2f;
        hole.style.borderTopColor = holeColor;
        hole.style.borderBottomColor = holeColor;
        hole.style.borderLeftColor = holeColor;
        hole.style.borderRightColor = holeColor;
        hole.style.borderBottomRightRadius = 5f;

        // The grip is absolutely positioned in the region's bottom-right corner and, unlike the
        // region, can receive pointer events.
        grip = new VisualElement();
        grip.name = "smartwear-bake-region-grip";
        grip.style.position = Position.Absolute;
        grip.style.right = 0f;
        grip.style.bottom = 0f;
        grip.style.width = 18f;
        grip.style.height = 18f;
        grip.style.backgroundColor = new Color(1f, 0.85f, 0.2f, 0.9f);
        grip.style.borderTopLeftRadius = 6f;
        grip.tooltip = "Drag to resize the bake region";
        grip.RegisterCallback<PointerDownEvent>(OnGripPointerDown);
        grip.RegisterCallback<PointerMoveEvent>(OnGripPointerMove);
        grip.RegisterCallback<PointerUpEvent>(OnGripPointerUp);
        hole.Add(grip);
        body.Add(hole);
    }

    /// <summary>
    /// Turns a button into a borderless, transparent square of the given size with no margins or
    /// padding.
    /// </summary>
    private void StyleFlatButton(Button b, float size)
    {
        IStyle s = b.style;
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
        s.color = new Color(0.85f, 0.85f, 0.9f, 1f);
        s.unityFontStyleAndWeight = FontStyle.Bold;
    }

    /// <summary>
    /// Every Apply method follows the same pattern: set the baker field, update the label, save the
    /// preference. For example, 0.374 shows as RoundToInt(37.4) = "37%".
    /// </summary>
    private void ApplyAmount(float v)
    {
        if (wearBaker != null) wearBaker.amount = v;
        if (amountValue != null) amountValue.text = Mathf.RoundToInt(v * 100f).ToString() + "%";
        UserPreferences.SaveSmartWearAmount(v);
    }

    /// <summary>
    /// Sharpness is stored in the baker's threshold field and labelled with two decimals.
    /// </summary>
    private void ApplySharpness(float v)
    {
        if (wearBaker != null) wearBaker.threshold = v;
        if (sharpnessValue != null) sharpnessValue.text = v.ToString("0.00");
        UserPreferences.SaveSmartWearSharpness(v);
    }

    private void ApplySoftness(float v)
    {
        if (wearBaker != null) wearBaker.softness = v;
        if (softnessValue != null) softnessValue.text = v.ToString("0.00");
        UserPreferences.SaveSmartWearSoftness(v);
    }

    private void ApplyExposure(float v)
    {
        if (wearBaker != null) wearBaker.exposureInfluence = v;
        if (exposureValue != null) exposureValue.text = Mathf.RoundToInt(v * 100f).ToString() + "%";
        UserPreferences.SaveSmartWearExposure(v);
    }

    /// <summary>
    /// Snaps at the midpoints between steps: below 384 gives 256, below 768 gives 512, anything
    /// else gives 1024. So 600 becomes 512 and 800 becomes 1024.
    /// </summary>
    private void ApplyResolution(float v)
    {
        int snapped = v < 384f ? 256 : (v < 768f ? 512 : 1024);
        if (wearBaker != null) wearBaker.resolution = snapped;
        if (resValue != null) resValue.text = snapped.ToString() + "px";
        // The snapped value is written back without notify, so the thumb jumps to the step without
        // calling this method again.
        if (resSlider != null && !Mathf.Approximately(resSlider.value, snapped))
        {
            resSlider.SetValueWithoutNotify(snapped);
        }

        UserPreferences.SaveSmartWearResolution(snapped);
        RefreshSize();
    }

    private void ApplyCorners(float v)
    {
        if (wearBaker != null) wearBaker.cornerBlobStrength = v;
        if (cornersValue != null) cornersValue.text = Mathf.RoundToInt(v * 100f).ToString() + "%";
        UserPreferences.SaveSmartWearCorners(v);
    }

    /// <summary>
    /// The parsed height is saved even when there is no curvature baker. RefreshSize then rewrites
    /// the field from the baker's state, replacing the typed text.
    /// </summary>
    private void CommitSize(string text)
    {
        CurvatureBaker curvature = wearBaker != null ? wearBaker.curvatureBaker : null;
        float height = SmartWearPanel.ParseHeight(text);
        if (curvature != null)
        {
            curvature.modelHeightOverride = height;
        }

        UserPreferences.SaveSmartWearModelHeight(height);
        RefreshSize();
    }

    /// <summary>
    /// Does nothing until both the curvature baker and the size field exist.
    /// </summary>
    private void RefreshSize()
    {
        CurvatureBaker curvature = wearBaker != null ? wearBaker.curvatureBaker : null;
        if (curvature == null || sizeField == null)
        {
            return;
        }

        bool isAuto = curvature.ModelHeightIsAuto();
        bool isUnknown = curvature.ModelHeightIsUnknown();
        if (sizeValue != null)
        {
            // "no model" takes priority over "auto"; anything else counts as a set height.
            sizeValue.text = isUnknown ? "no model" : (isAuto ? "auto" : "set");
        }
        // The invariant culture always uses '.' as the decimal point. A height of 1.75 shows as
        // "1.75" and 2 shows as "2", while auto or unknown leaves the field empty.
        sizeField.SetValueWithoutNotify((isAuto || isUnknown) ? "" :
            curvature.EffectiveModelHeight().ToString("0.#####", CultureInfo.InvariantCulture));
    }

    // Reflect the shared settings into our sliders.
    private void PullSharedSettings()
    {
        // Each getter receives the slider's current value as its default.
        if (amountSlider != null)
            amountSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearAmount(amountSlider.value));
        if (sharpnessSlider != null)
            sharpnessSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearSharpness(sharpnessSlider.value));
        if (softnessSlider != null)
            softnessSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearSoftness(softnessSlider.value));
        if (exposureSlider != null)
            exposureSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearExposure(exposureSlider.value));
        if (cornersSlider != null)
            cornersSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearCorners(cornersSlider.value));
        if (resSlider != null)
            resSlider.SetValueWithoutNotify(UserPreferences.GetSmartWearResolution(Mathf.RoundToInt(resSlider.value)));

        CurvatureBaker curvature = wearBaker != null ? wearBaker.curvatureBaker : null;
        if (curvature != null)
        {
            // The height override is refreshed from preferences too, with its current value as the
            // default.
            curvature.modelHeightOverride = UserPreferences.GetSmartWearModelHeight(curvature.modelHeightOverride);
        }
    }

    /// <summary>
    /// Re-applying each slider also saves it again. RefreshSize runs last, after the resolution
    /// step has already refreshed once.
    /// </summary>
    private void PushSlidersToBaker()
    {
        if (amountSlider != null) ApplyAmount(amountSlider.value);
        if (sharpnessSlider != null) ApplySharpness(sharpnessSlider.value);
        if (softnessSlider != null) ApplySoftness(softnessSlider.value);
        if (exposureSlider != null) ApplyExposure(exposureSlider.value);
        if (cornersSlider != null) ApplyCorners(cornersSlider.value);
        if (resSlider != null) ApplyResolution(resSlider.value);
        RefreshSize();
    }

    private void BakeNow()
    {
        // The local flag blocks double clicks during this window's bake.
        if (baking || wearBaker == null || layerManager == null)
        {
            return;
        }

        // The baker's own flag also covers bakes that were not started by this window.
        if (wearBaker.isBaking)
        {
            return;
        }

        // The camera is resolved again because it may still be null if Initialize ran before a
        // camera existed.
        if (viewCamera == null && orbitCamera != null)
        {
            viewCamera = orbitCamera.GetComponent<Camera>();
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null)
        {
            return;
        }

        if (!layerManager.HasLayers())
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Load a model before baking Smart Wear.");
            }

            return;
        }

        // A region smaller than 4 pixels on either side is rejected. This includes the zero rect
        // returned when there is no region element.
        Rect hole = ComputeHoleScreenRect();
        if (hole.width < 4f || hole.height < 4f)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Make the bake region bigger first.");
            }

            return;
        }

        // Makes sure the baker uses exactly the values the sliders show.
        PushSlidersToBaker();

        if (wearBaker.paintEngine != null)
        {
            // Asks the paint engine to undo its top action when that action carries the
            // region-preview id, before the bake starts.
            wearBaker.paintEngine.UndoIfTopAction("smart-wear-region-preview");
        }

        // The flag and the disabled button stay in place until the completion callback resets
        // them.
        baking = true;
        SetBakeButton("Baking...", false);

        if (statusBar != null)
        {
            statusBar.SetStatus("Baking Smart Wear in the region...");
        }

        if (bakeProgress != null)
        {
            bakeProgress.Show("Baking Smart Wear (Region)", "Laying wear only on the surface visible through the hole. You can cancel any time.", () =>
            {
                // The dialog's cancel action only requests cancellation; completion still arrives
                // through the callback below.
                wearBaker.RequestCancel();
            });
        }

        wearBaker.StartBakeWearInRegion(hole, viewCamera, (progress, detail) =>
        {
            if (bakeProgress != null)
            {
                bakeProgress.SetProgress(progress, detail);
            }
        }, ok =>
        {
            // On success the message reports the bake. On failure, the baker's lastBakeCancelled
            // flag decides between the cancelled message and the empty-region message.
            string result = ok
                ? "Smart Wear baked into the visible region."
                : (wearBaker.lastBakeCancelled ? "Region Smart Wear bake cancelled." : "Nothing visible in the hole to wear.");
            if (bakeProgress != null)
            {
                bakeProgress.Finish(ok, result);
            }

            if (statusBar != null)
            {
                statusBar.SetStatus(result);
            }

            // Resetting here is the only thing that allows BakeNow to run again after a bake.
            SetBakeButton("Bake Wear in Hole", true);
            baking = false;
        });
    }

    private void SetBakeButton(string text, bool enabled)
    {
        if (bakeButton == null)
        {
            return;
        }

        bakeButton.text = text;
        bakeButton.SetEnabled(enabled);
    }

    // Convert the hole's UI Toolkit rect (worldBound, Y-down) into Unity screen Rect (pixels, Y-up).
    private Rect ComputeHoleScreenRect()
    {
        // Returning a zero rect makes BakeNow's size check reject the bake.
        if (hole == null)
        {
            return new Rect(0f, 0f, 0f, 0f);
        }

        Rect wb = hole.worldBound;
        float left = wb.xMin;
        float width = wb.width;
        // The Y-down bottom edge is flipped against Screen.height. With a 1080-pixel screen and
        // the region spanning y 200 to 500, bottom is 580 and height is 300.
        float bottom = Screen.height - wb.yMax;
        float height = wb.height;
        return new Rect(left, bottom, width, height);
    }

    /// <summary>
    /// Only the primary button starts a move. Capturing the pointer keeps move events arriving even
    /// after the pointer leaves the title bar.
    /// </summary>
    private void OnTitlePointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0 || window == null)
        {
            return;
        }

        moving = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect wb = window.worldBound;
        dragStartLeftTop = new Vector2(wb.xMin, wb.yMin);
        titleBar.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnTitlePointerMove(PointerMoveEvent evt)
    {
        if (!moving || !titleBar.HasPointerCapture(evt.pointerId))
        {
            return;
        }

        // Position is the start corner plus the total pointer delta. A start left of 740 and a
        // pointer moved 30 to the right gives left 770.
        Vector2 deltaP = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        window.style.left = dragStartLeftTop.x + deltaP.x;
        window.style.top = dragStartLeftTop.y + deltaP.y;
        evt.StopPropagation();
    }

    /// <summary>
    /// Clears the move state and releases the capture only if the title bar still holds it.
    /// </summary>
    private void OnTitlePointerUp(PointerUpEvent evt)
    {
        if (!moving)
        {
            return;
        }

        moving = false;
        if (titleBar.HasPointerCapture(evt.pointerId))
        {
            titleBar.ReleasePointer(evt.pointerId);
        }

        evt.StopPropagation();
    }

    /// <summary>
    /// Records the whole window's size. The region grows with the window because it flexes into the
    /// free space.
    /// </summary>
    private void OnGripPointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0 || window == null)
        {
            return;
        }

        resizing = true;
        dragStartPointer = new Vector2(evt.position.x, evt.position.y);
        Rect wb = window.worldBound;
        dragStartSize = new Vector2(wb.width, wb.height);
        grip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripPointerMove(PointerMoveEvent evt)
    {
        if (!resizing || !grip.HasPointerCapture(evt.pointerId))
        {
            return;
        }

        Vector2 deltaP = new Vector2(evt.position.x, evt.position.y) - dragStartPointer;
        // Width 440 dragged 200 to the left gives 240, which is clamped to minWidth 280.
        window.style.width = Mathf.Max(minWidth, dragStartSize.x + deltaP.x);
        window.style.height = Mathf.Max(minHeight, dragStartSize.y + deltaP.y);
        evt.StopPropagation();
    }

    /// <summary>
    /// Ends the resize and releases the grip's pointer capture if it is still held.
    /// </summary>
    private void OnGripPointerUp(PointerUpEvent evt)
    {
        if (!resizing)
        {
            return;
        }

        resizing = false;
        if (grip.HasPointerCapture(evt.pointerId))
        {
            grip.ReleasePointer(evt.pointerId);
        }

        evt.StopPropagation();
    }
}
