/*
 * Connects the bake-stage breakup controls in a UI document to a BakeBreakupNoise component.
 * Initialize looks up the controls by name, restores saved amount, grain, contrast and seed from
 * UserPreferences, and registers the callbacks. Each slider goes through an Apply method that sets
 * the noise property, updates its readout label and saves the value, so user edits and the initial
 * restore follow the same path. The enable state is not read from preferences and starts off on
 * every Initialize.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Bake-stage panel for the broken-texture noise overlay; calls into
// BakeBreakupNoise's public API.
public class BakeBreakupPanel : MonoBehaviour
{
    public BakeBreakupNoise noise;

    // Recolors the breakup enable checkbox after UIToolkit themes.
    public UIThemeController mpCheckboxTheme;

    Toggle enableToggle;
    Slider amountSlider;
    Label amountValue;
    Slider grainSlider;
    Label grainValue;
    Slider contrastSlider;
    Label contrastValue;
    Button randomizeButton;

    // Wires every control's value-changed to the BakeBreakupNoise properties and
    // syncs the readouts.
    public void Initialize(UIDocument doc, BakeBreakupNoise breakupNoise)
    {
        noise = breakupNoise;

        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        enableToggle   = root.Q<Toggle>("breakup-enable");
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        CheckboxToggle.Attach(enableToggle, mpCheckboxTheme);
        amountSlider   = root.Q<Slider>("breakup-amount-slider");
        amountValue    = root.Q<Label>("breakup-amount-value");
        grainSlider    = root.Q<Slider>("breakup-grain-slider");
        grainValue     = root.Q<Label>("breakup-grain-value");
        contrastSlider = root.Q<Slider>("breakup-contrast-slider");
        contrastValue  = root.Q<Label>("breakup-contrast-value");
        randomizeButton = root.Q<Button>("breakup-seed-btn");

        if (enableToggle != null)
        {
            // Default off.
            enableToggle.SetValueWithoutNotify(false);
            CheckboxToggle.Refresh(enableToggle, mpCheckboxTheme);
            enableToggle.RegisterValueChangedCallback(e => ApplyEnable(e.newValue));
            ApplyEnable(false);
        }

        if (amountSlider != null)
        {
            // A saved value takes precedence; otherwise the component's current amount is used, or
            // 0.7 when no component is set. SetValueWithoutNotify followed by a direct ApplyAmount
            // applies the value once without firing the callback, and also saves it again.
            float a = UserPreferences.GetBreakupAmount(noise != null ? noise.amount : 0.7f);
            amountSlider.SetValueWithoutNotify(a);
            amountSlider.RegisterValueChangedCallback(e => ApplyAmount(e.newValue));
            ApplyAmount(a);
        }

        if (grainSlider != null)
        {
            float g = UserPreferences.GetBreakupGrain(noise != null ? noise.grainScale : 0.5f);
            grainSlider.SetValueWithoutNotify(g);
            grainSlider.RegisterValueChangedCallback(e => ApplyGrain(e.newValue));
            ApplyGrain(g);
        }

        if (contrastSlider != null)
        {
            float c = UserPreferences.GetBreakupContrast(noise != null ? noise.contrast : 1.5f);
            contrastSlider.SetValueWithoutNotify(c);
            contrastSlider.RegisterValueChangedCallback(e => ApplyContrast(e.newValue));
            ApplyContrast(c);
        }

        // The seed has no control of its own; it is restored here, falling back to the component's
        // current seed.
        if (noise != null)
            noise.seed = UserPreferences.GetBreakupSeed(noise.seed);

        if (randomizeButton != null) randomizeButton.clicked += Randomize;
    }

    /// <summary>
    /// Only sets the flag and does not save it, which is why the toggle starts off each time.
    /// </summary>
    void ApplyEnable(bool v)
    {
        if (noise != null) noise.useBreakup = v;
    }

    void ApplyAmount(float v)
    {
        if (noise != null) noise.amount = v;
        // Shows the 0..1 value as a percentage, e.g. 0.7 becomes "70%".
        if (amountValue != null) amountValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveBreakupAmount(v);
    }

    void ApplyGrain(float v)
    {
        if (noise != null) noise.grainScale = v;
        if (grainValue != null) grainValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveBreakupGrain(v);
    }

    void ApplyContrast(float v)
    {
        if (noise != null) noise.contrast = v;
        // One decimal place, e.g. 1.5 shows as "1.5".
        if (contrastValue != null) contrastValue.text = v.ToString("0.0");
        UserPreferences.SaveBreakupContrast(v);
    }

    void Randomize()
    {
        // Random.value lies in 0..1, so the seed falls in 0..1000; saving it lets the next
        // Initialize restore it.
        float s = Random.value * 1000f;
        if (noise != null) noise.seed = s;
        UserPreferences.SaveBreakupSeed(s);
    }
}
