/*
 * Builds a floating, read-only reference panel that lists the export catalog as group headings,
 * format blocks and option rows. Initialize must run first: it finds where to attach the window,
 * builds it hidden, and hooks Escape on the app root. Open shows the panel and tries to center it.
 * The GeometryChangedEvent callback keeps trying until the layout has real sizes, then centering
 * stops for good. Dragging the header moves the panel within its parent, and after any drag the
 * panel is never re-centered automatically.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The read-only Export Formats window. It lists every format and every option
// JalnoNor could offer, grouped, each with its options. Everything lives in
// ExportFormatCatalog; this class only draws it. It switches nothing on.

public class ExportFormatsWindow : MonoBehaviour
{
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    /// <summary>
    /// Mirrors visibility and is written only through SetOpen, so Toggle and the Escape handler
    /// read it as the current shown state.
    /// </summary>
    public bool open;

    /// <summary>
    /// appRoot receives the Escape key handler, and host is the parent the window is attached to.
    /// </summary>
    VisualElement appRoot;
    VisualElement host;

    VisualElement window;
    VisualElement header;
    Button       closeBox;
    Label        titleLabel;
    ScrollView   body;

    public Color textColor    = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public Color ruleColor    = new Color(1f, 1f, 1f, 0.08f);
    public float windowWidth  = 520f;

    /// <summary>
    /// Drag state only follows the single pointer that pressed the header; dragPointerId is -1 when
    /// no drag is active.
    /// </summary>
    bool dragging;
    int  dragPointerId = -1;
    /// <summary>
    /// wantCenter stays true until one centering succeeds, and it is never set back to true, so
    /// centering happens at most once per component.
    /// </summary>
    bool wantCenter = true;
    bool userMoved;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Returning here leaves window null, which turns Open into a no-op and makes SetOpen only
        // flip the flag.
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q("app") ?? root;
        host    = root.Q("viewport-overlay") ?? appRoot;

        BuildWindow();

        // Registered in the trickle-down phase so Escape is seen at the root before any focused
        // child handles the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    public void Open()
    {
        if (window == null) return;
        SetOpen(true);
        // CenterWindow may return early if the window has no resolved size yet, for example right
        // after being un-hidden; the geometry callback then retries once layout runs.
        window.BringToFront();
        CenterWindow();
        Report("Export: a look at every format and option we could offer. Nothing here exports yet - tell us which rows you need.");
    }

    public void Close() { SetOpen(false); }
    public void Toggle() { if (open) Close(); else Open(); }
    public bool IsOpen() { return open; }

    /// <summary>
    /// The only place visibility changes, so the open flag and the display style always change
    /// together.
    /// </summary>
    void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void OnDestroy()
    {
        if (appRoot != null)
            appRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // The window lives in the UI tree, not under this GameObject, so it has to be detached
        // explicitly.
        if (window != null) window.RemoveFromHierarchy();
    }

    void BuildWindow()
    {
        // A rebuild detaches the old window so two copies never sit in the host at once.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "export-formats-window";
        window.AddToClassList("mesh-panel");
        window.style.position  = Position.Absolute;
        window.style.width     = windowWidth;
        window.style.maxHeight = Length.Percent(90);
        window.style.display   = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // Kept in a field because OnHeaderDown checks it, so pressing the close button does not
        // start a drag.
        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close this window");
        header.Add(closeBox);

        titleLabel = new Label("Export");
        titleLabel.AddToClassList("mesh-panel-title");
        // Ignoring picking makes presses on the title land on the header itself, so they start a
        // drag.
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        Label blurb = new Label("Every file format and every option we could offer, in one list. Nothing here is switched on and nothing here exports - it is a menu to argue with. Tell us which rows matter to you and which are noise, and the real Export screen gets built from that.");
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.fontSize = 11f;
        blurb.style.color = textDimColor;
        blurb.style.marginLeft = 12f;
        blurb.style.marginRight = 12f;
        blurb.style.marginTop = 8f;
        blurb.style.marginBottom = 6f;
        window.Add(blurb);

        body = new ScrollView(ScrollViewMode.Vertical);
        body.style.flexGrow = 1f;
        // The list scrolls once its content passes 520 px and takes at least 220 px even when
        // short.
        body.style.minHeight = 220f;
        body.style.maxHeight = 520f;
        window.Add(body);

        BuildCatalog();

        // Footer nudge + okay.
        VisualElement foot = new VisualElement();
        foot.style.flexDirection = FlexDirection.Row;
        foot.style.justifyContent = Justify.SpaceBetween;
        foot.style.alignItems = Align.Center;
        foot.style.marginLeft = 12f;
        foot.style.marginRight = 12f;
        foot.style.marginTop = 10f;
        foot.style.marginBottom = 12f;

        Label foot2 = new Label("Nothing here is turned on yet.");
        foot2.style.fontSize = 10f;
        foot2.style.color = textDimColor;
        foot2.style.flexShrink = 1f;
        foot.Add(foot2);

        Button okay = new Button();
        okay.text = "Okay";
        okay.AddToClassList("mesh-btn-row");
        okay.tooltip = "Close this window. Nothing is saved or exported.";
        okay.clicked += Close;
        foot.Add(okay);
        window.Add(foot);

        // This fires on every layout pass, but does nothing once wantCenter is false. That is why
        // the first successful center is also the last.
        window.RegisterCallback<GeometryChangedEvent>(_ => { if (wantCenter) CenterWindow(); });

        // If no host was found, the window stays detached and CenterWindow returns early because
        // it has no parent.
        if (host != null) host.Add(window);
    }

    // The catalog as readable column rows: format, what it is, then its options.
    void BuildCatalog()
    {
        List<ExportFormatCatalog.Group> groups = ExportFormatCatalog.Build();
        for (int g = 0; g < groups.Count; g++)
        {
            ExportFormatCatalog.Group group = groups[g];

            Label heading = new Label(group.title);
            heading.AddToClassList("mesh-section-label");
            heading.style.marginLeft = 12f;
            // The first heading sits close to the top of the list. Later headings get 18 px so the
            // groups read as separate.
            heading.style.marginTop = g == 0 ? 6f : 18f;
            body.Add(heading);

            Label sum = new Label(group.summary);
            sum.style.whiteSpace = WhiteSpace.Normal;
            sum.style.fontSize = 11f;
            sum.style.color = textDimColor;
            sum.style.marginLeft = 12f;
            sum.style.marginRight = 12f;
            sum.style.marginBottom = 4f;
            body.Add(sum);

            for (int f = 0; f < group.formats.Count; f++)
                body.Add(BuildFormatBlock(group.formats[f]));
        }
    }

    VisualElement BuildFormatBlock(ExportFormatCatalog.Format f)
    {
        VisualElement block = new VisualElement();
        block.style.marginLeft = 12f;
        block.style.marginRight = 12f;
        block.style.marginTop = 8f;
        block.style.paddingTop = 6f;
        block.style.borderTopWidth = 1f;
        block.style.borderTopColor = ruleColor;

        VisualElement titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;

        // The extension is shown in upper case, so "obj" is displayed as OBJ.
        Label ext = new Label(f.extension.ToUpperInvariant());
        ext.style.fontSize = 12f;
        ext.style.color = textColor;
        ext.style.unityFontStyleAndWeight = FontStyle.Bold;
        ext.style.marginRight = 8f;
        titleRow.Add(ext);

        Label name = new Label(f.title);
        name.style.fontSize = 12f;
        name.style.color = textColor;
        titleRow.Add(name);
        block.Add(titleRow);

        Label sum = new Label(f.summary);
        sum.style.whiteSpace = WhiteSpace.Normal;
        sum.style.fontSize = 11f;
        sum.style.color = textDimColor;
        sum.style.marginBottom = 4f;
        block.Add(sum);

        for (int i = 0; i < f.options.Count; i++)
            block.Add(BuildOptionRow(f.options[i]));

        return block;
    }

    VisualElement BuildOptionRow(ExportFormatCatalog.Option o)
    {
        VisualElement row = new VisualElement { style = { flexDirection = FlexDirection.Row,
            alignItems = Align.FlexStart, marginBottom = 2f, marginLeft = 6f } };

        Label opt = new Label(o.name);
        // The fixed, non-shrinking 132 px name column keeps every row's values lined up in one
        // column.
        opt.style.width = 132f;
        opt.style.flexShrink = 0f;
        opt.style.whiteSpace = WhiteSpace.Normal;
        opt.style.fontSize = 11f;
        opt.style.color = textColor;
        row.Add(opt);

        Label vals = new Label(o.values);
        vals.style.flexGrow = 1f;
        vals.style.flexShrink = 1f;
        vals.style.whiteSpace = WhiteSpace.Normal;
        vals.style.fontSize = 11f;
        vals.style.color = textDimColor;
        row.Add(vals);

        return row;
    }

    // -------------------- dragging --------------------

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement t = evt.target as VisualElement;
        // Only the close button or its direct child is excluded; a press on a deeper descendant
        // would still start a drag.
        if (t != null && (t == closeBox || t.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing keeps move and up events coming to the header even when the pointer leaves it
        // mid-drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Events from any pointer other than the one that started the drag are ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Set on every move and never cleared, which permanently disables automatic centering.
        userMoved = true;
        float l = window.resolvedStyle.left;
        float t = window.resolvedStyle.top;
        // Falls back to the laid-out position while left or top resolve to NaN, so the first drag
        // starts from where the window actually is.
        if (float.IsNaN(l)) l = window.layout.x;
        if (float.IsNaN(t)) t = window.layout.y;
        l += dx;
        t += dy;
        VisualElement p = window.parent;
        if (p != null)
        {
            // Keeps the window inside its parent. With a 1000 px wide parent and a 520 px window,
            // maxL is 480, so a left of 500 clamps to 480. A window wider than its parent gets
            // maxL 0 and is pinned at 0.
            float maxL = Mathf.Max(0f, p.contentRect.width  - window.layout.width);
            float maxT = Mathf.Max(0f, p.contentRect.height - window.layout.height);
            l = Mathf.Clamp(l, 0f, maxL);
            t = Mathf.Clamp(t, 0f, maxT);
        }
        window.style.left = l;
        window.style.top  = t;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        VisualElement p = window.parent;
        if (p == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = p.contentRect.width;
        float ph = p.contentRect.height;
        // Sizes of 1 px or less count as not laid out yet; returning here leaves wantCenter true
        // so the geometry callback tries again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;
        // With pw 1000 and w 520, left becomes 240. If the window is larger than its parent, it is
        // placed at 0 instead of going negative.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top  = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // While the window is closed, Escape is left alone so other handlers still receive it.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
    }

    void Report(string msg)
    {
        // Without a status bar, the message goes to the console instead.
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log("[ExportFormatsWindow] " + msg);
    }
}
