using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// Saves and opens projects. A project is a folder holding the manifest (project.smp, see
/// <see cref="ProjectData"/>), one OBJ per submesh and one PNG per layer and submesh (plus the
/// PBR channel stacks and the parts' transparency masks); it is packed into one .mpaintz/.mpaint
/// file, or kept as a folder (a project.smp path, or the in-app store of older builds). Keeps the
/// open project's name, file and dirty state and reports every outcome through <see cref="OnResult"/>.
/// </summary>
public partial class ProjectManager : MonoBehaviour
{
    [Header("References")]
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    [Tooltip("Non-colour channel stacks (optional).")]
    public ChannelLayerManager channelLayers;
    [Tooltip("Restores the non-colour channel stacks on open (optional).")]
    public ChannelLayerProjectIO channelLayerIO;
    [Tooltip("The parts' transparency masks, saved and restored with the project (optional).")]
    public TransparencyMask transparencyMask;
    [Tooltip("The project's notes, saved and restored with it (optional).")]
    public NotesStore notesStore;
    [Tooltip("The project's ruler guides, saved and restored with it (optional).")]
    public GuidesStore guidesStore;
    [Tooltip("The project's saved camera views, saved and restored with it (optional).")]
    public SavedViewStore savedViews;
    [Tooltip("The project's colour favourites (the Auto group too), saved and restored with it (optional).")]
    public ColorFavoritesController colorFavorites;

    /// <summary>Name of the open project; "" when none.</summary>
    public string currentProjectName { get; private set; } = "";
    /// <summary>File (or manifest) the open project was opened from or saved to; "" when it has none.</summary>
    public string currentProjectFilePath { get; private set; } = "";
    /// <summary>Content was added this session that the project file does not hold yet.</summary>
    public bool assetsDirty { get; private set; }
    /// <summary>Layers were shown, hidden, renamed or reordered since the last save or open.</summary>
    public bool layerStateDirty { get; private set; }

    /// <summary>Raised after a save, open or delete: success and a message for the user.</summary>
    public event Action<bool, string> OnResult;

    /// <summary>An open waiting for the paint surface of its rebuilt model.</summary>
    private class PendingOpen
    {
        public string dir;
        public string filePath;
        public string name;
        public ProjectData data;
        public List<string> baseNames;
        public GameObject model;
    }

    private PendingOpen pending;
    private bool restoring;
    private LayerManager subscribedLayers;
    private PaintEngine subscribedEngine;

    void Start()
    {
        Subscribe();
    }

    void OnDestroy()
    {
        if (subscribedLayers != null) subscribedLayers.OnLayersChanged -= OnLayersChanged;
        if (subscribedEngine != null) subscribedEngine.OnPaintReady -= OnPaintReady;
    }

    void Subscribe()
    {
        if (layerManager != null && subscribedLayers != layerManager)
        {
            if (subscribedLayers != null) subscribedLayers.OnLayersChanged -= OnLayersChanged;
            subscribedLayers = layerManager;
            layerManager.OnLayersChanged += OnLayersChanged;
        }
        if (paintEngine != null && subscribedEngine != paintEngine)
        {
            if (subscribedEngine != null) subscribedEngine.OnPaintReady -= OnPaintReady;
            subscribedEngine = paintEngine;
            paintEngine.OnPaintReady += OnPaintReady;
        }
    }

    void OnLayersChanged()
    {
        if (!restoring && paintEngine != null && paintEngine.isPainting) layerStateDirty = true;
    }

    /// <summary>Content (a downloaded material, an imported image ...) was added to the scene.</summary>
    public void MarkAssetsDirty()
    {
        assetsDirty = true;
    }

    /// <summary>Forgets the open project, so the scene cannot be saved over it by accident, and its export link
    /// and credits, so a new model does not export over the last one's file.</summary>
    public void ClearCurrentProject()
    {
        currentProjectName = "";
        currentProjectFilePath = "";
        assetsDirty = false;
        layerStateDirty = false;
        if (exportLink != null) exportLink.ClearForNewSession();
        if (onlineCredits != null) onlineCredits.Clear();
        openedSourcePath = "";
    }

