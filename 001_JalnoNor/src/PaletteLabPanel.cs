/*
 * Builds and drives a browser of palette generators in UI Toolkit. Initialize restores the seed,
 * layout and spread from UserPreferences and builds the toolbar, but the cards themselves are
 * created only the first time the window opens. Control changes mark cards dirty, and cards render
 * automatically only while the window is open, so changes made while it is closed wait as dirty
 * flags until OnWindowOpened redraws them in one pass. RenderCard regenerates a palette from the
 * card's slider values and a seeded RNG, then rasterizes it into a strip whose pixels are sampled
 * on click to set the brush color. Footer buttons copy the current palette list, forward it to
 * favorites or save it.
 */
using System;
using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Controller for the Palette Lab window: a scrollable stack of algorithm cards (one per
/// generator), each with parameter sliders and a click-to-paint swatch strip. A global seed
/// field plus spacing layout and spread sliders complete the toolbar.
///
/// Card strips are software-rasterized into UI toolkit Textures. Cards are re-rasterized when
/// their own parameters, one of the global controls or the seed change, or when the card's
/// redraw button is pressed.
/// </summary>
public class PaletteLabPanel : MonoBehaviour
{
    /// <summary>
    /// Receives the color picked from a strip; clicks on a strip do nothing while this is null.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Target of the To Swatches button, which does nothing while this is null.
    /// </summary>
    public ColorFavoritesController favorites;

    /// <summary>
    /// Kept in 1..99999 by Initialize, CommitSeedField and the New seed roll, and mixed with each
    /// generator's id hash in RenderCard.
    /// </summary>
    public int seed = 1;
    /// <summary>
    /// Validated against PaletteStripRenderer.Names in Initialize. It is passed to the strip
    /// renderer and decides whether the spread control is shown.
    /// </summary>
    public string layout = "honeycomb";
    public float spread = 1f;

    private VisualElement window, controlsRow;
    private ScrollView scroll;
    private TextField seedField;
    private VisualElement spreadBox;
    private Slider spreadSlider;

    /// <summary>
    /// windowOpen gates automatic rendering. builtCards makes BuildCards run on the first open
    /// only.
    /// </summary>
    private bool windowOpen, builtCards;
    private readonly List<Card> cards = new List<Card>();

    /// <summary>
    /// Per-generator state shared by the closures of that card's sliders, strip and buttons. They
    /// capture the Card object, so later replacements of palette or strip are visible to them.
    /// </summary>
    private class Card
    {
        public PaletteGenerator gen;
        /// <summary>
        /// Null until the first render, which OnStripClick checks before sampling.
        /// </summary>
        public PaletteRaster strip;
        public Image stripImage;
        /// <summary>
        /// Handed back to ToTexture on every render; the returned texture is what the Image
        /// displays.
        /// </summary>
        public Texture2D stripTex;
        /// <summary>
        /// Holds the snapped slider values by parameter key, read by the generator in RenderCard.
        /// </summary>
        public Dictionary<string, float> values = new Dictionary<string, float>();
        public List<Color> palette = new List<Color>();
        /// <summary>
        /// Starts true so a new card renders in the RenderDirty pass that follows BuildCards.
        /// </summary>
        public bool dirty = true;
    }

    public void Initialize(UIDocument doc, PaintEngine engine, ColorFavoritesController favs)
    {
        paintEngine = engine;
        favorites = favs;
        // Engine and favorites are stored before the early returns, so they are set even when the
        // document or its named elements are missing; in that case no toolbar is built.
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        window = root.Q("palette-lab-window");
        controlsRow = root.Q("palette-lab-controls");
        scroll = root.Q<ScrollView>("palette-lab-scroll");
        if (window == null || controlsRow == null || scroll == null) return;

        // Stored preferences are sanitized, for example a stored seed of 0 becomes 1 and 150000
        // becomes 99999. An unknown layout name falls back to honeycomb, and spread is clamped to
        // 0..1.
        seed = Mathf.Clamp(UserPreferences.GetPaletteLabSeed(1), 1, 99999);
        layout = UserPreferences.GetPaletteLabLayout("honeycomb");
        if (Array.IndexOf(PaletteStripRenderer.Names, layout) < 0) layout = "honeycomb";
        spread = Mathf.Clamp01(UserPreferences.GetPaletteLabSpread(1f));

        BuildControls();
    }

    public void OnWindowOpened()
    {
        windowOpen = true;
        // On the first open every card is new and dirty, so the following RenderDirty draws them
        // all.
        if (!builtCards) BuildCards();
        RenderDirty();
    }

    public void OnWindowClosed()
    {
        // Only the flag changes; cards stay built and later edits just mark them dirty.
        windowOpen = false;
    }

    // --- Toolbar controls ---

    private void BuildControls()
    {
        // Clearing first keeps repeated calls from stacking duplicate controls.
        controlsRow.Clear();

        controlsRow.Add(ControlLabel("Seed"));
        seedField = new TextField();
        seedField.value = seed.ToString();
        ToolbarNumberField.Apply(seedField);
        seedField.style.width = 56f;
        // The seed is committed on focus loss or Enter rather than on every keystroke.
        // StopPropagation keeps Enter from reaching other handlers.
        seedField.RegisterCallback<FocusOutEvent>(evt => CommitSeedField());
        seedField.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                CommitSeedField();
                evt.StopPropagation();
            }
        });
        controlsRow.Add(seedField);

        Button newSeed = ActionButton("New seed", "Roll a fresh seed - every card regenerates");
        newSeed.clicked += () =>
        {
            // With int bounds Random.Range excludes the maximum, giving 1..99999, the same range
            // CommitSeedField enforces.
            seed = UnityEngine.Random.Range(1, 100000);
            seedField.SetValueWithoutNotify(seed.ToString());
            UserPreferences.SavePaletteLabSeed(seed);
            MarkAllDirty();
        };
        controlsRow.Add(newSeed);

        controlsRow.Add(ControlLabel("Swatches"));
        DarkDropdown layoutDd = new DarkDropdown();
        List<string> layoutLabels = new List<string>();
        // Labels are built in Names order, so the dropdown index maps straight back to a layout
        // name.
        for (int i = 0; i < PaletteStripRenderer.Names.Length; i++)
            layoutLabels.Add(Capitalize(PaletteStripRenderer.Names[i]));
        layoutDd.SetChoices(layoutLabels);
        layoutDd.SetIndex(Array.IndexOf(PaletteStripRenderer.Names, layout));
        layoutDd.onIndexChanged += i =>
        {
            layout = PaletteStripRenderer.Names[i];
            UserPreferences.SavePaletteLabLayout(layout);
            // Spread visibility is updated before the redraw, because only some layouts use
            // spread.
            SyncSpreadVisibility();
            MarkAllDirty();
        };
        layoutDd.style.width = 110f;
        controlsRow.Add(layoutDd);

        spreadBox = new VisualElement();
        spreadBox.style.flexDirection = FlexDirection.Row;
        spreadBox.style.alignItems = Align.Center;
        spreadBox.Add(ControlLabel("Spread"));
        spreadSlider = new Slider(0f, 1f) { value = spread };
        spreadSlider.style.width = 80f;
        // Each slider movement marks every card dirty, and they redraw only while the window is
        // open.
        spreadSlider.RegisterValueChangedCallback(evt =>
        {
            spread = evt.newValue;
            UserPreferences.SavePaletteLabSpread(spread);
            MarkAllDirty();
        });
        spreadBox.Add(spreadSlider);
        controlsRow.Add(spreadBox);

        SyncSpreadVisibility();
    }

    /// <summary>
    /// Unparsable text reverts to the current seed, and the result is clamped and written back into
    /// the field, so "0" shows 1 and "abc" restores the old seed. Cards are marked dirty only when
    /// the value actually changes.
    /// </summary>
    private void CommitSeedField()
    {
        int v;
        if (!int.TryParse(seedField.value, out v)) v = seed;
        v = Mathf.Clamp(v, 1, 99999);
        seedField.SetValueWithoutNotify(v.ToString());
        if (v == seed) return;
        seed = v;
        UserPreferences.SavePaletteLabSeed(seed);
        MarkAllDirty();
    }

    private void SyncSpreadVisibility()
    {
        // Hidden with display None rather than removed, so the slider keeps its value when shown
        // again.
        if (spreadBox != null)
            spreadBox.style.display = PaletteStripRenderer.UsesSpread(layout)
                ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private Label ControlLabel(string text)
    {
        Label l = new Label(text);
        l.AddToClassList("palette-control-label");
        return l;
    }

    private Button ActionButton(string text, string tooltip)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("stamp-action-btn");
        return b;
    }

    private static string Capitalize(string s)
    {
        // Upper-cases only the first character, so "honeycomb" becomes "Honeycomb"; null or empty
        // input is returned as is.
        return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    // --- Card construction ---

    private void BuildCards()
    {
        builtCards = true;
        scroll.Clear();
        cards.Clear();

        // Groups come in PaletteRegistry.Groups order and cards in Items order within each group;
        // a generator whose group is not listed gets no card.
        List<string> groups = PaletteRegistry.Groups();
        for (int g = 0; g < groups.Count; g++)
        {
            Label title = new Label(groups[g].ToUpperInvariant());
            title.AddToClassList("palette-group-title");
            scroll.Add(title);

            List<PaletteGenerator> items = PaletteRegistry.Items;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].group != groups[g]) continue;
                scroll.Add(BuildCard(items[i]));
            }
        }
    }

    private VisualElement BuildCard(PaletteGenerator gen)
    {
        Card card = new Card();
        card.gen = gen;

        // Seed the card's UI values from the generator defaults. RenderCard reads these,
        // and none of this setup pass triggers a redraw (no value-changed callback fires).
        for (int i = 0; i < gen.parameters.Count; i++)
            card.values[gen.parameters[i].key] = gen.parameters[i].defaultValue;

        VisualElement el = new VisualElement();
        el.AddToClassList("palette-card");

        Label title = new Label(gen.name);
        title.AddToClassList("palette-card-title");
        el.Add(title);

        VisualElement stripWrap = new VisualElement();
        stripWrap.AddToClassList("palette-strip-wrap");

        card.stripImage = new Image();
        card.stripImage.AddToClassList("palette-strip");
        card.stripImage.scaleMode = ScaleMode.StretchToFill;
        card.stripImage.style.height = 140f;
        card.stripImage.tooltip = "Click a color to paint with it";
        // The click handler captures this card, so it samples whichever strip was rendered last.
        card.stripImage.RegisterCallback<ClickEvent>(evt => OnStripClick(card, evt));
        stripWrap.Add(card.stripImage);

        Button redrawBtn = new Button();
        redrawBtn.AddToClassList("palette-redraw-btn");
        redrawBtn.tooltip = "Redraw this strip at the current size";
        VisualElement redrawGlyph = new VisualElement();
        redrawGlyph.AddToClassList("btn-glyph");
        redrawGlyph.pickingMode = PickingMode.Ignore;
        Texture2D redrawTex = Resources.Load<Texture2D>("Icons/redraw");
        if (redrawTex != null) redrawGlyph.style.backgroundImage = new StyleBackground(redrawTex);
        redrawBtn.Add(redrawGlyph);
        // Renders immediately even when the card is not dirty, picking up the strip's current
        // laid-out width.
        redrawBtn.clicked += () => RenderCard(card);
        stripWrap.Add(redrawBtn);

        el.Add(stripWrap);

        Label blurb = new Label(gen.blurb);
        blurb.AddToClassList("palette-blurb");
        el.Add(blurb);

        for (int i = 0; i < gen.parameters.Count; i++)
            el.Add(BuildParamRow(card, gen.parameters[i]));

        VisualElement footer = new VisualElement();
        footer.AddToClassList("palette-card-foot");

        Button copyBtn = ActionButton("Copy hex list", "Copy every color as a comma-separated hex list");
        copyBtn.clicked += () =>
        {
            List<string> hexes = new List<string>();
            for (int i = 0; i < card.palette.Count; i++)
                hexes.Add(PaletteColorMath.ToHex(card.palette[i]));
            // Colors are joined with ", " in palette order, for example two colors give "hexA,
            // hexB".
            GUIUtility.systemCopyBuffer = string.Join(", ", hexes);
            FlashButton(copyBtn, "Copied");
        };
        footer.Add(copyBtn);

        Button swatchBtn = ActionButton("To Swatches", "Load this palette into the color favorites strip (replaces the auto swatches)");
        swatchBtn.clicked += () => SendToSwatches(card, swatchBtn);
        footer.Add(swatchBtn);

        Button gplBtn = ActionButton("Save .gpl", "Save as a GIMP palette file (GIMP, Krita, Inkscape, Aseprite)");
        gplBtn.clicked += () => SaveGpl(card, gplBtn);
        footer.Add(gplBtn);

        el.Add(footer);
        cards.Add(card);
        return el;
    }

    private VisualElement BuildParamRow(Card card, PaletteParam prm)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("palette-param-row");

        Label label = new Label(prm.label);
        label.AddToClassList("palette-param-label");
        row.Add(label);

        // The slider starts at the unsnapped default, matching the values entry BuildCard stored.
        Slider slider = new Slider(prm.min, prm.max) { value = prm.defaultValue };
        slider.AddToClassList("palette-param-slider");

        Label value = new Label(FormatValue(prm, prm.defaultValue));
        value.AddToClassList("palette-param-value");

        slider.RegisterValueChangedCallback(evt =>
        {
            // The snapped value is stored and shown, while the slider keeps its raw position. The
            // card renders at once while the window is open and otherwise stays dirty until the
            // next open.
            float v = SnapToStep(prm, evt.newValue);
            card.values[prm.key] = v;
            value.text = FormatValue(prm, v);
            card.dirty = true;
            if (windowOpen) RenderCard(card);
        });

        row.Add(slider);
        row.Add(value);
        return row;
    }

    /// <summary>
    /// Rounds to the nearest step counted from min, then clamps. For example, with min 0 and step
    /// 0.25, the value 0.6 gives round(2.4) = 2, which is 0.5. A step of zero or less leaves the
    /// value unsnapped but still clamped.
    /// </summary>
    private static float SnapToStep(PaletteParam prm, float v)
    {
        if (prm.step > 0f) v = prm.min + Mathf.Round((v - prm.min) / prm.step) * prm.step;
        return Mathf.Clamp(v, prm.min, prm.max);
    }

    /// <summary>
    /// Decimal places follow the step: a step of 1 or more shows an integer and 0.1 or more one
    /// decimal. Smaller steps show two decimals, so 0.5 with step 0.05 shows "0.50".
    /// </summary>
    private static string FormatValue(PaletteParam prm, float v)
    {
        if (prm.step >= 1f) return Mathf.RoundToInt(v).ToString();
        if (prm.step >= 0.1f) return v.ToString("0.0");
        return v.ToString("0.00");
    }

    // --- Rendering ---

    public void MarkAllDirty()
    {
        for (int i = 0; i < cards.Count; i++) cards[i].dirty = true;
        if (windowOpen) RenderDirty();
    }

    private void RenderDirty()
    {
        for (int i = 0; i < cards.Count; i++)
            if (cards[i].dirty) RenderCard(cards[i]);
    }

    /// <summary>
    /// The RNG seed is seed * 1000 + nameHash, so seed 7 with hash 42 gives 7042 and the same seed
    /// and values reproduce a palette. The strip renderer gets the separate number seed + nameHash.
    /// </summary>
    private void RenderCard(Card card)
    {
        card.dirty = false;

        int nameHash = PaletteRng.HashId(card.gen.id);
        PaletteRng rng = new PaletteRng(seed * 1000 + nameHash);
        card.palette = card.gen.generate(card.values, rng);
        // A null result becomes an empty list, so the palette Count checks in the action handlers
        // stay valid.
        if (card.palette == null) card.palette = new List<Color>();

        float w = card.stripImage.contentRect.width;
        // A NaN or tiny width (before layout) uses 320. Otherwise the width is rounded and
        // clamped, so 100 becomes 160 and 2000 becomes 1600.
        int width = (float.IsNaN(w) || w < 32f) ? 320 : Mathf.Clamp(Mathf.RoundToInt(w), 160, 1600);

        card.strip = PaletteStripRenderer.Render(card.palette, layout, seed + nameHash, spread, width);
        card.stripTex = card.strip.ToTexture(card.stripTex);
        card.stripImage.image = card.stripTex;
    }

    // --- Actions ---

    private void OnStripClick(Card card, ClickEvent evt)
    {
        // Click coordinates are scaled proportionally into raster pixels; x 50 on a 200-wide rect
        // with a 320-pixel strip gives floor(80) = 80.
        if (card.strip == null || card.palette.Count == 0 || paintEngine == null) return;

        Rect r = card.stripImage.contentRect;
        if (r.width <= 1f || r.height <= 1f) return;

        Vector2 lp = evt.localPosition;
        int px = Mathf.Clamp(Mathf.FloorToInt(lp.x / r.width * card.strip.width), 0, card.strip.width - 1);
        int py = Mathf.Clamp(Mathf.FloorToInt(lp.y / r.height * card.strip.height), 0, card.strip.height - 1);

        // Pixels are stored row-major, width pixels per row.
        Color c = card.strip.pixels[py * card.strip.width + px];

        // Snap the sampled pixel to the nearest palette color; when no palette color is close
        // (e.g. border or gap pixels), fall back to the swatch region under the click.
        int nearest = -1;
        float nearestD = float.MaxValue;
        for (int i = 0; i < card.palette.Count; i++)
        {
            float d = PaletteColorMath.OklabDistance(c, card.palette[i]);
            if (d < nearestD) { nearestD = d; nearest = i; }
        }
        // 0.1 is the Oklab distance threshold; a sample farther than that from every palette color
        // is resolved by the strip's own region lookup instead.
        if (nearestD > 0.1f)
            nearest = card.strip.IndexAt(px, py);

        // Rejects both the -1 start value and any index outside the palette.
        if (nearest < 0 || nearest >= card.palette.Count) return;

        paintEngine.SetBrushColorFromTool(card.palette[nearest]);
        evt.StopPropagation();
    }

    private void SendToSwatches(Card card, Button source)
    {
        if (favorites == null || card.palette.Count == 0) return;
        // The card's colors replace the auto swatches, so a five-color palette leaves five auto
        // entries.
        favorites.ClearAuto();
        for (int i = 0; i < card.palette.Count; i++) favorites.AddAuto(card.palette[i]);
        FlashButton(source, "Sent");
    }

    private void SaveGpl(Card card, Button source)
    {
        if (card.palette.Count == 0) return;

        string startDir = ImageDialogFolder.Start();
        // A null start folder becomes an empty string before the dialog opens.
        if (startDir == null) startDir = "";
        ItemWithStream f = NativeDialogs.SaveFilePanel(
            "Save Palette (.gpl)", startDir,
            PaletteGplWriter.DefaultFileName(card.gen.name), "gpl");
        // A cancelled dialog, giving null or an empty name, ends without writing.
        if (f == null || string.IsNullOrEmpty(f.Name)) return;

        // The gpl extension is ensured before writing; a failed write logs
        // PaletteGplWriter.LastError instead of flashing.
        if (PaletteGplWriter.Write(SaveFileExtension.Ensure(f.Name, "gpl"), card.gen.name, card.palette))
            FlashButton(source, "Saved");
        else
            Debug.LogWarning("[PaletteLab] Could not save palette: " + PaletteGplWriter.LastError);
    }

    private void FlashButton(Button b, string flashText)
    {
        string original = b.text;
        b.text = flashText;
        // The element's scheduler restores the text captured at call time after 700 ms.
        b.schedule.Execute(() => b.text = original).ExecuteLater(700);
    }
}
