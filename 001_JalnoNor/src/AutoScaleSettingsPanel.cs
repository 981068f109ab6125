using System;
using UnityEngine;
using UnityEngine.UIElements;

// Auto-scale imported models: normalize height on import. The flag lives on
// AppManager (`autoNormalizeHeight`) so the model import path reads it, and the
// choice persists. The toggle lives in the model import settings dropdown.
public class AutoScaleSettingsPanel : MonoBehaviour
{
    public AppManager appManager;

    public UIThemeController theme;   // restyles the row's toggle after UIToolkit themes

    Toggle toggle;

    // The toggle lives in the document's project-settings dropdown.
    public void Initialize(UIDocument doc, AppManager app)
    {
        // A null argument keeps the AppManager already assigned in the inspector rather than
        // clearing it.
        if (app != null) appManager = app;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Single source of truth is AppManager.
        bool on = appManager != null && appManager.autoNormalizeHeight;

        VisualElement root = doc != null ? doc.rootVisualElement : null;

        toggle = root?.Q<Toggle>("auto-scale-import-toggle");
        // Without the toggle no callback is registered, so the flag stays at whatever AppManager
        // holds.
        if (toggle == null) return;

        // Without notify, so the initial sync does not run Set and resave the preference.
        toggle.SetValueWithoutNotify(on);
        CheckboxToggle.Attach(toggle, theme);
        toggle.RegisterValueChangedCallback(evt => Set(evt.newValue));
    }

    void Set(bool on)
    {
        if (appManager != null) appManager.autoNormalizeHeight = on;
        UserPreferences.SaveAutoScaleOnImport(on);
    }
}
