/*
 * Shows a movable, resizable framed window inside a UI Toolkit host, copies the screen pixels
 * under its inner image area into a texture, and previews that texture as a tile grid. Setup must
 * run first: it stores the controller, host and document, builds the element tree, and attaches
 * the root to the host. Header and edge or corner handlers change posX, posY, width and height,
 * then ClampToHost and ApplyLayout push those values to the root style. The Test button saves the
 * layout and starts a coroutine that captures, crops and tiles; a second press restores the saved
 * layout. Close and Save go to the controller, and Dispose tears down the elements, the texture
 * and the GameObject.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

public class CaptureRefWindow : MonoBehaviour
{
    /// <summary>
    /// The title, side and bottom thicknesses are subtracted from the window size wherever the
    /// inner image size is needed: minimum size, corner aspect lock and the size label. Changing
    /// one affects all three places.
    /// </summary>
    public float titleBarHeight = 29f;
    public float sideBarThickness = 14f;
    // Thicker stock at the bottom than at the sides.
    public float bottomBarThickness = 15f;
    /// <summary>
    /// Rows and columns in the tile preview; values below 1 are treated as 1, and 3 gives nine
    /// cells.
    /// </summary>
    public int tileCount = 3;

    /// <summary>
    /// Receives close and save requests; when null, those two buttons do nothing.
    /// </summary>
    public ReferenceImageController controller;
    public VisualElement host;
    public UIDocument uiDocument;

    /// <summary>
    /// Mirrors the display state set by SetHidden.
    /// </summary>
    public bool hidden;

    /// <summary>
    /// Top-left corner of the root relative to the host, in panel units; ApplyLayout writes these
    /// and the size to the root style.
    /// </summary>
    public float posX;
    public float posY;
    public float width = 360f;
    public float height = 308f;
    /// <summary>
    /// Overwritten by RecomputeMinSize in Setup; these defaults equal that result: 128 + 2×14 = 156
    /// and 128 + 29 + 15 = 172.
    /// </summary>
    public float minWidth = 156f;
    public float minHeight = 172f;

    // Minimum inner image dimension; the minimum window size is this plus
    // the side, title and bottom bars.
    public float captureMinInner = 128f;

    // Tiling mode toggles, one menu item each.
    public bool dup;
    /// <summary>
    /// Each flag is set through its Set method, which also restyles the matching menu item.
    /// </summary>
    public bool flipDup;
    public bool wrap;
    public bool flipWrap;

    public VisualElement root;
    // Title-bar chrome: a single full-width backdrop behind the whole
    // header. Title text and the header buttons sit on top of it.
    public VisualElement header;
    public VisualElement body;
    public VisualElement frameBorder;
    public VisualElement leftBar;
    public VisualElement rightBar;
    public VisualElement bottomBar;
    public VisualElement topEdge;
    public VisualElement cornerBL;
    public VisualElement cornerBR;
    public Label sizeLabel;
    public Label titleLabel;
    public Button closeButton;
    public Button menuButton;
    public VisualElement menuPanel;
    public bool menuOpen;

    public Button dupButton;
    public Button flipDupButton;
    public Button wrapButton;
    public Button flipWrapButton;
    public Button testButton;
    public Button saveButton;

    public VisualElement tilePreview;
    public Texture2D capturedTexture;
    /// <summary>
    /// True while the tiled preview is showing; the next Test press then reverts instead of
    /// capturing again.
    /// </summary>
    public bool testActive;
    /// <summary>
    /// Window layout saved when Test was pressed, restored by RevertToCapturedLayout.
    /// </summary>
    public float capturedPosX;
    public float capturedPosY;
    public float capturedWidth;
    public float capturedHeight;

    /// <summary>
    /// Drag state: moving is for header drags; resizing plus the four side flags say which edges a
    /// resize moves.
    /// </summary>
    bool moving;
    bool resizing;
    bool resL;
    bool resR;
    bool resT;
    bool resB;
    /// <summary>
    /// Handle that holds pointer capture during a resize, kept so move and up events can check and
    /// release it.
    /// </summary>
    VisualElement resizeCaptureElement;
    /// <summary>
    /// Pointer position and layout at press time. Each move recomputes from these and the total
    /// delta, so a drag held back at the host edge tracks the pointer again once it returns.
    /// </summary>
    Vector2 grabStartPanel;
    float grabStartX;
    float grabStartY;
    float grabStartW;
    float grabStartH;

    /// <summary>
    /// Positions a new window centred in the host and staggered by cascadeIndex, builds its
    /// elements and attaches it; the other methods touch root and host, so they expect this to have
    /// run.
    /// </summary>
    public void Setup(ReferenceImageController owner, VisualElement hostElement, UIDocument doc, int cascadeIndex)
    {
        controller = owner;
        host = hostElement;
        uiDocument = doc;

        RecomputeMinSize();
        // New windows open at the default size clamped to the host, centred
        // and offset by the cascade index so successive windows stagger.
        float hostW = host.resolvedStyle.width;
        float hostH = host.resolvedStyle.height;
        // The host's resolved size can be NaN or zero before its first layout pass, so a fixed
        // fallback keeps the centring arithmetic finite.
        if (float.IsNaN(hostW) || hostW < 1f) hostW = 800f;
        if (float.IsNaN(hostH) || hostH < 1f) hostH = 600f;
        width = Mathf.Clamp(width, minWidth, hostW);
        height = Mathf.Clamp(height, minHeight, hostH);
        // The stagger repeats every eight windows: index 10 gives 10 % 8 = 2, so the offset is 48.
        float cascadeOffset = 24f * (cascadeIndex % 8);
        // With an 800-wide host, width 360 and offset 48, posX = (800 − 360) × 0.5 + 48 = 268.
        posX = (hostW - width) * 0.5f + cascadeOffset;
        posY = (hostH - height) * 0.5f + cascadeOffset;

        BuildVisuals();
        // The cascade offset can push the window past the host's right or bottom edge, so it is
        // clamped before the first layout is applied.
        ClampToHost();
        ApplyLayout();
        // Layout is applied before adding to the host so the window appears in place, and
        // BringToFront puts it above earlier windows.
        host.Add(root);
        root.BringToFront();
    }

    public void RecomputeMinSize()
    {
        // With the defaults this gives 128 + 28 = 156 wide and 128 + 29 + 15 = 172 tall.
        minWidth = captureMinInner + 2f * sideBarThickness;
        minHeight = captureMinInner + titleBarHeight + bottomBarThickness;
    }

    void BuildVisuals()
    {
        // Children are added in stacking order: later siblings draw over earlier ones and get
        // pointer picks first. The order is body, tile preview, frame, side and bottom bars,
        // header, menu, top edge, then corners.
        root = new VisualElement();
        root.name = "capture-window";
        root.AddToClassList("capture-window");
        root.style.position = UnityEngine.UIElements.Position.Absolute;

        // Image body sits behind the frame border; the frame border only
        // covers the inset edges (title/corner/side/bottom bars), so the
        // body's outer 3px ring shows through as the image's own border.
        body = new VisualElement();
        body.name = "capture-window-body";
        body.AddToClassList("capture-window-body");
        // Ignoring picks lets presses on the image area fall through to the root, which closes the
        // menu.
        body.pickingMode = PickingMode.Ignore;
        root.Add(body);

        // Tile preview sibling to body. Hidden until a capture is taken;
        // OnTest shows the captured image in tileCount x tileCount
        // arrangement so the user can judge how it tiles.
        tilePreview = new VisualElement();
        tilePreview.name = "capture-window-tile";
        tilePreview.AddToClassList("capture-window-tile");
        tilePreview.pickingMode = PickingMode.Ignore;
        tilePreview.style.display = DisplayStyle.None;
        root.Add(tilePreview);

        frameBorder = new VisualElement();
        frameBorder.name = "capture-window-frame";
        frameBorder.AddToClassList("capture-window-frame");
        // The frame is decoration only, so presses pass through it to the root.
        frameBorder.pickingMode = PickingMode.Ignore;
        root.Add(frameBorder);

        leftBar = new VisualElement();
        leftBar.name = "capture-window-left";
        leftBar.AddToClassList("capture-window-bar");
        leftBar.AddToClassList("capture-window-left");
        // Each handle is registered with the edges it moves; the left bar moves only the left
        // edge.
        RegisterResize(leftBar, left: true, right: false, top: false, bottom: false);
        root.Add(leftBar);

        rightBar = new VisualElement();
        rightBar.name = "capture-window-right";
        rightBar.AddToClassList("capture-window-bar");
        rightBar.AddToClassList("capture-window-right");
        RegisterResize(rightBar, left: false, right: true, top: false, bottom: false);
        root.Add(rightBar);

        bottomBar = new VisualElement();
        bottomBar.name = "capture-window-bottom";
        bottomBar.AddToClassList("capture-window-bar");
        bottomBar.AddToClassList("capture-window-bottom");
        RegisterResize(bottomBar, left: false, right: false, top: false, bottom: true);
        root.Add(bottomBar);

        sizeLabel = new Label();
        sizeLabel.name = "capture-window-size";
        sizeLabel.AddToClassList("capture-window-size");
        // Presses over the size text still reach the bottom bar and start a bottom-edge resize.
        sizeLabel.pickingMode = PickingMode.Ignore;
        bottomBar.Add(sizeLabel);

        header = new VisualElement();
        header.name = "capture-window-header";
        header.AddToClassList("capture-window-header");
        root.Add(header);

        titleLabel = new Label("CF");
        titleLabel.AddToClassList("capture-window-title");
        // Presses over the title text reach the header, so the window can still be dragged from
        // there.
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        closeButton = new Button();
        closeButton.text = "X";
        closeButton.AddToClassList("capture-window-close");
        closeButton.clicked += () =>
        {
            // The window does not hide itself; the controller decides what closing means.
            if (controller != null) controller.HideCaptureRef(this);
        };
        header.Add(closeButton);

        menuButton = new Button();
        menuButton.AddToClassList("capture-window-menu-btn");
        var menuGlyph = new VisualElement();
        menuGlyph.AddToClassList("ref-window-menu-tri");
        menuGlyph.pickingMode = PickingMode.Ignore;
        // The caret is drawn by a shared mesh callback rather than by text or an image.
        menuGlyph.generateVisualContent += RefWindowGlyphs.DrawMenuCaret;
        menuButton.Add(menuGlyph);
        menuButton.clicked += () => ToggleMenu();
        header.Add(menuButton);

        testButton = new Button();
        testButton.text = "Test";
        testButton.AddToClassList("capture-window-test");
        testButton.clicked += () => OnTest();
        header.Add(testButton);

        saveButton = new Button();
        saveButton.text = "Save";
        saveButton.AddToClassList("capture-window-save");
        saveButton.clicked += () => OnSave();
        header.Add(saveButton);

        // Built after the header so the menu panel stacks above the header and its buttons.
        BuildMenu();

        topEdge = new VisualElement();
        topEdge.name = "capture-window-top-edge";
        topEdge.AddToClassList("capture-window-top-edge");
        // Added after the header, so where its area overlaps the header, presses start a top
        // resize rather than a move.
        RegisterResize(topEdge, left: false, right: false, top: true, bottom: false);
        root.Add(topEdge);

        cornerBL = new VisualElement();
        cornerBL.name = "capture-window-corner-bl";
        cornerBL.AddToClassList("capture-window-corner");
        cornerBL.AddToClassList("capture-window-corner-bl");
        // The corners set two edges each, which sends their moves to the aspect-locked path.
        RegisterResize(cornerBL, left: true, right: false, top: false, bottom: true);
        root.Add(cornerBL);

        cornerBR = new VisualElement();
        cornerBR.name = "capture-window-corner-br";
        cornerBR.AddToClassList("capture-window-corner");
        cornerBR.AddToClassList("capture-window-corner-br");
        RegisterResize(cornerBR, left: false, right: true, top: false, bottom: true);
        root.Add(cornerBR);

        // Presses on the header start a window move, which continues until pointer up.
        header.RegisterCallback<PointerDownEvent>(OnHeaderPointerDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderPointerMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderPointerUp);

        // Handlers that stop propagation keep their presses from reaching this callback, which is
        // why they close the menu themselves.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown);
    }

    void RegisterResize(VisualElement handle, bool left, bool right, bool top, bool bottom)
    {
        // The lambda captures this handle and its edge flags; move and up are shared and read the
        // flags stored at press time.
        handle.RegisterCallback<PointerDownEvent>((evt) => OnResizePointerDown(evt, handle, left, right, top, bottom));
        handle.RegisterCallback<PointerMoveEvent>(OnResizePointerMove);
        handle.RegisterCallback<PointerUpEvent>(OnResizePointerUp);
    }

    void OnRootPointerDown(PointerDownEvent evt)
    {
        // Click anywhere in the window closes the Dup / Wrap menu.
        CloseMenu();
    }

    void BuildMenu()
    {
        // Four toggle items, one per tiling mode.
        menuPanel = new VisualElement();
        menuPanel.name = "capture-window-menu";
        menuPanel.AddToClassList("ref-window-menu");
        menuPanel.style.display = DisplayStyle.None;

        // Each item flips its current flag through the setter, so the item's styling follows the
        // value.
        dupButton = MakeToggleItem("Dup", () => SetDup(!dup));
        flipDupButton = MakeToggleItem("Flip Dup", () => SetFlipDup(!flipDup));
        wrapButton = MakeToggleItem("Wrap", () => SetWrap(!wrap));
        flipWrapButton = MakeToggleItem("Flip Wrap", () => SetFlipWrap(!flipWrap));

        menuPanel.Add(dupButton);
        menuPanel.Add(flipDupButton);
        menuPanel.Add(wrapButton);
        menuPanel.Add(flipWrapButton);

        root.Add(menuPanel);
    }

    Button MakeToggleItem(string label, System.Action onClick)
    {
        var b = new Button();
        b.text = label;
        b.AddToClassList("ref-window-menu-item");
        b.clicked += () => onClick();
        return b;
    }

    public void ToggleMenu()
    {
        if (menuOpen) CloseMenu();
        else OpenMenu();
    }

    public void OpenMenu()
    {
        if (menuPanel == null) return;
        menuOpen = true;
        menuPanel.style.display = DisplayStyle.Flex;
        // Raises the panel within the root, then the whole window within the host, so the menu is
        // not covered by another window.
        menuPanel.BringToFront();
        if (root != null) root.BringToFront();
    }

    public void CloseMenu()
    {
        if (menuPanel == null) return;
        menuOpen = false;
        menuPanel.style.display = DisplayStyle.None;
    }

    public void SetDup(bool on)
    {
        dup = on;
        UpdateToggleVisual(dupButton, on);
    }

    public void SetFlipDup(bool on)
    {
        flipDup = on;
        UpdateToggleVisual(flipDupButton, on);
    }

    public void SetWrap(bool on)
    {
        wrap = on;
        UpdateToggleVisual(wrapButton, on);
    }

    public void SetFlipWrap(bool on)
    {
        flipWrap = on;
        UpdateToggleVisual(flipWrapButton, on);
    }

    void UpdateToggleVisual(Button btn, bool on)
    {
        // Guards calls to the setters before BuildMenu has created the items.
        if (btn == null) return;
        if (on) btn.AddToClassList("ref-window-menu-item-on");
        else btn.RemoveFromClassList("ref-window-menu-item-on");
    }

    /// <summary>
    /// Test toggles: the first press saves the layout and starts a capture, and the second press
    /// reverts.
    /// </summary>
    void OnTest()
    {
        CloseMenu();
        // StartCoroutine needs an active and enabled behaviour.
        if (!isActiveAndEnabled) return;
        if (testActive)
        {
            RevertToCapturedLayout();
            return;
        }
        // Saved before capturing so a revert returns the window to its pre-test layout, even if it
        // was moved or resized while the preview showed.
        capturedPosX = posX;
        capturedPosY = posY;
        capturedWidth = width;
        capturedHeight = height;
        StartCoroutine(CaptureAndPreviewRoutine());
    }

    void OnSave()
    {
        CloseMenu();
        // There is nothing to save until a capture has succeeded; the controller performs the
        // save.
        if (capturedTexture == null) return;
        if (controller != null) controller.SaveCaptureRef(this);
    }

    void RevertToCapturedLayout()
    {
        posX = capturedPosX;
        posY = capturedPosY;
        width = capturedWidth;
        height = capturedHeight;
        // The host may have changed size since the layout was saved, so the restored values are
        // clamped again.
        ClampToHost();
        ApplyLayout();
        if (tilePreview != null)
        {
            tilePreview.style.display = DisplayStyle.None;
            tilePreview.Clear();
        }
        SetTestActive(false);
    }

    void SetTestActive(bool on)
    {
        testActive = on;
        if (testButton == null) return;
        if (on) testButton.AddToClassList("capture-window-test-on");
        else testButton.RemoveFromClassList("capture-window-test-on");
    }

    IEnumerator CaptureAndPreviewRoutine()
    {
        // Hide tilePreview first so the captured screenshot is the actual
        // rendered source, not a tile preview from a previous Test pass.
        if (tilePreview != null)
        {
            tilePreview.style.display = DisplayStyle.None;
            tilePreview.Clear();
        }

        // Waiting to the end of the frame lets the frame with the preview hidden finish rendering
        // before the screenshot is read.
        yield return new WaitForEndOfFrame();

        // If the rect cannot be computed, the routine stops with testActive still false, so the
        // next press tries again.
        if (!GetBodyCaptureRect(out int rectX, out int rectY, out int rectW, out int rectH)) yield break;

        Texture2D screen = ScreenCapture.CaptureScreenshotAsTexture();
        if (screen == null) yield break;

        // Keeps the read inside the screenshot: on a 1920-wide screen, rectX 1900 with rectW 100
        // becomes width 1920 − 1900 = 20.
        rectX = Mathf.Clamp(rectX, 0, screen.width - 1);
        rectY = Mathf.Clamp(rectY, 0, screen.height - 1);
        rectW = Mathf.Clamp(rectW, 1, screen.width - rectX);
        rectH = Mathf.Clamp(rectH, 1, screen.height - rectY);

        Color[] pixels = screen.GetPixels(rectX, rectY, rectW, rectH);
        // The full screenshot is freed once the cropped pixels are copied out.
        Destroy(screen);

        // RGB24 drops alpha, and Repeat wrap lets the texture tile when sampled beyond 0–1.
        Texture2D captured = new Texture2D(rectW, rectH, TextureFormat.RGB24, false);
        captured.name = "CaptureRef";
        captured.wrapMode = TextureWrapMode.Repeat;
        captured.filterMode = FilterMode.Bilinear;
        captured.SetPixels(pixels);
        captured.Apply(updateMipmaps: false);

        // The previous capture is destroyed before it is replaced, so repeated tests keep only one
        // texture.
        if (capturedTexture != null) Destroy(capturedTexture);
        capturedTexture = captured;

        BuildTiledPreview();
        SetTestActive(true);
    }

    bool GetBodyCaptureRect(out int x, out int y, out int w, out int h)
    {
        x = y = w = h = 0;
        if (body == null || uiDocument == null)
        {
            return false;
        }

        // Both bounds are in panel units; the panel root's size relative to the screen size gives
        // the panel-to-pixel scale.
        Rect bodyBound = body.worldBound;
        Rect panelBound = uiDocument.rootVisualElement.worldBound;
        if (panelBound.width <= 0f || panelBound.height <= 0f) return false;

        // A 1920-pixel screen over a 960-unit panel gives scaleX = 2.
        float scaleX = Screen.width / panelBound.width;
        float scaleY = Screen.height / panelBound.height;

        // Trim 3 panel-px on each side so the capture does not include the
        // body's 3px border.
        const float trimBorder = 3f;
        // With scale 2 and the body at x = 100, the left edge is (100 + 3) × 2 = 206 pixels.
        float leftScreen = (bodyBound.x + trimBorder) * scaleX;
        float topScreen = (bodyBound.y + trimBorder) * scaleY;
        float widthScreen = (bodyBound.width - 2f * trimBorder) * scaleX;
        float heightScreen = (bodyBound.height - 2f * trimBorder) * scaleY - 1f;

        // A body that is too small after trimming yields no capture.
        if (widthScreen < 2f || heightScreen < 2f) return false;

        // Panel y grows downward, but GetPixels counts rows from the bottom. With a screen height
        // of 1080, top 200 and height 400, the bottom is 1080 − 600 = 480.
        float bottomScreen = Screen.height - (topScreen + heightScreen);

        x = Mathf.RoundToInt(leftScreen);
        y = Mathf.RoundToInt(bottomScreen);
        w = Mathf.RoundToInt(widthScreen);
        h = Mathf.RoundToInt(heightScreen);
        return true;
    }

    void BuildTiledPreview()
    {
        if (tilePreview == null || capturedTexture == null) return;
        tilePreview.Clear();

        int tile = Mathf.Max(1, tileCount);
        // Each tile row is a horizontal flex strip with tile slots that
        // stretch to fill the row's width (tilePreview is vertically the
        // flex container so the rows take the window height / tile).
        // Slots within each row stretch horizontally and show
        // capturedTexture stretched.
        StyleBackground bg = new StyleBackground(capturedTexture);
        for (int row = 0; row < tile; row++)
        {
            VisualElement rowEl = new VisualElement();
            rowEl.style.flexDirection = FlexDirection.Row;
            rowEl.style.flexGrow = 1f;
            // Grow 1 with basis 0 splits the preview height equally among rows regardless of
            // content; cells do the same across each row.
            rowEl.style.flexBasis = 0f;
            rowEl.pickingMode = PickingMode.Ignore;
            tilePreview.Add(rowEl);

            for (int col = 0; col < tile; col++)
            {
                VisualElement cell = new VisualElement();
                cell.style.flexGrow = 1f;
                cell.style.flexBasis = 0f;
                cell.style.backgroundImage = bg;
                cell.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
                cell.pickingMode = PickingMode.Ignore;
                rowEl.Add(cell);
            }
        }

        tilePreview.style.display = DisplayStyle.Flex;
    }

    void OnHeaderPointerDown(PointerDownEvent evt)
    {
        // Only the primary button drags.
        if (evt.button != 0) return;
        CloseMenu();
        // The close / menu / test / save buttons overlay the header. Their
        // clicks would otherwise be blocked by the pointer capture taken
        // for dragging, so bail before grabbing.
        var clickTarget = evt.target as VisualElement;
        if (clickTarget != null)
        {
            if (closeButton != null && (clickTarget == closeButton || closeButton.Contains(clickTarget))) return;
            if (menuButton != null && (clickTarget == menuButton || menuButton.Contains(clickTarget))) return;
            if (testButton != null && (clickTarget == testButton || testButton.Contains(clickTarget))) return;
            if (saveButton != null && (clickTarget == saveButton || saveButton.Contains(clickTarget))) return;
        }
        // Raises the window above other windows before it is dragged.
        root.BringToFront();
        moving = true;
        grabStartPanel = evt.position;
        grabStartX = posX;
        grabStartY = posY;
        // Capture keeps move and up events coming to the header even when the pointer leaves it.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderPointerMove(PointerMoveEvent evt)
    {
        if (!moving) return;
        // Ignores pointers other than the one that started the drag.
        if (!header.HasPointerCapture(evt.pointerId)) return;
        // Pressing at (50, 10) from posX 100 and moving to (80, 40) gives posX 130 and posY +30,
        // before clamping.
        Vector2 delta = (Vector2)evt.position - grabStartPanel;
        posX = grabStartX + delta.x;
        posY = grabStartY + delta.y;
        ClampToHost();
        ApplyLayout();
        evt.StopPropagation();
    }

    void OnHeaderPointerUp(PointerUpEvent evt)
    {
        if (!moving) return;
        moving = false;
        // Capture is released only if this header still holds it for that pointer.
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnResizePointerDown(PointerDownEvent evt, VisualElement handle, bool left, bool right, bool top, bool bottom)
    {
        // Only the primary button resizes.
        if (evt.button != 0) return;
        CloseMenu();
        root.BringToFront();
        resizing = true;
        resL = left;
        resR = right;
        resT = top;
        resB = bottom;
        resizeCaptureElement = handle;
        grabStartPanel = evt.position;
        grabStartX = posX;
        grabStartY = posY;
        grabStartW = width;
        grabStartH = height;
        handle.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnResizePointerMove(PointerMoveEvent evt)
    {
        if (!resizing) return;
        if (resizeCaptureElement == null) return;
        if (!resizeCaptureElement.HasPointerCapture(evt.pointerId)) return;

        Vector2 delta = (Vector2)evt.position - grabStartPanel;

        // The floor of 1 keeps the clamp upper bounds positive.
        float hostW = Mathf.Max(1f, host.resolvedStyle.width);
        float hostH = Mathf.Max(1f, host.resolvedStyle.height);

        // Corner drags (both axes set): aspect-lock. The image grows and
        // shrinks proportionally along the grab diagonal.
        bool isCorner = (resL || resR) && (resT || resB);
        if (isCorner)
        {
            ResizeCornerAspect(delta, hostW, hostH);
            evt.StopPropagation();
            return;
        }

        // Side / top / bottom edge drag: free axis change.
        // Pin the opposite edge so the window grows around the grab point.
        float newX = grabStartX;
        float newY = grabStartY;
        float newW = grabStartW;
        float newH = grabStartH;

        if (resL)
        {
            float rightEdge = grabStartX + grabStartW;
            // The right edge stays put. With start x 100 and width 300, the right edge is 400; a
            // delta.x of −50 gives width 350 and x 50. The upper bound of rightEdge stops x from
            // going below 0.
            newW = Mathf.Clamp(grabStartW - delta.x, minWidth, rightEdge);
            newX = rightEdge - newW;
        }
        else if (resR)
        {
            // The left edge stays put, and the width can reach only as far as the host's right
            // side.
            newW = Mathf.Clamp(grabStartW + delta.x, minWidth, hostW - grabStartX);
        }

        if (resT)
        {
            float bottomEdge = grabStartY + grabStartH;
            // The bottom edge stays put; capping at bottomEdge stops y from going below 0.
            newH = Mathf.Clamp(grabStartH - delta.y, minHeight, bottomEdge);
            newY = bottomEdge - newH;
        }
        else if (resB)
        {
            // The top edge stays put, and the height can reach only as far as the host's bottom.
            newH = Mathf.Clamp(grabStartH + delta.y, minHeight, hostH - grabStartY);
        }

        posX = newX;
        posY = newY;
        width = newW;
        height = newH;
        ClampToHost();
        ApplyLayout();
        evt.StopPropagation();
    }

    /// <summary>
    /// Scales the image by projecting the pointer delta onto the diagonal from the fixed corner to
    /// the grabbed one. The ratio is 1 plus the projected length divided by the diagonal length,
    /// and both image dimensions are multiplied by it.
    /// </summary>
    void ResizeCornerAspect(Vector2 delta, float hostW, float hostH)
    {
        // Image = window - stock, so aspect lock must operate on image
        // dims, not on the chrome-padded window. Convert outer-window
        // delta to image-local before deriving the ratio, then convert
        // max/min bounds back into window coords when clamping.
        float sideStock = 2f * sideBarThickness;
        float barStock = titleBarHeight + bottomBarThickness;

        // A 360×308 window holds a 332×264 image.
        float grabImgW = grabStartW - sideStock;
        float grabImgH = grabStartH - barStock;
        if (grabImgW < 1f || grabImgH < 1f) return;

        // For a left grab the x component is negative, so dragging left (negative delta.x)
        // projects positively and grows the image.
        Vector2 grabDirLocal = new Vector2(
            resL ? -grabImgW : grabImgW,
            resT ? -grabImgH : grabImgH);
        float grabMagLocal = grabDirLocal.magnitude;
        if (grabMagLocal < 1f) return;

        Vector2 unitLocal = grabDirLocal / grabMagLocal;
        // With a 332×264 image the diagonal is about 424.2; a delta of 42.42 along it gives a
        // ratio of 1.1, and an image of about 365×290.
        float ratio = 1f + Vector2.Dot(delta, unitLocal) / grabMagLocal;

        // Room available for the window: a left grab keeps the right edge, so the width can reach
        // that edge; a right grab can reach the host's right side.
        float fixedEdgeXMax = resL ? (grabStartX + grabStartW) : (hostW - grabStartX);
        float fixedEdgeYMax = resT ? (grabStartY + grabStartH) : (hostH - grabStartY);

        // Image-local ratio bounds derived from host (fixed-edge) and from
        // the image minimum.
        float maxRatioX = (fixedEdgeXMax - sideStock) / grabImgW;
        float maxRatioY = (fixedEdgeYMax - barStock) / grabImgH;
        float maxRatio = Mathf.Min(maxRatioX, maxRatioY);

        float minRatioX = (minWidth - sideStock) / grabImgW;
        float minRatioY = (minHeight - barStock) / grabImgH;
        // Taking the smaller floor lets the ratio fall until both axes reach their minimum; the
        // axis that reaches its floor first is held there by the Max below.
        float minRatio = Mathf.Min(minRatioX, minRatioY);

        // When host is smaller than min in either axis, minRatio > maxRatio;
        // clamp up so ratio bounds are sensible.
        if (maxRatio < minRatio) maxRatio = minRatio;

        ratio = Mathf.Clamp(ratio, minRatio, maxRatio);

        float newImgW = Mathf.Max(grabImgW * ratio, minWidth - sideStock);
        float newImgH = Mathf.Max(grabImgH * ratio, minHeight - barStock);

        // Convert back to outer-window dims for layout. Non-square scale
        // occurs here when the floor kicks in on a single axis: only the
        // small image-dim gets raised, the other still tracks ratio.
        float newW = Mathf.Max(newImgW + sideStock, minWidth);
        float newH = Mathf.Max(newImgH + barStock, minHeight);

        // The corner opposite the grab stays fixed: the right edge for a left grab, the left edge
        // otherwise.
        float newX = resL ? (grabStartX + grabStartW) - newW : grabStartX;
        float newY = resT ? (grabStartY + grabStartH) - newH : grabStartY;

        posX = newX;
        posY = newY;
        width = newW;
        height = newH;
        // The final clamp catches any window size that still exceeds the host.
        ClampToHost();
        ApplyLayout();
    }

    void OnResizePointerUp(PointerUpEvent evt)
    {
        if (!resizing) return;
        resizing = false;
        // Capture is released only if this handle still holds it for that pointer.
        if (resizeCaptureElement != null && resizeCaptureElement.HasPointerCapture(evt.pointerId))
            resizeCaptureElement.ReleasePointer(evt.pointerId);
        // Cleared so a later move without a press is ignored.
        resizeCaptureElement = null;
        evt.StopPropagation();
    }

    public void ClampToHost()
    {
        if (host == null) return;
        float hostW = Mathf.Max(1f, host.resolvedStyle.width);
        float hostH = Mathf.Max(1f, host.resolvedStyle.height);
        // Size is clamped first so the position bounds below use the final size. In an 800 host
        // with width 360, posX 500 becomes 440.
        width = Mathf.Clamp(width, minWidth, hostW);
        height = Mathf.Clamp(height, minHeight, hostH);

        // Position clamps to (0, host - size) so every edge stays within
        // the host bounds.
        float xMax = Mathf.Max(0f, hostW - width);
        float yMax = Mathf.Max(0f, hostH - height);
        posX = Mathf.Clamp(posX, 0f, xMax);
        posY = Mathf.Clamp(posY, 0f, yMax);
    }

    void ApplyLayout()
    {
        // Nothing is styled until BuildVisuals has created the root.
        if (root == null) return;
        root.style.left = posX;
        root.style.top = posY;
        root.style.width = width;
        root.style.height = height;
        UpdateSizeLabel();
    }

    void UpdateSizeLabel()
    {
        if (sizeLabel == null) return;
        // The label shows inner image pixels in panel units: a 360×308 window reads "332,264".
        int innerW = Mathf.RoundToInt(width - 2f * sideBarThickness);
        int innerH = Mathf.RoundToInt(height - titleBarHeight - bottomBarThickness);
        sizeLabel.text = innerW.ToString() + "," + innerH.ToString();
    }

    public void ApplyClamp()
    {
        ClampToHost();
        ApplyLayout();
    }

    public void SetHidden(bool h)
    {
        // Hiding only changes display; the position and size are kept.
        hidden = h;
        if (root != null)
            root.style.display = h ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public void Show()
    {
        SetHidden(false);
        if (root != null)
        {
            // The host may have changed size while the window was hidden, so it is clamped on
            // show.
            ClampToHost();
            ApplyLayout();
            root.BringToFront();
        }
    }

    public void Dispose()
    {
        if (root != null)
        {
            // Detached from the host first, so the window disappears even before the GameObject is
            // destroyed.
            root.RemoveFromHierarchy();
            root = null;
        }
        if (capturedTexture != null)
        {
            Destroy(capturedTexture);
            capturedTexture = null;
        }
        // Unity's overloaded equality treats an already destroyed component as null, which skips a
        // second Destroy.
        if (this != null) Destroy(gameObject);
    }
}
