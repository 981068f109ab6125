using UnityEngine;

/*
 * The Ideal Texels layer rule, on its own so its state machine can be checked separately.
 *
 * The Ideal Texels measurement lives on its own layer named Ideal Texels:
 *
 *   - Ideal Texels layer already exists, visible  -> it is made the active layer.
 *   - Ideal Texels layer exists, hidden           -> it is made visible again, then active.
 *   - No Ideal Texels layer                       -> one is added, named, made visible and
 *                                                    activated.
 *
 * The name search matches the exact name "Ideal Texels" (case-insensitive, ignoring surrounding
 * whitespace), so no other layer is reused.
 */
public static class IdealTexelsLayerRule
{
    /// <summary>The user-facing name, and the exact match the name search uses.</summary>
    public const string LayerName = "Ideal Texels";

    /// <summary>True exactly when a layer's name is the Ideal Texels name. Case-insensitive.</summary>
    public static bool IsIdealTexelsName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return string.Equals(name.Trim(), LayerName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The index of the Ideal Texels layer - searched from the top, -1 when there is none.</summary>
    public static int Find(LayerManager layers)
    {
        if (layers == null) return -1;
        // Searching from the top, the highest-indexed matching layer wins when there are several.
        for (int i = layers.GetLayerCount() - 1; i >= 0; i--)
            if (IsIdealTexelsName(layers.GetLayerName(i))) return i;
        return -1;
    }

    /// <summary>
    /// The state machine. Returns true when an Ideal Texels layer is active and visible afterwards.
    /// </summary>
    public static bool Ensure(LayerManager layers)
    {
        // Without at least one layer there is nothing for AddLayer to sit on, so the rule gives
        // up.
        if (layers == null || !layers.HasLayers()) return false;

        int idx = Find(layers);
        if (idx >= 0)
        {
            // already there, hidden or not - turn it back on
            if (!Reveal(layers, idx)) return false;
            // Activation comes after visibility, so Verify reads a layer that is already shown.
            layers.SetActiveLayer(idx);
            return Verify(layers);
        }
        layers.AddLayer();
        // The new layer's index is read back as the active one, so this relies on AddLayer
        // activating what it adds.
        int created = layers.GetActiveLayerIndex();
        if (created < 0) return false;
        layers.RenameLayer(created, LayerName);
        if (!Reveal(layers, created)) return false;
        layers.SetActiveLayer(created);
        return Verify(layers);
    }

    /// <summary>
    /// Turns the given layer's visibility on through the guarded setter. True once the layer
    /// reads visible afterwards.
    /// </summary>
    public static bool Reveal(LayerManager layers, int index)
    {
        if (layers == null || index < 0) return false;
        // A layer that is already visible skips the setter entirely.
        if (layers.IsLayerVisible(index)) return true;
        layers.SetLayerVisibleGuarded(index, true);
        // The result is read back instead of trusted, since the guarded setter may refuse the
        // change.
        return layers.IsLayerVisible(index);
    }

    /// <summary>The postconditions the rule guarantees, read back from the live manager.</summary>
    private static bool Verify(LayerManager layers)
    {
        int active = layers.GetActiveLayerIndex();
        if (active < 0) return false;
        // Both checks are made on the live manager, so a rename or visibility change that did not
        // take makes Ensure return false.
        return IsIdealTexelsName(layers.GetLayerName(active)) && layers.IsLayerVisible(active);
    }
}
