/*
 * Builds and runs a floating settings row that appears only while the tools panel reports the
 * "multiverse" tool. The row holds a source dropdown, three value chips and a warning label.
 * Update polls every frame. It finds missing scene components, shows or hides the row when the
 * tool changes, and rebuilds the dropdown when the active layer or the layer count moves;
 * LayerManager's OnLayersChanged also triggers a rebuild. Each dropdown row is mirrored in
 * rowToLayerIndex, so a pick can be routed to a layer, the reference mesh or an image file on the
 * brush. Status text comes from the brush's idle reason unless an action message is holding the
 * label for four seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Multiverse-brush option bar: "Source:" dropdown + Size / Hard / Opacity settings chips.</summary>
public class MultiverseOptionBar : MonoBehaviour
{
    /// <summary>
    /// Visibility depends only on whether CurrentTool equals "multiverse". Initialize normally sets
    /// this field.
    /// </summary>
    public ToolsPanel toolsPanel;
    public UIDocument uiDocument;
    public LayerManager layerManager;
    public MultiverseBrushController brush;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    /// <summary>
    /// ResolveRefs never fills this field or the other fields in this group. If referenceLoader is
    /// left null, the reference row is never pickable and the default source never uses a reference
    /// mesh.
    /// </summary>
    public ReferenceMeshLoader referenceLoader;
    public ReferenceMeshSource referenceSource;
    public MultiverseCorrBaker corrBaker;
    /// <summary>
    /// When both this and paintEngine are set, the cache is validated on every status refresh. Its
    /// staleness then feeds the brush's foreignSourceProblem.
    /// </summary>
    public MultiverseCorrCache corrCache;
    public BakeProgressDialogController bakeDialog;
    public SidebarController sidebar;

    /// <summary>
    /// These are the bounds of the Size chip, in world units, passed straight to BuildChip.
    /// </summary>
    public float sizeMin = 0.001f;
    public float sizeMax = 1f;

    private VisualElement barRoot;
    private DarkDropdown sourceDrop;
    private Label statusLabel;
    private PopupChipBar chipBar;

    /// <summary>
    /// The list has one entry per dropdown row, indexed by row. Each value is a layer index (0 or
    /// more) or one of the negative Row markers below.
    /// </summary>
    private readonly List<int> rowToLayerIndex = new List<int>();
    /// <summary>
    /// Starting at -2 and -1 makes the first Update comparison differ from any real snapshot, even
    /// -1 and 0 from a missing LayerManager, so the first shown frame always rebuilds.
    /// </summary>
    private int lastActiveIndex = -2;
    private int lastLayerCount = -1;

    public void Initialize(UIDocument doc, ToolsPanel tools) { uiDocument = doc; toolsPanel = tools; ResolveRefs(); Subscribe(); }

    /// <summary>
    /// This runs every frame and at the start of each handler. Each lookup only happens while its
    /// field is still null. FindObjectOfType(true) also finds components on inactive objects.
    /// </summary>
    private void ResolveRefs()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (brush == null) brush = FindObjectOfType<MultiverseBrushController>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>(true);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
    }

    /// <summary>
    /// Subscribe is called every frame, so this flag keeps the handler from being added more than
    /// once.
    /// </summary>
    private bool subscribed;

    private void Subscribe()
    {
        // If LayerManager has not been found yet, nothing is recorded, and the next Update tries
        // again.
        if (subscribed || layerManager == null) return;
        layerManager.OnLayersChanged += RebuildSourceList;
        subscribed = true;
    }

    private void OnDestroy()
    {
        // Tears down in three steps: unsubscribe from layer changes, detach the row from the UI
        // tree, and destroy the image texture this component loaded and owns.
        if (subscribed && layerManager != null) layerManager.OnLayersChanged -= RebuildSourceList;
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
        if (loadedImageSource != null) Destroy(loadedImageSource);
    }

    private bool shown;

    private void Update()
    {
        ResolveRefs();
        Subscribe();

        // Comparing against the cached shown flag means the show/hide work runs only on a tool
        // switch, not every frame.
        bool active = toolsPanel != null && toolsPanel.CurrentTool == "multiverse";
        // The second clause covers the case where EnsureBar returned early because the document
        // root was not ready. shown is already true then, so it retries on each frame until the
        // bar exists.
        if (active != shown || (active && barRoot == null))
        {
            if (active)
            {
                EnsureBar();
                // The default source is applied before the list is built, so the dropdown's
                // selected row already reflects it.
                ApplyDefaultSource();
                RebuildSourceList();
                if (barRoot != null) barRoot.style.display = DisplayStyle.Flex;
                if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            }
            else if (barRoot != null)
            {
                barRoot.style.display = DisplayStyle.None;
                if (chipBar != null) chipBar.ClosePopup();
            }
            shown = active;
        }
        if (!shown) return;

        if (chipBar != null) chipBar.Tick(barRoot);

        int active2 = layerManager != null ? layerManager.GetActiveLayerIndex() : -1;
        int count = layerManager != null ? layerManager.GetLayerCount() : 0;
        // The comparison uses the snapshot stored by the last RebuildSourceList. If the active
        // layer changes from 2 to 1, or the count changes from 3 to 4, the list rebuilds within
        // one frame whether or not the event fired.
        if (active2 != lastActiveIndex || count != lastLayerCount) RebuildSourceList();
        RefreshStatus();
    }

    // =================================================================
    // BUILD
    // =================================================================

    private void EnsureBar()
    {
        // EnsureBar can be called repeatedly; it builds once. Without a document root it leaves
        // barRoot null, which is the retry signal for Update.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        // The first named container found wins. If none of them exists, the bar goes directly on
        // the root.
        VisualElement parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "multiverse-options";
        // The full-width wrapper ignores picking so clicks beside the centred row reach what lies
        // beneath. The row itself keeps the default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        var barStyle = barRoot.style;
        barStyle.flexDirection = FlexDirection.Row;
        barStyle.justifyContent = Justify.Center;
        barStyle.alignItems = Align.Center;

        VisualElement row = new VisualElement();
        var rowStyle = row.style;
        rowStyle.flexDirection = FlexDirection.Row;
        rowStyle.alignItems = Align.Center;
        rowStyle.paddingLeft = 10f;
        rowStyle.paddingRight = 10f;
        rowStyle.paddingTop = 5f;
        rowStyle.paddingBottom = 5f;
        rowStyle.height = 48f;
        rowStyle.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        rowStyle.borderTopLeftRadius = 10f;
        rowStyle.borderTopRightRadius = 10f;
        rowStyle.borderBottomLeftRadius = 10f;
        rowStyle.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        rowStyle.borderTopWidth = 1f;
        rowStyle.borderBottomWidth = 1f;
        rowStyle.borderLeftWidth = 1f;
        rowStyle.borderRightWidth = 1f;
        rowStyle.borderTopColor = border;
        rowStyle.borderBottomColor = border;
        rowStyle.borderLeftColor = border;
        rowStyle.borderRightColor = border;

        {
            var hint = new Label("Source:");
            hint.pickingMode = PickingMode.Ignore;
            hint.style.color = BarText;
            hint.style.fontSize = 12f;
            hint.style.marginRight = 8f;
            hint.style.whiteSpace = WhiteSpace.NoWrap;
            row.Add(hint);
        }

        sourceDrop = new DarkDropdown();
        sourceDrop.name = "multiverse-source-dropdown";
        sourceDrop.placeholder = "Pick a source";
        sourceDrop.theme = theme;
        sourceDrop.style.minWidth = 190f;
        sourceDrop.style.marginRight = 12f;
        sourceDrop.onIndexChanged += OnSourceRowPicked;
        row.Add(sourceDrop);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft = 6f;
        chipBar.compactPaddingRight = 7f;

        // Each chip gets a getter, a setter and a formatter. When decalSettings is missing, the
        // getters fall back to 0.25, 0.5 and 1, and the setters skip decalSettings but still reach
        // paintEngine and preferences.
        row.Add(chipBar.BuildChip("Size", sizeMin, sizeMax,
            () => decalSettings != null ? decalSettings.radius : 0.25f, ApplySize, (v) => v.ToString("0.000"),
            "Size: the brush radius, in world units - the same Size the other brushes use."));

        row.Add(chipBar.BuildChip("Hard", 0f, 1f,
            () => decalSettings != null ? decalSettings.edgeHardness : 0.5f, ApplyHardness, (v) => v.ToString("0.00"),
            "Hardness - edge hardness of the transfer: soft feathered edge (0) to a crisp edge (1). The preview circle shows this same edge."));

        row.Add(chipBar.BuildChip("Opacity", 0f, 1f,
            () => decalSettings != null ? decalSettings.opacity : 1f, ApplyOpacity, (v) => v.ToString("0.00"),
            "Opacity: how strongly the source pixels are laid down. The source layer's OWN opacity and blend mode are ignored on purpose - the stroke is shaped only by Size, Hardness and this."));

        // The popup is created after all chips are registered.
        chipBar.EnsurePopup();

        // status text - empty unless something is wrong, so it takes no room when fine
        statusLabel = new Label("");
        statusLabel.pickingMode = PickingMode.Ignore;
        // Hidden until SetStatus gets non-empty text.
        statusLabel.style.color = WarnText;
        statusLabel.style.fontSize = 11f;
        statusLabel.style.marginLeft = 12f;
        statusLabel.style.whiteSpace = WhiteSpace.NoWrap;
        row.Add(statusLabel);

        barRoot.Add(row);
        parent.Add(barRoot);
        // The row starts hidden; Update switches it to Flex once the multiverse tool is active.
        barRoot.style.display = DisplayStyle.None;
    }

    // =================================================================
    // SOURCE LIST
    // =================================================================

    // texts, row kinds, pickable flags and rowToLayerIndex are filled in the same
    // order, one entry per dropdown row. Special rows map to these values.
    private const int RowDivider = -100;
    /// <summary>
    /// These markers are negative so they can never equal a layer index. They also differ from -1,
    /// which ResolveSourceIndex may return, so a missing source matches no row.
    /// </summary>
    private const int RowReferenceMesh = -101;
    private const int RowImageFile = -102;

    // divider rows: live as values so DarkDropdown's row/value pairing holds, but never pickable
    private const string DividerRow = "";

    /// <summary>
    /// This texture belongs to this component. It is destroyed when replaced by another image and
    /// in OnDestroy.
    /// </summary>
    private Texture2D loadedImageSource;

    public void RebuildSourceList()
    {
        // Before EnsureBar has run there is no dropdown, and the call does nothing.
        if (sourceDrop == null) return;

        rowToLayerIndex.Clear();
        var texts = new List<string>();
        var kinds = new List<DarkDropdown.RowKind>();
        var pick = new List<bool>();

        int count = layerManager != null ? layerManager.GetLayerCount() : 0;
        int active = layerManager != null ? layerManager.GetActiveLayerIndex() : -1;
        // Storing the snapshot here lets Update's polling detect the next change.
        lastActiveIndex = active;
        lastLayerCount = count;

        // Top row is the current layers, top layer first (same order as the panels)
        texts.Add("LAYERS"); kinds.Add(DarkDropdown.RowKind.Header); pick.Add(false); rowToLayerIndex.Add(RowDivider);
        // With three layers and layer 1 active, rows come out as: 0 header, 1 layer 2, 2 "layer 1
        // active" (not pickable), 3 layer 0, 4 separator, 5 header, 6 reference mesh, 7 image
        // file.
        for (int i = count - 1; i >= 0; i--)
        {
            string name = layerManager.GetLayerName(i);
            // Unnamed layers get a 1-based label, so index 0 shows as "Layer 1".
            if (string.IsNullOrEmpty(name)) name = "Layer " + (i + 1);
            bool isActive = i == active;
            if (isActive) name += "   active";
            else if (!layerManager.IsLayerVisible(i)) name += "   hidden";

            texts.Add(name);
            kinds.Add(DarkDropdown.RowKind.Item);
            pick.Add(!isActive); // you cannot transfer a layer onto itself
            rowToLayerIndex.Add(i);
        }
        // The placeholder row maps to RowDivider, so a stray pick on it only resyncs the list.
        if (count == 0) { texts.Add("No layers"); kinds.Add(DarkDropdown.RowKind.Item); pick.Add(false); rowToLayerIndex.Add(RowDivider); }

        texts.Add(DividerRow); kinds.Add(DarkDropdown.RowKind.Separator); pick.Add(false); rowToLayerIndex.Add(RowDivider);

        texts.Add("OTHER SOURCES"); kinds.Add(DarkDropdown.RowKind.Header); pick.Add(false); rowToLayerIndex.Add(RowDivider);

        bool hasRef = referenceLoader != null && referenceLoader.HasReference();
        // Without a reference the row stays in place as a hint but is not pickable.
        texts.Add(hasRef ? "Reference mesh: " + referenceLoader.ReferenceFileName() : "Reference mesh - load one in Meshes");
        kinds.Add(DarkDropdown.RowKind.Item); pick.Add(hasRef); rowToLayerIndex.Add(RowReferenceMesh);

        texts.Add("Image file..."); kinds.Add(DarkDropdown.RowKind.Item); pick.Add(true); rowToLayerIndex.Add(RowImageFile);

        // All three setters receive lists of the same length, which keeps row kinds and pick flags
        // aligned with the texts.
        sourceDrop.SetChoices(texts);
        sourceDrop.SetRowKinds(kinds);
        sourceDrop.SetPickable(pick);

        // show what is actually being transferred, including the two sources that are
        // not a layer
        int show = -1;
        // Projected mode comes from the reference mesh even when no foreign texture is set, so it
        // counts on its own.
        bool otherSourceShown = brush != null && brush.mode == MultiverseBrushController.CorrespondenceMode.Projected;
        if (brush != null && brush.foreignSource != null || otherSourceShown)
        {
            // Projected or Mapped modes select the reference-mesh row. Any other foreign texture,
            // such as the Identity image, selects the image-file row.
            int special = otherSourceShown || brush.mode == MultiverseBrushController.CorrespondenceMode.Mapped
                ? RowReferenceMesh
                : RowImageFile;
            for (int i = 0; i < rowToLayerIndex.Count; i++)
                if (rowToLayerIndex[i] == special) { show = i; break; }
        }
        else
        {
            // If the brush resolves to no layer, or to a layer that has no row, show stays -1 and
            // the dropdown selects nothing.
            int layerIndex = brush != null ? brush.ResolveSourceIndex() : -1;
            for (int i = 0; i < rowToLayerIndex.Count; i++)
                if (rowToLayerIndex[i] == layerIndex) { show = i; break; }
        }
        sourceDrop.SetIndex(show);
    }

    /// <summary>Called when the reference mesh changes, so the source list and the
    /// brush's source follow it at once instead of waiting for the next Update.</summary>
    public void OnReferenceChanged()
    {
        ResolveRefs();
        // if the source was the reference and the reference went away, drop it
        // rather than leaving the panel naming a source that no longer exists
        if (brush != null && (brush.mode == MultiverseBrushController.CorrespondenceMode.Projected
                              || (brush.foreignSource != null && brush.mode == MultiverseBrushController.CorrespondenceMode.Mapped)))
        {
            // The brush's source is cleared only when it depended on the reference and no
            // reference is loaded. A layer or image source survives a reference change.
            if (referenceLoader == null || !referenceLoader.HasReference())
            {
                brush.ClearSource();
                SetTransientStatus("The reference mesh is gone - pick a source");
            }
        }
        RebuildSourceList();
    }

    private void OnSourceRowPicked(int row)
    {
        ResolveRefs();

        // Indexes outside the current mapping come from a list that has since been rebuilt.
        if (row < 0 || row >= rowToLayerIndex.Count)
        {
            // stale rows: the dropdown still held the previous list and the layer
            // snapshot changed under it - re-sync and say so
            RebuildSourceList();
            SetTransientStatus("That row is gone - the layer list changed. Pick again");
            return;
        }

        if (brush == null)
        {
            RebuildSourceList();
            SetTransientStatus("Multiverse brush not found in the scene - source NOT set");
            // Logged as an error as well as shown, because the pick is dropped entirely.
            Debug.LogError("[MultiverseOptionBar] No MultiverseBrushController - the source pick was discarded. TestSceneSetup did not wire it and FindObjectOfType found nothing.");
            return;
        }

        int layerIndex = rowToLayerIndex[row];

        // Divider rows with no brush call: resyncing the list is not a pick,
        // and clearing the source to resync it would wipe a good source by accident
        if (layerIndex == RowDivider) { RebuildSourceList(); return; }

        // The special rows branch off before the active-layer check, since their markers are not
        // layer indexes.
        if (layerIndex == RowReferenceMesh) { PickReferenceMesh(); return; }
        if (layerIndex == RowImageFile)    { PickImageFile(); return; }

        // This repeats the non-pickable flag as a guard in case the active layer changed after the
        // list was built.
        if (layerManager != null && layerIndex == layerManager.GetActiveLayerIndex())
        {
            RebuildSourceList();
            SetTransientStatus("That is the ACTIVE layer - you cannot paint it from itself. Pick another");
            return;
        }

        // The list is rebuilt right after, so the selected row reflects what the brush actually
        // accepted.
        brush.SetSourceLayerIndex(layerIndex);
        RebuildSourceList();

        // say what later problems were caused by, instead of failing silently
        if (brush.SourceLooksEmpty())
        {
            // Emptiness is checked before acceptance, so an empty layer the brush did take still
            // gets the more specific message.
            SetTransientStatus("\"" + brush.SourceLayerName() + "\" is EMPTY - there is nothing on it to transfer. Paint that layer first");
            return;
        }

        // The brush did not take this layer - say so
        if (brush.ResolveSourceIndex() != layerIndex)
        {
            SetTransientStatus("Source could not be set - pick another layer");
            return;
        }
        // Clearing the timer lets RefreshStatus take the label back on the next frame.
        transientUntil = 0f;
        SetStatus("");
    }

    // the other two kinds of source: the reference mesh and an image file
    private void PickReferenceMesh()
    {
        ResolveRefs();
        if (referenceLoader == null || !referenceLoader.HasReference())
        {
            RebuildSourceList();
            SetTransientStatus("No reference mesh loaded - use Meshes > Reference Mesh > Load Reference");
            RevealReferenceSection();
            return;
        }
        // This relies on its callers having checked for a brush; both callers return earlier when
        // brush is null.
        brush.SetProjectedSource(referenceLoader.ReferenceFileName());
        RebuildSourceList();
        SetTransientStatus("Source: " + referenceLoader.ReferenceFileName() + " - transfers what you can see from here");
    }

    private void PickImageFile()
    {
        ResolveRefs();
        var filters = ImageFileExtensions.Filters("Images");

        string folder = ImageDialogFolder.Start();
        // Single selection. A null result, an empty list or an item without data counts as a
        // cancel, and the list is only resynced.
        IList<ItemWithStream> picked = NativeDialogs.OpenFilePanel("Load Source Image", folder, filters, false);
        if (picked == null || picked.Count == 0 || !picked[0].HasData)
        {
            RebuildSourceList();
            return;
        }

        // The picked item's Name is used as the file path for loading and for the displayed file
        // name.
        string filePath = picked[0].Name;

        var tex = ImageFileLoader.Load(filePath);
        if (tex == null)
        {
            RebuildSourceList();
            ImageLoadAlert.Failure(filePath);
            return;
        }

        // clamped and bilinear-filtered when sampled at the model's UVs
        tex.wrapMode = TextureWrapMode.Clamp;
        // Clamp stops UVs at the edges from wrapping to the opposite side of the image.
        tex.filterMode = FilterMode.Bilinear;

        // The previous image is destroyed before the new one replaces it, so only one loaded
        // source texture is alive at a time.
        if (loadedImageSource != null) Destroy(loadedImageSource);
        loadedImageSource = tex;

        // Identity mode samples the image at the target model's own UVs. RebuildSourceList maps
        // this to the image-file row.
        brush.SetForeignSource(tex, MultiverseBrushController.CorrespondenceMode.Identity, Path.GetFileName(filePath));
        RebuildSourceList();
        SetTransientStatus("Source: " + Path.GetFileName(filePath) + " - sampled at this model's own UVs");
    }

    // A reference model is loaded from the Meshes sidebar - bring that section in front
    private void RevealReferenceSection()
    {
        // Switches to the Meshes mode and expands the reference section, where a reference can be
        // loaded.
        if (modeController != null) modeController.SetMode(ModeController.UIMode.Meshes);
        if (sidebar != null && sidebar.referenceMeshSection != null) sidebar.referenceMeshSection.SetCollapsed(false);
    }

    // =================================================================
    // STATUS
    // =================================================================

    public ModeController modeController;
    private string lastStatus;
    /// <summary>
    /// Keeps ApplyDefaultSource to a single successful run per component lifetime.
    /// </summary>
    private bool defaultSourceApplied;

    /// <summary>The Multiverse brush needs a source at all times, or its every stroke errors.
    /// Apply a default that CAN be valid: the reference mesh if one is loaded,
    /// otherwise the bottom layer. Only runs once - after that the user owns
    /// the choice, and clobbering a deliberate pick on every tool switch would be rude.</summary>
    public void ApplyDefaultSource()
    {
        if (defaultSourceApplied) return;
        ResolveRefs();
        if (brush == null) return;
        // The flag is only set once a brush exists, so a brush that is found late still gets its
        // default.
        defaultSourceApplied = true;

        // already set (restored from the last session) - leave it alone
        if (brush.HasUsableSource()) return;

        // A loaded reference wins over layers as the default.
        if (referenceLoader != null && referenceLoader.HasReference()) { PickReferenceMesh(); return; }

        if (layerManager == null) return;
        int count = layerManager.GetLayerCount();
        if (count <= 0) return;

        int active = layerManager.GetActiveLayerIndex();
        // With the bottom layer active, using it as the source would paint a layer from itself, so
        // no default is set.
        if (active == 0) return; // the bottom layer is the active one - leave it for the user
        brush.SetSourceLayerIndex(0);
    }

    /// <summary>
    /// This uses unscaled time, so a timeScale of zero does not freeze the four-second hold.
    /// </summary>
    private float transientUntil;

    private void RefreshStatus()
    {
        // an action result is worth more than the idle state - don't stamp over it
        if (Time.unscaledTime < transientUntil) return;

        // The cache is validated against the paint engine before its staleness is read below.
        if (corrCache != null && paintEngine != null) corrCache.ValidateAgainst(paintEngine);

        // For a mapped reference source, staleness becomes the brush's problem text; a fresh cache
        // clears it to empty.
        if (brush != null && brush.foreignSource != null && brush.mode == MultiverseBrushController.CorrespondenceMode.Mapped && corrCache != null)
            brush.foreignSourceProblem = corrCache.IsStale() ? corrCache.staleReason + " - pick the reference again to rebake" : "";

        // An empty reason hides the label. Any reason the brush gives is shown as a warning.
        string whyStoodDown = brush != null ? brush.StandDownReason() : "";
        SetStatus(whyStoodDown);
    }

    private void SetTransientStatus(string text)
    {
        // For example, a message set at t=10s holds the label until t=14s; RefreshStatus returns
        // early until then.
        transientUntil = Time.unscaledTime + 4f;
        SetStatus(text);
    }

    private void SetStatus(string text)
    {
        if (statusLabel == null) return;
        // Skipping unchanged text avoids rewriting the label every frame. lastStatus starts null,
        // so the first "" still applies and hides the label.
        if (text == lastStatus) return;
        lastStatus = text;
        statusLabel.text = text ?? "";
        statusLabel.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // =================================================================
    // APPLY
    // =================================================================

    private void ApplySize(float v)
    {
        // Size goes to three places: the decal settings read by the chip getter, the paint engine,
        // and saved preferences. The hardness and opacity setters follow the same pattern.
        if (decalSettings != null) decalSettings.radius = v;
        if (paintEngine != null) paintEngine.SetBrushSize(v);
        UserPreferences.SaveBrushRadius(v);
    }

    private void ApplyHardness(float v)
    {
        if (decalSettings != null) decalSettings.edgeHardness = v;
        if (paintEngine != null) paintEngine.SetBrushHardness(v);
        UserPreferences.SaveBrushHardness(v);
    }

    private void ApplyOpacity(float v)
    {
        if (decalSettings != null) decalSettings.opacity = v;
        if (paintEngine != null) paintEngine.SetBrushOpacity(v);
        UserPreferences.SaveBrushOpacity(v);
    }

    // =================================================================
    // DEBUG
    // =================================================================

    public string DebugState()
    {
        // -99 marks a missing dropdown, separate from the dropdown's own "no selection" index.
        int row = sourceDrop != null ? sourceDrop.GetIndex() : -99;
        string rowTxt = sourceDrop != null ? sourceDrop.GetValue() : "(no dropdown)";
        return "barBuilt=" + (barRoot != null)
            + " visible=" + shown
            + " brushLinked=" + (brush != null)
            + " rows=" + rowToLayerIndex.Count
            + " dropdownRow=" + row
            + " showing=\"" + rowTxt + "\" -> layerIndex=" + (row >= 0 && row < rowToLayerIndex.Count ? rowToLayerIndex[row] : -1);
    }

    // =================================================================
    // ICON - two overlapping rings with the lens between them filled,
    // used when no icon asset is found.
    // =================================================================

    private static Texture2D iconCache;

    public static Texture2D MultiverseIcon()
    {
        // The asset is looked up on every call before the cache, so an icon asset always takes
        // priority over the generated one.
        var asset = Resources.Load<Texture2D>("Icons/multiverse");
        if (asset != null) return asset;
        if (iconCache != null) return iconCache;
        iconCache = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var pixels = new Color32[64 * 64];
        Color32 ink = new Color32(255, 255, 255, 255);
        // The centres are 14 px apart with radius 17, so the circles overlap in a lens. Each ring
        // is drawn where the distance is within 2 px of r, a band about 4 px wide.
        float cxL = 25f, cxR = 39f, cy = 32f, r = 17f, thick = 2.0f;
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // Distances are measured from pixel centres, which keeps the shape symmetric about x =
            // 32.
            float px = x + 0.5f, py = y + 0.5f;
            float dL = Mathf.Sqrt((px - cxL) * (px - cxL) + (py - cy) * (py - cy));
            float dR = Mathf.Sqrt((px - cxR) * (px - cxR) + (py - cy) * (py - cy));
            bool ring = Mathf.Abs(dL - r) <= thick || Mathf.Abs(dR - r) <= thick;
            bool lens = dL <= r && dR <= r;
            // Pixels outside both rings and the lens keep the array's default value of fully
            // transparent black.
            if (ring || lens) pixels[y * 64 + x] = ink;
        }
        iconCache.SetPixels32(pixels);
        iconCache.Apply();
        // HideAndDontSave keeps the generated texture out of the hierarchy and out of saved
        // scenes, and stops unused-asset unloading from removing it.
        iconCache.hideFlags = HideFlags.HideAndDontSave;
        return iconCache;
    }

    /// <summary>
    /// BarText is the colour of the "Source:" label; WarnText colours the status label.
    /// </summary>
    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
    private static readonly Color WarnText = new Color(1f, 0.78f, 0.35f, 1f);
}
