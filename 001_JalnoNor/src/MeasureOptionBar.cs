using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Measure options bar, shown while the Measure tool is active.
/// It holds one row: Calibrate..., Clear, the export format dropdown and Export....
///
/// The bar parents into `central-tool-settings`. If that is missing it falls back to `viewport-overlay`,
/// then `app`, then the document root. Its visibility tracks ToolsPanel.CurrentTool == "calibrate" by
/// polling in Update.
///
/// When the tool becomes current and the model is not yet calibrated, the calibrate window opens.
/// </summary>
public class MeasureOptionBar : MonoBehaviour
{
    // --- wired in the wrapper ---
    public ToolsPanel toolsPanel;
    public MeasureState measureState;
    public MeasureCalibrateWindow calibrateWindow;
    public AlsavanScaledExporter exporter;
    public StatusBarController statusBar;
    public UIThemeController theme;

    // --- UIToolkit ---
    private UIDocument uiDocument;
    private VisualElement barRoot;
    private Button calibrateBtn;
    private Button clearBtn;
    private VisualElement divider;
    private DarkDropdown formatDrop;
    private Button exportBtn;

    // --- state ---
    // 0 = STL (mm), 1 = GLB (m), 2 = FBX (cm). Persisted per user.
    private int exportFormat;

    // Last applied visibility / lit states, so the Update poll only touches styles on change.
    private bool lastShown;
    private bool lastCalibrateLit;
    private bool lastClearShown;
    private bool lastExportEnabled;

    // Runtime fallback toolbar icon, only used if Resources.Load finds nothing. Cached, built once.
    private static Texture2D measureIconFallback;

