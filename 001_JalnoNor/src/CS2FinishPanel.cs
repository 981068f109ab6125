/*
 * Builds the panel where a weapon finish is set up and exported as a finish text file, plus a
 * pattern PNG when the style needs one. Initialize finds the named elements in the UI document,
 * adds the style dropdown and starts on style 7. Every field callback writes into the shared
 * definition or the per-slot arrays and then calls Rebuild. Rebuild throws away the body and
 * recreates every row from that state. For packed styles, three slots feed layers into the red,
 * green and blue channels, and each slot's colour is read from its painted pixels unless one is
 * typed in. Export asks for a path, builds the texture (packed or composited), passes it to
 * CS2FinishExporter.Write and destroys the temporary textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Paints a ready-to-use replacement ("finish") for a Counter-Strike weapon - a
/// finish .txt plus the pattern PNG it points at.
///
/// It reuses JalnoNor's existing texture pipeline rather than growing a second
/// one: LayeredTextureExporter.GetSubmeshComposite() composites the current layers
/// into a single flat map, and CS2ChannelPacker splits image layers across the red,
/// green and blue channels where a finish needs several at once.
/// </summary>
public class CS2FinishPanel : MonoBehaviour
{
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public ModelImporter modelImporter;
    public CS2WeaponCatalog weaponCatalog;
    public StatusBarController statusBar;
    public ImportErrorDialogController alertDialog;

    /// <summary>
    /// Shared finish state that every row callback edits and that export passes whole to the
    /// writer; a style change runs ApplyStyleDefaults on this same instance rather than replacing
    /// it.
    /// </summary>
    public CS2FinishDefinition definition = new CS2FinishDefinition();

    VisualElement root;
    VisualElement styleSlot;
    DarkDropdown styleDrop;
    Label styleNote;
    ScrollView body;
    Button exportBtn;
    Label footer;
    public bool isOpen;

    // Which layer index each pack slot draws from. -1 means unassigned.
    readonly int[] slotLayer = { -1, -1, -1 };
    /// <summary>
    /// The colour shown for each slot, re-read from the slot's painted layer on every rebuild
    /// unless its slotColorEdited flag is set; BuildTexture copies these into
    /// definition.colors[1..3] at export.
    /// </summary>
    readonly Color32[] slotColor = new Color32[3];
    /// <summary>
    /// Set when a hex value is typed for a slot; cleared when that slot's layer or the style
    /// changes, so the colour is sampled from the layer again.
    /// </summary>
    readonly bool[] slotColorEdited = new bool[3];

    public void Initialize(UIDocument doc)
    {
        // With no document or root, every element field stays null, the export button is never
        // wired, and Rebuild returns at once.
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }
        root = doc.rootVisualElement;
        styleSlot = root.Q("cs2-finish-style-slot");
        styleNote = root.Q<Label>("cs2-finish-style-note");
        body = root.Q<ScrollView>("cs2-finish-body");
        exportBtn = root.Q<Button>("cs2-finish-export-btn");
        footer = root.Q<Label>("cs2-finish-footer");

        if (styleNote != null)
        {
            styleNote.style.whiteSpace = WhiteSpace.Normal;
        }

        BuildStyleDropdown();
        if (exportBtn != null)
        {
            exportBtn.clicked += OnExportClicked;
        }

        // Starts the definition on style number 7 and fills the body for it.
        definition.ApplyStyleDefaults(7);
        Rebuild();
    }

    void BuildStyleDropdown()
    {
        if (styleSlot == null)
        {
            return;
        }
        styleDrop = new DarkDropdown();
        styleDrop.SetChoices(CS2FinishStyle.DisplayNames());

        var all = CS2FinishStyle.All();
        int selected = 0;
        // Dropdown positions follow CS2FinishStyle.All(), so this maps the style number back to a
        // position; with no match the first entry stays selected, and with duplicates the last
        // match wins.
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].styleNumber == definition.styleNumber)
            {
                selected = i;
            }
        }
        styleDrop.SetIndex(selected);
        // A style change resets the style defaults and clears typed slot colours, but it keeps
        // slotLayer, so channel assignments survive switching between styles.
        styleDrop.onIndexChanged += idx =>
        {
            var list = CS2FinishStyle.All();
            // The list is fetched again here and out-of-range indices are ignored, so a bad index
            // leaves the definition unchanged.
            if (idx < 0 || idx >= list.Count)
            {
                return;
            }
            definition.ApplyStyleDefaults(list[idx].styleNumber);
            ResetSlotEdits();
            Rebuild();
        };
        styleSlot.Add(styleDrop);
    }

    void ResetSlotEdits()
    {
        // Only the flags are cleared; the next BuildSlotDetail overwrites slotColor with the
        // colours sampled from the layers.
        for (int i = 0; i < 3; i++)
        {
            slotColorEdited[i] = false;
        }
    }

    public void OnWindowOpened()
    {
        isOpen = true;
        // Rebuilds on open so the layer list and coverage reflect any painting done while the
        // panel was hidden.
        Rebuild();
    }

    public void OnWindowClosed()
    {
        isOpen = false;
        if (styleDrop != null)
        {
            // Closing the window also closes the style dropdown's popup.
            styleDrop.ClosePopup();
        }
    }

    // ------------------------------------------------------------------
    // UI
    // ------------------------------------------------------------------

    void Rebuild()
    {
        // Every edit lands here, so each field is a fresh object after every change and always
        // shows the stored value; a rejected entry therefore reverts to the previous value.
        if (body == null)
        {
            return;
        }
        if (styleDrop != null)
        {
            styleDrop.ClosePopup();
        }
        // The body is cleared before the style lookup, so an unknown style number leaves an empty
        // body rather than stale rows.
        body.Clear();

        var descriptor = CS2FinishStyle.ByNumber(definition.styleNumber);
        if (descriptor == null)
        {
            return;
        }

        if (styleNote != null)
        {
            styleNote.text = descriptor.note;
        }

        // Runs before the slot rows are built so their dropdowns already show the auto-chosen
        // layers.
        AutoFillSlots(descriptor);

        if (descriptor.pattern == CS2FinishStyle.PatternKind.Packed)
        {
            BuildSlotRows(descriptor);
        }
        BuildColorRows(descriptor);
        BuildPatternRows(descriptor);
        BuildWearRows();

        if (descriptor.application == CS2FinishStyle.Application.Triplanar)
        {
            body.Add(Note(
                "This style is sprayed onto the weapon from six directions rather " +
                "than laid on its UVs, so the 3D view here will not match the game " +
                "exactly. The layers and colours are still right."));
        }

        RefreshExportButton(descriptor);
        RefreshFooter(descriptor);
    }

    // When switching into a packed style, point the channels at the first visible layers
    // rather than leaving the panel empty - but only when it has nothing assigned yet, so
    // switching styles one after another keeps what the artist has set up.
    void AutoFillSlots(CS2FinishStyle.Descriptor d)
    {
        if (d.pattern != CS2FinishStyle.PatternKind.Packed)
        {
            return;
        }
        if (layerManager == null || !layerManager.HasLayers())
        {
            return;
        }
        // Only fills when all three slots are unassigned; one assigned slot blocks the whole
        // auto-fill.
        if (slotLayer[0] >= 0 || slotLayer[1] >= 0 || slotLayer[2] >= 0)
        {
            return;
        }

        var visible = new List<int>();
        int count = layerManager.GetLayerCount();
        for (int i = 0; i < count; i++)
        {
            if (layerManager.IsLayerVisible(i))
            {
                visible.Add(i);
            }
        }

        // Bottom layer in the red channel and so on upward, the order Counter-Strike
        // paints them in. The artist stacks visually, so the visual order is right.
        for (int i = 0; i < 3 && i < visible.Count; i++)
        {
            slotLayer[i] = visible[i];
        }
    }

    void BuildSlotRows(CS2FinishStyle.Descriptor d)
    {
        body.Add(Heading("Layers"));
        body.Add(Note(
            "The bottom layer goes in the red channel, the next in green, the next " +
            "in blue - the order Counter-Strike paints them. The colours below " +
            "start from what you actually painted."));

        var choices = LayerChoices();
        string[] slotNames = { "Bottom layer (red)", "Middle layer (green)", "Top layer (blue)" };

        for (int slot = 0; slot < 3; slot++)
        {
            // A C# for loop shares one variable across iterations, so each lambda needs its own
            // copy; without it, every dropdown would write to slot 3 and go out of range.
            int captured = slot;
            var row = new VisualElement();
            row.AddToClassList("cs2-finish-row");

            var rowLabel = new Label(slotNames[slot]);
            rowLabel.AddToClassList("cs2-finish-row-label");
            row.Add(rowLabel);

            var drop = new DarkDropdown();
            drop.AddToClassList("cs2-finish-row-drop");
            drop.SetChoices(choices);
            drop.SetIndex(LayerIndexToChoice(slotLayer[captured]));
            drop.onIndexChanged += choiceIndex =>
            {
                // A newly picked layer drops any typed colour, so the slot's colour is sampled
                // from the new layer.
                slotLayer[captured] = ChoiceToLayerIndex(choiceIndex);
                slotColorEdited[captured] = false;
                Rebuild();
            };
            row.Add(drop);
            body.Add(row);

            body.Add(BuildSlotDetail(captured));
        }
    }

    VisualElement BuildSlotDetail(int slot)
    {
        var row = new VisualElement();
        row.AddToClassList("cs2-finish-row");
        row.AddToClassList("cs2-finish-row-indent");

        // Prefer what was actually painted on that layer; the field lets it be overridden.
        Texture2D tex = ReadSlotLayer(slot);
        Color32 color = slotColorEdited[slot]
            ? slotColor[slot]
            : CS2ChannelPacker.DominantColor(tex, new Color32(128, 128, 128, 255));
        // Stored so that export uses exactly the colour shown here.
        slotColor[slot] = color;
        float coverage = CS2ChannelPacker.Coverage(tex);
        if (tex != null)
        {
            // The panel destroys the read texture as soon as the colour and coverage have been
            // taken from it.
            Destroy(tex);
        }

        var swatch = new VisualElement();
        swatch.AddToClassList("cs2-finish-swatch");
        swatch.style.backgroundColor = new StyleColor(new Color(color.r / 255f, color.g / 255f, color.b / 255f, 1f));
        row.Add(swatch);

        var hex = new TextField();
        hex.AddToClassList("cs2-finish-hex");
        hex.isDelayed = true;
        hex.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(
            new Color(color.r / 255f, color.g / 255f, color.b / 255f)));
        ToolbarNumberField.Apply(hex);
        int captured = slot;
        hex.RegisterValueChangedCallback(evt =>
        {
            // The parsed Color is stored into a Color32 slot; marking the slot as edited makes the
            // next rebuild keep this value instead of sampling the layer.
            if (ColorUtility.TryParseHtmlString(evt.newValue, out Color c))
            {
                slotColor[captured] = c;
                slotColorEdited[captured] = true;
                Rebuild();
            }
            else
            {
                SetFooter($"\"{evt.newValue}\" is not a colour JalnoNor can read. Try a hex value like #B34A2F.");
                Rebuild();
            }
        });
        row.Add(hex);

        // Example: a coverage of 0.374 shows "37% covered"; an assigned layer at or below 0.0005
        // shows "nothing painted on this layer" instead of "0% covered".
        string note = slotLayer[slot] < 0
            ? "no layer"
            : $"{Mathf.RoundToInt(coverage * 100f)}% covered";
        if (slotLayer[slot] >= 0 && coverage <= 0.0005f)
        {
            note = "nothing painted on this layer";
        }
        var coverageLabel = new Label(note);
        coverageLabel.AddToClassList("cs2-finish-row-note");
        row.Add(coverageLabel);

        return row;
    }

    void BuildColorRows(CS2FinishStyle.Descriptor d)
    {
        // Styles without colours get no Colours heading at all.
        if (d.colorCount <= 0)
        {
            return;
        }
        var labels = CS2FinishStyle.ColorLabels(d);
        bool fromSlots = d.pattern == CS2FinishStyle.PatternKind.Packed;

        body.Add(Heading("Colours"));
        for (int i = 0; i < d.colorCount && i < definition.colors.Length; i++)
        {
            // Packed styles show only colour 0 here; colours 1 to 3 are taken from slotColor when
            // the texture is built.
            if (fromSlots && i > 0)
            {
                continue; // these colours come from the slots in the Layers block above
            }
            // The loop is bounded by both colorCount and the array length; a missing label falls
            // back to "Color i".
            body.Add(BuildColorRow(i, i < labels.Length ? labels[i] : $"Color {i}"));
        }
        if (fromSlots)
        {
            body.Add(Note("The other three colours come from the layers above and are written into the finish file for you."));
        }
    }

    VisualElement BuildColorRow(int index, string label)
    {
        var row = new VisualElement();
        row.AddToClassList("cs2-finish-row");

        var rowLabel = new Label(label);
        rowLabel.AddToClassList("cs2-finish-row-label");
        row.Add(rowLabel);

        Color32 c = definition.colors[index];
        var swatch = new VisualElement();
        swatch.AddToClassList("cs2-finish-swatch");
        swatch.style.backgroundColor = new StyleColor(new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f));
        row.Add(swatch);

        var hex = new TextField();
        hex.AddToClassList("cs2-finish-hex");
        hex.isDelayed = true;
        hex.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(
            new Color(c.r / 255f, c.g / 255f, c.b / 255f)));
        ToolbarNumberField.Apply(hex);
        int captured = index;
        hex.RegisterValueChangedCallback(evt =>
        {
            if (ColorUtility.TryParseHtmlString(evt.newValue, out Color parsed))
            {
                // The parsed Color is stored into the definition's Color32 array.
                definition.colors[captured] = parsed;
                Rebuild();
            }
            else
            {
                SetFooter($"\"{evt.newValue}\" is not a colour JalnoNor can read. Try a hex value like #B34A2F.");
                Rebuild();
            }
        });
        row.Add(hex);

        return row;
    }

    void BuildPatternRows(CS2FinishStyle.Descriptor d)
    {
        // Scale and shine only apply to styles that export a pattern texture.
        if (!d.NeedsTexture())
        {
            return;
        }
        body.Add(Heading("Pattern"));
        body.Add(NumberRow("Scale", definition.patternScale, v => definition.patternScale = v));
        // Shine is stored as a whole number, so typing 7.6 stores 8.
        body.Add(NumberRow("Shine (phong exponent)", definition.phongExponent, v => definition.phongExponent = Mathf.RoundToInt(v)));
    }

    void BuildWearRows()
    {
        body.Add(Heading("Wear"));
        // Both ends are clamped to 0..1, so typing 1.3 stores 1 and typing -0.2 stores 0.
        body.Add(NumberRow("From", definition.wearMin, v => definition.wearMin = Mathf.Clamp01(v)));
        body.Add(NumberRow("To", definition.wearMax, v => definition.wearMax = Mathf.Clamp01(v)));
        body.Add(Note(
            $"That range covers {definition.WearBandSummary()}. A value is picked from it each time the finish is applied."));
    }

    Label Heading(string text)
    {
        var l = new Label(text);
        l.AddToClassList("cs2-finish-heading");
        return l;
    }

    Label Note(string text)
    {
        var l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    VisualElement NumberRow(string label, float value, Action<float> apply)
    {
        var row = new VisualElement();
        row.AddToClassList("cs2-finish-row");

        var rowLabel = new Label(label);
        rowLabel.AddToClassList("cs2-finish-row-label");
        row.Add(rowLabel);

        var field = new TextField();
        field.AddToClassList("cs2-finish-num");
        // A delayed field fires only on Enter or on losing focus, which keeps the full rebuild
        // from running on every keystroke.
        field.isDelayed = true;
        // The same number formatter the finish file uses, so the field shows the value as it will
        // be written.
        field.SetValueWithoutNotify(KeyValuesWriter.Num(value));
        ToolbarNumberField.Apply(field);
        field.RegisterValueChangedCallback(evt =>
        {
            // Invariant culture means "0.5" parses on any system locale, while "0,5" fails because
            // NumberStyles.Float does not allow group separators.
            if (float.TryParse(evt.newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                apply(v);
                Rebuild();
            }
            else
            {
                SetFooter($"\"{evt.newValue}\" is not a number JalnoNor can read.");
                Rebuild();
            }
        });
        row.Add(field);

        return row;
    }

    List<string> LayerChoices()
    {
        // Choice 0 is reserved for "(none)", so layer i appears at choice i + 1; unnamed layers
        // show as "Layer i+1".
        var list = new List<string> { "(none)" };
        if (layerManager == null)
        {
            return list;
        }
        int count = layerManager.GetLayerCount();
        for (int i = 0; i < count; i++)
        {
            string name = layerManager.GetLayerName(i);
            list.Add(string.IsNullOrEmpty(name) ? $"Layer {i + 1}" : name);
        }
        return list;
    }

    int LayerIndexToChoice(int layerIndex)
    {
        // Example: layer 2 becomes choice 3, and -1 (unassigned) becomes choice 0.
        return layerIndex >= 0 ? layerIndex + 1 : 0;
    }

    int ChoiceToLayerIndex(int choiceIndex)
    {
        // Example: choice 3 becomes layer 2, and choice 0 becomes -1.
        return choiceIndex > 0 ? choiceIndex - 1 : -1;
    }

    Texture2D ReadSlotLayer(int slot)
    {
        // Returns null when there is no layer manager or the slot is unassigned; callers treat
        // null as an empty channel or as the grey fallback.
        if (layerManager == null)
        {
            return null;
        }
        int layer = slotLayer[slot];
        if (layer < 0)
        {
            return null;
        }
        int size = CanvasSize();
        return layerManager.ReadLayerTexture(layer, 0, size, size);
    }

    int CanvasSize()
    {
        // The paint canvas is fixed at 2048.
        return 2048;
    }

    void RefreshExportButton(CS2FinishStyle.Descriptor d)
    {
        if (exportBtn == null)
        {
            return;
        }
        // Styles without a texture still export, and the button is enabled in both branches.
        if (!d.NeedsTexture())
        {
            exportBtn.text = "Export finish file";
            exportBtn.tooltip = "This style uses no texture, so only the .txt is written.";
            exportBtn.SetEnabled(true);
            return;
        }
        exportBtn.text = "Export finish";
        exportBtn.tooltip = "Writes the pattern PNG and the .txt beside it, both under the same name so Counter-Strike can find one from the other.";
        exportBtn.SetEnabled(true);
    }

    void OnExportClicked()
    {
        var descriptor = CS2FinishStyle.ByNumber(definition.styleNumber);
        if (descriptor == null)
        {
            return;
        }

        // Derived from the loaded model and the weapon catalogue, and used as the default name in
        // the save dialog.
        string suggested = CS2FinishExporter.SuggestedStem(modelImporter, weaponCatalog);

        ItemWithStream saved;
        try
        {
            saved = NativeDialogs.SaveFilePanel("Export CS2 finish", FolderRouter.Start(FolderPurpose.ExportTexture), suggested, "txt");
        }
        catch (Exception ex)
        {
            SetFooter("JalnoNor could not open a save dialog.\n\nDetails: " + ex.Message);
            return;
        }

        // A null or empty result is treated as the user cancelling the dialog.
        if (saved == null || !saved.HasData)
        {
            SetFooter("Export cancelled. Nothing was written.");
            return;
        }

        // Write receives the directory and the stem separately, so the .txt and the PNG share the
        // name chosen here.
        string path = SaveFileExtension.Ensure(saved.Name, "txt");
        string dir = Path.GetDirectoryName(path);
        string stem = Path.GetFileNameWithoutExtension(path);

        Texture2D pattern = null;
        // The texture is built before anything is written, so a build failure leaves no partial
        // files on disk.
        if (descriptor.NeedsTexture())
        {
            pattern = BuildTexture(descriptor);
            if (pattern == null)
            {
                SetFooter("JalnoNor could not build the finish texture. Nothing was written.");
                return;
            }
        }

        var result = CS2FinishExporter.Write(definition, pattern, dir, stem);

        // The pattern is destroyed whatever the result, since the writer has finished with it.
        if (pattern != null)
        {
            Destroy(pattern);
        }

        // The footer always gets the message; the status bar gets it only on success, and the
        // dialog only on failure.
        SetFooter(result.message);
        if (statusBar != null && result.ok)
        {
            statusBar.SetStatus(result.message);
        }
        if (!result.ok && alertDialog != null)
        {
            alertDialog.ShowMessage("Could not export the finish", result.message);
        }
    }

    Texture2D BuildTexture(CS2FinishStyle.Descriptor d)
    {
        int size = CanvasSize();

        if (d.pattern == CS2FinishStyle.PatternKind.Packed)
        {
            var layers = new List<Texture2D>();
            var opacities = new List<float>();
            for (int s = 0; s < 3; s++)
            {
                layers.Add(ReadSlotLayer(s));
                // Unassigned slots get a null texture and full opacity, keeping all three lists in
                // channel order.
                opacities.Add(slotLayer[s] >= 0 ? layerManager.GetLayerOpacity(slotLayer[s]) : 1f);
                // Slot colour wins over whatever the layer was painted with.
                if (s + 1 < definition.colors.Length)
                {
                    // Export writes the displayed slot colours into definition colours 1 to 3, so
                    // slot 0 becomes colours[1]; the definition stays changed after export.
                    definition.colors[s + 1] = slotColor[s];
                }
            }
            Texture2D packed = CS2ChannelPacker.Pack(layers, opacities, size, size);
            // The per-slot reads are owned here and destroyed once packing is done.
            foreach (var l in layers)
            {
                if (l != null) Destroy(l);
            }
            return packed;
        }

        if (layeredExporter == null)
        {
            return null;
        }
        // Non-packed styles export the composite of submesh 0 instead.
        return layeredExporter.GetSubmeshComposite(0, false);
    }

    void RefreshFooter(CS2FinishStyle.Descriptor d)
    {
        // A known weapon is named in the footer; otherwise the text explains why the file name is
        // not pre-filled.
        var model = CS2WeaponIdentity.Current(modelImporter, weaponCatalog);
        if (model != null)
        {
            SetFooter($"Painting {model.displayName}. Style {d.styleNumber}, {d.displayName}.");
        }
        else
        {
            SetFooter($"Style {d.styleNumber}, {d.displayName}. This model is not one of the downloaded CS2 weapons, so the file name will not be filled in for you.");
        }
    }

    void SetFooter(string text)
    {
        if (footer == null)
        {
            return;
        }
        // Null becomes an empty string, and wrapping is switched on each time so long messages fit
        // the panel.
        footer.text = text ?? "";
        footer.style.whiteSpace = WhiteSpace.Normal;
    }
}
