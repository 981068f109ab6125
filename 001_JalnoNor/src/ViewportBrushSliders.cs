using UnityEngine;
using UnityEngine.UIElements;
using Slider = UnityEngine.UIElements.Slider;

/// <summary>
/// Mirrors brush size and opacity between the viewport sliders, the side-panel sliders,
/// DecalSettings, PaintEngine and saved preferences; the viewport size slider holds a 0..1 log
/// position while the side size slider holds the radius itself.
/// </summary>
public class ViewportBrushSliders : MonoBehaviour
{
    public UIDocument uiDocument;
    public PaintEngine paintEngine;
    public DecalSettings decalSettings;
    public UIThemeController theme;

    [Header("Chroma Style")]
    public float trackValueScale = 0.26f;
    public float borderValueScale = 0.42f;
    public float fillValueScale = 0.58f;
    public float handleSaturation = 0.30f;
    public float handleValueBoost = 0.20f;
    public Color trackBackgroundColor = new Color(0.05882353f, 0.07058824f, 0.09019608f, 1f);
    public float thumbHeight = 9f;

    [Header("Size Curve (mirrors DecalSettings brush size range)")]
    public float sizeCurveMinRadius = 0.001f;
    public float sizeCurveMaxRadius = 1f;

    bool wired;
    /// <summary>
    /// Starts at an impossible color so the first Update after wiring always differs from the theme
    /// accent and triggers ApplyColors.
    /// </summary>
    Color lastAccent = new Color(-1, -1, -1, -1);

    Slider vpSize, vpOpacity;
    Slider sideSize, sideOpacity;

    void Update()
    {
        // Wiring is retried every frame until the UI document and both viewport sliders exist,
        // because the visual tree may not be built yet on the first frames.
        if (!wired) { TryWire(); return; }
        // Recoloring only happens when the accent changes, so an unchanged theme costs one
        // comparison per frame.
        if (theme != null && theme.GetAccent() != lastAccent)
            ApplyColors();
    }

    public void TryWire()
    {
        if (wired) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;
        var root = uiDocument.rootVisualElement;
        if (root == null) return;

        vpSize    = root.Q<Slider>("vp-size-slider");
        vpOpacity = root.Q<Slider>("vp-opacity-slider");
        // Without both viewport sliders nothing is registered and wired stays false, so the next
        // Update tries again.
        if (vpSize == null || vpOpacity == null) return;

        sideSize    = root.Q<Slider>("size-slider");
        sideOpacity = root.Q<Slider>("opacity-slider");

        if (paintEngine  == null) paintEngine  = FindObjectOfType<PaintEngine>(true);
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>(true);
        if (theme        == null) theme        = FindObjectOfType<UIThemeController>(true);

        // DecalSettings wins over saved preferences; 0.15 and 1 are only used when neither has a
        // value.
        float startRadius  = decalSettings != null ? decalSettings.radius  : UserPreferences.GetBrushRadius(0.15f);
        float startOpacity = decalSettings != null ? decalSettings.opacity : UserPreferences.GetBrushOpacity(1f);
        startRadius  = Mathf.Clamp(startRadius,  sizeCurveMinRadius, sizeCurveMaxRadius);
        // Opacity is clamped to the slider's own range, so a stored value outside it cannot place
        // the knob off the track.
        startOpacity = Mathf.Clamp(startOpacity, vpOpacity.lowValue,  vpOpacity.highValue);

        // Seeding without notify keeps the change callbacks, not yet registered, from firing;
        // PushSeededValues then applies the values once.
        vpSize.SetValueWithoutNotify(SizeRadiusToPos(startRadius));
        vpOpacity.SetValueWithoutNotify(startOpacity);
        RegisterFillRefresh(vpSize);
        RegisterFillRefresh(vpOpacity);

        // The bool marks the source, so each handler updates only the other slider and no callback
        // loop forms.
        vpSize.RegisterValueChangedCallback(evt => OnSizeChanged(evt.newValue, true));
        vpOpacity.RegisterValueChangedCallback(evt => OnOpacityChanged(evt.newValue, true));
        WireSmoothDrag(vpSize,    true);
        WireSmoothDrag(vpOpacity, false);

        if (sideSize != null)    sideSize.RegisterValueChangedCallback(evt => OnSizeChanged(evt.newValue, false));
        if (sideOpacity != null) sideOpacity.RegisterValueChangedCallback(evt => OnOpacityChanged(evt.newValue, false));

        // Set before the seed push so SyncFromBrush and later calls see a wired component.
        wired = true;

        // Re-acquire decal settings and paint engine in case they were not
        // available when the references were first looked up.
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>(true);
        if (paintEngine   == null) paintEngine   = FindObjectOfType<PaintEngine>(true);

        // Seed the paint pipeline now that wiring is complete. The sliders were
        // set without notify above, so without this push the brush would keep its
        // default size/opacity until the user moves a slider. Reading from the
        // fields keeps decal/paintEngine/prefs consistent with what the UI shows.
        PushSeededValues(SizePosToRadius(vpSize.value), vpOpacity.value);

        ApplyColors();
        UpdateFill(vpSize);
        UpdateFill(vpOpacity);
    }

