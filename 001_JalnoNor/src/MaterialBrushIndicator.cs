/*
 * Adds a pill button beside the colour fab that shows the albedo map of the material the brush is
 * armed with, and moves an accent ring between the two fabs. Initialize finds the UI root and
 * builds the pill next to #color-fab. It then subscribes Refresh to the brush's change event and
 * calls Refresh once, so the pill exists before it is first styled. Refresh remembers the last
 * armed set, so after the brush is disarmed the pill can still show that set's albedo. Clicking
 * the pill opens the catalogue window, or reports on the status bar when the window is not wired.
 */
using System;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The overlay in the corner: the material the brush is loaded with, as a pill.</summary>
public class MaterialBrushIndicator : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    public OnlineMaterialWindowController materialsWindow;
    public UIThemeController theme;
    public StatusBarController statusBar;

    private VisualElement root;
    private Button fab;
    private VisualElement colorFab;
    private Texture2D globeIcon;
    /// <summary>The material we last had loaded. Kept through "armed with none" so the overlay still shows the last one.</summary>
    private OnlineMaterialSet lastSet;

    public void Initialize(UIDocument doc, MaterialBrushController brush)
    {
        // A null brush keeps whatever was assigned in the inspector rather than clearing it.
        if (brush != null)
        {
            materialBrush = brush;
        }

        // Without a root there is nothing to attach to and no event is subscribed, so OnDestroy's
        // unsubscribe then removes nothing.
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        root = doc.rootVisualElement;

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        globeIcon = Resources.Load<Texture2D>("Icons/globe");
        // The colour fab is looked up as a Button first and then as any VisualElement, so either
        // kind of element named color-fab can anchor the pill.
        colorFab = root.Q<Button>("color-fab");
        if (colorFab == null)
        {
            colorFab = root.Q<VisualElement>("color-fab");
        }

        Build();

        if (materialBrush != null)
        {
            // Subscribing after Build means each change event finds the pill either in place or
            // known to be missing.
            materialBrush.OnActiveMaterialChanged += Refresh;
        }

        Refresh();
    }

    public void OnDestroy()
    {
        if (materialBrush != null)
        {
            materialBrush.OnActiveMaterialChanged -= Refresh;
        }
    }

    /// <summary>
    /// The one control: a pill showing the material the brush is loaded with; clicking opens the catalogue.
    /// </summary>
    void Build()
    {
        if (colorFab == null || colorFab.parent == null)
        {
            // Nothing to sit next to, so no fallback anchor is invented.
            Debug.LogWarning("[MaterialBrushIndicator] No #color-fab to sit beside, so the armed-material fab was not built. Renamed in the UXML?");
            return;
        }

        fab = new Button();
        fab.name = "material-fab";
        fab.AddToClassList("color-fab");
        fab.AddToClassList("material-fab");
        fab.clicked += OnFabClicked;

        VisualElement parent = colorFab.parent;
        // Inserting at the colour fab's index puts the pill just before it among its siblings; Add
        // is the fallback when the index is negative.
        int index = parent.IndexOf(colorFab);
        if (index >= 0)
        {
            parent.Insert(index, fab);
        }
        else
        {
            parent.Add(fab);
        }
    }

    /// <summary>Opens the catalogue.</summary>
    void OnFabClicked()
    {
        if (materialsWindow != null)
        {
            materialsWindow.SetOpen(true);
            return;
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("PBR Materials is not wired, so it could not be opened.");
        }
    }

    /// <summary>Returns the set only if it has an albedo map to show, otherwise null.</summary>
    OnlineMaterialSet UsableSet(OnlineMaterialSet set)
    {
        if (set == null)
        {
            return null;
        }

        // A set without an albedo map has no face to show, so a remembered set like that is
        // treated as none.
        if (set.Map(PaintChannel.Albedo) == null)
        {
            return null;
        }

        return set;
    }

    /// <summary>
    /// Refreshes the pill against the brush's current state.
    /// Called whenever the loaded material changes.
    /// </summary>
    public void Refresh()
    {
        bool hasMaterial = materialBrush != null && materialBrush.activeSet != null;
        bool active = materialBrush != null && materialBrush.IsActive;

        // lastSet is only overwritten, never cleared, so it survives the brush being disarmed.
        if (hasMaterial)
        {
            lastSet = materialBrush.activeSet;
        }

        if (fab != null)
        {
            // An armed set is shown even without an albedo map; that case falls to the else branch
            // below, where the tooltip carries the brush's refusal text.
            OnlineMaterialSet shown = hasMaterial ? materialBrush.activeSet : UsableSet(lastSet);
            Texture2D face = shown != null ? shown.Map(PaintChannel.Albedo) : null;

            bool hasFace = face != null;
            fab.EnableInClassList("material-fab-empty", !hasFace);

            if (hasFace)
            {
                fab.style.backgroundImage = new StyleBackground(face);
                fab.style.unityBackgroundImageTintColor = Color.white;
                fab.style.backgroundColor = new Color(0.1f, 0.11f, 0.13f, 1f);
                if (hasMaterial)
                {
                    fab.tooltip = "The brush is holding " + materialBrush.ActiveMaterialName +
                        ". Every stroke lays down its color, bumps, roughness, metal and occlusion together. " +
                        "Click to open PBR Materials and pick another - or pick a color, a texture, an overlay or the clone stamp and the brush puts this one down.";
                }
                else
                {
                    fab.tooltip = "Last material: " + NameOf(shown) + ". Click to open PBR Materials and pick one to paint with.";
                }
            }
            else
            {
                fab.style.backgroundColor = Color.black;
                // With no face, the globe icon is drawn at half opacity on black, or no image is
                // set if the icon failed to load.
                fab.style.backgroundImage = globeIcon != null ? new StyleBackground(globeIcon) : default;
                fab.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, 0.5f);
                fab.tooltip = hasMaterial
                    ? materialBrush.ArmRefusal + " Click to open PBR Materials and pick a different one."
                    : "No material loaded. Click to open PBR Materials and pick one; it will appear here, and painting with it lays down its color, bumps, roughness, metal and occlusion together.";
            }
        }

        // This runs even when the pill was never built, because SetRing skips null elements and
        // the colour fab still gets its ring.
        RefreshActiveRing(active);
    }

    string NameOf(OnlineMaterialSet set)
    {
        if (set == null || set.asset == null)
        {
            return "that material";
        }

        // A null asset or an empty title falls back to a generic phrase.
        return string.IsNullOrEmpty(set.asset.title) ? "that material" : set.asset.title;
    }

    /// <summary>
    /// Puts the active ring on the material fab while the brush is armed, and on the colour fab otherwise.
    /// </summary>
    void RefreshActiveRing(bool armed)
    {
        // The ring goes on the pill while the brush is active and on the colour fab otherwise,
        // never on both at once.
        SetRing(fab, armed);
        SetRing(colorFab, !armed);

        if (colorFab != null)
        {
            // The colour fab is forced visible and fully opaque on every refresh, so it stays
            // shown alongside the pill.
            colorFab.style.opacity = 1f;
            colorFab.style.display = DisplayStyle.Flex;
        }
    }

    void SetRing(VisualElement e, bool active)
    {
        if (e == null)
        {
            return;
        }

        if (active)
        {
            e.AddToClassList("fab-active");
            // Without a theme, only the fab-active class marks the ring and no inline accent
            // colour is set.
            if (theme != null)
            {
                Color accent = theme.GetAccentVivid();
                e.style.borderTopColor = accent;
                e.style.borderRightColor = accent;
                e.style.borderBottomColor = accent;
                e.style.borderLeftColor = accent;
            }
        }
        else
        {
            e.RemoveFromClassList("fab-active");
            // Setting the borders to StyleKeyword.Null drops the inline colour so the stylesheet's
            // border colour applies again.
            e.style.borderTopColor = StyleKeyword.Null;
            e.style.borderRightColor = StyleKeyword.Null;
            e.style.borderBottomColor = StyleKeyword.Null;
            e.style.borderLeftColor = StyleKeyword.Null;
        }
    }

}
