/*
 * Builds the PBR settings panel from named UI Toolkit elements and keeps it in sync with the
 * photo-material and base-material controllers. Initialize binds each generation control to a
 * lambda that writes into the shared PhotoParams from Params(). Each base slider calls a
 * base-material setter for whichever submesh is selected at that moment. Sliders write on every
 * change but request a preview conversion only when pointer capture ends, while toggles and the
 * metallic mode request it immediately. Refresh pushes controller state back into the controls
 * with SetValueWithoutNotify while suppressCallbacks is set, so syncing never re-enters the write
 * paths. OnDestroy removes the four event handlers that Initialize adds.
 */
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "PBR" tab's sections, wired to the same receivers the Colors tab
/// uses: photoMaterial (photo maps), baseMaterial (m/r/ao/h edits per submesh)
/// and submeshSelection (which submesh the base terms target). Also owns the
/// explicit full-quality re-run and the reset to defaults.
/// </summary>
public class PbrSettingsPanel : MonoBehaviour {

    /// <summary>
    /// Re-run the photo conversion as a preview after each adjustment.
    /// A plain field, default ON; the panel's toggle writes it directly.
    /// </summary>
    private bool liveUpdateEnabled = true;

    [Tooltip("Show the Texture Scale slider (debug: verify tiling + edge seams).")]
    public bool showTextureScale;
    /// <summary>
    /// Shows the current tile count, and RefreshScaleLabels rewrites it after each scale change or
    /// refresh.
    /// </summary>
    private Label scaleValue;

    /// <summary>
    /// Every method null-checks this controller; without it Params() hands back defaults that no
    /// controller holds, so generation edits go nowhere.
    /// </summary>
    public JalnoNor.PBR.PhotoMaterialController photoMaterial;
    /// <summary>
    /// When this is null the base sliders do nothing on change, and RefreshBaseValues shows new
    /// BaseMaterialValues defaults instead.
    /// </summary>
    public JalnoNor.PBR.SubmeshBaseMaterialController baseMaterial;
    public SubmeshSelectionController submeshSelection;
    /// <summary>
    /// Its isPainting flag gates live previews, retiling and the reapply button, and it also
    /// supplies the submesh count and the render-path flag for the warning.
    /// </summary>
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public UIThemeController theme;

    //target + warnings
    private Label targetLabel;
    private Label displayWarning;

    private Button reapplyBtn;
    private Label reapplyNote;
    private Toggle liveToggle;

    private SliderInt scaleSlider;
    private Toggle scaleSeamless;
    private Label scaleNote;
    
    //generation sliders
    private Slider normalStrength; private Label normalStrengthValue;
    /// <summary>
    /// heightIntegrate stands for the string field height.detailMode, not a bool, and the toggle
    /// maps to and from it.
    /// </summary>
    private Toggle normalFlipY, heightIntegrate;
    private Slider heightDetail; private Label heightDetailValue;
    private Slider heightMacro; private Label heightMacroValue;
    /// <summary>
    /// Created at runtime inside a host element by BuildMetallicModeSeg rather than queried from
    /// the document.
    /// </summary>
    private SegmentedControl metallicModeSeg;
    private Slider metallicAmount; private Label metallicAmountValue;
    private Slider roughBase; private Label roughBaseValue;
    private Slider roughDetail; private Label roughDetailValue;
    private Slider aoStrength; private Label aoStrengthValue;
    private Slider aoFloor; private Label aoFloorValue;
    
    //base material sliders
    private Slider baseMetallic; private Label baseMetallicValue;
    private Slider baseRough; private Label baseRoughValue;
    private Slider baseAO; private Label baseAOValue;
    private Slider baseHeight; private Label baseHeightValue;
    private Button resetBtn;
    /// <summary>
    /// True only for the duration of Refresh, and every write-path callback returns early while it
    /// is set.
    /// </summary>
    private bool suppressCallbacks;

