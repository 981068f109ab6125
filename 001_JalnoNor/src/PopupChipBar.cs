using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// A simple chip control that names the parameter it adjusts: a trigger
// chip ("Exposure  v") labels the control directly, with a small
// down-triangle the player can read as "this opens a slider". Tapping a
// chip opens a floating value slider below it; dragging the slider changes
// the value with instant visual feedback. The popup renders in the
// document root so it floats over panels and the canvas without shifting
// the layout, and it never changes the open panel - closing is by tapping
// the chip again, toggling another chip directly, or any tap elsewhere on
// screen (outside the popup, the chip bar, and other chips, so panel and
// dock clicks stay unaffected). Only the active chip
// is highlighted. The class is UI-agnostic: each chip owns its own
// get/set/format delegates, and the document is passed in.
public class PopupChipBar
{
    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);
    private static readonly Color DimText = new Color(0.62f, 0.66f, 0.70f, 1f);
    private static readonly Color TrackBg = new Color(0.05882353f, 0.07058824f, 0.09019608f, 1f);
    private static readonly Color ChipIdleBg = new Color(1f, 1f, 1f, 0.05f);
    private static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
    // The dimmed look for a grayed chip.
    private static readonly Color GrayedCol = new Color(0.5f, 0.5f, 0.5f, 1f);

    private class Chip
    {
        public string name; public float min; public float max;
        public Func<float> get; public Action<float> set;
        public Func<float, string> format;
        public bool enabled = true;
        public bool grayed;
        public float snapStep;
        public VisualElement root;
        public Label nameLabel;
        public Label valueLabel;
        public VisualElement triangle;
        public VisualElement valueBar;
    }
    // A trigger chip can show a name above a small down-triangle. `useValueBar`
    // turns the dedicated lower bar on and drops the triangle as the bottom
    // cue. `compactChip` builds the small value chip instead of the fixed-width row.
    public bool useValueBar = false;
    public bool compactChip;
    public float sliderLength = 190f;
    public float trackThickness = 24f;
    public float chipWidth = 118f;
    public float chipHeight = 30f;
    // Empty space left between a chip's right edge and its label - the gap that
    // used to be trailing blank space, now placed after the label.
    public float chipPaddingRight = 4f;
    public float valueBarHeight = 2f;
    public float valueBarInset = 4f;
    public float compactPaddingLeft = 7f;
    public float compactPaddingRight = 8f;

    private readonly List<Chip> chips = new List<Chip>();
    private readonly UIDocument uiDocument;
    private UIThemeController theme;

    private VisualElement popup;
    private VisualElement fill;
    private VisualElement thumb;
    private Chip openChip;
    private bool armedFromOpen;    // true once: waiting for the press that opened the popup to end
    private bool trackingActive;   // true once: dragging continuously
    private Vector2 armedOrigin;   // opener press start, to tell a tap from a drag
    private float dragOffsetX;     // thumb offset under the finger for relative drags
    private const float DragStartPixels = 3f;

    public PopupChipBar(UIDocument doc, UIThemeController themeController)
    {
        uiDocument = doc;
        theme = themeController;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
    }

    // A chip whose label is the parameter's name, itself the trigger: a name,
    // the value, then a down-triangle cue ("Exposure  20.0  v"). In compact
    // mode the row is a small chip with the name and value side by side.
    // 'get'/'set' read and write the chip's own value; 'format' maps a value
    // to the text shown on the chip. 'tooltip', when given, is shown while the
    // pointer rests on the chip. Newly built chips are tinted neutral until
    // they are themed or armed.
    public VisualElement BuildChip(string name, float min, float max,
        Func<float> get, Action<float> rawSet, Func<float, string> format, string tooltip = null)
    {
        var c = new Chip { name = name, min = min, max = max, get = get, format = format };
        // Wraps the caller's setter so that every write, from the slider or elsewhere through
        // c.set, also refreshes the chip's value text and its value bar.
        c.set = v =>
        {
            rawSet(v);
            if (c.valueLabel != null) c.valueLabel.text = format(v);
            UpdateValueBar(c);
        };

        var row = new VisualElement();
        c.root = row;
        var rs = row.style;
        rs.flexDirection = FlexDirection.Row;
        // Centre the name/value group vertically in the chip.
        rs.alignItems = Align.Center;
        rs.height = chipHeight;
        rs.marginLeft = 2f;
        rs.marginRight = 2f;
        if (compactChip)
        {
            // Keep the small value chip tight: the label, then the value.
            rs.justifyContent = Justify.FlexStart;
            rs.flexShrink = 0f;
            rs.paddingLeft = compactPaddingLeft;
            rs.paddingRight = compactPaddingRight;
        }
        else
        {
            // Name flush left, value and triangle at the right edge.
            rs.justifyContent = Justify.SpaceBetween;
            rs.width = chipWidth;
            rs.paddingLeft = 9f;
            rs.paddingRight = chipPaddingRight;
            // Clip children to the chip's rounded bounds.
            rs.overflow = Overflow.Hidden;
        }
        rs.borderTopLeftRadius = 6f; rs.borderTopRightRadius = 6f;
        rs.borderBottomLeftRadius = 6f; rs.borderBottomRightRadius = 6f;
        rs.borderTopWidth = 1f; rs.borderBottomWidth = 1f;
        rs.borderLeftWidth = 1f; rs.borderRightWidth = 1f;
        rs.borderTopColor = Clear; rs.borderBottomColor = Clear;
        rs.borderLeftColor = Clear; rs.borderRightColor = Clear;
        // Neutral look until the chip is themed.
        rs.backgroundColor = ChipIdleBg;
        if (!string.IsNullOrEmpty(tooltip)) row.tooltip = tooltip;

        c.nameLabel = new Label(name);
        c.nameLabel.pickingMode = PickingMode.Ignore;
        c.nameLabel.style.color = DimText;
        c.nameLabel.style.fontSize = 12;
        // Compact chips keep the card-adjust row's fixed siblings. Regular chips
        // give label, value and caret explicit territory: otherwise a focused
        // parameter row squeezes the value between its label and caret.
        if (!compactChip)
        {
            c.nameLabel.style.flexShrink = 1f;
            c.nameLabel.style.minWidth = 0f;
            c.nameLabel.style.overflow = Overflow.Hidden;
            c.nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            c.nameLabel.tooltip = name;
        }
        row.Add(c.nameLabel);

        // Reads the value once while building, to fill in the initial text; after that the text
        // changes only through c.set or RefreshValues.
        c.valueLabel = new Label(format(get()));
        c.valueLabel.pickingMode = PickingMode.Ignore;
        c.valueLabel.style.color = BarText;
        c.valueLabel.style.fontSize = 12;
        if (compactChip)
        {
            // Tight label-to-value gap.
            c.nameLabel.style.marginLeft = 0f;
            c.nameLabel.style.marginRight = 0f;
            c.valueLabel.style.marginRight = 0f;
            c.valueLabel.style.marginLeft = 3f;
            c.valueLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            row.Add(c.valueLabel);
            // In compact mode the value label is fixed at its widest formatted width, so the chip
            // does not resize as the value changes during a drag.
            PinValueWidth(c);
        }
        else
        {
            // Regular mode keeps the caret adjacent to the value. Wrap them as a
            // tiny right group and let the label own the remaining space.
            var accessories = new VisualElement();
            accessories.pickingMode = PickingMode.Ignore;
            accessories.style.flexDirection = FlexDirection.Row;
            accessories.style.alignItems = Align.Center;
            accessories.style.flexShrink = 0f;
            c.valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            accessories.Add(c.valueLabel);
            if (!useValueBar)
            {
                // The triangle is drawn only without the value bar; with useValueBar the bar takes
                // its place as the bottom cue.
                c.triangle = DownTriangle(8f, 16f, BarText, 6f);
                c.triangle.style.top = 5f;
                accessories.Add(c.triangle);
            }
            row.Add(accessories);
        }

        if (useValueBar)
        {
            var valueBar = new VisualElement();
            valueBar.pickingMode = PickingMode.Ignore;
            var vbs = valueBar.style;
            vbs.position = Position.Absolute;
            vbs.left = valueBarInset;
            vbs.right = valueBarInset;
            // Sits 1 px below the content box, over the bottom border line.
            vbs.bottom = -1f;
            vbs.height = valueBarHeight;
            vbs.flexDirection = FlexDirection.Row;

            c.valueBar = new VisualElement();
            c.valueBar.pickingMode = PickingMode.Ignore;
            var cbs = c.valueBar.style;
            cbs.height = valueBarHeight;
            // A minimum width keeps a visible rounded dot even at the range minimum, where the
            // width is 0%.
            cbs.minWidth = Mathf.Max(valueBarHeight, 2f);
            float restingRadius = valueBarHeight * 0.5f;
            cbs.borderTopLeftRadius = restingRadius;
            cbs.borderTopRightRadius = restingRadius;
            cbs.borderBottomLeftRadius = restingRadius;
            cbs.borderBottomRightRadius = restingRadius;
            valueBar.Add(c.valueBar);
            row.Add(valueBar);
            UpdateValueBar(c);
        }

        SetChipArmed(c, false);

        // No pointer capture on the chip: the slider popup slides under the
        // finger, so a capture would strand it on top after dragging away.
        // Drags are tracked on the popup instead; a tap toggles it.
        row.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Any button other than 0 returns without stopping propagation, so those presses still
            // reach the elements beneath.
            if (evt.button != 0) return;   // mouse: left tap toggles; right is reserved for panning
            // Disabled and grayed chips still consume the press, so the tap does not fall through
            // to what lies under the chip.
            if (!c.enabled) { evt.StopPropagation(); return; }   // ignored, no popup
            // Tapping the chip that is already open closes it and stops the event, so the same
            // press does not reopen the popup.
            if (openChip == c) { ClosePopup(); evt.StopPropagation(); return; }
            OpenPopup(c);
            if (popup != null)
            {
                // The press that opened the popup keeps going: the popup takes the capture and
                // waits in the armed state, so a later drag from the chip can move the slider.
                armedFromOpen = true;
                trackingActive = false;
                armedOrigin = evt.position;
                // Capture on the popup, not the chip: the chip (and its
                // node) can be rebuilt while the press is in flight (a
                // refresh during the press sequence), which would strand
                // a chip-level capture on unmounted geometry and leave the
                // popup unresponsive to taps.
                popup.CapturePointer(evt.pointerId);
            }
            evt.StopPropagation();
        });

        chips.Add(c);
        return row;
    }

    // Sets a chip's discrete value step (a source that already enumerates its
    // values, e.g. a named set). 0 = auto by range.
    public void SetChipSnapStep(VisualElement chipRoot, float step)
    {
        Chip c = Find(chipRoot);
        if (c == null) return;
        // A negative step is stored as 0, which means the automatic step from the range.
        c.snapStep = step > 0f ? step : 0f;
    }

    public void SetChipEnabled(VisualElement chipRoot, bool enabled)
    {
        Chip c = Find(chipRoot);
        if (c == null) return;
        c.enabled = enabled;
        c.root.style.opacity = enabled ? 1f : 0.4f;
        if (c.triangle != null)
            c.triangle.style.visibility = enabled ? Visibility.Visible : Visibility.Hidden;
        if (c.valueBar != null)
            c.valueBar.style.visibility = enabled ? Visibility.Visible : Visibility.Hidden;
        if (enabled)
        {
            // The open chip is not repainted here, so it stays highlighted.
            if (c != openChip) SetChipArmed(c, false);
        }
        else
        {
            c.root.style.borderTopColor = Clear; c.root.style.borderBottomColor = Clear;
            c.root.style.borderLeftColor = Clear; c.root.style.borderRightColor = Clear;
        }
        // Closes only after the chip has been repainted, so ClosePopup's un-arm then paints the
        // final resting colours.
        if (!enabled && openChip == c) ClosePopup();
    }

    // Gray a chip's label and value to the same tone while keeping it fully
    // opaque - dimming a whole chip is how disabled chips look; graying is
    // the distinct marker.
    public void SetChipGrayed(VisualElement chipRoot, bool grayed)
    {
        Chip c = Find(chipRoot);
        if (c == null) return;
        c.grayed = grayed;
        // A grayed chip takes no taps and opens no slider.
        c.enabled = !grayed;
        // Graying also clears enabled, so a grayed chip behaves like a disabled one for taps while
        // keeping full opacity.
        if (grayed && openChip == c) ClosePopup();   // no slider for a grayed value
        // The open chip keeps its armed look; other chips are repainted so the grayed palette
        // applies at once.
        if (c != openChip) SetChipArmed(c, false);
    }

    // Center a chip's content with the triangle offset from the value, and
    // an even inner padding on both sides.
    public void CenterChipContent(VisualElement chipRoot, float triangleGap, float edgePad)
    {
        Chip c = Find(chipRoot);
        if (c == null) return;
        c.root.style.justifyContent = Justify.Center;
        c.root.style.paddingLeft = edgePad;
        c.root.style.paddingRight = edgePad;
        if (c.triangle != null) c.triangle.style.marginLeft = triangleGap;
    }

    // Re-reads each chip's parameter and refreshes the on-chip values plus any open popup's thumb.
    public void RefreshValues()
    {
        foreach (Chip c in chips)
        {
            if (c.valueLabel != null)
                c.valueLabel.text = c.format(c.get());
            UpdateValueBar(c);
        }
        // Moves the open popup's thumb when the value changed elsewhere, without writing the
        // value.
        if (openChip != null) UpdateThumb(Norm(openChip, openChip.get()));
    }

    // Re-reads theme-derived colors for every chip and the popup (call on panel open).
    public void RefreshTheme()
    {
        foreach (Chip c in chips)
        {
            // Repaints all chips from the current theme; the open chip keeps its armed colours and
            // the popup is recoloured with it.
            if (c != openChip) SetChipArmed(c, false);
        }
        if (openChip != null)
        {
            SetChipArmed(openChip, true);
            ApplyPopupColors();
        }
    }

    // A small filled down-pointing triangle: the affordance that says the
    // chip is the label for an editable value - a cue rather than a
    // decorative caret. 'leftMargin' sets its gap from the value.
    private static VisualElement DownTriangle(float halfWidth, float height, Color color, float leftMargin)
    {
        var t = new VisualElement();
        t.pickingMode = PickingMode.Ignore;
        // A zero-size box with a coloured top border and clear side borders renders as a downward
        // triangle 2×halfWidth wide and height tall.
        t.style.width = 0f;
        t.style.height = 0f;
        t.style.marginLeft = leftMargin;
        t.style.borderLeftWidth = halfWidth;
        t.style.borderRightWidth = halfWidth;
        t.style.borderTopWidth = height;
        t.style.borderBottomWidth = 0f;
        t.style.borderLeftColor = Clear;
        t.style.borderRightColor = Clear;
        t.style.borderTopColor = color;
        t.style.borderBottomColor = Clear;
        return t;
    }

    // ---- popup ------------------------------------------------------------

    public void EnsurePopup()
    {
        if (popup != null) return;
        // Without a document root there is nowhere to float the popup, so callers must handle
        // popup staying null.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        float radius = trackThickness * 0.5f;

        popup = new VisualElement();
        popup.name = "chip-popup";
        var ps = popup.style;
        ps.position = Position.Absolute;
        ps.width = sliderLength;
        ps.height = trackThickness;
        ps.backgroundColor = TrackBg;
        ps.borderTopLeftRadius = radius; ps.borderTopRightRadius = radius;
        ps.borderBottomLeftRadius = radius; ps.borderBottomRightRadius = radius;
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        // Built hidden and attached to the document root once; after that it is only shown, hidden
        // and repositioned.
        ps.display = DisplayStyle.None;

        float d = ThumbDiameter();
        fill = new VisualElement();
        fill.pickingMode = PickingMode.Ignore;
        var fs = fill.style;
        fs.position = Position.Absolute;
        fs.left = 0f; fs.top = 0f; fs.bottom = 0f;
        fs.borderTopLeftRadius = radius; fs.borderBottomLeftRadius = radius;
        fs.borderTopRightRadius = radius; fs.borderBottomRightRadius = radius;
        popup.Add(fill);

        thumb = new VisualElement();
        thumb.pickingMode = PickingMode.Ignore;
        var ts = thumb.style;
        ts.position = Position.Absolute;
        ts.width = d; ts.height = d; ts.top = 1f;
        ts.borderTopLeftRadius = d * 0.5f; ts.borderTopRightRadius = d * 0.5f;
        ts.borderBottomLeftRadius = d * 0.5f; ts.borderBottomRightRadius = d * 0.5f;
        popup.Add(thumb);

        // Press on the slider sets the value under the finger (incl. first
        // half of a tap). Capture on the popup, not the chip: the chip
        // (and its node) can be rebuilt when the bar refreshes - e.g. an
        // enable-state sweep while the opening press is still in flight -
        // which would strand a chip-level capture on unmounted geometry and
        // leave the popup unresponsive to taps until the panel reopens.
        popup.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0) return;   // mouse: left only (right = pan)
            // Re-captures on every press on the track, so moves and the release keep arriving at
            // the popup even when the finger leaves it.
            popup.CapturePointer(evt.pointerId);
            armedFromOpen = false;
            trackingActive = true;
            dragOffsetX = 0f;
            SetFromPointer(evt.position);
            evt.StopPropagation();
        });
        // Drag: captured moves set the value; off the track the value snaps.
        popup.RegisterCallback<PointerMoveEvent>(evt =>
        {
            // Ignores moves without capture, so hovering over the popup does nothing.
            if (!popup.HasPointerCapture(evt.pointerId)) return;
            // After the opening press the finger is still down on the chip. Until it either
            // reaches the track or moves DragStartPixels (3 px, compared squared), moves are
            // swallowed, so a plain tap on the chip never changes the value.
            if (armedFromOpen && !trackingActive)
            {
                bool onTrack = popup.worldBound.Contains(evt.position);
                bool dragged = ((Vector2)evt.position - armedOrigin).sqrMagnitude >= DragStartPixels * DragStartPixels;
                // The drag starts relative to the current thumb, so the first movement does not
                // jump the value to the finger's position.
                if (onTrack || dragged) { trackingActive = true; BeginRelativeDrag(evt.position); }
                else { evt.StopPropagation(); return; }
            }
            if (trackingActive) SetFromPointer(evt.position);
            evt.StopPropagation();
        });
        popup.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (!popup.HasPointerCapture(evt.pointerId)) return;
            // Releasing the capture ends both the armed state and the tracking state; the popup
            // stays open for further taps.
            popup.ReleasePointer(evt.pointerId);
            armedFromOpen = false;
            trackingActive = false;
            evt.StopPropagation();
        });

        ApplyPopupColors();
        root.Add(popup);
    }

    private float ThumbDiameter()
    {
        // The thumb is a plain rounded dot slightly smaller than the track.
        return Mathf.Max(6f, trackThickness - 4f);
    }

    // Space the thumb's center travels (inset by its horizontal padding).
    private float UsableWidth() { return sliderLength - 2f; }

    private void ApplyPopupColors()
    {
        Color accent, border, fillCol, handle;
        GetThemeColors(out accent, out border, out fillCol, out handle);
        if (popup != null)
        {
            popup.style.backgroundColor = fillCol;
            popup.style.borderTopColor = border;
            popup.style.borderBottomColor = border;
            popup.style.borderLeftColor = border;
            popup.style.borderRightColor = border;
        }
        if (fill != null) fill.style.backgroundColor = accent;
        if (thumb != null) thumb.style.backgroundColor = handle;
    }

    private void OpenPopup(Chip c)
    {
        EnsurePopup();
        if (popup == null || c == null || c.root == null) return;
        // Only one chip is highlighted at a time, so the previously open chip is returned to its
        // resting look first.
        if (openChip != null) SetChipArmed(openChip, false);
        openChip = c;
        SetChipArmed(c, true);
        ApplyPopupColors();

        // Show the slider at the chip's current value: opening never
        // changes the value.
        popup.style.display = DisplayStyle.Flex;
        // The thumb is placed from the current value; opening only reads the value and never
        // writes it.
        UpdateThumb(Norm(c, c.get()));

        Rect chipBounds = c.root.worldBound;
        float canvasW = uiDocument.rootVisualElement.worldBound.width;
        // Centres the popup under the chip and keeps a 6 px margin from both canvas edges. The
        // inner Max keeps the upper bound from falling below the lower bound when the canvas is
        // narrower than the slider plus margins.
        float x = Mathf.Clamp(chipBounds.center.x - sliderLength * 0.5f,
                              6f, Mathf.Max(6f, canvasW - sliderLength - 6f));
        popup.style.left = x;
        popup.style.top = chipBounds.yMax + 5f;
    }

    public void ClosePopup()
    {
        if (openChip != null) SetChipArmed(openChip, false);
        openChip = null;
        armedFromOpen = false;
        trackingActive = false;
        dragOffsetX = 0f;
        if (popup != null) popup.style.display = DisplayStyle.None;
    }

    private void BeginRelativeDrag(Vector2 pos)
    {
        dragOffsetX = 0f;
        if (openChip == null || popup == null) return;
        Rect tr = popup.worldBound;
        // Uses the same span as UpdateThumb (UsableWidth minus the diameter, inside the 1 px
        // border), so the pointer-to-value mapping matches the drawn thumb.
        float d = ThumbDiameter();
        float travel = Mathf.Max(1f, UsableWidth() - d);
        float thumbCenterX = tr.xMin + 1f + d * 0.5f + Norm(openChip, openChip.get()) * travel;
        dragOffsetX = pos.x - thumbCenterX;
    }

    private void SetFromPointer(Vector2 pos)
    {
        if (openChip == null) return;
        Rect tr = popup.worldBound;
        float d = ThumbDiameter();
        float travel = Mathf.Max(1f, UsableWidth() - d);
        // dragOffsetX keeps the thumb's offset under the finger, so a drag that began away from
        // the thumb moves the value relative to where it started instead of jumping. A direct
        // press on the track sets the offset to 0 and takes the value under the finger.
        float t = Mathf.Clamp01((pos.x - dragOffsetX - tr.xMin - 1f - d * 0.5f) / travel);
        float value = Mathf.Lerp(openChip.min, openChip.max, t);

        // Snapping applies only while the pointer is outside the popup's bounds; on the track the
        // value follows the finger continuously. For example, range 0-50 snaps to steps of 5, so
        // 23.4 becomes 25.
        if (!tr.Contains(pos))
        {
            float step = SnapStep(openChip);
            if (step > 0f)
                value = Mathf.Clamp(Mathf.Round(value / step) * step, openChip.min, openChip.max);
        }

        openChip.set(value);
        UpdateThumb(Norm(openChip, value));
    }

    // The snap resolution for a chip. An explicit snapStep (a source
    // enumerating its own values) wins; otherwise a 0-1 range snaps to 0.1,
    // full and half turns to 15 degrees, percentages to 10, and other ranges
    // to a nice tenth of the range. The snapped value is clamped back into
    // the range so the exact ends stay reachable.
    private static float SnapStep(Chip c)
    {
        if (c.snapStep > 0f) return c.snapStep;
        float range = c.max - c.min;
        // The 1.0001 tolerance lets float ranges like 0.99999 still count as 0-1. Any range that
        // is not positive also lands here and returns 0.1.
        if (range <= 1.0001f) return 0.1f;                        // 0-1: 0.1 notches
        if (Mathf.Approximately(range, 360f)) return 15f;         // full turn: 15-degree notches
        if (Mathf.Approximately(range, 180f)) return 15f;         // half turn: 15-degree notches
        if (Mathf.Approximately(range, 100f)) return 10f;         // percent: 10% notches
        return NiceStep(range / 10f);                             // other ranges: a nice tenth
    }

    // The nearest "nice" increment (1 / 2 / 5 / 10 times a power of ten) to a
    // raw step, so a wide slider moves a readable amount per snapped step.
    private static float NiceStep(float raw)
    {
        if (raw <= 0f) return 1f;
        // Splits raw into mantissa and power of ten. For example, raw 7.3 gives a magnitude of 1
        // and n 7.3, which rounds to 5, so the step is 5. Raw 0.08 gives a magnitude of 0.01 and n
        // 8, which rounds to 10, so the step is 0.1.
        float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
        float n = raw / magnitude;
        float nice = n < 1.5f ? 1f : n < 3.5f ? 2f : n < 7.5f ? 5f : 10f;
        return nice * magnitude;
    }

    private void UpdateThumb(float t)
    {
        if (thumb == null || fill == null) return;
        float d = ThumbDiameter();
        // The thumb moves from left 0 up to usable width minus its diameter. For example, with
        // length 190 and thickness 24 the diameter is 20 and the travel is 168. The fill ends at
        // the thumb's centre.
        float travel = Mathf.Max(0f, UsableWidth() - d);
        thumb.style.left = t * travel;
        fill.style.width = t * travel + d * 0.5f;
    }

    // Normalised 0..1 position of a value within the chip's range.
    private float Norm(Chip c, float value)
    {
        // A range that is empty, inverted or NaN maps to 0 rather than dividing by zero or by a
        // negative span.
        if (!(c.max > c.min)) return 0f;
        return Mathf.Clamp01((value - c.min) / (c.max - c.min));
    }

    private void SetChipArmed(Chip c, bool armed)
    {
        if (c == null || c.root == null) return;
        Color accent, border, fillCol, handle;
        GetThemeColors(out accent, out border, out fillCol, out handle);
        // Keep the idle chip dark, but draw its border from the theme so
        // the interface shows its main color when no chip is active.
        Color restingBorder = border;
        Color bg, bd, name, value, tri;
        if (armed)
        {
            // Without a theme, armed text falls back to a near-black tone for contrast against the
            // accent background.
            Color armedText = theme != null ? theme.ContrastText(accent) : new Color(0.06f, 0.07f, 0.09f, 1f);
            bg = accent;
            bd = theme != null ? theme.ContrastEdge(accent) : border;
            name = armedText;
            value = armedText;
            tri = handle;
        }
        else if (c.grayed)
        {
            // Every grayed value surface shares this color. It is semantic UI,
            // not a theme accent.
            bg = TrackBg; bd = Clear; name = GrayedCol; value = GrayedCol; tri = GrayedCol;
        }
        else
        {
            bg = TrackBg; bd = restingBorder;
            name = accent;
            value = Color.white; tri = accent;
        }
        // Every state repaints all four borders and the triangle/value-bar tint, so a chip that
        // leaves the armed or grayed state never keeps colours from the previous one.
        c.root.style.backgroundColor = bg;
        c.root.style.borderTopColor = bd;
        c.root.style.borderBottomColor = bd;
        c.root.style.borderLeftColor = bd;
        c.root.style.borderRightColor = bd;
        if (c.nameLabel != null) c.nameLabel.style.color = name;
        if (c.valueLabel != null) c.valueLabel.style.color = value;
        if (c.triangle != null) c.triangle.style.borderTopColor = tri;
        if (c.valueBar != null) c.valueBar.style.backgroundColor = tri;
    }

    // The lower bar shows the value as a share of the chip's width, full
    // width at maximum. It is an indicator, not a scrubber: the popup
    // remains the single place to change the value.
    private void UpdateValueBar(Chip c)
    {
        if (c == null || c.valueBar == null) return;
        float t = Norm(c, c.get());
        c.valueBar.style.width = Length.Percent(t * 100f);
    }

    private void PinValueWidth(Chip c)
    {
        if (c == null || c.valueLabel == null) return;
        EventCallback<GeometryChangedEvent> cb = null;
        cb = evt =>
        {
            // Text can only be measured once the label has a panel and style; until then the width
            // is 0 and the callback stays registered for the next geometry change.
            float widest = WidestValueWidth(c);
            if (widest <= 0f) return;
            // Unregisters before setting the width, because setting it raises another
            // GeometryChangedEvent.
            c.valueLabel.UnregisterCallback(cb);
            // Rounds up and adds 1 px, so sub-pixel measurement does not make the widest value
            // wrap or get clipped.
            c.valueLabel.style.width = Mathf.Ceil(widest) + 1f;
        };
        c.valueLabel.RegisterCallback(cb);
    }

    private static float WidestValueWidth(Chip c)
    {
        const int samples = 64;
        float widest = 0f;
        // Takes 65 evenly spaced samples (0..64 inclusive), ends included. The format function may
        // produce wider text between samples, so the result is a sampled estimate.
        for (int i = 0; i <= samples; i++)
        {
            float t = i / (float)samples;
            float value = Mathf.Lerp(c.min, c.max, t);
            string text = c.format(value);
            float width = c.valueLabel.MeasureTextSize(
                text,
                0f, VisualElement.MeasureMode.Undefined,
                0f, VisualElement.MeasureMode.Undefined).x;
            if (width > widest) widest = width;
        }
        return widest;
    }

    // Derives the popup's colours from the app's UIThemeController
    // hue/sat/bri (border = 42%, fill = 26% of that brightness) so it
    // tracks the theme instead of hardcoding colours.
    private void GetThemeColors(out Color accent, out Color border, out Color fill, out Color handle)
    {
        // Looks up the theme lazily every time it is missing, so a controller created after
        // construction is still picked up. Until it exists, fixed fallback colours are used.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (theme != null)
        {
            float h = theme.hue;
            float s = theme.saturation;
            float b = theme.brightness;
            accent = theme.GetAccent();
            border = Color.HSVToRGB(h, s, Mathf.Clamp01(b * 0.42f));
            fill = Color.HSVToRGB(h, s, Mathf.Clamp01(b * 0.26f));
            // The handle is kept low in saturation (at most 0.30) and 0.20 brighter, so it stands
            // out against the accent fill.
            handle = Color.HSVToRGB(h, Mathf.Min(s, 0.30f), Mathf.Clamp01(b + 0.20f));
            return;
        }
        accent = new Color(0.30f, 0.85f, 0.45f, 1f);
        border = new Color(0.14f, 0.34f, 0.20f, 1f);
        fill = new Color(0.09f, 0.22f, 0.13f, 1f);
        handle = new Color(0.91f, 0.92f, 0.93f, 1f);
    }

    // ---- per-frame --------------------------------------------------------

    public void Tick(VisualElement barRoot)
    {
        if (openChip == null) return;
        // Closes only on a press that lands outside the popup, the given bar and every chip. A
        // press on a chip is left to that chip's own handler, which toggles or switches the popup
        // itself.
        if (PointerInput.WasPressedThisFrame() && !IsOverUI(PointerInput.Position(), barRoot))
            ClosePopup();
    }

    private bool IsOverUI(Vector2 screenPos, VisualElement barRoot)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // ScreenToPanel expects a top-left origin, while the pointer position is measured from the
        // bottom of the screen, so y is flipped with Screen.height before picking.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement picked = panel.Pick(panelPos);
        if (picked == null) return false;

        if (IsInside(picked, popup)) return true;
        if (barRoot != null && IsInside(picked, barRoot)) return true;
        foreach (Chip c in chips)
            if (IsInside(picked, c.root)) return true;
        return false;
    }

    private static bool IsInside(VisualElement node, VisualElement container)
    {
        if (container == null) return false;
        for (VisualElement e = node; e != null; e = e.parent)
            if (e == container) return true;
        return false;
    }

    private Chip Find(VisualElement chipRoot)
    {
        foreach (Chip c in chips) if (c.root == chipRoot) return c;
        return null;
    }
}
