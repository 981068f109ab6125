/*
 * Builds and runs a draggable floating panel that edits the jar, viewing and print settings held
 * by a HeadJarController, and asks that controller to rebuild and export. Initialize finds the
 * overlay host, loads saved preferences into the controller, builds the window with four tab pages
 * and a fixed footer, and then subscribes to the controller's events so the readouts and status
 * bar stay current. Each widget callback writes straight into the controller and calls Rebuild;
 * RefreshReadouts then redraws the checkboxes, the sheet summary and a warning from the
 * controller's results. Preferences are written back on close, on tab change and after export.
 * Lengths are held in millimetres throughout, and the mm/inches choice only changes how numbers
 * are shown and parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

/// <summary>
/// The Head In A Jar panel, drawn in the same UIToolkit layer as every other window: a 330 px
/// panel, a segmented tab strip between the title bar and a scrolling body, and a fixed footer
/// that keeps the export button in reach.
///
/// The tabs group the controls into Photo, Jar, View and Print so the panel stays short enough
/// for a small screen. Open/Save go through NativeDialogs.
/// </summary>
public class HeadJarWindowController : MonoBehaviour
{
    /// <summary>
    /// The backend whose jar, paper, wrap settings and flags every control edits. It is set by
    /// Initialize and checked for null before almost every use, so the panel can still be built
    /// without one.
    /// </summary>
    public HeadJarController controller;
    /// <summary>
    /// Optional. When it is absent, ShowProblem falls back to a console warning and ShowStatus does
    /// nothing.
    /// </summary>
    public StatusBarController statusBar;
    /// <summary>
    /// Looked up in the scene by Initialize when left unassigned, then handed to the reference
    /// picker on the Photo tab.
    /// </summary>
    public ReferenceImageController referenceImages;
    public UIThemeController theme;

    /// <summary>
    /// appRoot receives the Escape key handler. host is the element the window is added to, and it
    /// falls back to appRoot when no overlay element is found.
    /// </summary>
    VisualElement appRoot;
    VisualElement host;
    VisualElement window;
    VisualElement header;
    /// <summary>
    /// OnHeaderDown compares press targets against this button, so a press on the close box never
    /// starts a drag.
    /// </summary>
    public Button closeBox;
    Button toolbarBtn;

    /// <summary>
    /// tabsSeg drives ShowTab, pageScroll holds all four pages, and currentPage tracks whichever
    /// page ShowTab last revealed.
    /// </summary>
    SegmentedControl tabsSeg;
    ScrollView pageScroll;
    VisualElement currentPage;
    WindowResizeGrip resizeGrip;

    // ---- the tabbed body ---------------------------------------------------------
    readonly Dictionary<string, VisualElement> pages = new Dictionary<string, VisualElement>();

    /// <summary>
    /// These are the keys into pages and also the values of the tab pills. The active one is
    /// persisted, so a saved value that no longer matches a key falls back to Photo in ShowTab.
    /// </summary>
    public const string TabPhoto = "photo";
    public const string TabJar = "jar";
    public const string TabView = "view";
    public const string TabPrint = "print";

    /// <summary>
    /// Width and height, in pixels, of the square photo thumbnail.
    /// </summary>
    const float PhotoThumbSize = 92f;

    // ---- widgets -----------------------------------------------------------------
    VisualElement photoThumb;
    Label photoNameLabel;
    HeadJarReferencePicker referencePicker;

    DarkDropdown jarDropdown;
    TextField diameterField;
    TextField heightField;
    SegmentedControl unitsSeg;
    /// <summary>
    /// Read by FromMm and ToMm, and only for display and parsing. The jar's stored lengths stay in
    /// millimetres whichever unit is chosen.
    /// </summary>
    public bool inchesForDisplay;

    DarkDropdown paperDropdown;
    SegmentedControl dpiSeg;
    Slider arcSlider;
    Slider viewDistSlider;
    Slider eyeHeightSlider;
    Slider photoWidthSlider;
    Toggle cutoutBox;
    Toggle mirrorBox;
    Toggle curveBox;
    Toggle opticsBox;

    Label sheetLabel;
    Label hintLabel;
    Label warnLabel;
    Button exportBtn;

    // ---- state ------------------------------------------------------------------
    bool open;
    /// <summary>
    /// userMoved becomes true on the first header drag and from then on turns off automatic
    /// placement. wantCenter is set on each open while the user has not moved the window, and it is
    /// cleared once DockWindowPlacement succeeds.
    /// </summary>
    bool userMoved;
    bool wantCenter;
    bool dragging;
    /// <summary>
    /// -1 means no drag is in progress. A drag follows only the pointer that started it.
    /// </summary>
    int dragPointerId = -1;
    /// <summary>
    /// LoadPrefs sets this before BuildWindow runs, so the window opens on the last tab used.
    /// </summary>
    public string activeTab = TabPhoto;
    /// <summary>
    /// Passed to the resize grip when the window is built. Changing these fields afterwards does
    /// not reach a grip that is already attached.
    /// </summary>
    public float minWidth = 300f;
    public float minHeight = 260f;

    /// <summary>The shortest the page may get. Without this floor the scroll view shrinks with
    /// the panel and the controls collapse on top of each other; with it the page keeps its
    /// length and the rest scrolls.</summary>
    public float pageMinHeight = 300f;

    // Prose reads as body copy; the photo name and hint use TextDim.
    public Color textColor = HeadJarWidgets.Text;
    public Color textDimColor = HeadJarWidgets.TextDim;
    public Color warnColor = HeadJarWidgets.WarnAmber;

    // The common print resolutions offered as pills.
    static readonly int[] DpiChoices = { 150, 300, 600 };

    // ---- lifecycle ----------------------------------------------------------------

    public void Initialize(UIDocument doc, HeadJarController backend)
    {
        // The controller is assigned before the null-document return, so the backend reference is
        // kept even when no UI can be built.
        controller = backend;
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when there is no element named app. The overlay host in
        // turn falls back to appRoot.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        // The true argument makes the search include inactive objects. Only references not already
        // assigned are filled in.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (referenceImages == null) referenceImages = FindObjectOfType<ReferenceImageController>(true);

        // LoadPrefs has to run before BuildWindow, because the builders read activeTab,
        // inchesForDisplay and the controller's values as each widget's starting state.
        LoadPrefs();
        BuildWindow();

        // The event subscriptions come after the window exists. RefreshReadouts returns early
        // while sheetLabel is still null.
        if (controller != null)
        {
            controller.OnRebuilt += RefreshReadouts;
            controller.OnProblem += ShowProblem;
            if (controller.exporter != null)
            {
                controller.exporter.OnExportComplete += ShowStatus;
                controller.exporter.OnExportError += ShowProblem;
            }
        }

        // The toolbar button named headjar-btn is optional. Without it the panel opens only
        // through Toggle or SetOpen.
        toolbarBtn = root.Q<Button>("headjar-btn");
        if (toolbarBtn != null) toolbarBtn.clicked += Toggle;

        // Registered in the trickle-down phase on appRoot, so Escape is seen before the focused
        // child element handles the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // The window starts hidden. Running the closing path here also clears any preview and
        // writes the just-loaded prefs straight back.
        SetOpen(false);
    }

    /// <summary>
    /// Called by Unity when the component is destroyed. It closes the three popups and detaches the
    /// two controller handlers added in Initialize.
    /// </summary>
    void OnDestroy()
    {
        // The popup lives in the generic UI overlay, outside this window's own hierarchy, so it
        // has to be closed explicitly or it outlives a hidden editor.
        if (jarDropdown != null) jarDropdown.ClosePopup();
        if (referencePicker != null) referencePicker.ClosePopup();
        if (paperDropdown != null) paperDropdown.ClosePopup();
        if (controller != null)
        {
            controller.OnRebuilt -= RefreshReadouts;
            controller.OnProblem -= ShowProblem;
        }
    }

    // ---- prefs ---------------------------------------------------------------------

    void LoadPrefs()
    {
        // Without a controller there is nothing to hold the values, so even the display
        // preferences stay at their field defaults.
        if (controller == null) return;
        inchesForDisplay = UserPreferences.GetHeadJarInches(false);
        activeTab = UserPreferences.GetHeadJarTab(TabPhoto);

        // When ByName yields null for the saved name, the controller keeps the jar it already had.
        HeadJarSpec preset = HeadJarPresets.ByName(UserPreferences.GetHeadJarPreset(""));
        if (preset != null) controller.jar = preset;
        // Loaded after the preset, so a measured value survives restart instead of being
        // overwritten by whatever the dropdown had last.
        controller.jar.innerDiameterMm = UserPreferences.GetHeadJarDiameterMm(controller.jar.innerDiameterMm);
        // Each getter is given the current value as its fallback, so a value that was never saved
        // leaves the preset's number unchanged.
        controller.jar.usableHeightMm = UserPreferences.GetHeadJarHeightMm(controller.jar.usableHeightMm);
        controller.jar.labelArcDegrees = UserPreferences.GetHeadJarArcDegrees(controller.jar.labelArcDegrees);

        // 300 dpi is used only when no dpi was saved.
        if (controller.sheetBuilder != null) controller.sheetBuilder.dpi = UserPreferences.GetHeadJarDpi(300);

        // A linear search by name. If nothing matches, the controller's paper is left as it was;
        // if several papers share the name, the last match wins.
        string paperName = UserPreferences.GetHeadJarPaper("Letter");
        List<PaperSpec> papers = PaperSpec.All();
        for (int i = 0; i < papers.Count; i++)
            if (papers[i].name == paperName) controller.paper = papers[i];

        // The defaults when nothing is saved are mirror on, backlight on, wall optics off and
        // cutout on.
        controller.wrapSettings.mirrorForInwardPrint = UserPreferences.GetHeadJarMirror(true);
        controller.useBacklightCurve = UserPreferences.GetHeadJarBacklight(true);
        controller.wrapSettings.useWallOptics = UserPreferences.GetHeadJarWallOptics(false);
        controller.useCutout = UserPreferences.GetHeadJarCutout(true);
    }

    void SavePrefs()
    {
        // The counterpart of LoadPrefs. It runs on close, on every tab change and after export.
        // After a typed dimension the preset name saved here is Custom, and the millimetre values
        // saved beside it are what LoadPrefs applies after the preset.
        if (controller == null) return;
        UserPreferences.SaveHeadJarInches(inchesForDisplay);
        UserPreferences.SaveHeadJarTab(activeTab);
        UserPreferences.SaveHeadJarPreset(controller.jar.name);
        UserPreferences.SaveHeadJarDiameterMm(controller.jar.innerDiameterMm);
        UserPreferences.SaveHeadJarHeightMm(controller.jar.usableHeightMm);
        UserPreferences.SaveHeadJarArcDegrees(controller.jar.labelArcDegrees);
        UserPreferences.SaveHeadJarPaper(controller.paper.name);
        if (controller.sheetBuilder != null) UserPreferences.SaveHeadJarDpi(controller.sheetBuilder.dpi);
        UserPreferences.SaveHeadJarMirror(controller.wrapSettings.mirrorForInwardPrint);
        UserPreferences.SaveHeadJarBacklight(controller.useBacklightCurve);
        UserPreferences.SaveHeadJarWallOptics(controller.wrapSettings.useWallOptics);
        UserPreferences.SaveHeadJarCutout(controller.useCutout);
    }

    // ---- visibility -----------------------------------------------------------------

    public void Toggle() { SetOpen(!open); }

    /// <summary>
    /// Shows or hides the window and switches the controller's preview on or off to match.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (controller != null) controller.showPreview = open;

        if (open)
        {
            // Opening rebuilds first, so the readouts below reflect the current settings and
            // sheet.
            if (controller != null) controller.Rebuild();
            RefreshReadouts();
            // Placement is asked for only until the user drags the window. If DockWindowPlacement
            // cannot place it yet, the GeometryChanged handler keeps retrying.
            if (!userMoved) { wantCenter = true; CenterWindow(); }
        }
        else
        {
            // Every close clears the preview and persists the settings. The close box, Escape,
            // Toggle and the end of Initialize all come through here.
            if (controller != null && controller.preview != null) controller.preview.Clear();
            SavePrefs();
        }
    }

    // ---- construction ----------------------------------------------------------------

    void BuildWindow()
    {
        // Children are added in a fixed order: header, tab strip, scroll view (holding the pages),
        // then the divider and footer. That order is what stacks the footer below the scrolling
        // body.
        window = new VisualElement();
        window.name = "headjar-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        // This is only the starting width; the resize grip attached at the end can change it.
        window.style.width = 330f;
        // The window never grows past 92% of the viewport; the floored scroll area below
        // scrolls instead, so the footer stays reachable.
        window.style.maxHeight = Length.Percent(92f);
        window.style.display = DisplayStyle.None;

        // Header - title, close box, nothing inside it that scrolls
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Head In A Jar window");
        header.Add(closeBox);
        Label title = new Label("Head In A Jar");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);
        // These three header handlers implement the drag. OnHeaderDown filters out presses on
        // buttons so that clicks on the close box still work.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp, TrickleDown.NoTrickleDown);
        window.Add(header);

        // Tab strip sits between the header and the scrolling body, so choosing it is always on
        // screen no matter how far the user scrolls.
        BuildTabStrip();

        // Body: the active tab scrolls, so the footer is never unreachable on a small display.
        pageScroll = new ScrollView(ScrollViewMode.Vertical);
        pageScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        pageScroll.style.flexGrow = 1f;
        // pageMinHeight is read here once. Changing the field later does not resize the scroll
        // view.
        pageScroll.style.minHeight = pageMinHeight;
        window.Add(pageScroll);

        // Each page is added to the scroll view hidden; ShowTab reveals one of them.
        pages[TabPhoto] = NewPage();
        pages[TabJar] = NewPage();
        pages[TabView] = NewPage();
        pages[TabPrint] = NewPage();

        // These builders create the widget fields. ShowTab, PushJarToFields and the dropdown
        // syncing below all depend on them being set first.
        BuildPhotoRow(pages[TabPhoto]);
        BuildJarSection(pages[TabJar]);
        BuildViewSection(pages[TabView]);
        BuildPrintSection(pages[TabPrint]);
        BuildFooter();

        // Runs now that pages is filled. Any earlier call returns at once because the dictionary
        // is still empty.
        ShowTab(activeTab);

        // The dropdowns were built at index 0, so they are moved here to the loaded jar and paper.
        // A jar name that matches no preset, such as Custom after a typed dimension, gives -1 and
        // the dropdown is left as built.
        PushJarToFields();
        if (controller != null)
        {
            if (jarDropdown != null)
            {
                int preset = IndexOfJarPreset(controller.jar.name);
                if (preset >= 0) jarDropdown.SetIndex(preset);
            }
            if (paperDropdown != null && controller.paper != null)
            {
                int paper = IndexOfPaper(controller.paper.name);
                if (paper >= 0) paperDropdown.SetIndex(paper);
            }
            // SetValueWithoutNotify syncs the sliders without firing their change callbacks, each
            // of which would trigger a rebuild.
            if (viewDistSlider != null) viewDistSlider.SetValueWithoutNotify(controller.wrapSettings.viewDistanceMm);
            if (eyeHeightSlider != null) eyeHeightSlider.SetValueWithoutNotify(controller.wrapSettings.eyeHeightOffsetMm);
            if (photoWidthSlider != null) photoWidthSlider.SetValueWithoutNotify(controller.wrapSettings.photoWidthMm);
        }

        // Every layout change retries placement. CenterWindow returns at once after a successful
        // placement or once the user has dragged the window.
        window.RegisterCallback<GeometryChangedEvent>(evt => CenterWindow());

        host.Add(window);
        // The grip is attached only after the window is in the host, and it uses minWidth and
        // minHeight as they are at this moment.
        resizeGrip = WindowResizeGrip.Attach(window, minWidth, minHeight, null);
    }

    /// <summary>Four pills above the scrolling body, so the tab choice stays on screen while the
    /// body scrolls.</summary>
    void BuildTabStrip()
    {
        tabsSeg = new SegmentedControl(theme);
        // Choosing a tab calls SavePrefs, which writes every preference and not just the tab.
        tabsSeg.onChange = v => { ShowTab(v); SavePrefs(); };
        VisualElement strip = tabsSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = TabPhoto, label = "Photo", tooltip = "The head that goes in the jar." },
            new SegmentedControl.Option { value = TabJar, label = "Jar", tooltip = "The jar's real measurements, and how far round it the picture goes." },
            new SegmentedControl.Option { value = TabView, label = "View", tooltip = "Where the viewer is standing, and what the paper and the glass do to the picture." },
            new SegmentedControl.Option { value = TabPrint, label = "Print", tooltip = "Paper size and resolution." }
        }, activeTab);
        HeadJarWidgets.Indent(strip);
        strip.style.marginTop = 8f;
        strip.style.marginBottom = 4f;
        window.Add(strip);
    }

    /// <summary>A display:none child of the scroll content is free: the scroll view measures only
    /// what is visible, so the hidden tabs contribute no height until chosen.</summary>
    VisualElement NewPage()
    {
        VisualElement page = new VisualElement();
        page.style.display = DisplayStyle.None;
        page.style.paddingBottom = 10f;
        // Pages are stacked in the order NewPage is called, but only one is displayed at a time.
        pageScroll.Add(page);
        return page;
    }

    /// <summary>Show one tab, hide the rest, and rewind the scroll so nobody lands halfway down a
    /// new page. Unknown values fall back to Photo rather than showing nothing.</summary>
    public void ShowTab(string value)
    {
        // Both BuildWindow and the tab strip call this. Before the pages are built, it does
        // nothing.
        if (pages.Count == 0) return;
        // For example, an empty value or a saved tab named "settings" both land on Photo.
        if (string.IsNullOrEmpty(value) || !pages.ContainsKey(value)) value = TabPhoto;
        activeTab = value;

        foreach (KeyValuePair<string, VisualElement> kv in pages)
            kv.Value.style.display = kv.Key == value ? DisplayStyle.Flex : DisplayStyle.None;
        currentPage = pages[value];

        // The value is pushed to the strip only when it differs, so a call coming from the strip's
        // own onChange does not set the same value back.
        if (tabsSeg != null && tabsSeg.Value != value) tabsSeg.SetValue(value);
        if (pageScroll != null) pageScroll.scrollOffset = Vector2.zero;
    }

    // ---- Photo tab: the picture and where it comes from -----------------------------

    void BuildPhotoRow(VisualElement page)
    {
        // Lays out a square thumbnail next to a column that holds the Choose button and the
        // file-name label.
        VisualElement row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);

        photoThumb = new VisualElement();
        photoThumb.style.width = PhotoThumbSize;
        photoThumb.style.height = PhotoThumbSize;
        photoThumb.style.marginRight = 8f;
        photoThumb.style.backgroundColor = HeadJarWidgets.Panel2;
        SetBorder(photoThumb, 1f, HeadJarWidgets.LineStrong);
        row.Add(photoThumb);

        VisualElement col = new VisualElement();
        col.style.flexGrow = 1f;

        Button chooseBtn = HeadJarWidgets.RowButton("Choose Photo...",
            "Pick a photo of a head. A cut-out with a transparent background gives the strongest illusion - the face floats and the rest of the jar glows.",
            ChoosePhoto, theme);
        col.Add(chooseBtn);

        photoNameLabel = HeadJarWidgets.Prose("No photo loaded", textDimColor);
        photoNameLabel.style.marginLeft = 0f;
        photoNameLabel.style.marginRight = 0f;
        photoNameLabel.style.marginTop = 4f;
        col.Add(photoNameLabel);

        row.Add(col);
        page.Add(row);

        // The shared reference image library; the controller owns what was chosen.
        referencePicker = HeadJarReferencePicker.Attach(page, referenceImages, theme, UseReferencePhoto);
    }

    /// <summary>Adopt an image chosen from the reference library, the same way a loaded photo is
    /// adopted: the controller takes the photo, this draws the thumbnail.</summary>
    public void UseReferencePhoto(Texture2D tex, string displayName)
    {
        if (tex == null) return;
        // The same clamp and bilinear settings LoadPhoto applies, so a library image and a file
        // image are sampled alike.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // An empty path is passed because a library image has no file on disk.
        if (controller != null) controller.SetPhoto(tex, "");
        if (photoNameLabel != null) photoNameLabel.text = string.IsNullOrEmpty(displayName) ? "Reference image" : displayName;
        if (photoThumb != null) photoThumb.style.backgroundImage = new StyleBackground(tex);

        RefreshReadouts();
    }

    // ---- Jar tab: what it is, and how much of it gets printed ------------------------

    void BuildJarSection(VisualElement page)
    {
        // Dropdown entries follow the order of HeadJarPresets.All, and OnJarPresetPicked indexes
        // into a fresh All() call. The two lists must therefore come back in the same order.
        List<HeadJarSpec> presets = HeadJarPresets.All();
        List<string> names = new List<string>();
        for (int i = 0; i < presets.Count; i++) names.Add(presets[i].name);
        jarDropdown = HeadJarWidgets.Dropdown(names, 0,
            "A starting point, never a lock - every jar sold as a \"quart Mason\" is a slightly different jar. " +
            "Type over the numbers below once you have measured yours.", theme, OnJarPresetPicked);
        HeadJarWidgets.Indent(jarDropdown);
        page.Add(jarDropdown);

        // mm or inches. The value stored is always millimetres; this only changes how it is typed and
        // shown, so flipping it never silently rescales the jar.
        unitsSeg = new SegmentedControl(theme);
        // Switching units only reformats the three jar fields. Nothing is rebuilt, and the unit is
        // saved at the next SavePrefs.
        unitsSeg.onChange = v => { inchesForDisplay = v == "in"; PushJarToFields(); };
        VisualElement unitsRow = unitsSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "mm", label = "mm", tooltip = "Millimetres" },
            new SegmentedControl.Option { value = "in", label = "inches", tooltip = "Inches. Stored as millimetres either way, so switching never changes the jar." }
        }, inchesForDisplay ? "in" : "mm");
        HeadJarWidgets.Indent(unitsRow);
        page.Add(unitsRow);

        // LabeledField commits on focus loss. What the user types is read in the current unit and
        // converted to millimetres before OnDiameterChanged sees it.
        diameterField = LabeledField(page, "Inside diameter",
            "Measure the INSIDE of the jar. Measuring the outside of a 3 mm wall makes the sheet about 19 mm too long and it will not close.",
            OnDiameterChanged);

        heightField = LabeledField(page, "Usable height",
            "The STRAIGHT part of the wall only. Stop where the shoulder starts curving in - paper cannot follow that curve and will buckle.",
            OnHeightChanged);

        // 60 to 360 degrees; whatever the picture does not cover is left blank for the glue tab.
        arcSlider = LabeledSlider(page, "Image arc", 60f, 360f,
            controller != null ? controller.jar.labelArcDegrees : 200f,
            "How much of the way round the jar the picture goes. The rest stays blank and becomes the glue tab.",
            v => { if (controller != null) { controller.jar.labelArcDegrees = v; Rebuild(); } });
    }

    // ---- View tab: where the viewer stands, and what glass does to that ---------------

    void BuildViewSection(VisualElement page)
    {
        // Each of these sliders writes into wrapSettings and calls Rebuild on every value change,
        // so dragging a slider rebuilds continuously.
        viewDistSlider = LabeledSlider(page, "Viewing distance", 0f, 3000f,
            controller != null ? controller.wrapSettings.viewDistanceMm : 1000f,
            "How far away somebody stands. Zero means infinitely far, which is the classic flat-stretch answer; " +
            "a real porch is about a metre.",
            v => { if (controller != null) { controller.wrapSettings.viewDistanceMm = v; Rebuild(); } });

        eyeHeightSlider = LabeledSlider(page, "Eye above jar", -300f, 600f,
            controller != null ? controller.wrapSettings.eyeHeightOffsetMm : 150f,
            "How far the viewer's eye sits above the middle of the picture. A jar on a table is looked down at, which " +
            "stretches the face vertically unless this says so.",
            v => { if (controller != null) { controller.wrapSettings.eyeHeightOffsetMm = v; Rebuild(); } });

        photoWidthSlider = LabeledSlider(page, "Head size", 10f, 400f,
            controller != null ? controller.wrapSettings.photoWidthMm : 80f,
            "How wide the photo appears across the front of the jar. Loading a photo suggests a value from the cut-out; " +
            "this is where you argue with it.",
            v => { if (controller != null) { controller.wrapSettings.photoWidthMm = v; Rebuild(); } });

        VisualElement flags = new VisualElement();
        HeadJarWidgets.Indent(flags);
        flags.style.marginTop = 8f;

        // Unlike the other three boxes, this one calls controller.SetCutout and does not call
        // Rebuild itself.
        cutoutBox = HeadJarWidgets.Checkbox("Cut Out",
            "Remove the background so the jar glows around a floating face instead of around a rectangle of wall. Works on a plain backdrop; on a busy one it declines and says so rather than guessing.",
            controller != null && controller.useCutout, theme,
            v => { if (controller != null) controller.SetCutout(v); });
        flags.Add(cutoutBox);

        mirrorBox = HeadJarWidgets.Checkbox("Mirror",
            "Print with the ink facing INWARD - toward the lamp, away from condensation - so the viewer reads it through the back of the paper. Turn this off only if you are lining the jar the other way.",
            controller != null && controller.wrapSettings.mirrorForInwardPrint, theme,
            v => { if (controller != null) { controller.wrapSettings.mirrorForInwardPrint = v; Rebuild(); } });
        flags.Add(mirrorBox);

        curveBox = HeadJarWidgets.Checkbox("Backlight",
            "Darken and saturate the file by the amount a lamp behind the paper is about to undo. The preview looks too dark on purpose.",
            controller != null && controller.useBacklightCurve, theme,
            v => { if (controller != null) { controller.useBacklightCurve = v; Rebuild(); } });
        flags.Add(curveBox);

        opticsBox = HeadJarWidgets.Checkbox("Glass",
            "Trace the jar wall. On a 3 mm wall it moves the picture by well under a millimetre - its real job is telling you where the image runs out at the edge of the arc.",
            controller != null && controller.wrapSettings.useWallOptics, theme,
            v => { if (controller != null) { controller.wrapSettings.useWallOptics = v; Rebuild(); } });
        flags.Add(opticsBox);

        page.Add(flags);
    }

    // ---- Print tab: paper and resolution --------------------------------------------

    void BuildPrintSection(VisualElement page)
    {
        List<PaperSpec> papers = PaperSpec.All();
        List<string> paperNames = new List<string>();
        for (int i = 0; i < papers.Count; i++) paperNames.Add(papers[i].name);
        // Dropdown order follows PaperSpec.All, and OnPaperPicked looks up the same list by index.
        paperDropdown = HeadJarWidgets.Dropdown(paperNames, 0,
            "The paper you are about to print on. A strip wider than the sheet is tiled across " +
            "several pages rather than shrunk, because a scaled sheet no longer fits the jar.",
            theme, OnPaperPicked);
        HeadJarWidgets.Indent(paperDropdown);
        page.Add(paperDropdown);

        dpiSeg = new SegmentedControl(theme);
        // An unparsable pill value leaves the dpi unchanged but still triggers a rebuild.
        dpiSeg.onChange = v =>
        {
            if (controller == null || controller.sheetBuilder == null) return;
            int dpi;
            if (int.TryParse(v, out dpi)) controller.sheetBuilder.dpi = dpi;
            Rebuild();
        };
        List<SegmentedControl.Option> dpiOptions = new List<SegmentedControl.Option>();
        for (int i = 0; i < DpiChoices.Length; i++)
            dpiOptions.Add(new SegmentedControl.Option
            {
                value = DpiChoices[i].ToString(),
                label = DpiChoices[i].ToString(),
                tooltip = DpiChoices[i] + " dots per inch"
            });
        // With no controller or no sheet builder, the 300 pill is the one preselected.
        int dpi0 = controller != null && controller.sheetBuilder != null ? controller.sheetBuilder.dpi : 300;
        VisualElement dpiRow = dpiSeg.Build(dpiOptions, dpi0.ToString());
        HeadJarWidgets.Indent(dpiRow);
        page.Add(dpiRow);
    }

    // ---- footer: always visible, so the commit action needs no scrolling --------------

    void BuildFooter()
    {
        // Divider above the export block so it reads as a commit zone rather than the
        // end of the form.
        VisualElement divider = new VisualElement();
        divider.AddToClassList("mesh-divider");
        divider.style.flexShrink = 0f;
        divider.style.marginBottom = 0f;
        window.Add(divider);

        // Fixed-height footer: sheet summary, warning, hint and the Export button always show
        // no matter how many controls the body holds above.
        VisualElement footer = new VisualElement();
        // flexShrink is zero so that, once the window reaches its 92 percent cap, the scroll view
        // gives up space instead of the footer.
        footer.style.flexShrink = 0f;
        window.Add(footer);

        sheetLabel = HeadJarWidgets.Prose("", textColor);
        sheetLabel.style.marginTop = 10f;
        footer.Add(sheetLabel);

        // Starts empty. RefreshReadouts fills it and hides it entirely whenever there is no
        // warning.
        warnLabel = HeadJarWidgets.Prose("", warnColor);
        warnLabel.style.marginTop = 6f;
        footer.Add(warnLabel);

        hintLabel = HeadJarWidgets.Prose(
            "The sheet carries a 100 mm ruler bar. If it does not measure 100 mm on the paper, your printer scaled the page - turn off \"fit to page\" and print again.",
            textDimColor);
        hintLabel.style.marginTop = 6f;
        footer.Add(hintLabel);

        exportBtn = HeadJarWidgets.GreenButton("Export JPEG...", "Write the print-ready sheet.", OnExport);
        HeadJarWidgets.Indent(exportBtn);
        exportBtn.style.marginTop = 14f;
        exportBtn.style.marginBottom = 16f;
        footer.Add(exportBtn);
    }

    // ---- actions ---------------------------------------------------------------------

    void ChoosePhoto()
    {
        // The dialog starts in the folder ImageDialogFolder gives and allows a single selection. A
        // cancelled dialog, an empty result or an item without data leaves everything as it was.
        ExtensionFilter[] filters = ImageFileExtensions.Filters();
        string dir = ImageDialogFolder.Start();
        var items = NativeDialogs.OpenFilePanel("Choose a head photo", dir, filters, false);
        if (items == null || items.Count == 0 || !items[0].HasData) return;
        // Only the item's Name is passed on, and LoadPhoto reads the file from disk by that path.
        LoadPhoto(items[0].Name);
    }

    public void LoadPhoto(string filePath)
    {
        // Public, so other code can load a path directly. A missing file is reported and the
        // current photo is left untouched.
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not find that image file.");
            return;
        }

        try
        {
            // A null texture gets the generic failure report. Any exception thrown while loading,
            // in SetPhoto, or while updating the label is caught below and reported with its
            // message.
            Texture2D tex = ImageFileLoader.Load(filePath);
            if (tex == null)
            {
                ImageLoadAlert.Failure(filePath);
                return;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            if (controller != null) controller.SetPhoto(tex, filePath);

            // Only the file name is shown, not its folder.
            photoNameLabel.text = System.IO.Path.GetFileName(filePath);
            photoThumb.style.backgroundImage = new StyleBackground(tex);

            RefreshReadouts();
        }
        catch (Exception e)
        {
            ImageLoadAlert.Failure(filePath, "JalnoNor could not read that image file. Details: " + e.Message);
        }
    }

    void OnExport()
    {
        // Success or failure of the export arrives through the exporter events subscribed in
        // Initialize. Prefs are saved once ExportSheet returns.
        if (controller == null) return;
        controller.ExportSheet();
        SavePrefs();
    }

    void OnDiameterChanged(float mm)
    {
        if (controller == null) return;
        controller.jar.innerDiameterMm = mm;
        // Marking the jar Custom means the dropdown will no longer match a preset on the next
        // build, and SavePrefs stores Custom as the preset name.
        controller.jar.name = "Custom";
        Rebuild();
    }

    void OnHeightChanged(float mm)
    {
        if (controller == null) return;
        controller.jar.usableHeightMm = mm;
        controller.jar.name = "Custom";
        Rebuild();
    }

    /// <summary>
    /// The shared rebuild path for every widget callback. It is a no-op without a controller.
    /// </summary>
    void Rebuild()
    {
        if (controller != null) controller.Rebuild();
    }

    void RefreshReadouts()
    {
        // Runs after each controller rebuild through OnRebuilt, and also on open and after a photo
        // is adopted. It returns early until the footer exists.
        if (controller == null || sheetLabel == null) return;

        // Re-syncs the four boxes from the controller so they show its current values after each
        // rebuild.
        HeadJarWidgets.SetCheckbox(cutoutBox, controller.useCutout, theme);
        HeadJarWidgets.SetCheckbox(mirrorBox, controller.wrapSettings.mirrorForInwardPrint, theme);
        HeadJarWidgets.SetCheckbox(curveBox, controller.useBacklightCurve, theme);
        HeadJarWidgets.SetCheckbox(opticsBox, controller.wrapSettings.useWallOptics, theme);

        if (controller.sheet != null && !string.IsNullOrEmpty(controller.sheet.summary))
            sheetLabel.text = controller.sheet.summary;
        else
            sheetLabel.text = "Load a photo to lay out a sheet.";

        // Only one warning is shown, in priority order: declined cutout, then an arc wider than
        // the usable arc, then the multi-page note when neither applies. For example, with a
        // usable arc of 140 and an image arc of 200, 200 > 141 holds and the arc warning shows; at
        // an image arc of 141 it does not. A usable arc of 1 degree or less never triggers the arc
        // warning.
        string warning = "";
        if (controller.cutoutDeclined)
            warning = "JalnoNor could not separate the head from this background, so the whole photo is being used. " +
                "A plainer backdrop cuts out best - or turn Cut Out off and print the rectangle deliberately.";
        else if (controller.usableArcDegrees > 1f && controller.jar.labelArcDegrees > controller.usableArcDegrees + 1f)
            warning = "Only about " + controller.usableArcDegrees.ToString("0") + " degrees of this jar can ever face the viewer, " +
                "so the edges of a " + controller.jar.labelArcDegrees.ToString("0") + " degree image are printed onto the part " +
                "that turns away. Past about 70 degrees each side the picture is also stretched more than three to one, so the face " +
                "stops being readable well before it runs out.";
        if (controller.sheet != null && controller.sheet.tiled && string.IsNullOrEmpty(warning))
            warning = "This strip needs more than one page. Print them all and tape them together in order before rolling.";

        warnLabel.text = warning;
        // An empty warning hides the label completely, so it takes no space in the footer.
        warnLabel.style.display = string.IsNullOrEmpty(warning) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // ---- field pushing ------------------------------------------------------------

    void PushJarToFields()
    {
        // Writes without notifying, so reformatting the fields fires no change events.
        // LabeledField also calls this to restore the stored values after an unparsable entry.
        if (controller == null) return;
        if (diameterField != null) diameterField.SetValueWithoutNotify(FromMm(controller.jar.innerDiameterMm));
        if (heightField != null) heightField.SetValueWithoutNotify(FromMm(controller.jar.usableHeightMm));
        if (arcSlider != null) arcSlider.SetValueWithoutNotify(controller.jar.labelArcDegrees);
    }

    void ShowStatus(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void ShowProblem(string message)
    {
        if (statusBar != null) statusBar.SetWarning(message);
        else Debug.LogWarning("[HeadJarWindow] " + message);
    }

    // ---- unit conversion ------------------------------------------------------------

    string FromMm(float mm)
    {
        // For example, 86 mm shows as 3.386 in inches (86 / 25.4 = 3.3858, rounded to three
        // places), and as 86 in millimetres; 85.73 mm shows as 85.7.
        if (inchesForDisplay) return (mm / 25.4f).ToString("0.###");
        return mm.ToString("0.#");
    }

    /// <summary>Parse the displayed number back to millimetres. Stored values never change unit.</summary>
    bool ToMm(string text, out float mm)
    {
        // mm is 0 whenever parsing fails, and the caller ignores it in that case.
        mm = 0f;
        float v;
        // float.TryParse here uses the current culture's number format. In inch mode, "3.5"
        // becomes 3.5 × 25.4 = 88.9 mm.
        if (!float.TryParse(text, out v)) return false;
        mm = inchesForDisplay ? v * 25.4f : v;
        return true;
    }

    // ---- widget builders ---------------------------------------------------------------

    TextField LabeledField(VisualElement page, string label, string tooltip, Action<float> onMm)
    {
        VisualElement row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);
        row.style.marginTop = 4f;
        Label l = HeadJarWidgets.FieldLabel(label);
        l.style.width = 110f;
        l.style.marginBottom = 0f;
        row.Add(l);
        TextField field = HeadJarWidgets.NumberField(tooltip);
        field.style.flexGrow = 1f;
        // The value is committed only when the field loses focus. Text that does not parse, such
        // as "abc", makes PushJarToFields restore all three jar fields from the stored values.
        field.RegisterCallback<FocusOutEvent>(e =>
        {
            float mm;
            if (ToMm(field.value, out mm)) onMm(mm);
            else PushJarToFields();
        }, TrickleDown.NoTrickleDown);
        row.Add(field);
        page.Add(row);
        return field;
    }

    Slider LabeledSlider(VisualElement page, string label, float min, float max, float start,
                         string tooltip, Action<float> onChange)
    {
        Label caption = HeadJarWidgets.FieldLabel(label);
        caption.style.marginLeft = 12f;
        caption.style.marginTop = 8f;
        page.Add(caption);
        // A page size of 0 is passed to the slider constructor.
        Slider s = new Slider(min, max, SliderDirection.Horizontal, 0f);
        // The start value is clamped into the slider's range; a start of 3500 on the 0 to 3000
        // distance slider becomes 3000. It is also set before the callback is registered, so
        // setting it does not call onChange.
        s.value = Mathf.Clamp(start, min, max);
        s.tooltip = tooltip;
        HeadJarWidgets.Indent(s);
        // Fires on every value change, including each step of a drag.
        s.RegisterValueChangedCallback(evt => onChange(evt.newValue));
        page.Add(s);
        return s;
    }

    void OnJarPresetPicked(int index)
    {
        if (controller == null) return;
        List<HeadJarSpec> presets = HeadJarPresets.All();
        // An index outside the preset list is ignored.
        if (index < 0 || index >= presets.Count) return;

        // The jar is replaced by the preset entry, so its diameter, height, arc and name all come
        // from the preset. The fields are then pushed before the rebuild.
        controller.jar = presets[index];
        PushJarToFields();
        Rebuild();
    }

    void OnPaperPicked(int index)
    {
        if (controller == null) return;
        List<PaperSpec> papers = PaperSpec.All();
        if (index < 0 || index >= papers.Count) return;

        controller.paper = papers[index];
        Rebuild();
    }

    /// <summary>
    /// Returns the first preset with this exact name, or -1 when none matches.
    /// </summary>
    int IndexOfJarPreset(string name)
    {
        List<HeadJarSpec> presets = HeadJarPresets.All();
        for (int i = 0; i < presets.Count; i++) if (presets[i].name == name) return i;
        return -1;
    }

    /// <summary>
    /// Returns the first paper with this exact name, or -1 when none matches.
    /// </summary>
    int IndexOfPaper(string name)
    {
        List<PaperSpec> papers = PaperSpec.All();
        for (int i = 0; i < papers.Count; i++) if (papers[i].name == name) return i;
        return -1;
    }

    // ---- helpers ----------------------------------------------------------------------

    static void SetBorder(VisualElement e, float w, Color c)
    {
        // Gives all four sides the same width and colour; a null element is ignored.
        if (e == null) return;
        IStyle s = e.style;
        s.borderTopWidth = w; s.borderRightWidth = w; s.borderBottomWidth = w; s.borderLeftWidth = w;
        s.borderTopColor = c; s.borderRightColor = c; s.borderBottomColor = c; s.borderLeftColor = c;
    }

    // ---- drag ---------------------------------------------------------------------------

    void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // Presses on a button, or on a button's direct child, do not start a drag.
        if (target is Button || (target != null && target.parent is Button)) return;
        // The close box and its direct child are excluded as well, so its click still goes
        // through.
        if (target != null && (target == closeBox || target.parent == closeBox)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events on the header even when a fast drag
        // leaves it.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Ignores moves from other pointers and any move made when no drag is active.
        if (!dragging || evt.pointerId != dragPointerId) return;
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        // Ends the drag only for the pointer that started it, and releases the capture if it is
        // still held.
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag stops automatic placement for the rest of the session.
        userMoved = true;
        // resolvedStyle left and top can be NaN before a position has been set; in that case the
        // laid-out position is used as the base for the move.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        window.style.left = left + dx;
        window.style.top = top + dy;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        // Place reports whether it could position the window. Only success stops the retries made
        // from the GeometryChanged handler.
        if (DockWindowPlacement.Place(window))
        {
            wantCenter = false;
        }
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape closes the window only while it is open, and stops propagation so no other
        // handler sees that key press. While the window is closed, Escape passes through
        // untouched.
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
