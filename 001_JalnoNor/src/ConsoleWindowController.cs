/*
 * Builds a draggable, floating log window at runtime from UI Toolkit elements and fills it from a
 * ConsoleLogBuffer. Initialize must run first: it builds the window, wires the HUD open button,
 * the occluder-debug checkbox and the Escape key, then leaves the window hidden. While the window
 * is open, Update calls Rebuild every frame. Rebuild redraws every row only when the buffer's
 * version differs from renderedVersion, so any handler that needs a redraw sets renderedVersion to
 * -1. The filter mode, follow state, expanded stack traces, drag state and centering flags are all
 * shared by the handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The in-app console window. It keeps the whole session's log and can filter it down to Warnings or Errors.
//
// The window is a Panel surface (.mesh-panel), its header a chrome strip (.mesh-panel-header), and the
// All / Warnings / Errors filter is a SegmentedControl. The log itself is a plain ScrollView with one label per
// message.
public class ConsoleWindowController : MonoBehaviour
{
    /// <summary>
    /// Rebuild, the chip labels, Copy and Clear all read from this buffer; while it is null, every
    /// one of them does nothing.
    /// </summary>
    public ConsoleLogBuffer logBuffer;
    public UIThemeController theme;

    /// <summary>
    /// Colors are applied to labels as rows are built, so changing them at runtime only shows after
    /// the next rebuild.
    /// </summary>
    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public Color errorColor = new Color(1f, 0.45f, 0.42f, 1f);
    public Color warningColor = new Color(1f, 0.82f, 0.36f, 1f);

    /// <summary>
    /// Both sizes are read only when BuildWindow runs.
    /// </summary>
    public float windowWidth = 620f;
    public float listHeight = 320f;

    // All / Warnings / Errors
    public int filterMode;

    /// <summary>
    /// When true, every rebuild scrolls to the newest row; FollowFromScroll turns it off as soon as
    /// the user scrolls away from the bottom.
    /// </summary>
    bool follow = true;

    // The generation of the buffer the log was last built from.
    int renderedVersion = -1;

    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    ScrollView list;
    Label summaryLabel;
    Button openBtn;
    Button followBtn;
    SegmentedControl filterSeg;

    bool open;

    // Rows whose full stack trace is showing, keyed by message text.
    readonly HashSet<string> expanded = new HashSet<string>();

    // Header drag
    bool dragging;
    /// <summary>
    /// -1 means no drag is in progress; move and up events from any other pointer are ignored.
    /// </summary>
    int dragPointerId = -1;

    // ---------- Setup ----------

    public void Initialize(UIDocument doc, ConsoleLogBuffer buffer)
    {
        // The buffer is stored even when there is no document, but without a window Rebuild still
        // returns early because the list is null.
        logBuffer = buffer;

        if (doc == null || doc.rootVisualElement == null)
            return;

        var root = doc.rootVisualElement;
        // Fall back to the root itself rather than null if the "app" wrapper is missing.
        appRoot = root.Q("app") ?? root;
        // The overlay layer the window is positioned against.
        host = root.Q("viewport-overlay") ?? appRoot;

        // The search includes inactive objects (the true argument), so a disabled theme controller
        // is still found.
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        // The HUD button that opens the window.
        openBtn = root.Q<Button>("console-open-btn");
        if (openBtn != null)
            openBtn.clicked += Toggle;

        WireOccluderDebug(root);

        // Registered in the trickle-down phase, so Escape reaches this handler before any child
        // element can consume it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Leaves the window hidden; because open is false here, no rebuild happens until the
        // window is first opened.
        SetOpen(false);
    }

    // Show/hide of the occluder debug overlay through MultiverseOccluderDebugView.
    void WireOccluderDebug(VisualElement root)
    {
        occluderDebugToggle = root.Q<Toggle>("console-occluder-debug");
        if (occluderDebugToggle == null)
            return;

        // The checkbox starts out matching the overlay's current state, set without notify so
        // SetOccluderDebug is not called during setup.
        occluderDebugToggle.SetValueWithoutNotify(occluderDebug != null && occluderDebug.show);
        occluderDebugToggle.RegisterValueChangedCallback(evt => SetOccluderDebug(evt.newValue));

        CheckboxToggle.Attach(occluderDebugToggle, theme);

        // The overlay can be switched elsewhere - keep the checkbox in step.
        if (occluderDebug != null)
            occluderDebug.OnShowChanged += SyncOccluderDebugToggle;
    }

    // Does nothing if no occluder debug view is wired in the scene.
    public void SetOccluderDebug(bool on)
    {
        if (occluderDebug != null)
            occluderDebug.SetShow(on);
    }

    void SyncOccluderDebugToggle(bool on)
    {
        if (occluderDebugToggle == null)
            return;
        // Skipping an unchanged value avoids a needless refresh when the change came from this
        // checkbox itself.
        if (occluderDebugToggle.value == on)
            return;

        occluderDebugToggle.SetValueWithoutNotify(on);
        CheckboxToggle.Refresh(occluderDebugToggle, theme);
    }

    void OnDestroy()
    {
        // Unsubscribes the handler added in WireOccluderDebug, so the debug view holds no callback
        // into a destroyed controller.
        if (occluderDebug != null)
            occluderDebug.OnShowChanged -= SyncOccluderDebugToggle;
    }

    public void Toggle() { SetOpen(!open); }
    public void Open() { SetOpen(true); }

    // Bring the window up already filtered to errors.
    public void OpenShowingErrors()
    {
        SetFilter(2);
        SetOpen(true);
    }

    public void SetOpen(bool value)
    {
        open = value;

        // The window is null when Initialize returned early, and then only the open flag changes.
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            // Rebuild even if nothing is new - new messages can have arrived while the window was hidden.
            renderedVersion = -1;
            Rebuild();

            // Once the user has dragged the window, reopening keeps their position instead of
            // re-centering it.
            if (!userMoved)
            {
                wantCenter = true;
                // If layout has not run yet, CenterWindow returns early, and the
                // GeometryChangedEvent callback retries while wantCenter stays true.
                CenterWindow();
            }
        }
    }

    public void SetFilter(int mode)
    {
        // Out-of-range modes are pinned to the nearest end, e.g. 5 becomes 2 (Errors) and -1
        // becomes 0 (All).
        filterMode = Mathf.Clamp(mode, 0, 2);

        if (filterSeg != null)
            filterSeg.SetValue(FilterValue(filterMode));

        renderedVersion = -1;
        Rebuild();
    }

    /// <summary>
    /// Maps a mode number to the option values given to the SegmentedControl; OnFilterChanged
    /// performs the reverse mapping.
    /// </summary>
    static string FilterValue(int mode)
    {
        switch (mode)
        {
            case 1: return "warn";
            case 2: return "error";
            default: return "all";
        }
    }

    // ---------- Build ----------

    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "console-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;

        // Header strip - the same .mesh-panel-header the other floating windows use.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        var title = new Label("Console");
        title.AddToClassList("mesh-panel-title");
        // Ignored by picking so the header itself receives the drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        // Pushes the close button to the header's trailing edge.
        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        var closeBtn = new Button { text = "x" };
        closeBtn.AddToClassList("mesh-close-btn");
        closeBtn.clicked += () => SetOpen(false);
        header.Add(closeBtn);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);

        // Filter chips.
        filterSeg = new SegmentedControl(theme);
        // Chip clicks come back through OnFilterChanged as the option strings "all", "warn" or
        // "error".
        filterSeg.onChange = OnFilterChanged;
        var chips = filterSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "all", label = "All", tooltip = "Every message, including ordinary progress logs" },
            new SegmentedControl.Option { value = "warn", label = "Warnings", tooltip = "Warnings and errors only" },
            new SegmentedControl.Option { value = "error", label = "Errors", tooltip = "Errors and exceptions only" }
        }, FilterValue(filterMode));
        if (chips != null)
        {
            chips.style.marginLeft = 12f;
            chips.style.marginRight = 12f;
            chips.style.marginTop = 8f;
        }
        window.Add(chips);

        // The log.
        list = new ScrollView(ScrollViewMode.Vertical);
        list.style.marginLeft = 12f;
        list.style.marginRight = 12f;
        list.style.marginTop = 8f;
        list.style.height = listHeight;
        list.style.backgroundColor = new Color(0.070f, 0.075f, 0.090f, 1f);
        list.style.paddingLeft = 6f;
        list.style.paddingRight = 6f;
        list.style.paddingTop = 4f;
        list.style.paddingBottom = 4f;
        // Any scroll movement decides whether Follow should stay on - see FollowFromScroll.
        list.verticalScroller.valueChanged += FollowFromScroll;
        window.Add(list);

        // Summary line.
        summaryLabel = new Label("");
        summaryLabel.style.marginLeft = 12f;
        summaryLabel.style.marginRight = 12f;
        summaryLabel.style.marginTop = 6f;
        summaryLabel.style.fontSize = 10f;
        summaryLabel.style.whiteSpace = WhiteSpace.Normal;
        summaryLabel.style.color = textDimColor;
        summaryLabel.pickingMode = PickingMode.Ignore;
        window.Add(summaryLabel);

        // Follow / Clear / Copy - trailing button row.
        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginLeft = 12f;
        buttons.style.marginRight = 12f;
        buttons.style.marginTop = 10f;
        buttons.style.marginBottom = 12f;

        followBtn = new Button { tooltip = "Keep scrolling to the newest message. Turns off by itself when you scroll up to read." };
        followBtn.AddToClassList("mesh-btn-row");
        followBtn.style.marginRight = 8f;
        // Turning Follow on also jumps to the bottom at once rather than waiting for the next
        // message.
        followBtn.clicked += () =>
        {
            SetFollow(!follow);
            if (follow)
                ScrollToEnd();
        };
        buttons.Add(followBtn);

        var clearBtn = new Button { text = "Clear", tooltip = "Empty the log. Nothing clears it automatically." };
        clearBtn.AddToClassList("mesh-btn-row");
        clearBtn.style.marginRight = 8f;
        clearBtn.clicked += OnClear;
        buttons.Add(clearBtn);

        var copyBtn = new Button { text = "Copy", tooltip = "Copy everything shown (with stack traces) to the clipboard" };
        copyBtn.AddToClassList("mesh-btn-row");
        copyBtn.AddToClassList("save-opt-confirm");
        copyBtn.clicked += OnCopy;
        buttons.Add(copyBtn);

        window.Add(buttons);

        // Center on first layout, once the parent has a contentRect.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter)
                CenterWindow();
        });

        // Called after followBtn exists so the button gets its "Following" text and accent class.
        SetFollow(true);

        if (host != null)
            host.Add(window);
    }

    // ---------- Per-frame ----------
    //
    // Polled every frame while open; Rebuild only does work when the buffer's version has changed.

    void Update()
    {
        if (!open)
            return;

        Rebuild();
    }

    void Rebuild()
    {
        if (logBuffer == null || list == null)
            return;
        // Equal versions mean nothing changed since the last build, so this frame's poll does no
        // work.
        if (logBuffer.version == renderedVersion)
            return;
        renderedVersion = logBuffer.version;

        RefreshChipLabels();
        // Every row is rebuilt from scratch each time, which is also how expanded details and
        // recoloured text take effect.
        list.Clear();

        var entries = logBuffer.Snapshot();
        int shown = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (!PassesFilter(e))
                continue;
            list.Add(BuildRow(e));
            shown++;
        }

        if (shown == 0)
        {
            // An empty log and an empty filter are different situations - say which one it is.
            var none = new Label(logBuffer.Count() == 0
                ? "Nothing logged yet this session."
                : "No messages match this filter.");
            none.style.color = textDimColor;
            none.style.fontSize = 11f;
            none.style.marginTop = 6f;
            none.pickingMode = PickingMode.Ignore;
            list.Add(none);
        }

        // E.g. "4 shown - 1 errors, 3 warnings, 9 messages."; the counts are buffer totals and
        // only the first number depends on the filter.
        string summary = shown + " shown - " + logBuffer.errorCount + " errors, "
            + logBuffer.warningCount + " warnings, " + logBuffer.infoCount + " messages.";
        if (logBuffer.droppedCount > 0)
            summary += " " + logBuffer.droppedCount + " older messages have been dropped (the buffer holds "
                + logBuffer.maxEntries + ").";
        summaryLabel.text = summary;

        if (follow)
            ScrollToEnd();
    }

    bool PassesFilter(ConsoleLogBuffer.Entry e)
    {
        // Mode 2 keeps whatever ConsoleLogBuffer.IsError counts as an error; mode 1 keeps those
        // plus LogType.Warning; any other mode keeps everything.
        bool isError = ConsoleLogBuffer.IsError(e.type);
        switch (filterMode)
        {
            case 2: return isError;
            case 1: return isError || e.type == LogType.Warning;
            default: return true;
        }
    }

    VisualElement BuildRow(ConsoleLogBuffer.Entry e)
    {
        bool isError = ConsoleLogBuffer.IsError(e.type);
        bool isWarning = e.type == LogType.Warning;

        var block = new VisualElement();
        block.style.marginBottom = 3f;

        string head = "[" + e.time + "] " + e.message;
        // repeats counts extra occurrences beyond the first, so repeats = 2 shows "(x3)".
        if (e.repeats > 0)
            head += "  (x" + (e.repeats + 1) + ")";

        var text = new Label(head);
        text.style.whiteSpace = WhiteSpace.Normal;
        text.style.fontSize = 11f;
        text.style.color = isError ? errorColor : (isWarning ? warningColor : textColor);
        block.Add(text);

        // Only error rows with a non-empty stack trace get a details button; warnings and info
        // rows never show traces here.
        if (isError && !string.IsNullOrEmpty(e.stackTrace))
        {
            // Expansion is keyed by message text, so every row with the same message opens and
            // closes together.
            bool isExpanded = expanded.Contains(e.message);

            var toggle = new Button { text = isExpanded ? "hide details" : "details" };
            toggle.style.fontSize = 10f;
            toggle.style.alignSelf = Align.FlexStart;
            toggle.style.marginTop = 1f;
            toggle.style.marginLeft = 0f;
            toggle.style.paddingLeft = 4f;
            toggle.style.paddingRight = 4f;
            toggle.clicked += () =>
            {
                if (expanded.Contains(e.message))
                    expanded.Remove(e.message);
                else
                    expanded.Add(e.message);
                // Only marks the log stale; the next Update rebuilds it with the details shown or
                // hidden, which works because the window is open when a row can be clicked.
                renderedVersion = -1;
            };
            block.Add(toggle);

            if (isExpanded)
            {
                var detail = new Label(e.stackTrace);
                detail.style.whiteSpace = WhiteSpace.Normal;
                detail.style.fontSize = 10f;
                detail.style.color = textDimColor;
                detail.style.marginLeft = 10f;
                detail.style.marginTop = 2f;
                block.Add(detail);
            }
        }

        return block;
    }

    void RefreshChipLabels()
    {
        if (filterSeg == null || logBuffer == null)
            return;
        // Only the Warnings and Errors chips show counts; the All chip keeps its built label.
        filterSeg.SetLabel("warn", "Warnings " + logBuffer.warningCount);
        filterSeg.SetLabel("error", "Errors " + logBuffer.errorCount);
    }

    // ---------- Follow ----------

    void SetFollow(bool value)
    {
        follow = value;
        if (followBtn != null)
        {
            followBtn.text = follow ? "Following" : "Follow";
            if (follow)
                followBtn.AddToClassList("accent-soft-bg");
            else
                followBtn.RemoveFromClassList("accent-soft-bg");
        }
    }

    // Follow stays on while the scroller is at (or within 2 of) the bottom and turns off when the user scrolls
    // away from it.
    void FollowFromScroll(float value)
    {
        if (list == null || !open)
            return;

        // highValue is NaN before the list has been laid out, and then the follow state is left
        // unchanged.
        float max = list.verticalScroller.highValue;
        if (float.IsNaN(max))
            return;

        // E.g. highValue 500: a value of 499 counts as at the end, 400 does not; highValue of 0 or
        // less means everything fits, which always counts as at the end.
        bool atEnd = max <= 0f || value >= max - 2f;
        if (atEnd != follow)
            SetFollow(atEnd);
    }

    void ScrollToEnd()
    {
        if (list == null)
            return;

        // Deferred so the just-rebuilt content has been measured.
        list.schedule.Execute(() =>
        {
            if (list == null)
                return;
            float max = list.verticalScroller.highValue;
            if (!float.IsNaN(max) && max > 0f)
                list.verticalScroller.value = max;
        });
    }

    // ---------- Copy / Clear ----------

    void OnCopy()
    {
        if (logBuffer == null)
            return;
        // Passes whether the Errors or the Warnings filter is active, so the copied text follows
        // the current filter.
        GUIUtility.systemCopyBuffer = logBuffer.ToPlainText(filterMode == 2, filterMode == 1);

        if (summaryLabel == null)
            return;
        summaryLabel.text = "Copied to clipboard.";
        // After 1.5 seconds the summary is rebuilt, which puts back the counts that the
        // confirmation text replaced.
        summaryLabel.schedule.Execute(() =>
        {
            renderedVersion = -1;
            Rebuild();
        }).StartingIn(1500);
    }

    void OnClear()
    {
        if (logBuffer == null)
            return;
        // Expanded keys are dropped with the log, so a later message with the same text starts out
        // collapsed.
        expanded.Clear();
        logBuffer.Clear();
        renderedVersion = -1;
        Rebuild();
    }

    // ---------- Drag header ----------

    void OnHeaderDown(PointerDownEvent evt)
    {
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the cursor
        // leaves it during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
            return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
            return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null)
            return;
        // Set on any drag step, which permanently stops automatic centering for this controller.
        userMoved = true;

        // resolvedStyle, with layout fallback - a freshly-opened element has no resolved style until layout has
        // run once.
        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;
        if (float.IsNaN(x)) x = window.layout.x;
        if (float.IsNaN(y)) y = window.layout.y;

        x += dx;
        y += dy;

        // Clamping keeps the window inside the parent; e.g. parent width 1000 and window width 620
        // give maxX 380, so x = 400 becomes 380. If the window is wider than the parent, maxX is 0
        // and the window is pinned to the left edge.
        var parent = window.parent;
        if (parent != null)
        {
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            x = Mathf.Clamp(x, 0f, maxX);
            y = Mathf.Clamp(y, 0f, maxY);
        }

        window.style.left = x;
        window.style.top = y;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter)
            return;
        var parent = window.parent;
        if (parent == null)
            return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Sizes of 1 or less, or NaN, mean layout has not run yet; wantCenter stays set so the
        // geometry callback tries again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f
            || pw <= 1f || ph <= 1f)
        {
            return; // layout not ready yet
        }

        // E.g. parent 1000 × 700 and window 620 × 500 give left 190 and top 100; a window larger
        // than the parent is placed at 0.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    void OnFilterChanged(string value)
    {
        int mode = 0;
        if (value == "warn")
            mode = 1;
        else if (value == "error")
            mode = 2;
        // filterSeg is not updated here because the change came from it; unknown values fall back
        // to mode 0 (All).
        filterMode = mode;
        renderedVersion = -1;
        Rebuild();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is only consumed while the window is open, so it still reaches other handlers
        // when the console is hidden.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// userMoved is set by dragging and blocks centering from then on; wantCenter is set on open
    /// and cleared once centering succeeds.
    /// </summary>
    bool userMoved;
    bool wantCenter;

    // ---------- Occluder debug overlay ----------

    public MultiverseOccluderDebugView occluderDebug;
    /// <summary>
    /// Stays null when the document has no "console-occluder-debug" toggle, and then the sync
    /// handler returns early.
    /// </summary>
    Toggle occluderDebugToggle;
}
