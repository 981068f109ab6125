using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The favourite swatches: colours the user keeps, an "Auto" group regenerated from the painted
/// model or a palette, and online materials kept as favourites. The colours are shown as a strip
/// in the colour window; clicking one makes it the brush colour. The project keeps them.
/// </summary>
public class ColorFavoritesController : MonoBehaviour
{
    public PaintEngine paintEngine;

    [Tooltip("Most swatches kept; the oldest user swatch goes first.")]
    public int maxFavorites = 48;

    public List<ProjectData.FavoriteInfo> favorites = new List<ProjectData.FavoriteInfo>();
    public List<OnlineMaterialSet> materials = new List<OnlineMaterialSet>();

    /// <summary>Raised after the swatches change.</summary>
    public event Action OnFavoritesChanged;

    /// <summary>Name of the strip that shows the swatches.</summary>
    public const string StripName = "color-favorites";

    VisualElement strip;

    /// <summary>Puts the swatch strip in the colour window (the document root when there is none).</summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q<VisualElement>("color-popover") ?? root;
        if (strip == null)
        {
            strip = new VisualElement { name = StripName };
            strip.AddToClassList("color-favorites");
            strip.style.flexDirection = FlexDirection.Row;
            strip.style.flexWrap = Wrap.Wrap;
        }
        host.Add(strip);
        OnFavoritesChanged -= Rebuild;
        OnFavoritesChanged += Rebuild;
        Rebuild();
    }

    /// <summary>Replaces every swatch with the given ones (a project's), keeping the cap.</summary>
    public void ReplaceAll(List<ProjectData.FavoriteInfo> list)
    {
        favorites.Clear();
        if (list != null)
            foreach (ProjectData.FavoriteInfo f in list)
                if (f != null) favorites.Add(f);
        if (favorites.Count > maxFavorites) favorites.RemoveRange(0, favorites.Count - maxFavorites);
        OnFavoritesChanged?.Invoke();
    }

    /// <summary>The user's swatches first, then the Auto group under its own label.</summary>
    void Rebuild()
    {
        if (strip == null) return;
        strip.Clear();
        foreach (ProjectData.FavoriteInfo f in favorites.FindAll(f => !f.isAuto))
            strip.Add(Swatch(f));
        List<ProjectData.FavoriteInfo> auto = favorites.FindAll(f => f.isAuto);
        if (auto.Count > 0)
        {
            Label label = new Label("Auto");
            label.AddToClassList("color-favorites-auto-label");
            strip.Add(label);
        }
        foreach (ProjectData.FavoriteInfo f in auto)
            strip.Add(Swatch(f));
        strip.style.display = favorites.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    Button Swatch(ProjectData.FavoriteInfo f)
    {
        Color c = f.color;
        Button b = new Button(() => { if (paintEngine != null) paintEngine.SetBrushColor(c); });
        b.AddToClassList("color-favorite-swatch");
        if (f.isAuto) b.AddToClassList("color-favorite-auto");
        b.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
        b.tooltip = (f.isAuto ? "Auto swatch" : "Favourite") + " #" + ColorUtility.ToHtmlStringRGB(c) + " - click to paint with it";
        return b;
    }

    /// <summary>Keeps the current brush colour as a favourite.</summary>
    public void AddCurrent()
    {
        if (paintEngine == null) return;
        Add(new ProjectData.FavoriteInfo { color = paintEngine.brushColor });
    }

    /// <summary>Adds a swatch to the Auto group.</summary>
    public void AddAuto(Color color)
    {
        Add(new ProjectData.FavoriteInfo { color = color, isAuto = true });
    }

    /// <summary>Drops the Auto group, keeping the user's own swatches.</summary>
    public void ClearAuto()
    {
        if (favorites.RemoveAll(f => f.isAuto) > 0) OnFavoritesChanged?.Invoke();
    }

    public void AddMaterial(OnlineMaterialSet set)
    {
        if (set == null || HoldsSet(set)) return;
        materials.Add(set);
        OnFavoritesChanged?.Invoke();
    }

    public bool HoldsSet(OnlineMaterialSet set)
    {
        return set != null && materials.Contains(set);
    }

    private void Add(ProjectData.FavoriteInfo info)
    {
        favorites.Add(info);
        while (favorites.Count > maxFavorites)
        {
            int oldest = favorites.FindIndex(f => !f.isAuto);
            favorites.RemoveAt(oldest >= 0 ? oldest : 0);
        }
        OnFavoritesChanged?.Invoke();
    }
}
