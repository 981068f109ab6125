using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "find a feature" finder. It opens from the button at the bottom-left of
/// the screen. You type what you want to do, and the best matches show up as
/// clickable rows beneath the field. A left click runs a row. A right click
/// shows where that feature lives on screen. See FeatureRegistry for the index.
///
/// Hovered rows glow in the theme accent (UIThemeController.GetAccentVivid),
/// with a warm amber fallback. The magnifier glyph on the trigger is a small
/// texture drawn at runtime by MakeMagnifierIcon.
/// </summary>
public class FeatureSearchWindow : MonoBehaviour
{
    public FeatureRegistry registry;
    public FeatureRevealHighlighter revealer;
    public UIThemeController theme;

    public VisualElement        root;
    public Button               triggerButton;
    public VisualElement        overlay;
    public VisualElement        panel;
    public TextField            searchField;
    public ScrollView           resultsScroll;
    public Label                hintLabel;
    public Texture2D            magnifierIcon;

    private List<FeatureEntry>  currentResults = new List<FeatureEntry>();
    public  bool                isOpen;
    public  int                 maxResults = 40;

    // Dragging uses pointer capture on the panel. Presses on the field, the
    // scroller or a button never start a drag, so they stay usable.
    public  bool  dragging;
    public  int   dragPointerId = -1;
    public  float dragLeft;
    public  float dragTop;

