using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Screenshot flyout window.
///
/// Every setting maps to one behavior in <see cref="ScreenshotCapture"/>; this file is UI
/// and wiring only.
///
/// While this window is open with Mode Color and Background Transparent, post effects are suppressed
/// live, so the viewport shows what the next shot will produce. Closing the window, switching to Depth,
/// or picking another background drops that preview.
/// </summary>
public class ScreenshotWindowController : MonoBehaviour
{
    /// <summary>
    /// Initialize overwrites capture and frameGuide with its arguments, so values set in the
    /// Inspector are replaced. statusBar is handed to the model stepper as set, and theme is looked
    /// up in the scene only when it is left null.
    /// </summary>
    public ScreenshotCapture capture;
    public ScreenshotFrameGuide frameGuide;
    public StatusBarController statusBar;
    public UIThemeController theme;

    // --- UI Toolkit refs ---
    private VisualElement appRoot;
    /// <summary>
    /// The window is added to host, which falls back to the app root and then the document root.
    /// Its content rect is the area that dragging is clamped to and that centering waits on.
    /// </summary>
    private VisualElement host;
    private VisualElement window;
    private VisualElement header;
    /// <summary>
    /// Pressing on this button or on one of its direct children does not start a header drag, so
    /// the click still reaches the close action.
    /// </summary>
    public Button closeBox;
    private Button toolbarBtn;

    /// <summary>
    /// Each control reports its string option value through onChange, and the matching handler maps
    /// that string back to a ScreenshotCapture enum.
    /// </summary>
    private SegmentedControl modeSeg;
    private SegmentedControl widthSeg;
    private SegmentedControl aspectSeg;
    private SegmentedControl bgSeg;
    private Label bgSectionLabel;
    private Label sizeLabel;
    private Label hintLabel;
    private Button fileBtn;
    private Button copyBtn;
    private Button facebookBtn;
    private Button alsoBtn;
    private Button prevModelBtn;
    private Button nextModelBtn;
    private Label modelLabel;

    // --- Helpers ---
    public ScreenshotModelStepper stepper;
    public ScreenshotSaveTarget saveTarget;

    // --- State ---
    private bool open;
    /// <summary>
    /// Set only between a header press and release. It tracks the one captured pointer, and
    /// dragPointerId is -1 when no drag is running.
    /// </summary>
    private bool dragging;
    private int dragPointerId = -1;
    /// <summary>
    /// Set on the first drag movement and never cleared here. After that, the window keeps the
    /// user's position and stops auto-centering for the rest of the session.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// Keeps a centering request pending across layout passes until DockWindowPlacement.Place
    /// reports success.
    /// </summary>
    private bool wantCenter;

    // Throttles
    private string lastSizeText = "";
    private string lastModelText = "";

