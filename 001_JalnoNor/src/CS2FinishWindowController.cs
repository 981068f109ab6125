using UnityEngine;
using UnityEngine.UIElements;

public class CS2FinishWindowController : MonoBehaviour
{
    public CS2FinishPanel panel;
    private VisualElement appRoot;
    private Button openBtn;
    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;
    private VisualElement resizeGrip;

    private bool open;
    private bool dragging;
    private bool resizing;
    private int dragPointerId = -1;
    private int resizePointerId = -1;
    private Vector2 resizeStart;
    private float startWidth;
    private float startHeight;
    // Set true once the player grabs and drags the strip / title, meaning
    // they want manual placement from that point on and the default dock
    // spot must stop tracking the canvas.
    private bool userMoved;
    private bool wantPlace;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class, so Escape handling
        // still has a host.
        appRoot = root.Q<VisualElement>(null, "app") ?? root;
        openBtn = root.Q<Button>("cs2-finish-btn");
        window = root.Q<VisualElement>("cs2-finish-window");
        header = root.Q<VisualElement>("cs2-finish-header");
        resizeGrip = root.Q<VisualElement>("cs2-finish-resize");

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
        // TrickleDown lets Escape close this window before a focused child control handles the
        // key. The key event is consumed only while the window is open.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Starts hidden, and notifies the panel with OnWindowClosed once at startup.
        SetOpen(false);
    }

    // Match the main Export/Finish dialog chrome: an X close button on the
    // left of the title bar plus an edge element after the title,
    // so the window reads as the same family as the rest of the UI.
    private void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clears whatever the header held in the UXML, so calling Initialize twice rebuilds the
        // chrome and does not duplicate it.
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the CS2 Finish window");
        header.Add(closeBtn);
        Label title = new Label("CS2 Finish");
        title.AddToClassList("stamps-window-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement edge = new VisualElement();
        edge.pickingMode = PickingMode.Ignore;
        edge.style.width = 0f;
        edge.style.flexShrink = 0f;
        header.Add(edge);
    }

    public void Toggle() { SetOpen(!open); }
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // ApplyDefaultPosition returns at once after a manual drag, so only unmoved windows get
        // re-docked on open.
        if (open) ApplyDefaultPosition();
        if (open)
        {
            if (panel != null) panel.OnWindowOpened();
        }
        else
        {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    // Dock by default next to the canvas. Re-fires on every open until the
    // player drags the window, after which it stays put (see DockWindowPlacement).
    private void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantPlace = true;
        PlaceWindow();
    }

    private void PlaceWindow()
    {
        // Placement waits until layout has given the window a real size; a NaN or 1px-or-smaller
        // width or height means it has not been measured yet. wantPlace stays true, so the next
        // GeometryChangedEvent tries again.
        if (window == null || userMoved || !wantPlace) return;
        if (window.parent == null) return;
        float width = window.layout.width;
        float height = window.layout.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 1f || height <= 1f) return;
        // wantPlace is cleared only when Place reports success, which is what stops
        // OnWindowGeometryChanged from re-docking on every later resize.
        if (DockWindowPlacement.Place(window)) wantPlace = false;
    }

    // The window may resize after Open (text wraps, sections expand), so keep
    // re-docking until the placement succeeds or the player takes over.
    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantPlace) PlaceWindow();
    }

    // Drag the window by the panel chrome but not the form controls, the
    // close X, or the resize grip, so all values stay editable.
    private bool IsDragSurface(VisualElement target)
    {
        // Walk from the clicked element up to the window. Any control met first blocks the drag,
        // so clicks on fields still reach them. A target outside the window never starts a drag.
        for (VisualElement current = target; current != null; current = current.parent)
        {
            if (current == window) return true;
            if (current == resizeGrip) return false;
            if (current is Button or TextField or UnityEngine.UIElements.Toggle or SliderInt or Slider or ScrollView or DarkDropdown)
                return false;
        }
        return false;
    }

    private void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the window when the pointer leaves it
        // mid-drag. StopPropagation keeps the press from also reaching the canvas behind.
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnFrameMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second touch or pointer is
        // ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    private void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any manual drag locks placement: PlaceWindow stops auto-docking to
        // the canvas and keeps the dialog where the player put it.
        userMoved = true;
        // resolvedStyle left/top can be NaN before any inline position has been set, so fall back
        // to the laid-out position. Otherwise the first drag would write NaN.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keeps the window inside its parent. If the window is wider than the parent, maxLeft
            // is 0 and the window pins to the left edge instead of clamping to a negative range.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    private void OnGripDown(PointerDownEvent evt)
    {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        // Resize works from the pointer's start position and the starting size rather than
        // per-event deltas, so rounding does not drift. With startWidth 400 and a pointer at +50,
        // the width becomes 450.
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        Vector2 delta = (Vector2)evt.position - resizeStart;
        // The window never shrinks below 380 x 460, however far the grip is dragged up or left.
        window.style.width = Mathf.Max(380f, startWidth + delta.x);
        window.style.height = Mathf.Max(460f, startHeight + delta.y);
        evt.StopPropagation();
    }

    private void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
