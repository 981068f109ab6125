using System;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Export;

/// <summary>
/// One export window, holding every way the current model can be written out.
/// <para>
/// Sections for the mesh formats, the texture files and the special collections
/// sit above a destination panel that names the folder everything goes to. The
/// footer shows a short status line and the Export button.
/// </para>
/// <para>
/// Export hands the plan to <see cref="ExportPlanRunner"/> and keeps the window
/// open until the runner reports back; only a successful run closes it and
/// remembers the folder.
/// </para>
/// </summary>
public class ExportWindow : MonoBehaviour
{
    // ---- wiring --------------------------------------------------------------
    // Assigned by whoever creates this component. Only the theme is looked up in
    // Initialize when it was left empty.
    public UIDocument uiDocument;
    public UIThemeController theme;
    public StatusBarController statusBar;
    public ExportPlanRunner runner;
    public LayeredTextureExporter layeredExporter;
    public PbrExporter pbrExporter;
    public SharedTextureMerger sharedMerger;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public TextureExportLink exportLink;
    public PaintEngine paintEngine;
    public MeasureState measureState;
    public SkyboxController skyboxController;
    public SkyboxExporter skyboxExporter;

    // ---- special collections -------------------------------------------------
    public RobloxAvatarController robloxAvatar;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxR15AvatarController r15Avatar;
    public RobloxR15ExportDialogController r15ExportDialog;
    public PolytoriaAvatarController polytoriaAvatar;
    public PolytoriaClothingExporter polytoriaExporter;

    // ---- icon ----------------------------------------------------------------
    public IconBuilderController iconController;
    public IconExporter iconExporter;

    // ---- chrome --------------------------------------------------------------
    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    /// <summary>
    /// The hex bytes map onto the 0 to 1 range, e.g. 0xE0 = 224 gives 224 / 255 ≈ 0.878.
    /// </summary>
    public static readonly Color ForkGreen = new Color(0x34 / 255f, 0xE0 / 255f, 0x68 / 255f, 1f);
    public float windowWidth = 560f;

    // ---- plan ----------------------------------------------------------------
    public ExportPlan plan = new ExportPlan();

    public bool open;
    VisualElement appRoot, host, window, header;
    Button closeBox;
    ScrollView body;
    Label footStatus;
    Button exportBtn;
    ExportWindowMeshSection meshSection;
    ExportWindowTextureSection textureSection;
    ExportWindowDestination destination;
    ExportWindowSpecialSection specialSection;
    Label iconNote;
    bool dragging;
    int  dragPointerId = -1;
    bool userMoved, wantCenter = true, built;
    /// <summary>The model name SeedFromLink last put in the stem.</summary>
    string seededStem;

    // ---------------------------------------------------------------------
    // Construction
    // ---------------------------------------------------------------------

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        VisualElement root = doc.rootVisualElement;
        // Missing named containers fall back to the document root, so the window still has a host
        // in a bare layout.
        appRoot = root.Q("app") ?? root;
        host    = root.Q("viewport-overlay") ?? appRoot;

