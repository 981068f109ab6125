using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drives the viewport-guides feature: opening it shows a bottom option bar
/// that can add horizontal (+X) / vertical (Y+) guides, toggle Edit
/// (select / drag / remove) mode, and wipe them all.
///
/// It does NO hit-testing itself - that lives in <see cref="GuidesStore"/>
/// and <see cref="GuidesOverlay"/>. It only tells them what to do: the store
/// is the single source of truth and fires OnChanged.
/// </summary>
public class GuidesController : MonoBehaviour
{
    public UIDocument uiDocument;
    public GuidesStore store;
    public GuidesOverlay overlay;
    public GuidesOptionBar optionBar;
    public GuidesFab fab;
    public UIThemeController theme;

    /// <summary>True while the Guides feature is up (the option bar is shown).</summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Wires the controller into the option bar and subscribes to store and overlay events. Calling
    /// it twice adds the handlers twice, so each change would refresh the bar twice.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;

        // The theme is looked up only when none was assigned. Passing true to FindObjectOfType
        // also finds an inactive theme object.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        if (optionBar != null)
        {
            optionBar.controller = this;
            // The bar starts hidden until SetActive(true) opens the feature.
            optionBar.SetVisible(false);
        }

        // Refresh the option bar's count readout whenever the model changes.
        if (store != null)
            store.OnChanged += HandleStoreChanged;

        // Refresh the Edit button's look whenever edit mode changes.
        if (overlay != null)
            overlay.OnEditModeChanged += HandleEditModeChanged;
    }

    /// <summary>
    /// Unsubscribes the handlers added in Initialize so the store and overlay stop calling into a
    /// destroyed controller.
    /// </summary>
    private void OnDestroy()
    {
        if (store != null)
            store.OnChanged -= HandleStoreChanged;
        if (overlay != null)
            overlay.OnEditModeChanged -= HandleEditModeChanged;
    }

    // --- Toggle ---

    /// <summary>Opens/closes the feature.</summary>
    public void SetActive(bool on)
    {
        // IsActive is set even when no option bar is assigned, so it tracks the requested state
        // rather than what is on screen.
        IsActive = on;
        if (optionBar != null)
            optionBar.SetVisible(on);

        // Closing the feature leaves edit mode.
        if (!on && overlay != null)
            overlay.SetEditMode(false);
    }

    // --- Add (from the option bar) ---

    /// <summary>Option-bar "+X": add a horizontal guide.</summary>
    public void AddHorizontal()
    {
        AddGuide(true);
    }

    /// <summary>Option-bar "Y+": add a vertical guide.</summary>
    public void AddVertical()
    {
        AddGuide(false);
    }

    /// <summary>
    /// Order matters here: the guides are made visible before the add, and edit mode turns on after
    /// it, so the new guide can be seen and grabbed at once.
    /// </summary>
    private void AddGuide(bool horizontal)
    {
        if (store == null)
            return;

        // Adding a guide implies you want to see one: show the guides if they
        // were hidden, so the new guide is immediately visible.
        if (!store.visible)
            store.SetVisible(true);

        store.Add(horizontal);

        // Immediately after spawning, Edit is on so you can grab and move the
        // new guide without a mode switch.
        if (overlay != null)
            overlay.SetEditMode(true);
    }

    // --- Edit mode ---

    /// <summary>Edit button: toggle edit mode.</summary>
    public void ToggleEdit()
    {
        // With no overlay there is no edit mode to toggle, so the store's visibility is also left
        // alone.
        if (overlay == null)
            return;

        // Entering edit mode brings the guides back if they were hidden -
        // there is nothing to select while the guides are invisible.
        if (store != null && !store.visible)
            store.SetVisible(true);

        // Reads the overlay's current mode and flips it; HandleEditModeChanged then updates the
        // button's look.
        overlay.SetEditMode(!overlay.editMode);
    }

    // --- Clear ---

    /// <summary>Remove every guide through the overlay's flash-and-remove.</summary>
    public void ClearAll()
    {
        // Removal goes through the overlay, not the store, so it can flash the guides first; the
        // store's OnChanged then refreshes the count.
        if (overlay != null)
            overlay.FlashAndRemoveAll();
    }

    // --- Store -> option bar ---

    private void HandleStoreChanged()
    {
        // Live-refresh the option bar's count readout.
        if (optionBar != null)
            optionBar.RefreshReadout();
    }

    /// <summary>
    /// The bool is not used; SyncEditLook reads the overlay's current mode itself.
    /// </summary>
    private void HandleEditModeChanged(bool on)
    {
        // Live-refresh the Edit button's active look.
        if (optionBar != null)
            optionBar.SyncEditLook();
    }
}