    public void Initialize(UIDocument doc) {
        // Returning here leaves every control field null, and no event handlers are attached.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // The true argument makes the search include inactive objects.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        targetLabel = root.Q<Label>("pbr-target-label");
        displayWarning = root.Q<Label>("pbr-display-warning");
        reapplyNote = root.Q<Label>("pbr-reapply-note");
        reapplyBtn = root.Q<Button>("pbr-reapply-btn");
        if (reapplyBtn != null) reapplyBtn.clicked += ReapplyPhoto;

        liveToggle = root.Q<Toggle>("pbr-live-toggle");
        if (liveToggle != null) {
            // initial = the field's current value (ON by default)
            liveToggle.SetValueWithoutNotify(liveUpdateEnabled);
            // Only stores the flag, so switching live back on does not re-run anything until the
            // next edit.
            liveToggle.RegisterValueChangedCallback(e => liveUpdateEnabled = e.newValue);
            CheckboxToggle.Attach(liveToggle, theme);
        }

        resetBtn = root.Q<Button>("pbr-reset-defaults-btn");
        if (resetBtn != null)
            resetBtn.clicked += ResetGenerationDefaults;

        // All controls are queried and bound before the single Refresh at the end of Initialize,
        // so that call can populate every one of them.
        WireScale(root);
        
        normalStrength = root.Q<Slider>("pbr-normal-strength-slider");
        normalStrengthValue = root.Q<Label>("pbr-normal-strength-value");
        // Params() is evaluated inside the lambda on each change, so edits land in whatever
        // parameters object is current, including one that ResetGenerationDefaults has since
        // replaced.
        Bind(normalStrength, normalStrengthValue, "F1", v => Params().normal.strength = v);
        normalFlipY = root.Q<Toggle>("pbr-normal-flipy-toggle");
        BindToggle(normalFlipY, v => Params().normal.flipY = v);

        
        heightIntegrate = root.Q<Toggle>("pbr-height-integrate-toggle");
        // Checked stores "integrate" and unchecked stores "highpass"; Refresh shows the box
        // checked only for exactly "integrate".
        BindToggle(heightIntegrate, v => Params().height.detailMode = v ? "integrate" : "highpass");
        heightDetail = root.Q<Slider>("pbr-height-detail-slider");
        heightDetailValue = root.Q<Label>("pbr-height-detail-value");
        // Two decimals here versus one for normal strength, so 0.5 displays as "0.50" while a
        // normal strength of 2.5 displays as "2.5".
        Bind(heightDetail, heightDetailValue, "F2", v => Params().height.detailAmount = v);
        heightMacro = root.Q<Slider>("pbr-height-macro-slider");
        heightMacroValue = root.Q<Label>("pbr-height-macro-value");
        Bind(heightMacro, heightMacroValue, "F2", v => Params().height.macroAmount = v);

        metallicAmount = root.Q<Slider>("pbr-metallic-slider");
        metallicAmountValue = root.Q<Label>("pbr-metallic-value");
        Bind(metallicAmount, metallicAmountValue, "F2", v => Params().metallic.uniformValue = v);
        roughBase = root.Q<Slider>("pbr-rough-base-slider");
        roughBaseValue = root.Q<Label>("pbr-rough-base-value");
        Bind(roughBase, roughBaseValue, "F2", v => Params().roughness.baseValue = v);
        roughDetail = root.Q<Slider>("pbr-rough-detail-slider");
        roughDetailValue = root.Q<Label>("pbr-rough-detail-value");
        Bind(roughDetail, roughDetailValue, "F2", v => Params().roughness.detailAmount = v);
        aoStrength = root.Q<Slider>("pbr-ao-strength-slider");
        aoStrengthValue = root.Q<Label>("pbr-ao-strength-value");
        Bind(aoStrength, aoStrengthValue, "F2", v => Params().ao.strength = v);
        aoFloor = root.Q<Slider>("pbr-ao-floor-slider");
        aoFloorValue = root.Q<Label>("pbr-ao-floor-value");
        Bind(aoFloor, aoFloorValue, "F2", v => Params().ao.floor = v);
        BuildMetallicModeSeg(root);

        baseMetallic = root.Q<Slider>("pbr-base-metallic-slider");
        baseMetallicValue = root.Q<Label>("pbr-base-metallic-value");
        // The lambda dereferences baseMaterial without a check, because BindBase's callback
        // returns before calling it when baseMaterial is null.
        BindBase(baseMetallic, baseMetallicValue, (i, v) => baseMaterial.SetMetallic(i, v));
        baseRough = root.Q<Slider>("pbr-base-rough-slider");
        baseRoughValue = root.Q<Label>("pbr-base-rough-value");
        BindBase(baseRough, baseRoughValue, (i, v) => baseMaterial.SetRough(i, v));
        baseAO = root.Q<Slider>("pbr-base-ao-slider");
        baseAOValue = root.Q<Label>("pbr-base-ao-value");
        BindBase(baseAO, baseAOValue, (i, v) => baseMaterial.SetAO(i, v));
        baseHeight = root.Q<Slider>("pbr-base-height-slider");
        baseHeightValue = root.Q<Label>("pbr-base-height-value");
        BindBase(baseHeight, baseHeightValue, (i, v) => baseMaterial.SetHeight(i, v));
        // Any of these events redraws the whole panel, including a selection change, because the
        // base sliders must show the newly selected submesh's values.
        if (submeshSelection != null) submeshSelection.OnSelectionChanged += OnSelectionChanged;
        if (baseMaterial != null) baseMaterial.OnChanged += Refresh;
        if (photoMaterial != null) photoMaterial.OnApplied += Refresh;
        if (photoMaterial != null) photoMaterial.OnParametersChanged += Refresh;
        Refresh();
    }

