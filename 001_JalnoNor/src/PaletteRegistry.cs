/*
 * Builds the generator list on first access to Items and caches it, and Groups reduces that list
 * to its distinct group names.
 */
using System.Collections.Generic;

// Lazily built list of every palette generator, filled by each group's Register.
public static class PaletteRegistry
{
    private static List<PaletteGenerator> items;
    public static List<PaletteGenerator> Items
    {
        get
        {
            if (items != null) return items;
            items = new List<PaletteGenerator>();
            // Generators land in the list in the order of these Register calls.
            PaletteGenPreference.Register(items);
            PaletteGenFractals.Register(items);
            PaletteGenChaos.Register(items);
            PaletteGenNature.Register(items);
            PaletteGenSynthetic.Register(items);
            PaletteGenSkin.Register(items);
            return items;
        }
    }

    public static List<string> Groups()
    {
        List<string> g = new List<string>();
        List<PaletteGenerator> all = Items;
        // Each group name is added once, in order of first appearance.
        for (int i = 0; i < all.Count; i++)
            if (!g.Contains(all[i].group)) g.Add(all[i].group);
        return g;
    }
}
