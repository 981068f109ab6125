/*
 * Shows and hides a floating Brushes panel found in the UI document by name, and lets the user
 * drag it by its header and resize it from a grip. Initialize looks up the elements, wires the
 * toggle button, header, grip, geometry and Escape-key callbacks, then starts the panel closed.
 * Opening centers the panel once its layout is known unless the user has dragged it, and notifies
 * the stamps panel. Drag and resize each follow one pointer id under pointer capture, and both
 * keep the panel inside its parent's content rect.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the floating Brushes panel: title header, move + resize, close, and the
/// toolbar toggle button.
/// </summary>
public class StampsWindowController : MonoBehaviour
{
    public StampsPanel stampsPanel;

    public float minWidth = 240f;
    public float minHeight = 260f;
    int dragPointerId = -1;
    int resizePointerId = -1;

    VisualElement appRoot;
    Button openBtn;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    VisualElement resizeGrip;
    bool open;
    bool dragging;
    bool resizing;
    Vector2 resizeStart;
    float resizeStartW;
    float resizeStartH;
    bool userMoved;
    bool wantCenter;
    bool userSized;

    public void Initialize(UIDocument doc)
    {
        var root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class, so the Escape
        // handler still has an element to attach to.
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("stamp-open-btn");
        window = root.Q("stamps-window");
        header = root.Q("stamps-window-header");
        resizeGrip = root.Q("stamps-window-resize");

        if (openBtn != null) openBtn.clicked += Toggle;

        BuildHeaderChrome();

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        if (window != null) window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        SetOpen(false);
    }

    void BuildHeaderChrome()
    {
        if (header == null) return;
        header.Clear();
        closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Brushes window");
        header.Add(closeBtn);

        var title = new Label("Brushes");
        title.AddToClassList("stamps-window-title");
        // Title and spacer ignore picking so that presses on them reach the header and start a
        // drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0f;
        spacer.style.flexShrink = 0f;
        header.Add(spacer);
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Centering is reapplied on every open until the user drags the panel; after that it
        // reopens where it was left.
        if (open) ApplyDefaultPosition();

        if (open && stampsPanel != null)
            stampsPanel.OnWindowOpened();
    }

    void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        // The pending flag is set first so that, if layout is not ready yet, the next
        // GeometryChangedEvent finishes the centering.
        wantCenter = true;
        CenterWindow();
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        VisualElement panelParent = window.parent;
        if (panelParent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float parentW = panelParent.contentRect.width;
        float parentH = panelParent.contentRect.height;
        // Before the first layout pass the sizes are NaN or near zero; returning here leaves
        // wantCenter set so a later geometry change retries.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || parentW <= 1f || parentH <= 1f) return;

        // Example: a 300x400 panel in a 1000x800 parent gets left 350 and top 200; a panel larger
        // than its parent is pinned at 0.
        window.style.left = Mathf.Max(0f, (parentW - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentH - h) * 0.5f);
        wantCenter = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // Presses on the close button or on its child glyph are left to the button, so clicking it
        // does not begin a drag.
        if (target is Button || (target != null && target.parent is Button)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the header even when a fast drag leaves its
        // bounds.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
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
        // Set by every call, including the zero move after a resize, and it stops all later
        // automatic centering.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        VisualElement panelParent = window.parent;
        if (panelParent != null)
        {
            // Max with 0 keeps the clamp range valid when the panel is larger than its parent,
            // which pins it at the top-left.
            float maxLeft = Mathf.Max(0f, panelParent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, panelParent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    void OnGripDown(PointerDownEvent evt)
    {
        if (evt.button != 0 || window == null) return;
        resizing = true;
        userSized = true;
        resizePointerId = evt.pointerId;
        // Size is taken from the press position and the starting size rather than summed per-move
        // deltas, so rounding cannot accumulate.
        resizeStart = evt.position;
        resizeStartW = window.layout.width;
        resizeStartH = window.layout.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId || window == null) return;

        Vector2 delta = (Vector2)evt.position - resizeStart;
        VisualElement panelParent = window.parent;
        float parentW = panelParent != null ? panelParent.contentRect.width : 0f;
        float parentH = panelParent != null ? panelParent.contentRect.height : 0f;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        // The limit is the room from the panel's left edge to the parent's right edge, but never
        // less than minWidth; with no laid-out parent there is no upper limit. Example: parent
        // 1000, left 700, start width 250 dragged by +100 gives 350, clamped to 300.
        float maxW = parentW > 1f ? Mathf.Max(minWidth, parentW - left) : float.MaxValue;
        float maxH = parentH > 1f ? Mathf.Max(minHeight, parentH - top) : float.MaxValue;

        window.style.width = Mathf.Clamp(resizeStartW + delta.x, minWidth, maxW);
        window.style.height = Mathf.Clamp(resizeStartH + delta.y, minHeight, maxH);
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        // A zero move re-clamps the position, so a panel grown past the parent's edge is pulled
        // back inside.
        MoveWindowBy(0f, 0f);
        evt.StopPropagation();
    }

    public bool HasUserSize() => userSized;

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Registered in the trickle-down phase on the app root, so Escape is seen before focused
        // children handle it, and it acts only while the panel is open.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        evt.StopPropagation();
    }
}
