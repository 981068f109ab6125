/*
 * Shows one reference image as a floating frame inside a host element, with a title strip, option
 * menu and resize grip. Setup adds the helper components, builds the element tree, fits the frame
 * to the image and places it cascaded and clamped inside the host. The frame's geometry lives in
 * fields: posX, posY, width and height in host panel pixels, plus zoom, pan and rotation of the
 * image inside it. ApplyClamp is the single step that clamps these fields and writes them to the
 * styles. Drag and wheel handlers change the fields from values saved at the grab start, and
 * GetScreenRect converts the same fields into screen pixels for the painting tools. Dispose
 * removes the elements and destroys the textures the window owns.
 */
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// One floating reference image over the viewport. The window is the image's frame: it is moved by
/// its title strip, resized from its corner, and the image inside is fitted to the frame (keeping its
/// aspect), then zoomed (wheel), panned and rotated on top of that fit. The frame's on-screen rect is
/// what the projection, decal, region-fill and clone tools paint from (GetScreenRect).
/// Owned by <see cref="ReferenceImageController"/>, which creates, selects, hides and closes it.
/// </summary>
public class ReferenceImageWindow : MonoBehaviour
{
    /// <summary>
    /// Also the folded height when minimized and the top offset of the options menu.
    /// </summary>
    [Tooltip("Height of the title strip along the top of the frame, in panel pixels.")]
    public float titleBarHeight = 22f;
    /// <summary>
    /// The frame's width and height are both kept within this box when FitToImage runs.
    /// </summary>
    [Tooltip("Longest edge a new window opens at; the image is fitted inside it.")]
    public float openBox = 360f;
    [Tooltip("Zoom limits of the image inside the frame.")]
    public float minZoom = 0.1f, maxZoom = 20f;

    /// <summary>
    /// May be null; the hide and close buttons then act on this window directly, and the menu
    /// actions that need the controller do nothing.
    /// </summary>
    public ReferenceImageController controller;
    /// <summary>
    /// The element the frame is placed in. posX and posY are relative to it, and its resolved size
    /// is the clamp limit.
    /// </summary>
    public VisualElement host;
    public UIDocument uiDocument;
    /// <summary>
    /// Owned by the window: Dispose destroys it.
    /// </summary>
    public Texture2D texture;

    public VisualElement root;
    public VisualElement image;
    public Label titleLabel;
    public VisualElement menu;

    /// <summary>
    /// The frame's top-left corner inside the host, in panel pixels.
    /// </summary>
    public float posX;
    public float posY;
    public float width = 360f;
    public float height = 270f;
    /// <summary>
    /// ClampToHost lowers these minimums to the host's size when the host is smaller.
    /// </summary>
    public float minWidth = 96f;
    public float minHeight = 72f;

    /// <summary>Image zoom relative to the fit, pan in panel pixels and rotation in degrees.</summary>
    public float zoom = 1f;
    /// <summary>
    /// Offsets of the image's centre from the frame's centre; they are not clamped.
    /// </summary>
    public float panX;
    public float panY;
    public float rotationDeg;

    /// <summary>
    /// Both hidden and minimized make GetScreenRect return false, so the tools stop painting from
    /// the window.
    /// </summary>
    public bool hidden;
    public bool minimized;
    /// <summary>
    /// Only flipped and marked here.
    /// </summary>
    public bool tiled;
    public bool isCloneSource;
    public bool detailMode;
    /// <summary>
    /// The menu has one threshold slider that writes to either this value or keyThreshold,
    /// depending on whether keying is on.
    /// </summary>
    [Range(0f, 1f)] public float detailThreshold = 0.5f;
    public ReferenceKeyMode keyMode = ReferenceKeyMode.Off;
    [Range(0f, 1f)] public float keyThreshold = 0.15f;

    public ReferenceDetailExtractor detailExtractor;
    public ReferenceBackgroundKeyer keyer;
    public ReferencePbrMaps pbrMaps;

    /// <summary>
    /// Which handle is being dragged; BeginGrab sets at most one of these.
    /// </summary>
    bool moving;
    bool resizing;
    Vector2 grabStart;
    /// <summary>
    /// The frame's position and size when the drag began; each move adds the total pointer travel
    /// to these.
    /// </summary>
    float grabX, grabY, grabW, grabH;