    /// <summary>Reconcile decal/paintEngine/prefs with the current slider values
    /// after a deferred re-wire so the brush matches what the UI is displaying.</summary>
    public void PushSeededValues(float radius, float opacity)
    {
        // Clamping again here covers callers that pass values straight in rather than from the
        // sliders.
        radius    = Mathf.Clamp(radius,    sizeCurveMinRadius, sizeCurveMaxRadius);
        opacity   = Mathf.Clamp01(opacity);
        if (decalSettings != null)
        {
            decalSettings.radius  = radius;
            decalSettings.opacity = opacity;
        }
        if (paintEngine != null)
        {
            paintEngine.SetBrushSize(radius);
            paintEngine.SetBrushOpacity(opacity);
        }
        UserPreferences.SaveBrushRadius(radius);
        UserPreferences.SaveBrushOpacity(opacity);
        // The side panel gets the radius, not the log position, because its slider works in radius
        // units.
        SetWithoutNotify(sideSize,    radius);
        SetWithoutNotify(sideOpacity, opacity);
    }

    public void SyncFromBrush()
    {
        // Does nothing before wiring or without DecalSettings, since there is no brush state to
        // read.
        if (!wired || decalSettings == null) return;
        SetWithoutNotify(vpSize,    SizeRadiusToPos(decalSettings.radius));
        SetWithoutNotify(vpOpacity, decalSettings.opacity);
        SetWithoutNotify(sideSize,    decalSettings.radius);
        SetWithoutNotify(sideOpacity, decalSettings.opacity);
        UpdateFill(vpSize);
        UpdateFill(vpOpacity);
    }

    void OnSizeChanged(float raw, bool fromViewport)
    {
        // Only the viewport slider is in log-position space; the side slider value is already a
        // radius.
        float radius = fromViewport ? SizePosToRadius(raw) : raw;
        radius = Mathf.Clamp(radius, sizeCurveMinRadius, sizeCurveMaxRadius);
        if (decalSettings != null)
            decalSettings.radius = radius;
        if (paintEngine != null)
            paintEngine.SetBrushSize(radius);
        UserPreferences.SaveBrushRadius(radius);

        if (fromViewport)
            SetWithoutNotify(sideSize, radius);
        else
            SetWithoutNotify(vpSize, SizeRadiusToPos(radius));
        // The fill always follows the viewport slider, whichever slider moved.
        UpdateFill(vpSize);
    }

    // The slider is logarithmic along the radius axis:
    //   pos = 0 → radius = sizeCurveMinRadius
    //   pos = 1 → radius = sizeCurveMaxRadius
    //   pos = 0.5 (middle notch) → radius = sqrt(min * max) (geometric midpoint)
    // This curve only governs the Viewport slider's drag response.
    float SizePosToRadius(float t)
    {
        // The 1e-5 floors keep min above zero and max above min, so the Pow and Log ratios never
        // divide by zero or take log of zero. With min 0.001 and max 1, t = 0.5 gives 0.001 ×
        // 1000^0.5 ≈ 0.0316.
        float min = Mathf.Max(1e-5f, sizeCurveMinRadius);
        float max = Mathf.Max(min + 1e-5f, sizeCurveMaxRadius);
        t = Mathf.Clamp01(t);
        return min * Mathf.Pow(max / min, t);
    }

    /// <summary>
    /// Inverse of SizePosToRadius; with min 0.001 and max 1, radius 0.1 gives log(100)/log(1000) ≈
    /// 0.667.
    /// </summary>
    float SizeRadiusToPos(float radius)
    {
        float min = Mathf.Max(1e-5f, sizeCurveMinRadius);
        float max = Mathf.Max(min + 1e-5f, sizeCurveMaxRadius);
        radius = Mathf.Clamp(radius, min, max);
        return Mathf.Clamp01(Mathf.Log(radius / min) / Mathf.Log(max / min));
    }

