using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

// Window controller for the Mesh Tools drag-able window, opened from the top-bar Mesh Tools button.
//  Tools:
//      Bevel: runs the bevel normal bake
//      UV Transfer: starts the UV transfer flow
//      Reload: re-imports the current model
//      UV Rebuild: starts the UV unwrap flow (with a second variant that passes the flag)
//      Combine Materials: starts the UV combine flow
//      Group Export / Diagnosis: open their own windows
//
// Header drag + corner resize.
public class MeshToolsWindowController : MonoBehaviour
{
    [Header("References")]
    public AppManager appManager;
    public BevelNormalBakerController bevelController;
    public UVTransferController uvTransferController;
    public UVUnwrapController uvUnwrapController;
    
    public UVCombineController uvCombineController;
    public MeshGroupExportWindow groupExportWindow;
    public MeshDiagnosisWindowController diagnosisWindow;

    // Element with the "app" class (or the document root); receives the Escape key handler.
    VisualElement appRoot;

    Button flaskBtn;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    Button bevelBtn;
    Button uvxferBtn;
    Button reloadBtn;
    VisualElement reloadIcon;

    // Model Reload controller (scene-local component).
    public ModelReloadController modelReloadController;
    Button uvrebuildBtn;
    Button uvrebuildNoXferBtn;
    Button combineBtn;
    Button groupExportBtn;
    Button diagBtn;
    // Demo image slots on bevel and UV-transfer tool buttons. Filled from Resources on init;
    //  hidden when the asset is missing.
    VisualElement bevelImg;
    VisualElement uvxferImg;
    // Icon slots, one per tool button.
    // Asset paths (no extension) under Resources/ for each tool button's image slot. Defaults
    //  assume you drop a PNG at Assets/Resources/Icons/<name>.png, then leave these as-is or change
    //  to match.
    public string bevelImageResource   = "Icons/bevel-demo";
    public string uvTransferImageResource = "Icons/uvxfer-demo";
    public string bevelIconResource    = "Icons/meshtool-bevel";
    public string uvTransferIconResource  = "Icons/meshtool-uvxfer";
    public string reloadIconResource      = "Icons/meshtool-reload";
    public string uvRebuildIconResource   = "Icons/meshtool-uvrebuild";
    // The second UV Rebuild variant shows the same glyph as UV Rebuild.
    public string uvRebuildNoXferIconResource = "Icons/meshtool-uvrebuild";
    public string combineIconResource     = "Icons/meshtool-combine";
    public string groupExportIconResource = "Icons/meshtool-groupexport";
    public string diagIconResource        = "Icons/meshtool-diag";

    VisualElement bevelIcon;
    VisualElement uvxferIcon;
    VisualElement uvrebuildIcon;
    VisualElement uvrebuildNoXferIcon;
    VisualElement combineIcon;
    VisualElement groupExportIcon;
    VisualElement diagIcon;
    bool open;

    // Drag state
    bool dragging;
    int dragPointerId = -1;

    // Resize state
    VisualElement resizeGrip;
    bool resizing;
    int resizePointerId = -1;
    public float minWidth  = 420f;
    public float minHeight = 220f;

    // Set by the user drag - once true, opening the window no longer re-centers it.
    bool userMoved;

    // One-shot centering - armed when the window opens, consumed by the first
    //  GeometryChangedEvent once layout has real dimensions.
    bool wantCenter;