    /// <summary>Builds the window for a loaded image, fitted into the open box and cascaded.</summary>
    public void Setup(ReferenceImageController owner, VisualElement hostElement, UIDocument doc,
        Texture2D tex, string displayName, int cascadeIndex)
    {
        controller = owner;
        host = hostElement;
        uiDocument = doc;
        texture = tex;

        // The helpers live on this GameObject and get a link back to the window. Destroying the
        // GameObject in Dispose removes them too.
        detailExtractor = gameObject.AddComponent<ReferenceDetailExtractor>();
        detailExtractor.window = this;
        keyer = gameObject.AddComponent<ReferenceBackgroundKeyer>();
        keyer.window = this;
        pbrMaps = gameObject.AddComponent<ReferencePbrMaps>();
        pbrMaps.window = this;
        if (owner != null) pbrMaps.statusBar = owner.statusBar;

        BuildVisuals(string.IsNullOrEmpty(displayName) ? "Reference" : displayName);
        // Fits before positioning because the centring below uses the fitted size. Before layout
        // the host reports no size, so HostWidth and HostHeight fall back to 800 × 600.
        FitToImage();
        float hostW = HostWidth(), hostH = HostHeight();
        // Each further window opens 24 pixels lower and to the right, cycling every 8: index 3
        // gives 72, and index 8 gives 0 again.
        float cascade = 24f * (cascadeIndex % 8);
        posX = (hostW - width) * 0.5f + cascade;
        posY = (hostH - height) * 0.5f + cascade;
        // Without a host the elements are built but never shown.
        if (host != null) host.Add(root);
        // Pulls a cascaded window that would stick out back inside the host.
        ApplyClamp();
        root.BringToFront();
    }

    /// <summary>Sizes the frame to the image's aspect inside the open box and resets zoom, pan and rotation.</summary>
    public void FitToImage()
    {
        if (texture != null)
        {
            float tw = Mathf.Max(1, texture.width), th = Mathf.Max(1, texture.height);
            // The smallest of the box fit and the host fit. For a 1920 × 1080 image in an 800 ×
            // 600 host: min(360/1920, 360/1080, min(800/1920, 600/1080)) = 0.1875, giving 360 ×
            // 202.5.
            float s = Mathf.Min(openBox / tw, openBox / th, Mathf.Min(HostWidth() / tw, HostHeight() / th));
            // The minimum size can change the frame's aspect: a 4000 × 100 image gives 360 × 9,
            // raised to 72 high. ImageSize still fits the picture inside with its own aspect.
            width = Mathf.Max(minWidth, tw * s);
            height = Mathf.Max(minHeight, th * s);
        }
        // The reset runs even when there is no texture.
        zoom = 1f;
        panX = panY = 0f;
        rotationDeg = 0f;
        ApplyClamp();
    }

