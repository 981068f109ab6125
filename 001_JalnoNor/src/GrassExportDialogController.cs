/*
 * Builds a modal export dialog in UI Toolkit each time Show runs, seeded from saved preferences
 * for the engine, the alpha profile and a bitmask of companion maps, and saves each change back
 * right away. Show checks for a UI root and a loaded grass card, calls Hide to clear any earlier
 * overlay, builds the controls, then caches the dilated composite's pixels once. RefreshPreview
 * and RefreshAtlasWarning rerun from that cache when the engine changes. RunExport passes the
 * current choices to setExporter.ExportSet and closes the dialog only on success. Hide, also
 * called from OnDestroy, closes the popups, destroys the thumbnails and drops the cached pixels.
 */
using JalnoNor.Grass;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options dialog for the grass card set export. Lets the user pick the target engine,
/// the alpha profile and which companion files are written (normal, translucency, packed
/// maps, wind mask, card meshes, README). Shows a near thumbnail and a far one rendered at
/// a forced mip level, with the cutout coverage lost at that distance, and warns when a
/// multi-variant atlas is exported for Unity's terrain detail grass slot.
/// Built in code on demand.
/// </summary>
public class GrassExportDialogController : MonoBehaviour
{
    /// <summary>
    /// Supplies the dilated composite for the preview and does the actual writing; when null the
    /// preview stays empty and Export only reports.
    /// </summary>
    public GrassCardSetExporter setExporter;
    /// <summary>
    /// Show refuses to open unless this reports a loaded grass card.
    /// </summary>
    public GrassController grassController;
    /// <summary>
    /// Read only for its atlas cell counts; when null the card counts as a single variant, so no
    /// atlas warning appears.
    /// </summary>
    public GrassCardBuilder builder;
    /// <summary>
    /// If left unassigned, Show looks one up in the scene, inactive objects included, before any
    /// control is themed.
    /// </summary>
    public UIThemeController theme;
    public StatusBarController statusBar;

    // Bits of the saved companion-map mask.
    private const int BitNormal = 1;
    /// <summary>
    /// All six bits together give 1+2+4+8+16+32 = 63, the default passed to GetGrassExportMaps, so
    /// with no saved mask every companion starts checked.
    /// </summary>
    private const int BitTranslucency = 2;
    private const int BitPacked = 4;
    private const int BitWind = 8;
    private const int BitMeshes = 16;
    private const int BitReadme = 32;

    /// <summary>
    /// Shared by the atlas warning and by the coverage line when more than 30% of the coverage is
    /// lost.
    /// </summary>
    private static readonly Color Amber = new Color(1f, 0.76f, 0.25f, 1f);

    UIDocument uiDocument;
    VisualElement overlay;
    DarkDropdown engineDropdown, alphaDropdown;
    Toggle normalToggle, translucencyToggle, packedToggle, windToggle, meshesToggle, readmeToggle;
    Label coverageLabel, atlasWarnLabel;
    Image nearImage, farImage;
    /// <summary>
    /// Owned by this dialog and destroyed in FreePreviewTextures before any replacement or close.
    /// </summary>
    Texture2D nearTex, farTex;

    // The dilated export composite, released on Hide.
    Color32[] previewPixels;
    /// <summary>
    /// Size of the composite held in previewPixels; the coverage loop mips local copies so these
    /// stay at full size.
    /// </summary>
    int previewW, previewH;
    // The forced mip the far thumbnail is rendered at.
    public int distanceMipLevel = 4;

    /// <summary>
    /// Must run before Show; without a document, Show logs a warning and does nothing.
    /// </summary>
    public void Initialize(UIDocument doc) { uiDocument = doc; }

