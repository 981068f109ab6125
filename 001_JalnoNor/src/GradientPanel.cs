using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the Gradient segmented control, the Start/End endpoint swatches and the
/// live strip preview to GradientManager.
///
/// Keeps no colour state of its own: every change goes through GradientManager,
/// which broadcasts OnGradientChanged back so the buttons and swatches stay in
/// sync no matter which control the change came from.
///
/// The swatch chips and both alpha sliders are query-bound from the UI Toolkit
/// document rather than created here.
/// </summary>
public class GradientPanel : MonoBehaviour
{
    public GradientManager gradientManager;
    public ColorPanel colorPanel;
    public PaintEngine paintEngine;

    Button colorBtn;
    Button radialBtn;
    Button linearBtn;
    Button startSwatch;
    Button endSwatch;
    VisualElement preview;
    Slider startAlphaSlider;
    Label startAlphaValue;
    Slider endAlphaSlider;
    Label endAlphaValue;

    // Enough steps to read as a smooth band across the panel width.
    const int PreviewSteps = 128;

    // ----------------------------------------------------------

    public void Initialize(UIDocument uiDoc, GradientManager gradient, ColorPanel colors, PaintEngine engine)
    {
        gradientManager = gradient;
        colorPanel = colors;
        paintEngine = engine;

        var root = uiDoc != null ? uiDoc.rootVisualElement : null;
        // Without a root or manager nothing is bound or subscribed; the public methods other than
        // ApplyGradientPreset then assume gradientManager is set.
        if (root == null || gradientManager == null) return;

        colorBtn = root.Q<Button>("gradient-mode-color-btn");
        radialBtn = root.Q<Button>("gradient-mode-radial-btn");
        linearBtn = root.Q<Button>("gradient-mode-linear-btn");
        startSwatch = root.Q<Button>("gradient-start-swatch");
        endSwatch = root.Q<Button>("gradient-end-swatch");
        preview = root.Q("gradient-preview");
        startAlphaSlider = root.Q<Slider>("gradient-start-alpha-slider");
        startAlphaValue = root.Q<Label>("gradient-start-alpha-value");
        endAlphaSlider = root.Q<Slider>("gradient-end-alpha-slider");
        endAlphaValue = root.Q<Label>("gradient-end-alpha-value");

        // The Color segment means gradient off, not a third fill mode.
        if (colorBtn != null) colorBtn.clicked += () => SetOn(false);
        if (radialBtn != null) radialBtn.clicked += () => SelectGradientMode(GradientManager.FillMode.Radial);
        // Linear maps to the manager's Drag fill mode.
        if (linearBtn != null) linearBtn.clicked += () => SelectGradientMode(GradientManager.FillMode.Drag);

        if (startSwatch != null) startSwatch.clicked += () => SelectEndpoint(GradientManager.EditTarget.Start);
        if (endSwatch != null) endSwatch.clicked += () => SelectEndpoint(GradientManager.EditTarget.End);

        // Slider changes go only to the manager; the displayed value comes back through RefreshUI.
        if (startAlphaSlider != null)
            startAlphaSlider.RegisterValueChangedCallback(evt => gradientManager.SetStartAlpha(evt.newValue));
        if (endAlphaSlider != null)
            endAlphaSlider.RegisterValueChangedCallback(evt => gradientManager.SetEndAlpha(evt.newValue));

        if (preview != null)
            preview.style.flexDirection = FlexDirection.Row;

        // Subscribe before the first refresh so the initial draw and all later changes share one
        // path; OnDestroy unsubscribes to avoid calls into a destroyed panel.
        gradientManager.OnGradientChanged += RefreshUI;
        RefreshUI();
    }

    void OnDestroy()
    {
        if (gradientManager != null) gradientManager.OnGradientChanged -= RefreshUI;
    }

    // ----------------------------------------------------------
    // Public API
    // ----------------------------------------------------------

    /// <summary>
    /// Applies one of the ramp chips from the colour card: both endpoints, the
    /// fill mode, and the gradient switch on in a single call so the strip does
    /// not flicker through intermediate states.
    /// </summary>
    public void ApplyGradientPreset(Color start, Color end, GradientManager.FillMode mode)
    {
        if (gradientManager == null) return;
        gradientManager.SetStartColor(start);
        gradientManager.SetEndColor(end);
        gradientManager.SetFillMode(mode);
        // Turning on comes last so the ramp is already complete when painting switches over.
        gradientManager.SetGradientOn(true);

        if (colorPanel != null)
            colorPanel.ShowColorInPicker(gradientManager.ActiveEditColor());
    }

