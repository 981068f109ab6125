/*
 * Connects the seam-fix controls of a settings UI to the decal manager's brush. An On/Off
 * segmented control toggles automatic seam fixing, and an integer slider stores a seam-fix size.
 * Initialize loads the saved toggle and applies it before building the UI, and it skips any
 * element it cannot find by name. This panel only saves and displays the size. It never sets the
 * size on the brush.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class SeamFixSettingsPanel : MonoBehaviour
{
    public DecalManager decalManager;
    public UIThemeController theme;
    SegmentedControl seg;
    bool autoOn = true;
    SliderInt sizeSlider;
    Label sizeValue;

    public void Initialize(UIDocument doc, DecalManager manager)
    {
        decalManager = manager;
        var root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        autoOn = UserPreferences.GetAutoSeamFix(true);
        Apply(autoOn);

        var holder = root.Q("seamfix-seg");
        if (holder != null)
        {
            seg = new SegmentedControl(theme);
            seg.onChange = v => Set(v == "on");
            holder.Add(seg.Build(new List<SegmentedControl.Option>{
                new SegmentedControl.Option{value="on",  label="On"},
                new SegmentedControl.Option{value="off", label="Off"}
            }, autoOn ? "on" : "off"));
        }

        sizeSlider = root.Q<SliderInt>("seamfix-size-slider");
        sizeValue = root.Q<Label>("seamfix-size-value");
        if (sizeSlider != null)
        {
            int savedSize = UserPreferences.GetSeamFixSize();
            // Setting the value without notifying keeps the load from triggering the callback and
            // saving the same size again.
            sizeSlider.SetValueWithoutNotify(savedSize);
            RefreshSizeLabel(savedSize);
            sizeSlider.RegisterValueChangedCallback(evt =>
            {
                // The size is clamped to 0..128 before it is saved, so 200 is stored as 128.
                int s = Mathf.Clamp(evt.newValue, 0, 128);
                UserPreferences.SaveSeamFixSize(s);
                RefreshSizeLabel(s);
            });
        }
    }
    void RefreshSizeLabel(int size)
    {
        if (sizeValue != null)
            sizeValue.text = size <= 0 ? "Fast" : (size.ToString() + " px");
    }
    void Set(bool on) { autoOn = on; UserPreferences.SaveAutoSeamFix(on); Apply(on); }
    void Apply(bool on)
    {
        // If the manager or brush is missing, the choice is still saved but never reaches a brush.
        if (decalManager != null && decalManager.brush != null)
            decalManager.brush.autoSeamFix = on;
    }
}
