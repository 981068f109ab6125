/*
 * Builds a floating, draggable UI Toolkit window on the viewport overlay, holding a drawing pad
 * and its controls, and passes each control change on to a BrushBuilderPanel. Initialize must run
 * first: it builds the window, adds an opener button next to the stamp editor's, hooks Escape, and
 * starts closed. Once the pad and hint are in the tree they go to the panel, which calls back
 * through two delegates to set the source selector and the size slider. SetOpen alone shows, hides
 * and places the window and tells the panel. Header pointer events move the window, and after the
 * first move default placement stops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using KeyCode = UnityEngine.KeyCode;
using Rect = UnityEngine.Rect;

/// <summary>
/// The floating "Brush Builder" window — its own panel in the same family as
/// the Stamp Editor. One job: let the artist DRAW a brush by hand and use it
/// the instant the stroke is finished.
///
/// It is an overlay (position:absolute on the viewport overlay) rather than a
/// flex drawer, so opening it never moves the canvas.
/// </summary>
public class BrushBuilderWindowController : MonoBehaviour
{
    /// <summary>
    /// Every handler null-checks this, so without a panel the window still shows but its controls
    /// do nothing.
    /// </summary>
    public BrushBuilderPanel panel;
    public UIThemeController theme;

    /// <summary>
    /// First element with the class "app", or the document root if none has it; it receives the
    /// Escape handler.
    /// </summary>
    VisualElement appRoot;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    VisualElement pad;
    SegmentedControl modeSeg;
    SegmentedControl toolSeg;
    SegmentedControl sourceSeg;
    PillSlider sizeSlider;

    /// <summary>
    /// Mirrors whether the window is displayed; changed only through SetOpen.
    /// </summary>
    bool open;
    bool dragging;
    /// <summary>
    /// Set by the first drag and never cleared, so from then on opening keeps the window where the
    /// user left it.
    /// </summary>
    bool userMoved;
    /// <summary>
    /// Only the pointer that started a drag may move or end it; -1 means no drag.
    /// </summary>
    int dragPointerId = -1;

    // A near-opaque navy card, not a glassy translucent tint.
    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.97f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    // The pad's well and its edge line.
    static readonly Color PadWellBg = new Color(0.086f, 0.102f, 0.129f, 1f);
    static readonly Color PadWellEdge = new Color(0.149f, 0.169f, 0.204f, 1f);

    /// <summary>Width of the floating window.</summary>
    public const float PanelWidth = 292f;

    public bool IsOpen => open;

    // -------------------------------- wiring

    public void Initialize(UIDocument doc)
    {
        // Without a document nothing is built and window stays null, which SetOpen,
        // ApplyDefaultPosition and MoveWindowBy all check for.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;

        // Resolved before BuildWindow because each SegmentedControl and PillSlider receives the
        // theme when it is constructed; the true argument also finds inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow(root);
        AddSidebarEntryPoint(root);

        // Escape closes the window while it is open.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starting closed also calls panel.OnWindowClosed once, before the window was ever opened.
        SetOpen(false);
    }

    /// <summary>Opener button, placed beside Stamp Editor's own anchor in the layers panel so the two entry points read as one row.</summary>
    void AddSidebarEntryPoint(VisualElement root)
    {
        Button stampBtn = root.Q<Button>("stamp-open-btn");
        // If there is no stamp button, or it is detached, no opener is added and only a call to
        // Toggle or SetOpen can show the window.
        if (stampBtn == null || stampBtn.parent == null) return;

        Button btn = new Button();
        btn.name = "brush-builder-open-btn";
        btn.text = "Brush Builder...";
        btn.tooltip = "Draw a brush in a scratchpad. Every stroke you finish becomes the live brush straight away.";
        // Copies every class of the stamp button so the two openers look alike.
        foreach (string cls in stampBtn.GetClasses()) btn.AddToClassList(cls);
        btn.clicked += Toggle;

        // Index just after the stamp button, so the new button sits to its right in the same
        // parent.
        int idx = stampBtn.parent.IndexOf(stampBtn) + 1;
        stampBtn.parent.Insert(idx, btn);
    }

    void BuildWindow(VisualElement root)
    {
        // Build INSIDE #viewport-overlay rather than on #app, falling back to
        // #app (or the root) when there is no overlay.
        VisualElement overlay = root.Q("viewport-overlay");
        if (overlay == null) overlay = appRoot ?? root;

        window = new VisualElement();
        window.name = "brush-builder-window";
        var ws = window.style;
        // Absolute positioning keeps the window out of flex layout; 12,12 holds only until the
        // default position or a drag replaces it.
        ws.position = Position.Absolute;
        ws.left = 12f;
        ws.top = 12f;
        ws.width = PanelWidth;
        ws.backgroundColor = PanelBg;
        ws.borderTopWidth = ws.borderBottomWidth = ws.borderLeftWidth = ws.borderRightWidth = 1f;
        ws.borderTopColor = ws.borderBottomColor = ws.borderLeftColor = ws.borderRightColor = EdgeCol;
        ws.borderTopLeftRadius = ws.borderTopRightRadius = ws.borderBottomLeftRadius = ws.borderBottomRightRadius = 10f;
        ws.paddingLeft = ws.paddingRight = 14f;
        ws.paddingTop = 6f;
        ws.paddingBottom = 14f;

        header = new VisualElement();
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 8f);

        closeBtn = WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close");
        header.Add(closeBtn);

        // Same title label the Stamp Editor uses, so the two windows share one chrome.
        var title = WindowTitleBar.CreateTitle("Brush Builder");
        header.Add(title);

        // Drag handlers go on the header only, so pointer presses on the pad and the controls
        // never move the window.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);

        // ---------- mode: shape vs texture, above the pad because it decides
        // how the pad is INTERPRETED. ----------
        modeSeg = new SegmentedControl(theme);
        var modes = new List<SegmentedControl.Option>
        {
            Opt("shape",  "Shape",  "Shape: builds a brush TIP. Black is empty, white is solid."),
            Opt("height", "Height", "Height: builds a signed ramp for the TEXTURE slot. Mid-grey is flat, brighter raises, darker carves."),
        };
        // Any value other than "height" switches the panel to shape mode.
        modeSeg.onChange = v => { if (panel != null) panel.SetHeightMode(v == "height"); };
        // Starts on whatever mode the panel's canvas already has, and on "shape" when there is no
        // panel or canvas.
        bool startHeight = panel != null && panel.canvas != null && panel.canvas.heightMode;
        var modeRow = modeSeg.Build(modes, startHeight ? "height" : "shape");
        modeRow.style.marginBottom = 8f;
        window.Add(modeRow);

        // ---------- the pad ----------
        pad = new VisualElement();
        pad.name = "brush-builder-pad";
        var ps = pad.style;
        // 260 fits the content box: 292 minus 14+14 padding minus 1+1 border leaves 262.
        ps.width = 260f;
        ps.height = 260f;
        ps.alignSelf = Align.Center;
        ps.backgroundColor = PadWellBg;
        ps.borderTopWidth = ps.borderBottomWidth = ps.borderLeftWidth = ps.borderRightWidth = 1f;
        ps.borderTopColor = ps.borderBottomColor = ps.borderLeftColor = ps.borderRightColor = PadWellEdge;
        ps.borderTopLeftRadius = ps.borderTopRightRadius = ps.borderBottomLeftRadius = ps.borderBottomRightRadius = 8f;
        window.Add(pad);

        // Created empty; the panel fills it after BindHint. Picking is off so it never catches
        // pointer events.
        Label hint = new Label();
        hint.pickingMode = PickingMode.Ignore;
        hint.style.color = new Color(0.55f, 0.59f, 0.65f);
        hint.style.fontSize = 10f;
        hint.style.whiteSpace = WhiteSpace.Normal; // wraps to the window width instead of clipping
        hint.style.marginTop = 6f;
        hint.style.marginBottom = 8f;
        window.Add(hint);

        // ---------- Draw / Erase ----------
        toolSeg = new SegmentedControl(theme);
        var tools = new List<SegmentedControl.Option>
        {
            Opt("draw",  "Draw",  "Draw with the frozen source brush."),
            Opt("erase", "Erase", "Erase with the same tip, so the rub-out has the brush's own falloff."),
        };
        toolSeg.onChange = v => { if (panel != null) panel.SetErasing(v == "erase"); };
        var toolRow = toolSeg.Build(tools, "draw");
        toolRow.style.marginBottom = 8f;
        window.Add(toolRow);

        // ---------- source: what the strokes lay down ----------
        sourceSeg = new SegmentedControl(theme);
        var sources = new List<SegmentedControl.Option>
        {
            Opt("brush",  "Brush",  "Source: draw with the app's current brush, re-read now."),
            Opt("round",  "Round",  "Source: draw with a plain soft round tip."),
            Opt("square", "Square", "Source: draw with a plain hard square tip."),
        };
        sourceSeg.onChange = v => { if (panel != null) panel.SetSourceShape(v); };
        var sourceRow = sourceSeg.Build(sources, "brush");
        sourceRow.style.marginBottom = 8f;
        window.Add(sourceRow);

        // ---------- size / strength ----------
        window.Add(BuildSlider("Size", 0.02f, 0.5f, panel != null ? panel.Size : 0.1f,
            v => { if (panel != null) panel.SetSize(v); }, out sizeSlider));
        window.Add(BuildSlider("Strength", 0.05f, 1f, panel != null ? panel.Strength : 1f,
            v => { if (panel != null) panel.SetStrength(v); }, out _));

        // ---------- action row ----------
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 8f;
        row.Add(ActionButton("Undo", "Step back one stroke.", () => { if (panel != null) panel.UndoPad(); }));
        row.Add(ActionButton("Invert", "Flip the pad about its neutral.", () => { if (panel != null) panel.InvertPad(); }));
        row.Add(ActionButton("Clear", "Wipe the pad. Undoable.", () => { if (panel != null) panel.ClearPad(); }));
        window.Add(row);

        var row2 = new VisualElement();
        row2.style.flexDirection = FlexDirection.Row;
        row2.style.marginTop = 6f;
        row2.Add(ActionButton("Use Result", "Draw with what is on the pad now, instead of the brush you started with.",
            () => { if (panel != null) panel.UseResultAsSource(); }));
        row2.Add(ActionButton("Save to Library", "Add the pad to the Brushes (or Textures) grid permanently.",
            () => { if (panel != null) panel.SaveToLibrary(); }));
        window.Add(row2);

        // Hidden until SetOpen(true) shows it.
        window.style.display = DisplayStyle.None;
        overlay.Add(window);

        // Hand the pad to the panel AFTER it is in the tree.
        if (panel != null)
        {
            panel.BindPad(pad);
            panel.BindHint(hint);
            // These callbacks run from panel to window. The size one goes through
            // SetValueWithoutNotify rather than the onChanged path that calls panel.SetSize.
            panel.onSourceTakenOver = () => { if (sourceSeg != null) sourceSeg.SetValue("result"); };
            panel.onSizeChangedExternally = s => { if (sizeSlider != null) sizeSlider.SetValueWithoutNotify(s); };
        }
    }

    // -------------------------------- small builders

    static SegmentedControl.Option Opt(string value, string label, string tooltip) =>
        new SegmentedControl.Option { value = value, label = label, tooltip = tooltip };

    /// <summary>
    /// flexGrow 1 with no left margin makes the buttons in a row split its width evenly.
    /// </summary>
    Button ActionButton(string label, string tooltip, Action onClick)
    {
        var btn = new Button();
        btn.text = label;
        btn.tooltip = tooltip;
        btn.AddToClassList("stamp-action-btn");
        btn.style.flexGrow = 1f;
        btn.style.marginLeft = 0f;
        btn.clicked += onClick;
        return btn;
    }

    /// <summary>
    /// A row with a fixed 56px label and a slider stretched to fill the rest. The out parameter
    /// hands the slider to the caller, since only the row element is returned.
    /// </summary>
    VisualElement BuildSlider(string label, float min, float max, float start,
                              Action<float> onChanged, out PillSlider built)
    {
        var col = new VisualElement();
        col.style.flexDirection = FlexDirection.Row;
        col.style.alignItems = Align.Center;
        col.style.marginBottom = 4f;

        var l = new Label(label);
        l.pickingMode = PickingMode.Ignore;
        l.style.width = 56f;
        l.style.fontSize = 10f;
        l.style.color = new Color(0.62f, 0.66f, 0.72f);
        col.Add(l);

        var slider = new PillSlider(theme);
        slider.onChanged = v => onChanged(v);
        var row = slider.Build(min, max, start);
        row.style.flexGrow = 1f;
        col.Add(row);

        built = slider;
        return col;
    }

    // -------------------------------- open/close + dragging

    public void Toggle() => SetOpen(!open);

    /// <summary>
    /// Display is set before placement so the window is visible when it is placed. The panel is
    /// told last, after the window's own state is settled.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        // Until the user drags it, each open places it near the right edge.
        // After that it stays wherever it was put.
        if (open && !userMoved) ApplyDefaultPosition();

        if (panel == null) return;
        if (open)
        {
            panel.OnWindowOpened();
            // Re-read the default tip every open.
            if (sourceSeg != null) sourceSeg.SetValue("brush");
        }
        else
        {
            panel.OnWindowClosed();
        }
    }

    /// <summary>
    /// Puts the window 20px from the parent's right edge and 20px from its top.
    /// </summary>
    void ApplyDefaultPosition()
    {
        if (window == null || window.parent == null) return;
        Rect parentRect = window.parent.contentRect;
        // Before the first layout pass the width is NaN or zero, so the window keeps its old left
        // and top.
        if (float.IsNaN(parentRect.width) || parentRect.width <= 0f) return; // not laid out yet
        // For a 1000px parent, left = 1000 - 292 - 20 = 688; for a 250px parent it would be -62,
        // so the floor of 8 applies.
        float x = Mathf.Max(8f, parentRect.width - PanelWidth - 20f);
        window.style.left = x;
        window.style.top = 20f;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is left alone while the window is closed, so other handlers still get it.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // Buttons on the header keep their own clicks.
        if (target is Button || (target != null && target.parent is Button)) return;
        if (IsWithin(target, closeBtn)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the
        // pointer leaves it during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is movement since the last event, so the window follows the pointer step
        // by step.
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Releases only if this header still holds the capture.
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Moves by a delta but keeps the whole window inside its parent whenever the parent has a
    /// valid size.
    /// </summary>
    void MoveWindowBy(float dx, float dy)
    {
        if (window == null || window.parent == null) return;
        // Set even when clamping leaves the window where it was.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // resolvedStyle can be NaN before layout; the layout rectangle is the fallback.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        Rect parentRect = window.parent.contentRect;
        float width = window.layout.width;
        float height = window.layout.height;
        if (!float.IsNaN(parentRect.width) && parentRect.width > 0f)
        {
            // Example: parent 1000 wide, window 292, left 700, dx 50 gives 750, clamped to 1000 -
            // 292 = 708. Max(0, ...) keeps the upper bound from going negative when the window is
            // wider or taller than the parent.
            left = Mathf.Clamp(left + dx, 0f, Mathf.Max(0f, parentRect.width - width));
            top = Mathf.Clamp(top + dy, 0f, Mathf.Max(0f, parentRect.height - height));
        }
        else
        {
            // With no usable parent size the move is not clamped.
            left += dx;
            top += dy;
        }

        window.style.left = left;
        window.style.top = top;
    }

    /// <summary>
    /// Walks up the parent chain from target itself, so it is true when target is the ancestor or
    /// any element inside it.
    /// </summary>
    static bool IsWithin(VisualElement target, VisualElement ancestor)
    {
        if (target == null || ancestor == null) return false;
        for (VisualElement e = target; e != null; e = e.parent)
            if (e == ancestor) return true;
        return false;
    }
}
