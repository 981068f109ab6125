using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PatternMaker;
using JalnoNor.TextureFactory;

/// <summary>
/// The feature catalogue the finder (Ctrl+K), the Tutor's chips and local answers, the AI gate and the
/// registry export read: one FeatureRegistry entry a feature, generated from the tool bar's tools, the
/// application menu's commands, the sidebar's sections and the scene's windows, then the features whose
/// only way in is this catalogue. The scene's tools with no button of their own (retopology, low-poly
/// brush) and the diagnostic probes join here too.
/// </summary>
public partial class TestSceneSetup
{
    /// <summary>Display name and keywords of each tool id ("id|Name|keywords").</summary>
    static readonly string[] ToolNames =
    {
        "brush|Brush|paint stroke draw", "eraser|Eraser|erase rub out remove paint", "blur|Blur|soften smooth",
        "smudge|Smudge|smear push", "sharpen|Sharpen|crisp detail", "streak|Streak|drag pull runs",
        "eyedropper|Eyedropper|pick colour sample color", "regionfill|Region Fill|lasso polygon fill area",
        "connectedselect|Connected Select|select piece part island", "guides|Guides|lines ruler straight",
        "notes|Notes|annotate comment pin", "diagnostic|Hover Info|diagnostic inspect probe texel",
        "alsavan|Alsavan Measure|measure scale size real world", "idealtexels|Ideal Texels|texel density resolution",
        "light|Light|key light direction lighting", "calibrate|Calibrate|measure scale calibration",
        "multiverse|Multiverse Brush|clone source paint from another", "nanobanana|NanoBanana AI Brush|ai generate image prompt",
        "quicktexture|Quick Texture|photo texture project", "ghost|Ghost|hide reveal parts mesh",
        "spray|Spray Can|airbrush spray paint", "line|Line|straight line stroke", "stamp|Stamp|decal image stamp",
        "text|Text|text decal lettering font", "mirror|Mirror Brush|symmetry mirror", "glow|Glow|emission light glow",
        "gem|Gem|jewel gem", "dodgeburn|Dodge / Burn|lighten darken", "wear|Wear|scratch edge wear chip",
        "bump|Bump|height bump normal", "dirt|Dirt|grime dirt", "sand|Sanding|sand paper wear edges",
        "seedfill|Seed Fill|flood fill bucket", "faceview|Face View Normal|normal direction face",
        "edgenormal|Edge Normal|bevel edge normal", "focus|Focus|focus isolate view",
        "retopo|Retopology|retopo low poly quads faces topology", "lowpoly|Low-Poly Brush|low poly faces decimate reduce",
    };

    FeatureRegistry features;
    bool paletteLabOpen;

