using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draggable Canvas Resolution window. Opens from the Change button in the Layers panel
/// header: pick a new size, press Okay, get asked once, and the canvas is resized.
///
/// The draggable-frame machinery below (pointer capture, MoveWindowBy, resolvedStyle.left,
/// wantCenter + CenterWindow) is copied directly from RangeScaleWindow, which copied it
/// from ChromaPaletteWindow. If those three lessons change, update all three.
/// </summary>
public class CanvasResolutionWindow : MonoBehaviour
{
    public CanvasResizer resizer;
    public CanvasResizeConfirmDialog confirmDialog;

    /// <summary>
    /// Needed to refresh the window's readout the moment a canvas is loaded or cleared,
    /// instead of waiting for the next poll.
    /// </summary>
    public PaintEngine paintEngine;

    // --- Panel parts ---
    private VisualElement appRoot;
    private Label headerNote;
    private Button headerBtn;

    // --- The draggable window and its parts ---
    private VisualElement window;
    private VisualElement header;
    private Label currentLabel;
    private Label statusLabel;
    private Button btn512, btn1k, btn2k, btn4k, btnCancel, btnOkay;

    private int dragPointerId = -1;
    private string lastState = "";

    /// <summary>
    /// The size the user has picked but not yet asked for, as its long edge in pixels.
    /// 0 = nothing picked yet. Nothing touches the canvas until Request() is called.
    /// </summary>
    private int pendingTarget;

    /// <summary>
    /// True while the window is visible.
    /// </summary>
    private bool open;

    // --- Dragging state ---
    private bool dragging;

    /// <summary>
    /// True once the user has dragged the window themselves. While this is true
    /// CenterWindow() is never called again.
    /// </summary>
    private bool userMoved;

    /// <summary>
    /// True when the window should be centred the next time it has real geometry to
    /// centre against.
    /// </summary>
    private bool wantCenter;

    // How often (seconds) the header readout checks the loaded parts for a change. Image
    // import writes Width/Height per part directly, so there is no single resize event to
    // listen for - polling matches how RangeScaleWindow handles the same problem.
    private float pollTimer;
    private const float PollInterval = 0.5f;

    // -----------------------------------------------------------------------
    // Public surface
    // -----------------------------------------------------------------------

    /// <summary>
    /// True when the window is currently open.
    /// </summary>
    public bool IsOpen => open;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class, so Escape handling
        // is always attached somewhere.
        appRoot = root.Q(null, "app") ?? root;

        window = root.Q("canvas-res-window");
        header = root.Q("canvas-res-window-header");
        currentLabel = root.Q<Label>("canvas-res-win-current");
        statusLabel = root.Q<Label>("canvas-res-win-status");
        btn512 = root.Q<Button>("canvas-res-win-512");
        btn1k = root.Q<Button>("canvas-res-win-1k");
        btn2k = root.Q<Button>("canvas-res-win-2k");
        btn4k = root.Q<Button>("canvas-res-win-4k");
        btnCancel = root.Q<Button>("canvas-res-win-cancel");
        btnOkay = root.Q<Button>("canvas-res-win-okay");

        // Each control is optional; a missing element simply leaves that action unwired.
        if (btn512 != null) btn512.clicked += () => Pick(512);
        if (btn1k != null) btn1k.clicked += () => Pick(1024);
        if (btn2k != null) btn2k.clicked += () => Pick(2048);
        if (btn4k != null) btn4k.clicked += () => Pick(4096);
        if (btnCancel != null) btnCancel.clicked += () => SetOpen(false);
        if (btnOkay != null) btnOkay.clicked += Commit;

        BuildHeaderReadout(root);

