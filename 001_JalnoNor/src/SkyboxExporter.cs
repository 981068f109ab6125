using System.Collections.Generic;
using UnityEngine;
using JalnoNor.AssetForge;
using JalnoNor.Skybox;

/// <summary>
/// Gathers the six cube faces of the painted skybox and writes them as an
/// engine-ready sky: six separate images for cubemap engines, one panorama
/// for the rest, or one 4x3 cross.
/// </summary>
public class SkyboxExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public SkyboxController skybox;
    public StatusBarController statusBar;

    public string baseName = "skybox";
    public string guideLayerName = "Sky Guide";

    [Tooltip("Colour of the cross-layout cells no face covers.")]
    public Color32 crossFill = new Color32(0, 0, 0, 255);

    /// <summary>
    /// Writes the right files for the picked platform: six named faces for
    /// cubemap engines, one panorama otherwise.
    /// </summary>
    public void ExportSkybox()
    {
        if (!Ready()) return;

        // The stored index is clamped so a stale or out-of-range preference cannot index the
        // preset tables below.
        int preset = SkyboxMap.ClampPresetIndex(skybox.presetIndex);

        Texture2D[] faces = GatherFaces();
        if (faces == null)
        {
            Report("Skybox export failed - the faces could not be composited.", true);
            return;
        }

        // Whether the files become a panorama or six faces depends only on the preset, not on the
        // faces gathered.
        if (SkyboxMap.PresetIsEquirect(preset))
            ExportEquirect(faces, preset);
        else
            ExportCubeFaces(faces, preset);
    }

    // ----- Cube faces -------------------------------------------------------

    private void ExportCubeFaces(Texture2D[] faces, int preset)
    {
        TargetEngine target = SkyboxMap.PresetEngines[preset];
        int resolution = SkyboxMap.PresetCanvasResolution(preset);
        // The suffix array is indexed in CubeFace order, so suffixes[i] must name the face at
        // faces[i].
        string[] suffixes = EngineExportPreset.CubeFaceSuffixes(target);

        List<Texture2D> images = new List<Texture2D>(6);
        List<string> suffixList = new List<string>(6);
        for (int i = 0; i < 6; i++)
        {
            // The resize only runs when a face is not already at the canvas
            // resolution.
            images.Add(ResizeIfNeeded(faces[i], resolution));
            suffixList.Add("_" + suffixes[i]);
        }

        textureExporter.ExportNamedTextures(images, suffixList, baseName);

        Report($"{SkyboxMap.PresetNames[preset]} skybox export: six {resolution} x {resolution} " +
               $"faces ({suffixes[0]}...).", false);
    }

    // ----- Panorama (one file for every other standard) ---------------------

    private void ExportEquirect(Texture2D[] faces, int preset)
    {
        // The height is always width / 2; for a width of 4096 the file is 4096 x 2048.
        int width = SkyboxMap.PresetEquirectWidths[preset];
        Texture2D pano = BuildEquirect(faces, width);

        // The faces are no longer needed once the panorama is built.
        SkyboxImageSet.DestroyAll(faces);

        if (pano == null)
        {
            Report("Skybox export failed - the panorama could not be built.", true);
            return;
        }

        bool ok = textureExporter.ExportSingleTexture(pano,
            $"{baseName}_{width}x{width / 2}",
            "", "Save Skybox Panorama", false);
        // The panorama is destroyed whether or not the save succeeded.
        Object.Destroy(pano);

        if (ok)
        {
            Report($"{SkyboxMap.PresetNames[preset]} skybox export: one {width} x " +
                   $"{width / 2} panorama.", false);
        }
    }

    /// <summary>Writes the 4x3 cross as a single file.</summary>
    public void ExportCross()
    {
        if (!Ready()) return;

        Texture2D[] faces = GatherFaces();
        if (faces == null)
        {
            Report("Skybox cross export failed - the faces could not be composited.", true);
            return;
        }

        Texture2D sheet = SkyboxCrossLayout.Compose(faces, crossFill, out string error);
        // Faces are freed before the null check so a failed compose does not leak them.
        SkyboxImageSet.DestroyAll(faces);

        if (sheet == null)
        {
            Report($"Skybox cross export failed - {error}", true);
            return;
        }

        int w = sheet.width;
        int h = sheet.height;
        bool ok = textureExporter.ExportSingleTexture(sheet,
            $"{baseName}_cross_{w}x{h}",
            "", "Save Skybox Cross", false);
        Object.Destroy(sheet);

        if (ok)
        {
            // The face size is derived from the sheet width divided by four; a 4096-wide cross
            // reports 1024 px faces.
            Report($"Skybox export: one {w} x {h} 4x3 cross ({w / 4} px faces, no resample).",
                   false);
        }
    }

    /// <summary>
    /// The six faces folded into one equirectangular panorama of the given
    /// width (2:1), or null without faces or for a width under 4. Directions
    /// no face covers stay black; every pixel is opaque.
    /// </summary>
    public Texture2D BuildEquirect(Texture2D[] faces, int width)
    {
        // Under 4 the height width / 2 would be at most 1, too small for a panorama.
        if (faces == null || width < 4) return null;

        int height = width / 2;
        Texture2D pano = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[width * height];

        for (int row = 0; row < height; row++)
        {
            int rowBase = row * width;
            // The half-pixel offset samples each pixel at its centre, so row 0 of a 1024-high
            // image maps to v = 0.5 / 1024.
            float panoV = (row + 0.5f) / height;

            for (int col = 0; col < width; col++)
            {
                Vector3 dir = CubePano.PanoUVToDirection((col + 0.5f) / width, panoV);
                // Opaque black is the fallback for directions with no face or a missing face
                // texture.
                Color32 sample = new Color32(0, 0, 0, 255);

                if (CubePano.DirectionToFaceUV(dir,
                        out CubeFace face, out float u, out float v) && faces[(int)face] != null)
                {
                    Color c = faces[(int)face].GetPixelBilinear(u, v);
                    // Alpha is forced to 1 so the panorama is fully opaque even where a face is
                    // not.
                    c.a = 1f;
                    sample = c;
                }

                pixels[rowBase + col] = sample;
            }
        }

        pano.SetPixels32(pixels);
        pano.Apply(updateMipmaps: false);
        pano.name = $"{baseName}_pano";
        return pano;
    }

    // ----- Shared gathering --------------------------------------------------

    /// <summary>
    /// The six faces as opaque textures, or null when any could not be
    /// composited. Callers own every texture returned and destroy them when
    /// done.
    ///
    /// The guide layer is switched off for the capture and restored
    /// afterwards.
    /// </summary>
    public Texture2D[] GatherFaces()
    {
        int guideIndex = -1;
        bool guideWasVisible = false;
        Texture2D[] faces = new Texture2D[6];
        bool complete = true;

        try
        {
            guideIndex = layerManager.FindLayerByName(guideLayerName);
            // Only a guide that was visible is hidden, so the finally clause never turns on a
            // layer the user had off.
            if (guideIndex >= 0 && layerManager.IsLayerVisible(guideIndex))
            {
                guideWasVisible = true;
                layerManager.SetLayerVisible(guideIndex, false);
            }

            for (int i = 0; i < 6; i++)
            {
                // The composite index i is taken as the CubeFace index, so submesh order must
                // match face order.
                faces[i] = layeredExporter.GetSubmeshComposite(i, false);
                if (faces[i] == null)
                {
                    complete = false;
                    break;   // the finally clause destroys the strays
                }
                ForceOpaque(faces[i]);
            }
        }
        finally
        {
            // Restoring in finally brings the guide back even if a composite throws.
            if (guideIndex >= 0 && guideWasVisible)
                layerManager.SetLayerVisible(guideIndex, true);

            // Partial results on failure: never expose half a set.
            if (!complete)
                SkyboxImageSet.DestroyAll(faces);
        }

        return complete ? faces : null;
    }

    /// <summary>Sets every stored pixel's alpha to 255, re-applying only if
    /// something actually changed.</summary>
    public static void ForceOpaque(Texture2D tex)
    {
        Color32[] pixels = tex.GetPixels32();
        bool changed = false;
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a != 255)
            {
                pixels[i].a = 255;
                changed = true;
            }
        }
        // Skipping Apply when nothing changed avoids an upload for textures that are already
        // opaque.
        if (changed)
        {
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false);
        }
    }

    /// <summary>
    /// Resamples a texture to the target resolution on the GPU. Returns the
    /// input untouched when it already has that resolution; otherwise the
    /// input is destroyed and a new texture returned.
    /// </summary>
    public static Texture2D ResizeIfNeeded(Texture2D tex, int target)
    {
        if (tex == null || (tex.width == target && tex.height == target))
            return tex;

        // The temporary texture is sRGB so the blit keeps the colour space of the painted faces.
        RenderTexture rt = RenderTexture.GetTemporary(
            target, target, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The active render texture is saved because ReadPixels reads from whatever is active, and
        // other code may rely on its value.
        RenderTexture previous = RenderTexture.active;

        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;

            Texture2D resized = new Texture2D(target, target, TextureFormat.RGBA32, false);
            resized.ReadPixels(new Rect(0, 0, target, target), 0, 0);
            resized.Apply(updateMipmaps: false);
            resized.name = tex.name;
            return resized;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            // The input is destroyed here even when the resize throws, so callers must never use
            // tex after this call unless it was returned unchanged.
            Object.Destroy(tex);
        }
    }

    private bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null ||
            textureExporter == null || skybox == null)
        {
            Report("Skybox export: not wired up.", true);
            return false;
        }
        if (!skybox.IsSkyboxLoaded())
        {
            Report("Load a skybox first (Starters > Skybox).", true);
            return false;
        }
        return true;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning($"[SkyboxExporter] {message}");
        else Debug.Log($"[SkyboxExporter] {message}");

        if (statusBar != null) statusBar.SetStatus(message);
    }
}
