/*
 * Binds the "import-silhouette-toggle" toggle to AppManager.useSilhouette and to the saved
 * preference. Initialize loads the toggle from the app manager without firing the callback, and
 * each later user change goes through Set.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings → Import toggle for "Render models in persp as silhouette while
/// importing" (AppManager.useSilhouette).
/// </summary>
public class ImportSilhouetteSettingsPanel : MonoBehaviour
{
    public AppManager appManager;
    public UIThemeController theme;

    private Toggle toggle;

    public void Initialize(UIDocument doc, AppManager app)
    {
        if (app != null) appManager = app;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // With no AppManager the toggle starts unchecked.
        bool current = appManager != null && appManager.useSilhouette;
        var root = doc != null ? doc.rootVisualElement : null;
        toggle = root != null ? root.Q<Toggle>("import-silhouette-toggle") : null;
        if (toggle == null) return;
        toggle.SetValueWithoutNotify(current);
        CheckboxToggle.Attach(toggle, theme);
        toggle.RegisterValueChangedCallback(evt => Set(evt.newValue));
    }

    private void Set(bool on)
    {
        if (appManager != null) appManager.useSilhouette = on;
        // Saved even when there is no AppManager, so the choice is kept either way.
        UserPreferences.SaveImportSilhouette(on);
    }
}