    // Procedural live-measure toolbar icon: a white line with arrowheads on a transparent background.
    // Cached, built once on first use.
    private static Texture2D liveMeasureIconFallback;

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    /// <summary>
    /// Called from the wrapper after all fields are wired. Caches the refs and builds the bar hidden;
    /// <see cref="Update"/> shows it once the Measure tool is current.
    /// </summary>
    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        // The passed-in panel replaces any reference assigned in the inspector.
        toolsPanel = tools;
        // References already wired in the inspector are kept. Otherwise a search with true also
        // finds inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (measureState == null) measureState = FindObjectOfType<MeasureState>(true);
        if (calibrateWindow == null) calibrateWindow = FindObjectOfType<MeasureCalibrateWindow>(true);
        if (exporter == null) exporter = FindObjectOfType<AlsavanScaledExporter>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);

        // A stored preference outside 0..2 is pulled into range, so SetIndex always gets one of
        // the three dropdown entries.
        exportFormat = Mathf.Clamp(UserPreferences.GetMeasureExportFormat(0), 0, 2);

        EnsureBar();
        HideBar();
    }

    private void OnDestroy()
    {
        // The dropdown's popup is closed when this component is destroyed, so it does not stay
        // open without its bar.
        if (formatDrop != null) formatDrop.ClosePopup();
    }

    private void Update()
    {
        // The bar only shows once EnsureBar has built barRoot, so a document with no root keeps it
        // hidden for good. OnToolActivated runs only on the false-to-true edge, so the calibrate
        // window opens once per activation rather than every frame.
        bool want = barRoot != null && toolsPanel != null && toolsPanel.CurrentTool == "calibrate";
        if (want != lastShown)
        {
            lastShown = want;
            if (want) OnToolActivated();
        }

        // Hiding runs every frame while the tool is inactive. That is only a style write on an
        // existing element.
        if (!want) { HideBar(); return; }

        // Display is forced to Flex every frame while wanted, so HideBar from Initialize or an
        // earlier frame is always undone.
        barRoot.style.display = DisplayStyle.Flex;
        RefreshState();
    }

    /// <summary>
    /// Measure tool just became current. Opens the calibrate window unless the model is already calibrated.
    /// </summary>
    private void OnToolActivated()
    {
        if (measureState != null && measureState.Calibrated()) return;
        if (calibrateWindow != null) calibrateWindow.SetOpen(true);
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        // The bar is built at most once. Returning here leaves barRoot null until a later call
        // finds a document.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // The first of these names that exists becomes the parent, falling back to the root
        // itself.
        VisualElement overlay = root.Q("central-tool-settings")
                                ?? root.Q("viewport-overlay")        // fallback if the strip is missing
                                ?? root.Q("app")                     // legacy fallback
                                ?? root;

        barRoot = new VisualElement();
        barRoot.name = "measure-options";
        // Only the controls take pointer input. Clicks on the empty row reach the viewport below.
        barRoot.pickingMode = PickingMode.Ignore;   // empty spaces pass through
        IStyle rootStyle = barRoot.style;
        rootStyle.flexDirection = FlexDirection.Row;
        rootStyle.justifyContent = Justify.Center;
        rootStyle.alignItems = Align.Center;

        // The pill holding the controls.
        VisualElement pill = new VisualElement();
        IStyle pillStyle = pill.style;
        pillStyle.flexDirection = FlexDirection.Row;
        pillStyle.alignItems = Align.Center;
        pillStyle.paddingLeft = 8f; pillStyle.paddingRight = 8f;
        pillStyle.paddingTop = 5f; pillStyle.paddingBottom = 5f;
        pillStyle.height = 48f;
        pillStyle.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        pillStyle.borderTopLeftRadius = 10f; pillStyle.borderTopRightRadius = 10f;
        pillStyle.borderBottomLeftRadius = 10f; pillStyle.borderBottomRightRadius = 10f;
        Color edge = new Color(1f, 1f, 1f, 0.14f);
        pillStyle.borderTopWidth = 1f; pillStyle.borderBottomWidth = 1f;
        pillStyle.borderLeftWidth = 1f; pillStyle.borderRightWidth = 1f;
        pillStyle.borderTopColor = edge; pillStyle.borderBottomColor = edge;
        pillStyle.borderLeftColor = edge; pillStyle.borderRightColor = edge;

        calibrateBtn = MakeButton("Calibrate...", "Open the calibrate window: say what the rule is laid across, lay it along the object, save. Once saved the rule reads in real units anywhere on the model.");
        calibrateBtn.clicked += ToggleCalibrateWindow;
        pill.Add(calibrateBtn);

        clearBtn = MakeButton("Clear", "Throw the calibration away and go back to raw model units. Exports go back to raw units with it.");
        clearBtn.clicked += DoClear;
        // This hidden state must match lastClearShown = false, or the first change would never be
        // applied.
        clearBtn.style.display = DisplayStyle.None;   // shown only once calibrated
        pill.Add(clearBtn);

        divider = new VisualElement();
        divider.pickingMode = PickingMode.Ignore;
        divider.style.width = 1f;
        divider.style.height = 22f;
        divider.style.marginLeft = 8f;
        divider.style.marginRight = 12f;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        pill.Add(divider);

        Label fileLabel = new Label("File:");
        fileLabel.pickingMode = PickingMode.Ignore;
        fileLabel.style.color = BarText;
        fileLabel.style.opacity = 0.8f;
        fileLabel.style.marginRight = 8f;
        pill.Add(fileLabel);

        formatDrop = new DarkDropdown();
        formatDrop.name = "measure-format-dropdown";
        formatDrop.theme = theme;
        formatDrop.style.minWidth = 176f;
        formatDrop.style.marginRight = 6f;
        formatDrop.SetChoices(new List<string>
        {
            "STL (millimeters)",
            "GLB (meters, painted)",
            "FBX (centimeters)"
        });
        formatDrop.SetIndex(exportFormat);
        formatDrop.tooltip = "Which file to write at real size.\nSTL: millimeters, the unit every slicer assumes. Geometry only.\nGLB: meters, per the glTF spec. Painted color included.\nFBX: centimeters, and the only one of the three that STATES its unit inside the file, so the scale can be checked rather than assumed. Geometry only.";
        formatDrop.onIndexChanged += OnFormatChanged;
        pill.Add(formatDrop);

        exportBtn = MakeButton("Export...", ExportTooltip());
        exportBtn.clicked += DoExport;
        // This disabled state must match lastExportEnabled = false for the same reason.
        exportBtn.SetEnabled(false);                  // enabled once calibrated
        pill.Add(exportBtn);

        barRoot.Add(pill);
        overlay.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;   // hidden until the Measure tool is current
    }

    private Button MakeButton(string text, string tooltip)
    {
        Button btn = new Button();
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        IStyle s = btn.style;
        s.height = 28f;
        s.marginLeft = 0f;
        s.marginRight = 6f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        return btn;
    }

    private void RefreshState()
    {
        // All last* flags start false. That matches the built state: Calibrate unlit, Clear
        // hidden, Export disabled. So styles are written only when a state first differs from
        // that.
        bool lit = calibrateWindow != null && calibrateWindow.IsOpen();
        if (lit != lastCalibrateLit)
        {
            lastCalibrateLit = lit;
            SetToggleLook(calibrateBtn, lit);
        }

        bool calibrated = measureState != null && measureState.Calibrated();
        // Clear and Export both follow Calibrated(), but each keeps its own flag. That way neither
        // write depends on the other branch having run.
        if (calibrated != lastClearShown)
        {
            lastClearShown = calibrated;
            if (clearBtn != null) clearBtn.style.display = calibrated ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (calibrated != lastExportEnabled)
        {
            lastExportEnabled = calibrated;
            if (exportBtn != null)
            {
                exportBtn.SetEnabled(calibrated);
                exportBtn.tooltip = calibrated ? ExportTooltip()
                    : "Calibrate first: without a scale there is no real size to write, and a file exported in raw model units is wrong by an unknown factor rather than obviously wrong.";
            }
        }
    }

    private static string ExportTooltip()
    {
        return "Write the model at real size in the chosen format. The model on screen is never resized.";
    }

    /// <summary>
    /// Toggle the calibrate utility window. `calibrateWindow == null` is the soft-degrade guard (never NRE).
    /// </summary>
    public void ToggleCalibrateWindow()
    {
        if (calibrateWindow == null) return;
        calibrateWindow.Toggle();
    }
public void DoClear()
    {
        if (measureState == null) return;
        // Both the calibration and the resize are cleared, so exports fall back to raw model
        // units.
        measureState.ClearCalibration();
        measureState.ClearResize();
        Report("Measure: calibration cleared. Exports go back to raw model units.");
    }

    private void OnFormatChanged(int index)
    {
        // The same clamp as at load, so the saved value always names one of the three formats.
        exportFormat = Mathf.Clamp(index, 0, 2);
        UserPreferences.SaveMeasureExportFormat(exportFormat);
    }

    public void DoExport()
    {
        if (exporter == null) { Report("Measure: no exporter is wired."); return; }
        // Any format other than 1 or 2 writes STL, so 0 and any unexpected value both land on
        // millimeters.
        if (exportFormat == 1) exporter.ExportGlb();       // meters
        else if (exportFormat == 2) exporter.ExportFbx();   // centimeters
        else exporter.ExportStl();                          // millimeters
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    /// <summary>Accent-lit look for the Calibrate toggle while the window is open.</summary>
    private void SetToggleLook(Button btn, bool on)
    {
        if (btn == null) return;
        // The theme is looked up again here in case it did not exist when Initialize ran.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            btn.AddToClassList("accent-fill");
            if (theme != null)
            {
                btn.style.backgroundColor = theme.GetAccentFill();
                btn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-fill");
            // StyleKeyword.Null drops the inline colors, so the USS rules apply again.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
        }
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Procedural 64x64 icon for the live-measure tool, drawn as white alpha pixels: a white line with an
    /// arrowhead and an endcap at each end. Tinted by USS; built once.
    /// </summary>
    public static Texture2D LiveMeasureIcon()
    {
        // The texture is built on the first call and the same instance is returned afterwards.
        // Callers share it and must not destroy it.
        if (liveMeasureIconFallback != null) return liveMeasureIconFallback;
        liveMeasureIconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[64 * 64];
        Color32 W = new Color32(255, 255, 255, 255);
        // Cheap dot-draw sampled along Bresenham so the line stays 3px wide.
        System.Action<int, int> dot = (x, y) => { if (x < 0 || x >= 64 || y < 0 || y >= 64) return; px[(63 - y) * 64 + x] = W; };
        System.Action<int, int, int, int> line = (x0, y0, x1, y1) =>
        {
            // This is integer Bresenham. err starts at dx + dy, with dy negative. For the
            // horizontal line (12,32)-(52,32): dy = 0, err = 40, and each step moves only x.
            int dx = Mathf.Abs(x1 - x0); int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0); int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                // Stamping a 3x3 block at every step makes every stroke 3px wide, whatever its
                // slope.
                for (int ay = -1; ay <= 1; ay++)
                    for (int ax = -1; ax <= 1; ax++)
                        dot(x0 + ax, y0 + ay);
                // The check comes after the stamp, so both endpoints are drawn. The loop ends
                // because x0 and y0 only step toward x1 and y1.
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        };
        // Long through line, an endcap at each end, and arrowhead wings at each end.
        line(12, 32, 52, 32);
        line(12, 17, 12, 47);     // endcaps
        line(52, 17, 52, 47);
        line(12, 32, 20, 25);      // wings at one end
        line(12, 32, 20, 39);
        line(52, 32, 44, 25);      // wings at the other end
        line(52, 32, 44, 39);
        liveMeasureIconFallback.SetPixels32(px);
        liveMeasureIconFallback.Apply();
        return liveMeasureIconFallback;
    }

    /// <summary>
    /// Runtime fallback 64x64 icon for the Measure tool: a single white diagonal on a transparent field,
    /// with a perpendicular tick at each end. The whole icon is WHITE alpha pixels: the dark USS tool
    /// button already supplies the surface, and the icon is tinted grey on off, white on hover and accent
    /// when active, so any dark pixel baked in would never show. Built once.
    /// </summary>
    public static Texture2D MeasureIcon()
    {
        // An asset in Resources always wins. It is looked up on every call, before the cached
        // fallback is used.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/measure");
        if (loaded != null) return loaded;
        if (measureIconFallback != null) return measureIconFallback;
        measureIconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[64 * 64];
        Color32 W = new Color32(255, 255, 255, 255);
        // Filled segment: a solid 2px band so the diagonal reads as a line, not dotted.
        System.Action<Vector2, Vector2, float> seg = (p0, p1, half) =>
        {
            Vector2 d = p1 - p0;
            float len = d.magnitude;
            if (len < 0.001f) return;
            // Sampling happens every half pixel, so the band has no gaps. The diagonal
            // (13,47)-(51,17) has length about 48.4, which gives 97 steps.
            int steps = Mathf.CeilToInt(len * 2f);
            for (int i = 0; i <= steps; i++)
            {
                Vector2 c = p0 + d * (i / (float)steps);
                for (int oy = -Mathf.CeilToInt(half); oy <= Mathf.CeilToInt(half); oy++)
                    for (int ox = -Mathf.CeilToInt(half); ox <= Mathf.CeilToInt(half); ox++)
                    {
                        // This disc test uses radius squared plus 0.25. With half = 1.8 the limit
                        // is 3.49, so (1,1) is kept and (2,0) is not, giving a 3x3 stamp. With
                        // half = 2.2 the limit is 5.09, so (2,1) is kept and (2,2) is not.
                        if (ox * ox + oy * oy > half * half + 0.25f) continue;
                        int x = Mathf.RoundToInt(c.x) + ox, y = Mathf.RoundToInt(c.y) + oy;
                        if (x < 0 || x >= 64 || y < 0 || y >= 64) continue;
                        px[(63 - y) * 64 + x] = W;
                    }
            }
        };
        Vector2 a = new Vector2(13f, 47f), b = new Vector2(51f, 17f);
        seg(a, b, 1.8f);                                  // the diagonal edge
        // n is the diagonal's unit normal scaled by 11, so each tick is 22px long and centered on
        // its endpoint.
        Vector2 n = (b - a).normalized; n = new Vector2(-n.y, n.x) * 11f;
        seg(a - n, a + n, 2.2f);                          // tick at the start
        seg(b - n, b + n, 2.2f);                          // tick at the end
        measureIconFallback.SetPixels32(px);
        measureIconFallback.Apply();
        return measureIconFallback;
    }
}
