using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A Notes window: a small floating note kept next to a 3D model. The title bar carries
/// three buttons: [x] close, [-] minimize, and the pointer arrow.
///
///   Pointer
///   -------
///   The arrow button puts an arrow beside the note (drag its tip onto the model to aim it).
///   Pressing it again while the arrow is parked removes it; with an aimed arrow it retracts it.
///
///   Minimize
///   --------
///   The [-] button closes the note window and, when its pointer is aimed, leaves the note's
///   marker showing on the model. With no aimed pointer, [-] behaves like [x].
/// </summary>
public class NoteWindow : MonoBehaviour
{
    public NotesController controller;      // owns the pointer and the markers
    public NotesStore store;
    public NoteData note;

    // ---- window ------------------------------------------------------
    VisualElement host;                     // overlay panel the windows live inside
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    Button arrowBtn;
    Button minusBtn;
    Label titleLabel;
    TextField titleField;
    TextField bodyField;
    ScrollView bodyScroll;                  // the note's body scrolls inside the window
    VisualElement resizeGrip;
    Label sizeLabel;                        // the note's text size, in the footer

    bool draggingWindow;
    Vector2 dragStartMouse;
    Vector2 dragStartPos;

    bool resizing;
    int resizePointerId = -1;
    Vector2 resizeStart;
    float resizeStartW, resizeStartH;
    const float MinWidth = 200, MinHeight = 140, GripSize = 14;

    public VisualElement Root => window;

    public void Build(VisualElement overlayHost)
    {
        // Build runs once per window. A repeat call, or a call with no host or no note, does
        // nothing.
        if (window != null || overlayHost == null || note == null) return;
        host = overlayHost;

        window = new VisualElement();
        window.name = "note-window-" + note.id;
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        // The stored size is raised to the minimums, so a saved size of 0 still gives a usable
        // window.
        window.style.width = Mathf.Max(MinWidth, note.windowW);
        window.style.height = Mathf.Max(MinHeight, note.windowH);
        window.style.left = note.windowX;
        window.style.top = note.windowY;
        window.style.paddingLeft = 0; window.style.paddingRight = 0;
        window.style.paddingTop = 0; window.style.paddingBottom = 0;
        window.style.overflow = Overflow.Hidden;
        window.style.borderTopColor = window.style.borderBottomColor = window.style.borderLeftColor = window.style.borderRightColor =
            new Color(0.031f, 0.039f, 0.051f, 0.9f);

        BuildHeader();
        BuildBody();
        BuildFooter();
        BuildResizeGrip();
        ApplyFontSize();

        host.Add(window);
        // Collapsing is applied after the window is added, so a note saved as collapsed starts
        // hidden. SetCollapsed also reports the note to the store.
        SetCollapsed(note.collapsed);
    }

    // ---- header: [x] [-] [arrow] and a draggable title ---------------
    void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        // Inline styles beat the global panel-header rule's padding/height/margins,
        // so re-assert them here.
        header.style.backgroundColor = new Color(0.047f, 0.047f, 0.059f, 0.72f);
        header.style.marginLeft = 0; header.style.marginRight = 0; header.style.marginTop = 0;
        header.style.height = 30; header.style.minHeight = 30; header.style.flexShrink = 0;
        header.style.paddingLeft = 6; header.style.paddingRight = 6;
        header.style.marginBottom = 0;
        header.style.alignItems = Align.Center;

        closeBtn = WindowChromeButtons.CreateCloseButton(
            () => Close(), "Close this note (it stays in the scene - reopen it from List of Notes)");
        closeBtn.style.marginLeft = 0;
        header.Add(closeBtn);

        titleLabel = new Label(note.DisplayTitle());
        titleLabel.AddToClassList("mesh-panel-title");
        // Without this the label would receive the pointer-down, and the header would only start a
        // drag on its padding and buttons.
        titleLabel.pickingMode = PickingMode.Ignore;   // let the header beneath take the drag
        titleLabel.style.flexGrow = 1;
        titleLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        titleLabel.style.overflow = Overflow.Hidden;
        header.Add(titleLabel);

        minusBtn = BuildChromeButton("Minimize onto the model");
        minusBtn.clicked += Minimize;
        RefreshMinusGlyph();
        header.Add(minusBtn);

        arrowBtn = BuildChromeButton("Point at the model");
        arrowBtn.clicked += CyclePointer;
        RefreshArrowGlyph();
        arrowBtn.style.marginLeft = 4;
        header.Add(arrowBtn);

