using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// BrushSettingsPanel — wires the Brush Shape sliders.
/// </summary>
public class BrushSettingsPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public DecalSettings decalSettings;
    public LayerManager layerManager;
    public UIThemeController theme;
    public StampsPanel stampsPanel;
    public DecalBrushController decalBrush;
    public OrbitCamera orbitCamera;
    public EyedropperController eyedropper;
    // Scroll-to-resize retargets the VIEWPORT brush-size sliders.
    public ViewportBrushSliders viewportSliders;

    private UIDocument uiDocument;
    private Slider sizeSlider, hardnessSlider, opacitySlider, wrappingSlider;
    private Slider rotationSlider, rotJitterSlider;
    private Label sizeValue, hardnessValue, opacityValue, wrappingValue;
    private Label rotationValue, rotJitterValue;
    /// <summary>Stick-to-Surface On/Off control (replaces the old Stick to Surface toggle).</summary>
    private SegmentedControl stickSurfaceSeg;
    private SegmentedControl followSeg;
    private SegmentedControl orientSeg;
    private SegmentedControl tilingSeg;
    private SegmentedControl randomOffsetSeg;
    private VisualElement tileSizeRow;
    private VisualElement randomOffsetRow;
    private Slider tileSizeSlider;
    private Label tileSizeValue;
    private Button tileSizeFitButton;
    private const string FollowOn = "on";
    private const string FollowOff = "off";
    private const string StickWrap = "wrap";
    private const string StickSmooth = "smooth";
    private const string OrientScreen = "screen";
    private const string OrientNormal = "normal";
    private const string TilingOn = "on";
    private const string TilingOff = "off";
    private const string RandomOffsetOn = "on";
    private const string RandomOffsetOff = "off";

    /// <summary>
    /// Set-up order matters. The Fit button and the tile range are prepared before the preferences
    /// load, so a saved tile size is clamped against a range already widened to the model's fit
    /// size. Slider values are set without notifying before the callbacks are registered, so
    /// start-up does not write the loaded values straight back to preferences.
    /// </summary>
    public void Initialize(UIDocument doc, PaintEngine engine, DecalSettings settings)
    {
        paintEngine = engine;
        decalSettings = settings;
        uiDocument = doc;
        var root = doc.rootVisualElement;

        sizeSlider = root.Q<Slider>("size-slider");
        hardnessSlider = root.Q<Slider>("hardness-slider");
        opacitySlider = root.Q<Slider>("opacity-slider");
        wrappingSlider = root.Q<Slider>("wrapping-slider");
        rotationSlider = root.Q<Slider>("rotation-slider");
        rotJitterSlider = root.Q<Slider>("rotjitter-slider");
        sizeValue = root.Q<Label>("size-value");
        hardnessValue = root.Q<Label>("hardness-value");
        opacityValue = root.Q<Label>("opacity-value");
        wrappingValue = root.Q<Label>("wrapping-value");
        rotationValue = root.Q<Label>("rotation-value");
        rotJitterValue = root.Q<Label>("rotjitter-value");

        // Both lookups include inactive objects, so a theme or decal brush on a disabled object is
        // still found.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        if (decalBrush == null)
        {
            decalBrush = Object.FindObjectOfType<DecalBrushController>(true);
        }

        if (decalBrush != null)
        {
            // Stick to Surface is UI-bound from prefs.
            decalBrush.stickToSurface = UserPreferences.GetBrushStickToSurface(decalBrush.stickToSurface);
        }

        tileSizeRow = root.Q("tilesize-row");
        tileSizeSlider = root.Q<Slider>("tilesize-slider");
        tileSizeValue = root.Q<Label>("tilesize-value");
        tileSizeFitButton = root.Q<Button>("tilesize-fit");
        randomOffsetRow = root.Q("randomoffset-row");

        WireFitButton();
        // This runs before LoadFromPreferences, so the fit size widens the slider before the saved
        // tile size is clamped against it.
        RefreshTileSizeRange();

        LoadFromPreferences();
        // This runs again after the preferences load, because the bounds-anchor flag is only
        // restored there.
        RefreshFitButtonState();
        PushToEngine();
        // The values are pushed without notification, so no callback fires and nothing is saved
        // again during start-up.
        InitSliderValues();
        // The callbacks are registered after InitSliderValues, so its silent updates never reach
        // them.
        WireSliders();
        BuildStickToSurfaceSegmented(root);
        BuildFollowSegmented(root);
        BuildOrientationSegmented(root);
        BuildTilingSegmented(root);
        BuildRandomOffsetSegmented(root);
        // Applies the restored tiling state to the Tile Size and Random Offset rows.
        UpdateTileSizeVisibility();
    }

    /// <summary>
    /// Brush-size scroll — scroll on the viewport resizes the brush while a stroke is
    /// in progress. Rotation is Ctrl+scroll.
    ///
    /// Skipped when:
    ///   - no device, no vertical scroll
    ///   - RMB held (RMB+scroll = camera zoom)
    ///   - screen-spin modifier held
    ///   - Ctrl held (Ctrl+scroll = brush rotation — owned by BrushRotateScroll)
    ///   - zoom or input is blocked, or the lighting scroll mode owns the wheel
    ///   - over UI panels
    ///
    /// Wheel scrolled up (scroll.y > 0) grows the brush; scrolled down shrinks it.
    /// </summary>
    public float scrollResizeStep = 0.1f;

    // ── Unified scroll behaviour contract ──
    //   No modifier        → brush size
    //   Ctrl               → brush rotation          (BrushRotateScroll)
    //   Shift              → camera pan               (OrbitCamera S/H)
    // Ctrl wins when Ctrl+Shift are both held.

    void Update()
    {
        // The checks run from cheapest to costliest, and the pointer hit-tests come last. Every
        // early return leaves the brush size unchanged for this frame.
        if (!PointerInput.HasDevice()) return;
        float scrollY = PointerInput.ScrollY();
        // This dead zone ignores tiny residual wheel values so they do not cause a resize.
        if (Mathf.Abs(scrollY) < 0.001f) return;
        if (PointerInput.IsRightPressed()) return;              // RMB-zoom wins
        if (ScreenSpinController.SpinModifierHeld()) return;    // Ctrl+Shift+scroll = screen spin
        if (BrushRotateScroll.RotateModifierHeld()) return;     // Ctrl+scroll rotates brush
        // Nav modifier = Shift. Shift+scroll is camera pan — must NOT resize the brush.
        bool navModifier = PointerInput.NavModifierHeld();

        Vector2 pos = PointerInput.Position();
        // With no orbit camera, plain scroll counts as zoom, so scrolling over empty space does
        // not resize.
        bool zoomAllowed = orbitCamera == null || orbitCamera.plainScrollZooms;
        bool rotationLocked = orbitCamera != null && orbitCamera.rotationLocked;
        bool overArea = orbitCamera != null && orbitCamera.IsInMagicArea(pos);
        // Hovering the model, the brush size still applies.
        bool overModel = !overArea && orbitCamera != null && orbitCamera.IsOverModel(pos);

        bool shouldResize;
        // A locked rotation takes precedence over every other case, so scroll always resizes, even
        // with Shift held or over the magic area.
        if (rotationLocked) shouldResize = true;
        else if (navModifier) shouldResize = false;       // Shift+scroll → pan, leave size alone
        else if (overArea) shouldResize = false;          // over magic area → zoom
        else if (overModel) shouldResize = true;          // over model → brush size
        else shouldResize = !zoomAllowed;                 // empty space → toggle decides

        if (!shouldResize) return;

        // Brush size on scroll requires a stroke in progress, matching the other
        // brush-affecting scroll ops.
        if (paintEngine == null || !paintEngine.isPainting) return;

        if (orbitCamera != null)
        {
            if (orbitCamera.blockZoom || orbitCamera.blockInput) return;
        }
        // UV-lighting forward/back mode owns the scroll — do not also resize
        // the brush while the cursor drives the 3D lighting.
        if (orbitCamera != null && orbitCamera.lightingScrollMode) return;
        if (IsPointerOverUI(PointerInput.Position())) return;

        // The lookup is cached once it succeeds. If none exists, scrolling does nothing.
        if (viewportSliders == null) viewportSliders = Object.FindObjectOfType<ViewportBrushSliders>(true);
        if (viewportSliders == null) return;

        // Scroll moves the VIEWPORT brush-size sliders, not the dock slider, by a fixed
        // step per scroll event. Up (positive) grows the brush.
        float multiplier = scrollY > 0f
            ? (1f + scrollResizeStep)
            : (1f / (1f + scrollResizeStep));      // gentle inverse so down-then-up is ~symmetric
        // With step 0.1, one notch up scales by 1.1 and one notch down by 1/1.1 ≈ 0.909. The two
        // cancel exactly, so up then down returns to the starting size.
        viewportSliders.ScaleBrushSize(multiplier);
    }

    /// <summary>UI Toolkit panel hit-test at the given Unity-Y-up screen position.</summary>
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        // With no document or panel, the pointer is treated as being over the viewport.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // RuntimePanelUtils expects Y-down InputEvent.mousePosition — convert.
        var ydownPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element counts as UI, including a full-screen container if it is pickable.
        return panel.Pick(ydownPos) != null;
    }

    void LoadFromPreferences()
    {
        if (decalSettings == null) return;
        // Each Get call takes the current value as its default, so missing preferences leave the
        // settings unchanged.
        decalSettings.radius = UserPreferences.GetBrushRadius(decalSettings.radius);
        if (sizeSlider != null)
            decalSettings.radius = Mathf.Clamp(decalSettings.radius, sizeSlider.lowValue, sizeSlider.highValue);
        decalSettings.edgeHardness = UserPreferences.GetBrushHardness(decalSettings.edgeHardness);
        decalSettings.opacity = UserPreferences.GetBrushOpacity(decalSettings.opacity);
        decalSettings.wrapping = UserPreferences.GetBrushWrapping(decalSettings.wrapping);
        // angle is not restored from preferences.
        decalSettings.rotationJitter = UserPreferences.GetBrushRotationJitter(decalSettings.rotationJitter);
        if (rotJitterSlider != null)
            decalSettings.rotationJitter = Mathf.Clamp(decalSettings.rotationJitter,
                rotJitterSlider.lowValue, rotJitterSlider.highValue);
        decalSettings.followStroke = UserPreferences.GetBrushFollowStroke(decalSettings.followStroke);
        // Any stored value other than Normal's integer maps to Screen, so an unknown or corrupt
        // value falls back to Screen.
        decalSettings.orientation = UserPreferences.GetBrushOrientation((int)decalSettings.orientation) == (int)OrientationMode.Normal
            ? OrientationMode.Normal : OrientationMode.Screen;
        decalSettings.tiling = UserPreferences.GetBrushTiling(decalSettings.tiling);
        decalSettings.tileSize = UserPreferences.GetBrushTileSize(decalSettings.tileSize);
        if (tileSizeSlider != null)
        {
            // The saved size can exceed the slider's current range. Widen the
            // range to include it FIRST, otherwise the clamp below caps the
            // restored size.
            if (decalSettings.tileSize > tileSizeSlider.highValue)
                tileSizeSlider.highValue = decalSettings.tileSize;
            // Example: the slider runs 0.1–5 and the saved size is 8. The high value becomes 8, so
            // the clamp keeps 8 instead of 5.
            decalSettings.tileSize = Mathf.Clamp(decalSettings.tileSize,
                tileSizeSlider.lowValue, tileSizeSlider.highValue);
        }
        if (layerManager != null)
            layerManager.anchorTilesToModelBounds = UserPreferences.GetBrushTileAnchorToModel(layerManager.anchorTilesToModelBounds);
        decalSettings.randomTileOffset = UserPreferences.GetBrushRandomOffset(decalSettings.randomTileOffset);
    }

    void PushToEngine()
    {
        // Wrapping, rotation and tiling are not pushed here. Only size, hardness and opacity go to
        // the engine.
        if (paintEngine == null || decalSettings == null) return;
        paintEngine.SetBrushSize(decalSettings.radius);
        paintEngine.SetBrushHardness(decalSettings.edgeHardness);
        paintEngine.SetBrushOpacity(decalSettings.opacity);
    }

    void InitSliderValues()
    {
        if (decalSettings == null) return;
        SetSlider(sizeSlider, sizeValue, decalSettings.radius);
        SetSlider(hardnessSlider, hardnessValue, decalSettings.edgeHardness);
        SetSlider(opacitySlider, opacityValue, decalSettings.opacity);
        SetSlider(wrappingSlider, wrappingValue, decalSettings.wrapping);
        SetSlider(tileSizeSlider, tileSizeValue, decalSettings.tileSize);
        // The angle is shown rounded, so 12.6 displays as "13 deg".
        if (rotationSlider != null)
            rotationSlider.SetValueWithoutNotify(decalSettings.angle);
        if (rotationValue != null)
            rotationValue.text = Mathf.RoundToInt(decalSettings.angle) + " deg";
        if (rotJitterSlider != null)
            rotJitterSlider.SetValueWithoutNotify(decalSettings.rotationJitter);
        if (rotJitterValue != null)
            rotJitterValue.text = "+/-" + Mathf.RoundToInt(decalSettings.rotationJitter);
    }

    void SetSlider(Slider slider, Label label, float value)
    {
        if (slider != null) slider.SetValueWithoutNotify(value);
        // The label is fixed to two decimals, so 0.125 shows as "0.13".
        if (label != null) label.text = value.ToString("0.00");
    }

    void WireSliders()
    {
        if (sizeSlider != null)
            sizeSlider.RegisterValueChangedCallback(evt =>
            {
                if (decalSettings != null) decalSettings.radius = evt.newValue;
                // The settings, the engine, the label and the preferences are updated on every
                // drag step, so preferences are written repeatedly while dragging.
                if (paintEngine != null) paintEngine.SetBrushSize(evt.newValue);
                UpdateLabel(sizeValue, evt.newValue);
                UserPreferences.SaveBrushRadius(evt.newValue);
            });

        if (hardnessSlider != null)
            hardnessSlider.RegisterValueChangedCallback(evt =>
            {
                if (decalSettings != null) decalSettings.edgeHardness = evt.newValue;
                if (paintEngine != null) paintEngine.SetBrushHardness(evt.newValue);
                UpdateLabel(hardnessValue, evt.newValue);
                UserPreferences.SaveBrushHardness(evt.newValue);
            });

        if (opacitySlider != null)
            opacitySlider.RegisterValueChangedCallback(evt =>
            {
                if (decalSettings != null) decalSettings.opacity = evt.newValue;
                if (paintEngine != null) paintEngine.SetBrushOpacity(evt.newValue);
                UpdateLabel(opacityValue, evt.newValue);
                UserPreferences.SaveBrushOpacity(evt.newValue);
            });

        if (wrappingSlider != null)
            wrappingSlider.RegisterValueChangedCallback(evt =>
            {
                // Wrapping is only stored in DecalSettings and preferences. The engine receives no
                // wrapping call here.
                if (decalSettings != null) decalSettings.wrapping = evt.newValue;
                UpdateLabel(wrappingValue, evt.newValue);
                UserPreferences.SaveBrushWrapping(evt.newValue);
            });

        if (rotationSlider != null)
            rotationSlider.RegisterValueChangedCallback(evt =>
            {
                // Rotation is not saved. This matches LoadFromPreferences, which does not restore
                // the angle.
                if (decalSettings != null) decalSettings.angle = evt.newValue;
                if (rotationValue != null)
                    rotationValue.text = Mathf.RoundToInt(evt.newValue) + " deg";
            });

        if (rotJitterSlider != null)
            rotJitterSlider.RegisterValueChangedCallback(evt =>
            {
                if (decalSettings != null) decalSettings.rotationJitter = evt.newValue;
                if (rotJitterValue != null)
                    rotJitterValue.text = "+/-" + Mathf.RoundToInt(evt.newValue);
                UserPreferences.SaveBrushRotationJitter(evt.newValue);
            });

        if (tileSizeSlider != null)
            tileSizeSlider.RegisterValueChangedCallback(evt =>
            {
                // Fit and SetTileSizeWorld set this slider's value with notification, so this
                // callback also handles their save and label update.
                if (decalSettings != null) decalSettings.tileSize = evt.newValue;
                UpdateLabel(tileSizeValue, evt.newValue);
                UserPreferences.SaveBrushTileSize(evt.newValue);
            });
    }

    void UpdateLabel(Label label, float value)
    {
        if (label != null) label.text = value.ToString("0.00");
    }

    void BuildStickToSurfaceSegmented(VisualElement root)
    {
        var container = root.Q("stick-surface-seg");
        // Without a decal brush there is nothing to bind, so the control is not built at all.
        if (container == null || decalBrush == null) return;

        bool current = decalBrush.stickToSurface;
        stickSurfaceSeg = new SegmentedControl(theme);
        stickSurfaceSeg.onChange = (value) =>
        {
            // Wrap means stick to the surface. Any other value, including Smooth, turns sticking
            // off.
            bool shouldStick = value == StickWrap;
            if (decalBrush != null) decalBrush.stickToSurface = shouldStick;
            UserPreferences.SaveBrushStickToSurface(shouldStick);
        };
        container.Add(stickSurfaceSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = StickSmooth, label = "Front Projection" },
            new SegmentedControl.Option { value = StickWrap, label = "Poly Normal Projection" }
        }, current ? StickWrap : StickSmooth));
        container.tooltip =
            "Poly Normal Projection: the dab is oriented to the SURFACE NORMAL under " +
            "the cursor, so paint bends around curves onto the face beside it, exactly " +
            "like the hover preview shows (uses the Wrap amount in the brush option bar)." +
            "\nFront Projection: one continuous ribbon with no dab stacking on fast " +
            "strokes, but paint stays inside the cursor and does not wrap.";
    }

    /// <summary>Re-sync the stick-to-surface control from the brush.</summary>
    public void SyncBrushOrientationFromBrush()
    {
        if (stickSurfaceSeg == null || decalBrush == null) return;
        // SetValue is used for re-syncing from outside; whether it raises onChange is decided
        // inside SegmentedControl.
        stickSurfaceSeg.SetValue(decalBrush.stickToSurface ? StickWrap : StickSmooth);
    }

    /// <summary>
    /// Re-sync rotation slider + label from DecalSettings, e.g. after a session
    /// reset, so the first new mark isn't inherited from the prior session.
    /// </summary>
    public void SyncRotationFromSettings()
    {
        if (decalSettings == null) return;
        if (rotationSlider != null)
            rotationSlider.SetValueWithoutNotify(decalSettings.angle);
        if (rotationValue != null)
            rotationValue.text = Mathf.RoundToInt(decalSettings.angle) + " deg";
    }

    void BuildFollowSegmented(VisualElement root)
    {
        var container = root.Q("follow-seg");
        if (container == null) return;
        // A missing DecalSettings shows Off.
        bool current = decalSettings != null && decalSettings.followStroke;
        followSeg = new SegmentedControl(theme);
        followSeg.onChange = (value) =>
        {
            bool shouldFollow = value == FollowOn;
            if (decalSettings != null) decalSettings.followStroke = shouldFollow;
            UserPreferences.SaveBrushFollowStroke(shouldFollow);
            // The stamps panel mirrors the follow-stroke flag, so it is told after the value is
            // saved.
            if (stampsPanel != null) stampsPanel.SyncFollowStrokeFromBrush();
        };
        container.Add(followSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = FollowOn, label = "On" },
            new SegmentedControl.Option { value = FollowOff, label = "Off" }
        }, current ? FollowOn : FollowOff));
    }

    /// <summary>Re-sync the Follow Stroke control from DecalSettings.</summary>
    public void SyncFollowStrokeFromBrush()
    {
        if (followSeg == null || decalSettings == null) return;
        followSeg.SetValue(decalSettings.followStroke ? FollowOn : FollowOff);
    }

    /// <summary>
    /// Texture Orientation Screen / Normal toggle. Screen aligns dabs to
    /// the camera-up axis. Normal aligns dabs to the surface normal under the cursor.
    /// </summary>
    void BuildOrientationSegmented(VisualElement root)
    {
        var container = root.Q("orient-seg");
        if (container == null) return;
        // A missing DecalSettings shows Screen, the same fallback as in the preferences load.
        bool current = decalSettings == null || decalSettings.orientation == OrientationMode.Screen;
        orientSeg = new SegmentedControl(theme);
        orientSeg.onChange = (value) =>
        {
            OrientationMode next = value == OrientNormal ? OrientationMode.Normal : OrientationMode.Screen;
            if (decalSettings != null) decalSettings.orientation = next;
            UserPreferences.SaveBrushOrientation((int)next);
        };
        container.Add(orientSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = OrientScreen, label = "Screen" },
            new SegmentedControl.Option { value = OrientNormal, label = "Normal" }
        }, current ? OrientScreen : OrientNormal));
    }

    /// <summary>Tiling toggle. Showing it also shows the Tile Size and Random Offset rows.</summary>
    void BuildTilingSegmented(VisualElement root)
    {
        var container = root.Q("tiling-seg");
        if (container == null) return;
        bool current = decalSettings != null && decalSettings.tiling;
        tilingSeg = new SegmentedControl(theme);
        tilingSeg.onChange = (value) =>
        {
            bool next = value == TilingOn;
            if (decalSettings != null) decalSettings.tiling = next;
            UserPreferences.SaveBrushTiling(next);
            // Toggling tiling on also re-widens the tile range, through UpdateTileSizeVisibility.
            UpdateTileSizeVisibility();
        };
        container.Add(tilingSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = TilingOn, label = "On" },
            new SegmentedControl.Option { value = TilingOff, label = "Off" }
        }, current ? TilingOn : TilingOff));
    }

    /// <summary>
    /// Programmatic tiling toggle. Returns true if the value actually changed.
    /// </summary>
    public bool SetTilingOn(bool on)
    {
        // With no DecalSettings the previous value counts as false, so SetTilingOn(true) reports a
        // change. The preference is still saved either way.
        bool prev = decalSettings != null && decalSettings.tiling;
        if (decalSettings != null) decalSettings.tiling = on;
        UserPreferences.SaveBrushTiling(on);
        if (tilingSeg != null) tilingSeg.SetValue(on ? TilingOn : TilingOff);
        UpdateTileSizeVisibility();
        return prev != on;
    }

    /// <summary>Random position offset per mark (tileable pattern mode only).</summary>
    void BuildRandomOffsetSegmented(VisualElement root)
    {
        var container = root.Q("randomoffset-seg");
        if (container == null) return;
        bool current = decalSettings != null && decalSettings.randomTileOffset;
        randomOffsetSeg = new SegmentedControl(theme);
        randomOffsetSeg.onChange = (value) =>
        {
            bool next = value == RandomOffsetOn;
            if (decalSettings != null)
            {
                decalSettings.randomTileOffset = next;
                // Turning random offset off also zeroes the stored offset, so later marks are not
                // left shifted by the last random value.
                if (!next) decalSettings.tileOffset = Vector2.zero;
            }
            UserPreferences.SaveBrushRandomOffset(next);
        };
        container.Add(randomOffsetSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = RandomOffsetOn, label = "On" },
            new SegmentedControl.Option { value = RandomOffsetOff, label = "Off" }
        }, current ? RandomOffsetOn : RandomOffsetOff));
    }

    /// <summary>Programmatic random-offset toggle. Returns true if the value actually changed.</summary>
    public bool SetRandomOffsetOn(bool on)
    {
        // This mirrors the segmented callback, including the offset reset, and also updates the
        // control.
        bool prev = decalSettings != null && decalSettings.randomTileOffset;
        if (decalSettings != null)
        {
            decalSettings.randomTileOffset = on;
            if (!on) decalSettings.tileOffset = Vector2.zero;
        }
        UserPreferences.SaveBrushRandomOffset(on);
        if (randomOffsetSeg != null) randomOffsetSeg.SetValue(on ? RandomOffsetOn : RandomOffsetOff);
        return prev != on;
    }

    /// <summary>Tile Size only applies when tiling is on — hide it otherwise.</summary>
    void UpdateTileSizeVisibility()
    {
        bool show = decalSettings != null && decalSettings.tiling;
        if (tileSizeRow != null) tileSizeRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (randomOffsetRow != null) randomOffsetRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

        if (show)
        {
            // The range is refreshed only when the row becomes visible, so the fit size is
            // measured against the current model.
            RefreshTileSizeRange();
        }
    }

    /// <summary>
    /// Widens the Tile Size slider range to fit the loaded model's fit size and the
    /// current tile size (at least 1).
    /// </summary>
    public void RefreshTileSizeRange()
    {
        if (tileSizeSlider == null) return;

        float maxFit = layerManager != null ? layerManager.FitTileSizeForModel() : 0f;
        // The range only ever widens and never shrinks. Example: fit 0.4 and tile size 3 give a
        // target of 3. Fit 0 with tile size 0.5 gives a target of 1.
        float target = Mathf.Max(1f, maxFit);
        if (decalSettings != null) target = Mathf.Max(target, decalSettings.tileSize);

        if (target > tileSizeSlider.highValue)
        {
            tileSizeSlider.highValue = target;
        }

        // The button state is refreshed here too, since this is also called from outside the
        // panel.
        RefreshFitButtonState();
    }

    // ── Size the tiles to the model ──
    // The FIT button toggles the bounds anchor: when off, it sets the tile size to the
    // model's fit size (widening the slider range if needed) and anchors the tile grid
    // to the model's bounds; when on, it goes back to world-anchored tiling and keeps
    // the tile size. It does not touch the tiling toggle.

    /// <summary>
    /// Fit button: fit the tile size to the model and anchor the grid to it, or
    /// release the anchor if it is already on.
    /// </summary>
    void ApplyTileSizeFit()
    {
        // All three are required, so the button does nothing until the layer manager and slider
        // exist.
        if (decalSettings == null || tileSizeSlider == null || layerManager == null) return;

        // Already fitted: go back to world-anchored tiling; the tile size is kept.
        if (layerManager.anchorTilesToModelBounds)
        {
            layerManager.anchorTilesToModelBounds = false;
            UserPreferences.SaveBrushTileAnchorToModel(false);
            RefreshFitButtonState();
            return;
        }

        float maxFit = layerManager.FitTileSizeForModel();
        // A fit size of zero or less means no model, so the anchor and the size are left
        // untouched.
        if (maxFit <= 0f)
        {
            Debug.LogWarning("[BrushSettingsPanel] Fit: no model loaded, nothing to fit to.");
            return;
        }

        // The range must widen first, because the slider clamps its value to highValue and would
        // otherwise cap the fitted size.
        if (maxFit > tileSizeSlider.highValue)
        {
            tileSizeSlider.highValue = maxFit;
        }

        layerManager.anchorTilesToModelBounds = true;
        UserPreferences.SaveBrushTileAnchorToModel(true);
        RefreshFitButtonState();
        // This is set last and with notification, so the slider callback stores the size in
        // DecalSettings, saves it and updates the label.
        tileSizeSlider.value = maxFit;
    }

    // ── Expose stamp tile-size setter for StampsPanel ──

    /// <summary>Sets tile size in world units and returns the applied value.</summary>
    public float SetTileSizeWorld(float worldUnits)
    {
        if (decalSettings == null) return 0f;
        // Without a slider there is no range, so only a small positive floor applies.
        if (tileSizeSlider == null)
        {
            decalSettings.tileSize = Mathf.Max(0.0001f, worldUnits);
            UserPreferences.SaveBrushTileSize(decalSettings.tileSize);
            return decalSettings.tileSize;
        }

        // Values below the slider minimum are raised to it. Values above the maximum widen the
        // range instead of being capped.
        float clamped = Mathf.Max(tileSizeSlider.lowValue, worldUnits);
        if (clamped > tileSizeSlider.highValue) tileSizeSlider.highValue = clamped;
        // This notifies the slider callback, which makes the explicit assignment and save below
        // repeat its work.
        tileSizeSlider.value = clamped;
        decalSettings.tileSize = clamped;
        UserPreferences.SaveBrushTileSize(clamped);
        UpdateLabel(tileSizeValue, clamped);
        // Callers get the value actually applied, which may be higher than the one they asked for.
        return clamped;
    }

    /// <summary>
    /// Highlights the Fit button while the bounds anchor is active and sets its tooltip
    /// to match the state.
    /// </summary>
    void RefreshFitButtonState()
    {
        if (tileSizeFitButton == null) return;

        bool on = layerManager != null && layerManager.anchorTilesToModelBounds;
        if (on)
        {
            tileSizeFitButton.AddToClassList("accent-soft-bg");
            tileSizeFitButton.AddToClassList("accent-fg");
            tileSizeFitButton.AddToClassList("accent-border");
            if (theme != null)
            {
                Color a = theme.GetAccent();
                // The highlight uses the theme accent at 13% alpha for the fill and 45% for the
                // border, with the full accent for the text.
                tileSizeFitButton.style.backgroundColor = new Color(a.r, a.g, a.b, 0.13f);
                tileSizeFitButton.style.color = a;
                theme.SetBorderColor(tileSizeFitButton, new Color(a.r, a.g, a.b, 0.45f));
            }
        }
        else
        {
            tileSizeFitButton.RemoveFromClassList("accent-soft-bg");
            tileSizeFitButton.RemoveFromClassList("accent-fg");
            tileSizeFitButton.RemoveFromClassList("accent-border");
            // StyleKeyword.Null clears the inline overrides, so the stylesheet colours apply again
            // once the accent classes are removed.
            tileSizeFitButton.style.backgroundColor = StyleKeyword.Null;
            tileSizeFitButton.style.color = StyleKeyword.Null;
            tileSizeFitButton.style.borderTopColor = StyleKeyword.Null;
            tileSizeFitButton.style.borderRightColor = StyleKeyword.Null;
            tileSizeFitButton.style.borderBottomColor = StyleKeyword.Null;
            tileSizeFitButton.style.borderLeftColor = StyleKeyword.Null;
        }
        tileSizeFitButton.tooltip = on
            ? "Fitted: the tile grid starts at the model's corner. Click to go back to world-anchored tiling (the tile size is kept)."
            : "Fit: one tile across the whole model, with the tile grid anchored to the model's corner instead of the world origin.";
    }

    void WireFitButton()
    {
        if (tileSizeFitButton == null) return;
        // The handler is added once, at initialisation. Calling WireFitButton again would
        // subscribe it a second time.
        tileSizeFitButton.clicked += ApplyTileSizeFit;
        RefreshFitButtonState();
    }
}