    // ------------------------------------------------------------------
    // Saving.
    // ------------------------------------------------------------------

    /// <summary>Saves to the open project's file. False when there is none (the caller asks
    /// where to save) or the save failed.</summary>
    public bool SaveCurrentProject()
    {
        if (string.IsNullOrEmpty(currentProjectFilePath)) return false;
        return SaveProjectToFile(currentProjectFilePath);
    }

    /// <summary>
    /// Writes the scene to <paramref name="path"/>: a packed file for .mpaintz/.mpaint, else a
    /// project folder (the path itself, or the folder of a project.smp). The save becomes the open
    /// project, except for the autosave snapshots, which leave the open project as it is.
    /// </summary>
    public bool SaveProjectToFile(string path)
    {
        Subscribe();
        if (string.IsNullOrEmpty(path)) return Report(false, "No location was given for the project.");
        if (paintEngine == null || paintEngine.GetSubmeshCount() == 0)
            return Report(false, "There is nothing to save yet: load or start a model first.");

        bool snapshot = IsAutosavePath(path);
        string name = snapshot && !string.IsNullOrEmpty(currentProjectName) ? currentProjectName : ProjectLocation.DisplayName(path);
        string error;
        try
        {
            string stage = ProjectPaths.FreshSaveStageDirectory();
            ProjectData data = WriteProject(stage, name);
            if (ProjectArchive.IsArchivePath(path))
            {
                if (!ProjectArchive.Pack(stage, path, out error)) return Report(false, error);
            }
            else
            {
                CopyFolder(stage, FolderOf(path));
            }
            ProjectPaths.ClearSaveStageAfterSuccess();
            LwoContentSource.RememberProjectSource(data.sourceModelPath);
        }
        catch (Exception e)
        {
            return Report(false, "JalnoNor could not save the project. Check that the location is writable and has free space. Details: " + e.Message);
        }

        if (snapshot)
        {
            Debug.Log("[ProjectManager] Autosave written to " + path);
            return true;
        }
        currentProjectName = name;
        currentProjectFilePath = path;
        assetsDirty = false;
        layerStateDirty = false;
        RecentProjectFiles.Add(path);
        FolderRouter.RecordUse(FolderPurpose.Project, path);
        return Report(true, "Saved '" + name + "'.");
    }