    void OnDestroy() {
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= OnSelectionChanged;

        if (baseMaterial != null) baseMaterial.OnChanged -= Refresh;
        if (photoMaterial != null) photoMaterial.OnApplied -= Refresh;
        if (photoMaterial != null) photoMaterial.OnParametersChanged -= Refresh;
    }


    /// <summary>
    /// The index is ignored because Refresh reads the selection again through SelectedSubmesh.
    /// </summary>
    private void OnSelectionChanged(int index) => Refresh();

    private PhotoParams Params()
    {
        // Without a controller each call returns a fresh default that is stored nowhere, so reads
        // show defaults and writes are dropped.
        if (photoMaterial == null) return PhotoParams.AppDefault();
        if (photoMaterial.parameters == null)
            photoMaterial.parameters = PhotoParams.AppDefault();
        return photoMaterial.parameters;
    }

    private void BuildMetallicModeSeg(VisualElement root) {
        VisualElement host = root.Q("pbr-metallic-mode-seg");
        if (host == null) return;
        metallicModeSeg = new SegmentedControl(theme);
        // Guarded like the other callbacks so nothing is written while Refresh is syncing the
        // segment.
        metallicModeSeg.onChange = value => {
            if (suppressCallbacks) return;
            Params().metallic.mode = value;
            // Updates the uniform slider's enabled state before the preview runs, so the UI
            // reflects the new mode immediately.
            RefreshMetallicNote();
            RequestLiveUpdate();
        };
        // The option values "off", "uniform" and "auto" are the strings stored in metallic.mode,
        // and RefreshMetallicNote compares against "uniform". The initial selection comes from the
        // current parameters.
        host.Add(metallicModeSeg.Build(new List<SegmentedControl.Option> {
            new SegmentedControl.Option { value = "off", label = "Off",
                tooltip = "No metal. Correct for almost every photographed material." },
            new SegmentedControl.Option { value = "uniform", label = "Uniform",
                tooltip = "One value everywhere - use when you KNOW the whole surface is metal." },
            new SegmentedControl.Option { value = "auto", label = "Auto",
                tooltip = "Guess from the photo: desaturated, high-contrast, bright areas read as metal. An assist, not an answer." },
        }, Params().metallic.mode));
    }

