using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The window title bar and its close button — the canon values.
/// Dark header (#0d0e11, 28px) with the title in Cascadia Mono medium 12px #e6e9ef on the
/// left, the close button — a bare X in #c2c7d0, rising to #ff6b78 on hover, on no plate
/// — on the right. This is the first canon building block.
/// Render colours are straight UI values (NOT cursor-pipeline secondaries).
/// </summary>
public static class WindowTitleBar
{
    public static readonly Color TitleText = new Color(0.902f, 0.914f, 0.937f, 1f); // #e6e9ef
    public static readonly Color CloseRest = new Color(0.761f, 0.780f, 0.816f, 1f); // #c2c7d0
    public static readonly Color CloseHover = new Color(1f, 0.420f, 0.471f, 1f);    // #ff6b78
    public static readonly Color HeaderBackground = new Color(0.051f, 0.055f, 0.067f, 1f); // #0d0e11
    public static readonly Color WindowBackground = new Color(0.059f, 0.071f, 0.09f, 1f);  // #0f1217

    public const float CloseHoverPlateAlpha = 0.16f; // hover plate = close colour at 16%
    public const float CloseSize = 22f;              // size 22
    public const float CloseRadius = 6f;             // border radius 6 — only visible on hover
    public const float CloseFontSize = 12f;          // "X" at 12, centred
    public const float CloseInset = 3f;              // 3px from right and top
    public const float CloseMarginRight = 2f;        // 2px between the button and the header edge
    public const float TitleMarginLeft = 6f;         // title left padding
    public const float TitleFontSize = 12f;          // 12px medium (weight approximated)
    public const float HeaderHeight = 28f;           // height 28
    public const float HeaderCornerRadius = 9f;      // top corners 9, Bottom corners 0

    /// <summary>The canon close button: bare 'X', rising from glass to pink-red on hover.
    /// No idle plate — the hover plate is the close colour at 16%.</summary>
    public static Button CreateCloseButton(Action onClick, string tooltip)
    {
        // The Button(Action) constructor wires the click; a null handler yields a button with no
        // click action.
        Button btn = onClick != null ? new Button(onClick) : new Button();
        btn.name = "window-close-btn";
        btn.text = "X";
        // A null or empty tooltip falls back to "Close".
        btn.tooltip = string.IsNullOrEmpty(tooltip) ? "Close" : tooltip;
        btn.style.width = CloseSize;
        btn.style.height = CloseSize;
        // minWidth and a zero flexShrink stop a crowded header from squeezing the button below
        // 22px.
        btn.style.minWidth = CloseSize;
        btn.style.flexShrink = 0f;
        btn.style.paddingLeft = 0f;
        btn.style.paddingRight = 0f;
        btn.style.paddingTop = 0f;
        btn.style.paddingBottom = 0f;
        btn.style.marginLeft = CloseInset;
        btn.style.marginRight = CloseMarginRight;
        btn.style.marginTop = 0f;
        btn.style.marginBottom = 0f;
        btn.style.fontSize = CloseFontSize;
        btn.style.unityFontStyleAndWeight = FontStyle.Normal;
        btn.style.unityTextAlign = TextAnchor.MiddleCenter;   // centred
        btn.style.borderTopWidth = 0f;
        btn.style.borderRightWidth = 0f;
        btn.style.borderBottomWidth = 0f;
        btn.style.borderLeftWidth = 0f;
        btn.style.borderTopLeftRadius = CloseRadius;
        btn.style.borderTopRightRadius = CloseRadius;
        btn.style.borderBottomLeftRadius = CloseRadius;
        btn.style.borderBottomRightRadius = CloseRadius;
        SetRest(btn);
        btn.RegisterCallback<MouseEnterEvent>(_ => SetHover(btn));
        btn.RegisterCallback<MouseLeaveEvent>(_ => SetRest(btn));
        // Capture loss resets the colours, since a press that ends off the button may not deliver
        // a matching mouse leave.
        btn.RegisterCallback<PointerCaptureOutEvent>(_ => SetRest(btn));
        return btn;
    }

