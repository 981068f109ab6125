/*
 * Builds and keeps in step a scrollable settings page of toggles and sliders that read and write
 * fields on a SandingToolController. Initialize stores the document and tool, registers the panel
 * as the tool's optionsPanel and calls Build, which creates the page once under the
 * "sanding-options-sidebar" element and records each widget as a Row. Each widget's change
 * callback writes the new value to the tool, and for sliders to a UserPreferences save method. It
 * then calls Refresh to re-read every Row and finally calls the tool's SyncBarFromFields. The
 * syncing flag is held while Refresh pushes values, so no callback writes back during it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public class SandingOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// Public, so it can be set in the Inspector, but Initialize overwrites it with whatever tool
    /// it is handed, null included.
    /// </summary>
    public SandingToolController sandTool;

    // The Sand Surface settings page. Built once, into the "sanding-options-sidebar"
    // element of the document it is handed.
    private UIDocument uiDocument;
    /// <summary>
    /// Found by name in Build; the header and the scrolling column are appended to it and nothing
    /// else.
    /// </summary>
    private VisualElement sidebar;
    /// <summary>
    /// Set only at the end of a complete Build. It stays false if Build returned early, so a later
    /// Initialize call tries again. Once true, it stops a second build from appending duplicate
    /// widgets and duplicate Rows.
    /// </summary>
    private bool built;
    /// <summary>
    /// True only while Refresh is writing into the widgets. Change callbacks return at once while
    /// it is set, so showing tool state never calls a setter or a save method.
    /// </summary>
    private bool syncing;

    // Every widget, so Refresh() can push tool state back into it without a
    // rebuild. Without this the page only showed what it was last handed.
    private readonly List<Row> rows = new List<Row>();
    /// <summary>
    /// One entry per widget. A toggle row fills toggle and getBool; a slider row fills slider,
    /// value, get and format. Refresh tells them apart by whether toggle and getBool are both set.
    /// </summary>
    private class Row
    {
        public Slider slider;
        public Label value;
        public System.Func<float> get;
        /// <summary>
        /// Turns the tool's raw value into the label text; for example, the Corners formatter turns
        /// 2 into "x2.00".
        /// </summary>
        public System.Func<float, string> format;
        public Toggle toggle;
        public System.Func<bool> getBool;
    }

    /// <summary>
    /// Can be called more than once. Build returns at once after a complete build, and builds again
    /// if an earlier call left the page unbuilt.
    /// </summary>
    public void Initialize(UIDocument doc, SandingToolController tool)
    {
        uiDocument = doc;
        sandTool = tool;
        // The back-reference lets SandingResetButton.ResetSandSettings call optionsPanel.Refresh
        // after it writes the defaults into the tool.
        if (sandTool != null) sandTool.optionsPanel = this;
        // Build needs the document root, the tool and the sidebar element. If any is missing it
        // returns before appending anything, so a retry starts from an empty sidebar.
        Build();
    }

    private void Build()
    {
        if (built) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (sandTool == null) return;

        sidebar = uiDocument.rootVisualElement.Q<VisualElement>("sanding-options-sidebar");
        if (sidebar == null) return;

        VisualElement header = new VisualElement();
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        VisualElement column = new VisualElement();
        column.name = "sanding-options-column";
        // minHeight 0 lets the column shrink below its content inside the flex sidebar, so the
        // ScrollView takes the overflow rather than the column growing past the sidebar.
        column.style.flexGrow = 1; column.style.minHeight = 0;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16; column.style.paddingRight = 12;
        // Clipping here keeps the labels inside the column's padding.
        column.style.overflow = Overflow.Hidden;

        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1;
        scroll.mode = ScrollViewMode.Vertical;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.contentContainer.style.paddingTop = 12;
        scroll.contentContainer.style.paddingBottom = 24;
        column.Add(scroll);
        sidebar.Add(column);

        // The mode settings lead the page, above everything else - they are what the
        // brush does, before SAND says how hard a bite is taken or DETAIL decides what
        // counts as an edge.
        scroll.Add(Heading("MODE"));
        // Unlike the sliders below, neither toggle passes its value to UserPreferences; the
        // setters only write the tool field.
        AddToggle(scroll, "Invert", () => sandTool.invert, v =>
        {
            sandTool.invert = v;
        }, "Sands everything EXCEPT the edges - masking tape over the crests. Same calculation, flipped over, so every setting below keeps its meaning: Edge Angle still says what an edge is, it is now the part being spared, and Flats becomes the rate ON the edges. Turn Flats to 0 to protect them completely.");
        AddToggle(scroll, "Erase", () => sandTool.eraseAlbedo, v =>
        {
            sandTool.eraseAlbedo = v;
        }, "Takes the colour away instead of laying it down, in exactly the places and at exactly the rate it would have painted - so the layers underneath show through along the wear. The PBR channels still WRITE, which is how you get a bare edge with its own roughness; switch a channel's chip off to leave that one alone.");

        scroll.Add(Heading("SAND"));
        scroll.Add(Note("Every setting here stands on its own - moving one never moves another. The one exception is named for it: Corners is a MULTIPLIER on Edges, and it only applies where edges converge."));

        // Each AddRow call gives the slider range, a getter and setter on the tool, a label
        // formatter and the help text. The setter writes the tool field and then hands the same
        // value to the matching UserPreferences save method.
        AddRow(scroll, "Edges", 0f, 1f, () => sandTool.edgeRate, v =>
               {
                   sandTool.edgeRate = v;
                   UserPreferences.SaveSandEdgeRate(v);
               },
               v => v.ToString("0.00"), "How fast an EDGE sands, as a fraction of the brush Speed below. 1.00 is full speed on an edge. Flats have their own rate and are not affected by this. How FAR the wear can go is the brush Opacity slider.");
        AddRow(scroll, "Flats", 0f, 0.6f, () => sandTool.flatRate, v =>
               {
                   sandTool.flatRate = v;
                   UserPreferences.SaveSandFlats(v);
               },
               v => v.ToString("0.00"), "How fast a flat surface - or the inside of a hollow - sands, in the same units as Edges. At 0.10 against Edges 1.00 a flat takes about ten times as long: harder work, never impossible. 0 makes edges and corners the only thing the brush can mark.");
        // The range starts at 1, so the slider cannot go below a plain-edge multiplier of x1.00.
        AddRow(scroll, "Corners", 1f, 4f, () => sandTool.corner, v =>
               {
                   sandTool.corner = v;
                   UserPreferences.SaveSandCornerMultiplier(v);
               },
               v => "x" + v.ToString("0.00"), "A MULTIPLIER on Edges, applied where edges converge. At 1.00 a corner sands exactly like the plain edge running into it, which reads as tape. At 2.00 a corner goes twice as fast, so the wear pools into junctions - the way a knocked-about corner rounds off first. A plain edge is untouched by this at any setting.");
        AddRow(scroll, "Scuff", 0f, 1f, () => sandTool.scratch, v =>
               {
                   sandTool.scratch = v;
                   UserPreferences.SaveSandScratch(v);
               },
               v => v.ToString("0.00"), "Noise breakup. 0 is an even wear band, 1 is broken scratches.");
        AddRow(scroll, "Scuff Density", 0f, 1f, () => sandTool.grainScale, v =>
               {
                   sandTool.grainScale = v;
                   UserPreferences.SaveSandGrain(v);
               },
               v => v.ToString("0.00"), "How the scuffing is divided up. Left is a great many tiny marks, right is a few massive ones.");

        scroll.Add(Rule());
        scroll.Add(Heading("BRUSH"));
        // Three decimals here, unlike the other rows, because the range runs down to 0.005. A
        // two-decimal label could not show the low end of the slider.
        AddRow(scroll, "Speed", 0.005f, 0.4f, () => sandTool.flow, v =>
               {
                   sandTool.flow = v;
                   UserPreferences.SaveSandSpeed(v);
               },
               v => v.ToString("0.000"), "How much one dab takes off. This is a SPEED, not a limit - the wear keeps building the longer you work, so a low value is slower and more controllable, never weaker. The limit is the brush Opacity slider: at 50% the wear stops halfway however long you stay.");
        AddRow(scroll, "Focus", 0.25f, 6f, () => sandTool.proximity, v =>
               {
                   sandTool.proximity = v;
                   UserPreferences.SaveSandFocus(v);
               },
               v => v.ToString("0.0"), "How much harder the middle of the brush bites than the rim. The inner ring on the cursor is drawn where the bite is half its centre value, so this moves that ring.");

        scroll.Add(Rule());
        scroll.Add(Heading("DETAIL"));
        scroll.Add(Note("The first three decide what COUNTS as an edge, before any of the rates above apply. Blobbiness then grows whatever passed. They are set by hand and stay put."));
        // Angles are rounded for the label only. A value of 12.6 shows as "13 deg", while the tool
        // keeps 12.6.
        AddRow(scroll, "Edge Angle", 0f, 89f, () => sandTool.edgeDegrees, v =>
               {
                   sandTool.edgeDegrees = v;
                   UserPreferences.SaveSandEdgeAngle(v);
               },
               v => Mathf.RoundToInt(v) + " deg", "How sharply a surface has to bend outward before it counts as an edge, in degrees - 0 is dead flat, 90 is a square box corner. It means the same thing on every model.");
        AddRow(scroll, "Angle Range", 1f, 60f, () => sandTool.edgeSoftDegrees, v =>
               {
                   sandTool.edgeSoftDegrees = v;
                   UserPreferences.SaveSandAngleRange(v);
               },
               v => Mathf.RoundToInt(v) + " deg", "How many further degrees of bend it takes to go from barely worn to fully worn. Small draws a hard line between chamfers and corners; large is a gradual preference for sharper geometry.");
        AddRow(scroll, "Thickness", 0f, 1f, () => sandTool.thickness, v =>
               {
                   sandTool.thickness = v;
                   UserPreferences.SaveSandThickness(v);
               },
               v => v.ToString("0.00"), "How wide the wear band is. Left is thin - the crest only (right for hard-faceted parts); right is thick - the band spread out from the edge (right for chamfered and bevelled parts). Both read the same angles, so this does not change what Edge Angle means.");
        AddRow(scroll, "Blobbiness", 0f, 1f, () => sandTool.blobbiness, v =>
               {
                   sandTool.blobbiness = v;
                   UserPreferences.SaveSandBlobbiness(v);
               },
               v => v.ToString("0.00"), "Adds a wide, speckled wear halo along every edge, densest at the edge and thinning out across the face, pooling out around the corners. 0 is the band exactly as Thickness left it; right, the halo reaches a good fraction of a face and its dots sand at full edge speed. Keep working and the dots fill to solid.");
        AddRow(scroll, "Blob at Corners", 0f, 1f, () => sandTool.blobCornerBias, v =>
               {
                   sandTool.blobCornerBias = v;
                   UserPreferences.SaveSandBlobCorner(v);
               },
               v => v.ToString("0.00"), "Where the halo goes. Left, every edge gets the full wide band. Right, a straight edge keeps a modest band and the halo pools out only around the corners, where edges converge.");

        // Marked built only after every widget and Row exists. Refresh then fills them from the
        // tool; before this call no widget shows a tool value.
        built = true;
        Refresh();
    }

    /// <summary>
    /// Re-read every slider and label from the tool, so a value changed by the
    /// reset button or any other route shows without reopening the menu.
    /// </summary>
    public void Refresh()
    {
        // Has no effect before Build completes or without a tool, so the reset button may call it
        // at any time.
        if (!built || sandTool == null) return;
        // Held across the whole loop so a change callback raised by any widget during the update
        // returns without calling its setter.
        syncing = true;
        for (int i = 0; i < rows.Count; i++)
        {
            Row row = rows[i];
            if (row == null) continue;
            if (row.toggle != null && row.getBool != null)
            {
                // A toggle row has no slider or label, so the loop moves on to the next row once
                // the toggle's value is set.
                row.toggle.SetValueWithoutNotify(row.getBool());
                continue;
            }
            if (row.get == null) continue;
            float v = row.get();
            // The handle is clamped to the slider's range but the label shows the raw value. A
            // Corners value of 0.5 set by another route puts the handle at 1 while the label reads
            // "x0.50".
            if (row.slider != null)
                row.slider.SetValueWithoutNotify(Mathf.Clamp(v, row.slider.lowValue, row.slider.highValue));
            if (row.value != null && row.format != null) row.value.text = row.format(v);
        }
        syncing = false;
    }

    /// <summary>
    /// Builds one toggle row: the same slider-row and slider-head layout as AddRow, with the Toggle
    /// where the number label would sit, the optional help text, and a Row so Refresh can re-read
    /// it.
    /// </summary>
    private void AddToggle(VisualElement parent, string label, System.Func<bool> get, System.Action<bool> set, string explanation)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("slider-row");

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        Label l = new Label(label);
        l.AddToClassList("slider-label");
        Toggle toggle = new Toggle();
        toggle.AddToClassList("slider-value");
        head.Add(l);
        head.Add(toggle);
        row.Add(head);

        if (!string.IsNullOrEmpty(explanation))
        {
            Label note = new Label(explanation);
            note.AddToClassList("tint-note");
            row.Add(note);
        }

        Row own = new Row();
        own.toggle = toggle;
        own.getBool = get;
        rows.Add(own);
        // Order matters here. The callback writes the tool first, then calls Refresh so every row
        // shows the tool's values after the setter, then calls SyncBarFromFields on the tool.
        toggle.RegisterValueChangedCallback(e =>
        {
            if (syncing) return;
            set(e.newValue);
            Refresh();
            if (sandTool != null) sandTool.SyncBarFromFields();
        });

        parent.Add(row);
    }

    /// <summary>
    /// Builds one labelled slider: a head holding the name and the formatted value, a full-width
    /// Slider over low to high, the optional note, and a Row holding the getter and formatter.
    /// </summary>
    private void AddRow(VisualElement parent, string label, float low, float high,
                        System.Func<float> get, System.Action<float> set,
                        System.Func<float, string> format, string explanation)
    {
        VisualElement row = new VisualElement();   // .slider-row: the glass-field treatment
        row.AddToClassList("slider-row");

        VisualElement head = new VisualElement();  // .slider-head: label on the left, number on the right
        head.AddToClassList("slider-head");
        Label l = new Label(label);
        l.AddToClassList("slider-label");
        Label v = new Label();
        v.AddToClassList("slider-value");
        head.Add(l);
        head.Add(v);
        row.Add(head);

        Slider slider = new Slider(low, high);             // full-width bar carries the lighter slide surround
        row.Add(slider);

        if (!string.IsNullOrEmpty(explanation))
        {
            Label note = new Label(explanation);
            note.AddToClassList("tint-note");
            row.Add(note);
        }

        // The Row stores the getter rather than the slider's own value, so on each Refresh the
        // handle and label are redrawn from the tool field.
        Row own = new Row();
        own.slider = slider;
        own.value = v;
        own.get = get;
        own.format = format;
        rows.Add(own);
        // Only user changes reach set. Refresh writes with SetValueWithoutNotify and also holds
        // syncing while it does.
        slider.RegisterValueChangedCallback(e =>
        {
            if (syncing) return;
            set(e.newValue);
            Refresh();
            if (sandTool != null) sandTool.SyncBarFromFields();
        });

        parent.Add(row);
    }

    /// <summary>
    /// Bold section title; WhiteSpace.Normal lets a long title wrap in a narrow sidebar instead of
    /// running past it.
    /// </summary>
    private static Label Heading(string text)
    {
        Label l = new Label(text);
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.fontSize = 12;
        l.style.marginTop = 10;
        l.style.marginBottom = 2;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    /// <summary>
    /// Section-level help text using the same tint-note class as the per-row notes, with its own
    /// small margins.
    /// </summary>
    private static Label Note(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.marginTop = 2;
        l.style.marginBottom = 6;
        return l;
    }

    /// <summary>
    /// One-pixel divider, white at 8% alpha, placed between sections with more space above than
    /// below.
    /// </summary>
    private static VisualElement Rule()
    {
        VisualElement r = new VisualElement();
        r.style.height = 1;
        r.style.marginTop = 14;
        r.style.marginBottom = 4;
        r.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        return r;
    }
}