    /// <summary>Writes the manifest, the submesh OBJs and the layer PNGs into an empty folder.</summary>
    private ProjectData WriteProject(string dir, string name)
    {
        var data = new ProjectData();
        data.projectName = name;
        int count = paintEngine.GetSubmeshCount();
        data.submeshCount = count;
        data.paintResolution = paintEngine.paintResolutionOverride;
        Vector2Int canvas = paintEngine.GetSubmeshResolution(0);
        data.canvasWidth = canvas.x;
        data.canvasHeight = canvas.y;
        data.brushColor = paintEngine.brushColor;
        data.brushSize = paintEngine.brushSize;
        data.brushHardness = paintEngine.brushHardness;
        data.brushOpacity = paintEngine.brushOpacity;

        string source = modelImporter != null ? modelImporter.currentFilePath : "";
        if (string.IsNullOrEmpty(source)) source = openedSourcePath;
        data.sourceModelPath = source ?? "";
        data.sourceModelFileName = string.IsNullOrEmpty(source) ? "" : Path.GetFileName(source);

        Transform root = ModelRoot();
        if (root != null)
        {
            data.modelPosition = root.localPosition;
            data.modelRotation = root.localRotation;
            data.modelScale = root.localScale;
        }

        for (int s = 0; s < count; s++)
        {
            PaintManagerRef(s, out Mesh mesh, out int submesh, out Transform part);
            string baseName = "submesh" + s;
            data.submeshFileBaseNames.Add(baseName);
            data.submeshDisplayNames.Add(paintEngine.GetSubmeshDisplayName(s));
            if (part != null && !data.meshNames.Contains(part.name)) data.meshNames.Add(part.name);
            Matrix4x4 toRootLocal = root != null && part != null ? root.worldToLocalMatrix * part.localToWorldMatrix : Matrix4x4.identity;
            ProjectMeshIO.WriteSubmeshObj(mesh, submesh, toRootLocal, ProjectPaths.SubmeshObjPathNamed(dir, baseName));
            if (transparencyMask != null && transparencyMask.HasMask(s))
                WritePng(transparencyMask.ReadLiveMask(s), ProjectPaths.TransMaskPngPathNamed(dir, baseName));
        }

        if (layerManager != null)
        {
            int layers = layerManager.GetLayerCount();
            for (int i = 0; i < layers; i++)
            {
                data.layers.Add(new ProjectData.LayerInfo
                {
                    name = layerManager.GetLayerName(i),
                    opacity = layerManager.GetLayerOpacity(i),
                    blend = (int)layerManager.GetLayerBlendingMode(i),
                    visible = layerManager.IsLayerVisible(i)
                });
                for (int s = 0; s < count; s++)
                    WritePng(layerManager.ReadLayerTexture(i, s, 0, 0), ProjectPaths.LayerPngPathNamed(dir, data.submeshFileBaseNames[s], i));
            }
            data.activeLayer = layerManager.GetActiveLayerIndex();
        }

        if (channelLayers != null)
        {
            for (int s = 0; s < count; s++)
            {
                foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
                {
                    if (!channelLayers.HasStack(s, ch)) continue;
                    string token = ChannelLayerManager.ChannelToken(ch);
                    int depth = channelLayers.GetLayerCount(s, ch);
                    for (int k = 0; k < depth; k++)
                    {
                        RenderTexture rt = channelLayers.GetLayerRenderTexture(s, ch, k);
                        if (rt == null) continue;
                        WritePng(PaintEngine.ReadBack(rt), ProjectPaths.ChannelLayerPngPathNamed(dir, data.submeshFileBaseNames[s], token, k));
                        data.channelLayers.Add(new ProjectData.ChannelLayerInfo
                        {
                            submesh = s,
                            layer = k,
                            channel = token,
                            name = channelLayers.GetLayerName(s, ch, k),
                            opacity = channelLayers.GetLayerOpacity(s, ch, k),
                            visible = channelLayers.IsLayerVisible(s, ch, k)
                        });
                    }
                }
            }
        }

        if (notesStore != null) data.notes.AddRange(notesStore.items);
        if (guidesStore != null) data.guides.AddRange(guidesStore.items);
        if (savedViews != null) data.savedViews.AddRange(savedViews.SnapshotForSave());
        if (colorFavorites != null) data.favorites.AddRange(colorFavorites.favorites);
        WriteShelvesAndTape(dir, data);
        WriteReferences(data, dir);
        WriteSessionState(data);
        WritePartState(data);
        File.WriteAllText(Path.Combine(dir, ProjectPaths.ManifestFileName), data.ToText());
        return data;
    }

    private void PaintManagerRef(int positional, out Mesh mesh, out int submesh, out Transform part)
    {
        var pm = paintEngine.GetPaintManagerByIndex(positional);
        mesh = PaintEngine.GetPaintManagerMesh(pm);
        submesh = pm != null ? pm.SubMesh : 0;
        part = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.transform : null;
    }

