/*
 * Shows, hides, places, drags and resizes the CS2 Weapons overlay, and closes it on Esc.
 * Initialize looks up elements by name, rebuilds the header, registers pointer handlers on the
 * window frame and the resize grip, and then starts the window closed. SetOpen is the one path for
 * opening and closing: it sets display, passes the open flag to the input blocker, and notifies
 * the catalog and the panel. Default placement is deferred: a request stays pending until layout
 * reports a real size and DockWindowPlacement.Place succeeds. Drag and resize each track the
 * pointer that started them and ignore every other pointer.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the CS2 Weapons overlay window: toolbar toggle, open/close, dragging,
/// corner resize, and closing on Esc.
/// </summary>
public class CS2WeaponWindowController : MonoBehaviour
{
    public CS2WeaponPanel panel;
    public CS2WeaponCatalog catalog;
    public PaintInputBlocker inputBlocker;

    VisualElement appRoot;
    Button openBtn;

    VisualElement window;
    VisualElement header;
    Button closeBtn;
    VisualElement resizeGrip;

    bool open;
    bool dragging;
    /// <summary>
    /// -1 means no drag is active. Move and up events are honoured only from the pointer id stored
    /// here.
    /// </summary>
    int dragPointerId = -1;
    bool resizing;
    int resizePointerId = -1;
    /// <summary>
    /// Snapshot taken at grip-down; OnGripMove measures the total offset from this point instead of
    /// adding up per-event deltas.
    /// </summary>
    Vector2 resizeStart;
    float startWidth;
    float startHeight;

    /// <summary>
    /// Set by the first drag move and never cleared here, so from then on ApplyDefaultPosition and
    /// PlaceWindow return early.
    /// </summary>
    bool userMoved;
    /// <summary>
    /// A pending placement request, cleared only when DockWindowPlacement.Place returns true.
    /// </summary>
    bool wantPlace;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        // Falls back to the document root when no element has the "app" class, so the Esc handler
        // still has a host.
        appRoot = root.Q(null, "app") ?? root;
        openBtn = root.Q<Button>("cs2-weapons-btn");
        window = root.Q("cs2-weapons-window");
        header = root.Q("cs2-weapons-header");
        resizeGrip = root.Q("cs2-weapons-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        BuildHeaderChrome();

        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        // TrickleDown so the Esc rule is checked before any child gets a look at the key.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starting closed also sets the input blocker flag to false and calls panel.OnWindowClosed
        // before anything has opened.
        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clear drops any children the header already had, so close button, title and spacer are
        // the only contents.
        header.Clear();

        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            tooltip: "Close the CS2 Weapons window");
        header.Add(closeBtn);

        Label title = new Label("CS2 Weapons");
        title.AddToClassList("stamps-window-title");
        // Ignoring picking sends presses on the title to the header, which IsDragSurface treats as
        // a drag surface.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        // Invisible zero-width spacer at the end of the header.
        VisualElement spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0;
        spacer.style.flexShrink = 0;
        header.Add(spacer);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open) ApplyDefaultPosition();

        if (inputBlocker != null) inputBlocker.cs2WeaponsActive = open;

        if (open)
        {
            // Catalog.Initialize is called on every open, not only the first.
            if (catalog != null) catalog.Initialize();
            if (panel != null) panel.OnWindowOpened();
        }
        else
        {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    // Park the window at its docked default position. Once the user has dragged
    // it somewhere, reopening leaves it where they put it.
    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    void PlaceWindow()
    {
        if (window == null || userMoved || !wantPlace) return;
        if (window.parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        // Before the first layout pass, width and height are NaN or near zero. Returning keeps
        // wantPlace true, so OnWindowGeometryChanged retries once the size is known.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f) return;

        if (DockWindowPlacement.Place(window)) wantPlace = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Size is known now, so placement has real geometry to work with.
        if (wantPlace) PlaceWindow();
    }

    bool IsDragSurface(VisualElement target)
    {
        // Walks up from the pressed element, and the first match decides. A press on the header
        // reaches window and returns true. A press inside a ScrollView hits the ScrollView first
        // and returns false, so scrolling does not drag the window.
        for (VisualElement e = target; e != null; e = e.parent)
        {
            if (e == window) return true;
            if (e == resizeGrip) return false;
            if (e is Button || e is TextField || e is UnityEngine.UIElements.Toggle || e is SliderInt
                || e is Slider || e is ScrollView || e is DarkDropdown)
                return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the window even when a fast drag carries the
        // pointer outside it.
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is the movement since the last event, so the position is built up one
        // event at a time from the current left and top.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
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
        userMoved = true;

        // resolvedStyle left and top may be NaN when they are unset; layout x and y stand in for
        // them.
        float curLeft = window.resolvedStyle.left;
        float curTop = window.resolvedStyle.top;
        if (float.IsNaN(curLeft)) curLeft = window.layout.x;
        if (float.IsNaN(curTop)) curTop = window.layout.y;

        float newLeft = curLeft + dx;
        float newTop = curTop + dy;

        // Keep the window inside its parent.
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Example: a parent 1920 wide and a window 400 wide give maxLeft 1520, so -30 clamps
            // to 0. A window wider than its parent gets max 0, which pins it at left 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            newLeft = Mathf.Clamp(newLeft, 0f, maxLeft);
            newTop = Mathf.Clamp(newTop, 0f, maxTop);
        }

        window.style.left = newLeft;
        window.style.top = newTop;
    }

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
        // Example: start width 500 and a pointer 200 px left of resizeStart gives 300, which is
        // raised to the 360 minimum. Height has a floor of 440.
        Vector2 delta = (Vector2)evt.position - resizeStart;
        window.style.width = Mathf.Max(360f, startWidth + delta.x);
        window.style.height = Mathf.Max(440f, startHeight + delta.y);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        // Release only when the grip still holds capture.
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Esc closes this window while it is open.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
