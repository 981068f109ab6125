using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The diagnostic reference window: an explainer for each check and its
/// colour, with a shared Clear row above the list. Painting stays where it
/// is; this window owns nothing but the words and a colour swatch per issue.
///
/// Each swatch is drawn in the exact colour the layer was filled with, read
/// from PaintIssueColors, so the page, the menu and the texture cannot drift.
///
/// Standalone floating window: a centred draggable header, resized from the
/// corner grip, window position persisted across sessions. It restores the
/// last spot when it opens, and falls back on a default spot when there is
/// no memory of one.
/// </summary>
public class DiagnosisKeyWindow : MonoBehaviour
{
    public UIDocument uiDocument;
    public PaintDiagnosisController diagnosis;
    // The width is an initial size only. The user can widen it from the
    // corner grip, so it lives as a field.
    public float windowWidth = 340f;
    public float windowHeight;
    public float maxBodyHeight = 520f;
    // Resizing bounds, in the host's layout space.
    public float minWidth = 260f;
    public float minHeight = 180f;
    public Color gripColor = new Color(0.29f, 0.58f, 1f, 0.85f);
    // Empty space between the Clear row and the reference list below it.
    // Kept small; it is a separation, not whitespace for its own sake.
    public float headerGap = 14f;
    // Right clearance for the reference list's scrollbar, as padding rather
    // than a measured gap: the clearance belongs to the scroller, not to
    // wherever the window's edge happens to fall at this width, so it holds
    // at every size the box is dragged out to and tracks the list as its
    // contents change.
    public float scrollbarClearance = 14f;
    // Text colours: the header title is a touch whiter than body text so
    // the window reads as a window rather than a list, and the count beside
    // each swatch is brighter still because it is the one live number in the
    // panel.
    public Color titleColor = new Color(0.94f, 0.95f, 0.97f, 1f);
    public Color bodyColor = new Color(0.80f, 0.83f, 0.89f, 1f);
    public Color dimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public Color countColor = new Color(1f, 1f, 1f, 0.95f);
    public Color cautionColor = new Color(1f, 0.78f, 0.35f, 1f);

    public bool IsOpen => open;

    public event Action<bool> OnOpenChanged;

    VisualElement window, header, body, host, keyRoot;
    public VisualElement clearRow, resizeGrip, content;
    List<DiagnosisKeyEntries.Block> blocks;
    Label rampLow, rampHigh;
    VisualElement rampRow;
    bool open;
    bool resizing;
    Vector2 resizeStart;
    float resizeStartW;
    float resizeStartH;
    int resizePointerId = -1;
    bool dragging;
    int dragPointerId = -1;
    bool placed;
    bool wantRestore;
    float desiredLeft = 96f;
    float desiredTop = 84f;

    // One counter per survey issue kind, keyed by the same enum order as
    // PaintIssueColors and the page's swatch rows, so a count lands beside
    // the swatch it belongs to.
    readonly Dictionary<PaintIssueKind, Label> countLabels = new Dictionary<PaintIssueKind, Label>();

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = doc != null ? doc.rootVisualElement : null;
        // With no document or root there is nothing to build into, and the window is neither built
        // nor subscribed.
        if (root == null) return;

        // Prefers the viewport overlay, then the app root, then the document root; the window is
        // positioned and clamped against whichever is found.
        host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        Build();

