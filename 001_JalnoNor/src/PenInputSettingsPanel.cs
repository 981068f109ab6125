/*
 * Restores pen preferences from UserPreferences into the global PointerInput settings, the paint
 * library's pressure setting, the decal bridge and the decal brush. It then binds on/off segmented
 * controls and sliders so later edits go through the Set methods. Each slider setter clamps its
 * value, writes the live target, persists it and moves its slider without re-raising the callback.
 * RefreshCurveLabels then redraws every readout from the live targets. Before Initialize runs, the
 * setters still apply and save values but touch no UI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Utils;

/// <summary>
/// Settings panel toggles for pen support.
///  - Pressure: pushes to XDPaint's SingletonScriptableObject<Settings>.PressureEnabled.
///  - Ignore pen: flips the global PointerInput.usePen flag.
///  - Pressure curve, smoothing, threshold, drag dead zone, debug log and stylus reticle.
/// </summary>
public class PenInputSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;
    public DecalBridge bridge;
    public DecalBrushController decalBrush;

    private SegmentedControl seg;
    private SegmentedControl deviceSeg;

    // Pressure-curve controls.
    private SegmentedControl debugSeg, stylusReticleSeg;
    private Slider fullAtSlider, gammaSlider, minSizeSlider, smoothSlider, thresholdSlider, deadZoneSlider;
    private Label fullAtValue, gammaValue, minSizeValue, smoothValue, thresholdValue, deadZoneValue;

    private bool pressureOn;
    private bool ignorePen;
    private bool pressureDebugOn;
    private bool stylusReticleOn;

    public void Initialize(UIDocument doc)
    {
        var root = doc.rootVisualElement;

        // The true argument includes inactive objects, so a disabled theme controller is still
        // found; a null theme is passed on to each SegmentedControl as is.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Restore persisted pen-pressure preference (default: ON).
        pressureOn = UserPreferences.GetPenPressure(true);
        // Apply also saves the value, so restoring at startup writes the stored preference back.
        Apply(pressureOn);

        // The stored preference records whether the pen is used, so it is inverted here: a stored
        // true gives ignorePen false and the device control starts on Off.
        ignorePen = !UserPreferences.GetPenDevice(true);
        ApplyDevice(ignorePen);

        var segSlot = root.Q("pen-pressure-seg");
        if (segSlot != null)
        {
            seg = new SegmentedControl(theme);
            // The control reports the selected option's value; only "on" enables pressure, and any
            // other string turns it off.
            seg.onChange = v => Set(v == "on");
            segSlot.Add(seg.Build(OnOffOptions(), pressureOn ? "on" : "off"));
        }

        var deviceSlot = root.Q("pen-device-seg");
        if (deviceSlot != null)
        {
            deviceSeg = new SegmentedControl(theme);
            // Here "on" means ignore the pen, the opposite sense of the saved device preference.
            deviceSeg.onChange = v => SetIgnorePen(v == "on");
            deviceSlot.Add(deviceSeg.Build(OnOffOptions(), ignorePen ? "on" : "off"));
        }

        // Pressure curve tuning. Debug toggle first.
        pressureDebugOn = UserPreferences.GetPenPressureDebug(false);
        ApplyPressureDebug(pressureDebugOn);
        var debugSlot = root.Q("pen-debug-seg");
        if (debugSlot != null)
        {
            debugSeg = new SegmentedControl(theme);
            debugSeg.onChange = v => SetPressureDebug(v == "on");
            debugSlot.Add(debugSeg.Build(OnOffOptions(), pressureDebugOn ? "on" : "off"));
        }

        // Stored values are clamped to the same ranges the setters use, so an out-of-range
        // preference cannot reach PointerInput; a stored full-at of 0.01 becomes 0.05.
        PointerInput.pressureFullAt = Mathf.Clamp(UserPreferences.GetPenFullAt(1f), 0.05f, 1f);
        PointerInput.pressureGamma = Mathf.Clamp(UserPreferences.GetPenGamma(1f), 0.25f, 4f);
        fullAtSlider = root.Q<Slider>("pen-fullat-slider");
        fullAtValue = root.Q<Label>("pen-fullat-value");
        if (fullAtSlider != null)
        {
            fullAtSlider.RegisterValueChangedCallback(evt => SetFullAt(evt.newValue));
            // The knob is set after the callback is registered but without firing it, so startup
            // does not save the value again.
            fullAtSlider.SetValueWithoutNotify(PointerInput.pressureFullAt);
        }
        gammaSlider = root.Q<Slider>("pen-gamma-slider");
        gammaValue = root.Q<Label>("pen-gamma-value");
        if (gammaSlider != null)
        {
            gammaSlider.RegisterValueChangedCallback(evt => SetGamma(evt.newValue));
            gammaSlider.SetValueWithoutNotify(PointerInput.pressureGamma);
        }
        // The bridge's current factor is the default when nothing is stored; with no bridge the
        // default is 0.03 and the clamped value only positions the slider.
        float initialMinSize = Mathf.Clamp(UserPreferences.GetPenMinSize(bridge != null ? bridge.pressureMinSizeFactor : 0.03f), 0f, 0.5f);
        if (bridge != null) bridge.pressureMinSizeFactor = initialMinSize;
        minSizeSlider = root.Q<Slider>("pen-minsize-slider");
        minSizeValue = root.Q<Label>("pen-minsize-value");
        if (minSizeSlider != null)
        {
            minSizeSlider.RegisterValueChangedCallback(evt => SetMinSize(evt.newValue));
            minSizeSlider.SetValueWithoutNotify(initialMinSize);
        }

        // Same pattern as min size: the brush's current value, or 0.3 without a brush, is the
        // default, clamped to 0 to 0.9.
        float initialSmoothing = Mathf.Clamp(UserPreferences.GetPenSmoothing(decalBrush != null ? decalBrush.strokeSmoothing : 0.3f), 0f, 0.9f);
        if (decalBrush != null) decalBrush.strokeSmoothing = initialSmoothing;
        smoothSlider = root.Q<Slider>("pen-smooth-slider");
        smoothValue = root.Q<Label>("pen-smooth-value");
        if (smoothSlider != null)
        {
            smoothSlider.RegisterValueChangedCallback(evt => SetSmoothing(evt.newValue));
            smoothSlider.SetValueWithoutNotify(initialSmoothing);
        }

        float initialThreshold = Mathf.Clamp(UserPreferences.GetPenThreshold(decalBrush != null ? decalBrush.pressureThreshold : 0.04f), 0f, 0.3f);
        if (decalBrush != null) decalBrush.pressureThreshold = initialThreshold;
        thresholdSlider = root.Q<Slider>("pen-threshold-slider");
        thresholdValue = root.Q<Label>("pen-threshold-value");
        if (thresholdSlider != null)
        {
            thresholdSlider.RegisterValueChangedCallback(evt => SetThreshold(evt.newValue));
            thresholdSlider.SetValueWithoutNotify(initialThreshold);
        }

        // Not rounded here, unlike SetDragDeadZone, so a stored fractional value is kept until the
        // slider moves.
        float initialDeadZone = Mathf.Clamp(UserPreferences.GetPenDragDeadZone(10f), 0f, 40f);
        PointerInput.stylusDragDeadZonePx = initialDeadZone;
        deadZoneSlider = root.Q<Slider>("pen-dragdeadzone-slider");
        deadZoneValue = root.Q<Label>("pen-dragdeadzone-value");
        if (deadZoneSlider != null)
        {
            deadZoneSlider.RegisterValueChangedCallback(evt => SetDragDeadZone(evt.newValue));
            deadZoneSlider.SetValueWithoutNotify(PointerInput.stylusDragDeadZonePx);
        }

        // Stylus reticle visibility toggle.
        stylusReticleOn = UserPreferences.GetPenStylusReticle(true);
        ApplyStylusReticle(stylusReticleOn);
        var stylusReticleSlot = root.Q("pen-stylusreticle-seg");
        if (stylusReticleSlot != null)
        {
            stylusReticleSeg = new SegmentedControl(theme);
            stylusReticleSeg.onChange = v => SetStylusReticle(v == "on");
            stylusReticleSlot.Add(stylusReticleSeg.Build(OnOffOptions(), stylusReticleOn ? "on" : "off"));
        }

        // Runs once after all targets are set, so the readouts show restored values before any
        // slider moves.
        RefreshCurveLabels();
    }

    /// <summary>
    /// Builds a new list on every call, so each control gets its own options.
    /// </summary>
    private static List<SegmentedControl.Option> OnOffOptions()
    {
        var options = new List<SegmentedControl.Option>();
        options.Add(new SegmentedControl.Option { value = "on", label = "On" });
        options.Add(new SegmentedControl.Option { value = "off", label = "Off" });
        return options;
    }

    // Stylus reticle on/off.
    public void SetStylusReticle(bool on)
    {
        stylusReticleOn = on;
        ApplyStylusReticle(on);
        UserPreferences.SavePenStylusReticle(on);
    }

    private void ApplyStylusReticle(bool on)
    {
        PointerInput.showReticleInStylusMode = on;
    }

    // Drag dead zone (px).
    public void SetDragDeadZone(float v)
    {
        // Rounded to whole pixels before clamping: 12.6 becomes 13, and 55 becomes 40.
        v = Mathf.Clamp(Mathf.Round(v), 0f, 40f);
        PointerInput.stylusDragDeadZonePx = v;
        UserPreferences.SavePenDragDeadZone(v);
        // The slider is only rewritten when rounding or clamping changed the value, which also
        // moves the knob when this is called from code.
        if (deadZoneSlider != null && !Mathf.Approximately(deadZoneSlider.value, v)) deadZoneSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    // Pressure Start (threshold) slider backend.
    public void SetThreshold(float v)
    {
        v = Mathf.Clamp(v, 0f, 0.3f);
        if (decalBrush != null) decalBrush.pressureThreshold = v;
        UserPreferences.SavePenThreshold(v);
        if (thresholdSlider != null && !Mathf.Approximately(thresholdSlider.value, v)) thresholdSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    // Stroke Smoothing slider backend.
    public void SetSmoothing(float v)
    {
        v = Mathf.Clamp(v, 0f, 0.9f);
        if (decalBrush != null) decalBrush.strokeSmoothing = v;
        UserPreferences.SavePenSmoothing(v);
        if (smoothSlider != null && !Mathf.Approximately(smoothSlider.value, v)) smoothSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    // Min Size slider backend.
    public void SetMinSize(float v)
    {
        v = Mathf.Clamp(v, 0f, 0.5f);
        if (bridge != null) bridge.pressureMinSizeFactor = v;
        UserPreferences.SavePenMinSize(v);
        if (minSizeSlider != null && !Mathf.Approximately(minSizeSlider.value, v)) minSizeSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    public void SetFullAt(float v)
    {
        // The 0.05 floor keeps full-at above zero; a value of 0.5 shows as 50% in its label.
        v = Mathf.Clamp(v, 0.05f, 1f);
        PointerInput.pressureFullAt = v;
        UserPreferences.SavePenFullAt(v);
        if (fullAtSlider != null && !Mathf.Approximately(fullAtSlider.value, v)) fullAtSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    public void SetGamma(float v)
    {
        v = Mathf.Clamp(v, 0.25f, 4f);
        PointerInput.pressureGamma = v;
        UserPreferences.SavePenGamma(v);
        if (gammaSlider != null && !Mathf.Approximately(gammaSlider.value, v)) gammaSlider.SetValueWithoutNotify(v);
        RefreshCurveLabels();
    }

    private void RefreshCurveLabels()
    {
        // Fractions are shown as rounded percentages, so 0.034 reads 3%; readouts whose target
        // component is missing keep their existing text.
        if (fullAtValue != null) fullAtValue.text = Mathf.RoundToInt(PointerInput.pressureFullAt * 100f) + "%";
        if (gammaValue != null) gammaValue.text = PointerInput.pressureGamma.ToString("0.00");
        if (minSizeValue != null && bridge != null) minSizeValue.text = Mathf.RoundToInt(bridge.pressureMinSizeFactor * 100f) + "%";
        if (smoothValue != null && decalBrush != null) smoothValue.text = Mathf.RoundToInt(decalBrush.strokeSmoothing * 100f) + "%";
        if (thresholdValue != null && decalBrush != null) thresholdValue.text = Mathf.RoundToInt(decalBrush.pressureThreshold * 100f) + "%";
        if (deadZoneValue != null) deadZoneValue.text = Mathf.RoundToInt(PointerInput.stylusDragDeadZonePx) + "px";
    }

    // On/off for the pressure debug log.
    public void SetPressureDebug(bool on)
    {
        pressureDebugOn = on;
        ApplyPressureDebug(on);
        UserPreferences.SavePenPressureDebug(on);
    }

    private void ApplyPressureDebug(bool on)
    {
        if (bridge != null) bridge.pressureDebug = on;
    }

    /// <summary>
    /// Saving happens inside Apply, which both pushes the value and persists it.
    /// </summary>
    public void Set(bool on)
    {
        pressureOn = on;
        Apply(on);
    }

    private void Apply(bool on)
    {
        // When the settings instance is null, the preference is still saved below.
        var settings = SingletonScriptableObject<XDPaint.Tools.Settings>.Instance;
        if (settings != null)
        {
            settings.PressureEnabled = on;
        }

        UserPreferences.SavePenPressure(on);
    }

    public void SetIgnorePen(bool on)
    {
        ignorePen = on;
        ApplyDevice(on);
        // Saved inverted, matching the read in Initialize: ignoring the pen stores false.
        UserPreferences.SavePenDevice(!on);
    }

    private void ApplyDevice(bool ignore)
    {
        PointerInput.usePen = !ignore;
    }
}
