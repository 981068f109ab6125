/*
 * Turns pointer input into face marks on a MeshGhoster, in three ways. In brush modes, Update
 * paints depth-limited spheres along a drag, and a double click selects a whole connected part. In
 * Cx modes, a short, still tap selects a connected part. In lasso modes, input is left to
 * LassoSelectController, and its finished loop comes back through OnLassoComplete. SetActive(true)
 * must run first: it subscribes to the ghoster's change events, builds the option bar once and
 * applies the mode, while SetActive(false) ends any stroke, unlocks the orbit camera and detaches
 * the lasso. Each edit sits inside BeginUndoGroup/EndUndoGroup so it undoes as one step.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Ghost tool: marks faces of the model so they are hidden while painting.
///
/// Tools (a segmented bar of buttons):
///   Ghost / -Ghost    brush over faces to mark / un-mark them. Hold Shift to invert.
///                     Double click selects the whole connected part under the cursor.
///   Lasso / -Lasso    draw a loop; everything inside it (front or back, any depth) is
///                     marked / un-marked. Hold Shift to invert.
///   Cx / -Cx          click a part and everything connected to it is marked / un-marked.
///                     Hold Shift to invert.
///
/// Always there, whatever the tool:
///   Eyeball     show / hide the ghosted faces without losing the selection.
///   Flip        mark everything that is not marked (and vice versa).
///   ...         open the dialog to save or restore named ghost paintings.
///   X           exit ghost (clear the selection, back to brush).
/// </summary>
public class GhostToolController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    /// <summary>
    /// Holds the marks; every edit, undo, flip and show/hide call in this class goes to it, and
    /// most paths return early when it is null.
    /// </summary>
    public MeshGhoster ghoster;
    public DecalSettings brushSettings;         // source of the live brush radius (world space)
    public OrbitCamera orbitCamera;
    /// <summary>
    /// Its ghostToolActive flag follows SetActive, and while its ToolsDormant flag is set, Update
    /// drops any stroke and does nothing else.
    /// </summary>
    public PaintInputBlocker paintInputBlocker;

    [Header("UI")]
    public UIDocument uiDocument;
    public UIThemeController theme;
    public ToolsPanel toolsPanel;
    public GhostMarkOverlay markOverlay;
    public GhostSaveController saveDialog;
    public LassoSelectController lassoSelect;
    public ReferenceImageController referenceImages;

    [Header("Colours")]
    public Color deGhostColor = new Color(0.635f, 1f, 0f, 1f);      // lime: removal mode
    public Color lassoAddColor = new Color(0f, 1f, 1f, 1f);         // aqua: add mode
    /// <summary>
    /// World-space brush radius used only when brushSettings is not assigned.
    /// </summary>
    public float fallbackRadius = 0.25f;

    [Header("Double click")]
    public float doubleClickSeconds = 0.35f;
    public float doubleClickMovePixels = 16f;

    [Header("Select Connected tap")]
    public float cxClickMovePixels = 6f;        // tolerance for jitter
    public float cxClickSeconds = 1f;           // tolerance for a held press

    /// <summary>
    /// Set only by SetActive; while false, Update does nothing and TryUndo/TryRedo return false.
    /// </summary>
    [HideInInspector] public bool ghostActive;

    /// <summary>
    /// Brush radius in screen pixels from the last hit, never below 4; PaintSegment spaces its
    /// stamps from it, and it stays at 32 until the first hit.
    /// </summary>
    float lastRadiusPx = 32f;
    Vector2 lastPressPos;
    /// <summary>
    /// Starts at -10 so the first press can never be the second half of a double click.
    /// </summary>
    float lastPressTime = -10f;

    /// <summary>
    /// Each add/remove pair shares one tool: Ghost/DeGhost brush, Lasso/LassoRemove loop,
    /// Cx/CxRemove tap; Shift flips the default at the moment of use.
    /// </summary>
    enum GhostMode { Ghost, Lasso, Cx, CxRemove, LassoRemove, DeGhost }
    GhostMode mode = GhostMode.Ghost;

    bool IsBrushMode => mode == GhostMode.Ghost || mode == GhostMode.DeGhost;
    bool IsLassoMode => mode == GhostMode.Lasso || mode == GhostMode.LassoRemove;
    bool IsCxMode => mode == GhostMode.Cx || mode == GhostMode.CxRemove;

    bool cxPressed;                  // a Select Connected press that hasn't been judged yet
    /// <summary>
    /// Where and when the pending press began, compared at release against cxClickMovePixels and
    /// cxClickSeconds.
    /// </summary>
    Vector2 cxPressScreen;
    float cxPressTime;

    /// <summary>
    /// True from a press that hit the model until release or interruption; while true, an undo
    /// group opened on the ghoster is still open.
    /// </summary>
    bool strokeActive;
    /// <summary>
    /// Mirrors what LockCamera last wrote to orbitCamera.blockInput, so repeated calls with the
    /// same value write nothing.
    /// </summary>
    bool cameraLocked;
    /// <summary>
    /// End of the last painted segment; the next frame paints from here to the pointer, so fast
    /// drags leave no gaps.
    /// </summary>
    Vector2 lastScreen;

    // ------------------------------------------------------------------
    // Entry / exit
    // ------------------------------------------------------------------

    public void SetActive(bool on)
    {
        // The flag, the blocker and the overlay are updated first in both directions, before the
        // on/off branches run.
        ghostActive = on;
        if (paintInputBlocker != null) paintInputBlocker.ghostToolActive = on;
        if (markOverlay != null) markOverlay.SetToolActive(on);

        if (on)
        {
            if (referenceImages != null) referenceImages.ClearActiveOverlay();
            if (ghoster != null)
            {
                // Removing before adding keeps exactly one handler per event even if
                // SetActive(true) is called twice in a row.
                ghoster.OnHiddenChanged -= RefreshMenuState;
                ghoster.OnMarkedChanged -= RefreshMenuState;
                ghoster.OnHiddenChanged += RefreshMenuState;
                ghoster.OnMarkedChanged += RefreshMenuState;
            }
            // ShowMenu builds the bar on first use; ApplyMode then starts the lasso if the current
            // mode needs it.
            ShowMenu();
            ApplyMode();
            return;
        }

        // Off: close any open stroke's undo group, release the camera, detach the lasso callback
        // and forget a pending Cx press.
        EndStroke();
        LockCamera(false);
        DeactivateLasso();
        cxPressed = false;
        if (ghoster != null)
        {
            ghoster.OnHiddenChanged -= RefreshMenuState;
            ghoster.OnMarkedChanged -= RefreshMenuState;
        }
        HideMenu();
        if (saveDialog != null && saveDialog.IsOpen) saveDialog.Close();
    }

    /// <summary>
    /// The order of checks matters: the dormant check and the lasso branch come before the
    /// Painting-state check, so the lasso colour keeps following Shift even outside Painting.
    /// </summary>
    void Update()
    {
        if (!ghostActive) return;
        if (ghoster == null) return;

        // Only keep the tool when Tools is actually engaged.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // EndStroke closes the stroke's undo group, so marks already made stay together as one
            // undo step.
            EndStroke();
            LockCamera(false);
            return;
        }

        if (IsLassoMode)
        {
            // The lasso reads pointer input itself; here only its colour follows Shift: lime when
            // the loop would remove, aqua when it would add.
            if (lassoSelect != null)
                lassoSelect.lassoColor = IsDeGhostCursor() ? deGhostColor : lassoAddColor;
            return;
        }

        // Outside the Painting state, no marking happens and any open stroke is ended.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            EndStroke();
            LockCamera(false);
            return;
        }

        // Falls back to the main camera when none is assigned; with no camera at all nothing is
        // painted.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;
        Vector2 screen = PointerInput.Position();
        // While the camera is rotating, recentering or has painting suppressed by navigation, a
        // press neither paints nor selects.
        bool cameraBusy = orbitCamera != null &&
            (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // Presses that start inside the orbit camera's magic area are left to the camera.
        bool startInMagic = orbitCamera != null && orbitCamera.IsInMagicArea(screen);

        if (IsCxMode)
        {
            // Cx modes judge the press and release themselves and never start a brush stroke.
            UpdateCx(screen, cameraBusy, startInMagic);
            return;
        }

        // ---- single / double click ----
        if (PointerInput.WasPressedThisFrame() && !cameraBusy && !startInMagic && !IsPointerOverUI(screen))
        {
            // Example: last press at 1.00 s at (100,100), this one at 1.30 s at (108,106); 0.30 <=
            // 0.35 s and 10 px <= 16 px, so the connected part is selected instead of painting.
            float now = Time.unscaledTime;
            bool isDouble = (now - lastPressTime) <= doubleClickSeconds &&
                            Vector2.Distance(screen, lastPressPos) <= doubleClickMovePixels;
            lastPressTime = now;
            lastPressPos = screen;
            if (isDouble)
            {
                lastPressTime = -10f;                     // a triple click is two clicks
                SelectConnectedComponent(screen);
                return;
            }

            // The undo group opens before the first stamp; if the ray misses the model, it is
            // closed at once and no stroke starts, so a click on empty space changes nothing.
            ghoster.BeginUndoGroup();
            if (PaintAt(screen))
            {
                strokeActive = true;
                lastScreen = screen;
                // The orbit camera is blocked while the stroke lasts, so the drag paints instead
                // of orbiting.
                LockCamera(true);
            }
            else ghoster.EndUndoGroup();
        }
        else if (PointerInput.IsPressed() && strokeActive)
        {
            if (cameraBusy)
            {
                // Orbit / zoom grabbed mid-stroke: stop marking and hand the drag to it.
                EndStroke();
                LockCamera(false);
                return;
            }
            // Each held frame fills the path from the last position to the pointer with evenly
            // spaced stamps.
            PaintSegment(lastScreen, screen);
            lastScreen = screen;
        }
        else if (PointerInput.WasReleasedThisFrame() && strokeActive)
        {
            // The release frame paints the final segment before closing the group, so the last
            // movement still counts.
            PaintSegment(lastScreen, screen);
            EndStroke();
            LockCamera(false);
        }
    }

    /// <summary>
    /// Releases the camera and closes any open undo group if the component is disabled mid-stroke.
    /// </summary>
    void OnDisable()
    {
        EndStroke();
        LockCamera(false);
    }

    void EndStroke()
    {
        // Clears the stroke flag and calls EndUndoGroup on the ghoster; callers pair it with
        // LockCamera(false).
        strokeActive = false;
        if (ghoster != null) ghoster.EndUndoGroup();
    }

    // ------------------------------------------------------------------
    // Painting
    // ------------------------------------------------------------------

    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is half the on-screen radius, at least 4 px. Example: a 32 px radius gives 16
        // px, so a 100 px drag makes ceil(100/16) = 7 stamps; the count is clamped to 1..1024.
        float step = Mathf.Max(4f, lastRadiusPx * 0.5f);
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, step)), 1, 1024);
        // Starts at i = 1 because the segment's start was already stamped by the press or the
        // previous frame.
        for (int i = 1; i <= steps; i++)
            PaintAt(Vector2.Lerp(from, to, (float)i / steps));
    }

    bool PaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;

        // The screen radius is measured at each hit, so stamp spacing follows zoom and distance.
        float radius = brushSettings != null ? brushSettings.radius : fallbackRadius;
        lastRadiusPx = ScreenRadiusPx(hit.point, radius);
        // Only faces within a depth band behind the hit surface are affected.
        float band = ghoster.frontDepthBandFraction;
        // Faces beyond the hit distance plus radius times band are not touched. Example: hit at 5,
        // radius 0.25, band 0.5 gives 5.125; a negative band counts as 0.
        float surfaceDistance = hit.distance + radius * Mathf.Max(0f, band);

        // BrushErases is read for every stamp, so pressing or releasing Shift mid-stroke switches
        // between marking and erasing.
        if (BrushErases()) ghoster.EraseSphere(hit.point, radius, frontFacingOnly: true,
                                               maxCameraDist: surfaceDistance);
        else ghoster.MarkSphere(hit.point, radius, frontFacingOnly: true,
                                maxCameraDist: surfaceDistance);
        // True tells the caller the model was hit, which is what starts a stroke.
        return true;
    }

    void SelectConnectedComponent(Vector2 screenPos)
    {
        // A double click adds the part unless the brush currently erases, so -Ghost, or Ghost with
        // Shift, removes it.
        SelectConnectedComponent(screenPos, add: !BrushErases());
    }

    void SelectConnectedComponent(Vector2 screenPos, bool add)
    {
        // A miss on the model returns before any undo group is opened.
        if (ghoster == null || viewCamera == null) return;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit,
                             Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return;

        ghoster.BeginUndoGroup();
        ghoster.MarkConnectedComponent(hit, add);
        ghoster.EndUndoGroup();
        // Refreshes the eyeball right away, since the part may be the first or the last mark.
        RefreshMenuState();
    }

    void UpdateCx(Vector2 screenPos, bool cameraBusy, bool startInMagic)
    {
        if (PointerInput.WasPressedThisFrame())
        {
            // A press is pending only if nothing else claimed it; its position and time are stored
            // either way.
            cxPressed = !cameraBusy && !startInMagic && !IsPointerOverUI(screenPos);
            cxPressScreen = screenPos;
            cxPressTime = Time.unscaledTime;
            return;
        }
        if (!PointerInput.WasReleasedThisFrame()) return;
        if (!cxPressed) return;
        // Cleared before the checks, so each release is judged only once.
        cxPressed = false;

        if (cameraBusy) return;                                       // the camera won this press
        if (Vector2.Distance(screenPos, cxPressScreen) > cxClickMovePixels) return;   // it was a drag
        if (Time.unscaledTime - cxPressTime > cxClickSeconds) return; // a held press, not a click

        // Example: press at (200,200) at 3.0 s and release at (203,204) at 3.4 s gives 5 px <= 6
        // and 0.4 s <= 1 s, so -Cx removes the part, or adds it with Shift held.
        bool add = mode == GhostMode.Cx;
        if (ShiftHeld()) add = !add;
        SelectConnectedComponent(screenPos, add);
    }

    static bool ShiftHeld()
    {
        // Either Shift key counts; with no keyboard present, Shift is never held.
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    /// <summary>Is the current Ghost brush scrubbing to remove?</summary>
    public bool BrushErases()
    {
        // Outside brush modes this is always false, because mode can't be DeGhost and Shift is
        // ignored.
        bool erase = mode == GhostMode.DeGhost;
        if (IsBrushMode && ShiftHeld()) erase = !erase;
        return erase;
    }

    /// <summary>Is the cursor in its removal (DeGhost / lime) colour?</summary>
    public bool IsDeGhostCursor()
    {
        // Lasso and Cx report their own removal state, flipped by Shift; brush modes defer to
        // BrushErases.
        if (IsLassoMode || IsCxMode)
        {
            bool remove = mode == GhostMode.LassoRemove || mode == GhostMode.CxRemove;
            if (ShiftHeld()) remove = !remove;
            return remove;
        }
        return BrushErases();
    }

    float ScreenRadiusPx(Vector3 hitPoint, float worldR)
    {
        // Projects the hit point and a point worldR along the camera's right axis; their pixel
        // distance is the radius on screen, floored at 4.
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    void LockCamera(bool on)
    {
        // Writes blockInput only on a change, so the many unlock calls in Update cost nothing when
        // already unlocked.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // ------------------------------------------------------------------
    // Lasso
    // ------------------------------------------------------------------

    void ApplyMode()
    {
        // Every mode change drops a pending Cx press, so a press started in another mode is never
        // judged as a tap.
        cxPressed = false;
        if (IsLassoMode)
        {
            // Entering a lasso mode ends any brush stroke and frees the camera before the lasso
            // takes the pointer.
            EndStroke();
            LockCamera(false);
            if (lassoSelect != null)
            {
                lassoSelect.restoreOnDoubleClick = false;     // ghost keeps what the loop catches
                lassoSelect.lassoColor = mode == GhostMode.LassoRemove ? deGhostColor : lassoAddColor;
                // The callback is attached before activation; DeactivateLasso detaches it so later
                // loops no longer reach this class.
                lassoSelect.onLassoComplete = OnLassoComplete;
                lassoSelect.SetActive(true);
            }
        }
        else DeactivateLasso();
    }

    void DeactivateLasso()
    {
        if (lassoSelect != null)
        {
            lassoSelect.onLassoComplete = null;
            lassoSelect.SetActive(false);
        }
    }

    void OnLassoComplete(List<Vector2> screenPolygon)
    {
        if (ghoster == null) return;
        bool addMode = mode == GhostMode.Lasso;
        // Shift is read when the loop completes, not when drawing began.
        if (ShiftHeld()) addMode = !addMode;

        // FULL depth: everything inside the loop, front or back, caves included.
        ghoster.BeginUndoGroup();
        // frontFacingOnly is false, unlike the brush, so hidden and back-facing faces inside the
        // loop are changed too.
        ghoster.MarkPolygon(screenPolygon, addMode, frontFacingOnly: false);
        ghoster.EndUndoGroup();
        // Refreshes the bar, since the loop may have added the first mark or removed the last.
        RefreshMenuState();
    }

    // ------------------------------------------------------------------
    // Undo / redo
    // ------------------------------------------------------------------

    public bool TryUndo()
    {
        // Returns false without touching the ghoster when the tool is off or has no ghoster;
        // otherwise undoes one step and refreshes the eyeball.
        if (!ghostActive || ghoster == null) return false;
        ghoster.UndoMarks();
        RefreshMenuState();
        return true;
    }

    public bool TryRedo()
    {
        // Same rules as TryUndo, redoing one step instead.
        if (!ghostActive || ghoster == null) return false;
        ghoster.RedoMarks();
        RefreshMenuState();
        return true;
    }

    // ------------------------------------------------------------------
    // UI
    // ------------------------------------------------------------------

    VisualElement menuRoot;
    /// <summary>
    /// Null until EnsureMenu builds the bar; SetSegActive and SetButtonGlyph skip null buttons, so
    /// RefreshMenuState can run before then.
    /// </summary>
    Button btnEye, btnGhost, btnLassoAdd, btnCx, btnDeGhost, btnLassoRemove, btnCxRemove;

    void ShowMenu()
    {
        // If the bar can't be built yet, nothing is shown, and the next activation tries again.
        if (!EnsureMenu()) return;
        RefreshMenuState();
        menuRoot.style.display = DisplayStyle.Flex;
    }

    void HideMenu()
    {
        if (menuRoot != null) menuRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Builds the bar once, and later calls return true at once; returns false while the UIDocument
    /// has no root element.
    /// </summary>
    bool EnsureMenu()
    {
        if (menuRoot != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        // Searches inactive objects too when no theme is assigned.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // Uses the first named container that exists, falling back to the document root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        // ---- Bar row: [eye | Ghost Lasso Cx | Flip | -Cx -Lasso -Ghost | ... | X] -----
        menuRoot = new VisualElement();
        menuRoot.name = "ghost-options";
        // The full-width wrapper ignores picking, so only the row and its buttons count as UI for
        // IsPointerOverUI and block painting.
        menuRoot.pickingMode = PickingMode.Ignore;
        menuRoot.style.flexDirection = FlexDirection.Row;
        menuRoot.style.justifyContent = Justify.Center;
        menuRoot.style.alignItems = Align.Center;

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingLeft = 10; row.style.paddingRight = 8;
        row.style.paddingTop = 5; row.style.paddingBottom = 5;
        row.style.height = 48;
        row.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        row.style.borderTopLeftRadius = 10; row.style.borderTopRightRadius = 10;
        row.style.borderBottomLeftRadius = 10; row.style.borderBottomRightRadius = 10;
        Color edgeColor = new Color(1f, 1f, 1f, 0.14f);
        row.style.borderTopWidth = 1; row.style.borderBottomWidth = 1;
        row.style.borderLeftWidth = 1; row.style.borderRightWidth = 1;
        row.style.borderTopColor = edgeColor; row.style.borderBottomColor = edgeColor;
        row.style.borderLeftColor = edgeColor; row.style.borderRightColor = edgeColor;
        menuRoot.Add(row);

        // ---- eyeball (show / hide) ----
        btnEye = new Button();
        btnEye.AddToClassList("valign-toggle");
        btnEye.style.marginRight = 8;
        btnEye.style.width = 30;
        btnEye.style.paddingLeft = 0; btnEye.style.paddingRight = 0;
        // Initial icon only; RefreshMenuState swaps it to match the ghoster.
        SetButtonGlyph(btnEye, "eye");
        btnEye.clicked += OnEyeToggle;
        row.Add(btnEye);

        // ---- Ghost / Lasso / Cx selector ----
        var tools = new VisualElement();
        tools.AddToClassList("segmented");
        tools.style.flexDirection = FlexDirection.Row;
        tools.style.alignItems = Align.Center;
        btnGhost = BuildTextSeg("Ghost", "Brush: mark the faces you brush over (hold Shift to un-mark)");
        btnLassoAdd = BuildTextSeg("Lasso", "Lasso: add EVERYTHING inside the loop (front + back, any depth). Hold Shift to remove");
        btnCx = BuildTextSeg("Cx", "Select Connected: click a part and everything connected to it joins the ghost. Hold Shift to remove");
        // Each segment only sets the mode; SetMode applies it and moves the highlight.
        btnGhost.clicked += () => SetMode(GhostMode.Ghost);
        btnLassoAdd.clicked += () => SetMode(GhostMode.Lasso);
        btnCx.clicked += () => SetMode(GhostMode.Cx);
        tools.Add(btnGhost); tools.Add(btnLassoAdd); tools.Add(btnCx);
        row.Add(tools);

        row.Add(BuildDivider());
        var invertBtn = BuildActionButton("Flip", "Flip the selection: mark everything that is not marked");
        invertBtn.style.marginLeft = 0;
        // Flip is always available, whatever the current mode.
        invertBtn.clicked += OnInvert;
        row.Add(invertBtn);
        row.Add(BuildDivider());

        // ---- -Cx / -Lasso / -Ghost (remove) ----
        var removeTools = new VisualElement();
        removeTools.AddToClassList("segmented");
        removeTools.style.flexDirection = FlexDirection.Row;
        removeTools.style.alignItems = Align.Center;
        btnCxRemove = BuildTextSeg("-Cx", "Select Connected: click a part and everything connected to it leaves the ghost. Hold Shift to add");
        btnLassoRemove = BuildTextSeg("-Lasso", "Lasso: remove everything inside the loop (any depth). Hold Shift to add");
        btnDeGhost = BuildTextSeg("-Ghost", "Brush: un-mark the faces you brush over");
        btnCxRemove.clicked += () => SetMode(GhostMode.CxRemove);
        btnLassoRemove.clicked += () => SetMode(GhostMode.LassoRemove);
        btnDeGhost.clicked += () => SetMode(GhostMode.DeGhost);
        removeTools.Add(btnCxRemove); removeTools.Add(btnLassoRemove); removeTools.Add(btnDeGhost);
        row.Add(removeTools);

        var savedBtn = BuildActionButton("...", "Save or restore named ghost paintings");
        savedBtn.clicked += OnSaveDialog;
        row.Add(savedBtn);

        var exitBtn = BuildActionButton("X", "Exit Ghost: clear the selection and show everything");
        exitBtn.clicked += OnExit;
        row.Add(exitBtn);

        host.Add(menuRoot);
        // Hidden here; ShowMenu refreshes the state and then makes it visible.
        menuRoot.style.display = DisplayStyle.None;
        return true;
    }

    Button BuildTextSeg(string label, string tooltip)
    {
        // Segment buttons size to their text with a 54 px minimum; SetSegActive adds or removes
        // the highlight.
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("seg-btn");
        b.style.flexGrow = 0; b.style.flexBasis = StyleKeyword.Auto;
        b.style.minWidth = 54;
        b.style.paddingLeft = 8; b.style.paddingRight = 8;
        return b;
    }

    VisualElement BuildDivider()
    {
        var d = new VisualElement();
        d.AddToClassList("seg-separator");
        // The divider ignores picking, so it doesn't count as UI under the pointer.
        d.pickingMode = PickingMode.Ignore;
        d.style.width = 1;
        d.style.height = 24;
        d.style.flexShrink = 0;
        d.style.marginLeft = 8;
        d.style.marginRight = 8;
        d.style.backgroundColor = new Color(1f, 1f, 1f, 0.22f);
        return d;
    }

    Button BuildActionButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("valign-toggle");
        b.style.marginLeft = 6;
        b.style.paddingLeft = 10; b.style.paddingRight = 10;
        return b;
    }

    void SetMode(GhostMode m)
    {
        // Mode, lasso state and highlight always change together here; ApplyMode also drops a
        // pending Cx press.
        mode = m;
        ApplyMode();
        RefreshMenuState();
    }

    void OnEyeToggle()
    {
        if (ghoster == null) return;
        // With no marks, the toggle does nothing, and RefreshMenuState also keeps the button
        // disabled.
        if (!ghoster.HasMarks) return;
        ghoster.ToggleApplied();
        RefreshMenuState();
    }

    void OnInvert()
    {
        if (ghoster != null)
        {
            // Flipping is wrapped in its own undo group, so one undo restores the previous marks.
            ghoster.BeginUndoGroup();
            ghoster.InvertMarked();
            ghoster.EndUndoGroup();
        }
        RefreshMenuState();
    }

    void OnSaveDialog()
    {
        if (saveDialog != null) saveDialog.Toggle();
    }

    void OnExit()
    {
        if (ghoster != null) ghoster.Restore();        // back to the brush, everything visible
        if (saveDialog != null && saveDialog.IsOpen) saveDialog.Close();
        // With a tools panel, the exit goes through its brush selection; without one,
        // SetActive(false) is called directly.
        if (toolsPanel != null) toolsPanel.SelectBrush();
        else SetActive(false);
    }

    void RefreshMenuState()
    {
        // Runs after this class's own edits and on every ghoster hidden/marked event, so the
        // highlight and eyeball track changes from any source.
        SetSegActive(btnGhost, mode == GhostMode.Ghost);
        SetSegActive(btnLassoAdd, mode == GhostMode.Lasso);
        SetSegActive(btnCx, mode == GhostMode.Cx);
        SetSegActive(btnCxRemove, mode == GhostMode.CxRemove);
        SetSegActive(btnLassoRemove, mode == GhostMode.LassoRemove);
        SetSegActive(btnDeGhost, mode == GhostMode.DeGhost);

        if (btnEye != null)
        {
            bool hasMarks = ghoster != null && ghoster.HasMarks;
            // A slashed eye means marks exist and are applied; with no marks, the button is
            // disabled.
            bool shown = ghoster != null && ghoster.IsApplied && hasMarks;
            SetButtonGlyph(btnEye, shown ? "eye-slash" : "eye");
            btnEye.tooltip = shown ? "Show the ghosted faces" : "Hide the ghosted faces";
            btnEye.SetEnabled(hasMarks);
        }
    }

    void SetSegActive(Button btn, bool active)
    {
        if (btn == null) return;
        if (active)
        {
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
            if (theme != null)
            {
                // Inline colours from the theme accent override the classes, with contrasting
                // text, border and bold weight on light accents.
                Color a = theme.GetAccent();
                btn.style.backgroundColor = a;
                btn.style.color = theme.ContrastText(a);
                theme.SetBorderColor(btn, theme.ContrastEdge(a));
                btn.style.unityFontStyleAndWeight = theme.AccentIsLight(a) ? FontStyle.Bold : FontStyle.Normal;
            }
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
            // StyleKeyword.Null removes the inline values so the stylesheet's defaults apply
            // again.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.unityFontStyleAndWeight = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    void SetButtonGlyph(Button btn, string iconName)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        // Removes earlier glyphs from the end backwards so indices stay valid and repeated
        // refreshes don't stack icons.
        for (int i = btn.childCount - 1; i >= 0; i--)
            if (btn[i].ClassListContains("btn-glyph")) btn.RemoveAt(i);

        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        // If the icon is not found, the glyph is still added, just without an image.
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen y grows upward while panel y grows downward, hence the flip; any pickable element
        // under the point counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void OnDestroy()
    {
        // Unsubscribes even if SetActive(false) never ran, and removes the bar from its host.
        if (ghoster != null)
        {
            ghoster.OnHiddenChanged -= RefreshMenuState;
            ghoster.OnMarkedChanged -= RefreshMenuState;
        }
        if (menuRoot != null && menuRoot.parent != null) menuRoot.parent.Remove(menuRoot);
    }
}
