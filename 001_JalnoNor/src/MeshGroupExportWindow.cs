/*
 * Builds and runs a draggable UI Toolkit dialog that sorts the painted model's submeshes into
 * named groups and starts a combined export. Initialize must run first: it finds the root and host
 * elements, builds the element tree, and subscribes to the assignment, paint engine, exporter and
 * visibility events. Each of those events leads to Rebuild, which clears and regenerates both
 * lists, the count label and the footer summary from the current state. SetOpen shows or hides the
 * window and pushes the same flag into the picker, the highlight and the input blocker. Export
 * asks for a folder and raises a blocking progress overlay that Update polls each frame; the
 * exporter's finish callback removes it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// MeshGroupExportWindow - "Combine + Export Objects" dialog.
///
/// The user makes named GROUPS, fills each by clicking meshes in the list (or by
/// clicking them in the viewport - MeshGroupViewportPicker), then exports. Every
/// group becomes ONE mesh with ONE texture; everything unassigned exports
/// unchanged. Output = .obj + .mtl + .png files written into a folder the user
/// picks up front.
///
/// Built inside a parent viewport overlay, visibility comes from the shared
/// SubmeshVisibilityController, and the window is dragged by its header.
public class MeshGroupExportWindow : MonoBehaviour
{
    [Header("References")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    public MeshGroupExporter exporter;
    public MeshGroupViewportPicker picker;
    public MeshGroupViewportHighlight highlight;
    public PaintInputBlocker paintInputBlocker;
    /// Existing Eye-button visibility (the SAME per-submesh hidden set the mesh
    /// properties panel and the picker use) - the window has its own eye toggles
    /// on each mesh row that flip it too.
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public UIThemeController theme;

    [Header("Theme")]
    public Color textColor = new Color(0.86f, 0.88f, 0.93f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f);

    [Header("Shared field chrome (same look as the save-address field)")]
    public Color fieldBackColor = new Color(0.09f, 0.10f, 0.12f, 1f);
    public Color fieldBorderColor = new Color(1f, 1f, 1f, 0.22f);

    // The Find filter - a NAME filter for the left mesh list. Filtering keeps ONE
    // global index space (the rows hold their real submesh index), so clicking a
    // filtered row still assigns the right mesh.
    public string meshFilter = "";

    // Submesh indices currently drawn in the left list (ascending, filter-applied).
    // Rebuild fills it; the Add Visible button and the state summary read it.
    private List<int> listedIndices = new List<int>();

    private VisualElement appRoot;
    private VisualElement host;
    private VisualElement window;
    /// <summary>
    /// Id of the pointer captured by a header drag, or -1 when no drag is in progress; move and up
    /// events from any other pointer are ignored.
    /// </summary>
    private int dragPointerId = -1;

    private VisualElement header;
    private TextField filterField;
    private Label leftCountLabel;           // "n of N" for the left mesh list
    private Button addVisibleBtn;
    private ScrollView meshList;
    private ScrollView groupList;
    private Label summaryLabel;
    private Button exportBtn;
    // Full-window blocking progress modal: the user can't click the model or the
    // panel while the worker runs (the backdrop is PickingMode.Position).
    private VisualElement progressOverlay;
    private Label progressLabel;
    private VisualElement progressBarFill;

    /// <summary>
    /// Mirrors whether the window is shown; the event handlers check it so a closed window never
    /// rebuilds.
    /// </summary>
    private bool open;
    /// <summary>
    /// Guards the event subscriptions so a second Initialize call does not add the handlers twice,
    /// and lets OnDestroy skip unsubscribing when nothing was subscribed.
    /// </summary>
    private bool subscribed;
    private bool dragging;
    /// <summary>
    /// Set by the first drag and never cleared, so once the user places the window, later opens
    /// leave it where it is instead of re-centering.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// A pending center request; CenterWindow clears it only after it has real layout sizes, so the
    /// GeometryChangedEvent handler can retry until layout is ready.
    /// </summary>
    private bool wantCenter;

    /// <summary>
    /// Stores the collaborators, resolves where the window attaches, and builds the UI. BuildWindow
    /// removes any earlier window first, and the subscribed flag keeps handlers from doubling, so
    /// repeat calls replace the tree rather than stacking it.
    /// </summary>
    public void Initialize(UIDocument doc,
                           AppManager app,
                           PaintEngine engine,
                           MeshGroupAssignment assign,
                           MeshGroupExporter groupExporter,
                           MeshGroupViewportPicker viewportPicker,
                           MeshGroupViewportHighlight viewportHighlight,
                           PaintInputBlocker blocker,
                           SubmeshVisibilityController visibility)
    {
        appManager = app;
        paintEngine = engine;
        assignment = assign;
        exporter = groupExporter;
        picker = viewportPicker;
        highlight = viewportHighlight;
        paintInputBlocker = blocker;
        submeshVisibility = visibility;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when there is no "app" element, and the host falls back
        // to appRoot, so the window always has a parent when the document is valid.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        if (!subscribed)
        {
            if (assignment != null)
                assignment.OnChanged += HandleAssignmentChanged;
            if (paintEngine != null)
            {
                paintEngine.OnPaintReady += HandlePaintReady;
                paintEngine.OnPaintCleared += HandlePaintCleared;
            }
            if (exporter != null)
                exporter.OnFinished += HandleExportFinished;
            if (submeshVisibility != null)
                submeshVisibility.OnChanged += HandleAssignmentChanged;
            subscribed = true;
        }

        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Starting closed also resets the picker, highlight and input-blocker flags to their
        // closed values.
        SetOpen(false);
    }

    /// <summary>
    /// Removes exactly the handlers Initialize added, using the same null checks, so a destroyed
    /// window stops receiving callbacks.
    /// </summary>
    private void OnDestroy()
    {
        if (!subscribed)
            return;
        if (assignment != null)
            assignment.OnChanged -= HandleAssignmentChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (exporter != null)
            exporter.OnFinished -= HandleExportFinished;
        if (submeshVisibility != null)
            submeshVisibility.OnChanged -= HandleAssignmentChanged;
        subscribed = false;
    }

    /// <summary>
    /// Opens the window only in the Painting state and reports otherwise. The paint engine's
    /// current submesh count goes to PruneInvalidMembers before the lists are drawn, so groups are
    /// checked against the model that is loaded now.
    /// </summary>
    public void Open()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            Report("Load a paintable model before combining + exporting.");
            return;
        }
        if (assignment != null && paintEngine != null)
            assignment.PruneInvalidMembers(paintEngine.GetSubmeshCount());
        SetOpen(true);
    }

    /// <summary>
    /// Flips the state through SetOpen directly, without the Painting-state and prune steps that
    /// Open performs.
    /// </summary>
    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// Closing clears hoveredIndex so no mesh stays highlighted after the window is gone. Opening
    /// rebuilds the lists and, unless the user has dragged the window, requests centering; if
    /// layout is not ready yet, the GeometryChangedEvent handler finishes the job later.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (picker != null)
            picker.pickingActive = open;
        if (highlight != null)
        {
            highlight.highlightActive = open;
            if (!open)
                highlight.hoveredIndex = -1;
        }
        if (paintInputBlocker != null)
            paintInputBlocker.meshGroupExportActive = open;
        if (open)
        {
            Rebuild();
            if (!userMoved)
            {
                wantCenter = true;
                CenterWindow();
            }
        }
    }

    /// <summary>
    /// Creates the static element tree. Content that changes lives in meshList, groupList,
    /// leftCountLabel and summaryLabel, which Rebuild refills. Any earlier window is removed first
    /// so a rebuilt tree does not sit beside a stale one in the host.
    /// </summary>
    private void BuildWindow()
    {
        if (window != null)
            window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "mesh-group-export-window";
        window.AddToClassList("mesh-panel");
        // Absolute positioning lets MoveWindowBy and CenterWindow place the window through
        // style.left and style.top inside the host.
        window.style.position = Position.Absolute;
        window.style.width = 820;
        // The percentage caps keep the 820-pixel window inside a smaller viewport.
        window.style.maxWidth = new Length(96, LengthUnit.Percent);
        window.style.maxHeight = new Length(94, LengthUnit.Percent);
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        Label title = new Label("Combine + Export Objects");
        title.AddToClassList("mesh-panel-title");
        // The title and spacer ignore picking so a press on them lands on the header itself and
        // starts a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);
        Button closeBtn = new Button();
        closeBtn.text = "x";
        closeBtn.AddToClassList("mesh-close-btn");
        closeBtn.clicked += () => SetOpen(false);
        header.Add(closeBtn);
        // The three pointer handlers together implement header dragging; see OnHeaderDown for the
        // capture rules.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        // Intro - short so the panel spends its height on the two lists.
        Label intro = new Label(
            "New Group makes an active bucket - then click meshes in the list or on the model to fill it, or use Find + Add Visible to fill it in bulk. Each group becomes ONE mesh with one texture: either a fresh shared UV map, or the meshes' own UVs if you turn Rebuild UVs off. Everything unassigned exports unchanged. Files land in a folder you pick as .obj + .mtl + .png.");
        intro.AddToClassList("mesh-tools-intro");
        intro.style.whiteSpace = WhiteSpace.Normal;
        intro.style.marginLeft = 10;
        intro.style.marginRight = 10;
        intro.style.marginTop = 6;
        intro.style.marginBottom = 4;
        intro.pickingMode = PickingMode.Ignore;
        window.Add(intro);

        // ---- Two columns: every loaded mesh (with a Find filter) <-> your groups.
        // The lists get the bulk of the height, so the user sees HOW MANY meshes
        // there are and how many are visible, and can step through them by name.
        VisualElement columns = new VisualElement();
        columns.style.flexDirection = FlexDirection.Row;
        columns.style.marginLeft = 10;
        columns.style.marginRight = 10;
        columns.style.marginTop = 4;
        columns.style.flexShrink = 1;
        window.Add(columns);

        VisualElement leftCol = new VisualElement();
        leftCol.style.flexGrow = 1;
        leftCol.style.flexShrink = 1;
        // A zero basis with grow 1 splits the row evenly between the two columns whatever their
        // content, and minWidth 0 lets long mesh names shrink instead of widening a column.
        leftCol.style.flexBasis = 0;
        leftCol.style.minWidth = 0;
        leftCol.style.marginRight = 10;

        VisualElement leftHeaderRow = new VisualElement();
        leftHeaderRow.style.flexDirection = FlexDirection.Row;
        leftHeaderRow.style.alignItems = Align.Center;
        leftHeaderRow.style.flexShrink = 0;
        Label leftTitle = new Label("LOADED MESHES");
        leftTitle.AddToClassList("mesh-section-label");
        leftTitle.style.flexGrow = 1;
        leftHeaderRow.Add(leftTitle);
        leftCountLabel = new Label("");
        leftCountLabel.style.color = textDimColor;
        leftCountLabel.style.fontSize = 10;
        leftCountLabel.style.flexShrink = 0;
        leftCountLabel.pickingMode = PickingMode.Ignore;
        leftHeaderRow.Add(leftCountLabel);
        leftCol.Add(leftHeaderRow);

        // Find row: text filter (matches the mesh's NAME) + clear button.
        VisualElement filterRow = new VisualElement();
        filterRow.style.flexDirection = FlexDirection.Row;
        filterRow.style.alignItems = Align.Center;
        filterRow.style.flexShrink = 0;
        filterRow.style.marginBottom = 4;
        Label findLabel = new Label("Find");
        findLabel.style.color = textDimColor;
        findLabel.style.fontSize = 11;
        findLabel.style.flexShrink = 0;
        findLabel.style.marginRight = 6;
        findLabel.pickingMode = PickingMode.Ignore;
        filterRow.Add(findLabel);
        filterField = new TextField();
        filterField.value = meshFilter;
        filterField.isDelayed = false;   // filter updates as you type
        filterField.tooltip = "Show only meshes whose name contains this text";
        filterField.style.flexGrow = 1;
        filterField.style.flexShrink = 1;
        filterField.style.minWidth = 0;
        filterField.style.marginTop = 0;
        filterField.style.marginBottom = 0;
        filterField.style.marginRight = 4;
        StyleGroupNameField(filterField);
        // Each keystroke stores the new text (null becomes empty) and rebuilds while open, so the
        // list, the count label and the Add Visible count follow the filter at once.
        filterField.RegisterValueChangedCallback(evt =>
        {
            meshFilter = evt.newValue ?? "";
            if (open)
                Rebuild();
        });
        filterRow.Add(filterField);
        Button clearFilterBtn = new Button();
        clearFilterBtn.text = "x";
        clearFilterBtn.AddToClassList("mesh-close-btn");
        clearFilterBtn.tooltip = "Clear the filter";
        clearFilterBtn.style.flexShrink = 0;
        clearFilterBtn.clicked += () =>
        {
            meshFilter = "";
            if (filterField != null)
                filterField.SetValueWithoutNotify("");
            if (open)
                Rebuild();
        };
        filterRow.Add(clearFilterBtn);
        leftCol.Add(filterRow);

        meshList = new ScrollView(ScrollViewMode.Vertical);
        // A fixed preferred height with flexShrink lets the list give way under the window's
        // maxHeight, down to minHeight.
        meshList.style.height = 300;
        meshList.style.minHeight = 120;
        meshList.style.flexShrink = 1;
        leftCol.Add(meshList);

        columns.Add(leftCol);

        VisualElement rightCol = new VisualElement();
        rightCol.style.flexGrow = 1;
        rightCol.style.flexShrink = 1;
        rightCol.style.flexBasis = 0;
        rightCol.style.minWidth = 0;

        Label groupsTitle = new Label("EXPORT OBJECTS");
        groupsTitle.AddToClassList("mesh-section-label");
        rightCol.Add(groupsTitle);

        VisualElement groupBtnRow = new VisualElement();
        groupBtnRow.style.flexDirection = FlexDirection.Row;
        groupBtnRow.style.flexShrink = 0;
        Button addGroupBtn = new Button();
        addGroupBtn.text = "New Group";
        addGroupBtn.AddToClassList("mesh-btn-row");
        addGroupBtn.style.flexGrow = 1;
        addGroupBtn.style.flexShrink = 1;
        addGroupBtn.style.flexBasis = 0;
        addGroupBtn.style.minWidth = 0;
        addGroupBtn.style.marginRight = 4;
        addGroupBtn.clicked += () =>
        {
            // The lists refresh through the assignment's OnChanged event rather than here.
            if (assignment != null)
                assignment.NewGroup();
        };
        groupBtnRow.Add(addGroupBtn);
        // Bulk-add whatever the Find filter currently shows (visible meshes only)
        // to the active group.
        addVisibleBtn = new Button();
        addVisibleBtn.text = "Add Visible";
        addVisibleBtn.AddToClassList("mesh-btn-row");
        addVisibleBtn.style.flexGrow = 1;
        addVisibleBtn.style.flexShrink = 1;
        addVisibleBtn.style.flexBasis = 0;
        addVisibleBtn.style.minWidth = 0;
        addVisibleBtn.clicked += OnAddVisible;
        groupBtnRow.Add(addVisibleBtn);
        rightCol.Add(groupBtnRow);

        groupList = new ScrollView(ScrollViewMode.Vertical);
        groupList.style.height = 266;
        groupList.style.minHeight = 86;
        groupList.style.flexShrink = 1;
        groupList.style.marginTop = 4;
        rightCol.Add(groupList);

        columns.Add(rightCol);

        // ---- Footer: summary + buttons.
        VisualElement footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.marginLeft = 10;
        footer.style.marginRight = 10;
        footer.style.marginTop = 8;
        footer.style.marginBottom = 10;
        footer.style.flexShrink = 0;

        summaryLabel = new Label("");
        summaryLabel.style.flexGrow = 1;
        summaryLabel.style.flexShrink = 1;
        summaryLabel.style.flexBasis = 0;
        summaryLabel.style.minWidth = 0;
        summaryLabel.style.marginRight = 10;
        summaryLabel.style.whiteSpace = WhiteSpace.Normal;
        summaryLabel.style.color = textDimColor;
        summaryLabel.pickingMode = PickingMode.Ignore;
        footer.Add(summaryLabel);

        Button cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("mesh-btn-row");
        cancelBtn.style.flexShrink = 0;
        cancelBtn.style.minWidth = 88;
        cancelBtn.style.paddingLeft = 14;
        cancelBtn.style.paddingRight = 14;
        cancelBtn.style.marginRight = 8;
        cancelBtn.clicked += () => SetOpen(false);
        footer.Add(cancelBtn);

        exportBtn = new Button();
        exportBtn.text = "Export...";
        exportBtn.AddToClassList("mesh-btn-row");
        exportBtn.AddToClassList("save-opt-confirm");
        exportBtn.style.flexShrink = 0;
        exportBtn.style.minWidth = 100;
        exportBtn.style.paddingLeft = 14;
        exportBtn.style.paddingRight = 14;
        exportBtn.clicked += OnExport;
        footer.Add(exportBtn);

        window.Add(footer);

        // Layout sizes are not known when the window is first shown, so each geometry change
        // retries centering while a request is still pending.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter)
                CenterWindow();
        }, TrickleDown.NoTrickleDown);

        // With no host the window is never attached; CenterWindow then returns early because the
        // window has no parent.
        if (host != null)
            host.Add(window);
    }

    // ==================================================================== rebuild

    private void HandleAssignmentChanged()
    {
        if (open)
            Rebuild();
    }

    private void HandlePaintReady()
    {
        if (open)
            Rebuild();
    }

    /// <summary>
    /// Clears every group because the stored submesh indices belong to the model that was just
    /// cleared, then closes the window if it is open.
    /// </summary>
    private void HandlePaintCleared()
    {
        if (assignment != null)
            assignment.ClearAll();
        if (open)
            SetOpen(false);
    }

    /// One left-list row per submesh whose NAME matches the Find filter, right
    /// column = the group list. Both columns scroll independently.
    public void Rebuild()
    {
        // Nothing can be filled before BuildWindow has created the two scroll views.
        if (meshList == null || groupList == null)
            return;

        meshList.Clear();
        groupList.Clear();

        // Without a paint engine the total is zero, which yields the "No paintable meshes" message
        // and a disabled Export button.
        int total = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        MeshGroupData active = assignment != null ? assignment.GetActiveGroup() : null;

        // listedIndices is refilled here on every rebuild; GetAddableVisible and
        // CountAddableVisible read it, so they reflect the filter as of the last Rebuild.
        listedIndices.Clear();
        for (int i = 0; i < total; i++)
        {
            if (!MatchesFilter(i))
                continue;
            listedIndices.Add(i);
            meshList.Add(BuildMeshRow(i));
        }
        // An empty model and an over-narrow filter get different messages so the user can tell
        // which case applies.
        if (total == 0)
        {
            meshList.Add(DimLabel("No paintable meshes loaded."));
        }
        else if (listedIndices.Count == 0)
        {
            meshList.Add(DimLabel("No mesh name contains \"" + meshFilter.Trim() + "\"."));
        }

        if (leftCountLabel != null)
        {
            // With 12 meshes and no filter this reads "12 meshes"; if the filter leaves 5, it
            // reads "showing 5 of 12".
            leftCountLabel.text = listedIndices.Count == total
                ? total.ToString() + (total == 1 ? " mesh" : " meshes")
                : "showing " + listedIndices.Count + " of " + total;
        }

        // Add Visible: enabled only when there is an active group and at least one
        // filtered-VISIBLE mesh that is not already in it. The tooltip spells out
        // both the target group and the filter.
        if (addVisibleBtn != null)
        {
            int addable = CountAddableVisible();
            addVisibleBtn.SetEnabled(active != null && addable > 0);
            // For example, with 3 addable meshes, active group "Body" and a filter applied, the
            // tooltip reads "Add the 3 visible meshes shown in the list to 'Body'" plus a line
            // about the filter.
            addVisibleBtn.tooltip = active == null
                ? "Make a group active first (New Group)"
                : "Add the " + addable + " visible mesh" + (addable == 1 ? "" : "es")
                  + " shown in the list to '" + active.name + "'"
                  + (listedIndices.Count == total ? "" : "\nThe Find filter narrows this.");
        }

        List<MeshGroupData> groups = assignment != null ? assignment.groups : null;
        if (groups == null || groups.Count == 0)
        {
            groupList.Add(DimLabel("No groups yet. New Group starts one; anything left out exports as-is."));
        }
        else
        {
            for (int g = 0; g < groups.Count; g++)
                groupList.Add(BuildGroupBlock(groups[g], groups[g] == active));
        }

        // ---- Summary. What the export will contain: each 2+ group is one combined
        // mesh; every member of a 1-group, plus every unassigned mesh, comes
        // through untouched.
        int assignedMembers = 0;
        int combinedGroups = 0;
        int keepingUvGroups = 0;
        if (groups != null)
            for (int g = 0; g < groups.Count; g++)
            {
                assignedMembers += groups[g].members.Count;
                if (groups[g].members.Count >= 2)
                {
                    combinedGroups++;
                    if (!groups[g].rebuildUVs)
                        keepingUvGroups++;
                }
            }
        // Clamped at zero so the intact count cannot go negative when the summed member counts
        // exceed the current total.
        int untouched = Mathf.Max(0, total - assignedMembers);
        // The prefix names the active group, asks the user to pick one when groups exist but none
        // is active, and stays empty when there are no groups.
        string activeLabel = active != null ? "Adding to: " + active.name + "." : (groups != null && groups.Count > 0 ? "Click a group to make it active." : "");
        int singletons = groups != null ? CountSingletons(groups) : 0;
        summaryLabel.text = activeLabel + " Will export " + (combinedGroups + untouched + singletons)
            + " objects (" + combinedGroups + " combined, " + (untouched + singletons) + " intact)"
            + (keepingUvGroups > 0 ? ", " + keepingUvGroups + " keeping their own UVs." : ".");

        if (exportBtn != null)
            exportBtn.SetEnabled(total > 0 && (exporter == null || !exporter.isRunning));

        if (theme != null)
            theme.Apply();
    }

    /// Name-filter test for a submesh index. Empty filter matches everything; the
    /// match is a case-insensitive Contains on the display name.
    public bool MatchesFilter(int index)
    {
        // Both an empty filter and one made only of spaces match every mesh. Otherwise a filter of
        // " arm " is trimmed to "arm" and matches "LeftArm" regardless of case.
        if (string.IsNullOrEmpty(meshFilter))
            return true;
        string f = meshFilter.Trim();
        if (f.Length == 0)
            return true;
        // Without a paint engine the name falls back to a 1-based label, so index 2 is matched as
        // "Mesh 3".
        string name = paintEngine != null ? paintEngine.GetSubmeshDisplayName(index) : "Mesh " + (index + 1);
        if (string.IsNullOrEmpty(name))
            return false;
        return name.IndexOf(f, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// Filter-VISIBLE + eye-visible, not in the active group already - exactly the
    /// rows that "Add Visible" would add.
    public List<int> GetAddableVisible()
    {
        List<int> result = new List<int>();
        MeshGroupData active = assignment != null ? assignment.GetActiveGroup() : null;
        for (int i = 0; i < listedIndices.Count; i++)
        {
            int idx = listedIndices[i];
            if (submeshVisibility != null && submeshVisibility.IsSubmeshHidden(idx))
                continue;
            if (active != null && active.Contains(idx))
                continue;
            result.Add(idx);
        }
        return result;
    }

    /// <summary>
    /// Applies the same two tests as GetAddableVisible but only counts, so the tooltip and enabled
    /// state agree with what the button adds; the two loops must stay in step.
    /// </summary>
    private int CountAddableVisible()
    {
        int count = 0;
        MeshGroupData active = assignment != null ? assignment.GetActiveGroup() : null;
        for (int i = 0; i < listedIndices.Count; i++)
        {
            int idx = listedIndices[i];
            if (submeshVisibility != null && submeshVisibility.IsSubmeshHidden(idx))
                continue;
            if (active != null && active.Contains(idx))
                continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Reports the number that AddMembers returns rather than the size of the list passed in, and
    /// fetches the active group again afterwards to name it in the message.
    /// </summary>
    private void OnAddVisible()
    {
        if (assignment == null)
            return;
        if (assignment.GetActiveGroup() == null)
        {
            Report("Create or select a group first (New Group).");
            return;
        }
        List<int> addable = GetAddableVisible();
        if (addable.Count == 0)
        {
            Report("Nothing to add - every visible mesh in the list is already in this group.");
            return;
        }
        int added = assignment.AddMembers(addable);
        MeshGroupData active = assignment.GetActiveGroup();
        Report("Added " + added + " mesh" + (added == 1 ? "" : "es") + " to '" + (active != null ? active.name : "group") + "'.");
    }

    /// <summary>
    /// Counts groups with exactly one member; the summary treats those as intact exports, not
    /// combined ones.
    /// </summary>
    private static int CountSingletons(List<MeshGroupData> groups)
    {
        int count = 0;
        for (int g = 0; g < groups.Count; g++)
            if (groups[g].members.Count == 1)
                count++;
        return count;
    }

    /// <summary>
    /// One row per listed submesh: eye toggle, owner-color chip, name, and the owning group's name
    /// or "intact". Clicking the row toggles membership in the active group; hovering highlights
    /// the mesh on the model.
    /// </summary>
    private VisualElement BuildMeshRow(int index)
    {
        MeshGroupData owner = assignment != null ? assignment.GroupOf(index) : null;
        bool eyeHidden = submeshVisibility != null && submeshVisibility.IsSubmeshHidden(index);

        VisualElement row = new VisualElement();
        row.AddToClassList("submesh-row");
        if (eyeHidden)
            row.AddToClassList("submesh-row-hidden");
        row.tooltip = owner == null ? "Click: add to the active group" : "In '" + owner.name + "'. Click: toggle in the active group";

        // Eye toggle: the shared per-submesh hide - hiding here hides the submesh
        // on the model too.
        Button eyeBtn = new Button();
        eyeBtn.AddToClassList("submesh-vis-btn");
        eyeBtn.tooltip = (eyeHidden ? "Show this mesh" : "Hide this mesh") + "\nAlt/Cmd-click: show only this (hide all others)";
        SetGlyph(eyeBtn, eyeHidden ? "eye-slash" : "eye");
        if (eyeHidden)
        {
            eyeBtn.AddToClassList("accent-soft-bg");
            eyeBtn.AddToClassList("accent-border");
        }
        // Copies the index for the lambda so the callback keeps this row's submesh.
        int capturedEye = index;
        eyeBtn.RegisterCallback<ClickEvent>(evt =>
        {
            evt.StopPropagation();     // don't also toggle the row's group membership
            if (submeshVisibility == null)
                return;
            // Alt or Cmd-click isolates this mesh through ShowOnly; a plain click flips only this
            // mesh's hidden state.
            if (evt.altKey || evt.commandKey)
                submeshVisibility.ShowOnly(capturedEye);
            else
                submeshVisibility.ToggleHidden(capturedEye);
        });
        row.Add(eyeBtn);

        // Unowned meshes get a hollow, outlined chip; owned ones get a chip filled with the
        // group's color.
        row.Add(MakeChip(owner != null ? (Color?)owner.color : null));

        Label name = new Label(paintEngine != null ? paintEngine.GetSubmeshDisplayName(index) : "Mesh " + (index + 1));
        name.AddToClassList("submesh-name");
        name.pickingMode = PickingMode.Ignore;
        row.Add(name);

        Label which = new Label(owner != null ? owner.name : "intact");
        which.style.flexShrink = 0;
        which.style.marginLeft = 6;
        which.style.fontSize = 10;
        which.style.color = owner != null ? owner.color : textDimColor;
        if (owner == null)
            which.style.opacity = 0.7f;
        which.pickingMode = PickingMode.Ignore;
        row.Add(which);

        int captured = index;
        row.RegisterCallback<ClickEvent>(evt =>
        {
            // IsWithin walks up from the click target, so a click on the eye button's glyph child
            // is skipped too; this is a second guard alongside the eye handler's StopPropagation.
            if (IsWithin(evt.target as VisualElement, eyeBtn))
                return;     // the eye button handles its own click
            if (assignment == null)
                return;
            // A false return from ToggleMembership is reported to the user as needing a group
            // first.
            if (!assignment.ToggleMembership(captured))
                Report("Create or select a group first (New Group).");
        });

        // Hovering a list row highlights that mesh on the model.
        row.RegisterCallback<MouseEnterEvent>(evt =>
        {
            if (highlight != null)
                highlight.hoveredIndex = captured;
        });
        row.RegisterCallback<MouseLeaveEvent>(evt =>
        {
            // Clears the hover only if it still points at this row, so a leave event arriving
            // after another row's enter does not wipe the newer highlight.
            if (highlight != null && highlight.hoveredIndex == captured)
                highlight.hoveredIndex = -1;
        });
        return row;
    }

    /// Swap a button's content to a bundled icon (Resources/Icons/<name>).
    private void SetGlyph(Button btn, string iconName)
    {
        if (btn == null)
            return;
        btn.text = string.Empty;
        for (int i = btn.childCount - 1; i >= 0; i--)
            if (btn[i].ClassListContains("btn-glyph"))
                btn.RemoveAt(i);

        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        Texture2D icon = Resources.Load<Texture2D>("Icons/" + iconName);
        if (icon != null)
            glyph.style.backgroundImage = new StyleBackground(icon);
        btn.Add(glyph);
    }

    /// <summary>
    /// Builds one group's block: a header with chip, editable name, member count and dissolve
    /// button; the Rebuild UVs row; then one clickable line per member, or a placeholder when the
    /// group is empty.
    /// </summary>
    private VisualElement BuildGroupBlock(MeshGroupData group, bool isActive)
    {
        VisualElement block = new VisualElement();
        block.style.marginBottom = 4;

        // Header: color chip + editable name + member count + dissolve.
        VisualElement head = new VisualElement();
        head.AddToClassList("submesh-row");
        if (isActive)
        {
            head.AddToClassList("accent-border");
            head.AddToClassList("accent-soft-bg");
        }
        head.tooltip = isActive ? "Active group - clicks assign meshes here" : "Click to make this the active group";
        head.Add(MakeChip(group.color));

        TextField nameField = new TextField();
        nameField.value = group.name;
        nameField.isDelayed = true;    // commit on change/Enter/focus-out, not per keystroke
        nameField.style.flexGrow = 1;
        nameField.style.flexShrink = 1;
        nameField.style.minWidth = 0;
        nameField.style.marginRight = 6;
        nameField.style.marginTop = 0;
        nameField.style.marginBottom = 0;
        StyleGroupNameField(nameField);
        // Callbacks capture the group's id rather than the object, so each change is applied by
        // the assignment against its own record of that id.
        int gid = group.id;
        nameField.RegisterValueChangedCallback(evt =>
        {
            if (assignment != null)
                assignment.RenameGroup(gid, evt.newValue);
        });
        // Focusing the name field makes the group active, so starting to rename a group also
        // selects it.
        nameField.RegisterCallback<FocusInEvent>(evt =>
        {
            if (assignment != null)
                assignment.SetActiveGroup(gid);
        }, TrickleDown.NoTrickleDown);
        head.Add(nameField);

        Label count = new Label(group.members.Count + (group.members.Count == 1 ? " mesh" : " meshes"));
        count.style.color = textDimColor;
        count.style.fontSize = 10;
        count.style.flexShrink = 0;
        count.pickingMode = PickingMode.Ignore;
        head.Add(count);

        Button dissolveBtn = new Button();
        dissolveBtn.text = "x";
        dissolveBtn.AddToClassList("mesh-close-btn");
        dissolveBtn.tooltip = "Dissolve this group (its meshes go back to exporting as-is)";
        dissolveBtn.style.marginLeft = 4;
        dissolveBtn.style.flexShrink = 0;
        dissolveBtn.clicked += () =>
        {
            if (assignment != null)
                assignment.DissolveGroup(gid);
        };
        head.Add(dissolveBtn);

        // Any header click except one inside the dissolve button makes the group active; the
        // dissolve button handles its own click.
        head.RegisterCallback<ClickEvent>(evt =>
        {
            if (IsWithin(evt.target as VisualElement, dissolveBtn))
                return;
            if (assignment != null)
                assignment.SetActiveGroup(gid);
        });
        block.Add(head);

        // Options row: the UV-handling toggle for this group (greyed until the
        // group has 2+ members - one mesh exports intact either way).
        // ON = rebuild one fresh shared UV map for the whole group.
        // OFF = keep each mesh's own UVs untouched and only merge their textures -
        // for meshes that already SHARE one UV map.
        bool groupCombines = group.members.Count >= 2;
        VisualElement optionsRow = new VisualElement();
        optionsRow.style.flexDirection = FlexDirection.Row;
        optionsRow.style.alignItems = Align.Center;
        optionsRow.style.marginLeft = 26;
        optionsRow.style.marginTop = 2;
        optionsRow.style.marginBottom = 2;
        Toggle uvToggle = new Toggle();
        uvToggle.label = "Rebuild UVs";
        uvToggle.value = group.rebuildUVs;
        uvToggle.SetEnabled(groupCombines);
        uvToggle.style.marginLeft = 0;
        uvToggle.style.marginTop = 0;
        uvToggle.style.marginBottom = 0;
        uvToggle.style.flexShrink = 0;
        uvToggle.tooltip = groupCombines
            ? "ON: unwrap the group into one fresh shared UV map (best packing; the original layout is replaced and the paint is re-projected).\n"
            + "OFF: keep each mesh's own UVs and merge their textures instead - use this "
            + "when the meshes already SHARE a UV map. Much faster."
            : "A group needs 2+ meshes before this matters (1 mesh exports intact).";
        // Q<Label>() returns the toggle's first Label descendant, used here to restyle the
        // built-in caption.
        Label uvToggleLabel = uvToggle.Q<Label>();
        if (uvToggleLabel != null)
        {
            uvToggleLabel.style.color = groupCombines ? textColor : textDimColor;
            uvToggleLabel.style.fontSize = 11;
            uvToggleLabel.style.minWidth = 0;
            uvToggleLabel.style.marginRight = 4;
        }
        // Only stores the flag; the hint text beside it updates when the assignment's change event
        // triggers a Rebuild.
        uvToggle.RegisterValueChangedCallback(evt =>
        {
            if (assignment != null)
                assignment.SetRebuildUVs(gid, evt.newValue);
        });
        optionsRow.Add(uvToggle);
        Label uvHint = new Label(groupCombines
            ? (group.rebuildUVs ? "fresh shared UV map" : "keeps the meshes' own UVs")
            : "");
        uvHint.style.color = textDimColor;
        uvHint.style.fontSize = 10;
        uvHint.style.flexShrink = 1;
        uvHint.style.minWidth = 0;
        uvHint.style.whiteSpace = WhiteSpace.Normal;
        uvHint.pickingMode = PickingMode.Ignore;
        optionsRow.Add(uvHint);
        block.Add(optionsRow);

        // Members, indented under the header ("-" prefix instead of an arrow glyph).
        for (int m = 0; m < group.members.Count; m++)
        {
            // Declared inside the loop so each closure keeps its own member index instead of the
            // last one.
            int member = group.members[m];
            string mName = paintEngine != null ? paintEngine.GetSubmeshDisplayName(member) : "Mesh " + (member + 1);
            Label member_label = new Label("- " + mName);
            member_label.style.marginLeft = 26;
            member_label.style.color = textColor;
            member_label.style.opacity = 0.85f;
            member_label.tooltip = "Click: remove from '" + group.name + "'";
            member_label.RegisterCallback<ClickEvent>(evt =>
            {
                if (assignment != null)
                    assignment.RemoveMember(member);
            });
            member_label.RegisterCallback<MouseEnterEvent>(evt =>
            {
                if (highlight != null)
                    highlight.hoveredIndex = member;
            });
            member_label.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                if (highlight != null && highlight.hoveredIndex == member)
                    highlight.hoveredIndex = -1;
            });
            block.Add(member_label);
        }
        if (group.members.Count == 0)
        {
            Label empty = new Label(isActive ? "Click meshes (list or model) to add them" : "Empty");
            empty.style.marginLeft = 26;
            empty.style.color = textDimColor;
            empty.pickingMode = PickingMode.Ignore;
            block.Add(empty);
        }

        return block;
    }

    /// Shared chrome for every name/search text field, so they all match the
    /// save-address field: same height, same border, same padding.
    public void StyleGroupNameField(TextField field)
    {
        if (field == null)
            return;
        field.style.height = 24;
        field.style.color = textColor;
        field.style.fontSize = 12;

        VisualElement input = field.Q("unity-text-input");
        if (input == null)
            input = field.Q(null, "unity-base-text-field__input");
        if (input == null)
            input = field;
        input.style.backgroundColor = fieldBackColor;
        input.style.color = textColor;
        input.style.fontSize = 12;
        input.style.unityTextAlign = TextAnchor.MiddleLeft;
        input.style.paddingLeft = 6;
        input.style.paddingRight = 6;
        input.style.paddingTop = 0;
        input.style.paddingBottom = 0;
        input.style.marginTop = 0;
        input.style.marginBottom = 0;
        input.style.borderTopWidth = 1;
        input.style.borderBottomWidth = 1;
        input.style.borderLeftWidth = 1;
        input.style.borderRightWidth = 1;
        input.style.borderTopColor = fieldBorderColor;
        input.style.borderBottomColor = fieldBorderColor;
        input.style.borderLeftColor = fieldBorderColor;
        input.style.borderRightColor = fieldBorderColor;
        input.style.borderTopLeftRadius = 4;
        input.style.borderTopRightRadius = 4;
        input.style.borderBottomLeftRadius = 4;
        input.style.borderBottomRightRadius = 4;

        int count = input.childCount;
        for (int i = 0; i < count; i++)
            input[i].style.color = textColor;
    }

    // ============================================================== small builders

    private VisualElement MakeChip(Color? color)
    {
        VisualElement chip = new VisualElement();
        chip.style.width = 14;
        chip.style.height = 14;
        chip.style.borderTopLeftRadius = 7;
        chip.style.borderTopRightRadius = 7;
        chip.style.borderBottomLeftRadius = 7;
        chip.style.borderBottomRightRadius = 7;
        chip.style.marginRight = 6;
        chip.style.flexShrink = 0;
        chip.pickingMode = PickingMode.Ignore;
        if (color.HasValue)
        {
            chip.style.backgroundColor = color.Value;
        }
        else
        {
            Color border = new Color(1f, 1f, 1f, 0.18f);
            chip.style.borderTopWidth = 1;
            chip.style.borderBottomWidth = 1;
            chip.style.borderLeftWidth = 1;
            chip.style.borderRightWidth = 1;
            chip.style.borderTopColor = border;
            chip.style.borderBottomColor = border;
            chip.style.borderLeftColor = border;
            chip.style.borderRightColor = border;
        }
        return chip;
    }

    /// <summary>
    /// Shared style for placeholder and empty-state messages: dim, wrapping, and ignoring the
    /// pointer.
    /// </summary>
    private Label DimLabel(string text)
    {
        return new Label(text)
        {
            style =
            {
                color = textDimColor,
                whiteSpace = WhiteSpace.Normal
            },
            pickingMode = PickingMode.Ignore
        };
    }

    // ===================================================================== export

    private void OnExport()
    {
        if (exporter == null || exporter.isRunning)
            return;
        if (assignment == null || paintEngine == null)
            return;

        // Pick the destination folder FIRST: the .obj + .mtl + .png all land
        // inside without any follow-up file dialog.
        string dir = ModernFolderPicker.PickFolder("Choose Export Folder", "");
        if (string.IsNullOrEmpty(dir))
        {
            Report("Export cancelled (no folder chosen).");
            return;   // stays open for another pick
        }

        // The overlay goes up before BeginExport so the UI is blocked from the moment the worker
        // starts; HandleExportFinished removes it.
        ShowProgressOverlay();
        // Passes the assignment's group list together with the chosen folder.
        exporter.BeginExport(assignment.groups, dir);
    }

    /// The exporter's completion callback (MeshGroupExporter.OnFinished).
    /// Closes the window on success and refreshes the counts otherwise.
    private void HandleExportFinished(bool ok, string message)
    {
        HideProgressOverlay();
        Report(message);
        if (ok)
        {
            // The dialog's job is done.
            SetOpen(false);
            return;
        }
        if (open)
            Rebuild();
    }

    /// Poll the running worker so the modal updates.
    private void Update()
    {
        if (progressOverlay == null || exporter == null || !exporter.isRunning)
            return;
        if (progressLabel != null)
            progressLabel.text = exporter.progressLabel;
        if (progressBarFill != null)
            progressBarFill.style.width = Length.Percent(Mathf.Clamp01(exporter.progress01) * 100f);
    }

    /// Full-viewport blocking modal over the app so the user cannot touch the
    /// model or the panel while the export worker runs. The backdrop is
    /// PickingMode.Position (not Ignore), so clicks don't reach what's behind it.
    private void ShowProgressOverlay()
    {
        // Removes any earlier overlay first so repeated calls never stack two modals.
        HideProgressOverlay();
        if (appRoot == null)
            return;

        progressOverlay = new VisualElement();
        progressOverlay.AddToClassList("modal-overlay");
        progressOverlay.pickingMode = PickingMode.Position;
        progressOverlay.style.position = Position.Absolute;
        progressOverlay.style.left = 0;
        progressOverlay.style.right = 0;
        progressOverlay.style.top = 0;
        progressOverlay.style.bottom = 0;
        progressOverlay.style.alignItems = Align.Center;
        progressOverlay.style.justifyContent = Justify.FlexStart;
        progressOverlay.style.paddingTop = new Length(6, LengthUnit.Percent);

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 340;
        box.style.paddingLeft = 18;
        box.style.paddingRight = 18;
        box.style.paddingTop = 16;
        box.style.paddingBottom = 16;
        progressOverlay.Add(box);

        Label title = new Label("Combining + Exporting");
        title.AddToClassList("modal-title");
        box.Add(title);

        progressLabel = new Label("Preparing...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        VisualElement bar = new VisualElement();
        bar.style.height = 8;
        bar.style.marginTop = 10;
        bar.style.backgroundColor = new Color(0.18f, 0.18f, 0.20f, 1f);
        box.Add(bar);

        progressBarFill = new VisualElement();
        progressBarFill.style.height = 8;
        progressBarFill.style.width = Length.Percent(0f);
        progressBarFill.style.backgroundColor = new Color(0.28f, 0.55f, 0.42f, 1f);
        bar.Add(progressBarFill);

        VisualElement row = new VisualElement();
        row.AddToClassList("modal-buttons");
        row.style.flexDirection = FlexDirection.Row;
        row.style.justifyContent = Justify.Center;
        row.style.marginTop = 14;
        box.Add(row);

        Button cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        // Only asks the exporter to cancel; the overlay stays up until the exporter's finish
        // callback removes it.
        cancelBtn.clicked += () =>
        {
            if (exporter != null)
                exporter.Cancel();
        };
        row.Add(cancelBtn);

        // Added to appRoot rather than the host so it covers the whole app, this window included.
        appRoot.Add(progressOverlay);
    }

    /// <summary>
    /// Also clears the label and bar references so Update stops writing to elements that are no
    /// longer attached.
    /// </summary>
    private void HideProgressOverlay()
    {
        if (progressOverlay != null)
        {
            progressOverlay.RemoveFromHierarchy();
            progressOverlay = null;
        }
        progressLabel = null;
        progressBarFill = null;
    }

    // ============================================================ drag + plumbing

    private void OnHeaderDown(PointerDownEvent evt)
    {
        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
            return;
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
            return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    /// <summary>
    /// Before layout is resolved, resolvedStyle can report NaN, so the layout position is used
    /// instead. Example: in a 1000-wide parent an 820-wide window has a maxLeft of 180, so a left
    /// of 200 is clamped to 180. When the window is wider than the parent, maxLeft is 0 and the
    /// window is pinned to the left edge.
    /// </summary>
    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null)
            return;
        // Set even when the clamp leaves the window in place, which turns off automatic centering
        // for this and every later open.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left))
            left = window.layout.x;
        if (float.IsNaN(top))
            top = window.layout.y;
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            float maxLeft = Mathf.Max(0, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    /// <summary>
    /// Returns while sizes are NaN or under one pixel, leaving wantCenter set so the geometry
    /// callback retries. Example: a 1200×700 parent with an 820×600 window gives left 190 and top
    /// 50; a window larger than its parent is placed at 0.
    /// </summary>
    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter)
            return;
        VisualElement parent = window.parent;
        if (parent == null)
            return;
        float width = window.layout.width;
        float height = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 1f || height <= 1f || pw <= 1f || ph <= 1f)
            return;
        window.style.left = Mathf.Max(0, (pw - width) * 0.5f);
        window.style.top = Mathf.Max(0, (ph - height) * 0.5f);
        wantCenter = false;
    }

    /// <summary>
    /// Escape closes the window only when no export is running; during an export the key is not
    /// handled here, so the overlay stays up.
    /// </summary>
    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            if (exporter == null || !exporter.isRunning)
            {
                SetOpen(false);
                evt.StopPropagation();
            }
        }
    }

    /// <summary>
    /// Walks the parent chain from node upward; the node itself counts as inside, and a null
    /// ancestor or node returns false.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null)
            return false;
        while (node != null)
        {
            if (node == ancestor)
                return true;
            node = node.parent;
        }
        return false;
    }

    /// <summary>
    /// Every user-facing message is both logged with a class prefix and shown on the status bar
    /// when one is assigned.
    /// </summary>
    private void Report(string msg)
    {
        Debug.Log("[MeshGroupExportWindow] " + msg);
        if (statusBar != null)
            statusBar.SetStatus(msg);
    }
}
