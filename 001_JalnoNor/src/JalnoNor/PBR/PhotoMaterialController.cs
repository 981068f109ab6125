using System;
using System.Collections.Generic;
using JalnoNor.PBR.Photo;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Photo Material: turn one picture into a full PBR look.
    ///
    /// There are two ways to make the picture material:
    ///
    ///   <see cref="ApplyPhoto"/>            Writes the photo's colour to a layer (a new layer when createNewLayer is on,
    ///                             otherwise the active layer) and the built normal, metallic, roughness, AO and height
    ///                             maps to their channels.
    ///
    ///   <see cref="ExtractPbrFromLayer"/>   Reads a painted layer and builds the same channels from it, leaving the colour
    ///                             layer untouched.
    /// </summary>
    public class PhotoMaterialController : MonoBehaviour
    {
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public StatusBarController statusBar;
        public SubmeshSelectionController submeshSelection;
        public PhotoDepthModel depthModel;
        public Texture2D sourcePhoto;

        /// <summary>Write the photo's colour to a new layer instead of overwriting the active one.</summary>
        public bool createNewLayer;

        /// <summary>
        /// When ON and a valid submesh is selected, only that submesh is written; otherwise every mesh is.
        /// </summary>
        public bool applyToSelectedMeshOnly = true;
        public PhotoParams parameters = PhotoParams.AppDefault();

        /// <summary>Convert the scalar maps from linear to gamma space before writing them.</summary>
        public bool compensateColorSpace = true;

        /// <summary>
        /// Name of the layer created when <see cref="createNewLayer"/> is on.
        /// </summary>
        public string layerName = "Photo Material";

        /// <summary>
        /// How many copies of the result are repeated across the mesh (1 = normal).
        /// </summary>
        public int photoTilesU = 1;
        public int photoTilesV = 1;

        /// <summary>
        /// Preset files, relative to the StreamingAssets folder.
        /// </summary>
        public string autoPresetPath = "PhotoPresets/Default.pbrpreset.json";
        public string objectPresetPath = "PhotoPresets/ObjectPhoto.pbrpreset.json";

        /// <summary>
        /// Longest edge for preview (proxy) runs. 0 = off.
        /// </summary>
        public int livePreviewMaxSize = 1024;

        /// <summary>
        /// Depth inference is deterministic, so a slider tweak does not need it again - the same photo with the same
        /// model inputs reuses the last depth map. Turn off to regenerate depth every time.
        /// </summary>
        public bool reuseDepthWhenUnchanged = true;

        /// <summary>
        /// The name of the currently loaded settings file.
        /// </summary>
        public string loadedPresetName;

        /// <summary>The last computed maps, kept for <see cref="ReapplyTiling"/>.</summary>
        public PhotoMapSet lastResult;

        /// <summary>Was lastResult produced at proxy (preview) resolution? Puts a note on the status message.</summary>
        public bool lastRunWasProxy;

        /// <summary>Submesh the last pass wrote to (-1 = every mesh).</summary>
        public int lastResultMesh = -1;

        /// <summary>
        /// Did the last run use a depth map from the depth model?
        /// </summary>
        public bool lastRunUsedDepth;

        /// <summary>
        /// Set once <see cref="ExtractPbrFromLayer"/> has written channels.
        /// </summary>
        public bool hasExtractedFromLayer;

        private PhotoImageGray cachedDepth;
        private string cachedDepthKey;

        /// <summary>
        /// Raised after a pass has written to the layers.
        /// </summary>
        public event Action OnApplied;

        /// <summary>
        /// Raised when the settings are replaced wholesale (preset load or reset).
        /// </summary>
        public event Action OnParametersChanged;

        /// <summary>
        /// Sets both tile counts to the clamped value.
        /// </summary>
        public void SetPhotoTiles(int tiles)
        {
            photoTilesU = PhotoTile.ClampTiles(tiles);
            // Both counts share one clamped value, so this path always gives square tiling.
            photoTilesV = photoTilesU;
        }

        public bool IsTiled()
        {
            // The check runs on the stored counts, so a clamp that fell back to the identity also
            // reads as untiled.
            return !PhotoTile.IsIdentity(photoTilesU, photoTilesV);
        }

        /// <summary>
        /// Load the default preset from StreamingAssets when it exists.
        ///
        /// Failure = no-op, NOT a reset: a missing file leaves parameters exactly as they are.
        /// </summary>
        public void TryLoadAutoPreset()
        {
            if (string.IsNullOrEmpty(autoPresetPath))
            {
                return;
            }
            // The preset path is relative, so it is joined onto StreamingAssets here; a leading
            // separator in autoPresetPath would make Combine drop that root.
            string path = System.IO.Path.Combine(Application.streamingAssetsPath, autoPresetPath);
            if (!System.IO.File.Exists(path))
            {
                return;
            }
            // announce is false so a silent start-up load puts nothing on the status bar.
            LoadPresetFile(path, false);
        }

        /// <summary>
        /// Load a settings file from disk (a .json preset) into the live settings with PhotoPresetIO.ApplyPresetJson.
        ///
        /// Returns true when the file was read and applied.
        /// </summary>
        public bool LoadPresetFile(string path, bool announce)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                Report("JalnoNor could not find that settings file.", true);
                return false;
            }
            string json;
            try
            {
                json = System.IO.File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                Report("JalnoNor could not read that settings file. Details: " + ex.Message, true);
                return false;
            }
            // ApplyPresetJson writes into an existing object, so a null parameters field is
            // replaced first instead of failing.
            if (parameters == null)
            {
                parameters = PhotoParams.AppDefault();
            }
            string error;
            // The preset is applied in place; a failure partway may leave some fields already
            // changed, and OnParametersChanged is not raised on that path.
            if (!PhotoPresetIO.ApplyPresetJson(json, parameters, out error))
            {
                Report("JalnoNor could not use that settings file. Details: " + error, true);
                return false;
            }
            string logicalName = PhotoPresetIO.ReadBaseName(json);
            // The name stored inside the preset wins; the file name without its extension is only
            // the fallback when the JSON carries none.
            loadedPresetName = !string.IsNullOrEmpty(logicalName) ? logicalName : System.IO.Path.GetFileNameWithoutExtension(path);
            RaiseParametersChanged();
            if (announce)
            {
                Report("Loaded settings: " + loadedPresetName + ".", false);
            }
            return true;
        }

        /// <summary>
        /// Announce that the live settings were replaced wholesale.
        /// </summary>
        public void RaiseParametersChanged()
        {
            if (OnParametersChanged != null)
            {
                OnParametersChanged();
            }
        }

        [ContextMenu("Apply Photo Material")]
        public void ApplyPhoto()
        {
            ApplyPhoto(false);
        }

        /// <summary>
        /// proxy=true downscales the photo to <see cref="livePreviewMaxSize"/> first - the live
        /// preview. No downscale happens when the photo is already small.
        /// </summary>
        public void ApplyPhoto(bool proxy)
        {
            List<PaintManager> albedoPms;
            if (!Ready(out albedoPms))
            {
                return;
            }

            // The photo is converted to pipeline form on every run; only the depth map is cached,
            // never this image.
            PhotoImageRGBA photoImage = PhotoTextureBridge.FromTexture(sourcePhoto);
            if (proxy)
            {
                // Only the proxy path shrinks, and Downscale returns the same image when it is
                // already within livePreviewMaxSize.
                photoImage = Downscale(photoImage, livePreviewMaxSize);
            }
            PhotoParams runParams;
            //The depth model reads the prepared photo, and the pipeline is handed the same prepared image.
            PhotoImageRGBA prepared = PhotoPipeline.Prepare(photoImage, parameters, out runParams);
            // Depth must come from the prepared image, because Prepare may warp or crop the photo
            // and the depth map has to line up with what RunPrepared reads.
            runParams.depthMap = InferDepth(prepared, runParams);
            PhotoMapSet maps = PhotoPipeline.RunPrepared(prepared, runParams);
            lastResult = maps;
            lastRunWasProxy = proxy;
            // The target mesh is recorded with the result so ReapplyTiling can refuse once the
            // selection has moved.
            lastResultMesh = ResolveTargetMesh(albedoPms);
            WriteMaterial(maps, albedoPms);
        }

        /// <summary>
        /// Turn the painted colours of one layer into the PBR channels (normal, metallic, roughness, ambient
        /// occlusion and height), leaving the colour layer UNTOUCHED. Every paintable mesh is read at the size of
        /// its own layer render texture. Returns the number of channels written.
        /// </summary>
        public int ExtractPbrFromLayer(int layerIndex)
        {
            return ExtractPbrFromLayer(layerIndex, false);
        }

        /// <summary>
        /// proxy=true downscales the colour layer read-back to <see cref="livePreviewMaxSize"/> first - the preview path.
        /// </summary>
        public int ExtractPbrFromLayer(int layerIndex, bool proxy)
        {
            if (paintEngine == null || layerManager == null)
            {
                Report("Extract PBR: not wired up.", true);
                return 0;
            }
            if (!paintEngine.isPainting)
            {
                Report("Extract PBR: load a model first.", true);
                return 0;
            }
            List<PaintManager> albedoPms = paintEngine.activePaintManagers;
            if (albedoPms == null || albedoPms.Count == 0)
            {
                Report("Extract PBR needs a paintable model.", true);
                return 0;
            }
            // The index is checked against the live layer count, because the layer may have been
            // removed since the caller picked it.
            if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount())
            {
                Report("Extract PBR: that layer no longer exists.", true);
                return 0;
            }

            string layerName = layerManager.GetLayerName(layerIndex);
            int writtenChannels = 0;
            int meshesRead = 0;

            // The group and the coalesce are both closed in the finally below, so an exception in
            // a mesh still leaves the undo stack balanced.
            paintEngine.BeginUndoGroup(true);
            try
            {
                //Coalesce for Ctrl + Z, all channel-layer writes in the loop below are one undo step.
                paintEngine.BeginUndoCoalesce("extractPbr");
                // The loop index is also the submesh index that the layer manager uses, so the two
                // lists must stay in the same order.
                for (int submeshIndex = 0; submeshIndex < albedoPms.Count; submeshIndex++)
                {
                    PaintManager albedoPm = albedoPms[submeshIndex];
                    if (albedoPm == null || !albedoPm.Initialized)
                    {
                        continue;
                    }

                    //This mesh's own layer render texture; its width/height is the size the read-back returns.
                    RenderTexture meshLayerRenderTexture = layerManager.GetSubmeshLayerRenderTexture(submeshIndex, layerIndex);
                    if (meshLayerRenderTexture == null)
                    {
                        continue;
                    }
                    Texture2D colourReadback = layerManager.ReadLayerTexture(layerIndex, submeshIndex,
                        meshLayerRenderTexture.width, meshLayerRenderTexture.height);
                    if (colourReadback == null)
                    {
                        continue;
                    }
                    PhotoImageRGBA colourImage;
                    // The read-back texture is destroyed even if conversion throws, so each mesh
                    // leaks nothing.
                    try
                    {
                        colourImage = PhotoTextureBridge.FromTexture(colourReadback);
                    }
                    finally
                    {
                        DestroyIfSet(colourReadback);
                    }
                    if (proxy)
                    {
                        // Each mesh is downscaled on its own, so meshes with different layer sizes
                        // can end up at different proxy sizes.
                        colourImage = Downscale(colourImage, livePreviewMaxSize);
                    }

                    //No depth model is asked here.
                    PhotoParams extractParams;
                    // Prepare runs once per mesh, so per-mesh colour sizes each get their own
                    // prepared params.
                    PhotoImageRGBA preparedColour = PhotoPipeline.Prepare(colourImage, parameters, out extractParams);
                    // depthMap is never set on extractParams, so height comes from the pipeline's
                    // own estimate.
                    PhotoMapSet maps = PhotoPipeline.RunPrepared(preparedColour, extractParams);

                    //Each map carries the subject matte in its alpha channel.
                    Texture2D normalMap = BuildChannelTexture(maps.normal, maps.subjectMatte, "Extract_Normal");
                    Texture2D metallicMap = BuildScalarTexture(maps.metallic, maps.subjectMatte, "Extract_Metallic");
                    Texture2D roughMap = BuildScalarTexture(maps.roughness, maps.subjectMatte, "Extract_Rough");
                    Texture2D aoMap = BuildScalarTexture(maps.ao, maps.subjectMatte, "Extract_AO");
                    Texture2D heightMap = BuildScalarTexture(maps.height, maps.subjectMatte, "Extract_Height");
                    // The channel textures are only sources for the blit; they are destroyed
                    // whether or not every write succeeded.
                    try
                    {
                        writtenChannels += WriteChannel(albedoPm, PaintChannel.Normal, normalMap);
                        writtenChannels += WriteChannel(albedoPm, PaintChannel.Metallic, metallicMap);
                        writtenChannels += WriteChannel(albedoPm, PaintChannel.Rough, roughMap);
                        writtenChannels += WriteChannel(albedoPm, PaintChannel.AO, aoMap);
                        writtenChannels += WriteChannel(albedoPm, PaintChannel.Height, heightMap);
                    }
                    finally
                    {
                        DestroyIfSet(normalMap);
                        DestroyIfSet(metallicMap);
                        DestroyIfSet(roughMap);
                        DestroyIfSet(aoMap);
                        DestroyIfSet(heightMap);
                    }
                    meshesRead++;
                }
            }
            finally
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
            }

            // The redraw and OnApplied fire even when nothing was written, so listeners must cope
            // with a no-op pass.
            layerManager.RenderAll();
            if (OnApplied != null)
            {
                OnApplied();
            }

            // Zero covers both "no mesh was initialised" and "no channel could be allocated"; the
            // message names only the second.
            if (writtenChannels == 0)
            {
                Report("Extract PBR wrote nothing - no channel could be allocated.", true);
            }
            else
            {
                hasExtractedFromLayer = true;
                //The depth model is not used in the Extract path.
                string depthNote = parameters != null && parameters.depth != null && parameters.depth.mode == "model"
                    ? " Shape estimated from brightness (the depth model is not used on layers)."
                    : "";
                string proxyNote = proxy ? " (preview quality)" : "";
                Report("Extracted PBR from layer '" + layerName + "': " + writtenChannels
                       + " channels on " + meshesRead + " mesh" + (meshesRead == 1 ? "" : "es") + proxyNote + "."
                       + depthNote + " Turn PBR Display on to see them.", false);
            }
            return writtenChannels;
        }

        /// <summary>Short depth-model status line for the Photo Material panel.</summary>
        public string DepthStatusText()
        {
            // A null depth block or null parameters fall through to the model status, matching how
            // the apply path decides.
            if (parameters != null && parameters.depth != null && parameters.depth.mode != "model")
            {
                //An explicit non-model mode: the paint pass will not ask the model for inference.
                return "Depth: not used (surface settings)";
            }
            if (depthModel == null)
            {
                return "Depth: OFF (model not loaded)";
            }
            return depthModel.StatusText();
        }

        /// <summary>
        /// The depth-model path: when parameters select depth.mode == "model" and a PhotoDepthModel is wired,
        /// run inference on the PREPARED photo. Returns the model's depth map (null when off or unavailable).
        /// </summary>
        private PhotoImageGray InferDepth(PhotoImageRGBA prepared, PhotoParams runParams)
        {
            lastRunUsedDepth = false;
            if (depthModel == null || prepared == null || runParams == null)
            {
                return null;
            }
            if (runParams.depth == null || runParams.depth.mode != "model")
            {
                return null;
            }
            // The key leaves out the photo's pixels, so editing a texture in place under the same
            // instance id would reuse old depth.
            string key = DepthCacheKey(prepared, runParams);
            // A cache hit still counts as using depth, so the status note stays "measured".
            if (reuseDepthWhenUnchanged && cachedDepth != null && cachedDepthKey == key)
            {
                lastRunUsedDepth = true;
                return cachedDepth;
            }
            PhotoImageGray raw = depthModel.Infer(prepared, runParams.depth);
            if (raw == null)
            {
                //A failed inference must not leave a stale map from a previous photo reachable by key.
                cachedDepth = null;
                cachedDepthKey = null;
                return null;
            }
            // The cached map is the same object handed to the pipeline; anything that modifies it
            // in place changes the cache too.
            cachedDepth = raw;
            cachedDepthKey = key;
            lastRunUsedDepth = true;
            return raw;
        }

        /// <summary>
        /// The depth cache key: which photo, its prepared size, and the settings that change what the model
        /// receives (seamless, feather, flatten, perspective corners, depth mode, size and model path).
        /// </summary>
        private string DepthCacheKey(PhotoImageRGBA prepared, PhotoParams p)
        {
            // The instance id only identifies the Texture2D object; two loads of the same file
            // give different keys.
            long photoId = UnityIds.Of(sourcePhoto);
            // The "id" marker stands for identity corners, so an untouched perspective gives a
            // short key.
            string cornersKey = "id";
            if (p.perspective != null && !PhotoPerspective.IsIdentity(p.perspective.corners))
            {
                cornersKey = "";
                for (int i = 0; i < p.perspective.corners.Length; i++)
                {
                    // "R" round-trip formatting keeps tiny corner nudges from collapsing into the
                    // same key.
                    cornersKey = cornersKey + p.perspective.corners[i][0].ToString("R") + ","
                                 + p.perspective.corners[i][1].ToString("R") + ";";
                }
            }
            // Example key shape: "1234|1024x768|True:0.1:0.5|id|model:512:path".
            return photoId + "|" + prepared.w + "x" + prepared.h + "|"
                   + (p.global != null ? (p.global.seamless + ":" + p.global.feather + ":" + p.global.flatten) : "-") + "|"
                   + cornersKey + "|"
                   + p.depth.mode + ":" + p.depth.size + ":" + p.depth.modelPath;
        }

        /// <summary>
        /// Which submesh the "Apply to selected mesh only" option writes to, or -1 for "every mesh".
        /// </summary>
        /// <param name="albedoPms">The currently active paintable meshes (one per submesh) for validation.</param>
        /// <returns>The 0-based submesh index to write to, or -1 to write to all meshes.</returns>
        private int ResolveTargetMesh(List<PaintManager> albedoPms)
        {
            if (!applyToSelectedMeshOnly || submeshSelection == null)
            {
                return -1;
            }
            int selected = submeshSelection.SelectedIndex;
            // An out-of-range selection, for example after a model with fewer submeshes is loaded,
            // falls back to every mesh instead of throwing.
            if (selected >= 0 && albedoPms != null && selected < albedoPms.Count)
            {
                return selected;
            }
            //No valid selection (none picked, or out of range) - fall back to writing every mesh.
            return -1;
        }

        /// <summary>
        /// Writes the last result again with the current tiling (photoTilesU/V), without recomputing the maps.
        /// Does nothing when there is no result yet or the target mesh changed.
        /// </summary>
        public void ReapplyTiling()
        {
            if (lastResult == null)
            {
                return;
            }
            List<PaintManager> albedoPms;
            if (!Ready(out albedoPms))
            {
                return;
            }

            //Same refusal gate as CanReapplyTiling: the stored result only goes to the mesh it was made for.
            if (ResolveTargetMesh(albedoPms) != lastResultMesh)
            {
                return;
            }

            // Only the tiling is new here; the maps are the stored ones, so parameter edits since
            // then are not applied.
            WriteMaterial(lastResult, albedoPms);
        }

        /// <summary>
        /// False when there is no stored result yet, the engine is not painting, or the target mesh no longer
        /// matches the mesh the stored result was written to.
        /// </summary>
        public bool CanReapplyTiling()
        {
            if (lastResult == null)
            {
                return false;
            }
            if (paintEngine == null || !paintEngine.isPainting)
            {
                return false;
            }
            return ResolveTargetMesh(paintEngine.activePaintManagers) == lastResultMesh;
        }

        private bool Ready(out List<PaintManager> albedoPms)
        {
            albedoPms = null;
            if (paintEngine == null || layerManager == null)
            {
                Report("Photo Material: not wired up.", true);
                return false;
            }
            if (!paintEngine.isPainting)
            {
                Report("Photo Material: load a model first.", true);
                return false;
            }
            if (sourcePhoto == null)
            {
                Report("Photo Material: choose a photo first.", true);
                return false;
            }
            albedoPms = paintEngine.activePaintManagers;
            if (albedoPms == null || albedoPms.Count == 0)
            {
                Report("Photo Material: no paintable meshes.", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The apply step: tile the maps, write the albedo to a layer and each PBR map to its channel, all as one
        /// undo step.
        /// </summary>
        private void WriteMaterial(PhotoMapSet rawMaps, List<PaintManager> albedoPms)
        {
            // Tiling builds the repeated maps before any texture is made, so every channel shares
            // the same repeat.
            PhotoMapSet maps = PhotoTile.Apply(rawMaps, photoTilesU, photoTilesV);
            Texture2D albedoTexture = PhotoTextureBridge.ToTexture(maps.albedo, "Photo_Albedo", false);
            Texture2D normalTexture = BuildChannelTexture(maps.normal, maps.subjectMatte, "Photo_Normal");
            Texture2D metallicTexture = BuildScalarTexture(maps.metallic, maps.subjectMatte, "Photo_Metallic");
            Texture2D roughTexture = BuildScalarTexture(maps.roughness, maps.subjectMatte, "Photo_Rough");
            Texture2D aoTexture = BuildScalarTexture(maps.ao, maps.subjectMatte, "Photo_AO");
            Texture2D heightTexture = BuildScalarTexture(maps.height, maps.subjectMatte, "Photo_Height");
            int writtenChannels = 0;
            //The mesh the result is written to (-1 = every mesh).
            int targetMesh = ResolveTargetMesh(albedoPms);

            paintEngine.BeginUndoGroup(true);
            //A new layer keeps the albedo texture; otherwise it is destroyed after the overwrite.
            bool ownDrawings = !createNewLayer;
            try
            {
                paintEngine.BeginUndoCoalesce("photoMaterial");
                if (createNewLayer)
                {
                    layerManager.AddImageLayerUndoable(layerName, albedoTexture, false);
                }
                else if (targetMesh >= 0)
                {
                    int photoLayerIndex = layerManager.GetActiveLayerIndex();
                    layerManager.OverwriteLayerWithImage(photoLayerIndex, albedoTexture, targetMesh);
                }
                else
                {
                    int photoLayerIndex = layerManager.GetActiveLayerIndex();
                    layerManager.OverwriteLayerWithImage(photoLayerIndex, albedoTexture);
                }
                for (int submeshIndex = 0; submeshIndex < albedoPms.Count; submeshIndex++)
                {
                    // With a target set, every other mesh is skipped entirely, so its channels
                    // keep their old content.
                    if (targetMesh >= 0 && submeshIndex != targetMesh)
                    {
                        continue;
                    }
                    PaintManager albedoPm = albedoPms[submeshIndex];
                    if (albedoPm == null || !albedoPm.Initialized)
                    {
                        continue;
                    }
                    writtenChannels += WriteChannel(albedoPm, PaintChannel.Normal, normalTexture);
                    writtenChannels += WriteChannel(albedoPm, PaintChannel.Metallic, metallicTexture);
                    writtenChannels += WriteChannel(albedoPm, PaintChannel.Rough, roughTexture);
                    writtenChannels += WriteChannel(albedoPm, PaintChannel.AO, aoTexture);
                    writtenChannels += WriteChannel(albedoPm, PaintChannel.Height, heightTexture);
                }
            }
            finally
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
                if (ownDrawings)
                {
                    DestroyIfSet(albedoTexture);
                }
                DestroyIfSet(normalTexture);
                DestroyIfSet(metallicTexture);
                DestroyIfSet(roughTexture);
                DestroyIfSet(aoTexture);
                DestroyIfSet(heightTexture);
            }

            layerManager.RenderAll();
            if (OnApplied != null)
            {
                OnApplied();
            }

            string tilingNote = IsTiled()
                ? " Repeating " + photoTilesU + " x " + photoTilesV + "."
                : "";
            if (writtenChannels == 0)
            {
                Report("Photo Material applied color only - no PBR channels were written." + tilingNote, true);
            }
            else
            {
                // Mesh numbers shown to the user are 1-based; the count for "every mesh" includes
                // uninitialised meshes that were skipped.
                string targetNote = targetMesh >= 0 ? "mesh " + (targetMesh + 1) : albedoPms.Count + " meshes";
                string softenNote = lastRunWasProxy ? " (preview quality)" : "";
                string depthNote = "";
                if (parameters != null && parameters.depth != null && parameters.depth.mode == "model")
                {
                    // lastRunUsedDepth comes from the last inference, so a reapply reports the
                    // depth state of the run that made the stored maps.
                    depthNote = lastRunUsedDepth
                        ? " Shape measured with the depth model."
                        : " Shape estimated from brightness - no depth model loaded.";
                }
                Report("Photo Material applied: " + writtenChannels + " channels on " + targetNote + softenNote + "." + tilingNote + depthNote
                       + " Turn PBR Display on to see them.", false);
            }
        }

        /// <summary>
        /// Blits a map into the active layer of the mesh's channel and commits it. Returns 1 when written, 0 when
        /// there is no map, channel or layer.
        /// </summary>
        private int WriteChannel(PaintManager albedoPm, PaintChannel ch, Texture2D map)
        {
            if (map == null)
            {
                return 0;
            }
            PaintManager channelPm = paintEngine.EnsureChannelManager(albedoPm, ch);
            if (channelPm == null)
            {
                return 0;
            }
            RenderTexture layerRenderTexture = layerManager.GetActiveLayerRenderTexture(channelPm);
            if (layerRenderTexture == null)
            {
                return 0;
            }
            // Blit scales the map to the layer size, so maps of any resolution fit the channel
            // target.
            Graphics.Blit(map, layerRenderTexture);
            // The commit is what records this write in the open undo coalesce; a blit alone would
            // not be undoable.
            layerManager.CommitActiveLayer(channelPm);
            return 1;
        }

        private Texture2D BuildScalarTexture(PhotoImageGray map, PhotoImageGray coverage, string name)
        {
            if (map == null)
            {
                return null;
            }

            int w = map.w;
            int h = map.h;
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                //Written bottom-up: the pipeline buffers are top-down.
                int x = i % w;
                int rowUp = i / w;
                // Example: w=4, h=3, i=1 (bottom row, x=1) reads source index (3-1-0)*4+1 = 9, the
                // last row of the top-down buffer.
                int srcIndex = (h - 1 - rowUp) * w + x;
                // Values are clamped before the gamma step because LinearToGammaSpace is only
                // meaningful on 0..1.
                float value = Mathf.Clamp01(map.data[srcIndex]);
                if (compensateColorSpace)
                {
                    value = Mathf.LinearToGammaSpace(value);
                }
                // Rounding to nearest: 0.5 becomes 128, and the clamp guards against values that
                // land just past 255.
                byte g = (byte)Mathf.Clamp(Mathf.FloorToInt(value * 255f + 0.5f), 0, 255);
                // The matte must be the same size as the map; a smaller matte would index past its
                // data.
                byte a = CoverageByteBottomUp(coverage, i, w, h);
                pixels[i] = new Color32(g, g, g, a);
            }
            return MakeLinearTexture(w, h, pixels, name);
        }

        /// <summary>
        /// The normal map as a texture, with the subject matte in the alpha channel.
        /// </summary>
        private Texture2D BuildChannelTexture(PhotoImageRGBA map, PhotoImageGray coverage, string name)
        {
            if (map == null)
            {
                return null;
            }

            int w = map.w;
            int h = map.h;
            // The true flag is passed to the library's own conversion; its row order already
            // matches the bottom-up alpha below.
            byte[] px = PhotoImageOps.ToBytesBottomUp(map, true);
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(px[i * 4], px[i * 4 + 1], px[i * 4 + 2], CoverageByteBottomUp(coverage, i, w, h));
            }
            return MakeLinearTexture(w, h, pixels, name);
        }

        private static byte CoverageByte(PhotoImageGray coverage, int topDownIndex)
        {
            if (coverage == null)
            {
                // With no matte every pixel is fully covered.
                return 255;
            }
            return (byte)Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(coverage.data[topDownIndex]) * 255f + 0.5f), 0, 255);
        }

        private static byte CoverageByteBottomUp(PhotoImageGray coverage, int bottomUpIndex, int w, int h)
        {
            if (coverage == null)
            {
                return 255;
            }
            int x = bottomUpIndex % w;
            int rowUp = bottomUpIndex / w;
            int topDown = (h - 1 - rowUp) * w + x;
            return CoverageByte(coverage, topDown);
        }

        private static Texture2D MakeLinearTexture(int w, int h, Color32[] px, string name)
        {
            //linear = true: the channel values are stored as numbers, not as sRGB colour.
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false, true) { name = name };
            texture.SetPixels32(px);
            texture.Apply(false);
            return texture;
        }

        /// <summary>
        /// Switch to the object-photo settings, then load the object-photo preset file when it exists.
        /// </summary>
        public void UseObjectPhotoPreset()
        {
            // The built-in object settings are set first, so a missing or failing preset file
            // still leaves the object defaults in place.
            parameters = PhotoParams.ObjectPhoto();
            if (!string.IsNullOrEmpty(objectPresetPath))
            {
                string path = System.IO.Path.Combine(Application.streamingAssetsPath, objectPresetPath);
                if (System.IO.File.Exists(path))
                {
                    LoadPresetFile(path, false);
                }
            }

            // This may raise OnParametersChanged a second time after a successful file load;
            // listeners must tolerate repeats.
            RaiseParametersChanged();
            bool modelReady = depthModel != null && depthModel.IsAvailable();
            Report(modelReady
                       ? "Photo Material: object-photo settings loaded. Depth model ready - shape will be measured."
                       : "Photo Material: object-photo settings loaded. Depth model not available - using surface estimation.",
                   false);
        }

        /// <summary>
        /// Switch back to the default surface-photo settings.
        /// </summary>
        public void UseSurfacePhotoPreset()
        {
            parameters = PhotoParams.AppDefault();
            RaiseParametersChanged();
            Report("Photo Material: surface-photo settings loaded.", false);
        }

        /// <summary>
        /// Shrink so the longest edge is at most maxEdge. maxEdge &lt;= 0 or a small photo returns it unchanged.
        /// </summary>
        private static PhotoImageRGBA Downscale(PhotoImageRGBA src, int maxEdge)
        {
            if (maxEdge <= 0)
            {
                return src;
            }
            int longest = src.w > src.h ? src.w : src.h;
            if (longest <= maxEdge)
            {
                return src;
            }
            double s = (double)maxEdge / longest;
            // Example: 4000x3000 with maxEdge 1024 gives s=0.256 and 1024x768; Max(1, ...) keeps a
            // very thin photo at least one pixel wide.
            int shrinkedWidth = Math.Max(1, (int)Math.Round(src.w * s));
            int shrinkedHeight = Math.Max(1, (int)Math.Round(src.h * s));
            return PhotoResample.ResizeRGBA(src, shrinkedWidth, shrinkedHeight);
        }

        private static void DestroyIfSet(UnityEngine.Object o)
        {
            if (o != null)
            {
                // Destroy is deferred to the end of the frame, so the textures stay valid for the
                // blits issued just before.
                UnityEngine.Object.Destroy(o);
            }
        }

        private void Report(string message, bool isError)
        {
            if (isError)
            {
                Debug.LogWarning("[PhotoMaterial] " + message);
            }
            else
            {
                Debug.Log("[PhotoMaterial] " + message);
            }
            if (statusBar != null)
            {
                // Errors and successes share one status line; the last call wins.
                statusBar.SetStatus(message);
            }
        }
    }
}
