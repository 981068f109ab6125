using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TriLibCore.SFB;

/// <summary>
/// THE single place that decides what "Open" does with whatever the artist picks.
///
/// ===== WHAT THIS CLASS DOES =====
///
///   * A .mpaint / .mpaintz / .smp pick -> the project is OPENED.
///   * A model / image / brush pick -> the existing import-as-new-project flow.
///   * A mix -> the project opens on its own and the other picks are ignored
///     (the artist is told how many).
///
/// ===== WHAT IT REUSES (nothing was rebuilt) =====
///
///   * the native dialog        --> NativeDialogs.OpenFilePanel (the app's own dialog path)
///   * the start folder         --> FolderRouter.Start / RecentProjectFiles
///   * extension matching       --> ImageFileExtensions, plus the model list the
///                                  Import window already offers
///   * project presentation     --> ProjectManager
/// </summary>
public class OpenFileRouter : MonoBehaviour
{
    [Header("References")]
    public ProjectManager projectManager;
    public NewProjectWindowController newProjectWindow;
    public StatusBarController statusBar;

    /// <summary>What the most recent Open pick resolved to - which PATH was
    /// actually handed on and why. Recorded so QA can tell a fix that ran from a
    /// fix that did not.</summary>
    public string lastPickedPath = "";
    public string lastReason = "";
    public int lastPickedCount;
    public bool lastWasProject;
    public int lastRefusedCount;

    /// <summary>One Open filter per thing JalnoNor can open, and an
    /// "All Openable Files" first so one click sees everything the dialog
    /// offers.</summary>
    public ExtensionFilter[] OpenFilters()
    {
        // The combined "All Openable Files" list is built from the same arrays the per-type
        // filters use, so the two cannot disagree.
        List<string> projects = new List<string>();
        projects.Add("mpaintz");
        projects.Add("mpaint");
        projects.Add("smp");

        string[] models = ModelExtensions();
        for (int i = 0; i < models.Length; i++) projects.Add(models[i]);

        string[] images = ImageFileExtensions.All;
        for (int i = 0; i < images.Length; i++) projects.Add(images[i]);

        projects.Add("abr");

        return new ExtensionFilter[]
        {
            new ExtensionFilter("All Openable Files", projects.ToArray()),
            new ExtensionFilter("JalnoNor Projects", "mpaint", "mpaintz", "smp"),
            new ExtensionFilter("3D Models", models),
            new ExtensionFilter("Images", images),
            new ExtensionFilter("Photoshop Brushes", "abr"),
        };
    }

    /// <summary>
    /// THE test the whole "can this be opened" contract rests on.
    ///
    ///   * A folder is a project ONLY if it carries the .mpaint extension. Any
    ///     other folder is not treated as a project.
    ///
    ///   * A .mpaint / .mpaintz / .smp FILE is a project.
    /// </summary>
    public static bool IsProjectPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;

        // Directories are checked first because a folder has no file contents to inspect; only a
        // folder named with .mpaint qualifies, never .mpaintz or .smp.
        if (Directory.Exists(path))
            return string.Equals(Path.GetExtension(path),
                ".mpaint", StringComparison.OrdinalIgnoreCase);

