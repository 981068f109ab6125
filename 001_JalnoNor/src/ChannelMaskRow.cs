/*
 * Builds and drives a row of per-channel controls in a UI Toolkit document. Each paint channel
 * gets a toggle that turns writing on or off in the mask, and a chip that shows the channel's
 * stroke value and picks which channel the shared slider edits. Initialize looks up the named
 * elements, builds the chips once, and subscribes Refresh to change events from the mask, the
 * plain-stroke values, the PBR mode and the paint engine's brush color; OnDestroy removes those
 * subscriptions. Refresh restyles each column by index, then RefreshSlider sets the slider's range
 * and value for the selected channel without firing its callback, while slider moves go back
 * through OnSlider into the plain-stroke values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

public class ChannelMaskRow : MonoBehaviour
{
    public ChannelWriteMask mask;
    public PlainStrokeChannels plainStroke;
    public PaintEngine paintEngine;
    public PbrPaintMode pbrMode;

    private VisualElement root;
    private VisualElement row;
    private VisualElement chipsHost;
    private VisualElement sliderRow;
    private Slider slider;
    private Label sliderLabel;
    private Label sliderValue;
    /// <summary>
    /// These five lists run in parallel, indexed like ChannelWriteMask.AllChannels. BuildChips
    /// fills them in that order and Refresh reads them by index, so they must keep the same length
    /// and order. valueLabels holds null for Color, and swatches holds null for every other
    /// channel.
    /// </summary>
    private readonly List<VisualElement> cols = new List<VisualElement>();
    private readonly List<VisualElement> chips = new List<VisualElement>();
    private readonly List<VisualElement> toggles = new List<VisualElement>();
    private readonly List<Label> valueLabels = new List<Label>();
    private readonly List<VisualElement> swatches = new List<VisualElement>();
    /// <summary>
    /// Set while RefreshSlider writes the slider's range and value, so OnSlider ignores any change
    /// raised during that update instead of writing the value back and refreshing again.
    /// </summary>
    private bool applyingSlider;

    /// <summary>
    /// The channel the slider points at; Initialize replaces this default with FirstScalarLit.
    /// </summary>
    public PaintChannel selected = PaintChannel.Rough;

    public void Initialize(UIDocument doc)
    {
        // With no document nothing is looked up or subscribed, and chips stays empty, so a later
        // Refresh returns at once.
        if (doc == null || doc.rootVisualElement == null) return;
        root = doc.rootVisualElement;
        row = root.Q<VisualElement>("channel-mask-row");
        chipsHost = root.Q<VisualElement>("channel-mask-chips");
        sliderRow = root.Q<VisualElement>("channel-mask-slider-row");
        slider = root.Q<Slider>("channel-mask-slider");
        sliderLabel = root.Q<Label>("channel-mask-slider-label");
        sliderValue = root.Q<Label>("channel-mask-slider-value");
        // Without the chip host there is nothing to build into, so the row stays unbuilt and no
        // handlers are registered.
        if (chipsHost == null) return;

        // With no mask the whole row is hidden and no events are subscribed.
        if (mask == null)
        {
            if (row != null) row.style.display = DisplayStyle.None;
            return;
        }
        if (row != null) row.style.display = DisplayStyle.Flex;

        BuildChips();
        if (slider != null) slider.RegisterValueChangedCallback(evt => OnSlider(evt.newValue));
        // Open on Rough if it is lit, else the first lit scalar, else Rough.
        selected = FirstScalarLit();
        if (mask != null) mask.OnChanged += Refresh;
        if (plainStroke != null) plainStroke.OnChanged += Refresh;
        // A PBR flip changes which chips are muted, so it has to repaint the row.
        if (pbrMode != null) pbrMode.OnChanged += Refresh;
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged += OnBrushColor;
            paintEngine.OnBrushColorSet += OnBrushColor;
        }
        Refresh();
    }

    /// <summary>
    /// Removes the same handlers Initialize added to the mask, stroke values, PBR mode and paint
    /// engine, so those objects stop calling into a destroyed row.
    /// </summary>
    private void OnDestroy()
    {
        if (mask != null) mask.OnChanged -= Refresh;
        if (plainStroke != null) plainStroke.OnChanged -= Refresh;
        if (pbrMode != null) pbrMode.OnChanged -= Refresh;
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged -= OnBrushColor;
            paintEngine.OnBrushColorSet -= OnBrushColor;
        }
    }

    /// <summary>
    /// Both the brush-color-changed and brush-color-set events land here. The color argument goes
    /// unused because Refresh reads paintEngine.brushColor itself.
    /// </summary>
    private void OnBrushColor(Color c) { Refresh(); }

    // ----- the scalar the slider edits ---------------------------------------------------
    // Rough first when it is lit; otherwise the first lit scalar channel in declaration order.
    public PaintChannel FirstScalarLit()
    {
        // Example: if Rough is off and the mask writes Metallic and Height, this returns whichever
        // of those has a scalar and comes first in AllChannels. With no mask, the first channel
        // with a scalar is returned.
        if (mask != null && mask.IsWriting(PaintChannel.Rough)) return PaintChannel.Rough;
        var all = ChannelWriteMask.AllChannels;
        for (int i = 0; i < all.Length; i++)
        {
            // Channels without a scalar value are skipped, so the slider never opens on one of
            // them from here.
            if (!PlainStrokeChannels.HasScalar(all[i])) continue;
            if (mask == null || mask.IsWriting(all[i])) return all[i];
        }
        // Nothing lit - open on Rough anyway so the slider is never blank.
        return PaintChannel.Rough;
    }

    // ----- chips --------------------------------------------------------------------------

    private void BuildChips()
    {
        chipsHost.Clear();
        cols.Clear();
        chips.Clear();
        toggles.Clear();
        valueLabels.Clear();
        swatches.Clear();

        var all = ChannelWriteMask.AllChannels;
        for (int i = 0; i < all.Length; i++)
        {
            PaintChannel ch = all[i];
            // The pointer callbacks below capture this copy, so each one acts on its own channel.
            PaintChannel captured = ch;

            // A column holding the on/off toggle and, next to it, the chip that selects the
            // channel for the slider.
            var col = new VisualElement();
            // Names come from the lowercased enum name; for Rough they are
            // "channel-mask-col-rough", "channel-mask-tog-rough" and "channel-mask-rough".
            col.name = "channel-mask-col-" + ch.ToString().ToLowerInvariant();
            col.AddToClassList("chmask-col");

            var toggle = new VisualElement();
            toggle.name = "channel-mask-tog-" + ch.ToString().ToLowerInvariant();
            toggle.AddToClassList("chmask-tog");
            toggle.tooltip = ToggleTooltipFor(ch);
            toggle.RegisterCallback<PointerDownEvent>(evt => OnTogglePointerDown(evt, captured),
                TrickleDown.NoTrickleDown);
            col.Add(toggle);

            var chip = new VisualElement();
            chip.name = "channel-mask-" + ch.ToString().ToLowerInvariant();
            chip.AddToClassList("chmask-chip");
            chip.tooltip = TooltipFor(ch);

            var name = new Label(ChannelWriteMask.ShortNameOf(ch));
            name.AddToClassList("chmask-name");
            name.AddToClassList("chmask-name-" + ch.ToString().ToLowerInvariant());
            // The label ignores picking, so a click on its text lands on the chip and reaches
            // OnChipPointerDown.
            name.pickingMode = PickingMode.Ignore;
            chip.Add(name);

            if (ch == PaintChannel.Color)
            {
                // A swatch rather than text: the brush color has no number to read.
                var swatch = new VisualElement();
                swatch.AddToClassList("chmask-swatch");
                swatch.pickingMode = PickingMode.Ignore;
                chip.Add(swatch);
                swatches.Add(swatch);
                // The null keeps valueLabels aligned by index with the other lists.
                valueLabels.Add(null);
            }
            else
            {
                var value = new Label("");
                value.AddToClassList("chmask-value");
                value.pickingMode = PickingMode.Ignore;
                chip.Add(value);
                valueLabels.Add(value);
                // The null keeps swatches aligned by index with the other lists.
                swatches.Add(null);
            }

            chip.RegisterCallback<PointerDownEvent>(evt => OnChipPointerDown(evt, captured),
                TrickleDown.NoTrickleDown);

            col.Add(chip);
            chipsHost.Add(col);

            cols.Add(col);
            chips.Add(chip);
            toggles.Add(toggle);
        }
    }

    private void OnTogglePointerDown(PointerDownEvent evt, PaintChannel ch)
    {
        if (mask == null) return;
        // Only the primary button acts. Other buttons return before StopPropagation, so their
        // events keep travelling.
        if (evt.button != 0) return;
        // Keep the click from reaching anything beneath the toggle.
        evt.StopPropagation();
        // Ctrl or Command click calls Solo for this channel, and a plain click calls Toggle.
        // Refresh then runs here directly as well.
        if (evt.ctrlKey || evt.commandKey) mask.Solo(ch);
        else mask.Toggle(ch);
        Refresh();
    }

    private void OnChipPointerDown(PointerDownEvent evt, PaintChannel ch)
    {
        if (evt.button != 0) return;
        evt.StopPropagation();
        // Selecting only retargets the slider and leaves the mask unchanged, so a channel that is
        // off can still be selected and its value edited.
        selected = ch;
        Refresh();
    }

    private string ToggleTooltipFor(PaintChannel ch)
    {
        return "Turn " + ChannelWriteMask.ShortNameOf(ch) + " on or off for the next stroke. Ctrl+click for that channel alone.";
    }

    private string TooltipFor(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Color:
                return "COLOR. Lit: the stroke paints the brush color.\n\n" +
                       "Off (with any other channel lit): the stroke lays down material and no color - roughness for fingerprints or a wet patch, height for a dent - and whatever color is already there is left alone.\n\n" +
                       "Use the bar above to switch it; clicking here only points the slider at it.";
            case PaintChannel.Normal:
                return "BUMP. The slider runs from -1 to +1 with FLAT in the middle.\n\n" +
                       "At 0 the stroke flattens the bumps where it lands, so painting over a rough material covers its relief instead of recoloring it while the old bumps still catch the light.\n\n" +
                       "Above 0 the stroke RAISES a ridge in the shape of your brush; below 0 it sinks one. Away from 0 it adds to the bumps already there instead of wiping them - only 0 wipes.\n\n" +
                       "Off: the bumps underneath are left alone entirely.\n\n" +
                       "Use the bar above to switch it; clicking here points the slider at it.";
            case PaintChannel.Metallic:
                return "METAL. Lit: the stroke writes its metalness. Paint is not a metal, so the default is 0 - leave it lit when painting over a metal material or the new color comes out looking like chrome.\n\n" +
                       "Click here to point the slider at it; the bar above switches it on and off.";
            case PaintChannel.Rough:
                return "ROUGH. Lit: the stroke writes its gloss. 0 is a mirror, 1 is chalk, 0.5 is ordinary paint.\n\n" +
                       "Turn COLOR off and this on to paint gloss alone - fingerprints, a wet patch, a scuffed clearcoat.\n\n" +
                       "Click here to point the slider at it; the bar above switches it on and off.";
            case PaintChannel.AO:
                return "AO. Lit: the stroke writes its occlusion. 1 is unshadowed - fresh paint fills the cavities it covers.\n\n" +
                       "Off: the old material's crevice shadows stay printed under the new paint.\n\n" +
                       "Click here to point the slider at it; the bar above switches it on and off.";
            case PaintChannel.Opacity:
                return "OPACITY. The see-through level the stroke works TOWARD. 1 is solid paint; 0.1 is nearly clear glass.\n\n" +
                       "IT IS A GOAL, NOT A STRENGTH. The brush Opacity at the left edge decides how much of one dab lands - this decides where the surface ends up once you have worked the area. So 0.2 means \"keep going until this is mostly see-through\", reached in one pass at full brush opacity or crept up on over several light ones.\n\n" +
                       "Painting below 1 turns that mesh see-through automatically, and Undo takes that back along with the stroke.\n\n" +
                       "Off: the stroke paints solid whatever the number says.\n\n" +
                       "Click here to point the slider at it; the bar above switches it on and off.";
            // Covers Height and any channel not named above.
            default:
                return "HEIGHT. Lit: the stroke writes its depth. The number is signed around flat: +0.00 is flat, plus is raised, minus is sunk.\n\n" +
                       "Turn COLOR off and this on to dent a surface without repainting it.\n\n" +
                       "Click here to point the slider at it; the bar above switches it on and off.";
        }
    }

    public void Refresh()
    {
        if (chips.Count == 0) return;

        // With no PbrPaintMode wired, PBR counts as on and nothing is muted.
        bool pbrOn = pbrMode == null || pbrMode.on;

        var all = ChannelWriteMask.AllChannels;
        // The loop stops at the shorter of AllChannels and chips, so it touches only entries that
        // were built.
        for (int i = 0; i < all.Length && i < chips.Count; i++)
        {
            PaintChannel ch = all[i];
            // With no mask, every channel reads as writing.
            bool on = mask == null || mask.IsWriting(ch);
            bool muted = !pbrOn && ch != PaintChannel.Color && ch != PaintChannel.Opacity;

            // With PBR off, every channel but Color and Opacity is muted as a whole column.
            var colEl = i < cols.Count ? cols[i] : null;
            if (colEl != null)
            {
                if (muted) colEl.AddToClassList("chmask-col-muted");
                else colEl.RemoveFromClassList("chmask-col-muted");
            }

            var togEl = toggles[i];
            if (togEl != null)
            {
                if (on) togEl.AddToClassList("chmask-tog-on");
                else togEl.RemoveFromClassList("chmask-tog-on");
            }

            var el = chips[i];
            if (el != null)
            {
                // The classes run in opposite senses: the toggle gains chmask-tog-on when writing,
                // while the chip gains chmask-chip-off when not writing.
                if (on) el.RemoveFromClassList("chmask-chip-off");
                else el.AddToClassList("chmask-chip-off");
                if (ch == selected) el.AddToClassList("chmask-chip-sel");
                else el.RemoveFromClassList("chmask-chip-sel");
            }

            var swatch = swatches[i];
            if (swatch != null && paintEngine != null)
            {
                Color bc = paintEngine.brushColor;
                // Alpha is forced to 1, so the swatch shows the brush's hue even when the brush
                // color is partly transparent.
                swatch.style.backgroundColor = new Color(bc.r, bc.g, bc.b, 1f);
            }
            var val = valueLabels[i];
            if (val != null) val.text = ValueTextFor(ch);
        }

        RefreshSlider();
    }

    public void RefreshSlider()
    {
        if (sliderRow == null || slider == null) return;

        bool pbrOn = pbrMode == null || pbrMode.on;
        // The slider is enabled only when stroke values exist, the selected channel has a scalar,
        // and it is not muted. This is the same rule as Refresh: with PBR off, only Color and
        // Opacity stay usable.
        bool ok = plainStroke != null && PlainStrokeChannels.HasScalar(selected)
                  && (pbrOn || selected == PaintChannel.Color || selected == PaintChannel.Opacity);
        sliderRow.SetEnabled(ok);

        if (sliderLabel != null) sliderLabel.text = ChannelWriteMask.ShortNameOf(selected);
        // When disabled, the readout shows "-" and the slider keeps whatever range and value it
        // last had.
        if (sliderValue != null) sliderValue.text = ok ? ValueTextFor(selected) : "-";

        if (ok)
        {
            applyingSlider = true;
            // Range is set before value, so the new value is placed against the selected channel's
            // bounds rather than the previous channel's.
            slider.lowValue = PlainStrokeChannels.MinFor(selected);
            slider.highValue = PlainStrokeChannels.MaxFor(selected);
            slider.SetValueWithoutNotify(plainStroke.ValueFor(selected));
            applyingSlider = false;
        }
    }

    private void OnSlider(float v)
    {
        // Drops events raised by RefreshSlider's own update, and events with no stroke values to
        // write to.
        if (applyingSlider || plainStroke == null) return;
        // Only scalar channels have a value to set.
        if (!PlainStrokeChannels.HasScalar(selected)) return;
        plainStroke.SetValueFor(selected, v);
        Refresh();
    }

    // ----- readout text --------------------------------------------------------------------

    public string ValueTextFor(PaintChannel ch)
    {
        // Color has no numeric readout, and with no plain-stroke values every readout is empty.
        if (plainStroke == null || ch == PaintChannel.Color) return "";
        float v = plainStroke.ValueFor(ch);

        if (ch == PaintChannel.Normal)
        {
            // A stroke that does not carve flattens, so it reads "Flat" rather than a number.
            if (!plainStroke.NormalCarves()) return "Flat";
            return Signed(v);
        }
        if (ch == PaintChannel.Height)
        {
            // Height is signed around 0.5, the neutral value.
            return Signed(v - 0.5f);
        }
        // Every other channel shows two decimals; 0.5 reads "0.50".
        return v.ToString("0.00");
    }

    private static string Signed(float v)
    {
        // Anything above -0.0005 gets a plus sign, so a tiny negative such as -0.0004 reads
        // "+0.00".
        return (v < -0.0005f ? "-" : "+") + Mathf.Abs(v).ToString("0.00");
    }
}