    public void Show()
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // Attaches under the element named "app" when present, otherwise directly under the root.
        VisualElement parent = root != null ? (root.Q("app") ?? root) : null;
        if (parent == null) { Debug.LogWarning("[GrassExportDialog] No UI root to attach to."); return; }
        if (grassController == null || !grassController.IsGrassCardLoaded())
        {
            Report("Load a grass card first (Starters > Grass).");
            return;
        }
        // Clearing first keeps a repeated Show from stacking overlays or leaking the previous
        // thumbnails.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0; overlay.style.right = 0; overlay.style.top = 0; overlay.style.bottom = 0;
        // The target check closes only on clicks on the dim backdrop itself, not on clicks that
        // bubble up from inside the box.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { Hide(); evt.StopPropagation(); }
        });

        VisualElement modalBox = new VisualElement();
        modalBox.AddToClassList("modal-box");
        overlay.Add(modalBox);

        Label titleLabel = new Label("Export Grass Card Set");
        titleLabel.AddToClassList("modal-title");
        modalBox.Add(titleLabel);
        Label blurb = new Label("Writes the painted card as a full foliage texture set - basecolor with dilated edges, the companion maps a grass shader wants, card meshes and a README with the exact import settings - named consistently off one file name you pick next.");
        blurb.AddToClassList("modal-message");
        blurb.style.whiteSpace = WhiteSpace.Normal;
        modalBox.Add(blurb);

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // --- target engine ---
        modalBox.Add(RowLabel("Target engine"));
        engineDropdown = new DarkDropdown();
        engineDropdown.theme = theme;
        engineDropdown.SetChoices(new System.Collections.Generic.List<string>(GrassEnginePreset.Names));
        // Clamping keeps a stale saved index inside the current preset list.
        int engineIdx = Mathf.Clamp(UserPreferences.GetGrassExportEngine(0), 0, GrassEnginePreset.Names.Length - 1);
        engineDropdown.SetIndex(engineIdx);
        // The mesh toggle is set to the preset's default without notify, which skips its own save
        // callback, so the mask is saved explicitly here; the preview then reruns because the
        // cutoff depends on the engine.
        engineDropdown.onIndexChanged += i =>
        {
            UserPreferences.SaveGrassExportEngine(i);
            meshesToggle.SetValueWithoutNotify(GrassEnginePreset.WantsCardMeshes(CurrentEngine()));
            CheckboxToggle.Refresh(meshesToggle, theme);
            SaveMapMask();
            RefreshPreview();
            RefreshAtlasWarning();
        };
        modalBox.Add(engineDropdown);

        // --- alpha profile ---
        modalBox.Add(RowLabel("Alpha profile"));
        alphaDropdown = new DarkDropdown();
        alphaDropdown.theme = theme;
        alphaDropdown.SetChoices(new System.Collections.Generic.List<string> { "Hard (clean cutout edge)", "Soft (painted gradient)" });
        // Index 0 is Hard and 1 is Soft; with no saved value Hard is chosen.
        alphaDropdown.SetIndex(UserPreferences.GetGrassExportAlphaHard(true) ? 0 : 1);
        alphaDropdown.onIndexChanged += i => UserPreferences.SaveGrassExportAlphaHard(i == 0);
        modalBox.Add(alphaDropdown);

        // --- companions ---
        int mask = UserPreferences.GetGrassExportMaps(63);
        // Each toggle starts checked when its bit is set in the saved mask.
        normalToggle = MapToggle(modalBox, "Normal maps", mask, BitNormal,
            "Tangent normal (both green conventions on the All preset)");
        translucencyToggle = MapToggle(modalBox, "Translucency", mask, BitTranslucency,
            "Derived backlight transmission - the map that makes grass glow when lit from behind");
        packedToggle = MapToggle(modalBox, "Packed AO / Roughness / Metallic", mask, BitPacked,
            "ORM for Unreal and Godot; Unity gets the SpeedTree-style Extra pack");
        windToggle = MapToggle(modalBox, "Wind weight mask", mask, BitWind,
            "Grayscale bend mask, black at the roots - Unreal SimpleGrassWind takes it directly");
        meshesToggle = MapToggle(modalBox, "Card meshes (OBJ)", mask, BitMeshes,
            "Quad, crossed quads and blade fan - Unreal and Godot cannot use a bare texture");
        readmeToggle = MapToggle(modalBox, "README.txt", mask, BitReadme,
            "Cutoff, color spaces, packing order and the exact import checkboxes per engine");

        // --- preview faces ---
        modalBox.Add(RowLabel("At distance"));
        VisualElement previewRow = new VisualElement();
        previewRow.style.flexDirection = FlexDirection.Row;
        previewRow.style.marginTop = 4;
        nearImage = PreviewImage(previewRow, "Near");
        farImage = PreviewImage(previewRow, "Far (naive mips)");
        modalBox.Add(previewRow);
        coverageLabel = new Label("");
        coverageLabel.AddToClassList("modal-message");
        coverageLabel.style.whiteSpace = WhiteSpace.Normal;
        modalBox.Add(coverageLabel);

        // --- atlas compatibility warning ---
        atlasWarnLabel = new Label("");
        atlasWarnLabel.AddToClassList("modal-message");
        atlasWarnLabel.style.whiteSpace = WhiteSpace.Normal;
        atlasWarnLabel.style.color = Amber;
        // Stays hidden until RefreshAtlasWarning decides the current engine and atlas need it.
        atlasWarnLabel.style.display = DisplayStyle.None;
        modalBox.Add(atlasWarnLabel);

        // --- buttons ---
        VisualElement actions = new VisualElement();
        actions.AddToClassList("modal-buttons");
        modalBox.Add(actions);
        Button cancelButton = new Button() { text = "Cancel" };
        cancelButton.AddToClassList("modal-btn");
        cancelButton.clicked += Hide;
        actions.Add(cancelButton);
        Button exportButton = new Button() { text = "Export..." };
        exportButton.AddToClassList("modal-btn");
        exportButton.clicked += RunExport;
        actions.Add(exportButton);

        parent.Add(overlay);
        overlay.BringToFront();
        ModalViewportPlacement.CentreInViewport(modalBox, parent);

        // The source must be cached before RefreshPreview, which reads previewPixels and shows the
        // empty-card message when they are null.
        BuildPreviewSource();
        RefreshPreview();
        RefreshAtlasWarning();
    }

    public void Hide()
    {
        if (engineDropdown != null) engineDropdown.ClosePopup();
        if (alphaDropdown != null) alphaDropdown.ClosePopup();
        FreePreviewTextures();
        previewPixels = null;
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
    }

    private void OnDestroy() { Hide(); }

    // -------- actions --------
    private void RunExport()
    {
        if (setExporter == null) { Report("Grass card export: not wired up."); return; }
        GrassEngine engine = CurrentEngine();
        // Anything but index 1, including a missing dropdown, means the hard profile.
        bool hard = alphaDropdown != null && alphaDropdown.GetIndex() != 1;
        bool ok = setExporter.ExportSet(engine, hard,
            normalToggle.value,
            translucencyToggle.value,
            packedToggle.value,
            windToggle.value,
            meshesToggle.value,
            readmeToggle.value);
        // When ExportSet returns false the dialog stays open with the user's choices intact.
        if (ok) Hide();
    }

    private GrassEngine CurrentEngine()
    {
        int i = engineDropdown != null ? engineDropdown.GetIndex() : 0;
        // Indices are clamped to the four engine values 0..3, so an index of 5 becomes 3.
        return (GrassEngine)Mathf.Clamp(i, 0, 3);
    }

    private void SaveMapMask()
    {
        // The whole mask is rebuilt from every toggle, and a toggle not yet built counts as off;
        // Normal, Wind and README checked give 1+8+32 = 41.
        int mask = 0;
        if (normalToggle != null && normalToggle.value) mask |= BitNormal;
        if (translucencyToggle != null && translucencyToggle.value) mask |= BitTranslucency;
        if (packedToggle != null && packedToggle.value) mask |= BitPacked;
        if (windToggle != null && windToggle.value) mask |= BitWind;
        if (meshesToggle != null && meshesToggle.value) mask |= BitMeshes;
        if (readmeToggle != null && readmeToggle.value) mask |= BitReadme;
        UserPreferences.SaveGrassExportMaps(mask);
    }

    // -------- preview --------
    // The dilated export composite is built once per open; cutout thresholding re-runs per change.
    private void BuildPreviewSource()
    {
        previewPixels = null;
        if (setExporter == null) return;
        // The composite texture is only needed for its pixels, so it is copied out and destroyed
        // right here.
        Texture2D dilated = setExporter.GetDilatedComposite();
        if (dilated == null) return;
        previewW = dilated.width;
        previewH = dilated.height;
        previewPixels = dilated.GetPixels32();
        Destroy(dilated);
    }

    private void RefreshPreview()
    {
        // Old thumbnails are destroyed on each refresh before new ones are made.
        FreePreviewTextures();
        if (previewPixels == null)
        {
            if (coverageLabel != null) coverageLabel.text = "Nothing painted yet - the preview appears once the card has paint.";
            return;
        }
        float cutoff = GrassEnginePreset.AlphaCutoff(CurrentEngine());
        // The near thumbnail uses mip 0; the far one is forced to at least level 1, so a
        // distanceMipLevel of 0 still shows a mipped result.
        nearTex = GrassMapSet.CutoutThumbnail(previewPixels, previewW, previewH, cutoff, 0);
        farTex = GrassMapSet.CutoutThumbnail(previewPixels, previewW, previewH, cutoff, Mathf.Max(1, distanceMipLevel));
        if (nearImage != null) nearImage.image = nearTex;
        if (farImage != null) farImage.image = farTex;

        // coverage remaining at the forced level vs the source
        byte[] a0 = GrassMapSet.AlphaOf(previewPixels);
        float cov0 = GrassMapSet.Coverage(a0, cutoff);
        int w = previewW, h = previewH;
        // Each MipAlpha pass produces the next level's alpha and updates w and h, so a
        // distanceMipLevel of 4 runs four passes.
        for (int m = 0; m < Mathf.Max(1, distanceMipLevel); m++)
            a0 = GrassMapSet.MipAlpha(a0, ref w, ref h);
        float covF = GrassMapSet.Coverage(a0, cutoff);
        // The advice depends on the engine: Godot is told to use Soft alpha, Unreal gets its
        // threshold settings, and Unity and All get the preserve-coverage option.
        string override_ = CurrentEngine() == GrassEngine.Godot
            ? "Godot has no preserve-coverage import option - use the Soft alpha profile there."
            : "Turn ON " + (CurrentEngine() == GrassEngine.Unreal ? "Alpha Coverage Thresholds (0,0,0," + cutoff.ToString("0.00") + ") + Preserve Border" : "Mip Maps Preserve Coverage (cutoff " + cutoff.ToString("0.0") + ")") + " on import to stop it.";
        // Loss is relative to the near coverage; with cov0 at 0.40 and covF at 0.22, lost = 1 -
        // 0.55 = 0.45, shown as 45% and coloured amber because it exceeds 0.30. Zero near coverage
        // reports no loss instead of dividing by zero.
        float lost = cov0 > 0.0001f ? 1f - covF / cov0 : 0f;
        coverageLabel.text = "Cutout coverage at cutoff " + cutoff.ToString("0.00") + ": " + Mathf.RoundToInt(cov0 * 100f) + "% near, "
            + Mathf.RoundToInt(covF * 100f) + "% at distance (" + Mathf.RoundToInt(lost * 100f) + "% thins away with naive mipmaps). " + override_;
        // StyleKeyword.Null drops the inline colour so the stylesheet colour applies again.
        coverageLabel.style.color = lost > 0.30f ? Amber : new StyleColor(StyleKeyword.Null);
    }

    private void RefreshAtlasWarning()
    {
        if (atlasWarnLabel == null) return;
        // A 2x2 atlas gives 4 variants; a missing builder gives 1.
        int variants = builder != null ? builder.atlasCellsX * builder.atlasCellsY : 1;
        GrassEngine engine = CurrentEngine();
        // Only the Unity and All targets warn, since the text concerns Unity's terrain detail
        // grass slot.
        bool warn = variants > 1 && (engine == GrassEngine.Unity || engine == GrassEngine.All);
        atlasWarnLabel.style.display = warn ? DisplayStyle.Flex : DisplayStyle.None;
        // builder is non-null here because more than one variant can only come from it.
        if (warn) atlasWarnLabel.text = "The card is a " + builder.atlasCellsX + "x" + builder.atlasCellsY + " variant sheet. Unity's Terrain " +
            "Detail Grass Texture slot maps the WHOLE image onto one quad, so every clump would show all the variants at once - use this sheet with a " +
            "custom shader or mesh details, or set Layout to 1x1 in Grass Settings for that slot. Exporting anyway is fine.";
    }

    private void FreePreviewTextures()
    {
        if (nearImage != null) nearImage.image = null;
        if (farImage != null) farImage.image = null;
        // Images are detached before their textures are destroyed, and each texture is destroyed
        // explicitly rather than left for the garbage collector.
        if (nearTex != null) { Destroy(nearTex); nearTex = null; }
        if (farTex != null) { Destroy(farTex); farTex = null; }
    }

    // -------- UI builders --------
    private Label RowLabel(string text)
    {
        Label label = new Label(text);
        label.AddToClassList("modal-message");
        label.style.marginTop = 8;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        return label;
    }

    private Toggle MapToggle(VisualElement parent, string text, int mask, int bit, string tip)
    {
        Toggle toggle = new Toggle(text);
        toggle.tooltip = tip;
        toggle.value = (mask & bit) != 0;
        CheckboxToggle.Attach(toggle, theme);
        // Every toggle change saves the full mask, not just its own bit.
        toggle.RegisterValueChangedCallback(evt => SaveMapMask());
        parent.Add(toggle);
        return toggle;
    }

    private Image PreviewImage(VisualElement parent, string caption)
    {
        VisualElement col = new VisualElement();
        col.style.marginRight = 10;
        Image image = new Image();
        // ScaleToFit keeps the card's aspect ratio inside the fixed 96 by 96 box.
        image.scaleMode = ScaleMode.ScaleToFit;
        image.style.width = 96;
        image.style.height = 96;
        image.style.borderTopWidth = 1; image.style.borderRightWidth = 1;
        image.style.borderBottomWidth = 1; image.style.borderLeftWidth = 1;
        Color border = new Color(0.28f, 0.3f, 0.34f, 1f);
        image.style.borderTopColor = border; image.style.borderRightColor = border;
        image.style.borderBottomColor = border; image.style.borderLeftColor = border;
        col.Add(image);
        Label cap = new Label(caption);
        cap.AddToClassList("modal-message");
        cap.style.fontSize = 10;
        cap.style.marginTop = 2;
        col.Add(cap);
        parent.Add(col);
        return image;
    }

    /// <summary>
    /// Logs the message and also shows it in the status bar when one is assigned.
    /// </summary>
    private void Report(string message)
    {
        Debug.LogWarning("[GrassExportDialog] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
