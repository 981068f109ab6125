using System;
using UnityEngine;

/// <summary>
/// Ideal Texel Calibration: a five-stage walk that finds the texel density a model needs.
/// Scale (how many world units a metre is, typed as the model's height or dragged on the 1 m
/// ruler), Close (the closest the camera gets in game), Typical (the usual view distance), Result
/// (the suggested density, leaning towards Close) and Analyze (the model painted by the ramp).
/// A sampled frame's density is the screen pixels a metre covers at the model's depth.
/// </summary>
public class IdealTexelCalibrator : MonoBehaviour
{
    /// <summary>Values cast to int by the option bar: 0 = 1 m ruler, 1 = typed height.</summary>
    public enum Mode { Metre, Height }

    public enum Stage { Scale, Close, Typical, Result, Analyze }

    [Tooltip("The 1 m ruler; owns the scale (world units per metre).")]
    public IdealTexelRulerOverlay ruler;
    [Tooltip("The full-height stick shown beside the model in Height mode.")]
    public IdealTexelHeightRulerOverlay heightRuler;
    [Tooltip("Receives the calibrated target density.")]
    public IdealTexelScanner scanner;
    [Tooltip("Real height the Height mode starts from, in metres.")]
    public float defaultHeightMetres = 1.8f;
    [Tooltip("How far the suggestion leans from Typical towards Close (0 = Typical, 1 = Close), on a doubling scale.")]
    [Range(0f, 1f)] public float closeWeight = 0.67f;
    [Tooltip("The suggestion snaps to multiples of this.")]
    public float snapStep = 256f;

    public bool Active { get; private set; }
    public Mode mode { get; private set; }
    public Stage stage { get; private set; }
    public float heightMetres { get; private set; }
    public float closeTexels { get; private set; }
    public float typicalTexels { get; private set; }
    public float suggestedTexels { get; private set; }

    public event Action OnStateChanged;
    /// <summary>Raised with the applied texels per metre when the Result stage is confirmed.</summary>
    public event Action<float> OnApplied;
    /// <summary>Asks the tool to paint the analysis (the bar's Analyze).</summary>
    public event Action OnAnalyzeRequested;

    public bool CanGoBack
    {
        get { return Active && stage > Stage.Scale; }
    }

    void Awake()
    {
        heightMetres = defaultHeightMetres;
        if (ruler == null) ruler = FindObjectOfType<IdealTexelRulerOverlay>(true);
        if (heightRuler == null) heightRuler = FindObjectOfType<IdealTexelHeightRulerOverlay>(true);
        if (scanner == null) scanner = FindObjectOfType<IdealTexelScanner>(true);
    }

    public void Begin(Mode m)
    {
        mode = m;
        Active = true;
        closeTexels = typicalTexels = suggestedTexels = 0f;
        SetStage(Stage.Scale);
    }

    public void Cancel()
    {
        if (!Active) return;
        Active = false;
        ShowRulers();
        Raise();
    }

    /// <summary>Takes a typed real height; false for anything not a plausible height (1 cm to 1 km).</summary>
    public bool SetHeightMetres(float m)
    {
        if (float.IsNaN(m) || m < 0.01f || m > 1000f) return false;
        heightMetres = m;
        if (heightRuler != null) heightRuler.heightMetres = m;
        return true;
    }

    public void RestoreDefaultHeight()
    {
        SetHeightMetres(defaultHeightMetres);
    }

    /// <summary>Texels per metre the current view shows at the model's depth; 0 with nothing to measure.</summary>
    public float CurrentTexelsPerMetre()
    {
        if (ruler == null) return 0f;
        float ppu = ruler.ComputeScreenPixelsPerUnit();
        if (!(ppu > 0f)) return 0f;
        return ppu * Mathf.Max(1e-6f, ruler.unitsPerMetre);
    }

    /// <summary>Confirms the current stage and moves to the next one.</summary>
    public void Continue()
    {
        if (!Active) return;
        switch (stage)
        {
            case Stage.Scale:
                if (mode == Mode.Height && ruler != null && heightRuler != null)
                {
                    float h = heightRuler.ModelHeightWorldUnits();
                    if (h > 0f && heightMetres > 0f) ruler.SetUnitsPerMetre(h / heightMetres);
                }
                SetStage(Stage.Close);
                break;
            case Stage.Close:
                closeTexels = CurrentTexelsPerMetre();
                if (closeTexels > 0f) SetStage(Stage.Typical);
                break;
            case Stage.Typical:
                typicalTexels = CurrentTexelsPerMetre();
                if (typicalTexels <= 0f) break;
                suggestedTexels = Suggest(closeTexels, typicalTexels);
                SetStage(Stage.Result);
                break;
            case Stage.Result:
                if (scanner != null)
                {
                    scanner.targetTexelsPerMetre = suggestedTexels;
                    if (ruler != null) scanner.unitsPerMetre = ruler.unitsPerMetre;
                }
                if (OnApplied != null) OnApplied(suggestedTexels);
                SetStage(Stage.Analyze);
                if (OnAnalyzeRequested != null) OnAnalyzeRequested();
                break;
            default:
                Active = false;
                ShowRulers();
                Raise();
                break;
        }
    }

    public void Back()
    {
        if (!CanGoBack) return;
        SetStage(stage - 1);
    }

    /// <summary>Between the two on a doubling scale, leaning towards Close, snapped to the step.</summary>
    float Suggest(float close, float typical)
    {
        float lo = Mathf.Min(close, typical), hi = Mathf.Max(close, typical);
        float t = close >= typical ? closeWeight : 1f - closeWeight;
        float v = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(lo, 2f), Mathf.Log(hi, 2f), t));
        if (snapStep > 0f) v = Mathf.Max(snapStep, Mathf.Round(v / snapStep) * snapStep);
        return v;
    }

    void SetStage(Stage s)
    {
        stage = s;
        ShowRulers();
        Raise();
    }

    /// <summary>The 1 m ruler shows on the Metre scale stage, the height stick on the Height one.</summary>
    void ShowRulers()
    {
        bool scale = Active && stage == Stage.Scale;
        if (ruler != null) ruler.SetVisible(scale && mode == Mode.Metre);
        if (heightRuler != null) heightRuler.SetVisible(scale && mode == Mode.Height);
    }

    void Raise()
    {
        if (OnStateChanged != null) OnStateChanged();
    }
}
