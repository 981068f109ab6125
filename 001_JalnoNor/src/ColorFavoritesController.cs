using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The favourite swatches: colours the user keeps, an "Auto" group regenerated from the painted
/// model or a palette, and online materials kept as favourites.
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
