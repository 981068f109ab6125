/*
 * Turns the painted avatar into upload images. ExportClothing hides the guide layer, and
 * optionally base layer 0, then composites each clothing part's submesh. It copies only that
 * part's template rectangles onto a transparent 1024 canvas and exports it; a finally block
 * re-shows only the layers it hid and destroys the canvas. ExportFace exports the head composite
 * as is, without remapping. Both first pass Ready, which requires every reference and a loaded
 * avatar.
 */
using UnityEngine;

public class PolytoriaClothingExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public PolytoriaAvatarController avatar;
    public StatusBarController statusBar;

    public string guideLayerName = "Template Guide";
    public bool hideBaseLayer = true;
    public string clothingFileName = "polytoria_clothing";
    public string faceFileName = "polytoria_face";

    public void ExportClothing()
    {
        if (!Ready())
        {
            return;
        }

        // Earlier visibility is recorded so that afterwards only layers that were visible are
        // shown again.
        int guideIndex = layerManager.FindLayerByName(guideLayerName);
        bool guideVisible = guideIndex >= 0 && layerManager.IsLayerVisible(guideIndex);
        bool baseVisible = layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0);

        if (guideIndex >= 0 && guideVisible)
        {
            layerManager.SetLayerVisible(guideIndex, false);
        }

        if (hideBaseLayer && baseVisible)
        {
            layerManager.SetLayerVisible(0, false);
        }

        // Declared outside try so the finally block can destroy it on every path.
        Texture2D canvas = null;

        try
        {
            int size = PolytoriaTemplateMap.CanvasSize;
            canvas = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // A new Color32 array is all zero, so any area outside the part rectangles stays fully
            // transparent.
            Color32[] clear = new Color32[size * size];
            canvas.SetPixels32(clear);

            int exported = 0;

            foreach (PolytoriaTemplateMap.Part part in PolytoriaTemplateMap.ClothingParts)
            {
                // Parts with no matching submesh, or whose composite fails, are skipped and not
                // counted.
                int submesh = avatar.GetPartSubmeshIndex(part);
                if (submesh < 0)
                {
                    continue;
                }

                Texture2D piece = layeredExporter.GetSubmeshComposite(submesh, false);
                if (piece == null)
                {
                    continue;
                }

                CopyIslands(piece, canvas, PolytoriaTemplateMap.RectsForPart(part));
                Destroy(piece);
                exported++;
            }

            canvas.Apply();

            // Returning here still runs the finally block, which restores layers and frees the
            // canvas.
            if (exported == 0)
            {
                Report("No Polytoria clothing parts found to export.", true);
                return;
            }

            textureExporter.ExportSingleTexture(canvas, clothingFileName);
            Report("Polytoria clothing composited from " + exported + " parts. Upload the PNG as a Shirt or Pants at polytoria.com/create.", false);
        }
        finally
        {
            if (guideIndex >= 0 && guideVisible)
            {
                layerManager.SetLayerVisible(guideIndex, true);
            }

            if (hideBaseLayer && baseVisible)
            {
                layerManager.SetLayerVisible(0, true);
            }

            if (canvas != null)
            {
                Destroy(canvas);
            }
        }
    }

    public void ExportFace()
    {
        if (!Ready())
        {
            return;
        }

        int headIndex = avatar.GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);
        if (headIndex < 0)
        {
            Report("No Head submesh found.", true);
            return;
        }

        int guideIndex = layerManager.FindLayerByName(guideLayerName);
        bool guideVisible = guideIndex >= 0 && layerManager.IsLayerVisible(guideIndex);
        if (guideIndex >= 0 && guideVisible)
        {
            layerManager.SetLayerVisible(guideIndex, false);
        }

        try
        {
            // The head texture is exported at its composite size; no template rectangles apply to
            // it.
            Texture2D face = layeredExporter.GetSubmeshComposite(headIndex, false);
            if (face == null)
            {
                Report("Could not composite the Head texture.", true);
                return;
            }

            textureExporter.ExportSingleTexture(face, faceFileName);
            Destroy(face);
        }
        finally
        {
            if (guideIndex >= 0 && guideVisible)
            {
                layerManager.SetLayerVisible(guideIndex, true);
            }
        }
    }

    /// <summary>
    /// Missing references fail silently; only an unloaded avatar produces a message.
    /// </summary>
    bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || textureExporter == null || avatar == null)
        {
            return false;
        }

        if (!avatar.IsPolytoriaAvatarLoaded())
        {
            Report("Load the Polytoria avatar first (Mesh window > Starters > Polytoria).", true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rectangles are converted from top-down template rows to Unity's bottom-up rows. A composite
    /// already at canvas size is block-copied. Any other size is resampled bilinearly at canvas
    /// texel centres: for x = 351, the first u is 351.5 / 1024 ≈ 0.343.
    /// </summary>
    void CopyIslands(Texture2D source, Texture2D canvas, RectInt[] rects)
    {
        int size = PolytoriaTemplateMap.CanvasSize;
        bool sameSize = source.width == size && source.height == size;

        foreach (RectInt rect in rects)
        {
            int unityY = PolytoriaTemplateMap.ToUnityY(rect);

            if (sameSize)
            {
                Color[] block = source.GetPixels(rect.x, unityY, rect.width, rect.height);
                canvas.SetPixels(rect.x, unityY, rect.width, rect.height, block);
                continue;
            }

            for (int j = 0; j < rect.height; j++)
            {
                // The 0.5 offset samples the texel centre, not its corner.
                float v = (unityY + j + 0.5f) / size;
                for (int i = 0; i < rect.width; i++)
                {
                    float u = (rect.x + i + 0.5f) / size;
                    canvas.SetPixel(rect.x + i, unityY + j, source.GetPixelBilinear(u, v));
                }
            }
        }
    }

    void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[PolytoriaClothing] " + message);
        }
        else
        {
            Debug.Log("[PolytoriaClothing] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
