using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Import window.  One place for putting (nearly) anything into the
/// app: a grid of cards, one per thing that can be brought in.
///
/// It is only a front door.  Every card hands off to the import router, and
/// nothing here reads or writes a file itself.
///
///   ImportWindow.cs        - the window, move, close, Escape, availability
///   ImportWindowGrid.cs    - the categories and 2-column cards
///
/// The window is a hidden panel inside the "viewport-overlay" container of
/// the UI document, so it floats over the canvas.
/// </summary>
public class ImportWindow : MonoBehaviour
{
    /// <summary>This tool's own green, used for the window's border and the
    /// cards' hover edge.</summary>
    public static readonly Color ForkGreen = new Color(0.20392157f, 0.8784314f, 0.40784314f, 1f);

    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public float windowWidth = 620f;

    /// Set by Initialize.
    public UIDocument uiDocument;
    public UIThemeController theme;
    public StatusBarController statusBar;

    /// Does the actual opening of things.  See ImportRouter.
    public ImportRouter router;

    /// Whether the panel is on screen right now.
    public bool open;

    VisualElement appRoot;
    VisualElement host;                 // "viewport-overlay", an absolute layer
    VisualElement window;
    VisualElement header;
    Button closeBox;
    ScrollView body;

    ImportWindowGrid grid;

    bool dragging;
    bool userMoved;
    bool built;
    int dragPointerId = -1;
    bool wantCenter = true;

    /// <summary>
    /// Wire the window into a UI document.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;

        // FindObjectOfType with true also finds inactive objects, so a theme or router on a
        // disabled GameObject is still picked up; fields set beforehand are kept.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (router == null) router = FindObjectOfType<ImportRouter>(true);

        var root = doc.rootVisualElement;
        // Falls back to the document root when there is no "app" element, and to that same element
        // when "viewport-overlay" is missing, so the window always has a parent to join.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        BuildWindow();

