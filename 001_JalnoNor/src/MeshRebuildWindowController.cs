using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The mesh-group builder - the window where every mesh in a loaded model gets
/// sorted into groups, so the model can be rebuilt as one surface per group.
///
/// Toggled from the title bar button named meshrebuild-btn. The window is a
/// view over MeshGroupAssignment: it reads the model's submeshes, shows what
/// group each one is in, and sends every change back through the assignment.
///
/// A model with no groups opens with one group holding every mesh. The Rebuild
/// button stays disabled while any group of two or more meshes fails the UV
/// overlap check.
/// </summary>
public class MeshRebuildWindowController : MonoBehaviour
{
    // ===================================================================
    // wiring
    // ===================================================================
    public PaintEngine paintEngine;
    /// <summary>
    /// Left null, nothing here creates one; every method that reads it checks for null and does
    /// nothing, or returns zero or "", instead.
    /// </summary>
    [Tooltip("The saved group list. Created on first use if nothing is wired.")]
    public MeshGroupAssignment assignment;
    public SubmeshVisibilityController submeshVisibility;
    public SubmeshSelectionController submeshSelection;
    public MeshLocateController meshLocate;
    public UIThemeController theme;
    public StatusBarController statusBar;

    /// <summary>
    /// Only looked up once, in Initialize. While it stays null, FirstMergeBlocker never blocks
    /// anything.
    /// </summary>
    [Tooltip("The UV-overlap check that decides whether a group can be rebuilt. Found in the scene if not wired.")]
    public MeshGroupUVOverlapCheck uvOverlap;

    /// <summary>
    /// Also the stem NextUntitledName counts up from, so "Untitled Group" is followed by "Untitled
    /// Group 2".
    /// </summary>
    [Tooltip("What a new model's first group is called.")]
    public string firstGroupName = "Untitled Group";

    /// <summary>
    /// The resize grip's floor. It is read once, when the window is built, so a later change has no
    /// effect.
    /// </summary>
    public float minWidth = 300f;
    public float minHeight = 220f;
    /// <summary>
    /// The size the window is created with, and the size CenterWindow centres on, even after the
    /// user has resized it.
    /// </summary>
    public float startWidth = 420f;
    public float startHeight = 560f;
    // ===================================================================
    // state
    // ===================================================================
    public bool open;

    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    public Button closeBox;
    Button toolbarBtn;
    ScrollView listScroll;
    Label countLabel;
    Button rebuildBtn;
    WindowResizeGrip resizeGrip;

    /// <summary>
    /// Set by the first drag. From then on, opening the window keeps the user's position and no
    /// longer centres it.
    /// </summary>
    bool userMoved;
    bool dragging;
    /// <summary>
    /// The dropdowns of the rows on screen now. It is cleared on every list rebuild, so closing
    /// popups only ever reaches these.
    /// </summary>
    readonly List<DarkDropdown> liveDropdowns = new List<DarkDropdown>();
    /// <summary>
    /// The submesh index whose row shows the rename field, or -1 when no rename is in progress.
    /// Only one row can be renaming at a time.
    /// </summary>
    int renamingMember = -1;

    // What the group dropdown's extra rows say, kept in one place so the menu and
    // the rows that act on them can never disagree about the wording.
    const string CmdNewGroup = "New Group";
    const string CmdRenameGroup = "Rename Group...";
    const string CmdDeleteGroup = "Delete Group";
    /// <summary>
    /// Must equal the number of command rows added after the hairline in BuildGroupDropdown,
    /// because the row kinds are sized from it.
    /// </summary>
    const int CommandCount = 3;

    Vector2 dragOffset;
    /// <summary>
    /// -1 while no drag is in progress. Only moves and releases from this pointer move the window.
    /// </summary>
    int dragPointerId = -1;

