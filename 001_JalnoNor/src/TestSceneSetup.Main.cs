/*
 * Builds the whole paint application's scene at runtime from one MonoBehaviour. Awake makes a
 * UIDocument and two inactive roots, adds the camera, key light and core managers, then one
 * instance of each controller, panel and helper, with a scene-wide type search preventing
 * duplicates. References are handed out while the roots are still inactive, so no component's
 * Awake has run yet: shared fields first, then the SetupCut* wiring, then a reflection pass
 * filling empty public component fields. Only then are the roots activated, panels initialized,
 * saved preferences reapplied and tool ids bound. Start, running after every Awake, launches the
 * optional test loads and the update check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.SpherePainter;
using XDPaint.Core;

/// <summary>
/// The scene, built in code: the app and UI roots, the main UIDocument from Resources/PaintTool.uxml, the
/// camera, the core managers and every controller and panel; then the references the scene's inspector held,
/// the SetupCut* wiring, and each panel's Initialize. The roots stay inactive until wired, so every Awake runs
/// with its references in place, as when a scene loads.
/// </summary>
public partial class TestSceneSetup : MonoBehaviour
{
    [Header("Layout")]
    [Tooltip("Puts each component on its own child object named after its type (under Backends or UI) instead of " +
             "stacking them all on one App and one UI object.")]
    public bool spreadComponentsToOwnObjects = true;

    /// <summary>
    /// Start tests this with IsNullOrWhiteSpace, so a path of only spaces starts no load either. A
    /// non-blank path starts its own coroutine, independent of lwoTestPath, so both test files can
    /// be requested in the same run.
    /// </summary>
    [Header("Test hooks")]
    [Tooltip("An .obj file to load at start (blank: none).")]
    public string fastObjPath = "";

    [Tooltip("An .lwo file to load at start (blank: none).")]
    public string lwoTestPath = "";

    /// <summary>
    /// Both test loads are started from Start, which Unity runs after every Awake in the scene, so
    /// this wait begins only once the whole scene has been built, wired and initialized.
    /// </summary>
    [Tooltip("Seconds to wait before the test-hook loads.")]
    public float fastObjLoadDelaySeconds = 0.5f;

    /// <summary>
    /// The two roots every built component hangs under. Each is deactivated as soon as it exists
    /// and switched on only near the end of Awake, after all references are in place. backendRoot
    /// and uiRoot are the Backends and Panels children made under them.
    /// </summary>
    GameObject appObj;
    GameObject uiObj;
    Transform backendRoot;
    Transform uiRoot;
    /// <summary>
    /// Either an existing document that BuildRootsAndDocument reuses or the one it makes.
    /// SetInspectorReferences hands this exact instance to every empty public UIDocument field.
    /// </summary>
    UIDocument uiDocument;
    /// <summary>
    /// Set in BuildCore. SetInspectorReferences gives it to empty public Camera fields, and
    /// InitializePanels hands it to the viewport rect controller.
    /// </summary>
    Camera mainCamera;
    /// <summary>
    /// Found right after the roots are activated and passed to the viewport overlay toggles in
    /// InitializePanels, so it has to be set before that call or the toggles receive null.
    /// </summary>
    Renderer originGridRenderer;

    /// <summary>
    /// appManager and orbitCam are set in BuildCore. Every field from layeredExporter through
    /// projectionController is filled by TakeSharedReferences, which runs before any SetupCut* step
    /// reads them.
    /// </summary>
    AppManager appManager;
    OrbitCamera orbitCam;
    LayeredTextureExporter layeredExporter;
    BakeProgressDialogController bakeProgressDialog;
    NewProjectWindowController newProjectWindow;
    SubmeshVisibilityController submeshVisibilityController;
    MultiverseCursorOverlay multiverseCursorOverlay;
    MultiverseOccluderDepth multiverseOccluder;
    DirtBaker dirtBaker;
    ResolutionChoiceDialogController resolutionChoiceDialog;
    SandingToolController sandTool;
    SeedFillController seedFillTool;
    SkyboxViewportGuide skyboxViewportGuide;
    ViewportOverlayToggles viewportToggles;
    ProjectionController projectionController;

    AmbientOcclusionBaker aoBaker;
    LightingBaker lightingBaker;
    EdgeWearBaker edgeWearBaker;
    EdgeAngleBaker edgeAngleBaker;
    BakeRayBatch bakeRayBatch;
    PositionMapBaker positionMapBaker;
    WorldSpaceNormalBaker worldSpaceNormalBaker;
    IdMapBaker idMapBaker;
    ThicknessBaker thicknessBaker;
    BentNormalBaker bentNormalBaker;
    SandpaperBaker sandpaperBaker;
    BakeBreakupNoise breakupNoise;
    CurvatureBaker curvatureBaker;
    SandingConvexityMap sandingConvexityMap;
    WearMaskBaker wearMaskBaker;
    GrimeMaskBaker grimeMaskBaker;
    NormalDebugBaker normalDebugBaker;
    AmbientOcclusionPanel aoPanel;
    EdgeWearPanel edgeWearPanel;
    EdgeAnglePanel edgeAnglePanel;
    SmartWearPanel smartWearPanel;
    BakeBreakupPanel breakupPanel;
    BakeQualityDialogController bakeQualityDialog;
    BakeRegionWindow bakeRegionWindow;
    BakeEdgeWearRegionWindow edgeWearRegionWindow;
    SmartWearRegionWindow smartWearRegionWindow;
    GrimeRegionWindow grimeRegionWindow;

    NormalBakePanel normalBakePanel;
    HeavyBakeConfirmDialogController heavyBakeConfirmDialog;
    HighPolyBakeSource highPolyBakeSource;
    NormalMapBaker normalMapBaker;
    MeshBakeManager meshBakeManager;
    HeightMapBaker heightMapBaker;

    GhostMarkOverlay ghostMarkOverlay;
    GhostSaveController ghostSaveDialog;
    GhostToolController ghostTool;
    GhostCursor ghostCursor;
    MultiverseBrushController multiverseBrush;
    MultiverseHoverOverlay multiverseHover;
    GrooveFlowController grooveFlowTool;
    GrooveFlowOptionBar grooveFlowOptionBar;
    GrooveFlowPreviewOverlay grooveFlowPreview;

    PolytoriaAvatarController polytoriaAvatar;
    PolytoriaClothingExporter polytoriaExporter;
    RobloxAvatarController robloxAvatar;
    RobloxDynamicHeadController dynamicHead;
    RobloxExportDialogController robloxExportDialog;
    RobloxR15AvatarController r15Avatar;
    RobloxR15Exporter r15Exporter;
    RobloxR15ExportDialogController r15ExportDialog;
    GrassController grassController;
    GrassExporter grassExporter;
    GrassCardSetExporter grassSetExporter;
    GrassExportDialogController grassExportDialog;
    GrassWind grassWind;
    GrassSettingsPanel grassSettingsPanel;

    SkyboxController skyboxController;
    SkyHorizonPainter skyHorizonPainter;
    SkyboxControlsPanel skyboxControlsPanel;
    SkyboxPlatformDialog skyboxPlatformDialog;
    SkyboxExporter skyboxExporter;
    PanoramaFitDialog panoramaFitDialog;
    SphericalPainterController sphericalPainter;

    IconBuilderController iconBuilder;
    IconExporter iconExporter;
    IconSizeMenu iconSizeMenu;
    IconOptionBar iconOptionBar;
    IconPreviewWindow iconPreviewWindow;

    void Awake()
    {
        // The order of these four matters. The document and roots must exist before anything is
        // added under them. The core managers come before the long component list. Every component
        // must exist before TakeSharedReferences looks them up, because Get returns null for a
        // type that has not been added yet.
        BuildRootsAndDocument();
        BuildCore();
        BuildComponents();
        // The fields filled here are read by the SetupCut* calls below, so this call has to stay
        // between BuildComponents and the first SetupCut* call.
        TakeSharedReferences();
        // The tutor and crash-report services are settings the scene carried; their hosts go through the host map.
        Get<TutorClient>().tutorUrl = "https://tutor.jalnonor.example/ask";
        Get<CrashReportUploader>().endpointUrl = "https://reports.jalnonor.example/crash";
        // The text decal font the scene carried: TextMesh Pro's default font asset.
        Get<TextDecalWindowController>().font = TMPro.TMP_Settings.defaultFontAsset;

        // Each shared part is looked up once here and passed to the wiring calls below, which
        // saves a scene search per argument. If a lookup finds nothing, the SetupCut* call
        // receives null for that part.
        var paintEngine = Get<PaintEngine>();
        var layerManager = Get<LayerManager>();
        var textureExporter = Get<TextureExporter>();
        var statusBar = Get<StatusBarController>();
        var inputBlocker = Get<PaintInputBlocker>();
        var toolsPanel = Get<ToolsPanel>();
        var decalSettings = Get<DecalSettings>();
        var rasterizer = Get<MeshBakeRasterizer>();
        var seamDilator = Get<AOSeamDilator>();
        // Bakers first (the high-poly bake links to the bent-normal baker), then the tools that read
        // orbitCam, curvatureBaker and seedFillTool, then the modes that register with the new-project window.
        SetupCutLayerBakers(paintEngine, layerManager, textureExporter, statusBar, rasterizer, seamDilator,
                            Get<HemisphereTracer>(), Get<HemisphereTraceCache>());
        SetupCutHighPolyBake(paintEngine, layerManager, statusBar, Get<ColliderBaker>(), rasterizer, seamDilator,
                             Get<ModelImporter>());
        SetupCutGhostTool(Get<MeshGhoster>(), inputBlocker, uiDocument, toolsPanel);
        SetupCutMultiverseBrush(paintEngine, layerManager, inputBlocker, uiDocument, toolsPanel, decalSettings,
                                Get<DecalBrushController>());
        SetupCutGrooveFlow(paintEngine, layerManager, inputBlocker, uiDocument, decalSettings);
        // The button is found by name in the loaded document's tree. Q returns null when no Button
        // with that name exists, for instance when PaintTool.uxml failed to load, and the grass
        // and avatar wiring then receives null.
        SetupCutAvatarKitsAndGrass(paintEngine, layerManager, textureExporter, statusBar,
                                   uiDocument.rootVisualElement.Q<Button>("uv-save-btn"));
        SetupCutSkyboxAndSpherical(paintEngine, layerManager, textureExporter, statusBar, uiDocument);
        SetupIconBuilder(paintEngine, layerManager, textureExporter, statusBar);

        // Runs after all the SetupCut* wiring, so only fields that are still empty get filled. It
        // also runs before activation, so each component's Awake, which SetActive(true) triggers,
        // already sees its references. App is switched on before UI, so the back-end components
        // become active first.
        SetInspectorReferences();
        appObj.SetActive(true);
        uiObj.SetActive(true);
        // Read only once the roots are active and before InitializePanels, which hands it to the
        // viewport toggles.
        originGridRenderer = FindGridRenderer();
        // The seam settings panel saves its Off as it starts, so the remembered seam setting is read before.
        bool seamsSaved = UserPreferences.GetUVSeamOverlay(false);
        // InitializePanels leaves the parts at their defaults. ApplySavedSettings then overrides
        // them with the stored preferences, using the seam value read above instead of a fresh
        // read made after the seam panel has already stored its Off.
        InitializePanels();
        ApplySavedSettings(seamsSaved);
        // Tools and features are registered last, when every controller they bind to has been
        // created, wired and initialized.
        RegisterTools();
        RegisterFeatures();
    }

    void Start()
    {
        // Start runs after every Awake, so the importer handed to the coroutines is already wired.
        // With both paths set, the two load coroutines run side by side.
        var modelImporter = Get<ModelImporter>();
        if (!string.IsNullOrWhiteSpace(fastObjPath)) StartCoroutine(LoadFastObjAfterDelay(modelImporter));
        if (!string.IsNullOrWhiteSpace(lwoTestPath)) StartCoroutine(LoadLwoAfterDelay(modelImporter));
        // The update check starts on every launch, whether or not a test hook is set.
        Get<UpdateChecker>().StartupCheck();
    }

    /// <summary>
    /// The main UIDocument (reused when one exists) and the inactive App and UI roots. In spread mode the
    /// components go under Backends and UI children; otherwise they stack on App and UI.
    /// </summary>
    void BuildRootsAndDocument()
    {
        // Resources.Load searches every Resources folder for PaintTool and returns null when none
        // exists. The error is logged but the build continues, so the app still starts, only with
        // an empty UI.
        VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>("PaintTool");
        if (uxml == null) Debug.LogError("[TestSceneSetup] Resources/PaintTool.uxml is missing - the UI will be empty.");
        // FindExistingUIDocument decides whether a document is reused. Only when it returns null
        // is a new object made here, with a freshly created default PanelSettings and the loaded
        // tree, which may itself be null.
        uiDocument = FindExistingUIDocument(uxml);
        if (uiDocument == null)
        {
            uiDocument = new GameObject("PaintToolUI").AddComponent<UIDocument>();
            uiDocument.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            uiDocument.visualTreeAsset = uxml;
        }

        // Each root is deactivated on the line right after it is created and before any component
        // is added. Unity therefore runs no Awake or OnEnable on anything beneath it until it is
        // activated again in Awake.
        appObj = new GameObject("App");
        appObj.SetActive(false);
        uiObj = new GameObject("UI");
        uiObj.SetActive(false);
        // Both children are made under roots that are already inactive, so they and everything
        // added to them stay inactive in the hierarchy until the roots are switched on.
        backendRoot = NewModuleObject("Backends", appObj.transform).transform;
        uiRoot = NewModuleObject("Panels", uiObj.transform).transform;
    }

    /// <summary>The camera (tagged MainCamera, with the orbit camera), the key Directional Light and the managers
    /// the rest hangs from.</summary>
    void BuildCore()
    {
        // The camera sits under the inactive App root, so its OrbitCamera wakes only when the
        // roots are activated. The MainCamera tag is what makes Camera.main return this camera.
        GameObject camObj = NewModuleObject("Main Camera", appObj.transform);
        camObj.tag = "MainCamera";
        mainCamera = camObj.AddComponent<Camera>();
        orbitCam = camObj.AddComponent<OrbitCamera>();
        // The scene's key light: the light tool, the Lighting panel and the lighting bake find it by its type.
        GameObject sun = new GameObject("Directional Light");
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Light keyLight = sun.AddComponent<Light>();
        keyLight.type = LightType.Directional;
        keyLight.shadows = LightShadows.Soft;

        // AppManager goes through AddBackend directly because its instance is kept in a field. The
        // other core parts go through Backend<T> and Ui<T>, which skip any type already present,
        // so a later request for one of these types adds nothing.
        appManager = AddBackend<AppManager>();
        Backend<PaintEngine>(); Backend<LayerManager>(); Backend<ModelImporter>(); Backend<TextureExporter>();
        Backend<ProjectManager>(); Backend<RegistrationManager>();
        Ui<StatusBarController>(); Ui<PaintInputBlocker>(); Ui<ToolsPanel>();
        appManager.orbitCamera = orbitCam;
    }

    /// <summary>Every other controller, panel and helper of the scene, one of each (generated from the sources).</summary>
    void BuildComponents()
    {
        // The first four are the bake helpers that Awake passes to SetupCutLayerBakers and
        // SetupCutHighPolyBake. Each call adds at most one instance: the helper searches the whole
        // scene, inactive objects included, and adds only when nothing is found, so a type built
        // elsewhere or listed twice still ends up with one component.
        Backend<AOSeamDilator>(); Backend<HemisphereTracer>(); Backend<HemisphereTraceCache>(); Backend<MeshBakeRasterizer>();
        Backend<AbrImporter>(); Backend<AiIterationArchive>(); Backend<AiToolsGate>(); Backend<AirbrushSettings>();
        Backend<AlbedoCaptureRig>(); Backend<AlsavanMeasurement>(); Backend<AlsavanScaledExporter>();
        Backend<AnimationFileLoader>(); Backend<AnimationPoseLocker>(); Backend<AnimationRigMatcher>();
        Backend<AnimationRootMotionLock>(); Backend<ArtCriticCapture>();
        Backend<JalnoNor.PBR.AutoTransparentPaint>(); Backend<BevelNormalBaker>();
        Backend<BlendPreviewModelScanner>(); Backend<BrushAngleCutoff>(); Backend<BrushBuilderCanvas>();
        Backend<BrushPresetLibrary>(); Backend<BrushRotateScroll>(); Backend<JalnoNor.PBR.BumpEraseFlatten>();
        Backend<CS2WeaponCatalog>(); Backend<CS2WeaponDownloader>(); Backend<CameraRelationship>();
        Backend<CanvasResizer>(); Backend<CapsuleBrushRenderer>(); Backend<JalnoNor.PBR.ChannelEraseTarget>();
        Backend<ChannelGroupTargeting>(); Backend<ChannelLayerManager>(); Backend<ChannelLayerMigration>();
        Backend<ChannelLayerProjectIO>(); Backend<JalnoNor.PBR.ChannelMapFileLoader>();
        Backend<JalnoNor.PBR.ChannelMapSetLoader>(); Backend<ChannelRestoreClaims>(); Backend<ChannelWriteMask>();
        Backend<ColliderBaker>(); Backend<ColorSquare>(); Backend<ConsoleLogBuffer>();
        Backend<CrashReportUploader>(); Backend<TriLibExporter.CustomAttributes>(); Backend<DecalBridge>();
        Backend<DecalCompositor>(); Backend<DecalManager>(); Backend<DecalSettings>(); Backend<DepthCaptureRig>();
        Backend<DetailNormalExtractor>(); Backend<DirtBaker>(); Backend<DragDropRouter>();
        Backend<ExportDirtyTracker>(); Backend<JalnoNor.Export.ExportPlanRunner>();
        Backend<JalnoNor.Export.ExportTargetSettings>(); Backend<FbxSceneExporter>(); Backend<FeatureRegistry>();
        Backend<FeatureRevealHighlighter>(); Backend<FileCommands>(); Backend<FrameStallLogger>();
        Backend<GhostPaintStore>(); Backend<JalnoNor.Gltf.GlbExportRunner>();
        Backend<JalnoNor.Gltf.GlbSceneExporter>(); Backend<GradientManager>(); Backend<GuidesFab>();
        Backend<GuidesStore>(); Backend<HeadJarCylinder>(); Backend<HeadJarExporter>();
        Backend<HeadJarSheetBuilder>(); Backend<HeadPhotoPrep>(); Backend<JalnoNor.PBR.HeightStrengthEstimator>();
        Backend<HiddenLayerPaintGate>(); Backend<HiddenLayerReveal>(); Backend<HoverInfoProbe>();
        Backend<IdealTexelCalibrator>(); Backend<IdealTexelScanner>(); Backend<IdealTexelsPainter>();
        Backend<ImageCacheManager>(); Backend<ImageLoadAlert>(); Backend<ImportRouter>();
        Backend<ImportedPbrChannelSeeder>(); Backend<ImportedPbrMapCapture>(); Backend<ImportedPbrViewActivator>();
        Backend<JoystickInputGate>(); Backend<KeyboardShortcuts>(); Backend<LODResolver>();
        Backend<LayerColorAdjuster>(); Backend<LayerGroups>(); Backend<LayeredTextureExporter>();
        Backend<LibraryApplier>(); Backend<LiveRegionsStore>(); Backend<LoadProfiler>();
        Backend<LwoContentAnnouncer>(); Backend<LwoHiddenLayerApplier>(); Backend<MaterialBrushIndicator>();
        Backend<MaterialBrushRelease>(); Backend<MaterialBucketFill>(); Backend<MaterialFolderImporter>();
        Backend<MaterialMissingChannels>(); Backend<MaterialSmoothnessReset>(); Backend<MaterialStrokeCoverage>();
        Backend<MaterialSwatchActions>(); Backend<MaterialTriplanarBaker>(); Backend<MeasureState>();
        Backend<MegascansSuffixMap>(); Backend<MeshAdjacencyCache>(); Backend<MeshBaseColorReset>();
        Backend<MeshComponentResolver>(); Backend<MeshDiagnostics>(); Backend<MeshGhoster>();
        Backend<MeshGroupAssignment>(); Backend<MeshGroupExportBaker>(); Backend<MeshGroupExporter>();
        Backend<MeshGroupKeepUVBaker>(); Backend<MeshGroupUVOverlapCheck>(); Backend<MeshGroupViewportHighlight>();
        Backend<MeshGroupViewportPicker>(); Backend<MeshNormalFixer>(); Backend<MeshNormalFlipper>();
        Backend<MeshNormalSmoother>(); Backend<MeshSkinRemapper>();
        Backend<JalnoNor.PatternMaker.MirrorTileMaker>(); Backend<ModelFileWatcher>(); Backend<ModelPaintAudit>();
        Backend<ModelReloadTransferBaker>(); Backend<ModelSurfaceSnapshot>(); Backend<MoistureDarkener>();
        Backend<MultiverseCorrBaker>(); Backend<MultiverseCorrCache>(); Backend<NanoBananaClient>();
        Backend<NanoBananaProjector>(); Backend<NormalMapDiagnosisBaker>(); Backend<NormalNoiseDiagnosisBaker>();
        Backend<NotesMarkerLayer>(); Backend<NotesPointerLayer>(); Backend<NotesStore>();
        Backend<JalnoNor.PatternMaker.OffsetHealSeamMaker>(); Backend<OnlineMaterialApplier>();
        Backend<OnlineMaterialCatalog>(); Backend<OnlineMaterialCredits>(); Backend<OnlineMaterialDownloader>();
        Backend<OpenFileRouter>(); Backend<OrientationGizmo>(); Backend<OriginGrid>(); Backend<PaintDatabase>();
        Backend<PaintHiddenScanner>(); Backend<PaintIssueScanner>(); Backend<PaintMask>();
        Backend<PaintTexelDensityScanner>(); Backend<PaintUnlitScanner>(); Backend<PaintUnpaintedScanner>();
        Backend<PaintUseLog>(); Backend<JalnoNor.PatternMaker.PatchSynthSeamMaker>();
        Backend<JalnoNor.PatternMaker.PatternMakerManager>();
        Backend<JalnoNor.PatternMaker.ProceduralPatternMaker>(); Backend<JalnoNor.PBR.PbrChannelComposite>();
        Backend<JalnoNor.PBR.PbrChannelExpansion>(); Backend<JalnoNor.PBR.PbrChannelTracer>();
        Backend<PbrDisplayDefault>(); Backend<PbrDisplayTonemap>(); Backend<PbrExporter>(); Backend<PbrPaintMode>();
        Backend<JalnoNor.PBR.PbrStudioEnvironment>(); Backend<JalnoNor.PBR.PbrVerifyChart>();
        Backend<PbrViewCascade>(); Backend<PersonalLibrary>(); Backend<JalnoNor.PBR.PhotoDepthModel>();
        Backend<PhotoMeshAutoPbr>(); Backend<JalnoNor.PBR.PhotoMeshBuilder>(); Backend<PhotoMeshCameraHold>();
        Backend<JalnoNor.PBR.PhotoMeshFaceSaver>(); Backend<PhotoMeshFolderNavigator>();
        Backend<JalnoNor.PBR.PhotoMeshSolidifier>(); Backend<PlainFillChannels>(); Backend<PlainStrokeChannels>();
        Backend<ProjectAutosave>(); Backend<QuickTextureBrushHandoff>(); Backend<QuickTextureMatchPhase>();
        Backend<QuitCommand>(); Backend<ReferenceBackgroundKeyer>(); Backend<ReferenceDetailExtractor>();
        Backend<ReferenceEnvironmentLoader>(); Backend<ReferenceFit>(); Backend<ReferenceMeshLoader>();
        Backend<ReferenceMeshRenderer>(); Backend<ReferenceMeshSource>(); Backend<ReferencePbrMaps>();
        Backend<ReferenceProjectionPainter>(); Backend<ReferenceViewCapture>(); Backend<RegionReferenceCapture>();
        Backend<RenderPathReport>(); Backend<RetopoExporter>(); Backend<RetopoMeshBuilder>();
        Backend<RuntimeTooltipManager>(); Backend<SaveDirtySet>(); Backend<SavedViewHotkeys>();
        Backend<SavedViewStore>(); Backend<SceneRigGraft>(); Backend<ScreenshotCapture>();
        Backend<ScreenshotFrameGuide>(); Backend<SelectedSubmeshHighlight>(); Backend<ShadowAutoScaler>();
        Backend<JalnoNor.Export.SharedTextureMerger>(); Backend<ShiftStrokeModifier>();
        Backend<SkinnedMeshSnapshot>(); Backend<SkinnedRebuildGlbSaver>(); Backend<SkinnedUVRebuildApplier>();
        Backend<SkyboxViewportGuide>(); Backend<SmoothFollowBrush>(); Backend<SpecialMaterialCleanup>();
        Backend<StartupRecoveryCheck>(); Backend<StrokeBufferRenderer>(); Backend<StrokeDepthLock>();
        Backend<StrokePathSmoother>(); Backend<StudioCubemapBuilder>(); Backend<SubmeshUvCoverage>();
        Backend<SurfaceConnectivity>(); Backend<SurfaceDepthClamp>(); Backend<SurfaceIslandMask>();
        Backend<SymmetrySettings>(); Backend<TextDecalManager>(); Backend<TextureExportLink>();
        Backend<JalnoNor.TextureFactory.TextureFactoryManager>(); Backend<TextureLibraryManager>();
        Backend<ToolbarDockScroller>(); Backend<TransparencyMask>(); Backend<TransparencyMaskApplier>();
        Backend<TransparencyMaskHistory>(); Backend<TrialWatermark>(); Backend<TutorAppState>();
        Backend<TutorClient>(); Backend<TutorCorpus>(); Backend<TutorHistory>(); Backend<TutorLocalAnswer>();
        Backend<TutorRegistryExport>(); Backend<TutorReveals>(); Backend<UVCombineBaker>(); Backend<UVProbeKey>();
        Backend<UVTestMapBuilder>(); Backend<UVTransferBaker>(); Backend<UVUnwrapBaker>(); Backend<UndoJournal>();
        Backend<UnitDisplay>(); Backend<UpdateChecker>(); Backend<UvOverlapDetector>();
        Backend<VertexColorInitializer>(); Backend<ViewportBrushSliders>(); Backend<ViewportKeyboardNavigation>();
        Backend<ViewportStateBorder>(); Backend<WebcamFeed>(); Backend<WireframeBaker>(); Backend<XDPaintWarmup>();
        Backend<QuitHandler>();

        // The UI-side parts go through Ui<T> rather than Backend<T>. The only difference between
        // the two helpers is that creation goes to AddUI<T> instead of AddBackend<T>, which
        // decides where the component is placed.
        Ui<AiToolsSettingsPanel>(); Ui<AirbrushController>(); Ui<AirbrushSettingsPanel>(); Ui<AlsavanImageWindow>();
        Ui<AlsavanModelPickController>(); Ui<AlsavanOptionBar>(); Ui<AnimationTransportPanel>();
        Ui<AppMenuButton>(); Ui<CWMenuBarController>(); Ui<ArtCriticController>(); Ui<ArtCriticOverlay>();
        Ui<ArtCriticWindow>(); Ui<AutoScaleSettingsPanel>(); Ui<AutoSelectSettingsPanel>();
        Ui<AutoSwatchController>(); Ui<BakeProgressDialogController>(); Ui<BaseMaterialPanel>();
        Ui<BevelNormalBakerController>(); Ui<BlendPreviewWindow>(); Ui<BlurBrushController>();
        Ui<BlurCursorOverlay>(); Ui<BlurSettingsPanel>(); Ui<BlurSmudgeSharpenSettingsPanel>();
        Ui<BrandFooterStamp>(); Ui<BrandVersionStamp>(); Ui<BrushAngleSettingsPanel>(); Ui<BrushBuilderPanel>();
        Ui<BrushBuilderWindowController>(); Ui<BrushCursorOverlay>(); Ui<BrushCursorSettingsPanel>();
        Ui<BrushOptionBar>(); Ui<BrushSettingsPanel>(); Ui<BumpSettingsPanel>(); Ui<BumpToolController>();
        Ui<CS2FinishPanel>(); Ui<CS2FinishWindowController>(); Ui<CS2WeaponPanel>();
        Ui<CS2WeaponWindowController>(); Ui<CanvasResizeConfirmDialog>(); Ui<CanvasResolutionPanel>();
        Ui<CanvasResolutionWindow>(); Ui<ChannelLayersPanel>(); Ui<ChannelMaskRow>(); Ui<ClayPreviewController>();
        Ui<ClipboardStarterController>(); Ui<ColliderBakeDialogController>(); Ui<ColorFavoritesController>();
        Ui<ColorPanel>(); Ui<ColorSwatchController>(); Ui<ConnectedSelectController>();
        Ui<ConsoleWindowController>(); Ui<CopyImageController>(); Ui<CrashReportPrompt>(); Ui<CrosshairOverlay>();
        Ui<DecalBrushController>(); Ui<DefaultFoldersPanel>(); Ui<DepthPaintSettingsPanel>();
        Ui<DetailNormalPanel>(); Ui<DiagnosisKeyWindow>(); Ui<DiagnosisMeshOverlay>();
        Ui<DiagnosticToolController>(); Ui<DirtCursorOverlay>(); Ui<DirtToolController>(); Ui<DockLabelOverlay>();
        Ui<DockLabelSettingsPanel>(); Ui<DodgeBurnBrushController>(); Ui<DodgeBurnCursorOverlay>();
        Ui<DodgeBurnOptionBar>(); Ui<EdgeNormalToolController>(); Ui<EraseCursorOverlay>();
        Ui<EraserLassoController>(); Ui<EraserOptionBar>(); Ui<ExportButtonTint>(); Ui<ExportFormatsWindow>();
        Ui<ExportMenu>(); Ui<ExportSettingsPanel>(); Ui<ExportWindow>(); Ui<ExportWindowController>();
        Ui<EyedropperController>(); Ui<EyedropperCursorOverlay>(); Ui<EyedropperModeBar>();
        Ui<FaceToolController>(); Ui<FaceViewCursorOverlay>(); Ui<FaceViewNormalController>(); Ui<FbxExportPanel>();
        Ui<FeatureSearchWindow>(); Ui<FileInfoWindowController>(); Ui<FocusMeshToolController>();
        Ui<FocusToolbarController>(); Ui<FontController>(); Ui<GemOptionBar>(); Ui<GemToolController>();
        Ui<GhostOutlineButton>(); Ui<GizmoSettingsPanel>(); Ui<GlassPresetPanel>();
        Ui<GlassPresetWindowController>(); Ui<GlowBrushController>(); Ui<GlowCursorOverlay>(); Ui<GlowOptionBar>();
        Ui<GradientBackdropController>(); Ui<GradientPanel>(); Ui<GrimeSettingsPanel>(); Ui<GuidesController>();
        Ui<GuidesOptionBar>(); Ui<GuidesOverlay>(); Ui<HeadJarController>(); Ui<HeadJarWindowController>();
        Ui<HelpLegendController>(); Ui<HiddenLayerCursor>(); Ui<HierarchicalPopupMenu>(); Ui<HoverInfoOverlay>();
        Ui<HoverInfoSettingsPanel>(); Ui<HueSatAdjustWindow>(); Ui<IdealTexelCalibrationOverlay>();
        Ui<IdealTexelHeightRulerOverlay>(); Ui<IdealTexelHelpPanel>(); Ui<IdealTexelOptionBar>();
        Ui<IdealTexelRulerOverlay>(); Ui<ImportErrorDialogController>(); Ui<ImportHeightRulerController>();
        Ui<ImportPbrSettingsPanel>(); Ui<ImportSilhouetteSettingsPanel>(); Ui<ImportWindow>();
        Ui<InterruptedSaveDialog>(); Ui<JarSwatchController>(); Ui<LayersPanel>(); Ui<LicenseSettingsPanel>();
        Ui<LightOptionBar>(); Ui<LightingPanel>(); Ui<LineCursorOverlay>(); Ui<LineSettingsPanel>();
        Ui<LineToolController>(); Ui<LiveRegionsPanel>(); Ui<MaskPanel>(); Ui<MaterialBrushController>();
        Ui<MeasureCalibrateWindow>(); Ui<MeasureOptionBar>(); Ui<MeasureRulerOverlay>();
        Ui<MeshDiagnosisWindowController>(); Ui<MeshFileSectionController>(); Ui<MeshGroupExportWindow>();
        Ui<MeshLocateController>(); Ui<MeshOrientationController>(); Ui<MeshPanelController>();
        Ui<MeshRebuildWindowController>(); Ui<MeshToolsWindowController>(); Ui<MirrorBrushController>();
        Ui<MirrorCursorOverlay>(); Ui<ModeController>(); Ui<ModelAnimationController>();
        Ui<ModelOpacityController>(); Ui<ModelReloadController>(); Ui<MoisturePanel>();
        Ui<MultiverseCursorOverlay>(); Ui<MultiverseOptionBar>(); Ui<NanoBananaBrushController>();
        Ui<NanoBananaCursorOverlay>(); Ui<NanoBananaKeyWindow>(); Ui<NanoBananaOptionBar>();
        Ui<NanoBananaPromptWindow>(); Ui<NanoBananaSessionWindow>(); Ui<NewProjectWindowController>();
        Ui<NormalChannelSwapToggle>(); Ui<NormalSmoothPanelController>(); Ui<NormalSrgbDecodeToggle>();
        Ui<NotesBadge>(); Ui<NotesController>(); Ui<NotesListWindow>(); Ui<NotesOptionBar>();
        Ui<OnlineMaterialPanel>(); Ui<OnlineMaterialSettingsPanel>(); Ui<OnlineMaterialWindowController>();
        Ui<OrientationGizmoPanel>(); Ui<PaintBucketController>(); Ui<PaintDiagnosisController>();
        Ui<PaintListWindowController>(); Ui<PaintMaskOverlay>(); Ui<PaintOpacityController>();
        Ui<PaintPickerPanel>(); Ui<PaintPickerWindowController>(); Ui<PaintingRigController>();
        Ui<PaletteLabPanel>(); Ui<JalnoNor.PBR.Photo.PanelHeaderController>(); Ui<PasteImageController>();
        Ui<PasteIntoLayerController>(); Ui<JalnoNor.PatternMaker.PatternMakerController>();
        Ui<JalnoNor.PatternMaker.PatternMakerWindow>(); Ui<PbrChannelsPanel>(); Ui<PbrExportDialogController>();
        Ui<PbrModeButton>(); Ui<PbrSettingsPanel>(); Ui<PbrVerifyPanel>(); Ui<PenInputSettingsPanel>();
        Ui<PersonalLibraryPanel>(); Ui<PersonalLibraryWindowController>();
        Ui<JalnoNor.PBR.PhotoMaterialController>(); Ui<PhotoMaterialWindowController>();
        Ui<PhotoMeshSettingsPanel>(); Ui<PhotoMeshSidebarPanel>(); Ui<PhotoMeshWindowController>();
        Ui<PhotoParamSidebarController>(); Ui<PickBottomToolController>(); Ui<PolygonFillController>();
        Ui<PressureCalibrationWindowController>(); Ui<ProjectSaveButton>(); Ui<ProjectSaveMenu>();
        Ui<ProjectionController>(); Ui<ProjectsPanelController>(); Ui<QuickTextureController>();
        Ui<QuickTextureCursorOverlay>(); Ui<QuickTextureOptionBar>(); Ui<ReferenceDecalStamp>();
        Ui<ReferenceGizmoController>(); Ui<ReferenceGizmoOptionBar>(); Ui<ReferenceGizmoOverlay>();
        Ui<ReferenceImageController>(); Ui<ReferenceMeshPanel>(); Ui<ReferenceOverlayCursorOverlay>();
        Ui<RefsLibraryPanel>(); Ui<RegionFillController>(); Ui<RegistrationPanelController>();
        Ui<ResetPreferencesPanel>(); Ui<ResolutionChoiceDialogController>(); Ui<ResolutionPanel>();
        Ui<RetopoOptionBar>(); Ui<RetopoOverlay>(); Ui<RetopoToolController>(); Ui<SandCursorOverlay>();
        Ui<SandingOptionsPanel>(); Ui<SandingResetButton>(); Ui<SandingToolController>();
        Ui<SaveDialogController>(); Ui<SavedViewFabRow>(); Ui<ScreenSpinController>();
        Ui<ScreenshotWindowController>(); Ui<ScrollSettingsPanel>(); Ui<SeamFixSettingsPanel>();
        Ui<SeedFillController>(); Ui<SharpenBrushController>(); Ui<SharpenCursorOverlay>();
        Ui<SharpenSettingsPanel>(); Ui<SidebarController>(); Ui<SidebarResizeController>();
        Ui<SizeSilhouetteController>(); Ui<SkyboxBackgroundController>(); Ui<SliderStyler>();
        Ui<SmoothFollowOverlay>(); Ui<SmudgeBrushController>(); Ui<SmudgeCursorOverlay>();
        Ui<SmudgeSettingsPanel>(); Ui<SprayCanController>(); Ui<SprayCursorOverlay>(); Ui<StampAxisLock>();
        Ui<StampManager>(); Ui<StampMirrorCamera>(); Ui<StampMirrorLockFallback>(); Ui<StampReferenceMirror>();
        Ui<StampToolController>(); Ui<StampVAlignToggle>(); Ui<StampsPanel>(); Ui<StampsWindowController>();
        Ui<SteepToggleButton>(); Ui<StreakBrushController>(); Ui<StreakCursorOverlay>();
        Ui<JalnoNor.PBR.SubmeshBaseMaterialController>(); Ui<SubmeshPriorityController>();
        Ui<SubmeshSelectionController>(); Ui<SubmeshVisibilityController>(); Ui<SymmetrizeController>();
        Ui<SymmetryPlaneOverlay>(); Ui<SymmetryToolbarToggle>(); Ui<TextDecalToolController>();
        Ui<TextDecalWindowController>(); Ui<TextStampGenerator>();
        Ui<JalnoNor.TextureFactory.TextureFactoryController>(); Ui<JalnoNor.TextureFactory.TextureFactoryWindow>();
        Ui<TexturesPanel>(); Ui<TopToolbarIcons>(); Ui<TutorWindowController>(); Ui<TutorialController>();
        Ui<UICursorManager>(); Ui<UIScaleSettingsPanel>(); Ui<UIThemeController>(); Ui<UITintPanel>();
        Ui<ColorWheel>(); Ui<UVCombineController>(); Ui<UVPreviewController>(); Ui<UVSeamOverlay>();
        Ui<UVSeamSettingsPanel>(); Ui<UVTransferController>(); Ui<UVUnwrapController>(); Ui<ViewOptionsMenu>();
        Ui<UpdateSettingsPanel>();
        Ui<ViewportFabRowAligner>(); Ui<ViewportGuideSettingsPanel>(); Ui<ViewportOverlayToggles>();
        Ui<ViewportRectController>(); Ui<ViewportRotationController>(); Ui<VisualDetailsSettingsPanel>();
        Ui<WearSettingsPanel>(); Ui<WearToolController>(); Ui<WebcamWindowController>();
        Ui<WelcomeWindowController>(); Ui<WireframeConfirmDialogController>(); Ui<WireframeOverlay>();
        Ui<WireframeSettingsPanel>();
    }

    /// <summary>The scene objects the SetupCut* methods read from fields, the app's LOD resolver among them.</summary>
    void TakeSharedReferences()
    {
        // Each Get searches inactive objects too, which is needed here because the roots are still
        // inactive. A type that was never added leaves its field null.
        layeredExporter = Get<LayeredTextureExporter>();
        bakeProgressDialog = Get<BakeProgressDialogController>();
        newProjectWindow = Get<NewProjectWindowController>();
        submeshVisibilityController = Get<SubmeshVisibilityController>();
        multiverseCursorOverlay = Get<MultiverseCursorOverlay>();
        multiverseOccluder = Get<MultiverseOccluderDepth>();
        dirtBaker = Get<DirtBaker>();
        resolutionChoiceDialog = Get<ResolutionChoiceDialogController>();
        sandTool = Get<SandingToolController>();
        seedFillTool = Get<SeedFillController>();
        skyboxViewportGuide = Get<SkyboxViewportGuide>();
        viewportToggles = Get<ViewportOverlayToggles>();
        projectionController = Get<ProjectionController>();
        // Unlike the other lines, this writes into AppManager rather than into this class. Because
        // it runs before activation, the resolver is already in place when AppManager's Awake
        // runs, and SetInspectorReferences later leaves the filled field alone.
        appManager.lodResolver = Get<LODResolver>();
    }

    /// <summary>
    /// Each panel's Initialize with what it asks for. A panel that looks up an element another panel builds
    /// comes after it (e.g. ExportButtonTint after TopToolbarIcons); SidebarController comes before the panels
    /// that read its collapsible sections.
    /// </summary>
    void InitializePanels()
    {
        // Each Initialize receives the document plus the parts it works with, fetched with Get at
        // the call. Apart from StatusBarController and SidebarController at the head and the mesh
        // panel moved ahead of TopToolbarIcons, the calls run roughly alphabetically. A new panel
        // can go in its alphabetical place unless it reads something another panel builds.
        UIDocument doc = uiDocument;
        VisualElement root = doc.rootVisualElement;
        // The status bar is initialized ahead of everything else, before the bake-quality and
        // collider-bake dialogs further down that receive it.
        Get<StatusBarController>().Initialize(doc, appManager);
        Get<SidebarController>().Initialize(doc);
        Get<AiToolsSettingsPanel>().Initialize(doc, Get<AiToolsGate>());
        Get<AirbrushSettingsPanel>().Initialize(doc, Get<AirbrushController>(), Get<AirbrushSettings>());
        Get<AlsavanImageWindow>().Initialize(doc);
        Get<AlsavanModelPickController>().Initialize(doc, orbitCam);
        Get<AlsavanOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<AmbientOcclusionPanel>().Initialize(doc, Get<AmbientOcclusionBaker>(), Get<LayerManager>());
        Get<AnimationTransportPanel>().Initialize(doc, Get<ModelAnimationController>(), Get<AnimationPoseLocker>(), Get<AnimationFileLoader>());
        Get<AppMenuButton>().Initialize(doc);
        Get<ArtCriticOverlay>().Initialize(doc);
        Get<ArtCriticWindow>().Initialize(doc);
        Get<AutoScaleSettingsPanel>().Initialize(doc, appManager);
        Get<AutoSelectSettingsPanel>().Initialize(doc, Get<SubmeshSelectionController>());
        Get<AutoSwatchController>().Initialize(doc);
        Get<BakeBreakupPanel>().Initialize(doc, Get<BakeBreakupNoise>());
        Get<BakeEdgeWearRegionWindow>().Initialize(doc);
        Get<BakeProgressDialogController>().Initialize(doc);
        Get<BakeQualityDialogController>().Initialize(doc, Get<LightingBaker>(), Get<StatusBarController>());
        Get<BakeRegionWindow>().Initialize(doc);
        Get<BaseMaterialPanel>().Initialize(doc, Get<JalnoNor.PBR.SubmeshBaseMaterialController>(), Get<SubmeshSelectionController>());
        Get<BevelNormalBakerController>().Initialize(doc, appManager, Get<BevelNormalBaker>());
        Get<BlendPreviewWindow>().Initialize(doc);
        Get<BlurCursorOverlay>().Initialize(doc);
        Get<BlurSettingsPanel>().Initialize(doc, Get<BlurBrushController>());
        Get<BlurSmudgeSharpenSettingsPanel>().Initialize(doc, Get<BlurBrushController>(), Get<SmudgeBrushController>(), Get<SharpenBrushController>(), Get<StreakBrushController>());
        Get<BrandVersionStamp>().Initialize(doc);
        Get<BrushAngleSettingsPanel>().Initialize(doc, Get<BrushAngleCutoff>());
        Get<BrushBuilderPanel>().Initialize(doc, Get<BrushBuilderCanvas>());
        Get<BrushBuilderWindowController>().Initialize(doc);
        Get<BrushCursorOverlay>().Initialize(doc);
        Get<BrushCursorSettingsPanel>().Initialize(doc, Get<BrushCursorOverlay>());
        Get<BrushPresetLibrary>().Initialize();
        Get<BrushSettingsPanel>().Initialize(doc, Get<PaintEngine>(), Get<DecalSettings>());
        Get<BumpSettingsPanel>().Initialize(doc, Get<BumpToolController>(), Get<PaintEngine>());
        Get<BumpToolController>().Initialize(doc, Get<PaintEngine>(), appManager);
        Get<CS2FinishPanel>().Initialize(doc);
        Get<CS2FinishWindowController>().Initialize(doc);
        Get<CS2WeaponPanel>().Initialize(doc, Get<CS2WeaponCatalog>(), Get<CS2WeaponDownloader>());
        Get<CS2WeaponWindowController>().Initialize(doc);
        Get<CanvasResizeConfirmDialog>().Initialize(doc);
        Get<CanvasResolutionPanel>().Initialize(doc);
        Get<CanvasResolutionWindow>().Initialize(doc);
        Get<ChannelMaskRow>().Initialize(doc);
        Get<ChannelWriteMask>().Initialize();
        Get<ClayPreviewController>().Initialize();
        Get<ColliderBakeDialogController>().Initialize(doc, Get<StatusBarController>());
        Get<ColorSwatchController>().Initialize(doc, Get<PaintEngine>(), Get<StampManager>());
        Get<ColorFavoritesController>().Initialize(doc);
        Get<ConnectedSelectController>().Initialize();
        Get<ConsoleWindowController>().Initialize(doc, Get<ConsoleLogBuffer>());
        Get<CrashReportPrompt>().Initialize(doc);
        Get<CrosshairOverlay>().Initialize(doc, Get<PolygonFillController>());
        Get<DefaultFoldersPanel>().Initialize(doc);
        Get<DepthPaintSettingsPanel>().Initialize(doc, Get<StrokeDepthLock>());
        Get<DetailNormalPanel>().Initialize(doc);
        Get<DiagnosisKeyWindow>().Initialize(doc);
        Get<DiagnosticToolController>().Initialize(doc);
        Get<DirtCursorOverlay>().Initialize(doc);
        Get<DockLabelOverlay>().Initialize(doc);
        Get<DockLabelSettingsPanel>().Initialize(doc, Get<DockLabelOverlay>());
        Get<DodgeBurnCursorOverlay>().Initialize(doc);
        Get<EdgeNormalToolController>().Initialize(doc, Get<PaintEngine>(), appManager);
        Get<EdgeWearPanel>().Initialize(doc, Get<EdgeWearBaker>(), Get<LayerManager>());
        Get<EraseCursorOverlay>().Initialize(doc);
        Get<EraserLassoController>().Initialize(doc);
        Get<EraserOptionBar>().Initialize(doc);
        // Before TopToolbarIcons, whose Clickable replaces the import handler the mesh panel adds to mesh-btn.
        Get<MeshPanelController>().Initialize(doc, appManager);
        Get<TopToolbarIcons>().Initialize(doc);
        Get<ExportButtonTint>().Initialize(doc);
        Get<ExportFormatsWindow>().Initialize(doc);
        Get<ExportMenu>().Initialize(doc);
        Get<ExportSettingsPanel>().Initialize(doc, Get<JalnoNor.Export.ExportTargetSettings>(), Get<ExportWindowController>());
        Get<ExportWindow>().Initialize(doc);
        Get<ExportWindowController>().Initialize(doc);
        Get<EyedropperController>().Initialize(doc, Get<PaintEngine>());
        Get<EyedropperCursorOverlay>().Initialize(doc);
        Get<EyedropperModeBar>().Initialize(doc);
        Get<FaceToolController>().Initialize(doc, orbitCam);
        Get<FaceViewCursorOverlay>().Initialize(doc);
        Get<FaceViewNormalController>().Initialize(doc, Get<PaintEngine>(), appManager);
        Get<FbxExportPanel>().Initialize(doc);
        Get<FeatureSearchWindow>().Initialize(doc);
        Get<FileInfoWindowController>().Initialize(doc);
        Get<FocusMeshToolController>().Initialize(doc, orbitCam);
        Get<FocusToolbarController>().Initialize(doc);
        Get<GhostMarkOverlay>().Initialize(Get<MeshGhoster>());
        Get<GhostOutlineButton>().Initialize(doc);
        Get<GhostSaveController>().Initialize(doc, Get<GhostPaintStore>(), Get<MeshGhoster>());
        Get<GizmoSettingsPanel>().Initialize(doc, Get<OrientationGizmoPanel>());
        Get<GlassPresetPanel>().Initialize(doc);
        Get<GlassPresetWindowController>().Initialize(doc);
        Get<GlowCursorOverlay>().Initialize(doc);
        Get<GradientPanel>().Initialize(doc, Get<GradientManager>(), Get<ColorPanel>(), Get<PaintEngine>());
        Get<GrassExportDialogController>().Initialize(doc);
        Get<GrassSettingsPanel>().Initialize(doc);
        Get<GrimeRegionWindow>().Initialize(doc);
        Get<GrimeSettingsPanel>().Initialize(doc, Get<DirtBaker>(), Get<DirtToolController>());
        Get<GuidesController>().Initialize(doc);
        Get<GuidesFab>().Initialize(doc);
        Get<GuidesOverlay>().Initialize(doc);
        // The head-jar controller is initialized with its four parts before its window, which then
        // receives the controller.
        Get<HeadJarController>().Initialize(Get<HeadPhotoPrep>(), Get<HeadJarCylinder>(), Get<HeadJarSheetBuilder>(), Get<HeadJarExporter>());
        Get<HeadJarWindowController>().Initialize(doc, Get<HeadJarController>());
        Get<HeavyBakeConfirmDialogController>().Initialize(doc);
        Get<HelpLegendController>().Initialize(doc);
        Get<HierarchicalPopupMenu>().Initialize(doc);
        Get<HoverInfoOverlay>().Initialize(doc);
        Get<HoverInfoSettingsPanel>().Initialize(doc, Get<HoverInfoOverlay>(), Get<HoverInfoProbe>());
        Get<HueSatAdjustWindow>().Initialize(doc, Get<LayerColorAdjuster>(), Get<PaintEngine>(), Get<LayerManager>(), Get<PaintInputBlocker>());
        Get<IconPreviewWindow>().Initialize(doc);
        Get<IdealTexelCalibrationOverlay>().Initialize(doc);
        Get<IdealTexelHeightRulerOverlay>().Initialize(doc);
        Get<IdealTexelHelpPanel>().Initialize(doc);
        Get<IdealTexelOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<IdealTexelRulerOverlay>().Initialize(doc);
        Get<ImportErrorDialogController>().Initialize(doc);
        Get<ImportPbrSettingsPanel>().Initialize(doc, Get<ImportedPbrChannelSeeder>());
        Get<ImportSilhouetteSettingsPanel>().Initialize(doc, appManager);
        Get<ImportWindow>().Initialize(doc);
        // The seeder is handed to the PBR import settings panel above before its own Initialize
        // runs here. It is passed to the view activator on the next line, after that Initialize.
        Get<ImportedPbrChannelSeeder>().Initialize(Get<PaintEngine>(), Get<ImportedPbrMapCapture>());
        Get<ImportedPbrViewActivator>().Initialize(Get<ImportedPbrChannelSeeder>(), Get<PbrViewCascade>());
        Get<JarSwatchController>().Initialize(doc, Get<PaintEngine>());
        Get<LayersPanel>().Initialize(doc, Get<LayerManager>());
        Get<LicenseSettingsPanel>().Initialize(doc, Get<RegistrationManager>());
        Get<LightOptionBar>().Initialize(doc, Get<ToolsPanel>(), Get<PaintEngine>(), Get<LightingPanel>());
        // SyncFromScene comes right after this panel's own Initialize, the only part in the
        // sequence given a second call. By this point the scene's Directional Light from BuildCore
        // already exists.
        Get<LightingPanel>().Initialize(doc);
        Get<LightingPanel>().SyncFromScene(null);
        Get<LineCursorOverlay>().Initialize(doc);
        Get<LineSettingsPanel>().Initialize(doc, Get<LineToolController>());
        Get<LineToolController>().Initialize(doc, Get<PaintEngine>(), appManager, Get<PaintInputBlocker>());
        Get<LiveRegionsPanel>().Initialize(doc);
        Get<LwoHiddenLayerApplier>().Initialize();
        Get<MaskPanel>().Initialize(doc, Get<PaintMask>(), Get<PaintMaskOverlay>(), Get<PaintEngine>());
        Get<MaterialBrushController>().Initialize(Get<PaintEngine>());
        Get<MaterialBrushIndicator>().Initialize(doc, Get<MaterialBrushController>());
        Get<MaterialBrushRelease>().Initialize(Get<MaterialBrushController>(), Get<StatusBarController>());
        Get<MaterialSwatchActions>().Initialize(Get<MaterialBrushController>(), Get<OnlineMaterialWindowController>(), Get<OnlineMaterialPanel>(), Get<StatusBarController>());
        Get<MeasureCalibrateWindow>().Initialize(doc);
        Get<MeasureOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<MeasureRulerOverlay>().Initialize(doc, orbitCam);
        Get<MeshDiagnosisWindowController>().Initialize(doc, appManager, Get<MeshDiagnostics>());
        Get<MeshFileSectionController>().Initialize(doc);
        Get<MeshGroupExportWindow>().Initialize(doc, appManager, Get<PaintEngine>(), Get<MeshGroupAssignment>(), Get<MeshGroupExporter>(), Get<MeshGroupViewportPicker>(), Get<MeshGroupViewportHighlight>(), Get<PaintInputBlocker>(), Get<SubmeshVisibilityController>());
        Get<MeshRebuildWindowController>().Initialize(doc, Get<PaintEngine>(), Get<MeshGroupAssignment>());
        Get<MeshToolsWindowController>().Initialize(doc, appManager, Get<BevelNormalBakerController>(), Get<UVTransferController>(), Get<UVUnwrapController>(), Get<UVCombineController>(), Get<MeshGroupExportWindow>(), Get<ModelReloadController>());
        Get<MirrorCursorOverlay>().Initialize(doc);
        Get<ModeController>().Initialize(doc, appManager);
        Get<ModelOpacityController>().Initialize();
        Get<ModelReloadController>().Initialize(doc, appManager, Get<ModelImporter>(), Get<PaintEngine>(), Get<LayerManager>(), Get<StatusBarController>(), Get<ModelFileWatcher>(), Get<ModelSurfaceSnapshot>(), Get<ModelReloadTransferBaker>());
        Get<MoisturePanel>().Initialize(doc);
        Get<MultiverseCursorOverlay>().Initialize(doc);
        Get<MultiverseOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<NanoBananaBrushController>().Initialize(doc, orbitCam);
        Get<NanoBananaCursorOverlay>().Initialize(doc);
        Get<NanoBananaKeyWindow>().Initialize(doc);
        Get<NanoBananaOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<NanoBananaPromptWindow>().Initialize(doc);
        Get<NanoBananaSessionWindow>().Initialize(doc);
        Get<NewProjectWindowController>().Initialize(doc, appManager);
        Get<NormalBakePanel>().Initialize(doc, Get<MeshBakeManager>(), Get<HighPolyBakeSource>());
        Get<NormalSmoothPanelController>().Initialize(doc);
        Get<NotesController>().Initialize(doc);
        Get<OnlineMaterialApplier>().Initialize();
        Get<OnlineMaterialCatalog>().Initialize();
        Get<OnlineMaterialCredits>().Initialize();
        Get<OnlineMaterialPanel>().Initialize(doc, Get<OnlineMaterialCatalog>(), Get<OnlineMaterialDownloader>(), Get<OnlineMaterialApplier>());
        Get<OnlineMaterialSettingsPanel>().Initialize(doc);
        Get<OnlineMaterialWindowController>().Initialize(doc);
        Get<PaintDiagnosisController>().Initialize();
        Get<PaintPickerPanel>().Initialize(doc, Get<PaintEngine>(), Get<PaintDatabase>());
        Get<PaintPickerWindowController>().Initialize(doc);
        Get<PaintUseLog>().Initialize(Get<PaintEngine>(), Get<UndoJournal>());
        Get<PaintingRigController>().Initialize(appManager, Get<PaintEngine>());
        Get<PaletteLabPanel>().Initialize(doc, Get<PaintEngine>(), Get<ColorFavoritesController>());
        Get<JalnoNor.SpherePainter.PanoramaFitDialog>().Initialize(doc);
        Get<PbrChannelsPanel>().Initialize(doc);
        Get<ChannelLayersPanel>().Initialize(doc);
        Get<PbrDisplayDefault>().Initialize();
        Get<PbrExportDialogController>().Initialize(doc);
        Get<PbrModeButton>().Initialize(doc);
        Get<PbrSettingsPanel>().Initialize(doc);
        Get<PbrVerifyPanel>().Initialize(doc);
        Get<PenInputSettingsPanel>().Initialize(doc);
        Get<PersonalLibraryPanel>().Initialize(doc, Get<PersonalLibrary>(), Get<LibraryApplier>());
        Get<PersonalLibraryWindowController>().Initialize(doc);
        Get<PhotoMaterialWindowController>().Initialize(doc);
        Get<PhotoMeshSettingsPanel>().Initialize(doc);
        Get<PhotoMeshSidebarPanel>().Initialize(doc);
        Get<PhotoMeshWindowController>().Initialize(doc);
        Get<PhotoParamSidebarController>().Initialize(doc);
        Get<PickBottomToolController>().Initialize(doc, orbitCam);
        Get<PlainStrokeChannels>().Initialize(Get<PaintEngine>());
        Get<PressureCalibrationWindowController>().Initialize(doc);
        Get<ProjectSaveButton>().Initialize(doc);
        Get<ProjectSaveMenu>().Initialize(doc);
        Get<ProjectionController>().Initialize(doc, orbitCam);
        Get<ProjectsPanelController>().Initialize(doc, Get<ProjectManager>(), appManager);
        Get<QuickTextureController>().Initialize(doc, orbitCam);
        Get<QuickTextureCursorOverlay>().Initialize(doc);
        Get<QuickTextureOptionBar>().Initialize(doc, Get<ToolsPanel>());
        Get<QuitCommand>().Initialize(doc);
        Get<ReferenceGizmoOverlay>().Initialize(doc);
        Get<ReferenceImageController>().Initialize(doc, appManager);
        Get<ReferenceMeshPanel>().Initialize(doc);
        Get<ReferenceOverlayCursorOverlay>().Initialize(doc);
        Get<RefsLibraryPanel>().Initialize(doc);
        Get<RegionFillController>().Initialize(doc);
        Get<RegistrationPanelController>().Initialize(doc, Get<RegistrationManager>());
        Get<ResetPreferencesPanel>().Initialize(doc);
        Get<ResolutionChoiceDialogController>().Initialize(doc);
        Get<ResolutionPanel>().Initialize(doc, Get<PaintEngine>());
        Get<RobloxExportDialogController>().Initialize(doc);
        Get<RobloxR15ExportDialogController>().Initialize(doc);
        Get<RuntimeTooltipManager>().Initialize(doc);
        Get<SandCursorOverlay>().Initialize(doc);
        Get<SandingOptionsPanel>().Initialize(doc, Get<SandingToolController>());
        Get<SaveDialogController>().Initialize(doc);
        Get<SaveDirtySet>().Initialize();
        Get<SavedViewFabRow>().Initialize();
        Get<ScreenSpinController>().Initialize(orbitCam, Get<MeshOrientationController>(), Get<ModelImporter>());
        Get<ScreenshotCapture>().Initialize(doc);
        Get<ScreenshotFrameGuide>().Initialize(doc, Get<ScreenshotCapture>());
        Get<ScreenshotWindowController>().Initialize(doc, Get<ScreenshotCapture>(), Get<ScreenshotFrameGuide>());
        Get<ScrollSettingsPanel>().Initialize(doc, orbitCam);
        Get<SeamFixSettingsPanel>().Initialize(doc, Get<DecalManager>());
        Get<SelectedSubmeshHighlight>().Initialize();
        Get<ShadowAutoScaler>().Initialize(Get<ModelImporter>());
        Get<SharpenCursorOverlay>().Initialize(doc);
        Get<SharpenSettingsPanel>().Initialize(doc, Get<SharpenBrushController>());
        Get<SidebarResizeController>().Initialize(doc);
        Get<SkyboxControlsPanel>().Initialize(doc);
        Get<SkyboxPlatformDialog>().Initialize(doc);
        Get<SkyboxViewportGuide>().Initialize(doc);
        Get<SliderStyler>().Initialize(doc);
        Get<SmartWearPanel>().Initialize(doc, Get<WearMaskBaker>(), Get<LayerManager>());
        Get<SmartWearRegionWindow>().Initialize(doc);
        Get<SmoothFollowOverlay>().Initialize(doc);
        Get<SmudgeCursorOverlay>().Initialize(doc);
        Get<SmudgeSettingsPanel>().Initialize(doc, Get<SmudgeBrushController>());
        Get<SprayCanController>().Initialize(doc, Get<PaintEngine>(), appManager, Get<PaintInputBlocker>());
        Get<SprayCursorOverlay>().Initialize(doc);
        Get<StampVAlignToggle>().Initialize(doc);
        Get<StampsPanel>().Initialize(doc, Get<StampManager>());
        Get<StampsWindowController>().Initialize(doc);
        Get<SteepToggleButton>().Initialize(doc);
        Get<StreakCursorOverlay>().Initialize(doc);
        Get<JalnoNor.PBR.SubmeshBaseMaterialController>().Initialize();
        Get<SubmeshSelectionController>().Initialize(doc);
        Get<SymmetryPlaneOverlay>().Initialize(Get<SymmetrySettings>(), Get<PaintEngine>());
        Get<SymmetrySettings>().Initialize(Get<ModelImporter>());
        Get<SymmetryToolbarToggle>().Initialize(doc, Get<SymmetrySettings>());
        Get<TextDecalToolController>().Initialize(doc);
        Get<TransparencyMaskApplier>().Initialize(Get<PaintEngine>(), Get<TransparencyMask>());
        Get<TutorWindowController>().Initialize(doc);
        Get<TutorialController>().Initialize(doc);
        Get<UVCombineController>().Initialize(doc, appManager, Get<UVCombineBaker>(), Get<ModelImporter>());
        Get<UVPreviewController>().Initialize(doc, Get<PaintEngine>(), appManager);
        // The seam overlay is initialized before its settings panel, which receives it.
        // ApplySavedSettings later turns the overlay on or off from the value Awake read before
        // this point.
        Get<UVSeamOverlay>().Initialize(Get<PaintEngine>());
        Get<UVSeamSettingsPanel>().Initialize(doc, Get<UVSeamOverlay>());
        Get<UVTransferController>().Initialize(doc, appManager, Get<UVTransferBaker>(), Get<ModelImporter>());
        Get<UpdateSettingsPanel>().Initialize(doc, Get<UpdateChecker>());
        Get<UVUnwrapController>().Initialize(doc, appManager, Get<UVUnwrapBaker>(), Get<UVTransferBaker>(), Get<LayeredTextureExporter>(), Get<ModelImporter>());
        Get<VertexColorInitializer>().Initialize(Get<ModelImporter>());
        Get<ViewOptionsMenu>().Initialize(doc);
        Get<ViewportFabRowAligner>().Initialize();
        Get<ViewportGuideSettingsPanel>().Initialize(doc, Get<SkyboxViewportGuide>());
        // originGridRenderer was found by Awake right after activation. If no grid renderer was
        // found it is null, and the toggles receive that null.
        Get<ViewportOverlayToggles>().Initialize(doc, Get<WireframeOverlay>(), Get<UVSeamOverlay>(), originGridRenderer);
        // mainCamera is the camera BuildCore created and tagged.
        Get<ViewportRectController>().Initialize(doc, mainCamera);
        Get<ViewportRotationController>().Initialize(doc, orbitCam);
        Get<ViewportStateBorder>().Initialize(doc);
        Get<VisualDetailsSettingsPanel>().Initialize(doc, orbitCam);
        Get<WearSettingsPanel>().Initialize(doc, Get<WearToolController>());
        Get<WearToolController>().Initialize(doc, Get<PaintEngine>(), appManager);
        Get<WebcamWindowController>().Initialize(doc, Get<WebcamFeed>());
        Get<WelcomeWindowController>().Initialize(doc, Get<UIScaleSettingsPanel>());
        Get<WireframeConfirmDialogController>().Initialize(doc);
        Get<WireframeSettingsPanel>().Initialize(doc, Get<WireframeOverlay>());
    }

    /// <summary>
    /// Puts back the settings the parts save whenever the user changes them (their Initialize starts them at the
    /// defaults): the orthographic view, the seam overlay, the photo mesh's cut stretched triangles and the
    /// symmetry, each through the part that shows it, so its button or toggle shows it too.
    /// </summary>
    void ApplySavedSettings(bool seamsOn)
    {
        // Each stored value is applied through the part that owns it, and then that part's UI is
        // synced. Here the orbit camera switches projection, where stored false or nothing stored
        // means perspective, and then the projection controller updates its active state to match.
        orbitCam.SetProjection(UserPreferences.GetOrthographic(false));
        projectionController.SyncActiveState();
        // seamsOn is the value Awake read before the seam settings panel started, not a fresh
        // read.
        Get<UVSeamOverlay>().SetEnabled(seamsOn);
        var photoMesh = Get<JalnoNor.PBR.PhotoMeshBuilder>();
        // The builder's current value serves as the default, so with nothing stored the flag keeps
        // what the builder already had. The sidebar panel is refreshed afterwards so it shows the
        // restored flag.
        photoMesh.cutStretchedTriangles = UserPreferences.GetPhotoMeshCutStretched(photoMesh.cutStretchedTriangles);
        Get<PhotoMeshSidebarPanel>().Refresh();
        // The toolbar saves the axis as X 0, Z 1, Y 2.
        int axisCode = UserPreferences.GetSymmetryAxis(0);
        // Worked through: a stored 1 gives Z, and 2 gives Y. A stored 0 or any other number, such
        // as 3 or -1, falls back to X, which is also what an unset value gives through the default
        // 0.
        SymmetrySettings.Axis axis = axisCode == 1 ? SymmetrySettings.Axis.Z : (axisCode == 2 ? SymmetrySettings.Axis.Y : SymmetrySettings.Axis.X);
        bool symmetryOn = UserPreferences.GetSymmetryEnabled(false);
        // The stamp tool mirrors horizontally only when symmetry is on and the axis is Y. Stored
        // on with axis 2 gives true, while on with axis 1, or off with axis 2, gives false.
        Get<StampToolController>().SetMirrorHorizontalAxis(symmetryOn && axis == SymmetrySettings.Axis.Y);
        // The enabled state and the axis are applied in one call. When symmetry is off, the saved
        // axis is still passed along.
        Get<SymmetrySettings>().SetEnabledAxis(symmetryOn, axis);
    }

    /// <summary>
    /// The tools the tool bar switches, under the ids the panels select and the option bars watch. The brush
    /// and the eraser switch the decal brush (the eraser in its erase mode, with the engine's erase tool), the
    /// bump and wear tools paint through it too; the light tool switches the lighting controls; the eyedropper and
    /// the option-bar-only tools have no switch of their own.
    /// </summary>
    void RegisterTools()
    {
        // Each id is tied to a callback taking a bool, which the lambdas here treat as on or off.
        ToolsPanel tools = Get<ToolsPanel>();
        PaintEngine engine = Get<PaintEngine>();
        DecalBrushController brush = Get<DecalBrushController>();
        PaintInputBlocker blocker = Get<PaintInputBlocker>();
        // Shared by the brush and the eraser. Because eraseMode is on && erase, turning either
        // tool off always clears erase mode. For the eraser: on gives brushActive true, eraseMode
        // true and the blocker flag true, and off gives all three false.
        void SwitchBrush(bool on, bool erase)
        {
            brush.brushActive = on;
            brush.eraseMode = on && erase;
            blocker.decalBrushActive = on;
        }
        // These four ids get a null callback, so selecting one of them runs nothing from here.
        foreach (string id in new[] { "eyedropper", "alsavan", "idealtexels", "calibrate" })
            tools.RegisterTool(id, null);
        ModeController modes = Get<ModeController>();
        // modes is fetched once and captured by the lambda. Switching the light tool off
        // deactivates the lighting controls with returnToPaint set to true.
        tools.RegisterTool("light", on =>
        {
            if (on) modes.ActivateLightingControls();
            else modes.DeactivateLightingControls(returnToPaint: true);
        });
        tools.RegisterTool("brush", on => SwitchBrush(on, false));
        tools.RegisterTool("eraser", on =>
        {
            // The engine's tool is set before the brush flags. On selects PaintTool.Erase, and off
            // sets it back to PaintTool.Brush, so leaving the eraser also restores normal painting
            // for the shared decal brush.
            engine.SetTool(on ? PaintTool.Erase : PaintTool.Brush);
            SwitchBrush(on, true);
        });
        // A method group such as Get<AirbrushController>().SetActive binds the instance found now,
        // during Awake. A component replaced later would not be reached through these callbacks.
        tools.RegisterTool("airbrush", Get<AirbrushController>().SetActive);
        tools.RegisterTool("blur", Get<BlurBrushController>().SetActive);
        tools.RegisterTool("smudge", Get<SmudgeBrushController>().SetActive);
        tools.RegisterTool("sharpen", Get<SharpenBrushController>().SetActive);
        tools.RegisterTool("streak", Get<StreakBrushController>().SetActive);
        tools.RegisterTool("regionfill", Get<RegionFillController>().SetActive);
        tools.RegisterTool("connectedselect", Get<ConnectedSelectController>().SetActive);
        tools.RegisterTool("guides", Get<GuidesController>().SetActive);
        tools.RegisterTool("notes", Get<NotesController>().SetActive);
        tools.RegisterTool("diagnostic", Get<DiagnosticToolController>().SetActive);
        tools.RegisterTool("nanobanana", Get<NanoBananaBrushController>().SetActive);
        tools.RegisterTool("quicktexture", Get<QuickTextureController>().SetActive);
        tools.RegisterTool("spray", Get<SprayCanController>().SetActive);
        tools.RegisterTool("line", Get<LineToolController>().SetActive);
        tools.RegisterTool("stamp", Get<StampToolController>().SetActive);
        tools.RegisterTool("text", Get<TextDecalToolController>().SetActive);
        tools.RegisterTool("mirror", Get<MirrorBrushController>().SetActive);
        tools.RegisterTool("glow", Get<GlowBrushController>().SetActive);
        tools.RegisterTool("gem", Get<GemToolController>().SetActive);
        tools.RegisterTool("dodgeburn", Get<DodgeBurnBrushController>().SetActive);
        // Wear and bump call Get each time they are switched rather than binding once. Like the
        // brush, they also set the input blocker's decal-brush flag, but they leave the decal
        // brush itself untouched.
        tools.RegisterTool("wear", on =>
        {
            Get<WearToolController>().SetActive(on);
            blocker.decalBrushActive = on;
        });
        tools.RegisterTool("bump", on =>
        {
            Get<BumpToolController>().SetActive(on);
            blocker.decalBrushActive = on;
        });
        tools.RegisterTool("dirt", Get<DirtToolController>().SetActive);
        tools.RegisterTool("sand", Get<SandingToolController>().SetActive);
        tools.RegisterTool("seedfill", Get<SeedFillController>().SetActive);
        tools.RegisterTool("faceview", Get<FaceViewNormalController>().SetActive);
        tools.RegisterTool("edgenormal", Get<EdgeNormalToolController>().SetActive);
        tools.RegisterTool("focus", Get<FocusToolbarController>().SetActive);
    }

    /// <summary>
    /// The references the scene's inspector held: each public field of a component type from this program (or a
    /// UIDocument or Camera) that is still empty gets the scene's instance of that type.
    /// </summary>
    void SetInspectorReferences()
    {
        // own is this program's assembly. Only field types defined in it qualify, plus UIDocument
        // and Camera, which are special-cased.
        Assembly own = typeof(TestSceneSetup).Assembly;
        // Collects components from both roots, inactive ones included, since the roots are still
        // inactive when this runs. The list holds MonoBehaviours only, so a Camera, which is not
        // one, can never be found in it. The UIDocument made in BuildRootsAndDocument lives
        // outside both roots, so both types are mapped by hand below.
        var all = new List<MonoBehaviour>(appObj.GetComponentsInChildren<MonoBehaviour>(true));
        all.AddRange(uiObj.GetComponentsInChildren<MonoBehaviour>(true));
        // Maps each field type to the component chosen for it and is shared by every field of
        // every component. A null result is cached too, so a type with no instance is searched
        // only once.
        var byType = new Dictionary<Type, Component>();
        foreach (MonoBehaviour mb in all)
        {
            // Only public instance fields are visited. Private fields marked SerializeField are
            // not, even though the inspector would show them.
            foreach (FieldInfo f in mb.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Type t = f.FieldType;
                // Skipped: readonly fields, fields marked NonSerialized and fields whose type is
                // not a Component.
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !typeof(Component).IsAssignableFrom(t)) continue;
                if (t.Assembly != own && t != typeof(UIDocument) && t != typeof(Camera)) continue;
                // A field that already holds a live object keeps it, so wiring done earlier by
                // BuildCore, TakeSharedReferences or the SetupCut* steps wins. The test uses
                // Unity's overloaded != on UnityEngine.Object, so a destroyed object counts as
                // empty and gets replaced.
                if (f.GetValue(mb) is UnityEngine.Object current && current != null) continue;
                if (!byType.TryGetValue(t, out Component value))
                {
                    // For other types, Find returns the first component in list order that is an
                    // instance of the field type, so a field typed as a base class receives the
                    // first subclass instance found. For example, if two panels each have an empty
                    // public PaintEngine field, the first triggers the search and caches the
                    // engine, and the second takes it from the cache.
                    value = t == typeof(UIDocument) ? uiDocument : t == typeof(Camera) ? mainCamera : all.Find(t.IsInstanceOfType);
                    byType[t] = value;
                }
                // When nothing was found, the field is left as it is rather than written with
                // null.
                if (value != null) f.SetValue(mb, value);
            }
        }
    }

    /// <summary>The scene's component of that type (inactive ones included), or null.</summary>
    T Get<T>() where T : Component => FindObjectOfType<T>(true);

    /// <summary>
    /// Get, like this check, calls FindObjectOfType with includeInactive true, which searches every
    /// loaded object on each call. Here T is added only when the scene has none, so calling this
    /// twice for one type, or for a type the scene already holds, adds nothing. Creation itself is
    /// done by AddBackend&lt;T&gt;.
    /// </summary>
    void Backend<T>() where T : Component
    {
        if (FindObjectOfType<T>(true) == null) AddBackend<T>();
    }

    /// <summary>
    /// Does the same presence check as Backend&lt;T&gt;, but a missing component is created by
    /// AddUI&lt;T&gt;.
    /// </summary>
    void Ui<T>() where T : Component
    {
        if (FindObjectOfType<T>(true) == null) AddUI<T>();
    }
}