    // ---------------------------------------------------------------------
    // Init
    // ---------------------------------------------------------------------
    public void Initialize(UIDocument doc,
                              AppManager app,
                              BevelNormalBakerController bevel,
                              UVTransferController uvxfer,
                              UVUnwrapController uvrebuild,
                              UVCombineController uvcombine,
                              MeshGroupExportWindow groupExport,
                              ModelReloadController modelReload)
    {
        appManager = app;
        bevelController = bevel;
        uvTransferController = uvxfer;
        modelReloadController = modelReload;
        
        uvUnwrapController = uvrebuild;
        
        uvCombineController = uvcombine;
        groupExportWindow = groupExport;
        
        var root = doc.rootVisualElement;
        // The Escape handler is attached to the element with the "app" class if one exists,
        // otherwise to the document root.
        appRoot  = root.Q(null, "app") ?? root;

        flaskBtn          = root.Q<Button>("mesh-tools-btn");
        window            = root.Q<VisualElement>("mesh-tools-window");
        header            = root.Q<VisualElement>("mesh-tools-header");
        closeBtn          = WindowChromeButtons.CreateCloseButton(
            null,
            "Close the Mesh Tools window");
        
        // The close button is inserted at index 0 of the header, so it sits first among the
        // header's children. If the header is missing, the button is created but never shown.
        if (header != null)
        {
            header.Insert(0, closeBtn);
        }
        bevelBtn          = root.Q<Button>("mesh-tools-bevel-btn");
        uvxferBtn         = root.Q<Button>("mesh-tools-uvxfer-btn");
        reloadBtn         = root.Q<Button>("mesh-tools-reload-btn");
        reloadIcon        = root.Q<VisualElement>("mesh-tools-reload-icon");
        uvrebuildBtn      = root.Q<Button>("mesh-tools-uvrebuild-btn");
        uvrebuildNoXferBtn = root.Q<Button>("mesh-tools-uvrebuildnox-btn");
        combineBtn        = root.Q<Button>("mesh-tools-combine-btn");
        groupExportBtn    = root.Q<Button>("mesh-tools-groupexport-btn");
        diagBtn           = root.Q<Button>("mesh-tools-diag-btn");
        bevelImg          = root.Q<VisualElement>("mesh-tools-bevel-img");
        uvxferImg         = root.Q<VisualElement>("mesh-tools-uvxfer-img");
        bevelIcon         = root.Q<VisualElement>("mesh-tools-bevel-icon");
        uvxferIcon        = root.Q<VisualElement>("mesh-tools-uvxfer-icon");
        uvrebuildIcon     = root.Q<VisualElement>("mesh-tools-uvrebuild-icon");
        uvrebuildNoXferIcon = root.Q<VisualElement>("mesh-tools-uvrebuildnox-icon");
        combineIcon       = root.Q<VisualElement>("mesh-tools-combine-icon");
        groupExportIcon   = root.Q<VisualElement>("mesh-tools-groupexport-icon");
        diagIcon          = root.Q<VisualElement>("mesh-tools-diag-icon");
        resizeGrip        = root.Q<VisualElement>("mesh-tools-resize");

        ApplyDemoImage(bevelImg,    bevelImageResource);
        ApplyDemoImage(uvxferImg,   uvTransferImageResource);
        ApplyDemoImage(bevelIcon,   bevelIconResource);
        ApplyDemoImage(uvxferIcon,  uvTransferIconResource);
        ApplyDemoImage(uvrebuildIcon,    uvRebuildIconResource);
        ApplyDemoImage(uvrebuildNoXferIcon, uvRebuildNoXferIconResource);
        ApplyDemoImage(combineIcon,   combineIconResource);
        ApplyDemoImage(groupExportIcon, groupExportIconResource);
        ApplyDemoImage(diagIcon,       diagIconResource);
        ApplyDemoImage(reloadIcon,     reloadIconResource);

        if (flaskBtn != null)
        {
            SetFlaskGlyph(flaskBtn);
            flaskBtn.clicked += Toggle;
        }
        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);
        if (bevelBtn != null) bevelBtn.clicked += OnBevel;
        if (uvxferBtn  != null) uvxferBtn.clicked  += OnUvTransfer;
        if (reloadBtn != null) reloadBtn.clicked += OnReloadModel;
        if (uvrebuildBtn != null)    uvrebuildBtn.clicked    += OnUvRebuild;
        if (uvrebuildNoXferBtn != null) uvrebuildNoXferBtn.clicked += OnUvRebuildNoTransfer;
        if (combineBtn != null)   combineBtn.clicked   += OnCombine;
        if (groupExportBtn != null) groupExportBtn.clicked += OnGroupExport;
        if (diagBtn != null)       diagBtn.clicked        += OnDiagnosis;