    // ===================================================================
    // lifecycle
    // ===================================================================
    public void Initialize(UIDocument doc, PaintEngine engine, MeshGroupAssignment groups)
    {
        paintEngine = engine;
        assignment = groups;
        // The references above are kept even without a document, so the group helpers still work
        // when no window is ever built.
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        // Each lookup falls back to the level above, so a layout without these names still gets a
        // window, placed on the root.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (submeshVisibility == null) submeshVisibility = FindObjectOfType<SubmeshVisibilityController>(true);
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        if (meshLocate == null) meshLocate = FindObjectOfType<MeshLocateController>(true);
        if (uvOverlap == null) uvOverlap = FindObjectOfType<MeshGroupUVOverlapCheck>(true);

        BuildWindow();

        // Any change to the groups or to visibility redraws the whole list, but Rebuild returns at
        // once while the window is closed.
        if (assignment != null) assignment.OnChanged += Rebuild;
        if (submeshVisibility != null) submeshVisibility.OnChanged += Rebuild;

        toolbarBtn = root.Q<Button>("meshrebuild-btn");
        if (toolbarBtn != null) toolbarBtn.clicked += Toggle;

        // Registered in TrickleDown on the panel root, so it sees every key the
        // window's controls gather before they do.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Runs after the window exists, so the window starts hidden and nothing is shown until the
        // toolbar button is pressed.
        SetOpen(false);
    }

    void OnDestroy()
    {
        CloseAllPopups();
        if (assignment != null) assignment.OnChanged -= Rebuild;
        if (submeshVisibility != null) submeshVisibility.OnChanged -= Rebuild;
    }

    // Every popup belongs to this one window, so they close together.
    void CloseAllPopups()
    {
        for (int i = 0; i < liveDropdowns.Count; i++)
            if (liveDropdowns[i] != null) liveDropdowns[i].ClosePopup();
    }

