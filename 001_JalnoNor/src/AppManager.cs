using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Central controller that ties together model import, painting, and texture export.
/// Manages application state: Empty -> Loading -> Viewing -> Painting.
/// </summary>
public class AppManager : MonoBehaviour
{
    public enum AppState
    {
        Empty,
        Loading,
        /// <summary>A model is loaded and inspectable but NOT yet being painted.</summary>
        Viewing,
        /// <summary>The model has been promoted to an active paint canvas.</summary>
        Painting
    }

    public event Action<AppState> OnStateChanged;

    [Header("Managers")]
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public TextureExporter textureExporter;
    public OrbitCamera orbitCamera;
    public ImportErrorDialogController importErrorDialog;
    public ResolutionChoiceDialogController resolutionDialog;
    public bool askResolutionOnNextLoad;

    [Tooltip("Project manager - used to clear project state when a brand-new model is loaded, " +
             "so it can't be confused with whatever project was last opened.")]
    public ProjectManager projectManager;

    [Tooltip("Project notes. Cleared when the scene is cleared.")]
    public NotesStore notesStore;

    [Tooltip("Guide lines. Cleared when the scene is cleared.")]
    public GuidesStore guidesStore;

    [Tooltip("Renders the saved notes of the open project.")]
    public NotesController notesController;

    [Tooltip("Bakes the imported model's collision data before painting starts.")]
    public ColliderBaker colliderBaker;

    [Tooltip("Modal progress window shown during import, collider bake and paint surface build.")]
    public ColliderBakeDialogController colliderBakeDialog;

    #region Import Behavior
    [Header("Import Behavior")]
    [Tooltip("Starts the paint-layer build automatically after import, with no separate click " +
             "(a resolution prompt, if one was opened for the model, is answered first). " +
             "Off: the model just loads and the viewer waits for you to click Paint.")]
    public bool autoPaintMode = true;

    [Tooltip("Adjust an imported mesh to a well-known height on import, so models of any size from any " +
             "source are brought in at a predictable scale.")]
    public bool autoNormalizeHeight = true;

    [Tooltip("How the auto-normalised size is fitted to the model.")]
    public ModelFitMode modelFitMode = ModelFitMode.LargestDimension;

    [Tooltip("With Normalize on: fit the model to this length in Unity units when it is imported. " +
             "2 is a typical human height.")]
    public float targetModelHeight = 2.0f;

    [Tooltip("Stand the model on the ground at import - base on the ground and its " +
             "footprint centered at (0, 0) in X/Z.")]
    public bool groundModelOnImport = true;

    [Tooltip("Disable legacy animation components on the imported model so the body stays in its neutral " +
             "standing pose instead of playing its first (often pose-breaking) idle clip.")]
    public bool disableAnimationOnImport = true;
    #endregion

    public string currentModelName = "";

    [Tooltip("LOD chain (original mesh + decimated copies) for the imported model.")]
    public LODResolver lodResolver;

    [Tooltip("Neutralizes the importer's preset Metallic/Smoothness so exports share one material baseline.")]
    public MaterialSmoothnessReset materialSmoothnessReset;

    [Tooltip("Captures authored normal/metallic/smoothness of imported PBR meshes before any reset.")]
    public ImportedPbrMapCapture importedPbrMapCapture;

    [Tooltip("After import, normalises the special materials the painter cannot paint onto.")]
    public SpecialMaterialCleanup specialMaterialCleanup;

    [Tooltip("Resets meshes whose imported vertex colours multiply the paintable BaseColor channel.")]
    public MeshBaseColorReset meshBaseColorReset;

    [Tooltip("Auto-detects and fixes imported normal maps using a flipped swizzle.")]
    public MeshNormalFixer meshNormalFixer;

    [Tooltip("Shows the imported model's height as a rule beside it, so the proportion can be eyeballed.")]
    public ImportHeightRulerController importHeightRuler;

    [Tooltip("Size silhouette: a stand-in beside the model to gauge relative size " +
             "(replaces the import height ruler when enabled).")]
    public SizeSilhouetteController sizeSilhouette;

    [Tooltip("Gauge an imported model's relative size with the Size Silhouette instead of " +
             "the Height Ruler. Saved in the user preferences.")]
    public bool useSilhouette;

    [Tooltip("Set true while a model is being swapped quietly so the height " +
             "ruler and framing don't pop at the user. One-shot flag.")]
    public bool quietModelSwap;
    [NonSerialized] public float importedModelHeight;
    [NonSerialized] public Vector3 importBaselineScale = Vector3.one;

