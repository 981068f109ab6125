using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The top toolbar for the Ideal Texels tool.
///
/// Controls, left to right:
///   Calibrate: Height / 1m -> IdealTexelCalibrator.Begin / Cancel
///   Scale box              -> IdealTexelRulerOverlay.SetUnitsPerMetre / unitsPerMetre
///   Ideal Texels chip      -> IdealTexelScanner.targetTexelsPerMetre (PopupChipBar, snap 256),
///                             saved after every change (debounced)
///   Analyze                -> IdealTexelsPainter.Analyze
///   Help ?                 -> ModeController.OnTabClicked(IdealTexelHelp)
///   Verdict label          -> average texels per metre and the share of faces on target
///
/// The bar is shown only while the Ideal Texels tool is the current tool of the ToolsPanel,
/// and is hidden the moment it is not. It is parented into the central tool settings area
/// (falling back to the viewport overlay, then #app, then the document root).
/// </summary>
public class IdealTexelOptionBar : MonoBehaviour
{
    // ------------------------------------------------------------ references

    public ToolsPanel toolsPanel;
    public IdealTexelRulerOverlay ruler;
    public IdealTexelScanner scanner;
    public IdealTexelsPainter painter;
    public IdealTexelCalibrator calibrator;
    public ModeController modeController;
    public UIThemeController theme;

    // ------------------------------------------------------------ state

    private UIDocument uiDocument;
    private VisualElement barRoot;

    private TextField scaleField;

    private Button helpBtn;

    private Button analyzeBtn;
    private Button calibrateBtn;
    private Button heightBtn;
    private Label verdictLabel;

    // The one Ideal Texels control in the toolbar; the chip's value bar is the readout.
    private PopupChipBar chipBar;

    private bool lastShown;
    private bool lastHelpOpen;
    private bool suppressScaleEcho;

    // Debounce for persisting the tuned target (see ApplyTarget / TickTargetSave).
    private float pendingTargetSave;
    private float targetSaveAt;

    // ------------------------------------------------------------ tunables

    public float targetMin = 128f;
    public float targetMax = 8192f;
    public float targetDefault = 512f;

    // The slider thumb snaps to steps of 256.
    public float targetSnapStep = 256f;
    public float targetSaveDelay = 0.4f;

    // -2 forces the calibrate buttons to refresh on the first tick, since the toggle is
    // pushed only when the state CHANGES.
    private int lastCalibrateLit = -2;

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    // ------------------------------------------------------------ lifecycle

    /// <summary>Primary entry point: BUILDS the chip at runtime and places it in the bar.</summary>
    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        toolsPanel = tools;

        if (ruler == null) ruler = FindObjectOfType<IdealTexelRulerOverlay>(true);
        if (scanner == null) scanner = FindObjectOfType<IdealTexelScanner>(true);
        if (painter == null) painter = FindObjectOfType<IdealTexelsPainter>(true);
        if (calibrator == null) calibrator = FindObjectOfType<IdealTexelCalibrator>(true);
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The saved target is read from UserPreferences.
        if (scanner != null)
        {
            // Overwrites whatever the scanner held with the saved target, falling back to
            // targetDefault, so the chip's getter reads the persisted value from the first build.
            scanner.targetTexelsPerMetre = UserPreferences.GetIdealTexelTarget(targetDefault);
        }

        // Subscriptions made here are removed in OnDestroy; calling Initialize twice would
        // subscribe each handler twice, since nothing here guards against it.
        if (ruler != null) ruler.OnScaleChanged += HandleScaleChanged;
        if (painter != null) painter.OnAnalyzed += HandleAnalyzed;
        if (calibrator != null)
        {
            calibrator.OnApplied += HandleCalibrated;
            // The calibrator's auto-analyze runs the same analysis as the bar's Analyze button.
            calibrator.OnAnalyzeRequested += RunAnalyze;
        }

