/*
 * Binds the "import-pbr-maps" toggle to the PBR import setting, which is the seeder when one is
 * present and otherwise the saved user preference. Initialize loads the toggle from the seeder,
 * and SetEnabled writes changes back and keeps the toggle in step.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings → Import toggle for "Import PBR maps into channels". Without a
/// seeder the choice is only saved as a preference.
/// </summary>
public class ImportPbrSettingsPanel : MonoBehaviour
{
    public ImportedPbrChannelSeeder seeder;
    public UIThemeController theme;

    private Toggle importToggle;

    public void Initialize(UIDocument doc, ImportedPbrChannelSeeder backend)
    {
        // A non-null backend replaces the Inspector-assigned seeder; null keeps the current one.
        if (backend != null) seeder = backend;
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Without a seeder the toggle starts unchecked, whatever preference was saved.
        bool current = seeder != null && seeder.seedEnabled;
        importToggle = root.Q<Toggle>("import-pbr-maps");
        if (importToggle != null)
        {
            // Setting the value without notifying keeps this first sync from calling SetEnabled
            // and writing the value back.
            importToggle.SetValueWithoutNotify(current);
            importToggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
            CheckboxToggle.Attach(importToggle, theme);
        }
    }

    public void SetEnabled(bool on)
    {
        if (seeder != null) seeder.SetEnabled(on);
        else UserPreferences.SaveImportPbrMaps(on);
        // When code calls SetEnabled directly, this updates the toggle silently and has
        // CheckboxToggle redraw it. The value check skips this when the toggle itself caused the
        // change.
        if (importToggle != null && importToggle.value != on)
        {
            importToggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(importToggle, theme);
        }
    }
}
