/*
 * Turns pointer gestures into a screen-pixel polygon and paints the model through it. Each frame
 * Update checks the tool, app and camera state, then routes the pointer by the single mode field:
 * a press starts a shape or grabs a handle, a drag grows or edits it, and the release (or, for
 * polygons, a finishing click or key) commits points into the shared region list. Committing
 * resets the per-region gradient and overlay state and snapshots the camera; Brush then fills and
 * clears at once, Stroke stamps an outline and clears, and Region keeps the shape for FillRegion,
 * which tries mask, gradient, overlay, texture and solid fill in that order. The overlay,
 * titlebar, menu and mode bar are built lazily once the document's panel exists, and all drawing
 * happens in the overlay's generateVisualContent callback after RequestRepaint marks it dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Region fill tool. A closed screen region is drawn as a freehand lasso, a polygon
/// (click to place corners, hold Shift = 45-degree steps, click the first point or
/// right/middle-click to finish), a circle or a rectangle (drag-defined), and is then
/// filled on the model through the viewport camera (LayerManager.FillScreenRegion and
/// its gradient / overlay / texture variants).
///
/// In Region mode the finished shape stays on screen with a corner/edge handle frame and a
/// titlebar (close, options menu, fill); corners/edges resize, the interior or titlebar moves
/// it. Brush mode fills immediately on release; Stroke mode stamps the outline instead.
/// Enter fills, Escape clears.
/// </summary>
public class RegionFillController : MonoBehaviour
{
    /// <summary>
    /// Update runs gestures only while this manager reports the Painting state; in any other state,
    /// or when it is unassigned, the current gesture is dropped every frame.
    /// </summary>
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings settings;
    /// <summary>
    /// Handed unchanged to the solid and gradient fill calls as their opacity argument.
    /// </summary>
    public ModelOpacityController opacity;
    public OrbitCamera orbitCamera;
    /// <summary>Viewport camera the region is drawn and projected through.</summary>
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public PaintMask paintMask;
    public ReferenceImageController referenceController;
    /// <summary>"Create Reference from Region" - turns the active region's masked render into a reference image.</summary>
    public RegionReferenceCapture regionReferenceCapture;
    /// <summary>
    /// Supplies the angle cutoff cosine for every fill path; when it is unassigned the fills
    /// receive 0 instead.
    /// </summary>
    public BrushAngleCutoff brushAngle;
    public DecalBrushController decalBrush;
    public GradientManager gradientManager;
    /// <summary>Gradient axis angle (radians, screen space).</summary>
    public float gradientAngleRad;
    // Which linear-axis knob is being dragged - 0 = start, 1 = end.
    private int gradientDragKnob;
    /// <summary>Radial gradient center in screen pixels. Until gradientRadialCenterSet is true
    /// the region's bounds center is used instead.</summary>
    public Vector2 gradientRadialCenter;
    /// <summary>
    /// Set by dragging the radial center knob and cleared by CommitNewRegion. While it is true,
    /// moving, resizing, titlebar dragging and duplicating shift gradientRadialCenter along with
    /// the region, so the gradient stays put relative to the shape.
    /// </summary>
    public bool gradientRadialCenterSet;
    /// <summary>Store the titlebar close button and "Save to Library" archive regions into.</summary>
    public LiveRegionsStore liveRegionsStore;
    /// <summary>
    /// Toggled from the options menu. A Live Regions entry records it only as 1 or 0 in its
    /// featherPx field, and RestoreLiveRegion turns any positive value back into true.
    /// </summary>
    public bool featherOn;
    /// <summary>Feather width in screen pixels, resolved at fill time from the brush's screen radius.</summary>
    public float featherPx;
    /// <summary>
    /// Feather width when the brush covers featherBrushRefPx on screen; the width scales linearly
    /// from there. With the defaults 16 and 32, a brush spanning 64 screen pixels gives a 32-pixel
    /// feather, and one spanning 8 pixels gives 4.
    /// </summary>
    public float featherOnPx = 16f;
    /// <summary>Brush screen radius at which the feather width equals featherOnPx; also the
    /// fallback radius when there is no camera or brush settings to measure against.</summary>
    public float featherBrushRefPx = 32f;
    /// <summary>Lower bound for the feather width in screen pixels.</summary>
    public float featherMinPx = 1f;
    /// <summary>
    /// Passed as is to every fill call, while paintThrough is passed negated as the final occlusion
    /// flag of each call.
    /// </summary>
    public bool invertFill;
    public bool paintThrough;
    /// <summary>
    /// Bound two ways to the menu's name field, reset to "Region" by every committed shape, and
    /// replaced by "Region" when it is empty at capture or reference time.
    /// </summary>
    public string regionName = "Region";

    /// <summary>
    /// Per-region overlay snapshot. SnapshotActiveOverlay or RestoreLiveRegion fill it and
    /// CommitNewRegion clears it; while it is set, the preview and the overlay fill use it ahead of
    /// the live reference window.
    /// </summary>
    bool regionHasOverlay;
    Texture2D regionOverlayImage;
    Vector2 regionOverlayCenter;
    Vector2 regionOverlaySize;
    float regionOverlayRotRad;
    float regionOverlayOpacity = 1f;
    bool regionOverlayTiled;
    /// <summary>
    /// Camera snapshot. CaptureCameraNow fills it on every committed shape and from the menu, and
    /// camHasSnapshot gates the Restore menu entry.
    /// </summary>
    bool camHasSnapshot;
    Vector3 camOffset;
    float camDistance;
    float camYaw;
    float camPitch;
    bool camOrtho;
    float camOrthoSize;
    /// <summary>
    /// Linear gradient half-length in screen pixels. A negative value makes GradientEndpoints span
    /// the region's own extent along the axis; a knob drag sets it to the pointer's distance from
    /// the bounds center.
    /// </summary>
    float gradientManualExtentPx = -1f;

    /// <summary>Radial gradient radius in screen pixels. -1 means "not manually sized yet",
    /// in which case the farthest region point from the center is used.</summary>
    public float gradientRadialRadiusPx = -1f;
    /// <summary>
    /// Used only for perspective views; an orthographic snapshot is restored with zero duration.
    /// </summary>
    public float camRestoreDuration = 0.35f;

    /// <summary>
    /// The committed shape in screen pixels, origin bottom-left and y up (ScreenToPanel flips y for
    /// drawing). Every edit, hit test and fill reads this list, and three points are needed before
    /// anything treats it as a region.
    /// </summary>
    readonly List<Vector2> region = new List<Vector2>();
    /// <summary>
    /// Raw lasso samples collected while dragging, at least minPointSpacing apart; they are
    /// downsampled into region on release.
    /// </summary>
    readonly List<Vector2> capture = new List<Vector2>();

    /// <summary>Polygon-tool vertices while Mode.PolyBuilding (screen pixels).</summary>
    readonly List<Vector2> polyBuild = new List<Vector2>();
    /// <summary>Reused scratch buffer for Stroke-mode outlines.</summary>
    readonly List<Vector2> strokeScratch = new List<Vector2>();

    /// <summary>Point cap for downsampled lasso, circle and polygon shapes.</summary>
    const int RunningDownsampleMax = 256;

    /// <summary>
    /// Stroke color of in-progress shapes, and the fallback accent for a finished region when no
    /// theme is found.
    /// </summary>
    public Color regionLineColor = new Color(0f, 1f, 1f, 1f);
    public float lineWidth = 2f;
    /// <summary>
    /// Minimum screen distance between stored lasso samples; a pointer that moved 3 pixels since
    /// the last sample adds nothing with the default of 4.
    /// </summary>
    public float minPointSpacing = 4f;
    /// <summary>
    /// Half the side of each square frame handle in panel units, so the default draws 12-unit
    /// squares.
    /// </summary>
    public float handleSize = 6f;
    /// <summary>
    /// Screen-pixel radius used by every hit test: frame corners and edges, the radial center and
    /// radius knobs, and the two linear axis knobs.
    /// </summary>
    public float handleGrabRadius = 12f;
    /// <summary>Stroke mode stamp density along the stroked path.</summary>
    public float strokeDensity = 1f;
    /// <summary>Circle region facet count.</summary>
    public int circleSegments = 48;

    /// <summary>Polygon tool: a click within this many pixels of polyBuild's first point
    /// closes and finishes the shape.</summary>
    public float closePointPx = 12f;
    /// <summary>Copy of the region taken when a resize drag starts.</summary>
    readonly List<Vector2> resizeSnapshot = new List<Vector2>();
    /// <summary>
    /// Radial center and radius as they were when the resize began, so ApplyResize maps from fixed
    /// originals and repeated drag frames cannot drift.
    /// </summary>
    Vector2 resizeRadialCenterOrig;
    float resizeRadialRadiusOrig;
    /// <summary>
    /// Fill color of the Brush-mode preview while the paint mask is in edit mode.
    /// </summary>
    public Color tapePreviewColor = new Color(0.15f, 0.5f, 0.95f, 0.55f);
    /// <summary>
    /// Scratch buffers for the Brush preview: the shape in screen pixels, the same points in panel
    /// units, and the triangle indices of the textured preview mesh.
    /// </summary>
    readonly List<Vector2> previewShape = new List<Vector2>();
    readonly List<Vector2> previewPanel = new List<Vector2>();
    readonly List<int> previewTris = new List<int>();
    /// <summary>Circle outline facets only for the live drag preview; committed region uses circleSegments.</summary>
    public int previewCircleSegments = 32;
    /// <summary>Fallback tile footprint in screen pixels when the focus distance can't be resolved.</summary>
    public float previewFallbackTilePx = 64f;
    /// <summary>Cap on the lasso preview's vertex count.</summary>
    public int previewMaxPoints = 72;
    /// <summary>
    /// Line width of the bounding frame drawn around a finished region.
    /// </summary>
    public float edgeThickness = 6f;

    /// <summary>Height in screen pixels of the free-floating region titlebar strip.</summary>
    public float titleBarHeight = 26f;
    /// <summary>True while the player is dragging the titlebar strip to reposition the region.</summary>
    bool titleDragging;
    /// <summary>Screen position the titlebar drag last saw (for the per-frame delta).</summary>
    Vector2 titleDragLast;

    /// <summary>
    /// Anchor press position and current pointer for rectangle and circle drags; a circle's anchor
    /// is its center.
    /// </summary>
    Vector2 shapeStart;
    Vector2 shapeCursor;
    /// <summary>
    /// Rubber-band end point of the polygon being built, already snapped when Shift is held.
    /// </summary>
    Vector2 polyCursor;
    /// <summary>
    /// Set only when a click lands on the first polygon point; in Stroke mode it decides whether
    /// the stamped outline is closed.
    /// </summary>
    bool polyClosedByFirstPoint;
    /// <summary>
    /// Pointer position from the previous move frame, giving the per-frame move delta.
    /// </summary>
    Vector2 lastPointer;
    /// <summary>
    /// Frame zone and region bounds captured by BeginResize; ApplyResize measures every frame
    /// against these originals.
    /// </summary>
    FrameZone resizeZone;
    Bounds2 resizeOrig;

    /// <summary>
    /// Full-screen element that hosts all drawing. It ignores picking, so it neither eats clicks
    /// nor counts as UI for IsPointerOverUI.
    /// </summary>
    VisualElement overlay;
    VisualElement actionBar;
    Button fillButton;
    Button clearButton;

    VisualElement menuPanel;
    Button menuButton;
    Button featherBtn;
    Button invertBtn;
    Button throughBtn;
    Button saveCamBtn;
    Button restoreCamBtn;
    Button dupBtn;
    Button saveLibBtn;
    Button makeRefBtn;
    TextField nameField;
    bool menuOpen;

    VisualElement modeBar;
    Button applyBrushBtn;
    Button applyRegionBtn;
    Button applyStrokeBtn;
    Button modeLassoBtn;
    Button modePolyBtn;
    Button modeCircleBtn;
    Button modeRectBtn;

    /// <summary>
    /// Axis-aligned screen-space box. It has no validity flag: RegionBounds on an empty region
    /// returns min at float.MaxValue and max at float.MinValue.
    /// </summary>
    struct Bounds2
    {
        public Vector2 min;
        public Vector2 max;

        public Vector2 center
        {
            get { return (min + max) * 0.5f; }
        }
    }

    /// <summary>What a finished shape does, chosen with the mode-bar pills.</summary>
    public enum ApplyMode
    {
        /// <summary>Draw and let go - the fill lands right away and nothing stays on screen.</summary>
        Brush,
        /// <summary>The shape stays as a movable, resizable window with a Fill button.</summary>
        Region,
        /// <summary>Draws the shape's outline instead of filling it, stamped along the path.
        /// With Polygon, Enter or right-click ends the line open; clicking the first point
        /// closes the loop.</summary>
        Stroke,
    }

    public enum ShapeMode
    {
        Lasso,
        Polygon,
        Circle,
        Rectangle,
    }

    /// <summary>
    /// Parts of the bounding frame a press can grab. Bottom and Top refer to min.y and max.y in
    /// y-up screen space, so BL is (min.x, min.y).
    /// </summary>
    enum FrameZone
    {
        None,
        Left,
        Right,
        Bottom,
        Top,
        BL,
        BR,
        TR,
        TL,
    }

    /// <summary>
    /// The one gesture in progress. Update reads it to choose between press, drag and release
    /// handling, and HandleRelease returns it to None.
    /// </summary>
    enum Mode
    {
        None,
        Lassoing,
        Moving,
        Resizing,
        GradientRotate,
        RadialCenter,
        RadialRadius,
        RectDrag,
        CircleDrag,
        PolyBuilding,
    }

    // Region shape, apply destination, and current gesture.
    public ShapeMode shapeMode;
    public ApplyMode applyMode;
    Mode mode;

    /// <summary>
    /// Stays false until TryBuildUI finds a UIDocument with a live panel; Update retries each frame
    /// until then and does nothing else.
    /// </summary>
    bool builtUI;

    /// <summary>
    /// Falls back to the main camera and a scene search for the theme, then reads the stored modes
    /// so the mode bar shows the last choices.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        LoadPrefs();
    }

    public void LoadPrefs()
    {
        // Stored ints are clamped into the enum range before the cast: a stored 7 becomes Stroke,
        // a negative value becomes Brush.
        applyMode = (ApplyMode)Mathf.Clamp(UserPreferences.GetRegionApplyMode(0), 0, (int)ApplyMode.Stroke);
        shapeMode = (ShapeMode)Mathf.Clamp(UserPreferences.GetRegionShapeMode(0), 0, (int)ShapeMode.Rectangle);
    }

    /// <summary>
    /// Pushes the flag to the input blocker and the orbit camera (suppressPlainLeftRotate), so a
    /// plain left drag draws shapes instead of rotating the view while the tool is on. Switching
    /// off drops the gesture and the region before the bars refresh.
    /// </summary>
    public void SetActive(bool on)
    {
        regionActive = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.regionFillToolActive = on;
        }
        if (orbitCamera != null)
        {
            orbitCamera.suppressPlainLeftRotate = on;
        }
        if (!on)
        {
            mode = Mode.None;
            ClearRegion();
        }
        UpdateActionBar();
        ApplyModeBarVisibility();
        RequestRepaint();
    }

    /// <summary>
    /// Each early return leaves builtUI false, so Update calls this again next frame until the
    /// document and its panel exist.
    /// </summary>
    void TryBuildUI()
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

        if (paintInputBlocker == null)
        {
            paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true);
        }

        if (orbitCamera == null)
        {
            orbitCamera = FindObjectOfType<OrbitCamera>(true);
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // Children added later draw above earlier ones, so the titlebar and menu sit above the
        // drawing overlay.
        BuildOverlay(root);
        BuildActionBar(root);
        BuildModeBar(root);

        builtUI = true;
        // The mode bar is built hidden; show it now if the tool is already active.
        ApplyModeBarVisibility();
    }

    /// <summary>
    /// Stretched to all four edges of the root, so its panel coordinates match ScreenToPanel
    /// output.
    /// </summary>
    void BuildOverlay(VisualElement root)
    {
        overlay = new VisualElement();
        overlay.name = "region-fill-overlay";
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;
        overlay.style.top = 0f;
        overlay.style.right = 0f;
        overlay.style.bottom = 0f;
        overlay.generateVisualContent += OnGenerateVisualContent;
        root.Add(overlay);
    }

    void BuildActionBar(VisualElement root)
    {
        // Titlebar strip - free-floating above the region's top edge. Drag the blank
        // middle area to move the region.
        actionBar = new VisualElement();
        actionBar.name = "region-fill-titlebar";
        IStyle ab = actionBar.style;
        ab.position = Position.Absolute;
        ab.flexDirection = FlexDirection.Row;
        ab.alignItems = Align.Center;
        ab.justifyContent = Justify.SpaceBetween;
        ab.height = titleBarHeight;
        ab.paddingLeft = 3f;
        ab.paddingRight = 3f;
        ab.backgroundColor = new Color(0.09f, 0.09f, 0.1f, 0.96f);
        ab.borderTopLeftRadius = 4f;
        ab.borderTopRightRadius = 4f;
        ab.display = DisplayStyle.None;

        // The X archives the region into Live Regions before clearing it, so closing keeps a copy
        // whenever a store is assigned.
        clearButton = new Button(ArchiveAndClose) { text = "X" };
        clearButton.tooltip = "Save to Live Regions and close";
        clearButton.AddToClassList("rf-title-btn");
        clearButton.AddToClassList("rf-title-close");

        VisualElement rightGroup = new VisualElement();
        rightGroup.style.flexDirection = FlexDirection.Row;
        rightGroup.style.alignItems = Align.Center;

        menuButton = new Button(ToggleMenu);
        menuButton.tooltip = "More options";
        menuButton.style.marginRight = 4f;
        menuButton.AddToClassList("rf-title-btn");
        BuildDownTriangle(menuButton);

        // The bucket fills without clearing, so in Region mode the same shape can be filled again
        // after editing or after changing the fill settings.
        fillButton = new Button(FillRegion);
        fillButton.tooltip = "Fill the region";
        fillButton.AddToClassList("rf-title-btn");
        fillButton.AddToClassList("rf-title-fill");
        SetButtonIcon(fillButton, "bucket");

        rightGroup.Add(menuButton);
        rightGroup.Add(fillButton);

        actionBar.Add(clearButton);
        actionBar.Add(rightGroup);
        root.Add(actionBar);

        BuildMenu(root);

        // Titlebar drag, plus a root listener that closes the menu on any outside click.
        actionBar.RegisterCallback<PointerDownEvent>(OnTitlebarPointerDown);
        actionBar.RegisterCallback<PointerMoveEvent>(OnTitlebarPointerMove);
        actionBar.RegisterCallback<PointerUpEvent>(OnTitlebarPointerUp);

        // Registered on the root so any press elsewhere in the UI closes an open menu;
        // OnRootPointerDownForMenu ignores presses on the menu and its button.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDownForMenu);
    }

    /// <summary>Puts an icon from Resources/Icons onto a button in place of its text.</summary>
    void SetButtonIcon(Button btn, string iconName)
    {
        // A missing icon still leaves an empty glyph element, so the button shows no text.
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        Texture2D iconTex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (iconTex != null)
        {
            glyph.style.backgroundImage = new StyleBackground(iconTex);
        }
        btn.Add(glyph);
    }

    /// <summary>Draws a small down-pointing triangle onto the menu button.</summary>
    void BuildDownTriangle(Button btn)
    {
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.width = 12f;
        glyph.style.height = 12f;
        // Triangle points are in the glyph's own 12x12 box: a flat top edge from x 2 to 10 at y 4
        // and the tip at (6, 9).
        glyph.generateVisualContent += (MeshGenerationContext ctx) =>
        {
            Painter2D p = ctx.painter2D;
            p.fillColor = new Color(0.82f, 0.82f, 0.86f, 1f);
            p.BeginPath();
            p.MoveTo(new Vector2(2f, 4f));
            p.LineTo(new Vector2(10f, 4f));
            p.LineTo(new Vector2(6f, 9f));
            p.ClosePath();
            p.Fill();
        };
        btn.Add(glyph);
    }

    void OnTitlebarPointerDown(PointerDownEvent evt)
    {
        // evt.target must be the strip itself: presses on the X, menu or fill buttons target those
        // children and are left for their click handlers.
        if (evt.button != 0 || evt.target != actionBar || !HasRegion)
        {
            // Only the blank strip itself is draggable.
            return;
        }
        CloseMenu();
        titleDragging = true;
        // The pointer is read from PointerInput rather than the event, so the delta is in the same
        // y-up screen pixels as the region points.
        titleDragLast = PointerInput.Position();
        // Capture keeps move and up events arriving even after the pointer leaves the strip during
        // a fast drag.
        actionBar.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnTitlebarPointerMove(PointerMoveEvent evt)
    {
        if (!titleDragging || !actionBar.HasPointerCapture(evt.pointerId))
        {
            return;
        }
        Vector2 cur = PointerInput.Position();
        // Moving the pointer 10 pixels right shifts every vertex, and a placed radial center, by
        // (10, 0).
        Vector2 delta = cur - titleDragLast;
        titleDragLast = cur;
        for (int i = 0; i < region.Count; i++)
        {
            region[i] += delta;
        }
        if (gradientRadialCenterSet)
        {
            gradientRadialCenter += delta;
        }
        // The bar is repositioned immediately so it tracks the drag within the same frame.
        PositionActionBar();
        RequestRepaint();
        evt.StopPropagation();
    }

    void OnTitlebarPointerUp(PointerUpEvent evt)
    {
        if (!titleDragging)
        {
            return;
        }
        titleDragging = false;
        if (actionBar.HasPointerCapture(evt.pointerId))
        {
            actionBar.ReleasePointer(evt.pointerId);
        }
        evt.StopPropagation();
    }

    /// <summary>Show or hide the titlebar strip (and keep its position synced) as a
    /// region is created/cleared.</summary>
    void UpdateActionBar()
    {
        if (actionBar == null)
        {
            return;
        }
        // Brush mode never shows the bar. Stroke mode clears the region after stamping, so in
        // practice the bar only appears in Region mode.
        bool show = regionActive && HasRegion && !BrushMode;
        actionBar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show)
        {
            PositionActionBar();
        }
        if (!show)
        {
            CloseMenu();
        }
    }

    /// <summary>Builds the options menu: a panel opened from the menu button, built once and
    /// shown/hidden in place. Toggle rows refresh their On/Off labels via RefreshMenu.</summary>
    void BuildMenu(VisualElement root)
    {
        menuPanel = new VisualElement();
        menuPanel.name = "region-fill-menu";
        IStyle mp = menuPanel.style;
        mp.position = Position.Absolute;
        mp.flexDirection = FlexDirection.Column;
        mp.minWidth = 210f;
        mp.paddingTop = 4f;
        mp.paddingBottom = 4f;
        mp.paddingLeft = 4f;
        mp.paddingRight = 4f;
        mp.backgroundColor = new Color(0.11f, 0.11f, 0.12f, 0.98f);
        mp.borderTopLeftRadius = 4f;
        mp.borderTopRightRadius = 4f;
        mp.borderBottomLeftRadius = 4f;
        mp.borderBottomRightRadius = 4f;
        mp.display = DisplayStyle.None;

        nameField = new TextField("Name");
        nameField.value = regionName;
        // Typing writes straight into regionName; RefreshMenu pushes the value back without
        // notifying.
        nameField.RegisterValueChangedCallback(evt => regionName = evt.newValue);
        menuPanel.Add(nameField);

        featherBtn = BuildMenuButton("Feathered edge: Off", ToggleFeather, false);
        invertBtn = BuildMenuButton("Fill outside: Off", ToggleInvert, false);
        throughBtn = BuildMenuButton("Paint through: Off", TogglePaintThrough, false);
        saveCamBtn = BuildMenuButton("Save Camera Relationship", SaveCameraRelationship, true);
        restoreCamBtn = BuildMenuButton("Restore Camera Relationship", RestoreCameraRelationship, true);
        dupBtn = BuildMenuButton("Duplicate region", DuplicateRegion, true);
        saveLibBtn = BuildMenuButton("Save to Library", SaveToLibrary, true);
        makeRefBtn = BuildMenuButton("Create Reference from Region", MakeReferenceFromRegion, true);

        menuPanel.Add(featherBtn);
        menuPanel.Add(invertBtn);
        menuPanel.Add(throughBtn);
        menuPanel.Add(saveCamBtn);
        menuPanel.Add(restoreCamBtn);
        menuPanel.Add(dupBtn);
        menuPanel.Add(saveLibBtn);
        menuPanel.Add(makeRefBtn);
        root.Add(menuPanel);
        menuPanel.style.display = DisplayStyle.None;
        RefreshMenu();
    }

    /// <summary>Builds one menu row. closesMenu = clicking this entry dismisses the menu
    /// afterward; otherwise the menu stays open and refreshes its labels.</summary>
    Button BuildMenuButton(string label, System.Action action, bool closesMenu)
    {
        // Every row runs its action and then either closes the menu or refreshes the labels, so
        // the toggles show their new On/Off state at once.
        Button b = new Button(() =>
        {
            action();
            if (closesMenu)
            {
                CloseMenu();
            }
            else
            {
                RefreshMenu();
            }
        });
        b.text = label;
        b.style.marginTop = 1f;
        b.style.marginBottom = 1f;
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        return b;
    }

    void ToggleMenu()
    {
        if (menuOpen)
        {
            CloseMenu();
        }
        else
        {
            OpenMenu();
        }
    }

    void OpenMenu()
    {
        // Without a region the menu stays shut, which also keeps the region-only entries
        // unreachable.
        if (menuPanel == null || !HasRegion)
        {
            return;
        }
        RefreshMenu();
        PositionMenu();
        menuPanel.style.display = DisplayStyle.Flex;
        menuPanel.BringToFront();
        menuOpen = true;
    }

    void CloseMenu()
    {
        if (menuPanel != null)
        {
            menuPanel.style.display = DisplayStyle.None;
        }
        menuOpen = false;
    }

    /// <summary>Right-aligns the menu under its own button.</summary>
    void PositionMenu()
    {
        if (menuPanel == null || menuButton == null)
        {
            return;
        }
        Rect bb = menuButton.worldBound;
        // 210 matches the panel's minWidth, so the panel's right edge lines up with the button's.
        // With a button xMax of 150 the left would be -60, and the clamp keeps it at 4.
        menuPanel.style.left = Mathf.Max(4f, bb.xMax - 210f);
        menuPanel.style.top = bb.yMax + 2f;
    }

    void RefreshMenu()
    {
        if (featherBtn != null)
        {
            featherBtn.text = "Feathered edge: " + (featherOn ? "On" : "Off");
        }
        if (invertBtn != null)
        {
            invertBtn.text = "Fill outside: " + (invertFill ? "On" : "Off");
        }
        if (throughBtn != null)
        {
            throughBtn.text = "Paint through: " + (paintThrough ? "On" : "Off");
        }
        if (restoreCamBtn != null)
        {
            // Restore stays disabled until a camera snapshot exists.
            restoreCamBtn.SetEnabled(camHasSnapshot);
        }
        if (makeRefBtn != null)
        {
            // Hidden outright when no RegionReferenceCapture is assigned.
            makeRefBtn.style.display = regionReferenceCapture != null ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // SetValueWithoutNotify avoids firing the value-changed callback that would write
        // regionName again.
        if (nameField != null && nameField.value != regionName)
        {
            nameField.SetValueWithoutNotify(regionName);
        }
    }

    void OnRootPointerDownForMenu(PointerDownEvent evt)
    {
        if (!menuOpen)
        {
            return;
        }
        VisualElement target = evt.target as VisualElement;
        // Contains also covers the button's child glyph, so a press on the menu button leaves
        // closing to ToggleMenu, and presses inside the panel keep it open.
        if (target != null && (target == menuButton || (menuButton != null && menuButton.Contains(target))
            || target == menuPanel || (menuPanel != null && menuPanel.Contains(target))))
        {
            return;
        }
        CloseMenu();
    }

    void ToggleFeather()
    {
        featherOn = !featherOn;
        RequestRepaint();
    }

    /// <summary>Feather width in screen pixels, scaled with the brush's on-screen radius.</summary>
    float ResolveFeatherPx()
    {
        // With feather off the width is 0. Otherwise: a 48-pixel brush radius with featherOnPx 16
        // and ref 32 gives 48 * 0.5 = 24 pixels, never below featherMinPx.
        if (!featherOn)
        {
            return 0f;
        }
        // The reference size is floored at 1 so a zero or negative setting cannot divide by zero.
        float refPx = Mathf.Max(1f, featherBrushRefPx);
        float scale = BrushScreenRadiusPx() * (featherOnPx / refPx);
        return Mathf.Max(featherMinPx, scale);
    }

    /// <summary>
    /// Screen-pixel size of the brush radius, measured at the orbit pivot's depth along the
    /// view direction. Falls back to featherBrushRefPx when there is no camera or brush
    /// settings yet.
    /// </summary>
    float BrushScreenRadiusPx()
    {
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null || settings == null)
        {
            return featherBrushRefPx;
        }

        // The world radius is clamped to 0.0005..5 before it is projected.
        float radiusWorld = Mathf.Clamp(settings.radius, 0.0005f, 5f);

        float dist = 5f;
        Vector3 pivotWorld;
        if (orbitCamera != null && orbitCamera.TryGetPivotWorldPosition(out pivotWorld))
        {
            // Depth is measured along the view direction (a dot product), not as straight
            // distance, matching the plane the sample point is placed on.
            dist = Vector3.Dot(pivotWorld - viewCamera.transform.position, viewCamera.transform.forward);
        }
        // The floor keeps the sample point in front of the near plane, including when the pivot
        // lies behind the camera and the dot product is negative.
        dist = Mathf.Max(dist, Mathf.Max(viewCamera.nearClipPlane, 0.01f) + 0.02f);

        // Projects a point on the view axis and a point one brush radius to its right; their pixel
        // distance is the result, e.g. 40 if they land 40 pixels apart, and never below 1.
        Vector3 samplePoint = viewCamera.transform.position + viewCamera.transform.forward * dist;
        Vector3 screenAC = viewCamera.WorldToScreenPoint(samplePoint);
        Vector3 screenAD = viewCamera.WorldToScreenPoint(samplePoint + viewCamera.transform.right * radiusWorld);
        return Mathf.Max(1f, (new Vector2(screenAC.x, screenAC.y) - new Vector2(screenAD.x, screenAD.y)).magnitude);
    }

    void ToggleInvert()
    {
        invertFill = !invertFill;
        RequestRepaint();
    }

    void TogglePaintThrough()
    {
        paintThrough = !paintThrough;
        RequestRepaint();
    }

    /// <summary>Stores the current orbit view as this region's camera snapshot.</summary>
    void SaveCameraRelationship()
    {
        CaptureCameraNow();
        RefreshMenu();
    }

    void RestoreCameraRelationship()
    {
        if (!camHasSnapshot || orbitCamera == null)
        {
            return;
        }
        // The projection is switched first. An orthographic view then jumps with zero duration and
        // gets its saved ortho size; a perspective view animates over camRestoreDuration.
        orbitCamera.SetProjection(camOrtho);
        if (camOrtho)
        {
            orbitCamera.AnimateToView(camOffset, camDistance, camYaw, camPitch, 0f);
            orbitCamera.SetOrthoSize(camOrthoSize);
        }
        else
        {
            orbitCamera.AnimateToView(camOffset, camDistance, camYaw, camPitch, camRestoreDuration);
        }
    }

    /// <summary>Offsets the region by a small fixed screen amount.</summary>
    void DuplicateRegion()
    {
        if (!HasRegion)
        {
            return;
        }
        // In y-up screen space, (24, -24) moves the shape right and down on screen.
        Vector2 offset = new Vector2(24f, -24f);
        for (int i = 0; i < region.Count; i++)
        {
            region[i] += offset;
        }
        if (gradientRadialCenterSet)
        {
            gradientRadialCenter += offset;
        }
        RequestRepaint();
    }

    void SaveToLibrary()
    {
        if (!HasRegion || liveRegionsStore == null)
        {
            return;
        }
        // Only the snapshot goes into the store; the on-screen region stays editable.
        liveRegionsStore.Add(CaptureLiveRegion());
    }

    /// <summary>Masked reference capture from the current region, handed off to the reference system.</summary>
    public void MakeReferenceFromRegion()
    {
        if (!HasRegion || regionReferenceCapture == null)
        {
            return;
        }
        CloseMenu();
        // The live region list is handed over together with the name, which falls back to "Region"
        // when empty.
        regionReferenceCapture.CaptureRegionToReference(region, RegionReferenceName());
    }

    string RegionReferenceName()
    {
        if (!string.IsNullOrEmpty(regionName))
        {
            return regionName;
        }
        return "Region";
    }

    /// <summary>Titlebar X: archives the region into Live Regions first, then clears it.</summary>
    void ArchiveAndClose()
    {
        // Archiving needs both a region and a store; the region is cleared either way.
        if (HasRegion && liveRegionsStore != null)
        {
            liveRegionsStore.Add(CaptureLiveRegion());
        }

        ClearRegion();
        UpdateActionBar();
        RequestRepaint();
    }

    /// <summary>
    /// Any failure clears camHasSnapshot, which disables the Restore entry and makes archived
    /// regions record no camera.
    /// </summary>
    void CaptureCameraNow()
    {
        if (orbitCamera == null)
        {
            camHasSnapshot = false;
            return;
        }

        Vector3 o;
        float d, y, p;
        if (!orbitCamera.GetViewState(out o, out d, out y, out p))
        {
            camHasSnapshot = false;
            return;
        }

        camOffset = o;
        camDistance = d;
        camYaw = y;
        camPitch = p;
        camOrtho = orbitCamera.orthographic;
        camOrthoSize = orbitCamera.GetOrthoSize();
        camHasSnapshot = true;
    }

    /// <summary>
    /// Snapshots the current region and its settings as plain data. fillType records the
    /// fill kind at capture time: 0 = solid brush color, 1 = gradient, 2 = overlay image.
    /// </summary>
    public LiveRegionData CaptureLiveRegion()
    {
        LiveRegionData data = new LiveRegionData();
        // The capture runs through three kinds in priority order: an active gradient, then the
        // region's own overlay or the live reference window, then the plain brush color.
        data.name = string.IsNullOrEmpty(regionName) ? "Region" : regionName;
        data.shapeMode = (int)shapeMode;
        data.points = new List<Vector2>(region);
        data.hasCamera = camHasSnapshot;
        data.camOffset = camOffset;
        data.camDistance = camDistance;
        data.camYaw = camYaw;
        data.camPitch = camPitch;
        data.camOrtho = camOrtho;
        data.camOrthoSize = camOrthoSize;
        // Only the on/off state is stored here, not a pixel width.
        data.featherPx = featherOn ? 1f : 0f;
        data.invert = invertFill;
        data.paintThrough = paintThrough;

        if (gradientManager != null && gradientManager.gradientOn)
        {
            data.fillType = 1;
            data.gradStart = gradientManager.startColor;
            data.gradEnd = gradientManager.endColor;
            data.gradMode = (gradientManager.fillMode == GradientManager.FillMode.Radial) ? 1 : 0;
            data.gradAngleRad = gradientAngleRad;
            data.gradManualExtentPx = gradientManualExtentPx;
            data.gradRadialCenterSet = gradientRadialCenterSet;
            data.gradRadialCenter = gradientRadialCenter;
            data.gradRadialRadiusPx = gradientRadialRadiusPx;
        }
        else if (regionHasOverlay || (referenceController != null && referenceController.activeOverlayWindow != null))
        {
            data.fillType = 2;
            // With only the live reference window active, a snapshot is taken now; it also sets
            // the controller's own regionHasOverlay, so later fills of this region use the frozen
            // copy.
            if (!regionHasOverlay)
            {
                SnapshotActiveOverlay();
            }
            // If the snapshot fails, the entry keeps fillType 2 without any image data.
            if (regionHasOverlay)
            {
                data.overlayImage = regionOverlayImage;
                data.overlayCenter = regionOverlayCenter;
                data.overlaySize = regionOverlaySize;
                data.overlayRotRad = regionOverlayRotRad;
                data.overlayTiled = regionOverlayTiled;
                data.overlayOpacity = regionOverlayOpacity;
            }
        }
        else
        {
            data.fillType = 0;
            data.solidColor = paintEngine != null ? paintEngine.brushColor : Color.white;
        }

        return data;
    }

    /// <summary>Rebuilds an editable region from a LiveRegionData without filling it. The
    /// recorded fill kind is reinstalled: gradient settings for a gradient entry, the
    /// overlay snapshot for an overlay entry, the brush color for a solid entry.</summary>
    public void RestoreLiveRegion(LiveRegionData d)
    {
        if (d == null)
        {
            return;
        }

        // Null points leave the region empty, so HasRegion is false and the bar stays hidden.
        region.Clear();
        if (d.points != null)
        {
            region.AddRange(d.points);
        }
        // Switching to Region cancels any half-drawn shape, and Region, unlike Brush and Stroke,
        // does not clear the region, so the points just loaded survive; the loaded name and
        // settings are assigned after this call.
        SetApplyMode(ApplyMode.Region);
        shapeMode = (ShapeMode)Mathf.Clamp(d.shapeMode, 0, (int)ShapeMode.Rectangle);
        regionName = d.name;
        featherOn = d.featherPx > 0f;
        invertFill = d.invert;
        paintThrough = d.paintThrough;
        gradientAngleRad = d.gradAngleRad;
        gradientManualExtentPx = d.gradManualExtentPx;
        gradientRadialCenterSet = d.gradRadialCenterSet;
        gradientRadialCenter = d.gradRadialCenter;
        gradientRadialRadiusPx = d.gradRadialRadiusPx;
        camHasSnapshot = d.hasCamera;
        camOffset = d.camOffset;
        camDistance = d.camDistance;
        camYaw = d.camYaw;
        camPitch = d.camPitch;
        camOrtho = d.camOrtho;
        camOrthoSize = d.camOrthoSize;

        // Overlay state is reset before the fill kind is applied, so a gradient or solid entry
        // never inherits a previous region's snapshot.
        regionHasOverlay = false;
        regionOverlayImage = null;
        if (d.fillType == 1 && gradientManager != null)
        {
            gradientManager.SetStartColor(d.gradStart);
            gradientManager.SetEndColor(d.gradEnd);
            // gradMode 1 restores Radial; any other value restores the linear Drag mode.
            gradientManager.SetFillMode(d.gradMode == 1 ? GradientManager.FillMode.Radial : GradientManager.FillMode.Drag);
            gradientManager.SetGradientOn(true);
        }
        else
        {
            // Turn gradient off first - FillRegion's gradient branch outranks the others.
            if (gradientManager != null)
            {
                gradientManager.SetGradientOn(false);
            }
            if (d.fillType == 2 && d.overlayImage != null)
            {
                regionOverlayImage = d.overlayImage;
                regionOverlayCenter = d.overlayCenter;
                regionOverlaySize = d.overlaySize;
                regionOverlayRotRad = d.overlayRotRad;
                regionOverlayTiled = d.overlayTiled;
                regionOverlayOpacity = d.overlayOpacity;
                regionHasOverlay = true;
            }
            else if (d.fillType == 0 && paintEngine != null)
            {
                // Setting the brush color through the tool entry point makes the next solid fill
                // use the archived color.
                paintEngine.SetBrushColorFromTool(d.solidColor);
            }
        }

        // Any drag that was in progress is dropped so it cannot edit the restored shape.
        mode = Mode.None;
        if (d.hasCamera)
        {
            // Region points are screen pixels tied to the view they were drawn in; putting the
            // camera back makes them land on the same part of the model.
            RestoreCameraRelationship();
        }
        UpdateActionBar();
        RefreshModeBar();
        RequestRepaint();
    }

    /// <summary>True while the tool is switched on (see SetActive).</summary>
    public bool regionActive;
    /// <summary>Eyedropper whose right-tap is suppressed while a shape is being drawn.</summary>
    public EyedropperController eyedropper;

    /// <summary>True while any of the four shape-drawing gestures is in progress (lasso drag,
    /// polygon click-chain, circle/rect drag). Moving/resizing is deliberately excluded.</summary>
    public bool ShapeBuildActive
    {
        get
        {
            return mode == Mode.Lassoing || mode == Mode.PolyBuilding
                || mode == Mode.RectDrag || mode == Mode.CircleDrag;
        }
    }

    /// <summary>True while the Brush apply mode is active.</summary>
    public bool BrushMode
    {
        get { return applyMode == ApplyMode.Brush; }
    }

    /// <summary>True while the Stroke apply mode is active - the drawn shape's outline becomes
    /// the paint (see StrokeShape).</summary>
    public bool StrokeMode
    {
        get { return applyMode == ApplyMode.Stroke; }
    }

    /// <summary>True once a closed region of at least three points exists.</summary>
    bool HasRegion
    {
        // Fewer than three points enclose no area, and every region feature checks this.
        get { return region.Count >= 3; }
    }

    /// <summary>Builds the two pill groups (apply mode, shape mode), placed in the central
    /// tool-settings strip when present, otherwise floating at the top of the viewport.</summary>
    void BuildModeBar(VisualElement root)
    {
        // The host is the central tool-settings strip if present, else the viewport overlay, the
        // app element or the root, in that order.
        VisualElement host = root.Q("central-tool-settings");
        bool inCentralStrip = host != null;
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        modeBar = new VisualElement();
        modeBar.name = "region-fill-modes";
        modeBar.pickingMode = PickingMode.Ignore;
        IStyle mb = modeBar.style;
        mb.flexDirection = FlexDirection.Row;
        mb.justifyContent = Justify.Center;
        mb.alignItems = Align.Center;
        // Only the floating fallback is positioned absolutely at the top; inside the strip the bar
        // takes part in normal layout.
        if (!inCentralStrip)
        {
            mb.position = Position.Absolute;
            mb.top = 6f;
            mb.left = 0f;
            mb.right = 0f;
        }

        VisualElement applyPanel = BuildModePanel();
        VisualElement applyPill = BuildModePill();
        applyBrushBtn = BuildModeSeg("Brush", "Draw and let go - the fill lands right away and nothing stays on screen. The preview shows your brush color at its Opacity, with the selected texture inside it.");
        applyRegionBtn = BuildModeSeg("Region", "The shape stays as a movable, resizable window with a Fill button, so you can adjust it and fill more than once.");
        applyStrokeBtn = BuildModeSeg("Stroke", "Draws the shape's outline instead of filling it - the brush is stamped along the path, into whichever channel is selected. With Polygon, click to place corners and press Enter or right-click to end the line open; click the first point to close the loop.");
        applyBrushBtn.clicked += () => SetApplyMode(ApplyMode.Brush);
        applyRegionBtn.clicked += () => SetApplyMode(ApplyMode.Region);
        applyStrokeBtn.clicked += () => SetApplyMode(ApplyMode.Stroke);
        applyPill.Add(applyBrushBtn);
        applyPill.Add(applyRegionBtn);
        applyPill.Add(applyStrokeBtn);
        applyPanel.Add(applyPill);
        applyPanel.style.marginRight = 6f;
        modeBar.Add(applyPanel);

        VisualElement shapePanel = BuildModePanel();
        VisualElement shapePill = BuildModePill();
        modeLassoBtn = BuildModeSeg("Lasso", "Freeform lasso - drag to draw any outline");
        modePolyBtn = BuildModeSeg("Polygon", "Click to place corners (hold Shift = 45-degree steps); click the first point or right/middle-click to finish");
        modeCircleBtn = BuildModeSeg("Circle", "Click the center, drag out the radius");
        modeRectBtn = BuildModeSeg("Rectangle", "Click and drag one corner to the opposite");
        modeLassoBtn.clicked += () => SetShapeMode(ShapeMode.Lasso);
        modePolyBtn.clicked += () => SetShapeMode(ShapeMode.Polygon);
        modeCircleBtn.clicked += () => SetShapeMode(ShapeMode.Circle);
        modeRectBtn.clicked += () => SetShapeMode(ShapeMode.Rectangle);
        shapePill.Add(modeLassoBtn);
        shapePill.Add(modePolyBtn);
        shapePill.Add(modeCircleBtn);
        shapePill.Add(modeRectBtn);
        shapePanel.Add(shapePill);
        modeBar.Add(shapePanel);

        host.Add(modeBar);
        // Built hidden; ApplyModeBarVisibility shows it when the tool is active.
        modeBar.style.display = DisplayStyle.None;
        RefreshModeBar();
    }

    VisualElement BuildModePanel()
    {
        VisualElement panel = new VisualElement();
        IStyle ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.paddingLeft = 2f;
        ps.paddingRight = 2f;
        ps.paddingTop = 5f;
        ps.paddingBottom = 5f;
        ps.height = 48f;
        ps.flexShrink = 0f;
        ps.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        ps.borderTopLeftRadius = 10f;
        ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f;
        ps.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        ps.borderTopWidth = 1f;
        ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f;
        ps.borderRightWidth = 1f;
        ps.borderTopColor = border;
        ps.borderBottomColor = border;
        ps.borderLeftColor = border;
        ps.borderRightColor = border;
        return panel;
    }

    VisualElement BuildModePill()
    {
        VisualElement pill = new VisualElement();
        pill.AddToClassList("segmented");
        pill.style.flexDirection = FlexDirection.Row;
        pill.style.alignItems = Align.Center;
        return pill;
    }

    Button BuildModeSeg(string label, string tooltip)
    {
        // The button gets no handler here; callers attach theirs through clicked.
        Button b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("seg-btn");
        b.style.flexGrow = 0f;
        b.style.flexBasis = StyleKeyword.Auto;
        b.style.minWidth = 54f;
        b.style.paddingLeft = 8f;
        b.style.paddingRight = 8f;
        return b;
    }

    /// <summary>Changes which gesture (lasso / polygon / circle / rectangle) draws a new
    /// region. Safe mid-shape: cancels any half-built polygon/drag cleanly first.</summary>
    public void SetShapeMode(ShapeMode m)
    {
        // Cancelling first keeps a half-built polygon or drag from finishing under the new shape
        // mode.
        CancelInProgressDraw();
        shapeMode = m;
        UserPreferences.SaveRegionShapeMode((int)m);
        RefreshModeBar();
        RequestRepaint();
    }

    /// <summary>Changes what a finished shape means: Region for a movable window, Stroke for an
    /// outline stamp, or Brush for direct paint on the same shape gesture.</summary>
    public void SetApplyMode(ApplyMode m)
    {
        CancelInProgressDraw();
        applyMode = m;
        UserPreferences.SaveRegionApplyMode((int)m);
        // Brush and Stroke keep nothing on screen, so switching to either discards an existing
        // region window.
        if (BrushMode || StrokeMode)
        {
            ClearRegion();
        }
        RefreshModeBar();
        UpdateActionBar();
        RequestRepaint();
    }

    void CancelInProgressDraw()
    {
        // A polygon needs its point list cleared too, so it goes through CancelPolygon. Moving,
        // resizing and gradient drags are left running.
        if (mode == Mode.PolyBuilding)
        {
            CancelPolygon();
        }
        else if (mode == Mode.Lassoing || mode == Mode.RectDrag || mode == Mode.CircleDrag)
        {
            mode = Mode.None;
        }
    }

    void RefreshModeBar()
    {
        SetSegActive(applyBrushBtn, applyMode == ApplyMode.Brush);
        SetSegActive(applyRegionBtn, applyMode == ApplyMode.Region);
        SetSegActive(applyStrokeBtn, applyMode == ApplyMode.Stroke);
        SetSegActive(modeLassoBtn, shapeMode == ShapeMode.Lasso);
        SetSegActive(modePolyBtn, shapeMode == ShapeMode.Polygon);
        SetSegActive(modeCircleBtn, shapeMode == ShapeMode.Circle);
        SetSegActive(modeRectBtn, shapeMode == ShapeMode.Rectangle);
    }

    /// <summary>Shows the mode bar only while the tool is on.</summary>
    void ApplyModeBarVisibility()
    {
        if (modeBar != null)
        {
            modeBar.style.display = regionActive ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>Pill-segment highlight using the live theme accent color.</summary>
    void SetSegActive(Button btn, bool active)
    {
        if (btn == null)
        {
            return;
        }
        // The classes let stylesheets style the active segment; inline colors from the live accent
        // override them, with bold text on light accents for contrast.
        if (active)
        {
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
            if (theme != null)
            {
                Color c = theme.GetAccent();
                btn.style.backgroundColor = c;
                btn.style.color = theme.ContrastText(c);
                theme.SetBorderColor(btn, theme.ContrastEdge(c));
                btn.style.unityFontStyleAndWeight = theme.AccentIsLight(c)
                    ? FontStyle.Bold
                    : FontStyle.Normal;
            }
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            // StyleKeyword.Null removes the inline values, so the stylesheet colors apply again to
            // the inactive segment.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    void PositionActionBar()
    {
        if (actionBar == null || !HasRegion)
        {
            return;
        }
        // Positioning also forces the bar visible; Update calls this every frame while a region
        // exists, so the bar follows moves and resizes.
        if (actionBar.style.display == DisplayStyle.None)
        {
            actionBar.style.display = DisplayStyle.Flex;
        }

        Vector2 bl, br, tr, tl;
        CornersScreen(out bl, out br, out tr, out tl);

        // The screen-space top-left (min.x, max.y) becomes the visual top-left after the y flip.
        Vector2 panelTL = ScreenToPanel(tl);
        Vector2 panelTR = ScreenToPanel(tr);

        // The bar matches the region's width but is never under 60 units, so a 30-unit-wide region
        // still gets a 60-unit bar.
        float barW = Mathf.Max(60f, panelTR.x - panelTL.x);
        // Titlebar sits directly above the region's top edge, spanning its width.
        actionBar.style.left = panelTL.x;
        // Subtracting the bar height makes its bottom edge sit on the region's top edge.
        actionBar.style.top = panelTL.y - titleBarHeight;
        actionBar.style.width = barW;
    }

    /// <summary>
    /// Draw order: the Brush fill preview first, then exactly one in-progress outline, which
    /// returns early so no handles appear, and otherwise the finished region with its frame,
    /// handles and gradient gizmo.
    /// </summary>
    void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        if (!regionActive)
        {
            return;
        }

        Painter2D p = ctx.painter2D;

        // Brush mode - filled preview of the shape being drawn.
        if (BrushMode)
        {
            DrawBrushPreview(ctx);
        }

        // Lasso mid-drag - polyline in progress, no handles yet.
        if (mode == Mode.Lassoing && capture.Count >= 2)
        {
            DrawShapeStroke(p);
            p.BeginPath();
            p.MoveTo(ScreenToPanel(capture[0]));
            for (int i = 1; i < capture.Count; i++)
            {
                p.LineTo(ScreenToPanel(capture[i]));
            }
            p.Stroke();
            return;
        }

        // Rectangle/circle drag in progress - outline of the shape being dragged.
        if (mode == Mode.RectDrag)
        {
            DrawShapeStroke(p);
            float x0r = Mathf.Min(shapeStart.x, shapeCursor.x);
            float x1r = Mathf.Max(shapeStart.x, shapeCursor.x);
            float y0r = Mathf.Min(shapeStart.y, shapeCursor.y);
            float y1r = Mathf.Max(shapeStart.y, shapeCursor.y);
            Vector2 da = ScreenToPanel(new Vector2(x0r, y0r));
            Vector2 db = ScreenToPanel(new Vector2(x1r, y0r));
            Vector2 dc = ScreenToPanel(new Vector2(x1r, y1r));
            Vector2 dd = ScreenToPanel(new Vector2(x0r, y1r));
            p.BeginPath();
            p.MoveTo(da);
            p.LineTo(db);
            p.LineTo(dc);
            p.LineTo(dd);
            p.ClosePath();
            p.Stroke();
            return;
        }
        if (mode == Mode.CircleDrag)
        {
            DrawShapeStroke(p);
            Vector2 ca = ScreenToPanel(shapeStart);
            float r = Vector2.Distance(shapeStart, shapeCursor);
            // The screen radius is converted to panel units by mapping a point r pixels to the
            // right, so the outline matches the shape under panel scaling.
            float paneR = Vector2.Distance(ca, ScreenToPanel(shapeStart + new Vector2(r, 0f)));
            // This outline uses a fixed 48 facets; the filled Brush preview uses
            // previewCircleSegments.
            CirclePath(p, ca, Mathf.Max(1f, paneR), 48);
            p.Stroke();
            return;
        }
        if (mode == Mode.PolyBuilding && polyBuild.Count >= 1)
        {
            DrawShapeStroke(p);
            p.BeginPath();
            p.MoveTo(ScreenToPanel(polyBuild[0]));
            for (int i = 1; i < polyBuild.Count; i++)
            {
                p.LineTo(ScreenToPanel(polyBuild[i]));
            }
            // The last segment runs to the live cursor, showing where the next corner would go.
            p.LineTo(ScreenToPanel(polyCursor));
            p.Stroke();

            // A dot on every placed corner, larger on the first.
            p.fillColor = regionLineColor;
            for (int i = 0; i < polyBuild.Count; i++)
            {
                CircleFill(p, ScreenToPanel(polyBuild[i]), i == 0 ? 5f : 3f);
            }
            return;
        }

        if (!HasRegion)
        {
            return;
        }

        // Finished region: translucent fill and outline in the accent color, then the
        // bounding frame with square handles at each corner and edge midpoint.
        Color liveAccent = theme != null ? theme.GetAccent() : regionLineColor;
        Color fillTint = liveAccent;
        fillTint.a = 0.18f;
        p.fillColor = fillTint;
        p.BeginPath();
        p.MoveTo(ScreenToPanel(region[0]));
        for (int i = 1; i < region.Count; i++)
        {
            p.LineTo(ScreenToPanel(region[i]));
        }
        p.ClosePath();
        p.Fill();

        Color lineColor = liveAccent;
        lineColor.a = 1f;
        p.strokeColor = lineColor;
        p.lineWidth = lineWidth;
        p.lineJoin = LineJoin.Round;
        p.BeginPath();
        p.MoveTo(ScreenToPanel(region[0]));
        for (int i = 1; i < region.Count; i++)
        {
            p.LineTo(ScreenToPanel(region[i]));
        }
        p.ClosePath();
        p.Stroke();

        Vector2 bl, br, tr, tl;
        CornersScreen(out bl, out br, out tr, out tl);

        Vector2 panelBL = ScreenToPanel(bl);
        Vector2 panelBR = ScreenToPanel(br);
        Vector2 panelTR = ScreenToPanel(tr);
        Vector2 panelTL = ScreenToPanel(tl);

        Color accentLine = lineColor;
        accentLine.a = 0.85f;
        p.strokeColor = accentLine;
        p.lineWidth = edgeThickness;
        p.lineJoin = LineJoin.Miter;
        p.lineCap = LineCap.Butt;
        // The frame is the axis-aligned bounding box, not the shape outline, so handles sit where
        // HitFrameZone tests for them.
        p.BeginPath();
        p.MoveTo(panelBL);
        p.LineTo(panelBR);
        p.LineTo(panelTR);
        p.LineTo(panelTL);
        p.ClosePath();
        p.Stroke();

        p.fillColor = lineColor;
        DrawHandle(p, panelBL);
        DrawHandle(p, panelBR);
        DrawHandle(p, panelTR);
        DrawHandle(p, panelTL);
        // Edge midpoints
        DrawHandle(p, (panelBL + panelBR) * 0.5f);
        DrawHandle(p, (panelTL + panelTR) * 0.5f);
        DrawHandle(p, (panelBL + panelTL) * 0.5f);
        DrawHandle(p, (panelBR + panelTR) * 0.5f);

        // The gradient gizmo is drawn last so its knobs stay on top of the handles.
        if (gradientManager != null && gradientManager.gradientOn)
        {
            DrawGradientHandle(p);
        }
    }

    /// <summary>Builds the in-progress shape into previewShape (screen pixels); the lasso is
    /// downsampled to previewMaxPoints. Returns false when there is no closed shape yet.</summary>
    bool BuildPreviewShape()
    {
        // The shape is rebuilt from scratch each repaint from whichever gesture is active.
        previewShape.Clear();

        if (mode == Mode.Lassoing)
        {
            if (capture.Count < 3)
            {
                return false;
            }
            // At least 8 points are kept even if previewMaxPoints is set lower.
            DownsampleInto(capture, previewShape, Mathf.Max(8, previewMaxPoints));
        }
        else if (mode == Mode.RectDrag)
        {
            float x0 = Mathf.Min(shapeStart.x, shapeCursor.x);
            float x1 = Mathf.Max(shapeStart.x, shapeCursor.x);
            float y0 = Mathf.Min(shapeStart.y, shapeCursor.y);
            float y1 = Mathf.Max(shapeStart.y, shapeCursor.y);
            // Rectangles under 2 pixels on either axis show no preview; the commit threshold in
            // BuildRectRegion is 3.
            if (x1 - x0 < 2f || y1 - y0 < 2f)
            {
                return false;
            }
            previewShape.Add(new Vector2(x0, y0));
            previewShape.Add(new Vector2(x1, y0));
            previewShape.Add(new Vector2(x1, y1));
            previewShape.Add(new Vector2(x0, y1));
        }
        else if (mode == Mode.CircleDrag)
        {
            float radius = Vector2.Distance(shapeStart, shapeCursor);
            if (radius < 2f)
            {
                return false;
            }
            // Facets are clamped to 8..64, so a setting of 200 draws 64.
            int segments = Mathf.Clamp(previewCircleSegments, 8, 64);
            for (int i = 0; i < segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                previewShape.Add(new Vector2(
                    shapeStart.x + Mathf.Cos(a) * radius,
                    shapeStart.y + Mathf.Sin(a) * radius));
            }
        }
        else if (mode == Mode.PolyBuilding)
        {
            // Two placed corners plus the cursor make the three points a filled preview needs.
            if (polyBuild.Count < 2)
            {
                return false;
            }
            previewShape.AddRange(polyBuild);
            previewShape.Add(polyCursor);
        }
        else
        {
            return false;
        }

        return previewShape.Count >= 3;
    }

    /// <summary>Brush color with the Brush-mode stroke opacity as alpha.</summary>
    public Color BrushPreviewColor()
    {
        Color c = paintEngine != null ? paintEngine.brushColor : Color.white;
        return new Color(c.r, c.g, c.b, BrushStrokeOpacity());
    }

    /// <summary>Decal opacity in Brush mode; 1 in every other mode.</summary>
    public float BrushStrokeOpacity()
    {
        // Outside Brush mode, and when no settings exist, every caller gets full opacity.
        if (!BrushMode || settings == null)
        {
            return 1f;
        }
        return Mathf.Clamp01(settings.opacity);
    }

    /// <summary>
    /// Preview priority mirrors FillRegion: mask edit, gradient, overlay image, tiled texture,
    /// solid color.
    /// </summary>
    void DrawBrushPreview(MeshGenerationContext ctx)
    {
        if (!BuildPreviewShape())
        {
            return;
        }

        previewPanel.Clear();
        for (int i = 0; i < previewShape.Count; i++)
        {
            previewPanel.Add(ScreenToPanel(previewShape[i]));
        }

        if (paintMask != null && paintMask.maskEditMode)
        {
            DrawSolidPreview(ctx, tapePreviewColor);
            return;
        }

        float strokeOpacity = BrushStrokeOpacity();
        if (gradientManager != null && gradientManager.gradientOn)
        {
            // A gradient is previewed as one flat color halfway between its two ends.
            Color tint = Color.Lerp(gradientManager.startColor, gradientManager.endColor, 0.5f);
            tint.a *= strokeOpacity;
            DrawSolidPreview(ctx, tint);
            return;
        }

        Color c = BrushPreviewColor();
        // A fully transparent brush draws no preview at all.
        if (c.a <= 0.001f)
        {
            return;
        }

        Texture overlayImage;
        Vector2 overlayCenterPx;
        Vector2 overlaySizePx;
        float overlayRotRad;
        bool overlayTiled;
        bool overlayDetail;
        if (TryGetOverlayPreview(out overlayImage, out overlayCenterPx, out overlaySizePx, out overlayRotRad,
            out overlayTiled, out overlayDetail))
        {
            float overlayOpacity = settings != null ? Mathf.Clamp01(settings.opacity) : 1f;
            // Detail mode shows a half-opacity black fill in place of the image.
            if (overlayDetail)
            {
                DrawSolidPreview(ctx, new Color(0f, 0f, 0f, overlayOpacity * 0.5f));
                return;
            }
            Color overlayTint = new Color(1f, 1f, 1f, overlayOpacity);
            // If the textured mesh cannot be built, drawing falls through to the texture or solid
            // preview.
            if (DrawTexturedPreview(ctx, overlayImage, overlayTint, true, overlayCenterPx, overlaySizePx,
                overlayRotRad, overlayTiled))
            {
                return;
            }
        }

        if (UsesTextureFill()
            && DrawTexturedPreview(ctx, settings.patternTexture, c, false, Vector2.zero, Vector2.zero, 0f, true))
        {
            return;
        }

        DrawSolidPreview(ctx, c);
    }

    void DrawSolidPreview(MeshGenerationContext ctx, Color c)
    {
        if (c.a <= 0.001f || previewPanel.Count < 3)
        {
            return;
        }
        Painter2D p = ctx.painter2D;
        p.fillColor = c;
        p.BeginPath();
        p.MoveTo(previewPanel[0]);
        for (int i = 1; i < previewPanel.Count; i++)
        {
            p.LineTo(previewPanel[i]);
        }
        p.ClosePath();
        p.Fill();
    }

    /// <summary>
    /// The region's own snapshot wins over the live window. The window's rotation in degrees is
    /// negated and converted to radians, and detail mode is only read from the live window.
    /// </summary>
    bool TryGetOverlayPreview(out Texture image, out Vector2 centerPx, out Vector2 sizePx, out float rotRad, out bool tiled, out bool detail)
    {
        image = null;
        centerPx = Vector2.zero;
        sizePx = Vector2.zero;
        rotRad = 0f;
        tiled = false;
        detail = false;

        if (regionHasOverlay && regionOverlayImage != null)
        {
            image = regionOverlayImage;
            centerPx = regionOverlayCenter;
            sizePx = regionOverlaySize;
            rotRad = regionOverlayRotRad;
            tiled = regionOverlayTiled;
            return true;
        }

        if (referenceController == null)
        {
            return false;
        }
        ReferenceImageWindow win = referenceController.activeOverlayWindow;
        if (win == null)
        {
            return false;
        }
        Texture2D paint = win.GetPaintTexture();
        if (paint == null)
        {
            return false;
        }
        Vector2 live;
        Vector2 liveSize;
        float liveRotDeg;
        if (!win.GetScreenRect(out live, out liveSize, out liveRotDeg))
        {
            return false;
        }
        image = paint;
        centerPx = live;
        sizePx = liveSize;
        rotRad = -liveRotDeg * Mathf.Deg2Rad;
        tiled = win.tiled;
        detail = win.detailMode;
        return true;
    }

    /// <summary>
    /// Textured preview mesh over the triangulated preview shape. Overlay images are mapped
    /// by their own screen center/size/rotation; patterns tile at the on-screen size of one
    /// tile; otherwise the texture is stretched over the shape's bounds.
    /// </summary>
    bool DrawTexturedPreview(MeshGenerationContext ctx, Texture tex, Color tint, bool overlayMode,
        Vector2 imageCenter, Vector2 imageSize, float imageRotRad, bool tiled)
    {
        if (tex == null)
        {
            return false;
        }

        Texture2D asTex2 = tex as Texture2D;
        // A texture that is not a Texture2D cannot report its wrap mode and is treated as
        // repeating.
        bool textureRepeats = asTex2 == null || asTex2.wrapMode == TextureWrapMode.Repeat;
        bool tilingImage = tiled && textureRepeats;

        int npts = previewPanel.Count;
        // The cap keeps vertex indices well inside the ushort range SetNextIndex takes.
        if (npts < 3 || npts > 16000)
        {
            return false;
        }
        if (!PolygonTriangulator.Triangulate(previewPanel, previewTris))
        {
            return false;
        }

        int triCount = previewTris.Count;
        if (triCount < 3)
        {
            return false;
        }

        // Overlay UVs are computed from image size, so the tile divisor is 1 there.
        float tilePanel = overlayMode ? 1f : PreviewTilePanelUnits();
        Vector2 tileOffset = (!overlayMode && settings != null) ? settings.tileOffset : Vector2.zero;

        // The texture may be placed in an atlas; uvRegion is its sub-rectangle, and only when it
        // covers the whole 0..1 range can UVs beyond 1 wrap, so overlay and pattern mapping need
        // that and otherwise the texture is stretched over the bounds.
        MeshWriteData mwd = ctx.Allocate(npts, triCount, tex);
        Rect uvRegion = mwd.uvRegion;
        bool whole = uvRegion.x <= 0.0001f && uvRegion.y <= 0.0001f
            && uvRegion.width >= 0.9999f && uvRegion.height >= 0.9999f;
        bool overlayFullUv = overlayMode && whole;
        bool patternFullUv = !overlayMode && tilingImage && whole;

        Bounds2 b = ShapeBounds(previewPanel);
        float cO = Mathf.Cos(-imageRotRad);
        float sO = Mathf.Sin(-imageRotRad);
        Vector2 imgScale = new Vector2(Mathf.Max(1f, imageSize.x), Mathf.Max(1f, imageSize.y));

        for (int vi = 0; vi < npts; vi++)
        {
            Vector2 uv;
            if (overlayFullUv)
            {
                // Overlay mapping uses the screen-space points, because the image center is in
                // screen pixels. With no rotation, a point half the image width right of center
                // gets u = 0.5 + 0.5 = 1.
                Vector2 dp = previewShape[vi] - imageCenter;
                uv = new Vector2(dp.x * cO - dp.y * sO, dp.x * sO + dp.y * cO) / imgScale
                    + new Vector2(0.5f, 0.5f);
                uv.y = 1f - uv.y;
                if (!tilingImage)
                {
                    // Without tiling, UVs are clamped, so the area outside the image repeats its
                    // edge pixels.
                    uv = new Vector2(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y));
                }
            }
            else if (patternFullUv)
            {
                // Pattern UVs follow panel position: with a 64-unit tile, x = 128 gives u = 2 plus
                // the tile offset, so the pattern repeats every tile.
                uv = new Vector2(previewPanel[vi].x / tilePanel + tileOffset.x,
                    previewPanel[vi].y / tilePanel + tileOffset.y);
            }
            else
            {
                // The stretch fallback maps the bounds' min corner to 0 and max corner to 1.
                uv = new Vector2(
                    Mathf.InverseLerp(b.min.x, b.max.x, previewPanel[vi].x),
                    Mathf.InverseLerp(b.min.y, b.max.y, previewPanel[vi].y));
            }

            Vertex v = new Vertex();
            v.position = new Vector3(previewPanel[vi].x, previewPanel[vi].y, Vertex.nearZ);
            v.tint = tint;
            // The 0..1 UVs are remapped into the atlas sub-rectangle.
            v.uv = new Vector2(uvRegion.x + uv.x * uvRegion.width,
                uvRegion.y + uv.y * uvRegion.height);
            mwd.SetNextVertex(v);
        }

        for (int ti = 0; ti < triCount; ti++)
        {
            mwd.SetNextIndex((ushort)previewTris[ti]);
        }
        return true;
    }

    float PreviewTilePanelUnits()
    {
        // The world tile size is projected at the orbit focus distance to get its screen size,
        // then converted to panel units. If 0.25 world units project to 80 pixels, one tile is 80
        // screen pixels before scaling.
        float tileWorld = settings != null ? Mathf.Max(0.0001f, settings.tileSize) : 0.25f;
        float fallback = previewFallbackTilePx;

        float focusDist;
        if (viewCamera != null && TryGetFocusDistance(out focusDist))
        {
            Transform t = viewCamera.transform;
            Vector3 samplePoint = t.position + t.forward * focusDist;
            Vector3 scA = viewCamera.WorldToScreenPoint(samplePoint);
            Vector3 scB = viewCamera.WorldToScreenPoint(samplePoint + t.right * tileWorld);
            float screenPx = Vector2.Distance(new Vector2(scA.x, scA.y), new Vector2(scB.x, scB.y));
            if (screenPx > 0.01f)
            {
                fallback = screenPx;
            }
        }

        // The screen size is clamped to 4..4096 pixels before conversion.
        fallback = Mathf.Clamp(fallback, 4f, 4096f);
        Vector2 pA = ScreenToPanel(Vector2.zero);
        Vector2 pB = ScreenToPanel(new Vector2(fallback, 0f));
        float panel = Vector2.Distance(pA, pB);
        return panel > 0.01f ? panel : fallback;
    }

    bool TryGetFocusDistance(out float dist)
    {
        // Orbit distance from the camera to its pivot.
        dist = 1f;
        if (orbitCamera == null)
        {
            return false;
        }
        Vector3 off;
        float d, y, p;
        if (!orbitCamera.GetViewState(out off, out d, out y, out p))
        {
            return false;
        }
        dist = Mathf.Max(0.01f, d);
        return true;
    }

    static Bounds2 ShapeBounds(List<Vector2> pts)
    {
        Bounds2 b;
        // pts must be non-empty. A zero-size axis is widened by 0.001 so InverseLerp gets distinct
        // endpoints.
        b.min = pts[0];
        b.max = pts[0];
        for (int i = 1; i < pts.Count; i++)
        {
            b.min = Vector2.Min(b.min, pts[i]);
            b.max = Vector2.Max(b.max, pts[i]);
        }
        if (b.max.x - b.min.x < 0.001f)
        {
            b.max.x = b.min.x + 0.001f;
        }
        if (b.max.y - b.min.y < 0.001f)
        {
            b.max.y = b.min.y + 0.001f;
        }
        return b;
    }

    void DrawGradientHandle(Painter2D p)
    {
        Vector2 gradStart, gradEnd, gradCenter;
        float gradRadius;
        bool radial;
        // The gizmo uses the same endpoint math as the fill, so the knobs show where the fill will
        // run.
        GradientEndpoints(out gradStart, out gradEnd, out gradCenter, out gradRadius, out radial);

        Vector2 centerPanel = ScreenToPanel(gradCenter);

        if (radial)
        {
            // The radius knob sits straight right of the center, the same point HitRadialHandle
            // tests.
            Vector2 edgeScreen = gradCenter + new Vector2(gradRadius, 0f);
            Vector2 edgePanel = ScreenToPanel(edgeScreen);
            float paneRadius = Vector2.Distance(centerPanel, edgePanel);

            // Ring in the end color marking the radius, with a center dot and a radius dot.
            Color ring = gradientManager.endColor;
            ring.a = 0.9f;
            p.strokeColor = ring;
            p.lineWidth = 1.5f;
            CirclePath(p, centerPanel, Mathf.Max(1f, paneRadius), 40);
            p.Stroke();

            DrawDot(p, edgePanel, gradientManager.endColor, 6f);
            DrawDot(p, centerPanel, gradientManager.startColor, 7f);
            return;
        }

        Vector2 panelA = ScreenToPanel(gradStart);
        Vector2 panelB = ScreenToPanel(gradEnd);
        Color line = Color.white;
        line.a = 0.85f;
        p.strokeColor = line;
        p.lineWidth = 2f;
        p.BeginPath();
        p.MoveTo(panelA);
        p.LineTo(panelB);
        p.Stroke();

        // Two knobs, each in its own color (start/end).
        DrawDot(p, panelA, gradientManager.startColor, 7f);
        DrawDot(p, panelB, gradientManager.endColor, 7f);
    }

    /// <summary>
    /// Alpha is forced to 1 so a transparent gradient color still shows a visible knob; the thin
    /// dark outline separates it from light backgrounds.
    /// </summary>
    void DrawDot(Painter2D p, Vector2 panelPt, Color fill, float r)
    {
        Color fillOpaque = fill;
        fillOpaque.a = 1f;
        p.fillColor = fillOpaque;
        CirclePath(p, panelPt, r, 20);
        p.Fill();
        p.strokeColor = new Color(0f, 0f, 0f, 0.6f);
        p.lineWidth = 1f;
        CirclePath(p, panelPt, r, 20);
        p.Stroke();
    }

    /// <summary>
    /// segments + 1 points are emitted, the last landing on the first, before the path is closed.
    /// </summary>
    static void CirclePath(Painter2D p, Vector2 center, float r, int segments)
    {
        p.BeginPath();
        for (int i = 0; i <= segments; i++)
        {
            float a = (i / (float)segments) * Mathf.PI * 2f;
            Vector2 pt = new Vector2(center.x + Mathf.Cos(a) * r, center.y + Mathf.Sin(a) * r);
            if (i == 0)
            {
                p.MoveTo(pt);
            }
            else
            {
                p.LineTo(pt);
            }
        }
        p.ClosePath();
    }

    /// <summary>Shared stroke style for the in-progress shape outlines.</summary>
    void DrawShapeStroke(Painter2D p)
    {
        p.strokeColor = regionLineColor;
        p.lineWidth = lineWidth;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
    }

    void CircleFill(Painter2D p, Vector2 c, float r)
    {
        CirclePath(p, c, r, 16);
        p.Fill();
    }

    void DrawHandle(Painter2D p, Vector2 panelPt)
    {
        // handleSize is a half-width, so the square's side is twice that.
        float half = handleSize;
        p.BeginPath();
        p.MoveTo(new Vector2(panelPt.x - half, panelPt.y - half));
        p.LineTo(new Vector2(panelPt.x + half, panelPt.y - half));
        p.LineTo(new Vector2(panelPt.x + half, panelPt.y + half));
        p.LineTo(new Vector2(panelPt.x - half, panelPt.y + half));
        p.ClosePath();
        p.Fill();
    }

    void RequestRepaint()
    {
        if (overlay != null)
        {
            overlay.MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// Guards run from cheapest to most specific, and the dormant and non-Painting cases also drop
    /// the current gesture so it cannot resume later.
    /// </summary>
    void Update()
    {
        if (!builtUI)
        {
            TryBuildUI();
            if (!builtUI)
            {
                return;
            }
        }

        if (!regionActive)
        {
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            mode = Mode.None;
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            mode = Mode.None;
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }

        if (!PointerInput.HasDevice())
        {
            return;
        }

        // Enter fills/finishes, Escape discards.
        HandleKeys();

        Vector2 pos = PointerInput.Position();
        bool pressed = PointerInput.IsPressed();
        // A rotating, recentering or navigating camera blocks new presses and aborts drags, since
        // screen points would no longer match the model.
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);

        // While a shape is being drawn, keep the eyedropper's right-tap from firing.
        if (eyedropper != null && ShapeBuildActive)
        {
            eyedropper.SuppressRightTap();
        }

        // A polygon is a chain of clicks, not a drag, so while it is being built all pointer
        // handling goes through UpdatePolyBuilding.
        if (mode == Mode.PolyBuilding)
        {
            UpdatePolyBuilding(pos, cameraBusy);
        }
        else if (PointerInput.WasPressedThisFrame())
        {
            HandlePress(pos, cameraBusy);
        }
        else if (mode != Mode.None && pressed)
        {
            HandleDrag(pos, cameraBusy);
        }
        else if (mode != Mode.None && !pressed)
        {
            HandleRelease(pos);
        }

        if (HasRegion)
        {
            // Titlebar strip follows the region.
            PositionActionBar();
        }
    }

    /// <summary>Enter = fill the region or finish the polygon, Escape = cancel the polygon or
    /// clear the region.</summary>
    void HandleKeys()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        // Both Enter keys count.
        bool commitEdge = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;

        if (mode == Mode.PolyBuilding)
        {
            if (commitEdge)
            {
                FinishPolygon();
            }
            else if (kb.escapeKey.wasPressedThisFrame)
            {
                CancelPolygon();
            }
            return;
        }

        // Enter fills but keeps the region, so Region mode can fill repeatedly.
        if (HasRegion && commitEdge)
        {
            FillRegion();
        }

        if (kb.escapeKey.wasPressedThisFrame && HasRegion)
        {
            ClearRegion();
            UpdateActionBar();
            RequestRepaint();
        }
    }

    /// <summary>
    /// Priority for a press on an existing region: radial knob, linear knob, frame handle, interior
    /// move; anything else starts a new shape. Knobs come first because they can lie on the frame
    /// or inside the shape.
    /// </summary>
    void HandlePress(Vector2 pos, bool cameraBusy)
    {
        if (cameraBusy)
        {
            return;
        }

        if (IsPointerOverUI(pos))
        {
            return;
        }

        // Alt/Cmd+drag is view navigation even when it starts on a region.
        if (NavModifierHeld())
        {
            return;
        }

        // Presses inside the orbit camera's magic area are left to the camera.
        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
        {
            return;
        }

        if (HasRegion)
        {
            int radialHandle = HitRadialHandle(pos);
            if (radialHandle >= 0)
            {
                BeginRadialDrag(radialHandle);
                return;
            }
            int gradientKnob = HitGradientKnob(pos);
            if (gradientKnob >= 0)
            {
                BeginGradientRotate(gradientKnob);
                return;
            }
            FrameZone zone = HitFrameZone(pos);
            if (zone != FrameZone.None)
            {
                BeginResize(pos, zone);
                return;
            }

            if (PointInRegion(pos))
            {
                BeginMove(pos);
                return;
            }

            // Click outside an existing region starts a fresh shape of the selected mode.
        }

        BeginShape(pos);
    }

    void BeginShape(Vector2 pos)
    {
        // Brush mode rolls the tile offset when the gesture starts, so the preview and the fill
        // share one offset.
        if (BrushMode && settings != null && UsesTextureFill())
        {
            settings.RollTileOffset();
        }
        switch (shapeMode)
        {
            case ShapeMode.Lasso:
                BeginLasso(pos);
                break;
            case ShapeMode.Rectangle:
                BeginRect(pos);
                break;
            case ShapeMode.Circle:
                BeginCircle(pos);
                break;
            case ShapeMode.Polygon:
                BeginPolygon(pos);
                break;
        }
    }

    /// <summary>
    /// Camera motion mid-drag sets mode to None, so no release is processed and a half-drawn shape
    /// is dropped.
    /// </summary>
    void HandleDrag(Vector2 pos, bool cameraBusy)
    {
        if (cameraBusy)
        {
            mode = Mode.None;
            return;
        }

        switch (mode)
        {
            case Mode.Lassoing:
            {
                // The first sample is always stored; later samples need minPointSpacing of travel
                // from the last stored one.
                if (capture.Count == 0 || Vector2.Distance(capture[capture.Count - 1], pos) >= minPointSpacing)
                {
                    capture.Add(pos);
                    RequestRepaint();
                }
                break;
            }
            case Mode.Moving:
            {
                Vector2 delta = pos - lastPointer;
                for (int i = 0; i < region.Count; i++)
                {
                    region[i] += delta;
                }
                if (gradientRadialCenterSet)
                {
                    // A placed radial center moves with the region.
                    gradientRadialCenter += delta;
                }
                lastPointer = pos;
                RequestRepaint();
                break;
            }
            case Mode.Resizing:
            {
                ApplyResize(pos);
                RequestRepaint();
                break;
            }
            case Mode.RadialCenter:
            {
                // Dragging the center knob only moves the radial center.
                gradientRadialCenter = pos;
                gradientRadialCenterSet = true;
                RequestRepaint();
                break;
            }
            case Mode.RadialRadius:
            {
                // The radius follows the pointer's distance from the current center, never below 4
                // pixels.
                gradientRadialRadiusPx = Mathf.Max(4f, Vector2.Distance(pos, RadialCenterScreen()));
                RequestRepaint();
                break;
            }
            case Mode.GradientRotate:
            {
                // Knob drag sets the axis angle and extent around the region's bounds
                // center; knob 0 sits at -axis, knob 1 at +axis.
                Bounds2 b = RegionBounds();
                Vector2 c = b.center;
                Vector2 toPt = pos - c;
                // Points within 2 pixels of the center are ignored because the angle would jump
                // wildly.
                if (toPt.sqrMagnitude > 4f)
                {
                    gradientManualExtentPx = toPt.magnitude;
                    // Knob 0 reverses the direction so it stays under the pointer: dragging it to
                    // (-50, 0) from the center gives angle 0 and extent 50, putting knob 0 at
                    // center minus 50 along +x, where the pointer is.
                    gradientAngleRad = gradientDragKnob == 0
                        ? Mathf.Atan2(-toPt.y, -toPt.x)
                        : Mathf.Atan2(toPt.y, toPt.x);
                }
                RequestRepaint();
                break;
            }
            case Mode.RectDrag:
            case Mode.CircleDrag:
            {
                shapeCursor = pos;
                RequestRepaint();
                break;
            }
        }
    }

    void HandleRelease(Vector2 pos)
    {
        if (mode == Mode.Lassoing)
        {
            // A stroked lasso has no three-point minimum; StrokeShape needs only two.
            if (StrokeMode)
            {
                // Outline instead of fill - the traced lasso is the stroke.
                strokeScratch.Clear();
                // The traced path is stamped open, downsampled to at most 256 points.
                DownsampleInto(capture, strokeScratch, RunningDownsampleMax);
                StrokeShape(strokeScratch, false);
            }
            else if (capture.Count >= 3)
            {
                region.Clear();
                // A lasso of 1000 samples becomes 256 evenly spaced points that keep the first and
                // last sample.
                DownsampleInto(capture, region, RunningDownsampleMax);
                CommitNewRegion();
            }
            capture.Clear();
            UpdateActionBar();
        }
        else if (mode == Mode.RectDrag)
        {
            // BuildRectRegion chooses stroke or region itself and ignores drags under 3 pixels.
            BuildRectRegion(shapeStart, pos);
            UpdateActionBar();
        }
        else if (mode == Mode.CircleDrag)
        {
            BuildCircleRegion(shapeStart, Vector2.Distance(shapeStart, pos));
            UpdateActionBar();
        }
        mode = Mode.None;
        RequestRepaint();
    }

    /// <summary>A shape gesture finished: resets per-region gradient/overlay state and takes a
    /// camera snapshot. Brush = immediate fill; Region = shape + action bar remain.</summary>
    void CommitNewRegion()
    {
        // Gradient placement, name and overlay are reset so a new shape never inherits the
        // previous region's settings, and the camera is snapshotted so this shape can be returned
        // to later.
        gradientManualExtentPx = -1f;
        gradientRadialCenterSet = false;
        gradientRadialRadiusPx = -1f;
        regionName = "Region";
        regionHasOverlay = false;
        regionOverlayImage = null;
        CaptureCameraNow();

        if (BrushMode)
        {
            ApplyBrushStroke();
        }
    }

    void ApplyBrushStroke()
    {
        // Fills through the normal FillRegion path, then removes the shape so nothing stays on
        // screen.
        FillRegion();
        ClearRegion();
        CloseMenu();
        UpdateActionBar();
        RequestRepaint();
    }

    /// <summary>Stroke-mode apply - the drawn shape's outline is stamped along its path
    /// (DecalBrushController.StampScreenPolyline); closed adds the closing segment.</summary>
    void StrokeShape(System.Collections.Generic.IList<UnityEngine.Vector2> path, bool closed)
    {
        if (decalBrush != null && path != null && path.Count >= 2)
        {
            // closed adds the closing segment back to the first point.
            decalBrush.StampScreenPolyline(path, strokeDensity, closed);
        }
        // Stroke leaves no region behind, whether or not anything was stamped.
        region.Clear();
        mode = Mode.None;
        CloseMenu();
        UpdateActionBar();
        RequestRepaint();
    }

    void BeginLasso(Vector2 pos)
    {
        mode = Mode.Lassoing;
        // Starting any shape clears the old region; UpdateActionBar then hides the bar until a new
        // shape is committed.
        capture.Clear();
        capture.Add(pos);
        region.Clear();
        UpdateActionBar();
        RequestRepaint();
    }

    void BeginRect(Vector2 pos)
    {
        mode = Mode.RectDrag;
        shapeStart = pos;
        shapeCursor = pos;
        region.Clear();
        UpdateActionBar();
        RequestRepaint();
    }

    void BeginCircle(Vector2 pos)
    {
        mode = Mode.CircleDrag;
        shapeStart = pos;
        shapeCursor = pos;
        region.Clear();
        UpdateActionBar();
        RequestRepaint();
    }

    void BeginPolygon(Vector2 pos)
    {
        mode = Mode.PolyBuilding;
        polyClosedByFirstPoint = false;
        polyBuild.Clear();
        polyBuild.Add(pos);
        polyCursor = pos;
        region.Clear();
        UpdateActionBar();
        RequestRepaint();
    }

    /// <summary>
    /// Four closed corners from a two-point drag; drags under 3 px on either axis are ignored.
    /// </summary>
    void BuildRectRegion(Vector2 a, Vector2 b)
    {
        float x0 = Mathf.Min(a.x, b.x);
        float x1 = Mathf.Max(a.x, b.x);
        float y0 = Mathf.Min(a.y, b.y);
        float y1 = Mathf.Max(a.y, b.y);
        // A drag that is 2 pixels wide commits nothing, and the region stays empty because
        // BeginRect already cleared it.
        if (x1 - x0 < 3f || y1 - y0 < 3f)
        {
            return;
        }
        if (StrokeMode)
        {
            // Stroke just outlines the rectangle.
            strokeScratch.Clear();
            strokeScratch.Add(new Vector2(x0, y0));
            strokeScratch.Add(new Vector2(x1, y0));
            strokeScratch.Add(new Vector2(x1, y1));
            strokeScratch.Add(new Vector2(x0, y1));
            StrokeShape(strokeScratch, true);
            return;
        }
        region.Clear();
        // Corner order is (x0,y0), (x1,y0), (x1,y1), (x0,y1): bottom-left, bottom-right,
        // top-right, top-left in y-up screen space.
        region.Add(new Vector2(x0, y0));
        region.Add(new Vector2(x1, y0));
        region.Add(new Vector2(x1, y1));
        region.Add(new Vector2(x0, y1));
        CommitNewRegion();
    }

    void BuildCircleRegion(Vector2 center, float radius)
    {
        if (radius < 3f)
        {
            return;
        }
        // Facets are clamped to 8..256, so the default 48 is kept and 1000 becomes 256.
        int segments = Mathf.Clamp(circleSegments, 8, RunningDownsampleMax);
        // Stroke fills the scratch list, Region writes straight into region.
        List<Vector2> ring = StrokeMode ? strokeScratch : region;
        ring.Clear();
        for (int i = 0; i < segments; i++)
        {
            float a = (i / (float)segments) * Mathf.PI * 2f;
            ring.Add(new Vector2(center.x + Mathf.Cos(a) * radius, center.y + Mathf.Sin(a) * radius));
        }
        if (StrokeMode)
        {
            StrokeShape(strokeScratch, true);
            return;
        }
        CommitNewRegion();
    }

    /// <summary>
    /// Polygon click-chain: a left press places the next point, or closes the shape when it
    /// lands within closePointPx of the first point (with at least 3 points placed); a right
    /// or middle press finishes it.
    /// </summary>
    void UpdatePolyBuilding(Vector2 pos, bool cameraBusy)
    {
        // The cursor is snapped and redrawn every frame, pressed or not, so the rubber band tracks
        // the pointer.
        polyCursor = EffectivePolyPoint(pos);
        RequestRepaint();

        // Right and middle presses finish before the UI and camera guards, so the polygon can be
        // ended anywhere.
        if (PointerInput.RightWasPressedThisFrame() || PointerInput.MiddleWasPressedThisFrame())
        {
            FinishPolygon();
            return;
        }

        if (!PointerInput.WasPressedThisFrame())
        {
            return;
        }

        if (cameraBusy || IsPointerOverUI(pos) || NavModifierHeld())
        {
            return;
        }

        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
        {
            return;
        }

        // Click on the first point again closes the loop.
        if (polyBuild.Count >= 3 && Vector2.Distance(pos, polyBuild[0]) <= closePointPx)
        {
            polyClosedByFirstPoint = true;
            FinishPolygon();
            return;
        }

        polyBuild.Add(EffectivePolyPoint(pos));
    }

    /// <summary>Shift = 45-degree angle snap from the last placed point.</summary>
    Vector2 EffectivePolyPoint(Vector2 pos)
    {
        // Without Shift, or before any corner, the raw pointer is used. From (0,0) to (10,3) the
        // angle is about 16.7 degrees, which rounds to 0, giving about (10.44, 0): direction
        // snapped, length kept.
        if (polyBuild.Count == 0 || !ShiftHeld())
        {
            return pos;
        }
        Vector2 prev = polyBuild[polyBuild.Count - 1];
        Vector2 d = pos - prev;
        float len = d.magnitude;
        if (len < 0.001f)
        {
            return pos;
        }
        float step = Mathf.PI * 0.25f;
        float snapAngle = Mathf.Round(Mathf.Atan2(d.y, d.x) / step) * step;
        return prev + new Vector2(Mathf.Cos(snapAngle), Mathf.Sin(snapAngle)) * len;
    }

    static bool ShiftHeld()
    {
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    void FinishPolygon()
    {
        // Stroke outlines close only when the first point was clicked and at least three corners
        // exist; Enter or right/middle-click ends the line open.
        if (StrokeMode)
        {
            // One stroke per finished polyline gesture.
            if (polyBuild.Count >= 2)
            {
                strokeScratch.Clear();
                // Corners past 256 are dropped, keeping the first 256 in order rather than
                // downsampling.
                int n = Mathf.Min(polyBuild.Count, RunningDownsampleMax);
                for (int i = 0; i < n; i++)
                {
                    strokeScratch.Add(polyBuild[i]);
                }
                StrokeShape(strokeScratch, polyClosedByFirstPoint && !(n < 3));
            }
            polyBuild.Clear();
            polyClosedByFirstPoint = false;
            mode = Mode.None;
            UpdateActionBar();
            RequestRepaint();
            return;
        }
        // In Region and Brush modes fewer than three corners commit nothing and the polygon is
        // simply discarded.
        if (polyBuild.Count >= 3)
        {
            region.Clear();
            int n = Mathf.Min(polyBuild.Count, RunningDownsampleMax);
            for (int i = 0; i < n; i++)
            {
                region.Add(polyBuild[i]);
            }
            CommitNewRegion();
        }
        polyBuild.Clear();
        polyClosedByFirstPoint = false;
        mode = Mode.None;
        UpdateActionBar();
        RequestRepaint();
    }

    void CancelPolygon()
    {
        // Resets every piece of polygon state and returns to no gesture.
        polyBuild.Clear();
        polyClosedByFirstPoint = false;
        mode = Mode.None;
        UpdateActionBar();
        RequestRepaint();
    }

    void BeginMove(Vector2 pos)
    {
        // lastPointer is seeded so the first drag frame moves by the true delta.
        CloseMenu();
        mode = Mode.Moving;
        lastPointer = pos;
    }

    void BeginResize(Vector2 pos, FrameZone zone)
    {
        CloseMenu();
        mode = Mode.Resizing;
        resizeZone = zone;
        // Bounds, vertices and radial gizmo are captured once; ApplyResize always maps from these.
        resizeOrig = RegionBounds();
        resizeSnapshot.Clear();
        resizeSnapshot.AddRange(region);
        resizeRadialCenterOrig = gradientRadialCenter;
        resizeRadialRadiusOrig = gradientRadialRadiusPx;
    }

    /// <summary>
    /// Frame resize: every vertex is mapped from its position in the original bounds (the
    /// snapshot taken at drag start) into the current drag box, so nothing accumulates
    /// while the pointer moves. Corners scale uniformly, keeping the original aspect ratio
    /// and using whichever axis the pointer moved more; edges move one side with the
    /// opposite side pinned.
    /// </summary>
    void ApplyResize(Vector2 cursor)
    {
        float ox0 = resizeOrig.min.x;
        float oy0 = resizeOrig.min.y;
        float ox1 = resizeOrig.max.x;
        float oy1 = resizeOrig.max.y;
        float ow = Mathf.Max(0.001f, ox1 - ox0);
        float oh = Mathf.Max(0.001f, oy1 - oy0);

        float nx0 = ox0;
        float ny0 = oy0;
        float nx1 = ox1;
        float ny1 = oy1;

        if (resizeZone == FrameZone.BL || resizeZone == FrameZone.BR
            || resizeZone == FrameZone.TR || resizeZone == FrameZone.TL)
        {
            bool rightCorner = resizeZone == FrameZone.BR || resizeZone == FrameZone.TR;
            bool topCorner = resizeZone == FrameZone.TR || resizeZone == FrameZone.TL;

            float anchorX = rightCorner ? ox0 : ox1;
            float anchorY = topCorner ? oy0 : oy1;
            // Absolute distances mean dragging past the anchor does not flip the box; it stays on
            // the anchor's original side.
            float scaleX = Mathf.Abs(cursor.x - anchorX) / ow;
            float scaleY = Mathf.Abs(cursor.y - anchorY) / oh;
            float scale = Mathf.Max(scaleX, scaleY);
            // The larger side never shrinks below 8 pixels: with a 100-pixel side the scale floor
            // is 0.08.
            scale = Mathf.Max(scale, 8f / Mathf.Max(ow, oh));

            float newW = ow * scale;
            float newH = oh * scale;

            if (rightCorner)
            {
                nx0 = anchorX;
                nx1 = anchorX + newW;
            }
            else
            {
                nx1 = anchorX;
                nx0 = anchorX - newW;
            }
            if (topCorner)
            {
                ny0 = anchorY;
                ny1 = anchorY + newH;
            }
            else
            {
                ny1 = anchorY;
                ny0 = anchorY - newH;
            }
        }
        else
        {
            switch (resizeZone)
            {
                case FrameZone.Right:
                    // Each edge drag keeps at least 8 pixels between the moved side and the pinned
                    // one.
                    nx1 = Mathf.Max(cursor.x, ox0 + 8f);
                    break;
                case FrameZone.Left:
                    nx0 = Mathf.Min(cursor.x, ox1 - 8f);
                    break;
                case FrameZone.Top:
                    ny1 = Mathf.Max(cursor.y, oy0 + 8f);
                    break;
                case FrameZone.Bottom:
                    ny0 = Mathf.Min(cursor.y, oy1 - 8f);
                    break;
            }
        }

        float drawnW = nx1 - nx0;
        float drawnH = ny1 - ny0;

        float scaleXAxis = drawnW / ow;
        float scaleYAxis = drawnH / oh;

        // Both counts bound the loop, so a region that changed length since the snapshot is not
        // indexed past its end.
        for (int i = 0; i < resizeSnapshot.Count && i < region.Count; i++)
        {
            float tx = resizeSnapshot[i].x - ox0;
            float ty = resizeSnapshot[i].y - oy0;
            region[i] = new Vector2(nx0 + tx * scaleXAxis, ny0 + ty * scaleYAxis);
        }

        if (gradientRadialCenterSet)
        {
            // The placed radial center follows the frame the same way.
            float tx = resizeRadialCenterOrig.x - ox0;
            float ty = resizeRadialCenterOrig.y - oy0;
            gradientRadialCenter = new Vector2(nx0 + tx * scaleXAxis, ny0 + ty * scaleYAxis);
        }

        // A manually sized radius scales by the mean of the two axis scales: axis scales 2 and 1
        // grow it 1.5 times. A derived radius is left alone, since it is recomputed from the
        // vertices.
        if (resizeRadialRadiusOrig > 0f)
        {
            gradientRadialRadiusPx = resizeRadialRadiusOrig * 0.5f * (scaleXAxis + scaleYAxis);
        }
    }

    void ClearRegion()
    {
        region.Clear();
        capture.Clear();
        polyBuild.Clear();
        // Callers update the action bar themselves.
    }

    /// <summary>Fills the current region on the model through the view camera: mask edit,
    /// gradient, overlay image, tiled texture, or solid brush color, in that order.</summary>
    public void FillRegion()
    {
        if (!HasRegion || layerManager == null || paintEngine == null)
        {
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }

        // The feather width is resolved once, at the current brush size, and shared by every fill
        // branch.
        featherPx = ResolveFeatherPx();

        // The region was drawn from viewCamera's perspective; its projection*view matrix
        // maps every screen point back onto the model.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        // The seam-fix preference defaults to on when never stored.
        bool seamFix = UserPreferences.GetAutoSeamFix(true);

        if (paintMask != null && paintMask.maskEditMode)
        {
            // While masking, the region edits the mask instead of a layer.
            layerManager.FillScreenRegionMask(region, camVP, viewCamera.pixelRect,
                viewCamera.transform.forward, featherPx, invertFill, !paintThrough);
            // After filling the mask, the tape edit is committed and no layer fill happens.
            paintMask.CommitTapeEdit();
            return;
        }

        // Gradient wins over overlay and texture/solid fills.
        if (TryFillWithGradient(camVP, seamFix))
        {
            return;
        }

        // Overlay fill: the region's own overlay snapshot, or the active reference window's
        // image at its live screen rect.
        if (TryFillWithOverlay(camVP, seamFix))
        {
            return;
        }

        // Tiled pattern texture fill.
        if (TryFillWithTexture(camVP, seamFix))
        {
            return;
        }

        Color tint = paintEngine.brushColor;
        // Target alpha defaults to 1 without settings.
        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        Vector3 rayDir = viewCamera.transform.forward;

        // A cutoff cosine of 0 is passed when no angle cutoff is assigned.
        float effMaxCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        layerManager.FillScreenRegion(region, camVP, viewCamera.pixelRect,
            rayDir, effMaxCos, -rayDir, tint, opacity, targetAlpha, seamFix,
            featherPx, invertFill, !paintThrough,
            BrushStrokeOpacity());
    }

    /// <summary>True when tiling is on and a pattern texture is set.</summary>
    public bool UsesTextureFill()
    {
        return settings != null && settings.tiling && settings.patternTexture != null;
    }

    bool TryFillWithTexture(Matrix4x4 camVP, bool seamFix)
    {
        if (!UsesTextureFill())
        {
            return false;
        }

        // The pattern tint's alpha is forced to 1; strength comes from the opacity setting below
        // instead.
        Color tint = paintEngine != null ? paintEngine.brushColor : settings.color;
        Color c = new Color(tint.r, tint.g, tint.b, 1f);
        float tileWorld = Mathf.Max(0.0001f, settings.tileSize);

        // Brush mode rolls its tile offset when the gesture starts (BeginShape).
        if (!BrushMode)
        {
            settings.RollTileOffset();
        }

        float opacity = Mathf.Clamp01(settings.opacity);

        Vector3 rayDir = viewCamera.transform.forward;
        float effMaxCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        layerManager.FillScreenRegionTriplanar(region, camVP, viewCamera.pixelRect,
            rayDir, effMaxCos, -rayDir, settings.patternTexture, c, tileWorld,
            LayerManager.TextureFillMode.Triplanar, Vector3.up, settings.tileOffset, opacity, seamFix,
            featherPx, invertFill, !paintThrough);
        return true;
    }

    bool TryFillWithOverlay(Matrix4x4 camVP, bool seamFix)
    {
        Texture image;
        Vector2 centerPx;
        Vector2 sizePx;
        float rotRad;
        bool tiled;
        float overlayOpacity;
        bool detail = false;
        float detailThreshold = 0.5f;

        // Source selection matches the preview: the region's snapshot with its stored opacity,
        // otherwise the live window with the current brush opacity and its detail settings. A
        // frozen snapshot always fills with detail off.
        if (regionHasOverlay && regionOverlayImage != null)
        {
            image = regionOverlayImage;
            centerPx = regionOverlayCenter;
            sizePx = regionOverlaySize;
            rotRad = regionOverlayRotRad;
            tiled = regionOverlayTiled;
            overlayOpacity = regionOverlayOpacity;
        }
        else
        {
            if (referenceController == null)
            {
                return false;
            }
            ReferenceImageWindow win = referenceController.activeOverlayWindow;
            if (win == null)
            {
                return false;
            }
            Texture2D paint = win.GetPaintTexture();
            if (paint == null)
            {
                return false;
            }
            Vector2 live;
            Vector2 liveSize;
            float liveRotDeg;
            if (!win.GetScreenRect(out live, out liveSize, out liveRotDeg))
            {
                return false;
            }
            image = paint;
            centerPx = live;
            sizePx = liveSize;
            rotRad = -liveRotDeg * Mathf.Deg2Rad;
            tiled = win.tiled;
            overlayOpacity = settings != null ? Mathf.Clamp01(settings.opacity) : 1f;
            detail = win.detailMode;
            detailThreshold = win.detailThreshold;
        }

        float effMaxCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        layerManager.FillScreenRegionOverlay(region, camVP, viewCamera.pixelRect,
            viewCamera.transform.forward, effMaxCos, image, centerPx, sizePx, rotRad, tiled,
            overlayOpacity, detail, detailThreshold, seamFix, featherPx, invertFill, !paintThrough);
        return true;
    }

    /// <summary>Takes a CPU copy of the active overlay window's image at its current screen
    /// pose, so the region keeps its overlay independently of the window.</summary>
    bool SnapshotActiveOverlay()
    {
        if (referenceController == null)
        {
            return false;
        }
        ReferenceImageWindow win = referenceController.activeOverlayWindow;
        if (win == null)
        {
            return false;
        }
        Texture2D paint = win.GetPaintTexture();
        if (paint == null)
        {
            return false;
        }
        Vector2 live;
        Vector2 liveSize;
        float liveRotDeg;
        if (!win.GetScreenRect(out live, out liveSize, out liveRotDeg))
        {
            return false;
        }
        regionOverlayImage = CopyTexture(paint);
        regionOverlayCenter = live;
        regionOverlaySize = liveSize;
        regionOverlayRotRad = -liveRotDeg * Mathf.Deg2Rad;
        regionOverlayTiled = win.tiled;
        regionOverlayOpacity = settings != null ? Mathf.Clamp01(settings.opacity) : 1f;
        regionHasOverlay = regionOverlayImage != null;
        return regionHasOverlay;
    }

    /// <summary>Readable copy of any texture via a temporary RenderTexture blit.</summary>
    static Texture2D CopyTexture(Texture src)
    {
        if (src == null)
        {
            return null;
        }
        // The source is blitted into a temporary render target, read back into a new readable
        // texture without mipmaps, and the previously active render target is restored before the
        // temporary one is released.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
        // ReadPixels reads from the currently active render target, which is why rt is made active
        // first.
        copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
        copy.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }

    /// <summary>Gradient fill - linear endpoints or radial center/radius in screen pixels.</summary>
    bool TryFillWithGradient(Matrix4x4 camVP, bool seamFix)
    {
        if (gradientManager == null || !gradientManager.gradientOn)
        {
            return false;
        }

        float targetAlpha = settings != null ? Mathf.Clamp01(settings.targetAlpha) : 1f;

        Vector2 gradStart, gradEnd, gradCenter;
        float gradRadius;
        bool radial;
        GradientEndpoints(out gradStart, out gradEnd, out gradCenter, out gradRadius, out radial);
        int gradMode = radial ? 1 : 0;
        // A radial fill passes its center as both points and carries its size in gradRadius.
        Vector2 shaderA = radial ? gradCenter : gradStart;
        Vector2 shaderB = radial ? gradCenter : gradEnd;

        Vector3 rayDir = viewCamera.transform.forward;
        float effMaxCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;

        // Brush-mode opacity scales both end colors' alpha; in other modes it is 1 and leaves them
        // unchanged.
        float stamp = BrushStrokeOpacity();
        Color low = gradientManager.startColor;
        low.a *= stamp;
        Color high = gradientManager.endColor;
        high.a *= stamp;
        layerManager.FillScreenRegionGradient(region, camVP, viewCamera.pixelRect,
            rayDir, effMaxCos, -rayDir, low, high,
            gradMode, shaderA, shaderB, gradRadius, opacity, targetAlpha, seamFix,
            featherPx, invertFill, !paintThrough);
        return true;
    }

    /// <summary>True while a linear gradient is on and a region exists (axis knobs shown).</summary>
    bool GradientLinearActive()
    {
        // Linear knobs exist only in Drag mode with a region, which keeps them from being hit
        // while radial is on.
        return gradientManager != null && gradientManager.gradientOn
            && gradientManager.fillMode == GradientManager.FillMode.Drag && HasRegion;
    }

    /// <summary>Resolve the live linear axis/extent and radial center/radius.</summary>
    void GradientEndpoints(out Vector2 p0, out Vector2 p1, out Vector2 center, out float radius, out bool radial)
    {
        // The linear axis always pivots on the bounds center, even when a radial center has been
        // placed elsewhere.
        radial = gradientManager != null && gradientManager.fillMode == GradientManager.FillMode.Radial;

        Vector2 centerLocal;
        Bounds2 b = RegionBounds();
        centerLocal = b.center;

        center = radial ? RadialCenterScreen() : centerLocal;
        radius = RadialRadiusFor(center);

        Vector2 dirLocal = new Vector2(Mathf.Cos(gradientAngleRad), Mathf.Sin(gradientAngleRad));
        if (gradientManualExtentPx > 0f)
        {
            p0 = centerLocal - dirLocal * gradientManualExtentPx;
            p1 = centerLocal + dirLocal * gradientManualExtentPx;
            return;
        }

        // No manual extent: span the region's points projected onto the axis.
        float minT = float.MaxValue;
        float maxT = float.MinValue;
        for (int i = 0; i < region.Count; i++)
        {
            float t = Vector2.Dot(region[i] - centerLocal, dirLocal);
            minT = Mathf.Min(minT, t);
            maxT = Mathf.Max(maxT, t);
        }
        // When the region has no extent along the axis, a 2-pixel span is used instead.
        if (maxT <= minT)
        {
            minT = -1f;
            maxT = 1f;
        }
        p0 = centerLocal + dirLocal * minT;
        p1 = centerLocal + dirLocal * maxT;
    }

    /// <summary>Radial center: the region's bounds center until the player has placed it,
    /// then the placed position.</summary>
    Vector2 RadialCenterScreen()
    {
        if (!gradientRadialCenterSet)
        {
            return RegionBounds().center;
        }
        return gradientRadialCenter;
    }


    /// <summary>
    /// Without a manual radius, the farthest vertex sets it: a 100x50 rectangle around its center
    /// gives about 55.9, and never less than 1.
    /// </summary>
    float RadialRadiusFor(Vector2 center)
    {
        if (gradientRadialRadiusPx > 0f)
        {
            return gradientRadialRadiusPx;
        }
        float radius = 1f;
        for (int i = 0; i < region.Count; i++)
        {
            radius = Mathf.Max(radius, Vector2.Distance(region[i], center));
        }
        return radius;
    }

    bool GradientRadialActive()
    {
        return gradientManager != null && gradientManager.gradientOn
            && gradientManager.fillMode == GradientManager.FillMode.Radial && HasRegion;
    }

    /// <summary>Radial gizmo hit test: 1 = radius handle, 0 = center, -1 = none. The radius
    /// handle is checked first.</summary>
    int HitRadialHandle(Vector2 pos)
    {
        if (!GradientRadialActive())
        {
            return -1;
        }
        Vector2 center = RadialCenterScreen();
        float radius = RadialRadiusFor(center);
        Vector2 radiusHandle = center + new Vector2(radius, 0f);
        if (Vector2.Distance(pos, radiusHandle) <= handleGrabRadius)
        {
            return 1;
        }
        if (Vector2.Distance(pos, center) <= handleGrabRadius)
        {
            return 0;
        }
        return -1;
    }

    void BeginRadialDrag(int which)
    {
        // 1 drags the radius; any other value drags the center.
        mode = which == 1 ? Mode.RadialRadius : Mode.RadialCenter;
    }

    /// <summary>
    /// Linear-axis knob hit test: knob 0 at the start endpoint, knob 1 at the end endpoint.
    /// Knob 0 wins a tie.
    /// </summary>
    int HitGradientKnob(Vector2 pos)
    {
        if (!GradientLinearActive())
        {
            return -1;
        }

        Vector2 p0, p1, c;
        float rad;
        bool rad1;
        // Only the two endpoints are used; the radial outputs are discarded.
        GradientEndpoints(out p0, out p1, out c, out rad, out rad1);

        if (Vector2.Distance(pos, p0) <= handleGrabRadius)
        {
            return 0;
        }
        if (Vector2.Distance(pos, p1) <= handleGrabRadius)
        {
            return 1;
        }
        return -1;
    }

    void BeginGradientRotate(int knob)
    {
        mode = Mode.GradientRotate;
        gradientDragKnob = knob;
    }

    /// <summary>
    /// An empty region yields inverted infinite-like bounds; callers reach this with HasRegion
    /// true.
    /// </summary>
    Bounds2 RegionBounds()
    {
        Bounds2 b;
        b.min = new Vector2(float.MaxValue, float.MaxValue);
        b.max = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < region.Count; i++)
        {
            b.min = Vector2.Min(b.min, region[i]);
            b.max = Vector2.Max(b.max, region[i]);
        }
        return b;
    }

    /// <summary>Screen-space corners of the region's bounding box.</summary>
    void CornersScreen(out Vector2 bl, out Vector2 br, out Vector2 tr, out Vector2 tl)
    {
        Bounds2 b = RegionBounds();
        bl = new Vector2(b.min.x, b.min.y);
        br = new Vector2(b.max.x, b.min.y);
        tr = new Vector2(b.max.x, b.max.y);
        tl = new Vector2(b.min.x, b.max.y);
    }

    /// <summary>
    /// Corners are tested before edges, so a press near a corner always scales uniformly.
    /// </summary>
    FrameZone HitFrameZone(Vector2 pos)
    {
        if (!HasRegion)
        {
            return FrameZone.None;
        }

        Bounds2 b = RegionBounds();
        float r = handleGrabRadius;

        if (Near(pos, new Vector2(b.min.x, b.min.y), r))
        {
            return FrameZone.BL;
        }
        if (Near(pos, new Vector2(b.max.x, b.min.y), r))
        {
            return FrameZone.BR;
        }
        if (Near(pos, new Vector2(b.max.x, b.max.y), r))
        {
            return FrameZone.TR;
        }
        if (Near(pos, new Vector2(b.min.x, b.max.y), r))
        {
            return FrameZone.TL;
        }

        // Within grab distance of a side of the bounding box, along its length.
        bool inX = pos.x >= b.min.x - r && pos.x <= b.max.x + r;
        bool inY = pos.y >= b.min.y - r && pos.y <= b.max.y + r;

        if (inY && Mathf.Abs(pos.x - b.min.x) <= r)
        {
            return FrameZone.Left;
        }
        if (inY && Mathf.Abs(pos.x - b.max.x) <= r)
        {
            return FrameZone.Right;
        }
        if (inX && Mathf.Abs(pos.y - b.min.y) <= r)
        {
            return FrameZone.Bottom;
        }
        if (inX && Mathf.Abs(pos.y - b.max.y) <= r)
        {
            return FrameZone.Top;
        }

        return FrameZone.None;
    }

    static bool Near(Vector2 a, Vector2 b, float r)
    {
        return Vector2.Distance(a, b) <= r;
    }

    /// <summary>
    /// Even-odd ray cast toward +x: each edge that straddles the point's y and crosses to its right
    /// toggles inside. The straddle test runs first and guarantees pi.y differs from pj.y, so the
    /// division never divides by zero.
    /// </summary>
    bool PointInRegion(Vector2 p)
    {
        bool inside = false;
        int count = region.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            Vector2 pi = region[i];
            Vector2 pj = region[j];
            bool intersect = ((pi.y > p.y) != (pj.y > p.y))
                && (p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x);
            if (intersect)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Appends src to dst, evenly downsampled to at most max points.</summary>
    static void DownsampleInto(List<Vector2> src, List<Vector2> dst, int max)
    {
        if (src.Count <= max)
        {
            dst.AddRange(src);
            return;
        }

        int n = max;
        for (int i = 0; i < n; i++)
        {
            int idx = Mathf.Min(src.Count - 1, Mathf.RoundToInt(i * (float)(src.Count - 1) / (n - 1)));
            dst.Add(src[idx]);
        }
    }

    /// <summary>
    /// Alt or Command held marks the press as view navigation, so the tool ignores it.
    /// </summary>
    bool NavModifierHeld()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return false;
        }
        return kb.leftAltKey.isPressed || kb.rightAltKey.isPressed
            || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
    }

    /// <summary>UI Toolkit pick against the live UIDocument panel - any element under this
    /// screen position blocks a region press.</summary>
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }

        VisualElement hit = panel.Pick(ScreenToPanel(screenPos));
        return hit != null;
    }

    /// <summary>
    /// Screen y is flipped, origin bottom-left to top-left, before the panel maps it through its
    /// own scaling.
    /// </summary>
    Vector2 ScreenToPanel(Vector2 screenPos)
    {
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
    }
}
