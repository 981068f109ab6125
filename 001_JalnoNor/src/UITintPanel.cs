using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The one exposed colour control. Picking ANY combination of hue,
/// saturation and brightness drives the whole interface.
///
/// A hue/saturation wheel, a brightness slider and a row of preset swatches;
/// it writes the scheme through UIThemeController and persists it.
/// </summary>
public class UITintPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public ColorWheel wheel;

    // Default mid brightness so swatch text + fill text are readable.
    public float defaultBrightness = 0.55f;

    private Slider brightnessSlider;
    private VisualElement presetContainer;
    private Label hexLabel;

    public Color[] presetColors = new Color[]
    {
        new Color(0.180f, 0.902f, 0.788f),
        new Color(0.416f, 0.651f, 1.0f),
        new Color(0.722f, 0.549f, 1.0f),
        new Color(1.0f,   0.541f, 0.365f),
        new Color(1.0f,   0.420f, 0.616f),
        new Color(0.604f, 0.631f, 0.690f)
    };

    void Start()
    {
        // theme.Bind must come before any Apply path below, or theme updates are dropped silently.
        var root = uiDocument.rootVisualElement;
        theme.Bind(root);

        var wheelElement = root.Q<VisualElement>("tint-wheel");
        var knobElement = root.Q<VisualElement>("tint-knob");
        wheel.Bind(wheelElement, knobElement);
        wheel.onHueSatChanged = OnWheelChanged;

        // Slider value is 0-100 (displayed as integer percent); UIThemeController.brightness is 0-1.
        brightnessSlider = root.Q<Slider>("brightness");
        // The slider sends percent. OnBrightnessChanged divides by 100, and ApplyHSV multiplies by
        // 100 when writing back.
        brightnessSlider.RegisterValueChangedCallback(evt => OnBrightnessChanged(evt.newValue));

        hexLabel = root.Q<Label>("tint-hex");
        presetContainer = root.Q<VisualElement>("tint-presets");
        BuildPresets();

        // Restore whatever the user last chose, otherwise start on the first preset.
        if (UserPreferences.HasInterfaceColor())
        {
            // The first preset's HSV acts as the fallback for each stored component that is
            // missing.
            Color.RGBToHSV(presetColors[0], out float pH, out float pS, out float pV);
            ApplyHSV(UserPreferences.GetTintHue(pH),
                     UserPreferences.GetTintSaturation(pS),
                     UserPreferences.GetTintValue(pV));
        }
        else
        {
            ApplyColor(presetColors[0]);
        }
    }

    void BuildPresets()
    {
        // Clearing first lets BuildPresets run again without duplicating swatches.
        presetContainer.Clear();
        foreach (var c in presetColors)
        {
            var swatch = new VisualElement();
            swatch.AddToClassList("tint-swatch");
            swatch.style.backgroundColor = c;

            // A copy per iteration, so every click handler holds its own colour.
            var captured = c;
            swatch.RegisterCallback<ClickEvent>(_ => ApplyColor(captured));
            presetContainer.Add(swatch);
        }
    }

    /// <summary>The wheel moved. Hue and saturation only - brightness stays put.</summary>
    void OnWheelChanged(float hue, float sat)
    {
        theme.ApplyTintHSV(hue, sat, theme.brightness);
        // The knob position takes the current brightness as well, so the preview stays consistent.
        wheel.MoveKnob(hue, sat, theme.brightness);
        UpdateHex();
        SaveTint();
    }

    void OnBrightnessChanged(float sliderValue)
    {
        float b = sliderValue / 100f;
        theme.SetBrightness(b);
        wheel.SetPreviewBrightness(b);
        wheel.MoveKnob(theme.hue, theme.saturation, b);
        UpdateHex();
        SaveTint();
    }

    void ApplyColor(Color c)
    {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        ApplyHSV(h, s, v);
    }

    void ApplyHSV(float h, float s, float v)
    {
        theme.ApplyTintHSV(h, s, v);
        wheel.SetPreviewBrightness(v);
        wheel.MoveKnob(h, s, v);
        // Without notify, so OnBrightnessChanged does not fire and apply and save a second time.
        brightnessSlider.SetValueWithoutNotify(v * 100f);
        UpdateHex();
        SaveTint();
    }

    void SaveTint()
    {
        // Every change is saved, including the startup restore, which writes the restored values
        // back unchanged.
        if (theme != null)
            UserPreferences.SaveInterfaceColor(theme.hue, theme.saturation, theme.brightness);
    }

    void UpdateHex()
    {
        if (hexLabel != null)
            hexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(theme.currentAccent);
    }

}
