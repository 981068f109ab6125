/*
 * Creates the baking, ghost, multiverse brush, groove flow and icon builder components and wires
 * them to each other and to shared services. Every component comes from one of four helpers: when
 * spreadComponentsToOwnObjects is set, each lands on its own new child object under backendRoot or
 * uiRoot, otherwise on the single appObj or uiObj. The setup methods take services as parameters
 * and also read and write fields of this partial class, such as appManager, orbitCam and
 * bakeProgressDialog. SetupCutLayerBakers fills curvatureBaker and bentNormalBaker, which
 * SetupCutHighPolyBake and SetupCutGrooveFlow read later, so it should run before them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using UnityEngine.UI;

public partial class TestSceneSetup : MonoBehaviour
{
    /// <summary>
    /// SetParent with worldPositionStays false keeps the new object's local transform at its
    /// defaults relative to the parent; a null parent leaves the object at the scene root.
    /// </summary>
    GameObject NewModuleObject(string componentName, Transform parent)
    {
        var go = new GameObject(componentName);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// In spread mode every call makes a new child object, so two calls for the same T give two
    /// separate components; in single-object mode AddComponent also adds a second instance on
    /// appObj.
    /// </summary>
    T AddBackend<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, backendRoot).AddComponent<T>();
        return appObj.AddComponent<T>();
    }

    /// <summary>
    /// Spread mode does no lookup and behaves exactly like AddBackend, always creating a new
    /// object; only in single-object mode is an existing component on appObj reused, so repeated
    /// calls return the same instance.
    /// </summary>
    T GetOrAddBackend<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, backendRoot).AddComponent<T>();
        var existing = appObj.GetComponent<T>();
        return existing != null ? existing : appObj.AddComponent<T>();
    }

    /// <summary>
    /// Same as AddBackend, but parented under uiRoot or placed on uiObj.
    /// </summary>
    T AddUI<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, uiRoot).AddComponent<T>();
        return uiObj.AddComponent<T>();
    }

    /// <summary>
    /// Reuses an existing component only in single-object mode on uiObj; in spread mode every call
    /// creates a fresh child under uiRoot.
    /// </summary>
    T GetOrAddUI<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, uiRoot).AddComponent<T>();
        var existing = uiObj.GetComponent<T>();
        return existing != null ? existing : uiObj.AddComponent<T>();
    }

    /// <summary>
    /// Scans active renderers only, since FindObjectsOfType without the include-inactive flag skips
    /// inactive objects; matches on the exact shader name and returns the first hit, or null when
    /// none uses that shader.
    /// </summary>
    Renderer FindGridRenderer()
    {
        foreach (var r in FindObjectsOfType<Renderer>())
        {
            var m = r.sharedMaterial;
            if (m != null && m.shader != null && m.shader.name == "Custom/OriginGrid")
                return r;
        }
        return null;
    }

    /// <summary>
    /// Includes inactive objects; a document matches by its assigned asset or by the object name,
    /// and the first match wins. With a null uxml, any document that has no asset assigned also
    /// matches through Unity's object equality.
    /// </summary>
    UIDocument FindExistingUIDocument(VisualTreeAsset uxml)
    {
        foreach (UIDocument candidate in FindObjectsOfType<UIDocument>(true))
        {
            if (candidate.visualTreeAsset == uxml || candidate.gameObject.name == "PaintToolUI")
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// aoBaker, lightingBaker are created with AddBackend and every other baker with
    /// GetOrAddBackend, so in single-object mode a second call duplicates only those two while
    /// reusing the rest.
    /// </summary>
    void SetupCutLayerBakers(PaintEngine paintEngine, LayerManager layerManager,
                             TextureExporter textureExporter, StatusBarController statusBar,
                             MeshBakeRasterizer meshBakeRasterizer, AOSeamDilator aoSeamDilator,
                             HemisphereTracer hemisphereTracer, HemisphereTraceCache hemisphereTraceCache)
    {
        aoBaker = AddBackend<AmbientOcclusionBaker>();
        aoBaker.appManager = appManager;
        aoBaker.paintEngine = paintEngine;
        aoBaker.layerManager = layerManager;
        aoBaker.textureExporter = textureExporter;
        aoBaker.rasterizer = meshBakeRasterizer;
        aoBaker.seamDilator = aoSeamDilator;
        aoBaker.tracer = hemisphereTracer;
        aoBaker.traceCache = hemisphereTraceCache;

        lightingBaker = AddBackend<LightingBaker>();
        lightingBaker.appManager = appManager;
        lightingBaker.paintEngine = paintEngine;
        lightingBaker.layerManager = layerManager;
        lightingBaker.rasterizer = meshBakeRasterizer;

        edgeWearBaker = GetOrAddBackend<EdgeWearBaker>();
        edgeWearBaker.paintEngine = paintEngine;
        edgeWearBaker.layerManager = layerManager;
        edgeWearBaker.appManager = appManager;

        edgeAngleBaker = GetOrAddBackend<EdgeAngleBaker>();
        edgeAngleBaker.paintEngine = paintEngine;
        edgeAngleBaker.layerManager = layerManager;

        bakeRayBatch = GetOrAddBackend<BakeRayBatch>();
        positionMapBaker = GetOrAddBackend<PositionMapBaker>();
        worldSpaceNormalBaker = GetOrAddBackend<WorldSpaceNormalBaker>();
        idMapBaker = GetOrAddBackend<IdMapBaker>();
        thicknessBaker = GetOrAddBackend<ThicknessBaker>();
        bentNormalBaker = GetOrAddBackend<BentNormalBaker>();
        // The five bakers share the base type MeshMapBaker, so the array lets the five common
        // references be assigned in one loop instead of per baker.
        MeshMapBaker[] meshMapBakers = { positionMapBaker, worldSpaceNormalBaker, idMapBaker, thicknessBaker, bentNormalBaker };
        foreach (var baker in meshMapBakers)
        {
            baker.appManager = appManager;
            baker.paintEngine = paintEngine;
            baker.layerManager = layerManager;
            baker.rasterizer = meshBakeRasterizer;
            baker.textureExporter = textureExporter;
        }
        // Only the thickness and bent-normal bakers take a ray batch, and both receive the same
        // BakeRayBatch instance.
        thicknessBaker.rayBatch = bakeRayBatch;
        bentNormalBaker.rayBatch = bakeRayBatch;

        sandpaperBaker = GetOrAddBackend<SandpaperBaker>();
        sandpaperBaker.paintEngine = paintEngine;
        sandpaperBaker.layerManager = layerManager;
        // One noise component is shared by AO, edge wear and sandpaper here and by the wear and
        // grime bakers below, so settings changed through breakupPanel affect all of them.
        breakupNoise = GetOrAddBackend<BakeBreakupNoise>();
        aoBaker.breakup = breakupNoise;
        edgeWearBaker.breakup = breakupNoise;
        sandpaperBaker.breakup = breakupNoise;

        // Created before the convexity map and the wear, grime and normal debug bakers because
        // each of them receives this instance; the field is also read later by SetupCutGrooveFlow.
        curvatureBaker = GetOrAddBackend<CurvatureBaker>();
        curvatureBaker.appManager = appManager;
        curvatureBaker.paintEngine = paintEngine;
        curvatureBaker.layerManager = layerManager;
        curvatureBaker.rasterizer = meshBakeRasterizer;
        sandingConvexityMap = GetOrAddBackend<SandingConvexityMap>();
        sandingConvexityMap.paintEngine = paintEngine;
        sandingConvexityMap.layerManager = layerManager;
        sandingConvexityMap.curvatureBaker = curvatureBaker;
        // The sand tool may not exist; without this check a missing tool would throw here.
        if (sandTool != null) sandTool.convexityMap = sandingConvexityMap;

        wearMaskBaker = GetOrAddBackend<WearMaskBaker>();
        wearMaskBaker.appManager = appManager;
        wearMaskBaker.paintEngine = paintEngine;
        wearMaskBaker.layerManager = layerManager;
        wearMaskBaker.curvatureBaker = curvatureBaker;
        wearMaskBaker.seamDilator = aoSeamDilator;
        wearMaskBaker.breakup = breakupNoise;
        wearMaskBaker.rasterizer = meshBakeRasterizer;

        grimeMaskBaker = GetOrAddBackend<GrimeMaskBaker>();
        grimeMaskBaker.appManager = appManager;
        grimeMaskBaker.paintEngine = paintEngine;
        grimeMaskBaker.layerManager = layerManager;
        grimeMaskBaker.curvatureBaker = curvatureBaker;
        grimeMaskBaker.seamDilator = aoSeamDilator;
        grimeMaskBaker.breakup = breakupNoise;
        grimeMaskBaker.rasterizer = meshBakeRasterizer;

        normalDebugBaker = GetOrAddBackend<NormalDebugBaker>();
        normalDebugBaker.appManager = appManager;
        normalDebugBaker.paintEngine = paintEngine;
        normalDebugBaker.layerManager = layerManager;
        normalDebugBaker.curvatureBaker = curvatureBaker;
        normalDebugBaker.seamDilator = aoSeamDilator;

        // Panels take bakeProgressDialog from the field as it stands when this runs, so a dialog
        // created later would not reach them.
        aoPanel = GetOrAddUI<AmbientOcclusionPanel>();
        aoPanel.aoBaker = aoBaker;
        aoPanel.layerManager = layerManager;
        aoPanel.statusBar = statusBar;
        aoPanel.bakeProgress = bakeProgressDialog;

        edgeWearPanel = GetOrAddUI<EdgeWearPanel>();
        edgeWearPanel.edgeWearBaker = edgeWearBaker;
        edgeWearPanel.layerManager = layerManager;
        edgeWearPanel.statusBar = statusBar;
        edgeWearPanel.bakeProgress = bakeProgressDialog;

        edgeAnglePanel = GetOrAddUI<EdgeAnglePanel>();
        edgeAnglePanel.edgeAngleBaker = edgeAngleBaker;
        edgeAnglePanel.layerManager = layerManager;
        edgeAnglePanel.statusBar = statusBar;
        edgeAnglePanel.bakeProgress = bakeProgressDialog;

        smartWearPanel = GetOrAddUI<SmartWearPanel>();
        smartWearPanel.wearBaker = wearMaskBaker;
        smartWearPanel.layerManager = layerManager;
        smartWearPanel.statusBar = statusBar;
        smartWearPanel.normalDebugBaker = normalDebugBaker;
        smartWearPanel.bakeProgress = bakeProgressDialog;

        breakupPanel = GetOrAddUI<BakeBreakupPanel>();
        breakupPanel.noise = breakupNoise;

        bakeQualityDialog = GetOrAddUI<BakeQualityDialogController>();
        bakeQualityDialog.lightingBaker = lightingBaker;
        bakeQualityDialog.statusBar = statusBar;

        // The view camera is taken from the orbit camera's object and is null when orbitCam is
        // unset. The region window is linked back into aoPanel only after both exist.
        bakeRegionWindow = GetOrAddUI<BakeRegionWindow>();
        bakeRegionWindow.aoBaker = aoBaker;
        bakeRegionWindow.layerManager = layerManager;
        bakeRegionWindow.statusBar = statusBar;
        bakeRegionWindow.bakeProgress = bakeProgressDialog;
        bakeRegionWindow.appManager = appManager;
        bakeRegionWindow.orbitCamera = orbitCam;
        bakeRegionWindow.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        aoPanel.bakeRegionWindow = bakeRegionWindow;

        edgeWearRegionWindow = GetOrAddUI<BakeEdgeWearRegionWindow>();
        edgeWearRegionWindow.edgeWearBaker = edgeWearBaker;
        edgeWearRegionWindow.layerManager = layerManager;
        edgeWearRegionWindow.statusBar = statusBar;
        edgeWearRegionWindow.bakeProgress = bakeProgressDialog;
        edgeWearRegionWindow.appManager = appManager;
        edgeWearRegionWindow.orbitCamera = orbitCam;
        edgeWearRegionWindow.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        edgeWearPanel.bakeRegionWindow = edgeWearRegionWindow;

        smartWearRegionWindow = GetOrAddUI<SmartWearRegionWindow>();
        smartWearRegionWindow.wearBaker = wearMaskBaker;
        smartWearRegionWindow.layerManager = layerManager;
        smartWearRegionWindow.statusBar = statusBar;
        smartWearRegionWindow.bakeProgress = bakeProgressDialog;
        smartWearRegionWindow.appManager = appManager;
        smartWearRegionWindow.orbitCamera = orbitCam;
        smartWearRegionWindow.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        smartWearPanel.bakeRegionWindow = smartWearRegionWindow;

        // The grime region window has no panel of its own and is reached through smartWearPanel.
        grimeRegionWindow = GetOrAddUI<GrimeRegionWindow>();
        grimeRegionWindow.grimeBaker = grimeMaskBaker;
        grimeRegionWindow.layerManager = layerManager;
        grimeRegionWindow.statusBar = statusBar;
        grimeRegionWindow.bakeProgress = bakeProgressDialog;
        grimeRegionWindow.appManager = appManager;
        grimeRegionWindow.orbitCamera = orbitCam;
        grimeRegionWindow.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        smartWearPanel.grimeRegionWindow = grimeRegionWindow;
    }

    /// <summary>
    /// Dereferences appManager and modelImporter without null checks, so both must be set;
    /// bentNormalBaker is read from the field SetupCutLayerBakers fills.
    /// </summary>
    void SetupCutHighPolyBake(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar,
                              ColliderBaker colliderBaker, MeshBakeRasterizer meshBakeRasterizer,
                              AOSeamDilator aoSeamDilator, ModelImporter modelImporter)
    {
        normalBakePanel = GetOrAddUI<NormalBakePanel>();
        normalBakePanel.statusBar = statusBar;
        normalBakePanel.bakeProgress = bakeProgressDialog;

        // The confirm dialog is created and handed to the normal bake panel before the bake
        // backends, which the panel receives further down.
        heavyBakeConfirmDialog = GetOrAddUI<HeavyBakeConfirmDialogController>();
        normalBakePanel.heavyConfirm = heavyBakeConfirmDialog;

        highPolyBakeSource = GetOrAddBackend<HighPolyBakeSource>();
        highPolyBakeSource.appManager = appManager;
        highPolyBakeSource.lodResolver = appManager.lodResolver;
        // The projector is kept only as a local and is reachable afterwards through
        // meshBakeManager.projector.
        var projector = GetOrAddBackend<HighPolyProjector>();
        normalMapBaker = GetOrAddBackend<NormalMapBaker>();
        normalMapBaker.seamDilator = aoSeamDilator;
        meshBakeManager = GetOrAddBackend<MeshBakeManager>();
        meshBakeManager.appManager = appManager;
        meshBakeManager.paintEngine = paintEngine;
        meshBakeManager.layerManager = layerManager;
        meshBakeManager.bakeSource = highPolyBakeSource;
        meshBakeManager.projector = projector;
        meshBakeManager.rasterizer = meshBakeRasterizer;
        meshBakeManager.normalBaker = normalMapBaker;
        meshBakeManager.colliderBaker = colliderBaker;
        meshBakeManager.statusBar = statusBar;

        heightMapBaker = GetOrAddBackend<HeightMapBaker>();
        heightMapBaker.layerManager = layerManager;
        heightMapBaker.appManager = appManager;
        heightMapBaker.textureExporter = appManager.textureExporter;
        // seamPadPixels is read once here, so the height baker starts with the normal baker's
        // padding value at setup time.
        heightMapBaker.seamPadPixels = normalMapBaker.seamPadPixels;
        meshBakeManager.heightBaker = heightMapBaker;
        // Skipped when SetupCutLayerBakers has not created the bent-normal baker yet.
        if (bentNormalBaker != null) bentNormalBaker.normalBaker = normalMapBaker;

        normalBakePanel.bakeManager = meshBakeManager;
        normalBakePanel.bakeSource = highPolyBakeSource;
        normalBakePanel.normalBaker = normalMapBaker;

        // The lambda ignores the loaded-model argument and just refreshes sources. Handlers are
        // only added here, so calling this method twice subscribes twice.
        modelImporter.OnModelLoaded += _ => highPolyBakeSource.RefreshSources();
        // The LOD resolver is optional; without it sources refresh only when a model loads.
        if (appManager.lodResolver != null)
            appManager.lodResolver.OnLODsChanged += highPolyBakeSource.RefreshSources;
    }

    /// <summary>
    /// orbitCam is dereferenced without a check, unlike in SetupCutLayerBakers, so it must be set
    /// before this runs. ghostTool and toolsPanel hold references to each other.
    /// </summary>
    void SetupCutGhostTool(MeshGhoster meshGhoster, PaintInputBlocker inputBlocker, UIDocument uiDoc, ToolsPanel toolsPanel)
    {
        ghostMarkOverlay = GetOrAddBackend<GhostMarkOverlay>();
        ghostMarkOverlay.Initialize(meshGhoster);
        ghostSaveDialog = GetOrAddUI<GhostSaveController>();
        ghostTool = GetOrAddUI<GhostToolController>();
        ghostTool.appManager = appManager;
        ghostTool.viewCamera = orbitCam.GetComponent<Camera>();
        ghostTool.ghoster = meshGhoster;
        ghostTool.orbitCamera = orbitCam;
        ghostTool.paintInputBlocker = inputBlocker;
        ghostTool.uiDocument = uiDoc;
        ghostTool.toolsPanel = toolsPanel;
        ghostTool.markOverlay = ghostMarkOverlay;
        ghostTool.saveDialog = ghostSaveDialog;
        toolsPanel.ghostTool = ghostTool;
        toolsPanel.ghoster = meshGhoster;
        ghostCursor = GetOrAddUI<GhostCursor>();
        ghostCursor.viewCamera = orbitCam.GetComponent<Camera>();
        ghostCursor.ghostTool = ghostTool;
        // The lasso is kept only as a local and is reachable afterwards only through
        // ghostTool.lassoSelect.
        var lasso = GetOrAddUI<LassoSelectController>();
        lasso.uiDocument = uiDoc;
        lasso.paintInputBlocker = inputBlocker;
        lasso.ghoster = meshGhoster;
        lasso.orbitCamera = orbitCam;
        ghostTool.lassoSelect = lasso;
    }

    /// <summary>
    /// multiverseOccluder comes from a field and may be null. The hover overlay uses AddBackend, so
    /// in single-object mode each call adds another overlay.
    /// </summary>
    void SetupCutMultiverseBrush(PaintEngine paintEngine, LayerManager layerManager, PaintInputBlocker inputBlocker,
                                 UIDocument uiDoc, ToolsPanel toolsPanel, DecalSettings decalSettings,
                                 DecalBrushController decalBrush)
    {
        multiverseBrush = GetOrAddUI<MultiverseBrushController>();
        multiverseBrush.appManager = appManager;
        multiverseBrush.viewCamera = orbitCam.GetComponent<Camera>();
        multiverseBrush.paintEngine = paintEngine;
        multiverseBrush.layerManager = layerManager;
        multiverseBrush.orbitCamera = orbitCam;
        multiverseBrush.paintInputBlocker = inputBlocker;
        multiverseBrush.uiDocument = uiDoc;
        multiverseBrush.brushSettings = decalSettings;
        multiverseBrush.seamFixBrush = decalBrush;
        toolsPanel.multiverseBrush = multiverseBrush;
        multiverseBrush.occluder = multiverseOccluder;
        multiverseHover = AddBackend<MultiverseHoverOverlay>();
        multiverseHover.paintEngine = paintEngine;
        multiverseHover.layerManager = layerManager;
        multiverseHover.brush = multiverseBrush;
        multiverseHover.viewCamera = orbitCam.GetComponent<Camera>();
        toolsPanel.multiverseHover = multiverseHover;
        // The cursor overlay is optional and only receives the brush and settings when it exists.
        if (multiverseCursorOverlay != null)
        {
            multiverseCursorOverlay.multiverseBrush = multiverseBrush;
            multiverseCursorOverlay.brushSettings = decalSettings;
        }
    }

    /// <summary>
    /// orbitCam is dereferenced without a check; curvatureBaker and dirtBaker are taken from fields
    /// as they stand, so curvatureBaker is null unless SetupCutLayerBakers ran first.
    /// </summary>
    void SetupCutGrooveFlow(PaintEngine paintEngine, LayerManager layerManager, PaintInputBlocker inputBlocker,
                            UIDocument uiDoc, DecalSettings decalSettings)
    {
        grooveFlowTool = GetOrAddUI<GrooveFlowController>();
        grooveFlowTool.appManager = appManager;
        grooveFlowTool.viewCamera = orbitCam.GetComponent<Camera>();
        grooveFlowTool.paintEngine = paintEngine;
        grooveFlowTool.layerManager = layerManager;
        grooveFlowTool.orbitCamera = orbitCam;
        grooveFlowTool.paintInputBlocker = inputBlocker;
        grooveFlowTool.uiDocument = uiDoc;
        grooveFlowTool.settings = decalSettings;
        // Searches the scene including inactive objects; if no compositor exists, null is
        // assigned.
        grooveFlowTool.compositor = FindObjectOfType<DecalCompositor>(true);
        grooveFlowTool.curvatureBaker = curvatureBaker;
        grooveFlowTool.dirtBaker = dirtBaker;
        grooveFlowTool.bakeProgress = bakeProgressDialog;

        // The option bar and the tool reference each other, so both links are set once both
        // components exist.
        grooveFlowOptionBar = GetOrAddUI<GrooveFlowOptionBar>();
        grooveFlowOptionBar.uiDocument = uiDoc;
        grooveFlowOptionBar.grooveFlow = grooveFlowTool;
        grooveFlowTool.optionBar = grooveFlowOptionBar;

        // The preview overlay is linked both ways with the groove flow tool, like the option bar
        // above.
        grooveFlowPreview = GetOrAddUI<GrooveFlowPreviewOverlay>();
        grooveFlowPreview.paintEngine = paintEngine;
        grooveFlowPreview.layerManager = layerManager;
        grooveFlowPreview.viewCamera = orbitCam.GetComponent<Camera>();
        grooveFlowPreview.paintInputBlocker = inputBlocker;
        grooveFlowPreview.grooveFlow = grooveFlowTool;
        grooveFlowTool.preview = grooveFlowPreview;

        // seedFillTool is dereferenced without a check and must be set before this method runs.
        seedFillTool.grooveFlow = grooveFlowTool;
    }

    /// <summary>
    /// The IconSurfaceBuilder is kept as a local and shared by the controller and the preview
    /// window, so both operate on the same builder instance.
    /// </summary>
    void SetupIconBuilder(PaintEngine paintEngine, LayerManager layerManager,
                          TextureExporter textureExporter, StatusBarController statusBar)
    {
        var builder = GetOrAddUI<IconSurfaceBuilder>();
        iconBuilder = GetOrAddUI<IconBuilderController>();
        iconBuilder.appManager = appManager;
        iconBuilder.paintEngine = paintEngine;
        iconBuilder.layerManager = layerManager;
        iconBuilder.layeredExporter = layeredExporter;
        iconBuilder.statusBar = statusBar;
        iconBuilder.builder = builder;
        // The new project window is optional and only gets the icon builder when it exists.
        if (newProjectWindow != null) newProjectWindow.iconBuilder = iconBuilder;

        iconExporter = GetOrAddUI<IconExporter>();
        iconExporter.icon = iconBuilder;
        iconExporter.textureExporter = textureExporter;
        iconExporter.statusBar = statusBar;

        // The size menu is created first so the option bar can receive it; the option bar is then
        // linked back into the controller.
        iconSizeMenu = GetOrAddUI<IconSizeMenu>();
        iconSizeMenu.controller = iconBuilder;
        iconOptionBar = GetOrAddUI<IconOptionBar>();
        iconOptionBar.controller = iconBuilder;
        iconOptionBar.sizeMenu = iconSizeMenu;
        iconBuilder.optionBar = iconOptionBar;

        // orbitCam is passed through unchecked; the controller keeps a back reference to the
        // preview window.
        iconPreviewWindow = GetOrAddUI<IconPreviewWindow>();
        iconPreviewWindow.controller = iconBuilder;
        iconPreviewWindow.builder = builder;
        iconPreviewWindow.orbitCamera = orbitCam;
        iconBuilder.previewWindow = iconPreviewWindow;
    }
}
