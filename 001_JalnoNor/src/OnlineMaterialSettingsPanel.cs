/*
 * Binds a settings UI to three optional managers: each toggle reads its starting value from its
 * manager, or from UserPreferences when that manager is unassigned, and writes changes back the
 * same way. Initialize must run with the document before anything shows. It looks up elements by
 * name, subscribes to the credits and applier events, and fills both labels. The public setters
 * can also be called from code, and Sync then brings the matching toggle in line without raising
 * its change callback again. OnDestroy drops the two event subscriptions that Initialize added.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings-tab wiring: master enable toggle, "apply to all parts" toggle, write-credits
/// toggle, downloaded-file count + Clear Cache, credits roll readout, and an Open window
/// button. State is mirrored from the catalog/applier/credits managers on initialize.
/// </summary>
public class OnlineMaterialSettingsPanel : MonoBehaviour
{
    public OnlineMaterialCatalog catalog;
    public OnlineMaterialApplier applier;
    public OnlineMaterialCredits credits;
    public OnlineMaterialWindowController window;
    public UIThemeController theme;

    Toggle enabledToggle;
    Toggle allPartsToggle;
    Toggle creditsToggle;
    Label cacheLabel;
    Label creditsListLabel;
    Button clearCacheBtn;
    Button openWindowBtn;
    Button creditsBtn;

    public void Initialize(UIDocument doc)
    {
        // Returning here leaves every element field null, so the later refresh calls and Sync find
        // nothing and do nothing.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        enabledToggle = root.Q<Toggle>("online-enabled");
        if (enabledToggle != null)
        {
            bool on = catalog != null ? catalog.enabledByUser : UserPreferences.GetOnlineMaterialsEnabled(true);
            // SetValueWithoutNotify fills in the starting state without running SetEnabled, which
            // would otherwise write the preference back during setup.
            enabledToggle.SetValueWithoutNotify(on);
            enabledToggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
            CheckboxToggle.Attach(enabledToggle, theme);
        }

        allPartsToggle = root.Q<Toggle>("online-all-parts");
        if (allPartsToggle != null)
        {
            bool on = applier != null ? applier.allVisibleParts : UserPreferences.GetOnlineAllParts(false);
            allPartsToggle.SetValueWithoutNotify(on);
            allPartsToggle.RegisterValueChangedCallback(evt => SetAllParts(evt.newValue));
            CheckboxToggle.Attach(allPartsToggle, theme);
        }

        creditsToggle = root.Q<Toggle>("online-write-credits");
        if (creditsToggle != null)
        {
            bool on = credits != null ? credits.writeOnExport : UserPreferences.GetOnlineCredits(true);
            creditsToggle.SetValueWithoutNotify(on);
            creditsToggle.RegisterValueChangedCallback(evt => SetWriteCredits(evt.newValue));
            CheckboxToggle.Attach(creditsToggle, theme);
        }

        cacheLabel = root.Q<Label>("online-cache-size");
        clearCacheBtn = root.Q<Button>("online-clear-cache-btn");
        if (clearCacheBtn != null) clearCacheBtn.clicked += ClearCache;

        creditsListLabel = root.Q<Label>("online-credits-list");
        creditsBtn = root.Q<Button>("online-credits-btn");
        // The credits button opens the materials window rather than a separate credits view.
        if (creditsBtn != null) creditsBtn.clicked += OpenWindow;

        openWindowBtn = root.Q<Button>("online-open-btn");
        if (openWindowBtn != null) openWindowBtn.clicked += OpenWindow;

        // Keeps both readouts current: a credits change rebuilds the list, and each apply measures
        // the cache again.
        if (credits != null) credits.OnCreditsChanged += RefreshCredits;
        if (applier != null) applier.OnApplied += RefreshCacheSize;

        RefreshCacheSize();
        RefreshCredits();
    }

    void OnDestroy()
    {
        if (credits != null) credits.OnCreditsChanged -= RefreshCredits;
        if (applier != null) applier.OnApplied -= RefreshCacheSize;
    }

    void OpenWindow()
    {
        if (window != null) window.SetOpen(true);
    }

    public void SetEnabled(bool on)
    {
        // Without a catalog, the value goes straight to UserPreferences, so the choice still
        // persists.
        if (catalog != null) catalog.SetEnabled(on); else UserPreferences.SaveOnlineMaterialsEnabled(on);
        // When called from the toggle's own callback, the value already matches and Sync returns
        // early; when called from code, this updates the checkbox.
        Sync(enabledToggle, on);
    }

    public void SetAllParts(bool on)
    {
        if (applier != null) applier.SetAllVisibleParts(on); else UserPreferences.SaveOnlineAllParts(on);
        Sync(allPartsToggle, on);
    }

    public void SetWriteCredits(bool on)
    {
        if (credits != null) credits.SetWriteOnExport(on); else UserPreferences.SaveOnlineCredits(on);
        Sync(creditsToggle, on);
    }

    public void ClearCache()
    {
        // Measures again at once so the label shows the cleared size.
        OnlineMaterialPaths.ClearCache();
        RefreshCacheSize();
    }

    public void RefreshCacheSize()
    {
        if (cacheLabel == null) return;
        long bytes = OnlineMaterialPaths.CacheSizeBytes();
        cacheLabel.text = "Downloaded materials on this computer: " + OnlineMaterialPaths.FormatSize(bytes) + ".";
    }

    void RefreshCredits()
    {
        if (creditsListLabel == null) return;
        // An unassigned credits manager reads the same as an empty one.
        if (credits == null || !credits.HasAny)
        {
            creditsListLabel.text = "No downloaded materials in this project yet.";
            return;
        }
        var sb = new StringBuilder(256);
        for (int i = 0; i < credits.credits.Count; i++)
        {
            var c = credits.credits[i];
            if (c == null) continue;
            // Null entries are skipped; each remaining credit adds one line.
            sb.AppendLine(c.OneLine());
        }
        // TrimEnd drops the line break after the last entry, so two credits A and B show as two
        // lines with no blank line after B.
        creditsListLabel.text = sb.ToString().TrimEnd();
    }

    void Sync(Toggle toggle, bool on)
    {
        if (toggle == null) return;
        // An unchanged value skips both the set and the CheckboxToggle refresh.
        if (toggle.value == on) return;
        toggle.SetValueWithoutNotify(on);
        // The value was set silently, so CheckboxToggle.Refresh is called explicitly afterwards.
        CheckboxToggle.Refresh(toggle, theme);
    }
}
