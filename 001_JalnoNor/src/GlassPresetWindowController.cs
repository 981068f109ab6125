/*
 * Runs the Glass flyout as a floating UI Toolkit window. Initialize finds the button, window,
 * header and grip, rebuilds the header, and wires pointer, geometry and key callbacks. SetOpen
 * switches visibility and notifies the GlassPresetPanel; opening also asks for a default
 * placement. That placement waits in wantPlace until a GeometryChangedEvent shows real sizes, and
 * stops for good once a drag sets userMoved. Dragging and resizing each follow one pointer id and
 * write left/top or width/height styles directly.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "Glass" flyout window: a top-level panel opened from the dock button,
/// draggable by its bare frame, resizable from a grip and closed with Escape.
/// </summary>
public class GlassPresetWindowController : MonoBehaviour
{
    public GlassPresetPanel panel;

    VisualElement appRoot;
    Button  openBtn;
    VisualElement window;
    VisualElement header;
    Button  closeBtn;
    Label   titleLabel;
    VisualElement resizeGrip;

    /// <summary>
    /// Holds the last SetOpen value; Toggle and the Escape handler read it rather than the display
    /// style.
    /// </summary>
    bool open;
    bool dragging;
    /// <summary>
    /// Pairs move and up events with the press that began the gesture; -1 means no gesture, and
    /// other pointers are ignored.
    /// </summary>
    int dragPointerId = -1;
    bool resizing;
    int resizePointerId = -1;
    /// <summary>
    /// Grip press position and window size snapshot; resize is computed from these absolute values
    /// rather than by summing per-move deltas.
    /// </summary>
    Vector2 resizeStart;
    float   startWidth, startHeight;

    // Once the user moves the window we stop re-placing it, so it stays put.
    bool userMoved;
    // Set on open; cleared once a usable position has been applied.
    bool   wantPlace;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        // Falls back to the document root when no element has the app class, so Escape still has a
        // listener.
        appRoot = root.Q(className: "app") ?? root;

        openBtn     = root.Q<Button>("glass-btn");
        window      = root.Q("glass-window");
        header      = root.Q("glass-header");
        resizeGrip  = root.Q("glass-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        BuildHeaderChrome();

        if (window != null)
        {
            // Drag from any bare part of the frame.
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);

            // Place once the window has a real size in the root.
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        // Registered for the trickle-down phase so the root sees Escape before a focused child
        // inside the app can consume it.
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starts hidden; this also calls the panel's OnWindowClosed once.
        SetOpen(false);
    }

    // ------------------------------------------------------------------ chrome

    void BuildHeaderChrome()
    {
        if (header == null) return;
        header.Clear();

        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Glass window");
        header.Add(closeBtn);

        titleLabel = new Label("Glass");
        titleLabel.AddToClassList("stamps-window-title");
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        // Mirror spacer keeps the centre title visually centred against the close
        // button.
        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0;
        spacer.style.flexShrink = 0;
        header.Add(spacer);
    }

    // ------------------------------------------------------------------ open/close

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        // Apply the default position only when the user hasn't dragged the
        // window. After that the stored left/top is respected.
        if (open) ApplyDefaultPosition();

        if (open)
        {
            if (panel != null) panel.OnWindowOpened();
        }
        else if (panel != null) panel.OnWindowClosed();
    }

    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    void PlaceWindow()
    {
        // The userMoved check repeats here because geometry events can still arrive after a drag
        // has begun.
        if (window == null || userMoved || !wantPlace) return;
        var parent = window.parent;
        if (parent == null) return;

        float wLayout = window.layout.width;
        float hLayout = window.layout.height;
        float rootW = parent.contentRect.width;
        float rootH = parent.contentRect.height;

        // Wait for a real laid-out root and window size; do not consume the
        // deferred default while the UI Toolkit tree is still attaching.
        if (float.IsNaN(wLayout) || float.IsNaN(hLayout) ||
            wLayout <= 1f || hLayout <= 1f || rootW <= 1f || rootH <= 1f) return;

        // Only a true result clears wantPlace; a false one leaves it set so the next
        // GeometryChangedEvent retries.
        if (DockWindowPlacement.Place(window))
            wantPlace = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Once placement has succeeded, later geometry changes such as a resize are ignored and do
        // not move the window back.
        if (!wantPlace) return;
        PlaceWindow();
    }

    // ------------------------------------------------------------------ drag

    bool IsDragSurface(VisualElement target)
    {
        // Walks from the hit element up through its parents: reaching the window first means bare
        // frame, while the grip, any input control or a preset tile on the way blocks the drag;
        // leaving the tree without meeting the window also blocks it.
        for (var e = target; e != null; e = e.parent)
        {
            if (e == window) return true;
            if (e == resizeGrip) return false;
            if (e is Button || e is TextField || e is UnityEngine.UIElements.Toggle || e is SliderInt ||
                e is Slider || e is ScrollView || e is DarkDropdown || e is Image) return false;
            // The preset tiles carry the click.
            if (e.ClassListContains("glass-tile")) return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        // Presses on controls or tiles return untouched, so their own handlers still run.
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture is taken on the window here and released on the same element in OnFrameUp.
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // Uses the per-event delta, so each move shifts the window by the pointer's travel since
        // the previous move.
        var d = (Vector2)evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag, even a zero-length one, turns off default placement for as long as this
        // component lives.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top  = window.resolvedStyle.top;
        // resolvedStyle can be NaN before left/top are set, so the laid-out position is used
        // instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top))  top  = window.layout.y;

        left += dx;
        top  += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Example: an 800-wide parent and a 300-wide window give maxX 500, so left 480 plus dx
            // 40 becomes 500; a window wider than its parent is pinned at 0.
            float maxX = Mathf.Max(0f, parent.contentRect.width  - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);
            top  = Mathf.Clamp(top,  0f, maxY);
        }

        window.style.left = left;
        window.style.top  = top;
    }

    // ------------------------------------------------------------------ resize

    void OnGripDown(PointerDownEvent evt)
    {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        // Measured from the press point, not from the last move. Example: start width 300 with the
        // pointer 120 px left of the press gives 180, raised to the 260 minimum.
        Vector2 delta = (Vector2)evt.position - resizeStart;
        window.style.width  = Mathf.Max(260,  startWidth  + delta.x);
        window.style.height = Mathf.Max(260, startHeight + delta.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    // ------------------------------------------------------------------ keys

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape closes only an open window and stops there; while the window is closed the key
        // passes on.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
