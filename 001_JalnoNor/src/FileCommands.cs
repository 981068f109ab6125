using System.Collections.Generic;
using JalnoNor.Gltf;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// The single place every File-menu action lives. Field-per-command: the menu bar's
/// inspector fields are the binding.
///
/// Each action defers to the UI window that already implements it — there is no
/// second copy of the logic here, only the wiring. Anything whose target is missing
/// records which one in <see cref="lastReason"/>.
/// </summary>
public class FileCommands : MonoBehaviour
{
    [Tooltip("New Project popup (MainMenu.windowChoiceWidget). This window owns the 12 starter meshes; their field inspector bindings do not survive conversion, so New routes here instead.")]
    public NewProjectWindowController newProjectWindow;

    [Tooltip("Open Commands: the Editor-less open dispatcher MainMenu's ImportResource conversion landed on (open-file-router).")]
    public OpenFileRouter openRouter;

    [Tooltip("Mecha project window; also the Open Commands fallback when no router is wired.")]
    public ProjectsPanelController projectsPanel;

    [Tooltip("ProjectManager. Supplies the current .mechaproj path for the title bar.")]
    public ProjectManager projectManager;

    [Tooltip("The Save Project button; its CanSave() is the Save item's whole availability condition.")]
    public ProjectSaveButton saveButton;

    [Tooltip("ReferenceImageController; also exposes AddReferenceImage(), MainMenu's former ImageHandler.Dialog pick-then-ImportReferenceImage chain.")]
    public ReferenceImageController referenceImages;

    [Tooltip("ReferenceMeshLoader; owns GLB/GLTF/FBX/OBJ reference import and its empty-state reveal.")]
    public ReferenceMeshLoader referenceMesh;

    [Tooltip("Mecha texture export. Single export uses the remembered path; Export As opens the multi-format picker.")]
    public ExportWindowController exportWindow;

    [Tooltip("FBX export panel: Checkered + Export gating (AssetExportHandler.Inspect / PbrCheckeredTrains.UpdateTrains).")]
    public FbxExportPanel fbxExport;

    [Tooltip("Native glTF/GLB exporter bound to the active RFX3 mesh.")]
    public GlbExportRunner glbExport;

    [Tooltip("Real-scale exporter — the same measured object at true metres. The copied scaled glTF/STL export menu entries, which had no targets in the game build, bind here.")]
    public AlsavanScaledExporter scaledExport;

    [Tooltip("MeshPanelController. Close's 'Close all loaded meshes' path - the same ClearFromMenu the old DynamicMenuContext used.")]
    public MeshPanelController meshPanel;

    [Tooltip("AppManager.Exit; Quit's only route, same as WindowManagementCommands.")]
    public AppManager appManager;

    [Tooltip("QuitCommand. Its PreQuitModules() / InputFieldIsFocused() / DisplayConfirmation() are what MenuCommands.ExitApp runs, and what AppManager.OnApplicationQuit returns on. When null, Quit stands down rather than calling the unguarded AppManager.Exit.")]
    public QuitCommand quitCommand;

    [Tooltip("CWMenuBarController. Open Recent is a native submenu the bar rebuilds from its inspector lists, so the controller is refreshed after any open that may have changed them.")]
    public CWMenuBarController menuBar;

    /// <summary>Why the last command could not run.</summary>
    public string lastReason = "";

    /// <summary>
    /// File > New. Opens the New Project window; without one, clears the loaded meshes.
    /// </summary>
    public void New()
    {
        // The New Project window takes precedence; clearing meshes is only the fallback when it is
        // not wired, so New never does both.
        if (newProjectWindow != null)
        {
            newProjectWindow.SetOpen(true);
            return;
        }
        if (meshPanel != null)
        {
            meshPanel.ClearFromMenu();
            return;
        }
        lastReason = "New: no New Project window and no mesh panel wired";
    }

