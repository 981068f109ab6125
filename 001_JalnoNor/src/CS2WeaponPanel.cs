/*
 * Runs a UI Toolkit window that lists catalog weapons as a searchable, category-filtered tile
 * grid, shows a detail card for the selected weapon, and either starts a download of the models or
 * hands an already-downloaded one to the model importer. Initialize must run first: it links the
 * downloader to the catalog, looks up the named elements, registers callbacks and paints the grid,
 * card and action button. Search text and the category dropdown both feed RefreshGrid, which
 * rebuilds the shown list and the tiles in the same order and then repaints the card and button.
 * While the window is open, Update polls the downloader's busy flag and progress each frame. The
 * download's completion callback repaints the panel, and caches keyed by objStem save reading
 * thumbnails and triangle counts more than once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The CS2 Weapons window: download Valve's own weapon models, then load one as a mesh.</summary>
public class CS2WeaponPanel : MonoBehaviour
{
    /// <summary>The weapon catalog.</summary>
    public CS2WeaponCatalog catalog;
    /// <summary>The downloader that fetches the weapon models.</summary>
    public CS2WeaponDownloader downloader;
    /// <summary>The mesh loader used to bring a downloaded weapon into the viewport.</summary>
    public ModelImporter modelImporter;
    /// <summary>The shared alert dialog. Optional.</summary>
    public ImportErrorDialogController alertDialog;

    VisualElement root;
    Label notice;
    TextField searchField;
    /// <summary>Holds the category dropdown.</summary>
    VisualElement categorySlot;
    /// <summary>
    /// Created by BuildCategoryDropdown only when the slot exists, so every use checks it for null.
    /// </summary>
    DarkDropdown categoryDrop;
    ScrollView grid;
    VisualElement detail;
    VisualElement detailThumb;
    Label detailTitle, detailSub, detailTris, detailState, detailNote;
    Button actionBtn, helpBtn, cancelBtn;
    VisualElement progressBar, progressFill;
    Label footer;
    Label creditsLine;

    /// <summary>One tile per shown weapon, rebuilt whenever the grid is.</summary>
    readonly List<VisualElement> tiles = new List<VisualElement>();
    /// <summary>What the grid is currently showing, in display order. Rebuilt by :RefreshGrid only.</summary>
    List<CS2Weapon> shown = new List<CS2Weapon>();

    /// <summary>
    /// May be null; RefreshGrid sets it to null when a search or filter hides it, and the detail
    /// card then hides.
    /// </summary>
    CS2Weapon selected;
    string query = "";
    /// <summary>Exact category string, or "All".</summary>
    string categoryFilter = "All";
    /// <summary>
    /// Index-aligned with the dropdown's entries: index 0 is always "All", and the rest follow the
    /// order in which categories first appear in the catalog.
    /// </summary>
    readonly List<string> categoryChoices = new List<string>();
    /// <summary>
    /// Kept after the notice is first painted, so later opens leave the notice as it is.
    /// </summary>
    bool noticeShown;
    /// <summary>True once a download failed because the files were not where they were expected.</summary>
    bool lastAttemptLostTheFile;
    /// <summary>
    /// Update does nothing while this is false, so the progress bar is only driven for an open
    /// window.
    /// </summary>
    bool open;

    /// <summary>Triangle counts from the file's own f lines, keyed by objStem.</summary>
    readonly Dictionary<string, int> measuredTris = new Dictionary<string, int>();
    /// <summary>Thumbnails keyed by objStem (display names collide). Misses are cached too.</summary>
    readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();

    // ---------- panel lifecycle ----------

    public void Initialize(UIDocument doc, CS2WeaponCatalog cat, CS2WeaponDownloader dl)
    {
        // Returning here also leaves catalog and downloader unassigned, so the panel stays inert.
        if (doc == null || doc.rootVisualElement == null) return;

        catalog = cat;
        downloader = dl;
        if (catalog != null) catalog.Initialize();
        if (downloader != null) downloader.catalog = catalog;

        root = doc.rootVisualElement;
        notice        = root.Q<Label>("cs2-notice");
        searchField   = root.Q<TextField>("cs2-search");
        categorySlot  = root.Q("cs2-category-slot");
        grid          = root.Q<ScrollView>("cs2-grid");
        detail        = root.Q("cs2-detail");
        detailThumb   = root.Q("cs2-detail-thumb");
        detailTitle   = root.Q<Label>("cs2-detail-title");
        detailSub     = root.Q<Label>("cs2-detail-sub");
        detailTris    = root.Q<Label>("cs2-detail-tris");
        detailState   = root.Q<Label>("cs2-detail-state");
        detailNote    = root.Q<Label>("cs2-detail-note");
        actionBtn     = root.Q<Button>("cs2-action-btn");
        helpBtn       = root.Q<Button>("cs2-help-btn");
        cancelBtn     = root.Q<Button>("cs2-cancel-btn");
        progressBar   = root.Q("cs2-progress");
        progressFill  = root.Q("cs2-progress-fill");
        footer        = root.Q<Label>("cs2-footer");
        creditsLine   = root.Q<Label>("cs2-credits-line");

        if (searchField != null)
            searchField.RegisterValueChangedCallback(evt => { query = evt.newValue ?? ""; RefreshGrid(); });

        BuildCategoryDropdown();

        if (actionBtn != null) actionBtn.clicked += OnActionClicked;
        if (helpBtn != null) helpBtn.clicked += OnHelpClicked;
        if (cancelBtn != null) cancelBtn.clicked += OnCancelClicked;

        if (creditsLine != null)
        {
            creditsLine.text = "Weapon models by Valve Corporation, from the Counter-Strike 2 workshop resources page. Downloaded to this machine from Valve; nothing is bundled with JalnoNor.";
            creditsLine.style.whiteSpace = WhiteSpace.Normal;
        }

        // The grid goes first because it may clear a selection that the detail card and button
        // would otherwise still show.
        RefreshGrid();
        RefreshDetail();
        RefreshAction();
    }

    void BuildCategoryDropdown()
    {
        if (categorySlot == null) return;
        categoryChoices.Clear();
        categoryChoices.Add("All");
        if (catalog != null)
            for (int i = 0; i < catalog.weapons.Count; i++)
            {
                string c = catalog.weapons[i].category;
                // Duplicates are skipped, so catalog categories Pistol, Rifle, Pistol give the
                // choices All, Pistol, Rifle.
                if (!categoryChoices.Contains(c)) categoryChoices.Add(c);
            }

        categoryDrop = new DarkDropdown();
        categoryDrop.SetChoices(categoryChoices);
        categoryDrop.SetIndex(0);
        categoryDrop.onIndexChanged += i =>
        {
            // An index outside the choices falls back to "All" rather than filtering on nothing.
            categoryFilter = (i >= 0 && i < categoryChoices.Count) ? categoryChoices[i] : "All";
            RefreshGrid();
        };
        categorySlot.Add(categoryDrop);
    }

    /// <summary>Called when the window opens. Shows the one-time notice and refreshes everything.</summary>
    public void OnWindowOpened()
    {
        open = true;
        if (!noticeShown && notice != null)
        {
            noticeShown = true;
            notice.text = "These are Valve's own weapon models. Nothing is downloaded until you press the button below, "
                        + "and the download comes straight from Valve's site.";
            notice.style.whiteSpace = WhiteSpace.Normal;
            notice.style.display = DisplayStyle.Flex;
        }
        RefreshGrid();
        RefreshDetail();
        RefreshAction();
        RefreshFooter();
    }

    public void OnWindowClosed()
    {
        open = false;
        // Closes any open popup so it does not linger once the window is gone.
        if (categoryDrop != null) categoryDrop.ClosePopup();
    }

    // ---------- per-frame polling (download busy flag + progress bar) ----------

    void Update()
    {
        if (!open || downloader == null) return;

        if (downloader.busy)
        {
            if (progressBar != null) progressBar.style.display = DisplayStyle.Flex;
            if (progressFill != null)
                progressFill.style.width = Length.Percent(Mathf.Clamp01(downloader.progress) * 100f);
            if (cancelBtn != null) cancelBtn.style.display = DisplayStyle.Flex;
            if (actionBtn != null) actionBtn.SetEnabled(false);
            // The downloader's status text overwrites the footer on every frame while busy.
            SetFooter(downloader.status);
        }
        else
        {
            // Styles are only written when they change, so an idle panel does no work on each
            // frame.
            if (progressBar != null && progressBar.style.display == DisplayStyle.Flex)
                progressBar.style.display = DisplayStyle.None;
            if (cancelBtn != null && cancelBtn.style.display == DisplayStyle.Flex)
                cancelBtn.style.display = DisplayStyle.None;
            // Re-enables the button that the busy branch disabled once the download stops.
            if (actionBtn != null && !actionBtn.enabledSelf) actionBtn.SetEnabled(true);
        }
    }

    // ---------- grid ----------

    /// <summary>Recomputes what is shown, then rebuilds tiles.</summary>
    void RefreshGrid()
    {
        if (grid == null) return;
        // The dropdown popup is closed before tiles are rebuilt, including on the dropdown's own
        // change.
        if (categoryDrop != null) categoryDrop.ClosePopup();
        grid.Clear();
        tiles.Clear();

        // The search runs first and the category filter is applied afterwards as an exact string
        // match on what it returned.
        shown = catalog != null ? catalog.Search(query) : new List<CS2Weapon>();
        if (categoryFilter != "All")
        {
            List<CS2Weapon> filtered = new List<CS2Weapon>();
            for (int i = 0; i < shown.Count; i++) if (shown[i].category == categoryFilter) filtered.Add(shown[i]);
            shown = filtered;
        }

        // The selection may no longer be visible under the current filter; clear it BEFORE the empty
        // branch, otherwise RefreshDetail below still paints the previous weapon's card after a search
        // that found nothing.
        if (selected != null && !shown.Contains(selected)) selected = null;

        if (shown.Count == 0)
        {
            Label empty = new Label("No weapon matches that.");
            empty.AddToClassList("tint-note");
            empty.style.whiteSpace = WhiteSpace.Normal;
            grid.Add(empty);
            RefreshDetail();
            RefreshAction();
            return;
        }

        // Tiles are added in the same order as shown, which MarkSelectedTile relies on to pair
        // tiles[i] with shown[i].
        for (int i = 0; i < shown.Count; i++) grid.Add(BuildTile(shown[i]));
        MarkSelectedTile();
        RefreshDetail();
        RefreshAction();
    }

    VisualElement BuildTile(CS2Weapon w)
    {
        VisualElement tile = new VisualElement();
        tile.AddToClassList("stamp-thumb");   // the same spec as the stamp library's tiles, deliberately
        tile.AddToClassList("cs2-tile");
        // The objStem line tells apart weapons whose display names are the same.
        tile.tooltip = w.displayName + "\n" + w.category + "\n" + w.objStem;

        Texture2D thumb = Thumbnail(w);
        if (thumb != null) tile.style.backgroundImage = new StyleBackground(thumb);

        // The installed marker reflects the disk at build time and only changes when the grid is
        // rebuilt.
        if (CS2WeaponPaths.HasObj(w.objStem)) tile.AddToClassList("cs2-tile-installed");

        Label label = new Label(w.displayName);
        label.AddToClassList("cs2-tile-label");
        label.pickingMode = PickingMode.Ignore;   // a click on the text still selects the tile
        tile.Add(label);

        CS2Weapon captured = w;
        tile.RegisterCallback<PointerDownEvent>(evt =>
        {
            Select(captured);
            // A single press only selects; a second press in quick succession may also load, but
            // not while a download is running.
            if (evt.clickCount >= 2 && (downloader == null || !downloader.busy))
            {
                // A double-click only loads a model already on disk; it never starts a download.
                if (!lastAttemptLostTheFile && CS2WeaponPaths.HasObj(captured.objStem)) LoadSelected();
            }
            // Stops the press from reaching parent elements such as the scroll view.
            evt.StopPropagation();
        });

        tiles.Add(tile);
        return tile;
    }

    /// <summary>Loads the weapon's thumbnail from Resources, keyed by objStem (not by display name, since
    /// two weapons share a name). The lookup is cached, including a miss.</summary>
    Texture2D Thumbnail(CS2Weapon w)
    {
        Texture2D t;
        // A cached null also returns here, so a missing thumbnail logs its warning once per
        // objStem.
        if (thumbs.TryGetValue(w.objStem, out t)) return t;
        t = Resources.Load<Texture2D>(w.ThumbnailResourcePath());
        if (t == null)
            Debug.LogWarning("[CS2WeaponPanel] No thumbnail at Resources/" + w.ThumbnailResourcePath() + ".png - the tile will be blank. Regenerate with Tools/make_cs2_thumbs.py.");
        thumbs[w.objStem] = t;   // cache the null too
        return t;
    }

    // ---------- selection + detail card ----------

    void Select(CS2Weapon w)
    {
        selected = w;
        MarkSelectedTile();
        RefreshDetail();
        RefreshAction();
    }

    void MarkSelectedTile()
    {
        // Bounded by both lists; after an empty result both are empty and nothing is marked.
        for (int i = 0; i < tiles.Count && i < shown.Count; i++)
        {
            if (shown[i] == selected) tiles[i].AddToClassList("stamp-thumb-active");
            else tiles[i].RemoveFromClassList("stamp-thumb-active");
        }
    }

    void RefreshDetail()
    {
        if (detail == null) return;
        if (selected == null)
        {
            detail.style.display = DisplayStyle.None;
            return;
        }

        detail.style.display = DisplayStyle.Flex;

        Texture2D thumb = Thumbnail(selected);
        if (detailThumb != null)
            detailThumb.style.backgroundImage = thumb != null ? new StyleBackground(thumb) : default(StyleBackground);
        if (detailTitle != null) detailTitle.text = selected.displayName;
        if (detailSub != null) detailSub.text = selected.SubtitleLine();

        bool installed = CS2WeaponPaths.HasObj(selected.objStem);

        // Once installed, the count comes from the file itself; otherwise the catalog's published figure.
        if (detailTris != null)
        {
            if (installed)
            {
                // A count of zero means the file could not be read or had no face lines, so the
                // published figure is shown instead.
                int tris = MeasuredTriangles(selected);
                detailTris.text = tris > 0
                    ? tris.ToString("N0") + " triangles (counted in the file on this machine)"
                    : selected.triangles.ToString("N0") + " triangles (published figure)";
            }
            else detailTris.text = selected.triangles.ToString("N0") + " triangles (published figure)";
        }

        if (detailState != null)
            detailState.text = installed ? "On this machine, ready to load." : "Not downloaded yet.";

        if (detailNote != null)
        {
            detailNote.text = installed ? "Loading this replaces the model in the viewport." : "";
            detailNote.style.whiteSpace = WhiteSpace.Normal;
        }
    }

    int MeasuredTriangles(CS2Weapon w)
    {
        int n;
        if (measuredTris.TryGetValue(w.objStem, out n)) return n;
        n = 0;
        try
        {
            using (System.IO.StreamReader r = new System.IO.StreamReader(CS2WeaponPaths.ObjPath(w.objStem)))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    if (line.Length > 1 && line[0] == 'f' && line[1] == ' ') n++;
            }
        }
        catch { n = 0; }
        measuredTris[w.objStem] = n;
        return n;
    }

    void RefreshAction()
    {
        if (actionBtn == null) return;
        bool installed = selected != null && CS2WeaponPaths.HasObj(selected.objStem);

        // The lost-file state takes priority over an installed selection: the button offers a
        // retry and the help button appears.
        if (lastAttemptLostTheFile)
        {
            actionBtn.text = "Try again";
            actionBtn.SetEnabled(true);
            if (helpBtn != null) helpBtn.style.display = DisplayStyle.Flex;
            return;
        }
        if (helpBtn != null) helpBtn.style.display = DisplayStyle.None;

        if (installed)
        {
            actionBtn.text = "Load " + selected.displayName;
            actionBtn.SetEnabled(true);
        }
        else
        {
            // With nothing selected this branch is also taken, so the button always offers the
            // download.
            actionBtn.text = "Download models (26.5 MB)";
            actionBtn.SetEnabled(true);
        }
    }

    // ---------- buttons ----------

    void OnActionClicked()
    {
        // Ignores clicks while a download is running, so only one request can be in flight from
        // here.
        if (downloader == null || downloader.busy) return;
        if (!lastAttemptLostTheFile && selected != null && CS2WeaponPaths.HasObj(selected.objStem))
        {
            LoadSelected();
            return;
        }

        // The callback reads the downloader's state at the moment the request finishes.
        lastAttemptLostTheFile = false;
        RefreshAction();
        SetFooter("Contacting Valve...");
        downloader.BeginDownload(ok =>
        {
            // The callback reads the downloader's status at the moment the request finishes, not
            // when it started.
            SetFooter(downloader.status);
            if (ok)
            {
                // Re-check everything the download touched: measured tris and every tile's installed state.
                measuredTris.Clear();
                RefreshGrid();
                RefreshFooter();
            }
            else if (downloader.lastFailureWasMoved)
            {
                lastAttemptLostTheFile = true;
                if (alertDialog != null)
                    alertDialog.ShowMessage(
                        "Could not find the CS2 weapon models",
                        "JalnoNor looked for Valve's weapon model download in the two places it knows about and did not find it. "
                        + "Valve may have moved or renamed the files.\n\n"
                        + "Press More info in the CS2 Weapons window to open https://weapons-help.example/CS2/, "
                        + "which is kept up to date with where the download currently lives.");
            }
            // Runs on success and on failure, so the button and card match the final state either
            // way.
            RefreshAction();
            RefreshDetail();
        });
    }

    void LoadSelected()
    {
        if (selected == null) return;
        string objPath = CS2WeaponPaths.ObjPath(selected.objStem);
        // The file is checked again because it may have been removed after the tile was built; the
        // rebuild repaints the installed markers.
        if (!CS2WeaponPaths.HasObj(selected.objStem))
        {
            SetFooter("That model is no longer on this machine. Download it again.");
            RefreshGrid();
            RefreshAction();
            return;
        }
        if (modelImporter == null)
        {
            SetFooter("JalnoNor cannot load models right now - the importer is not connected. This is a bug; please report it.");
            Debug.LogWarning("[CS2WeaponPanel] modelImporter is null - wire it in TestSceneSetup beside cs2Panel.");
            return;
        }
        SetFooter("Loading " + selected.displayName + "...");
        // The path is only handed to the importer here after the file was found on disk.
        modelImporter.LoadModel(objPath);
    }

    void OnCancelClicked()
    {
        // Only raises a flag; the downloader decides when to stop, and Update hides the cancel
        // button once busy clears.
        if (downloader != null) downloader.cancelRequested = true;
    }

    void OnHelpClicked()
    {
        // The help button that triggers this is only made visible by RefreshAction in the
        // lost-file state.
        Application.OpenURL("https://weapons-help.example/CS2/");
    }

    // ---------- footer ----------

    void RefreshFooter()
    {
        if (catalog == null) return;
        // Counts installed weapons across the whole catalog, not only those passing the current
        // filter.
        int installed = CS2WeaponPaths.InstalledCount(catalog.ToArray());
        int total = catalog.weapons.Count;
        if (installed == 0)
            SetFooter(total + " weapons. None downloaded yet.");
        else
            SetFooter(installed + " of " + total + " weapons on this machine ("
                      + CS2WeaponPaths.FormatSize(CS2WeaponPaths.CacheSizeBytes()) + ").");
    }

    void SetFooter(string text)
    {
        if (footer == null) return;
        // A null text becomes empty, so a missing downloader status clears the footer.
        footer.text = text ?? "";
        footer.style.whiteSpace = WhiteSpace.Normal;
    }
}