    private void WireScale(VisualElement root) {
        VisualElement scaleSection = root.Q<VisualElement>("pbr-scale-section");
        scaleSlider = root.Q<SliderInt>("pbr-scale-slider");
        scaleValue = root.Q<Label>("pbr-scale-value");
        scaleNote = root.Q<Label>("pbr-scale-note");
        // Hiding the section only affects display; the slider and toggle are still wired and
        // refreshed.
        if (scaleSection != null)
            scaleSection.style.display = showTextureScale
                ? DisplayStyle.Flex : DisplayStyle.None;

        if (scaleSlider != null)
        {
            // Tile counts are limited to 1 through 32.
            scaleSlider.lowValue = 1;
            scaleSlider.highValue = 32;
            // While dragging, each step only sets the tile count and relabels; saving and retiling
            // wait for CommitScale.
            scaleSlider.RegisterValueChangedCallback(e => {
                if (suppressCallbacks || photoMaterial == null)
                    return;
                photoMaterial.SetPhotoTiles(e.newValue);
                RefreshScaleLabels();
            });
            // Commits on pointer release, and on any key release so keyboard nudges also take
            // effect.
            scaleSlider.RegisterCallback<PointerCaptureOutEvent>(_ => CommitScale());
            scaleSlider.RegisterCallback<KeyUpEvent>(_ => CommitScale());
        }

        scaleSeamless = root.Q<Toggle>("pbr-scale-seamless-toggle");
        if (scaleSeamless != null)
        {
            CheckboxToggle.Attach(scaleSeamless, theme);
            scaleSeamless.RegisterValueChangedCallback(e =>
            {
                if (suppressCallbacks) return;
                // Stored as "make" or "off". Unlike the tile count, this goes through a preview
                // conversion rather than a retile.
                Params().global.seamless = e.newValue ? "make" : "off";
                RefreshScaleLabels();
                RequestLiveUpdate();
            });
        }
    }

    private void CommitScale()
    {
        if (photoMaterial != null)
        {
            // Saves photoTilesU, the U count, as the preference. This happens even when the retile
            // that follows is gated off.
            UserPreferences.SavePhotoMaterialTiles(photoMaterial.photoTilesU);
        }
        RequestRetile();
    }

    /// <summary>
    /// Re-applies only the current tiling, so the scale slider moves the
    /// surface without re-dispatching a full photo-to-PBR run.
    /// </summary>
    private void RequestRetile()
    {
        if (suppressCallbacks || photoMaterial == null
              || !photoMaterial.CanReapplyTiling()) return;
        // Retiling is skipped when no model is being painted, even if the controller says tiling
        // can be re-applied.
        if (paintEngine == null || !paintEngine.isPainting) return;
        photoMaterial.ReapplyTiling();
    }

    private void RefreshScaleLabels()
    {
        // Falls back to 1 without a controller, which selects the single-copy note below.
        int tiles = photoMaterial != null ? photoMaterial.photoTilesU : 1;
        if (scaleValue != null)
            scaleValue.text = tiles.ToString();

        // The slider is disabled whenever retiling is impossible. The note then distinguishes a
        // photo applied to a different mesh (lastResult set) from no photo applied at all.
        bool canRetile = photoMaterial != null && photoMaterial.CanReapplyTiling();
        if (scaleSlider != null)
            scaleSlider.SetEnabled(canRetile);

        if (scaleNote == null) return;
        if (!canRetile)
        {
            bool hasResult = photoMaterial != null
                               && photoMaterial.lastResult != null;
            scaleNote.text = hasResult
                        ? "Scale follows the mesh the photo was applied to. Select that mesh, or apply a photo to this one, to scale it here."
                        : "Apply a photo first (Settings > PHOTOPBR) - then this re-scales it without re-running anything.";
            return;
        }
        if (tiles <= 1)
        {
            scaleNote.text = "One copy stretched over the whole UV map. Raise this to repeat a material - a brick photo at 8 becomes a brick wall.";
            return;
        }
        // With 8 tiles and seamless stored as "make", the note reads "8 across and 8 down,
        // repaired to tile."
        bool seamless = Params().global.seamless == "make";
        string n = tiles.ToString();
        scaleNote.text = seamless
            ? $"{n} across and {n} down, repaired to tile."
            : $"{n} across and {n} down. Seeing a grid? Turn on \"Make it tile\".";
    }

    /// <summary>
    /// Updates parameters and the value label on every change but requests the conversion only when
    /// the drag ends, so a drag does not start one run per step.
    /// </summary>
    private void Bind(Slider s, Label valueLabel, string format, System.Action<float> apply) {
        if (s == null) return;
        s.RegisterValueChangedCallback(e => {
            if (suppressCallbacks) return;
            apply(e.newValue);
            if (valueLabel != null) valueLabel.text = e.newValue.ToString(format);
        });
        s.RegisterCallback<PointerCaptureOutEvent>(_ => RequestLiveUpdate());
    }

