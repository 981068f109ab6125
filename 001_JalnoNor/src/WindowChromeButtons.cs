using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Chrome control buttons — the move/scale/uv/place/info tool icons and the window close
/// button. A DUPLICATE of XDSharpTwo's tool buttons (same emboss plate + load-from-Resources
/// path + identical interaction script), deliberately: this sandbox assembly references only
/// the cores, never the XDS app assembly, so it cannot call XDS's internal
/// CreateToolIconButton. The close button is delegated to WindowTitleBar.CreateCloseButton,
/// which already duplicates XDS's CreatePanelCloseButton the same way.
/// Every asset loads by path from Resources/ (action-icon-*.png); a missing icon falls back
/// to a "-" glyph so a typo is visible instead of silent.
/// </summary>
public static class WindowChromeButtons
{
    // Titlebar close button. The close button is WindowTitleBar.CreateCloseButton
    // — the canon header close button, bare X rising from glass on the
    // dark header. These opacity values are kept for reference; the canon path no longer
    // uses them.
    public const float CloseRestAlpha  = 0.16f; // resting plate for the close button
    public const float CloseHoverAlpha = 0.28f; // close button hover
    public const float CloseDownAlpha  = 0.42f; // close button while held
    public const float CloseSize       = 22f;   // close button edge
    public const float IconSize        = 22f;   // icon button edge
    public const float IconGlyphSize   = 15f;   // action glyph inside the emboss plate
    // EDGE-STEP STANDARD: fractions of the named
    // steps applied to the 1px EDGE channel rather than the plate. Without this three
    // hover-er buttons on a row showed unmatched outline brightness.
    public const float EdgeStepDamping = 0.5f;
    // Close button: flush into the header's rounded corner clip. Pull equals the
    // canon inset (CloseInset 3 + GripClearance 8 - CornerInset 3 = 8).
    public const float CornerInsetPull = -8f;   // = canon inset minus header corner inset
    // Zero — click pitch delivered by gap — the button size is right, its
    // deliberately wide glyph margins were the phantom-space and gap sources.
    public const float CloseBoxAdvance = 0f;

    // One edge colour, like the close button. Lifted off the near-invisible rim so the
    // buttons read as buttons.
    public static readonly Color CloseRed = WindowTitleBar.CloseHover;             // canon close-hover red — shared now
    public static readonly Color IconGrey = new Color(0.5f, 0.5f, 0.5f, 1f);
    // Emboss plate: a constant fill with a 1px edge, a tiny rounded square — so the
    // button reads seated in the title bar.
    public static readonly Color IconRestPlate = Hex(34, 35, 35);                  // the resting plate, #222323
    public static readonly Color IconRestEdge  = Hex(91, 93, 95);                  // 1px outline edge, #5B5D5F
    // CSS-style brightness filter: one factor per state; the plate and the edge are
    // brightened by the same step (the edge damped).
    public static readonly float HoverStep = 1.75f;
    public static readonly float DownStep  = 2.625f;

