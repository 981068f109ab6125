using UnityEngine;
using UnityEngine.UIElements;

// Floating "Real Paints" window. It toggles on its own from the plugins bar
// button and sits on top of the editor.
//
// Close paths: Escape, the plugins bar button, and the header's X button
// (the shared window close button, top-left of the header).
public class PaintPickerWindowController : MonoBehaviour {
    public PaintPickerPanel panel;

    VisualElement appRoot;
    Button openBtn;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    Label titleLabel;
    VisualElement resizeGrip;

    bool open;
    bool dragging;
    bool resizing;
    Vector2 resizeStart;
    float startWidth;
    float startHeight;
    bool userMoved;
    bool wantCenter;
    int dragPointerId = -1;
    int resizePointerId = -1;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc) {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("paint-picker-btn");
        window = root.Q("paint-picker-window");
        header = root.Q("paint-picker-header");
        resizeGrip = root.Q("paint-picker-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        // Build the header's close button + title once (rebuilding each open
        // registered fresh RegisterCallback handlers).
        BuildHeaderChrome();

        if (window != null) {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }
        if (resizeGrip != null) {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starts hidden, and tells the panel the window is closed from the beginning.
        SetOpen(false);
    }

    // Keeps the title bar to a close button (top-left) and a centered title:
    //   [X] ........ Real Paints - N paints and counting! ........ [spacer]
    void BuildHeaderChrome() {
        if (header == null) return;
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(
            () => SetOpen(false), "Close the Real Paints window");
        header.Add(closeBtn);
        titleLabel = new Label(BuildTitleText());
        titleLabel.AddToClassList("stamps-window-title");
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);
        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0f;
        spacer.style.flexShrink = 0f;
        header.Add(spacer);
    }

    public string BuildTitleText() {
        int n = 0;
        if (panel != null && panel.database != null) n = panel.database.Entries.Count;
        // An empty or missing database shows the bare title with no count.
        if (n <= 0) return "Real Paints";
        return "Real Paints - " + n + " paints and counting!";
    }

    public void RefreshTitle() {
        if (titleLabel != null) titleLabel.text = BuildTitleText();
    }

    public void Toggle() { SetOpen(!open); }

    /// <summary>
    /// Setting the same state again still calls the panel's open or closed hook once more.
    /// </summary>
    public void SetOpen(bool value) {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // A fresh "window opens in the middle of the screen" default until the
        // user drags.
        if (open) ApplyDefaultPosition();
        if (open) {
            if (panel != null) panel.OnWindowOpened();
            RefreshTitle();
        } else {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    void ApplyDefaultPosition() {
        // After any drag the user's position wins, and reopening never re-centres the window.
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    void CenterWindow() {
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;

        float ww = window.layout.width;
        float wh = window.layout.height;
        float viewportW = parent.contentRect.width;
        float viewportH = parent.contentRect.height;
        // Layout is NaN or near zero before the first layout pass, or while the window is hidden;
        // placing then would use bogus sizes, so this waits for a later GeometryChangedEvent to
        // retry.
        if (float.IsNaN(ww) || float.IsNaN(wh) || ww <= 1f || wh <= 1f || viewportW <= 1f || viewportH <= 1f) return;

        // One-shot placement delegated to the shared DockWindowPlacement helper.
        if (DockWindowPlacement.Place(window)) wantCenter = false;
    }

    /// <summary>
    /// Centring is deferred to here because SetOpen switches display to Flex before layout has run,
    /// so the size is not known yet at open time.
    /// </summary>
    void OnWindowGeometryChanged(GeometryChangedEvent evt) {
        if (wantCenter) CenterWindow();
    }

    // Dragging starts on any part of the window that isn't a control, a
    // swatch, a match row or the resize grip.
    bool IsDragSurface(VisualElement target) {
        // The walk goes from the pressed element up to the window. Any control, swatch, match row
        // or the grip met on the way blocks a drag. Reaching the window first allows it, and
        // falling off the tree without meeting it does not.
        for (var cur = target; cur != null; cur = cur.parent) {
            if (cur == window) return true;
            if (cur == resizeGrip) return false;
            if (cur is Button || cur is TextField || cur is UnityEngine.UIElements.Toggle || cur is SliderInt || cur is Slider
                || cur is ScrollView || cur is DarkDropdown || cur is Image) return false;
            if (cur.ClassListContains("paint-picker-swatch") || cur.ClassListContains("paint-picker-match-row")) return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt) {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the window when the pointer leaves it
        // mid-drag, so the drag does not stick on.
        window.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt) {
        // Only the pointer that started the drag moves the window; other pointers pass through
        // untouched.
        if (!dragging || evt.pointerId != dragPointerId) return;
        var d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnFrameUp(PointerUpEvent evt) {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (window.HasPointerCapture(evt.pointerId)) window.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    // Moves the window by (dx, dy) pixels, clamped to the editor canvas.
    void MoveWindowBy(float dx, float dy) {
        if (window == null) return;
        userMoved = true;
        // Percent-based placement means resolvedStyle can read NaN here; fall
        // back to the current layout rect rather than a blind zero.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        var parent = window.parent;
        if (parent != null) {
            // Max with zero keeps the range valid when the window is larger than the canvas; the
            // window then pins to the top-left corner. Example: canvas 800 wide, window 500 wide
            // gives left in 0..300.
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);
            top = Mathf.Clamp(top, 0f, maxY);
        }
        window.style.left = left;
        window.style.top = top;
    }

    void OnGripDown(PointerDownEvent evt) {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        // Resize works from the press position and the starting size rather than from per-event
        // deltas, so rounding does not build up over a long drag.
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        resizeGrip.CapturePointer(evt.pointerId);
        // Stopping propagation keeps the window's own pointer-down handler from also starting a
        // drag.
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt) {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        var delta = (Vector2)evt.position - resizeStart;
        // Both sides have a floor of 420 pixels. Example: start width 600 and a drag of -300 gives
        // 420, not 300. Resizing is not clamped to the canvas.
        window.style.width = Mathf.Max(420f, startWidth + delta.x);
        window.style.height = Mathf.Max(420f, startHeight + delta.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt) {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (resizeGrip.HasPointerCapture(evt.pointerId)) resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt) {
        // TrickleDown capture: closes on Escape whenever the window is up.
        if (open && evt.keyCode == KeyCode.Escape) {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
