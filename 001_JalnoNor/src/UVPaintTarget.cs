using UnityEngine;
using XDPaint;

/// <summary>
/// What the UV view paints into: the active layer of the submesh the preview shows, on the PBR
/// channel it displays (the albedo stack when it shows the composite).
/// </summary>
public class UVPaintTarget : MonoBehaviour
{
    public UVPreviewPanel previewPanel;
    public PaintEngine paintEngine;
    public JalnoNor.PBR.ChannelEraseTarget channelErase;
    LayerManager layerManager;

    /// <summary>The paint manager being painted and its active layer texture; null when none.</summary>
    public RenderTexture Resolve(out PaintManager manager)
    {
        manager = null;
        if (paintEngine == null || previewPanel == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(previewPanel.currentSubmeshIndex);
        if (pm == null || !pm.Initialized || paintEngine.IsPaintBlocked(pm)) return null;
        if (previewPanel.displayChannel != JalnoNor.PBR.PaintChannel.NONE)
        {
            PaintManager channel = paintEngine.ChannelManagerFor(pm, previewPanel.displayChannel);
            if (channel == null || !channel.Initialized) return null;
            pm = channel;
        }
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>();
        manager = pm;
        return layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
    }

    /// <summary>Ends a stroke: the layer's new pixels become one undo step.</summary>
    public void Commit(PaintManager manager)
    {
        if (manager == null) return;
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>();
        if (layerManager != null) layerManager.CommitActiveLayer(manager);
    }
}
