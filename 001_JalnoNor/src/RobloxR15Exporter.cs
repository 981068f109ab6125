/*
 * Exports painted avatar textures as Roblox R15 assets. Each public export first calls Ready, then
 * hides the guide, face-guide and (optionally) base layers through HideExcludedLayers. It builds
 * per-submesh composites through layeredExporter and restores visibility in a finally block via
 * RestoreLayers, so an early return or exception still puts the layers back. Shirt and pants copy
 * selected faces of each mapped part into one fixed-size transparent sheet; the T-Shirt resamples
 * the UpperTorso front face into a square; the head face is scaled to a size cap. The body kit
 * writes per-part PNGs, an OBJ placed relative to the rig root, and a ReadMe into a picked folder,
 * reporting through Report.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Roblox R15 exporters: shirt, pants, T-Shirt, head face, and a complete body kit.
///
/// Each submesh of the avatar is identified by the kit part RobloxR15AvatarController reports for it,
/// and its faces are copied point-sampled (RobloxTemplateResampler) into the clothing sheet.
/// Helper layers (template guide, face guide and optionally the base layer) are hidden for the
/// duration of every export and restored afterwards.
/// </summary>
public class RobloxR15Exporter : MonoBehaviour
{
    [Header("References")]
    public PaintEngine paintEngine;
    /// <summary>
    /// Used to find the helper layers by name and to switch their visibility around each export.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// Source of every per-submesh composite; allLayers: false is passed everywhere, and each
    /// returned texture is destroyed by this class once it has been used.
    /// </summary>
    public LayeredTextureExporter layeredExporter;
    /// <summary>
    /// Writes the garment, T-Shirt and head face textures; the body kit writes its PNGs directly
    /// with File.WriteAllBytes instead.
    /// </summary>
    public TextureExporter textureExporter;
    /// <summary>
    /// Optional, and consulted only by WriteSubmeshTexture, so only body kit PNGs can receive the
    /// watermark.
    /// </summary>
    public TrialWatermark trialWatermark;
    /// <summary>
    /// Maps each R15 part to a submesh index, mesh and transform; a negative index marks a part
    /// that is absent.
    /// </summary>
    public RobloxR15AvatarController avatar;
    /// <summary>
    /// Optional; Report skips it when null.
    /// </summary>
    public StatusBarController statusBar;

    [Header("Hidden helper layers - none of these are painted by the user")]
    public string guideLayerName = "Template Guide";
    public string faceGuideLayerName = "Face Guide";
    /// <summary>The project's base layer (index 0). When set, it is hidden during every Roblox export
    /// and shown again afterwards.</summary>
    public bool hideBaseLayer = true;

    [Header("Output file names (no extension - TextureExporter appends .png)")]
    public string shirtFileName = "roblox_r15_shirt";
    public string pantsFileName = "roblox_r15_pants";
    public string tshirtFileName = "roblox_r15_tshirt";
    public string headFaceFileName = "roblox_r15_head_face";
    /// <summary>
    /// Always passed through SanitizeStem before use, so every body kit file name starts with the
    /// sanitized form.
    /// </summary>
    public string bodyKitBaseName = "RobloxR15Body";

    /// <summary>Samples per axis passed to the resampler when copying or scaling the composite.</summary>
    public int downscaleSamples = 3;

    /// <summary>The small T-Shirt: the resized UpperTorso front face.</summary>
    public int tshirtSize = 512;

    /// <summary>Largest width/height of the exported head face texture.</summary>
    public int maxMarketplaceTexture = 2048;

    /// <summary>
    /// Records which helper layers an export actually turned off, so RestoreLayers re-shows only
    /// those and leaves layers the user had already hidden as they were.
    /// </summary>
    private struct HiddenLayers
    {
        public int guideIndex;           // -1 if the layer is not there
        public bool guideWasVisible;
        public int faceGuideIndex;
        public bool faceGuideWasVisible;
        /// <summary>
        /// No index is stored for the base layer because it is always index 0.
        /// </summary>
        public bool baseWasVisible;

        /// <summary>
        /// The starting value for each export: both indices -1 and all flags false, so
        /// RestoreLayers changes nothing if the try block fails before HideExcludedLayers sets
        /// them.
        /// </summary>
        public static HiddenLayers None
        {
            get { return new HiddenLayers { guideIndex = -1, faceGuideIndex = -1 }; }
        }
    }

    #region Shirt / pants

    /// <summary>Exports the Shirt sheet.</summary>
    public void ExportShirt()
    {
        ExportGarment(RobloxTemplateMap.Garment.Shirt, shirtFileName, "Shirt");
    }

    /// <summary>Exports the Pants sheet.</summary>
    public void ExportPants()
    {
        ExportGarment(RobloxTemplateMap.Garment.Pants, pantsFileName, "Pants");
    }

    /// <summary>Exports the small T-Shirt: the UpperTorso's front face only, at tshirtSize.</summary>
    public void ExportTShirt()
    {
        // Returns before any layer is touched, so a failed check needs no restore.
        if (!Ready()) return;

        // Resolved before hiding layers, so this error path also leaves visibility untouched.
        int upperTorso = avatar.GetPartSubmeshIndex(RobloxR15Map.Part.UpperTorso);
        if (upperTorso < 0)
        {
            Report("No UpperTorso submesh found - cannot export a T-Shirt.", isError: true);
            return;
        }

        HiddenLayers hidden = HiddenLayers.None;
        Texture2D small = null;
        try
        {
            HideExcludedLayers(ref hidden);

            Texture2D composite = layeredExporter.GetSubmeshComposite(upperTorso, allLayers: false);
            if (composite == null) { Report("Could not composite the UpperTorso texture.", isError: true); return; }

            // Point-sample the front face straight from the composite.
            RectInt frontRect = RobloxTemplateMap.RectToUnity(
                RobloxR15Map.FaceRect(RobloxR15Map.Part.UpperTorso, RobloxTemplateMap.Face.Front),
                composite.width, composite.height);
            Color32[] src = composite.GetPixels32();

            // Clamped to at least 8, e.g. a tshirtSize of 0 still yields an 8x8 texture instead of
            // an empty pixel array.
            int size = Mathf.Max(8, tshirtSize);
            Color32[] dst = new Color32[size * size];
            // The front-face rect, mapped into the composite's pixel size, is resampled onto the
            // whole square destination rect.
            RobloxTemplateResampler.CopyRect(src, composite.width, composite.height, frontRect,
                                             dst, size, size, new RectInt(0, 0, size, size), downscaleSamples);

            // Freed as soon as its pixels are read; src is the array GetPixels32 returned, which
            // stays usable after the texture is gone.
            Object.Destroy(composite); composite = null;

            small = new Texture2D(size, size, TextureFormat.RGBA32, false);
            small.SetPixels32(dst);
            small.Apply();

            textureExporter.ExportSingleTexture(small, tshirtFileName);
            Report("T-Shirt exported (" + size + "x" + size + ", the UpperTorso's front face). " +
                   "Upload it as a T-Shirt at create.roblox.com.", isError: false);
        }
        finally
        {
            RestoreLayers(hidden);
            // Destroyed only after ExportSingleTexture has run, whether the export succeeded or
            // threw.
            if (small != null) Object.Destroy(small);
        }
    }

    /// <summary>
    /// Builds one sheet from every part the map lists for the garment and tolerates absent parts:
    /// they are named in a warning and their area stays transparent. Only when no part is written
    /// at all does it abort without exporting a file.
    /// </summary>
    private void ExportGarment(RobloxTemplateMap.Garment garment, string fileName, string label)
    {
        if (!Ready()) return;

        HiddenLayers hidden = HiddenLayers.None;
        Texture2D output = null;
        try
        {
            HideExcludedLayers(ref hidden);

            // Fixed sheet size; every face rect is mapped into these dimensions by RectToUnity, so
            // both values govern where each face lands.
            int width = 585;
            int height = 559;
            output = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color32[] dst = new Color32[width * height];   // fully transparent everywhere else

            int written = 0;
            List<string> missing = new List<string>();

            foreach (RobloxR15Map.Part part in RobloxR15Map.PartsForGarment(garment))
            {
                int positional = avatar.GetPartSubmeshIndex(part);
                // A part is reported missing either when the avatar has no submesh for it or when
                // compositing returns null.
                if (positional < 0) { missing.Add(RobloxR15Map.PartName(part)); continue; }

                Texture2D comp = layeredExporter.GetSubmeshComposite(positional, allLayers: false);
                if (comp == null) { missing.Add(RobloxR15Map.PartName(part)); continue; }

                // Parts write into the same dst array in list order, so any overlapping face rects
                // keep the last part's pixels.
                CopyFaces(comp, dst, width, height, part);
                Object.Destroy(comp);
                written++;
            }

            // With zero parts written, the texture allocated above is still destroyed by the
            // finally block.
            if (written == 0)
            {
                Report("No Roblox R15 " + label.ToLowerInvariant() + " parts found to export.", isError: true);
                return;
            }

            output.SetPixels32(dst);
            output.Apply();
            textureExporter.ExportSingleTexture(output, fileName);

            string message = label + " exported (" + width + "x" + height + ", " + written + " parts). " +
                             "NOTE: the torso is included in BOTH the Shirt and the Pants. " +
                             "Upload at create.roblox.com (per-item fee, then moderation).";
            if (missing.Count > 0)
                message += " WARNING: " + string.Join(", ", missing.ToArray()) +
                           " was not found, so that area is BLANK.";

            // A partial export still writes the file but is reported as an error, so the warning
            // is logged with LogWarning and shown in the status bar.
            Report(message, isError: missing.Count > 0);
        }
        finally
        {
            RestoreLayers(hidden);
            if (output != null) Object.Destroy(output);
        }
    }

    /// <summary>
    /// Copies every exported face of one part from a composite, and ONLY those faces
    /// (see RobloxR15Map.IsExportedFace).
    /// </summary>
    private void CopyFaces(Texture2D source, Color32[] dst, int dw, int dh, RobloxR15Map.Part part)
    {
        int sw = source.width, sh = source.height;
        Color32[] src = source.GetPixels32();

        foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
        {
            // Faces that IsExportedFace rejects are not written at all, leaving whatever dst
            // already holds at their rect.
            if (!RobloxR15Map.IsExportedFace(part, face)) continue;

            // The same template rect is mapped twice: into the sheet size for the destination and
            // into the composite's size for the source, so one layout serves both resolutions.
            RectInt sRect = RobloxR15Map.FaceRect(part, face);
            RectInt dRect = RobloxTemplateMap.RectToUnity(sRect, dw, dh);
            // The emptiness check uses the unmapped template rect, so a zero-size face is skipped
            // before any copy.
            if (sRect.width <= 0 || sRect.height <= 0) continue;

            RobloxTemplateResampler.CopyRect(src, sw, sh, RobloxTemplateMap.RectToUnity(sRect, sw, sh),
                                             dst, dw, dh, dRect, downscaleSamples);
        }
    }

    #endregion

    #region Head face

    /// <summary>
    /// Exports the Roblox head FACE texture: the head submesh's composite, scaled to fit within
    /// maxMarketplaceTexture.
    /// </summary>
    public void ExportHeadFace()
    {
        if (!Ready()) return;

        int head = avatar.GetPartSubmeshIndex(RobloxR15Map.Part.Head);
        if (head < 0) { Report("No Head submesh found - cannot export a face texture.", isError: true); return; }

        HiddenLayers hidden = HiddenLayers.None;
        Texture2D composite = null, exported = null;
        try
        {
            HideExcludedLayers(ref hidden);

            composite = layeredExporter.GetSubmeshComposite(head, allLayers: false);
            if (composite == null) { Report("Could not composite the head texture.", isError: true); return; }

            // FitWithin receives the cap and sample count; the finally block compares its result
            // with composite before destroying it.
            exported = RobloxTemplateResampler.FitWithin(composite, maxMarketplaceTexture, downscaleSamples);

            textureExporter.ExportSingleTexture(exported, headFaceFileName);
            Report("Head face exported (" + exported.width + "x" + exported.height + "). " +
                   "In Studio assign it as the head mesh's TextureID - not as a Decal (a Decal on a dynamic " +
                   "head is rejected on upload).", isError: false);
        }
        finally
        {
            RestoreLayers(hidden);
            // Skipped when exported is the composite itself, so the same texture is not destroyed
            // twice.
            if (exported != null && exported != composite) Object.Destroy(exported);
            if (composite != null) Object.Destroy(composite);
        }
    }

    #endregion

    #region Body kit

    /// <summary>
    /// Writes the ENTIRE rigset to one folder: per-part PNGs, one OBJ, and a ReadMe.
    /// This is a starting point; the rig, cages, attachments and poses are added in Studio.
    /// </summary>
    public void ExportBodyKit()
    {
        if (!Ready()) return;

        // Asked before any layer is hidden, so cancelling the picker needs no restore.
        string folder = ModernFolderPicker.PickFolder("Choose a folder for the R15 body kit", "");
        if (string.IsNullOrEmpty(folder)) return;   // cancel is not an error

        HiddenLayers hidden = HiddenLayers.None;
        try
        {
            HideExcludedLayers(ref hidden);

            // Creates the folder if needed; an exception here is handled only by the finally
            // block, which still restores the layers.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string stem = SanitizeStem(bodyKitBaseName);
            // May be null when no part has a parent; ToRootLocal then falls back to world
            // matrices.
            Transform root = FindRigRoot();

            List<RobloxR15BodyKitWriter.PartEntry> entries = new List<RobloxR15BodyKitWriter.PartEntry>();
            List<string> textures = new List<string>();
            List<string> textureless = new List<string>();
            bool headWritten = false;

            foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
            {
                int positional = avatar.GetPartSubmeshIndex(part);
                Mesh mesh = avatar.PartMesh(part);
                // Parts with no submesh or no mesh are left out silently: they get no entry and
                // appear in none of the message lists.
                if (positional < 0 || mesh == null) continue;

                string textureName = stem + "_" + RobloxR15Map.PartName(part) + ".png";
                // A failed texture still adds the part to the OBJ entries, but with a null texture
                // file name, and lists it as textureless.
                if (WriteSubmeshTexture(positional, Path.Combine(folder, textureName)))
                {
                    textures.Add(textureName);
                    if (part == RobloxR15Map.Part.Head) headWritten = true;
                }
                else
                {
                    textureless.Add(RobloxR15Map.PartName(part));
                    textureName = null;
                }

                entries.Add(new RobloxR15BodyKitWriter.PartEntry
                {
                    part = part,
                    mesh = mesh,
                    toRootLocal = ToRootLocal(root, part),
                    textureFileName = textureName
                });
            }

            string objName = stem + ".obj";
            List<string> skipped;

            // On failure the PNGs already written stay in the folder, but no ReadMe is written.
            if (!RobloxR15BodyKitWriter.WriteObj(entries, Path.Combine(folder, objName), out skipped))
            {
                Report("The R15 body kit could not be written to " + folder + ".", isError: true);
                return;
            }

            // headWritten tells BuildReadMe whether the Head PNG exists, which can differ from
            // whether the Head mesh is in the OBJ.
            File.WriteAllText(Path.Combine(folder, stem + "_ReadMe.txt"),
                              RobloxR15BodyKitWriter.BuildReadMe(objName, textures, headWritten));

            string message = "R15 body kit written to " + folder + " (" + entries.Count + " parts, " +
                             textures.Count + " textures). This is a STARTING POINT - the rig, cages, attachments and " +
                             "FACS poses are added in Studio. Read the ReadMe before uploading anything.";

            // Skipped geometry or missing textures turn the whole report into an error, even
            // though every file has already been written.
            if (skipped.Count > 0 || textureless.Count > 0)
            {
                if (skipped.Count > 0)
                    message += " Skipped (no geometry): " + string.Join(", ", skipped.ToArray()) + ".";
                if (textureless.Count > 0)
                    message += " No texture written for: " + string.Join(", ", textureless.ToArray()) + ".";
                Report(message, isError: true);
                return;
            }

            Report(message, isError: false);
        }
        finally
        {
            RestoreLayers(hidden);
        }
    }

    /// <summary>The rig root = the parent of the first R15 part that has one.</summary>
    private Transform FindRigRoot()
    {
        // Parts are tried in AllParts order; the first transform with a parent decides the root,
        // and parentless parts are passed over.
        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            Transform t = avatar.PartTransform(part);
            if (t != null && t.parent != null) return t.parent;
        }
        return null;
    }

    /// <summary>
    /// part-local -> root-local. With no rig root, fall back to the part's WORLD transform.
    /// </summary>
    private Matrix4x4 ToRootLocal(Transform root, RobloxR15Map.Part part)
    {
        Transform t = avatar.PartTransform(part);
        if (t == null) return Matrix4x4.identity;
        // Example: a part at world position (0,5,0) under a root at (0,1,0), with no rotation or
        // scale, gets a translation of (0,4,0).
        return root == null ? t.localToWorldMatrix : root.worldToLocalMatrix * t.localToWorldMatrix;
    }

    /// <summary>
    /// Returns false instead of throwing: compositing, watermarking and file errors are logged as
    /// warnings, so one failing part does not stop the rest of the kit.
    /// </summary>
    private bool WriteSubmeshTexture(int positionalIndex, string path)
    {
        Texture2D composite = null, watermarked = null;
        try
        {
            composite = layeredExporter.GetSubmeshComposite(positionalIndex, allLayers: false);
            if (composite == null) return false;

            Texture2D toEncode = composite;
            // The watermark is applied to a copy, so the composite is never modified and both
            // textures are destroyed in finally.
            if (trialWatermark != null && trialWatermark.ShouldWatermark())
            {
                watermarked = new Texture2D(composite.width, composite.height, TextureFormat.RGBA32, false);
                watermarked.SetPixels32(composite.GetPixels32());
                trialWatermark.ApplyWatermark(watermarked);
                toEncode = watermarked;
            }

            File.WriteAllBytes(path, toEncode.EncodeToPNG());
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[RobloxR15] Could not write '" + path + "': " + e.Message);
            return false;
        }
        finally
        {
            if (watermarked != null) Object.Destroy(watermarked);
            if (composite != null) Object.Destroy(composite);
        }
    }

    /// <summary>
    /// A FILE STEM without an extension - the exporter appends .png / .obj / _ReadMe.txt itself.
    /// Invalid file name characters and spaces become underscores.
    /// </summary>
    private static string SanitizeStem(string name)
    {
        // Null or empty names fall back to the same stem as the bodyKitBaseName default.
        if (string.IsNullOrEmpty(name)) return "RobloxR15Body";
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder sb = new StringBuilder(name.Length);
        // Example: "R15 Body" becomes "R15_Body"; characters in GetInvalidFileNameChars are
        // replaced the same way as spaces.
        foreach (char c in name) sb.Append(System.Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c);
        return sb.ToString();
    }

    #endregion

    #region Guide / paint management

    private void HideExcludedLayers(ref HiddenLayers h)
    {
        // Layers are hidden one at a time and their flags are recorded as they go, so if a later
        // step throws, RestoreLayers still re-shows the ones already hidden.
        h.guideIndex = layerManager.FindLayerByName(guideLayerName);
        if (h.guideIndex >= 0 && layerManager.IsLayerVisible(h.guideIndex))
        {
            h.guideWasVisible = true;
            layerManager.SetLayerVisible(h.guideIndex, false);   // NEVER export the guide
        }

        h.faceGuideIndex = layerManager.FindLayerByName(faceGuideLayerName);
        if (h.faceGuideIndex >= 0 && layerManager.IsLayerVisible(h.faceGuideIndex))
        {
            h.faceGuideWasVisible = true;
            layerManager.SetLayerVisible(h.faceGuideIndex, false);
        }

        // The base layer (index 0) is hidden as well when hideBaseLayer is set.
        if (hideBaseLayer && layerManager.GetLayerCount() > 0 && layerManager.IsLayerVisible(0))
        {
            // Recorded only when the base was visible, so a base the user had hidden stays hidden
            // afterwards.
            h.baseWasVisible = true;
            layerManager.SetLayerVisible(0, false);
        }
    }

    private void RestoreLayers(HiddenLayers h)
    {
        // Each layer is re-shown only if this export turned it off; the index check covers names
        // that were not found.
        if (h.guideIndex >= 0 && h.guideWasVisible) layerManager.SetLayerVisible(h.guideIndex, true);
        if (h.faceGuideIndex >= 0 && h.faceGuideWasVisible) layerManager.SetLayerVisible(h.faceGuideIndex, true);
        if (hideBaseLayer && h.baseWasVisible) layerManager.SetLayerVisible(0, true);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Missing references make it return false without any message, while an unloaded avatar is
    /// reported to the user.
    /// </summary>
    private bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null ||
            textureExporter == null || avatar == null) return false;

        if (!avatar.IsR15AvatarLoaded())
        {
            Report("Load the Roblox R15 avatar first (New Project > Starter Objects > Roblox R15).", isError: true);
            return false;
        }
        return true;
    }

    private void Report(string message, bool isError)
    {
        // Errors go to LogWarning rather than LogError, and both kinds also replace the status bar
        // text.
        if (isError) Debug.LogWarning("[RobloxR15] " + message);
        else Debug.Log("[RobloxR15] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }

    #endregion
}
