using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// VIEW OPTIONS MENU - a checkmark-list popover under the viewport "view" FAB.
//
// SHAPE. The popover is a flat column of rows - checkmark, icon, label. Each
// row delegates to the EXISTING backing calls, so nothing is re-implemented here:
//   Guides         -> GuidesFab.ToggleGuides() (state read from GuidesStore)
//   Viewport Guide -> SkyboxViewportGuide.SetVisible()
//   Origin Grid    -> overlayToggles.ToggleGrid()
//   Origin Axes    -> overlayToggles.ToggleOrigin()
//   Wireframe      -> overlayToggles.ToggleWireframe()
//   UV Islands     -> overlayToggles.ToggleIslands()
//
// TOGGLE VISUAL. Each row shows a check mark - on = accent "x" / off = blank.
// The check refreshes on open and is polled every frame so it tracks state
// changed elsewhere.
//
// VISUAL TRUTH. The popover is pure flex column. Absolute placement is applied
// at runtime: it is anchored to the view-menu FAB's rect in root coordinates on
// open and re-placed after layout.

public class ViewOptionsMenu : MonoBehaviour
{
    [Header("Backings")]
    public ViewportOverlayToggles overlayToggles;
    public GuidesFab guidesFab;
    public GuidesStore guidesStore;
    public SkyboxViewportGuide viewportGuide;

    [Header("Styling")]
    public UIThemeController theme;                                       // optional; resolved from the scene if empty
    public Color fallbackColor = new Color(46f / 255f, 230f / 255f, 201f / 255f, 1f);
    public float menuWidth = 196f;

    VisualElement root;                          // UIDocument's visual root element
    Button fab;                                  // the view-menu FAB button (anchor + press visual)
    VisualElement popover;                       // the popover panel

    readonly List<ViewOptionsRow> rows = new List<ViewOptionsRow>();

    bool open;

    // accent last applied to the FAB (change detection)
    Color appliedAccent = new Color(0, 0, 0, 0);

    public void Initialize(UIDocument doc)
    {
        // The theme is resolved before the document checks, so the accent can still come from the
        // scene theme even when the UI is missing. FindObjectOfType(true) also finds inactive
        // objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (doc == null || doc.rootVisualElement == null) return;

        root = doc.rootVisualElement;
        fab = root.Q<Button>("view-menu-fab");
        // Without the FAB, the popover is never built and no callbacks are registered. Toggle and
        // SetOpen still work but only flip the flag.
        if (fab == null)
        {
            Debug.LogWarning("ViewOptionsMenu: #view-menu-fab not found in the UI document - the view options menu will not open.");
            return;
        }

        fab.clicked += Toggle;

        // Build the flat row column (no expand/collapse).
        BuildPopover();
        // Outside-click + Escape dismissal, capture phase so a click on either
        // the FAB or a dynamically-added popover row still dismisses correctly.
        root.RegisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.RegisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);