        // Drag handles. Header = move, corner grip = resize.
        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnResizeDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizeMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnResizeUp);
        }

        // Geometry-change handler drives the one-shot centering as the window actually gets laid
        //  out (the first frame's layout is zero).
        if (window != null)
        {
            // The first layout pass can report zero size, so centering waits for geometry events
            // rather than running only when the window opens.
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (appRoot != null)
        {
            // TrickleDown runs this handler on the way down to the focused element, so Escape
            // closes the window even when a child control has focus.
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        }

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // Runs once right away, so the buttons match the current state before the first state
            // change arrives.
            HandleStateChanged(appManager.currentState);
        }

        // The window always starts hidden. Because this call passes false, it doesn't arm
        // centering.
        SetOpen(false);
    }

    void OnDestroy()
    {
        // Unsubscribes so AppManager doesn't keep calling into this controller after it is
        // destroyed.
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
    }

    void SetFlaskGlyph(Button btn)
    {
        if (btn == null) return;
        // The button's text is cleared so only the icon glyph shows. If the texture is missing,
        // the glyph element is still added, just without an image.
        btn.text = string.Empty;
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // The glyph ignores picking, so clicks pass through it to the button underneath.
        glyph.pickingMode = PickingMode.Ignore;
        var tex = Resources.Load<Texture2D>("Icons/MeshTools");
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    // Assigns a demo render to a tool-button image slot. Hides the slot when the asset is
    //  missing, so the button falls back to clean centered text instead of leaving an empty
    //  placeholder box on screen.
    void ApplyDemoImage(VisualElement slot, string resourcePath)
    {
        // A missing slot or an empty path leaves the slot untouched. A path that doesn't load
        // hides the slot instead.
        if (slot == null || string.IsNullOrEmpty(resourcePath)) return;
        var tex = Resources.Load<Texture2D>(resourcePath);
        if (tex == null)
        {
            slot.style.display = DisplayStyle.None;
            return;
        }
        slot.style.backgroundImage = new StyleBackground(tex);
        // The slot is shown explicitly, which undoes an earlier hide when the path later loads a
        // texture.
        slot.style.display          = DisplayStyle.Flex;
    }


    // ---------------------------------------------------------------------
    // Button handlers
    // ---------------------------------------------------------------------
    void OnBevel()
    {
        // Unlike the other tools, the bake runs before the window closes.
        if (bevelController != null) bevelController.BakeNow();
        SetOpen(false);
    }

    void OnUvTransfer()
    {
        // Close the window first so the transfer flow has a clean backdrop
        // and the user isn't focused on a dead tool button.
        SetOpen(false);
        if (uvTransferController != null) uvTransferController.BeginTransfer();
    }

    void OnReloadModel()
    {
        SetOpen(false);
        if (modelReloadController != null) modelReloadController.ReloadNow();
    }

    void OnUvRebuild()
    {
        SetOpen(false);
        if (uvUnwrapController != null) uvUnwrapController.BeginFlow();
    }

    void OnUvRebuildNoTransfer()
    {
        SetOpen(false);
        // Passing true selects the second unwrap variant. The plain button calls BeginFlow with no
        // argument.
        if (uvUnwrapController != null) uvUnwrapController.BeginFlow(true);
    }

    void OnCombine()
    {
        SetOpen(false);
        if (uvCombineController != null) uvCombineController.BeginFlow();
    }
 
    void OnGroupExport()
    {
        SetOpen(false);
        if (groupExportWindow != null) groupExportWindow.Open();
    }

    void OnDiagnosis()
    {
        SetOpen(false);
        // diagnosisWindow isn't set by Initialize, so it must be assigned in the inspector or this
        // button does nothing.
        if (diagnosisWindow != null) diagnosisWindow.Open();
    }
 
    public void Toggle() => SetOpen(!open);

    /// <summary>
    /// Every open re-arms centering unless the user has moved the window, and the position is
    /// applied after display becomes Flex.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Arm the one-shot centering on opening. OnWindowGeometryChanged consumes the flag once
        //  layout actually has real dimensions; each re-open re-arms it.
        if (open) ApplyDefaultPosition();
    }

    // ---------------------------------------------------------------------
    // Positioning / drag / resize
    // ---------------------------------------------------------------------
    void ApplyDefaultPosition()
    {
        // After any header drag the window keeps the user's position across close and reopen.
        // Nothing in this class ever clears userMoved.
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    void CenterWindow()
    {
        // Returns early unless a centering is armed and the user has not dragged the window. Both
        // SetOpen and the geometry handler call this, so the flag check keeps a settled window
        // from being re-placed on every layout pass.
        if (window == null || userMoved || !wantCenter) return;

        var parent = window.parent;
        if (parent == null) return;

        float windowWidth  = window.layout.width;
        float windowHeight = window.layout.height;
        float panelWidth   = parent.contentRect.width;
        float panelHeight  = parent.contentRect.height;

        // Guard against pre-layout zeros / NaN; wait for a later layout pass instead.
        if (float.IsNaN(windowWidth) || float.IsNaN(windowHeight)
            || windowWidth <= 1f || windowHeight <= 1f
            || panelWidth <= 1f  || panelHeight <= 1f) return;

        // Centering is left to DockWindowPlacement.Place; wantCenter is cleared only when it
        // reports success, so a failed placement is retried on the next geometry change.
        var placed = DockWindowPlacement.Place(window);
        if (placed)
        {
            wantCenter = false;
        }
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Fires on every layout pass; only acts while a centering is pending.
        if (wantCenter) CenterWindow();
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or anything inside it are ignored here, so clicking close
        // doesn't also start a drag.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;

        dragging        = true;
        dragPointerId   = evt.pointerId;
        // Pointer capture keeps move and up events coming to the header even when the pointer
        // leaves it during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window; moves from other pointers or
        // touches are ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;

        var delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        dragging      = false;
        dragPointerId = -1;
        // The capture check avoids releasing a capture the header no longer holds, for example one
        // lost to another element.
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // A drag counts as a user move even when the clamp leaves the position unchanged, which
        // turns off re-centering for good.
        userMoved = true;

        // Start from the resolved position (falling back to layout) and clamp inside the parent.
        var left = window.resolvedStyle.left;
        var top  = window.resolvedStyle.top;
        // resolvedStyle.left and top can be NaN before layout, so the laid-out position is used as
        // the starting point instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top))  top  = window.layout.y;
        left += dx;
        top  += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Mathf.Max with 0 keeps the clamp range valid when the window is wider or taller than
            // its parent. Example: parent 800 wide, window 900 wide gives maxX = 0, so left is
            // pinned to 0 rather than going negative.
            var maxX = Mathf.Max(0f, parent.contentRect.width  - window.layout.width);
            var maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);
            top  = Mathf.Clamp(top,  0f, maxY);
        }

        window.style.left = left;
        window.style.top  = top;
    }

    void OnResizeDown(PointerDownEvent evt)
    {
        resizing            = true;
        resizePointerId     = evt.pointerId;
        // Unlike the header, the grip has no child exclusion; any press on it starts a resize.
        resizeGrip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnResizeMove(PointerMoveEvent evt)
    {
        // Per-event deltas are used, so a missed move event is simply lost instead of making the
        // size jump.
        if (!resizing || evt.pointerId != resizePointerId) return;
        // Use deltaPosition (mouse this-frame movement) rather than accumulating
        //  current - start so finger drift doesn't compound.
        var delta = evt.deltaPosition;
        ResizeWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnResizeUp(PointerUpEvent evt)
    {
        // The resize ends only on an up event from the pointer that began it.
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing        = false;
        resizePointerId = -1;
        if (resizeGrip.HasPointerCapture(evt.pointerId)) resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    // Applies a (dx, dy) delta to the window's width/height with min-size + viewport-clamp.
    //  Kept as a single method so mouse deltaPosition updates pass straight through without
    //  re-deriving from pointer-start/window-start absolute coords (which drift).
    void ResizeWindowBy(float dx, float dy)
    {
        if (window == null) return;

        // The new size is the current laid-out size plus this event's pointer delta.
        float width  = window.layout.width  + dx;
        float height = window.layout.height + dy;

        var parent = window.parent;
        if (parent != null)
        {
            var panelWidth  = parent.contentRect.width;
            var panelHeight = parent.contentRect.height;
            var left        = window.resolvedStyle.left;
            var top         = window.resolvedStyle.top;
            if (float.IsNaN(left)) left = window.layout.x;
            if (float.IsNaN(top))  top  = window.layout.y;
            // The maximum size reaches from the window's left and top edges to the parent's edges,
            // so the window can't grow past the panel. Example: panel 1000 wide, left 700,
            // minWidth 420 gives maxW = max(420, 300) = 420. When there is too little room the
            // minimum size wins and the window may overflow.
            float maxW = Mathf.Max(minWidth,  panelWidth  - left);
            float maxH = Mathf.Max(minHeight, panelHeight - top);
            width  = Mathf.Clamp(width,  minWidth,  maxW);
            height = Mathf.Clamp(height, minHeight, maxH);
        }
        else
        {
            width  = Mathf.Max(minWidth,  width);
            height = Mathf.Max(minHeight, height);
        }

        window.style.width  = width;
        window.style.height = height;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is only consumed while the window is open; otherwise it propagates normally.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        // A null ancestor counts as not contained, so a missing close button never blocks a drag.
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    // ---------------------------------------------------------------------
    // AppState wiring
    // ---------------------------------------------------------------------
    void HandleStateChanged(AppManager.AppState state)
    {
        // None of the current tools depend on the app state; all action buttons stay enabled.
        SetActionEnabled(bevelBtn,   true);
        SetActionEnabled(uvxferBtn,  true);
        SetActionEnabled(uvrebuildBtn, true);
        SetActionEnabled(uvrebuildNoXferBtn, true);
        SetActionEnabled(combineBtn,   true);
        SetActionEnabled(groupExportBtn, true);
        SetActionEnabled(reloadBtn, true);
    }

    void SetActionEnabled(Button btn, bool enabled)
    {
        if (btn == null) return;
        btn.SetEnabled(enabled);
    }
}
