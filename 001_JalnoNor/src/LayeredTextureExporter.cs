using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Layered texture export for JalnoNor.
///
/// A merged export is each submesh's composite as the paint manager renders
/// it; a per-layer export reads each enabled layer's RenderTexture straight
/// back, one file per layer, in layer index order.
///
/// "Included" here means the layer's Enabled flag. When a composite is asked
/// for with all layers, layers are temporarily turned on, re-rendered, read
/// back, then the flags are restored.
/// </summary>
public class LayeredTextureExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public TextureExporter textureExporter;
    public AppManager appManager;
    public UVPreviewController uvPreview;
    public TextureExportLink exportLink;
    public ExportDirtyTracker exportDirty;

    public void Export(bool allSubmeshes, bool merge)
    {
        Export(allSubmeshes, merge, false);
    }

    /// <param name="keepLink">
    /// Export As arms the in-app link so Ctrl+E and the Export button then
    /// rewrite this same target. Export TGA must NOT arm it, or a TGA export
    /// would silently switch the format the next PNG export uses.
    /// </param>
    public void Export(bool allSubmeshes, bool merge, bool keepLink)
    {
        // Gather fills these two lists in step: the texture at position i is written with the
        // suffix at position i.
        List<Texture2D> toFree = new List<Texture2D>();
        List<string> suffixes = new List<string>();

        string modelName;
        string firstSubmeshName;
        // Gather has already logged why it failed, and no dialog opens when there is nothing to
        // write.
        if (!Gather(allSubmeshes, merge, toFree, suffixes, out modelName, out firstSubmeshName))
            return;

        string chosenFolder;
        string chosenStem;
        TextureFileFormat chosenFormat;

        if (!textureExporter.ExportNamedTexturesAsk(toFree, suffixes, modelName, firstSubmeshName,
                                                    true, out chosenFolder, out chosenStem, out chosenFormat))
            return;

        // The user picked a folder - what got written there is on disk now,
        // whatever happens to keepLink below. (Arming never marks clean.)
        if (exportDirty != null)
            exportDirty.MarkExported(Path.Combine(chosenFolder,
                chosenStem + "." + TextureFileFormats.Extension(chosenFormat)));

        // With no link component the export still stands; only the quick re-export target is
        // skipped.
        if (exportLink == null) return;

        if (keepLink) exportLink.Arm(chosenFolder, chosenStem, allSubmeshes, merge, chosenFormat);
        else exportLink.Clear();
    }

    /// <summary>
    /// Ctrl+E target: recomposite and quietly write to the file the last save
    /// actually used, in that file's own format. Returns false (and writes
    /// nothing) until something has been saved this session.
    /// </summary>
    public bool ExportToLink()
    {
        // Nothing is gathered or rendered until a target exists, so an early Ctrl+E costs no
        // render.
        if (exportLink == null || !exportLink.HasTarget()) return false;

        List<Texture2D> toFree = new List<Texture2D>();
        List<string> suffixes = new List<string>();

        string modelName;
        string firstSubmeshName;
        if (!Gather(exportLink.allSubmeshes, exportLink.merge, toFree, suffixes, out modelName, out firstSubmeshName))
            return false;

        bool ok = textureExporter.ExportNamedTexturesToFolder(toFree, suffixes,
                                                              exportLink.stem, exportLink.folder,
                                                              true, firstSubmeshName, exportLink.format);
        // The path marked clean is the link's target, which the same folder, stem and format just
        // rewrote.
        if (ok && exportDirty != null) exportDirty.MarkExported(exportLink.TargetFullPath());
        return ok;
    }

    /// <summary>
    /// The HUD screenshot must be exactly one UV's worth. Never "all meshes",
    /// no layer stacking - just the submesh on screen. Returns false when
    /// there is nothing to export or the user cancels.
    /// </summary>
    public bool ExportVisibleSubmeshOnce()
    {
        List<Texture2D> toFree = new List<Texture2D>();
        List<string> suffixes = new List<string>();

        string modelName;
        string firstSubmeshName;
        // Fixed to the previewed submesh and merged, whatever the last Export choice was.
        if (!Gather(false, true, toFree, suffixes, out modelName, out firstSubmeshName))
            return false;

        string chosenFolder;
        string chosenStem;
        // The submesh name serves as the default file stem here instead of the model name.
        return textureExporter.ExportNamedTexturesAsk(toFree, suffixes, firstSubmeshName, firstSubmeshName,
                                                      true, out chosenFolder, out chosenStem);
    }

    // --- Core export --------------------------------------------------------

    /// <summary>Step 1: resolve, composite and (for per-layer) read; fill the exporter's lists.</summary>
    private bool Gather(bool allSubmeshes, bool merge,
                        List<Texture2D> textures, List<string> suffixes,
                        out string modelName, out string firstSubmeshName)
    {
        return Gather(allSubmeshes, merge, textures, suffixes, out modelName, out firstSubmeshName, false);
    }

    /// <summary>
    /// planOnly builds the suffix plan from the same loop as a real export -
    /// so the folder-review sheet can never disagree with what the export
    /// then writes.
    /// </summary>
    private bool Gather(bool allSubmeshes, bool merge,
                        List<Texture2D> textures, List<string> suffixes,
                        out string modelName, out string firstSubmeshName,
                        bool planOnly)
    {
        modelName = "Texture";
        firstSubmeshName = "Texture";

        // Everything below reads live paint managers, so no output is produced outside a painting
        // session.
        if (paintEngine == null || textureExporter == null || !paintEngine.isPainting)
        {
            Debug.LogWarning("[LayeredTextureExporter] Not painting / not wired - nothing to export.");
            return false;
        }

        modelName = (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
            ? appManager.currentModelName : "Texture";

        List<int> submeshIndices = new List<int>();
        // submeshIndices is filled in parallel with managers and feeds the submesh names.
        List<PaintManager> managers = ResolveSubmeshes(allSubmeshes, submeshIndices);
        if (managers.Count == 0)
        {
            Debug.LogWarning("[LayeredTextureExporter] No paintable submeshes found.");
            return false;
        }

        // A single visible submesh gets a clean name; only a real choice adds a suffix.
        bool tagSubmesh = managers.Count > 1;
        List<string> submeshNames = ResolveSubmeshNames(submeshIndices);
        // With no resolved name the model name stands in, so callers always get a usable stem.
        firstSubmeshName = submeshNames.Count > 0 ? submeshNames[0] : modelName;

        // Rendering for export must not leave steps on the undo stack.
        bool undoHeld = paintEngine != null;
        if (undoHeld) paintEngine.SetUndoRecordingEnabled(false);
        try
        {
            if (merge)
            {
                for (int m = 0; m < managers.Count; m++)
                {
                    // For example, two submeshes named Body and Arm give "_Body" and "_Arm"; a
                    // single submesh gives "".
                    string suffix = tagSubmesh ? "_" + submeshNames[m] : "";
                    if (planOnly)
                    {
                        suffixes.Add(suffix);   //a merged submesh is always one file per name
                        continue;
                    }
                    // The composite draws on the layers' current Enabled flags, so hidden layers
                    // stay out of a merged export.
                    Texture2D flat = CompositeSubmesh(managers[m], false);
                    // A submesh that cannot composite is dropped along with its suffix, keeping
                    // both lists aligned.
                    if (flat == null) continue;
                    textures.Add(flat);
                    suffixes.Add(suffix);
                }
            }
            else
            {
                // A first pass counts layers so one rule for the _L tag holds across every
                // submesh.
                int maxCount = 0;
                List<List<int>> perSubmesh = new List<List<int>>();
                for (int i = 0; i < managers.Count; i++)
                {
                    List<int> included = IncludedLayerIndices(managers[i], false);
                    perSubmesh.Add(included);
                    if (included.Count > maxCount) maxCount = included.Count;
                }

                // Layers get an _L suffix only when some submesh has more than one.
                bool tagLayer = maxCount > 1;

                for (int m = 0; m < managers.Count; m++)
                {
                    List<int> indices = perSubmesh[m];
                    for (int j = 0; j < indices.Count; j++)
                    {
                        // For example, Body with two enabled layers gives "_Body_L1" and
                        // "_Body_L2"; the number counts enabled layers only, so it can differ from
                        // the layer index.
                        string suffix = (tagSubmesh ? "_" + submeshNames[m] : "")
                                      + (tagLayer ? "_L" + (j + 1) : "");
                        if (planOnly)
                        {
                            suffixes.Add(suffix);   //one entry per file the name rules produce
                            continue;
                        }
                        // A null read drops only that file; the later _L numbers keep their gaps,
                        // since j has already advanced.
                        Texture2D layerTex = ReadLayer(managers[m], indices[j]);
                        if (layerTex == null) continue;
                        textures.Add(layerTex);
                        suffixes.Add(suffix);
                    }
                }
            }
        }
        finally
        {
            if (undoHeld) paintEngine.SetUndoRecordingEnabled(true);
        }

        // A plan counts names because it makes no textures; a real export needs at least one
        // texture.
        return planOnly ? suffixes.Count > 0 : textures.Count > 0;
    }

    /// <summary>
    /// Folder-review sheet: the exact file names the chosen format would
    /// produce, read from the same Gather the export itself uses.
    /// </summary>
    public bool PlanSuffixes(bool allSubmeshes, bool merge,
                             List<string> suffixes,
                             out string modelName, out string firstSubmeshName)
    {
        // A null texture list is only safe because planOnly skips every textures.Add.
        return Gather(allSubmeshes, merge, null, suffixes, out modelName, out firstSubmeshName, true);
    }

    /// <summary>
    /// Recomposite and write without any dialog - the target the folder
    /// review sheet approved. An empty stem falls back to the model name.
    /// </summary>
    public bool ExportToFolder(bool allSubmeshes, bool merge, string folder, string stem,
                               TextureFileFormat format, string extraSuffix)
    {
        List<Texture2D> toFree = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string modelName;
        string firstSubmeshName;
        if (!Gather(allSubmeshes, merge, toFree, suffixes, out modelName, out firstSubmeshName))
            return false;

        if (!string.IsNullOrEmpty(extraSuffix))
            for (int i = 0; i < suffixes.Count; i++) suffixes[i] = suffixes[i] + extraSuffix;

        if (string.IsNullOrEmpty(stem)) stem = modelName;
        if (!textureExporter.ExportNamedTexturesToFolder(toFree, suffixes, stem, folder, true,
                                                         firstSubmeshName, format))
            return false;

        if (exportDirty != null)
            exportDirty.MarkExported(Path.Combine(folder, stem
                + (suffixes.Count > 0 ? suffixes[0] : "") + "." + TextureFileFormats.Extension(format)));
        return true;
    }

    /// <summary>
    /// Picks which submeshes to export, with indices into
    /// paintEngine.activePaintManagers. all = every live one; otherwise just
    /// the one the UV preview is showing.
    /// </summary>
    private List<PaintManager> ResolveSubmeshes(bool allSubmeshes, List<int> indices)
    {
        List<PaintManager> result = new List<PaintManager>();

        if (allSubmeshes)
        {
            for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            {
                PaintManager pm = paintEngine.activePaintManagers[i];
                if (pm != null && pm.Initialized && pm.LayersController != null)
                {
                    result.Add(pm);
                    if (indices != null) indices.Add(i);
                }
            }
        }
        else
        {
            // With no preview panel, the first submesh is the one exported.
            int index = 0;
            if (uvPreview != null && uvPreview.previewPanel != null)
                index = uvPreview.previewPanel.currentSubmeshIndex;

            PaintManager pm = paintEngine.GetPaintManagerByIndex(index);
            if (pm != null && pm.Initialized && pm.LayersController != null)
            {
                result.Add(pm);
                if (indices != null) indices.Add(index);
            }
        }

        return result;
    }

    /// <summary>
    /// Grouping names parallel to indices: the submesh's proper name, or its
    /// 1-based number when it has none, then de-duplicated in case two
    /// submeshes share a name.
    /// </summary>
    private List<string> ResolveSubmeshNames(List<int> indices)
    {
        List<string> names = new List<string>();
        HashSet<string> seen = new HashSet<string>();
        for (int i = 0; i < indices.Count; i++)
        {
            int submeshIndex = indices[i];
            string raw = ExportFileNamer.MeshNamePart(paintEngine.GetProperSubmeshName(submeshIndex));
            // A submesh without a name part is named by its 1-based number, so index 0 becomes
            // "1".
            if (raw == null) raw = (submeshIndex + 1).ToString();   //preview shows 1-based too
            // seen is shared across the loop, so a repeated name is made unique against the
            // earlier ones.
            names.Add(ExportFileNamer.Uniquify(raw, seen));
        }
        return names;
    }

    /// <summary>Enabled layers only, or every layer that has an image when allLayers.</summary>
    private List<int> IncludedLayerIndices(PaintManager pm, bool allLayers)
    {
        List<int> indices = new List<int>();
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null) return indices;

        for (int i = 0; i < lc.Layers.Count; i++)
        {
            ILayer layer = lc.Layers[i];
            // A layer without a RenderTexture is skipped whatever its flag, since there is nothing
            // to read.
            if (layer == null || layer.RenderTexture == null) continue;
            if (allLayers || layer.Enabled) indices.Add(i);
        }
        return indices;
    }

    /// <summary>
    /// One submesh's composite. allLayers shows every layer just for this
    /// render and restores the flags after; a null return means the manager
    /// is unusable.
    /// </summary>
    public Texture2D GetSubmeshComposite(int positional, bool allLayers)
    {
        if (paintEngine == null) return null;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        return pm == null ? null : CompositeSubmesh(pm, allLayers);
    }

    /// <summary>
    /// One submesh's painted layers flattened to a single texture.
    /// </summary>
    private Texture2D CompositeSubmesh(PaintManager pm, bool allLayers)
    {
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null || lc.Layers.Count == 0) return null;

        bool[] savedFlags = null;
        if (allLayers)
        {
            // The flags are saved before any change so the user's visibility choices return
            // exactly as they were.
            savedFlags = new bool[lc.Layers.Count];
            for (int i = 0; i < lc.Layers.Count; i++)
            {
                savedFlags[i] = lc.Layers[i].Enabled;
                lc.Layers[i].Enabled = true;
            }
            // Enabling the flags alone does not change the result texture; Render is what bakes
            // all layers in.
            pm.Render();
        }

        // The read happens between the two renders, while every layer is showing.
        Texture2D flat = pm.GetResultTexture(true);

        if (savedFlags != null)
        {
            // The bounds check on both lengths guards against a layer count that changed during
            // the render.
            for (int i = 0; i < lc.Layers.Count && i < savedFlags.Length; i++)
                lc.Layers[i].Enabled = savedFlags[i];
            pm.Render();   //restore on screen
        }

        return flat;
    }

    /// <summary>
    /// One layer as its own texture, created at the layer RenderTexture's
    /// size and read back directly.
    /// </summary>
    private Texture2D ReadLayer(PaintManager pm, int layerIndex)
    {
        ILayersController lc = pm.LayersController;
        if (lc == null || lc.Layers == null || layerIndex < 0 || layerIndex >= lc.Layers.Count)
            return null;

        RenderTexture sourceRT = lc.Layers[layerIndex].RenderTexture;
        if (sourceRT == null) return null;

        // The new texture matches the RenderTexture size exactly, so ReadPixels fills it with no
        // cropping and no scaling.
        Texture2D result = new Texture2D(sourceRT.width, sourceRT.height, TextureFormat.ARGB32, false);

        // RenderTexture.active is global state, so it is saved and put back after the read.
        RenderTexture old = RenderTexture.active;
        RenderTexture.active = sourceRT;
        // ReadPixels reads from the active RenderTexture, which is why sourceRT was made active
        // first.
        result.ReadPixels(new Rect(0, 0, sourceRT.width, sourceRT.height), 0, 0, false);
        // Apply uploads the read pixels; without it the GPU copy of the texture stays blank.
        result.Apply();
        RenderTexture.active = old;

        return result;
    }
}