    private void BindToggle(Toggle t, System.Action<bool> apply) {
        if (t == null) return;
        // Gives the toggle the themed checkbox look before its change callback is registered.
        CheckboxToggle.Attach(t, theme);
        t.RegisterValueChangedCallback(e => {
            if (suppressCallbacks) return;
            apply(e.newValue);
            RequestLiveUpdate();  // discrete control: no drag to wait for
        });
    }

    /// <summary>
    /// Runs a preview conversion (ApplyPhoto(true)) only when live updates are on, a source photo
    /// exists and a model is being painted.
    /// </summary>
    private void RequestLiveUpdate() {
        if (suppressCallbacks) return;
        if (!liveUpdateEnabled) return;
        if (photoMaterial == null || photoMaterial.sourcePhoto == null) return;
        if (paintEngine == null || !paintEngine.isPainting) return;
        photoMaterial.ApplyPhoto(true);
    }

    /// <summary>
    /// Writes to the submesh selected when each change arrives. It requests no photo re-run because
    /// base edits go straight to the controller.
    /// </summary>
    private void BindBase(Slider s, Label valueLabel, System.Action<int, float> apply) {
        if (s == null) return;
        s.RegisterValueChangedCallback(e => {
            if (suppressCallbacks || baseMaterial == null) return;
            apply(SelectedSubmesh(), e.newValue);
            if (valueLabel != null) valueLabel.text = e.newValue.ToString("F2");
        });
    }

    // ---------------------------------------------------------------
    // Refresh - rebuilds every widget from current state. Both the
    // initial build and each OnChanged/OnApplied event route here.
    // suppressCallbacks guards against slider -> callback -> refresh
    // -> SetValueWithoutNotify feedback loops.
    // ---------------------------------------------------------------

    /// <summary>
    /// The submesh a base-* slider reads from and writes to. Falls back to
    /// sub-mesh 0 when there is no selection component or nothing is selected (-1).
    /// </summary>
    private int SelectedSubmesh() {
        if (submeshSelection == null) return 0;
        int i = submeshSelection.SelectedIndex;
        return i >= 0 ? i : 0;
    }

    /// <summary>Rebuilds every widget from current state; suppressed while syncing to avoid feedback loops.</summary>
    public void Refresh() {
        // Set before any silent set. The finally block clears it even if a step throws, since a
        // flag left on would make every control ignore input.
        suppressCallbacks = true;
        try {
            PhotoParams p = Params();

            if (scaleSlider != null && photoMaterial != null)
                scaleSlider.SetValueWithoutNotify(photoMaterial.photoTilesU);
            if (scaleSeamless != null)
            {
                scaleSeamless.SetValueWithoutNotify(p.global.seamless == "make");
                // Called after each silent set because SetValueWithoutNotify raises no change
                // event that could update the themed visuals.
                CheckboxToggle.Refresh(scaleSeamless, theme);
            }
            RefreshScaleLabels();
            
            SetSlider(normalStrength, normalStrengthValue, p.normal.strength, "F1");
            if (normalFlipY != null) {
                normalFlipY.SetValueWithoutNotify(p.normal.flipY);
                CheckboxToggle.Refresh(normalFlipY, theme);
            }
            if (heightIntegrate != null) {
                heightIntegrate.SetValueWithoutNotify(p.height.detailMode == "integrate");
                CheckboxToggle.Refresh(heightIntegrate, theme);

            }
            SetSlider(heightDetail, heightDetailValue, p.height.detailAmount, "F2");
            SetSlider(heightMacro, heightMacroValue, p.height.macroAmount, "F2");
            
            // metallicModeSeg exists only if its host element was found.
            if (metallicModeSeg != null)
                metallicModeSeg.SetValue(p.metallic.mode);
            
            SetSlider(metallicAmount, metallicAmountValue, p.metallic.uniformValue, "F2");
            SetSlider(roughBase, roughBaseValue, p.roughness.baseValue, "F2");
            SetSlider(roughDetail, roughDetailValue, p.roughness.detailAmount, "F2");
            SetSlider(aoStrength, aoStrengthValue, p.ao.strength, "F2");
            SetSlider(aoFloor, aoFloorValue, p.ao.floor, "F2");

            // The base values are re-read for the current selection, which is what makes a
            // selection change show that submesh's numbers.
            RefreshBaseValues();
            RefreshLabels();
            
            RefreshMetallicNote();
        }
        finally {
            suppressCallbacks = false;
        }
    }

