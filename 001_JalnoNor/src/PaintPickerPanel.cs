using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The paint picker window.
///
/// Top half: a grid of every real paint in the database, grouped by brand and line.
///   Filter by brand, by line, or type part of a name or code into Find. Clicking a chip
///   picks it and sets the brush to its exact color.
///
/// Bottom half: the brush color matched against that whole database - the nearest real
///   paints to whatever is on the brush - so the color needed can be picked straight off a
///   matched brand paint. Refreshes as soon as the brush color changes.
///
/// Copy puts the picked paint's brand, code, name and hex on the clipboard, so the exact
/// bottle can be looked up and ordered. The two lists share one scroll region between them:
/// the drag bar sets how much room the matched paints get, and the grid scrolls in what is
/// left.
///
/// The data is PaintDatabase's. The match distance is Delta E 2000.
/// </summary>
public class PaintPickerPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    /// <summary>The catalogue of real paints.</summary>
    public PaintDatabase database;
    /// <summary>Spawns a 3D jar of the picked paint. The Jar button is only offered while
    /// it's set.</summary>
    public JarSwatchController jarSwatches;
    /// <summary>Logs real paints as they're picked.</summary>
    public PaintUseLog useLog;
    /// <summary>The Paint List window, opened by its button here.</summary>
    public PaintListWindowController paintListWindow;
    public const int MaxGridSwatches = 600;
    public const int MatchCount = 40;
    public const float MinMatchHeight = 40f;
    public const float DefaultMatchHeight = 180f;
    /// <summary>Floor for the grid under the drag bar - the matches can only grow so far that
    /// the grid keeps at least this much of the two shared lists.</summary>
    public const float MinGridHeight = 120f;

    // Window shell
    VisualElement window;
    VisualElement filtersRow;
    VisualElement matchesBox;
    ScrollView scroll;
    Label statusLabel;

    // Filters (persist across opens)
    public float matchHeight = DefaultMatchHeight;

    DarkDropdown brandDrop;
    DarkDropdown lineDrop;
    TextField searchField;
    public string brandFilter = "";
    public string lineFilter = "";
    public string searchText = "";

    // Matched-paints half
    VisualElement brushChip;
    ScrollView matchesList;
    SplitterBar splitter;
    float splitStartHeight;

    // Picked-paint footer (Copy)
    Label pickedLabel;
    Button copyBtn;
    Button jarBtn;
    Button listBtn;
    PaintEntry pickedEntry;

    /// <summary>Rebuild the grid the next time the window opens (filters or data changed).</summary>
    bool gridDirty = true;
    /// <summary>Recompute the matches the next time the window opens / on LateUpdate while open.</summary>
    bool matchesDirty = true;

    bool windowOpen;

    // MARK: Init

    public void Initialize(UIDocument doc, PaintEngine engine, PaintDatabase db)
    {
        paintEngine = engine;
        database = db;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;
        window = root.Q("paint-picker-window");
        filtersRow = root.Q("paint-picker-filters");
        matchesBox = root.Q("paint-picker-matches");
        scroll = root.Q<ScrollView>("paint-picker-scroll");
        statusLabel = root.Q<Label>("paint-picker-status");

        // Without these four elements nothing is built and the brush event is not subscribed, so
        // the panel stays inert.
        if (window == null || filtersRow == null || matchesBox == null || scroll == null)
        {
            return;
        }

        // Restore last session's filters and where the drag bar was left, so the window
        // opens the way it was left.
        brandFilter = UserPreferences.GetPaintPickerBrand("");
        lineFilter = UserPreferences.GetPaintPickerLine("");
        matchHeight = UserPreferences.GetPaintPickerMatchHeight(DefaultMatchHeight);

        BuildFilters();
        BuildMatchesBox();
        BuildSplitter(root);

        if (paintEngine != null)
        {
            // Only a flag is set here. The rebuild happens in LateUpdate, at most once per frame,
            // however many colour changes arrive.
            paintEngine.OnBrushColorSet += OnBrushColorChanged;
        }
    }

    public void OnDestroy()
    {
        if (paintEngine != null)
        {
            // Unsubscribed so the engine no longer calls into this panel once it is destroyed.
            paintEngine.OnBrushColorSet -= OnBrushColorChanged;
        }
    }

    /// <summary>Called when the window opens - only build what's on screen then.</summary>
    public void OnWindowOpened()
    {
        windowOpen = true;

        // The brand choices are filled when the window first opens, so that a database
        // that loaded late still shows.
        if (brandDrop != null && brandDrop.userData == null)
        {
            FillBrandChoices();
        }

        if (matchesDirty)
        {
            RefreshMatches();
        }

        if (gridDirty)
        {
            RebuildGrid();
        }

        // The use log may have grown since the last open, so the count on the button is refreshed.
        RefreshListButton();
    }

    public void OnWindowClosed()
    {
        windowOpen = false;
    }

    void OnBrushColorChanged(Color c)
    {
        matchesDirty = true;
    }

    void LateUpdate()
    {
        // The picker is open and the brush colour changed (eyedropper, palette pick, etc.) -
        // refresh the match list so it never lags the painting.
        if (windowOpen && matchesDirty)
        {
            RefreshMatches();
        }
    }

    // MARK: Filters

    void BuildFilters()
    {
        filtersRow.Clear();

        // Find - a text box above the two filters.
        searchField = new TextField();
        searchField.tooltip = "Filter by paint name or catalog code";
        ToolbarNumberField.Apply(searchField);
        searchField.AddToClassList("paint-picker-search");
        searchField.style.marginBottom = 12;
        searchField.textEdition.placeholder = "Find a paint by name or code";
        // The placeholder stays visible while the field is focused and empty.
        searchField.textEdition.hidePlaceholderOnFocus = false;
        searchField.RegisterValueChangedCallback(evt =>
        {
            searchText = evt.newValue == null ? "" : evt.newValue.Trim();
            TintSearchInput();
            gridDirty = true;

            if (windowOpen)
            {
                // The grid is rebuilt on every keystroke while open. When closed, gridDirty defers
                // it to the next open.
                RebuildGrid();
            }
        });
        TintSearchInput();
        filtersRow.Add(searchField);

        // The two filters share one row beneath it.
        VisualElement filterRow = new VisualElement();
        filterRow.AddToClassList("paint-picker-drop-row");

        brandDrop = new DarkDropdown();
        brandDrop.placeholder = "All brands";
        brandDrop.tooltip = "Only show paints from one maker";
        brandDrop.AddToClassList("paint-picker-drop");
        brandDrop.onIndexChanged += OnBrandPicked;
        filterRow.Add(brandDrop);

        lineDrop = new DarkDropdown();
        lineDrop.placeholder = "All lines";
        lineDrop.tooltip = "Only show one of the brand's ranges - pick a brand first";
        lineDrop.AddToClassList("paint-picker-drop");
        lineDrop.AddToClassList("paint-picker-drop-last");
        lineDrop.onIndexChanged += OnLinePicked;
        filterRow.Add(lineDrop);

        filtersRow.Add(filterRow);
    }

    /// <summary>Grey placeholder text until the field holds anything - and real white once
    /// it does, which is also how the eye tells a filter is live.</summary>
    void TintSearchInput()
    {
        if (searchField == null)
        {
            return;
        }

        VisualElement input = searchField.Q("unity-text-input");

        if (input == null)
        {
            return;
        }

        bool empty = string.IsNullOrEmpty(searchField.value);
        input.style.color = empty
            ? new Color(1f, 1f, 1f, 0.40f)
            : Color.white;
    }

    void FillBrandChoices()
    {
        List<string> choices = new List<string>();

        choices.Add("All brands");
        choices.AddRange(database.Brands);

        brandDrop.SetChoices(choices);
        // userData doubles as the "choices filled" flag checked in OnWindowOpened. It stays null
        // until the first open.
        brandDrop.userData = choices;      // remembers the list captured to the choice indices

        // A saved brand that is no longer in the database falls back to "All brands" and clears
        // the filter, so the grid is never filtered to nothing.
        int idx = string.IsNullOrEmpty(brandFilter) ? 0 : choices.IndexOf(brandFilter);

        if (idx < 0)
        {
            idx = 0;
            brandFilter = "";
        }

        brandDrop.SetIndex(idx);
        // Lines depend on the brand, so they are refilled after every brand fill, and a stale
        // saved line resets the same way.
        FillLineChoices();
    }

    void FillLineChoices()
    {
        List<string> choices = new List<string>();

        choices.Add("All lines");

        if (!string.IsNullOrEmpty(brandFilter))
        {
            choices.AddRange(database.LinesFor(brandFilter));
        }

        lineDrop.SetChoices(choices);

        int idx = string.IsNullOrEmpty(lineFilter) ? 0 : choices.IndexOf(lineFilter);

        if (idx < 0)
        {
            idx = 0;
            lineFilter = "";
        }

        lineDrop.SetIndex(idx);
    }

    void OnBrandPicked(int idx)
    {
        // Index 0 is the "All brands" entry, so the brand list is offset by one.
        brandFilter = (idx <= 0) ? "" : database.Brands[idx - 1];
        // The cleared line is saved too, so the next session does not restore a line from another
        // brand.
        lineFilter = "";    // picking a different brand makes the old line's chips empty anyway

        UserPreferences.SavePaintPickerBrand(brandFilter);
        UserPreferences.SavePaintPickerLine("");

        FillLineChoices();
        gridDirty = true;
        matchesDirty = true;      // the matches are filtered by brand too

        if (windowOpen)
        {
            // The panel updates at once only while open. Otherwise the dirty flags defer the work
            // to OnWindowOpened.
            RefreshMatches();
            RebuildGrid();
        }
    }

    void OnLinePicked(int idx)
    {
        List<string> lines = database.LinesFor(brandFilter);
        // Lines are read again for the current brand. An index past the list, or 0, means all
        // lines.
        lineFilter = (idx <= 0 || idx - 1 >= lines.Count) ? "" : lines[idx - 1];

        UserPreferences.SavePaintPickerLine(lineFilter);
        gridDirty = true;
        matchesDirty = true;      // the matches are filtered by line too

        if (windowOpen)
        {
            RefreshMatches();
            RebuildGrid();
        }
    }

    // MARK: Matches pane

    void BuildMatchesBox()
    {
        matchesBox.Clear();

        VisualElement head = new VisualElement();
        head.AddToClassList("paint-picker-match-head");

        Label matchTitle = new Label("JalnoNor -> Real World Paint");
        matchTitle.AddToClassList("paint-picker-section-title");
        matchTitle.style.marginBottom = 0;
        matchTitle.style.marginRight = 8;
        matchTitle.tooltip = "The brush colour, matched to the nearest bottles you can buy";
        head.Add(matchTitle);

        brushChip = new VisualElement();
        brushChip.AddToClassList("paint-picker-brush-chip");
        brushChip.tooltip = "The current brush color - the matches below are the closest real paints to it";
        head.Add(brushChip);

        matchesBox.Add(head);

        matchesList = new ScrollView(ScrollViewMode.Vertical);
        matchesList.AddToClassList("paint-picker-match-list");
        matchesList.style.height = matchHeight;
        matchesBox.Add(matchesList);

        VisualElement footer = new VisualElement();
        footer.AddToClassList("paint-picker-picked-row");

        pickedLabel = new Label("");
        pickedLabel.AddToClassList("paint-picker-picked-label");
        footer.Add(pickedLabel);

        copyBtn = new Button();
        copyBtn.text = "Copy";
        copyBtn.tooltip = "Copy this paint's brand, code, name and hex - paste it into a shop search to order the bottle";
        copyBtn.AddToClassList("stamp-action-btn");
        copyBtn.style.display = DisplayStyle.None;   // shown once a paint is picked
        copyBtn.clicked += CopyPicked;
        footer.Add(copyBtn);

        jarBtn = new Button();
        jarBtn.text = "Jar";
        jarBtn.tooltip = "Put a jar of this paint in the 3D view - drag it by the lid, click the glass to paint with it";
        jarBtn.AddToClassList("stamp-action-btn");
        jarBtn.style.display = DisplayStyle.None;   // shown once a paint is picked
        jarBtn.clicked += JarPicked;
        footer.Add(jarBtn);

        listBtn = new Button();
        listBtn.text = "Paint List";
        listBtn.tooltip = "Every real paint this model has been painted with, ready to copy or save - the shopping list for the next one";
        listBtn.AddToClassList("stamp-action-btn");
        listBtn.style.display = paintListWindow != null ? DisplayStyle.Flex : DisplayStyle.None;
        listBtn.clicked += OpenPaintList;
        footer.Add(listBtn);

        matchesBox.Add(footer);
        RefreshListButton();
    }

    /// <summary>The drag bar between the two lists.</summary>
    void BuildSplitter(VisualElement root)
    {
        VisualElement host = root.Q("paint-picker-splitter");

        if (host == null)
        {
            return;
        }

        host.Clear();

        splitter = new SplitterBar();
        splitter.tooltip = "Drag to give the matches or the swatches more room";
        splitter.onDrag += OnSplitDrag;
        splitter.onDragEnd += OnSplitEnd;
        host.Add(splitter);

        splitter.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Captured in the trickle-down phase, so the height at the press is recorded before
            // the bar's own handler starts sending drag events.
            splitStartHeight = matchHeight;
        }, TrickleDown.TrickleDown);
    }

    void OnSplitDrag(float deltaY)
    {
        // Dragging the bar up gives the matches more room - and makes the grid scroll -
        // dragging it down the opposite. The grid always keeps at least MinGridHeight; its
        // own scrollbar takes over when it is too small for all its swatches.
        float next = splitStartHeight - deltaY;
        float maxHeight = float.MaxValue;

        if (scroll != null && matchesList != null)
        {
            float listHeight = scroll.layout.height;
            float matchesHeight = matchesList.layout.height;

            if (!float.IsNaN(listHeight) && !float.IsNaN(matchesHeight))
            {
                // The matches list and the grid share one region, so the matches can take all of
                // it except MinGridHeight. Its current height is added back because the grid's
                // height already excludes it.
                maxHeight = matchesHeight + listHeight - MinGridHeight;
            }
        }

        // The upper bound is floored at MinMatchHeight so Clamp never gets a max below its min.
        // Before the first layout pass the heights are NaN and the bound stays float.MaxValue.
        // Example: matches 180 and scroll 300 give a max of 180 + 300 - 120 = 360.
        matchHeight = Mathf.Clamp(next, MinMatchHeight, Mathf.Max(MinMatchHeight, maxHeight));
        matchesList.style.height = matchHeight;
    }

    void OnSplitEnd()
    {
        UserPreferences.SavePaintPickerMatchHeight(matchHeight);
    }

    void RefreshMatches()
    {
        // Cleared first, so an early return still stops LateUpdate from retrying every frame while
        // the window is open.
        matchesDirty = false;

        if (matchesList == null || paintEngine == null)
        {
            return;
        }

        Color brush = paintEngine.brushColor;

        if (brushChip != null)
        {
            brushChip.style.backgroundColor = brush;
        }

        matchesList.Clear();

        List<KeyValuePair<PaintEntry, float>> near = database.Nearest(brush, MatchCount,
            brandFilter,
            lineFilter);

        for (int i = 0; i < near.Count; i++)
        {
            PaintEntry entry = near[i].Key;
            float delta = near[i].Value;

            VisualElement row = new VisualElement();
            row.AddToClassList("paint-picker-match-row");

            VisualElement swatch = new VisualElement();
            swatch.AddToClassList("paint-picker-match-swatch");
            swatch.style.backgroundColor = (Color)entry.rgb;
            row.Add(swatch);

            Label nameLabel = new Label(entry.DisplayName());
            nameLabel.AddToClassList("paint-picker-match-name");
            row.Add(nameLabel);

            Label deltaLabel = new Label(delta.ToString("0.0"));
            deltaLabel.AddToClassList("paint-picker-match-delta");
            deltaLabel.tooltip = "Color distance (Delta E 2000): under 1 is identical to the eye, under 3 reads as the same paint, 7 and up is a different color";
            row.Add(deltaLabel);

            // A copy of the loop variable for the click closure.
            PaintEntry captured = entry;
            row.RegisterCallback<ClickEvent>(evt =>
            {
                PickPaint(captured);
                // Stopped here so the click does not reach the list or grid behind the row.
                evt.StopPropagation();
            });

            row.tooltip = entry.hex;
            matchesList.Add(row);
        }

        ResetMatchesScroll();
    }

    /// <summary>Back to the top. Clear() throws away the rows' scroller, and the panel keeps
    /// the offset it was left at. The scheduled pass resets it again once the rows have been
    /// laid out, because a UI Toolkit ScrollView clamps its offset to the content *during*
    /// layout: setting it now, before any rows exist, is as good as not setting it at all.</summary>
    public void ResetMatchesScroll()
    {
        if (matchesList == null)
        {
            return;
        }

        matchesList.scrollOffset = Vector2.zero;
        matchesList.verticalScroller.value = 0f;

        // A second reset one scheduler tick later, after the new rows have been laid out. The
        // immediate reset above alone would be clamped away during layout.
        matchesList.schedule.Execute(() =>
        {
            if (matchesList == null)
            {
                return;
            }

            matchesList.scrollOffset = Vector2.zero;
            matchesList.verticalScroller.value = 0f;
        });
    }

    // MARK: Full grid

    void RebuildGrid()
    {
        gridDirty = false;

        if (scroll == null)
        {
            return;
        }

        scroll.Clear();

        List<PaintEntry> all = database.Entries;

        if (all.Count == 0)
        {
            // The error text is shown in place of the empty message when the database has one.
            SetStatus(database.loadError == ""
                ? "No paints loaded"
                : database.loadError);
            return;
        }

        // Lower-cased once here, and each name and code per entry, so Find is case-insensitive. An
        // empty search lets every entry through.
        string search = searchText.ToLowerInvariant();
        string groupKey = null;
        VisualElement grid = null;
        int shown = 0;
        int matched = 0;

        for (int i = 0; i < all.Count; i++)
        {
            PaintEntry entry = all[i];

            if (!string.IsNullOrEmpty(brandFilter) && entry.brand != brandFilter)
            {
                continue;
            }

            if (!string.IsNullOrEmpty(lineFilter) && entry.line != lineFilter)
            {
                continue;
            }

            if (search.Length > 0 &&
                entry.name.ToLowerInvariant().IndexOf(search) < 0 &&
                entry.code.ToLowerInvariant().IndexOf(search) < 0)
            {
                continue;
            }

            matched++;

            // Filtered paints past the cap are still counted in matched, so the status line can
            // report "Showing 600 of N".
            if (shown >= MaxGridSwatches)
            {
                continue;
            }

            shown++;

            string key = entry.brand + " - " + entry.line;

            // Headers rely on the database listing each brand and line together. A key that comes
            // back later starts a second group with a repeated header.
            if (key != groupKey)
            {
                groupKey = key;

                Label header = new Label(key);
                header.AddToClassList("paint-picker-group-label");
                scroll.Add(header);

                grid = new VisualElement();
                grid.AddToClassList("paint-picker-grid");
                scroll.Add(grid);
            }

            VisualElement swatch = new VisualElement();
            swatch.AddToClassList("paint-picker-swatch");
            swatch.style.backgroundColor = (Color)entry.rgb;
            swatch.tooltip = entry.DisplayName() + "  " + entry.hex;

            PaintEntry captured = entry;
            swatch.RegisterCallback<ClickEvent>(evt =>
            {
                PickPaint(captured);
                evt.StopPropagation();
            });

            grid.Add(swatch);
        }

        if (matched == 0)
        {
            SetStatus("Nothing matches - clear the search or widen the filters");
        }
        else if (shown < matched)
        {
            SetStatus("Showing " + shown + " of " + matched +
                      " - narrow with Brand, Line or Find to see the rest");
        }
        else
        {
            SetStatus(matched + " paints");
        }
    }

    void SetStatus(string text)
    {
        if (statusLabel != null)
        {
            statusLabel.text = text;
        }
    }

    public void PickPaint(PaintEntry e)
    {
        if (e == null)
        {
            return;
        }

        pickedEntry = e;

        if (paintEngine != null)
        {
            // Setting the brush raises OnBrushColorSet, so the matches are recomputed around the
            // picked paint on the next LateUpdate.
            paintEngine.SetBrushColorFromTool((Color)e.rgb);
        }

        // The log decides whether the paint earns a row.
        if (useLog != null)
        {
            useLog.NotePick(e);
        }

        // Refreshed after NotePick so the count includes this pick if the log kept it.
        RefreshListButton();

        if (pickedLabel != null)
        {
            pickedLabel.text = e.DisplayName();
        }

        if (copyBtn != null)
        {
            copyBtn.style.display = DisplayStyle.Flex;
        }

        if (jarBtn != null)
        {
            // The Jar button is shown only while jarSwatches is set, and JarPicked checks it again
            // before spawning.
            jarBtn.style.display = jarSwatches != null ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    void JarPicked()
    {
        if (pickedEntry == null || jarSwatches == null)
        {
            return;
        }

        jarSwatches.Spawn(pickedEntry);
    }

    /// <summary>Open the Paint List window - the shopping list the picks above have been
    /// building up.</summary>
    void OpenPaintList()
    {
        if (paintListWindow != null)
        {
            paintListWindow.SetOpen(true);
        }
    }

    /// <summary>The button shows its whole purpose once there is something in it: 'Paint
    /// List (6)'. Shown only when both the Paint List window and the use log are wired up.</summary>
    public void RefreshListButton()
    {
        if (listBtn == null)
        {
            return;
        }

        if (paintListWindow == null || useLog == null)
        {
            listBtn.style.display = DisplayStyle.None;
            return;
        }

        listBtn.style.display = DisplayStyle.Flex;

        int count = useLog.Count;
        listBtn.text = count > 0 ? "Paint List (" + count + ")" : "Paint List";
    }

    void CopyPicked()
    {
        if (pickedEntry == null)
        {
            return;
        }

        // The paint's display name, then its hex.
        GUIUtility.systemCopyBuffer = pickedEntry.DisplayName() + " " + pickedEntry.hex;

        // The label is restored after 700 ms, so "Copied" shows only briefly.
        string original = copyBtn.text;
        copyBtn.text = "Copied";
        copyBtn.schedule.Execute(() =>
        {
            copyBtn.text = original;
        }).ExecuteLater(700);
    }
}
