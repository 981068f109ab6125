using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

// The target side of the Export screen. It builds the Export Target picker into
// the slot the UXML left empty, puts a one-line description under it, and wires
// the "More..." button to the export window.

public class ExportSettingsPanel : MonoBehaviour
{
    public ExportTargetSettings settings;
    public ExportWindowController exportWindow;

    DarkDropdown targetDropdown;
    VisualElement targetSlot;
    Label descLabel;
    Button moreButton;

    public void Initialize(UIDocument doc, ExportTargetSettings targetSettings, ExportWindowController window)
    {
        if (targetSettings != null) settings = targetSettings;
        if (window != null) exportWindow = window;
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        targetSlot = root.Q<VisualElement>("export-target-slot");
        descLabel  = root.Q<Label>("export-target-desc");
        moreButton = root.Q<Button>("export-more-btn");

        if (targetSlot != null)
        {
            // The slot is cleared before the dropdown is added so calling Initialize again does
            // not stack dropdowns.
            targetSlot.Clear();
            targetDropdown = new DarkDropdown();
            targetDropdown.name = "export-target-dropdown";
            targetDropdown.SetChoices(ExportTargetCatalog.Labels());
            targetDropdown.onIndexChanged += OnTargetPicked;
            targetSlot.Add(targetDropdown);
        }

        if (moreButton != null)
        {
            moreButton.tooltip = "Roblox clothing, the R15 body kit, Polytoria clothing and grass - the exports that are their own kind of file.";
            moreButton.clicked += OnMoreClicked;
        }

        // External target changes bring the dropdown back in step; OnDestroy unsubscribes so the
        // settings object holds no reference to a destroyed panel.
        if (settings != null)
            settings.OnTargetChanged += OnTargetChangedExternally;

        Refresh();
    }

    void OnDestroy()
    {
        if (settings != null)
            settings.OnTargetChanged -= OnTargetChangedExternally;
        if (targetDropdown != null)
            targetDropdown.ClosePopup();
    }

    // Pull the current target in and put the dropdown and its description right.
    public void Refresh()
    {
        // With no settings the catalog default is shown, so the picker always has a valid
        // selection.
        ExportTarget current = settings != null ? settings.GetTarget() : ExportTargetCatalog.Default;
        if (targetDropdown != null)
            targetDropdown.SetIndex(ExportTargetCatalog.IndexOf(current));
        if (descLabel != null)
        {
            descLabel.text = ExportTargetCatalog.Description(current);
            // Wrap rather than run off the edge; the slot has no fixed width.
            descLabel.style.whiteSpace = UnityEngine.UIElements.WhiteSpace.Normal;
        }
    }

    void OnTargetChangedExternally(ExportTarget t) { Refresh(); }

    // A choice picked in the target dropdown.
    void OnTargetPicked(int index)
    {
        if (settings == null || targetDropdown == null) return;
        // The settings are the source of truth; Refresh reads them back rather than trusting the
        // picked index.
        settings.SetTargetIndex(index);
        Refresh();
    }

    void OnMoreClicked()
    {
        if (exportWindow != null) exportWindow.Show();
    }
}
