/*
 * Builds and drives the Alsavan options row: a procedure dropdown, buttons that open the measuring
 * window, arm the model pick and export, and a readout label. Initialize must run first; it
 * creates the row under the first host element it finds and hides it. After that, Update polls the
 * tools panel, the pick controller and the measurement every frame. It compares each result with a
 * cached last* field, so styles, enabled states and text are written only when something changes.
 * The buttons only forward to the image window, the pick controller and the exporter. The static
 * AlsavanIcon supplies the ribbon texture.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// The top options bar Alsavan gets while its ribbon tool is active, built at
/// runtime with UI Toolkit.
///
/// Layout: [Resize From Image v] [Measure Photo...] [Pick Model Points] · readout ·
/// [Export STL...] [Export GLB...]. One setting procedure today, so the dropdown's
/// list is a single entry - it stays a real DarkDropdown so the next procedure is a
/// list line, not a rebuild.
/// </summary>
public class AlsavanOptionBar : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public AlsavanMeasurement measurement;
    public AlsavanImageWindow imageWindow;
    public AlsavanModelPickController modelPick;
    public AlsavanScaledExporter exporter;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement barRoot;
    private DarkDropdown settingDrop;
    private Button measureBtn;
    private Button pickBtn;
    private Label readoutLabel;
    private Button exportStlBtn;
    private Button exportGlbBtn;

    private bool lastShown;
    private bool lastExportReady = true;   // forces the first sync to disable the buttons
    private bool lastPickLit;
    /// <summary>
    /// Starts true, the button's default state, so the first Update touches the pick button only if
    /// the PhotoMesh shortcut is already active.
    /// </summary>
    private bool lastPickEnabled = true;
    private string lastReadout = "\x01";   // 0x01 = never-written sentinel

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    /// <summary>
    /// Until this runs and EnsureBar succeeds, barRoot stays null, so Update sees the tool as never
    /// shown and does nothing else.
    /// </summary>
    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        toolsPanel = tools;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        EnsureBar();
        HideBar();
    }

    /// <summary>
    /// Closes the dropdown's popup when this component goes away.
    /// </summary>
    void OnDestroy()
    {
        if (settingDrop != null) settingDrop.ClosePopup();
    }

    void Update()
    {
        // Being shown needs both a built bar and the active tool named exactly "alsavan".
        bool shown = barRoot != null && toolsPanel != null && toolsPanel.CurrentTool == "alsavan";
        // The window is opened only on the hidden-to-shown edge, so a user who closes it while the
        // tool stays active is not forced to see it reopen every frame.
        if (shown != lastShown)
        {
            lastShown = shown;
            // opening the tool also opens the measuring window if it is closed
            if (shown && imageWindow != null && !imageWindow.IsOpen())
                imageWindow.SetOpen(true);
        }
        // While hidden, the early return skips all the sync below, so the cached last* values may
        // be stale when the bar reappears; each is corrected on the first visible frame that
        // differs.
        if (!shown) { HideBar(); return; }
        barRoot.style.display = DisplayStyle.Flex;

        bool picking = modelPick != null && modelPick.pickActive;
        // lastPickLit starts false, matching a freshly built button with no accent, so no restyle
        // happens until a pick is actually armed.
        if (picking != lastPickLit) { lastPickLit = picking; SetToggleLook(pickBtn, picking); }

        // a PhotoMesh model already pins both target points - arming the manual
        // pick would let the user overwrite them
        bool pickWanted = !(measurement != null && measurement.PhotoMeshShortcutActive());
        if (pickWanted != lastPickEnabled)
        {
            lastPickEnabled = pickWanted;
            if (pickBtn != null)
            {
                pickBtn.SetEnabled(pickWanted);
                pickBtn.tooltip = pickWanted ? PickTooltip()
                    : "Not needed here: the loaded model is a PhotoMesh built from this photo, so the two target picks in the photo already place the model points.";
            }
        }

        // The enabled state of both export buttons tracks ExportReady together; they are never
        // enabled separately.
        bool ready = measurement != null && measurement.ExportReady();
        if (ready != lastExportReady)
        {
            lastExportReady = ready;
            if (exportStlBtn != null) exportStlBtn.SetEnabled(ready);
            if (exportGlbBtn != null) exportGlbBtn.SetEnabled(ready);
        }
        // Once an export is possible, the readout shows the size it will be
        // written at; before that, the current measurement step.
        string readout = ready && exporter != null
            ? "Exports at " + exporter.SizeText()
            : (measurement != null ? measurement.StepStatus() : "");
        // The sentinel cannot equal an empty readout, so the first visible frame always writes the
        // label, even when StepStatus returns "".
        if (readout != lastReadout)
        {
            lastReadout = readout;
            if (readoutLabel != null) readoutLabel.text = readout;
        }
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        // The bar goes under the first of these elements that exists, and under the document root
        // if none of them does.
        VisualElement host = root.Q("central-tool-settings")
                             ?? root.Q("viewport-overlay")
                             ?? root.Q("app")
                             ?? root;

        // The outer row only centres the styled control; the control itself carries the
        // background, padding and rounded border.
        barRoot = new VisualElement();
        barRoot.name = "alsavan-options";
        barRoot.pickingMode = PickingMode.Ignore;   // clicks pass through the row's empty gaps
        var s = barRoot.style;
        s.flexDirection = FlexDirection.Row;
        s.justifyContent = Justify.Center;
        s.alignItems = Align.Center;

        var control = new VisualElement();
        var cs = control.style;
        cs.flexDirection = FlexDirection.Row;
        cs.alignItems = Align.Center;
        cs.paddingLeft = 8;
        cs.paddingRight = 8;
        cs.paddingTop = 5;
        cs.paddingBottom = 5;
        cs.height = 48;
        cs.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        cs.borderTopLeftRadius = 10;
        cs.borderTopRightRadius = 10;
        cs.borderBottomLeftRadius = 10;
        cs.borderBottomRightRadius = 10;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        cs.borderTopWidth = 1; cs.borderBottomWidth = 1; cs.borderLeftWidth = 1; cs.borderRightWidth = 1;
        cs.borderTopColor = border; cs.borderBottomColor = border; cs.borderLeftColor = border; cs.borderRightColor = border;

        // The dropdown picks the PROCEDURE, the buttons act on it. Alsavan has one
        // procedure right now ("Resize From Image"), so the next one is one line
        // in this list rather than a rebuild.
        settingDrop = new DarkDropdown();
        settingDrop.name = "alsavan-setting-dropdown";
        settingDrop.theme = theme;
        settingDrop.style.minWidth = 150;
        settingDrop.style.marginRight = 10;
        // The choices come from this list, so adding a procedure adds an entry here.
        settingDrop.SetChoices(new List<string> { "Resize From Image" });
        settingDrop.SetIndex(0);
        settingDrop.tooltip = "Which Alsavan procedure to run. Resize From Image: measure a known object in a photo, then export the model at the real-world size the photo proves.";
        control.Add(settingDrop);

        measureBtn = MakeButton("Measure Photo...", "Open the measuring window: choose a photo, mark the known object (a coin, a card), then mark the target object.");
        measureBtn.clicked += OpenMeasureWindow;
        control.Add(measureBtn);

        pickBtn = MakeButton("Pick Model Points", PickTooltip());
        pickBtn.clicked += TogglePick;
        control.Add(pickBtn);

        readoutLabel = new Label("");
        readoutLabel.pickingMode = PickingMode.Ignore;
        readoutLabel.style.color = BarText;
        readoutLabel.style.marginLeft = 10;
        readoutLabel.style.marginRight = 10;
        readoutLabel.style.maxWidth = 340;
        readoutLabel.style.whiteSpace = WhiteSpace.NoWrap;
        readoutLabel.style.overflow = Overflow.Hidden;
        readoutLabel.style.opacity = 0.85f;
        control.Add(readoutLabel);

        exportStlBtn = MakeButton("Export STL...", "Write the model at real size as a binary STL in MILLIMETERS - the unit every slicer assumes. Geometry only. The model on screen is never resized.");
        // The exporter is checked at click time, not at build time, so it can be assigned after
        // the bar is built.
        exportStlBtn.clicked += () => { if (exporter != null) exporter.ExportStl(); };
        // Both export buttons start disabled; the lastExportReady seed of true makes the first
        // Update write the real state.
        exportStlBtn.SetEnabled(false);
        control.Add(exportStlBtn);

        exportGlbBtn = MakeButton("Export GLB...", "Write the model at real size as a GLB in METERS (the glTF spec unit), painted color included. The model on screen is never resized.");
        exportGlbBtn.clicked += () => { if (exporter != null) exporter.ExportGlb(); };
        exportGlbBtn.SetEnabled(false);
        control.Add(exportGlbBtn);

        barRoot.Add(control);

        host.Add(barRoot);
        // The bar is built hidden; only Update's shown check makes it visible.
        barRoot.style.display = DisplayStyle.None;
    }

    private static string PickTooltip()
    {
        return "Arm two clicks on the 3D model: the same two spots you marked as the target in the photo. The scale factor is their real length divided by their length on the model.";
    }

    private Button MakeButton(string text, string tooltip)
    {
        var btn = new Button();
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        var s = btn.style;
        s.height = 28;
        s.marginLeft = 0;
        s.marginRight = 6;
        s.marginTop = 0;
        s.marginBottom = 0;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        return btn;
    }

    public void OpenMeasureWindow()
    {
        if (imageWindow == null) return;
        imageWindow.SetOpen(true);
    }

    public void TogglePick()
    {
        if (modelPick == null) return;
        // This repeats the check behind the disabled button, so calls from anywhere else also
        // refuse to arm while the shortcut already supplies the model points.
        if (measurement != null && measurement.PhotoMeshShortcutActive()) return;
        modelPick.ToggleArmed();
    }

    private void SetToggleLook(Button btn, bool on)
    {
        if (btn == null) return;
        // The theme is looked up again here because it may have been missing when Initialize ran.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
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
            // Setting StyleKeyword.Null removes the inline colours, so the button falls back to
            // whatever its tbtn classes style.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
        }
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>Ribbon icon: loaded from Resources "Icons/alsavan"; while that is
    /// missing, a drawn fallback is used - a ring, a horizontal stroke across it and
    /// two triangular end caps.</summary>
    private static Texture2D alsavanIconFallback;
    public static Texture2D AlsavanIcon()
    {
        // Resources.Load runs on every call, so a texture added later takes over from the
        // fallback. Only the drawn fallback is cached, in a static shared by every instance.
        var loaded = Resources.Load<Texture2D>("Icons/alsavan");
        if (loaded != null) return loaded;
        if (alsavanIconFallback != null) return alsavanIconFallback;
        alsavanIconFallback = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Color32[64 * 64];
        Color32 fg = new Color32(255, 255, 255, 255);
        void dot(int x, int y)
        {
            if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
            // Rows are flipped because Texture2D row 0 is the bottom, so the drawing code can
            // treat y as counting down from the top.
            px[(63 - y) * 64 + x] = fg;
        }
        float cx = 32f, cy = 32f, r = 22f, half = 1.6f;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                if (Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) <= half) dot(x, y);
        // A stroke three pixels tall, rows 31 to 33, running from x 6 to 58 and passing through
        // the ring.
        for (int y = 31; y <= 33; y++)
            for (int x = 6; x <= 58; x++) dot(x, y);
        // At step t, columns 6+t and 58-t are lit from row 32-t to 32+t. Column 6 gets one pixel
        // and column 12 gets thirteen, so each cap is a triangle pointing outward from the stroke
        // end.
        for (int t = 0; t < 7; t++)
            for (int y = 32 - t; y <= 32 + t; y++)
            { dot(6 + t, y); dot(58 - t, y); }
        alsavanIconFallback.SetPixels32(px);
        // Apply uploads the pixel array; without it the texture would not show the drawing.
        alsavanIconFallback.Apply();
        return alsavanIconFallback;
    }
}
