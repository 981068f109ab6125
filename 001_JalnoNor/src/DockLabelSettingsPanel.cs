/*
 * Binds a settings checkbox to the dock label overlay. Initialize finds the overlay and theme,
 * seeds the toggle from the saved preference, applies it to the overlay, then routes later changes
 * through SetEnabled. SetEnabled sends the value to the overlay, or saves the preference itself
 * when no overlay can be found.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Settings modal for dock labels. Checkbox only — no selects.</summary>
public class DockLabelSettingsPanel : MonoBehaviour
{
    public DockLabelOverlay overlay;
    public UIThemeController mpCheckboxTheme;

    private Toggle toggle;

    public void Initialize(UIDocument doc, DockLabelOverlay dockLabels)
    {
        if (dockLabels != null)
            overlay = dockLabels;
        if (overlay == null)
            overlay = FindObjectOfType<DockLabelOverlay>(true);
        if (doc == null || doc.rootVisualElement == null)
            return;

        toggle = doc.rootVisualElement.Q<Toggle>("dock-labels-toggle");
        if (toggle == null)
            return;

        if (mpCheckboxTheme == null)
            mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        CheckboxToggle.Attach(toggle, mpCheckboxTheme);

        // With no overlay, the fallback default is true.
        bool on = UserPreferences.GetDockLabels(overlay != null ? overlay.enableDockLabels : true);
        toggle.SetValueWithoutNotify(on);
        CheckboxToggle.Refresh(toggle, mpCheckboxTheme);

        if (overlay != null)
            overlay.SetEnabled(on);

        // The callback is registered last, so seeding the value above does not run SetEnabled.
        toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
    }

    public void SetEnabled(bool on)
    {
        if (overlay == null)
            overlay = FindObjectOfType<DockLabelOverlay>(true);
        if (overlay != null)
            overlay.SetEnabled(on);
        else
            UserPreferences.SaveDockLabels(on);

        // The value is set without notifying, so calling SetEnabled from code does not re-enter it
        // through the callback.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }
    }
}