        // EnsureBar returns early when the document has no root yet, leaving barRoot null; Update
        // then treats the bar as never shown until it exists.
        EnsureBar();
        // Push the scale even before the bar first shows.
        PushScaleToField();
        // The bar starts hidden even when the tool is already current; Update shows it on the next
        // frame because lastShown begins false.
        HideBar();
    }

    private void OnDestroy()
    {
        if (ruler != null) ruler.OnScaleChanged -= HandleScaleChanged;
        if (painter != null) painter.OnAnalyzed -= HandleAnalyzed;
        if (calibrator != null)
        {
            calibrator.OnApplied -= HandleCalibrated;
            calibrator.OnAnalyzeRequested -= RunAnalyze;
        }
    }

    private void Update()
    {
        // Runs before the visibility check so a pending target save still lands while the tool is
        // inactive and the bar hidden.
        TickTargetSave();

        // Visible ONLY while the tool is active; hidden the moment it is not.
        bool shown = barRoot != null
                     && toolsPanel != null && toolsPanel.CurrentTool == "idealtexels";

        // Entry and exit work runs only on a change of visibility, not every frame, so OpenHelp
        // fires once per entry and a user who closes the guide keeps it closed.
        if (shown != lastShown)
        {
            lastShown = shown;
            if (shown)
            {
                // Returning to the tool: rebind the chip's colours to the current theme and
                // refresh its values to the current target.
                if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
                // Read the remembered scale straight from the ruler on a fresh entry.
                PushScaleToField();
                OpenHelp();
            }
            else
            {
                if (chipBar != null) chipBar.ClosePopup();
                // Only cancels when a calibration is active, so leaving the tool with nothing
                // running leaves the calibrator alone.
                if (calibrator != null && calibrator.Active) calibrator.Cancel();   // tool gone: abandon a running calibration
            }
        }

        // HideBar runs every frame while inactive, so any other code that flips the bar's display
        // is undone at once.
        if (!shown) { HideBar(); return; }

        barRoot.style.display = DisplayStyle.Flex;

        // Keep the chip's readout and slider positions synced with externally-set values.
        if (chipBar != null) chipBar.Tick(barRoot);
        // Cheap when nothing changed: PushCalibrateLook returns as soon as the active mode equals
        // lastCalibrateLit.
        PushCalibrateLook();

        // Keep the Help button lit while the help panel is open.
        bool helpOpen = HelpPanelOpen();
        // SetToggleLook is pushed only on a change of state; ToggleHelp keeps lastHelpOpen current
        // itself, so a click does not light the button twice.
        if (helpOpen != lastHelpOpen)
        {
            lastHelpOpen = helpOpen;
            SetToggleLook(helpBtn, helpOpen);
        }

        // The scale box is a MIRROR of the ruler, so a value that moves under it on its own
        // must repaint it. Guarded on unfocused: a typed-but-not-yet-committed entry must not
        // be stamped over mid-type.
        if (scaleField != null && scaleField.focusController != null
            && scaleField.focusController.focusedElement != scaleField)
            PushScaleToField();
    }

    /// <summary>
    /// Is the right-hand Help panel showing AND is it THIS tool's (IdealTexelHelp)? Read off
    /// ModeController: sidebar visible, photo params closed, current mode IdealTexelHelp.
    /// </summary>
    public bool HelpPanelOpen()
    {
        // All three conditions must hold: a visible sidebar showing the photo parameters, or
        // another mode's panel, does not count as this guide being open.
        return modeController != null
               && modeController.sidebarVisible
               && !modeController.photoParamsOpen
               && modeController.currentMode == ModeController.UIMode.IdealTexelHelp;
    }

    // ------------------------------------------------------------ build

    private void EnsureBar()
    {
        // Idempotent: a second call after the bar exists builds nothing, so the chip and buttons
        // are never duplicated.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;

        // Parented into the central tool settings area; falls back to the viewport overlay,
        // then #app, then the document root.
        VisualElement viewport = root.Q("central-tool-settings");
        // The first match wins; the final fallback to root means viewport is never null when the
        // bar is added.
        if (viewport == null) viewport = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "ideal-texel-options";
        // The full-width strip ignores the pointer so clicks beside the centred inner bar reach
        // the viewport beneath.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        // The inner container carries the bar's background and border, centred in the strip.
        VisualElement barInner = new VisualElement();
        barInner.style.flexDirection = FlexDirection.Row;
        barInner.style.alignItems = Align.Center;
        barInner.style.paddingLeft = 8f;
        barInner.style.paddingRight = 8f;
        barInner.style.paddingTop = 5f;
        barInner.style.paddingBottom = 5f;
        barInner.style.height = 48f;
        barInner.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        barInner.style.borderTopLeftRadius = 10f;
        barInner.style.borderTopRightRadius = 10f;
        barInner.style.borderBottomLeftRadius = 10f;
        barInner.style.borderBottomRightRadius = 10f;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        barInner.style.borderTopWidth = 1f;
        barInner.style.borderBottomWidth = 1f;
        barInner.style.borderLeftWidth = 1f;
        barInner.style.borderRightWidth = 1f;
        barInner.style.borderTopColor = edge;
        barInner.style.borderBottomColor = edge;
        barInner.style.borderLeftColor = edge;
        barInner.style.borderRightColor = edge;

        // Calibrate + Height sit LEFT.
        barInner.Add(MakeLabel("Calibrate:", 2f, 8f));
        heightBtn = new Button();
        heightBtn.text = "Height";
        heightBtn.tooltip = "Calibrate from the model's HEIGHT, which is exact if you know it. "
            + "Step 1 draws a stick the full height of the model and asks you to confirm how "
            + "tall it really is in meters; steps 2 and 3 ask for your closest and normal "
            + "viewing distances, exactly as 1m does.";
        heightBtn.AddToClassList("tbtn");
        heightBtn.AddToClassList("tbtn-edged");
        heightBtn.style.height = 28f;
        heightBtn.style.marginLeft = 0f;
        heightBtn.style.marginRight = 6f;
        heightBtn.style.marginTop = 0f;
        heightBtn.style.marginBottom = 0f;
        heightBtn.style.unityFontStyleAndWeight = FontStyle.Bold;
        heightBtn.clicked += ToggleCalibrateHeight;
        barInner.Add(heightBtn);
        calibrateBtn = new Button();
        calibrateBtn.text = "1m";
        calibrateBtn.tooltip = "Work out the Ideal Texels number by looking. Step 1 puts the "
            + "one-meter ruler up so the model's true scale is measured first; step 2 asks for "
            + "your normal viewing distance. The target is then computed from how much screen a "
            + "meter of the model covers. Use this when you do not know how big the model is "
            + "meant to be.";
        calibrateBtn.AddToClassList("tbtn");
        calibrateBtn.AddToClassList("tbtn-edged");
        calibrateBtn.style.height = 28f;
        calibrateBtn.style.marginLeft = 0f;
        calibrateBtn.style.marginRight = 10f;
        calibrateBtn.style.marginTop = 0f;
        calibrateBtn.style.marginBottom = 0f;
        calibrateBtn.style.unityFontStyleAndWeight = FontStyle.Bold;
        calibrateBtn.clicked += ToggleCalibrate;
        barInner.Add(calibrateBtn);

        // SCALE BOX: the number the whole measurement hangs off. Type a value directly.
        barInner.Add(MakeLabel("Scale", 4f, 4f));
        scaleField = new TextField();
        scaleField.name = "ideal-texel-scale";
        // Delayed, so the value-changed callback fires on Enter or focus loss rather than on every
        // keystroke; partial entries such as "0." are never parsed.
        scaleField.isDelayed = true;
        scaleField.tooltip = "Model scale: how many world units this model puts in one real "
            + "meter. 1 = correctly sized. 100 = exported in centimeters. Measure it with the "
            + "ruler, or type it if you already know it. This NEVER resizes the model - it "
            + "only tells the measurement what a meter is.";
        ToolbarNumberField.Apply(scaleField);
        scaleField.style.width = 74f;
        scaleField.style.marginLeft = 0f;
        scaleField.style.marginRight = 10f;
        scaleField.RegisterValueChangedCallback(OnScaleTyped);
        barInner.Add(scaleField);

        // ONE CONTROL: the single Ideal Texels control, built in code and parented into the bar.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.compactChip = true;
        chipBar.useValueBar = true;
        chipBar.compactPaddingLeft  = 6f;
        chipBar.compactPaddingRight = 7f;
        // The getter reads the scanner each time the chip refreshes, so values set elsewhere
        // (calibration, Initialize) show without a push; with no scanner it shows targetDefault.
        VisualElement idealChip = chipBar.BuildChip(
            "Ideal Texels",
            targetMin, targetMax,
            () => (scanner != null) ? scanner.targetTexelsPerMetre : targetDefault,
            v => ApplyTarget(v),
            v => Mathf.RoundToInt(v).ToString(),
            "Ideal Texels at 1m: how many texels ONE METRE of surface should get - the value "
            + "painted green. 256 for stylised or older games, 512 for the modern default, 1024 "
            + "for hero assets the camera gets close to, 2048 for a surface the camera is right "
            + "up against. Drag off the slider to snap to 256s. Below target paints warm "
            + "(stretched), above paints cool (wasteful)."
        );
        barInner.Add(idealChip);
        // With a step of 256 and a range of 128..8192, snapped values land on multiples of 256, so
        // the 128 minimum is reachable only unsnapped.
        chipBar.SetChipSnapStep(idealChip, targetSnapStep);
        chipBar.EnsurePopup();   // eager: popup built now, not deferred

        // ANALYZE
        analyzeBtn = new Button();
        analyzeBtn.text = "Analyze";
        analyzeBtn.tooltip = "Measure every polygon against the target and paint the result onto "
            + "the \"Ideal Texels\" layer. Always the same layer - a second press replaces the first.";
        analyzeBtn.AddToClassList("tbtn");
        analyzeBtn.AddToClassList("tbtn-edged");
        analyzeBtn.style.height = 28f;
        analyzeBtn.style.marginLeft = 10f;
        analyzeBtn.style.marginRight = 6f;
        analyzeBtn.style.marginTop = 0f;
        analyzeBtn.style.marginBottom = 0f;
        analyzeBtn.style.unityFontStyleAndWeight = FontStyle.Bold;
        analyzeBtn.clicked += RunAnalyze;
        barInner.Add(analyzeBtn);

        // HELP (?) - a compact icon-only SQUARE; the icon is Resources/Icons/question.
        helpBtn = MakeIconButton(
            "What is this? Opens the Ideal Texels guide in the right panel. Click again to close it.");
        Texture2D q = Resources.Load<Texture2D>("Icons/question");
        if (q != null)
            helpBtn.style.backgroundImage = new StyleBackground(q);
        else
            helpBtn.text = "?";   // fallback if the icon is missing
        helpBtn.clicked += ToggleHelp;
        barInner.Add(helpBtn);

        // VERDICT - the label caps its own width and clips; it ignores the pointer.
        verdictLabel = MakeLabel("", 10f, 0f);
        verdictLabel.style.maxWidth = 240f;
        verdictLabel.style.whiteSpace = WhiteSpace.NoWrap;
        verdictLabel.style.overflow = Overflow.Hidden;
        verdictLabel.style.opacity = 0.75f;
        barInner.Add(verdictLabel);

        barRoot.Add(barInner);

        viewport.Add(barRoot);
        // Created hidden; only Update sets it to Flex, and only while the tool is current.
        barRoot.style.display = DisplayStyle.None;
    }

    // A compact icon-only square button - the same tbtn chrome as the labelled buttons, but
    // a fixed 30x30 square whose icon is tinted to the bar's text colour; the tooltip names
    // the action.
    private Button MakeIconButton(string tooltip)
    {
        Button b = new Button();
        b.text = "";
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-icon");
        b.style.width = 30f;
        b.style.height = 30f;
        b.style.marginLeft = 2f;
        b.style.marginRight = 6f;
        b.style.marginTop = 0f;
        b.style.marginBottom = 0f;
        b.style.paddingLeft = 4f;
        b.style.paddingRight = 4f;
        b.style.paddingTop = 4f;
        b.style.paddingBottom = 4f;
        b.style.borderTopLeftRadius = 6f;
        b.style.borderTopRightRadius = 6f;
        b.style.borderBottomLeftRadius = 6f;
        b.style.borderBottomRightRadius = 6f;
        b.style.unityBackgroundImageTintColor = BarText;
        return b;
    }

    private Label MakeLabel(string text, float left, float right)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                color = BarText,
                marginLeft = left,
                marginRight = right,
                unityTextAlign = TextAnchor.MiddleLeft,
            }
        };
    }

    /// <summary>
    /// Lights the calibration button of the running calibration: 0 = 1m, 1 = Height, -1 =
    /// neither. One per-tick refresh covers both calibrations and every cancel path.
    /// </summary>
    private void PushCalibrateLook()
    {
        // Relies on the calibrator's Mode values casting to 0 for Metre and 1 for Height;
        // reordering that enum would light the wrong button.
        int mineActiveMode = (calibrator != null && calibrator.Active) ? (int)calibrator.mode : -1;
        if (mineActiveMode == lastCalibrateLit) return;

        lastCalibrateLit = mineActiveMode;
        SetToggleLook(calibrateBtn, mineActiveMode == 0);
        SetToggleLook(heightBtn, mineActiveMode == 1);
    }

    /// <summary>
    /// Light one of the bar's tbtn buttons on or off: the accent-fill / accent-vivid-image
    /// class pair plus the theme's inline fill and tint when on; the classes removed and the
    /// inline fill cleared when off.
    /// </summary>
    private void SetToggleLook(Button btn, bool on)
    {
        if (btn == null) return;

        // Looked up lazily because Initialize's lookup may have found no theme yet.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        if (on)
        {
            btn.AddToClassList("accent-fill");
            btn.AddToClassList("accent-vivid-image");
            if (theme != null)
            {
                btn.style.backgroundColor = theme.GetAccentFill();
                btn.style.unityBackgroundImageTintColor = theme.GetAccentVivid();
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-fill");
            btn.RemoveFromClassList("accent-vivid-image");
            // Clearing the inline fill with StyleKeyword.Null lets the tbtn stylesheet colour show
            // again; the tint is reset to BarText, matching MakeIconButton's default, rather than
            // cleared.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.unityBackgroundImageTintColor = BarText;
        }
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    // ------------------------------------------------------------ actions

    /// <summary>Toggles the ruler overlay.</summary>
    public void ToggleRuler()
    {
        if (ruler == null) return;
        ruler.SetVisible(!ruler.Visible);
    }

    /// <summary>
    /// The 1m button: starts the one-metre calibration. Pressing it again while that
    /// calibration is running cancels it.
    /// </summary>
    public void ToggleCalibrate()
    {
        ToggleCalibrate(IdealTexelCalibrator.Mode.Metre);
    }

    /// <summary>
    /// The Height button: the model's height as the one exact dimension. The same toggle
    /// contract as 1m - pressing it while it is running cancels, anywhere else starts.
    /// </summary>
    public void ToggleCalibrateHeight()
    {
        ToggleCalibrate(IdealTexelCalibrator.Mode.Height);
    }

    public void ToggleCalibrate(IdealTexelCalibrator.Mode mode)
    {
        if (calibrator == null) calibrator = FindObjectOfType<IdealTexelCalibrator>(true);
        if (calibrator == null) return;

        // Pressing the other mode's button while one runs does not cancel; it calls Begin with the
        // new mode.
        if (calibrator.Active && calibrator.mode == mode) calibrator.Cancel();
        else calibrator.Begin(mode);

        // Refreshed at once so the button lights on the click frame instead of on the next Update.
        PushCalibrateLook();
    }

    // The calibrated target is worth keeping, so it is saved (debounced).
    private void HandleCalibrated(float texelsPerMetre)
    {
        // Uses the same debounce as ApplyTarget, so a chip drag and a calibration close together
        // collapse into one write of the later value.
        pendingTargetSave = texelsPerMetre;
        targetSaveAt = Time.unscaledTime + targetSaveDelay;
        // Pull the calibrated value into the chip.
        if (chipBar != null) chipBar.RefreshValues();
        PushCalibrateLook();   // the calibration toggle releases once the calibration does
    }

    /// <summary>
    /// The Help/? button: switches ModeController to the IdealTexelHelp tab, which opens or
    /// closes this tool's guide in the right-hand panel.
    /// </summary>
    public void ToggleHelp()
    {
        if (modeController == null) return;
        modeController.OnTabClicked(ModeController.UIMode.IdealTexelHelp);
        // OnTabClicked toggles, so the open state is read back afterwards rather than assumed.
        lastHelpOpen = HelpPanelOpen();  // refresh now; Update() catches any other close path
        SetToggleLook(helpBtn, lastHelpOpen);  // light the button NOW as the panel opens
    }

    /// <summary>
    /// When the tool is entered, show its help panel unless it is already showing.
    /// </summary>
    public void OpenHelp()
    {
        if (modeController == null) return;
        // Guarded because ToggleHelp toggles: calling it with the guide already open would close
        // it.
        if (HelpPanelOpen()) return;   // already on OUR panel: leave it
        ToggleHelp();
    }

    public void RunAnalyze()
    {
        if (painter == null || scanner == null) return;

        // push the ruler's scale first, so a freshly typed value is what gets measured
        if (ruler != null) scanner.unitsPerMetre = ruler.unitsPerMetre;

        painter.Analyze();
    }

    private void ApplyTarget(float v)
    {
        if (scanner != null) scanner.targetTexelsPerMetre = v;

        // Persisted, but debounced: a slider drag fires this repeatedly.
        pendingTargetSave = v;
        // Each call pushes the deadline 0.4 s past now, so a continuous drag saves only once it
        // has paused for targetSaveDelay.
        targetSaveAt = Time.unscaledTime + targetSaveDelay;
    }

    private void TickTargetSave()
    {
        // Zero means no save pending; Time.unscaledTime keeps the timer running while timeScale is
        // 0.
        if (targetSaveAt <= 0f) return;
        if (Time.unscaledTime < targetSaveAt) return;
        // Cleared before the write so a failing save is not retried every frame.
        targetSaveAt = 0f;
        UserPreferences.SaveIdealTexelTarget(pendingTargetSave);
    }

    private void OnDisable()
    {
        // Disabling flushes a pending write rather than dropping it.
        if (targetSaveAt > 0f) { targetSaveAt = 0f; UserPreferences.SaveIdealTexelTarget(pendingTargetSave); }
    }

    // ------------------------------------------------------------ scale

    private void OnScaleTyped(ChangeEvent<string> e)
    {
        // Guards against the field's own programmatic updates being treated as user input, should
        // one notify.
        if (suppressScaleEcho) return;
        if (ruler == null) return;

        float v;
        // Rejects zero, negatives and NaN, since !(v > 0f) is true for NaN; parsing uses the
        // current culture.
        if (!float.TryParse(e.newValue, out v) || !(v > 0f))
        {
            PushScaleToField();   // bad entry snaps back to the real value
            return;
        }

        // SetUnitsPerMetre may clamp; the field then echoes the ruler's real value.
        ruler.SetUnitsPerMetre(v);
        // Re-read from the ruler so a clamped value is shown, e.g. typing an out-of-range scale
        // displays the limit actually applied.
        PushScaleToField();
    }

    private void HandleScaleChanged(float unitsPerMetre)
    {
        PushScaleToField();
    }

    private void PushScaleToField()
    {
        if (scaleField == null || ruler == null) return;
        suppressScaleEcho = true;
        scaleField.SetValueWithoutNotify(FormatScale(ruler.unitsPerMetre));
        suppressScaleEcho = false;
    }

    private static string FormatScale(float v)
    {
        // Small values need their decimals (a 0.01 scale).
        if (v >= 100f) return Mathf.RoundToInt(v).ToString();
        if (v >= 1f) return v.ToString("0.###");
        return v.ToString("0.#####");
    }

    private void HandleAnalyzed(float target, float average)
    {
        if (verdictLabel == null || scanner == null) return;

        // Band index 5 is taken as the on-target band of the scanner's band counts.
        int good = scanner.lastBandCounts[5];
        // With nothing measured the share shows 0% rather than dividing by zero; e.g. 30 good of
        // 120 measured gives 25%.
        int pct = (scanner.lastMeasured > 0)
                      ? Mathf.RoundToInt(100f * good / scanner.lastMeasured)
                      : 0;

        // The count is AVERAGE texels per metre; 'on target' is by faces, not by surface area.
        verdictLabel.text = Mathf.RoundToInt(average) + " avg  /  " + pct + "% on target";
        verdictLabel.tooltip = (painter != null) ? painter.Verdict() : "";
    }

    /// <summary>
    /// The ruler icon: Resources/Icons/ruler if present, otherwise a 64x64
    /// white-on-transparent ruler texture generated once at runtime (an outlined
    /// upright bar with tick marks).
    /// </summary>
    private static Texture2D rulerIconFallback;

    /// <summary>
    /// Each call retries Resources.Load first; only the generated fallback is cached, in a static
    /// shared by all instances.
    /// </summary>
    public static Texture2D RulerIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/ruler");
        if (loaded != null) return loaded;

        if (rulerIconFallback != null) return rulerIconFallback;

        const int s = 64;
        Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[s * s];
        Color32 white = new Color32(255, 255, 255, 255);
        Color32 clear = new Color32(0, 0, 0, 0);

        // Layout in top-down coordinates (x 22..42, y 4..60 outline, 3px border, ticks every
        // 7px alternating long and short off the left inner edge), flipped to texture y
        // (bottom-up) when plotted.
        System.Action<int, int, bool> plot = (x, y, on) =>
        {
            if (x < 0 || x >= s || y < 0 || y >= s) return;
            // Rows are flipped because Texture2D pixel row 0 is the bottom; out-of-range plots are
            // dropped by the check above.
            px[(s - 1 - y) * s + x] = on ? white : clear;
        };

        // Fills the solid 21x57 outline box, then the next loop clears its interior, leaving a 3
        // px border.
        for (int y = 4; y <= 60; y++)
            for (int x = 22; x <= 42; x++)
                plot(x, y, true);

        for (int y = 7; y <= 57; y++)
            for (int x = 25; x <= 39; x++)
                plot(x, y, false);

        int i = 0;
        // Ticks fall at y 11, 18, ... 53 (seven of them), alternating long (to x 35) and short (to
        // x 30), each 2 px thick.
        for (int y = 11; y <= 54; y += 7, i++)
        {
            int right = (i % 2 == 0) ? 35 : 30;
            for (int x = 25; x <= right; x++)
            {
                plot(x, y, true);
                plot(x, y + 1, true);
            }
        }

        tex.SetPixels32(px);
        // Apply uploads the pixel array to the GPU; without it the texture stays blank.
        tex.Apply();
        rulerIconFallback = tex;
        return rulerIconFallback;
    }
}
