using UnityEngine;
using UnityEngine.UIElements;

// Controls for Smart Wear: a wear mask derived from the model's surface curvature.
public class SmartWearPanel : MonoBehaviour
{
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    // Progress dialog + optional cancel.
    public BakeProgressDialogController bakeProgress;

    // Region window: lays the wear mask down only on chosen parts of the model.
    public SmartWearRegionWindow bakeRegionWindow;

    // Region window for Grime's mask.
    public GrimeRegionWindow grimeRegionWindow;

    // Dev-only: draws the model's normal field as color into the active layer. See NormalDebugBaker.
    public NormalDebugBaker normalDebugBaker;

    private Slider amountSlider;
    private Label amountValue;
    private Slider sharpnessSlider;
    private Label sharpnessValue;
    private Slider softnessSlider;
    private Label softnessValue;
    private Slider exposureSlider;
    private Label exposureValue;
    private Slider cornersSlider;
    private Label cornersValue;
    private Slider resSlider;
    private Label resValue;
    private TextField sizeField;
    private Label sizeValue;
    private Label sizeNote;
    private Button sizeAutoButton;
    private Button bakeButton;
    private Button regionButton;
    private Button grimeRegionButton;
    private Button debugNormalsButton;

    /// <summary>The model height the size readout was last refreshed for. Polled in Update, since
    /// the height can change after the panel is open.</summary>
    private float lastShownHeight = -1f;
    private bool baking;

