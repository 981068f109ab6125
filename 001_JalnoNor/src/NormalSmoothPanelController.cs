/*
 * Binds the normals panel controls to the smoother and flipper components and ties the action
 * buttons' enabled state to whether a model is loaded. Initialize finds controls by name, copies
 * the smoother's current angle and weighting into them, hooks the button clicks and subscribes to
 * model-load and app-state events. Each of those events re-runs RefreshEnabled, which asks
 * HasModel and sets all three buttons together. The slider and toggle handlers write straight onto
 * the smoother, and the buttons call into the smoother or flipper.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the normals panel to MeshNormalSmoother and MeshNormalFlipper.
///
/// Controls:
///  - Angle slider          → smoother.smoothingAngle
///  - Area weight toggle    → smoother.areaWeighted
///  - Apply Smoothing       → smoother.SmoothCurrentModel()
///  - Revert                → smoother.RevertCurrentModel()
///  - Flip Normals          → MeshNormalFlipper.FlipCurrentModel()
///
/// The buttons are enabled only while a model is loaded.
/// </summary>
public class NormalSmoothPanelController : MonoBehaviour
{
    [Header("References")]
    public MeshNormalSmoother smoother;
    /// <summary>Auto-found if left null; Flip does nothing if missing.</summary>
    public MeshNormalFlipper flipper;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private Slider angleSlider;
    private Label angleValue;
    private Toggle weightedToggle;
    private Button applyBtn;
    private Button revertBtn;
    private Button flipBtn;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Without a smoother nothing is wired at all, so every control, the Flip button included,
        // keeps its markup state.
        if (smoother == null || doc == null) return;

        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        if (flipper == null)
            flipper = UnityEngine.Object.FindObjectOfType<MeshNormalFlipper>(true);

        var root = doc.rootVisualElement;
        angleSlider = root.Q<Slider>("normal-smooth-slider");
        angleValue = root.Q<Label>("normal-smooth-value");
        weightedToggle = root.Q<Toggle>("normal-smooth-weighted");
        applyBtn = root.Q<Button>("normal-smooth-apply-btn");
        revertBtn = root.Q<Button>("normal-smooth-revert-btn");
        flipBtn = root.Q<Button>("normal-smooth-flip-btn");

        if (angleSlider != null)
        {
            // Set before the callback is registered, so no handler runs; the label is updated
            // directly just below.
            angleSlider.value = smoother.smoothingAngle;
            angleSlider.RegisterValueChangedCallback(OnAngleChanged);
        }
        UpdateAngleLabel(smoother.smoothingAngle);

        if (weightedToggle != null)
        {
            weightedToggle.SetValueWithoutNotify(smoother.areaWeighted);
            CheckboxToggle.Attach(weightedToggle, theme);
            // Registered after seeding and Attach, so setting up the toggle does not write back to
            // the smoother.
            weightedToggle.RegisterValueChangedCallback(OnWeightedChanged);
        }

        if (applyBtn != null) applyBtn.clicked += OnApply;
        if (revertBtn != null) revertBtn.clicked += OnRevert;
        if (flipBtn != null) flipBtn.clicked += OnFlip;

        // Apply / Revert need a loaded mesh; Flip does too. Track load state so the buttons dim
        // while no model is loaded and relight together when a model arrives.
        if (modelImporter != null)
            modelImporter.OnModelLoaded += OnModelLoaded;
        if (appManager != null)
            appManager.OnStateChanged += OnStateChanged;

        // Sets the enabled state for whatever is already loaded, since no load or state event has
        // fired yet.
        RefreshEnabled();
    }

    void OnDestroy()
    {
        // Detaches the handlers added in Initialize.
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= OnModelLoaded;
        if (appManager != null)
            appManager.OnStateChanged -= OnStateChanged;
    }

    private void OnAngleChanged(ChangeEvent<float> evt)
    {
        if (smoother != null)
            smoother.smoothingAngle = evt.newValue;
        UpdateAngleLabel(evt.newValue);
    }

    private void OnWeightedChanged(ChangeEvent<bool> evt)
    {
        if (smoother != null)
            smoother.areaWeighted = evt.newValue;
    }

    private void OnApply()
    {
        if (smoother != null)
            smoother.SmoothCurrentModel();
    }

    private void OnRevert()
    {
        if (smoother != null)
            smoother.RevertCurrentModel();
    }

    private void OnFlip()
    {
        // Retries the lookup at click time, which covers a flipper that appears after Initialize
        // ran.
        if (flipper == null) flipper = UnityEngine.Object.FindObjectOfType<MeshNormalFlipper>(true);
        if (flipper != null)
            flipper.FlipCurrentModel();
    }

    private void OnModelLoaded(GameObject model) => RefreshEnabled();
    private void OnStateChanged(AppManager.AppState state) => RefreshEnabled();

    private void UpdateAngleLabel(float angle)
    {
        if (angleValue != null)
            angleValue.text = Mathf.RoundToInt(angle).ToString();
    }

    private bool HasModel()
    {
        // Checks the directly assigned importer first, then falls back to the one held by the app
        // manager.
        if (modelImporter != null && modelImporter.currentModel != null) return true;
        return appManager != null && appManager.modelImporter != null
            && appManager.modelImporter.currentModel != null;
    }

    private void RefreshEnabled()
    {
        bool any = HasModel();
        if (applyBtn != null) applyBtn.SetEnabled(any);
        if (revertBtn != null) revertBtn.SetEnabled(any);
        if (flipBtn != null) flipBtn.SetEnabled(any);
    }
}
