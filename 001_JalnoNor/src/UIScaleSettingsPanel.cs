using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The interface size setting: a slider in percent steps that scales the whole UI panel, saved
/// as a preference. Until the user picks a size the scale fits the screen height.
/// </summary>
public class UIScaleSettingsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public float minScale = 0.5f;
    public float maxScale = 2f;
    [Tooltip("Slider step in percent.")]
    public float stepPercent = 5f;
    [Tooltip("Screen height at which the auto-fit scale is 1.")]
    public float referenceHeight = 1200f;

    private Slider slider;
    private Label valueLabel;

    void Start()
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root != null)
        {
            slider = root.Q<Slider>("ui-scale-slider");
            valueLabel = root.Q<Label>("ui-scale-value");
            if (slider != null)
            {
                slider.lowValue = minScale * 100f;
                slider.highValue = maxScale * 100f;
                slider.RegisterValueChangedCallback(evt => Set(evt.newValue / 100f));
            }
        }
        Set(CurrentScale());
    }

    /// <summary>The scale that fits the UI to this screen, before the user's choice.</summary>
    public float AutoFitScale()
    {
        return ClampScale(Screen.height > 0 ? Screen.height / referenceHeight : 1f);
    }

    /// <summary>The saved scale, or the auto-fit one when none is saved.</summary>
    public float CurrentScale()
    {
        return ClampScale(UserPreferences.GetUIScale(AutoFitScale()));
    }

    public float ClampScale(float scale)
    {
        return Mathf.Clamp(scale, minScale, maxScale);
    }

    /// <summary>Applies and saves a scale, snapped to the slider's steps.</summary>
    public void Set(float scale)
    {
        float step = stepPercent / 100f;
        scale = ClampScale(step > 0f ? Mathf.Round(scale / step) * step : scale);
        if (uiDocument != null && uiDocument.panelSettings != null) uiDocument.panelSettings.scale = scale;
        UserPreferences.SaveUIScale(scale);
        if (slider != null) slider.SetValueWithoutNotify(scale * 100f);
        if (valueLabel != null) valueLabel.text = Mathf.RoundToInt(scale * 100f) + "%";
    }
}
