/*
 * Connects the scroll controls of a settings UI to an orbit camera. A two-option segmented control
 * sets whether plain wheel scrolling zooms ("zoom") or not ("brush"), and a slider sets the wheel
 * speed multiplier. Initialize loads both saved preferences and pushes them to the camera before
 * it looks up the UI elements by name. Each later change is saved to UserPreferences and applied
 * to the camera straight away.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ScrollSettingsPanel : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public BrushSettingsPanel brushSettingsPanel;
    public UIThemeController theme;
    public float defaultWheelSpeed = 3f;
    SegmentedControl seg;
    bool plainZoom = true;
    float wheelSpeed = 3f;
    Slider speedSlider;
    Label speedValue;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        orbitCamera = cam;
        var root = doc.rootVisualElement;
        // Passing true makes the lookup include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        plainZoom = UserPreferences.GetPlainScrollZooms(true);
        Apply(plainZoom);

        wheelSpeed = UserPreferences.GetWheelSpeed(defaultWheelSpeed);
        ApplyWheelSpeed(wheelSpeed);

        speedSlider = root.Q<Slider>("scroll-speed-slider");
        speedValue = root.Q<Label>("scroll-speed-value");
        if (speedSlider != null)
        {
            // Setting the value without notifying keeps the load from calling SetWheelSpeed, which
            // would save the same value back.
            speedSlider.SetValueWithoutNotify(wheelSpeed);
            speedSlider.RegisterValueChangedCallback(evt => SetWheelSpeed(evt.newValue));
        }
        UpdateSpeedLabel();

        var holder = root.Q("scroll-seg");
        // The speed slider is already wired at this point, so a missing holder only drops the
        // zoom/brush toggle.
        if (holder == null) return;
        seg = new SegmentedControl(theme);
        seg.onChange = v => Set(v == "zoom");
        holder.Add(seg.Build(new List<SegmentedControl.Option>{
            new SegmentedControl.Option{value="zoom",  label="Zoom"},
            new SegmentedControl.Option{value="brush", label="Brush"}
        }, plainZoom ? "zoom" : "brush"));
    }
    void Set(bool zoom) { plainZoom = zoom; UserPreferences.SavePlainScrollZooms(zoom); Apply(zoom); }
    void Apply(bool zoom)
    {
        if (orbitCamera != null) orbitCamera.plainScrollZooms = zoom;
    }
    public void SetWheelSpeed(float v)
    {
        // The floor keeps the multiplier positive, so a value of 0 or -1 becomes 0.05.
        wheelSpeed = Mathf.Max(0.05f, v);
        UserPreferences.SaveWheelSpeed(wheelSpeed);
        ApplyWheelSpeed(wheelSpeed);
        UpdateSpeedLabel();
    }
    void ApplyWheelSpeed(float v)
    {
        if (orbitCamera != null)
            orbitCamera.wheelSpeedMultiplier = v;
    }
    void UpdateSpeedLabel()
    {
        if (speedValue != null)
            speedValue.text = wheelSpeed.ToString("0.0") + "x";
    }
}
