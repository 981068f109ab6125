using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The root of our own hierarchical menu system, self-contained and with no dependency on Unity's legacy menus. It opens a
/// column of rows hanging off the anchor, and hovering a row that has children opens a child column off to the right; each
/// level is simply the next PopupMenuPanel in a chain, cascading right.
///
/// The root is clamped to the window once its geometry is known, so it never pokes off the side. While any menu is open a
/// root-level PointerDown anywhere that is NOT inside one, or on the anchor, closes the whole chain, with the pointer event
/// left to deliver untouched so the control that was clicked still does its own job.
/// </summary>
public class HierarchicalPopupMenu : MonoBehaviour
{
    //Delay before a hovered-off submenu closes, so the pointer can cross the small gap and reach the child flyout.
    public float submenuCloseDelay = 0.35f;

    //Why the menu was closed the last time it was open.
    public string lastCloseReason;

    /// <summary>
    /// Only read by the geometry handlers, which measure the window from its root element;
    /// Initialize sets it.
    /// </summary>
    [SerializeField] private UIDocument uiDocument;

    private VisualElement appRoot, anchorEl;
    private PopupMenuPanel root, closeFrom;
    private float closeTimer = -1f;

    /**
     * How many levels are open right now, counting the top level as one.
     */
    public int OpenDepth()
    {
        int count = 0;
        for (PopupMenuPanel panel = root; panel != null; panel = panel.child)
            count++;
        return count;
    }

