/*
 * A UI Toolkit panel binds named controls to a per-mesh base material backend and to the paint
 * engine's view settings. Initialize looks up the elements, builds the display toggle and tint
 * swatch, wires the sliders and buttons, subscribes to backend, selection and engine events, and
 * then calls Refresh. Edits flow from the callbacks to the backend, always for the mesh that
 * TargetIndex picks. Backend and engine events call Refresh, which reads the values back into the
 * controls without notifying. The refreshing flag keeps the metallic and rough handlers from
 * writing while that happens, and OnDestroy removes the same handlers Initialize added.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class BaseMaterialPanel : MonoBehaviour
{
    /// <summary>
    /// Holds per-mesh metallic, rough, tint and presets; Initialize overwrites whatever the
    /// inspector assigned here.
    /// </summary>
    public JalnoNor.PBR.SubmeshBaseMaterialController baseMaterial;
    public SubmeshSelectionController submeshSelection;
    /// <summary>
    /// The engine, status bar, seeder and theme are never set by Initialize, so they must be
    /// assigned beforehand; every use checks them for null.
    /// </summary>
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    /// <summary>
    /// When left unassigned, BuildDisplayToggle searches the scene for one, including inactive
    /// objects.
    /// </summary>
    public UIThemeController theme;
    public ImportedPbrChannelSeeder pbrSeeder;

    SegmentedControl displaySeg;
    Label displayNote;

    Label targetLabel;
    Slider metallicSlider, roughSlider, normalSlider, reflectSlider;
    Label metallicValue, roughValue, normalValue, reflectValue;
    Label normalNote, coveredNote, reflectNote;
    VisualElement tintRow, tintSwatch;
    Label tintNote;
    Button plasticButton, metalButton, matteButton, polishedButton, applyAllButton, resetButton;

    /// <summary>
    /// Before any preset button is pressed this holds the enum's default value, and Apply All and
    /// its button text use that.
    /// </summary>
    JalnoNor.PBR.BaseMaterialPreset.Kind lastPreset;
    /// <summary>
    /// True only while Refresh runs; the metallic and rough handlers return early while it is set.
    /// </summary>
    bool refreshing;

    /// <summary>
    /// The backend and selection are stored before the document check, so they stay set even when
    /// there is no UI. Each Q lookup yields null for a missing name, and every later use of an
    /// element checks for that.
    /// </summary>
    public void Initialize(UIDocument doc, JalnoNor.PBR.SubmeshBaseMaterialController backend, SubmeshSelectionController selection)
    {
        baseMaterial = backend;
        submeshSelection = selection;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        displayNote = root.Q<Label>("basemat-display-note");
        targetLabel = root.Q<Label>("basemat-target-label");
        metallicSlider = root.Q<Slider>("basemat-metallic-slider");
        metallicValue = root.Q<Label>("basemat-metallic-value");
        roughSlider = root.Q<Slider>("basemat-rough-slider");
        roughValue = root.Q<Label>("basemat-rough-value");
        normalSlider = root.Q<Slider>("basemat-normal-slider");
        normalValue = root.Q<Label>("basemat-normal-value");
        normalNote = root.Q<Label>("basemat-normal-note");
        coveredNote = root.Q<Label>("basemat-covered-note");
        reflectSlider = root.Q<Slider>("basemat-reflect-slider");
        reflectValue = root.Q<Label>("basemat-reflect-value");
        reflectNote = root.Q<Label>("basemat-reflect-note");
        tintRow = root.Q<VisualElement>("basemat-tint-row");
        tintNote = root.Q<Label>("basemat-tint-note");
        plasticButton = root.Q<Button>("basemat-preset-plastic-btn");
        metalButton = root.Q<Button>("basemat-preset-metal-btn");
        matteButton = root.Q<Button>("basemat-preset-matte-btn");
        polishedButton = root.Q<Button>("basemat-preset-polished-btn");
        applyAllButton = root.Q<Button>("basemat-apply-all-btn");
        resetButton = root.Q<Button>("basemat-reset-btn");

        BuildDisplayToggle(root);
        BuildTintSwatch();

        if (metallicSlider != null) metallicSlider.RegisterValueChangedCallback(e => OnMetallicChanged(e.newValue));
        if (roughSlider != null) roughSlider.RegisterValueChangedCallback(e => OnRoughChanged(e.newValue));
        if (normalSlider != null)
        {
            // The saved strength falls back to the engine's current value, or 1 with no engine,
            // and is pushed to the engine and the slider without notifying so startup does not
            // re-save it.
            float saved = UserPreferences.GetNormalStrength(
                paintEngine != null ? paintEngine.normalStrength : 1f);
            if (paintEngine != null) paintEngine.SetNormalStrength(saved);
            normalSlider.SetValueWithoutNotify(saved);
            if (normalValue != null) normalValue.text = saved.ToString("0.00");
            normalSlider.RegisterValueChangedCallback(e => OnNormalStrengthChanged(e.newValue));
        }
        if (reflectSlider != null)
        {
            // Reflections are not read from preferences; the slider simply starts at the engine's
            // current value.
            float current = paintEngine != null ? paintEngine.envReflections : 1f;
            reflectSlider.SetValueWithoutNotify(current);
            if (reflectValue != null) reflectValue.text = current.ToString("0.00");
            reflectSlider.RegisterValueChangedCallback(e => OnReflectionsChanged(e.newValue));
        }

        WirePreset(plasticButton, JalnoNor.PBR.BaseMaterialPreset.Kind.AllPlastic);
        WirePreset(metalButton, JalnoNor.PBR.BaseMaterialPreset.Kind.AllMetal);
        WirePreset(matteButton, JalnoNor.PBR.BaseMaterialPreset.Kind.Matte);
        WirePreset(polishedButton, JalnoNor.PBR.BaseMaterialPreset.Kind.Polished);

        if (applyAllButton != null) applyAllButton.clicked += OnApplyAll;
        if (resetButton != null) resetButton.clicked += OnReset;

        if (applyAllButton != null) applyAllButton.tooltip = "Apply the last preset you pressed to every mesh in the model.";
        if (resetButton != null) resetButton.tooltip = "Return this mesh to the neutral defaults (non-metal, medium roughness).";

        // These subscriptions must match the removals in OnDestroy method for method, or handlers
        // stay attached to the backend and engine.
        if (baseMaterial != null) baseMaterial.OnChanged += Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged += OnSelectionChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += Refresh;
            paintEngine.OnPaintCleared += Refresh;
        }

        // Populates every control from the current state once the wiring is done.
        Refresh();
    }

    void OnDestroy()
    {
        if (baseMaterial != null) baseMaterial.OnChanged -= Refresh;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= OnSelectionChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= Refresh;
            paintEngine.OnPaintCleared -= Refresh;
        }
    }

    void OnSelectionChanged(int index) { Refresh(); }

    /// <summary>
    /// Returns -1 when there is no engine or no submesh; otherwise the selection, falling back to 0
    /// when there is no selection controller or the index is out of range. With 3 submeshes, a
    /// selection of 5 or -1 both give 0.
    /// </summary>
    int TargetIndex()
    {
        if (paintEngine == null || paintEngine.GetSubmeshCount() <= 0) return -1;
        if (submeshSelection == null) return 0;
        int n = submeshSelection.SelectedIndex;
        if (n < 0 || n >= paintEngine.GetSubmeshCount()) return 0;
        return n;
    }

    void BuildDisplayToggle(VisualElement root)
    {
        VisualElement seg = root.Q("basemat-display-seg");
        if (seg == null) return;
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        // The starting mode comes from the engine flag, and ApplyDisplay re-applies it so the
        // engine and the backend agree before the control is shown.
        bool pbr = paintEngine != null && paintEngine.useSmpPbrDisplay;
        ApplyDisplay(pbr);
        displaySeg = new SegmentedControl(theme);
        // Only the value "on" turns the display on; any other value turns it off.
        displaySeg.onChange = v => OnDisplayChanged(v == "on");
        seg.Add(displaySeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "off", label = "Off", tooltip = "The normal display. Everything looks exactly as it always has." },
            new SegmentedControl.Option { value = "on", label = "On", tooltip = "Show the model through the PBR shader: substrate tint and painted PBR channels become visible." },
        }, pbr ? "on" : "off"));
    }

    // How many meshes were actually switched. Meshes with nothing painted yet
    // are deliberately not part of this - see PaintEngine.SetSmpPbrDisplay.
    int ApplyDisplay(bool on)
    {
        if (paintEngine == null) return 0;
        int switched = paintEngine.SetSmpPbrDisplay(on);
        if (baseMaterial != null)
        {
            // A mesh whose material has never been shared (nothing painted on
            // it) needs its base controller to rebuild under the new mode.
            baseMaterial.InvalidateMaterialCache();
            // Runs after the cache is invalidated so that every mesh is rebuilt under the new
            // mode.
            baseMaterial.ReapplyAll();
        }
        return switched;
    }

    void OnDisplayChanged(bool on)
    {
        if (paintEngine == null) return;
        // The status reports the count of meshes switched; when none switched and no model is
        // loaded, it says the mode will apply on load. For example, 3 switched gives "PBR display
        // on - 3 mesh(es) switched."
        int n = ApplyDisplay(on);
        if (statusBar != null)
        {
            if (n > 0) statusBar.SetStatus("PBR display " + (on ? "on" : "off") + " - " + n + " mesh(es) switched.");
            else if (paintEngine.GetSubmeshCount() <= 0) statusBar.SetStatus("PBR display " + (on ? "on" : "off") + " - it will apply when you load a model.");
            else statusBar.SetStatus("PBR display " + (on ? "on" : "off") + ".");
        }
        // Updates the notes and enabled states, which depend on the new display flag.
        Refresh();
    }

    void BuildTintSwatch()
    {
        if (tintRow == null) return;
        // A swatch rather than a slider: substrate color is chosen, not tuned.
        // The color is taken from the brush, so it lives on the in-viewport
        // control panel where the brush lives - this panel keeps only the
        // readout of what is there now.
        tintSwatch = new VisualElement();
        // A 22-pixel square with an 11-pixel corner radius draws as a circle.
        tintSwatch.style.width = 22f;
        tintSwatch.style.height = 22f;
        tintSwatch.style.marginRight = 10f;
        tintSwatch.style.borderTopLeftRadius = 11f;
        tintSwatch.style.borderTopRightRadius = 11f;
        tintSwatch.style.borderBottomLeftRadius = 11f;
        tintSwatch.style.borderBottomRightRadius = 11f;
        tintSwatch.style.borderTopWidth = 1f;
        tintSwatch.style.borderBottomWidth = 1f;
        tintSwatch.style.borderLeftWidth = 1f;
        tintSwatch.style.borderRightWidth = 1f;
        Color border = new Color(1f, 1f, 1f, 0.35f);
        tintSwatch.style.borderTopColor = border;
        tintSwatch.style.borderBottomColor = border;
        tintSwatch.style.borderLeftColor = border;
        tintSwatch.style.borderRightColor = border;
        // Refresh only dims the swatch and never disables it, so clicks always arrive here and
        // OnTintSwatchClicked decides whether to report or apply.
        tintSwatch.RegisterCallback<ClickEvent>(e => OnTintSwatchClicked());
        tintRow.Add(tintSwatch);
    }

    void WirePreset(Button button, JalnoNor.PBR.BaseMaterialPreset.Kind kind)
    {
        if (button == null) return;
        button.tooltip = JalnoNor.PBR.BaseMaterialPreset.Description(kind);
        button.clicked += () => OnPresetClicked(kind);
    }

    void OnMetallicChanged(float v)
    {
        // Skips writes while Refresh is pushing values, and does nothing when no model is loaded.
        if (refreshing || baseMaterial == null) return;
        int n = TargetIndex();
        if (n < 0) return;
        baseMaterial.SetMetallic(n, v);
    }

    void OnRoughChanged(float v)
    {
        if (refreshing || baseMaterial == null) return;
        int n = TargetIndex();
        if (n < 0) return;
        baseMaterial.SetRough(n, v);
    }

    public void OnNormalStrengthChanged(float v)
    {
        // A view setting for the whole model, so it belongs to no mesh and
        // drives nothing the user has painted - see SetNormalStrength.
        if (paintEngine != null) paintEngine.SetNormalStrength(v);
        // Saved on every change; Initialize reads this value back on the next start.
        UserPreferences.SaveNormalStrength(v);
        if (normalValue != null) normalValue.text = v.ToString("0.00");
    }

    public void OnReflectionsChanged(float v)
    {
        // A view setting for the whole model, so it belongs to no mesh and
        // writes to no base controller - see SetEnvReflections.
        if (paintEngine != null) paintEngine.SetEnvReflections(v);
        // Unlike normal strength, this value is not written to preferences.
        if (reflectValue != null) reflectValue.text = v.ToString("0.00");
    }

    void OnTintSwatchClicked()
    {
        if (baseMaterial == null || paintEngine == null) return;
        int n = TargetIndex();
        if (n < 0) return;
        // An unsupported mesh gets a status message instead of a tint.
        if (!baseMaterial.TintIsSupported(n))
        {
            if (statusBar != null) statusBar.SetStatus("The substrate tint needs the PBR display turned on for this mesh.");
            return;
        }
        // The color under the paint is the brush color - picking a separate,
        // panel-local one made the two easy to confuse for no benefit.
        baseMaterial.SetAlbedoTint(n, paintEngine.brushColor);
    }

    void OnPresetClicked(JalnoNor.PBR.BaseMaterialPreset.Kind kind)
    {
        if (baseMaterial == null) return;
        int n = TargetIndex();
        if (n < 0) { if (statusBar != null) statusBar.SetStatus("Load a model first."); return; }
        // Remembered before applying, so Apply All and its button label use this preset next.
        lastPreset = kind;
        baseMaterial.ApplyPreset(n, kind);
    }

    void OnApplyAll()
    {
        if (baseMaterial == null) return;
        // The target index serves only as a model-loaded check; the preset goes to every mesh.
        if (TargetIndex() < 0) { if (statusBar != null) statusBar.SetStatus("Load a model first."); return; }
        baseMaterial.ApplyPresetToAll(lastPreset);
    }

    void OnReset()
    {
        if (baseMaterial == null) return;
        int n = TargetIndex();
        if (n < 0) return;
        baseMaterial.ResetSubmesh(n);
    }

    public void Refresh()
    {
        refreshing = true;
        int n = TargetIndex();
        bool hasTarget = n >= 0 && baseMaterial != null;

        if (targetLabel != null)
        {
            // The label is 1-based: index 0 of 3 submeshes reads "Mesh 1 of 3".
            if (!hasTarget) targetLabel.text = "No model";
            else if (paintEngine != null) targetLabel.text = "Mesh " + (n + 1) + " of " + paintEngine.GetSubmeshCount();
            else targetLabel.text = "Mesh " + (n + 1);
        }

        // With no target, or when PeekValues returns null, a fresh BaseMaterialValues supplies the
        // defaults that the controls show.
        JalnoNor.PBR.BaseMaterialValues values = hasTarget ? baseMaterial.PeekValues(n) : null;
        if (values == null) values = new JalnoNor.PBR.BaseMaterialValues();

        if (metallicSlider != null) metallicSlider.SetValueWithoutNotify(values.metallic);
        if (metallicValue != null) metallicValue.text = values.metallic.ToString("0.00");
        if (roughSlider != null) roughSlider.SetValueWithoutNotify(values.rough);
        if (roughValue != null) roughValue.text = values.rough.ToString("0.00");
        bool tintSettable = hasTarget && baseMaterial.TintIsSupported(n);
        if (tintSwatch != null)
        {
            tintSwatch.style.backgroundColor = values.albedo;
            // Dimmed rather than disabled, so the click handler can still explain why no tint was
            // set.
            tintSwatch.style.opacity = tintSettable ? 1f : 0.4f;
            tintSwatch.tooltip = tintSettable
                ? "The color under your paint. Click to take the current brush color."
                : "Needs the PBR display turned on for this mesh.";
        }
        if (tintNote != null)
        {
            tintNote.text = tintSettable
                ? "The color under your paint. Click the swatch to take the current brush color."
                : "This mesh is on its original material, which has nowhere to store a substrate color. Metallic and Roughness still work.";
        }

        // The note below the Reflections slider stops promising the environment
        // the shader does not sample while the display is off.
        bool pbr = paintEngine != null && paintEngine.useSmpPbrDisplay;
        if (reflectNote != null)
        {
            reflectNote.text = pbr
                ? "How much of the studio environment the surface reflects. Turn it down for the matte look most model viewers ship; turn it up for real mirror metal. A view setting for the whole model - it changes nothing you have painted and is not saved."
                : "Needs PBR Display on. With it off the model is on its original material, which has its reflections zeroed by design.";
        }

        // A model that imported its own maps paints Metallic/Rough as the masks,
        // and those maps then read full-strength everywhere these base values
        // are not painted - "too high/low" only meant unpainted areas. Writing
        // through the controller keeps the number for if those maps are ever
        // discarded, so having nothing painted is the point.
        bool covered = false;
        // Coverage is checked only when a target, an engine and a seeder are all present;
        // otherwise the note stays hidden.
        if (hasTarget && paintEngine != null && pbrSeeder != null)
            covered = pbrSeeder.ScalarBaseIsCovered(paintEngine.GetPaintManagerByIndex(n));
        if (coveredNote != null)
        {
            coveredNote.style.display = covered ? DisplayStyle.Flex : DisplayStyle.None;
            if (covered) coveredNote.text = "This mesh imported its own metallic and roughness maps, and they cover the whole surface - so these base values sit underneath them and cannot show. Paint the Metallic or Rough channel to change the surface, or turn off Import PBR Maps in Settings and re-import to start from bare base values.";
        }
        // Covered meshes lock metallic, rough and the four presets, while Apply All and Reset stay
        // enabled whenever a target exists.
        SetEnabled(metallicSlider, hasTarget && !covered);
        SetEnabled(roughSlider, hasTarget && !covered);
        bool pbrForSliders = paintEngine != null && paintEngine.useSmpPbrDisplay;
        // Normal strength and reflections depend only on the display flag, not on whether a model
        // is loaded.
        SetEnabled(normalSlider, pbrForSliders);
        SetEnabled(reflectSlider, pbrForSliders);
        if (normalNote != null)
        {
            normalNote.text = pbrForSliders
                ? "How hard the model's own normal map shapes the light. This is a view setting for the whole model, not a per-mesh value, and it changes nothing you have painted. Set it to 0 to see the surface with no normal map at all."
                : "Needs PBR Display on. With it off the model is on its original material, which has nowhere to put a normal strength.";
        }
        SetEnabled(plasticButton, hasTarget && !covered);
        SetEnabled(metalButton, hasTarget && !covered);
        SetEnabled(matteButton, hasTarget && !covered);
        SetEnabled(polishedButton, hasTarget && !covered);
        SetEnabled(applyAllButton, hasTarget);
        SetEnabled(resetButton, hasTarget);
        // The button text names the preset that OnApplyAll will use.
        if (applyAllButton != null) applyAllButton.text = "Apply " + JalnoNor.PBR.BaseMaterialPreset.DisplayName(lastPreset) + " to Whole Model";

        // Keeps the toggle in step when the engine's flag changes from elsewhere.
        if (displaySeg != null && paintEngine != null) displaySeg.SetValue(paintEngine.useSmpPbrDisplay ? "on" : "off");
        if (displayNote != null)
        {
            displayNote.text = (paintEngine != null && paintEngine.useSmpPbrDisplay)
                ? "On. The substrate tint is live and painted PBR channels will show."
                : "Off is the normal display. On enables the substrate tint and the painted PBR channels.";
        }

        refreshing = false;
    }

    /// <summary>
    /// Null-safe, so controls missing from the document are skipped.
    /// </summary>
    static void SetEnabled(VisualElement element, bool enabled)
    {
        if (element == null) return;
        element.SetEnabled(enabled);
    }
}