        // drag the window by its header
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        // a lost pointer capture ends the drag without a PointerUp - don't leave the window glued on
        header.RegisterCallback<PointerCaptureOutEvent>(evt => EndHeaderDrag());

        window.Add(header);
    }

    Button BuildChromeButton(string tooltip)
    {
        // Compact 22x22 bordered title button; the glyph is added as a child element.
        var button = new Button();
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-icon");
        button.text = string.Empty;
        button.tooltip = tooltip;
        // Inline styles win against the shared panel/header flow and keep
        // the title buttons exactly next to each other.
        button.style.width = 22;
        button.style.height = 22;
        button.style.minWidth = 22;
        button.style.minHeight = 22;
        button.style.flexShrink = 0;
        button.style.paddingTop = button.style.paddingBottom = button.style.paddingLeft = button.style.paddingRight = 0;
        button.style.marginLeft = 0; button.style.marginRight = 0;
        button.style.alignItems = Align.Center;
        button.style.justifyContent = Justify.Center;
        button.style.backgroundColor = new Color(0.133f, 0.137f, 0.137f, 1f);
        button.style.borderTopWidth = button.style.borderBottomWidth =
            button.style.borderLeftWidth = button.style.borderRightWidth = 1;
        button.style.borderTopColor = button.style.borderBottomColor =
            button.style.borderLeftColor = button.style.borderRightColor = new Color(0.357f, 0.365f, 0.373f, 1f);
        button.style.borderTopLeftRadius = button.style.borderTopRightRadius =
            button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 6;
        return button;
    }

    void RefreshArrowGlyph()
    {
        if (arrowBtn == null) return;
        arrowBtn.Clear();
        // The arrow is shown bright only when a pointer exists and is aimed.
        bool aimed = note != null && note.hasPointer && note.pointerAimed;
        arrowBtn.Add(NoteGlyphs.Arrow(15f, aimed ? NoteGlyphs.Green : NoteGlyphs.GreenDim));
        // With no note, the button still gets the dim glyph but keeps its previous tooltip.
        if (note == null) return;
        if (note.hasPointer && note.pointerAimed)
            arrowBtn.tooltip = "Retract the arrow (brings the tip back beside this note so you can aim it again)";
        else if (note.hasPointer)
            arrowBtn.tooltip = "Remove the arrow (it is parked beside the note - drag its tip onto the model to aim it)";
        else
            arrowBtn.tooltip = "Point at the model (puts an arrow beside this note - drag its tip onto the model)";
    }

    // Yellow when the note can be minimised onto an anchor; dimmed when it cannot
    // (minimising then just closes the note).
    void RefreshMinusGlyph()
    {
        if (minusBtn == null) return;
        minusBtn.Clear();
        bool canAnchor = note != null && note.CanMinimizeToAnchor();
        minusBtn.Add(NoteGlyphs.Minus(15f, canAnchor ? NoteGlyphs.Yellow : NoteGlyphs.YellowDim));
        minusBtn.tooltip = canAnchor
            ? "Minimize onto the model (leaves a note icon on the spot it points at)"
            : "Minimize (no aimed arrow yet, so this just closes the note)";
    }

    void CyclePointer()
    {
        if (note == null || controller == null) return;
        // A parked pointer (present but not aimed) is removed. A missing or aimed pointer is
        // started again, which also retracts an aimed one.
        if (note.hasPointer && !note.pointerAimed) controller.ClearPointer(note);
        else controller.StartPointer(note);            // the user drags its tip onto the model
        RefreshArrowGlyph();
        RefreshMinusGlyph();
    }

    // ---- body: a title field and a big free-text body ----------------
    void BuildBody()
    {
        var body = new VisualElement();
        body.style.flexGrow = 1;
        body.style.flexDirection = FlexDirection.Column;
        body.style.paddingLeft = 10; body.style.paddingRight = 10;
        body.style.paddingTop = 8; body.style.paddingBottom = 10;

        titleField = NotesTextField.Title(note.title);
        titleField.style.marginBottom = 6;
        titleField.RegisterValueChangedCallback(evt =>
        {
            if (note == null) return;
            note.title = evt.newValue;
            if (titleLabel != null) titleLabel.text = note.DisplayTitle();
            if (store != null) store.NoteEdited(note);
        });
        body.Add(titleField);

        // a note can be far longer than its window: the body scrolls inside the window
        // instead of the whole window growing taller than the screen
        bodyScroll = new ScrollView(ScrollViewMode.Vertical);
        bodyScroll.name = "note-body-scroll";
        bodyScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        bodyScroll.style.flexGrow = 1;
        // With a minimum height of 0 the scroll view can shrink below its content, so the body
        // scrolls instead of stretching the window.
        bodyScroll.style.minHeight = 0;

        bodyField = NotesTextField.Body(note.body);
        bodyField.RegisterValueChangedCallback(evt =>
        {
            if (note == null) return;
            note.body = evt.newValue;
            if (store != null) store.NoteEdited(note);
            // only follow the end when the caret is there; edits further up stay in view
            if (bodyField.cursorIndex >= (evt.newValue?.Length ?? 0)) KeepTypingVisible();
        });
        bodyScroll.Add(bodyField);
        body.Add(bodyScroll);
        window.Add(body);
    }

    // new text grew the body - keep the end (where someone is typing) in view once
    // the layout has caught up
    void KeepTypingVisible()
    {
        if (bodyScroll == null) return;
        // This is deferred because the field's new height is only in the layout after the next
        // layout pass. Reading it now would give the height from before the edit.
        bodyScroll.schedule.Execute(() =>
        {
            // The window may have been torn down before this scheduled call runs.
            if (bodyScroll == null) return;
            // Overflow is content height minus viewport height. Example: content 900, viewport
            // 300, so the offset becomes 300 and the last line shows. Content that fits leaves the
            // offset as it is.
            float overflow = bodyScroll.contentContainer.layout.height - bodyScroll.contentViewport.layout.height;
            if (overflow > 0f) bodyScroll.scrollOffset = new Vector2(0, overflow);
        });
    }

    // ---- footer: text size --------------------------------------------
    // Steps the text size of this note (title and body) and shows the current size.
    void BuildFooter()
    {
        var footer = new VisualElement();
        footer.name = "note-footer";
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.flexShrink = 0;
        footer.style.paddingLeft = 10;
        footer.style.paddingBottom = 6;
        // The right padding is the grip's 14px plus its 5px inset with room to spare, so the
        // footer text never sits under the grip.
        footer.style.paddingRight = 28;            // clear the resize grip in the corner

        var smaller = FooterButton("A-", "Smaller text in this note");
        smaller.clicked += () => StepFontSize(-1f);
        footer.Add(smaller);

        var larger = FooterButton("A+", "Larger text in this note");
        larger.style.marginLeft = 4;
        larger.clicked += () => StepFontSize(1f);
        footer.Add(larger);

        sizeLabel = new Label("");
        sizeLabel.name = "note-size-readout";
        sizeLabel.pickingMode = PickingMode.Ignore;
        sizeLabel.style.color = new Color(0.541f, 0.569f, 0.627f, 1f);
        sizeLabel.style.fontSize = 10;
        sizeLabel.style.marginLeft = 8;
        sizeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        footer.Add(sizeLabel);

        window.Add(footer);
    }

    static Button FooterButton(string text, string tooltip)
    {
        var button = new Button();
        button.text = text;
        button.tooltip = tooltip;
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-edged");
        button.style.height = 20;
        button.style.minWidth = 26;
        button.style.flexShrink = 0;
        button.style.fontSize = 11;
        button.style.marginLeft = button.style.marginRight = 0;
        button.style.marginTop = button.style.marginBottom = 0;
        button.style.paddingLeft = button.style.paddingRight = 4;
        button.style.paddingTop = button.style.paddingBottom = 0;
        return button;
    }

    void StepFontSize(float delta)
    {
        if (note == null) return;
        // The size stays within 9 to 32. A step at either limit changes nothing and is not
        // reported to the store.
        float clamped = Mathf.Clamp(note.fontSize + delta, 9f, 32f);
        if (Mathf.Approximately(clamped, note.fontSize)) return;
        note.fontSize = clamped;
        ApplyFontSize();
        if (store != null) store.NoteEdited(note);
    }

    // the title is drawn one size larger than the body
    void ApplyFontSize()
    {
        if (note == null) return;
        // This clamps again, so a size from outside the range (for example a stored value or an
        // external change) is still shown within 9 to 32.
        float size = Mathf.Clamp(note.fontSize, 9f, 32f);
        NotesTextField.SetFontSize(titleField, size + 1f, true);
        NotesTextField.SetFontSize(bodyField, size, false);
        // The readout shows the rounded body size, not the title size.
        if (sizeLabel != null) sizeLabel.text = Mathf.RoundToInt(size).ToString();
    }

    // ---- resizing -----------------------------------------------------
    // The window is position absolute inside the overlay and stays exactly the size the
    // user left it: only the corner grip changes it.
    void BuildResizeGrip()
    {
        resizeGrip = new VisualElement();
        resizeGrip.name = "note-resize-grip";
        resizeGrip.tooltip = "Drag to resize this note";
        resizeGrip.style.position = Position.Absolute;
        resizeGrip.style.right = 5;
        resizeGrip.style.bottom = 5;
        resizeGrip.style.width = GripSize;
        resizeGrip.style.height = GripSize;
        resizeGrip.style.backgroundColor = new Color(0.29f, 0.58f, 1f, 0.85f);
        resizeGrip.style.borderTopLeftRadius = resizeGrip.style.borderTopRightRadius =
            resizeGrip.style.borderBottomLeftRadius = resizeGrip.style.borderBottomRightRadius = 7;

        resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
        resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
        resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        resizeGrip.RegisterCallback<PointerCaptureOutEvent>(evt => EndResize());
        window.Add(resizeGrip);
    }

    // Same shape as the header drag: one exit for every way a resize can end,
    // reporting the new size to the store.
    void EndResize()
    {
        // A resize that has already ended is not reported a second time, both for PointerUp
        // followed by capture-out and for a stray capture-out.
        if (!resizing) return;
        resizing = false;
        resizePointerId = -1;
        // The size is only reported to the store when the resize ends, not on every move.
        if (store != null && note != null) store.NoteEdited(note);
    }

    void OnGripDown(PointerDownEvent evt)
    {
        // Only the primary button starts a resize.
        if (evt.button != 0) return;
        window.BringToFront();
        resizing = true;
        resizePointerId = evt.pointerId;
        resizeStart = evt.position;
        // Width and height are read from the resolved style, which is in pixels even when the
        // style was never set inline.
        resizeStartW = window.resolvedStyle.width;
        resizeStartH = window.resolvedStyle.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        // Moves from other pointers are ignored, so a second touch cannot resize the window.
        if (!resizing || evt.pointerId != resizePointerId) return;
        Vector2 delta = (Vector2)evt.position - resizeStart;

        // keep the edge the grip pulls from on the overlay: a note that fits keeps fitting
        float maxW = window.parent != null ? window.parent.contentRect.width : 0f;
        float maxH = window.parent != null ? window.parent.contentRect.height : 0f;
        // Free width runs from the window's current left edge to the overlay's right edge, but
        // never below MinWidth. Example: overlay 800 wide, window left 650, so it can grow to 150,
        // which is raised to 200 so the grip still works. Below 1px the overlay has no layout yet,
        // so growth is left unbounded.
        float freeW = maxW > 1f ? Mathf.Max(MinWidth, maxW - window.resolvedStyle.left) : float.MaxValue;
        float freeH = maxH > 1f ? Mathf.Max(MinHeight, maxH - window.resolvedStyle.top) : float.MaxValue;
        float w = Mathf.Clamp(resizeStartW + delta.x, MinWidth, freeW);
        float h = Mathf.Clamp(resizeStartH + delta.y, MinHeight, freeH);

        window.style.width = w;
        window.style.height = h;
        float top = window.resolvedStyle.top;
        // A taller window is pushed upward so its bottom stays on the overlay, stopping at 0.
        // Example: overlay 600, top 500, h 180 gives top 420. A window taller than the overlay
        // sits at 0 and overflows downward.
        if (maxH > 1f && top + h > maxH)
        {
            top = Mathf.Max(0f, maxH - h);
            window.style.top = top;
        }
        if (note != null)
        {
            note.windowW = w;
            note.windowH = h;
            // Top is stored because the resize may have moved it. Left never changes while
            // resizing.
            note.windowY = top;
        }
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        EndResize();
        evt.StopPropagation();
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // the buttons handle their own clicks
        if (IsWithin(target, closeBtn) || IsWithin(target, arrowBtn) || IsWithin(target, minusBtn)) return;
        window.BringToFront();
        draggingWindow = true;
        dragStartMouse = evt.position;
        dragStartPos = new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        // Capture keeps move and up events coming to the header after the cursor leaves it during
        // a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!draggingWindow) return;
        Vector2 delta = (Vector2)evt.position - dragStartMouse;
        MoveTo(dragStartPos + delta);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!draggingWindow) return;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        EndHeaderDrag();
        evt.StopPropagation();
    }

    // One exit for every way a header drag can end (PointerUp, or the capture
    // being taken away) - otherwise the window keeps following the cursor.
    void EndHeaderDrag()
    {
        // This guard makes the second exit (capture-out after PointerUp) do nothing.
        if (!draggingWindow) return;
        draggingWindow = false;
        Remember();                                    // report the window's new spot to the store
    }

    void MoveTo(Vector2 pos)
    {
        if (window == null || window.parent == null) return;
        var bounds = window.parent.contentRect;
        float w = window.resolvedStyle.width;
        // At least 60px of the window always stays on the overlay on either side, so the header
        // can still be grabbed. Example: w 300 on an 800 wide overlay keeps x in [-240, 740].
        float x = Mathf.Clamp(pos.x, -w + 60f, Mathf.Max(0f, bounds.width - 60f));
        // The top never goes above the overlay. At least 34px stays visible at the bottom, which
        // is just over the 30px header, so the window can always be dragged back.
        float y = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, bounds.height - 34f));
        window.style.left = x;
        window.style.top = y;
        if (note != null) { note.windowX = x; note.windowY = y; }
    }

    void Remember()
    {
        if (note == null || store == null) return;
        store.NoteEdited(note);
    }

    static bool IsWithin(VisualElement target, VisualElement ancestor)
    {
        if (target == null || ancestor == null) return false;
        for (VisualElement e = target; e != null; e = e.parent)
            if (e == ancestor) return true;
        return false;
    }

    // ---- collapse / restore -------------------------------------------
    public void Close()
    {
        // Closing hides the marker even when the pointer is aimed. Only Minimize can leave the
        // marker showing.
        if (note != null) note.showMarker = false;   // a closed note hides its marker too
        SetCollapsed(true);
    }

    // [-] hides the window and keeps the note's marker showing when it can be anchored
    // on the model; with no anchor it just closes the note (see NoteData.CanMinimizeToAnchor).
    public void Minimize()
    {
        // With no note there is no marker to set, so the window is only hidden.
        if (note == null) { SetCollapsed(true); return; }
        // When the note can't be anchored, the marker is turned off, so [-] behaves exactly like
        // [x].
        note.showMarker = note.CanMinimizeToAnchor();
        SetCollapsed(true);
    }

    // Reopening a note shows its window again, brings it to the front and hides its marker.
    public void Open()
    {
        if (note != null) note.showMarker = false;
        SetCollapsed(false);
        if (window != null) window.BringToFront();
    }

    public void SetCollapsed(bool value)
    {
        if (note != null) note.collapsed = value;
        // Every collapse or expand is reported to the store, including the one made during Build.
        if (window != null) window.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;
        if (store != null && note != null) store.NoteEdited(note);
    }

    // Centre of this window, in the given layer's own coordinates.
    public bool CenterIn(VisualElement layer, out Vector2 local)
    {
        local = Vector2.zero;
        if (window == null || layer == null) return false;
        // worldBound is in panel space. The window must already have been laid out, otherwise the
        // center is not meaningful.
        var world = window.worldBound;
        local = layer.WorldToLocal(new Vector2(world.center.x, world.center.y));
        return true;
    }

    // ---- external changes ---------------------------------------------
    public void Refresh()
    {
        if (note == null) return;
        // Values are set without notify so that applying external changes does not report the note
        // back to the store as an edit.
        if (titleField != null && titleField.value != note.title) titleField.SetValueWithoutNotify(note.title);
        if (bodyField != null && bodyField.value != note.body) bodyField.SetValueWithoutNotify(note.body);
        if (titleLabel != null) titleLabel.text = note.DisplayTitle();
        if (window != null)
        {
            window.style.left = note.windowX;
            window.style.top = note.windowY;
            window.style.width = Mathf.Max(MinWidth, note.windowW);
            window.style.height = Mathf.Max(MinHeight, note.windowH);
            // Refresh neither reports to the store nor brings the window to the front.
            window.style.display = note.collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        }
        ApplyFontSize();
        RefreshArrowGlyph();
        RefreshMinusGlyph();
    }

    // Called when the pointer is aimed (or re-aimed), so the buttons reflect its state.
    public void PointerAimed()
    {
        RefreshArrowGlyph();
        RefreshMinusGlyph();
    }

    public void SetVisible(bool value)
    {
        if (window == null) return;
        if (!value) window.style.display = DisplayStyle.None;
        else window.style.display = (note != null && note.collapsed) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public void Teardown()
    {
        if (window != null && window.parent != null) window.parent.Remove(window);
        // Clearing the window lets Build run again. The other element references still point to
        // the removed elements.
        window = null;
    }

    void OnDestroy() { Teardown(); }
}