    public ModelAnimationController modelAnimation;

    [Tooltip("Locks a skinned model's pose.")]
    public AnimationPoseLocker poseLocker;

    [Tooltip("Captures a skinned model's shape and bakes it into the mesh.")]
    public SkinnedMeshSnapshot skinnedSnapshot;

    [Tooltip("Reorients the imported mesh: snaps a picked face's normal to straight down. Undo-integrated.")]
    public MeshOrientationController meshOrientation;

    public AppState currentState = AppState.Empty;
    public int currentModelPolyCount;
    private bool initialized;

    // Bake diagnostics: wall-clock time of the collider bake, ticked from before
    // BakeModel() until its onDone.
    private Stopwatch _bakeTimer;

    private void Awake()
    {
        if (modelImporter == null)
            modelImporter = GetComponent<ModelImporter>();
        if (paintEngine == null)
            paintEngine = GetComponent<PaintEngine>();
        if (textureExporter == null)
            textureExporter = GetComponent<TextureExporter>();

        if (orbitCamera == null)
            orbitCamera = UnityEngine.Object.FindObjectOfType<OrbitCamera>();

        // Restore the imported-model preferences so the first model imports honor them.
        useSilhouette = UserPreferences.GetImportSilhouette(useSilhouette);
        autoNormalizeHeight = UserPreferences.GetAutoScaleOnImport(autoNormalizeHeight);
    }

    private void Start()
    {
        LateInit();
    }

    /// <summary>
    /// Called from Start(), and also by UIManager.Start() to guarantee initialization
    /// in case AppManager.Start() hasn't run yet.
    /// </summary>
    public void LateInit()
    {
        if (initialized) return;
        if (modelImporter == null || paintEngine == null || textureExporter == null)
            return;

        initialized = true;

        modelImporter.OnModelLoaded += HandleModelLoaded;
        modelImporter.OnModelError += HandleModelError;
        modelImporter.OnModelProgress += HandleModelProgress;
        paintEngine.OnPaintReady += HandlePaintReady;
        textureExporter.OnExportComplete += HandleExportComplete;
        textureExporter.OnExportError += HandleExportError;

        SetState(AppState.Empty);
    }