    /// <summary>
    /// Toggle and SetOpen both always do the full open or close work, even when the state is
    /// unchanged.
    /// </summary>
    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        if (open)
        {
            // Runs on every open, not once per model, so a model loaded while the window was
            // closed still gets its first group.
            EnsureFirstGroup();
            Rebuild();
            // Centering needs a laid-out host. When the first open comes before layout,
            // CenterWindow does nothing and the window stays at its default position.
            if (!userMoved) CenterWindow();
        }
        else
        {
            CloseAllPopups();
            // A rename left open would otherwise come back on the next open, pointing at a row
            // that may no longer mean the same mesh.
            CancelRename();
        }
    }

    // Failsafe Esc, only while open. A popup is the topmost thing on screen, so
    // Esc belongs to it first, then to an in-progress rename, and only with
    // neither does it shut the window.
    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;

        if (AnyPopupOpen())
        {
            CloseAllPopups();
            // Each branch stops the event, so one Esc press closes only one layer.
            evt.StopPropagation();
            return;
        }
        if (renamingMember >= 0)
        {
            CancelRename();
            evt.StopPropagation();
            return;
        }

        SetOpen(false);
        evt.StopPropagation();
    }

    bool AnyPopupOpen()
    {
        for (int i = 0; i < liveDropdowns.Count; i++)
        {
            DarkDropdown dd = liveDropdowns[i];
            if (dd != null && dd.IsOpen) return true;
        }
        return false;
    }

    // ===================================================================
    // build the window
    // ===================================================================
    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "meshrebuild-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = startWidth;
        window.style.height = startHeight;
        // Keeps the window from growing past the host's height on small screens, whatever height
        // startHeight or a resize asks for.
        window.style.maxHeight = Length.Percent(92f);
        window.style.paddingLeft = 0f;
        window.style.paddingRight = 0f;
        window.style.paddingBottom = 0f;
        window.style.display = DisplayStyle.None;

        // Title bar doubles as the drag handle - presses on a button inside it
        // are left to the button.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.style.marginLeft = 0f;
        header.style.marginRight = 0f;

        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Groups window");
        header.Add(closeBox);

        var title = new Label("Groups");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerCaptureOutEvent>(OnHeaderCaptureOut, TrickleDown.NoTrickleDown);
        window.Add(header);

        window.Add(MeshRebuildWidgets.Note(
            "Put each mesh in a group - everything in one group rebuilds as one surface. Click a row to select it, double-click to show only it, Ctrl-click to find it."));

        listScroll = new ScrollView(ScrollViewMode.Vertical);
        listScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        listScroll.style.flexGrow = 1f;
        listScroll.style.minHeight = 80f;
        listScroll.style.marginTop = 8f;
        listScroll.style.marginLeft = 12f;
        listScroll.style.marginRight = 12f;
        window.Add(listScroll);

        // Bottom bar: the one action in this unit. The summary line takes the
        // flexible space and wraps rather than squashing the button.
        var bottomBar = new VisualElement();
        bottomBar.style.flexDirection = FlexDirection.Row;
        bottomBar.style.alignItems = Align.Center;
        bottomBar.style.flexShrink = 0f;
        bottomBar.style.paddingLeft = 12f;
        bottomBar.style.paddingRight = 12f;
        bottomBar.style.paddingTop = 8f;
        bottomBar.style.paddingBottom = 8f;
        bottomBar.style.borderTopWidth = 1f;
        bottomBar.style.borderTopColor = MeshRebuildWidgets.TextDim * 0.35f;

        countLabel = new Label("");
        countLabel.AddToClassList("tint-note");
        countLabel.style.flexGrow = 1f;
        countLabel.style.flexShrink = 1f;
        countLabel.style.whiteSpace = WhiteSpace.Normal;
        countLabel.style.marginRight = 8f;
        countLabel.pickingMode = PickingMode.Position;
        bottomBar.Add(countLabel);

        rebuildBtn = MeshRebuildWidgets.RowButton("Rebuild Mesh",
            "Rebuild every group as one surface", OnRebuildPressed, theme);
        rebuildBtn.style.flexGrow = 0f;
        bottomBar.Add(rebuildBtn);

        window.Add(bottomBar);

        host.Add(window);
        // Attached after the window is added to the host, so the grip is given a window that is
        // already in the panel.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight, null);
    }

    void CenterWindow()
    {
        if (window == null || host == null) return;
        float w = host.resolvedStyle.width;
        float h = host.resolvedStyle.height;
        // resolvedStyle comes back NaN, not 0, when nothing is laid out yet.
        if (float.IsNaN(w) || w <= 0f) return;
        // With a host narrower than the window, the offset is clamped to 0, so the left edge stays
        // on screen. For example, a 300 wide host and a 420 wide window give left 0, not -60.
        window.style.left = Mathf.Max(0f, (w - startWidth) * 0.5f);
        window.style.top = Mathf.Max(0f, (h - startHeight) * 0.5f);
    }

    // ===================================================================
    // first group
    // ===================================================================
    /// <summary>
    /// A model that arrives with no groups opens with one holding every mesh. A
    /// model that already has any group keeps exactly the ones it was given.
    /// </summary>
    public void EnsureFirstGroup()
    {
        if (assignment == null) return;
        if (assignment.groups.Count > 0) return;
        // Without a model there would be nothing to put in the group, and an empty group would
        // stop this from running again once a model loads.
        if (SubmeshCount() <= 0) return;

        MeshGroupData group = assignment.NewGroup(firstGroupName);
        var all = new List<int>();
        for (int i = 0; i < SubmeshCount(); i++) all.Add(i);
        // Made the active group first, presumably so AddMembers puts every index into the new
        // group.
        assignment.activeGroupId = group.id;
        assignment.AddMembers(all);
    }

    public int SubmeshCount()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0;
        return paintEngine.activePaintManagers.Count;
    }

    public string NameOf(int index)
    {
        if (paintEngine == null) return "Mesh " + (index + 1);
        return paintEngine.GetSubmeshDisplayName(index);
    }

    // ===================================================================
    // build the list
    // ===================================================================
    public void Rebuild()
    {
        if (listScroll == null || !open) return;
        // The old dropdowns are about to leave the panel, so their popups must close first or they
        // would be left orphaned on screen.
        CloseAllPopups();
        liveDropdowns.Clear();

        listScroll.Clear();

        int count = SubmeshCount();
        for (int i = 0; i < count; i++)
            listScroll.Add(BuildRow(i));

        int n = assignment != null ? assignment.groups.Count : 0;
        string summary = (n == 1 ? "1 group" : n + " groups") +
            ", " + (count == 1 ? "1 mesh" : count + " meshes");
        string blocker = FirstMergeBlocker();
        // A blocker replaces the counts, because it is the reason the Rebuild button is disabled.
        countLabel.text = blocker.Length > 0 ? blocker : summary;
        countLabel.tooltip = blocker.Length > 0 ? blocker : "";

        if (rebuildBtn != null)
        {
            // Enabled once there's a model and at least one group in it, and
            // no group fails the UV overlap check.
            bool ready = n > 0 && count > 0 && blocker.Length == 0;
            rebuildBtn.SetEnabled(ready);
            rebuildBtn.tooltip = ready
                ? "Rebuild every group as one surface"
                : (blocker.Length > 0 ? blocker : "Load a model and make a group first");
        }

        if (theme != null) theme.Apply();
    }

    VisualElement BuildRow(int index)
    {
        bool hidden = submeshVisibility != null && submeshVisibility.IsSubmeshHidden(index);
        bool selected = submeshSelection != null && submeshSelection.SelectedIndex == index;

        VisualElement row = MeshRebuildWidgets.Row(hidden, selected);

        row.Add(MeshRebuildWidgets.EyeButton(hidden, "mesh", (shift) =>
        {
            if (submeshVisibility == null) return;
            if (shift) submeshVisibility.ShowOnly(index);
            else submeshVisibility.ToggleHidden(index);
        }));

        row.Add(MeshRebuildWidgets.NameLabel(NameOf(index)));

        // Only the row being renamed swaps its dropdown for the text field. Every other row keeps
        // its dropdown.
        if (renamingMember == index)
            row.Add(BuildRenameField(index));
        else
            row.Add(BuildGroupDropdown(index));

        // One handler with three meanings: a double click shows only this mesh,
        // Ctrl+click locates it, a plain click selects it.
        row.RegisterCallback<ClickEvent>(evt =>
        {
            if (evt.clickCount >= 2)
            {
                if (submeshVisibility != null) submeshVisibility.ShowOnly(index);
                return;
            }
            // commandKey is checked too, so Cmd+click on macOS also locates the mesh.
            if (evt.ctrlKey || evt.commandKey)
            {
                if (meshLocate != null) meshLocate.Locate(index);
                return;
            }
            if (submeshSelection != null) submeshSelection.Select(index);
            else Rebuild();
        });

        return row;
    }

    // ===================================================================
    // the group dropdown
    // ===================================================================
    DarkDropdown BuildGroupDropdown(int index)
    {
        // The placeholder that shows when SetIndex is given -1, meaning the mesh is in no group.
        DarkDropdown dd = MeshRebuildWidgets.GroupDropdown(theme, "No group");
        liveDropdowns.Add(dd);

        List<MeshGroupData> groups = assignment != null ? assignment.groups : new List<MeshGroupData>();

        var labels = new List<string>();
        for (int i = 0; i < groups.Count; i++) labels.Add(groups[i].name);

        // Below the groups: a hairline, then the three commands.
        labels.Add("");
        labels.Add(CmdNewGroup);
        labels.Add(CmdRenameGroup);
        labels.Add(CmdDeleteGroup);
        dd.SetChoices(labels);
        dd.SetRowKinds(MeshRebuildWidgets.KindsFor(groups.Count, CommandCount));

        // Rename and Delete for a mesh that has no group are disabled outright
        // rather than left as rows that silently do nothing when picked.
        MeshGroupData owner = assignment != null ? assignment.GroupOf(index) : null;
        var pickable = new List<bool>();
        for (int i = 0; i < groups.Count; i++) pickable.Add(true);
        pickable.Add(false);     // the hairline
        pickable.Add(true);      // New Group
        pickable.Add(owner != null);
        pickable.Add(owner != null);
        dd.SetPickable(pickable);

        // Stays -1 when the mesh's owner is not in the list, and the dropdown then shows "No
        // group".
        int current = -1;
        if (owner != null)
            for (int i = 0; i < groups.Count; i++)
                if (groups[i].id == owner.id) current = i;
        dd.SetIndex(current);
        dd.tooltip = owner != null ? owner.name : "This mesh is in no group";

        // The picked index is read against the group count the menu was built
        // with, so the command rows keep their meaning if the list changes.
        int groupCountAtBuild = groups.Count;
        dd.onIndexChanged += picked => OnGroupPicked(index, picked, groupCountAtBuild);
        return dd;
    }

    void OnGroupPicked(int member, int picked, int groupCountAtBuild)
    {
        if (assignment == null) return;

        // A group.
        if (picked >= 0 && picked < groupCountAtBuild)
        {
            // The list may have shrunk since the menu was built, so a group index past its end is
            // dropped with no effect.
            if (picked < assignment.groups.Count)
                assignment.AssignMember(member, assignment.groups[picked].id);
            return;
        }

        // The commands below the hairline.
        int command = picked - groupCountAtBuild - 1;
        if (command == 0) NewGroupFor(member);
        else if (command == 1) BeginRename(member);
        else if (command == 2) AskDeleteGroup(member);
    }

    void NewGroupFor(int member)
    {
        if (assignment == null) return;
        MeshGroupData g = assignment.NewGroup(NextUntitledName());
        assignment.AssignMember(member, g.id);
        Report("New group: " + g.name);
    }

    /// <summary>
    /// "Untitled Group", then "Untitled Group 2", "Untitled Group 3"... so two new
    /// groups are never the same name - which would make them indistinguishable in
    /// the menu that is how you move meshes between them.
    /// </summary>
    public string NextUntitledName()
    {
        if (assignment == null) return firstGroupName;
        if (!NameTaken(firstGroupName)) return firstGroupName;
        // Gives up after 9999 tries and returns the base name, even if that name is taken.
        for (int n = 2; n < 10000; n++)
        {
            string candidate = firstGroupName + " " + n;
            if (!NameTaken(candidate)) return candidate;
        }
        return firstGroupName;
    }

    public bool NameTaken(string name)
    {
        if (assignment == null) return false;
        for (int i = 0; i < assignment.groups.Count; i++)
            if (assignment.groups[i].name == name) return true;
        return false;
    }

    // ===================================================================
    // rename
    // ===================================================================
    void BeginRename(int member)
    {
        renamingMember = member;
        Rebuild();
    }

    void CancelRename()
    {
        if (renamingMember < 0) return;
        renamingMember = -1;
        Rebuild();
    }

    /// <summary>
    /// An edit-in-place field, shown in the row in place of its group dropdown.
    /// It edits the owning group's name; the group and its members stay. A
    /// commit reloads the list so every row's dropdown shows the new name.
    /// </summary>
    VisualElement BuildRenameField(int member)
    {
        MeshGroupData owner = assignment != null ? assignment.GroupOf(member) : null;
        string start = owner != null ? owner.name : "";
        // The id is captured now, so a commit renames the group that was open at the start, even
        // if the member moves to another group while typing.
        int ownerId = owner != null ? owner.id : -1;

        TextField field = MeshRebuildWidgets.RenameField(start,
            (typed) => CommitRename(ownerId, typed), CancelRename);

        // Focus on the next pass so the row it replaces has been laid out first
        // - focusing an element that isn't in a panel yet does nothing.
        field.schedule.Execute(() => field.Focus()).ExecuteLater(0);
        return field;
    }

    void CommitRename(int groupId, string typed)
    {
        // Cleared before any early return, so every path ends the edit. On success, the redraw
        // comes from the assignment's OnChanged event.
        renamingMember = -1;
        if (assignment == null || groupId < 0) { Rebuild(); return; }

        string name = (typed ?? "").Trim();
        if (name.Length == 0)
        {
            Report("A group needs a name. Keeping the old one.");
            Rebuild();
            return;
        }

        MeshGroupData group = assignment.GetGroup(groupId);
        // Keeping the same name is not a clash with itself, so the group is redrawn without being
        // renamed.
        if (group != null && group.name == name) { Rebuild(); return; }

        if (NameTaken(name))
        {
            Report("There is already a group called " + name + ".");
            Rebuild();
            return;
        }

        assignment.RenameGroup(groupId, name);
    }

    // ===================================================================
    // delete
    // ===================================================================
    void AskDeleteGroup(int member)
    {
        if (assignment == null) return;
        MeshGroupData owner = assignment.GroupOf(member);
        // Only possible if the membership changed after the menu opened, because Delete is
        // disabled for a mesh with no group.
        if (owner == null) return;

        int n = owner.members.Count;
        // Destructive, so it asks before it goes.
        DestructiveConfirmDialog.Show(appRoot,
            "Delete the group\n\"" + owner.name + "\"?",
            "The " + (n == 1 ? "mesh" : n + " meshes") + " in it go back to no group. No geometry is changed.",
            CmdDeleteGroup,
            () => assignment.DissolveGroup(owner.id));
    }

    /// <summary>
    /// The reason a rebuild is blocked, or "" - the first group of two or more
    /// meshes whose UVs cannot be merged losslessly.
    /// </summary>
    public string FirstMergeBlocker()
    {
        if (uvOverlap == null || assignment == null) return "";

        for (int i = 0; i < assignment.groups.Count; i++)
        {
            MeshGroupData g = assignment.groups[i];
            // A group of one mesh has nothing to merge with, so it can never block a rebuild.
            if (g == null || g.members.Count < 2) continue;
            MeshGroupUVOverlapReport r = uvOverlap.Check(g.members);
            if (!r.CanMergeLosslessly) return g.name + ": " + r.Summary();
        }
        return "";
    }

    void OnRebuildPressed()
    {
        Report("Rebuild is not wired yet.");
    }

    void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        else Debug.Log("[Groups] " + message);
    }

    // ===================================================================
    // drag
    // ===================================================================
    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Also checks the target's parent, because a press can land on an element inside a button
        // rather than on the button itself.
        if (target is Button || (target != null && target.parent is Button)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        header.CapturePointer(evt.pointerId);

        dragOffset = new Vector2(evt.position.x, evt.position.y);
        // The offset is the pointer's distance from the window's top-left corner, so the window
        // does not jump to the cursor when a drag starts.
        dragOffset -= new Vector2(window.resolvedStyle.left, window.resolvedStyle.top);
        window.BringToFront();
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        float x = evt.position.x - dragOffset.x;
        float y = evt.position.y - dragOffset.y;
        window.style.left = x;
        // Only the top is clamped, so the title bar can't go above the host, but the window can
        // slide out sideways.
        window.style.top = Mathf.Max(0f, y);
        userMoved = true;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        EndDrag();
        evt.StopPropagation();
    }

    void OnHeaderCaptureOut(PointerCaptureOutEvent evt)
    {
        // Covers losing capture without a pointer up, such as another element taking it. EndDrag
        // can safely run more than once.
        EndDrag();
    }

    void EndDrag()
    {
        if (!dragging) return;
        dragging = false;
        // The capture may already be gone when we get here from the capture-out event, and
        // releasing it only happens if it is still held.
        if (dragPointerId >= 0 && header.HasPointerCapture(dragPointerId))
            header.ReleasePointer(dragPointerId);
        dragPointerId = -1;
    }
}
