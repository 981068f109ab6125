/*
 * Connects the Reference panel's UI Toolkit controls to the loader, the ghost renderer, the fit
 * and the viewport gizmo. Initialize finds each element by name, hooks up the handlers and the
 * loader's events, then draws the panel once. Loading, clearing and load errors all lead back to
 * Refresh, which redraws the labels, toggle and opacity and then, through RefreshFitFields and
 * RefreshGizmoButton, the fit fields and buttons. Text fields commit on Enter or on focus loss;
 * text that won't parse falls back to the stored value. Fit edits are written to the
 * ReferenceFit's user values and applied through ApplyAndNotify.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drives the Model-mode Reference panel — the borrowed look-alike model a
/// Model-mode paint is judged against (Open Brush's reference image,
/// lifted to 3D).  Load / Clear, show / opacity, and a readout of what the
/// file parsed to.
///
/// The ghost starts from an automatic fit; scale, offset and orientation
/// fields adjust it on top of that fit, Auto-fit re-runs the fit and Reset
/// returns to it.  The viewport gizmo positions it directly.
/// </summary>
public class ReferenceMeshPanel : MonoBehaviour
{
    /// <summary>
    /// Load, Clear and Refit need this; when it is null those actions do nothing, and Refresh shows
    /// "None loaded".
    /// </summary>
    public ReferenceMeshLoader loader;
    public ReferenceMeshSource source;
    public ReferenceMeshRenderer ghost;
    public MultiverseCorrCache corrCache;
    public MultiverseOptionBar multiverseBar;
    public StatusBarController statusBar;      // confirmations / errors
    public UIThemeController theme;
    /// <summary>
    /// When left unassigned, fit, gizmo, appManager and theme are filled in by Initialize with
    /// FindObjectOfType, which also searches inactive objects.
    /// </summary>
    public ReferenceFit fit;
    public AppManager appManager;
    public ReferenceGizmoController gizmo;

    private Button loadBtn;
    private Button clearBtn;
    private Label fileLabel;
    private Label statsLabel;
    private Toggle showToggle;
    private TextField opacityField;
    private Label fitNote;
    private TextField scaleField, xField, yField, zField, yawField, pitchField, rollField;
    private Button gizmoBtn;
    private Button refitBtn;
    private Button resetFitBtn;

    public void Initialize(UIDocument doc)
    {
        // Returning here leaves every element field null and no loader events subscribed, so the
        // panel stays inert; every handler below checks for null before use.
        if (doc == null) { return; }
        if (theme == null) { theme = FindObjectOfType<UIThemeController>(true); }
        var root = doc.rootVisualElement;

        // Q returns null when no element has the name, so a layout without some control only loses
        // that control.
        loadBtn      = root.Q<Button>("reference-load-btn");
        clearBtn     = root.Q<Button>("reference-clear-btn");
        fileLabel    = root.Q<Label>("reference-file-label");
        statsLabel   = root.Q<Label>("reference-stats-label");
        showToggle   = root.Q<Toggle>("reference-show-toggle");
        opacityField = root.Q<TextField>("reference-opacity-field");

        if (loadBtn != null) { loadBtn.clicked += OnLoadClicked; }
        if (clearBtn != null) { clearBtn.clicked += OnClearClicked; }
        if (showToggle != null)
        {
            CheckboxToggle.Attach(showToggle, theme);
            showToggle.RegisterValueChangedCallback(OnShowChanged);
        }
        if (opacityField != null)
        {
            // Committed numeric entry, not a live slider: each committed
            // change restyles the ghost, so slider-drag latency was the
            // wrong trade for a two-digit value.
            ToolbarNumberField.Apply(opacityField);
            opacityField.style.width = 56f;
            opacityField.RegisterCallback<KeyDownEvent>(OnOpacityKey);
            opacityField.RegisterCallback<FocusOutEvent>(OnOpacityCommitted);
        }

        fitNote     = root.Q<Label>("reference-fit-note");
        scaleField  = root.Q<TextField>("reference-scale-field");
        xField      = root.Q<TextField>("reference-x-field");
        yField      = root.Q<TextField>("reference-y-field");
        zField      = root.Q<TextField>("reference-z-field");
        yawField    = root.Q<TextField>("reference-yaw-field");
        pitchField  = root.Q<TextField>("reference-pitch-field");
        rollField   = root.Q<TextField>("reference-roll-field");
        gizmoBtn    = root.Q<Button>("reference-gizmo-btn");
        refitBtn    = root.Q<Button>("reference-refit-btn");
        resetFitBtn = root.Q<Button>("reference-reset-fit-btn");

        // SetupFitField skips null fields, so any of these seven may be absent from the layout.
        SetupFitField(scaleField, 70f);
        SetupFitField(xField, 54f);
        SetupFitField(yField, 54f);
        SetupFitField(zField, 54f);
        SetupFitField(yawField, 70f);
        SetupFitField(pitchField, 70f);
        SetupFitField(rollField, 70f);

        if (gizmoBtn != null) { gizmoBtn.clicked += OnGizmoClicked; }
        if (refitBtn != null) { refitBtn.clicked += OnRefitClicked; }
        if (resetFitBtn != null) { resetFitBtn.clicked += OnResetFitClicked; }

        // These are resolved before the first Refresh, which reads fit and gizmo state through
        // RefreshFitFields.
        if (fit == null) { fit = FindObjectOfType<ReferenceFit>(true); }
        if (gizmo == null) { gizmo = FindObjectOfType<ReferenceGizmoController>(true); }
        if (appManager == null) { appManager = FindObjectOfType<AppManager>(true); }

        if (loader != null)
        {
            // A load and a clear both need only a full redraw, so both events share Refresh;
            // OnDestroy removes the same three handlers.
            loader.OnReferenceLoaded += Refresh;
            loader.OnReferenceCleared += Refresh;
            loader.OnReferenceError += OnLoadError;
        }

        // This first pass makes the panel match any reference that is already loaded when
        // Initialize runs.
        Refresh();
    }

    void OnDestroy()
    {
        // With no loader, Initialize subscribed nothing, so there is nothing to remove.
        if (loader == null) { return; }
        loader.OnReferenceLoaded -= Refresh;
        loader.OnReferenceCleared -= Refresh;
        loader.OnReferenceError -= OnLoadError;
    }

    void OnLoadClicked()
    {
        if (loader == null) { return; }
        loader.OpenFileDialog();
    }

    void OnClearClicked()
    {
        if (loader == null) { return; }
        if (gizmo != null) { gizmo.Disarm(); }
        loader.ClearReference();
        if (multiverseBar != null) { multiverseBar.OnReferenceChanged(); }
        Say("Reference cleared.");
    }

    void OnShowChanged(ChangeEvent<bool> evt)
    {
        if (ghost != null) { ghost.SetVisible(evt.newValue); }
    }

    void OnOpacityKey(KeyDownEvent evt)
    {
        // Only Return and keypad Enter commit here. Stopping propagation keeps the Enter from
        // reaching handlers further up the tree.
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) { return; }
        CommitOpacity();
        evt.StopPropagation();
    }

    void OnOpacityCommitted(FocusOutEvent evt) { CommitOpacity(); }

    /// <summary>
    /// Example: "150" clamps to 100, opacity becomes 1.0 and the field shows "100". With "abc", the
    /// field goes back to the current opacity, so 0.35 shows "35". Parsing uses the current
    /// culture.
    /// </summary>
    void CommitOpacity()
    {
        if (opacityField == null || ghost == null) { return; }
        if (!float.TryParse(opacityField.value, out var percent))
        {
            opacityField.SetValueWithoutNotify(Mathf.RoundToInt(ghost.GetOpacity() * 100f).ToString());
            return;
        }
        percent = Mathf.Clamp(percent, 0f, 100f);
        ghost.SetOpacity(percent / 100f);
        opacityField.SetValueWithoutNotify(Mathf.RoundToInt(percent).ToString());
    }

    /// <summary>
    /// Enter and focus loss in any of these fields both run CommitFit, which reads all seven fields
    /// together.
    /// </summary>
    void SetupFitField(TextField field, float width)
    {
        if (field == null) { return; }
        ToolbarNumberField.Apply(field);
        field.style.width = width;
        field.RegisterCallback<KeyDownEvent>(OnFitKey);
        field.RegisterCallback<FocusOutEvent>(OnFitCommitted);
    }

    void OnFitKey(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) { return; }
        CommitFit();
        evt.StopPropagation();
    }

    void OnFitCommitted(FocusOutEvent evt) { CommitFit(); }

    void CommitFit()
    {
        // With no active fit, RefreshFitFields puts back the neutral values and disables the
        // fields, so typed text is dropped.
        if (fit == null || !fit.IsActive)
        {
            RefreshFitFields();
            return;
        }
        // When a field doesn't parse, ReadField returns the fit's current value, so one bad entry
        // leaves that component as it was while the others still apply.
        float scale = ReadField(scaleField, fit.userScale);
        float x     = ReadField(xField, fit.userOffset.x);
        float y     = ReadField(yField, fit.userOffset.y);
        float z     = ReadField(zField, fit.userOffset.z);
        float yaw   = ReadField(yawField, fit.userYaw);
        float pitch = ReadField(pitchField, fit.userPitch);
        float roll  = ReadField(rollField, fit.userRoll);
        // Example: 0 becomes 0.05 and 50 becomes 20. Clamping comes before the comparison, so a
        // clamped value equal to the stored scale counts as no change.
        scale = Mathf.Clamp(scale, 0.05f, 20f);

        bool changed = !Mathf.Approximately(scale, fit.userScale)
            || !Mathf.Approximately(x, fit.userOffset.x)
            || !Mathf.Approximately(y, fit.userOffset.y)
            || !Mathf.Approximately(z, fit.userOffset.z)
            || !Mathf.Approximately(yaw, fit.userYaw)
            || !Mathf.Approximately(pitch, fit.userPitch)
            || !Mathf.Approximately(roll, fit.userRoll);

        // The values are written back even when nothing changed; ApplyAndNotify runs only when at
        // least one component differs.
        fit.userScale = scale;
        fit.userOffset = new Vector3(x, y, z);
        fit.userYaw = yaw;
        fit.userPitch = pitch;
        fit.userRoll = roll;
        if (changed) { fit.ApplyAndNotify(); }
        // The fields are reformatted from the stored values, which replaces rejected or clamped
        // text.
        RefreshFitFields();
    }

    static float ReadField(TextField field, float fallback)
    {
        if (field == null) { return fallback; }
        if (!float.TryParse(field.value, out var value)) { return fallback; }
        return value;
    }

    void OnRefitClicked()
    {
        // Refit needs an active fit and a loaded reference, and then a positive target height from
        // the AppManager.
        if (fit == null || !fit.IsActive || loader == null || !loader.HasReference())
        {
            Say("No reference loaded."); return;
        }
        if (appManager == null || appManager.targetModelHeight <= 0f)
        {
            Say("No model height to fit to."); return;
        }

        // Re-run the automatic fit from the untouched baseline, then put the
        // user's offset and orientation back on top of it.
        Transform target = fit.target;
        // The user's offset and angles are saved before the baseline is captured again and
        // restored after it. The user scale is not saved, so it keeps whatever value
        // CaptureBaseline leaves.
        Vector3 offset = fit.userOffset;
        float yaw = fit.userYaw;
        float pitch = fit.userPitch;
        float roll = fit.userRoll;
        float authoredHeight = fit.authoredHeight;

        // Restoring the base transform first makes the normalize, measure and ground steps work
        // from the untouched model instead of building on the last fit.
        target.localScale = fit.baseScale;
        target.rotation = fit.baseRotation;
        target.position = fit.basePosition;
        ModelPlacement.NormalizeToFit(target.gameObject, appManager.targetModelHeight, appManager.modelFitMode);
        float measuredHeight = ModelPlacement.MeasuredHeight(target.gameObject);
        bool placed = ModelPlacement.GroundAndCenter(target.gameObject);
        // authoredHeight carries over from the previous fit; measuredHeight and placed come from
        // this pass.
        fit.CaptureBaseline(target, authoredHeight, measuredHeight, placed);

        fit.userOffset = offset;
        fit.userYaw = yaw;
        fit.userPitch = pitch;
        fit.userRoll = roll;
        fit.ApplyAndNotify();
        RefreshFitFields();
        Say(fit.Describe());
    }

    void OnResetFitClicked()
    {
        if (fit == null || !fit.IsActive) { Say("No reference loaded."); return; }
        // The stored fit changes here, so the fields are redrawn from it afterwards.
        fit.ResetToBaseline();
        RefreshFitFields();
        Say("Fit reset to the automatic fit.");
    }

    void OnGizmoClicked()
    {
        if (gizmo == null) { Say("Viewport gizmo unavailable."); return; }
        // The button is redrawn after Toggle so its label follows the new armed state.
        gizmo.Toggle();
        RefreshGizmoButton();
    }

    public void RefreshGizmoButton()
    {
        if (gizmoBtn == null) return;
        // The button is enabled only while a reference is loaded; its label depends only on the
        // gizmo's armed flag.
        bool hasReference = loader != null && loader.HasReference();
        bool armed = gizmo != null && gizmo.armed;
        gizmoBtn.SetEnabled(hasReference);
        gizmoBtn.text = armed ? "Done Positioning" : "Position In Viewport";
    }

    public void RefreshFitFields()
    {
        // When there is no active fit, each field shows its neutral value ("1" for scale, "0" for
        // the rest) and is disabled. Scale and offsets show up to three decimals and angles one,
        // so 12.345 shows "12.3".
        bool active = fit != null && fit.IsActive;
        if (fitNote != null) { fitNote.text = active ? fit.Describe() : ""; }
        if (scaleField != null)
        {
            scaleField.SetValueWithoutNotify(active ? fit.userScale.ToString("0.###") : "1");
            scaleField.SetEnabled(active);
        }
        if (xField != null)
        {
            xField.SetValueWithoutNotify(active ? fit.userOffset.x.ToString("0.###") : "0");
            xField.SetEnabled(active);
        }
        if (yField != null)
        {
            yField.SetValueWithoutNotify(active ? fit.userOffset.y.ToString("0.###") : "0");
            yField.SetEnabled(active);
        }
        if (zField != null)
        {
            zField.SetValueWithoutNotify(active ? fit.userOffset.z.ToString("0.###") : "0");
            zField.SetEnabled(active);
        }
        if (yawField != null)
        {
            yawField.SetValueWithoutNotify(active ? fit.userYaw.ToString("0.#") : "0");
            yawField.SetEnabled(active);
        }
        if (pitchField != null)
        {
            pitchField.SetValueWithoutNotify(active ? fit.userPitch.ToString("0.#") : "0");
            pitchField.SetEnabled(active);
        }
        if (rollField != null)
        {
            rollField.SetValueWithoutNotify(active ? fit.userRoll.ToString("0.#") : "0");
            rollField.SetEnabled(active);
        }
        if (refitBtn != null) { refitBtn.SetEnabled(active); }
        if (resetFitBtn != null) { resetFitBtn.SetEnabled(active); }
        RefreshGizmoButton();
    }

    void OnLoadError(string message)
    {
        // Redrawing first makes the labels show the post-error state before the message is posted.
        Refresh();
        Say("Reference failed to load: " + message);
    }

    public void Refresh()
    {
        bool has = loader != null && loader.HasReference();

        if (fileLabel != null)
        {
            fileLabel.text = has ? loader.ReferenceFileName() : "None loaded";
        }
        if (statsLabel != null)
        {
            // Three cases: an indexed source shows part and triangle counts; a loaded but
            // unindexed source shows its last report or a fallback line; with no reference the
            // label is empty.
            if (has && source != null && source.IsReady())
            {
                // "N0" adds group separators and no decimals, so 12345 shows "12,345" under an
                // English culture.
                statsLabel.text = source.PartCount() + " parts, " +
                                  source.triangleCount.ToString("N0") + " triangles";
            }
            else if (has)
            {
                statsLabel.text = source != null && !string.IsNullOrEmpty(source.lastReport)
                    ? source.lastReport : "Reference could not be indexed";
            }
            else
            {
                statsLabel.text = "";
            }
        }
        if (showToggle != null && ghost != null)
        {
            // The toggle is set without notifying, so OnShowChanged doesn't fire and write the
            // same visibility back to the ghost.
            showToggle.SetValueWithoutNotify(ghost.IsVisible());
            CheckboxToggle.Refresh(showToggle, theme);
        }
        if (opacityField != null && ghost != null)
        {
            opacityField.SetValueWithoutNotify(
                Mathf.RoundToInt(ghost.GetOpacity() * 100f).ToString());
        }
        if (clearBtn != null) { clearBtn.SetEnabled(has); }
        RefreshFitFields();
        // The multiverse bar is told on every refresh, including the first one from Initialize and
        // any refresh after a load error.
        if (multiverseBar != null) { multiverseBar.OnReferenceChanged(); }
    }

    void Say(string message)
    {
        // Without a status bar, messages are dropped.
        if (statusBar != null) { statusBar.SetStatus(message); }
    }
}
