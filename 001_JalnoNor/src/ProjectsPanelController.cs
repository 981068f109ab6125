/*
 * Builds and runs a floating, draggable Projects window in UI Toolkit, with a save section handled
 * by ProjectsPanelCurrentSection, a scrollable list of recent project files and old-format in-app
 * projects, an info area, and Open and Delete buttons. Initialize wires the toolbar button and
 * subscribes to ProjectManager results. Open then creates every element from scratch, and Close
 * drops all references to them, so the UI fields are null while the window is closed and every
 * handler checks for that. The selection is held in selectedKey together with selectedIsLegacy,
 * which decides whether ProjectManager is called with a file path or with a stored project name.
 * Results from saves and loads come back through OnResult, which writes the status line and
 * rebuilds the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

/// <summary>
/// The Projects window. Saving and opening project FILES is the main path; the
/// stored in-app project list is kept only to show (and let you delete) projects
/// saved by older builds.
/// </summary>
public class ProjectsPanelController : MonoBehaviour
{
    public ProjectManager projectManager;
    public AppManager appManager;

    private UIDocument uiDocument;
    /// <summary>
    /// Element carrying the "app" class, or the document root if there is none; the delete
    /// confirmation overlay is attached here.
    /// </summary>
    private VisualElement appRoot;
    /// <summary>
    /// Element named "viewport-overlay", falling back to appRoot. The window is added here, and its
    /// size sets the window's starting position.
    /// </summary>
    private VisualElement floatHost;
    private Button projectsBtn;

    private VisualElement panel;
    private VisualElement header;
    private bool dragging;
    /// <summary>
    /// -1 means no pointer is dragging; only the pointer that started the drag can move or release
    /// it.
    /// </summary>
    private int dragPointerId = -1;

    private VisualElement listContainer;
    private ProjectsPanelCurrentSection currentSection;
    private Label statusLabel;
    /// <summary>
    /// For recent entries this holds a file path, and for old-format entries a stored project name;
    /// null or empty means nothing is selected.
    /// </summary>
    private string selectedKey;
    private bool selectedIsLegacy;

    private Label infoMeshes;
    private Label infoSource;
    private Label infoTime;
    private Button deleteBtn;
    private Button openBtn;

    /// <summary>
    /// DefaultSaveName tries these names in array order and returns the first one not already in
    /// use.
    /// </summary>
    public static readonly string[] DefaultNames =
    {
        "Amazing Project", "Incredible Project", "Fantastic Project", "Spectacular Project",
        "Marvelous Project", "Wonderful Project", "Brilliant Project", "Stellar Project",
        "Magnificent Project", "Sensational Project"
    };

    private static readonly Color ListText = new Color(0.902f, 0.914f, 0.937f, 1f);
    private static readonly Color MissingText = new Color(0.541f, 0.569f, 0.627f, 1f);
    /// <summary>
    /// The low alpha (0.16) tints the selected row instead of covering its text.
    /// </summary>
    private static readonly Color RowSelected = new Color(46f / 255f, 230f / 255f, 201f / 255f, 0.16f);
    private static readonly Color RowClear = new Color(0f, 0f, 0f, 0f);
    private static readonly Color GreenBorder = new Color(0.36f, 0.8f, 0.45f, 1f);
    private static readonly Color InfoText = new Color(0.541f, 0.569f, 0.627f, 1f);

    /// <summary>
    /// Fills the same references the public fields expose, then looks up the host elements in the
    /// given document.
    /// </summary>
    public void Initialize(UIDocument doc, ProjectManager manager, AppManager app)
    {
        uiDocument = doc; projectManager = manager; appManager = app;
        var root = doc.rootVisualElement;
        // The query matches by class name only (the name argument is null), so it returns the
        // first element carrying the "app" class.
        appRoot = root.Q(null, "app") ?? root;
        floatHost = root.Q("viewport-overlay") ?? appRoot;
        projectsBtn = root.Q<Button>("projects-btn");
        if (projectsBtn != null) projectsBtn.clicked += Toggle;
        // The manager reports save and load outcomes through this event; OnManagerResult shows the
        // message and refreshes the list.
        if (projectManager != null) projectManager.OnResult += OnManagerResult;
    }

    void OnDestroy()
    {
        // Unsubscribes so the manager stops calling into this component once it is destroyed.
        if (projectManager != null) projectManager.OnResult -= OnManagerResult;
    }

    public void Toggle()
    {
        // A non-null panel is the only marker that the window is open.
        if (panel != null) Close(); else Open();
    }

    /// <summary>Ctrl+S. Saves into the current project's location, or prompts for a
    /// location if this project has never been saved to a file.</summary>
    public void SaveCurrentOrOpen()
    {
        if (projectManager == null) return;
        // A true result means the project was written to its existing location; otherwise the user
        // is prompted through SaveAs.
        if (projectManager.SaveCurrentProject()) return;
        SaveAs();
    }

    /// <summary>Shift+Ctrl+S / "Save as ..." - always asks where to save.
    /// Native OS save dialog via TriLibCore.SFB so the user can type the exact
    /// name + pick the folder. Cancel exits without saving.
    /// </summary>
    public void SaveAs()
    {
        if (projectManager == null) return;
        // The start folder comes from the current project's file path; the dialog gets an empty
        // string when no folder is found.
        string dir = ProjectDialogFolder.SaveStart(projectManager.currentProjectFilePath);
        var item = NativeDialogs.SaveFilePanel(
            "Save Project",
            dir == null ? "" : dir,
            DefaultSaveName(),
            SaveFilters());
        // A null result or an empty name is treated as the user cancelling the dialog.
        if (item == null || string.IsNullOrEmpty(item.Name))
        {
            SetStatus("Save cancelled.");
            return;
        }
        projectManager.SaveProjectToFile(item.Name);
        // When the window is closed, currentSection and listContainer are null, so this refresh
        // does nothing.
        RefreshAll();
    }

    public void OpenFromDialog()
    {
        if (projectManager == null) return;
        // The dialog starts in the folder of the most recent project file that still exists.
        string dir = RecentProjectFiles.MostRecentExistingFolder();
        var items = NativeDialogs.OpenFilePanel(
            "Open Project", dir, ProjectFilters(), false);
        // Multiselect is off, so only the first returned item is used.
        if (items == null || items.Count == 0 || string.IsNullOrEmpty(items[0].Name)) return;
        OpenFile(items[0].Name);
    }

    /// <summary>Native "Save Current Project" filters: packed file first so it is the selected type by default.</summary>
    TriLibCore.SFB.ExtensionFilter[] SaveFilters()
    {
        return new[]
        {
            new TriLibCore.SFB.ExtensionFilter("JalnoNor Project File (*.mpaintz)", "mpaintz"),
            new TriLibCore.SFB.ExtensionFilter("JalnoNor Project Folder (*.mpaint)", "mpaint")
        };
    }

    TriLibCore.SFB.ExtensionFilter[] ProjectFilters()
    {
        return new[]
        {
            new TriLibCore.SFB.ExtensionFilter("JalnoNor Projects", "mpaint", "mpaintz", "smp")
        };
    }

    /// <summary>
    /// Default Save As name. Reuses the current project's name when there is one;
    /// otherwise picks the first DefaultNames entry that is not already taken by a
    /// recent or stored project, so the first time gives "Amazing Project" and the
    /// second time "Incredible Project", etc.
    /// </summary>
    string DefaultSaveName()
    {
        if (projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectName))
            return projectManager.currentProjectName;
        // Matching ignores case, so a recent file whose display name is "amazing project" still
        // blocks "Amazing Project".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in RecentProjectFiles.List()) taken.Add(ProjectLocation.DisplayName(p));
        if (projectManager != null)
            foreach (string n in projectManager.ListProjects()) taken.Add(n);
        for (int i = 0; i < DefaultNames.Length; i++)
            if (!taken.Contains(DefaultNames[i])) return DefaultNames[i];
        // Example: all ten names are in use and taken holds 12 distinct names, so the result is
        // "Project 13".
        return "Project " + (taken.Count + 1);   // wraps past the list with a numbered fallback
    }

    public void Open()
    {
        // Without a host there is nowhere to place the window, so nothing is built.
        if (floatHost == null) return;
        // Removes any window that is already open, so only one exists at a time.
        Close();

        panel = new VisualElement();
        panel.AddToClassList("modal-box");
        panel.style.position = Position.Absolute;
        panel.style.minWidth = 380f;
        // resolvedStyle is NaN until layout has run, so 900x600 is assumed in that case.
        float panelW = floatHost.resolvedStyle.width;
        float panelH = floatHost.resolvedStyle.height;
        if (float.IsNaN(panelW) || panelW <= 0f) panelW = 900f;
        if (float.IsNaN(panelH) || panelH <= 0f) panelH = 600f;
        // Centres a window about 400 wide. Example: a host 900 wide gives left 250, and a host 600
        // high gives top 84. The 12 minimum keeps a margin on small hosts.
        panel.style.left = Mathf.Max(12f, (panelW - 400f) * 0.5f);
        panel.style.top = Mathf.Max(12f, panelH * 0.14f);

        // Esc closes
        panel.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Stopping propagation keeps Escape from also reaching handlers further up.
            if (evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
        });

        header = new VisualElement();
        WindowTitleBar.StyleHeaderFullBleed(header, 18f, 18f, 10f);
        panel.Add(header);
        var closeBtn = WindowChromeButtons.CreateCloseButton(Close, "Close the Projects window");
        header.Add(closeBtn);
        var title = WindowTitleBar.CreateTitle("Projects");
        header.Add(title);
        // The header acts as the drag handle; the three pointer callbacks move the window
        // together.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        var box = panel;

        // --- SAVE ---
        currentSection = new ProjectsPanelCurrentSection();
        // The save section is built into the panel first, so it sits above the Open list. It
        // receives this controller as well as the manager.
        currentSection.Build(box, this, projectManager, appRoot);

        // --- OPEN ---
        var openTitleRow = new VisualElement();
        openTitleRow.style.flexDirection = FlexDirection.Row;
        openTitleRow.style.alignItems = Align.Center;
        openTitleRow.style.marginBottom = 6f;
        box.Add(openTitleRow);

        var openHeader = SectionHeader("Open", true);
        openHeader.style.marginBottom = 0f;
        openHeader.style.flexGrow = 1f;
        openTitleRow.Add(openHeader);

        var browseBtn = new Button();
        browseBtn.text = "Browse...";
        browseBtn.AddToClassList("modal-btn");
        browseBtn.style.marginLeft = 0f;
        browseBtn.style.marginBottom = 0f;
        browseBtn.clicked += OpenFromDialog;
        openTitleRow.Add(browseBtn);

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        // Past 152 pixels the list scrolls instead of growing the window.
        scroll.style.maxHeight = 152f;
        scroll.style.backgroundColor = new Color(0.086f, 0.102f, 0.129f, 1f);
        scroll.style.paddingTop = 4f; scroll.style.paddingBottom = 4f;
        scroll.style.paddingLeft = 4f; scroll.style.paddingRight = 4f;
        scroll.style.borderTopWidth = scroll.style.borderBottomWidth =
            scroll.style.borderLeftWidth = scroll.style.borderRightWidth = 1f;
        scroll.style.borderTopColor = scroll.style.borderBottomColor =
            scroll.style.borderLeftColor = scroll.style.borderRightColor = new Color(0.149f, 0.169f, 0.204f, 1f);
        scroll.style.borderTopLeftRadius = scroll.style.borderTopRightRadius =
            scroll.style.borderBottomLeftRadius = scroll.style.borderBottomRightRadius = 6f;
        box.Add(scroll);
        // Rows go into the scroll view's content container, which RebuildList clears and refills.
        listContainer = scroll.contentContainer;

        // --- Project Info ---
        var infoHeader = SectionHeader("Project Info:", false);
        infoHeader.style.marginTop = 10f;
        box.Add(infoHeader);
        var infoPanel = new VisualElement();
        infoPanel.style.marginTop = 0f;
        infoPanel.style.minHeight = 30f;
        box.Add(infoPanel);
        infoMeshes = new Label("");
        infoMeshes.AddToClassList("modal-message"); infoMeshes.style.color = InfoText;
        infoMeshes.style.marginBottom = 0f;
        infoMeshes.style.whiteSpace = WhiteSpace.Normal;
        infoPanel.Add(infoMeshes);
        infoSource = new Label("");
        infoSource.AddToClassList("modal-message"); infoSource.style.color = InfoText;
        infoSource.style.marginTop = 2f;
        infoSource.style.whiteSpace = WhiteSpace.Normal;
        infoPanel.Add(infoSource);
        infoTime = new Label("");
        infoTime.AddToClassList("modal-message"); infoTime.style.color = InfoText;
        infoTime.style.marginTop = 2f;
        infoPanel.Add(infoTime);

        var actionRow = new VisualElement();
        actionRow.style.flexDirection = FlexDirection.Row;
        actionRow.style.alignItems = Align.Center;
        actionRow.style.marginTop = 10f;
        box.Add(actionRow);

        deleteBtn = new Button();
        deleteBtn.AddToClassList("modal-btn");
        deleteBtn.AddToClassList("modal-btn-danger");
        deleteBtn.style.marginLeft = 0f;
        // This button's text and visibility are set in ApplySelectionState, depending on the
        // selection.
        deleteBtn.clicked += OnDeleteClicked;
        actionRow.Add(deleteBtn);

        var spacer = new VisualElement();
        // The growing spacer pushes the Open button to the right end of the row.
        spacer.style.flexGrow = 1f;
        actionRow.Add(spacer);

        openBtn = new Button();
        openBtn.text = "Open";
        openBtn.AddToClassList("modal-btn");
        openBtn.style.color = GreenBorder;
        openBtn.style.borderTopColor = openBtn.style.borderBottomColor =
            openBtn.style.borderLeftColor = openBtn.style.borderRightColor = GreenBorder;
        openBtn.clicked += OnOpenSelected;
        actionRow.Add(openBtn);

        statusLabel = new Label("");
        statusLabel.AddToClassList("modal-message");
        statusLabel.style.marginTop = 8f;
        statusLabel.style.marginBottom = 0f;
        box.Add(statusLabel);

        floatHost.Add(panel);
        // Called after the panel is attached, so the list and info text are filled as soon as the
        // window appears.
        RefreshAll();
    }

    /// <summary>
    /// Can be called when the window is already closed. It also clears the selection, so the window
    /// reopens with nothing selected.
    /// </summary>
    public void Close()
    {
        if (panel != null) { panel.RemoveFromHierarchy(); panel = null; }
        header = null;
        if (currentSection != null) { currentSection.Close(); currentSection = null; }
        dragging = false; dragPointerId = -1;
        listContainer = null;
        statusLabel = null;
        infoMeshes = null; infoSource = null; infoTime = null;
        deleteBtn = null; openBtn = null;
        selectedKey = null; selectedIsLegacy = false;
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        if (target != null)
        {
            // Presses on the close button, or on an element directly inside it, are ignored so the
            // button can still be clicked without starting a drag.
            if (target is Button || target.parent is Button) return;
        }
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events arriving even when the pointer leaves the
        // header.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || panel == null) return;
        // The pointer's movement since the last event is added to the window's current position.
        Vector2 d = evt.deltaPosition;
        float left = panel.resolvedStyle.left;
        float top = panel.resolvedStyle.top;
        // Before layout has resolved, the style offset can be NaN, so the laid-out position is
        // used instead.
        if (float.IsNaN(left)) left = panel.layout.x;
        if (float.IsNaN(top)) top = panel.layout.y;
        left += d.x;
        top += d.y;
        var parent = panel.parent;
        if (parent != null)
        {
            // Example: a parent 900 wide with a panel 400 wide gives maxLeft 500. If the panel is
            // wider than its parent, Max pins it at 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - panel.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - panel.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        panel.style.left = left;
        panel.style.top = top;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        // Ignores pointers other than the one that started the drag.
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Releases capture only if the header still holds it.
        if (header != null && PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    Label SectionHeader(string text, bool first)
    {
        var l = new Label(text);
        l.style.color = InfoText;
        l.style.fontSize = 10f;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.letterSpacing = 1f;
        // The first section header gets an extra top margin to separate it from the content above.
        l.style.marginTop = first ? 12f : 0f;
        l.style.marginBottom = 6f;
        return l;
    }

    void RefreshAll()
    {
        if (currentSection != null) currentSection.Refresh();
        RebuildList();
    }

    /// <summary>True when there is something on the canvas worth writing to a file:
    /// false while the app is still in its initial (empty) state or loading a model.
    /// With no appManager reference saving stays allowed.</summary>
    public bool HasSaveableMesh()
    {
        if (appManager == null) return true;
        return appManager.currentState != AppManager.AppState.Empty
            && appManager.currentState != AppManager.AppState.Loading;
    }

    /// <summary>
    /// Rebuilds the whole list each time. The earlier selection is kept only if its key still
    /// appears in the list of its own kind.
    /// </summary>
    void RebuildList()
    {
        if (listContainer == null || projectManager == null) return;
        listContainer.Clear();

        var recents = RecentProjectFiles.List();
        var legacy = projectManager.ListProjects();

        // When neither list has entries, a placeholder message is shown and the selection is
        // cleared.
        if (recents.Count == 0 && legacy.Count == 0)
        {
            var none = new Label("Saved projects appear here.");
            none.AddToClassList("modal-message");
            listContainer.Add(none);
            selectedKey = null;
            ApplySelectionState();
            return;
        }

        bool found = false;
        if (!string.IsNullOrEmpty(selectedKey))
        {
            if (selectedIsLegacy)
            {
                // Stored names must match exactly, while file paths are compared ignoring case.
                foreach (var n in legacy) if (n == selectedKey) { found = true; break; }
            }
            else
            {
                foreach (var p in recents) if (string.Equals(p, selectedKey, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            }
        }
        // Drops a selection whose entry is gone, for example after it was removed or deleted.
        if (!found) selectedKey = null;

        if (recents.Count > 0)
        {
            listContainer.Add(ListHeading("RECENT"));
            foreach (var path in recents)
            {
                // Files that no longer exist stay in the list, dimmed with MissingText; opening
                // one only reports that it was not found.
                bool missing = !ProjectLocation.Exists(path);
                string name = ProjectLocation.DisplayName(path);
                if (missing) name = name + "  (missing)"; // missing - it may have been moved or deleted
                // For recent files the key is the full path, which also serves as the tooltip.
                listContainer.Add(MakeRow(path, false, name, path, missing));
            }
        }
        if (legacy.Count > 0)
        {
            listContainer.Add(ListHeading("SAVED IN APP (OLD FORMAT)"));
            foreach (var name in legacy)
                listContainer.Add(MakeRow(name, true, name, "Saved by an older version - open and Save to turn it into a file.", false));
        }
        ApplySelectionState();
    }

    Label ListHeading(string text)
    {
        var l = new Label(text);
        l.style.color = InfoText;
        l.style.fontSize = 9f;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.letterSpacing = 1f;
        l.style.marginTop = 4f;
        l.style.marginBottom = 2f;
        l.style.marginLeft = 4f;
        l.pickingMode = PickingMode.Ignore;
        return l;
    }

    VisualElement MakeRow(string key, bool isLegacy, string text, string tooltip, bool missing)
    {
        var row = new VisualElement();
        // The "L" or "F" prefix keeps a stored name and a file path with the same text apart.
        // ApplySelectionState builds its match string the same way.
        row.userData = (isLegacy ? "L" : "F") + key;
        row.tooltip = tooltip;
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 2f;
        row.style.paddingTop = 4f; row.style.paddingBottom = 4f;
        row.style.paddingLeft = 8f; row.style.paddingRight = 8f;
        row.style.borderTopLeftRadius = row.style.borderTopRightRadius =
            row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 6f;
        var lbl = new Label(text);
        lbl.style.flexGrow = 1f;
        lbl.style.color = missing ? MissingText : ListText;
        lbl.pickingMode = PickingMode.Ignore; // let the row receive the click
        row.Add(lbl);

        row.RegisterCallback<ClickEvent>(evt =>
        {
            // A double click opens the entry directly. The first click of the pair has already
            // selected the row, because its clickCount was 1.
            if (evt.clickCount >= 2) { if (isLegacy) OpenLegacy(key); else OpenFile(key); return; }
            SelectRow(key, isLegacy);
        });
        return row;
    }

    void SelectRow(string key, bool isLegacy)
    {
        // The selection is stored before ApplySelectionState and UpdateInfo run, because both read
        // it.
        selectedKey = key;
        selectedIsLegacy = isLegacy;
        ApplySelectionState();
        UpdateInfo();
    }

    void ApplySelectionState()
    {
        if (listContainer != null)
        {
            // Built in the same prefixed form that MakeRow stores in userData.
            string sel = selectedKey == null ? null : (selectedIsLegacy ? "L" : "F") + selectedKey;
            foreach (var child in listContainer.Children())
            {
                string ud = child.userData as string;
                // Headings and the placeholder have no string userData, so they are never
                // highlighted.
                bool active = ud != null && ud == sel;
                child.style.backgroundColor = active ? RowSelected : RowClear;
            }
        }

        bool hasSel = !string.IsNullOrEmpty(selectedKey);
        if (deleteBtn != null)
        {
            deleteBtn.style.display = hasSel ? DisplayStyle.Flex : DisplayStyle.None;
            // Old-format entries are really deleted, while recent files are only dropped from the
            // list, so the label changes to match.
            deleteBtn.text = selectedIsLegacy ? "Delete" : "Remove from list";
        }
        if (openBtn != null) openBtn.SetEnabled(hasSel);
        // With no selection, the info area goes back to its empty-state text.
        if (!hasSel)
        {
            if (infoMeshes != null) infoMeshes.text = "There is no project loaded. Load a file to see more about it.";
            if (infoSource != null) infoSource.text = "";
            if (infoTime != null) infoTime.text = "";
        }
    }

    void UpdateInfo()
    {
        if (projectManager == null || string.IsNullOrEmpty(selectedKey)) return;

        ProjectData manifest;
        DateTime saved;
        // Stored projects are read by name, and recent files by path, through separate manager
        // calls.
        if (selectedIsLegacy)
        {
            manifest = projectManager.ReadManifest(selectedKey);
            saved = projectManager.GetSavedTime(selectedKey);
        }
        else
        {
            manifest = projectManager.ReadManifestFile(selectedKey);
            saved = projectManager.GetFileSavedTime(selectedKey);
        }

        string meshLine;
        // Falls back in order: mesh names, then the submesh count, then a not-found note for
        // missing files, then "(unreadable)". Example: a manifest with no mesh names and
        // submeshCount 3 shows "3 submesh(es)".
        if (manifest != null && manifest.meshNames.Count > 0)
            meshLine = string.Join(", ", manifest.meshNames.ToArray());
        else if (manifest != null)
            meshLine = manifest.submeshCount + " submesh(es)";
        else if (!selectedIsLegacy && !ProjectLocation.Exists(selectedKey))
            meshLine = "(not found - it may have been moved or deleted)";
        else
            meshLine = "(unreadable)";

        string src = manifest != null && !string.IsNullOrEmpty(manifest.sourceModelFileName)
            ? "Rig: " + manifest.sourceModelFileName
            : "";
        // DateTime.MinValue is treated as no saved time, and the line is left blank.
        string time = saved != DateTime.MinValue
            ? "Saved: " + saved.ToString("yyyy-MM-dd HH:mm")
            : "";

        if (infoMeshes != null) infoMeshes.text = "Meshes: " + meshLine;
        if (infoSource != null) infoSource.text = src;
        if (infoTime != null) infoTime.text = time;
    }

    void OnOpenSelected()
    {
        if (string.IsNullOrEmpty(selectedKey)) return;
        if (selectedIsLegacy) OpenLegacy(selectedKey); else OpenFile(selectedKey);
    }

    void OpenFile(string path)
    {
        if (projectManager == null) return;
        // Checks that the file exists before loading; on failure the window stays open and shows
        // the message.
        if (!ProjectLocation.Exists(path))
        {
            SetStatus("'" + ProjectLocation.DisplayName(path) + "' was not found. It may have been moved or deleted.");
            return;
        }
        SetStatus("Opening '" + ProjectLocation.DisplayName(path) + "'...");
        projectManager.LoadProjectFromFile(path);
        // Closes the window right after starting the load; the result comes back later through
        // OnManagerResult.
        Close();
    }

    void OpenLegacy(string name)
    {
        if (projectManager == null) return;
        SetStatus("Opening '" + name + "'...");
        projectManager.LoadProject(name);
        Close();
    }

    void OnDeleteClicked()
    {
        if (string.IsNullOrEmpty(selectedKey)) return;
        // Old-format projects need confirmation before deletion; recent files are dropped from the
        // list at once.
        if (selectedIsLegacy) ShowDeleteConfirm(selectedKey);
        else
        {
            // This only forgets the recent-list entry; the project on disk is left alone.
            RecentProjectFiles.Remove(selectedKey);
            selectedKey = null;
            // Rebuilds right away, so the removed entry disappears and the info area resets.
            RebuildList();
        }
    }

    /// <summary>
    /// The confirmation is built as a full overlay on appRoot, separate from the Projects window.
    /// </summary>
    void ShowDeleteConfirm(string name)
    {
        var confirm = new VisualElement();
        confirm.AddToClassList("modal-overlay");
        confirm.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a press on the overlay itself dismisses it; presses inside the dialog box have
            // a different target.
            if (evt.target == confirm) confirm.RemoveFromHierarchy();
        });
        confirm.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                confirm.RemoveFromHierarchy();
                evt.StopPropagation();
            }
        });
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        confirm.Add(box);

        var title = new Label("Delete project?");
        title.AddToClassList("modal-title");
        box.Add(title);
        var message = new Label("Permanently delete the stored project '" + name + "'? This cannot be undone.");
        message.AddToClassList("modal-message");
        box.Add(message);

        var rowEl = new VisualElement();
        rowEl.AddToClassList("modal-buttons");
        box.Add(rowEl);

        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += () => confirm.RemoveFromHierarchy();
        rowEl.Add(cancel);

        var delete = new Button();
        delete.text = "Delete";
        delete.AddToClassList("modal-btn");
        delete.AddToClassList("modal-btn-danger");
        // The overlay is removed before deleting, and the list is rebuilt afterwards, which also
        // drops the now-gone selection.
        delete.clicked += () =>
        {
            confirm.RemoveFromHierarchy();
            projectManager.DeleteProject(name);
            RebuildList();
        };
        rowEl.Add(delete);

        if (appRoot != null) appRoot.Add(confirm);
        // Focus on Cancel lets an Escape key press bubble up to the overlay's handler.
        cancel.Focus();
    }

    void OnManagerResult(bool ok, string message)
    {
        // Every result, success or failure, is shown on the status line and the list is refreshed.
        SetStatus(message);
        RefreshAll();
    }

    /// <summary>
    /// Does nothing while the window is closed, because the label reference is null then.
    /// </summary>
    void SetStatus(string text) { if (statusLabel != null) statusLabel.text = text; }
}
