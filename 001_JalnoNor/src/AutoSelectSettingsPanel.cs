using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Auto-select on click. A UI setting only.
// Two-segment On/Off bound to SubmeshSelectionController.autoSelect, default On,
// persisted. When switching to Off, the currently selected submesh (if any) is
// flashed once (SelectedSubmeshHighlight.Flash).
public class AutoSelectSettingsPanel : MonoBehaviour
{
    public SubmeshSelectionController selection;
    public SelectedSubmeshHighlight highlight;

    public UIThemeController theme;   // restyles the segmented control after UIToolkit themes

    bool autoOn = true;
    SegmentedControl seg;

    // The segmented control lives in the document's project-settings dropdown.
    public void Initialize(UIDocument doc, SubmeshSelectionController selectionController)
    {
        selection = selectionController;
        // The controller is stored before this check, so it is kept even when the document is
        // missing.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        autoOn = UserPreferences.GetAutoSelectSubmesh(true);
        // Passed as not user-toggled, so startup pushes the saved value to the controller without
        // a flash or a resave.
        Apply(autoOn, false);

        var segHost = root.Q("auto-select-seg");
        if (segHost == null) return;
        seg = new SegmentedControl(theme);
        // Any value other than "on" counts as Off.
        seg.onChange = v => Set(v == "on");
        segHost.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" },
        }, autoOn ? "on" : "off"));
    }

    void Set(bool on)
    {
        autoOn = on;
        UserPreferences.SaveAutoSelectSubmesh(on);
        Apply(on, true);
    }

    void Apply(bool on, bool userToggled)
    {
        // Applied even if the segmented control host is never found, so the saved preference still
        // takes effect.
        if (selection != null) selection.autoSelect = on;

        // Flash the existing selected mesh once when going to Off, so the user is
        // shown what remains selected.
        if (userToggled && !on && highlight != null && selection != null)
            highlight.Flash(selection.SelectedIndex);
    }
}