    public static void SetRest(Button btn)
    {
        // Null buttons are ignored so callers can restyle without checks.
        if (btn == null)
        {
            return;
        }
        btn.style.color = CloseRest;
        btn.style.backgroundColor = Color.clear;   // no plate at rest
    }

    public static void SetHover(Button btn)
    {
        if (btn == null)
        {
            return;
        }
        btn.style.color = CloseHover;
        // The hover plate is the hover colour at 16% alpha; at rest the background is fully clear.
        btn.style.backgroundColor = new Color(CloseHover.r, CloseHover.g, CloseHover.b, CloseHoverPlateAlpha);
    }

    /// <summary>The canon window title: Cascadia Mono per the spec — approximated by
    /// the ENGINE DEFAULT font (no-runtime-font rule + EXE-hang fix).
    /// Medium weight is approximated with bold.</summary>
    public static void StyleTitle(Label title)
    {
        if (title == null)
        {
            return;
        }
        // Ignoring picks lets presses on the title reach the element underneath.
        title.pickingMode = PickingMode.Ignore;   // drag grip under the label still works
        title.style.color = TitleText;
        title.style.fontSize = TitleFontSize;
        // Bold stands in for medium weight.
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        // The title takes all free row space, which pushes following siblings such as the close
        // button to the right end.
        title.style.flexGrow = 1f;
        title.style.marginLeft = TitleMarginLeft;
        title.style.marginRight = 0f;
        title.style.marginTop = 0f;
        title.style.marginBottom = 0f;
    }

    public static Label CreateTitle(string text)
    {
        Label title = new Label(text);
        StyleTitle(title);
        return title;
    }

    /// <summary>The canon header surface: a small ELEVATED bar inside the window, not a
    /// window-coloured strip (height 28, background #0d0e11, top corners
    /// 9). The title rides the bar's vertical centre, and the close button's height
    /// centres in it.</summary>
    public static void StyleHeader(VisualElement header)
    {
        if (header == null)
        {
            return;
        }
        // Height, minHeight and maxHeight are all pinned, and shrink is off, so the header stays
        // exactly 28px in any column layout.
        header.style.height = HeaderHeight;
        header.style.minHeight = HeaderHeight;
        header.style.maxHeight = HeaderHeight;
        header.style.flexShrink = 0f;
        header.style.flexDirection = FlexDirection.Row;
        // Centring on the cross axis vertically centres both the title and the 22px close button
        // in the 28px bar.
        header.style.alignItems = Align.Center;
        header.style.backgroundColor = HeaderBackground;   // #0d0e11 over the near-black window
        header.style.paddingLeft = 0f;
        header.style.paddingRight = 0f;
        header.style.paddingTop = 0f;
        header.style.paddingBottom = 0f;
        header.style.borderTopLeftRadius = HeaderCornerRadius;
        // Only the top corners are rounded; the bottom edge stays square where it meets the body.
        header.style.borderTopRightRadius = HeaderCornerRadius;
    }

    /// <summary>The header styled FULL-BLEED back to a parent window shell whose
    /// own padding is <paramref name="sidePadding"/> at the sides and
    /// <paramref name="topPadding"/> at the top: negative margins pull the surface flush
    /// to the shell's side and top edges, and the #0F1217 shell peeks through only at the
    /// 9px top corners — which is what reads as the canon header "sitting on" #0F1217 at
    /// the corners. A small <paramref name="gapBelow"/> opens space before the body.</summary>
    public static void StyleHeaderFullBleed(VisualElement header, float sidePadding, float topPadding, float gapBelow)
    {
        if (header == null)
        {
            return;
        }
        // Base styling runs first; the margins set after it are not reset by it.
        StyleHeader(header);
        // The margins are the negated shell padding, so passing the shell's real padding makes the
        // header reach its edges; for example, padding 10 gives a margin of -10.
        header.style.marginLeft = -sidePadding;   // negative margins pull the surface flush
        header.style.marginRight = -sidePadding;
        header.style.marginTop = -topPadding;     // ...and to the shell TOP, so the #0F1217
                                                  // peek sits only BEHIND the 9px top corners
        header.style.marginBottom = gapBelow;
    }
}
