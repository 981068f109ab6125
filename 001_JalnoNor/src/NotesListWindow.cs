/*
 * Builds a floating UI Toolkit window that lists every note in a NotesStore. Each row has a Show
 * button and a Delete button, and both pass the note's id to a NotesController. Initialize must
 * run once first: it builds the window hidden under the host, hooks Esc on the key root, and
 * subscribes to the store's change events. SetOpen shows or hides the window; on show it places
 * the window if needed, rebuilds the rows and brings it to front. The header handles dragging with
 * pointer capture, and OnDestroy undoes the subscriptions and removes the window.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The screen-level Notes hub: every note in the scene with Show / Delete.
/// A windowed panel with a draggable header through PointerCapture, position
/// clamped to its parent, and no full-screen backdrop — the hub is a window,
/// not a modal. Esc closes it.
/// </summary>
public class NotesListWindow : MonoBehaviour
{
    public NotesController controller;
    /// <summary>
    /// Assign this before Initialize, because the store events are only subscribed there; a store
    /// set later never triggers automatic rebuilds.
    /// </summary>
    public NotesStore store;

    VisualElement appRoot;
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    ScrollView list;

    // Drag state.
    bool dragging;
    Vector2 dragStartMouse;
    Vector2 dragStartPos;
    // True once the window has been placed. Until then the next Open places it
    // at the default spot against the live layout.
    bool placed;

    /// <summary>
    /// Stays false until Initialize has built the window, which makes Toggle, Open and Close no-ops
    /// before then.
    /// </summary>
    public bool IsOpen => window != null && window.style.display == DisplayStyle.Flex;

    public void Initialize(VisualElement host, VisualElement keyRoot)
    {
        // A second call does nothing. If host is null nothing is built, so every later call also
        // does nothing.
        if (window != null || host == null) return;
        // Falls back to host; this element receives the Esc hook and parents the delete
        // confirmation dialog.
        appRoot = keyRoot != null ? keyRoot : host;

        window = new VisualElement { name = "notes-list-window" };
        window.AddToClassList("mesh-panel");
        var ws = window.style;
        ws.position = Position.Absolute;
        ws.width = 300;
        ws.maxHeight = 380;
        // The children carry their own spacing.
        ws.paddingLeft = 0;
        ws.paddingRight = 0;
        ws.paddingTop = 0;
        ws.paddingBottom = 0;
        ws.overflow = Overflow.Hidden;
        ws.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.style.backgroundColor = new Color(0.047f, 0.047f, 0.059f, 0.72f);
        header.style.minHeight = 30;
        header.style.paddingLeft = 6; header.style.paddingRight = 6;
        header.style.marginBottom = 0;
        header.style.alignItems = Align.Center;

        // The close button goes first in the header; OnHeaderDown checks for it so pressing it
        // does not start a drag.
        closeBtn = WindowChromeButtons.CreateCloseButton(Close, "Close the notes list");
        closeBtn.style.marginLeft = 0;
        header.Add(closeBtn);

        var title = new Label("Notes");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;   // let clicks reach the header's drag capture
        title.style.flexGrow = 1;
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        header.Add(title);

        // Mirror of the close button keeps the title optically centered.
        var counterBalance = new VisualElement { pickingMode = PickingMode.Ignore };
        counterBalance.style.width = 28;
        counterBalance.style.flexShrink = 0;
        header.Add(counterBalance);
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        var body = new VisualElement();
        body.style.flexGrow = 1;
        body.style.minHeight = 0;
        body.style.paddingLeft = 16;
        body.style.paddingRight = 20;
        list = new ScrollView(ScrollViewMode.Vertical);
        list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        list.style.flexGrow = 1;
        list.contentContainer.style.paddingTop = 12;
        list.contentContainer.style.paddingBottom = 24;
        body.Add(list);
        window.Add(body);

        host.Add(window);
        // TrickleDown lets the window see Esc before descendants handle it. OnRootKeyDown only
        // stops propagation when it actually closes the window.
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        if (store != null)
        {
            // Any store change rebuilds the rows even while the window is hidden, whereas edits to
            // a single note rebuild only while it is open.
            store.OnChanged += Rebuild;
            store.OnNoteEdited += HandleNoteEdited;
        }
    }

    void HandleNoteEdited(NoteData n)
    {
        if (IsOpen) Rebuild();
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!IsOpen) return;
        if (evt.keyCode != KeyCode.Escape) return;
        Close();
        evt.StopPropagation();
    }

    public void Toggle() => SetOpen(!IsOpen);
    public void Open() => SetOpen(true);
    public void Close() => SetOpen(false);

    public void SetOpen(bool value)
    {
        if (window == null) return;
        window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (!value) return;
        if (!placed) PlaceDefault();   // first open only: keep a user-dragged spot after that
        // Rebuilding on every open picks up edits that HandleNoteEdited skipped while the window
        // was hidden.
        Rebuild();
        window.BringToFront();
    }

    void PlaceDefault()
    {
        if (window == null || window.parent == null) return;
        Rect r = window.parent.contentRect;
        if (r.width < 10f) return;   // nothing laid out yet: stay un-placed, try again next open
        // The window is 300 wide, so this leaves a 20 px right gap. For example, a 1000 px parent
        // gives left 680, while a parent under 332 px pins it at 12.
        window.style.left = Mathf.Max(12f, r.width - 320f);
        window.style.top = 60;
        placed = true;
    }

    public void Rebuild()
    {
        if (list == null || store == null) return;
        // Rows are rebuilt wholesale: old rows go away together with their click handlers.
        list.Clear();
        if (store.Count == 0)
        {
            var empty = new Label("No notes in this scene yet.");
            empty.style.color = new Color(0.541f, 0.569f, 0.627f, 1f);
            empty.style.fontSize = 12;
            empty.style.whiteSpace = WhiteSpace.Normal;
            list.Add(empty);
            return;
        }
        for (int i = 0; i < store.items.Count; i++) list.Add(BuildRow(store.items[i]));
    }

    // Icon first, then title: the note glyph is green when the note points at the model.
    VisualElement BuildRow(NoteData n)
    {
        var row = new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row, alignItems = Align.Center,
                marginBottom = 6,
            },
        };
        var icon = NoteGlyphs.Note(14, n.hasPointer ? NoteGlyphs.Green : new Color(0.761f, 0.78f, 0.816f, 1f), true);
        icon.style.marginRight = 8;
        row.Add(icon);
        var title = new Label(n.DisplayTitle());
        title.style.color = new Color(0.902f, 0.914f, 0.937f, 1f);
        title.style.fontSize = 12;
        title.style.flexGrow = 1;
        title.style.overflow = Overflow.Hidden;
        title.tooltip = n.hasPointer ? "Points at a spot on the model" : "Not pointing at anything";
        row.Add(title);

        // Handlers capture the id rather than the note, so the lookup happens at click time.
        int id = n.id;
        var show = SmallButton("Show", "Open this note");
        show.clicked += () => { if (controller != null) controller.OpenNote(id); };
        row.Add(show);
        var del = SmallButton("Delete", "Delete this note");
        del.style.marginLeft = 4;
        del.clicked += () => ConfirmDelete(id);
        row.Add(del);
        return row;
    }

    // Edged toolbar button with inline size, margin and padding overrides.
    static Button SmallButton(string text, string tooltip)
    {
        var b = new Button { text = text, tooltip = tooltip };
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 22;
        b.style.flexShrink = 0;
        b.style.marginLeft = 0; b.style.marginRight = 0; b.style.marginTop = 0; b.style.marginBottom = 0;
        b.style.paddingLeft = 8; b.style.paddingRight = 8;
        b.style.fontSize = 11;
        return b;
    }

    void ConfirmDelete(int id)
    {
        var note = store != null ? store.Find(id) : null;
        // A note removed between building the row and clicking Delete is silently ignored.
        if (note == null) return;
        DestructiveConfirmDialog.Show(appRoot, "Delete note",
            "Delete \"" + note.DisplayTitle() + "\"? Its text cannot be recovered.", "Delete",
            () => { if (controller != null) controller.DeleteNote(id); });
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        // IsWithin walks up the parents, so a press on the close button or any of its children is
        // left to the button.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragStartMouse = evt.position;
        // Takes the resolved position, so the drag starts from where the window is actually laid
        // out.
        dragStartPos = new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        // Capture keeps move and up events arriving at the header even when the pointer leaves it
        // during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging) return;
        // Panel-space pointer deltas match CSS left/top; clamp to the parent so
        // the title bar never goes fully off-screen.
        Vector2 delta = (Vector2)evt.position - dragStartMouse;
        Vector2 p = dragStartPos + delta;
        var r = window.parent.contentRect;
        // For a 300 wide window in a 1000 wide parent, left is clamped to -240..940, so at least
        // 60 px of the window stays inside horizontally. Max(0, …) keeps the upper bound from
        // going below zero in a tiny parent.
        window.style.left = Mathf.Clamp(p.x, -window.resolvedStyle.width + 60f, Mathf.Max(0f, r.width - 60f));
        // The top is never above the parent, and at least 34 px from the bottom edge remain
        // reachable.
        window.style.top = Mathf.Clamp(p.y, 0f, Mathf.Max(0f, r.height - 34f));
        placed = true;   // dragged spots are user placements: Open must not snap back
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging) return;
        dragging = false;
        // Releases the same pointer id that OnHeaderDown captured.
        header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    static bool IsWithin(VisualElement target, VisualElement ancestor)
    {
        // The target itself counts, so a press directly on the ancestor returns true.
        for (VisualElement e = target; e != null; e = e.parent)
            if (e == ancestor) return true;
        return false;
    }

    void OnDestroy()
    {
        if (store != null)
        {
            // Unsubscribes the same handlers, so a destroyed window is not rebuilt by later store
            // events.
            store.OnChanged -= Rebuild;
            store.OnNoteEdited -= HandleNoteEdited;
        }
        if (appRoot != null) appRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Removing the window also takes the header's pointer callbacks with it.
        if (window != null && window.parent != null) window.parent.Remove(window);
    }
}