    /// <summary>
    /// Wires the parts whose switch is a tool id or a catalogue entry, then fills the registry. Runs last in
    /// Awake, when every controller exists and is wired, and before any Start, so AiToolsGate gates the AI
    /// entries when it starts.
    /// </summary>
    void RegisterFeatures()
    {
        features = Get<FeatureRegistry>();
        VisualElement root = uiDocument.rootVisualElement;
        ToolsPanel tools = Get<ToolsPanel>();
        StatusBarController status = Get<StatusBarController>();

        // The probes and self-tests are scene components; only their own hotkeys or this catalogue start them.
        Backend<NormalChannelProbe>(); Backend<MaterialOverlapSelfTest>(); Backend<FbxMultiMeshExportTest>();
        Backend<NormalProbeRunner>(); Backend<NormalByteRoundTrip>();
        SetInspectorReferences();
        Get<NormalProbeRunner>().probeEnabled = false;
        Get<NormalByteRoundTrip>().enabled = false;
        UVTestMapBuilder uvTestMap = Get<UVTestMapBuilder>();
        uvTestMap.Subscribe();
        uvTestMap.EnsureBuilt();
        RegisterRetopoAndLowPolyTools(tools);
        VisualElement paletteLab = root.Q("palette-lab-window");
        if (paletteLab != null) paletteLab.style.display = DisplayStyle.None;

        // Tools: every tool the bar switches, under the name its button stands for.
        foreach (string row in ToolNames)
        {
            string[] f = row.Split('|');
            string id = f[0];
            Button button = root.Q<Button>(id + ToolsPanel.ButtonSuffix);
            if (button == null && !tools.HasTool(id)) continue;
            FeatureEntry e = Add(f[1] + " tool", "Switches to the " + f[1] + " tool.", f[2] + " tool", "Tool bar",
                () => tools.Select(id), button != null ? button.name : null, id);
            if (id == "nanobanana") e.gateTag = AiUnlock.GateTag;
        }

        // The application menu's commands, under their menu path.
        CWMenuBarController menu = Get<CWMenuBarController>();
        foreach (CWMenuNode group in menu.BuildDefaultMenus()) AddMenuCommands(menu, group, "Menu > " + group.label);

        // Sidebar sections: opening one shows its sidebar, unfolds it and brings it into view.
        var highlighter = Get<FeatureRevealHighlighter>();
        ModeController modes = Get<ModeController>();
        root.Query<CollapsibleSection>().ForEach(section =>
        {
            if (section.name == null || !section.name.StartsWith("section-", StringComparison.Ordinal)) return;
            string title = Pretty(section.Title != section.name ? section.Title : section.name.Substring("section-".Length));
            ModeController.UIMode mode = SidebarMode(section, out string sidebar);
            Action prepare = () => { if (modes != null) modes.SetMode(mode); section.SetCollapsed(false); };
            FeatureEntry e = Add(title, "The " + title + " section of the " + sidebar + " sidebar.", "section panel settings " + sidebar,
                sidebar + " > " + title, () => { prepare(); highlighter.NavigateTo(section); }, section.name, null);
            e.revealPrepare = prepare;
        });

        RegisterCatalogueOnlyFeatures(root, status);

        // Windows: every window controller of the scene, opened through its own Toggle (or SetOpen).
        foreach (MonoBehaviour mb in uiObj.GetComponentsInChildren<MonoBehaviour>(true))
        {
            Type t = mb.GetType();
            if (!t.Name.EndsWith("Window") && !t.Name.EndsWith("WindowController") && !t.Name.EndsWith("PanelController")) continue;
            MethodInfo toggle = t.GetMethod("Toggle", Type.EmptyTypes);
            MethodInfo setOpen = t.GetMethod("SetOpen", new[] { typeof(bool) });
            if (toggle == null && setOpen == null) continue;
            string name = Pretty(t.Name.Replace("Controller", ""));
            string bare = name.Replace(" Window", "");
            if (features.entries.Exists(x => string.Equals(x.displayName, bare, StringComparison.OrdinalIgnoreCase))) continue;
            FeatureEntry e = Add(name, "Opens the " + name + ".", "window open show " + name, "Windows",
                () => { if (toggle != null) toggle.Invoke(mb, null); else setOpen.Invoke(mb, new object[] { true }); }, null, null);
            if (t.Name.StartsWith("NanoBanana")) e.gateTag = AiUnlock.GateTag;
        }
        Debug.Log("[TestSceneSetup] Feature catalogue: " + features.entries.Count + " entries.");
    }

    FeatureEntry Add(string name, string description, string keywords, string location, Action invoke, string revealElement, string revealTool)
    {
        return features.Register(name, description, keywords, location, invoke, revealElement, revealTool);
    }

    void AddMenuCommands(CWMenuBarController menu, CWMenuNode node, string path)
    {
        if (node.items == null) return;
        foreach (CWMenuNode n in node.items)
        {
            if (n.items != null && n.items.Count > 0) AddMenuCommands(menu, n, path + " > " + n.label);
            if (string.IsNullOrEmpty(n.token) || !string.IsNullOrEmpty(n.sel) || n.separator) continue;
            string token = n.token;
            string label = n.label.TrimEnd('.');
            if (features.entries.Exists(x => x.displayName == label)) label += " (" + path.Substring(path.LastIndexOf('>') + 2) + ")";
            Add(label, path + " > " + n.label + (string.IsNullOrEmpty(n.hint) ? "" : " (" + n.hint + ")"),
                "menu command " + n.hint, path, () => menu.RunToken(token), "tb-menu-btn", null);
        }
    }

    /// <summary>The mode whose sidebar holds the section, and that sidebar's name for the location line.</summary>
    static ModeController.UIMode SidebarMode(VisualElement section, out string sidebar)
    {
        for (VisualElement e = section.parent; e != null; e = e.parent)
        {
            switch (e.name)
            {
                case "meshes-sidebar": sidebar = "Meshes"; return ModeController.UIMode.Meshes;
                case "lighting-sidebar": sidebar = "Lighting"; return ModeController.UIMode.Lighting;
                case "settings-sidebar": sidebar = "Settings"; return ModeController.UIMode.Settings;
                case "sidebar": sidebar = "Paint"; return ModeController.UIMode.Paint;
            }
        }
        sidebar = "Paint";
        return ModeController.UIMode.Paint;
    }

