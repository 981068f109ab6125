/*
 * Draws a horizontal capsule slider in UI Toolkit: a rounded track, a left-anchored fill and a
 * round thumb at the fill's end. Build creates the elements and wires the pointer handlers, and it
 * must run before the other members do anything visible. Dragging turns the pointer x into a value
 * in SetFromPointer, while Redraw turns the stored value back into thumb and fill positions. Both
 * use the same 1-pixel border inset and half-thumb margins, so the thumb's centre follows the
 * pointer. Accent colours come from the theme controller through ApplyAccent.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Horizontal pill track: fill from left, thumb at fill edge; drag updates value and fires onChanged.</summary>
public class PillSlider
{
    /// <summary>
    /// Raised only by pointer drags, with the new clamped value; Build and SetValueWithoutNotify
    /// never invoke it.
    /// </summary>
    public System.Action<float> onChanged;

    static readonly Color TrackBg = new Color(15f / 255f, 18f / 255f, 23f / 255f, 1f);

    readonly UIThemeController theme;
    VisualElement root;
    VisualElement fill;
    VisualElement thumb;
    float min;
    float max;
    float value;
    bool dragging;

    /// <summary>
    /// With the default thickness of 24 this is 20, leaving 2 pixels on each side; it never drops
    /// below 4.
    /// </summary>
    public float ThumbDiameter => Mathf.Max(4f, thickness - 4f);
    /// <summary>
    /// Build reads this for the track height and corner radii, so set it before Build; later
    /// changes do not restyle elements that already exist.
    /// </summary>
    public float thickness = 24f;

    public PillSlider(UIThemeController themeController)
    {
        theme = themeController;
    }

    public VisualElement Root => root;

    public float Value => value;

    /// <summary>
    /// Each call creates a new element tree and replaces the stored fields, and start is clamped
    /// into [minValue, maxValue]. Thumb and fill stay unpositioned until Redraw runs after the
    /// first layout.
    /// </summary>
    public VisualElement Build(float minValue, float maxValue, float start)
    {
        min = minValue;
        max = maxValue;
        value = Mathf.Clamp(start, min, max);
        var capsuleRadius = thickness * 0.5f;

        root = new VisualElement
        {
            name = "pill-slider"
        };
        var trackStyle = root.style;
        trackStyle.height = thickness;
        trackStyle.backgroundColor = TrackBg;
        trackStyle.borderTopLeftRadius = capsuleRadius;
        trackStyle.borderTopRightRadius = capsuleRadius;
        trackStyle.borderBottomLeftRadius = capsuleRadius;
        trackStyle.borderBottomRightRadius = capsuleRadius;
        trackStyle.borderTopWidth = 1f;
        trackStyle.borderBottomWidth = 1f;
        trackStyle.borderLeftWidth = 1f;
        trackStyle.borderRightWidth = 1f;
        trackStyle.flexGrow = 1f;

        // The fill and thumb ignore picking, so every pointer event reaches the track root, which
        // handles the drag.
        fill = new VisualElement
        {
            pickingMode = PickingMode.Ignore
        };
        var fillStyle = fill.style;
        fillStyle.position = Position.Absolute;
        fillStyle.left = 0f;
        fillStyle.top = 0f;
        fillStyle.bottom = 0f;
        fillStyle.borderTopLeftRadius = capsuleRadius;
        fillStyle.borderBottomLeftRadius = capsuleRadius;
        fillStyle.borderTopRightRadius = capsuleRadius;
        fillStyle.borderBottomRightRadius = capsuleRadius;
        root.Add(fill);

        var thumbDiameter = ThumbDiameter;
        thumb = new VisualElement
        {
            pickingMode = PickingMode.Ignore
        };
        var thumbStyle = thumb.style;
        thumbStyle.position = Position.Absolute;
        thumbStyle.width = thumbDiameter;
        thumbStyle.height = thumbDiameter;
        thumbStyle.top = 1f;
        thumbStyle.borderTopLeftRadius = thumbDiameter * 0.5f;
        thumbStyle.borderTopRightRadius = thumbDiameter * 0.5f;
        thumbStyle.borderBottomLeftRadius = thumbDiameter * 0.5f;
        thumbStyle.borderBottomRightRadius = thumbDiameter * 0.5f;
        thumbStyle.backgroundColor = Color.white;
        root.Add(thumb);

        // Only the primary button starts a drag. Capturing the pointer keeps move and up events
        // coming here after the cursor leaves the track, and the value jumps to the press point at
        // once.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 0)
            {
                return;
            }

            dragging = true;
            root.CapturePointer(evt.pointerId);
            SetFromPointer(evt.position);
            evt.StopPropagation();
        });

        root.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!dragging || !root.HasPointerCapture(evt.pointerId))
            {
                return;
            }

            SetFromPointer(evt.position);
            evt.StopPropagation();
        });

        // A release of any button ends the drag, as long as this track holds the capture.
        root.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (!root.HasPointerCapture(evt.pointerId))
            {
                return;
            }

            dragging = false;
            root.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        });

        // The resolved width is NaN before layout, so positioning waits for this event and is
        // redone on every resize.
        root.RegisterCallback<GeometryChangedEvent>(evt => Redraw());

        ApplyAccent();
        return root;
    }

    /// <summary>
    /// Clamps into the current range and repositions without raising onChanged. Before Build, min
    /// and max are both zero, so the value becomes zero.
    /// </summary>
    public void SetValueWithoutNotify(float v)
    {
        value = Mathf.Clamp(v, min, max);
        Redraw();
    }

    public void ApplyAccent()
    {
        if (fill == null)
        {
            return;
        }

        // Uses a fixed orange when no theme controller was given. Nothing re-reads the theme on
        // its own, so call this again after the accent changes.
        var accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        fill.style.backgroundColor = accent;
        if (root != null)
        {
            root.style.borderTopColor = accent;
            root.style.borderBottomColor = accent;
            root.style.borderLeftColor = accent;
            root.style.borderRightColor = accent;
        }
    }

    /// <summary>
    /// Maps pointer x to the range, excluding the border and half the thumb at each end. Example:
    /// bounds 100..300 with a 20-pixel thumb give trackMin 111, trackMax 289 and width 178, so x =
    /// 200 gives t = 0.5, the midpoint.
    /// </summary>
    void SetFromPointer(Vector3 position)
    {
        if (root == null)
        {
            return;
        }

        var bounds = root.worldBound;
        var thumbDiameter = ThumbDiameter;
        var trackMin = bounds.xMin + 1f + thumbDiameter * 0.5f;
        var trackMax = bounds.xMax - 1f - thumbDiameter * 0.5f;
        var trackWidth = trackMax - trackMin;
        // Drags on a track too narrow to move along are ignored, which also avoids dividing by
        // nearly zero.
        if (trackWidth <= 1f)
        {
            return;
        }

        var t = Mathf.Clamp01((position.x - trackMin) / trackWidth);
        var newVal = Mathf.Lerp(min, max, t);
        // Skips the redraw and the notification when the value does not change, such as when
        // dragging past either end.
        if (Mathf.Approximately(newVal, value))
        {
            return;
        }

        value = newVal;
        Redraw();
        onChanged?.Invoke(value);
    }

    /// <summary>
    /// The inverse of SetFromPointer in local space. Example: width 200 with a 20-pixel thumb gives
    /// usable 178, so t = 0.5 puts the thumb at left 90 and the fill width at 100, which reaches
    /// the thumb's centre.
    /// </summary>
    void Redraw()
    {
        if (root == null || fill == null || thumb == null)
        {
            return;
        }

        var width = root.resolvedStyle.width;
        if (float.IsNaN(width) || width <= 1f)
        {
            return;
        }

        var thumbDiameter = ThumbDiameter;
        var usable = width - thumbDiameter - 2f;
        if (usable < 0f)
        {
            usable = 0f;
        }

        // A zero or inverted range pins the thumb to the left end.
        var t = max - min > 0.00001f ? Mathf.Clamp01((value - min) / (max - min)) : 0f;

        var thumbLeft = 1f + usable * t;
        thumb.style.left = thumbLeft;

        var fillWidth = thumbLeft + thumbDiameter * 0.5f;
        fill.style.width = fillWidth;
    }
}
