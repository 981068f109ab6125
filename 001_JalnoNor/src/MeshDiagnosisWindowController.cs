/*
 * Drives a floating UI Toolkit window that starts a mesh diagnosis run, shows its progress and
 * final report, and copies the report to the clipboard. Initialize must run once with the document
 * and the diagnostics backend. It looks up the named elements, subscribes to the backend's begin,
 * progress and complete events, wires the buttons, the drag and resize handles and Escape, and
 * finally hides the window. Start disables its button until the complete event re-enables it. Each
 * time the window opens it is centered, until the user first drags it; after that it keeps its
 * position.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class MeshDiagnosisWindowController : MonoBehaviour
{
    public AppManager appManager;
    public MeshDiagnostics diagnostics;

    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;
    private Button startBtn;
    private Button copyBtn;
    private Label results;
    private Label status;
    private VisualElement resizeGrip;

    /// <summary>
    /// Mirrors the last value passed to SetOpen; Toggle and the Escape handler read it.
    /// </summary>
    private bool open;
    private bool dragging;
    private bool resizing;
    /// <summary>
    /// Set by the first drag and never cleared, so it blocks all later auto-centering; wantCenter
    /// marks a centering request still waiting for valid layout sizes.
    /// </summary>
    private bool userMoved;
    private bool wantCenter;

    /// <summary>
    /// -1 means no pointer is being tracked; move and up events from any other pointer id are
    /// ignored.
    /// </summary>
    private int dragPointerId = -1;
    private int resizePointerId = -1;
    /// <summary>
    /// Lower bounds used by ResizeWindowBy; they win over the parent's remaining space when that
    /// space is smaller.
    /// </summary>
    public float minWidth = 360f;
    public float minHeight = 260f;

    public void Initialize(UIDocument doc, AppManager app, MeshDiagnostics diag)
    {
        this.appManager = app;
        this.diagnostics = diag;

        if (diagnostics != null)
        {
            // Each of these subscriptions is removed again in OnDestroy.
            diagnostics.OnComplete += OnReportReady;
            diagnostics.OnBegin += OnDiagBegin;
            diagnostics.OnProgress += OnDiagProgress;
        }

        VisualElement root = doc.rootVisualElement;
        // Queries by class "app" rather than by name, falling back to the document root so the
        // Escape handler always has an element to attach to.
        this.appRoot = root.Q<VisualElement>(null, "app") ?? root;
        this.window = root.Q<VisualElement>("mesh-diagnosis-window");
        this.header = root.Q<VisualElement>("mesh-diagnosis-header");
        this.closeBtn = root.Q<Button>("mesh-diagnosis-close-btn");
        this.startBtn = root.Q<Button>("mesh-diagnosis-start-btn");
        this.copyBtn = root.Q<Button>("mesh-diagnosis-copy-btn");
        this.results = root.Q<Label>("mesh-diagnosis-results");
        this.status = root.Q<Label>("mesh-diagnosis-status");
        this.resizeGrip = root.Q<VisualElement>("mesh-diagnosis-resize");

        // Clipboard glyph on the Copy button
        SetClipboardGlyph(copyBtn);

        if (closeBtn != null)
        {
            closeBtn.clicked += () => SetOpen(false);
        }
        if (startBtn != null)
        {
            startBtn.clicked += OnStart;
        }
        if (copyBtn != null)
        {
            copyBtn.clicked += OnCopy;
        }

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnResizeDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizeMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnResizeUp);
        }

        if (window != null)
        {
            // Layout sizes are NaN or zero before the first layout pass, so a centering request
            // left pending by CenterWindow is retried from this event.
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (appRoot != null)
        {
            // Trickle-down registration lets the root see Escape before the focused child element
            // handles the key.
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        }

        if (results != null)
        {
            results.text = "Press Start Diagnosis to inspect the loaded model.";
        }

        if (status != null)
        {
            status.text = "";
        }

        // Starts hidden; nothing shows until Open, Toggle or SetOpen(true).
        SetOpen(false);
    }
    
    private void OnStart()
    {
        if (diagnostics == null)
        {
            if (results != null) results.text = "Diagnostics backend is not wired.";
            return;
        }

        // A press while a run is active does nothing, so the disabled "Working..." state is left
        // alone.
        if (diagnostics.running) return;

        // The button stays disabled until OnReportReady runs on the backend's complete event.
        if (startBtn != null)
        {
            startBtn.SetEnabled(false);
            startBtn.text = "Working...";
        }
        
        diagnostics.BeginDiagnosis();
    }

    private void OnDiagBegin(string filePath, int polyCount)
    {
        // A null or empty path is shown as an unsaved or generated model.
        string file = string.IsNullOrEmpty(filePath) ? "(unsaved / generated model)" : filePath;
        if (status != null)
        {
            status.text = "Beginning mesh diagnosis for file " + file + "\n"
                        + polyCount + " Polygons detected. Large meshes take longer, thank you for your patience...";
        }
    }

    private void OnDiagProgress(string partial, string action)
    {
        if (results != null)
        {
            // The whole partial report replaces the label text on every progress event, with the
            // current action appended after a blank line.
            results.text = partial + "\n\n-- Current action: " + action + " --";
        }
    }

    private void OnReportReady(string report)
    {
        if (results != null) results.text = report;
        if (status != null) status.text = "Done.";
        if (startBtn != null)
        {
            startBtn.SetEnabled(true);
            startBtn.text = "Start Diagnosis";
        }
    }

    private void OnDestroy()
    {
        if (diagnostics != null)
        {
            diagnostics.OnComplete -= OnReportReady;
            diagnostics.OnBegin -= OnDiagBegin;
            diagnostics.OnProgress -= OnDiagProgress;
        }
    }

    private void OnCopy()
    {
        // Prefers the backend's last full report; otherwise copies whatever the results label
        // shows, such as the prompt text or a partial report.
        string text = diagnostics != null && !string.IsNullOrEmpty(diagnostics.lastReport)
            ? diagnostics.lastReport
            : (results != null ? results.text : "");

        GUIUtility.systemCopyBuffer = text ?? "";
        if (status != null) status.text = "Copied to clipboard.";
    }

    private void SetClipboardGlyph(Button btn)
    {
        if (btn == null) return;
        var tex = Resources.Load<Texture2D>("Icons/clipboard");
        // Without the texture the button keeps its text; with it the text is cleared and an icon
        // child is added that ignores picking, so clicks still reach the button.
        if (tex != null)
        {
            btn.text = string.Empty;
            var glyph = new VisualElement();
            glyph.AddToClassList("btn-glyph");
            glyph.pickingMode = PickingMode.Ignore;
            glyph.style.backgroundImage = new StyleBackground(tex);
            btn.Add(glyph);
        }
    }

    public void Open() => SetOpen(true);
    public void Toggle() => SetOpen(!open);

    /// <summary>
    /// Closing only switches display off, so position, size and results persist until the next
    /// open.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (open)
        {
            ApplyDefaultPosition();
        }
    }

    private void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        var parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float parentW = parent.contentRect.width;
        float parentH = parent.contentRect.height;

        // Gives up while any size is NaN or at most one pixel, leaving wantCenter set so the next
        // geometry change tries again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || parentW <= 1f || parentH <= 1f)
            return;

        // Example: parent 1280x720 and window 400x300 give left 440 and top 210; a window larger
        // than its parent is pinned at 0.
        window.style.left = Mathf.Max(0f, (parentW - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentH - h) * 0.5f);

        // Cleared only after a successful placement, so later geometry changes such as resizing do
        // not re-center.
        wantCenter = false;
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or any of its children are let through so its click still
        // fires.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events coming to the header even when a fast drag leaves its
        // bounds.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;

        // Any drag movement permanently turns off centering on later opens.
        userMoved = true;

        // resolvedStyle can be NaN before styles resolve, so the layout position is used instead.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Example: parent 1000 wide and window 400 wide give maxX 600, so a left of 650
            // becomes 600 and -20 becomes 0.
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);
            top = Mathf.Clamp(top, 0f, maxY);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private void OnResizeDown(PointerDownEvent evt)
    {
        resizing = true;
        resizePointerId = evt.pointerId;
        resizeGrip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnResizeMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;

        Vector2 delta = evt.deltaPosition;
        ResizeWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnResizeUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;

        resizing = false;
        resizePointerId = -1;
        if (resizeGrip.HasPointerCapture(evt.pointerId)) resizeGrip.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void ResizeWindowBy(float dx, float dy)
    {
        if (window == null) return;

        // Grows from the current layout size, so the top-left corner stays fixed and only width
        // and height change.
        float width = window.layout.width + dx;
        float height = window.layout.height + dy;

        var parent = window.parent;
        if (parent != null)
        {
            float left = window.resolvedStyle.left;
            float top = window.resolvedStyle.top;
            if (float.IsNaN(left)) left = window.layout.x;
            if (float.IsNaN(top)) top = window.layout.y;

            // Example: parent 1000 wide, left 700, minWidth 360: free space is 300, so maxW is 360
            // and the window keeps its minimum width past the parent's edge.
            float maxW = Mathf.Max(minWidth, parent.contentRect.width - left);
            float maxH = Mathf.Max(minHeight, parent.contentRect.height - top);
            width = Mathf.Clamp(width, minWidth, maxW);
            height = Mathf.Clamp(height, minHeight, maxH);
        }
        else
        {
            // With no parent only the minimums apply.
            width = Mathf.Max(minWidth, width);
            height = Mathf.Max(minHeight, height);
        }

        window.style.width = width;
        window.style.height = height;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is consumed only while the window is open; otherwise it passes on to other
        // handlers.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// Walks up the parent chain from node; true when node is the ancestor itself or inside it,
    /// false for a null node or null ancestor.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }
}
