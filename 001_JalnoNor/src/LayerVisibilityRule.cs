using UnityEngine;

/// <summary>
/// A layer's eye decides whether the brush may paint on it: when the active
/// layer is hidden, strokes are refused instead of landing somewhere the user
/// cannot see.
/// </summary>
public static class LayerVisibilityRule
{
    /// <summary>
    /// True when the active layer is painted with its eye closed. Strokes
    /// are refused then rather than going somewhere the user cannot see.
    /// </summary>
    public static bool ActiveLayerRefusesPaint(LayerManager layers)
    {
        // No layer manager, no layers or no active layer all count as paintable, so the rule only
        // blocks a stroke when it can point at a hidden layer.
        if (layers == null) return false;
        int count = layers.GetLayerCount();
        if (count <= 0) return false;

        int index = layers.GetActiveLayerIndex();
        if (index < 0) return false;

        return !layers.IsLayerVisible(index);
    }
}
