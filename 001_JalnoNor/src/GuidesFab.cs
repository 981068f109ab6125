using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the guides toggle button ("guides-fab") and keeps its look in sync:
/// while the guides are showing it gets the "accent-fg" and
/// "accent-vivid-border" classes plus an inline accent colour and 1px
/// accent border; otherwise those are cleared back to the stylesheet.
/// </summary>
public class GuidesFab : MonoBehaviour
{
    public GuidesStore store;
    public GuidesOverlay overlay;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;

    /// <summary>Fallback accent (mint) until the active theme is known.</summary>
    public Color fallbackColor = new Color(0x2E / 255f, 0xE6 / 255f, 0xC9 / 255f, 1f);

    private Button fab;
    /// <summary>
    /// Transparent black never matches a real accent, so the first Update always runs SyncFab once.
    /// </summary>
    private Color appliedAccent = new Color(0f, 0f, 0f, 0f);

    public void Initialize(UIDocument doc)
    {
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        if (doc == null || doc.rootVisualElement == null)
            return;

        fab = doc.rootVisualElement.Q<Button>("guides-fab");
        if (fab != null)
            fab.clicked += HandleClick;

        // Restore the persisted start visibility before anything reads it.
        if (store != null)
        {
            // The saved visibility is written straight to the field and announced before SyncFab
            // subscribes, so the listeners already on OnChanged see the restored state first.
            store.visible = UserPreferences.GetGuidesVisible(false);
            store.NotifyChanged();
            store.OnChanged += SyncFab;
        }

        // Called directly because SyncFab was not yet subscribed when NotifyChanged ran.
        SyncFab();
    }

    private void OnDestroy()
    {
        if (store != null)
            store.OnChanged -= SyncFab;
    }

    /// <summary>Same as clicking the button.</summary>
    public void ToggleGuides()
    {
        HandleClick();
    }

    /// <summary>
    /// Plain click = toggle the guides' visibility (hiding them also leaves
    /// edit mode). Shift+click = show the guides and select the Guides tool
    /// without toggling.
    /// </summary>
    private void HandleClick()
    {
        if (store == null)
            return;

        // Shift+click never hides the guides; it can only show them and select the Guides tool.
        if (PointerInput.ShiftHeld())
        {
            // Select-only: reveal the guides and switch the tools panel to
            // Guides.
            if (!store.visible)
                store.SetVisible(true);
            if (toolsPanel != null)
                toolsPanel.SelectGuides();
            return;
        }

        bool show = !store.visible;
        store.SetVisible(show);
        // Hiding the guides also ends edit mode, because there is nothing to select while they are
        // invisible.
        if (!show && overlay != null)
            overlay.SetEditMode(false);
    }

    /// <summary>
    /// Polls the accent every frame and restyles only when its value changes, so a theme switch
    /// recolours the button without an event.
    /// </summary>
    private void Update()
    {
        Color current = CurrentAccent();
        if (current == appliedAccent)
            return;
        appliedAccent = current;
        SyncFab();
    }

    private Color CurrentAccent()
    {
        if (theme != null)
            return theme.GetAccentVivid();
        return fallbackColor;
    }

    private void SyncFab()
    {
        if (fab == null)
            return;

        // The theme may not exist yet during Initialize, so each sync looks for it again.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // On (guides showing) = accent-vivid state.
        if (store != null && store.visible)
        {
            Color color = CurrentAccent();
            fab.AddToClassList("accent-fg");
            fab.style.color = color;
            // The border is applied inline as well as through the class.
            fab.AddToClassList("accent-vivid-border");
            // The 1px width is set inline, so the border shows even if the stylesheet class gives
            // no width.
            fab.style.borderTopWidth = 1f;
            fab.style.borderRightWidth = 1f;
            fab.style.borderBottomWidth = 1f;
            fab.style.borderLeftWidth = 1f;
            if (theme != null)
                theme.SetBorderColor(fab, color);
        }
        else
        {
            fab.RemoveFromClassList("accent-fg");
            fab.RemoveFromClassList("accent-vivid-border");
            // StyleKeyword.Null removes the inline values, so the stylesheet controls the look
            // again. The border colours set through the theme are cleared here too.
            fab.style.color = StyleKeyword.Null;
            fab.style.borderTopWidth = StyleKeyword.Null;
            fab.style.borderRightWidth = StyleKeyword.Null;
            fab.style.borderBottomWidth = StyleKeyword.Null;
            fab.style.borderLeftWidth = StyleKeyword.Null;
            fab.style.borderTopColor = StyleKeyword.Null;
            fab.style.borderRightColor = StyleKeyword.Null;
            fab.style.borderBottomColor = StyleKeyword.Null;
            fab.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
