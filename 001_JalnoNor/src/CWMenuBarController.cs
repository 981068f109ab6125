/*
 * Builds the menu tree fresh on each call and returns it rather than storing it, so enabled states
 * come from FileCommands queries and the clipboard at build time. Entries for unwired fields come
 * back as null and Group skips them; groups left empty are then dropped. Open Recent and its
 * Meshes child are dynamic nodes whose keys BuildDynamicSubmenu turns into entries when opened.
 * Every command node carries a token string that RunToken turns back into a call, either by prefix
 * (which also carries an argument) or by exact match.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The application menu (File, Edit, Tools, View, Help) built from the commands that
/// <see cref="FileCommands"/> and the panels offer. Field-per-command: each inspector field is the
/// binding for its entries, and entries whose target is not wired are left out. Open Recent is
/// built from the recent lists each time it opens; <see cref="RunToken"/> runs an entry.
/// </summary>
public class CWMenuBarController : MonoBehaviour
{
    /// <summary>
    /// Dynamic-submenu keys: the value given to CWMenuNode.Dynamic must equal the one
    /// BuildDynamicSubmenu compares against, or the submenu logs a warning and opens empty.
    /// </summary>
    private const string RecentKey = "recent";
    private const string RecentMeshesKey = "recent.meshes";
    /// <summary>
    /// Prefixed tokens carry their argument after the prefix: "file.starter.box" reaches RunToken,
    /// loses the prefix by length, and calls Starter("box").
    /// </summary>
    private const string OpenPathPrefix = "file.openpath:";
    private const string StarterPrefix = "file.starter.";

    /// <summary>
    /// Column 0 is the id appended to StarterPrefix and passed to FileCommands.Starter; column 1 is
    /// the label. Row order is the submenu order.
    /// </summary>
    private static readonly string[,] Starters =
    {
        { "square", "Square" }, { "box", "Box" }, { "sphere", "Sphere" }, { "ninesquare", "Nine Square" },
        { "polytoria", "Polytoria Avatar" }, { "roblox", "Roblox Avatar" }, { "robloxr15", "Roblox R15 Avatar" },
        { "dynamichead", "Dynamic Head" }, { "grass", "Grass" }, { "skybox", "Skybox" },
        { "spherical", "Spherical Painter" }, { "photomesh", "Photo Mesh" },
    };

    [Header("Commands")]
    [Tooltip("Every File-menu action: New, starters, Open, Open Recent, Save, Import, Export, Close, Exit.")]
    public FileCommands fileCommands;
    [Tooltip("Undo / Redo in the order the scene shortcuts use.")]
    public KeyboardShortcuts shortcuts;
    [Tooltip("Paste Image: the clipboard image as a floating reference.")]
    public PasteImageController pasteImage;
    [Tooltip("Copy Painted Result: the first canvas's composite to the clipboard.")]
    public CopyImageController copyImage;
    [Tooltip("Screenshot to file and to clipboard.")]
    public ScreenshotCapture screenshot;

    [Header("Windows")]
    [Tooltip("File > File Info.")]
    public FileInfoWindowController fileInfo;
    [Tooltip("Tools > Features search.")]
    public FeatureSearchWindow featureSearch;
    [Tooltip("Tools > Mesh Tools.")]
    public MeshToolsWindowController meshTools;
    [Tooltip("Tools > Mesh Diagnosis.")]
    public MeshDiagnosisWindowController meshDiagnosis;
    [Tooltip("Tools > Canvas Resolution.")]
    public CanvasResolutionWindow canvasResolution;
    [Tooltip("View > Console.")]
    public ConsoleWindowController console;
    [Tooltip("Help > Tour.")]
    public TutorialController tutorial;
    [Tooltip("Help > Shortcuts legend.")]
    public HelpLegendController helpLegend;

    private void Start()
    {
        // Only builds and logs the tree; the menus themselves are built again by whoever displays
        // them.
        RefreshMenus();
    }

    /// <summary>Rebuilds the menus from the current state (availability, recent lists); the in-window menu also rebuilds on every open.</summary>
    public void RefreshMenus()
    {
        List<CWMenuNode> menus = BuildDefaultMenus();
        Debug.Log("[CWMenuBar] Menus refreshed: " + menus.Count + " groups, " + CountCommands(menus) + " commands.");
    }

    /// <summary>The top-level groups, built fresh so enabled states reflect the current state.</summary>
    public List<CWMenuNode> BuildDefaultMenus()
    {
        List<CWMenuNode> groups = new List<CWMenuNode>
        {
            BuildFileMenu(),
            BuildEditMenu(),
            Group("Tools",
                featureSearch != null ? CWMenuNode.Command("Features...", "tools.features", "Ctrl+K") : null,
                meshTools != null ? CWMenuNode.Command("Mesh Tools", "tools.meshtools") : null,
                meshDiagnosis != null ? CWMenuNode.Command("Mesh Diagnosis", "tools.meshdiagnosis") : null,
                canvasResolution != null ? CWMenuNode.Command("Canvas Resolution", "tools.canvasresolution") : null,
                screenshot != null ? CWMenuNode.Separator() : null,
                screenshot != null ? CWMenuNode.Command("Screenshot to File", "tools.screenshot.file") : null,
                screenshot != null ? CWMenuNode.Command("Screenshot to Clipboard", "tools.screenshot.clipboard") : null),
            Group("View",
                console != null ? CWMenuNode.Command("Console", "view.console") : null),
            Group("Help",
                tutorial != null ? CWMenuNode.Command("Tour", "help.tour") : null,
                helpLegend != null ? CWMenuNode.Command("Shortcuts", "help.legend") : null),
        };
        // Drops groups whose entries were all null, e.g. View when console is unwired, or File
        // when fileCommands is unwired.
        groups.RemoveAll(g => g.items.Count == 0);
        return groups;
    }

    private CWMenuNode BuildFileMenu()
    {
        FileCommands f = fileCommands;
        // An empty File group is returned here so the RemoveAll in BuildDefaultMenus drops it.
        if (f == null) return Group("File");
        CWMenuNode[] starters = new CWMenuNode[Starters.GetLength(0)];
        for (int i = 0; i < starters.Length; i++)
            starters[i] = CWMenuNode.Command(Starters[i, 1], StarterPrefix + Starters[i, 0]);
        // Each capability is asked once per build; the disabled flag is its negation, so a stale
        // menu keeps the state from when it was built.
        bool textures = f.CanExportTextures();
        bool mesh = f.CanExportMesh();
        bool scaled = f.ScaleReady();
        // Shown as the hint of both measured exports, in place of a key shortcut.
        string scaleHint = f.MeshScaleStatus();
        return Group("File",
            CWMenuNode.Command("New Project...", "file.new", "Ctrl+N"),
            CWMenuNode.Submenu("New From Starter", starters),
            CWMenuNode.Separator(),
            CWMenuNode.Command("Open...", "file.open", "Ctrl+O"),
            CWMenuNode.Dynamic("Open Recent", RecentKey),
            CWMenuNode.Separator(),
            CWMenuNode.Command("Save Project", "file.save", "Ctrl+S", !f.CanSave()),
            CWMenuNode.Command("Save Project As...", "file.saveas", "Ctrl+Shift+S"),
            CWMenuNode.Separator(),
            CWMenuNode.Command("Import Reference Image...", "file.import.refimage", "Ctrl+R"),
            CWMenuNode.Command("Import Reference Mesh...", "file.import.refmesh"),
            CWMenuNode.Submenu("Export",
                CWMenuNode.Command("Export Textures", "file.export.textures", "Ctrl+E", !textures),
                CWMenuNode.Command("Export Textures As...", "file.export.texturesas", null, !textures),
                CWMenuNode.Separator(),
                CWMenuNode.Command("Export Mesh (FBX)", "file.export.fbx", null, !mesh),
                CWMenuNode.Command("Export Mesh (glTF 2.0)", "file.export.glb", null, !mesh),
                CWMenuNode.Separator(),
                CWMenuNode.Command("Export Measured glTF", "file.export.glbscaled", scaleHint, !scaled),
                CWMenuNode.Command("Export Measured STL", "file.export.stlscaled", scaleHint, !scaled)),
            fileInfo != null ? CWMenuNode.Command("File Info", "file.info") : null,
            CWMenuNode.Separator(),
            CWMenuNode.Command("Close", "file.close", "Close all loaded meshes."),
            CWMenuNode.Command("Exit", "file.quit"));
    }

    private CWMenuNode BuildEditMenu()
    {
        // Native entries carry a selector and no token, so RunToken never receives them and
        // CountCommands does not count them. Paste Image is disabled when the clipboard held no
        // image at build time.
        return Group("Edit",
            shortcuts != null ? CWMenuNode.Command("Undo", "edit.undo", "Ctrl+Z") : null,
            shortcuts != null ? CWMenuNode.Command("Redo", "edit.redo", "Ctrl+Shift+Z / Ctrl+Y") : null,
            CWMenuNode.Separator(),
            CWMenuNode.Native("Cut", "cut:", "Ctrl+X"),
            CWMenuNode.Native("Copy", "copy:", "Ctrl+C"),
            CWMenuNode.Native("Paste", "paste:", "Ctrl+V"),
            CWMenuNode.Native("Select All", "selectAll:", "Ctrl+A"),
            CWMenuNode.Separator(),
            copyImage != null ? CWMenuNode.Command("Copy Painted Result", "edit.copyresult") : null,
            pasteImage != null ? CWMenuNode.Command("Paste Image as Reference", "edit.pasteimage", "Ctrl+V",
                !CWClipboardBridge.HasImage()) : null);
    }

    /// <summary>Items of a submenu that is built each time it opens (Open Recent).</summary>
    public List<CWMenuNode> BuildDynamicSubmenu(string key)
    {
        List<CWMenuNode> items = new List<CWMenuNode>();
        // With no fileCommands there is nothing to list, so every dynamic submenu opens empty.
        if (fileCommands == null) return items;
        if (key == RecentKey)
        {
            // Recent projects come first, then a nested dynamic Meshes submenu whose key is
            // resolved only when that child opens.
            AddRecent(items, fileCommands.RecentProjects(), "No recent projects");
            items.Add(CWMenuNode.Separator());
            items.Add(CWMenuNode.Dynamic("Meshes", RecentMeshesKey));
        }
        else if (key == RecentMeshesKey)
        {
            AddRecent(items, fileCommands.RecentObjects(), "No recent meshes");
        }
        else
        {
            Debug.LogWarning("[CWMenuBar] Unknown dynamic submenu '" + key + "'.");
        }
        return items;
    }

    private static void AddRecent(List<CWMenuNode> items, List<string> paths, string emptyLabel)
    {
        // A single disabled placeholder stands in for an empty or null list, so the submenu never
        // opens with no rows.
        if (paths == null || paths.Count == 0)
        {
            items.Add(CWMenuNode.Command(emptyLabel, "file.recent.none", null, true));
            return;
        }
        foreach (string path in paths)
        {
            // Empty entries are skipped silently rather than shown as blank rows.
            if (string.IsNullOrEmpty(path)) continue;
            // For "/work/hat" the label is "hat", the token "file.openpath:/work/hat" and the hint
            // the full path; the entry is disabled when neither a file nor a folder exists there.
            items.Add(CWMenuNode.Command(Path.GetFileName(path), OpenPathPrefix + path, path, !File.Exists(path) && !Directory.Exists(path)));
        }
    }

    /// <summary>Runs the command behind a menu token.</summary>
    public void RunToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        FileCommands f = fileCommands;
        // Prefixed tokens are tested before the switch because they can't match a case exactly.
        // With fileCommands unwired they fall through to the switch, match nothing, and are logged
        // as unknown.
        if (f != null && token.StartsWith(OpenPathPrefix))
        {
            f.OpenPath(token.Substring(OpenPathPrefix.Length));
            return;
        }
        if (f != null && token.StartsWith(StarterPrefix))
        {
            f.Starter(token.Substring(StarterPrefix.Length));
            return;
        }
        // Each case calls its target only when that field is wired and returns either way, so a
        // token for an unwired target does nothing and logs nothing.
        switch (token)
        {
            case "file.new": if (f != null) f.New(); return;
            case "file.open": if (f != null) f.Open(); return;
            case "file.save": if (f != null) f.Save(); return;
            case "file.saveas": if (f != null) f.SaveAs(); return;
            case "file.import.refimage": if (f != null) f.ImportReferenceImage(); return;
            case "file.import.refmesh": if (f != null) f.ImportReferenceMesh(); return;
            case "file.export.textures": if (f != null) f.ExportTextures(); return;
            case "file.export.texturesas": if (f != null) f.ExportTexturesAs(); return;
            case "file.export.fbx": if (f != null) f.ExportMeshFbx(); return;
            case "file.export.glb": if (f != null) f.ExportMeshGlb(); return;
            case "file.export.glbscaled": if (f != null) f.ExportMeshGlbScaled(); return;
            case "file.export.stlscaled": if (f != null) f.ExportMeshStlScaled(); return;
            case "file.info": if (fileInfo != null) fileInfo.Toggle(); return;
            case "file.close": if (f != null) f.CloseAll(); return;
            case "file.quit": if (f != null) f.Quit(); return;
            case "edit.undo": if (shortcuts != null) shortcuts.Undo(); return;
            case "edit.redo": if (shortcuts != null) shortcuts.Redo(); return;
            case "edit.copyresult": if (copyImage != null) copyImage.CopyResultToClipboard(); return;
            case "edit.pasteimage": if (pasteImage != null) pasteImage.TryPasteImage(); return;
            case "tools.features": if (featureSearch != null) featureSearch.Toggle(); return;
            case "tools.meshtools": if (meshTools != null) meshTools.Toggle(); return;
            case "tools.meshdiagnosis": if (meshDiagnosis != null) meshDiagnosis.Toggle(); return;
            case "tools.canvasresolution": if (canvasResolution != null) canvasResolution.Toggle(); return;
            case "tools.screenshot.file": if (screenshot != null) screenshot.CaptureToFile(); return;
            case "tools.screenshot.clipboard": if (screenshot != null) screenshot.CaptureToClipboard(); return;
            case "view.console": if (console != null) console.Toggle(); return;
            case "help.tour": if (tutorial != null) tutorial.Toggle(); return;
            case "help.legend": if (helpLegend != null) helpLegend.Toggle(); return;
        }
        // Reached only by tokens no case and no prefix matched.
        Debug.LogWarning("[CWMenuBar] No command for menu token '" + token + "'.");
    }

    /// <summary>
    /// Null items are how unwired commands vanish: callers pass null in place of an entry and it is
    /// skipped here.
    /// </summary>
    private static CWMenuNode Group(string label, params CWMenuNode[] items)
    {
        CWMenuNode group = CWMenuNode.Submenu(label);
        foreach (CWMenuNode item in items)
            if (item != null) group.items.Add(item);
        return group;
    }

    /// <summary>
    /// Counts nodes with a token, recursing into static submenus. Separators, native entries and
    /// dynamic nodes have no token, and dynamic contents are never built here, so recent entries
    /// are not counted; disabled commands are.
    /// </summary>
    private static int CountCommands(List<CWMenuNode> nodes)
    {
        int count = 0;
        foreach (CWMenuNode n in nodes)
        {
            if (!string.IsNullOrEmpty(n.token)) count++;
            if (n.items != null) count += CountCommands(n.items);
        }
        return count;
    }
}