    /// <summary>Syncs base-material slider values to the selected sub-mesh, without extra refresh side-effects.</summary>
    private void RefreshBaseValues() {
        // PeekValues is used for the currently selected submesh; a null result means no values are
        // available for it.
        BaseMaterialValues v = baseMaterial != null
            ? baseMaterial.PeekValues(SelectedSubmesh())
            : null;
        if (v == null) v = new BaseMaterialValues();  // no component / no submesh: identical defaults
        SetSlider(baseMetallic, baseMetallicValue, v.metallic, "F2");
        SetSlider(baseRough, baseRoughValue, v.rough, "F2");
        SetSlider(baseAO, baseAOValue, v.ao, "F2");
        SetSlider(baseHeight, baseHeightValue, v.height, "F2");
    }

    /// <summary>Updates target/warning/reapply labels (model present, SMP render path, photo loaded).</summary>
    private void RefreshLabels() {
        bool painting = paintEngine != null && paintEngine.isPainting;
        if (targetLabel != null) {
            // Index 2 of 5 submeshes gives "Mesh 3 of 5". Max keeps the count at least 1, so a
            // count of 0 reads "Mesh 1 of 1".
            targetLabel.text = painting
                ? "Mesh " + (SelectedSubmesh() + 1) + " of " + Mathf.Max(1, paintEngine.GetSubmeshCount())
                : "No model";
        }
        if (displayWarning != null) {
            bool pbrRenderPath = paintEngine != null && paintEngine.useSmpPbrDisplay;
            // The warning appears only while painting when the useSmpPbrDisplay flag is off.
            displayWarning.style.display = painting && !pbrRenderPath
                ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // This checks only that a source photo is loaded, not that a conversion has produced a
        // result.
        bool hasResult = photoMaterial != null && photoMaterial.sourcePhoto != null;
        if (reapplyBtn != null) reapplyBtn.SetEnabled(painting && hasResult);
        if (reapplyNote != null) {
            if (!hasResult)
                reapplyNote.text = "No photo loaded yet - open Settings > PHOTOPBR first.";
            else if (photoMaterial.lastRunWasProxy)
                reapplyNote.text = "Showing a reduced-resolution preview. Press this for the full-size result.";
            else
                reapplyNote.text = "Full quality. Re-runs the photo at its real size.";
        }
    }

    /// <summary>Enables/disables uniform metallic amount based on whether the mode is Uniform.</summary>
    private void RefreshMetallicNote() {
        if (metallicAmount == null) return;
        // The uniform value stays visible but can only be edited in "uniform" mode.
        metallicAmount.SetEnabled(Params().metallic.mode == "uniform");
    }

    // ---------------------------------------------------------------
    // Re-run. ReapplyPhoto runs the photo at full size on an explicit
    // click; live updates only ever produce the reduced preview.
    // The reset is the safe exit from a bad combination of sliders.
    // ---------------------------------------------------------------

    private void SetSlider(Slider s, Label valueLabel, float value, string format) {
        // Silent on purpose: Refresh relies on this raising no callbacks. The label still updates
        // even when the slider is missing.
        if (s != null) s.SetValueWithoutNotify(value);
        if (valueLabel != null) valueLabel.text = value.ToString(format);
    }

    private void ReapplyPhoto() {
        if (photoMaterial == null || photoMaterial.sourcePhoto == null) {
            Report("Open Settings > PHOTOPBR and choose a photo first.");
            return;
        }
        // A full-size run (false). It is not gated on the live flag or on painting here; the
        // button's enabled state handles painting.
        photoMaterial.ApplyPhoto(false);
    }

    private void ResetGenerationDefaults() {
        if (photoMaterial == null) return;
        // Replaces the whole parameters object with defaults. Base-material values are untouched,
        // and no conversion is requested.
        photoMaterial.parameters = PhotoParams.AppDefault();
        // Refresh runs under suppression, so pushing the defaults into the controls does not start
        // a preview.
        Refresh();
        Report("PBR From Photos settings reset. Press Apply Full Quality to see it.");
    }

    private void Report(string message) {
        // Messages are dropped silently when no status bar is assigned.
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