    /// <summary>"ambient-occlusion", "PaintPickerWindow" or "Ui Scale" as words: "Ambient Occlusion", "Paint Picker Window", "UI Scale".</summary>
    static string Pretty(string id)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            if (c == '-' || c == '_') { sb.Append(' '); continue; }
            bool wordStart = i == 0 || id[i - 1] == '-' || id[i - 1] == '_'
                             || (char.IsUpper(c) && (char.IsLower(id[i - 1]) || char.IsDigit(id[i - 1])))
                             || (char.IsUpper(c) && i + 1 < id.Length && char.IsLower(id[i + 1]) && char.IsUpper(id[i - 1]));
            if (wordStart && i > 0 && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            sb.Append(wordStart ? char.ToUpperInvariant(c) : c);
        }
        string s = " " + sb + " ";
        foreach (string acr in new[] { "Ui", "Uv", "Pbr", "Fbx", "Ao", "Cs2", "Ai", "Lod", "Id" })
            s = s.Replace(" " + acr + " ", " " + acr.ToUpperInvariant() + " ");
        return s.Trim();
    }

    /// <summary>
    /// The retopology tool and the low-poly brush as tool bar tools: selecting one turns it on (the
    /// retopology tool with its option bar, the brush on the loaded model), selecting another turns it off.
    /// </summary>
    void RegisterRetopoAndLowPolyTools(ToolsPanel tools)
    {
        RetopoToolController retopo = Get<RetopoToolController>();
        RetopoOptionBar retopoBar = Get<RetopoOptionBar>();
        ModeController modes = Get<ModeController>();
        ModelImporter importer = Get<ModelImporter>();
        tools.RegisterTool("retopo", on =>
        {
            retopo.toolActive = on;
            retopoBar.SetVisible(on);
            if (!on && modes != null) modes.CloseRetopoOptions();
        });
        LowPolyBrushTool lowPoly = null;
        tools.RegisterTool("lowpoly", on =>
        {
            if (!on)
            {
                if (lowPoly != null) lowPoly.enabled = false;
                return;
            }
            if (lowPoly == null) lowPoly = NewModuleObject("LowPolyBrushTool", backendRoot).AddComponent<LowPolyBrushTool>();
            lowPoly.viewCamera = mainCamera;
            GameObject model = importer.currentModel;
            lowPoly.highPoly = model != null ? model.GetComponentInChildren<MeshRenderer>() : null;
            lowPoly.enabled = true;
        });
    }

    /// <summary>The features with no button, key or menu of their own: the catalogue is their way in.</summary>
    void RegisterCatalogueOnlyFeatures(VisualElement root, StatusBarController status)
    {
        VisualElement host = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;
        Action<string> say = message => { Debug.Log("[Features] " + message); if (status != null) status.SetStatus(message); };

        TextureFactoryWindow factory = Get<TextureFactoryWindow>();
        Add("Texture Factory", "Generates seamless procedural textures (clouds, marble, wood) with image layers, to a PNG, the Textures library, a reference or a paint layer.",
            "procedural noise generate tile seamless marble wood clouds", "Tools",
            () => { if (factory.root == null) factory.Setup(Get<TextureFactoryController>(), Get<TextureFactoryManager>(), host); else factory.Show(); },
            null, null);
        PatternMakerWindow patterns = Get<PatternMakerWindow>();
        Add("Pattern Factory", "Makes a tileable pattern from an image or a procedural method: seam healing, mirror tiles, patch synthesis.",
            "pattern seamless tile mirror heal synth repeat", "Tools",
            () => { if (patterns.root == null) patterns.Setup(Get<PatternMakerController>(), Get<PatternMakerManager>(), host); else patterns.Show(); },
            null, null);
        PaletteLabPanel paletteLab = Get<PaletteLabPanel>();
        Add("Palette Lab", "Colour palettes from generators (chaos, fractals, nature, skin, light), with a seed; click a swatch to paint with it.",
            "palette colour color scheme generate swatches harmony", "Tools", () => TogglePaletteLab(root, paletteLab), "palette-lab-window", null);

        UVPreviewController uvPreview = Get<UVPreviewController>();
        Add("UV View", "Shows the selected submesh's texture flat with its UV layout; paint on it, step through submeshes.",
            "uv map layout 2d flat texture preview", "View", uvPreview.Toggle, "uv-panel", null);
        MaskPanel mask = Get<MaskPanel>();
        Add("Masking Tape", "Masks the model with tape: edit, invert, hide and store tape in slots.", "mask tape protect masking stencil",
            "Tools", mask.Toggle, null, null);
        MeshPanelController meshPanel = Get<MeshPanelController>();
        Add("Mesh Panel", "The loaded model: import, rest on the ground, scale, level of detail, clear.", "mesh model import scale lod rest ground clear",
            "Meshes", meshPanel.Toggle, "mesh-panel", null);
        ExportWindowController exportWindow = Get<ExportWindowController>();
        Add("Copy Texture to Clipboard", "Puts the painted texture on the clipboard as an image.", "copy clipboard texture image paste",
            "Export", exportWindow.CopyTextureToClipboard, null, null);
        PbrExportDialogController pbrDialog = Get<PbrExportDialogController>();
        Add("Export PBR Texture Set", "Writes a full material set for a target engine; unpainted normal and roughness come from the colour.",
            "pbr material maps roblox surfaceappearance normal roughness metalness export", "Export", pbrDialog.Show, null, null);

        CameraRelationship framing = Get<CameraRelationship>();
        ReferenceImageController references = Get<ReferenceImageController>();
        Add("Save Camera Framing", "Remembers how the camera and the front reference window are framed together.",
            "camera reference framing save remember view relationship", "View",
            () => say(framing.SaveFrom(FrontReference(references), orbitCam) ? "Camera framing saved." : "Open a reference image first - the framing pairs it with the camera."),
            null, null);
        Add("Restore Camera Framing", "Brings the camera and the front reference window back to the saved framing.",
            "camera reference framing restore recall view relationship", "View",
            () => say(framing.RestoreTo(FrontReference(references), orbitCam) ? "Camera framing restored." : "No camera framing saved yet, or no reference window open."),
            null, null);
        ModelOpacityController opacity = Get<ModelOpacityController>();
        SubmeshSelectionController selection = Get<SubmeshSelectionController>();
        Add("Toggle Submesh Opacity", "Makes the selected submesh transparent, or opaque again.", "transparent opaque see through glass submesh part",
            "Meshes", () =>
            {
                int index = selection.SelectedIndex;
                if (index < 0) { say("Load a model first."); return; }
                opacity.ToggleSubmesh(index);
                say("Submesh " + (index + 1) + " is " + (opacity.IsSubmeshTransparent(index) ? "transparent." : "opaque."));
            }, null, null);
        ScreenSpinController spin = Get<ScreenSpinController>();
        Add("Screen Spin", "Rolls the model about the view axis with a middle-drag or Ctrl+scroll (Shift snaps); on or off.",
            "spin roll rotate screen axis twist", "View",
            () => { spin.spinEnabled = !spin.spinEnabled; say("Screen spin " + (spin.spinEnabled ? "on: middle-drag or Ctrl+scroll rolls the model." : "off.")); },
            null, null);
        UnitDisplay units = Get<UnitDisplay>();
        Add("Metric Units", "Shows lengths in millimetres, centimetres and metres.", "units metric mm cm metre measurement",
            "Settings > Units", () => { units.SetSystem(UnitSystem.Metric); say("Lengths in metric units."); }, "section-units", null);
        Add("Imperial Units", "Shows lengths in feet and inches.", "units imperial inch feet foot measurement",
            "Settings > Units", () => { units.SetSystem(UnitSystem.Imperial); say("Lengths in feet and inches."); }, "section-units", null);
        BrushPresetLibrary presets = Get<BrushPresetLibrary>();
        for (int i = 0; i < presets.presets.Count; i++)
        {
            int index = i;
            string preset = presets.presets[i].presetName;
            Add(preset + " Brush", "Applies the " + preset + " brush preset (hardness, opacity, spacing).", "brush preset " + preset,
                "Brush presets", () => { presets.activePresetIndex = index; presets.ApplyActive(); say("Brush preset: " + preset + "."); }, null, null);
        }

        BakeProgressDialogController bakeProgress = Get<BakeProgressDialogController>();
        foreach (MeshMapBaker baker in appObj.GetComponentsInChildren<MeshMapBaker>(true))
        {
            MeshMapBaker b = baker;
            Add("Bake " + b.MapName + " Map", "Bakes the model's " + b.MapName + " map into its own layer.", "bake map " + b.MapName,
                "Bake", () => BakeMap(b, bakeProgress, say), null, null);
        }
        RetopoExporter retopoExport = Get<RetopoExporter>();
        Add("Export Retopology (OBJ)", "Writes the retopology faces as an OBJ, lifted off the surface by the tool's offset.",
            "retopo export obj low poly quads", "Retopology", retopoExport.ExportObj, null, null);

        PaintListWindowController paintList = Get<PaintListWindowController>();
        Add("Paint List", "Every real paint picked and painted with this session, to copy or save.", "paints used shopping list log real paints csv",
            "Real Paints", () => paintList.SetOpen(!paintList.isOpen), null, null);
        MaterialOverlapSelfTest overlap = Get<MaterialOverlapSelfTest>();
        Add("Material Overlap Self-Test", "Paints two crossing material strokes on a square and checks the crossing; writes PNGs.",
            "self test check material overlap diagnostics", "Diagnostics", overlap.RunNow, null, null);
        FbxMultiMeshExportTest fbxTest = Get<FbxMultiMeshExportTest>();
        Add("FBX Multi-Mesh Test (Synthetic)", "Exports four primitives as one FBX, reads it back and checks every part (F9).",
            "fbx export test verify multi mesh diagnostics", "Diagnostics", fbxTest.RunSyntheticTest, null, null);
        Add("FBX Multi-Mesh Test (Loaded Model)", "Exports the loaded model as FBX, reads it back and checks every part (F10).",
            "fbx export test verify multi mesh diagnostics", "Diagnostics", fbxTest.RunLiveModelTest, null, null);
        NormalChannelProbe normalProbe = Get<NormalChannelProbe>();
        Add("Normal Channel Probe", "Logs the normal channel's layers and how far the normals lean from flat (F9).",
            "normal map probe measure flat diagnostics", "Diagnostics", normalProbe.Probe, null, null);
        NormalProbeRunner probeRunner = Get<NormalProbeRunner>();
        Add("Normal Import Probe", "Re-imports the model once per normal-map import switch setting; Space runs the next step.",
            "normal map import swap srgb probe diagnostics", "Diagnostics",
            () => { probeRunner.probeEnabled = true; probeRunner.NextStep(); }, null, null);
        NormalByteRoundTrip byteTrip = Get<NormalByteRoundTrip>();
        Add("Normal Byte Round Trip", "Checks that the image loader keeps a flat normal map's bytes.", "normal bytes png loader check diagnostics",
            "Diagnostics", () => { byteTrip.Run(); say(byteTrip.result); }, null, null);
        ModelImporter importer = Get<ModelImporter>();
        Add("Geometry Fingerprint", "Logs the loaded model's parts, triangles, vertices, bounds and UV orientation.",
            "fingerprint geometry round trip check triangles diagnostics", "Diagnostics",
            () =>
            {
                if (importer.currentModel == null) { say("Load a model first."); return; }
                say(RoundTripFingerprint.FromHierarchy(importer.currentModel.name, importer.currentModel).Describe());
            }, null, null);
    }

    void TogglePaletteLab(VisualElement root, PaletteLabPanel lab)
    {
        VisualElement window = root.Q("palette-lab-window");
        if (window == null) return;
        paletteLabOpen = !paletteLabOpen;
        window.style.display = paletteLabOpen ? DisplayStyle.Flex : DisplayStyle.None;
        if (!paletteLabOpen)
        {
            lab.OnWindowClosed();
            return;
        }
        window.BringToFront();
        lab.OnWindowOpened();
    }

    /// <summary>The reference window the framing pairs with: the overlay one, else the frontmost shown.</summary>
    static ReferenceImageWindow FrontReference(ReferenceImageController references)
    {
        if (references == null) return null;
        if (references.activeOverlayWindow != null) return references.activeOverlayWindow;
        for (int i = references.windows.Count - 1; i >= 0; i--)
            if (references.windows[i] != null && !references.windows[i].hidden) return references.windows[i];
        return null;
    }

    static void BakeMap(MeshMapBaker baker, BakeProgressDialogController progress, Action<string> say)
    {
        if (progress != null) progress.Show("Baking " + baker.MapName, "Baking the " + baker.MapName + " map into its own layer.", baker.RequestCancel);
        baker.StartBakeIntoOwnLayer((p, detail) => { if (progress != null) progress.SetProgress(p, detail); }, ok =>
        {
            string message = ok ? baker.MapName + " map baked into the '" + baker.LayerName() + "' layer."
                : baker.lastBakeCancelled ? baker.MapName + " bake cancelled." : baker.MapName + " bake failed (no paintable model?).";
            if (progress != null) progress.Finish(ok, message);
            say(message);
        });
    }
}