    /// <summary>
    /// The twelve starter meshes, dispatched by name to the New Project window.
    /// </summary>
    public void Starter(string name)
    {
        if (newProjectWindow == null)
        {
            lastReason = $"Starter '{name}': no New Project window wired";
            return;
        }
        // Names are matched exactly and case-sensitively; any other string, including null or
        // empty, lands in default and only records a reason.
        switch (name)
        {
            case "square":       newProjectWindow.OnSquare();     break;
            case "box":          newProjectWindow.OnBox();        break;
            case "sphere":       newProjectWindow.OnSphere();     break;
            case "ninesquare":   newProjectWindow.OnNineSquare(); break;
            case "polytoria":    newProjectWindow.OnPolytoria();  break;
            case "roblox":       newProjectWindow.OnRoblox();     break;
            case "robloxr15":    newProjectWindow.OnRobloxR15();  break;
            case "dynamichead":  newProjectWindow.OnDynamicHead();break;
            case "grass":        newProjectWindow.OnGrass();      break;
            case "skybox":       newProjectWindow.OnSkybox();     break;
            case "spherical":    newProjectWindow.OnSpherical();  break;
            case "photomesh":    newProjectWindow.OnPhotoMesh();  break;
            default:
                lastReason = $"Unknown starter '{name}'";
                Debug.LogWarning($"[FileCommands] {lastReason}");
                break;
        }
    }

    /// <summary>
    /// File > Open. Uses the open-file router's dialog; the projects panel's dialog
    /// is the fallback when no router is wired.
    /// </summary>
    public void Open()
    {
        // Only the router path refreshes the menu bar afterwards; the projects-panel fallback
        // returns without a refresh.
        if (openRouter != null) { openRouter.OpenDialog(); RefreshNativeMenu(); return; }
        if (projectsPanel != null) { projectsPanel.OpenFromDialog(); return; }
        lastReason = "Open: no router and no projects panel wired";
    }

    /// <summary>
    /// Open Recent > a file. Opens it through the router without showing a dialog.
    /// </summary>
    public void OpenPath(string path)
    {
        // There is no projects-panel fallback here, because the panel is only shown offering a
        // dialog, not an open-by-path call.
        if (openRouter == null) { lastReason = "OpenPath: no router wired"; return; }
        openRouter.OpenPath(path);
        RefreshNativeMenu();
    }

    /// <summary>
    /// Rebuilds the menu bar after anything that may have changed its recent lists.
    /// </summary>
    private void RefreshNativeMenu()
    {
        // A missing menu bar is not a failure; the open or save has already run, so lastReason is
        // left untouched.
        if (menuBar != null) menuBar.RefreshMenus();
    }

    /// <summary>Open Recent > recent project list.</summary>
    public List<string> RecentProjects() => RecentProjectFiles.List();

    /// <summary>Open Recent > Meshes > recent mesh list.</summary>
    public List<string> RecentObjects() => RecentMeshFiles.List();

    /// <summary>
    /// File > Import Reference Image. Routes to ReferenceImageController.AddReferenceImage,
    /// which picks and imports the image.
    /// </summary>
    public void ImportReferenceImage()
    {
        if (referenceImages != null) referenceImages.AddReferenceImage();
        else lastReason = "Import Reference Image: no reference image controller wired";
    }

    public void ImportReferenceMesh()
    {
        if (referenceMesh != null) referenceMesh.OpenFileDialog();
        else lastReason = "Import Reference Mesh: no reference mesh loader wired";
    }

    /// <summary>
    /// Whether Save Project is available: the Save Project button's own condition.
    /// </summary>
    public bool CanSave()
    {
        // With no save button wired, Save reports unavailable even though Save() itself only needs
        // the projects panel.
        return saveButton != null && saveButton.CanSave();
    }

