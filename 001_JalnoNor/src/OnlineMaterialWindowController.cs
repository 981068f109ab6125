/*
 * Shows and hides a floating window, lets the user drag it by its empty frame or resize it from a
 * grip, and closes it with the header button or Escape. SetOpen is the single switch: it sets
 * display, centers the window unless the user has moved it, flags the input blocker, and notifies
 * the catalog and panel. Centering needs real layout sizes, so a pending request is retried from
 * GeometryChanged until placement succeeds. Drag and resize each track one pointer id and ignore
 * events from any other. Initialize ends by closing the window, so the blocker and panel start in
 * the closed state.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class OnlineMaterialWindowController : MonoBehaviour
{
    public OnlineMaterialPanel panel;
    public OnlineMaterialCatalog catalog;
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
    /// A value of -1 means no drag is active; a press stores the captured pointer's id here.
    /// </summary>
    int dragPointerId = -1;
    bool resizing;
    int resizePointerId = -1;
    Vector2 resizeStart;
    float startWidth;
    float startHeight;
    /// <summary>
    /// Once this is true, opening no longer recenters, and the window keeps the spot the user
    /// dragged it to.
    /// </summary>
    bool userMoved;
    /// <summary>
    /// Marks a pending center request, which stays set until DockWindowPlacement.Place reports
    /// success.
    /// </summary>
    bool wantCenter;

    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        // Escape is listened for on the element with class "app" when there is one, or on the
        // document root otherwise.
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("online-materials-btn");
        window = root.Q("online-materials-window");
        header = root.Q("online-materials-header");
        resizeGrip = root.Q("online-materials-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        BuildHeaderChrome();

        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
        }
        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        if (window != null)
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);

        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        // Clears whatever the header held, so the close button, title and spacer added below are
        // its only children.
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the PBR Materials window");
        header.Add(closeBtn);
        var title = new Label("PBR Materials");
        title.AddToClassList("stamps-window-title");
        // Ignoring picking makes presses on the title land on the header, so IsDragSurface treats
        // them as presses on the frame.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        var grip = new VisualElement();
        grip.pickingMode = PickingMode.Ignore;
        grip.style.width = 0;
        grip.style.flexShrink = 0;
        header.Add(grip);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Recentering happens only while the user has not moved the window.
        if (open) ApplyDefaultPosition();
        if (inputBlocker != null) inputBlocker.onlineMaterialsActive = open;
        if (open)
        {
            if (catalog != null) catalog.EnsureLoaded();
            if (panel != null) panel.OnWindowOpened();
        }
        else
        {
            if (panel != null) panel.OnWindowClosed();
        }
    }

    void ApplyDefaultPosition()
    {
        if (window == null) return;
        if (userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    void CenterWindow()
    {
        if (window == null) return;
        if (userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Before the first layout the sizes can be NaN or near zero; returning leaves wantCenter
        // set, so OnWindowGeometryChanged retries once layout is ready.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;
        if (DockWindowPlacement.Place(window))
            wantCenter = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    bool IsDragSurface(VisualElement target)
    {
        // Walks up from the pressed element: reaching the window first means empty frame, while
        // meeting the grip or an interactive control first leaves the press to that element.
        for (var v = target; v != null; v = v.parent)
        {
            if (v == window) return true;
            if (v == resizeGrip) return false;
            if (v is Button || v is TextField || v is UnityEngine.UIElements.Toggle || v is SliderInt || v is Slider || v is ScrollView || v is DarkDropdown)
                return false;
        }
        return false;
    }

    void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the window even when the pointer leaves it.
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is the movement since the last event, so the window moves step by step
        // rather than from a fixed start point.
        var delta = (Vector2)evt.deltaPosition;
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
        // resolvedStyle can be NaN before left and top are set, so the laid-out position is used
        // instead.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx; top += dy;
        var parent = window.parent;
        if (parent != null)
        {
            // Keeps the window inside the parent. For example, with a parent 1000 wide and a
            // window 400 wide, left is held to 0..600, and Max(0, …) keeps the range valid when
            // the window is wider than the parent.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    void OnGripDown(PointerDownEvent evt)
    {
        if (window == null) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        // Resize compares the current pointer position with this press point and the starting
        // size, not with the previous event.
        resizeStart = evt.position;
        startWidth = window.layout.width;
        startHeight = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;
        var delta = (Vector2)evt.position - resizeStart;
        // The minimum size is 340 by 440; for example, a start width of 500 dragged 200 to the
        // left gives max(340, 300) = 340.
        float w = Mathf.Max(340f, startWidth + delta.x);
        float h = Mathf.Max(440f, startHeight + delta.y);
        window.style.width = w;
        window.style.height = h;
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

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // While the window is closed, Escape passes through untouched.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            // Stopping propagation keeps Escape from also reaching other handlers once it has
            // closed the window.
            evt.StopPropagation();
        }
    }
}