    private void OnDestroy()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelError -= HandleModelError;
            modelImporter.OnModelProgress -= HandleModelProgress;
        }
        if (paintEngine != null)
            paintEngine.OnPaintReady -= HandlePaintReady;
        if (textureExporter != null)
        {
            textureExporter.OnExportComplete -= HandleExportComplete;
            textureExporter.OnExportError -= HandleExportError;
        }
    }

    #region State Management

    private void SetState(AppState newState)
    {
        if (currentState == newState) return;
        currentState = newState;
        OnStateChanged?.Invoke(newState);
    }

    #endregion

    #region Model Loading and Painting Workflow

    /// <summary>
    /// Opens the native file dialog and imports the chosen 3D model.
    /// </summary>
    public void ImportModel()
    {
        Debug.Log("[AppManager] ImportModel called.");
        // Captured before the dialog opens, because the state is about to change to Loading and
        // painting must be cleared only if it was active.
        bool wasPainting = currentState == AppState.Painting;
        askResolutionOnNextLoad = true;
        modelImporter.OpenFileDialog();

        // On cancel nothing loads and isLoading is false, so the prompt flag is
        // dropped again. A successful pick starts loading and the prompt must
        // survive for the model load.
        if (modelImporter.isLoading)
        {
            // Paint is only cleared when a load actually starts, so a cancelled dialog leaves the
            // current canvas untouched.
            if (autoPaintMode && wasPainting)
                paintEngine.ClearPaint();
            SetState(AppState.Loading);
            ShowLoadingModal();
        }
        else if (askResolutionOnNextLoad)
        {
            askResolutionOnNextLoad = false;
        }
    }

    /// <summary>Opens the import/bake modal the moment a model starts loading.</summary>
    private void ShowLoadingModal()
    {
        if (colliderBakeDialog == null) return;
        colliderBakeDialog.Show();
        colliderBakeDialog.BeginImport();
    }

    /// <summary>
    /// Loads a model from a file path directly. The current project is cleared so
    /// the fresh model isn't associated with whatever project was loaded before.
    /// </summary>
    public void LoadModelFromPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;
        Debug.Log($"[AppManager] LoadModelFromPath: {filePath}");
        RecentMeshFiles.Add(filePath);

        if (projectManager != null)
            projectManager.ClearCurrentProject();

        bool wasPainting = currentState == AppState.Painting;
        // Unlike ImportModel, askResolutionOnNextLoad is not set, so a direct path load only
        // prompts if a caller set the flag beforehand.
        modelImporter.LoadModel(filePath);

        // isLoading is already false here when the load failed.
        if (modelImporter.isLoading)
        {
            if (autoPaintMode && wasPainting)
                paintEngine.ClearPaint();
            SetState(AppState.Loading);
            ShowLoadingModal();
        }
    }

    /// <summary>Loads the starter square model.</summary>
    public void LoadSquare()
    {
        Debug.Log("[AppManager] LoadSquare called.");
        PromptStarterResolutionThen(2048, LoadSquareCore);
    }

    private void LoadSquareCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.LoadQuad();
    }

    /// <summary>Loads the starter box model.</summary>
    public void LoadBox()
    {
        Debug.Log("[AppManager] LoadBox called.");
        PromptStarterResolutionThen(2048, LoadBoxCore);
    }

    private void LoadBoxCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.LoadBox();
    }

    /// <summary>Loads the starter sphere model.</summary>
    public void LoadSphere()
    {
        Debug.Log("[AppManager] LoadSphere called.");
        PromptStarterResolutionThen(2048, LoadSphereCore);
    }

    /// <summary>Loads the starter sphere without a prompt, at 2048 px unless a
    /// paint resolution is already set.</summary>
    public void LoadDefaultStarterModel()
    {
        // Only fills in 2048 when no resolution is set (0), so an earlier choice is kept.
        if (paintEngine != null && paintEngine.paintResolutionOverride == 0)
            paintEngine.paintResolutionOverride = 2048;
        LoadSphereCore();
    }

    private void LoadSphereCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.LoadSphere();
    }

    /// <summary>Loads the dodecahedron model.</summary>
    public void LoadDodecahedron()
    {
        Debug.Log("[AppManager] LoadDodecahedron called.");
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.LoadDodecahedron();
    }

    /// <summary>
    /// Loads the nine-square test model.
    /// </summary>
    public void LoadNineSquare()
    {
        Debug.Log("[AppManager] LoadNineSquare called.");
        PromptStarterResolutionThen(2048, LoadNineSquareCore);
    }

    private void LoadNineSquareCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.LoadNineSquare();
    }

    /// <summary>Loads an image as a paintable, flat plane. The resolution prompt is
    /// skipped and any preset paint resolution is cleared.</summary>
    public void LoadImagePlane(Texture2D image, string objectName, string sourcePath)
    {
        if (image == null) { Debug.LogWarning("[AppManager] LoadImagePlane called with no image."); return; }
        GameObject plane = ImagePlaneFactory.Build(image, objectName);
        if (plane == null) return;
        Debug.Log($"[AppManager] LoadImagePlane: {plane.name}" + (string.IsNullOrEmpty(sourcePath) ? " (from the clipboard)" : $" from {sourcePath}"));

        if (projectManager != null)
            projectManager.ClearCurrentProject();
        // Clear any preset paint resolution.
        if (paintEngine != null)
            paintEngine.paintResolutionOverride = 0;
        // Dropped so a flag left over from a cancelled or failed import cannot raise the prompt
        // for the image plane.
        askResolutionOnNextLoad = false;
        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        modelImporter.SetExternallyLoadedModel(plane, sourcePath);
    }

    /// <summary>For the starter models: when no paint resolution is set yet, asks for
    /// one on a fresh canvas (preselecting defaultPx), stores the choice and then
    /// proceeds. Otherwise proceeds straight away.</summary>
    private void PromptStarterResolutionThen(int defaultPx, Action proceed)
    {
        if (proceed == null) return;
        // A non-zero paintResolutionOverride counts as "already chosen", so the prompt appears
        // only for the first starter model after the override was cleared. Without a dialog or
        // engine it proceeds with whatever resolution is set.
        if (resolutionDialog != null && paintEngine != null
            && paintEngine.paintResolutionOverride == 0)
        {
            // The load runs only from the dialog callback; if the dialog is cancelled and never
            // calls back, nothing loads and the state is not changed.
            resolutionDialog.ShowForFreshCanvas(defaultPx, px =>
            {
                if (paintEngine != null)
                    paintEngine.paintResolutionOverride = px;
                proceed();
            });
            return;
        }
        proceed();
    }

    /// <summary>
    /// Loads an already-built model object in place of the current one.
    /// Project state is cleared the same way LoadModelFromPath clears it.
    /// </summary>
    public void LoadRebuiltModel(GameObject model, string savedPath)
    {
        if (model == null) return;
        Debug.Log($"[AppManager] LoadRebuiltModel: {(savedPath ?? "(no path)")}");

        if (projectManager != null)
            projectManager.ClearCurrentProject();
        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        SetState(AppState.Loading);
        // A null path becomes empty, so the height ruler and silhouette (shown only with a file
        // path) are skipped for a rebuilt model.
        modelImporter.SetExternallyLoadedModel(model, savedPath ?? "");
    }

    /// <summary>
    /// Promotes the current model from Viewing to Painting: attaches the paint surface and
    /// starts the height-ruler countdown. No-op unless currently Viewing.
    /// </summary>
    public void StartPainting()
    {
        // Only Viewing can be promoted; calls while Loading, Empty or already Painting are
        // ignored.
        if (currentState != AppState.Viewing) return;
        if (modelImporter.currentModel == null) return;

        // The switch to Painting happens in HandlePaintReady once the engine raises OnPaintReady,
        // not here.
        paintEngine.AttachToModel(modelImporter.currentModel);
        // Start the height ruler's fade - only once painting actually begins.
        if (importHeightRuler != null) importHeightRuler.BeginCountdown();
        // Fade/hide the size silhouette alongside the ruler.
        if (sizeSilhouette != null) sizeSilhouette.BeginCountdown();
    }

    /// <summary>
    /// Clears all paint but keeps the model visible. Drops back to Viewing (not Empty),
    /// since the model is still loaded.
    /// </summary>
    public void StopPainting()
    {
        // StopPainting does not check the state, so calling it from Empty moves the app to Viewing
        // with no model.
        paintEngine.ClearPaint();
        SetState(AppState.Viewing);
    }

    /// <summary>
    /// Exports the painted textures to the output folder.
    /// </summary>
    public void ExportTextures()
    {
        // Export is skipped silently when no paint surface is active.
        if (!paintEngine.isPainting)
            return;

        var textures = paintEngine.GetPaintedTextures();
        textureExporter.ExportTextures(textures, currentModelName);
    }
    #endregion

    #region Scene Management

    /// <summary>
    /// Returns the scene to an empty state.
    /// </summary>
    public void ClearScene()
    {
        // Cleared first so a pending load finishing later cannot still ask for a resolution.
        askResolutionOnNextLoad = false;
        // A prompt left open would otherwise keep IsAwaiting true and stall the painting start
        // coroutines.
        if (resolutionDialog != null) resolutionDialog.CancelIfShowing();
        // Undo history is cleared before the paint, so the clear itself is not recorded as a step
        // to undo.
        paintEngine.ClearUndoHistory();
        paintEngine.ClearPaint();
        modelImporter.ClearCurrentModel();
        modelImporter.currentFilePath = "";
        currentModelName = "";
        currentModelPolyCount = 0;
        if (lodResolver != null) lodResolver.Reset();
        // Clear the current project too, so the now-empty scene can't be saved over
        // the project that was last loaded.
        if (projectManager != null)
            projectManager.ClearCurrentProject();
        // Same for the project's notes and guides.
        if (notesStore != null)
            notesStore.Clear();
        // Let the controller drop the windows of the cleared notes.
        if (notesController != null)
            notesController.SyncWindows();
        if (guidesStore != null)
            guidesStore.Clear();

        // Release any model lock and animation binding before the next model loads.
        if (poseLocker != null) poseLocker.Unlock();
        if (modelAnimation != null) modelAnimation.ClearBinding();
        if (skinnedSnapshot != null) skinnedSnapshot.ReleaseAll();

        // Set last, so OnStateChanged listeners see a scene that is already empty.
        SetState(AppState.Empty);
    }

    /// <summary>
    /// Reframes the camera on the current model.
    /// </summary>
    public void ResetCamera()
    {
        if (orbitCamera != null)
            orbitCamera.ResetView();
    }
    #endregion

    #region Event Handlers

    private void HandleModelLoaded(GameObject model)
    {
        // Runs first so cached region data from the previous model cannot be applied to this one.
        GemRegion.ClearCache();
        // Derive current model name from file path
        if (!string.IsNullOrEmpty(modelImporter.currentFilePath))
            currentModelName = Path.GetFileNameWithoutExtension(modelImporter.currentFilePath);
        else
            currentModelName = model.name;

        // Done before the LOD chain and material passes, so no clip moves the mesh while they read
        // it.
        DisableModelAnimation(model);

        // Build the LOD chain for the loaded mesh.
        if (lodResolver != null)
            lodResolver.ProcessModel(model);

        // Fix flipped normal maps before the resets below read the imported normals.
        if (meshNormalFixer != null)
            meshNormalFixer.ProcessModel(model);

        // Capture authored normal + metallic/smoothness maps before any reset clears them.
        if (importedPbrMapCapture != null)
            importedPbrMapCapture.ProcessModel(model);

        // Neutralize the importer's preset Metallic/Smoothness so every model shares one
        // material baseline.
        if (materialSmoothnessReset != null)
            materialSmoothnessReset.ProcessModel(model);

        // Reset meshes whose vertex colors multiply the paintable color slot.
        if (meshBaseColorReset != null)
            meshBaseColorReset.ProcessModel(model);

        if (specialMaterialCleanup != null)
            specialMaterialCleanup.ProcessModel(model);

        // Record the importer's scale so a LOD switch can restore it.
        importBaselineScale = model.transform.localScale;

        // Bound before the pipeline moves or scales the model, unlike the animation and pose
        // bindings below.
        if (skinnedSnapshot != null) skinnedSnapshot.Bind(model);

        // Normalize/ground/frame/etc., shared with the LOD switch.
        RunModelLoadPipeline(model);

        // Bind AFTER framing/centering, so the captured state is in the final local space.
        if (modelAnimation != null) modelAnimation.Bind(model);
        // Bound after framing, same as modelAnimation.
        if (poseLocker != null) poseLocker.Bind(model);
    }

    /// <summary>Normalize -> ground -> orbit framing -> height ruler -> mesh stats ->
    /// resolution prompt -> collider bake, for a model - identical on import and on LOD
    /// switch.</summary>
    private void RunModelLoadPipeline(GameObject model)
    {
        // Normalize the mesh so models of unknown origin land at the canonical size.
        NormalizeModelHeight(model);

        // Stand the model on the ground and centre its footprint on (0, 0).
        GroundAndCenterModel(model);

        // Start orientation tracking at the model's current frame.
        if (meshOrientation != null)
            meshOrientation.CaptureBaseline(model);

        // Initialize orbit camera in app mode
        Transform modelTransform = model.transform;
        // Initialize runs before FocusOn; the bounds are read only after grounding, so framing
        // matches the final position.
        orbitCamera.Initialize(modelTransform);

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        // A model with no renderers is not framed at all; the camera keeps its previous focus.
        if (renderers.Length > 0)
        {
            Bounds combinedBounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                combinedBounds.Encapsulate(renderers[i].bounds);
            orbitCamera.FocusOn(combinedBounds);
        }

        // A quiet swap keeps the user's current view angle.
        if (!quietModelSwap) orbitCamera.SetFrontView();

        // Show the size silhouette or the height ruler - only for real imports with a
        // file path, and not on a quiet swap.
        if (!quietModelSwap && !string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            if (useSilhouette && sizeSilhouette != null)
                sizeSilhouette.Show(model, importedModelHeight);
            else if (importHeightRuler != null)
                importHeightRuler.Show(model, importedModelHeight);
        }

        currentModelPolyCount = CountModelTriangles(model);
        // The import time is recorded only on the first pass, so a LOD switch does not overwrite
        // it.
        if (LoadProfiler.Instance != null && LoadProfiler.Instance.IsActive)
        {
            LoadProfiler.Instance.modelName = currentModelName;
            LoadProfiler.Instance.polyCount = currentModelPolyCount;
            if (LoadProfiler.Instance.importMs == 0)
                LoadProfiler.Instance.importMs = LoadProfiler.Instance.ElapsedMs();
        }
        // Transition to the static inspection state; Painting is a separate step.
        SetState(AppState.Viewing);

        // Paint-resolution prompt (one-shot): shown one frame later so it reads the
        // new model's state.
        if (askResolutionOnNextLoad)
        {
            askResolutionOnNextLoad = false;
            if (resolutionDialog != null)
                StartCoroutine(ShowResolutionAskNextFrame(model));
        }

        // Without a baker, autoPaint still waits for the prompt; with autoPaint off, nothing more
        // happens until the user clicks Paint.
        if (colliderBaker != null) BakeCollidersThenStart(model);
        else if (autoPaintMode) StartCoroutine(WaitResolutionThenStartPainting());

        // One-shot: a quiet swap is consumed before the next event could inherit it.
        quietModelSwap = false;
    }

    /// <summary>Shows the paint-resolution dialog one frame after the model is ready,
    /// so it reads the new model's camera distance and bounds.</summary>
    private IEnumerator ShowResolutionAskNextFrame(GameObject model)
    {
        // One-frame delay so the camera framed above has been applied when the dialog reads
        // distance and bounds.
        yield return null;
        if (model != null && resolutionDialog != null)
            resolutionDialog.ShowForModel(model);
    }

    private IEnumerator WaitResolutionThenStartPainting()
    {
        // Waits one frame so the prompt coroutine has opened the dialog and IsAwaiting is already
        // true.
        yield return null;
        while (resolutionDialog != null && resolutionDialog.IsAwaiting)
            yield return null;
        StartPainting();
        // Undo starts after the paint surface is attached, so the first undo cannot return to a
        // blank canvas.
        paintEngine.ClearUndoHistory();
    }

    /// <summary>Switches the viewport to another level of the imported model's LOD chain.
    /// Paint and undo history are cleared, the import scale is restored and the model
    /// runs through the load pipeline again. No-op for the active level.</summary>
    public void SelectLOD(int index)
    {
        if (lodResolver == null || !lodResolver.hasLods) return;
        // Re-selecting the active level would needlessly wipe the paint, so it is ignored.
        if (index == lodResolver.activeIndex) return;
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return;
        Debug.Log($"[AppManager] Switching to LOD index {index}.");

        // Paint and undo must go before the mesh changes, since both refer to the old level's
        // surface.
        paintEngine.ClearUndoHistory();
        paintEngine.ClearPaint();
        // The old normalize scale is removed before the pipeline measures again, so the new level
        // is fitted from the import scale.
        model.transform.localScale = importBaselineScale;
        lodResolver.SetActiveLOD(index);
        RunModelLoadPipeline(model);
    }

    /// <summary>Bakes the imported model's collision data behind a modal progress window
    /// (without a dialog it just bakes silently), then continues with the paint setup.</summary>
    private void BakeCollidersThenStart(GameObject model)
    {
        if (colliderBakeDialog != null)
        {
            if (!colliderBakeDialog.IsShowing) colliderBakeDialog.Show();
            // The dialog may already be open from ShowLoadingModal; it is only shown when it is
            // not.
            colliderBakeDialog.BeginColliderPhase();
            colliderBakeDialog.SetStep("Step 1: Caching mesh vertex data for collisions...");
        }
        _bakeTimer = Stopwatch.StartNew();
        colliderBaker.BakeModel(model,
            p => { if (colliderBakeDialog != null) colliderBakeDialog.OnProgress(p); },
            ok => StartCoroutine(FinishPaintSetup(ok)));
    }

    /// <summary>Runs after the collider bake: waits out the resolution prompt, then
    /// builds the paint surface behind the dialog and closes the window (OnDone).</summary>
    private IEnumerator FinishPaintSetup(bool bakeOk)
    {
        // Null when FinishPaintSetup runs without a preceding BakeCollidersThenStart.
        if (_bakeTimer != null)
        {
            _bakeTimer.Stop();
            if (LoadProfiler.Instance != null) LoadProfiler.Instance.colliderBakeMs = _bakeTimer.ElapsedMilliseconds;
        }
        // Step 2 opens only after the resolution has been decided.
        yield return null;
        if (resolutionDialog != null && resolutionDialog.IsAwaiting)
        {
            if (colliderBakeDialog != null)
                colliderBakeDialog.SetStep("Waiting for the paint resolution choice...");
            while (resolutionDialog != null && resolutionDialog.IsAwaiting)
                yield return null;
        }
        if (colliderBakeDialog != null)
        {
            colliderBakeDialog.SetPhase("Preparing the paint surface for a detailed model. This can take up to a minute and the window may pause - that is normal, please wait.");
            colliderBakeDialog.SetStep("Step 2: Building the paint surface (creating paint layers)...");
        }
        // Let the dialog update render before the blocking paint setup begins.
        yield return null;
        yield return new WaitForEndOfFrame();
        // With autoPaintMode on the paint surface is attached now; with it off, Paint
        // stays a manual action.
        if (autoPaintMode)
        {
            var _ptSw = Stopwatch.StartNew();
            StartPainting();
            _ptSw.Stop();
            if (LoadProfiler.Instance != null) LoadProfiler.Instance.paintSetupMs = _ptSw.ElapsedMilliseconds;
            // The user's first paintable state starts from a clean undo slate.
            paintEngine.ClearUndoHistory();
        }
        if (LoadProfiler.Instance != null) LoadProfiler.Instance.MarkPipelineDone();
        if (FrameStallLogger.Instance != null) FrameStallLogger.Instance.BeginWatch();
        // The dialog's OnDone closes out the profiler; without a dialog, Finish is called here
        // instead.
        if (colliderBakeDialog != null) colliderBakeDialog.OnDone(bakeOk);
        else if (LoadProfiler.Instance != null) LoadProfiler.Instance.Finish();
    }

    /// <summary>Sum of the triangle indices of all active renderers' meshes / 3 =
    /// the model's triangle count.</summary>
    private int CountModelTriangles(GameObject model)
    {
        if (model == null) return 0;
        // GetIndexCount is a metadata read - no managed allocation, unlike Mesh.triangles.
        long total = 0;
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            // Inactive objects (e.g. hidden LOD levels) are skipped so only the shown mesh is
            // counted.
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            Mesh mesh = null;
            if (r is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null) continue;
            // Only triangle submeshes count; lines or points would skew the total. Example: 3
            // submeshes of 300 indices give 900 / 3 = 300 triangles.
            for (int i = 0; i < mesh.subMeshCount; i++)
                if (mesh.GetTopology(i) == MeshTopology.Triangles)
                    total += (long)mesh.GetIndexCount(i);
        }
        return (int)(total / 3);
    }

    /// <summary>Measures the imported model's height and, when Normalize is on, fits
    /// it to targetModelHeight. importedModelHeight is measured either way so the
    /// height ruler works.</summary>
    private void NormalizeModelHeight(GameObject model)
    {
        // 0 = "could not measure".
        importedModelHeight = 0f;
        if (model == null) return;

        float height = ModelPlacement.MeasuredHeight(model);
        // A zero or negative height leaves importedModelHeight at 0, which also skips scaling.
        if (height <= 0f) return;

        // importedModelHeight keeps the AUTHORED height.
        importedModelHeight = height;

        // The measurement above still runs with normalizing off, so the height ruler always has a
        // value.
        if (!autoNormalizeHeight || targetModelHeight <= 0f) return;

        float scale = ModelPlacement.NormalizeToFit(model, targetModelHeight, modelFitMode);
        // A non-positive result means no fit was applied, so nothing is logged.
        if (scale <= 0f) return;

        Debug.Log($"[AppManager] Auto-scaled on import ({modelFitMode}): {scale:F3} -> {targetModelHeight:F3} (x{targetModelHeight / scale:F3}); authored height {height:F3}.");
    }

    /// <summary>Stand the model on the ground after it is scaled: its base sits on y = 0 and
    /// its footprint is centred at (0, 0) in X/Z.</summary>
    private void GroundAndCenterModel(GameObject model)
    {
        if (!groundModelOnImport || model == null) return;

        Bounds before;
        // With no renderer bounds the model is left where it is.
        if (!ModelPlacement.TryRendererBounds(model, out before)) return;

        ModelPlacement.GroundAndCenter(model);

        Debug.Log($"[AppManager] Grounded + centered model: base to y = 0, centered on X/Z (was min.y " +
                  $"{before.min.y:F3}, center.xz {before.center.x:F3}," +
                  $"{before.center.z:F3}).");
    }

    /// <summary>Sets the loaded model's lowest point back on the ground (base on y = 0)
    /// without re-framing the camera. Horizontal position is left alone. Returns false while
    /// nothing is loaded.</summary>
    public bool RestCurrentModelOnGround()
    {
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return false;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        Bounds bounds = default;
        bool hasBounds = false;
        foreach (Renderer r in renderers)
        {
            Mesh mesh = null;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf != null) mesh = mf.sharedMesh;
            if (mesh == null && r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            // Meshes without triangles are skipped so they can't distort the bounds.
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!hasBounds)
            {
                bounds = r.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        if (!hasBounds) return false;

        Vector3 pos = model.transform.position;
        // Only Y moves: subtracting min.y puts the lowest point on 0, e.g. min.y -0.4 raises the
        // model by 0.4.
        pos.y -= bounds.min.y;
        model.transform.position = pos;
        Debug.Log($"[AppManager] Rest on ground: base to y = 0 (was min.y {bounds.min.y:F3}).");
        return true;
    }

    /// <summary>Orients the loaded model so the given world-space face normal points
    /// straight down (world -Y), then grounds, centres and reframes it. Undo-integrated
    /// (MeshOrientationController). Returns false while nothing is loaded or the normal
    /// is degenerate.</summary>
    public bool SnapPolygonToGround(Vector3 worldNormal)
    {
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        // A near-zero normal has no direction to rotate from and would give a meaningless
        // rotation.
        if (model == null || worldNormal.sqrMagnitude < 1e-8f) return false;

        // The state is recorded before the rotation, so undo restores the pose the model had
        // before it was snapped.
        if (meshOrientation != null) meshOrientation.RecordBeforeChange();
        Quaternion rot = Quaternion.FromToRotation(worldNormal.normalized, Vector3.down);
        // The rotation is applied in world space (on the left), so the picked face points down no
        // matter how the model was already turned.
        model.transform.rotation = rot * model.transform.rotation;
        // Grounding runs after the rotation, because turning the model changes its lowest point
        // and footprint.
        GroundAndCenterCurrentModel();
        ReframeCurrentModel();
        Debug.Log($"[AppManager] Pick Bottom: snapped picked polygon flat to the ground.");
        return true;
    }

    /// <summary>Stands the loaded model on the ground: moves the model so its base
    /// (lowest point) sits on y = 0 and its footprint is centred at (0, 0) in X/Z.
    /// Returns false while nothing is loaded.</summary>
    public bool GroundAndCenterCurrentModel()
    {
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return false;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        Bounds bounds = default;
        bool hasBounds = false;
        foreach (Renderer r in renderers)
        {
            Mesh mesh = null;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf != null) mesh = mf.sharedMesh;
            if (mesh == null && r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!hasBounds)
            {
                bounds = r.bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        if (!hasBounds) return false;

        // Translate only: X/Z so the footprint centre lands on the world origin,
        // Y so the base rests on the ground.
        Vector3 p = model.transform.position;
        // Example: center.x 1.5 and min.y -0.2 move the model by x -1.5 and y +0.2.
        p.x -= bounds.center.x;
        p.y -= bounds.min.y;
        p.z -= bounds.center.z;
        model.transform.position = p;
        return true;
    }

    /// <summary>Orbits and zooms the camera so the current model's combined bounds fit
    /// the view again.</summary>
    public void ReframeCurrentModel()
    {
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null || orbitCamera == null) return;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        // Unlike the two grounding helpers, meshes without triangles are included in these bounds.
        if (renderers.Length == 0) return;
        Bounds combined = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            combined.Encapsulate(renderers[i].bounds);
        orbitCamera.FocusOn(combined);
    }

    /// <summary>
    /// Disables every Animation and Animator component on the imported model (and its
    /// children) so the body stays motionless in its rest pose.
    /// </summary>
    private void DisableModelAnimation(GameObject model)
    {
        if (!disableAnimationOnImport || model == null) return;

        int disabled = 0;
        // includeInactive is true, so components on disabled children are turned off too and
        // cannot start playing once enabled.
        foreach (var anim in model.GetComponentsInChildren<Animation>(true))
        {
            if (anim == null) continue;
            // Stopped and its autoplay turned off before disabling, so re-enabling it does not
            // restart the first clip.
            anim.Stop();
            anim.playAutomatically = false;
            anim.enabled = false;
            disabled++;
        }
        foreach (var animator in model.GetComponentsInChildren<Animator>(true))
        {
            if (animator == null) continue;
            animator.enabled = false;
            disabled++;
        }
        if (disabled > 0)
            Debug.Log($"[AppManager] Disabled {disabled} animation component(s) so the model stays grounded.");
    }

    private void HandleModelError(string error)
    {
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        Debug.LogError($"[AppManager] Import failed ({path}): {error}");
        // A failed import must not leave the prompt armed for the next load.
        askResolutionOnNextLoad = false;
        if (resolutionDialog != null) resolutionDialog.CancelIfShowing();
        // Hidden before the error dialog opens, so the progress modal does not cover it.
        if (colliderBakeDialog != null) colliderBakeDialog.Hide();
        if (importErrorDialog != null)
            importErrorDialog.ShowImportError(path, error);
        SetState(AppState.Empty);
    }

    /// <summary>Model-load progress (0..1) from the importer, forwarded to the modal's
    /// import progress.</summary>
    private void HandleModelProgress(float progress)
    {
        if (colliderBakeDialog != null) colliderBakeDialog.OnImportProgress(progress);
    }

    private void HandlePaintReady()
    {
        // Attaching the paint material to the visible mesh is the transition into painting.
        if (currentState == AppState.Viewing) SetState(AppState.Painting);
    }

    private void HandleExportComplete(string result)
    {
        Debug.Log($"[AppManager] Export complete: {result}");
    }

    private void HandleExportError(string error)
    {
        Debug.LogError($"[AppManager] Export failed: {error}");
    }
    #endregion
}