        // Seeding runs before BuildWindow because the sections read the plan while they are built.
        SeedPlanFromPreferences();
        BuildWindow();
        // Trickle-down on the app root lets Escape reach OnRootKeyDown before a focused field
        // inside the window can consume the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // SetOpen also clears the open flag, so Escape is ignored until Open succeeds.
        SetOpen(false);
    }

    // ---------------------------------------------------------------------
    // Plan seeding
    // ---------------------------------------------------------------------

    /// <summary>What the checklist starts with: the stored format, naming, scene
    /// rig and shared-texture preferences, then whatever the export link and the
    /// remembered folder add.</summary>
    void SeedPlanFromPreferences()
    {
        plan.format    = TextureExportFormatSetting.Current();
        plan.naming    = NamingConventionCatalog.FromInt(UserPreferences.GetExportNaming((int)NamingConventionCatalog.Default));
        plan.includeSceneRig = UserPreferences.GetFbxExportSceneRig(false);
        plan.sharedTexture = UserPreferences.GetExportSharedTexture(false);

        SeedFromLink();
    }

    /// <summary>Where the window starts when it has no plan of its own yet - the
    /// export link, then the remembered folder, then the model name.
    /// <para>
    /// A link with a target overrides folder, name and options; a folder or name
    /// already set is otherwise left alone.</para></summary>
    void SeedFromLink()
    {
        if (exportLink != null && exportLink.HasTarget())
        {
            plan.folder       = exportLink.folder;
            plan.stem         = exportLink.stem;
            plan.allSubmeshes = exportLink.allSubmeshes;
            plan.merge        = exportLink.merge;
            plan.format       = exportLink.format;
            plan.keepLink     = true;
        }

        // Only an empty folder is filled from preferences, so a folder chosen in this session
        // survives reopening.
        if (string.IsNullOrEmpty(plan.folder))
        {
            string remembered = FolderRouter.AsFolder(UserPreferences.GetExportWindowFolder());
            if (!string.IsNullOrEmpty(remembered)) plan.folder = remembered;
        }
        // The stem falls back to the model name, which is itself "Texture" when no model is named; a
        // stem still holding the name seeded earlier follows the model loaded since.
        if (string.IsNullOrEmpty(plan.stem) || plan.stem == seededStem) plan.stem = seededStem = ModelName();
    }

    public void Open()
    {
        // Initialize returns before BuildWindow when the document or its root is missing, so
        // window stays null and Open does nothing.
        if (window == null) return;
        // A missing paint engine does not block opening. Only a present engine that is not
        // painting counts as "no model".
        if (paintEngine != null && !paintEngine.isPainting)
        {
            Report("Load a model first - there is nothing to export yet.");
            return;
        }

        // Called on every open, so a link target set since the last open overrides folder, name
        // and options again.
        SeedFromLink();

        // An icon is exported on its own, so the link is dropped once here on
        // open rather than on every Refresh.
        if (IconActive()) plan.keepLink = false;

        if (meshSection    != null) meshSection.Sync();
        if (textureSection != null) textureSection.Sync();
        if (destination    != null) destination.Sync();
        if (specialSection != null) specialSection.Sync();
        SyncIconMode();
        SetOpen(true);
        window.BringToFront();
        CenterWindow();
        Refresh();
    }

    public void Close() { SetOpen(false); }

    public void Toggle()
    {
        if (open) Close(); else Open();
    }

    public bool IsOpen() { return open; }

    void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void OnDestroy()
    {
        // The listener is removed with the same trickle phase it was registered with; otherwise it
        // stays attached.
        if (appRoot != null)
            appRoot.UnregisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Closing an open naming popup avoids leaving it floating after this component is gone.
        if (textureSection != null && textureSection.namingDropdown != null)
            textureSection.namingDropdown.ClosePopup();
        if (window != null) window.RemoveFromHierarchy();
    }

    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    void BuildWindow()
    {
        // Rebuilding removes the previous window first, so only one export window ever sits in the
        // host.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "export-window";
        window.AddToClassList("mesh-panel");
        window.style.position       = Position.Absolute;
        window.style.width          = windowWidth;
        window.style.maxHeight      = Length.Percent(92f);
        window.style.display        = DisplayStyle.None;
        window.style.borderTopWidth = window.style.borderBottomWidth = 2f;
        window.style.borderLeftWidth = window.style.borderRightWidth = 2f;
        window.style.borderTopColor  = window.style.borderBottomColor = ForkGreen;
        window.style.borderLeftColor = window.style.borderRightColor  = ForkGreen;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close without exporting");
        header.Add(closeBox);

        var title = new Label("Export");
        title.AddToClassList("mesh-panel-title");
        // With picking ignored, presses on the title and spacer target the header itself, so they
        // start a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp,   TrickleDown.NoTrickleDown);
        window.Add(header);

        body = new ScrollView(ScrollViewMode.Vertical);
        body.style.flexGrow  = 1f;
        body.style.minHeight = 200f;
        // The window as a whole is capped at 92% of its parent; this separately caps the scroll
        // area so long checklists scroll instead of pushing the footer away.
        body.style.maxHeight = 620f;
        window.Add(body);

        // An icon is exported whole, so the sections below do not apply to it.
        // SyncIconMode hides them while one is loaded, and this note takes their
        // place so the window is never just an empty rectangle.
        iconNote = new Label("");
        iconNote.style.marginLeft   = 12f;
        iconNote.style.marginRight  = 12f;
        iconNote.style.marginTop    = 10f;
        iconNote.style.marginBottom = 4f;
        iconNote.style.fontSize     = 11f;
        iconNote.style.color        = textColor;
        iconNote.style.whiteSpace   = WhiteSpace.Normal;
        iconNote.style.display      = DisplayStyle.None;
        body.Add(iconNote);

        meshSection = new ExportWindowMeshSection();
        meshSection.Build(body, this);

        textureSection = new ExportWindowTextureSection();
        textureSection.Build(body, this);

        destination = new ExportWindowDestination();
        destination.Build(body, this);

        specialSection = new ExportWindowSpecialSection();
        specialSection.Build(body, this);

        // ---- footer ----
        var footer = new VisualElement();
        footer.style.flexDirection  = FlexDirection.Row;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.alignItems     = Align.Center;
        footer.style.marginLeft   = 12f;
        footer.style.marginRight  = 12f;
        footer.style.marginTop    = 8f;
        footer.style.marginBottom = 12f;

        footStatus = new Label("");
        footStatus.style.fontSize    = 10f;
        footStatus.style.color       = textDimColor;
        footStatus.style.flexShrink  = 1f;
        footStatus.style.whiteSpace  = WhiteSpace.Normal;
        footStatus.style.marginRight = 8f;
        footer.Add(footStatus);

        // "Export..." while no folder is set - pressing it then asks where first.
        // Refresh switches it to plain "Export" once a folder is known.
        exportBtn = new Button(OnExport);
        exportBtn.text = "Export...";
        exportBtn.AddToClassList("mesh-btn-row");
        exportBtn.AddToClassList("mesh-btn-green");
        exportBtn.style.flexShrink = 0f;
        exportBtn.tooltip = "Write the files listed above.";
        footer.Add(exportBtn);

        window.Add(footer);

        // Size changes while wantCenter is still true re-centre the window, covering the first
        // open before layout has run.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter) CenterWindow();
        });

        if (host != null) host.Add(window);
        built = true;
    }

    /// <summary>Re-read the plan into the widgets whose state is derived from it:
    /// the destination's file list, the texture section's summary line, the footer
    /// status and the Export button's label and enabled state.
    /// </summary>
    public void Refresh()
    {
        if (!built) return;

        if (destination    != null) destination.RefreshFiles();
        if (textureSection != null) textureSection.RefreshWritesLine();

        int usable = destination != null ? destination.FileCount() : 0;
        bool folderSet = !string.IsNullOrEmpty(plan.folder);
        bool icon = IconActive();
        // An icon export does not depend on the checkboxes.
        bool enabled = icon ? usable > 0 : (usable > 0 && plan.WritesAnything());

        if (exportBtn != null)
        {
            exportBtn.text = folderSet ? "Export" : "Export...";
            exportBtn.SetEnabled(enabled);
            // The dimmed opacity makes the disabled state visible, since theme classes may not
            // style it.
            exportBtn.style.opacity = enabled ? 1f : 0.45f;
        }

        if (footStatus != null)
        {
            if (icon)
            {
                footStatus.text = folderSet ? "" : "Export will ask where.";
                // In icon mode the later messages about checkboxes and STL do not apply, so they
                // are skipped.
                return;
            }
            if (!plan.WritesAnything())
                footStatus.text = "Nothing selected to write.";
            else if (!folderSet)
                footStatus.text = "Export will ask where.";
            else if (plan.meshFormat == MeshExportFormat.Stl)
                footStatus.text = "STL carries geometry only.";
            else
                footStatus.text = "";
        }
    }

    // ---------------------------------------------------------------------
    // Icon mode
    //
    // A loaded icon is exported whole through the icon exporter, and nothing
    // else rides along with it.
    // ---------------------------------------------------------------------

    public bool IconActive()
    {
        return iconController != null && iconExporter != null && iconController.IsIconLoaded();
    }

    /// <summary>While an icon is loaded, hide the mesh, texture and special
    /// sections and show the note describing the icon export instead.</summary>
    void SyncIconMode()
    {
        bool icon = IconActive();
        if (meshSection    != null && meshSection.root    != null) meshSection.root.style.display    = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (textureSection != null && textureSection.root != null) textureSection.root.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (specialSection != null && specialSection.root != null) specialSection.root.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
        if (iconNote != null)
        {
            iconNote.style.display = icon ? DisplayStyle.Flex : DisplayStyle.None;
            // The text is rebuilt on each sync, so a size or mode changed under the viewport shows
            // on the next open.
            if (icon) iconNote.text =
                "You have selected to export this as: " + iconController.ModeLabel() + ", " + iconController.exportSize +"x"+iconController.exportSize+"\n"+
                "You can change this at the bottom of the 3D viewport below the icon.";
        }
    }

    // ---------------------------------------------------------------------
    // Queries / handlers
    // ---------------------------------------------------------------------

    /// <summary>The fallback file name: the current model's name, or "Texture"
    /// when there is none.</summary>
    public string ModelName()
    {
        if (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
            return appManager.currentModelName;
        return "Texture";
    }

    public MeshExportFormat ImportedFormat()
    {
        if (modelImporter == null || string.IsNullOrEmpty(modelImporter.currentFilePath))
            return MeshExportFormat.None;
        // With no imported file path, the imported format is None.
        return ExportPlan.FromExtension(System.IO.Path.GetExtension(modelImporter.currentFilePath));
    }

    void OnExport()
    {
        // A loaded icon is exported on its own; the other sections are hidden
        // then (SyncIconMode), so nothing else is written.
        if (IconActive())
        {
            // The icon path skips the runner and the WritesAnything check, since the checkboxes do
            // not apply to an icon.
            if (string.IsNullOrEmpty(plan.folder))
            {
                if (destination != null) destination.Browse();
                // An empty folder after Browse means the picker was cancelled, so nothing is
                // written and the window stays open.
                if (string.IsNullOrEmpty(plan.folder)) return;
            }
            bool ioOk = iconExporter.ExportTo(plan.folder, plan.stem);
            // Same rule as the runner path below: only a successful write closes
            // the window and remembers the folder.
            if (ioOk) { UserPreferences.SaveExportWindowFolder(plan.folder); Close(); }
            return;
        }

        if (runner == null)
        {
            Report("Export is not wired.");
            return;
        }
        // Checked before asking for a folder, so the picker never opens for an export that would
        // write nothing.
        if (!plan.WritesAnything()) { Report("Nothing selected to write."); return; }

        if (string.IsNullOrEmpty(plan.folder))
        {
            if (destination != null) destination.Browse();
            if (string.IsNullOrEmpty(plan.folder)) return;
        }

        // Stay open until the runner is done, so the user sees it working.
        if (runner.Run(plan, (ok, summary) =>
        {
            if (ok)
            {
                // The folder is kept past a close so the next export does not
                // have to pick it again.
                UserPreferences.SaveExportWindowFolder(plan.folder);
                Close();
            }
        }))
            Report("Exporting...");
    }

    // ---------------------------------------------------------------------
    // Shared bits the section builders call back into
    // ---------------------------------------------------------------------

    public static Label SectionLabel(string text, float marginTop)
    {
        var label = new Label(text);
        label.AddToClassList("mesh-section-label");
        label.style.marginTop    = marginTop;
        label.style.marginBottom = 4f;
        return label;
    }

    /// <summary>Tight vertical spacing for a checklist toggle, with its label in
    /// the window's text colour and size.</summary>
    public static void StyleToggle(Toggle t, ExportWindow win)
    {
        t.style.marginLeft   = 0f;
        t.style.marginTop    = 2f;
        t.style.marginBottom = 2f;
        var lbl = t.Q<Label>();
        if (lbl != null)
        {
            lbl.style.color        = win.textColor;
            lbl.style.fontSize     = 11f;
            lbl.style.minWidth     = 0f;
            lbl.style.marginRight  = 6f;
        }
    }

    // ---------------------------------------------------------------------
    // Dragging
    // ---------------------------------------------------------------------
    void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // Presses on the close button, or on its direct child, must not start a drag, or the
        // capture would take the click away from the button.
        if (target != null && (target == closeBox || target.parent == closeBox)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing keeps move and up events coming to the header when the pointer leaves it
        // mid-drag, so a fast drag does not stall or leave dragging stuck on.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second touch or pen is
        // ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Once the user drags, CenterWindow stops repositioning the window, even on later geometry
        // changes.
        userMoved = true;
        // resolvedStyle.left/top are NaN until the window has been positioned explicitly, so the
        // laid-out position is the starting point for the first drag.
        float left = window.resolvedStyle.left;
        float top  = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top))  top  = window.layout.y;
        left += dx; top += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // Max(0) keeps the clamp range valid when the window is larger than the parent.
            // Example: parent 800, window 560 gives maxLeft 240; parent 400 gives 0, not -160.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width  - window.layout.width);
            float maxTop  = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top  = Mathf.Clamp(top,  0f, maxTop);
        }
        window.style.left = left; window.style.top = top;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;
        float w = window.layout.width, h = window.layout.height;
        float pw = parent.contentRect.width, ph = parent.contentRect.height;
        // Before the first layout pass the sizes are NaN or near zero. Returning here leaves
        // wantCenter true, so the GeometryChanged callback registered in BuildWindow retries once
        // real sizes exist.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;
        // Example: a 1000-wide parent and a 560-wide window give left = (1000 - 560) * 0.5 = 220.
        // Max(0) pins a window wider than its parent to the left edge instead of a negative
        // offset.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top  = Mathf.Max(0f, (ph - h) * 0.5f);
        // Centering happens once per component. Later Opens return early in CenterWindow, so the
        // window reopens where it was last placed.
        wantCenter = false;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // The root listener stays registered while closed, so this guard keeps Escape free for
        // other UI.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
    }

    public void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log("[ExportWindow] " + msg);
    }
}