        // The host can still be empty when the window is built; once it has
        // a size, and on every later resize, the placed spot is re-clamped.
        if (host != null)
            host.RegisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);

        // Starts hidden; the display style set in Build already agrees, and this also raises
        // OnOpenChanged with false.
        SetOpen(false);
        Subscribe();
    }

    void OnEnable()
    {
        Subscribe();
    }

    /// <summary>
    /// Unsubscribes while disabled so a disabled window gets no reports; OnEnable resubscribes
    /// through Subscribe.
    /// </summary>
    void OnDisable()
    {
        if (diagnosis != null)
        {
            diagnosis.OnCounts -= HandleCounts;
            diagnosis.OnDensityRange -= HandleDensityRange;
        }
    }

    void OnDestroy()
    {
        if (host != null) host.UnregisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);
        // The Escape handler was registered with TrickleDown, so it must be unregistered with the
        // same flag or the registration stays in place.
        if (keyRoot != null) keyRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
    }

    public void Subscribe()
    {
        if (diagnosis == null) return;
        // Removing before adding keeps exactly one subscription: this runs from both Initialize
        // and OnEnable, and a second += would make every report update the labels twice.
        diagnosis.OnCounts -= HandleCounts;
        diagnosis.OnCounts += HandleCounts;
        diagnosis.OnDensityRange -= HandleDensityRange;
        diagnosis.OnDensityRange += HandleDensityRange;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void Open()
    {
        SetOpen(true);
    }

    public void Close()
    {
        SetOpen(false);
    }

    /// <summary>
    /// Every open or close path ends here, and OnOpenChanged fires on each call, even when the
    /// value did not change.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // Onto the last remembered spot, unless the window has already
            // been placed; a drag made earlier wins and this finds nothing
            // to do.
            if (!placed)
            {
                // Marks the restore as pending, so if this first attempt runs before layout the
                // window's geometry callback retries it.
                wantRestore = true;
                RestorePosition();
            }
            // Focus lets the window take keyboard input as soon as it opens.
            if (window != null) window.Focus();
        }

        OnOpenChanged?.Invoke(open);
    }

    // The page. Sized explicitly: an absolutely positioned element with no
    // width of its own takes the whole overlay. The width comes from
    // windowWidth (one width for every entry, which also keeps the swatches
    // lined up); the height comes from windowHeight.
    void Build()
    {
        if (host == null) return;

        window = new VisualElement();
        window.name = "diagnosis-key-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;

        // The chrome's stylesheet pads panels on every side, and the header
        // and body below are meant to run edge to edge.
        window.style.paddingTop = 0;
        window.style.paddingRight = 0;
        window.style.paddingBottom = 0;
        window.style.paddingLeft = 0;

        // Hard clip, not visible: the box is sized by direct drags only; its
        // content can never do it.
        window.style.overflow = Overflow.Hidden;

        // Focus rather than a click handler: clicks are consumed by the
        // buttons inside, and Escape wants keyboard focus.
        window.focusable = true;
        window.tabIndex = -1;
        keyRoot = uiDocument != null && uiDocument.rootVisualElement != null
            ? (uiDocument.rootVisualElement.Q("app") ?? uiDocument.rootVisualElement)
            : null;
        if (keyRoot != null)
            keyRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // While a restore is pending, every layout pass retries it, so it
        // lands once the window and its host have real sizes.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantRestore) RestorePosition();
        });

        BuildHeader();

        content = new VisualElement();
        content.name = "diagnosis-key-content";
        // Fills the window below the header and may shrink, so the scroller
        // inside takes the remaining room rather than sizing the window.
        content.style.flexGrow = 1f;
        content.style.flexShrink = 1f;
        // Without a zero minimum height a flex child cannot shrink below its content, and the
        // window could not be dragged smaller than the list.
        content.style.minHeight = 0f;
        content.style.paddingLeft = 14f;
        content.style.paddingRight = 14f;
        content.style.paddingBottom = 10f;
        content.style.paddingTop = 8f;
        window.Add(content);

        // Clear sits up top, above the reference list, and unscrollable:
        // the action used most stays one still click away however far the
        // list has been scrolled, and it is never hidden under the scrollbar.
        BuildClearRow();

        body = new ScrollView(ScrollViewMode.Vertical);
        // Fills the remaining space and scrolls in it. No max-height: that
        // would take the entries' natural size instead of the body's place
        // in the flex split.
        body.style.flexGrow = 1f;
        body.style.flexShrink = 1f;
        // Both overrides are load-bearing for resizing: without them the
        // entries' natural height propagates up through the scroller into
        // the window.
        body.style.flexBasis = 0f;
        body.style.minHeight = 0f;
        body.style.marginTop = headerGap;
        body.style.paddingLeft = 12f;
        body.style.paddingRight = 0f;
        // The inset the scrollbar lives in, applied to the inner container
        // rather than to the scroller: the scroller keeps the window's full
        // content width, so clearing the scrollbar can never make it wider
        // than the window and spawn a horizontal scrollbar.
        body.contentContainer.style.paddingRight = scrollbarClearance;
        content.Add(body);

        blocks = DiagnosisKeyEntries.Build();
        for (var i = 0; i < blocks.Count; i++)
            body.Add(BuildBlock(blocks[i], i == blocks.Count - 1));

        // The corner grip resizes; the window keeps its top-left position.
        BuildResizeGrip();

        // A height set in the inspector above zero is kept as the starting height.
        if (windowHeight <= 0f)
            windowHeight = maxBodyHeight + 120f;   // header + clear row + paddings
        // ApplySize also places the window, clamped against the host if the host already has a
        // size.
        ApplySize();

        host.Add(window);
    }

    // A small round handle in the bottom-right corner that resizes the window.
    void BuildResizeGrip()
    {
        resizeGrip = new VisualElement();
        resizeGrip.name = "diagnosis-key-resize-grip";
        resizeGrip.tooltip = "Drag to resize";

        resizeGrip.style.position = Position.Absolute;
        resizeGrip.style.right = 5;
        resizeGrip.style.bottom = 5;
        resizeGrip.style.width = 14;
        resizeGrip.style.height = 14;
        resizeGrip.style.backgroundColor = gripColor;
        resizeGrip.style.borderTopLeftRadius = 7;
        resizeGrip.style.borderTopRightRadius = 7;
        resizeGrip.style.borderBottomLeftRadius = 7;
        resizeGrip.style.borderBottomRightRadius = 7;

        resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
        resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
        resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);

        window.Add(resizeGrip);
    }

    void OnGripDown(PointerDownEvent evt)
    {
        // Only the primary button resizes; other buttons fall through untouched.
        if (evt.button != 0) return;
        resizing = true;
        resizePointerId = evt.pointerId;
        
        resizeStart = evt.position;
        resizeStartW = windowWidth;
        resizeStartH = windowHeight;
        
        // Capturing keeps move and up events coming to the grip once the pointer leaves its 14px
        // circle during a fast drag.
        PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
        // Stops the press here so the header or other handlers never start a drag from the same
        // press.
        evt.StopPropagation();
    }

    void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        // The delta is measured from the press point, not from the last move, and applied to the
        // size at press time, so clamping on one move never carries over into the next. Example:
        // from 340 wide, a 50px drag right asks for 390.
        var delta = (Vector2)evt.position - resizeStart;

        // Clamped to the host's room from the window's position to its
        // right and bottom edges: a resized window must stay on the
        // screen.
        var parent = window.parent;
        var hostWidth = parent != null ? parent.contentRect.width : 0f;
        var hostHeight = parent != null ? parent.contentRect.height : 0f;
        // Room runs from the window's left edge to the host's right edge, but never below
        // minWidth. Example: host 800 wide, window at left 500: room is 300, so the 390 request
        // becomes 300. An unmeasured host (width 1 or less) leaves the width bounded only by
        // minWidth.
        var roomWidth = hostWidth > 1f ? Mathf.Max(minWidth, hostWidth - window.resolvedStyle.left) : float.MaxValue;
        var roomHeight = hostHeight > 1f ? Mathf.Max(minHeight, hostHeight - window.resolvedStyle.top) : float.MaxValue;
        windowWidth = Mathf.Clamp(resizeStartW + delta.x, minWidth, roomWidth);
        windowHeight = Mathf.Clamp(resizeStartH + delta.y, minHeight, roomHeight);
        ApplySize();
        evt.StopPropagation();
    }

    void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        resizePointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
        // Re-clamps the window's spot against the host after the resize.
        ApplyPosition();
        evt.StopPropagation();
    }

    public void ApplySize()
    {
        if (window == null) return;
        window.style.width = windowWidth;
        window.style.height = windowHeight;
        // Re-clamp against the host: a size that fits wherever the window
        // stands can still need a nudge left or up, and a host resize can
        // outgrow a stored spot.
        ApplyPosition();
    }

    // The header: 30px tall, the chrome toolbar colour, and the X button
    // flush at its left edge, with a width-28 spacer on the right so the
    // title sits dead-centre.
    void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.backgroundColor = new Color(0.047f, 0.047f, 0.059f, 0.72f);
        header.style.minHeight = 30;
        header.style.flexShrink = 0f;
        header.style.marginTop = 0;
        header.style.marginLeft = 0;
        header.style.marginRight = 0;
        header.style.marginBottom = 0;
        header.style.paddingLeft = 6;
        header.style.paddingRight = 6;
        
        var close = WindowChromeButtons.CreateCloseButton(Close, "Close Diagnostic Paint");
        close.style.marginLeft = 0;
        header.Add(close);

        var title = new Label("Diagnostic Paint");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = titleColor;
        title.style.flexGrow = 1f;
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        header.Add(title);

        // A bare spacer balancing the close button, so the title holds at
        // centre.
        var rightSpacer = new VisualElement();
        rightSpacer.pickingMode = PickingMode.Ignore;
        rightSpacer.style.width = 28;
        rightSpacer.style.flexShrink = 0f;
        header.Add(rightSpacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);
    }

    // The one action, with the same framing as the entry Run buttons.
    void BuildClearRow()
    {
        var row = new VisualElement();
        clearRow = row;
        // A row of its own above the list, with a divider under it.
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingLeft = 12;
        row.style.paddingRight = 12;
        row.style.marginTop = 8;
        row.style.flexShrink = 0f;
        row.style.paddingBottom = 10;
        row.style.borderBottomWidth = 1;
        row.style.borderBottomColor = new Color(1f, 1f, 1f, 0.09f);

        // Grows to take the row's slack and may shrink, so the narrow
        // window's row packs its elements together instead of letting this
        // label claim its full natural width and push the button past the
        // window's right edge.
        var hint = Body("Put the model back: Diagnosis layer to white, mesh markings removed.", dimColor, 10, 0f);
        hint.style.flexGrow = 1f;
        hint.style.flexShrink = 1f;
        row.Add(hint);

        // The same button framing as the Run buttons, and it does not shrink, so it stays whole
        // however narrow the window gets.
        var clearButton = new Button(RunClear);
        clearButton.name = "diagnosis-clear-btn";
        clearButton.text = "Clear";
        clearButton.tooltip = "Fill the Diagnosis layer with white and remove the mesh markings. Does not delete the layer.";
        clearButton.AddToClassList("mesh-btn-row");
        clearButton.style.marginLeft = 10;
        clearButton.style.marginRight = 0;
        clearButton.style.marginTop = 0;
        clearButton.style.marginBottom = 0;
        clearButton.style.minWidth = 62;
        clearButton.style.flexShrink = 0f;
        row.Add(clearButton);

        content.Add(row);
    }

    VisualElement BuildBlock(DiagnosisKeyEntries.Block block, bool last)
    {
        var group = new VisualElement();
        group.style.marginTop = 10;
        group.style.marginBottom = last ? 4 : 10;
        group.style.paddingBottom = last ? 0 : 10;
        if (!last)
        {
            group.style.borderBottomWidth = 1;
            group.style.borderBottomColor = new Color(1f, 1f, 1f, 0.09f);
        }

        // Title and Run on their own row.
        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;
        titleRow.style.justifyContent = Justify.SpaceBetween;

        // The title may shrink; the Run button keeps its width.
        var title = new Label(block.title)
            {
                pickingMode = PickingMode.Ignore, style =
                {
                    fontSize = 13,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    color = titleColor,
                    flexShrink = 1f
                }
            };
        titleRow.Add(title);

        // Each Run button captures its block's action, so the button and its entry never go out of
        // step.
        var runButton = new Button(() => Run(block.action))
        {
            name = block.buttonName, text = "Run", tooltip = block.summary
        };
        runButton.AddToClassList("mesh-btn-row");
        runButton.style.marginLeft = 10;
        runButton.style.marginRight = 0;
        runButton.style.marginTop = 0;
        runButton.style.marginBottom = 0;
        runButton.style.minWidth = 62;
        runButton.style.flexShrink = 0f;
        titleRow.Add(runButton);

        group.Add(titleRow);
        group.Add(Body(block.summary, dimColor, 11, 2f));

        // The caution line appears only when the entry has one.
        if (!string.IsNullOrEmpty(block.caution))
        {
            var caution = Body(block.caution, cautionColor, 10);
            caution.style.unityFontStyleAndWeight = FontStyle.Bold;
            caution.style.marginTop = 6;
            group.Add(caution);
        }

        group.Add(Body(block.detail, bodyColor, 11, 6));
        if (block.isRamp)
            group.Add(BuildRamp());
        if (block.isDirectionRamp)
            group.Add(BuildDirectionRamp());
        if (block.isNoiseRamp)
            group.Add(BuildNoiseRamp());

        for (var i = 0; i < block.swatches.Count; i++)
            group.Add(BuildSwatchRow(block.swatches[i]));

        return group;
    }

    // One reference row: the issue colour, then the issue's own name, then
    // what it means. The name is the one the paint-side UI uses, so nothing
    // shown calls it something else elsewhere.
    VisualElement BuildSwatchRow(DiagnosisKeyEntries.Swatch entry)
    {
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 8 } };

        var swatch = new VisualElement();
        swatch.style.width = 12;
        swatch.style.height = 12;
        swatch.style.flexShrink = 0f;
        swatch.style.marginTop = 2;
        swatch.style.marginRight = 8;
        // Read from the same table the layer is painted with, so the swatch matches the painted
        // colour.
        swatch.style.backgroundColor = PaintIssueColors.For(entry.kind);
        swatch.style.borderTopLeftRadius = swatch.style.borderTopRightRadius = 3;
        swatch.style.borderBottomLeftRadius = swatch.style.borderBottomRightRadius = 3;
        var swatchBorder = new Color(1f, 1f, 1f, 0.35f);
        swatch.style.borderTopWidth = swatch.style.borderBottomWidth = swatch.style.borderLeftWidth = swatch.style.borderRightWidth = 1;
        swatch.style.borderTopColor = swatch.style.borderBottomColor = swatch.style.borderLeftColor = swatch.style.borderRightColor = swatchBorder;

        var textColumn = new VisualElement();
        textColumn.style.flexGrow = 1f;
        textColumn.style.flexShrink = 1f;

        // Name on the left, the live count on the right of the same line, so
        // a stale report is obvious against what the model samples now.
        var nameRow = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.SpaceBetween, alignItems = Align.Center } };
        var name = new Label(PaintIssueColors.Label(entry.kind))
            {
                pickingMode = PickingMode.Ignore, style =
                {
                    fontSize = 11,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    color = titleColor,
                    flexShrink = 1f
                }
            };
        nameRow.Add(name);

        var count = new Label(string.Empty)
            {
                pickingMode = PickingMode.Ignore, style =
                {
                    fontSize = 11,
                    color = countColor,
                    flexShrink = 0f,
                    marginLeft = 8
                }
            };
        nameRow.Add(count);
        // One label per kind: if a kind appears in more than one row, the later row's label is the
        // one counts update.
        countLabels[entry.kind] = count;

        textColumn.Add(nameRow);
        textColumn.Add(Body(entry.meaning, dimColor, 10, 1));

        row.Add(swatch);
        row.Add(textColumn);
        return row;
    }

    // The Density ramp's colour bar, low to high: the cool end is where a
    // texel covers too little of the surface for its size, the warm end
    // where it covers too much. The bar is the same eight-step gradient
    // PaintDensityRamp paints the layer with, so what the page shows and
    // what the issue layer holds agree.
    VisualElement BuildRamp()
    {
        rampRow = new VisualElement();
        rampRow.style.flexDirection = FlexDirection.Row;
        rampRow.style.alignItems = Align.Center;
        rampRow.style.marginTop = 8;

        rampLow = new Label("-");
        rampLow.pickingMode = PickingMode.Ignore;
        rampLow.style.fontSize = 10;
        rampLow.style.color = bodyColor;
        rampLow.style.flexShrink = 0f;
        rampLow.style.marginRight = 6;
        rampLow.style.minWidth = 40;
        rampLow.style.unityTextAlign = TextAnchor.MiddleRight;
        rampRow.Add(rampLow);

        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.flexGrow = 1f;
        bar.style.height = 12;
        // Eight segments, matching the eight bands the density ramp is drawn with;
        // PaintDensityRamp.Band is called for indices 0 to 7 only.
        for (var i = 0; i < 8; i++)
        {
            var segment = new VisualElement();
            segment.style.flexGrow = 1f;
            segment.style.backgroundColor = PaintDensityRamp.Band(i);
            bar.Add(segment);
        }
        rampRow.Add(bar);

        rampHigh = new Label("-");
        rampHigh.pickingMode = PickingMode.Ignore;
        rampHigh.style.fontSize = 10;
        rampHigh.style.color = bodyColor;
        rampHigh.style.flexShrink = 0f;
        rampHigh.style.marginLeft = 6;
        rampHigh.style.minWidth = 40;
        rampRow.Add(rampHigh);

        var ramp = new VisualElement();
        ramp.Add(rampRow);
        ramp.Add(Body("Texels per world unit, low to high. Run it to fill in the numbers.",
            dimColor, 10, 3));
        return ramp;
    }

    // The Direction ramp's strip, down to up, in the same bands the check
    // paints. No numbers at the ends, unlike the density ramp, which
    // carries units worth reading.
    VisualElement BuildDirectionRamp()
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 8;

        var low = new Label("down");
        low.pickingMode = PickingMode.Ignore;
        low.style.fontSize = 10;
        low.style.color = bodyColor;
        low.style.flexShrink = 0f;
        low.style.marginRight = 6;
        low.style.minWidth = 40;
        low.style.unityTextAlign = TextAnchor.MiddleRight;
        row.Add(low);

        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.flexGrow = 1f;
        bar.style.height = 12;
        // Nine segments, NormalDirectionRamp.Band indices 0 to 8.
        for (var i = 0; i < 9; i++)
        {
            var segment = new VisualElement();
            segment.style.flexGrow = 1f;
            segment.style.backgroundColor = NormalDirectionRamp.Band(i);
            bar.Add(segment);
        }
        row.Add(bar);

        var high = new Label("up");
        high.pickingMode = PickingMode.Ignore;
        high.style.fontSize = 10;
        high.style.color = bodyColor;
        high.style.flexShrink = 0f;
        high.style.marginLeft = 6;
        high.style.minWidth = 40;
        row.Add(high);

        var ramp = new VisualElement();
        ramp.Add(row);
        ramp.Add(Body("Which way each texel's normal points, straight down to straight up.",
            dimColor, 10, 3));
        return ramp;
    }

    // The Normal noise ramp's strip, smooth to high, with the top end named
    // in degrees. Same gradient as NormalNoiseRamp gives off.
    VisualElement BuildNoiseRamp()
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 8;

        var low = new Label("smooth");
        low.pickingMode = PickingMode.Ignore;
        low.style.fontSize = 10;
        low.style.color = bodyColor;
        low.style.flexShrink = 0f;
        low.style.marginRight = 6;
        low.style.minWidth = 40;
        low.style.unityTextAlign = TextAnchor.MiddleRight;
        row.Add(low);

        var bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.flexGrow = 1f;
        bar.style.height = 12;
        var noiseBorder = new Color(1f, 1f, 1f, 0.35f);
        bar.style.borderTopWidth = bar.style.borderBottomWidth = bar.style.borderLeftWidth = bar.style.borderRightWidth = 1;
        bar.style.borderTopColor = bar.style.borderBottomColor = bar.style.borderLeftColor = bar.style.borderRightColor = noiseBorder;
        // Nine segments, NormalNoiseRamp.Band indices 0 to 8.
        for (var i = 0; i < 9; i++)
        {
            var segment = new VisualElement();
            segment.style.flexGrow = 1f;
            segment.style.backgroundColor = NormalNoiseRamp.Band(i);
            bar.Add(segment);
        }
        row.Add(bar);

        // The top of the noise scale, in whole degrees; the caption below uses the same number.
        var high = new Label(Mathf.RoundToInt(10f) + "+ deg");
        high.pickingMode = PickingMode.Ignore;
        high.style.fontSize = 10;
        high.style.color = bodyColor;
        high.style.flexShrink = 0f;
        high.style.marginLeft = 6;
        high.style.minWidth = 40;
        row.Add(high);

        var ramp = new VisualElement();
        ramp.Add(row);
        ramp.Add(Body("How far each texel's normal swings from its neighbors, none to " +
            Mathf.RoundToInt(10f) + " degrees or more.",
            dimColor, 10, 3));
        return ramp;
    }

    /// <summary>
    /// Wrapping is on so long explanations break at the window's width instead of being clipped by
    /// the hidden overflow.
    /// </summary>
    Label Body(string text, Color color, int size, float marginTop = 3)
    {
        return new Label(text) { pickingMode = PickingMode.Ignore, style = { fontSize = size, color = color, whiteSpace = WhiteSpace.Normal, marginTop = marginTop } };
    }


    void Run(DiagnosisKeyEntries.Action action)
    {
        // Without a controller the Run buttons do nothing; an action with no case here is also
        // ignored.
        if (diagnosis == null) return;

        switch (action)
        {
            case DiagnosisKeyEntries.Action.Issues:
                diagnosis.RunPaintIssues();
                break;
            case DiagnosisKeyEntries.Action.Hidden:
                diagnosis.RunPaintHidden();
                break;
            case DiagnosisKeyEntries.Action.Unlit:
                diagnosis.RunPaintUnlit();
                break;
            case DiagnosisKeyEntries.Action.Unpainted:
                diagnosis.RunPaintUnpainted();
                break;
            case DiagnosisKeyEntries.Action.Density:
                diagnosis.RunPaintTexelDensity();
                break;
            case DiagnosisKeyEntries.Action.FlippedNormals:
                diagnosis.RunPaintFlippedNormals();
                break;
            case DiagnosisKeyEntries.Action.OneSided:
                diagnosis.RunPaintOneSided();
                break;
            case DiagnosisKeyEntries.Action.NormalMapFaults:
                diagnosis.RunPaintNormalMapFaults();
                break;
            case DiagnosisKeyEntries.Action.NormalDirections:
                diagnosis.RunPaintNormalDirections();
                break;
            case DiagnosisKeyEntries.Action.SurfaceDirections:
                diagnosis.RunPaintSurfaceDirections();
                break;
            case DiagnosisKeyEntries.Action.NormalNoise:
                diagnosis.RunPaintNormalNoise();
                break;
        }
    }


    public void RunClear()
    {
        // Without a controller the Clear button does nothing.
        if (diagnosis == null) return;
        diagnosis.RunClear();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Closes only an open window, and stops the event only then, so Escape still reaches other
        // handlers while this is closed.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        evt.StopPropagation();
    }

    void HandleCounts(int[] counts)
    {
        // A null report leaves the previous counts in place.
        if (counts == null) return;
        // Index i is cast straight to PaintIssueKind, so the counts array must follow the enum
        // order. Entries past PaintIssueColors.Count are ignored, and kinds with no row are
        // skipped.
        for (var i = 0; i < counts.Length && i < PaintIssueColors.Count; i++)
        {
            if (countLabels.TryGetValue((PaintIssueKind)i, out var label) && label != null)
            {
                // Zero shows as a dash.
                label.text = counts[i] > 0 ? counts[i].ToString() : "-";
            }
        }
    }

    void HandleDensityRange(float min, float max)
    {
        // Only the density ramp creates these labels; with no density block the range reports are
        // ignored.
        if (rampLow == null || rampHigh == null) return;
        // Both ends are zero before any report has run; the ramp shows
        // dashes until there is a real range.
        var reported = min > 0f && max > 0f;
        rampLow.text = reported ? Format(min) : "-";
        rampHigh.text = reported ? Format(max) : "-";
    }

    /// <summary>
    /// Fewer decimals as the value grows, so the ends stay short enough for their 40px slots.
    /// Examples: 123.4 gives "123", 12.34 gives "12.3", 1.234 gives "1.23". The decimal separator
    /// follows the current culture.
    /// </summary>
    static string Format(float v)
    {
        if (v >= 100f) return Mathf.RoundToInt(v).ToString();
        if (v >= 10f) return v.ToString("0.0");
        return v.ToString("0.00");
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        // The close button lives in the header, so a drag must not start
        // underneath it and a click must reach it rather than being
        // captured by the header.
        if (evt.target is VisualElement target)
        {
            // Checks the target and its direct parent, which covers a press on the close button or
            // on an element one level inside it.
            if (target is Button || target.parent is Button) return;
        }
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // The drag uses per-event deltas, added to the current resolved position, so each move
        // starts from where the last clamp left the window.
        var delta = (Vector2)evt.deltaPosition;
        MoveBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        // Persisted only when the drag ends, not on every move.
        SavePosition();
        evt.StopPropagation();
    }

    // ---- Spot memory ----

    void MoveBy(float dx, float dy)
    {
        if (window == null) return;

        // A drag overrides any restore still pending.
        wantRestore = false;

        var left = window.resolvedStyle.left;
        var top = window.resolvedStyle.top;
        // resolvedStyle can report NaN before the first layout pass; the layout rectangle is used
        // instead so the drag starts from where the window actually is.
        if (float.IsNaN(left))
        {
            left = window.layout.x;
        }

        if (float.IsNaN(top))
        {
            top = window.layout.y;
        }

        desiredLeft = left + dx;
        desiredTop = top + dy;
        ApplyPosition();
        // Set after the move so a later SetOpen(true) keeps the dragged spot instead of restoring
        // the saved one.
        placed = true;
    }

    void ApplyPosition()
    {
        if (window == null) return;

        var left = desiredLeft;
        var top = desiredTop;

        var parent = window.parent;
        if (parent != null)
        {
            var maxLeft = parent.contentRect.width;
            var maxTop = parent.contentRect.height;

            var w = window.layout.width;
            // Before layout has run, the measured width is NaN or 0; the stored windowWidth stands
            // in so the clamp still has a size.
            if (float.IsNaN(w) || w <= 1f) w = windowWidth;

            var h = window.layout.height;
            // Before the window has been measured, fall back on the stored
            // height.
            if (float.IsNaN(h) || h <= 1f) h = windowHeight > 0f ? windowHeight : maxBodyHeight;

            // With an unmeasured host there is no room to clamp against, so the desired spot is
            // applied as is and clamped later from OnHostGeometryChanged or the next ApplySize.
            if (maxLeft > 1f && maxTop > 1f)
            {
                const float padding = 0;
                // Keeps the whole window inside the host. Example: host 1000 wide, window 340,
                // desired left 900: the limit is 660, so left becomes 660. When the window is
                // wider than the host, the upper bound is pinned at 0 and the window sits at the
                // left edge.
                left = Mathf.Clamp(left, padding, Mathf.Max(padding, maxLeft - w - padding));
                top = Mathf.Clamp(top, padding, Mathf.Max(padding, maxTop - h - padding));
            }
        }

        window.style.left = left;
        window.style.top = top;
    }

    void OnHostGeometryChanged(GeometryChangedEvent evt)
    {
        // Only once there is a spot to hold: while the host is still empty,
        // waiting here is what gets the clamp a real room to work with.
        if (!placed) return;
        ApplyPosition();
    }

    // Remembered spot, else a modest default, applied against the window's
    // host. The window counts as placed only once both it and the host have
    // been measured.
    public void RestorePosition()
    {
        if (window == null) return;

        var parent = window.parent;
        var hostWidth = parent != null ? parent.contentRect.width : 0f;
        var hostHeight = parent != null ? parent.contentRect.height : 0f;

        // The saved spot, falling back to a modest default when there is
        // none; the clamp keeps either inside the live host.
        var savedLeft = UserPreferences.GetDiagnosisKeyX(-1f);
        var savedTop = UserPreferences.GetDiagnosisKeyY(-1f);
        // -1 is the "nothing saved" default; any negative coordinate is treated the same way and
        // the default spot of 96, 84 is used.
        if (savedLeft < 0f || savedTop < 0f)
        {
            savedLeft = 96f;
            savedTop = 84f;
        }
        desiredLeft = savedLeft;
        desiredTop = savedTop;

        ApplyPosition();

        // Done only once the window has a size of its own: before the
        // layout has measured it, the clamp above ran against the
        // fallback size and the spot may sit off the host.
        var w = window.layout.width;
        var h = window.layout.height;
        // Until both the window and the host report real sizes, wantRestore stays true and the
        // window's GeometryChangedEvent calls this again on the next layout pass.
        if (!float.IsNaN(w) && !float.IsNaN(h) && w > 1f && h > 1f && hostWidth > 1f && hostHeight > 1f)
        {
            wantRestore = false;
            placed = true;
        }
    }

    void SavePosition()
    {
        if (window == null) return;
        // NaN is never written to the preferences, so a later restore never reads it back.
        if (float.IsNaN(desiredLeft) || float.IsNaN(desiredTop)) return;
        // The unclamped drag target is what gets stored; RestorePosition clamps it again against
        // the host when the window next opens.
        UserPreferences.SaveDiagnosisKeyPosition(desiredLeft, desiredTop);
    }
}
