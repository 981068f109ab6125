/// <summary>
/// Where the diagnosis scans paint: a layer named Diagnosis. An existing one (matched by name,
/// case-insensitive, surrounding whitespace ignored) is revealed and made active; with none, one
/// is added, named, revealed and made active.
/// </summary>
public static class DiagnosisLayerRule
{
    /// <summary>True exactly when a layer's name is the Diagnosis name.</summary>
    public static bool IsDiagnosisName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return string.Equals(name.Trim(), PaintDiagnosisController.DiagnosisLayerName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The index of the Diagnosis layer, searched from the top; -1 when there is none.</summary>
    public static int Find(LayerManager layers)
    {
        if (layers == null) return -1;
        for (int i = layers.GetLayerCount() - 1; i >= 0; i--)
            if (IsDiagnosisName(layers.GetLayerName(i))) return i;
        return -1;
    }

    /// <summary>True when a Diagnosis layer is active and visible afterwards.</summary>
    public static bool Ensure(LayerManager layers)
    {
        if (layers == null || !layers.HasLayers()) return false;
        int idx = Find(layers);
        if (idx < 0)
        {
            layers.AddLayer();
            idx = layers.GetActiveLayerIndex();
            if (idx < 0) return false;
            layers.RenameLayer(idx, PaintDiagnosisController.DiagnosisLayerName);
        }
        if (!Reveal(layers, idx)) return false;
        layers.SetActiveLayer(idx);
        int active = layers.GetActiveLayerIndex();
        return active >= 0 && IsDiagnosisName(layers.GetLayerName(active)) && layers.IsLayerVisible(active);
    }

    /// <summary>Turns the layer visible through the guarded setter; true once it reads visible.</summary>
    public static bool Reveal(LayerManager layers, int index)
    {
        if (layers == null || index < 0) return false;
        if (layers.IsLayerVisible(index)) return true;
        layers.SetLayerVisibleGuarded(index, true);
        return layers.IsLayerVisible(index);
    }
}