        // Registered in the trickle-down phase so Escape reaches this handler before any focused
        // child, such as a text field, can consume it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // The panel starts hidden; opening it is always an explicit call.
        SetOpen(false);
    }

    // ------------------------------------------------------------------ open/close

    /// <summary>Show the window.  Centres it once, until the user has
    /// dragged it.</summary>
    public void Open()
    {
        if (window == null) return;
        // Availability is recomputed on each open, because loading a model or wiring the router
        // may have happened since the last one.
        if (grid != null) grid.Refresh();
        SetOpen(true);
        // Raises the window above siblings in the overlay that were added after it.
        window.BringToFront();
        // Only has an effect before the first successful centring; later opens keep the last
        // position.
        CenterWindow();
    }

    public void Close()
    {
        SetOpen(false);
    }

    public void Toggle()
    {
        if (open) Close(); else Open();
    }

    public bool IsOpen()
    {
        return open;
    }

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
        // Only removes the element; the grid's card callbacks go with it.
        if (window != null) window.RemoveFromHierarchy();
    }

    // ------------------------------------------------------------------ choose

    /// <summary>A card was picked.  Hand off to the real import path.</summary>
    public void Choose(ImportCategory cat)
    {
        if (cat == null) return;
        if (router == null)
        {
            Report("Import is not wired.");
            return;
        }
        // The checks run in the same order as Refresh's usability test, so a faint card always
        // gets a reason instead of silently doing nothing.
        if (!router.HasTarget(cat.id))
        {
            Report(cat.title + " is not available in this build.");
            return;
        }
        if (cat.needsModel && !router.HasModel())
        {
            Report("Load a model first - " + cat.title.ToLower() + " needs one.");
            return;
        }
        // Closes before running the action, so a file picker or error the action raises is not
        // covered by this panel.
        Close();
        if (cat.act != null) cat.act();
    }

    // ------------------------------------------------------------------ window

    void BuildWindow()
    {
        // Rebuilding discards the old panel first, so the overlay never holds two import windows.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "import-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.maxHeight = Length.Percent(92);
        window.style.display = DisplayStyle.None;

        // The border is set inline, in the tool's green.
        window.style.borderTopWidth = window.style.borderBottomWidth = 2f;
        window.style.borderLeftWidth = window.style.borderRightWidth = 2f;
        window.style.borderTopColor = window.style.borderBottomColor = ForkGreen;
        window.style.borderLeftColor = window.style.borderRightColor = ForkGreen;

        // ------------------------------------------------------------ header (drag)
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close");
        header.Add(closeBox);                                   // left

        var title = new Label("Import");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);

        var blurb = new Label("Everything JalnoNor can read. Pick one and the file picker opens with the right filters already set.");
        blurb.style.fontSize = 10f;
        blurb.style.color = textDimColor;
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginLeft = 12f;
        blurb.style.marginRight = 12f;
        blurb.style.marginTop = 8f;
        blurb.style.marginBottom = 2f;
        window.Add(blurb);

        // ------------------------------------------------------------ body
        body = new ScrollView(ScrollViewMode.Vertical);
        body.style.flexGrow = 1f;
        body.style.minHeight = 200f;
        body.style.maxHeight = 560f;
        body.style.marginBottom = 10f;
        window.Add(body);

        grid = new ImportWindowGrid();
        grid.Build(body, this);

        // Layout size is unknown until the first layout pass; centring is retried on each geometry
        // change until it succeeds once, then wantCenter stops it.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter) CenterWindow();
        });

        if (host != null) host.Add(window);
        built = true;
    }

    /// <summary>Exposed for the grid builder so it can find the router.</summary>
    public ImportRouter Router()
    {
        return router;
    }

    // ------------------------------------------------------------------ shared UI pieces

    /// <summary>A small group header inside the window.</summary>
    public static Label SectionLabel(string text, float marginTop)
    {
        var l = new Label(text);
        l.AddToClassList("mesh-section-label");
        l.style.marginTop = marginTop;
        l.style.marginBottom = 4f;
        return l;
    }

    // ------------------------------------------------------------------ dragging

    void OnHeaderDown(PointerDownEvent evt)
    {
        // Never start a drag on the close box itself.
        var target = evt.target as VisualElement;
        // The close button may forward the hit to a child element, so the parent is checked too;
        // otherwise pressing close would capture the pointer and the click would never land.
        if (target != null && (target == closeBox || target.parent == closeBox))
            return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing keeps move and up events coming to the header even when the pointer leaves it
        // mid-drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Ignores a second finger or pen, so only the pointer that started the drag moves the
        // window.
        if (!dragging || evt.pointerId != dragPointerId) return;
        var d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>Move the window by a pixel delta, keeping it on screen.</summary>
    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag stops automatic centring for good, even if it is later clamped back to the same
        // place.
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // Before a left or top is resolved they read as NaN; the laid-out position is used instead
        // so the first drag does not jump.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        // Keep the whole window inside its parent so it can be grabbed again.
        var parent = window.parent;
        if (parent != null)
        {
            // Max with zero keeps the range valid when the window is larger than its parent; it is
            // then pinned at the top-left. Example: parent 800 wide, window 620 gives left in
            // 0..180.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Width and height are NaN or near zero until laid out; centring then would pin the window
        // at the top-left and clear wantCenter too early.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f)
            return;

        // Example: parent 1000 by 700, window 620 by 500 gives left 190, top 100. A window taller
        // than its parent is held at 0, not placed negative.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    // ------------------------------------------------------------------ keyboard

    /// <summary>
    /// Escape closes the window while it is open.
    /// </summary>
    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape passes through untouched while the window is closed.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            Close();
            evt.StopPropagation();
        }
    }

    public void Report(string msg)
    {
        // Without a status bar the message still goes to the Unity console.
        if (statusBar != null)
            statusBar.SetStatus(msg);
        else
            Debug.Log("[ImportWindow] " + msg);
    }
}