    private Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        PaintManagerRef(0, out Mesh _, out int _, out Transform part);
        return part != null ? part.root : null;
    }

    private static void WritePng(Texture2D tex, string path)
    {
        if (tex == null) return;
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Destroy(tex);
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            string target = Path.Combine(to, Path.GetFileName(file));
            FileOpRetry.Run(() => File.Copy(file, target, true), "write " + Path.GetFileName(file));
        }
    }

    private static string FolderOf(string path)
    {
        return string.Equals(Path.GetFileName(path), ProjectPaths.ManifestFileName, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(path) : path;
    }

    private static bool IsAutosavePath(string path)
    {
        string folder = Path.GetFullPath(ProjectAutosave.AutosaveFolder());
        return Path.GetFullPath(path).StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // Opening.
    // ------------------------------------------------------------------

    /// <summary>Opens a packed project file, a project folder or its project.smp.</summary>
    public void LoadProjectFromFile(string path)
    {
        if (!ProjectLocation.Exists(path))
        {
            Report(false, "'" + ProjectLocation.DisplayName(path) + "' was not found. It may have been moved or deleted.");
            return;
        }
        string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (ProjectArchive.IsArchivePath(path))
        {
            dir = ProjectPaths.OpenCacheDirectory();
            if (!ProjectArchive.Unpack(path, dir, out string error))
            {
                Report(false, error);
                return;
            }
        }
        Open(dir, path, ProjectLocation.DisplayName(path));
    }

    /// <summary>Opens a project of the in-app store of older builds. It has no file, so the next
    /// Save asks where to put it.</summary>
    public void LoadProject(string name)
    {
        Open(ProjectPaths.ProjectDirectory(name), "", name);
    }

    private void Open(string dir, string filePath, string name)
    {
        Subscribe();
        ProjectData data = ReadManifestAt(Path.Combine(dir, ProjectPaths.ManifestFileName));
        if (data == null)
        {
            Report(false, "'" + name + "' could not be read. It may be damaged or not a JalnoNor project.");
            return;
        }
        var baseNames = new List<string>(data.submeshFileBaseNames);
        for (int i = baseNames.Count; i < data.submeshCount; i++) baseNames.Add("submesh" + i);

        GameObject model = BuildNamedModel(dir, baseNames, data);
        if (model == null)
        {
            Report(false, "'" + name + "' holds no model JalnoNor could rebuild.");
            return;
        }
        pending = new PendingOpen { dir = dir, filePath = filePath, name = name, data = data, baseNames = baseNames, model = model };
        // A "Source" save (0) reopens each part at its own saved size, which BuildNamedModel's blank textures carry.
        if (paintEngine != null) paintEngine.paintResolutionOverride = data.paintResolution;
        if (channelLayerIO != null) channelLayerIO.RegisterClaims(data);
        LwoContentSource.RememberProjectSource(data.sourceModelPath);

        // The rebuilt model goes through the normal load; its layers are put back once the paint
        // surface is ready (OnPaintReady).
        if (appManager != null)
        {
            appManager.askResolutionOnNextLoad = false;
            appManager.LoadRebuiltModel(model, null);
        }
        else if (paintEngine != null)
        {
            paintEngine.AttachToModel(model);
        }
    }

    void OnPaintReady()
    {
        PendingOpen open = pending;
        if (open == null) return;
        pending = null;
        if (open.model == null)
        {
            Report(false, "'" + open.name + "' was replaced before it finished opening.");
            return;
        }

        ProjectData data = open.data;
        open.model.transform.localPosition = data.modelPosition;
        open.model.transform.localRotation = data.modelRotation;
        open.model.transform.localScale = data.modelScale;

        restoring = true;
        try
        {
            RestoreLayers(open);
            RestoreTransparency(open);
            if (channelLayerIO != null) channelLayerIO.Restore(open.dir, data, open.baseNames, paintEngine.GetSubmeshCount());
            paintEngine.SetBrushColor(data.brushColor);
            paintEngine.SetBrushSize(data.brushSize);
            paintEngine.SetBrushHardness(data.brushHardness);
            paintEngine.SetBrushOpacity(data.brushOpacity);
            paintEngine.ClearUndoHistory();
            if (notesStore != null) notesStore.ReplaceAll(data.notes);
            if (guidesStore != null) guidesStore.ReplaceAll(data.guides);
            if (savedViews != null) savedViews.LoadFrom(data.savedViews);
            if (colorFavorites != null) colorFavorites.ReplaceAll(data.favorites);
            RestoreShelvesAndTape(open);
            RestoreReferences(open.dir, data);
            RestoreSessionState(data);
            RestorePartState(data);
        }
        finally
        {
            restoring = false;
        }

        currentProjectName = open.name;
        currentProjectFilePath = open.filePath;
        assetsDirty = false;
        layerStateDirty = false;
        if (!string.IsNullOrEmpty(open.filePath)) RecentProjectFiles.Add(open.filePath);
        Report(true, "Opened '" + open.name + "'.");
    }

    private void RestoreLayers(PendingOpen open)
    {
        if (layerManager == null) return;
        List<ProjectData.LayerInfo> layers = open.data.layers;
        int submeshes = paintEngine.GetSubmeshCount();
        for (int i = 0; i < layers.Count; i++)
        {
            var images = new List<Texture2D>(submeshes);
            for (int s = 0; s < submeshes && s < open.baseNames.Count; s++)
            {
                string png = ProjectPaths.LayerPngPathNamed(open.dir, open.baseNames[s], i);
                images.Add(File.Exists(png) ? ImageFileLoader.Load(png, false, false) : null);
            }

            int index = i;
            if (i >= layerManager.GetLayerCount())
            {
                Texture2D first = images.Count > 0 ? images[0] : null;
                index = layerManager.AddImageLayerUndoable(layers[i].name, first, false);
            }
            if (index >= 0)
            {
                for (int s = 0; s < images.Count; s++)
                    if (images[s] != null) layerManager.OverwriteLayerWithImage(index, images[s], s, false);
                layerManager.RenameLayer(index, layers[i].name);
                layerManager.SetLayerOpacity(index, layers[i].opacity);
                layerManager.SetLayerBlendingMode(index, (BlendingMode)layers[i].blend);
                layerManager.SetLayerVisible(index, layers[i].visible);
            }
            foreach (Texture2D t in images) if (t != null) Destroy(t);
        }
        if (layerManager.GetLayerCount() > 0)
            layerManager.SetActiveLayer(Mathf.Clamp(open.data.activeLayer, 0, layerManager.GetLayerCount() - 1));
        layerManager.RenderAll();
    }

    /// <summary>Puts back the transparency masks the project holds.</summary>
    private void RestoreTransparency(PendingOpen open)
    {
        if (transparencyMask == null) return;
        for (int s = 0; s < paintEngine.GetSubmeshCount() && s < open.baseNames.Count; s++)
        {
            string png = ProjectPaths.TransMaskPngPathNamed(open.dir, open.baseNames[s]);
            if (!File.Exists(png)) continue;
            Texture2D mask = ImageFileLoader.Load(png, true, false);
            transparencyMask.SetLiveMask(s, mask);
            if (mask != null) Destroy(mask);
        }
    }

    // ------------------------------------------------------------------
    // The project list.
    // ------------------------------------------------------------------

    /// <summary>Projects of the in-app store (older builds), newest first.</summary>
    public List<string> ListProjects()
    {
        return ProjectPaths.ListProjects();
    }

    /// <summary>Deletes a project of the in-app store.</summary>
    public void DeleteProject(string name)
    {
        bool ok = ProjectPaths.DeleteProject(name);
        Report(ok, ok ? "Deleted '" + name + "'." : "'" + name + "' could not be deleted.");
    }

    /// <summary>Manifest of a project of the in-app store; null when unreadable.</summary>
    public ProjectData ReadManifest(string name)
    {
        return ReadManifestAt(ProjectPaths.ManifestPath(name));
    }

    /// <summary>Manifest of a project file or folder, read without unpacking; null when unreadable.</summary>
    public ProjectData ReadManifestFile(string path)
    {
        if (ProjectArchive.IsArchivePath(path)) return ProjectData.Parse(ProjectArchive.ReadManifestText(path));
        return ReadManifestAt(Directory.Exists(path) ? Path.Combine(path, ProjectPaths.ManifestFileName) : path);
    }

    /// <summary>When a project of the in-app store was saved; DateTime.MinValue when unknown.</summary>
    public DateTime GetSavedTime(string name)
    {
        return ProjectPaths.ManifestWriteTimeLocal(name);
    }

    /// <summary>When a project file was saved; DateTime.MinValue when it is missing.</summary>
    public DateTime GetFileSavedTime(string path)
    {
        if (Directory.Exists(path)) path = Path.Combine(path, ProjectPaths.ManifestFileName);
        return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
    }

    private static ProjectData ReadManifestAt(string manifestPath)
    {
        try
        {
            return File.Exists(manifestPath) ? ProjectData.Parse(File.ReadAllText(manifestPath)) : null;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectManager] Could not read '" + manifestPath + "': " + e.Message);
            return null;
        }
    }

    private bool Report(bool ok, string message)
    {
        if (ok) Debug.Log("[ProjectManager] " + message);
        else Debug.LogWarning("[ProjectManager] " + message);
        OnResult?.Invoke(ok, message);
        return ok;
    }
}