    void BuildVisuals(string title)
    {
        root = new VisualElement();
        root.name = "ref-window";
        root.AddToClassList("ref-window");
        root.style.position = Position.Absolute;
        // Clips the zoomed or panned image to the frame.
        root.style.overflow = Overflow.Hidden;
        root.RegisterCallback<WheelEvent>(OnWheel);

        image = new VisualElement();
        image.name = "ref-window-image";
        // Ignored by the pointer, so presses and wheel events over the picture go to the root.
        image.pickingMode = PickingMode.Ignore;
        image.style.position = Position.Absolute;
        // Added first so the header, grip and menu draw over it.
        root.Add(image);

        VisualElement header = new VisualElement();
        header.name = "ref-window-header";
        header.AddToClassList("ref-window-header");
        header.style.position = Position.Absolute;
        header.style.left = 0f;
        header.style.right = 0f;
        header.style.top = 0f;
        header.style.height = titleBarHeight;
        header.style.flexDirection = FlexDirection.Row;
        // Dragging the header moves the frame and dragging the grip resizes it; both share
        // OnGrabMove, which tells them apart through the moving and resizing flags.
        header.RegisterCallback<PointerDownEvent>(e => BeginGrab(e, header, false));
        header.RegisterCallback<PointerMoveEvent>(OnGrabMove);
        header.RegisterCallback<PointerUpEvent>(e => EndGrab(e, header));
        root.Add(header);

        titleLabel = new Label(title);
        titleLabel.name = "ref-window-title";
        // Not pickable, so presses on the title fall through to the header and start a move.
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.style.flexGrow = 1f;
        header.Add(titleLabel);
        header.Add(HeaderButton("ref-window-menu-btn", "=", "Options for this reference.", ToggleMenu));
        header.Add(HeaderButton("ref-window-overlay", "P", "Project this reference onto the model while painting.", ToggleOverlay));
        header.Add(HeaderButton("ref-window-fit", "Fit", "Fit the frame to the image and reset zoom, pan and rotation.", FitToImage));
        // Folding only changes the root's height, in ApplyClamp; width and position stay.
        header.Add(HeaderButton("ref-window-min", "_", "Fold this reference down to its title strip (click again to unfold).", () => { minimized = !minimized; ApplyClamp(); }));
        header.Add(HeaderButton("ref-window-hide", "H", "Hide this reference (it stays in the library).", () => { if (controller != null) controller.HideWindow(this); else SetHidden(true); }));
        header.Add(HeaderButton("ref-window-close", "X", "Close this reference.", () => { if (controller != null) controller.CloseWindow(this); else Dispose(); }));

        VisualElement grip = new VisualElement();
        grip.name = "ref-window-resize";
        grip.style.position = Position.Absolute;
        grip.style.right = 0f;
        grip.style.bottom = 0f;
        // A 14-pixel square in the bottom-right corner.
        grip.style.width = 14f;
        grip.style.height = 14f;
        grip.RegisterCallback<PointerDownEvent>(e => BeginGrab(e, grip, true));
        grip.RegisterCallback<PointerMoveEvent>(OnGrabMove);
        grip.RegisterCallback<PointerUpEvent>(e => EndGrab(e, grip));
        root.Add(grip);

        BuildMenu();

        // A press that reaches the root brings the window forward and makes it the controller's
        // selected reference.
        root.RegisterCallback<PointerDownEvent>(e =>
        {
            BringToFront();
            if (controller != null) controller.SelectReferenceWindow(this);
        });
        RefreshImage();
    }

    /// <summary>The options list under the title strip: image modes, keying and the make-from actions.</summary>
    void BuildMenu()
    {
        menu = new VisualElement { name = "ref-window-menu" };
        menu.style.position = Position.Absolute;
        menu.style.top = titleBarHeight;
        menu.style.right = 0f;
        // The menu starts hidden; ToggleMenu opens it.
        menu.style.display = DisplayStyle.None;
        menu.Add(HeaderButton("ref-window-tile", "Tile", "Repeat the image when it is projected or cloned from.", () => { tiled = !tiled; RefreshMenu(); }));
        menu.Add(HeaderButton("ref-window-detail", "Detail", "Keep only the dark detail (lines, cracks, grain) below the threshold.", () => SetDetailMode(!detailMode)));
        menu.Add(HeaderButton("ref-window-key-white", "Key White", "Make a white background transparent.", () => SetKeyMode(keyMode == ReferenceKeyMode.White ? ReferenceKeyMode.Off : ReferenceKeyMode.White)));
        menu.Add(HeaderButton("ref-window-key-black", "Key Black", "Make a black background transparent.", () => SetKeyMode(keyMode == ReferenceKeyMode.Black ? ReferenceKeyMode.Off : ReferenceKeyMode.Black)));
        Slider threshold = new Slider("Threshold", 0f, 1f);
        threshold.name = "ref-window-threshold";
        threshold.tooltip = "Detail threshold (detail mode) or how close to white/black is keyed out.";
        // The slider starts at the detail threshold even though it can also drive keying.
        threshold.SetValueWithoutNotify(detailThreshold);
        threshold.RegisterValueChangedCallback(e =>
        {
            // While a key mode is on the slider sets keyThreshold. Otherwise it sets
            // detailThreshold, which is stored even when detail mode is off.
            if (keyMode != ReferenceKeyMode.Off) SetKeyMode(keyMode, e.newValue);
            else SetDetailMode(detailMode, e.newValue);
        });
        menu.Add(threshold);
        menu.Add(HeaderButton("ref-window-clone", "Clone Source", "Let the clone stamp take its source from this reference.", () => { isCloneSource = !isCloneSource; RefreshMenu(); }));
        menu.Add(HeaderButton("ref-window-decal", "Decal", "Stamp the whole reference onto the surface with a click.", () =>
        {
            if (controller == null) return;
            // A second press on the window that is already the active decal clears it.
            if (controller.activeDecalWindow == this) controller.ClearActiveDecal();
            else controller.SetActiveDecal(this);
        }));
        menu.Add(HeaderButton("ref-window-make-stamp", "Make Stamp", "Turn this image into a brush stamp.", () => { if (controller != null) controller.MakeStampFromWindow(this); }));
        menu.Add(HeaderButton("ref-window-make-texture", "Make Texture", "Turn this image into a texture in the library.", () => { if (controller != null) controller.MakeTextureFromWindow(this); }));
        root.Add(menu);
        RefreshMenu();
    }