    public void Initialize(UIDocument doc, WearMaskBaker baker, LayerManager layers)
    {
        wearBaker = baker;
        layerManager = layers;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        var root = doc.rootVisualElement;
        amountSlider = root.Q<Slider>("smartwear-amount-slider");
        amountValue = root.Q<Label>("smartwear-amount-value");
        sharpnessSlider = root.Q<Slider>("smartwear-sharpness-slider");
        sharpnessValue = root.Q<Label>("smartwear-sharpness-value");
        softnessSlider = root.Q<Slider>("smartwear-softness-slider");
        softnessValue = root.Q<Label>("smartwear-softness-value");
        exposureSlider = root.Q<Slider>("smartwear-exposure-slider");
        exposureValue = root.Q<Label>("smartwear-exposure-value");
        cornersSlider = root.Q<Slider>("smartwear-corners-slider");
        cornersValue = root.Q<Label>("smartwear-corners-value");
        resSlider = root.Q<Slider>("smartwear-res-slider");
        resValue = root.Q<Label>("smartwear-res-value");
        sizeField = root.Q<TextField>("smartwear-size-field");
        sizeValue = root.Q<Label>("smartwear-size-value");
        sizeNote = root.Q<Label>("smartwear-size-note");
        sizeAutoButton = root.Q<Button>("smartwear-size-auto-btn");
        bakeButton = root.Q<Button>("smartwear-bake-btn");
        regionButton = root.Q<Button>("smartwear-region-btn");
        grimeRegionButton = root.Q<Button>("grime-region-btn");
        debugNormalsButton = root.Q<Button>("debug-normals-btn");

        if (amountSlider != null)
        {
            // The stored preference wins; the baker's current field is only the default for a
            // first run, and 1 is used when no baker is wired.
            float savedAmount = UserPreferences.GetSmartWearAmount(wearBaker != null ? wearBaker.amount : 1f);
            amountSlider.SetValueWithoutNotify(savedAmount);
            amountSlider.RegisterValueChangedCallback(e => ApplyAmount(e.newValue));
            // SetValueWithoutNotify fires no change event, so the value is applied by hand here;
            // otherwise the label stays blank and the baker keeps its own default until the slider
            // moves.
            ApplyAmount(savedAmount);   // so a later bake uses the restored value too
        }
        if (sharpnessSlider != null)
        {
            float savedSharpness = UserPreferences.GetSmartWearSharpness(wearBaker != null ? wearBaker.threshold : 0.35f);
            sharpnessSlider.SetValueWithoutNotify(savedSharpness);
            sharpnessSlider.RegisterValueChangedCallback(e => ApplySharpness(e.newValue));
            ApplySharpness(savedSharpness);
        }
        if (softnessSlider != null)
        {
            float savedSoftness = UserPreferences.GetSmartWearSoftness(wearBaker != null ? wearBaker.softness : 0.25f);
            softnessSlider.SetValueWithoutNotify(savedSoftness);
            softnessSlider.RegisterValueChangedCallback(e => ApplySoftness(e.newValue));
            ApplySoftness(savedSoftness);
        }
        if (exposureSlider != null)
        {
            float savedExposure = UserPreferences.GetSmartWearExposure(wearBaker != null ? wearBaker.exposureInfluence : 1f);
            exposureSlider.SetValueWithoutNotify(savedExposure);
            exposureSlider.RegisterValueChangedCallback(e => ApplyExposure(e.newValue));
            ApplyExposure(savedExposure);
        }
        if (cornersSlider != null)
        {
            float savedCorners = UserPreferences.GetSmartWearCorners(wearBaker != null ? wearBaker.cornerBlobStrength : 0.9f);
            cornersSlider.SetValueWithoutNotify(savedCorners);
            cornersSlider.RegisterValueChangedCallback(e => ApplyCorners(e.newValue));
            ApplyCorners(savedCorners);
        }
        if (resSlider != null)
        {
            // The preference is read as a float and goes through ApplyResolution, which snaps it,
            // so a stored value such as 600 comes back as 512 and is saved again as 512.
            float savedRes = UserPreferences.GetSmartWearResolution(wearBaker != null ? wearBaker.resolution : 512);
            resSlider.SetValueWithoutNotify(savedRes);
            resSlider.RegisterValueChangedCallback(e => ApplyResolution(e.newValue));
            ApplyResolution(savedRes);
        }

        if (sizeField != null)
        {
            // It has to be applied to the baker as well as displayed, or the number on screen
            // is a promise the next bake does not keep.
            float savedSize = UserPreferences.GetSmartWearModelHeight(0f);
            if (Baker() != null)
            {
                Baker().modelHeightOverride = savedSize;
            }
            // Commit on focus-out, or when Enter is pressed, rather than on every keystroke.
            sizeField.RegisterCallback<FocusOutEvent>(e => CommitSize(sizeField.value));
            // A commit from Enter is followed by another from focus-out; both parse the same text,
            // so the second only writes the same value again.
            sizeField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    CommitSize(sizeField.value);
                }
            });
        }
        if (sizeAutoButton != null)
        {
            // An empty string parses to 0, which clears the override and returns to the measured
            // height.
            sizeAutoButton.clicked += () => CommitSize("");
        }
        // Runs once even with no size field, so the readout and note are filled before the first
        // Update poll.
        RefreshSize();

        if (bakeButton != null)
        {
            bakeButton.clicked += BakeNow;
        }
        if (regionButton != null)
        {
            regionButton.clicked += () => { if (bakeRegionWindow != null) { bakeRegionWindow.Toggle(); } };
        }
        if (grimeRegionButton != null)
        {
            grimeRegionButton.clicked += () => { if (grimeRegionWindow != null) { grimeRegionWindow.Toggle(); } };
        }
        if (debugNormalsButton != null)
        {
            debugNormalsButton.clicked += DebugNormalsNow;
        }
    }

    /// <summary>
    /// Null whenever wearBaker is unassigned, so every caller checks for null before use.
    /// </summary>
    public CurvatureBaker Baker() => wearBaker == null ? null : wearBaker.curvatureBaker;

    /// <summary>Apply what the text box says it should be. Empty restores the automatic
    /// measurement. Zero or anything that does not read as a positive number is treated the
    /// same way rather than as a literal zero, so a half-deleted value is not saved.</summary>
    public void CommitSize(string text)
    {
        CurvatureBaker baker = Baker();
        if (baker != null)
        {
            baker.modelHeightOverride = ParseHeight(text);
        }
        // The saved value is read back from the baker after parsing, so a rejected entry is stored
        // as 0, not as the raw text; with no baker, 0 is saved.
        UserPreferences.SaveSmartWearModelHeight(baker != null ? baker.modelHeightOverride : 0f);
        // forceField rewrites the box even though it still has focus on Enter, so text such as
        // "abc" is replaced at once by the normalized value or cleared.
        RefreshSize(forceField: true);
    }

    /// <summary>World units. Returns 0 for anything that is not a usable positive number,
    /// which the measured height treats as "no preference".</summary>
    public static float ParseHeight(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0f;
        }
        float v;
        // Either separator, so a comma locale is not silently read as zero.
        if (!float.TryParse(text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
        {
            return 0f;
        }
        // Negatives and zero collapse to 0, the same as empty, so no override can be zero or
        // negative.
        return v > 0f ? v : 0f;
    }

    /// <summary>Is the keyboard focus inside this element? A focused field is
    /// skipped when the size is re-measured, or it would fight the user halfway through typing.</summary>
    private static bool HasFocus(VisualElement ve)
    {
        if (ve == null || ve.panel == null)
        {
            return false;
        }
        FocusController fc = ve.panel.focusController;
        if (fc == null)
        {
            return false;
        }
        // Walks up from the focused element, so focus on a child inside the TextField, such as its
        // inner text input, still counts as focus on the field.
        VisualElement focused = fc.focusedElement as VisualElement;
        for (VisualElement e = focused; e != null; e = e.parent)
        {
            if (e == ve)
            {
                return true;
            }
        }
        return false;
    }

    public void RefreshSize() => RefreshSize(forceField: false);

    public void RefreshSize(bool forceField)
    {
        CurvatureBaker baker = Baker();
        if (baker == null)
        {
            return;
        }

        float size = baker.EffectiveModelHeight();
        bool auto = baker.ModelHeightIsAuto();
        bool unknown = baker.ModelHeightIsUnknown();
        float factor = baker.ModelSizeFactor();

        if (sizeValue != null)
        {
            // With an override in effect the label reads only "set"; the number appears in the box
            // and the note instead.
            sizeValue.text = unknown ? "no model" : (auto ? "auto " + Fmt(size) : "set");
        }
        if (sizeField != null)
        {
            // Do not rewrite the box while the user is typing in it.
            if (forceField || !HasFocus(sizeField))
            {
                // The box is left empty in auto and no-model modes, so an empty box always means
                // there is no override.
                sizeField.SetValueWithoutNotify(auto || unknown ? "" : Fmt(size));
            }
        }
        if (sizeNote != null)
        {
            int res = wearBaker != null ? wearBaker.resolution : 512;
            // The second argument is the texel count of a square bake, for example 512 x 512 =
            // 262144.
            int stride = baker.StrideFor(res, res * res);

            // 'no model' is a different situation from 'auto', and the note says so rather
            // than presenting the reference height as something the user could trust.
            string basis = unknown ? "No model measured yet, so wear uses the reference size"
                : auto ? "Model measured at " + Fmt(size) + " units tall on import"
                : "Model height set to " + Fmt(size) + " units";
            // The factor is shown to at most two decimals, so 1.234 reads as x1.23 and 2 reads as
            // x2.
            sizeNote.text = basis + ", so wear is scaled x" + factor.ToString("0.##") + " - a "
                + stride + "-texel window at " + res + "px. "
                + "Smaller models wear coarser and bigger ones finer, because real wear is a "
                + "real distance rather than a fraction of the model. Type a height to correct "
                + "a file whose units are wrong; clear the box (or press Auto) to go back to "
                + "the measured one.";
        }
    }

    private static string Fmt(float v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

    private void ApplyAmount(float v)
    {
        if (wearBaker != null)
        {
            wearBaker.amount = v;
        }
        if (amountValue != null)
        {
            // The slider value is shown as a percentage, so 0.35 reads as 35%.
            amountValue.text = Mathf.RoundToInt(v * 100.0f).ToString() + "%";
        }
        UserPreferences.SaveSmartWearAmount(v);
    }

    private void ApplySharpness(float v)
    {
        if (wearBaker != null)
        {
            wearBaker.threshold = v;
        }
        if (sharpnessValue != null)
        {
            sharpnessValue.text = v.ToString("0.00");
        }
        UserPreferences.SaveSmartWearSharpness(v);
    }

    private void ApplySoftness(float v)
    {
        if (wearBaker != null)
        {
            wearBaker.softness = v;
        }
        if (softnessValue != null)
        {
            softnessValue.text = v.ToString("0.00");
        }
        UserPreferences.SaveSmartWearSoftness(v);
    }

    private void ApplyExposure(float v)
    {
        if (wearBaker != null)
        {
            wearBaker.exposureInfluence = v;
        }
        if (exposureValue != null)
        {
            exposureValue.text = Mathf.RoundToInt(v * 100.0f).ToString() + "%";
        }
        UserPreferences.SaveSmartWearExposure(v);
    }

    private void ApplyCorners(float v)
    {
        if (wearBaker != null)
        {
            wearBaker.cornerBlobStrength = v;
        }
        if (cornersValue != null)
        {
            cornersValue.text = Mathf.RoundToInt(v * 100.0f).ToString() + "%";
        }
        UserPreferences.SaveSmartWearCorners(v);
    }

    private void ApplyResolution(float v)
    {
        int r = SnapResolution(Mathf.RoundToInt(v));
        if (wearBaker != null)
        {
            wearBaker.resolution = r;
        }
        // The normal debug view is baked at the same resolution as the wear.
        if (normalDebugBaker != null)
        {
            normalDebugBaker.resolution = r;
        }
        if (resValue != null)
        {
            resValue.text = r.ToString() + "px";
        }
        // Pulls the slider thumb onto the snapped value without firing its callback again, which
        // would loop back into this method.
        if (resSlider != null && !Mathf.Approximately(resSlider.value, r))
        {
            resSlider.SetValueWithoutNotify(r);
        }
        UserPreferences.SaveSmartWearResolution(r);
        // Resolution changes how wide a window the curvature scan searches, since that is
        // counted in texels.
        RefreshSize();
    }

    /// <summary>Refreshes the size readout whenever the effective model height changes, so a
    /// model loading later updates it without anything on this panel being touched.</summary>
    private void Update()
    {
        CurvatureBaker baker = Baker();
        if (baker == null)
        {
            return;
        }
        float h = baker.EffectiveModelHeight();
        // Approximately stops the readout from being rebuilt every frame on float noise. The
        // starting value of -1 forces one refresh on the first frame with a baker.
        if (Mathf.Approximately(h, lastShownHeight))
        {
            return;
        }
        lastShownHeight = h;
        RefreshSize();
    }

    // The wear-window choices, nearest tested resolution.
    private static int SnapResolution(int v) => v < 384 ? 256 : (v < 768 ? 512 : 1024);

    // Busy guard, layer checks and busy text; the button is restored when the bake finishes.
    private void BakeNow()
    {
        // baking is shared with DebugNormalsNow, so only one of the two bakes can run from this
        // panel at a time.
        if (baking || wearBaker == null || layerManager == null)
        {
            return;
        }
        // Also covers bakes started from somewhere other than this panel.
        if (wearBaker.isBaking)
        {
            return;
        }
        if (!layerManager.HasLayers())
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Load a model before baking Smart Wear.");
            }
            return;
        }
        if (layerManager.GetActiveLayerIndex() < 0)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Select a layer to bake Smart Wear into.");
            }
            return;
        }

        baking = true;
        // The label is captured before it is replaced, so completion restores whatever text the
        // button had, not a fixed string.
        string original = bakeButton != null ? bakeButton.text : "Bake Smart Wear";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        if (statusBar != null)
        {
            statusBar.SetStatus("Baking Smart Wear...");
        }

        if (bakeProgress != null)
        {
            // Cancel asks the baker to stop; the bake then ends through the same completion callback.
            bakeProgress.Show("Baking Smart Wear",
                "Measuring surface curvature and laying wear along the exposed edges. You can cancel any time.",
                () => wearBaker.RequestCancel());
        }
        // The completion callback is the only place baking is cleared and the button re-enabled.
        // If it is never invoked, both bake buttons on this panel stay blocked.
        wearBaker.StartBakeWear((p, detail) =>
        {
            if (bakeProgress != null)
            {
                bakeProgress.SetProgress(p, detail);
            }
        }, ok =>
        {
            if (bakeButton != null)
            {
                bakeButton.text = original;
                bakeButton.SetEnabled(true);
            }

            string result = ok
                ? "Smart Wear baked into the active layer."
                : wearBaker.lastBakeCancelled ? "Smart Wear bake cancelled." : "Smart Wear bake failed (no paintable model?).";
            if (bakeProgress != null)
            {
                bakeProgress.Finish(ok, result);
            }
            if (statusBar != null)
            {
                statusBar.SetStatus(result);
            }
            baking = false;
        });
    }

    // Mirrors BakeNow (busy guard, layer checks, busy text, shared progress dialog with cancel)
    // for the normal debug view.
    private void DebugNormalsNow()
    {
        if (baking || normalDebugBaker == null || layerManager == null)
        {
            return;
        }
        if (normalDebugBaker.isBaking)
        {
            return;
        }
        if (!layerManager.HasLayers())
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Load a model before baking the normal debug view.");
            }
            return;
        }
        if (layerManager.GetActiveLayerIndex() < 0)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Select a layer to bake the normal debug view into.");
            }
            return;
        }

        baking = true;
        // The fallback label is used only when the button is missing, where it is never shown.
        string original = debugNormalsButton != null ? debugNormalsButton.text : "Debug N";
        if (debugNormalsButton != null)
        {
            debugNormalsButton.text = "Reading...";
            debugNormalsButton.SetEnabled(false);
        }
        if (statusBar != null)
        {
            statusBar.SetStatus("Drawing the normal field...");
        }

        if (bakeProgress != null)
        {
            bakeProgress.Show("Debug: Normal Field",
                "Averaging each texel's surface normal with its neighbors and drawing the result as color. You can cancel any time.",
                () => normalDebugBaker.RequestCancel());
        }
        normalDebugBaker.StartBakeDebug((p, detail) =>
        {
            if (bakeProgress != null)
            {
                bakeProgress.SetProgress(p, detail);
            }
        }, ok =>
        {
            if (debugNormalsButton != null)
            {
                debugNormalsButton.text = original;
                debugNormalsButton.SetEnabled(true);
            }

            string result = ok
                ? (normalDebugBaker.showSpread
                    ? "Normal SPREAD drawn into the active layer (black = normals agree, white = they oppose)."
                    : "Normal DIRECTION drawn into the active layer (green = up, magenta = down, red = +X, blue = +Z).")
                : normalDebugBaker.lastBakeCancelled ? "Normal debug view cancelled." : "Normal debug view failed (no paintable model?).";
            if (bakeProgress != null)
            {
                bakeProgress.Finish(ok, result);
            }
            if (statusBar != null)
            {
                statusBar.SetStatus(result);
            }
            // Cleared last, after the UI has been restored, so a new bake cannot start while the
            // previous result is still being shown.
            baking = false;
        });
    }
}
