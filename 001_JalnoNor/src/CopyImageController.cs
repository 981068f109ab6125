/*
 * Copies either the composited result of one submesh's paint manager or one layer's texture to the
 * clipboard. Both paths read a texture, hand it to Copy and destroy it afterwards. Copy passes it
 * through TrialWatermark.MarkedCopyIfTrial before giving it to CWClipboardBridge.
 */
using UnityEngine;

/// <summary>Copies a canvas's painted result, or one layer, to the system clipboard as an image.</summary>
public class CopyImageController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    [Tooltip("The UV preview whose submesh a layer copy takes; submesh 0 without it.")]
    public UVPreviewPanel previewPanel;

    /// <summary>Copies the composite of submesh <paramref name="positional"/> (the first when negative).</summary>
    public void CopyResultToClipboard(int positional = -1)
    {
        if (paintEngine == null) return;
        // Any negative index falls back to manager 0, so the default of -1 copies the first
        // submesh.
        XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(positional < 0 ? 0 : positional);
        if (pm == null || !pm.Initialized)
        {
            Debug.LogWarning("[CopyImage] Nothing painted to copy.");
            return;
        }
        Texture2D tex = pm.GetResultTexture(true);
        Copy(tex, "painted result");
        // The read texture is destroyed once Copy returns, so Copy must not keep a reference to
        // it.
        Destroy(tex);
    }

    /// <summary>Copies layer <paramref name="index"/> of the previewed submesh.</summary>
    public void CopyLayerToClipboard(int index)
    {
        if (layerManager == null || !layerManager.HasLayers()) return;
        // Layer copies follow whichever submesh the preview panel shows.
        int submesh = previewPanel != null ? previewPanel.currentSubmeshIndex : 0;
        Texture2D tex = layerManager.ReadLayerTexture(index, submesh, 0, 0);
        if (tex == null) return;
        Copy(tex, "layer '" + layerManager.GetLayerName(index) + "'");
        Destroy(tex);
    }

    private static void Copy(Texture2D tex, string what)
    {
        Texture2D marked = TrialWatermark.MarkedCopyIfTrial(tex);
        if (CWClipboardBridge.TrySetImage(marked)) Debug.Log("[CopyImage] Copied the " + what + " (" + tex.width + " x " + tex.height + ").");
        else Debug.LogWarning("[CopyImage] The clipboard did not take the " + what + ".");
        // The marked texture may be tex itself, so it is destroyed only when it is a separate
        // object; tex is left for the caller to destroy.
        if (marked != tex) Destroy(marked);
    }
}