    void ToggleMenu()
    {
        if (menu == null) return;
        // Reads the inline display style set above; the menu counts as closed while it is None.
        bool open = menu.style.display.value == DisplayStyle.None;
        menu.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open) menu.BringToFront();
    }

    void RefreshMenu()
    {
        if (menu == null) return;
        Mark("ref-window-tile", tiled);
        Mark("ref-window-detail", detailMode);
        Mark("ref-window-key-white", keyMode == ReferenceKeyMode.White);
        Mark("ref-window-key-black", keyMode == ReferenceKeyMode.Black);
        Mark("ref-window-clone", isCloneSource);
    }

    void Mark(string name, bool on)
    {
        // A button that cannot be found is skipped.
        VisualElement b = menu.Q(name);
        if (b == null) return;
        if (on) b.AddToClassList("ref-window-btn-on");
        else b.RemoveFromClassList("ref-window-btn-on");
    }

    /// <summary>Detail mode shows (and projects) only what is darker than the threshold.</summary>
    public void SetDetailMode(bool on, float threshold = -1f)
    {
        detailMode = on;
        // A negative threshold, which is the default, keeps the current value.
        if (threshold >= 0f) detailThreshold = Mathf.Clamp01(threshold);
        // Only turning detail on marks the extractor dirty. RefreshImage then shows the preview
        // the extractor holds, or the plain image if it has none.
        if (on && detailExtractor != null) detailExtractor.MarkDirty();
        RefreshImage();
        RefreshMenu();
    }

    /// <summary>Keys a white or black background out of the image (Off puts the original pixels back).</summary>
    void SetKeyMode(ReferenceKeyMode mode, float threshold = -1f)
    {
        keyMode = mode;
        if (threshold >= 0f) keyThreshold = Mathf.Clamp01(threshold);
        if (keyer != null)
        {
            // Off runs the keyer at once; a White or Black key is only marked dirty.
            if (mode == ReferenceKeyMode.Off) keyer.ApplyNow();
            else keyer.MarkDirty();
        }
        RefreshMenu();
    }

    Button HeaderButton(string name, string text, string tip, System.Action onClick)
    {
        Button b = new Button(onClick);
        b.name = name;
        b.text = text;
        b.tooltip = tip;
        b.AddToClassList("ref-window-btn");
        return b;
    }

    void ToggleOverlay()
    {
        if (controller == null) return;
        if (controller.activeOverlayWindow == this) controller.ClearActiveOverlay();
        else controller.SetActiveOverlay(this);
    }

    void BeginGrab(PointerDownEvent e, VisualElement handle, bool resize)
    {
        // Only the left button starts a move or resize.
        if (e.button != 0) return;
        moving = !resize;
        resizing = resize;
        grabStart = new Vector2(e.position.x, e.position.y);
        grabX = posX; grabY = posY; grabW = width; grabH = height;
        // Capturing keeps the move events coming to this handle when the pointer runs ahead of it.
        handle.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    void OnGrabMove(PointerMoveEvent e)
    {
        if (!moving && !resizing) return;
        Vector2 d = new Vector2(e.position.x, e.position.y) - grabStart;
        if (moving)
        {
            posX = grabX + d.x;
            posY = grabY + d.y;
        }
        else
        {
            // The size can go below the minimum or negative here; ApplyClamp brings it back in
            // range.
            width = grabW + d.x;
            height = grabH + d.y;
        }
        ApplyClamp();
        e.StopPropagation();
    }

    void EndGrab(PointerUpEvent e, VisualElement handle)
    {
        moving = resizing = false;
        if (handle.HasPointerCapture(e.pointerId)) handle.ReleasePointer(e.pointerId);
    }

    void OnWheel(WheelEvent e)
    {
        // Each wheel step multiplies or divides the zoom by 1.1, and a negative delta zooms in.
        // Three steps in from 1 give 1.331.
        zoom = Mathf.Clamp(zoom * (e.delta.y < 0f ? 1.1f : 1f / 1.1f), minZoom, maxZoom);
        LayoutImage();
        e.StopPropagation();
    }

    float HostWidth()
    {
        float w = host != null ? host.resolvedStyle.width : 0f;
        // A null host or an unresolved width (NaN before layout) falls back to 800.
        return w >= 1f && !float.IsNaN(w) ? w : 800f;
    }

    float HostHeight()
    {
        float h = host != null ? host.resolvedStyle.height : 0f;
        return h >= 1f && !float.IsNaN(h) ? h : 600f;
    }

    /// <summary>Keeps the frame within its minimum size and inside the host.</summary>
    public void ClampToHost()
    {
        float hostW = HostWidth(), hostH = HostHeight();
        // The lower bound is the smaller of the minimum and the host, so the range is never
        // inverted: in an 80-pixel-wide host the width becomes exactly 80.
        width = Mathf.Clamp(width, Mathf.Min(minWidth, hostW), hostW);
        height = Mathf.Clamp(height, Mathf.Min(minHeight, hostH), hostH);
        // Keeps the whole frame inside the host; the Max keeps the range valid when the frame
        // fills it.
        posX = Mathf.Clamp(posX, 0f, Mathf.Max(0f, hostW - width));
        posY = Mathf.Clamp(posY, 0f, Mathf.Max(0f, hostH - height));
    }

    /// <summary>Clamps, then writes the frame and image layout to the element tree.</summary>
    public void ApplyClamp()
    {
        ClampToHost();
        if (root == null) return;
        root.style.left = posX;
        root.style.top = posY;
        root.style.width = width;
        // A folded window keeps its width and shows only the title strip.
        root.style.height = minimized ? titleBarHeight : height;
        if (image != null) image.style.display = minimized ? DisplayStyle.None : DisplayStyle.Flex;
        LayoutImage();
    }

    /// <summary>The image's size inside the frame: fitted (aspect kept), then zoomed.</summary>
    Vector2 ImageSize()
    {
        if (texture == null) return new Vector2(width, height);
        float tw = Mathf.Max(1, texture.width), th = Mathf.Max(1, texture.height);
        // Fits the image inside the frame and then applies zoom. For a 360 × 270 frame, a 1920 ×
        // 1080 image and zoom 2: min(0.1875, 0.25) × 2 = 0.375, giving 720 × 405.
        float s = Mathf.Min(width / tw, height / th) * zoom;
        return new Vector2(tw * s, th * s);
    }

    void LayoutImage()
    {
        if (image == null) return;
        Vector2 size = ImageSize();
        image.style.width = size.x;
        image.style.height = size.y;
        // Centres the image in the frame, then shifts it by the pan. Any part outside the frame is
        // clipped by the root.
        image.style.left = (width - size.x) * 0.5f + panX;
        image.style.top = (height - size.y) * 0.5f + panY;
        image.style.rotate = new Rotate(new Angle(rotationDeg));
    }

    /// <summary>Shows the keyed image, or the detail preview while detail mode is on.</summary>
    void RefreshImage()
    {
        if (image == null) return;
        Texture2D shown = texture;
        // The preview replaces the image only when detail mode is on and a preview exists.
        if (detailMode && detailExtractor != null && detailExtractor.previewTexture != null) shown = detailExtractor.previewTexture;
        image.style.backgroundImage = shown != null ? new StyleBackground(shown) : new StyleBackground(StyleKeyword.None);
        LayoutImage();
    }

    /// <summary>The image's rect on screen (pixels, bottom-left origin): centre, size and rotation in degrees.</summary>
    public bool GetScreenRect(out Vector2 center, out Vector2 size, out float rotation)
    {
        center = Vector2.zero;
        size = Vector2.zero;
        rotation = rotationDeg;
        // Returns false, with the rotation still set, whenever the image is not on show or cannot
        // be measured.
        if (root == null || texture == null || hidden || minimized || host == null) return false;
        VisualElement panelRoot = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement : host;
        Rect pr = panelRoot.worldBound;
        float pw = pr.width >= 1f ? pr.width : Screen.width;
        float ph = pr.height >= 1f ? pr.height : Screen.height;
        // Screen pixels per panel pixel: a 1280-wide panel on a 2560-wide screen gives 2.
        float sx = Screen.width / pw, sy = Screen.height / ph;
        Rect hb = host.worldBound;
        Vector2 img = ImageSize();
        // The image's centre in panel coordinates. It matches LayoutImage's placement: the frame's
        // centre plus the pan.
        float cx = hb.x + posX + width * 0.5f + panX;
        float cy = hb.y + posY + height * 0.5f + panY;
        // Panel y runs downward and screen y upward, so y is flipped. With sy = 2, a 1440 screen
        // height and cy = 100, the result is 1440 - 200 = 1240.
        center = new Vector2(cx * sx, Screen.height - cy * sy);
        size = new Vector2(img.x * sx, img.y * sy);
        return size.x > 0f && size.y > 0f;
    }

    /// <summary>The texture painting projects: the image for colour, the generated map for other channels.</summary>
    public Texture2D GetPaintTexture()
    {
        if (texture == null) return null;
        // Without a controller or channels panel, painting counts as Albedo.
        PaintChannel ch = controller != null && controller.channelsPanel != null ? controller.channelsPanel.activeChannel : PaintChannel.Albedo;
        // Colour painting, or a window without generated maps, uses the image itself.
        if (ch == PaintChannel.Albedo || pbrMaps == null) return texture;
        return pbrMaps.GetTextureForChannel(ch);
    }

    /// <summary>The image as it is now (keying included).</summary>
    public Texture2D CurrentImageTexture()
    {
        // Returns the texture the window owns, not a copy; Dispose destroys this same object.
        return texture;
    }

    public void ApplyRelationshipState(float x, float y, float w, float h, float rotation, float z, float px, float py)
    {
        posX = x;
        posY = y;
        width = w;
        height = h;
        rotationDeg = rotation;
        // Only zoom is clamped here. Size and position are clamped by ApplyClamp, while pan and
        // rotation are kept as given.
        zoom = Mathf.Clamp(z, minZoom, maxZoom);
        panX = px;
        panY = py;
        ApplyClamp();
    }

    public void SetHidden(bool h)
    {
        hidden = h;
        // Hiding only changes display. The hidden flag is what stops GetScreenRect.
        if (root != null) root.style.display = h ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public void Show()
    {
        // Showing also unfolds the window and re-clamps it, in case the host changed size while it
        // was hidden.
        minimized = false;
        SetHidden(false);
        ApplyClamp();
        BringToFront();
    }

    public void BringToFront()
    {
        if (root != null) root.BringToFront();
    }

    public void SetSelectedReference(bool on)
    {
        SetClass("ref-window-selected", on);
    }

    public void SetActiveOverlayVisual(bool on)
    {
        SetClass("ref-window-overlay-on", on);
    }

    public void SetActiveDecalVisual(bool on)
    {
        SetClass("ref-window-decal-on", on);
    }

    void SetClass(string cls, bool on)
    {
        if (root == null) return;
        if (on) root.AddToClassList(cls);
        else root.RemoveFromClassList(cls);
    }

    /// <summary>The detail extractor rebuilt its preview.</summary>
    public void OnDetailPreviewRebuilt()
    {
        RefreshImage();
    }

    /// <summary>The image's pixels changed in place (keying); caches built from them are stale.</summary>
    public void OnTexturePixelsChanged()
    {
        // Both caches are invalidated before the image is redrawn.
        if (detailExtractor != null) detailExtractor.InvalidateSource();
        if (pbrMaps != null) pbrMaps.InvalidateSource();
        RefreshImage();
    }

    /// <summary>Removes the window from the UI and frees its image and everything built from it.</summary>
    public void Dispose()
    {
        if (root != null) root.RemoveFromHierarchy();
        // With root cleared, later layout and class calls on this window do nothing.
        root = null;
        if (pbrMaps != null) pbrMaps.Free();
        // The preview texture is destroyed here. The extractor component itself goes when the
        // GameObject is destroyed.
        if (detailExtractor != null && detailExtractor.previewTexture != null) Destroy(detailExtractor.previewTexture);
        if (texture != null) Destroy(texture);
        texture = null;
        Destroy(gameObject);
    }
}
