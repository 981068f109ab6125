using System.Collections.Generic;
using UnityEngine;

/// <summary>Pastes the clipboard image as a new layer on one submesh (empty on the others).</summary>
public class PasteIntoLayerController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    public void PasteAsNewLayer(int positional)
    {
        if (layerManager == null || paintEngine == null || !layerManager.HasLayers()) return;
        if (!CWClipboardBridge.HasImage() || !CWClipboardBridge.TryGetImageTexture(out Texture2D image) || image == null)
        {
            Debug.LogWarning("[PasteIntoLayer] The clipboard holds no readable image.");
            return;
        }
        List<Texture> perSubmesh = new List<Texture>();
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++) perSubmesh.Add(i == positional ? image : null);
        int index = layerManager.AddImageLayerUndoablePerSubmesh("Pasted", perSubmesh);
        Destroy(image);
        Debug.Log("[PasteIntoLayer] Pasted into new layer " + index + " on submesh " + positional + ".");
    }
}
