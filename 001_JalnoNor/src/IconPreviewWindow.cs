/*
 * Shows the controller's latest pixelized icon in a floating, draggable UI Toolkit window, and
 * offers a popup for picking the export size. Initialize builds the window inside the viewport
 * overlay, hooks Refresh to the controller's icon-change event and starts hidden; Open only shows
 * it once a pixelized texture exists. Refresh fits the image into a share of the host and rewrites
 * title and footer, while LateUpdate keeps the open window beside the on-screen rectangle of the
 * builder's square object. Dragging the header sets userMoved, which stops automatic placement
 * until ResetPlacement. IconSizeMenu lists sizes under an anchor and closes on any pointer-down
 * outside the popup or the anchor.
 */
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.IconBuilder;

public class IconPreviewWindow : MonoBehaviour
{
    static readonly Color TextColor = new Color(0.86f, 0.88f, 0.93f);
    static readonly Color TextDim = new Color(0.62f, 0.65f, 0.72f);
    /// <summary>
    /// Horizontal gap, in host layout units, between the square's right edge and the window's left
    /// edge.
    /// </summary>
    public float gapFromSquare = 18f;
    public float platePadding = 12f;
    /// <summary>
    /// Fraction of the host's width and height that the image plus its chrome may use; RoomForImage
    /// applies it to both axes.
    /// </summary>
    public float maxViewportShare = 0.72f;
    public IconBuilderController controller;
    public IconSurfaceBuilder builder;
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;
    public bool open;
    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    Button closeBox;
    Label title;
    VisualElement plate;
    Image image;
    Label footer;
    bool dragging;
    /// <summary>
    /// Pointer that started the current header drag, or -1 when no drag is active, so a second
    /// pointer cannot move the window.
    /// </summary>
    int dragPointerId = -1;
    /// <summary>
    /// Once true, Reposition and LateUpdate leave the window where the user dragged it.
    /// </summary>
    bool userMoved;
    /// <summary>
    /// NaN makes the first distance check in Reposition fail, so the first unforced placement is
    /// always written.
    /// </summary>
    float lastLeft = float.NaN;
    float lastTop = float.NaN;
    bool subscribed;
    float shownPercent = 100f;
    int shownSize;
    Camera viewCamera;
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        // Looks the container up by element name and falls back to the document root.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;
        BuildWindow();
        // TrickleDown lets Escape be seen at the root before any focused child handles the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // The subscribed flag keeps a repeated Initialize from adding Refresh twice.
        if (controller != null && !subscribed) { controller.OnIconChanged += Refresh; subscribed = true; }
        SetOpen(false);
    }
    void OnDestroy()
    {
        if (appRoot != null) appRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        if (controller != null && subscribed) { controller.OnIconChanged -= Refresh; }
        if (window != null) window.RemoveFromHierarchy();
    }
    public void Open()
    {
        if (window == null) return;
        if (controller == null || controller.lastPixelized == null) return;
        SetOpen(true);
        // BringToFront puts the window above sibling panels in the host.
        window.BringToFront();
        Refresh();
        // force writes the position even if it matches the last one stored.
        Reposition(force: true);
    }
    public void Close() => SetOpen(false);
    public bool IsOpen() => open;
    void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }
    void BuildWindow()
    {
        // Rebuilding removes the old window first so only one copy stays in the host.
        if (window != null) window.RemoveFromHierarchy();
        window = new VisualElement();
        window.name = "icon-preview-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.display = DisplayStyle.None;
        header = new VisualElement(); header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close the icon preview");
        header.Add(closeBox);
        title = new Label("Icon"); title.AddToClassList("mesh-panel-title");
        // The title ignores picking so presses on it reach the header's drag handlers.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var spacer = new VisualElement(); spacer.AddToClassList("spacer"); spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);
        plate = new VisualElement();
        plate.style.backgroundColor = Color.black;
        plate.style.alignItems = Align.Center;
        plate.style.justifyContent = Justify.Center;
        plate.style.marginLeft = 12; plate.style.marginRight = 12;
        plate.style.marginTop = 10; plate.style.marginBottom = 6;
        plate.style.paddingLeft = platePadding; plate.style.paddingRight = platePadding;
        plate.style.paddingTop = platePadding; plate.style.paddingBottom = platePadding;
        plate.style.alignSelf = Align.Center;
        window.Add(plate);
        image = new Image();
        // The image element is set to an equal width and height below, so stretching draws the
        // square texture without distortion.
        image.scaleMode = ScaleMode.StretchToFill;
        image.pickingMode = PickingMode.Ignore;
        plate.Add(image);
        footer = new Label("");
        footer.style.fontSize = 10;
        footer.style.color = TextDim;
        footer.style.marginLeft = 12; footer.style.marginRight = 12; footer.style.marginBottom = 10;
        footer.style.whiteSpace = WhiteSpace.Normal;
        footer.style.unityTextAlign = TextAnchor.MiddleCenter;
        footer.pickingMode = PickingMode.Ignore;
        window.Add(footer);
        // With no host the window is built but never attached, so it never appears.
        if (host != null) host.Add(window);
    }
    public void Refresh()
    {
        if (window == null || controller == null) return;
        var tex = controller.lastPixelized;
        if (tex == null)
        {
            // A missing texture hides an open window rather than leaving a stale image shown.
            if (open) SetOpen(false);
            return;
        }
        // Prefers the controller's reported size and falls back to the texture width when that is
        // zero or less.
        int size = controller.lastPixelizedSize > 0 ? controller.lastPixelizedSize : tex.width;
        float room = RoomForImage();
        float display = size;
        // Only shrinks, never enlarges; for example size 256 with room 180.6 shows at 180, so
        // shownPercent is 70.3 and the footer says 70%. A room of 0 means the host has no usable
        // layout yet, so the full size is used.
        if (room > 0f && display > room) display = Mathf.Floor(room);
        if (display < 1f) display = 1f;
        shownSize = size;
        shownPercent = 100f * display / size;
        image.image = tex;
        image.style.width = display;
        image.style.height = display;
        title.text = "Icon " + size + " x " + size;
        string mode = controller.lastPixelizedHard ? "Pixel Hard" : "Pixel Soft";
        // Below 99.5 percent the footer gives the scale; at 99.5 or above it reports actual size.
        if (shownPercent < 99.5f)
            footer.text = size + " x " + size + ", " + mode + " - shown at " + Mathf.RoundToInt(shownPercent) + "%";
        else
            footer.text = size + " x " + size + ", " + mode + " - actual size";
        if (open) Reposition(force: true);
    }
    float RoomForImage()
    {
        if (host == null) return 0f;
        float w = host.contentRect.width, h = host.contentRect.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f) return 0f;
        // Fixed allowance for window chrome plus the plate padding on both sides. With host 800 x
        // 600, share 0.72 and padding 12: byHeight is 432 - 102 = 330, byWidth is 576 - 24 - 24 =
        // 528, so 330 is returned.
        float chrome = 30f + 48f + platePadding * 2f;
        float byHeight = h * maxViewportShare - chrome;
        float byWidth = w * maxViewportShare - platePadding * 2f - 24f;
        return Mathf.Max(0f, Mathf.Min(byHeight, byWidth));
    }
    void LateUpdate()
    {
        // Once the user drags the window, per-frame placement stops.
        if (!open || userMoved) return;
        Reposition(false);
    }
    void Reposition(bool force)
    {
        if (window == null || host == null) return;
        if (userMoved) return;
        // Placement needs the square's projected rectangle; without a builder, renderer, camera or
        // any projectable corner the window stays where it is.
        if (!TrySquareScreenRect(out Rect square)) return;
        float w = window.layout.width, h = window.layout.height;
        // Before the first layout pass the window size is NaN or near zero, so guessed sizes are
        // used for clamping.
        if (float.IsNaN(w) || w <= 1f) w = 200f;
        if (float.IsNaN(h) || h <= 1f) h = 120f;
        // Places the window to the right of the square, top-aligned with it, then clamps it inside
        // the host.
        float left = square.xMax + gapFromSquare;
        float top = square.yMin;
        float maxLeft = Mathf.Max(0f, host.contentRect.width - w);
        float maxTop = Mathf.Max(0f, host.contentRect.height - h);
        left = Mathf.Clamp(left, 0f, maxLeft);
        top = Mathf.Clamp(top, 0f, maxTop);
        // Skips writes under half a unit of movement, so an idle frame does not restyle the
        // window.
        if (!force && Mathf.Abs(left - lastLeft) < 0.5f && Mathf.Abs(top - lastTop) < 0.5f) return;
        lastLeft = left; lastTop = top;
        window.style.left = left;
        window.style.top = top;
    }
    bool TrySquareScreenRect(out Rect rect)
    {
        rect = default;
        if (builder == null || builder.lastSquareObject == null) return false;
        var renderer = builder.lastSquareObject.GetComponent<Renderer>();
        if (renderer == null) return false;
        Camera cam = ResolveCamera();
        if (cam == null) return false;
        Bounds b = renderer.bounds;
        Vector3 c = b.center, e = b.extents;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        int count = 0;
        // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, giving the eight
        // corners of the renderer's bounds.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(
                c.x + ((i & 1) == 0 ? -e.x : e.x),
                c.y + ((i & 2) == 0 ? -e.y : e.y),
                c.z + ((i & 4) == 0 ? -e.z : e.z));
            // Corners that NotesProjection cannot map into the host are skipped; the rectangle
            // covers only the ones that map.
            if (!NotesProjection.WorldToLayer(cam, host, corner, out Vector2 p)) continue;
            count++;
            if (p.x < minX) minX = p.x;
            if (p.y < minY) minY = p.y;
            if (p.x > maxX) maxX = p.x;
            if (p.y > maxY) maxY = p.y;
        }
        if (count == 0) return false;
        rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }
    Camera ResolveCamera()
    {
        // The camera is cached once found; while it is null the lookup repeats on each call.
        if (viewCamera != null) return viewCamera;
        if (orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }
    void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or its direct child are left alone so the button still gets
        // its click.
        if (evt.target is VisualElement ve && (ve == closeBox || ve.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Captures the pointer so moves outside the header still reach the drag handlers.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }
    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }
    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }
    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        // resolvedStyle can be NaN before layout, in which case the laid-out position is used
        // instead.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx; top += dy;
        var parent = window.parent;
        if (parent != null)
        {
            // Keeps the whole window inside the parent's content rect; when the window is larger
            // than the parent the limit is 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }
    /// <summary>
    /// Clears the drag flag and the last position so the next Reposition snaps the window beside
    /// the square again.
    /// </summary>
    public void ResetPlacement() { userMoved = false; lastLeft = float.NaN; lastTop = float.NaN; }
    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape only closes the window while it is open, and only then is the event stopped.
        if (open && evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
    }
}
public class IconSizeMenu : MonoBehaviour
{
    public IconBuilderController controller;
    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement popup;
    VisualElement anchorEl;
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null) return;
        var root = doc.rootVisualElement;
        // Unlike the preview window, this looks up "app" as a class name rather than an element
        // name.
        appRoot = root.Q(null, "app") ?? root;
    }
    void OnDestroy() => Close();
    public bool IsOpen() => popup != null;
    public void Toggle(VisualElement anchor)
    {
        if (popup != null) Close(); else Open(anchor);
    }
    public void Open(VisualElement anchor)
    {
        // Closing first removes any earlier popup and its root handler, so only one exists at a
        // time.
        Close();
        if (appRoot == null || anchor == null) return;
        anchorEl = anchor;
        popup = new VisualElement(); popup.AddToClassList("dark-popup");
        popup.style.position = Position.Absolute; popup.style.minWidth = 130;
        // Without a controller the current size is 0, so no listed size is highlighted unless a
        // list contains 0.
        int current = controller != null ? controller.exportSize : 0;
        int[] top = IconBuilderMap.SizesTop;
        for (int i = 0; i < top.Length; i++) AddItem(top[i], top[i] == current);
        var divider = new VisualElement(); divider.AddToClassList("dark-popup-separator");
        divider.pickingMode = PickingMode.Ignore;
        popup.Add(divider);
        int[] bottom = IconBuilderMap.SizesBottom;
        for (int i = 0; i < bottom.Length; i++) AddItem(bottom[i], bottom[i] == current);
        appRoot.Add(popup);
        Rect ab = anchor.worldBound;
        popup.style.left = ab.x;
        // Opens just below the anchor's world bounds, with a 2-unit gap.
        popup.style.top = ab.yMax + 2f;
        // The popup's size is unknown until layout, so edge clamping waits for the geometry event.
        popup.RegisterCallback<GeometryChangedEvent>(OnPopupGeometry);
        // TrickleDown lets the root see every press before its target does, so outside clicks can
        // close the popup.
        appRoot.RegisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
    }
    public void Close()
    {
        if (appRoot != null) appRoot.UnregisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
        if (popup != null) { popup.RemoveFromHierarchy(); popup = null; }
    }
    void AddItem(int size, bool isCurrent)
    {
        var btn = new Button(); btn.text = size + " x " + size;
        btn.AddToClassList("dark-popup-item");
        if (isCurrent) btn.AddToClassList("tbtn-accent");
        btn.tooltip = "Shrink the icon to " + size + " x " + size + " and show it beside the square";
        int captured = size;
        // The popup closes before the controller applies the new size.
        btn.clicked += () => { Close(); if (controller != null) controller.SetExportSize(captured); };
        popup.Add(btn);
    }
    void OnPopupGeometry(GeometryChangedEvent evt)
    {
        if (popup == null || uiDocument == null) return;
        float pw = uiDocument.rootVisualElement.worldBound.width;
        float ph = uiDocument.rootVisualElement.worldBound.height;
        float w = popup.worldBound.width;
        float h = popup.worldBound.height;
        float l = popup.worldBound.x;
        float t = popup.worldBound.y;
        // Shifts the popup back inside the root with a 4-unit margin; for example width 1000, left
        // 920 and popup width 130 overflow 996, so left becomes 866.
        if (l + w > pw - 4f) popup.style.left = Mathf.Max(4f, pw - w - 4f);
        if (t + h > ph - 4f) popup.style.top = Mathf.Max(4f, ph - h - 4f);
    }
    void OnAnyPointerDown(PointerDownEvent evt)
    {
        if (popup == null) return;
        var el = evt.target as VisualElement;
        while (el != null)
        {
            // Presses inside the popup or on its anchor keep it open; the anchor's own handler can
            // then toggle it.
            if (el == popup || el == anchorEl) return;
            el = el.parent;
        }
        Close();
    }
}