    void OnOpacityChanged(float v, bool fromViewport)
    {
        // Opacity is not clamped here and relies on the sending slider's range.
        if (decalSettings != null)
            decalSettings.opacity = v;
        if (paintEngine != null)
            paintEngine.SetBrushOpacity(v);
        UserPreferences.SaveBrushOpacity(v);

        if (fromViewport)
            SetWithoutNotify(sideOpacity, v);
        else
            SetWithoutNotify(vpOpacity, v);
        UpdateFill(vpOpacity);
    }

    static void SetWithoutNotify(Slider slider, float v)
    {
        if (slider != null)
            slider.SetValueWithoutNotify(v);
    }

    // Delta is added in slider position space rather than radius world space
    // so equal steps feel like equal increments on the displayed slider.
    public void AdjustSizeByPosition(float deltaPosition)
    {
        // A no-op until TryWire has found the viewport slider.
        if (vpSize == null) return;
        float pos = Mathf.Clamp(vpSize.value + deltaPosition, vpSize.lowValue, vpSize.highValue);
        // Assigning .value notifies, so OnSizeChanged applies the brush and syncs the side slider;
        // skipping near-equal values avoids redundant saves.
        if (!Mathf.Approximately(pos, vpSize.value))
            vpSize.value = pos;
    }

    // Scales the brush radius by a multiplicative factor (e.g. ×1.1) in radius
    // space rather than slider-position space, so each step changes the size
    // by the same ratio regardless of where the log curve places the slider.
    public void ScaleBrushSize(float factor)
    {
        // Falls back to the slider position, then to 0.15, when there is no DecalSettings.
        float currentRadius = decalSettings != null
            ? decalSettings.radius
            : (vpSize != null ? SizePosToRadius(vpSize.value) : 0.15f);
        float newRadius = Mathf.Clamp(currentRadius * factor, sizeCurveMinRadius, sizeCurveMaxRadius);
        // At the clamp limits the factor has no effect and nothing is written.
        if (Mathf.Approximately(newRadius, currentRadius)) return;

        if (vpSize != null)
        {
            // Routing through the slider fires its callback, so one path updates brush, prefs and
            // both sliders; without the slider the handler is called directly with a radius.
            vpSize.value = SizeRadiusToPos(newRadius);
        }
        else
        {
            OnSizeChanged(newRadius, false);
        }
    }

    public void AdjustOpacity(float delta)
    {
        if (vpOpacity == null) return;
        float v = Mathf.Clamp(vpOpacity.value + delta, vpOpacity.lowValue, vpOpacity.highValue);
        if (!Mathf.Approximately(v, vpOpacity.value))
            vpOpacity.value = v;
    }

    // ------------------------------------------------------------------
    // Smooth dragging — pointer events are intercepted in the TrickleDown
    // phase (before the slider's own handlers) and the value is taken
    // directly from the pointer's world position over the slider track.
    // ------------------------------------------------------------------
    void WireSmoothDrag(Slider slider, bool isSize)
    {
        if (slider == null) return;

        slider.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the left button starts a drag, so other buttons fall through to the default
            // handlers.
            if (evt.button != (int)UnityEngine.UIElements.MouseButton.LeftMouse) return;
            // Capture keeps move and up events coming to this slider after the pointer leaves its
            // bounds.
            UnityEngine.UIElements.PointerCaptureHelper.CapturePointer(slider, evt.pointerId);
            SetSliderFromPointer(slider, evt.position);
            // Stopping propagation in trickle-down keeps the built-in slider drag from also moving
            // the value.
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);