    // ------------------------------------------------------------------
    //  Setup
    // ------------------------------------------------------------------

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null)
        {
            Debug.LogWarning("[FeatureSearchWindow] uiDoc is null.");
            return;
        }

        root = uiDoc.rootVisualElement;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // The trigger joins the help button's group when there is one.
        // Otherwise it goes into the app container, or into the root.
        Button helpButton = root.Q<Button>("help-button");
        // The help button's parent only counts when it exists. Otherwise the "app" element by name
        // is used, falling back to the root.
        VisualElement host = (helpButton != null && helpButton.parent != null)
            ? helpButton.parent
            : (root.Q<VisualElement>("app") ?? root);

        BuildTriggerButton(host);
        // The second lookup matches by class "app", not by name.
        BuildPanel(root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>(null, "app") ?? root);

        // Clicking anywhere outside the panel dismisses it.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);

        // Closing here starts the finder hidden and sets isOpen false.
        Close();
    }

    private void OnDestroy()
    {
        if (magnifierIcon != null)
        {
            // The texture is created at runtime, not loaded as an asset, so it is destroyed here.
            Destroy(magnifierIcon);
            magnifierIcon = null;
        }
    }

    // A 36px square button in the bottom row, 16px up and 100px from the left.
    private void BuildTriggerButton(VisualElement host)
    {
        triggerButton = new Button(Toggle);
        triggerButton.name    = "feature-search-button";
        triggerButton.tooltip = "Find a feature (Ctrl+K): type what you want to do";

        var s = triggerButton.style;
        s.position     = Position.Absolute;
        s.bottom       = 16f;
        s.left         = 100f;
        s.width        = 36f;
        s.height       = 36f;
        s.marginLeft   = 0f;
        s.marginRight  = 0f;
        s.marginTop    = 0f;
        s.marginBottom = 0f;
        s.paddingLeft  = 6f;
        s.paddingRight = 6f;
        s.paddingTop   = 6f;
        s.paddingBottom= 6f;
        s.borderTopLeftRadius     = 8f;
        s.borderTopRightRadius    = 8f;
        s.borderBottomLeftRadius  = 8f;
        s.borderBottomRightRadius = 8f;
        s.borderTopWidth    = 1f;
        s.borderBottomWidth = 1f;
        s.borderLeftWidth   = 1f;
        s.borderRightWidth  = 1f;
        Color border = new Color(1f, 1f, 1f, 0.18f);
        s.borderTopColor    = border;
        s.borderBottomColor = border;
        s.borderLeftColor   = border;
        s.borderRightColor  = border;
        s.backgroundColor   = new Color(0.08f, 0.09f, 0.11f, 0.85f);

        // The magnifier is a runtime-drawn texture shown as the icon's background.
        magnifierIcon = MakeMagnifierIcon(48);

        var icon = new VisualElement();
        // Ignoring picking makes presses land on the button itself, which the root handler's
        // trigger check relies on.
        icon.pickingMode = PickingMode.Ignore;
        icon.style.flexGrow       = 1f;
        icon.style.backgroundImage = magnifierIcon;
        triggerButton.Add(icon);

        host.Add(triggerButton);
    }

    // A small anti-aliased magnifier: a ring with a handle at 45 degrees,
    // drawn on a square RGBA texture.
    public Texture2D MakeMagnifierIcon(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color clear = new Color(1f, 1f, 1f, 0f);
        Color fill  = new Color(1f, 1f, 1f, 0.85f);

        float cx = size * 0.40f;
        float cy = size * 0.60f;
        float ringR = size * 0.24f;
        float ringHalf  = size * 0.055f;
        Vector2 handleStart = new Vector2(cx + ringR * 0.72f, cy - ringR * 0.72f);
        Vector2 handleEnd   = new Vector2(size * 0.82f, size * 0.18f);
        float handleHalf = size * 0.065f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixels are sampled at their centres. For size 48 the ring is centred at (19.2,
                // 28.8) with radius 11.52 and half-width 2.64.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);

                float ringDist = Mathf.Abs(Vector2.Distance(p, new Vector2(cx, cy)) - ringR);
                float ring = ringDist - ringHalf;

                float handle = DistToSegment(p, handleStart, handleEnd) - handleHalf;

                float sdf = Mathf.Min(ring, handle);
                // The signed distance maps to a one-pixel soft edge: sdf -0.5 or less is full
                // alpha, +0.5 or more is clear, and 0 gives alpha 0.5.
                float a = Mathf.Clamp01(0.5f - sdf);
                tex.SetPixel(x, y, a <= 0f ? clear : new Color(fill.r, fill.g, fill.b, fill.a * a));
            }
        }

        tex.Apply();
        return tex;
    }

    private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // The floor on the squared length stops division by zero if the segment collapses to a
        // point.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.0001f));
        return Vector2.Distance(p, a + ab * t);
    }

    private void BuildPanel(VisualElement host)
    {
        overlay = new VisualElement();
        overlay.name        = "feature-search-overlay";
        overlay.pickingMode = PickingMode.Position;

        var os = overlay.style;
        os.position      = Position.Absolute;
        os.left          = 0f;
        os.right         = 0f;
        os.top           = 0f;
        os.bottom        = 0f;
        os.flexDirection = FlexDirection.Column;
        os.alignItems    = Align.Center;
        os.paddingTop    = Length.Percent(16f);

        // A plain click anywhere outside the panel dismisses it. Keys are
        // caught on a TrickleDown listener so that Escape closes the window
        // before the search field's own handling can see the event.
        overlay.RegisterCallback<PointerDownEvent>(OnOverlayPointerDown, TrickleDown.NoTrickleDown);
        // The overlay's Escape listener runs in the trickle-down phase, so Escape still closes the
        // finder while focus is elsewhere in the panel.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Close();
                evt.StopPropagation();
            }
        }, TrickleDown.TrickleDown);

        panel = new VisualElement();
        panel.name        = "feature-search-panel";
        panel.pickingMode = PickingMode.Position;
        // Dragging via PointerCaptureHelper. CapturePointer routes every
        // subsequent pointer event to the panel while the drag lasts.
        panel.RegisterCallback<PointerDownEvent>(OnPanelDragDown,TrickleDown.NoTrickleDown);
        panel.RegisterCallback<PointerMoveEvent>(OnPanelDragMove,TrickleDown.NoTrickleDown);
        panel.RegisterCallback<PointerUpEvent>(OnPanelDragUp,TrickleDown.NoTrickleDown);
        var ps = panel.style;
        ps.width           = 480f;
        ps.maxHeight       = 440f;
        ps.flexShrink      = 0f;
        ps.flexDirection   = FlexDirection.Column;
        ps.backgroundColor = new Color(22f / 255f, 26f / 255f, 33f / 255f, 0.96f);
        ps.borderTopLeftRadius     = 8f;
        ps.borderTopRightRadius    = 8f;
        ps.borderBottomLeftRadius  = 8f;
        ps.borderBottomRightRadius = 8f;
        ps.borderTopWidth    = 1f;
        ps.borderBottomWidth = 1f;
        ps.borderLeftWidth   = 1f;
        ps.borderRightWidth  = 1f;
        Color border = new Color(1f, 1f, 1f, 0.12f);
        ps.borderTopColor    = border;
        ps.borderBottomColor = border;
        ps.borderLeftColor   = border;
        ps.borderRightColor  = border;
        ps.paddingLeft   = 10f;
        ps.paddingRight  = 10f;
        ps.paddingTop    = 10f;
        ps.paddingBottom = 8f;

        Label heading = new Label("FIND A FEATURE");
        heading.pickingMode = PickingMode.Ignore;
        heading.style.fontSize             = 10f;
        heading.style.color                = new Color(1f, 1f, 1f, 0.45f);
        heading.style.unityFontStyleAndWeight = FontStyle.Bold;
        heading.style.marginBottom         = 6f;
        panel.Add(heading);

        searchField = new TextField();
        searchField.name      = "feature-search-field";
        searchField.isDelayed = false; // value updates on each keystroke, not on blur
        searchField.tooltip   = "Type a word or three: a tool, a setting, a thing you want to do";
        searchField.style.flexShrink   = 0f;
        searchField.style.marginBottom = 6f;
        StyleFieldInput(searchField);

        // Incremental search: every keystroke re-runs the search. Enter
        // runs the top result without the mouse, so the whole finder is
        // keyboard-drivable.
        searchField.RegisterValueChangedCallback(evt => RebuildResults(evt.newValue));
        searchField.RegisterCallback<KeyDownEvent>(OnFieldKeyDown, TrickleDown.NoTrickleDown);
        // Clicking inside the panel can move focus off the field. Taking
        // focus back one frame later keeps the field live for typing more
        // words. Gated on isOpen so a panel closed in the same frame never
        // gets its field refocused.
        searchField.RegisterCallback<FocusOutEvent>(evt =>
        {
            // Refocusing while closed would pull keyboard input back into a hidden field, so both
            // the scheduling and the deferred call check isOpen.
            if (isOpen && panel != null)
            {
                panel.schedule.Execute(() =>
                {
                    if (isOpen) searchField.Focus();
                });
            }
        }, TrickleDown.NoTrickleDown);
        panel.Add(searchField);

        resultsScroll = new ScrollView(ScrollViewMode.Vertical);
        resultsScroll.style.flexGrow   = 1f;
        resultsScroll.style.flexShrink = 1f;
        panel.Add(resultsScroll);

        hintLabel = new Label("");
        hintLabel.pickingMode = PickingMode.Ignore;
        hintLabel.style.fontSize  = 10f;
        hintLabel.style.color     = new Color(1f, 1f, 1f, 0.35f);
        hintLabel.style.marginTop = 6f;
        hintLabel.style.whiteSpace = WhiteSpace.Normal;
        panel.Add(hintLabel);

        overlay.Add(panel);
        host.Add(overlay);

        RebuildResults("");
    }

    // Styles the field's inner input box (not its label) so it reads as a
    // dark, rounded box with light text on the panel.
    public void StyleFieldInput(TextField field)
    {
        VisualElement input = field.Q("unity-text-input");
        if (input == null) return;
        var s = input.style;
        s.backgroundColor          = new Color(0f, 0f, 0f, 0.35f);
        s.color                    = new Color(1f, 1f, 1f, 0.92f);
        s.borderTopLeftRadius      = 4f;
        s.borderTopRightRadius     = 4f;
        s.borderBottomLeftRadius   = 4f;
        s.borderBottomRightRadius  = 4f;
        s.paddingLeft              = 6f;
        s.paddingRight             = 6f;
        s.paddingTop               = 3f;
        s.paddingBottom            = 3f;
    }

    private void OnFieldKeyDown(KeyDownEvent evt)
    {
        if (evt.keyCode == KeyCode.Escape)
        {
            Close();
            evt.StopPropagation();
            return;
        }
        // Enter, including the numpad variant, runs the top match.
        if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
        {
            // Enter with no matches is still consumed, so it does not fall through to other
            // handlers.
            if (currentResults.Count > 0)
                RunEntry(currentResults[0]);
            evt.StopPropagation();
        }
    }

    // ------------------------------------------------------------------
    //  Dragging
    // ------------------------------------------------------------------

    // Taking over the panel box from the overlay is done once, on the first
    // drag, by measuring its rendered position. Until then the panel stays
    // centred by its flex layout, so the finder opens where it always did.
    private void OnPanelDragDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        for (VisualElement el = target; el != null && el != panel; el = el.parent)
        {
            // A press whose target sits inside the search field, a scroller or any button, walking
            // up to the panel, never starts a drag, so typing, scrolling and clicking keep
            // working. Result rows are not buttons; their own PointerDown handler stops
            // propagation before the panel sees it.
            if (el == searchField || el is Scroller || el is Button) return;
        }

        // On the first drag the panel is still flex-centred, so its rendered offset from the
        // overlay is measured and pinned as absolute left/top. This keeps it from jumping. Later
        // drags read the already-pinned left/top back.
        if (panel.resolvedStyle.position != Position.Absolute)
        {
            dragLeft = panel.worldBound.x - overlay.worldBound.x;
            dragTop  = panel.worldBound.y - overlay.worldBound.y;
            panel.style.position = Position.Absolute;
            panel.style.left = dragLeft;
            panel.style.top  = dragTop;
        }
        else
        {
            dragLeft = panel.resolvedStyle.left;
            dragTop  = panel.resolvedStyle.top;
        }

        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(panel, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnPanelDragMove(PointerMoveEvent evt)
    {
        // Moves from any other pointer are ignored, so a second finger or pen cannot steer a drag
        // it did not start.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        // The unclamped position builds up in dragLeft/dragTop, and only the applied style is
        // clamped. A drag pushed past an edge must travel back the same distance before the panel
        // moves again.
        dragLeft += d.x;
        dragTop  += d.y;
        // The panel is kept fully inside the overlay. If the panel is wider or taller than the
        // overlay, the maximum falls to 0 and the panel pins to the top-left edge instead of Clamp
        // getting a max below its min.
        float maxLeft = Mathf.Max(0f, overlay.resolvedStyle.width  - panel.resolvedStyle.width);
        float maxTop  = Mathf.Max(0f, overlay.resolvedStyle.height - panel.resolvedStyle.height);
        panel.style.left = Mathf.Clamp(dragLeft, 0f, maxLeft);
        panel.style.top  = Mathf.Clamp(dragTop,  0f, maxTop);
        evt.StopPropagation();
    }

    private void OnPanelDragUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Release is guarded because capture may already be gone, for example when the panel was
        // hidden mid-drag.
        if (PointerCaptureHelper.HasPointerCapture(panel, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(panel, evt.pointerId);
        evt.StopPropagation();
    }

    // ------------------------------------------------------------------
    //  Results
    // ------------------------------------------------------------------

    public void RebuildResults(string query)
    {
        resultsScroll.Clear();
        // The search runs even for an empty query so currentResults stays current. With no
        // registry the list is empty and Enter does nothing.
        currentResults = registry != null ? registry.Search(query, maxResults) : new List<FeatureEntry>();

        // With a blank or whitespace-only query no rows are shown, even if the registry returned
        // matches, and the hint explains the mouse actions.
        if (string.IsNullOrEmpty(query) || query.Trim().Length == 0)
        {
            hintLabel.text = "Click a result to run it. Right-click to be shown where it lives.";
            return;
        }

        if (currentResults.Count == 0)
        {
            hintLabel.text = "Nothing matches. Try fewer or different words.";
            return;
        }

        hintLabel.text = "Enter runs the first result. Right-click shows where it lives.";
        for (int i = 0; i < currentResults.Count; i++)
            resultsScroll.Add(BuildRow(currentResults[i]));
    }

    private VisualElement BuildRow(FeatureEntry entry)
    {
        var row = new VisualElement();
        row.tooltip = entry.description;
        row.style.flexDirection         = FlexDirection.Column;
        row.style.paddingLeft           = 6f;
        row.style.paddingRight          = 6f;
        row.style.paddingTop            = 4f;
        row.style.paddingBottom         = 4f;
        row.style.borderTopLeftRadius   = 4f;
        row.style.borderTopRightRadius  = 4f;
        row.style.borderBottomLeftRadius  = 4f;
        row.style.borderBottomRightRadius = 4f;

        var name = new Label(entry.displayName);
        name.pickingMode = PickingMode.Ignore;
        name.style.fontSize = 12f;
        name.style.color    = new Color(1f, 1f, 1f, 0.92f);
        row.Add(name);

        if (!string.IsNullOrEmpty(entry.locationPath))
        {
            var loc = new Label(entry.locationPath);
            loc.pickingMode = PickingMode.Ignore;
            loc.style.fontSize = 10f;
            loc.style.color    = new Color(1f, 1f, 1f, 0.42f);
            row.Add(loc);
        }

        // The description line is only added for entries that cannot run. Runnable entries show it
        // as the tooltip only.
        if (entry.invoke == null && !string.IsNullOrEmpty(entry.description))
        {
            var desc = new Label(entry.description);
            desc.pickingMode = PickingMode.Ignore;
            desc.style.fontSize   = 10f;
            desc.style.color      = new Color(1f, 1f, 1f, 0.60f);
            desc.style.whiteSpace = WhiteSpace.Normal;
            row.Add(desc);
        }

        // Hover highlight in the theme accent.
        row.RegisterCallback<MouseEnterEvent>(evt =>
        {
            Color a = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.65f, 0.1f);
            row.style.backgroundColor = new Color(a.r, a.g, a.b, 0.16f);
        });
        row.RegisterCallback<MouseLeaveEvent>(evt =>
        {
            row.style.backgroundColor = StyleKeyword.Null;
        });

        // Click to run, right-click to be shown where it lives.
        row.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Button 0 is the primary press and button 1 is the secondary. Other buttons are
            // swallowed without action so they do not reach the overlay and dismiss the panel.
            if (evt.button == 0) RunEntry(entry);
            else if (evt.button == 1) RevealEntry(entry);
            evt.StopPropagation();
        });

        return row;
    }

    public void RunEntry(FeatureEntry entry)
    {
        if (entry == null) return;
        // An entry with no action leaves the finder open. When it does run, the finder closes
        // first, so the action sees a closed finder and may reopen it or move focus.
        if (entry.invoke == null) return;
        Close();
        entry.invoke();
    }

    public void RevealEntry(FeatureEntry entry)
    {
        // The finder closes before revealPrepare and the highlight, so the overlay does not cover
        // what is being pointed at. Reveal still receives a null entry.
        Close();
        if (entry != null && entry.revealPrepare != null)
            entry.revealPrepare();
        if (revealer != null) revealer.Reveal(entry);
    }

    // ------------------------------------------------------------------
    //  Open / close
    // ------------------------------------------------------------------

    public void Toggle()
    {
        if (isOpen) Close();
        else        Open();
    }

    public void Open()
    {
        if (overlay == null) return;

        // Return the panel to its auto-centred position before it is shown,
        // before the result list is rebuilt, so the panel height the rows
        // measure from is the height the user will see.
        panel.style.position = Position.Relative;
        panel.style.left = StyleKeyword.Null;
        panel.style.top  = StyleKeyword.Null;

        overlay.style.display = DisplayStyle.Flex;
        overlay.BringToFront();
        isOpen = true;
        // The field is cleared without notify, then the list is rebuilt explicitly once, so the
        // value-changed callback does not rebuild it a second time.
        searchField.SetValueWithoutNotify("");
        RebuildResults("");

        // By the time a panel that was display:none is laid out, focus has
        // nowhere sensible to go, so take it one frame after it is shown.
        panel.schedule.Execute(() =>
        {
            if (isOpen) searchField.Focus();
        });
    }

    public void Close()
    {
        if (overlay == null) return;
        isOpen = false;
        overlay.style.display = DisplayStyle.None;
        // Blur releases the keyboard so shortcuts reach the rest of the app once the finder is
        // hidden.
        if (searchField != null) searchField.Blur();
    }

    // ------------------------------------------------------------------
    //  Dismissal
    // ------------------------------------------------------------------

    // Fires only while the overlay is up, where the overlay itself covers the
    // whole screen, so any press reaching it outside the panel closes it.
    private void OnOverlayPointerDown(PointerDownEvent evt)
    {
        if (!isOpen) return;

        var target = evt.target as VisualElement;
        if (target == panel) return;

        // This walk covers rows, labels and the field nested inside the panel. Only presses that
        // land on the bare overlay backdrop close the finder.
        for (VisualElement el = target; el != null; el = el.parent)
        {
            if (el == panel) return;
        }

        Close();
        evt.StopPropagation();
    }

    // Any press outside the trigger, the overlay, and the panel closes the
    // finder.
    private void OnRootPointerDown(PointerDownEvent evt)
    {
        if (!isOpen) return;

        var target = evt.target as VisualElement;
        // Targets that are not VisualElements cannot be placed in the tree, so they are left alone
        // rather than treated as outside.
        if (target == null) return;

        // Anything inside the trigger or the overlay leaves the finder alone.
        if (target == triggerButton || target == overlay || target == panel) return;

        // The walk starts at the parent because the target itself was already checked. Presses on
        // the trigger are left to its own click, which toggles. If the root handler closed first,
        // the toggle would reopen the finder.
        for (VisualElement el = target.parent; el != null; el = el.parent)
        {
            if (el == overlay || el == triggerButton) return;
        }

        Close();
    }
}