    /// <summary>
    /// True only when a project path is recorded; an empty string counts the same as no path.
    /// </summary>
    public bool HasProjectFile()
    {
        return projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath);
    }

    /// <summary>
    /// Save Project. Routes to ProjectsPanelController.SaveCurrentOrOpen.
    /// </summary>
    public void Save()
    {
        // Save and Save As refresh the menu bar after they run, since saving can add to the recent
        // lists the bar rebuilds from.
        if (projectsPanel == null) { lastReason = "Save: no projects panel wired"; return; }
        projectsPanel.SaveCurrentOrOpen();
        RefreshNativeMenu();
    }

    /// <summary>File > Save As. Routes to ProjectsPanelController.SaveAs.</summary>
    public void SaveAs()
    {
        if (projectsPanel == null) { lastReason = "Save As: no projects panel wired"; return; }
        projectsPanel.SaveAs();
        RefreshNativeMenu();
    }

    /// <summary>File > Export > Export Textures — export with the remembered path. Routes to ExportWindowController.Export().</summary>
    public void ExportTextures()
    {
        if (exportWindow != null) exportWindow.Export();
        else lastReason = "Export Textures: no export window wired";
    }

    /// <summary>File > Export > Export Textures As. Routes to ExportWindowController.ExportAs().</summary>
    public void ExportTexturesAs()
    {
        if (exportWindow != null) exportWindow.ExportAs();
        else lastReason = "Export Textures As: no export window wired";
    }

    public bool CanExportTextures()
    {
        // This only checks that the export window is wired; whether there is anything to export is
        // left to the window.
        return exportWindow != null;
    }

    public bool CanExportMesh()
    {
        // Mesh export also needs a loaded model, unlike texture export, which only needs its
        // window.
        return fbxExport != null && fbxExport.HasModel();
    }

    /// <summary>Whether the measured exporter has a real-world scale to export at.</summary>
    public bool ScaleReady()
    {
        return scaledExport != null && scaledExport.ScaleReady();
    }

    /// <summary>Status text for the measured export entries.</summary>
    public string MeshScaleStatus()
    {
        // The three branches give text for every case, so callers can show the result without a
        // null check.
        if (scaledExport == null) { return "Measured export is not available."; }
        if (scaledExport.ScaleReady()) { return scaledExport.SizeText(); }
        return "Not measured yet - use the Alsavan Adeptus tool to set a real-world size.";
    }

    /// <summary>File > Export > Export Mesh (FBX). Routes to FbxExportPanel.OnExportClicked.</summary>
    public void ExportMeshFbx()
    {
        if (fbxExport != null) fbxExport.OnExportClicked();
        else lastReason = "Export Mesh (FBX): no FBX export panel wired";
    }

    /// <summary>File > Export > Export Mesh (glTF 2.0). Routes to GlbExportRunner.Run.</summary>
    public void ExportMeshGlb()
    {
        if (glbExport != null) glbExport.Run();
        else lastReason = "Export Mesh (glTF): no GLB export runner wired";
    }

    /// <summary>File > Export > Export Mesh (measured glTF). Routes to AlsavanScaledExporter.ExportGlb.</summary>
    public void ExportMeshGlbScaled()
    {
        if (scaledExport != null) scaledExport.ExportGlb();
        else lastReason = "Export Mesh (measured glTF): no scaled exporter wired";
    }

    /// <summary>File > Export > Export Mesh (measured STL). Routes to AlsavanScaledExporter.ExportStl.</summary>
    public void ExportMeshStlScaled()
    {
        if (scaledExport != null) scaledExport.ExportStl();
        else lastReason = "Export Mesh (measured STL): no scaled exporter wired";
    }

    /// <summary>
    /// File > Close. Clears all loaded meshes through the mesh panel; without one it
    /// refuses rather than wiping anything.
    /// </summary>
    public void CloseAll()
    {
        // Close refuses rather than falling back, unlike New, because without the panel nothing
        // else here can clear meshes.
        if (meshPanel != null) meshPanel.ClearFromMenu();
        else
        {
            lastReason = "Close: no mesh panel wired - refusing to wipe without asking";
            Debug.LogWarning($"[FileCommands] {lastReason}");
        }
    }

    /// <summary>
    /// File > Exit. Goes through QuitCommand, which guards against unsaved changes;
    /// without one it refuses to quit.
    /// </summary>
    public void Quit()
    {
        // AppManager is never called directly here; with no QuitCommand the app stays open and the
        // reason is logged.
        if (quitCommand != null) quitCommand.Quit();
        else
        {
            lastReason = "Quit: no quit command wired - refusing to quit unguarded";
            Debug.LogWarning($"[FileCommands] {lastReason}");
        }
    }
}
