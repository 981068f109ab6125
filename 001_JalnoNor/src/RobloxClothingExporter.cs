/*
 * Exports painted Roblox clothing sheets by compositing each body part's submesh, cutting its
 * faces out at the template's face rects and pasting them into one output image, which is then
 * saved. Each export first checks Ready. It then hides the guide and base layers through
 * HideExcludedLayers, recording what it hid in a HiddenLayers value, and restores exactly those
 * layers in a finally block. Shirt and Pants share ExportGarment, which fills a fixed 585 by 559
 * canvas from the garment's parts, while the T-Shirt path resamples only the torso's front face
 * into a square.
 */
using UnityEngine;

/// <summary>
/// Bakes the Roblox Shirt, Pants and T-Shirt textures.
///
/// Each submesh is composited through <see cref="LayeredTextureExporter.GetSubmeshComposite"/>.
/// The guide layer is hidden while exporting so the template's lines do not end up in the
/// garment, and the model's own base layer is hidden too, so only the artist's paint is exported.
/// </summary>
public class RobloxClothingExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public RobloxAvatarController avatar;
    public StatusBarController statusBar;

    /// <summary>Name of the guide layer - matched exactly, since it is excluded by name.</summary>
    public string guideLayerName = "Template Guide";

    /// <summary>
    /// When true, layer index 0 is treated as the base layer and hidden during export, and
    /// RestoreLayers re-shows it only if this is still true.
    /// </summary>
    public bool hideBaseLayer = true;

    public string shirtFileName = "roblox_shirt";
    public string pantsFileName = "roblox_pants";
    public string tshirtFileName = "roblox_tshirt";

    /// <summary>Sampling passed to the resampler when copying; 1 point-samples the composite.</summary>
    public int downscaleSamples = 3;

    /// <summary>Edge of the square T-Shirt image, taken from the torso's front face.</summary>
    public int tshirtSize = 512;

    public void ExportShirt()
    {
        ExportGarment(RobloxTemplateMap.Garment.Shirt, shirtFileName, "Shirt");
    }

    public void ExportPants()
    {
        ExportGarment(RobloxTemplateMap.Garment.Pants, pantsFileName, "Pants");
    }

    /// <summary>The torso's front face on its own, for Roblox's T-Shirt format. The face is
    /// located on the composite's real size and resampled to <see cref="tshirtSize"/>.</summary>
    public void ExportTShirt()
    {
        if (!Ready())
        {
            return;
        }

        int torsoIndex = avatar.GetPartSubmeshIndex(RobloxTemplateMap.Part.Torso);
        if (torsoIndex < 0)
        {
            Report("No Torso submesh found - cannot export a T-Shirt.", true);
            return;
        }

        // Starting from None (guide index -1, both flags false) means the finally block restores
        // nothing if something throws before any layer is hidden.
        HiddenLayers hidden = HiddenLayers.None;
        Texture2D output = null;

        // Every early return inside this try, including a failed save, still runs the finally
        // block, so the hidden layers come back and the output texture is destroyed.
        try
        {
            HideExcludedLayers(ref hidden);

            Texture2D torso = layeredExporter.GetSubmeshComposite(torsoIndex, false);
            if (torso == null)
            {
                Report("Could not composite the Torso texture.", true);
                return;
            }

            // Clamped to at least 8 pixels, so a tshirtSize of 0 yields an 8x8 image.
            int size = Mathf.Max(8, tshirtSize);
            // The face rect is mapped onto the composite's actual width and height, so a torso
            // painted at any resolution gives the same region.
            RectInt source = RobloxTemplateMap.RectToUnity(
                RobloxTemplateMap.FaceRect(RobloxTemplateMap.Part.Torso,
                                           RobloxTemplateMap.Face.Front),
                torso.width, torso.height);

            Color32[] block = new Color32[size * size];
            CopyRect(torso.GetPixels32(), torso.width, torso.height, source,
                     block, size, size, new RectInt(0, 0, size, size));
            // Only the pixel block is needed from here on, so the composite is destroyed right
            // after the copy.
            Object.Destroy(torso);

            output = new Texture2D(size, size, TextureFormat.RGBA32, false);
            output.SetPixels32(block);
            output.Apply();

            // A false result from the save aborts without a success message.
            if (!textureExporter.ExportSingleTexture(output, tshirtFileName, "", "Save Texture", false)) return;
            Report("T-Shirt exported (" + size + "x" + size + ", the torso's front face). Upload "
                 + "it as a T-Shirt at create.roblox.com.", false);
        }
        finally
        {
            RestoreLayers(hidden);
            if (output != null)
            {
                Object.Destroy(output);
            }
        }
    }

    private void ExportGarment(RobloxTemplateMap.Garment garment, string fileName, string label)
    {
        if (!Ready())
        {
            return;
        }

        HiddenLayers hidden = HiddenLayers.None;
        Texture2D canvas = null;

        try
        {
            HideExcludedLayers(ref hidden);

            // The canvas size does not depend on the composites' resolutions; each face rect is
            // rescaled to it by RectToUnity.
            int width = 585;
            int height = 559;

            canvas = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Color32 defaults to all zeros, so any sheet area not covered by a pasted face stays
            // fully transparent.
            Color32[] block = new Color32[width * height];

            int exported = 0;
            // A part with no submesh or no composite is skipped rather than failing the export,
            // and exported counts only the parts actually pasted.
            foreach (RobloxTemplateMap.Part part in RobloxTemplateMap.PartsForGarment(garment))
            {
                int index = avatar.GetPartSubmeshIndex(part);
                if (index < 0)
                {
                    continue;
                }

                Texture2D composite = layeredExporter.GetSubmeshComposite(index, false);
                if (composite == null)
                {
                    continue;
                }

                CopyFaces(composite, block, width, height, part);
                Object.Destroy(composite);
                exported++;
            }

            // With nothing pasted, the canvas is never written and no file is saved.
            if (exported == 0)
            {
                Report("No Roblox " + label.ToLowerInvariant() + " parts found to export.", true);
                return;
            }

            canvas.SetPixels32(block);
            canvas.Apply();

            if (!textureExporter.ExportSingleTexture(canvas, fileName, "", "Save Texture", false)) return;
            Report(label + " exported (" + width + "x" + height + ", " + exported + " parts). "
                 + "NOTE: the torso is included in BOTH the Shirt and the Pants. Upload at "
                 + "create.roblox.com (10 Robux per 2D item, then moderation).", false);
        }
        finally
        {
            RestoreLayers(hidden);
            if (canvas != null)
            {
                Object.Destroy(canvas);
            }
        }
    }

    /// <summary>
    /// Pastes every face of one part at its Roblox sheet rect - the same FaceRect the guide was
    /// drawn from, so a garment lines up with the guide. Faces with zero area are skipped.
    /// </summary>
    private void CopyFaces(Texture2D source, Color32[] dst, int dw, int dh,
                            RobloxTemplateMap.Part part)
    {
        int sw = source.width;
        int sh = source.height;
        Color32[] src = source.GetPixels32();

        foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
        {
            RectInt faceRect = RobloxTemplateMap.FaceRect(part, face);
            if (faceRect.width <= 0 || faceRect.height <= 0)
            {
                continue;
            }

            // The same template rect is converted twice, once to the composite's size to read from
            // and once to the canvas size to write to; this is what rescales each face.
            CopyRect(
                src, sw, sh, RobloxTemplateMap.RectToUnity(faceRect, sw, sh),
                dst, dw, dh, RobloxTemplateMap.RectToUnity(faceRect, dw, dh));
        }
    }

    /// <summary>
    /// Copies a source rect into a destination rect, resampled with
    /// <see cref="downscaleSamples"/>.
    /// </summary>
    private void CopyRect(Color32[] src, int sw, int sh, RectInt s,
                           Color32[] dst, int dw, int dh, RectInt d)
    {
        RobloxTemplateResampler.CopyRect(src, sw, sh, s, dst, dw, dh, d, downscaleSamples);
    }

    #region Layer hiding

    /// <summary>
    /// The struct is passed by ref so each field is recorded the moment its layer is hidden,
    /// keeping the caller's copy accurate even if a later step throws.
    /// </summary>
    private void HideExcludedLayers(ref HiddenLayers h)
    {
        // A negative index means no guide layer was found, and both hiding and restoring then skip
        // it.
        h.guideIndex = layerManager.FindLayerByName(guideLayerName);
        if (h.guideIndex >= 0 && layerManager.IsLayerVisible(h.guideIndex))
        {
            h.guideWasVisible = true;
            layerManager.SetLayerVisible(h.guideIndex, false);
        }

        // Only a visible layer is hidden and flagged, so a layer the user had already hidden stays
        // hidden after RestoreLayers.
        if (hideBaseLayer && layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0))
        {
            h.baseWasVisible = true;
            layerManager.SetLayerVisible(0, false);
        }
    }

    private void RestoreLayers(HiddenLayers h)
    {
        if (h.guideIndex >= 0 && h.guideWasVisible)
        {
            layerManager.SetLayerVisible(h.guideIndex, true);
        }

        if (hideBaseLayer && h.baseWasVisible)
        {
            layerManager.SetLayerVisible(0, true);
        }
    }

    #endregion

    private bool Ready()
    {
        // Missing references fail silently; only an avatar that is not loaded is reported to the
        // user.
        if (paintEngine == null || layerManager == null || layeredExporter == null
            || textureExporter == null || avatar == null)
        {
            return false;
        }

        if (!avatar.IsRobloxAvatarLoaded())
        {
            Report("Load the Roblox avatar first (Mesh window > Starters > Roblox).", true);
            return false;
        }

        return true;
    }

    private void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[RobloxClothing] " + message);
        }
        else
        {
            Debug.Log("[RobloxClothing] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }

    /// <summary>
    /// Records which excluded layers this export itself hid, so RestoreLayers undoes only its own
    /// changes.
    /// </summary>
    private struct HiddenLayers
    {
        public int guideIndex;
        public bool guideWasVisible;
        public bool baseWasVisible;

        public static HiddenLayers None
        {
            get { return new HiddenLayers { guideIndex = -1 }; }
        }
    }
}