    /// <summary>
    /// Switches back to solid painting without discarding the endpoints, so the
    /// next time the brush goes down with the Gradient mode it starts from the
    /// same ramp rather than a fresh default.
    /// </summary>
    public void TurnOffToSolid()
    {
        SetOn(false);
    }

    // ----------------------------------------------------------
    // UI callbacks
    // ----------------------------------------------------------

    /// <summary>
    /// Choosing Radial or Linear turns the ramp on, so the segmented control
    /// reads as a gradient on/off switch with a fill shape rather than as two
    /// unrelated gradient sub-modes.
    /// </summary>
    void SelectGradientMode(GradientManager.FillMode mode)
    {
        // Mode is set before switching on so the first refresh already shows the right segment.
        gradientManager.SetFillMode(mode);
        SetOn(true);
    }

    void SetOn(bool on)
    {
        gradientManager.SetGradientOn(on);

        // Pull the colour card over to whichever endpoint the gradient is now
        // painting with, or back to the solid colour.
        if (colorPanel != null)
        {
            if (on) colorPanel.ShowColorInPicker(gradientManager.ActiveEditColor());
            else if (paintEngine != null) colorPanel.ShowColorInPicker(paintEngine.brushColor);
        }
    }

    void SelectEndpoint(GradientManager.EditTarget target)
    {
        // Clicking a swatch while in solid mode implies the user wants the gradient, so it is
        // switched on first.
        if (!gradientManager.gradientOn) gradientManager.SetGradientOn(true);
        gradientManager.SetEditTarget(target);

        if (colorPanel != null)
            colorPanel.ShowColorInPicker(gradientManager.ActiveEditColor());
    }

    // ----------------------------------------------------------
    // UI refresh
    // ----------------------------------------------------------

    void RefreshUI()
    {
        if (gradientManager == null) return;

        bool on = gradientManager.gradientOn;
        SetSegOn(colorBtn,  !on);
        SetSegOn(radialBtn,  on && gradientManager.fillMode == GradientManager.FillMode.Radial);
        SetSegOn(linearBtn,  on && gradientManager.fillMode == GradientManager.FillMode.Drag);

        if (startSwatch != null)
        {
            startSwatch.style.backgroundColor = gradientManager.startColor;
            SetActiveEndpoint(startSwatch, gradientManager.editTarget == GradientManager.EditTarget.Start);
        }

        if (endSwatch != null)
        {
            endSwatch.style.backgroundColor = gradientManager.endColor;
            SetActiveEndpoint(endSwatch, gradientManager.editTarget == GradientManager.EditTarget.End);
        }

        if (startAlphaSlider != null)
            startAlphaSlider.SetValueWithoutNotify(gradientManager.startColor.a);
        if (startAlphaValue != null)
            startAlphaValue.text = gradientManager.startColor.a.ToString("0.00");

        if (endAlphaSlider != null)
            endAlphaSlider.SetValueWithoutNotify(gradientManager.endColor.a);
        if (endAlphaValue != null)
            endAlphaValue.text = gradientManager.endColor.a.ToString("0.00");

        RebuildPreview();
    }

    // The strip is a row of flex-grow segments whose backgrounds are sampled
    // from the manager each time RefreshUI runs.
    void RebuildPreview()
    {
        if (preview == null) return;
        // The whole strip is rebuilt on every change, creating PreviewSteps new elements each
        // time.
        preview.Clear();
        for (int i = 0; i < PreviewSteps; i++)
        {
            // Dividing by steps minus one makes the first sample exactly 0 and the last exactly 1:
            // with 128 steps, i = 127 gives t = 1.
            float t = i / (PreviewSteps - 1f);
            var seg = new VisualElement();
            seg.pickingMode = PickingMode.Ignore;
            // Equal flex-grow gives every segment the same width whatever the panel width.
            seg.style.flexGrow = 1;
            seg.style.backgroundColor = gradientManager.Evaluate(t);
            preview.Add(seg);
        }
    }

    // ----------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------

    static void SetSegOn(Button b, bool on)
    {
        if (b == null) return;
        if (on) b.AddToClassList("grad-seg-on");
        else b.RemoveFromClassList("grad-seg-on");
    }

    static void SetActiveEndpoint(Button b, bool active)
    {
        if (b == null) return;
        if (active) b.AddToClassList("gradient-endpoint-active");
        else b.RemoveFromClassList("gradient-endpoint-active");
    }
}
