/*
 * Wires the Polytoria, Roblox R6 and R15, grass, skybox and spherical-image editing modes into the
 * scene. Each component is fetched or added through GetOrAddUI, then handed the shared paint
 * engine, layer manager, exporters and status bar through its public fields. Inside each mode,
 * builders and guides are created first, then the controller that uses them, then exporters and
 * dialogs that reference the controller, and last any toolbar buttons placed before the UV save
 * button. Controllers are also given to newProjectWindow when one exists. Two coroutines wait a
 * configurable delay and then load a model from a configured path through appManager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

using JalnoNor.SpherePainter;

public partial class TestSceneSetup : MonoBehaviour
{
    /// <summary>
    /// Sets up the Polytoria, Roblox R6, Roblox R15 and grass modes in that order. Controllers,
    /// exporters and dialogs go into fields so the button lambdas can reach them. When uvSaveBtn is
    /// null or has no parent, all components are still wired but no toolbar buttons are added.
    /// </summary>
    void SetupCutAvatarKitsAndGrass(
        PaintEngine paintEngine, LayerManager layerManager,
        TextureExporter textureExporter, StatusBarController statusBar,
        Button uvSaveBtn)
    {
        // === Polytoria avatar ===
        polytoriaAvatar = GetOrAddUI<PolytoriaAvatarController>();
        // The avatar gets the same paint engine, layer manager and status bar instances that every
        // other controller in this method receives.
        polytoriaAvatar.appManager = appManager;
        polytoriaAvatar.paintEngine = paintEngine;
        polytoriaAvatar.layerManager = layerManager;
        polytoriaAvatar.submeshVisibility = submeshVisibilityController;
        polytoriaAvatar.statusBar = statusBar;
        // newProjectWindow is optional; when it is null the avatar is reachable only through this
        // class's field.
        if (newProjectWindow != null) newProjectWindow.polytoriaAvatar = polytoriaAvatar;

        polytoriaExporter = GetOrAddUI<PolytoriaClothingExporter>();
        polytoriaExporter.paintEngine = paintEngine;
        polytoriaExporter.layerManager = layerManager;
        polytoriaExporter.layeredExporter = layeredExporter;
        polytoriaExporter.textureExporter = textureExporter;
        polytoriaExporter.avatar = polytoriaAvatar;
        polytoriaExporter.statusBar = statusBar;
        // Buttons need the save button's parent because the insertion index is looked up relative
        // to it.
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            // The lambda reads the field when clicked, not when built, and skips the call when the
            // exporter is null or a destroyed Unity object.
            var ptBtn = new Button(() => { if (polytoriaExporter != null) polytoriaExporter.ExportClothing(); });
            ptBtn.name = "uv-polytoria-btn";
            ptBtn.text = "Polytoria...";
            ptBtn.tooltip = "Composite the painted clothing into one Polytoria template PNG (shirt/pants upload)";
            ptBtn.AddToClassList("uv-nav-btn");
            // Inserting at the save button's current index puts the new button directly before
            // Save and shifts Save one place right.
            int saveIdx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(saveIdx, ptBtn);
        }

        // === Roblox avatar (R6) ===
        var rigBuilder = GetOrAddUI<RobloxRigBuilder>();
        var templateGuide = GetOrAddUI<RobloxTemplateGuide>();
        var animationBuilder = GetOrAddUI<RobloxAnimationBuilder>();
        // The R6 controller receives the rig builder, template guide and animation builder fetched
        // just above; they are locals, so the controller's fields hold the references this method
        // sets.
        robloxAvatar = GetOrAddUI<RobloxAvatarController>();
        robloxAvatar.appManager = appManager;
        robloxAvatar.paintEngine = paintEngine;
        robloxAvatar.layerManager = layerManager;
        robloxAvatar.submeshVisibility = submeshVisibilityController;
        robloxAvatar.statusBar = statusBar;
        robloxAvatar.rigBuilder = rigBuilder;
        robloxAvatar.templateGuide = templateGuide;
        robloxAvatar.animationBuilder = animationBuilder;
        if (newProjectWindow != null) newProjectWindow.robloxAvatar = robloxAvatar;

        // The same head builder instance is given to the dynamic head controller here and to the
        // R15 rig builder below.
        var headBuilder = GetOrAddUI<RobloxDynamicHeadBuilder>();
        dynamicHead = GetOrAddUI<RobloxDynamicHeadController>();
        dynamicHead.appManager = appManager;
        dynamicHead.paintEngine = paintEngine;
        dynamicHead.layerManager = layerManager;
        dynamicHead.statusBar = statusBar;
        dynamicHead.headBuilder = headBuilder;
        if (newProjectWindow != null) newProjectWindow.dynamicHead = dynamicHead;

        // robloxExporter is a local; the export dialog holds the reference, and the Roblox button
        // opens the dialog instead of calling the exporter directly.
        var robloxExporter = GetOrAddUI<RobloxClothingExporter>();
        robloxExporter.paintEngine = paintEngine;
        robloxExporter.layerManager = layerManager;
        robloxExporter.layeredExporter = layeredExporter;
        robloxExporter.textureExporter = textureExporter;
        robloxExporter.avatar = robloxAvatar;
        robloxExporter.statusBar = statusBar;

        robloxExportDialog = GetOrAddUI<RobloxExportDialogController>();
        robloxExportDialog.exporter = robloxExporter;
        robloxExportDialog.avatar = robloxAvatar;
        robloxExportDialog.statusBar = statusBar;
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            var rbxBtn = new Button(() => { if (robloxExportDialog != null) robloxExportDialog.Show(); });
            rbxBtn.name = "uv-roblox-btn";
            rbxBtn.text = "Roblox...";
            rbxBtn.tooltip = "Export the painted avatar as a Roblox Shirt / Pants / T-Shirt PNG";
            rbxBtn.AddToClassList("uv-nav-btn");
            int saveIdx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(saveIdx, rbxBtn);
        }

        // === Roblox R15 avatar ===
        var r15Rig = GetOrAddUI<RobloxR15RigBuilder>();
        // The R15 rig reuses the dynamic-head builder, and the R15 guide wraps the R6 template
        // guide, so this block depends on both earlier blocks having run.
        r15Rig.headBuilder = headBuilder;
        var r15Guide = GetOrAddUI<RobloxR15Guide>();
        r15Guide.templateGuide = templateGuide;
        var r15AnimBuilder = GetOrAddUI<RobloxR15AnimationBuilder>();
        r15Avatar = GetOrAddUI<RobloxR15AvatarController>();
        r15Avatar.appManager = appManager;
        r15Avatar.paintEngine = paintEngine;
        r15Avatar.layerManager = layerManager;
        r15Avatar.submeshVisibility = submeshVisibilityController;
        r15Avatar.statusBar = statusBar;
        r15Avatar.rigBuilder = r15Rig;
        r15Avatar.r15Guide = r15Guide;
        r15Avatar.animationBuilder = r15AnimBuilder;
        // Links the R15 avatar to the dynamic head controller assigned in the block above.
        r15Avatar.dynamicHead = dynamicHead;
        if (newProjectWindow != null) newProjectWindow.r15Avatar = r15Avatar;

        r15Exporter = GetOrAddUI<RobloxR15Exporter>();
        r15Exporter.paintEngine = paintEngine;
        r15Exporter.layerManager = layerManager;
        r15Exporter.layeredExporter = layeredExporter;
        r15Exporter.textureExporter = textureExporter;
        r15Exporter.avatar = r15Avatar;
        r15Exporter.statusBar = statusBar;

        r15ExportDialog = GetOrAddUI<RobloxR15ExportDialogController>();
        r15ExportDialog.exporter = r15Exporter;
        r15ExportDialog.avatar = r15Avatar;
        r15ExportDialog.statusBar = statusBar;
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            var rbxR15Btn = new Button(() => { if (r15ExportDialog != null) r15ExportDialog.Show(); });
            rbxR15Btn.name = "uv-roblox-r15-btn";
            rbxR15Btn.text = "Roblox R15...";
            rbxR15Btn.tooltip = "Export the painted R15 avatar: Shirt / Pants PNG, head face texture, or a 15-part body kit";
            rbxR15Btn.AddToClassList("uv-nav-btn");
            int saveIdx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(saveIdx, rbxR15Btn);
        }

        // === Grass brush ===
        var grassBuilder = GetOrAddUI<GrassCardBuilder>();
        var grassGuide = GetOrAddUI<GrassCardGuide>();
        // resolutionChoiceDialog is copied from its field at this moment, so the controller gets
        // whatever that field holds now, possibly null.
        grassController = GetOrAddUI<GrassController>();
        grassController.appManager = appManager;
        grassController.paintEngine = paintEngine;
        grassController.layerManager = layerManager;
        grassController.statusBar = statusBar;
        grassController.builder = grassBuilder;
        grassController.guide = grassGuide;
        grassController.resolutionDialog = resolutionChoiceDialog;
        if (newProjectWindow != null) newProjectWindow.grass = grassController;

        grassExporter = GetOrAddUI<GrassExporter>();
        grassExporter.paintEngine = paintEngine;
        grassExporter.layerManager = layerManager;
        grassExporter.layeredExporter = layeredExporter;
        grassExporter.textureExporter = textureExporter;
        grassExporter.grass = grassController;
        grassExporter.builder = grassBuilder;
        grassExporter.statusBar = statusBar;

        // Besides the single-card exporter above, a set exporter shares the same builder and
        // controller; the export dialog is wired to the set exporter only.
        grassSetExporter = GetOrAddUI<GrassCardSetExporter>();
        grassSetExporter.paintEngine = paintEngine;
        grassSetExporter.layerManager = layerManager;
        grassSetExporter.layeredExporter = layeredExporter;
        grassSetExporter.textureExporter = textureExporter;
        grassSetExporter.grass = grassController;
        grassSetExporter.builder = grassBuilder;
        grassSetExporter.statusBar = statusBar;

        grassExportDialog = GetOrAddUI<GrassExportDialogController>();
        grassExportDialog.setExporter = grassSetExporter;
        grassExportDialog.grassController = grassController;
        grassExportDialog.builder = grassBuilder;
        grassExportDialog.statusBar = statusBar;

        // Wind must exist before the settings panel, which receives it on the next lines.
        grassWind = GetOrAddUI<GrassWind>();
        grassWind.builder = grassBuilder;
        grassWind.grass = grassController;

        grassSettingsPanel = GetOrAddUI<GrassSettingsPanel>();
        grassSettingsPanel.grass = grassController;
        grassSettingsPanel.builder = grassBuilder;
        grassSettingsPanel.wind = grassWind;
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            var grassMeshBtn = new Button(() => { if (grassExporter != null) grassExporter.ExportCardMesh(); });
            grassMeshBtn.name = "uv-grass-mesh-btn";
            grassMeshBtn.text = "Grass OBJ...";
            grassMeshBtn.tooltip = "Export the grass card mesh as OBJ + MTL for the selected engine";
            grassMeshBtn.AddToClassList("uv-nav-btn");
            var grassTexBtn = new Button(() => { if (grassExporter != null) grassExporter.ExportTexture(); });
            grassTexBtn.name = "uv-grass-texture-btn";
            grassTexBtn.text = "Grass PNG...";
            grassTexBtn.tooltip = "Export the painted grass card as a transparent cutout PNG";
            grassTexBtn.AddToClassList("uv-nav-btn");
            // saveIdx is read once, so both grass buttons go in at the same index and the later
            // one lands first. Traced across all four blocks, the toolbar ends as Polytoria,
            // Roblox, Roblox R15, Grass PNG, Grass OBJ, Save.
            int saveIdx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(saveIdx, grassMeshBtn);
            uvSaveBtn.parent.Insert(saveIdx, grassTexBtn);
        }
    }

    /// <summary>
    /// Sets up skybox mode and spherical image mode; uiDoc is passed only to the skybox interior
    /// view.
    /// </summary>
    void SetupCutSkyboxAndSpherical(
        PaintEngine paintEngine, LayerManager layerManager,
        TextureExporter textureExporter, StatusBarController statusBar,
        UIDocument uiDoc)
    {
        // === Skybox mode ===
        var skyboxBuilder = GetOrAddUI<SkyboxCubeBuilder>();
        // The interior view borrows the orbit camera, origin grid renderer, projection controller
        // and viewport toggles from fields of this class that are not assigned in this method.
        var skyboxInteriorView = GetOrAddUI<SkyboxInteriorView>();
        skyboxInteriorView.orbitCamera = orbitCam;
        skyboxInteriorView.uiDocument = uiDoc;
        skyboxInteriorView.gridRenderer = originGridRenderer;
        skyboxInteriorView.projectionController = projectionController;
        var skyboxRadialGrid = GetOrAddUI<SkyboxRadialGrid>();
        skyboxInteriorView.radialGrid = skyboxRadialGrid;
        skyboxInteriorView.overlayToggles = viewportToggles;

        skyboxController = GetOrAddUI<SkyboxController>();
        skyboxController.appManager = appManager;
        skyboxController.paintEngine = paintEngine;
        skyboxController.layerManager = layerManager;
        skyboxController.statusBar = statusBar;
        skyboxController.builder = skyboxBuilder;
        skyboxController.interiorView = skyboxInteriorView;
        if (newProjectWindow != null) newProjectWindow.skybox = skyboxController;

        skyHorizonPainter = GetOrAddUI<SkyHorizonPainter>();
        skyHorizonPainter.layerManager = layerManager;
        skyHorizonPainter.statusBar = statusBar;
        // The controller is created before its horizon painter, platform dialog and reference
        // cube, so each is attached to it after being fetched.
        skyboxController.horizonPainter = skyHorizonPainter;

        skyboxControlsPanel = GetOrAddUI<SkyboxControlsPanel>();
        skyboxControlsPanel.skybox = skyboxController;
        skyboxControlsPanel.horizonPainter = skyHorizonPainter;
        skyboxControlsPanel.viewportGuide = skyboxViewportGuide;
        // viewCamera is the Camera on the orbit camera's GameObject, or null without an orbit
        // camera; the interior view copies the same value so both use one camera.
        skyboxControlsPanel.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        skyboxInteriorView.viewCamera = skyboxControlsPanel.viewCamera;
        skyboxPlatformDialog = GetOrAddUI<SkyboxPlatformDialog>();
        skyboxController.platformDialog = skyboxPlatformDialog;

        skyboxExporter = GetOrAddUI<SkyboxExporter>();
        skyboxExporter.paintEngine = paintEngine;
        skyboxExporter.layerManager = layerManager;
        skyboxExporter.layeredExporter = layeredExporter;
        skyboxExporter.textureExporter = textureExporter;
        skyboxExporter.skybox = skyboxController;
        skyboxExporter.statusBar = statusBar;

        var skyboxLayerImporter = GetOrAddUI<SkyboxLayerImporter>();
        skyboxLayerImporter.layerManager = layerManager;
        skyboxLayerImporter.skybox = skyboxController;
        skyboxLayerImporter.statusBar = statusBar;

        var skyboxReferenceCube = GetOrAddUI<SkyboxReferenceCube>();
        skyboxReferenceCube.skybox = skyboxController;
        skyboxReferenceCube.statusBar = statusBar;
        skyboxController.referenceCube = skyboxReferenceCube;

        // Assigned last because the exporter, importer and reference cube are created after the
        // panel.
        skyboxControlsPanel.exporter = skyboxExporter;
        skyboxControlsPanel.layerImporter = skyboxLayerImporter;
        skyboxControlsPanel.referenceCube = skyboxReferenceCube;

        // === Spherical image mode ===
        var sphericalBuilder = GetOrAddUI<SphereCanvasBuilder>();
        sphericalBuilder.runValidateOnStart = true;
        panoramaFitDialog = GetOrAddUI<PanoramaFitDialog>();
        sphericalPainter = GetOrAddUI<SphericalPainterController>();
        // The fit dialog is created first so it can be handed to the controller here.
        sphericalPainter.fitDialog = panoramaFitDialog;
        sphericalPainter.appManager = appManager;
        sphericalPainter.paintEngine = paintEngine;
        sphericalPainter.layerManager = layerManager;
        sphericalPainter.statusBar = statusBar;
        sphericalPainter.builder = sphericalBuilder;
        sphericalPainter.orbitCamera = orbitCam;
        if (newProjectWindow != null) newProjectWindow.spherical = sphericalPainter;
    }

    /// <summary>
    /// Waits fastObjLoadDelaySeconds, with negatives clamped to zero; at zero there is no yield and
    /// the import starts in the same frame. It stops without logging if modelImporter is null or
    /// the path is empty, and the load itself goes through appManager.
    /// </summary>
    private IEnumerator LoadFastObjAfterDelay(ModelImporter modelImporter)
    {
        var delay = Mathf.Max(0f, fastObjLoadDelaySeconds);
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        if (modelImporter == null)
        {
            yield break;
        }

        // Whitespace is trimmed before quotes, so   "model.obj"   becomes model.obj, while "
        // model.obj" keeps its inner leading space.
        var path = fastObjPath.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            yield break;
        }

        Debug.Log("[TestSceneSetup] Starting fast OBJ import: " + path);
        // Both flags are cleared before the load and are not restored here, so any later import
        // through appManager sees them cleared.
        appManager.autoNormalizeHeight = false;
        appManager.groundModelOnImport = false;
        appManager.LoadModelFromPath(path);
    }

    private IEnumerator LoadLwoAfterDelay(ModelImporter modelImporter)
    {
        // Uses the same delay field as the OBJ coroutine but reads lwoTestPath.
        var delay = Mathf.Max(0f, fastObjLoadDelaySeconds);
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        if (modelImporter == null)
        {
            yield break;
        }

        var path = lwoTestPath.Trim().Trim('"');
        if (string.IsNullOrEmpty(path))
        {
            yield break;
        }

        Debug.Log("[TestSceneSetup] Starting native LWO import: " + path);
        // Unlike the OBJ path, the appManager flags are left as they are, so this load uses
        // whatever height and grounding settings are current.
        appManager.LoadModelFromPath(path);
    }
}
