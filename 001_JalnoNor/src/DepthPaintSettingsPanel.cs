/*
 * Binds a UI Toolkit toggle, slider and value label to a StrokeDepthLock, keeping the backend, the
 * saved user preferences and the controls in step. Initialize must run first. It reads the saved
 * values, falling back to the backend's current ones, and pushes them into the backend. Then it
 * finds the controls and wires their change callbacks. SetEnabled and SetRadii each update the
 * backend, save the preference and resync the controls without re-firing callbacks. Every radius
 * passes through Snap before it is stored or shown.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Settings page for depth paint: the enable switch plus a size slider.
public class DepthPaintSettingsPanel : MonoBehaviour
{
    public StrokeDepthLock depthLock;
    public UIThemeController theme;

    /// <summary>
    /// Current snapped tolerance; RefreshLabel displays this value.
    /// </summary>
    float radii = 1f;
    /// <summary>
    /// Snap step; anything below 0.01 is treated as 0.01.
    /// </summary>
    public float snapRadii = 0.1f;

    Toggle enableToggle;
    Slider rangeSlider;
    Label rangeValue;

    public void Initialize(UIDocument doc, StrokeDepthLock backend)
    {
        if (backend != null) depthLock = backend;
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // With no saved preference, the backend's present state is used, or off when there is no
        // backend.
        bool on = UserPreferences.GetDepthPaintEnabled(depthLock != null && depthLock.featureEnabled);
        radii = Snap(UserPreferences.GetDepthPaintRadii(depthLock != null ? depthLock.toleranceRadii : 1f));
        if (depthLock != null)
        {
            depthLock.SetToleranceRadii(radii);
            depthLock.SetEnabled(on);
        }

        enableToggle = root.Q<Toggle>("depth-paint-enable");
        if (enableToggle != null)
        {
            enableToggle.SetValueWithoutNotify(on);
            enableToggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
            CheckboxToggle.Attach(enableToggle, theme);
            // Re-tone the label whenever the checkbox changes.
            enableToggle.RegisterValueChangedCallback(_ => ApplyLabelTone());
            ApplyLabelTone();
        }

        rangeSlider = root.Q<Slider>("depth-paint-slider");
        rangeValue = root.Q<Label>("depth-paint-value");
        if (rangeSlider != null)
        {
            rangeSlider.SetValueWithoutNotify(radii);
            rangeSlider.RegisterValueChangedCallback(evt => SetRadii(evt.newValue));
        }

        ApplyEnabledLook(on);
        RefreshLabel();
    }

    public void SetEnabled(bool on)
    {
        if (depthLock != null) depthLock.SetEnabled(on);
        UserPreferences.SaveDepthPaintEnabled(on);

        // Only resyncs when the toggle disagrees, as when called from code; SetValueWithoutNotify
        // keeps this from re-entering SetEnabled through the callback.
        if (enableToggle != null && enableToggle.value != on)
        {
            enableToggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(enableToggle, theme);
            ApplyLabelTone();
        }
        ApplyEnabledLook(on);
    }

    // When the setting is off, the toggle's label gets a fixed body text tone.
    void ApplyLabelTone()
    {
        if (enableToggle == null || enableToggle.value) return;

        Label label = enableToggle.Q<Label>(className: "unity-toggle__label");
        if (label != null) label.style.color = new Color(0.9019608f, 0.9137255f, 0.9372549f, 1f);
    }

    public void SetRadii(float value)
    {
        float snapped = Snap(value);
        if (rangeSlider != null && !Mathf.Approximately(rangeSlider.value, snapped))
            rangeSlider.SetValueWithoutNotify(snapped);

        radii = snapped;
        if (depthLock != null) depthLock.SetToleranceRadii(snapped);
        UserPreferences.SaveDepthPaintRadii(snapped);
        RefreshLabel();
    }

    void ApplyEnabledLook(bool on)
    {
        // Off only dims the slider and readout to 40% opacity; nothing here disables them.
        float opacity = on ? 1f : 0.4f;
        if (rangeSlider != null) rangeSlider.style.opacity = opacity;
        if (rangeValue != null) rangeValue.style.opacity = opacity;
    }

    // Rounds to the snap step and clamps to the 0.1-8 range.
    float Snap(float value)
    {
        float step = Mathf.Max(0.01f, snapRadii);
        // With step 0.1, 2.37 becomes 23.7, rounds to 24, giving 2.4; 0.02 rounds to 0 and clamps
        // up to 0.1; 12 clamps to 8.
        return Mathf.Clamp(Mathf.Round(value / step) * step, 0.1f, 8f);
    }

    void RefreshLabel()
    {
        // A radius of 2.4 reads "2.4 x size".
        if (rangeValue != null) rangeValue.text = radii.ToString("0.0") + " x size";
    }
}