        // Built before the pointer callbacks are registered. The header keeps its name, so presses
        // on its empty parts still walk up to the window as drag surfaces.
        BuildWindowChrome();

        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        // Escape closes the window from anywhere in the app. Registered at TrickleDown so
        // the app root sees the key before its children.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Refresh the readout the moment the paint engine finishes loading a swatch or
        // when it is cleared, rather than waiting for the periodic poll to notice.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += Refresh;
            paintEngine.OnPaintCleared += Refresh;
        }

        if (resizer != null) resizer.OnResizeFinished += HandleResizeFinished;

        // Starts hidden with no pick, then fills the labels so the readout is correct before the
        // first poll.
        SetOpen(false);
        Refresh();
    }

    /// <summary>
    /// Builds the clickable readout in the Layers section header, matching the Notes
    /// checkbox that sits in the same row.
    /// </summary>
    private void BuildHeaderReadout(VisualElement root)
    {
        var layers = root.Q<CollapsibleSection>("section-layers");
        if (layers == null)
        {
            // Depends on SidebarController having already replaced the Layers section with a
            // CollapsibleSection.
            Debug.LogWarning("[CanvasResolutionWindow] section-layers is not a CollapsibleSection yet - the header readout was not built. Initialize this after SidebarController.Initialize.");
            return;
        }

        var cluster = new VisualElement();
        cluster.style.flexDirection = FlexDirection.Row;
        cluster.style.alignItems = Align.Center;

        headerNote = new Label("(Current: -)");
        headerNote.AddToClassList("layers-res-note");
        // Ignore picking so clicks on the note fall through to the header row rather than being
        // caught by the label.
        headerNote.pickingMode = PickingMode.Ignore;
        cluster.Add(headerNote);

        headerBtn = new Button(Toggle);
        headerBtn.text = "Change...";
        headerBtn.AddToClassList("tbtn");
        headerBtn.AddToClassList("tbtn-edged");
        headerBtn.AddToClassList("layers-res-btn");
        headerBtn.tooltip = "Change the size of the canvas you are painting on, carrying every layer across.";
        cluster.Add(headerBtn);

        // The cluster keeps the note and button side by side in one row inside the section header.
        layers.AddHeaderAccessory(cluster);
    }

    // -----------------------------------------------------------------------
    // Window chrome (header: close button + title)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Replaces the static header: the close button on the left, then the title, then a
    /// zero-width spacer.
    /// </summary>
    private void BuildWindowChrome()
    {
        if (header == null) return;
        // Removes whatever the UXML placed in the header, so calling this twice does not duplicate
        // the title or button.
        header.Clear();

        var close = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Canvas Resolution window");
        header.Add(close);

        var title = new Label("Canvas Resolution");
        title.AddToClassList("stamps-window-title");
        // The title and spacer ignore picking, so presses on them count as drag presses on the
        // empty header.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        // A zero-width spacer that never shrinks, the third child of the close, title, spacer row.
        spacer.style.width = 0;
        spacer.style.flexShrink = 0;
        header.Add(spacer);
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            // Unsubscribes the same handlers added in Initialize, so destroyed windows are not
            // called back by the engine or the resizer.
            paintEngine.OnPaintReady -= Refresh;
            paintEngine.OnPaintCleared -= Refresh;
        }
        if (resizer != null) resizer.OnResizeFinished -= HandleResizeFinished;
    }

    // -----------------------------------------------------------------------
    // Open / close
    // -----------------------------------------------------------------------

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        // Every open and close drops any unconfirmed pick, so reopening never carries an old
        // selection over to Okay.
        pendingTarget = 0;

        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            Refresh();
            // Runs after display is set to Flex, because a hidden window has no layout to centre
            // against.
            ApplyDefaultPosition();
        }
    }

    // -----------------------------------------------------------------------
    // Window positioning / dragging (from ChromaPaletteWindow)
    // -----------------------------------------------------------------------

    /// <summary>
    /// Centres the window when it is opened, until the user has dragged it anywhere.
    /// </summary>
    private void ApplyDefaultPosition()
    {
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    /// <summary>
    /// Centres the window using the parent's real content rect and the window's laid-out
    /// size - copied straight from RangeScaleWindow and ChromaPaletteWindow.
    /// </summary>
    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        var parent = window.parent;
        if (parent == null) return;

        float ww = window.layout.width, wh = window.layout.height;
        float pw = parent.contentRect.width, ph = parent.contentRect.height;

        // Layout is NaN or near zero before the first layout pass, so centring is skipped and
        // wantCenter stays true; OnWindowGeometryChanged retries once real sizes arrive.
        if (float.IsNaN(ww) || float.IsNaN(wh) || ww <= 1f || wh <= 1f || pw <= 1f || ph <= 1f)
            return;

        // Clamped at 0 so a window larger than its parent pins to the top-left corner. Example:
        // parent 1920 wide, window 600 wide gives left = 660.
        window.style.left = Mathf.Max(0, (pw - ww) / 2f);
        window.style.top = Mathf.Max(0, (ph - wh) / 2f);
        // Cleared only after a successful centre, which stops later geometry changes from snapping
        // the window back to the middle.
        wantCenter = false;
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    /// <summary>
    /// Only the empty header and the window fill drag the window. The Buttons must
    /// stay clickable, and the sliders, fields, toggles, scroll views, dropdowns and images
    /// must keep their grab.
    ///
    /// Copied directly from RangeScaleWindow's IsDragSurface, which copied it from
    /// ChromaPaletteWindow.
    /// </summary>
    private bool IsDragSurface(VisualElement target)
    {
        for (var e = target; e != null; e = e.parent)
        {
            // Reaching the window itself without meeting a control means the press landed on the
            // header or the empty fill.
            if (ReferenceEquals(e, window)) return true;
            // Any interactive ancestor makes the whole press belong to that control, so a slider
            // thumb or button nested deep inside still works.
            if (e is Button || e is TextField || e is UnityEngine.UIElements.Toggle || e is SliderInt || e is Slider ||
                e is ScrollView || e is DarkDropdown || e is Image) return false;
        }
        return false;
    }

    private void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events arriving here even when the pointer leaves the window
        // during a fast drag.
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnFrameMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second touch or pointer is
        // ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        var d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    private void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        dragging = false;
        dragPointerId = -1;
        // Release only if still held, since capture can already have been lost by the time the up
        // event arrives.
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Moves the window by the given delta, clamped to the parent's content area.
    /// Uses resolvedStyle.left/top (the from-origin position) - NOT transform, and NOT
    /// bottom/right, which would resize the window against its max-width/max-height.
    /// Copied straight from RangeScaleWindow / ChromaPaletteWindow.
    /// </summary>
    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;

        // Only reached from a genuine user drag - never from CenterWindow(), which assigns
        // style.left/top directly.
        userMoved = true;

        // resolvedStyle.left/top is NaN until a style value has resolved, so the laid-out position
        // is used as the starting point instead.
        float cx = window.resolvedStyle.left, cy = window.resolvedStyle.top;
        if (float.IsNaN(cx)) cx = window.layout.x;
        if (float.IsNaN(cy)) cy = window.layout.y;

        // Example: left 100, drag dx -150 gives -50, which the clamp below raises to 0.
        cx += dx; cy += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Max(0, ...) keeps the clamp range valid when the window is wider or taller than its
            // parent, which pins it at 0.
            float maxX = Mathf.Max(0, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0, parent.contentRect.height - window.layout.height);
            cx = Mathf.Clamp(cx, 0, maxX);
            cy = Mathf.Clamp(cy, 0, maxY);
        }

        window.style.left = cx;
        window.style.top = cy;
    }

    // -----------------------------------------------------------------------
    // Keyboard
    // -----------------------------------------------------------------------

    /// <summary>
    /// Escape closes the window from anywhere in the app while it is open. Registered on
    /// the app root at TrickleDown.
    /// </summary>
    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Closed windows let Escape pass through to other handlers untouched.
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;

        SetOpen(false);
        // Stopped so Escape used to close this window is not also handled by anything below the
        // app root.
        evt.StopPropagation();
    }

    // -----------------------------------------------------------------------
    // Header readout - catches loads that never fire OnPaintReady/OnPaintCleared
    // -----------------------------------------------------------------------

    private void Update()
    {
        // With no readout to update there is nothing for the poll to do.
        if (headerNote == null && currentLabel == null) return;

        pollTimer += Time.unscaledDeltaTime;
        // Unscaled time keeps polling running even when Time.timeScale is 0.
        if (pollTimer < PollInterval) return;
        pollTimer = 0f;

        // Refresh() repaints the size buttons and labels, so it only runs when something
        // the readout depends on actually changed.
        if (BuildState() == lastState) return;
        Refresh();
    }

    /// <summary>
    /// Summarises everything Refresh() reads, so the poll can tell whether anything changed
    /// without painting. Includes the live refusals, which a layer setup change can flip.
    /// </summary>
    private string BuildState()
    {
        string refusal = Refusal();
        // Separators stop two different states from joining into the same string. pendingTarget is
        // included so a new pick counts as a change.
        return DescribeCurrent() + "|" + (refusal == null ? "" : refusal) + "|" + pendingTarget;
    }

    /// <summary>
    /// The reason the resizer will not act, or null when it will.
    /// </summary>
    private string Refusal()
    {
        if (resizer == null) return "Canvas resizing is not wired up.";
        return resizer.RefusalReason();
    }

    /// <summary>
    /// Re-reads every visible piece of the window, keeps every control enabled and marks the
    /// current and pending sizes. Called when the window opens, a pick is made, and whenever
    /// the loaded parts change.
    /// </summary>
    public void Refresh()
    {
        string refusal = Refusal();
        // Stored before painting so the next poll compares against what is now on screen and does
        // not repaint straight away.
        lastState = BuildState();

        // Every size button is always clickable now - picking one only highlights it, and
        // the canvas is only touched once Okay is pressed.
        if (btn512 != null) btn512.SetEnabled(true);
        if (btn1k != null) btn1k.SetEnabled(true);
        if (btn2k != null) btn2k.SetEnabled(true);
        if (btn4k != null) btn4k.SetEnabled(true);

        // Okay and Cancel are always usable too: Okay tells the user to pick a size rather
        // than silently doing nothing, so there is no reason to grey it out.
        if (btnOkay != null) btnOkay.SetEnabled(true);
        if (btnCancel != null) btnCancel.SetEnabled(true);

        int current = CurrentLongEdge();
        PaintSizeButton(btn512, "512", 512, current);
        PaintSizeButton(btn1k, "1K", 1024, current);
        PaintSizeButton(btn2k, "2K", 2048, current);
        PaintSizeButton(btn4k, "4K", 4096, current);

        if (headerNote != null) headerNote.text = HeaderText();

        if (currentLabel != null) currentLabel.text = DescribeCurrent();

        if (statusLabel != null)
        {
            // A live refusal (mixed sizes, too unshared, canvas not loaded) is shown here;
            // otherwise the label is cleared and hidden.
            statusLabel.text = refusal == null ? "" : refusal;
            // Hidden rather than left blank so an empty label takes no space in the layout.
            statusLabel.style.display = refusal == null ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }

    /// <summary>
    /// The clickable label beside the Notes checkbox, showing the current size.
    /// </summary>
    private string HeaderText()
    {
        if (resizer == null) return "(Current: -)";

        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0) return "(Current: no canvas)";

        // Longest edge across all parts, both axes. Example: parts 1024x512 and 512x2048 give
        // 2048.
        int longest = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > longest) longest = sizes[i].x;
            if (sizes[i].y > longest) longest = sizes[i].y;
        }

        return resizer.IsUniform()
            ? "(Current: " + longest + "px)"
            : "(Current: mixed, up to " + longest + "px)";
    }

    /// <summary>
    /// A plain-English account of what is loaded right now.
    /// </summary>
    private string DescribeCurrent()
    {
        if (resizer == null) return "Canvas: unknown";

        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0) return "Canvas: nothing loaded";

        // Grammatical count: "1 part", otherwise "N parts".
        string layers = sizes.Count == 1 ? "1 part" : sizes.Count + " parts";
        if (resizer.IsUniform())
            return "Canvas: " + sizes[0].x + " x " + sizes[0].y + " on " + layers;

        int longest = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > longest) longest = sizes[i].x;
            if (sizes[i].y > longest) longest = sizes[i].y;
        }
        return "Canvas: mixed sizes up to " + longest + "px across " + layers;
    }

    /// <summary>
    /// The canvas's current long edge in pixels, or 0 when there is nothing to measure or
    /// the parts do not all share one size (a mixed canvas has no single "current" size for
    /// a Nx button to mean).
    /// </summary>
    public int CurrentLongEdge()
    {
        if (resizer == null) return 0;

        List<Vector2Int> sizes = resizer.GetCurrentSizes();
        // Returning 0 here means no size button is tagged Current on a mixed or empty canvas.
        if (sizes.Count == 0 || !resizer.IsUniform()) return 0;

        // A uniform canvas is described by its larger dimension. Example: 2048 x 1024 gives 2048,
        // which lights the 2K button.
        return Mathf.Max(sizes[0].x, sizes[0].y);
    }

    /// <summary>
    /// Applies the plain or highlighted look to one size button: "(Current)" tag when
    /// it already matches the canvas, selected look when it is only the pending pick so far.
    /// </summary>
    private void PaintSizeButton(Button b, string baseText, int value, int current)
    {
        if (b == null) return;

        bool isCurrent = value == current;
        // A pick equal to the current size shows only the Current look, never both highlights.
        bool isPending = value == pendingTarget && !isCurrent;

        b.text = isCurrent ? baseText + " (Current)" : baseText;
        b.EnableInClassList("canvas-res-size-current", isCurrent);
        b.EnableInClassList("canvas-res-size-selected", isPending);
    }

    // -----------------------------------------------------------------------
    // Actions
    // -----------------------------------------------------------------------

    /// <summary>
    /// Just records the pick and highlights that button - nothing is resized and the user is
    /// not asked anything until Okay is pressed. Picking the size that is already loaded only
    /// shows a status line.
    /// </summary>
    private void Pick(int targetLongEdge)
    {
        // CurrentLongEdge is 0 for a mixed or empty canvas, so every size counts as a real pick in
        // that case.
        if (targetLongEdge == CurrentLongEdge())
        {
            ShowStatus("The canvas is already " + targetLongEdge + "px on its long edge.");
            return;
        }

        pendingTarget = targetLongEdge;
        // Refresh below puts any live refusal back into the status label, so clearing it here only
        // removes earlier messages.
        ShowStatus(null);
        Refresh();
    }

    /// <summary>
    /// Shows a line of text in the bottom status label, or clears it when given null.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (statusLabel == null) return;
        statusLabel.text = message == null ? "" : message;
        // Same show and hide rule as the refusal line in Refresh: null hides the label entirely.
        statusLabel.style.display = message == null ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Okay button: asks for the size chosen above via Pick() and triggers the real resize
    /// (through Request() -> confirm dialog -> resizer). If nothing has been chosen yet,
    /// just tells the user to pick a size first - this never resizes the canvas on its own.
    /// </summary>
    private void Commit()
    {
        if (pendingTarget == 0)
        {
            ShowStatus("Pick a size first.");
            return;
        }

        // Copied before Request, because SetOpen(false) inside Request resets pendingTarget to 0.
        int target = pendingTarget;
        Request(target);
    }

    private void Request(int targetLongEdge)
    {
        // Checked again at commit time, because the layer setup can change between the pick and
        // pressing Okay.
        string refusal = Refusal();
        if (refusal != null)
        {
            // The window stays open so the reason is visible - nothing was done.
            if (statusLabel != null)
            {
                statusLabel.text = refusal;
                statusLabel.style.display = DisplayStyle.Flex;
            }
            Debug.LogWarning("[CanvasResolutionWindow] " + targetLongEdge + " refused: " + refusal);
            // Refresh keeps the refusal showing, since it writes the same reason into the status
            // label.
            Refresh();
            return;
        }

        if (confirmDialog != null)
        {
            // Close first so the dialog is not competing with an open modal on screen.
            SetOpen(false);
            // The resize happens only through the dialog, after the user agrees.
            confirmDialog.AskThenResize(targetLongEdge);
            return;
        }

        // Never resize silently: no dialog means no resize at all.
        Debug.LogWarning("[CanvasResolutionWindow] No confirm dialog wired - refusing to resize without asking the user first.");
    }

    /// <summary>
    /// Called when a resize finishes or is declined: refreshes against the current canvas
    /// and shows the resizer's message in the status label.
    /// </summary>
    private void HandleResizeFinished(bool succeeded, string message)
    {
        // Refresh runs first; the resizer's message then replaces whatever refusal text Refresh
        // wrote.
        Refresh();
        if (statusLabel != null)
        {
            statusLabel.text = message;
            statusLabel.style.display = DisplayStyle.Flex;
        }
    }
}
