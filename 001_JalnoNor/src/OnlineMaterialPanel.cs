using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// The online-material window: a searchable thumbnail grid of CC0 materials from
/// ambientCG and Poly Haven, a detail block for the selected one, and buttons that
/// download it, fill a layer with it or load it onto the brush.
///
/// The window shell comes from <see cref="OnlineMaterialWindowController"/>; this class
/// wires the controls of its UXML and adds a few of its own in code.
///
/// The job it does is small and always the same - show what is available, let the artist
/// pick a material and a size, fetch it once, and lay it down. The catalogue, the downloads
/// and the 3D work each live in their own file.
/// </summary>
public class OnlineMaterialPanel : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Component wiring
    // ------------------------------------------------------------------

    [Header("Services")]
    public OnlineMaterialCatalog catalog;
    public OnlineMaterialDownloader downloader;
    public OnlineMaterialApplier applier;
    [Tooltip("Loads a picked material onto the paintbrush. Every stroke then lays its colour, bumps, roughness, metal and occlusion down together, where the artist paints rather than over a whole part.")]
    public MaterialBrushController materialBrush;
    [Tooltip("Optional. Supplies the credits line under the grid.")]
    public OnlineMaterialCredits credits;
    [Tooltip("Optional. When set, every material the artist picks also lands in this favourites section, below the paint color. Nothing is required here.")]
    public ColorFavoritesController favorites;
    [Tooltip("Optional. Reads a downloaded folder of PBR maps for the Import Folder button.")]
    public MaterialFolderImporter folderImporter;

    public OnlineMaterialWindowController window;
    public UIThemeController theme;
    public StatusBarController statusBar;
    public ProjectManager projectManager;

    // ------------------------------------------------------------------
    // UI tunables
    // ------------------------------------------------------------------

    [Header("UI")]
    [Tooltip("Cap on grid tiles, so an empty search box never builds thousands of them at once.")]
    public int maxTiles = 120;
    [Tooltip("How many thumbnails are downloaded at the same time. Keeps the UI ticking and avoids flooding ambientCG's CDN.")]
    public int maxThumbnailsInFlight = 4;

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    private VisualElement root;

    // True while the pointer is over the slider itself. Changes made with the pointer off
    // it snap to round sizes.
    private bool tilePointerOnSlider = true;
    private Label noticeLabel;
    private TextField searchField;
    private VisualElement providerSlot;
    private DarkDropdown providerDrop;
    private ScrollView grid;
    private VisualElement detail;
    private VisualElement detailThumb;
    private VisualElement detailInfo;
    private Label detailTitle;
    private Label detailAuthor;
    private Label detailProvider;
    private Label detailLicence;
    private Label detailMaps;
    private Label detailTags;
    private Button detailLinkBtn;
    private VisualElement resSlot;
    private DarkDropdown resDrop;
    private Button applyBtn;
    private Button cancelBtn;
    private Button importFolderBtn;
    private Button paintWithBtn;
    private Slider tileSlider;
    private Label tileValue;
    private Button tileAutoBtn;
    private VisualElement progressBar;
    private VisualElement progressFill;
    private Label footer;
    private Label creditsLabel;

    private List<OnlineAsset> shown = new List<OnlineAsset>();
    private readonly List<VisualElement> tiles = new List<VisualElement>();
    private int selectedIndex = -1;

    private string query = "";
    private string providerFilter = "";

    // The "Downloaded" pseudo-provider shows only the materials already on this machine,
    // so offline work has its own picker.
    private bool downloadedOnly;
    public const string DownloadedFilterName = "Downloaded";

    // The single material behind whatever the artist is looking at. Lets Apply reuse the
    // one already in memory instead of downloading it again, and lets a swap dispose it.
    private OnlineMaterialSet currentSet;

    // thumbnail url -> decoded texture. Owned here, destroyed in OnDestroy.
    private readonly Dictionary<string, Texture2D> thumbCache = new Dictionary<string, Texture2D>();
    private readonly List<string> thumbQueue = new List<string>();
    private readonly HashSet<string> thumbRequested = new HashSet<string>();
    private int thumbsInFlight;

    private bool noticeShown;
    private bool suppressCallbacks;

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    /// <summary>
    /// Called once by the window controller, once per window. Subscribes to the catalogue,
    /// downloader, credits and applier, then builds the grid - so if the catalogue already
    /// has a listing in it from an earlier visit, the window comes up populated.
    /// </summary>
    public void Initialize(UIDocument doc, OnlineMaterialCatalog cat, OnlineMaterialDownloader dl,
                           OnlineMaterialApplier app)
    {
        if (cat != null) catalog = cat;
        if (dl != null) downloader = dl;
        if (app != null) applier = app;

        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        noticeLabel   = root.Q<Label>("online-notice");
        grid          = root.Q<ScrollView>("online-grid");
        detail        = root.Q("online-detail");
        detailThumb   = root.Q("online-detail-thumb");
        detailInfo    = root.Q("online-detail-info");
        detailTitle   = root.Q<Label>("online-detail-title");
        detailAuthor  = root.Q<Label>("online-detail-author");
        detailProvider = root.Q<Label>("online-detail-provider");
        detailLicence = root.Q<Label>("online-detail-licence");
        detailMaps    = root.Q<Label>("online-detail-maps");
        detailTags    = root.Q<Label>("online-detail-tags");
        BuildDetailLink();
        progressBar   = root.Q("online-progress");
        progressFill  = root.Q("online-progress-fill");
        footer        = root.Q<Label>("online-footer");
        creditsLabel  = root.Q<Label>("online-credits-line");

        BuildSearchField();
        BuildProviderDropdown();
        BuildResolutionDropdown();
        BuildActions();
        BuildTilingRow();

        if (catalog != null) catalog.OnCatalogChanged += HandleCatalogChanged;
        if (downloader != null) downloader.OnProgressChanged += HandleProgressChanged;
        if (credits != null) credits.OnCreditsChanged += RefreshCreditsLine;
        if (applier != null) applier.OnApplied += RefreshCreditsLine;
        if (folderImporter != null) folderImporter.OnImportFinished += HandleFolderImportFinished;

        // Whatever the artist last chose is remembered, including the "Downloaded" choice.
        string savedFilter = UserPreferences.GetOnlineProvider("");
        // "Downloaded" is saved under the same preference as the site name, so it is split back
        // out here; the site filter stays empty while it is in force.
        downloadedOnly = savedFilter == DownloadedFilterName;
        providerFilter = downloadedOnly ? "" : savedFilter;

        ShowProgress(false);
        RefreshGrid();
        RefreshDetail();
        RefreshCreditsLine();
    }

    private void OnDestroy()
    {
        if (catalog != null)    catalog.OnCatalogChanged -= HandleCatalogChanged;
        if (downloader != null) downloader.OnProgressChanged -= HandleProgressChanged;
        if (credits != null)    credits.OnCreditsChanged -= RefreshCreditsLine;
        if (applier != null)    applier.OnApplied -= RefreshCreditsLine;
        if (folderImporter != null) folderImporter.OnImportFinished -= HandleFolderImportFinished;

        if (providerDrop != null) providerDrop.ClosePopup();
        if (resDrop != null) resDrop.ClosePopup();

        if (currentSet != null)
        {
            // A set that favourites still hold is left alone here; favourites keep it alive after
            // this window is gone.
            if (!favorites || !favorites.HoldsSet(currentSet))
                currentSet.DestroyAll();
            currentSet = null;
        }

        foreach (KeyValuePair<string, Texture2D> kvp in thumbCache)
        {
            if (kvp.Value != null) Destroy(kvp.Value);
        }
        thumbCache.Clear();
    }

    // ------------------------------------------------------------------
    // Toolbar
    // ------------------------------------------------------------------

    private void BuildSearchField()
    {
        searchField = root.Q<TextField>("online-search");
        if (searchField == null) return;

        ToolbarNumberField.Apply(searchField);

        // Every change rebuilds the grid.
        searchField.RegisterValueChangedCallback(evt =>
        {
            if (suppressCallbacks) return;
            query = evt.newValue;
            RefreshGrid();
        });
    }

    private void BuildProviderDropdown()
    {
        providerSlot = root.Q("online-provider-slot");
        if (providerSlot == null) return;

        providerDrop = new DarkDropdown { name = "online-provider-dropdown", theme = theme };
        providerDrop.tooltip = "Show materials from one site, from all of them, or only the ones you have already downloaded.";
        providerDrop.style.minWidth = 130;
        providerDrop.SetChoices(new List<string> { "All sites", "ambientCG", "Poly Haven", DownloadedFilterName });
        providerDrop.SetIndex(IndexForProvider(UserPreferences.GetOnlineProvider("")));
        providerDrop.onIndexChanged += i =>
        {
            // The indices follow the choice order in SetChoices above: 0 all sites, 1 ambientCG, 2
            // Poly Haven, 3 Downloaded. IndexForProvider must keep the same order.
            downloadedOnly = i == 3;
            providerFilter = i == 2 ? "Poly Haven" : (i == 1 ? "ambientCG" : "");
            UserPreferences.SaveOnlineProvider(downloadedOnly ? DownloadedFilterName : providerFilter);
            RefreshGrid();
        };
        providerSlot.Add(providerDrop);
    }

    private int IndexForProvider(string name)
    {
        if (name == "ambientCG")    return 1;
        if (name == "Poly Haven")   return 2;
        if (name == DownloadedFilterName) return 3;
        return 0;
    }

    private void BuildResolutionDropdown()
    {
        resSlot = root.Q("online-res-slot");
        if (resSlot == null) return;

        resDrop = new DarkDropdown { name = "online-res-dropdown", theme = theme };
        resDrop.placeholder = "Pick a material";
        resDrop.tooltip = "Download size. Bigger is not better here - the map is resampled to your paint canvas as soon as it lands.";
        resDrop.style.minWidth = 150;
        resDrop.onIndexChanged += i =>
        {
            OnlineAsset a = SelectedAsset();
            // The dropdown index is also an index into a.offers, because RefreshResolutions builds
            // one label per offer in offer order.
            if (a == null || a.offers == null || i < 0 || i >= a.offers.Count) return;
            UserPreferences.SaveOnlineRes(a.offers[i].resolution);
            RefreshMapLine(a);
            RefreshActionButtons(a);
        };
        resSlot.Add(resDrop);
    }

    private void BuildActions()
    {
        applyBtn  = root.Q<Button>("online-apply-btn");
        cancelBtn = root.Q<Button>("online-cancel-btn");

        if (applyBtn != null) applyBtn.clicked += OnApplyClicked;

        if (cancelBtn != null)
        {
            cancelBtn.clicked += () => { if (downloader != null) downloader.Cancel(); };
            cancelBtn.style.display = DisplayStyle.None;
        }

        BuildImportFolderButton();
        BuildPaintWithButton();
    }

    // ------------------------------------------------------------------
    // Paint with - arm a material onto the brush
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds the Use button right after Apply. It loads the material onto the brush and
    /// stays hidden until the material is on hand.
    /// </summary>
    private void BuildPaintWithButton()
    {
        if (applyBtn == null || applyBtn.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so PAINT WITH THIS was not built. Renamed in the UXML?");
            return;
        }

        paintWithBtn = new Button();
        paintWithBtn.name = "online-paint-with-btn";
        paintWithBtn.text = "Use";
        paintWithBtn.AddToClassList("stamp-action-btn");
        paintWithBtn.tooltip = "Load this material onto the brush. Every stroke then lays down its color, bumps, roughness, metal and occlusion at once, wherever you paint - not over the whole part the way Fill Layer does. The material is projected onto the surface at the same tile size Fill Layer uses, so a painted patch and a filled part match exactly. Pick a color, a texture, an overlay or the clone stamp and the brush puts it back down by itself.";
        paintWithBtn.clicked += OnPaintWithClicked;

        VisualElement actions = applyBtn.parent;
        int applyIndex = actions.IndexOf(applyBtn);
        // The new button goes just after Apply; without an index it goes at the row's end.
        if (applyIndex >= 0)
            actions.Insert(applyIndex + 1, paintWithBtn);
        else
            actions.Add(paintWithBtn);

        paintWithBtn.style.display = DisplayStyle.None;
    }

    private void OnPaintWithClicked()
    {
        if (materialBrush == null)
        {
            SetFooter("The material brush is not wired, so nothing was loaded onto the brush.");
            return;
        }

        // The set already behind this window, fetched and still resident, re-arms without
        // a second download - the same rule that lets APPLY reuse it.
        OnlineAsset asset = SelectedAsset();
        // Reference identity, not title: the set is reused only when it was fetched for this exact
        // catalogue entry. The resolution is not compared here, so Use re-arms the held set even
        // if the size dropdown has moved on.
        if (currentSet != null && asset != null && ReferenceEquals(currentSet.asset, asset))
        {
            ArmCurrentSet();
            return;
        }

        FetchThen(ArmCurrentSet);
    }

    private void ArmCurrentSet()
    {
        if (materialBrush == null || currentSet == null) return;

        // The swatch is added on the same click that arms the material, so a painter who
        // only ever uses this button still finds it again in favourites.
        EnsureSwatch();
        materialBrush.ArmMaterial(currentSet);
        string refusal = materialBrush.ArmRefusal;
        if (!string.IsNullOrEmpty(refusal))
        {
            SetFooter(refusal);
            return;
        }

        SetFooter("The brush is loaded with " + materialBrush.ActiveMaterialName + ". Paint anywhere and all of its channels go down together.");
        CloseWindow();
    }

    /// <summary>Closes the window through its controller, if one is wired.</summary>
    public void CloseWindow()
    {
        if (window != null) window.SetOpen(false);
    }

    private void BuildImportFolderButton()
    {
        if (applyBtn == null || applyBtn.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so IMPORT FOLDER was not built. Renamed in the UXML?");
            return;
        }

        importFolderBtn = new Button();
        importFolderBtn.name = "online-import-folder-btn";
        importFolderBtn.text = "Import Folder...";
        importFolderBtn.AddToClassList("stamp-action-btn");
        importFolderBtn.tooltip = "Use a material you already downloaded. Point this at an unzipped folder from Fab, Megascans or anywhere else that ships plain PBR images, and JalnoNor works out which file is which map from their names. Nothing is sent anywhere and no account is needed - this only reads files already on this computer. Drop a folder OR a zip straight onto JalnoNor and it does the same thing, unzipping for you; this button is a folder picker, so it cannot open a zip.";
        importFolderBtn.clicked += OnImportFolderClicked;

        VisualElement actions = applyBtn.parent;
        int applyIndex = actions.IndexOf(applyBtn);
        // Inserted at Apply's own index, which puts it just before Apply.
        if (applyIndex >= 0) actions.Insert(applyIndex, importFolderBtn);
        else                 actions.Add(importFolderBtn);
    }

    private void OnImportFolderClicked()
    {
        if (folderImporter == null)
        {
            SetFooter("JalnoNor cannot import a folder yet - the importer is not wired.");
            return;
        }
        if (folderImporter.busy) { SetFooter("An import is already running."); return; }

        // Opens in the folder picked last time.
        string start = UserPreferences.GetFabImportFolder();
        string path  = ModernFolderPicker.PickFolder("Import Material Folder", start);
        if (string.IsNullOrEmpty(path)) return;

        UserPreferences.SaveFabImportFolder(path);

        SetFooter("Reading " + path + "...");
        folderImporter.ImportPath(path);
    }

    private void HandleFolderImportFinished(MaterialFolderReport report)
    {
        if (report == null) return;

        SetFooter(report.headline);
        if (statusBar != null)
        {
            if (report.ok) statusBar.SetStatus(report.headline);
            else           statusBar.SetWarning(report.headline);
        }

        // Maps that failed to read are named to the artist.
        ImageLoadAlert.Summary("Some maps in this material could not be read", report.unreadable);

        // A successful import changes project assets, so the project is marked as needing a save.
        if (report.ok && projectManager != null) projectManager.MarkAssetsDirty();
        RefreshDetail();
    }

    // ------------------------------------------------------------------
    // Tiling size
    // ------------------------------------------------------------------

    /// <summary>
    /// The one number a projected material actually needs: how big a tile is, in model
    /// units. Built in code and placed just above the actions row.
    /// </summary>
    private void BuildTilingRow()
    {
        if (applyBtn == null || applyBtn.parent == null || applyBtn.parent.parent == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No actions row, so the Tiling slider was not built. Renamed in the UXML?");
            return;
        }

        VisualElement actions = applyBtn.parent;

        VisualElement row = new VisualElement();
        row.AddToClassList("online-tiling-row");
        row.tooltip = "How big one tile of the material is, in model units. Apply projects the material onto the surface, so this is a real size in space, not a count of repeats across the UVs. Auto picks a size from each part's own dimensions - touch the slider to disagree, press Auto to hand it back. Drag ON the bar for fine values; drag OFF it to snap to round sizes.";

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        row.Add(head);

        Label label = new Label("Tile size");
        label.AddToClassList("slider-label");
        head.Add(label);

        tileValue = new Label("");
        tileValue.AddToClassList("slider-value");
        head.Add(tileValue);

        tileAutoBtn = new Button(() => SetAuto(true));
        tileAutoBtn.text = "Auto";
        tileAutoBtn.AddToClassList("slider-auto-btn");
        tileAutoBtn.tooltip = "Size each part's tiles from that part's own bounds.";
        head.Add(tileAutoBtn);

        // The applier's size wins over the saved preference; both are clamped to the slider's
        // 0.005..50 range.
        float initial = applier != null ? applier.tileSize : UserPreferences.GetOnlineTileSize(0.25f);
        initial = Mathf.Clamp(initial, 0.005f, 50f);

        tileSlider = new Slider(0f, 1f, SliderDirection.Horizontal, 0f);
        tileSlider.SetValueWithoutNotify(NormalizedFromSize(initial));
        tileSlider.RegisterCallback<PointerMoveEvent>(e =>
        {
            // Trickle-down registration sees the pointer position before the slider's own handlers
            // change the value, so the snap test below uses where the pointer is during this move.
            tilePointerOnSlider = tileSlider.worldBound.Contains(e.position);
        }, TrickleDown.TrickleDown);

        tileSlider.RegisterValueChangedCallback(e =>
        {
            // With the pointer off the slider the value snaps to a round size.
            float raw = SizeFromNormalized(e.newValue);
            if (!tilePointerOnSlider) {
                raw = SnapSize(raw);
                tileSlider.SetValueWithoutNotify(NormalizedFromSize(raw));
            }

            SetTileSize(raw);
        });

        // Saved when the drag lets go, so the stored size is the one the drag ended on.
        tileSlider.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            // Reset when the drag ends, so a later keyboard change is not snapped.
            tilePointerOnSlider = true;
            SaveTileSize();
        });
        // A keyboard arrow is also an uninterrupted change with nothing else to trigger a
        // save - leaving it out meant a keyboard-only resize never reached the cache.
        tileSlider.RegisterCallback<KeyUpEvent>(_ => SaveTileSize());

        row.Add(tileSlider);

        // Just above the actions row.
        VisualElement parent = actions.parent;
        // The row is inserted into the actions row's parent at the actions row's index, which puts
        // it just above.
        parent.Insert(parent.IndexOf(actions), row);
        RefreshTileValue();
    }

    private void SetTileSize(float value)
    {
        if (applier != null) applier.SetTileSize(value);
        RefreshTileValue();
    }

    private void SetAuto(bool on)
    {
        if (applier != null) applier.SetAutoTileSize(on);
        RefreshTileValue();
    }

    private void SaveTileSize()
    {
        // The applier holds the size; the slider is only read when there is no applier.
        UserPreferences.SaveOnlineTileSize(
            applier != null ? applier.tileSize : (tileSlider != null ? SizeFromNormalized(tileSlider.value) : 0.25f));
    }

    /// <summary>Maps a 0..1 slider position onto 0.005..50 logarithmically - "double this" is
    /// the one move an artist actually makes, and a linear track across that range leaves
    /// the whole bottom decade under 10% of it.</summary>
    public static float SizeFromNormalized(float t)
    {
        float lnMin = Mathf.Log(0.005f);
        float lnMax = Mathf.Log(50f);
        // Worked example: t = 0.5 gives exp((ln 0.005 + ln 50) / 2) = sqrt(0.25) = 0.5, the
        // geometric middle of the range.
        return Mathf.Exp(Mathf.Lerp(lnMin, lnMax, Mathf.Clamp01(t)));
    }

    public static float NormalizedFromSize(float size)
    {
        float lnMin = Mathf.Log(0.005f);
        float lnMax = Mathf.Log(50f);
        float clamped = Mathf.Clamp(size, 0.005f, 50f);
        // Inverse of SizeFromNormalized: a size of 0.5 maps back to 0.5, and anything outside the
        // range is pinned to 0 or 1.
        return Mathf.InverseLerp(lnMin, lnMax, Mathf.Log(clamped));
    }

    /// <summary>Snaps to the nearest 1, 2 or 5 times a power of ten - the only numbers worth
    /// holding a drag to. Nearest in LOG terms, so halfway between 2 and 5 is ~3.2, not 3.5.</summary>
    public static float SnapSize(float size)
    {
        float clamped = Mathf.Clamp(size, 0.005f, 50f);
        // Worked example: 0.37 gives magnitude 0.1 and leading 3.7. ln(3.7/5) is about 0.30 and
        // ln(3.7/2) about 0.62, so the result is 5 x 0.1 = 0.5.
        float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(clamped)));
        // Always between 1 and 10 here; 10 is kept as a candidate so 8.5 rounds up to the next
        // power of ten.
        float leading = clamped / magnitude; // 1..10

        float best = 1f;
        float bestDistance = Mathf.Abs(Mathf.Log(leading / 1f));
        float[] candidates = { 2f, 5f, 10f };
        for (int i = 0; i < candidates.Length; i++)
        {
            float d = Mathf.Abs(Mathf.Log(leading / candidates[i]));
            if (d < bestDistance)
            {
                bestDistance = d;
                best = candidates[i];
            }
        }

        // Clamped again because 50 has leading digit 5, and 0.005 must not round below the range
        // floor.
        return Mathf.Clamp(best * magnitude, 0.005f, 50f);
    }

    private void RefreshTileValue()
    {
        if (applier == null)
        {
            if (tileValue != null) tileValue.text = "";
            return;
        }

        bool auto = applier.autoTileSize;
        // In Auto the slider shows the preview size for the selected part, not the stored size, so
        // the stored size only appears once Auto is off.
        float shown = auto ? ShownAutoSize() : applier.tileSize;
        if (tileValue != null) tileValue.text = OnlineMaterialApplier.TileSizeText(shown) + (auto ? " auto" : "");
        if (tileSlider != null) tileSlider.SetValueWithoutNotify(NormalizedFromSize(shown));
        if (tileAutoBtn != null) tileAutoBtn.SetEnabled(!auto);
    }

    /// <summary>
    /// What Auto size the selected part wants, for SHOWING - the applier computes its own
    /// at Apply time, so this is only ever a preview.
    /// </summary>
    private float ShownAutoSize()
    {
        if (applier == null) return 0.25f;
        if (applier.paintEngine == null) return applier.tileSize;
        // With no submesh selection, the first paint manager stands in for the part.
        int si = applier.submeshSelection != null ? applier.submeshSelection.SelectedIndex : 0;
        if (si < 0 || si >= applier.paintEngine.activePaintManagers.Count) return applier.tileSize;
        XDPaint.PaintManager pm = applier.paintEngine.activePaintManagers[si];
        return pm != null ? applier.TileSizeFor(pm) : applier.tileSize;
    }

    // ------------------------------------------------------------------
    // Show / hide
    // ------------------------------------------------------------------

    /// <summary>
    /// Called each time the window opens. Shows the attribution notice the FIRST time
    /// only, then never again - asking an artist to read the same paragraph twice is how
    /// a useful credit becomes background noise.
    /// </summary>
    public void OnWindowOpened()
    {
        // Kept per instance, so a new panel shows the notice again.
        if (!noticeShown)
        {
            noticeShown = true;
            if (noticeLabel != null)
            {
                noticeLabel.text = "JalnoNor gets these from ambientCG.com and polyhaven.com, with more archives joining them soon. "
                                 + "Everything here is CC0 1.0 - public domain, yours to use. "
                                 + "Opening this window contacts the sites.";
                noticeLabel.style.display = DisplayStyle.Flex;
            }
        }

        RefreshGrid();
        RefreshDetail();
        RefreshCreditsLine();
        SetFooter(catalog != null ? catalog.StatusLine() : "");
    }

    public void OnWindowClosed()
    {
        // Leaves the currently-loaded set in place: reopening the window shouldn't force a
        // re-download of the material the artist just picked, and APPLY reuses it as it is.
    }

    private void HandleCatalogChanged()
    {
        RefreshGrid();
        SetFooter(catalog != null ? catalog.StatusLine() : "");
    }

    // ------------------------------------------------------------------
    // Grid
    // ------------------------------------------------------------------

    /// <summary>Rebuilds the whole grid from the catalogue and the current search box.</summary>
    public void RefreshGrid()
    {
        if (grid == null) return;
        grid.Clear();
        tiles.Clear();
        if (resDrop != null) resDrop.ClosePopup();

        shown = catalog != null
            ? catalog.Search(query, providerFilter)
            : new List<OnlineAsset>();

        // A saved "Downloaded" choice reads the store on this machine, which is what this
        // pseudo-provider means and what keeps the offline entry point usable.
        if (downloadedOnly)
        {
            var onHand = new List<OnlineAsset>();
            for (int i = 0; i < shown.Count; i++)
            {
                if (downloader != null && downloader.IsCachedAny(shown[i])) onHand.Add(shown[i]);
            }
            shown = onHand;
        }

        // The pick is remembered across the rebuild, so it survives when still listed.
        OnlineAsset lastAsset = SelectedAsset();
        selectedIndex = -1;

        if (shown.Count == 0)
        {
            Label empty = new Label(EmptyGridText());
            empty.AddToClassList("tint-note");
            empty.style.whiteSpace = WhiteSpace.Normal;
            empty.pickingMode = PickingMode.Ignore;
            grid.Add(empty);
        }
        else
        {
            // Max(1, maxTiles) keeps a zero or negative cap from hiding a non-empty result; tiles
            // past the cap are never built, so selectedIndex can only point inside the first count
            // entries.
            int count = Mathf.Min(shown.Count, Mathf.Max(1, maxTiles));
            for (int i = 0; i < count; i++)
            {
                OnlineAsset a = shown[i];
                VisualElement tile = BuildTile(a, i);
                grid.Add(tile);
                tiles.Add(tile);
                if (lastAsset != null && ReferenceEquals(a, lastAsset)) selectedIndex = i;
            }
        }

        // The previous pick is no longer in the listing.
        if (selectedIndex < 0 && lastAsset != null) RefreshDetail();

        MarkSelectedTile();
        RefreshDetail();
        StartThumbnailPump();
    }

    private VisualElement BuildTile(OnlineAsset a, int index)
    {
        VisualElement tile = new VisualElement();
        tile.AddToClassList("stamp-thumb");
        tile.AddToClassList("online-tile");
        tile.tooltip = a.title + "\n" + a.provider + "\n" + a.AuthorLine();

        Texture2D cached = CachedThumbnail(a.thumbnailUrl);
        if (cached != null) tile.style.backgroundImage = new StyleBackground(cached);
        else RequestThumbnail(a.thumbnailUrl);

        Label name = new Label(a.title);
        name.AddToClassList("online-tile-label");
        name.pickingMode = PickingMode.Ignore;
        tile.Add(name);

        int captured = index;
        tile.RegisterCallback<PointerDownEvent>(evt =>
        {
            SelectAsset(captured);
            // Double-click goes further than select, like a stamp tile: it downloads the
            // material and loads it onto the brush straight away.
            if (evt.clickCount >= 2) OnPaintWithClicked();
            evt.StopPropagation();
        });

        return tile;
    }

    private void MarkSelectedTile()
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            if (i == selectedIndex) tiles[i].AddToClassList("stamp-thumb-active");
            else                    tiles[i].RemoveFromClassList("stamp-thumb-active");
        }
    }

    /// <summary>
    /// Selects a tile and asks the catalogue for its file list if it does not already have
    /// one.
    /// </summary>
    public void SelectAsset(int index)
    {
        if (index < 0 || index >= shown.Count) return;
        selectedIndex = index;
        MarkSelectedTile();
        RefreshDetail();

        OnlineAsset a = shown[index];
        // An asset whose offers list is already filled needs no lookup. An empty list counts as
        // missing, so it is asked for again.
        if (a.offers != null && a.offers.Count > 0) return;

        SetFooter("Looking up " + a.title + "...");
        if (catalog == null) return;
        catalog.EnsureFiles(a, (ok, error) =>
        {
            // The artist may have clicked someone else while the request was in flight,
            // or a fresh catalogue listing may have rebuilt the tiles - in either case
            // this answer is no longer about what is on screen.
            if (!ReferenceEquals(SelectedAsset(), a)) return;
            if (!ok) SetFooter(error);
            else     SetFooter("");
            RefreshDetail();
        });
    }

    private string EmptyGridText()
    {
        if (catalog == null) return "PBR Materials is not ready yet.";
        if (!catalog.enabledByUser) return "PBR Materials is turned off, so JalnoNor has not contacted either site. Turn it back on under Settings > PBR MATERIALS.";
        if (catalog.loading) return "Looking up materials...";
        if (catalog.assets.Count == 0) return catalog.StatusLine();
        // Said per filter, because the honest answer differs.
        if (downloadedOnly)
            return !string.IsNullOrEmpty(query)
                ? "Nothing you have downloaded matches \"" + query + "\". Switch to All sites to search the whole catalog."
                : "You have not downloaded any materials yet. Switch to All sites, pick one and press Download, and it will appear here.";
        if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(providerFilter))
            return "Nothing on " + providerFilter + " matches \"" + query + "\". Try fewer words, or all sites.";
        if (!string.IsNullOrEmpty(query))
            return "Nothing matches \"" + query + "\". Every word has to match, so try fewer of them.";
        return "Nothing to show from " + providerFilter + ".";
    }

    private OnlineAsset SelectedAsset()
    {
        if (selectedIndex < 0 || selectedIndex >= shown.Count) return null;
        return shown[selectedIndex];
    }

    // ------------------------------------------------------------------
    // Detail block
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds the link from a material back to its own page on the source site.
    /// </summary>
    private void BuildDetailLink()
    {
        if (detail == null)
        {
            Debug.LogWarning("[OnlineMaterialPanel] No #online-detail element, so the View on site link was not built. Renamed in the UXML?");
            return;
        }

        detailLinkBtn = new Button();
        detailLinkBtn.name = "online-detail-link";
        detailLinkBtn.text = "View on site";
        detailLinkBtn.AddToClassList("tbtn");
        detailLinkBtn.clicked += OnDetailLinkClicked;
        // A flat, left-aligned button face without border or padding.
        detailLinkBtn.style.alignSelf = Align.FlexStart;
        detailLinkBtn.style.marginLeft = 0;
        detailLinkBtn.style.marginTop = 4;
        detailLinkBtn.style.paddingLeft = 0;
        detailLinkBtn.style.paddingRight = 0;
        detailLinkBtn.style.backgroundColor = Color.clear;
        detailLinkBtn.style.borderTopWidth = 0;
        detailLinkBtn.style.borderBottomWidth = 0;
        detailLinkBtn.style.borderLeftWidth = 0;
        detailLinkBtn.style.borderRightWidth = 0;
        detailLinkBtn.style.fontSize = 11;

        // Right after the licence line, the line it refers to; at the end otherwise.
        VisualElement host = detailInfo != null ? detailInfo : detail;
        int licenceIndex = detailLicence != null ? host.IndexOf(detailLicence) : -1;
        if (licenceIndex >= 0) host.Insert(licenceIndex + 1, detailLinkBtn);
        else                   host.Add(detailLinkBtn);
    }

    /// <summary>
    /// Opens the selected material's own page in the artist's browser. An address that is
    /// missing, not http, or only a bare /a path is refused and the reason is said in the
    /// footer instead.
    /// </summary>
    private void OnDetailLinkClicked()
    {
        OnlineAsset a = SelectedAsset();
        string url = a != null ? a.sourceUrl : "";
        // The same test as canOpen in RefreshDetail, so the link is hidden in exactly the cases it
        // would refuse; keep the two in step.
        if (string.IsNullOrEmpty(url) || !url.StartsWith("http") || url.EndsWith("/a/") || url.EndsWith("/a"))
        {
            SetFooter(a == null
                ? "Pick a material first."
                : a.title + " did not come with a page address, so there is nothing to open.");
            return;
        }

        Application.OpenURL(url);
        SetFooter("Opened " + SiteNameFor(a) + " in your browser.");
    }

    private string SiteNameFor(OnlineAsset a)
    {
        if (a == null || string.IsNullOrEmpty(a.provider)) return "the source site";
        string p = a.provider.ToLowerInvariant();
        if (p.Contains("ambient")) return "ambientCG";
        if (p.Contains("poly"))    return "Poly Haven";
        return a.provider;
    }

    private void RefreshDetail()
    {
        OnlineAsset a = SelectedAsset();
        if (detail != null) detail.style.display = a == null ? DisplayStyle.None : DisplayStyle.Flex;

        if (a == null)
        {
            if (resDrop != null) { resDrop.SetChoices(new List<string>()); resDrop.SetIndex(-1); }
            if (applyBtn != null) applyBtn.SetEnabled(false);
            return;
        }

        RefreshDetailThumb(a);

        if (detailTitle != null)   detailTitle.text = a.title;
        if (detailAuthor != null)  detailAuthor.text = a.AuthorLine();
        if (detailProvider != null) detailProvider.text = a.provider;
        if (detailLicence != null) detailLicence.text = a.licence + " - public domain, no attribution required.";
        if (detailTags != null)    detailTags.text = a.tags != null && a.tags.Count > 0 ? string.Join(", ", a.tags.ToArray()) : "";

        // Hidden unless there is an address worth following.
        if (detailLinkBtn != null)
        {
            bool canOpen = !string.IsNullOrEmpty(a.sourceUrl)
                && a.sourceUrl.StartsWith("http")
                && !a.sourceUrl.EndsWith("/a/") && !a.sourceUrl.EndsWith("/a");
            detailLinkBtn.text = "View on " + SiteNameFor(a);
            detailLinkBtn.style.display = canOpen ? DisplayStyle.Flex : DisplayStyle.None;
        }

        RefreshResolutions(a);
        RefreshMapLine(a);

        if (applyBtn != null)
            applyBtn.SetEnabled(a.offers != null && a.offers.Count > 0 &&
                                (downloader == null || !downloader.busy));
        RefreshActionButtons(a);
    }

    /// <summary>
    /// Apply reads Download until the material at the chosen size is on hand, then Fill
    /// Layer; Use only shows once it is on hand.
    /// </summary>
    private void RefreshActionButtons(OnlineAsset a)
    {
        bool onHand = IsOnHand(a);
        if (applyBtn != null) applyBtn.text = onHand ? "Fill Layer" : "Download";
        if (paintWithBtn != null) paintWithBtn.style.display = onHand ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private bool IsOnHand(OnlineAsset a)
    {
        if (a == null || a.offers == null || a.offers.Count == 0) return false;
        int i = resDrop != null ? resDrop.GetIndex() : -1;
        string resolution = i >= 0 && i < a.offers.Count ? a.offers[i].resolution : "";
        // Held means the same entry at the same size; a different size in the dropdown counts as
        // not on hand unless the downloader already has that size cached.
        bool held = currentSet != null && ReferenceEquals(currentSet.asset, a) && currentSet.resolution == resolution;
        return held || (downloader != null && downloader.IsCached(a, resolution));
    }

    private void EnsureSwatch()
    {
        if (favorites == null || currentSet == null) return;
        favorites.AddMaterial(currentSet);
    }

    /// <summary>
    /// Clears the search and the site filter, then selects and scrolls to the given
    /// material. Says so in the footer when it is not in the listing.
    /// </summary>
    public void RevealAsset(OnlineAsset a)
    {
        if (a == null) return;

        // Held while the search field and filter are reset by code, so their change callbacks do
        // not each rebuild the grid. RefreshGrid then runs once, after everything is reset.
        suppressCallbacks = true;
        query = "";
        if (searchField != null) searchField.SetValueWithoutNotify("");
        providerFilter = "";
        downloadedOnly = false;
        // The provider dropdown handler does not check suppressCallbacks, so if SetIndex notifies,
        // it saves "All sites" as the preference and rebuilds the grid once more.
        if (providerDrop != null) providerDrop.SetIndex(0);
        suppressCallbacks = false;

        RefreshGrid();
        for (int i = 0; i < shown.Count; i++)
        {
            if (!ReferenceEquals(shown[i], a)) continue;
            SelectAsset(i);
            // Only the first maxTiles entries have tiles, so a match past the cap is selected
            // without scrolling.
            if (i < tiles.Count && grid != null) grid.ScrollTo(tiles[i]);
            SetFooter("");
            return;
        }
        SetFooter("\"" + a.title + "\" is not in the list right now. Search for it by name.");
    }

    /// <summary>
    /// Shows the thumbnail the grid already fetched, so two similar materials can be told
    /// apart before downloading either.
    /// </summary>
    private void RefreshDetailThumb(OnlineAsset a)
    {
        if (detailThumb == null) return;
        Texture2D tex = a != null ? CachedThumbnail(a.thumbnailUrl) : null;
        if (tex != null) { detailThumb.style.backgroundImage = new StyleBackground(tex); return; }

        // Not cached yet: clear whatever the previous selection left behind, ask for it
        // and let the same pump that fills the grid come back and fill this too.
        detailThumb.style.backgroundImage = new StyleBackground(StyleKeyword.None);
        if (a != null) { RequestThumbnail(a.thumbnailUrl); StartThumbnailPump(); }
    }

    private void RefreshMapLine(OnlineAsset a)
    {
        if (detailMaps == null) return;
        detailMaps.text = a == null ? "" : "Maps: " + MapListForSelectedOffer(a);
    }

    private string MapListForSelectedOffer(OnlineAsset a)
    {
        if (resDrop == null || a.offers == null) return a.MapListText();
        int i = resDrop.GetIndex();
        if (i < 0 || i >= a.offers.Count) return a.MapListText();

        OnlineMapOffer offer = a.offers[i];
        if (offer == null || offer.isArchive || offer.mapUrls == null) return a.MapListText();

        var channels = new List<PaintChannel>();
        foreach (KeyValuePair<PaintChannel, string> kvp in offer.mapUrls)
            channels.Add(kvp.Key);
        channels = OnlineMapNames.InCanonicalOrder(channels);

        if (channels.Count == 0) return "No maps listed";
        var names = new List<string>();
        for (int i2 = 0; i2 < channels.Count; i2++) names.Add(OnlineMapNames.Display(channels[i2]));
        return string.Join(", ", names.ToArray());
    }

    private void RefreshResolutions(OnlineAsset a)
    {
        if (resDrop == null) return;
        var labels = new List<string>();
        int index = 0;
        string preferred = UserPreferences.GetOnlineRes("1K");

        if (a.offers != null)
        {
            for (int i = 0; i < a.offers.Count; i++)
            {
                OnlineMapOffer o = a.offers[i];
                labels.Add(o.resolution + " - " + o.SizeText());
                // The last offer whose resolution matches the saved preference wins; with no match
                // the first offer is picked. The default preference is "1K".
                if (o.resolution == preferred) index = i;
            }
        }

        resDrop.SetChoices(labels);
        // -1 leaves the dropdown with nothing picked when there are no offers; FetchThen then
        // refuses because the index is out of range.
        resDrop.SetIndex(labels.Count == 0 ? -1 : index);
        resDrop.SetEnabled(labels.Count > 0);
    }

    // ------------------------------------------------------------------
    // Downloading and applying
    // ------------------------------------------------------------------

    /// <summary>
    /// Downloads the current selection at the chosen size into <see cref="currentSet"/>
    /// and then calls <paramref name="then"/>. Shared by Download, Fill Layer and Use.
    /// </summary>
    private void FetchThen(Action then)
    {
        OnlineAsset a = SelectedAsset();
        if (a == null) { SetFooter("Pick a material first."); return; }
        if (downloader == null) return;
        if (downloader.busy) return;

        // Switched off in Settings: nothing is downloaded.
        if (catalog != null && !catalog.enabledByUser)
        {
            SetFooter("PBR Materials is turned off in Settings, so nothing was downloaded. Turn it back on under Settings > PBR MATERIALS.");
            return;
        }

        // With no dropdown the first offer is used.
        int resIndex = resDrop != null ? resDrop.GetIndex() : 0;
        if (a.offers == null || resIndex < 0 || resIndex >= a.offers.Count)
        {
            SetFooter("That material is not offered at a size JalnoNor downloads.");
            return;
        }
        string resolution = a.offers[resIndex].resolution;

        // Both action buttons stay disabled until one of the two callbacks runs, so a second click
        // cannot start an overlapping fetch; busy is checked above for the same reason.
        if (applyBtn != null)  applyBtn.SetEnabled(false);
        if (paintWithBtn != null) paintWithBtn.SetEnabled(false);
        if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.Flex;
        ShowProgress(true);

        downloader.Fetch(a, resolution, downloaded =>
        {
            // The previous set is disposed unless favourites still hold it; the brush lets
            // go of it first.
            if (currentSet != null && !ReferenceEquals(currentSet, downloaded))
            {
                if (!(favorites != null && favorites.HoldsSet(currentSet)))
                {
                    // The brush is disarmed before DestroyAll so it never keeps painting from
                    // textures that were just freed.
                    if (materialBrush != null && ReferenceEquals(materialBrush.activeSet, currentSet))
                        materialBrush.Disarm();
                    currentSet.DestroyAll();
                }
            }
            // Replaced before then() runs, so Use and Fill Layer always act on the set that just
            // arrived.
            currentSet = downloaded;

            ShowProgress(false);
            if (applyBtn  != null) applyBtn.SetEnabled(true);
            if (paintWithBtn != null) paintWithBtn.SetEnabled(true);
            if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.None;
            if (then != null) then();
            // Straight into the grid while Downloaded is showing, so the new material is
            // visible without a trip to the filter.
            if (downloadedOnly) RefreshGrid();
            RefreshDetail();
        }, error =>
        {
            ShowProgress(false);
            if (applyBtn != null) applyBtn.SetEnabled(true);
            if (paintWithBtn != null) paintWithBtn.SetEnabled(true);
            if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.None;
            SetFooter(error);
            RefreshDetail();
        });
    }

    /// <summary>
    /// The Apply button: Download while the material is not on hand, Fill Layer once it is.
    /// </summary>
    private void OnApplyClicked()
    {
        if (applier == null) return;

        // Both branches go through FetchThen. When the material is on hand, the downloader's cache
        // is expected to return it without going to the network, and the selection checks stay in
        // one place.
        if (!IsOnHand(SelectedAsset()))
        {
            FetchThen(DownloadOnly);
            return;
        }

        FetchThen(FillLayerWithCurrentSet);
    }

    private void DownloadOnly()
    {
        if (currentSet == null) return;
        // The swatch is added on download too, so a finished download can be found again under the
        // paint color.
        EnsureSwatch();
        SetFooter(materialBrush != null
            ? NameOfCurrentSet() + " is ready. There is a swatch for it under the paint color - or press Use to paint with it, or Fill Layer to cover the part."
            : NameOfCurrentSet() + " is ready.");
    }

    private string NameOfCurrentSet()
    {
        return currentSet == null
            ? "The material"
            : (currentSet.asset == null ? "The material" : currentSet.asset.title);
    }

    /// <summary>
    /// Fill Layer: covers the part with <see cref="currentSet"/>. A brush armed with a
    /// different material is disarmed first.
    /// </summary>
    private void FillLayerWithCurrentSet()
    {
        if (applier == null || currentSet == null) return;
        // Only a brush armed with a different set is let go; one already holding this set stays
        // armed.
        if (materialBrush != null && materialBrush.IsActive && !ReferenceEquals(materialBrush.activeSet, currentSet))
            materialBrush.Disarm();
        EnsureSwatch();
        ApplyCurrentSet();
    }

    /// <summary>Applies <see cref="currentSet"/> through the applier and reports the result.</summary>
    private void ApplyCurrentSet()
    {
        if (applier == null || currentSet == null) return;

        bool ok = applier.Apply(currentSet);
        SetFooter(ok ? applier.lastConfirmation : applier.lastRefusal);
        if (ok)
        {
            if (projectManager != null) projectManager.MarkAssetsDirty();
            if (statusBar != null) statusBar.SetStatus(applier.lastConfirmation);
        }
    }

    // ------------------------------------------------------------------
    // Progress
    // ------------------------------------------------------------------

    private void HandleProgressChanged()
    {
        if (downloader == null) return;
        if (progressFill != null)
            progressFill.style.width = Length.Percent(Mathf.Clamp01(downloader.progress) * 100f);
        // An empty status leaves the last footer line alone rather than blanking it.
        if (!string.IsNullOrEmpty(downloader.status)) SetFooter(downloader.status);
    }

    private void ShowProgress(bool on)
    {
        if (progressBar != null) progressBar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // The fill is reset only when hiding, so the next download starts from an empty bar.
        if (progressFill != null && !on) progressFill.style.width = Length.Percent(0f);
    }

    private void SetFooter(string text)
    {
        if (footer == null) return;
        footer.text = text == null ? "" : text;
    }

    // ------------------------------------------------------------------
    // Credits
    // ------------------------------------------------------------------

    private void RefreshCreditsLine()
    {
        if (creditsLabel == null) return;
        creditsLabel.text = credits != null ? credits.SummaryLine() : "";
    }

    // ------------------------------------------------------------------
    // Thumbnails
    // ------------------------------------------------------------------

    private Texture2D CachedThumbnail(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        Texture2D tex;
        return thumbCache.TryGetValue(url, out tex) ? tex : null;
    }

    private void RequestThumbnail(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // The switch's OFF position: the grid still draws and labels from the catalogue
        // alone, and no thumbnail is requested.
        if (catalog != null && !catalog.enabledByUser) return;
        // The requested set stops a URL from being queued twice while it is still waiting or
        // downloading; a failed URL stays in it, so it is not asked for again during this window's
        // life.
        if (thumbCache.ContainsKey(url) || thumbRequested.Contains(url)) return;

        thumbRequested.Add(url);
        thumbQueue.Add(url);
    }

    private void StartThumbnailPump()
    {
        // Drains the queue up to the in-flight cap; each finished fetch decrements the count and
        // calls back in here, so the pump keeps itself going until the queue is empty. Max(1, ...)
        // keeps a zero or negative cap from stalling every thumbnail forever.
        while (thumbsInFlight < Mathf.Max(1, maxThumbnailsInFlight) && thumbQueue.Count > 0)
        {
            string url = thumbQueue[0];
            thumbQueue.RemoveAt(0);
            thumbsInFlight++;
            StartCoroutine(FetchThumbnail(url));
        }
    }

    private IEnumerator FetchThumbnail(string url)
    {
        using (UnityWebRequest req = OnlineHttp.Get(url, 15))
        {
            yield return req.SendWebRequest();

            if (!OnlineHttp.Failed(req))
            {
                byte[] data = req.downloadHandler != null ? req.downloadHandler.data : null;
                if (data != null && data.Length > 0)
                {
                    Texture2D tex = ImageFileLoader.LoadFromBytes(data, url, false, false);
                    if (tex != null)
                    {
                        // HideAndDontSave keeps the thumbnail out of scene saves and unload
                        // sweeps; these textures are destroyed only in OnDestroy.
                        tex.hideFlags = HideFlags.HideAndDontSave;
                        thumbCache[url] = tex;
                        ApplyThumbnailToTiles(url, tex);
                    }
                }
            }
        }

        // Runs whether the request succeeded, failed or decoded to nothing, so a bad thumbnail
        // never holds one of the in-flight slots for good.
        thumbsInFlight--;
        StartThumbnailPump();
    }

    private void ApplyThumbnailToTiles(string url, Texture2D tex)
    {
        // Bounded by both lists because tiles stop at maxTiles while shown can be longer. Matching
        // by URL lets one download fill every tile that shares that thumbnail.
        for (int i = 0; i < tiles.Count && i < shown.Count; i++)
        {
            if (shown[i] != null && shown[i].thumbnailUrl == url)
                tiles[i].style.backgroundImage = new StyleBackground(tex);
        }

        // The detail block shows the same thumbnail when its pick is the one that arrived.
        OnlineAsset selected = SelectedAsset();
        if (selected != null && selected.thumbnailUrl == url) RefreshDetailThumb(selected);
    }
}