    /**
     * Once at startup, knowing only where to put the menus, not what is in them, which is what changes from one opening to the
     * next.
     */
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null) return;

        VisualElement rootElement = doc.rootVisualElement;
        // Panels are added under the element named "app" when there is one, else under the
        // document root; ToAppX and ToAppY offset by the same element.
        appRoot = rootElement.Q("app") ?? rootElement;
    }

    public void OnDestroy() { Close("component destroyed"); }

    public bool IsOpen() { return root != null; }

    /**
     * Close the menu if it's open, open it below the anchor if it isn't, so the caller never has to know whether the menu is up.
     */
    public void Toggle(VisualElement anchor, List<MenuItemData> items)
    {
        // Any open chain counts as open, so a second call on the same anchor closes instead of
        // stacking a second menu.
        if (root != null)
            Close("toggled shut");
        else
            Open(anchor, items);
    }

    /**
     * Open, below the given anchor, a menu of the given items, closing any menu already open first. anchor is the element to
     * sit the top-level panel under, and its rect must be valid when this is called.
     */
    public void Open(VisualElement anchor, List<MenuItemData> items)
    {
        // Close also unregisters the outside-press handler, so opening twice never leaves two
        // registrations behind.
        Close("reopening");
        // With no app root, anchor or items nothing is added or registered, and root stays null.
        if (appRoot == null || anchor == null || items == null) return;

        // Kept so a press on the anchor itself is left to Toggle rather than closing the menu and
        // then reopening it at once.
        anchorEl = anchor;
        root = NewPanel(items, null);

        //Placed in window space by offsetting by the app's own origin; clamped to the window once its size is known.
        appRoot.Add(root);
        Rect anchorRect = anchor.worldBound;
        root.style.left = ToAppX(anchorRect.x);
        // A 2 pixel gap below the anchor, e.g. an anchor whose bottom is at y 40 puts the panel
        // top at window y 42.
        root.style.top = ToAppY(anchorRect.yMax + 2f);
        // Size is unknown until layout runs, so clamping waits for this event rather than
        // happening here.
        root.RegisterCallback<GeometryChangedEvent>(OnRootGeometry);

        //Root-level outside dismissal, trickling down at the app root so it sees the press before any of the menu's own
        //handlers do: a press with its target outside every panel closes the whole chain, and the event is not stopped, so
        //each control pressed that way still does its own job.
        appRoot.RegisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
    }

    /**
     * Close the whole chain, innermost first, and remember why.
     */
    public void Close(string reason)
    {
        // Only a close of an open menu records a reason, so the reopen call in Open never
        // overwrites the last real one.
        if (root != null) lastCloseReason = reason;
        CancelArmedClose();
        if (appRoot != null)
            appRoot.UnregisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
        // Null means start from root; this removes every level below root before root itself goes.
        CloseChildrenOf(null);
        if (root != null)
        {
            root.RemoveFromHierarchy();
            root = null;
        }
    }

    public void Close() { Close("closed by caller"); }

    /**
     * Counts down the submenu's close delay, in unscaled time, while the pointer is off in flight between two menus, and
     * closes the armed panel's children once it runs out.
     */
    public void Update()
    {
        if (closeTimer < 0f) return;

        // Unscaled time, so the delay still runs when the game's time scale is zero.
        closeTimer -= Time.unscaledDeltaTime;
        // At exactly zero the close fires; any positive remainder waits another frame.
        if (closeTimer > 0f) return;

        // Captured before CancelArmedClose clears closeFrom.
        PopupMenuPanel from = closeFrom;
        CancelArmedClose();
        if (from != null) CloseChildrenOf(from);
    }

    /**
     * One level of items, wired for command rows to fire back into close() and submenu rows to open the level below, and for
     * hovering any row here at all to cancel whatever a pending close was about to do: the pointer arriving back at any menu is
     * the user still meaning it, so a pending close must not fire after all.
     */
    private PopupMenuPanel NewPanel(List<MenuItemData> items, PopupMenuPanel parent)
    {
        PopupMenuPanel panel = new PopupMenuPanel
        {
            parentPanel = parent,
            onCommand = OnCommand,
            onSubmenuRequest = OnSubmenuRequest,
            onPlainRowHover = OnPlainRowHover,
        };
        // Entering a panel at any depth cancels the pending close, even one armed on a different
        // panel.
        panel.RegisterCallback<PointerEnterEvent>((PointerEnterEvent evt) => { CancelArmedClose(); });
        panel.Build(items);
        return panel;
    }

    /**
     * Must close the whole chain before running the command's callback rather than after: that callback is free to open a
     * modal window or a one-at-a-time dialog, and finding a stale popup still open on top of it afterward is a worse bug than
     * merely closing early.
     */
    private void OnCommand(MenuItemData item)
    {
        // The label is only used for the recorded reason; a null item still closes the chain and
        // then runs nothing.
        Close("command picked: " + (item != null ? item.label : "null"));
        if (item?.action != null) item.action.Invoke();
    }

    private void OnSubmenuRequest(PopupMenuPanel panel, Button row, MenuItemData item)
    {
        // Any submenu hover cancels a pending close first, even when the hover then returns early.
        CancelArmedClose();
        if (panel == null || item == null) return;

        //Re-hovering the row whose flyout is already showing changes nothing.
        if (panel.openChildItem == item && panel.child != null) return;

        // Removes this panel's deeper levels and resets its highlight before the new flyout is
        // attached.
        CloseChildrenOf(panel);
        List<MenuItemData> items = item.ResolveChildren();
        // ResolveChildren never returns null, so only the count needs checking; the placeholder is
        // disabled and so has no click handler.
        if (items.Count == 0)
            items.Add(MenuItemData.Empty("(nothing here yet)"));

        PopupMenuPanel flyout = NewPanel(items, panel);
        panel.child = flyout;
        panel.SetChildHighlight(row, item);
        appRoot.Add(flyout);

        //Opened to the right of the parent panel, level with the hovered row and overlapping slightly; computed from the two
        //rects in window space and converted back to app-relative positions. Flipping and clamping happen once its size is known.
        Rect rowRect = row.worldBound;
        Rect parentPanelRect = panel.worldBound;
        // Raised by FlyoutOverlap so the first row lines up with the hovered row, e.g. a row at y
        // 100 gives a top of 96 in window space.
        flyout.style.top = ToAppY(rowRect.y - PopupMenuPanel.FlyoutOverlap);
        flyout.style.left = ToAppX(parentPanelRect.xMax - PopupMenuPanel.FlyoutOverlap);
        flyout.RegisterCallback<GeometryChangedEvent>((GeometryChangedEvent evt) => { OnFlyoutGeometry(flyout, panel); });
    }

    /**
     * Hovering a row that is not a submenu arms a delayed close of whatever that panel currently has open, so a small slip
     * of the pointer toward the flyout does not shut it.
     */
    private void OnPlainRowHover(PopupMenuPanel panel)
    {
        // Nothing to close means nothing to arm, and a pending close stays as it was.
        if (panel == null || panel.child == null) return;

        closeFrom = panel;
        // Rearming on every plain-row hover restarts the full delay.
        closeTimer = submenuCloseDelay;
    }

    /**
     * Cancel whatever close is pending, if anything: hovering anything anywhere in the chain is enough, since from there the
     * user clearly still means the menu.
     */
    private void CancelArmedClose()
    {
        closeTimer = -1f;
        closeFrom = null;
    }

    /**
     * Close a panel's children, walking down from there to the end of the chain, or close the entire menu chain if panel is
     * null.
     */
    private void CloseChildrenOf(PopupMenuPanel panel)
    {
        // A null panel means root, so the root's own highlight is cleared as well.
        PopupMenuPanel start = panel != null ? panel : root;
        if (start == null) return;

        PopupMenuPanel child = start.child;
        while (child != null)
        {
            // Read before the link is cut, so the walk can go on past the removed level.
            PopupMenuPanel next = child.child;
            child.ClearChildHighlight();
            child.child = null;
            child.RemoveFromHierarchy();
            child = next;
        }
        start.child = null;
        start.ClearChildHighlight();
    }

    /**
     * Window-space coordinates (which the panels' worldBound rects live in) back to .uss positions, which are relative to the
     * app element rather than the window.
     */
    private float ToAppX(float worldX) { return worldX - (appRoot != null ? appRoot.worldBound.x : 0f); }
    private float ToAppY(float worldY) { return worldY - (appRoot != null ? appRoot.worldBound.y : 0f); }

    private void OnRootGeometry(GeometryChangedEvent evt)
    {
        if (root == null || uiDocument == null) return;

        // The window is the document's root element, not appRoot, so the clamps keep panels inside
        // the whole document.
        Rect win = uiDocument.rootVisualElement.worldBound;
        ClampHorizontally(root, win);
        ClampVertically(root, win);
    }

    /**
     * Clamped so the flyout never pokes off the window at either end: flipped back across the parent panel when it would run
     * out the right side, and held as far up/down as it can while staying fully inside either way.
     */
    private void OnFlyoutGeometry(PopupMenuPanel flyout, PopupMenuPanel parent)
    {
        if (flyout == null || parent == null || uiDocument == null) return;

        Rect win = uiDocument.rootVisualElement.worldBound;
        float width = flyout.worldBound.width;
        // Every edge keeps a 4 pixel margin from the window.
        if (flyout.worldBound.x + width > win.xMax - 4f)
        {
            // The flipped flyout ends 4 pixels inside the parent's left edge, mirroring the
            // overlap on the right side.
            float flipped = parent.worldBound.x - width + 4f;
            // When flipping would go past the left margin, the flyout stays on the right and is
            // pushed left just far enough instead.
            if (flipped >= win.x + 4f)
                flyout.style.left = ToAppX(flipped);
            else
                ClampHorizontally(flyout, win);
        }
        ClampVertically(flyout, win);
    }

    private void ClampHorizontally(PopupMenuPanel panel, Rect win)
    {
        float width = panel.worldBound.width;
        if (panel.worldBound.x + width > win.xMax - 4f)
            panel.style.left = ToAppX(Mathf.Max(win.x + 4f, win.xMax - width - 4f));
    }

    private void ClampVertically(PopupMenuPanel panel, Rect win)
    {
        float height = panel.worldBound.height;
        if (panel.worldBound.y + height > win.yMax - 4f)
            panel.style.top = ToAppY(Mathf.Max(win.y + 4f, win.yMax - height - 4f));
    }

    /**
     * Closes every level on a press that lands anywhere outside every panel and outside the anchor. The press is deliberately
     * NOT stopped, so the control underneath it still gets the click on this same frame.
     */
    private void OnAnyPointerDown(PointerDownEvent evt)
    {
        if (root == null) return;

        // Walks up from the pressed element, so a press on any descendant of a panel or of the
        // anchor counts as inside.
        for (VisualElement element = evt.target as VisualElement; element != null; element = element.parent)
        {
            if (element == anchorEl) return;
            if (element is PopupMenuPanel) return;
        }

        // The event is left to go on, so the control under the pointer still gets the press.
        Close("pressed outside");
    }
}