        string extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension)) return false;

        // Comparison is case-insensitive, so "Scene.MPAINTZ" is a project just like
        // "scene.mpaintz".
        extension = extension.TrimStart('.').ToLowerInvariant();
        return extension == "mpaint" || extension == "mpaintz" || extension == "smp";
    }

    /// <summary>Opens the native dialog with the full set of filters, then hands
    /// the pick on. A cancel is a no-op.</summary>
    public void OpenDialog()
    {
        string startFolder = StartFolder();
        var selection = NativeDialogs.OpenFilePanel("Open",
            startFolder == null ? "" : startFolder, OpenFilters(), true);

        // A cancel leaves the last* fields describing the cancel, not the previous successful
        // pick.
        if (selection == null || selection.Count == 0)
        {
            lastPickedPath = "";
            lastPickedCount = 0;
            lastRefusedCount = 0;
            lastWasProject = false;
            lastReason = "cancelled";
            return; // cancelling keeps the project you already have, not a blank one
        }

        var paths = new List<string>();
        // Null entries and entries with empty names are dropped before routing, so OpenPaths only
        // sees real paths.
        for (int i = 0; i < selection.Count; i++)
            if (selection[i] != null && !string.IsNullOrEmpty(selection[i].Name))
                paths.Add(selection[i].Name);

        OpenPaths(paths);
    }

    /// <summary>Opens a path that was not chosen from the dialog - a recent
    /// project's row on the welcome screen, or a drag-drop. The SAME rules as the
    /// dialog apply.</summary>
    public void OpenPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        var paths = new List<string>();
        paths.Add(path);
        OpenPaths(paths);
    }

    /// <summary>The single decision point.
    ///
    /// A project file anywhere in the selection means PROJECT OPEN. Everything
    /// else goes through the import pipeline. If the selection holds BOTH, the
    /// first project opens on its own and the other files are ignored.</summary>
    public void OpenPaths(List<string> paths)
    {
        // The last* fields are reset on every call, so a null or empty list still leaves a fresh,
        // blank record instead of the previous pick's values.
        lastPickedCount = paths != null ? paths.Count : 0;
        lastRefusedCount = 0;
        lastWasProject = false;
        lastPickedPath = "";
        lastReason = "";

        if (paths == null || paths.Count == 0) return;

        string projectPath = null;
        // Only the first project in selection order is taken; any later project files count among
        // the ignored ones.
        for (int i = 0; i < paths.Count && projectPath == null; i++)
            if (IsProjectPath(paths[i])) projectPath = paths[i];

        if (projectPath != null)
        {
            lastWasProject = true;
            // Everything but the one project counts as refused, including further project files,
            // so three picks with one project give 2.
            lastRefusedCount = paths.Count - 1;
            // The "ignored" message is only shown when the project actually started loading; a
            // missing project reports its own message instead.
            if (OpenProject(projectPath) && paths.Count > 1)
                Report("Opened the project. " + (paths.Count - 1) + " other file(s) were ignored - a project is opened on its own.");
            return;
        }

        // Without the import window nothing non-project can be handled, so the pick is recorded as
        // failed rather than silently dropped.
        if (newProjectWindow == null)
        {
            lastReason = "no NewProjectWindowController wired - nothing to import with";
            Report("Cannot open that file: the importer is not available.");
            Debug.LogWarning("[OpenFileRouter] " + lastReason);
            return;
        }

        // Only the first path is recorded here even though the whole list is handed to the
        // importer.
        lastPickedPath = paths[0];
        lastReason = "routed to NewProjectWindowController.ImportPaths(startFresh)";
        // startFresh = a brand new project rather than baking into the one you have open.
        newProjectWindow.ImportPaths(paths, true);
    }

    /// <summary>The model extensions the Import window already offers - the one
    /// source for what counts as a 3D model, so Open cannot drift away from
    /// Import. Falls back to the standard list if the window is not wired.</summary>
    string[] ModelExtensions()
    {
        // An empty array from the window counts as unwired, so the dialog never offers a model
        // filter with no extensions.
        if (newProjectWindow != null && newProjectWindow.modelExtensions != null
            && newProjectWindow.modelExtensions.Length > 0)
            return newProjectWindow.modelExtensions;

        return new string[] { "fbx", "obj", "gltf", "glb", "dae", "stl", "ply", "usd" };
    }

    bool OpenProject(string path)
    {
        if (projectManager == null)
        {
            lastReason = "no ProjectManager wired";
            Debug.LogWarning("[OpenFileRouter] " + lastReason);
            return false;
        }
        // Existence is checked before loading so a stale recent-project row gives a readable
        // message rather than a load failure.
        if (!ProjectLocation.Exists(path))
        {
            lastReason = "project not found on disk";
            Report("'" + ProjectLocation.DisplayName(path) + "' was not found. It may have been moved or deleted.");
            return false;
        }

        lastPickedPath = path;
        lastReason = "loaded as project";
        Report("Opening '" + ProjectLocation.DisplayName(path) + "'...");
        projectManager.LoadProjectFromFile(path);
        return true;
    }

    /// <summary>Starts in the folder of the most recent project that is still
    /// present - the project the artist was last working in. Falls back to the
    /// folder router's model-import start folder.</summary>
    string StartFolder()
    {
        // A recent project whose folder is gone is skipped here, so the dialog never starts in a
        // missing directory.
        string recent = RecentProjectFiles.MostRecentExistingFolder();
        if (!string.IsNullOrEmpty(recent)) return recent;

        return FolderRouter.Start(FolderPurpose.ImportModel);
    }

    void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        else Debug.Log("[OpenFileRouter] " + message);
    }
}
