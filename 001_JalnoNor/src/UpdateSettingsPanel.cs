using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings → Update: whether the update check runs at start (UserPreferences), a Check Now
/// button that runs <see cref="UpdateChecker.CheckNow"/> as a user-initiated check, and the
/// checker's one-line outcome.
/// </summary>
public class UpdateSettingsPanel : MonoBehaviour
{
    [Tooltip("The checker the button runs and the status line reads.")]
    public UpdateChecker updateChecker;

    [Tooltip("Restyles the startup toggle like the other settings checkboxes (optional).")]
    public UIThemeController theme;

    Label statusLabel;

    /// <summary>Builds the section's rows; without the section or a checker nothing is built.</summary>
    public void Initialize(UIDocument doc, UpdateChecker checker)
    {
        if (checker != null) updateChecker = checker;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        CollapsibleSection section = doc != null ? doc.rootVisualElement.Q<CollapsibleSection>("section-update") : null;
        if (section == null || updateChecker == null) return;

        Toggle startupToggle = new Toggle("Check for updates at start") { name = "update-startup-toggle" };
        startupToggle.tooltip = "Looks once, a few seconds after JalnoNor starts, whether a newer version is out. Only the version number is read.";
        startupToggle.SetValueWithoutNotify(UserPreferences.GetUpdateCheckOnStartup(true));
        CheckboxToggle.Attach(startupToggle, theme);
        startupToggle.RegisterValueChangedCallback(evt => UserPreferences.SaveUpdateCheckOnStartup(evt.newValue));
        section.Content.Add(startupToggle);

        // A second press while a check runs is ignored by the checker.
        Button checkButton = new Button(() => updateChecker.CheckNow(true)) { name = "update-check-btn", text = "Check Now" };
        checkButton.tooltip = "Look for a newer version now";
        checkButton.AddToClassList("mesh-btn-row");
        section.Content.Add(checkButton);

        statusLabel = new Label { name = "update-status-label" };
        statusLabel.AddToClassList("tint-note");
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        section.Content.Add(statusLabel);

        updateChecker.OnStateChanged -= Refresh;
        updateChecker.OnStateChanged += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (updateChecker != null) updateChecker.OnStateChanged -= Refresh;
    }

    void Refresh()
    {
        if (statusLabel != null) statusLabel.text = updateChecker.StatusLine();
    }
}