    static Color Hex(int r, int g, int b)
    {
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    static Color Brighten(Color c, float factor)
    {
        // Each channel is clamped to 1 so a large factor saturates rather than overflowing; alpha
        // is left unchanged.
        return new Color(Mathf.Clamp01(c.r * factor),
                         Mathf.Clamp01(c.g * factor),
                         Mathf.Clamp01(c.b * factor),
                         c.a);
    }

    static void SetAllBorderColors(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    static void SetPlate(VisualElement e, float alpha)
    {
        // The plate reuses the close-hover red channels with the given alpha.
        e.style.backgroundColor = new Color(CloseRed.r, CloseRed.g, CloseRed.b, alpha);
    }

    /// <summary>The close button — delegated to the canon header close button
    /// (WindowTitleBar.CreateCloseButton): bare X, rises from glass to
    /// pink-red (#ff6b78). The opacity constants above are the previous-generation look.</summary>
    public static Button CreateCloseButton(Action onClick, string tooltip)
    {
        return WindowTitleBar.CreateCloseButton(onClick, tooltip);
    }

    /// <summary>The tool button: an action icon on an emboss plate that brightens on
    /// hover and brightens further while held. A null onClick registers no click
    /// handler.</summary>
    public static Button CreateIconButton(string iconResourcePath, string tooltip, Action onClick, bool cornerPull)
    {
        Button btn = new Button { text = string.Empty, tooltip = tooltip };
        btn.style.width = IconSize;
        btn.style.height = IconSize;
        btn.style.paddingLeft = 0f;
        btn.style.paddingRight = 0f;
        btn.style.paddingTop = 0f;
        btn.style.paddingBottom = 0f;
        btn.style.marginLeft = 0f;
        // A negative right margin lets the button overhang its row by 8px toward the header
        // corner; it applies only when cornerPull is set.
        btn.style.marginRight = cornerPull ? CornerInsetPull : 0f;
        btn.style.marginTop = 0f;
        btn.style.marginBottom = 0f;
        btn.style.alignItems = Align.Center;
        btn.style.justifyContent = Justify.Center;
        btn.style.backgroundColor = IconRestPlate;
        btn.style.borderTopWidth = 1f;
        btn.style.borderRightWidth = 1f;
        btn.style.borderBottomWidth = 1f;
        btn.style.borderLeftWidth = 1f;
        SetAllBorderColors(btn, IconRestEdge);
        btn.style.borderTopLeftRadius = 6f;
        btn.style.borderTopRightRadius = 6f;
        btn.style.borderBottomLeftRadius = 6f;
        btn.style.borderBottomRightRadius = 6f;

        VisualElement sprite = new VisualElement();
        // Ignoring picks keeps enter, leave and press events on the button itself, so the glyph
        // never splits hover state.
        sprite.pickingMode = PickingMode.Ignore;
        sprite.style.width = IconGlyphSize;
        sprite.style.height = IconGlyphSize;
        sprite.style.flexShrink = 0f;
        Color tint = IconGrey;
        sprite.style.unityBackgroundImageTintColor = tint;
        Texture2D tex = Resources.Load<Texture2D>(iconResourcePath);
        if (tex != null)
        {
            sprite.style.backgroundImage = new StyleBackground(tex);
        }
        else
        {
            // A null texture shows a dash on the button, and the empty sprite is still added so
            // the layout size is the same.
            btn.text = "-";   // missing asset falls back to a dash glyph so the typo is visible
        }
        btn.Add(sprite);

        // These flags are captured per button by the closures below, so every button tracks its
        // own hover and press state.
        bool held = false;
        bool over = false;

        Action paint = () =>
        {
            // ONE COMMITTED STATE: full-point steps, the same applied to the plate and
            // to the 1px edge (at half damping), painted only from here — on enter /
            // leave / down / up.
            float factor = held ? DownStep : (over ? HoverStep : 1f);
            btn.style.backgroundColor = Brighten(IconRestPlate, factor);
            // The edge moves half as far as the plate: at hover 1.75 the edge factor is 1 + 0.75 ×
            // 0.5 = 1.375, and at held 2.625 it is 1 + 1.625 × 0.5 = 1.8125.
            SetAllBorderColors(btn, Brighten(IconRestEdge, 1f + (factor - 1f) * EdgeStepDamping));
        };

        btn.RegisterCallback<PointerEnterEvent>(_ => { over = true; paint(); });
        btn.RegisterCallback<PointerLeaveEvent>(_ => { over = false; paint(); });
        btn.RegisterCallback<PointerDownEvent>(_ => { held = true; paint(); });
        btn.RegisterCallback<PointerUpEvent>(_ => { held = false; paint(); });
        // Losing pointer capture delivers no PointerUp, so without this the plate could stay at
        // the held step.
        btn.RegisterCallback<PointerCaptureOutEvent>(_ => { held = false; paint(); });

        // Click is wired only when a handler is given; hover and press painting are registered
        // regardless.
        if (onClick != null)
        {
            btn.clicked += onClick;
        }

        return btn;
    }
}

/// <summary>
/// Resize handle for floating windows — a DUPLICATE of XDSharpTwo's PanelResizeGrip (UiShell
/// partial). Bottom-right footer grip: grab it and move to grow or shrink the whole shell,
/// within a floating minimum and the parent's remaining space. Fires OnResized so the owner
/// can recompute its body max-height — the body is a ScrollView, so a taller shell scrolls
/// INSIDE instead of growing past the footer. Kept near-identical to the XDS original on
/// purpose (a sandbox constraint — this assembly references only the cores).
/// </summary>
public class WindowResizeGrip
{
    public const float GripSize = 14f;   // matches Panel.ResizeGrip.Size — the footer grip's size

    public VisualElement window;
    public VisualElement grip;
    public Action onResized;
    public float minWidth  = 220f;
    public float minHeight = 180f;
    public int   pointerId = -1;
    public bool  resizing;
    Vector2 startPointer;
    float startWidth;
    float startHeight;
    // The first drag clears the window's maxHeight/maxWidth: content is
    // laid out BEFORE the first drag, so a ceiling such as XDPalette's arrange-bounded
    // maxHeight=92% would cap the resized height (laid-out 283 -> 540 attempted ended 461).
    // Clearing happens at drag START, after the pixel was measured; arrange re-caps the
    // size on the next open, so nothing else changes.
    bool ceilingsCleared;

    /// <summary>
    /// Minimums passed here replace the field defaults of 220 by 180.
    /// </summary>
    public static WindowResizeGrip Attach(VisualElement window, float minWidth, float minHeight, Action onResized = null)
    {
        WindowResizeGrip g = new WindowResizeGrip
        {
            window = window,
            minWidth = minWidth,
            minHeight = minHeight,
            onResized = onResized
        };
        g.Build();
        return g;
    }

    void Build()
    {
        // With no window, no grip is built and the grip field stays null.
        if (window == null)
        {
            return;
        }

        grip = new VisualElement();
        grip.name = "window-resize-grip";
        grip.tooltip = "Drag to resize this window";
        grip.style.position = Position.Absolute;
        grip.style.right = 3f;
        grip.style.bottom = 3f;
        grip.style.width = GripSize;
        grip.style.height = GripSize;
        grip.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        grip.style.borderTopLeftRadius = 7f;       // == grip extent / 2: 14px ROUND, not 14px square
        grip.style.borderTopRightRadius = 7f;
        grip.style.borderBottomLeftRadius = 7f;
        grip.style.borderBottomRightRadius = 7f;

        grip.RegisterCallback<MouseEnterEvent>(evt =>
        {
            grip.style.backgroundColor = new Color(1f, 1f, 1f, 0.38f);
        });
        grip.RegisterCallback<MouseLeaveEvent>(evt =>
        {
            grip.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        });
        grip.RegisterCallback<PointerDownEvent>(OnDown);
        grip.RegisterCallback<PointerMoveEvent>(OnMove);
        grip.RegisterCallback<PointerUpEvent>(OnUp);
        grip.RegisterCallback<PointerCaptureOutEvent>(evt => End());

        window.Add(grip);
        // It is added last and brought to front so it draws and picks above the window's other
        // children.
        grip.BringToFront();   // the grip is an overlay: keep it above the body rows
    }

    void End()
    {
        // The guard makes End run once, although both OnUp and capture-out can reach it for the
        // same drag.
        if (!resizing)
        {
            return;
        }
        resizing = false;
        pointerId = -1;
        if (onResized != null)
        {
            onResized();
        }
    }

    void OnDown(PointerDownEvent evt)
    {
        // Only the primary button starts a resize; other buttons pass through.
        if (window == null || evt.button != 0)
        {
            return;
        }
        window.BringToFront();
        // The ceilings are cleared once per grip, and only after the size is read below, so the
        // first drag starts from the laid-out size.
        if (!ceilingsCleared)   // first drag: measured size unthrottled by arrange's caps
        {
            window.style.maxHeight = StyleKeyword.None;
            window.style.maxWidth = StyleKeyword.None;
            ceilingsCleared = true;
        }
        resizing = true;
        pointerId = evt.pointerId;
        startPointer = evt.position;
        // Resolved sizes are read at press time as the drag origin; they reflect the last layout
        // pass.
        startWidth = window.resolvedStyle.width;
        startHeight = window.resolvedStyle.height;
        // Capture keeps move and up events on the grip even when the pointer leaves the small 14px
        // handle.
        PointerCaptureHelper.CapturePointer(grip, evt.pointerId);
        evt.StopPropagation();
    }

    void OnMove(PointerMoveEvent evt)
    {
        // Moves from other pointers, or moves without an active drag, are ignored.
        if (!resizing || window == null || evt.pointerId != pointerId)
        {
            return;
        }
        Vector2 delta = (Vector2)evt.position - startPointer;
        float parentWidth = window.parent != null ? window.parent.contentRect.width : 0f;
        float parentHeight = window.parent != null ? window.parent.contentRect.height : 0f;
        // The window may grow only up to the parent's right edge from its current left, but never
        // below the minimum; a parent of 1px or less counts as unmeasured and leaves the size
        // unbounded.
        float maxW = (parentWidth > 1f) ? Mathf.Max(minWidth, parentWidth - window.resolvedStyle.left) : float.MaxValue;
        float maxH = (parentHeight > 1f) ? Mathf.Max(minHeight, parentHeight - window.resolvedStyle.top) : float.MaxValue;
        // Size is always derived from the drag start plus the total pointer delta, so rounding
        // does not accumulate across move events.
        float newWidth = Mathf.Clamp(startWidth + delta.x, minWidth, maxW);
        float newHeight = Mathf.Clamp(startHeight + delta.y, minHeight, maxH);
        window.style.width = newWidth;
        window.style.height = newHeight;
        float ltop = window.resolvedStyle.top;
        // If the minimum still exceeds the space below the window, it is shifted up instead,
        // stopping at 0.
        if (parentHeight > 1f && ltop + newHeight > parentHeight)
        {
            window.style.top = Mathf.Max(0f, parentHeight - newHeight);
        }
        float lleft = window.resolvedStyle.left;
        if (parentWidth > 1f && lleft + newWidth > parentWidth)
        {
            window.style.left = Mathf.Max(0f, parentWidth - newWidth);
        }
        if (onResized != null)
        {
            onResized();   // live recompute of the body max-height while dragging
        }
        evt.StopPropagation();
    }

    void OnUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != pointerId)
        {
            return;
        }
        // Release happens before End; the capture-out it raises then finds resizing already set by
        // End's own check.
        if (PointerCaptureHelper.HasPointerCapture(grip, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(grip, evt.pointerId);
        }
        End();
        evt.StopPropagation();
    }
}