        slider.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture(slider, evt.pointerId))
                return;
            SetSliderFromPointer(slider, evt.position);
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);

        slider.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (!UnityEngine.UIElements.PointerCaptureHelper.HasPointerCapture(slider, evt.pointerId))
                return;
            UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer(slider, evt.pointerId);
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);
    }

    void SetSliderFromPointer(Slider slider, Vector2 worldPos)
    {
        // Use the inner track (the .unity-base-slider__tracker element) when
        // present; otherwise fall back to the whole slider's bounds.
        var track = slider.Q(className: "unity-base-slider__tracker");
        Rect bound = track != null ? track.worldBound : slider.worldBound;
        // A collapsed track would make the division below blow up, so the pointer is ignored until
        // layout has a height.
        if (bound.height <= 0.001f) return;

        // UI Toolkit slider direction:
        //   highValue → TOP, lowValue → BOTTOM. Y is inverted in worldBound.
        float normalizedY = 1f - Mathf.Clamp01((worldPos.y - bound.yMin) / bound.height);
        float newValue = Mathf.Lerp(slider.lowValue, slider.highValue, normalizedY);

        if (!Mathf.Approximately(newValue, slider.value))
            slider.value = newValue;
    }

    // ------------------------------------------------------------------
    // Theme-colored rendering — dark track background, accent-derived
    // border, fill and handle colors, and an accent-tinted icon.
    // ------------------------------------------------------------------
    public void ApplyColors()
    {
        if (theme == null) return;
        float h = theme.hue, s = theme.saturation, v = theme.brightness;
        lastAccent = theme.GetAccent();

        var trackColor   = trackBackgroundColor;
        var borderColor  = Color.HSVToRGB(h, s, Mathf.Clamp01(v * borderValueScale));
        var fillColor    = Color.HSVToRGB(h, s, Mathf.Clamp01(v * trackValueScale));
        // The handle is kept pale by capping saturation and lifting brightness, so it stands out
        // against the darker fill.
        var handleColor  = Color.HSVToRGB(h, Mathf.Min(s, handleSaturation), Mathf.Clamp01(v + handleValueBoost));
        var accentIcon   = lastAccent;

        ApplyColorsTo(vpSize,    trackColor, borderColor, fillColor, handleColor, accentIcon);
        ApplyColorsTo(vpOpacity, trackColor, borderColor, fillColor, handleColor, accentIcon);
    }

    void ApplyColorsTo(Slider slider, Color track, Color border, Color fill, Color handle, Color icon)
    {
        if (slider == null) return;
        // Colors go on the slider's parent, which is expected to hold the fill and icon elements.
        var labelContainer = slider.parent;
        if (labelContainer == null) return;
        labelContainer.style.backgroundColor = track;

        if (theme != null)
            theme.SetBorderColor(labelContainer, border);

        var fillEl = labelContainer.Q(className: "vp-brush-fill");
        if (fillEl != null) fillEl.style.backgroundColor = fill;

        // Tint the icon with the accent color.
        var iconEl = labelContainer.Q(className: "vp-brush-icon");
        if (iconEl != null) iconEl.style.unityBackgroundImageTintColor = icon;

        // Handle color on the dragger knob.
        var dragger = slider.Q(className: "unity-base-slider__dragger");
        if (dragger != null) dragger.style.backgroundColor = handle;
    }

    void RegisterFillRefresh(Slider slider)
    {
        if (slider == null) return;
        // Track height is only known after layout, so the fill is recomputed whenever geometry
        // changes.
        slider.RegisterCallback<GeometryChangedEvent>(_ => UpdateFill(slider));
    }

    void UpdateFill(Slider slider)
    {
        if (slider == null) return;
        var labelContainer = slider.parent;
        if (labelContainer == null) return;
        var fillEl = labelContainer.Q(className: "vp-brush-fill");
        if (fillEl == null) return;

        float low = slider.lowValue;
        float high = slider.highValue;
        float t = high > low ? Mathf.Clamp01((slider.value - low) / (high - low)) : 0f;

        // UI Toolkit slider direction for vertical: highValue → TOP, lowValue → BOTTOM.
        // The dragger knob (height = thumbHeight) stops `thumbHeight/2` short of each end,
        // so the range it can occupy is [thumbHeight/2, trackHeight - thumbHeight/2].
        // Matching that formula here keeps the fill flush with the knob.
        var track = slider.Q(className: "unity-base-slider__tracker");
        float trackHeight = track != null ? track.resolvedStyle.height : 0f;
        // Before layout the height is NaN or too small for the knob, so a plain percentage is used
        // instead.
        if (float.IsNaN(trackHeight) || trackHeight <= thumbHeight)
        {
            fillEl.style.height = Length.Percent(t * 100f);
        }
        else
        {
            // Example: thumbHeight 9, track 109, t 0.5 gives 4.5 + 0.5 × 100 = 54.5 px, the knob's
            // center.
            float fillHeight = thumbHeight * 0.5f + t * (trackHeight - thumbHeight);
            fillEl.style.height = Mathf.Clamp(fillHeight, 0f, trackHeight);
        }
    }
}
