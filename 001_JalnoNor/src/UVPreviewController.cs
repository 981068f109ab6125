/*
 * Shows a UV preview of the loaded model's mesh. A UI Toolkit panel holds the buttons, labels and
 * resize handle, while the texture and wireframe are drawn on a separate uGUI screen-space canvas
 * that LateUpdate moves over the panel's display element every frame while the panel is open.
 * Initialize must run first to find the elements and wire their handlers. The first Show builds
 * the canvas and attaches or links the painting, panning and cursor helpers. Hide stores the
 * current submesh so the next Show reopens it, and isVisible, wireframeVisible and
 * overlaySuppressed together decide what is active.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UI;
using Button = UnityEngine.UIElements.Button;

/// <summary>
/// The UI Toolkit side only handles layout and input; everything drawn in the UV view lives on the
/// uGUI objects this class creates.
/// </summary>
public class UVPreviewController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;

    // Theme controller — lets us recolor the wireframe button icon after
    // a state change (e.g., when the wireframe button is switched on, its icon takes the accent tint).
    // Auto-found if not wired.
    public UIThemeController theme;

    // Submesh to open the preview on; remembered while the panel is closed.
    public int pendingSubmeshIndex = -1; // -1 = default (0)

    /// <summary>
    /// Any of these helpers left null is added to the display host by EnsureComponents on the first
    /// Show; rotationSolver is instead looked up in the scene or created on its own object.
    /// </summary>
    public UVPreviewPanel previewPanel;
    public UVPainter uvPainter;
    public UVPaintTarget paintTarget;
    public UVPanController panController;
    public UVCursorOverlay cursorOverlay;
    public BrushRotationSolver rotationSolver;
    /// <summary>
    /// Added to this GameObject in Initialize if not assigned, so it exists before EnsureComponents
    /// hands it the preview panel.
    /// </summary>
    public UVChannelToggleController channelToggle;
    /// <summary>
    /// Looked up lazily by SyncDisplayChannel, including inactive objects.
    /// </summary>
    public PbrChannelsPanel channelsPanel;
    /// <summary>
    /// Show and Hide both return early based on this flag, so writing it from outside makes them
    /// skip their work.
    /// </summary>
    public bool isVisible;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement uvPanel;
    private VisualElement uvDisplay;
    private Label submeshLabel;
    private Label resolutionLabel;
    private Button prevBtn;
    private Button nextBtn;
    private Button wireBtn;
    private Button resetBtn;
    private Button copyBtn;
    private Button pasteBtn;
    private VisualElement resizeHandle;

    /// <summary>
    /// All three are optional; each caller checks for null before using them.
    /// </summary>
    public PaintOpacityController paintOpacity;
    public CopyImageController copyImage;
    public PasteIntoLayerController pasteIntoLayer;

    /// <summary>
    /// Lower bound for the panel width; maxPanelMargin is subtracted from the parent's width to get
    /// the upper bound.
    /// </summary>
    public float minPanelWidth = 320f;
    public float maxPanelMargin = 120f;
    /// <summary>
    /// Current panel width in the parent's resolved layout units; kept across Hide and Show so a
    /// dragged width survives reopening.
    /// </summary>
    public float panelWidth;
    /// <summary>
    /// Set once the default width has been computed, so later Shows only re-clamp panelWidth
    /// instead of resetting it.
    /// </summary>
    private bool panelSizeInit;
    private bool resizing;
    /// <summary>
    /// Grab position and width captured on pointer down; each move computes the width from these,
    /// so small moves don't build up rounding drift.
    /// </summary>
    private Vector2 resizeGrabStart;
    private float resizeGrabWidth;
    /// <summary>
    /// uGUI hierarchy built by BuildCanvasOverlay; null until the first Show.
    /// </summary>
    private GameObject canvasObj;
    private RectTransform displayHost;
    private RectTransform innerRect;
    private RawImage textureDisplay;
    private RawImage wireframeOverlay;
    public AspectRatioFitter displayAspect;
    private bool overlayBuilt;
    private bool wireframeVisible;
    /// <summary>
    /// When true the canvas stays inactive even while the panel is visible, hiding the texture and
    /// wireframe but not the panel.
    /// </summary>
    public bool overlaySuppressed;

    /// <summary>
    /// Must be called once before Show; a second call would add every click handler again. If
    /// either uv-panel or uv-display is missing it returns before wiring any button, the channel
    /// toggle or the resize handle.
    /// </summary>
    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        uiDocument = doc;
        paintEngine = engine;
        appManager = app;

        root = uiDocument.rootVisualElement;
        uvPanel = root.Q<VisualElement>("uv-panel");
        uvDisplay = root.Q<VisualElement>("uv-display");
        submeshLabel = root.Q<Label>("uv-submesh-label");
        resolutionLabel = root.Q<Label>("uv-resolution-label");
        prevBtn = root.Q<Button>("uv-prev-btn");
        nextBtn = root.Q<Button>("uv-next-btn");
        wireBtn = root.Q<Button>("uv-wire-btn");
        resetBtn = root.Q<Button>("uv-reset-btn");
        copyBtn = root.Q<Button>("uv-copy-btn");
        pasteBtn = root.Q<Button>("uv-paste-btn");
        resizeHandle = root.Q<VisualElement>("uv-resize");

        if (uvPanel == null || uvDisplay == null)
        {
            Debug.LogError("[UVPreviewController] uv-panel / uv-display not found in UXML.");
            return;
        }

        // Panel always exists; visibility toggles via display style.
        uvPanel.style.display = DisplayStyle.None;

        if (prevBtn != null)
        {
            // previewPanel is only created on the first Show, so clicks before then do nothing.
            // The submesh changes first because the brush sync, labels and readouts all read the
            // new current index.
            prevBtn.clicked += () => {
                if (previewPanel == null) return;
                previewPanel.PrevSubmesh();
                if (uvPainter != null) uvPainter.SyncBrushSettings();
                UpdateSubmeshLabel();
                UpdateResolutionLabel();
                RefreshPaintOpacity();
                RefreshChannelReadout();
            };
        }
        if (nextBtn != null)
        {
            nextBtn.clicked += () => {
                if (previewPanel == null) return;
                previewPanel.NextSubmesh();
                if (uvPainter != null) uvPainter.SyncBrushSettings();
                UpdateSubmeshLabel();
                UpdateResolutionLabel();
                RefreshPaintOpacity();
                RefreshChannelReadout();
            };
        }
        // Builds the icon before the click handler is attached, so the button already shows its
        // off state.
        BuildWireButton();
        if (wireBtn != null)
        {
            wireBtn.clicked += () => {
                // wireframeOverlay exists only after the canvas is built, so toggling before the
                // first Show is ignored.
                if (wireframeOverlay == null) return;
                SetWireframeVisible(!wireframeVisible);
            };
        }

        RefreshPaintOpacity();

        if (channelToggle == null)
        {
            channelToggle = gameObject.AddComponent<UVChannelToggleController>();
        }
        channelToggle.paintEngine = paintEngine;
        channelToggle.Initialize(root);
        if (resetBtn != null)
        {
            resetBtn.clicked += () => { if (panController != null) panController.ResetView(); };
        }
        if (copyBtn != null)
        {
            copyBtn.clicked += () => {
                if (copyImage == null || previewPanel == null) return;
                // Copy and paste both act on whichever submesh the preview currently shows.
                copyImage.CopyResultToClipboard(previewPanel.currentSubmeshIndex);
            };
        }
        if (pasteBtn != null)
        {
            pasteBtn.clicked += () => {
                if (pasteIntoLayer == null || previewPanel == null) return;
                pasteIntoLayer.PasteAsNewLayer(previewPanel.currentSubmeshIndex);
            };
        }

        if (resizeHandle != null)
        {
            // Down starts a drag and captures the pointer, Move resizes only while captured, and
            // Up releases the capture.
            resizeHandle.RegisterCallback<PointerDownEvent>(OnResizeDown);
            resizeHandle.RegisterCallback<PointerMoveEvent>(OnResizeMove);
            resizeHandle.RegisterCallback<PointerUpEvent>(OnResizeUp);
        }
    }

    public void Toggle()
    {
        if (isVisible) Hide();
        else Show();
    }

    /// <summary>
    /// Clamps to the valid range, e.g. with 3 submeshes index 7 becomes 2 and -1 becomes 0. With no
    /// submeshes it returns and leaves the pending index unchanged. While hidden it only stores the
    /// index for the next Show.
    /// </summary>
    public void SelectSubmesh(int index)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0) return;
        index = Mathf.Clamp(index, 0, count - 1);
        pendingSubmeshIndex = index;
        if (isVisible && previewPanel != null)
        {
            previewPanel.GoToSubmesh(index);
            UpdateSubmeshLabel();
            UpdateResolutionLabel();
            RefreshPaintOpacity();
            RefreshChannelReadout();
        }
    }

    public void Show()
    {
        // If no mesh is found the method returns before isVisible is set, so a later call can try
        // again.
        if (isVisible) return;
        if (uvPanel == null) return;
        Mesh mesh = FindModelMesh();
        if (mesh == null)
        {
            Debug.LogWarning("[UVPreviewController] No mesh found on model for UV preview.");
            return;
        }

        // The canvas must exist before EnsureComponents, which attaches the helpers to its display
        // host.
        if (!overlayBuilt) BuildCanvasOverlay();
        EnsureComponents();

        isVisible = true;
        uvPanel.style.display = DisplayStyle.Flex;
        canvasObj.SetActive(!overlaySuppressed);
        ApplyPanelSize();
        // panController is guaranteed here because EnsureComponents just created or kept it.
        panController.ResetView();

        // pendingSubmeshIndex was set by SelectSubmesh or remembered by Hide
        // while the panel was closed.
        // Use it for the first paint; otherwise default to 0.
        int openIndex = 0;
        // Re-clamped because the submesh count may have changed while the panel was closed, e.g. a
        // remembered 4 with only 2 submeshes opens index 1.
        if (pendingSubmeshIndex >= 0)
        {
            int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
            if (count > 0)
                openIndex = Mathf.Clamp(pendingSubmeshIndex, 0, count - 1);
        }

        // Wireframe state and display channel are handed to the panel before ShowPreview so the
        // first render already uses them.
        previewPanel.wireframeVisible = wireframeVisible;
        SyncDisplayChannel();
        previewPanel.ShowPreview(mesh, openIndex);
        // Reads previewPanel.currentSubmeshIndex, so it comes after ShowPreview; the labels and
        // brush sync that follow depend on it the same way.
        SyncDisplayAspect();
        uvPainter.SyncBrushSettings();
        UpdateSubmeshLabel();
        UpdateResolutionLabel();
        RefreshPaintOpacity();
        RefreshChannelReadout();

        if (wireframeOverlay != null)
            wireframeOverlay.enabled = wireframeVisible;
        UpdateWireButton();
    }

    /// <summary>
    /// Public so the channel panel's state can be pushed into the preview; does nothing until
    /// previewPanel exists and a PbrChannelsPanel is found.
    /// </summary>
    public void SyncDisplayChannel()
    {
        if (previewPanel == null) return;
        if (channelsPanel == null)
            channelsPanel = FindObjectOfType<PbrChannelsPanel>(true);
        if (channelsPanel == null) return;
        previewPanel.SetDisplayChannel(channelsPanel.activeChannel);
    }

    public void Hide()
    {
        if (!isVisible) return;
        isVisible = false;
        // Remembered so the next Show, which clamps it, reopens on the same submesh.
        if (previewPanel != null)
            pendingSubmeshIndex = previewPanel.currentSubmeshIndex;
        if (uvPanel != null) uvPanel.style.display = DisplayStyle.None;
        if (canvasObj != null) canvasObj.SetActive(false);
    }

    /// <summary>
    /// Can be called while hidden: the flag is stored, and Show passes it on to the panel and the
    /// overlay image.
    /// </summary>
    public void SetWireframeVisible(bool visible)
    {
        wireframeVisible = visible;
        if (wireframeOverlay != null) wireframeOverlay.enabled = visible;
        if (previewPanel != null) previewPanel.SetWireframeVisible(visible);
        UpdateWireButton();
    }

    public bool IsWireframeVisible() => wireframeVisible;

    public void SetOverlaySuppressed(bool suppress)
    {
        overlaySuppressed = suppress;
        // The canvas is active only when the panel is visible and not suppressed; Show applies the
        // same rule when opening.
        if (canvasObj != null) canvasObj.SetActive(isVisible && !suppress);
    }

    /// <summary>
    /// Only the first MeshFilter found in the model's hierarchy is checked; if it has no mesh, the
    /// first SkinnedMeshRenderer is tried next.
    /// </summary>
    private Mesh FindModelMesh()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        GameObject go = appManager.modelImporter.currentModel;
        if (go == null) return null;
        MeshFilter mf = go.GetComponentInChildren<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = go.GetComponentInChildren<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    /// <summary>
    /// Builds canvas, then host anchored and pivoted at bottom-left so AlignOverlay can place it
    /// with screen-pixel position and size, then an inner rect whose FitInParent aspect fitter
    /// letterboxes the image inside the host, then the texture and wireframe images stretched over
    /// it. The wireframe is added last so it draws on top, and it ignores raycasts so pointer hits
    /// reach the texture. The canvas starts inactive and Show activates it.
    /// </summary>
    private void BuildCanvasOverlay()
    {
        canvasObj = new GameObject("UVOverlayCanvas");
        Canvas canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;

        GameObject hostObj = new GameObject("UVDisplayHost");
        hostObj.transform.SetParent(canvasObj.transform, false);
        displayHost = hostObj.AddComponent<RectTransform>();
        displayHost.anchorMin = Vector2.zero;
        displayHost.anchorMax = Vector2.zero;
        displayHost.pivot = Vector2.zero;

        GameObject innerObj = new GameObject("UVDisplayInner");
        innerObj.transform.SetParent(hostObj.transform, false);
        innerRect = innerObj.AddComponent<RectTransform>();
        innerRect.anchorMin = Vector2.zero;
        innerRect.anchorMax = Vector2.one;
        innerRect.offsetMin = Vector2.zero;
        innerRect.offsetMax = Vector2.zero;

        displayAspect = innerObj.AddComponent<AspectRatioFitter>();
        displayAspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        displayAspect.aspectRatio = 1f;

        GameObject texObj = new GameObject("UVTextureDisplay");
        texObj.transform.SetParent(innerObj.transform, false);
        textureDisplay = texObj.AddComponent<RawImage>();
        textureDisplay.color = Color.white;
        StretchToParent(texObj.GetComponent<RectTransform>());

        GameObject wireObj = new GameObject("UVWireframeOverlay");
        wireObj.transform.SetParent(innerObj.transform, false);
        wireframeOverlay = wireObj.AddComponent<RawImage>();
        wireframeOverlay.color = Color.white;
        wireframeOverlay.raycastTarget = false;
        wireframeOverlay.enabled = wireframeVisible;
        StretchToParent(wireObj.GetComponent<RectTransform>());

        canvasObj.SetActive(false);
        overlayBuilt = true;
    }

    private void StretchToParent(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Requires displayHost, so it only runs after BuildCanvasOverlay. The helpers it adds sit on
    /// the host, so they are deactivated with the canvas. Only newly created helpers get their
    /// references filled in, while the previewPanel-to-panController and channelToggle links are
    /// set again on every call.
    /// </summary>
    private void EnsureComponents()
    {
        GameObject host = displayHost.gameObject;

        if (previewPanel == null)
        {
            previewPanel = host.AddComponent<UVPreviewPanel>();
            previewPanel.textureDisplay = textureDisplay;
            previewPanel.wireframeOverlay = wireframeOverlay;
            previewPanel.paintEngine = paintEngine;
        }
        if (panController == null)
        {
            panController = host.AddComponent<UVPanController>();
            panController.textureDisplay = textureDisplay;
            panController.wireframeOverlay = wireframeOverlay;
        }
        previewPanel.panController = panController;
        if (channelToggle != null)
        {
            channelToggle.previewPanel = previewPanel;
            channelToggle.paintEngine = paintEngine;
        }

        if (paintTarget == null)
        {
            paintTarget = host.AddComponent<UVPaintTarget>();
            paintTarget.previewPanel = previewPanel;
            paintTarget.paintEngine = paintEngine;
            paintTarget.channelErase = FindObjectOfType<JalnoNor.PBR.ChannelEraseTarget>();
        }
        if (uvPainter == null)
        {
            uvPainter = host.AddComponent<UVPainter>();
            uvPainter.previewPanel = previewPanel;
            uvPainter.paintEngine = paintEngine;
            uvPainter.target = paintTarget;
            uvPainter.compositor = FindObjectOfType<DecalCompositor>();
        }
        if (rotationSolver == null)
        {
            // Created on its own root object when none exists, so it is not tied to the canvas's
            // active state.
            rotationSolver = FindObjectOfType<BrushRotationSolver>();
            if (rotationSolver == null)
            {
                GameObject go = new GameObject("BrushRotationSolver");
                rotationSolver = go.AddComponent<BrushRotationSolver>();
                rotationSolver.paintEngine = paintEngine;
            }
        }

        if (cursorOverlay == null)
        {
            cursorOverlay = host.AddComponent<UVCursorOverlay>();
            cursorOverlay.rotationSolver = rotationSolver;
            cursorOverlay.panController = panController;
            // The cursor overlay gets the aspect-fitted inner rect rather than the host, so it
            // lines up with the visible image.
            cursorOverlay.displayRect = innerRect;
            cursorOverlay.BuildUI();
        }
    }

    /// <summary>
    /// Every frame while visible, keeps the uGUI overlay aligned with the UI Toolkit element, the
    /// aspect matched to the current submesh, and the brush settings synced.
    /// </summary>
    private void LateUpdate()
    {
        if (!isVisible) return;
        if (root == null || uvDisplay == null || displayHost == null) return;
        AlignOverlay();
        SyncDisplayAspect();
        if (uvPainter != null) uvPainter.SyncBrushSettings();
    }

    /// <summary>
    /// UI Toolkit bounds are in panel units with y pointing down, while the overlay canvas uses
    /// screen pixels with y pointing up. Example: screen 1920x1080, root 960x540, element at x 100,
    /// y 50, size 300x200 gives x 200, width 600, height 400, y = 1080 - 250*2 = 580.
    /// </summary>
    private void AlignOverlay()
    {
        Rect rootWorld = root.worldBound;
        // Before the root has been laid out its size is zero, which would divide by zero, so the
        // host keeps its last placement.
        if (rootWorld.width <= 0f || rootWorld.height <= 0f) return;
        Rect ve = uvDisplay.worldBound;

        float scaleX = Screen.width / rootWorld.width;
        float scaleY = Screen.height / rootWorld.height;

        float x = ve.x * scaleX;
        float w = ve.width * scaleX;
        float h = ve.height * scaleY;
        float y = (Screen.height - (ve.y + ve.height) * scaleY);

        displayHost.anchoredPosition = new Vector2(x, y);
        displayHost.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// On first open the width is 42% of the parent but at least minPanelWidth. An unresolved
    /// parent counts as 1000 wide, giving 420. Later opens keep panelWidth and only clamp it to the
    /// current parent.
    /// </summary>
    private void ApplyPanelSize()
    {
        if (uvPanel == null) return;
        VisualElement parent = uvPanel.parent;
        float parentWidth = parent != null ? parent.resolvedStyle.width : 0f;
        if (!panelSizeInit)
        {
            if (parentWidth < 1f) parentWidth = 1000f;
            panelWidth = Mathf.Max(minPanelWidth, parentWidth * 0.42f);
            panelSizeInit = true;
        }
        ClampPanelSize();
        uvPanel.style.width = panelWidth;
    }

    private void ClampPanelSize()
    {
        VisualElement parent = uvPanel != null ? uvPanel.parent : null;
        if (parent == null) return;
        float parentWidth = Mathf.Max(1f, parent.resolvedStyle.width);
        // The upper bound never drops below the minimum, so Clamp always gets a valid range.
        // Example: a 1200 parent allows 320 to 1080, while a 400 parent gives max(320, 280) = 320
        // and pins the width there.
        float maxWidth = Mathf.Max(minPanelWidth, parentWidth - maxPanelMargin);
        panelWidth = Mathf.Clamp(panelWidth, minPanelWidth, maxWidth);
    }

    private void OnResizeDown(PointerDownEvent evt)
    {
        // Only the primary button starts a drag. Capturing the pointer keeps move and up events
        // arriving after the pointer leaves the thin handle.
        if (evt.button != 0) return;
        resizing = true;
        resizeGrabStart = evt.position;
        resizeGrabWidth = panelWidth;
        resizeHandle.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnResizeMove(PointerMoveEvent evt)
    {
        if (!resizing || !resizeHandle.HasPointerCapture(evt.pointerId)) return;
        // Positive x movement widens the panel, e.g. grab width 500 at x 800 and pointer now at
        // 740 gives 440 before clamping.
        Vector2 delta = (Vector2)evt.position - resizeGrabStart;
        panelWidth = resizeGrabWidth + delta.x;
        ClampPanelSize();
        uvPanel.style.width = panelWidth;
        evt.StopPropagation();
    }

    private void OnResizeUp(PointerUpEvent evt)
    {
        // Propagation is stopped on down, move and up so other handlers don't also act on the
        // drag.
        if (!resizing) return;
        resizing = false;
        if (resizeHandle.HasPointerCapture(evt.pointerId))
            resizeHandle.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    // --- wire toggle button visuals ---

    private void BuildWireButton()
    {
        // Replaces the button's text and children with a single icon element carrying the
        // uv-wire-icon class, which UpdateWireButton looks up by that class. The icon ignores
        // picking so clicks land on the button, and if the texture resource is missing the icon
        // simply has no image.
        if (wireBtn == null) return;
        wireBtn.text = "";
        wireBtn.Clear();

        // Render the triangle.png icon by default;
        // tints to accent on/off state in UpdateWireButton.
        var icon = new VisualElement();
        icon.AddToClassList("uv-wire-icon");
        icon.pickingMode = PickingMode.Ignore;
        var tex = UnityEngine.Resources.Load<Texture2D>("Icons/triangle");
        if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
        wireBtn.Add(icon);

        UpdateWireButton();
    }

    /// <summary>
    /// Adds the active and accent classes to the button and icon when on. When off it removes them
    /// and also resets the inline background, text, border and tint values to StyleKeyword.Null so
    /// that no inline colour keeps overriding the stylesheet. The theme is found lazily, including
    /// inactive objects, and is applied only when switching on.
    /// </summary>
    private void UpdateWireButton()
    {
        if (wireBtn == null) return;
        // Set classes directly on wireBtn + the icon child so the tint wins regardless of context.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var icon = wireBtn.Q(className: "uv-wire-icon");
        if (wireframeVisible)
        {
            wireBtn.AddToClassList("uv-wire-active");
            wireBtn.AddToClassList("accent-soft-bg");
            wireBtn.AddToClassList("accent-vivid-fg");
            wireBtn.AddToClassList("accent-vivid-border");
            if (icon != null) icon.AddToClassList("accent-vivid-image");
            if (theme != null) theme.Apply();
        }
        else
        {
            wireBtn.RemoveFromClassList("uv-wire-active");
            wireBtn.RemoveFromClassList("accent-soft-bg");
            wireBtn.RemoveFromClassList("accent-vivid-fg");
            wireBtn.RemoveFromClassList("accent-vivid-border");
            wireBtn.style.backgroundColor = StyleKeyword.Null;
            wireBtn.style.color = StyleKeyword.Null;
            wireBtn.style.borderTopColor = StyleKeyword.Null;
            wireBtn.style.borderRightColor = StyleKeyword.Null;
            wireBtn.style.borderBottomColor = StyleKeyword.Null;
            wireBtn.style.borderLeftColor = StyleKeyword.Null;
            if (icon != null)
            {
                icon.RemoveFromClassList("accent-vivid-image");
                icon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            }
        }
    }

    private void UpdateSubmeshLabel()
    {
        if (submeshLabel == null) return;
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        int idx = previewPanel != null ? previewPanel.currentSubmeshIndex : 0;
        if (count <= 0)
        {
            submeshLabel.text = "No meshes";
            submeshLabel.tooltip = "";
            return;
        }
        // Show the display name. The "(x/total)" indicator is
        // appended only when there's actually more than one submesh,
        // since "(1/1)" would be redundant.
        string name = paintEngine != null
            ? paintEngine.GetSubmeshDisplayName(idx)
            : "Mesh " + (idx + 1);
        // Example: index 1 of 3 named Body gives "Body  (2/3)"; with a single submesh only the
        // name is shown. The tooltip carries the same text.
        string full = count > 1 ? $"{name}  ({idx + 1}/{count})" : name;
        submeshLabel.text = full;
        submeshLabel.tooltip = full;
    }

    /// <summary>
    /// Ratio is width over height of the current submesh's resolution, e.g. 2048x1024 gives 2.0; an
    /// unknown or zero resolution falls back to square. LateUpdate calls this every frame, so it
    /// only writes when the value actually changes.
    /// </summary>
    public void SyncDisplayAspect()
    {
        if (displayAspect == null) return;
        float ratio = 1f;
        int idx = previewPanel != null ? previewPanel.currentSubmeshIndex : 0;
        Vector2Int res = paintEngine != null ? paintEngine.GetSubmeshResolution(idx) : Vector2Int.zero;
        if (res.x > 0 && res.y > 0) ratio = (float)res.x / res.y;
        if (!Mathf.Approximately(displayAspect.aspectRatio, ratio))
            displayAspect.aspectRatio = ratio;
    }

    private void UpdateResolutionLabel()
    {
        if (resolutionLabel == null) return;
        int idx = previewPanel != null ? previewPanel.currentSubmeshIndex : 0;
        Vector2Int res = paintEngine != null ? paintEngine.GetSubmeshResolution(idx) : Vector2Int.zero;
        // Shows e.g. "2048 x 1024", or an empty label when the resolution is unknown.
        if (res.x > 0 && res.y > 0)
            resolutionLabel.text = $"{res.x} x {res.y}";
        else
            resolutionLabel.text = "";
    }

    private void RefreshPaintOpacity()
    {
        if (paintOpacity != null) paintOpacity.Refresh();
    }

    private void RefreshChannelReadout()
    {
        if (channelToggle != null) channelToggle.Refresh();
    }

    private void OnDestroy()
    {
        // The canvas is a separate root object, not a child of this one, so it must be destroyed
        // explicitly; this also removes the helpers added to its display host.
        if (canvasObj != null) Destroy(canvasObj);
    }
}