    /// <summary>
    /// Read once while BuildWindow styles its labels. Changing these later does not recolor labels
    /// that already exist.
    /// </summary>
    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);

    /// <summary>
    /// The capture widths offered on the segmented control. The default is 1024.
    /// </summary>
    public int[] widths = { 256, 512, 1024, 2048, 4096 };

    /// <summary>
    /// Builds the window, wires it to the toolbar's camera button and the Escape key, and starts it closed.
    /// </summary>
    public void Initialize(UIDocument doc, ScreenshotCapture screenshotCapture, ScreenshotFrameGuide guide)
    {
        // Both are stored before the document check, so capture and guide are kept even when no UI
        // can be built.
        capture = screenshotCapture;
        frameGuide = guide;

        // With no document root, nothing is built and window stays null. SetOpen and the other
        // methods null-check it.
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        // Passing true lets the search also find a theme controller on an inactive object.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        // The order matters. Helpers must exist before the model row reads them, and LoadPrefs
        // must set the capture fields before BuildWindow reads them to pick each control's
        // starting option.
        BuildHelpers();
        LoadPrefs();
        BuildWindow();

        toolbarBtn = root.Q<Button>("screenshot-btn");
        if (toolbarBtn != null)
        {
            SetCameraGlyph(toolbarBtn);
            toolbarBtn.clicked += Toggle;
        }

        // TrickleDown lets Escape be seen on the way down, before a focused child inside the app
        // can handle or stop the key.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Closing through SetOpen also hides the frame guide and clears any live post suppression,
        // so all three start out consistent.
        SetOpen(false);
    }

    private void OnDestroy()
    {
        // Without this, suppression switched on for a Transparent preview could outlive the window
        // that manages it.
        if (capture != null) capture.SetLivePostSuppressed(false);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private void BuildHelpers()
    {
        // With no capture there are no helpers. stepper keeps its Inspector value, which may be
        // null, and the model buttons then do nothing.
        if (capture == null) return;
        // An existing component on the capture object is reused and a new one is added only when
        // none is present, so calling Initialize again does not stack duplicates.
        saveTarget = capture.GetComponent<ScreenshotSaveTarget>();
        if (saveTarget == null) saveTarget = capture.gameObject.AddComponent<ScreenshotSaveTarget>();
        // capture is given the same instance that the model row reads for its target label and
        // tooltip.
        capture.saveTarget = saveTarget;

        stepper = capture.GetComponent<ScreenshotModelStepper>();
        if (stepper == null) stepper = capture.gameObject.AddComponent<ScreenshotModelStepper>();
        stepper.Initialize(capture.appManager, capture.modelImporter,
            capture.appManager != null ? capture.appManager.orbitCamera : null, statusBar);
    }

    private void LoadPrefs()
    {
        if (capture == null) return;
        // Whatever width comes back is snapped onto the widths array, so the width control always
        // has a matching option to select.
        capture.imageWidth = NearestWidth(UserPreferences.GetScreenshotWidth(1024));
        // The clamp limits match the option counts built later: four aspects, three backgrounds
        // and two modes. For example, a stored aspect of 7 becomes 3, the last index.
        capture.aspectMode = (ScreenshotCapture.Aspect)Mathf.Clamp(UserPreferences.GetScreenshotAspect(0), 0, 3);
        capture.backgroundMode = (ScreenshotCapture.Background)Mathf.Clamp(UserPreferences.GetScreenshotBackground(0), 0, 2);
        capture.captureMode = (ScreenshotCapture.Mode)Mathf.Clamp(UserPreferences.GetScreenshotMode(0), 0, 1);
    }

    /// <summary>
    /// A saved width is snapped to the nearest value still on the control, so a stale or odd
    /// value from an older build can never leave the segmented control on nothing.
    /// </summary>
    private int NearestWidth(int saved)
    {
        // Tracing saved = 1500: the deltas are 1244, 988, 476, 548 and 2596, so 1024 wins. The
        // comparison is strict, so on a tie the earlier entry is kept: saved = 768 gives 512. An
        // empty array returns 1024.
        int best = widths.Length > 0 ? widths[0] : 1024;
        int bestDelta = int.MaxValue;
        for (int i = 0; i < widths.Length; i++)
        {
            int delta = Mathf.Abs(widths[i] - saved);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = widths[i];
            }
        }
        return best;
    }

    // ------------------------------------------------------------------
    // Open / close
    // ------------------------------------------------------------------

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        // Display, frame guide and post preview are all driven from this one flag, so every path
        // that opens or closes the window goes through here.
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (frameGuide != null) frameGuide.SetVisible(open);
        ApplyLivePostPreview();
        if (open)
        {
            // Both refreshes are forced because their throttled text may be stale from before the
            // window was closed.
            RefreshSizeLabel(force: true);
            RefreshModelRow(force: true);
            if (!userMoved)
            {
                // Setting the flag before calling CenterWindow matters. If layout is not resolved
                // yet, the GeometryChangedEvent callback sees the flag and retries.
                wantCenter = true;
                CenterWindow();
            }
        }
    }

    /// <summary>
    /// Transparent wants no inserted background behind it, so live post is suppressed while this
    /// window is open, Mode is Color and Background is Transparent. Otherwise the app shows its normal view.
    /// </summary>
    private void ApplyLivePostPreview()
    {
        if (capture == null) return;
        // Suppression needs all three conditions together. For example, an open window in Color
        // mode with Background Color leaves post effects on.
        bool suppress = open && capture.captureMode == ScreenshotCapture.Mode.Color
                        && capture.backgroundMode == ScreenshotCapture.Background.Transparent;
        capture.SetLivePostSuppressed(suppress);
    }

    /// <summary>
    /// Background means nothing in Depth mode (the map's background is always black), so its row
    /// goes inert there rather than silently ignoring a click.
    /// </summary>
    private void ApplyModeEnabledState()
    {
        // With a null capture this is false, so the background row stays enabled.
        bool depth = capture != null && capture.captureMode == ScreenshotCapture.Mode.Depth;
        if (bgSeg != null && bgSeg.Root != null)
        {
            bgSeg.Root.SetEnabled(!depth);
        }
        if (bgSectionLabel != null) bgSectionLabel.SetEnabled(!depth);
    }

    // ------------------------------------------------------------------
    // Build
    // ------------------------------------------------------------------

    private void BuildWindow()
    {
        // The window is absolutely positioned inside host and stays hidden until SetOpen shows it.
        window = new VisualElement();
        window.name = "screenshot-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 300;
        window.style.display = DisplayStyle.None;

        // Header: close box, title, drag region.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // Closing from the box takes the same SetOpen(false) path as Escape and the toolbar
        // toggle.
        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
            "Close the Screenshot window");
        header.Add(closeBox);

        Label title = new Label("Screenshot");
        title.AddToClassList("mesh-panel-title");
        // The title and spacer ignore picking, so presses on them land on the header and can start
        // a drag.
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        // Model row: previous / next model in the folder, plus the current name.
        window.Add(SectionLabel("MODEL"));
        VisualElement modelRow = new VisualElement();
        modelRow.style.flexDirection = FlexDirection.Row;
        modelRow.style.alignItems = Align.Center;
        Indent(modelRow);

        prevModelBtn = new Button();
        prevModelBtn.text = "<";
        prevModelBtn.tooltip = "Load the PREVIOUS model in this model's folder, at the current rotation. The camera, lights and every setting here stay exactly as they are - only the model changes.";
        prevModelBtn.AddToClassList("mesh-btn-row");
        prevModelBtn.style.width = 34;
        prevModelBtn.style.marginRight = 6;
        prevModelBtn.clicked += OnPrevModel;
        modelRow.Add(prevModelBtn);

        nextModelBtn = new Button();
        nextModelBtn.text = ">";
        nextModelBtn.tooltip = "Load the NEXT model in this model's folder, at the current rotation. The camera, lights and every setting here stay exactly as they are - only the model changes.";
        nextModelBtn.AddToClassList("mesh-btn-row");
        nextModelBtn.style.width = 34;
        nextModelBtn.style.marginRight = 8;
        nextModelBtn.clicked += OnNextModel;
        modelRow.Add(nextModelBtn);

        modelLabel = new Label("");
        modelLabel.style.fontSize = 11;
        modelLabel.style.color = textDimColor;
        modelLabel.style.flexGrow = 1;
        modelLabel.style.flexShrink = 1;
        modelLabel.style.whiteSpace = WhiteSpace.Normal;
        // Position picking lets the label receive hover, so its tooltip showing the save folder
        // can appear.
        modelLabel.pickingMode = PickingMode.Position;
        modelRow.Add(modelLabel);
        window.Add(modelRow);

        window.Add(SectionLabel("MODE"));
        modeSeg = new SegmentedControl(theme);
        modeSeg.onChange = OnModeChanged;
        // The starting option comes from the capture mode that LoadPrefs has already set. It is
        // Color when there is no capture.
        VisualElement modeRow = modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "color", label = "Color", tooltip = "The normal painted view" },
            new SegmentedControl.Option { value = "depth", label = "Depth", tooltip = "A grayscale depth map: nearest surface white, farthest black" },
        }, capture != null && capture.captureMode == ScreenshotCapture.Mode.Depth ? "depth" : "color");
        Indent(modeRow);
        window.Add(modeRow);

        window.Add(SectionLabel("IMAGE WIDTH"));
        List<SegmentedControl.Option> widthOpts = new List<SegmentedControl.Option>();
        // There is one option per entry in widths. Each value is the decimal string that
        // OnWidthChanged parses back, and its label comes from WidthLabel, so 2048 shows as "2K".
        for (int i = 0; i < widths.Length; i++)
        {
            int w = widths[i];
            widthOpts.Add(new SegmentedControl.Option
            {
                value = w.ToString(),
                label = WidthLabel(w),
                tooltip = w + " px wide",
            });
        }
        widthSeg = new SegmentedControl(theme);
        widthSeg.onChange = OnWidthChanged;
        // Because LoadPrefs snapped imageWidth onto the array, this string matches one of the
        // option values.
        VisualElement widthRow = widthSeg.Build(widthOpts, capture != null ? capture.imageWidth.ToString() : "1024");
        Indent(widthRow);
        window.Add(widthRow);

        window.Add(SectionLabel("ASPECT"));
        aspectSeg = new SegmentedControl(theme);
        aspectSeg.onChange = OnAspectChanged;
        // These value strings must stay identical to the ones checked in AspectValue and
        // OnAspectChanged. Any unmatched string maps to Current.
        VisualElement aspectRow = aspectSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "current", label = "Current", tooltip = "Frame the whole visible viewport, at its own ratio" },
            new SegmentedControl.Option { value = "square", label = "Square", tooltip = "Frame a centered square on the viewport's short edge" },
            new SegmentedControl.Option { value = "r4x3", label = "4:3", tooltip = "Centered 4:3 landscape box (Facebook 3D-friendly)" },
            new SegmentedControl.Option { value = "r3x4", label = "3:4", tooltip = "Centered 3:4 portrait box (Facebook 3D-friendly)" },
        }, AspectValue(capture != null ? capture.aspectMode : ScreenshotCapture.Aspect.Current));
        Indent(aspectRow);
        window.Add(aspectRow);

        bgSectionLabel = SectionLabel("BACKGROUND");
        window.Add(bgSectionLabel);
        bgSeg = new SegmentedControl(theme);
        bgSeg.onChange = OnBackgroundChanged;
        // The row is reached through bgSeg.Root, the same element that ApplyModeEnabledState
        // enables and disables in Depth mode.
        bgSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "bg", label = "Background", tooltip = "Keep whatever is behind the model" },
            new SegmentedControl.Option { value = "color", label = "Color", tooltip = "Flat fill of the background color" },
            new SegmentedControl.Option { value = "alpha", label = "Transparent", tooltip = "Alpha 0 - the subject only, for icons and labels" },
        }, BackgroundValue(capture != null ? capture.backgroundMode : ScreenshotCapture.Background.Background));
        Indent(bgSeg.Root);
        window.Add(bgSeg.Root);

        sizeLabel = new Label("");
        sizeLabel.style.marginLeft = 12;
        sizeLabel.style.marginRight = 12;
        sizeLabel.style.marginTop = 8;
        sizeLabel.style.fontSize = 11;
        sizeLabel.style.color = textColor;
        sizeLabel.pickingMode = PickingMode.Ignore;
        window.Add(sizeLabel);

        // Plain-language caveat for whichever mode is selected, kept to a couple of sentences.
        hintLabel = new Label("");
        hintLabel.style.whiteSpace = WhiteSpace.Normal;
        hintLabel.style.marginLeft = 12;
        hintLabel.style.marginRight = 12;
        hintLabel.style.marginTop = 4;
        hintLabel.style.fontSize = 10;
        // The minimum height keeps the hint at 30 px or more, so a shorter hint text shrinks the
        // window less when the mode or background changes.
        hintLabel.style.minHeight = 30;
        hintLabel.style.color = textDimColor;
        hintLabel.pickingMode = PickingMode.Ignore;
        window.Add(hintLabel);

        // Action row: Copy / Also / Save...
        VisualElement actionsRow = new VisualElement();
        actionsRow.style.flexDirection = FlexDirection.Row;
        actionsRow.style.justifyContent = Justify.FlexEnd;
        actionsRow.style.marginLeft = 12;
        actionsRow.style.marginRight = 12;
        actionsRow.style.marginTop = 10;
        actionsRow.style.marginBottom = 12;

        copyBtn = new Button();
        copyBtn.text = "Copy";
        copyBtn.tooltip = "Copy the shot to the clipboard";
        copyBtn.AddToClassList("mesh-btn-row");
        copyBtn.style.marginRight = 8;
        copyBtn.clicked += OnCopy;
        actionsRow.Add(copyBtn);

        alsoBtn = new Button();
        alsoBtn.text = "Also";
        alsoBtn.tooltip = "Save another shot into the SAME folder as the last Save..., named for the current model plus a timestamp. No dialog. Use Save... once, then Also for every model after it.";
        alsoBtn.AddToClassList("mesh-btn-row");
        alsoBtn.style.marginRight = 8;
        alsoBtn.clicked += OnAlso;
        actionsRow.Add(alsoBtn);

        fileBtn = new Button();
        fileBtn.text = "Save...";
        fileBtn.tooltip = "Save the shot as a PNG, choosing the folder and name. The folder you pick is where Also writes from then on.";
        fileBtn.AddToClassList("mesh-btn-row");
        fileBtn.AddToClassList("save-opt-confirm");
        fileBtn.clicked += OnFile;
        actionsRow.Add(fileBtn);

        window.Add(actionsRow);

        // Facebook 3D pair: image + matching _depth. One click, no settings.
        facebookBtn = new Button();
        facebookBtn.text = "Facebook 3D (image + depth)";
        facebookBtn.tooltip = "Save a Facebook 3D pair: the photo plus a matching \"_depth\" depth map (nearest white, farthest black). Upload both to Facebook (or any depth-photo viewer) together.";
        facebookBtn.AddToClassList("mesh-btn-row");
        facebookBtn.style.marginLeft = 12;
        facebookBtn.style.marginRight = 12;
        facebookBtn.style.marginBottom = 12;
        facebookBtn.clicked += OnFacebook;
        window.Add(facebookBtn);

        // This callback fires whenever the window's layout changes. While a centering request is
        // pending, each layout pass retries until placement succeeds.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter) CenterWindow();
        });

        // Both run now so the hint and the background row match the loaded preferences before the
        // window is first shown.
        RefreshHint();
        ApplyModeEnabledState();

        if (host != null) host.Add(window);
    }

    private Label SectionLabel(string text)
    {
        Label lbl = new Label(text);
        lbl.AddToClassList("mesh-section-label");
        lbl.style.marginLeft = 12;
        lbl.style.marginTop = 8;
        lbl.pickingMode = PickingMode.Ignore;
        return lbl;
    }

    private void Indent(VisualElement e)
    {
        if (e == null) return;
        e.style.marginLeft = 12;
        e.style.marginRight = 12;
        e.style.marginTop = 2;
    }

    private string WidthLabel(int w)
    {
        // Only exact multiples of 1024 are shortened. 1024 gives "1K" and 4096 gives "4K", while
        // 512 or 1536 stay as plain numbers.
        if (w >= 1024 && w % 1024 == 0) return (w / 1024) + "K";
        return w.ToString();
    }

    private void SetCameraGlyph(Button btn)
    {
        if (btn == null) return;
        // The text is cleared so only the glyph shows. If the icon texture is not found, the glyph
        // element is still added, just without an image.
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        Texture2D iconTex = Resources.Load<Texture2D>("Icons/camera");
        if (iconTex != null) glyph.style.backgroundImage = new StyleBackground(iconTex);
        btn.Add(glyph);
    }

    // ------------------------------------------------------------------
    // Setting changes
    // ------------------------------------------------------------------

    private void OnWidthChanged(string value)
    {
        int width;
        // A value that does not parse is dropped without changing or saving anything.
        if (!int.TryParse(value, out width)) return;
        if (capture != null) capture.imageWidth = width;
        UserPreferences.SaveScreenshotWidth(width);
        // The width changes the output size, so the size label is refreshed at once rather than
        // waiting for the throttled update.
        RefreshSizeLabel(force: true);
    }

    private void OnAspectChanged(string value)
    {
        ScreenshotCapture.Aspect mode = ScreenshotCapture.Aspect.Current;
        if (value == "square") mode = ScreenshotCapture.Aspect.Square;
        else if (value == "r4x3") mode = ScreenshotCapture.Aspect.Ratio4x3;
        else if (value == "r3x4") mode = ScreenshotCapture.Aspect.Ratio3x4;
        if (capture != null) capture.aspectMode = mode;
        UserPreferences.SaveScreenshotAspect((int)mode);
        RefreshSizeLabel(force: true);
    }

    private string AspectValue(ScreenshotCapture.Aspect a)
    {
        if (a == ScreenshotCapture.Aspect.Square) return "square";
        if (a == ScreenshotCapture.Aspect.Ratio4x3) return "r4x3";
        if (a == ScreenshotCapture.Aspect.Ratio3x4) return "r3x4";
        return "current";
    }

    private void OnModeChanged(string value)
    {
        // Any value other than "depth" selects Color.
        ScreenshotCapture.Mode mode = value == "depth" ? ScreenshotCapture.Mode.Depth : ScreenshotCapture.Mode.Color;
        if (capture != null) capture.captureMode = mode;
        UserPreferences.SaveScreenshotMode((int)mode);
        // The enabled state, live preview and hint all depend on the new mode, so all three are
        // reapplied after it is stored.
        ApplyModeEnabledState();
        ApplyLivePostPreview();
        RefreshHint();
    }

    private void OnBackgroundChanged(string value)
    {
        ScreenshotCapture.Background mode = ScreenshotCapture.Background.Background;
        if (value == "color") mode = ScreenshotCapture.Background.Color;
        else if (value == "alpha") mode = ScreenshotCapture.Background.Transparent;
        if (capture != null) capture.backgroundMode = mode;
        UserPreferences.SaveScreenshotBackground((int)mode);
        // Only the mode affects whether the background row is enabled, so this handler reapplies
        // the preview and hint but not the enabled state.
        ApplyLivePostPreview();
        RefreshHint();
    }

    private string BackgroundValue(ScreenshotCapture.Background b)
    {
        if (b == ScreenshotCapture.Background.Color) return "color";
        if (b == ScreenshotCapture.Background.Transparent) return "alpha";
        return "bg";
    }

    private void RefreshHint()
    {
        if (hintLabel == null) return;
        // The depth hint takes precedence whatever background is selected, matching the row being
        // disabled in Depth mode.
        if (capture != null && capture.captureMode == ScreenshotCapture.Mode.Depth)
        {
            hintLabel.text = "A grayscale depth map of the model: the surface nearest the camera is white, the farthest is black, fit to the model each shot. The background is always black here, so the Background choice is ignored.";
            return;
        }
        // With no capture, the default Background hint is shown.
        ScreenshotCapture.Background b = capture != null ? capture.backgroundMode : ScreenshotCapture.Background.Background;
        if (b == ScreenshotCapture.Background.Transparent)
        {
            hintLabel.text = "Post-processing is off in the viewport while this is selected, so you are looking at the real result. Copy keeps the alpha in apps that read it (Photoshop, Figma); File always does.";
        }
        else if (b == ScreenshotCapture.Background.Color)
        {
            hintLabel.text = "A flat fill of the background color, ignoring anything richer behind it.";
        }
        else
        {
            hintLabel.text = "Whatever is behind the model right now, exactly as the viewport shows it.";
        }
    }

    private void OnFile()
    {
        // While capture.busy is set, clicks on any capture button are dropped rather than queued.
        if (capture == null || capture.busy) return;
        capture.CaptureToFile();
    }

    private void OnCopy()
    {
        if (capture == null || capture.busy) return;
        capture.CaptureToClipboard();
    }

    private void OnFacebook()
    {
        if (capture == null || capture.busy) return;
        capture.CaptureFacebookPair();
    }

    private void OnAlso()
    {
        if (capture == null || capture.busy) return;
        capture.CaptureAlso();
        // The row label includes the save-target folder, so it is rebuilt right after Also rather
        // than on the next throttled update.
        RefreshModelRow(force: true);
    }

    private void OnPrevModel()
    {
        if (stepper == null) return;
        stepper.StepPrevious();
        RefreshModelRow(force: true);
    }

    private void OnNextModel()
    {
        if (stepper == null) return;
        stepper.StepNext();
        RefreshModelRow(force: true);
    }

    private void Update()
    {
        // Polling happens only while the window is open. The output size can change as the
        // viewport changes, which is why the size label is refreshed every frame here.
        if (!open) return;
        RefreshSizeLabel(force: false);
        RefreshModelRow(force: false);
    }

    private void RefreshModelRow(bool force)
    {
        // The Also button is updated before the stepper check, so its enabled state stays current
        // even without a stepper.
        if (alsoBtn != null) alsoBtn.SetEnabled(capture != null && capture.CanCaptureAlso());
        if (stepper == null) return;

        bool canStep = stepper.CanStep();
        if (prevModelBtn != null) prevModelBtn.SetEnabled(canStep);
        if (nextModelBtn != null) nextModelBtn.SetEnabled(canStep);
        if (modelLabel == null) return;

        string text;
        string position = stepper.PositionText();
        // An empty position means there is nothing to step through. The stepper's blocked reason
        // is shown instead, or a fixed fallback when that is empty too.
        if (string.IsNullOrEmpty(position))
        {
            text = stepper.BlockedReason();
            if (string.IsNullOrEmpty(text)) text = "Nothing to step to.";
        }
        else
        {
            string modelName = capture != null && capture.appManager != null ? capture.appManager.currentModelName : "";
            // With model name N and position text P, the label reads "N  (P)". "   -> " plus the
            // target label is appended when a save target is set, and P alone is shown when the
            // name is empty.
            text = string.IsNullOrEmpty(modelName) ? position : modelName + "  (" + position + ")";
            if (saveTarget != null && saveTarget.HasTarget()) text = text + "   -> " + saveTarget.TargetLabel();
        }

        // The throttle runs after the text is built, so button states above are always refreshed,
        // while the label, tooltip and log change only on new text or a forced call.
        if (!force && text == lastModelText) return;
        lastModelText = text;
        modelLabel.text = text;
        modelLabel.tooltip = saveTarget != null && saveTarget.HasTarget() ? "Also writes into: " + saveTarget.folder : "";
        if (!canStep)
        {
            // Because of the throttle, this log is written once per change of text rather than
            // every frame.
            Debug.Log("[ScreenshotWindow] Model row: " + text + "  |  currentFilePath = \"" + stepper.CurrentPath() + "\"");
        }
    }

    private void RefreshSizeLabel(bool force)
    {
        if (sizeLabel == null || capture == null) return;

        string text;
        // This placeholder is shown until capture reports a viewport, and is replaced once
        // OutputSize can be read.
        if (!capture.HasViewport())
        {
            text = "Viewport not ready.";
        }
        else
        {
            Vector2Int size = capture.OutputSize();
            text = size.x + " x " + size.y + " px";
        }

        if (!force && text == lastSizeText) return;
        lastSizeText = text;
        sizeLabel.text = text;
    }

    // ------------------------------------------------------------------
    // Drag / close / escape
    // ------------------------------------------------------------------

    private void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        if (target != null)
        {
            // Only the close box itself and its immediate children are checked here.
            if (target == closeBox || target.parent == closeBox) return;
        }
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when a fast
        // drag leaves its bounds.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Events from any other pointer are ignored, so a second touch cannot move the window
        // mid-drag.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // The pointer is released only if the header still holds it.
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        // The resolved left and top can be NaN before either has been set, so the laid-out
        // position is used as the starting point instead.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx; top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // For example, a 1000 px wide parent and a 300 px window allow left from 0 to 700. A
            // window wider than its parent gets a limit of 0 and is pinned to the left edge.
            float maxX = Mathf.Max(0, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0, maxX);
            top = Mathf.Clamp(top, 0, maxY);
        }
        window.style.left = left;
        window.style.top = top;
    }

    private void CenterWindow()
    {
        // Centering stops once the user has dragged the window, or once a placement has already
        // succeeded.
        if (window == null || userMoved || !wantCenter) return;
        VisualElement parent = window.parent;
        if (parent == null) return;
        float pw = window.layout.width;
        float ph = window.layout.height;
        float hw = parent.contentRect.width;
        float hh = parent.contentRect.height;
        // Before layout has resolved, sizes are NaN or near zero. Bailing out leaves wantCenter
        // set so the next geometry change tries again.
        if (float.IsNaN(pw) || float.IsNaN(ph) || pw <= 1f || ph <= 1f || hw <= 1f || hh <= 1f) return;

        // The pending request is cleared only when Place reports that it positioned the window.
        bool placed = DockWindowPlacement.Place(window);
        if (placed) wantCenter = false;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is consumed only while the window is open, so other handlers still get it when
        // the window is closed.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