        // SetOpen(false) sets the hidden state and the FAB's closed styling. SyncRows(true) then
        // paints every row once so the synced flags are valid.
        SetOpen(false);
        SyncRows(true);
    }

    void OnDestroy()
    {
        // When Initialize returned early, root stays null and nothing is unregistered. When the
        // FAB was missing, root is set but the callbacks were never registered, and unregistering
        // them has no effect.
        if (root == null) return;
        root.UnregisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
        root.UnregisterCallback<KeyDownEvent>(HandleRootKeyDown, TrickleDown.TrickleDown);
    }

    // Popover: a flat panel with a column flex. Absolutely positioned over the
    // canvas (so it never changes the layout) and parented into the document root.
    void BuildPopover()
    {
        popover = new VisualElement();
        popover.name = "view-menu-popover";
        popover.AddToClassList("view-menu-popover");
        popover.style.position = Position.Absolute;
        popover.style.left = 0;
        popover.style.top = 0;
        popover.style.width = menuWidth;
        popover.style.flexDirection = FlexDirection.Column;
        popover.style.display = DisplayStyle.None;
        // Position picking lets presses on the popover's background register as inside, so they do
        // not dismiss the menu.
        popover.pickingMode = PickingMode.Position;

        // The Guides row reads its state from guidesStore but toggles through guidesFab. If only
        // one of them is assigned, the check and the action can disagree.
        AddRow("Guides", null, "+", () => guidesStore != null && guidesStore.visible,
               () => { if (guidesFab != null) guidesFab.ToggleGuides(); });
        AddRow("Viewport Guide", "view-menu-icon-vguide", null, () => viewportGuide != null && viewportGuide.visible,
               () => { if (viewportGuide != null) viewportGuide.SetVisible(!viewportGuide.visible); });
        AddRow("Origin Grid", "view-menu-icon-grid", null, () => overlayToggles != null && overlayToggles.IsGridOn(),
               () => { if (overlayToggles != null) overlayToggles.ToggleGrid(); });
        AddRow("Origin Axes", "view-menu-icon-origin", null, () => overlayToggles != null && overlayToggles.IsAxesOn(),
               () => { if (overlayToggles != null) overlayToggles.ToggleOrigin(); });
        AddRow("Wireframe", "view-menu-icon-wire", null, () => overlayToggles != null && overlayToggles.IsWireframeOn(),
               () => { if (overlayToggles != null) overlayToggles.ToggleWireframe(); });
        AddRow("UV Islands", "view-menu-icon-islands", null, () => overlayToggles != null && overlayToggles.IsIslandsOn(),
               () => { if (overlayToggles != null) overlayToggles.ToggleIslands(); });

        root.Add(popover);
        // The popover is added last and brought to front so it draws above sibling panels in the
        // root. SetOpen repeats BringToFront on each open in case other elements were added since.
        popover.BringToFront();
    }

    // Anchor the popover under the view-menu FAB: right-aligned to the FAB with
    // a small gap, clamped to the document root. The result is converted into
    // root-local coordinates.
    void Place()
    {
        if (popover == null || fab == null || root == null) return;

        Rect rootRect = root.worldBound;
        Rect anchorRect = fab.worldBound;
        // A FAB that has not laid out yet (width 0 or 1) gives no usable anchor, so placement is
        // skipped and the popover keeps its previous left/top.
        if (anchorRect.width <= 1f) return;

        // Popover width / height - prefer the resolved values, fall back to the
        // current layout, then to the authored width. The first open may read
        // zero before the row column has laid out, so SetOpen schedules a
        // second Place() after layout.
        float w = popover.resolvedStyle.width;
        if (w <= 1f) w = popover.layout.width;
        if (w <= 1f) w = menuWidth;
        float h = popover.resolvedStyle.height;
        if (h <= 1f) h = popover.layout.height;

        // Default: right-edge aligned with the FAB, just below it.
        float left = anchorRect.xMax - w;
        float top = anchorRect.yMax + 4f;

        // If the popover would run off the bottom of the document, move it
        // up so it stays inside the canvas.
        if (h > 1f && top + h > rootRect.yMax)
            top = rootRect.yMax - h;
        // The top clamp runs after the bottom clamp, so a popover taller than the root is pinned
        // to the top and overflows at the bottom instead.
        if (top < rootRect.yMin) top = rootRect.yMin;

        // Recheck horizontal overhang against the root.
        if (left + w > rootRect.xMax) left = rootRect.xMax - w;
        // Same ordering horizontally: when the popover is wider than the root, the left edge wins.
        if (left < rootRect.xMin) left = rootRect.xMin;

        // The bounds above are in world (panel) space, but style.left/top are relative to the
        // root, so the point must be converted before assignment.
        Vector2 local = root.WorldToLocal(new Vector2(left, top));
        popover.style.left = local.x;
        popover.style.top = local.y;
    }

    // -------------------------------------------------------------------- rows
    // A check ("x" on / blank off, accent when on) + an icon (accent when on)
    // + label. Rows without an icon class may pass a text glyph instead.
    void AddRow(string name, string iconClass, string glyph, Func<bool> isOn, Action toggle)
    {
        var row = new ViewOptionsRow();
        row.isOn = isOn;
        row.toggle = toggle;

        row.button = new Button();
        row.button.text = "";
        row.button.AddToClassList("view-menu-item");
        row.button.style.flexDirection = FlexDirection.Row;
        row.button.style.alignItems = Align.Center;
        row.button.style.height = 28;

        row.check = new Label("");
        row.check.AddToClassList("view-menu-check");
        row.check.style.width = 16;
        row.check.style.flexShrink = 0;
        row.button.Add(row.check);

        row.icon = new VisualElement();
        row.icon.AddToClassList("view-menu-icon");
        row.icon.style.width = 18;
        row.icon.style.height = 18;
        row.icon.style.flexShrink = 0;
        row.icon.style.marginRight = 9;
        if (!string.IsNullOrEmpty(iconClass)) row.icon.AddToClassList(iconClass);
        // The glyph is a child Label inside the icon element, so PaintRow can tint it by iterating
        // the icon's children.
        if (!string.IsNullOrEmpty(glyph))
        {
            var glyphLabel = new Label(glyph);
            glyphLabel.AddToClassList("view-menu-glyph");
            row.icon.Add(glyphLabel);
        }
        row.button.Add(row.icon);

        row.label = new Label(name);
        row.label.AddToClassList("view-menu-label");
        row.label.style.flexGrow = 1;
        row.button.Add(row.label);

        // Capture rows by reference (synced flag is mutable, row identity stable).
        ViewOptionsRow captured = row;
        // The lambda calls Activate on this row object. Because rows are never replaced, later
        // changes to its synced state are seen.
        row.button.clicked += () => Activate(captured);

        popover.Add(row.button);
        rows.Add(row);
    }

    // -------------------------------------------------------- state / open-close
    public void Toggle()
    {
        SetOpen(!open);
    }

    public void Close()
    {
        SetOpen(false);
    }

    public bool IsOpen()
    {
        return open;
    }

    void SetOpen(bool on)
    {
        open = on;
        if (popover != null)
        {
            popover.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

            if (on)
            {
                // Stack above other viewport panels.
                popover.BringToFront();

                // Refresh the toggle visuals, then snap under the FAB. Immediate
                // Place() may read pre-open zero-width popover layout on open.
                SyncRows(true);
                Place();
                // Re-run the placement after the popover has been laid out
                // (measured width).
                popover.schedule.Execute(Place);
            }
        }

        // Swap the FAB's press visual (the vivid "open" state) when it exists.
        SyncFab();
    }

    void Activate(ViewOptionsRow row)
    {
        // The toggle only flips the backing state. SyncRows(true) repaints immediately instead of
        // waiting for the next Update poll.
        if (row != null && row.toggle != null) row.toggle();   // delegates to the existing calls
        SyncRows(true);                                         // the row's check moves immediately
        // The menu stays OPEN after a row activation; the user dismisses it via
        // the FAB again or ESC/outside-click.
    }

    // Outside-click dismissal (capture): a dismiss fires only for clicks outside
    // BOTH the popover AND the view-menu FAB itself (the FAB's own click is the
    // open/close toggle).
    void HandleRootPointerDown(PointerDownEvent evt)
    {
        if (!open) return;

        var target = evt.target as VisualElement;
        if (target != null)
        {
            // Walking the parent chain means a press on a row's check, icon or label counts as
            // inside. A press on the FAB is left to the FAB's clicked handler, so one click does
            // not close and then reopen the menu.
            if (IsInside(target, popover) || IsInside(target, fab)) return;
        }
        // A pointer down with a non-VisualElement or null target counts as outside and closes the
        // menu.
        SetOpen(false);

        // Deliberately NO event consumption on an outside click - the click
        // that dismisses the menu also reaches the element underneath.
    }

    // Escape closes the open popover.
    void HandleRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        // Escape is consumed only when it actually closed the menu. When the menu is closed,
        // Escape passes through to other handlers.
        evt.StopPropagation();
    }

    static bool IsInside(VisualElement el, VisualElement container)
    {
        if (container == null) return false;
        for (; el != null; el = el.parent) if (el == container) return true;
        return false;
    }

    // -------------------------------------------------------------- update loop
    void Update()
    {
        // Accent changes are cheap to poll; toggle-state polling covers
        // changes that do not originate in this menu.
        Color accent = CurrentAccent();
        // Polling runs every frame, so a toggle flipped elsewhere (a hotkey or another panel)
        // shows here within a frame. An accent change forces every row to repaint, because
        // PaintRow bakes the accent into inline colors that would otherwise keep the old value.
        bool changed = (accent != appliedAccent);
        if (changed) { appliedAccent = accent; SyncFab(); }
        SyncRows(changed);
    }

    Color CurrentAccent()
    {
        if (theme == null) return fallbackColor;
        return theme.GetAccentVivid();
    }

    // ----------------------------------------------------------- accent sync

    void SyncRows(bool force)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // When isOn is null, the row reads as off.
            bool on = row.isOn != null && row.isOn();
            // Skips rows whose state has not changed since the last paint, so the per-frame poll
            // costs one isOn() call per row and no style writes. A row never painted (synced
            // false) is always painted once.
            if (!force && row.synced && row.syncedOn == on) continue;
            row.synced = true;
            row.syncedOn = on;
            PaintRow(row, on);
        }
    }

    // off = check blank + default colors, on = check "x" + accent (vivid).
    void PaintRow(ViewOptionsRow row, bool on)
    {
        Color accent = CurrentAccent();

        // Inline colors are set alongside the class because inline style beats USS. On the off
        // path they are reset to StyleKeyword.Null so the stylesheet applies again.
        row.check.text = on ? "x" : "";
        if (on)
        {
            row.check.AddToClassList("accent-fg");
            row.check.style.color = accent;
            row.icon.AddToClassList("accent-vivid-image");
            row.icon.style.unityBackgroundImageTintColor = accent;
            // The glyph tints under BOTH on and off - on = accent,
            // off = the color set in .view-menu-glyph.
            for (int i = 0; i < row.icon.childCount; i++)
            {
                var glyphChild = row.icon[i];
                glyphChild.AddToClassList("accent-fg");
                glyphChild.style.color = accent;
            }
        }
        else
        {
            row.check.RemoveFromClassList("accent-fg");
            row.check.style.color = StyleKeyword.Null;
            row.icon.RemoveFromClassList("accent-vivid-image");
            row.icon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            for (int i = 0; i < row.icon.childCount; i++)
            {
                var glyphChild = row.icon[i];
                glyphChild.RemoveFromClassList("accent-fg");
                glyphChild.style.color = StyleKeyword.Null;
            }
        }
    }

    // When open, the FAB's icon tint and border follow the current accent;
    // when closed, the inline styles are cleared back to the stylesheet.
    void SyncFab()
    {
        if (fab == null) return;
        // The theme is re-resolved here because SyncFab can run before Initialize looks it up, or
        // after the theme object appears later.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        if (open)
        {
            Color accent = CurrentAccent();
            fab.AddToClassList("accent-vivid-image");
            // The border widths are forced to 1 so an accent outline is visible even if the
            // stylesheet gives the FAB no border.
            fab.style.unityBackgroundImageTintColor = accent;  // wins over USS
            fab.AddToClassList("accent-vivid-border");
            fab.style.borderTopWidth = 1f;
            fab.style.borderRightWidth = 1f;
            fab.style.borderBottomWidth = 1f;
            fab.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(fab, accent);   // accented outline
        }
        else
        {
            fab.RemoveFromClassList("accent-vivid-image");
            fab.RemoveFromClassList("accent-vivid-border");
            fab.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            fab.style.borderTopWidth = StyleKeyword.Null;
            fab.style.borderRightWidth = StyleKeyword.Null;
            fab.style.borderBottomWidth = StyleKeyword.Null;
            fab.style.borderLeftWidth = StyleKeyword.Null;
            // Border colors are cleared here because theme.SetBorderColor may have written them
            // inline when the menu was open.
            fab.style.borderTopColor = StyleKeyword.Null;
            fab.style.borderRightColor = StyleKeyword.Null;
            fab.style.borderBottomColor = StyleKeyword.Null;
            fab.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}

// One popover row. Pure plain state - synced flag + cached value (re-painted
// only when it changes) and the two delegate hooks.
public class ViewOptionsRow
{
    public Button button;
    public Label check;
    public VisualElement icon;
    public Label label;
    public Func<bool> isOn;           // backing live query; null = always off
    public Action toggle;             // delegate to the backing toggle
    public bool syncedOn;
    public bool synced;
}
