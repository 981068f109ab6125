using UnityEngine;

/// <summary>
/// Tells whether the painted model has changed since it was last exported: any change of the
/// layers, the paint or an undo/redo after <see cref="MarkExported"/> makes it dirty.
/// </summary>
public class ExportDirtyTracker : MonoBehaviour
{
    [Tooltip("Paint engine whose paint, clears and undo/redo count as changes.")]
    public PaintEngine paintEngine;
    [Tooltip("Layer manager whose layer changes count as changes.")]
    public LayerManager layerManager;

    /// <summary>The file (or first file and count) the last export wrote.</summary>
    public string lastExportDescription = "";

    bool dirty;
    bool exportedOnce;
    PaintEngine hookedEngine;
    LayerManager hookedLayers;

    void Update()
    {
        if (hookedEngine != paintEngine)
        {
            if (hookedEngine != null)
            {
                hookedEngine.OnPaintReady -= MarkChanged;
                hookedEngine.OnPaintCleared -= MarkChanged;
                hookedEngine.AfterUndoRedo -= MarkChanged;
            }
            hookedEngine = paintEngine;
            if (hookedEngine != null)
            {
                hookedEngine.OnPaintReady += MarkChanged;
                hookedEngine.OnPaintCleared += MarkChanged;
                hookedEngine.AfterUndoRedo += MarkChanged;
            }
        }
        if (hookedLayers != layerManager)
        {
            if (hookedLayers != null) hookedLayers.OnLayersChanged -= MarkChanged;
            hookedLayers = layerManager;
            if (hookedLayers != null) hookedLayers.OnLayersChanged += MarkChanged;
        }
    }

    void OnDestroy()
    {
        paintEngine = null;
        layerManager = null;
        Update();
    }

    /// <summary>Records a change the exported files do not have.</summary>
    public void MarkChanged()
    {
        dirty = true;
    }

    /// <summary>Records a finished export of <paramref name="description"/>; the model is clean again.</summary>
    public void MarkExported(string description)
    {
        lastExportDescription = description ?? "";
        exportedOnce = true;
        dirty = false;
    }

    /// <summary>True when there are changes since the last export (or paint was never exported).</summary>
    public bool IsDirty()
    {
        return dirty || (!exportedOnce && paintEngine != null && paintEngine.isPainting);
    }
}
