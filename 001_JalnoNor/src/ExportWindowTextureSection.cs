/*
 * Builds the TEXTURES part of the export dialog and keeps its controls and the owner's export plan
 * in step. Build creates every control from the current values in owner.plan. Each control's
 * callback writes its choice back into the plan, sometimes saves it as a preference, re-applies
 * the enable rules, and then calls owner.Refresh. Sync does the reverse and pushes the plan into
 * the controls. SyncEnabled holds the rules between choices: sharing is switched off when the
 * submeshes cannot be merged, and a shared set forces Merged layers and All submeshes. Build must
 * run before Sync or RefreshWritesLine, because owner is only assigned there.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
using JalnoNor.Export;

/// <summary>
/// TEXTURES section of the Export dialog: on/off, plus - usable only when ON - what to
/// write (Composite / PBR set), the file format (PNG/TGA), Layers and Submeshes
/// (Composite only - PBR always covers the whole model), a shared image set, and the naming
/// convention, with a line saying which files a PBR export will produce.
/// Choices that cannot apply are disabled and dimmed.
/// </summary>
public class ExportWindowTextureSection
{
    /// <summary>
    /// Set only in Build. Every callback and sync method reads owner.plan, so calling them on an
    /// unbuilt section dereferences null.
    /// </summary>
    public ExportWindow owner;
    public VisualElement root;

    public Toggle exportToggle;
    /// The body dimmed when the export is off - what to write, format, Layers, Submeshes, shared set.
    public VisualElement options;

    /// <summary>
    /// The segmented controls work with string keys ("composite"/"pbr", "png"/"tga",
    /// "merged"/"separate", "all"/"this"), which the callbacks map onto plan fields.
    /// </summary>
    public SegmentedControl whatSeg;
    public SegmentedControl formatSeg;
    public SegmentedControl layersSeg;
    public SegmentedControl submeshSeg;
    /// <summary>
    /// The rows are kept, not just the controls, so that SyncEnabled can disable and dim the label
    /// together with its control.
    /// </summary>
    public VisualElement layersRow;
    public VisualElement submeshRow;

    public Toggle sharedToggle;
    public Label  sharedDesc;

    public DarkDropdown namingDropdown;
    public Label namingDesc;

    /// "This will write: ..." - filled from the PBR exporter's description of the set.
    public Label writesLine;

    /// <summary>
    /// Callers pass the window that owns the export plan. Each callback ends with owner.Refresh so
    /// the rest of the dialog redraws from the updated plan.
    /// </summary>
    public void Build(VisualElement parent, ExportWindow win)
    {
        owner = win;
        root = new VisualElement();
        root.style.marginLeft = 12f;
        root.style.marginRight = 12f;
        root.Add(ExportWindow.SectionLabel("TEXTURES", 14));

        exportToggle = new Toggle { label = "Export textures" };
        exportToggle.tooltip = "Write the painted textures beside the mesh (or on their own).";
        // Without notify, setting the starting value does not run the callback, which would
        // otherwise refresh the owner in the middle of building.
        exportToggle.SetValueWithoutNotify(owner.plan.exportTextures);
        exportToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.exportTextures = evt.newValue;
            // SyncEnabled runs before Refresh so that any plan corrections it makes, such as
            // forcing Merged or All, are in place when the owner redraws.
            SyncEnabled();
            owner.Refresh();
        });
        ExportWindow.StyleToggle(exportToggle, win);
        CheckboxToggle.Attach(exportToggle, win.theme);
        root.Add(exportToggle);

        options = new VisualElement();
        options.style.marginLeft = 4f;
        options.style.marginTop = 4f;
        root.Add(options);

        whatSeg = new SegmentedControl(win.theme);
        whatSeg.onChange = v =>
        {
            // Any value other than "pbr" counts as Composite.
            owner.plan.pbrSet = v == "pbr";
            SyncEnabled();
            owner.Refresh();
        };
        options.Add(Row("What", whatSeg.Build(Opts(
            "composite", "Composite",
                "The colour layers flattened: what you see, as one picture per submesh.",
            "pbr", "PBR set",
                "Color plus the painted Normal, Metallic, Roughness, AO and Height maps, named and packed for the convention below."),
            owner.plan.pbrSet ? "pbr" : "composite")));

        formatSeg = new SegmentedControl(win.theme);
        formatSeg.onChange = v =>
        {
            // Any value other than "tga" falls back to PNG.
            owner.plan.format = v == "tga" ? TextureFileFormat.Tga : TextureFileFormat.Png;
            // Kept, so the next open - and every "Change settings" reopen - starts here.
            TextureExportFormatSetting.Set(owner.plan.format);
            owner.Refresh();
        };
        options.Add(Row("Format", formatSeg.Build(Opts(
            "png", "PNG", "Lossless, everything reads it.",
            "tga", "TGA", "Lossless, uncompressed, for pipelines that want it."),
            owner.plan.format == TextureFileFormat.Tga ? "tga" : "png")));

        layersSeg = new SegmentedControl(win.theme);
        layersSeg.onChange = v =>
        {
            // A shared image set overrides this in SyncEnabled, which sets merge back to true
            // whatever is picked here.
            owner.plan.merge = v == "merged";
            owner.Refresh();
        };
        layersRow = Row("Layers", layersSeg.Build(Opts(
            "merged", "Merged", "One file per submesh: the visible layers flattened.",
            "separate", "Separate files", "One file per visible layer, _L1, _L2 ... appended."),
            owner.plan.merge ? "merged" : "separate"));
        options.Add(layersRow);

        submeshSeg = new SegmentedControl(win.theme);
        submeshSeg.onChange = v =>
        {
            owner.plan.allSubmeshes = v == "all";
            owner.Refresh();
        };
        submeshRow = Row("Submeshes", submeshSeg.Build(Opts(
            "all", "All", "Every paintable submesh.",
            "this", "This submesh only", "Only the submesh shown in the Texture panel."),
            owner.plan.allSubmeshes ? "all" : "this"));
        options.Add(submeshRow);

        sharedToggle = new Toggle { label = "Share one image set" };
        sharedToggle.tooltip =
            "One set of image files for the WHOLE model, with no _1 _2 _3. The submeshes stay " +
            "separate materials and all point at the same files. For a model whose surfaces " +
            "already share one UV map.";
        sharedToggle.SetValueWithoutNotify(owner.plan.sharedTexture);
        sharedToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.sharedTexture = evt.newValue;
            // The preference is saved with the value the user picked, before SyncEnabled has a
            // chance to clear the plan's flag.
            UserPreferences.SaveExportSharedTexture(evt.newValue);
            SyncEnabled();
            owner.Refresh();
        });
        ExportWindow.StyleToggle(sharedToggle, win);
        CheckboxToggle.Attach(sharedToggle, win.theme);
        sharedToggle.style.marginTop = 2f;
        options.Add(sharedToggle);

        sharedDesc = new Label("");
        sharedDesc.style.whiteSpace = WhiteSpace.Normal;
        sharedDesc.style.fontSize = 11;
        sharedDesc.style.color = win.textDimColor;
        sharedDesc.style.marginLeft = 4f;
        sharedDesc.style.marginBottom = 4f;
        options.Add(sharedDesc);

        root.Add(ExportWindow.SectionLabel("NAMING CONVENTION", 14));
        namingDropdown = new DarkDropdown();
        namingDropdown.name = "export-naming-dropdown";
        namingDropdown.theme = win.theme;
        namingDropdown.SetChoices(NamingConventionCatalog.Labels());
        // IndexOf maps the plan's convention to a dropdown position, and FromIndex in the callback
        // maps it back, so both depend on the order in NamingConventionCatalog.Labels.
        namingDropdown.SetIndex(NamingConventionCatalog.IndexOf(owner.plan.naming));
        namingDropdown.onIndexChanged += i =>
        {
            owner.plan.naming = NamingConventionCatalog.FromIndex(i);
            // Kept, so the next open - and Change settings - starts on it.
            UserPreferences.SaveExportNaming((int)owner.plan.naming);
            SyncNaming();
            owner.Refresh();
        };
        namingDropdown.style.marginLeft = 4f;
        namingDropdown.style.marginRight = 4f;
        root.Add(namingDropdown);

        namingDesc = new Label("");
        namingDesc.style.whiteSpace = WhiteSpace.Normal;
        namingDesc.style.fontSize = 11;
        namingDesc.style.color = win.textDimColor;
        namingDesc.style.marginLeft = 4f;
        namingDesc.style.marginTop = 4f;
        root.Add(namingDesc);

        // "This will write: ..." - what the PBR export is about to produce.
        // Shown by RefreshWritesLine only for an enabled PBR export.
        writesLine = new Label("");
        writesLine.style.whiteSpace = WhiteSpace.Normal;
        writesLine.style.fontSize = 11;
        writesLine.style.color = win.textColor;
        writesLine.style.marginLeft = 4f;
        writesLine.style.marginTop = 6f;
        root.Add(writesLine);

        // These calls come last because they touch every control built above. SyncEnabled may also
        // change the plan, for example forcing merge when sharing is on, and it moves the
        // segmented controls to match.
        SyncNaming();
        SyncEnabled();
        parent.Add(root);
    }

    public void Sync()
    {
        // Each control is null-checked, but owner must already be set. The toggles use
        // SetValueWithoutNotify so their callbacks do not save preferences or call Refresh.
        if (exportToggle != null) exportToggle.SetValueWithoutNotify(owner.plan.exportTextures);
        if (whatSeg != null) whatSeg.SetValue(owner.plan.pbrSet ? "pbr" : "composite");
        if (formatSeg != null) formatSeg.SetValue(owner.plan.format == TextureFileFormat.Tga ? "tga" : "png");
        if (layersSeg != null) layersSeg.SetValue(owner.plan.merge ? "merged" : "separate");
        if (submeshSeg != null) submeshSeg.SetValue(owner.plan.allSubmeshes ? "all" : "this");
        if (sharedToggle != null) sharedToggle.SetValueWithoutNotify(owner.plan.sharedTexture);
        if (namingDropdown != null)
            namingDropdown.SetIndex(NamingConventionCatalog.IndexOf(owner.plan.naming));
        SyncNaming();
        SyncEnabled();
    }

    /// <summary>
    /// The "This will write: ..." line. Hidden when the export is off, not a PBR set,
    /// or there is no exporter; shown - with the real names - otherwise.
    /// </summary>
    public void RefreshWritesLine()
    {
        if (writesLine == null) return;
        // All three conditions are needed. For example, with export on and PBR picked but no
        // pbrExporter, the line is hidden and DescribeSet is never called.
        bool show = owner.plan.exportTextures && owner.plan.pbrSet && owner.pbrExporter != null;
        writesLine.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (show)
            writesLine.text = owner.pbrExporter.DescribeSet(
                owner.plan.naming, owner.plan.sharedTexture);
    }

    private void SyncNaming()
    {
        if (namingDesc != null)
            namingDesc.text = NamingConventionCatalog.Description(owner.plan.naming);
    }

    private void SyncEnabled()
    {
        bool on = owner.plan.exportTextures;
        // SetEnabled on the container disables every child control. The 0.45 opacity adds the
        // visual dimming.
        if (options != null) { options.SetEnabled(on); options.style.opacity = on ? 1f : 0.45f; }

        // Sharing needs a merger that can merge the submeshes; otherwise it is switched off.
        bool mergeable = owner.sharedMerger != null && owner.sharedMerger.CanMerge();
        // The plan is corrected rather than just greyed out, so it never asks for a shared set
        // that cannot be produced, and the toggle below then shows unchecked.
        if (!mergeable && owner.plan.sharedTexture)
            owner.plan.sharedTexture = false;
        if (sharedToggle != null)
        {
            sharedToggle.SetValueWithoutNotify(owner.plan.sharedTexture);
            // The toggle is usable only when textures are exported and merging is possible.
            sharedToggle.SetEnabled(on && mergeable);
            sharedToggle.style.opacity = (on && mergeable) ? 1f : 0.45f;
        }
        // The description is chosen in this order: not mergeable first, then shared, then one set
        // per submesh.
        if (sharedDesc != null)
            sharedDesc.text = !mergeable
                ? "This model has one paintable submesh - there is nothing to share."
                : owner.plan.sharedTexture
                    ? "One set of files, no _1 _2 _3. Every submesh's material points at it."
                    : "One set of files per submesh.";

        // A shared set IS the merged model - what the toggle promises, so force it
        // on and grey the Layers and Submeshes choice instead of letting it disagree.
        bool shared = on && owner.plan.sharedTexture;
        if (shared)
        {
            owner.plan.merge = true;
            owner.plan.allSubmeshes = true;
            if (layersSeg != null) layersSeg.SetValue("merged");
            if (submeshSeg != null) submeshSeg.SetValue("all");
        }
        // Example: export on, Composite, not shared gives enabled. Picking PBR, or turning sharing
        // on, disables both rows, since a PBR set covers the whole model.
        bool layersEnabled = on && !owner.plan.pbrSet && !shared;
        if (layersRow != null)
        {
            layersRow.SetEnabled(layersEnabled);
            layersRow.style.opacity = layersEnabled ? 1f : 0.45f;
        }
        if (submeshRow != null)
        {
            submeshRow.SetEnabled(layersEnabled);
            submeshRow.style.opacity = layersEnabled ? 1f : 0.45f;
        }
        if (namingDropdown != null)
        {
            // The naming choice only depends on the export toggle, not on what is written or on
            // sharing.
            namingDropdown.SetEnabled(on);
            namingDropdown.style.opacity = on ? 1f : 0.45f;
        }
    }

    /// <summary>
    /// Lays out one labelled line: a fixed 84-pixel label that never shrinks, followed by the
    /// control stretched to fill the remaining width.
    /// </summary>
    private VisualElement Row(string label, VisualElement control)
    {
        var row = new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginBottom = 4f }
        };
        var l = new Label(label);
        l.style.width = 84f;
        l.style.flexShrink = 0;
        l.style.fontSize = 11;
        l.style.color = owner.textColor;
        row.Add(l);
        control.style.flexGrow = 1f;
        row.Add(control);
        return row;
    }

    /// <summary>
    /// Always gives exactly two options, in the given order. The first pair becomes the left
    /// segment.
    /// </summary>
    private static List<SegmentedControl.Option> Opts(
        string v1, string l1, string t1, string v2, string l2, string t2)
    {
        return new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = v1, label = l1, tooltip = t1 },
            new SegmentedControl.Option { value = v2, label = l2, tooltip = t2 }
        };
    }
}
