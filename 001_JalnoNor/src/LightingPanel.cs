/*
 * Builds a UI Toolkit lighting panel and wires it to the scene's key Directional Light, flat
 * ambient color, shadows, skybox environment, gradient backdrop and clay preview. Initialize must
 * run before anything else: it looks up named elements, adds two ColorWheel components and builds
 * the segmented pills. The panel keeps its own hue, saturation and brightness for both lights,
 * apart from the scene. It pushes that state outward through OnLightHueSat, ApplyKeyIntensity and
 * ApplyAmbient, and pulls it back through SyncFromScene and Update. The Get/Set hooks at the end
 * read and write the same state for save/load.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

// Themed right-side panel for scene lighting.
// A key-light color wheel (tints the main Directional Light) and an ambient-light
// color wheel (Ambient Color). It mirrors the LightController's Directional Light,
// and exposes get/set hooks so the Scene Settings save/load round-trips them.
public class LightingPanel : MonoBehaviour
{
    /// <summary>
    /// FindKeyLight replaces this with lightController.targetLight whenever that is set, so a value
    /// assigned here only survives when the controller has no target.
    /// </summary>
    public Light keyLight;                   // defaults to the main Directional Light
    public LightController lightController;  // provides the key light
    public UIThemeController theme;
    public SkyboxBackgroundController skyboxBackground;   // the background/skybox
    public GradientBackdropController gradientBackdrop;   // the soft gradient behind the model
    public ClayPreviewController clayPreview;             // model's Main Material / Clay Preview
    /// <summary>
    /// Gates the per-frame slider tracking in Update; nothing in this class sets it.
    /// </summary>
    public bool lightingActive;

    /// <summary>
    /// Used only by the ambient seeding fallback in SyncFromScene; ResetAmbient uses its own
    /// literal 1.
    /// </summary>
    public float defaultAmbientBrightness = 1f;   // reset level (RenderSettings default)

    // Key-light shadows on/off (applied to every light).
    bool shadowsOn = true;
    // Per-component visibility: key light and ambient each have their own eye toggle.
    bool keyVisible = true;
    /// <summary>
    /// Hiding does not touch the stored slider or brightness values; the apply methods write 0 or
    /// black instead, so showing again restores the earlier level.
    /// </summary>
    bool ambientVisible = true;

    UIDocument uiDocument;
    ColorWheel lightWheel;
    ColorWheel ambientWheel;
    Slider brightnessSlider;
    Label brightnessValue;
    Label lightHexLabel;
    Slider ambientSlider;
    Label ambientValue;
    Label ambientHexLabel;
    SegmentedControl shadowsSeg;
    SegmentedControl claySeg;
    SegmentedControl clayTrueBlackSeg;

    // Environment (skybox) controls.
    Button envChooseBtn;
    Button envRemoveBtn;
    Label envNameLabel;
    SegmentedControl envLightSeg, envBgSeg, gradientSeg;
    Slider envExposureSlider;
    Label envExposureValue;
    Slider envRotationSlider;
    Label envRotationValue;

    /// <summary>
    /// Stored without a value channel: every conversion uses HSVToRGB(h, s, 1), so strength lives
    /// only in the light's intensity.
    /// </summary>
    float lightHue, lightSat;                 // the wheel's pick, independent of the light
    /// <summary>
    /// ambientBrightness scales the full-value color, e.g. hue 0, sat 0, brightness 0.5 gives
    /// ambient (0.5, 0.5, 0.5).
    /// </summary>
    float ambientHue, ambientSat, ambientBrightness;
    /// <summary>
    /// Set by the first SyncFromScene that finds a light or by any ambient Set hook; afterwards
    /// syncs never reseed from RenderSettings.
    /// </summary>
    bool ambientSeeded;

    Button keyEyeBtn;
    Button ambientEyeBtn;
    /// <summary>
    /// If either icon fails to load, the eye update methods leave the button background unchanged.
    /// </summary>
    Texture2D eyeIcon, eyeSlashIcon;

    /// <summary>
    /// Each element lookup is optional, and a missing element just skips its control. Call this
    /// before SyncFromScene, which uses both wheels without null checks.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = uiDocument.rootVisualElement;
        eyeIcon = Resources.Load<Texture2D>("Icons/eye");
        eyeSlashIcon = Resources.Load<Texture2D>("Icons/eye-slash");
        lightWheel = gameObject.AddComponent<ColorWheel>();
        lightWheel.Bind(root.Q("light-wheel"), root.Q("light-knob"));
        // The key light is never dimmed (the brightness slider acts as on/off), so
        // the wheel shows the full hue with no dim surround.
        lightWheel.SetPreviewBrightness(1f);
        lightWheel.onHueSatChanged = OnLightHueSat;
        // Places the knob from stored state, which is hue 0, sat 0 until SyncFromScene or
        // SetKeyColor runs.
        lightWheel.MoveKnob(lightHue, lightSat);
        lightHexLabel = root.Q<Label>("light-hex");

        Button lightReset = root.Q<Button>("light-reset-btn");
        if (lightReset != null) lightReset.clicked += ResetKeyLight;
        keyEyeBtn = root.Q<Button>("light-eye-btn");
        if (keyEyeBtn != null) { keyEyeBtn.clicked += ToggleKeyVisible; UpdateKeyEyeIcon(); }

        brightnessSlider = root.Q<Slider>("light-brightness-slider");
        brightnessValue = root.Q<Label>("light-brightness-value");
        // ApplyKeyIntensity reads the slider rather than evt.newValue, so a hidden light stays at
        // 0 while the label still shows the dragged level.
        if (brightnessSlider != null)
            brightnessSlider.RegisterValueChangedCallback(evt =>
            {
                ApplyKeyIntensity();
                UpdateBrightnessLabel(evt.newValue);
            });

        // The true argument lets the lookup find an inactive theme controller. The theme must be
        // resolved before any SegmentedControl is built.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement shadowsSegHost = root.Q("light-shadows-seg");
        if (shadowsSegHost != null)
        {
            shadowsSeg = new SegmentedControl(theme);
            // Only "on" maps to true; any other pill value turns shadows off.
            shadowsSeg.onChange = value => SetShadows(value == "on");
            shadowsSegHost.Add(shadowsSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, shadowsOn ? "on" : "off"));
        }

        Button alignBtn = root.Q<Button>("light-align-btn");
        if (alignBtn != null) alignBtn.clicked += AlignWithCamera;
        WireDirectionButton(root, "light-dir-up-btn", Vector3.up);
        WireDirectionButton(root, "light-dir-down-btn", Vector3.down);
        WireDirectionButton(root, "light-dir-left-btn", Vector3.left);
        WireDirectionButton(root, "light-dir-right-btn", Vector3.right);
        WireDirectionButton(root, "light-dir-forward-btn", Vector3.forward);
        WireDirectionButton(root, "light-dir-back-btn", Vector3.back);

        ambientWheel = gameObject.AddComponent<ColorWheel>();
        ambientWheel.Bind(root.Q("ambient-wheel"), root.Q("ambient-knob"));
        ambientWheel.SetPreviewBrightness(1f);
        ambientWheel.onHueSatChanged = OnAmbientHueSat;
        ambientWheel.MoveKnob(ambientHue, ambientSat);
        ambientHexLabel = root.Q<Label>("ambient-hex");

        Button ambientReset = root.Q<Button>("ambient-reset-btn");
        if (ambientReset != null) ambientReset.clicked += ResetAmbient;
        ambientEyeBtn = root.Q<Button>("ambient-eye-btn");
        if (ambientEyeBtn != null) { ambientEyeBtn.clicked += ToggleAmbientVisible; UpdateAmbientEyeIcon(); }

        ambientSlider = root.Q<Slider>("ambient-brightness-slider");
        ambientValue = root.Q<Label>("ambient-brightness-value");
        if (ambientSlider != null)
        {
            // The slider's starting value is used until the first seeding in SyncFromScene or a
            // loaded value replaces it.
            ambientBrightness = ambientSlider.value;
            ambientSlider.RegisterValueChangedCallback(evt =>
            {
                ambientBrightness = evt.newValue;
                ApplyAmbient();
                UpdateAmbientLabels();
            });
        }

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // Soft-gradient background on/off.
        VisualElement gradHost = root.Q("env-gradient-seg");
        if (gradHost != null)
        {
            gradientSeg = new SegmentedControl(theme);
            gradientSeg.onChange = value =>
            {
                if (gradientBackdrop != null) gradientBackdrop.SetEnabled(value == "on");
            };
            // With no backdrop controller the pill starts at On, and its onChange does nothing.
            bool gradOn = gradientBackdrop == null || gradientBackdrop.backdropEnabled;
            gradHost.Add(gradientSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On",
                    tooltip = "A soft studio gradient behind the model - lighter where the model sits, darker at the edges." },
                new SegmentedControl.Option { value = "off", label = "Off",
                    tooltip = "The plain background color." },
            }, gradOn ? "on" : "off"));
        }

        // Environment (skybox): which HDR lights/shows the scene.
        envChooseBtn = root.Q<Button>("env-choose-btn");
        envRemoveBtn = root.Q<Button>("env-remove-btn");
        envNameLabel = root.Q<Label>("env-name");
        // These handlers check skyboxBackground at click time, so assigning it later still works
        // here. The OnChanged subscription below only happens if it is set now.
        if (envChooseBtn != null) envChooseBtn.clicked += () => { if (skyboxBackground != null) skyboxBackground.ChooseSkybox(); };
        if (envRemoveBtn != null) envRemoveBtn.clicked += () => { if (skyboxBackground != null) skyboxBackground.RemoveSkybox(); };

        VisualElement lightHost = root.Q("env-light-seg");
        if (lightHost != null)
        {
            envLightSeg = new SegmentedControl(theme);
            envLightSeg.onChange = value =>
            {
                if (skyboxBackground != null) skyboxBackground.SetLightFromEnvironment(value == "on");
            };
            bool lfOn = skyboxBackground == null || skyboxBackground.lightFromEnvironment;
            lightHost.Add(envLightSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, lfOn ? "on" : "off"));
        }

        VisualElement bgHost = root.Q("env-bg-seg");
        if (bgHost != null)
        {
            envBgSeg = new SegmentedControl(theme);
            envBgSeg.onChange = value =>
            {
                if (skyboxBackground != null) skyboxBackground.SetBackgroundVisible(value == "on");
            };
            bool bgOn = skyboxBackground == null || skyboxBackground.backgroundVisible;
            bgHost.Add(envBgSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "on",  label = "On" },
                new SegmentedControl.Option { value = "off", label = "Off" },
            }, bgOn ? "on" : "off"));
        }

        envExposureSlider = root.Q<Slider>("env-exposure-slider");
        envExposureValue = root.Q<Label>("env-exposure-value");
        if (envExposureSlider != null)
        {
            // Setting the value without notify keeps setup from calling SetExposure back with the
            // value just read.
            if (skyboxBackground != null) envExposureSlider.SetValueWithoutNotify(skyboxBackground.exposure);
            envExposureSlider.RegisterValueChangedCallback(evt =>
            {
                if (skyboxBackground != null) skyboxBackground.SetExposure(evt.newValue);
                if (envExposureValue != null) envExposureValue.text = evt.newValue.ToString("F2");
            });
        }

        envRotationSlider = root.Q<Slider>("env-rotation-slider");
        envRotationValue = root.Q<Label>("env-rotation-value");
        if (envRotationSlider != null)
        {
            if (skyboxBackground != null) envRotationSlider.SetValueWithoutNotify(skyboxBackground.rotationDegrees);
            envRotationSlider.RegisterValueChangedCallback(evt =>
            {
                if (skyboxBackground != null) skyboxBackground.SetRotation(evt.newValue);
                // The rotation label shows whole degrees, e.g. 45.6 shows as "46".
                if (envRotationValue != null) envRotationValue.text = Mathf.RoundToInt(evt.newValue).ToString();
            });
        }

        if (skyboxBackground != null) skyboxBackground.OnChanged += UpdateEnvironmentUI;

        // Clay preview (the model's Main Material) three-way segmented control plus its
        // post-process tuning sliders.
        VisualElement clayHost = root.Q("clay-preview-seg");
        if (clayHost != null)
        {
            claySeg = new SegmentedControl(theme);
            claySeg.onChange = value =>
            {
                // Any value other than "on" or "off" selects Auto.
                if (clayPreview == null) return;
                if (value == "on") clayPreview.SetMode(ClayPreviewController.Mode.ForcedOn);
                else if (value == "off") clayPreview.SetMode(ClayPreviewController.Mode.ForcedOff);
                else clayPreview.SetMode(ClayPreviewController.Mode.Auto);
            };
            clayHost.Add(claySeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "auto", label = "Auto" },
                new SegmentedControl.Option { value = "on",   label = "On" },
                new SegmentedControl.Option { value = "off",  label = "Off" },
            }, ClayModeValue()));
            // Keeps the pill matching a mode changed elsewhere; OnDestroy removes this handler.
            if (clayPreview != null) clayPreview.OnChanged += SyncClaySegment;
        }

        // True Black pill for the clay preview.
        VisualElement trueBlackHost = root.Q("clay-true-black-seg");
        if (trueBlackHost != null)
        {
            clayTrueBlackSeg = new SegmentedControl(theme);
            clayTrueBlackSeg.onChange = value
                => { if (clayPreview != null) clayPreview.SetTrueBlack(value == "on"); };
            // && binds tighter than ?:, so a null controller starts the pill at "off".
            trueBlackHost.Add(clayTrueBlackSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "off", label = "Off" },
                new SegmentedControl.Option { value = "on",  label = "On" },
            }, clayPreview != null && clayPreview.trueBlack ? "on" : "off"));
        }

        // The literal fallbacks only set the slider position when there is no clay controller;
        // their apply callbacks then do nothing.
        WireClayAoSlider(root, "clay-ao-intensity-slider", "clay-ao-intensity-value",
            clayPreview != null ? clayPreview.aoIntensity : 0.9f,
            v => { if (clayPreview != null) clayPreview.SetAoIntensity(v); });
        WireClayAoSlider(root, "clay-ao-radius-slider", "clay-ao-radius-value",
            clayPreview != null ? clayPreview.aoRadius : 0.3f,
            v => { if (clayPreview != null) clayPreview.SetAoRadius(v); });
        WireClayAoSlider(root, "clay-ao-direct-slider", "clay-ao-direct-value",
            clayPreview != null ? clayPreview.aoDirectLightingStrength : 0.25f,
            v => { if (clayPreview != null) clayPreview.SetAoDirectLightingStrength(v); });

        // Fills the environment name label and pills from the controller once everything is wired.
        UpdateEnvironmentUI();
    }

    // A post-process-only AO tuning slider, initialized from ClayPreviewController.
    void WireClayAoSlider(VisualElement root, string sliderName, string valueName,
                          float initial, System.Action<float> apply)
    {
        // Fills one optional slider and its label, then forwards later changes to apply. Setting
        // the value without notify keeps apply from firing during setup, and the label uses two
        // decimals, e.g. 0.9 shows "0.90".
        Slider slider = root.Q<Slider>(sliderName);
        Label valueLabel = root.Q<Label>(valueName);
        if (slider == null) return;
        slider.SetValueWithoutNotify(initial);
        if (valueLabel != null) valueLabel.text = initial.ToString("F2");
        slider.RegisterValueChangedCallback(evt =>
        {
            apply?.Invoke(evt.newValue);
            if (valueLabel != null) valueLabel.text = evt.newValue.ToString("F2");
        });
    }

    public void SyncClaySegment()
    {
        if (claySeg != null) claySeg.SetValue(ClayModeValue());
    }

    void OnDestroy()
    {
        if (clayPreview != null) clayPreview.OnChanged -= SyncClaySegment;
    }

    /// <summary>
    /// Maps the controller's mode to a pill value; a null controller reads as "auto".
    /// </summary>
    string ClayModeValue()
    {
        if (clayPreview == null) return "auto";
        if (clayPreview.mode == ClayPreviewController.Mode.ForcedOn) return "on";
        if (clayPreview.mode == ClayPreviewController.Mode.ForcedOff) return "off";
        return "auto";
    }

    // Refreshes the Skybox section's label + its toggles from the controller state.
    public void UpdateEnvironmentUI()
    {
        // The name label is written even without a controller, showing the no-environment text.
        if (envNameLabel != null)
            envNameLabel.text = (skyboxBackground != null && skyboxBackground.active)
                ? "Environment: " + skyboxBackground.currentName
                : "No environment set";
        // Without a controller the light and background pills keep their initial On.
        if (skyboxBackground == null) return;
        if (envLightSeg != null) envLightSeg.SetValue(skyboxBackground.lightFromEnvironment ? "on" : "off");
        if (envBgSeg != null) envBgSeg.SetValue(skyboxBackground.backgroundVisible ? "on" : "off");
    }

    // Pulls the key light from the LightController and refreshes the wheel, brightness,
    // labels, and toggles - used whenever the panel syncs from the scene.
    public void SyncFromScene(LightController controller)
    {
        // If no key light can be found this returns before the ambient block, so ambient seeding
        // waits for a sync that finds one.
        lightController = controller;
        FindKeyLight();
        if (keyLight == null) return;
        float v;
        // The value channel is dropped: a color like (0.5, 0.25, 0.25) becomes hue 0, sat 0.5, and
        // is later written back at full value as (1, 0.5, 0.5).
        Color.RGBToHSV(keyLight.color, out lightHue, out lightSat, out v);
        lightWheel.MoveKnob(lightHue, lightSat);
        UpdateLightHex();
        // The brightness slider is the on/off control; only a visible light shows its
        // real intensity (the eye-slash state keeps the slider where it was).
        if (keyVisible && brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(keyLight.intensity);
            UpdateBrightnessLabel(keyLight.intensity);
        }
        UpdateKeyEyeIcon();
        UpdateAmbientEyeIcon();
        // Shadows read as on only when the key light casts shadows and quality settings allow
        // them.
        shadowsOn = keyLight.shadows != LightShadows.None
                    && QualitySettings.shadows != ShadowQuality.Disable;
        UpdateShadowsSeg();

        // Seed the ambient color from the live scene; a non-flat or black ambient falls
        // back to white at its default brightness so the wheel isn't stuck on black.
        if (!ambientSeeded)
        {
            ambientSeeded = true;
            Color amb = RenderSettings.ambientLight;
            // Only a flat, non-black ambient is kept. For example (0.2, 0.4, 0.4) gives hue 0.5,
            // sat 0.5, brightness 0.4, and ApplyAmbient rebuilds exactly (0.2, 0.4, 0.4).
            if (RenderSettings.ambientMode == AmbientMode.Flat && amb.maxColorComponent > 0.01f)
                Color.RGBToHSV(amb, out ambientHue, out ambientSat, out ambientBrightness);
            else
            {
                ambientHue = 0f;
                ambientSat = 0f;
                ambientBrightness = defaultAmbientBrightness;
            }
        }
        // Runs on every sync so the wheel and slider reflect stored state even when seeding is
        // skipped.
        ambientWheel.MoveKnob(ambientHue, ambientSat);
        if (ambientSlider != null) ambientSlider.SetValueWithoutNotify(ambientBrightness);
        UpdateAmbientLabels();
    }

    void Update()
    {
        // While the Lighting tab is open, keep the brightness slider tracking the key
        // light's intensity when it is changed elsewhere. Skip while the eye-slash state is on.
        if (!lightingActive || keyLight == null || brightnessSlider == null) return;
        if (!keyVisible) return;
        // The 0.001 tolerance keeps the slider and label from being rewritten every frame when
        // intensity hasn't changed outside this panel.
        if (Mathf.Abs(brightnessSlider.value - keyLight.intensity) > 0.001f)
        {
            brightnessSlider.SetValueWithoutNotify(keyLight.intensity);
            UpdateBrightnessLabel(keyLight.intensity);
        }
    }

    /// <summary>
    /// Resolves the light in priority order: the controller's target always wins, then an already
    /// known light, then whichever directional light FindObjectsOfType returns first among active
    /// objects.
    /// </summary>
    void FindKeyLight()
    {
        // Prefer the controller's own targetLight rather than guess
        // "the first directional light".
        if (lightController != null && lightController.targetLight != null)
        {
            keyLight = lightController.targetLight;
            return;
        }
        if (keyLight != null) return;
        foreach (Light light in FindObjectsOfType<Light>())
            if (light.type == LightType.Directional) { keyLight = light; return; }
    }

    /// <summary>
    /// Shared by the wheel callback and SetKeyColor. It writes the color at full value, so
    /// brightness never comes from the wheel.
    /// </summary>
    void OnLightHueSat(float hue, float sat)
    {
        lightHue = hue;
        lightSat = sat;
        if (keyLight == null) FindKeyLight();
        if (keyLight != null) keyLight.color = Color.HSVToRGB(hue, sat, 1f);
        lightWheel.MoveKnob(hue, sat);
        UpdateLightHex();
    }

    /// <summary>
    /// Shows the full-value wheel color, e.g. hue 0, sat 1 gives "#FF0000".
    /// </summary>
    void UpdateLightHex()
    {
        if (lightHexLabel != null)
            lightHexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(lightHue, lightSat, 1f));
    }

    /// <summary>
    /// Two decimals, e.g. 1.5 shows "1.50".
    /// </summary>
    void UpdateBrightnessLabel(float value)
    {
        if (brightnessValue != null) brightnessValue.text = value.ToString("F2");
    }

    // Reset brings the key light back: the eye icon returns to "show" first, then
    // the color, then the strength.
    public void ResetKeyLight()
    {
        // Reset leaves the light visible, white and at intensity 0, so it ends up dark until the
        // slider is raised.
        keyVisible = true;
        UpdateKeyEyeIcon();
        if (keyLight == null) FindKeyLight();
        lightHue = 0f;
        lightSat = 0f;
        if (keyLight != null) keyLight.color = Color.white;
        if (lightWheel != null) lightWheel.MoveKnob(lightHue, lightSat);
        UpdateLightHex();
        // The slider is the on/off control, so off is a real 0.
        if (brightnessSlider != null) brightnessSlider.SetValueWithoutNotify(0f);
        ApplyKeyIntensity();
        UpdateBrightnessLabel(0f);
    }

    // The single place that writes keyLight.intensity from the key-light panel: the
    // brightness slider, zeroed while the eye toggle hides the light.
    void ApplyKeyIntensity()
    {
        // With no slider the intensity falls back to 0, and a hidden light is always 0 whatever
        // the slider holds.
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;
        float value = brightnessSlider != null ? brightnessSlider.value : 0f;
        keyLight.intensity = keyVisible ? value : 0f;
    }

    /// <summary>
    /// The slider value is untouched, so toggling back restores the earlier intensity.
    /// </summary>
    void ToggleKeyVisible()
    {
        keyVisible = !keyVisible;
        ApplyKeyIntensity();
        UpdateKeyEyeIcon();
    }

    /// <summary>
    /// Picks the eye or eye-slash icon from keyVisible; a null texture leaves the current
    /// background.
    /// </summary>
    void UpdateKeyEyeIcon()
    {
        if (keyEyeBtn == null) return;
        Texture2D tex = keyVisible ? eyeIcon : eyeSlashIcon;
        if (tex != null) keyEyeBtn.style.backgroundImage = new StyleBackground(tex);
    }

    /// <summary>
    /// Reset restores visible white ambient at brightness 1, which ApplyAmbient writes as (1, 1,
    /// 1).
    /// </summary>
    public void ResetAmbient()
    {
        ambientVisible = true;
        UpdateAmbientEyeIcon();
        ambientHue = 0f;
        ambientSat = 0f;
        ambientBrightness = 1f;   // Recommended ambient start (1.00)
        if (ambientWheel != null) ambientWheel.MoveKnob(ambientHue, ambientSat);
        if (ambientSlider != null) ambientSlider.SetValueWithoutNotify(1f);
        ApplyAmbient();
        UpdateAmbientLabels();
    }

    /// <summary>
    /// The stored hue, saturation and brightness survive hiding, so showing again restores them.
    /// </summary>
    void ToggleAmbientVisible()
    {
        ambientVisible = !ambientVisible;
        ApplyAmbient();   // ApplyAmbient writes Color.black when hidden
        UpdateAmbientEyeIcon();
    }

    void UpdateAmbientEyeIcon()
    {
        if (ambientEyeBtn == null) return;
        Texture2D tex = ambientVisible ? eyeIcon : eyeSlashIcon;
        if (tex != null) ambientEyeBtn.style.backgroundImage = new StyleBackground(tex);
    }

    /// <summary>
    /// Changes the global shadow quality and every active Light, not just the key light; on means
    /// soft shadows.
    /// </summary>
    void SetShadows(bool on)
    {
        shadowsOn = on;
        QualitySettings.shadows = shadowsOn ? ShadowQuality.All : ShadowQuality.Disable;
        foreach (Light light in FindObjectsOfType<Light>())
            light.shadows = shadowsOn ? LightShadows.Soft : LightShadows.None;
    }

    /// <summary>
    /// Used after the flag changes outside the pill, so the pill matches shadowsOn.
    /// </summary>
    void UpdateShadowsSeg()
    {
        if (shadowsSeg != null) shadowsSeg.SetValue(shadowsOn ? "on" : "off");
    }

    /// <summary>
    /// Aims the key light along the main camera's forward direction, or world forward when there is
    /// no main camera.
    /// </summary>
    void AlignWithCamera()
    {
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;
        Vector3 rayDir = Vector3.forward;
        Camera cam = Camera.main;
        if (cam != null) rayDir = cam.transform.TransformDirection(Vector3.forward);
        ApplyRayDirection(rayDir);
    }

    // Quick-direction button: aim the key light along the given world ray direction.
    void WireDirectionButton(VisualElement root, string buttonName, Vector3 worldRayDir)
    {
        // Each click handler captures its own direction, so the six buttons stay independent.
        Button btn = root.Q<Button>(buttonName);
        if (btn != null) btn.clicked += () => ApplyRayDirection(worldRayDir);
    }

    /// <summary>
    /// LookRotation turns the light's forward axis to the ray, e.g. Vector3.down points it straight
    /// down. A near-zero vector is rejected because LookRotation needs a direction.
    /// </summary>
    void ApplyRayDirection(Vector3 worldRayDir)
    {
        if (keyLight == null) FindKeyLight();
        if (keyLight == null) return;
        if (worldRayDir.sqrMagnitude < 0.0001f) return;
        keyLight.transform.rotation = Quaternion.LookRotation(worldRayDir.normalized);
    }

    /// <summary>
    /// Wheel callback and SetAmbientColor path; it keeps the current brightness and applies right
    /// away.
    /// </summary>
    void OnAmbientHueSat(float hue, float sat)
    {
        ambientHue = hue;
        ambientSat = sat;
        ApplyAmbient();
        ambientWheel.MoveKnob(hue, sat);
        UpdateAmbientLabels();
    }

    /// <summary>
    /// Forces Flat ambient mode, replacing any gradient or skybox ambient, e.g. hue 0, sat 1,
    /// brightness 0.5 gives (0.5, 0, 0). UpdateEnvironment then refreshes the environment lighting.
    /// </summary>
    void ApplyAmbient()
    {
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = ambientVisible
            ? Color.HSVToRGB(ambientHue, ambientSat, 1f) * ambientBrightness
            : Color.black;
        DynamicGI.UpdateEnvironment();
    }

    /// <summary>
    /// The hex label shows the full-value hue color, while the brightness appears only in the
    /// numeric label.
    /// </summary>
    void UpdateAmbientLabels()
    {
        if (ambientHexLabel != null)
            ambientHexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(ambientHue, ambientSat, 1f));
        if (ambientValue != null) ambientValue.text = ambientBrightness.ToString("F2");
    }

    // ---- Save / load hooks ----
    public void EnsureKeyLight() { if (keyLight == null) FindKeyLight(); }
    /// <summary>
    /// Returns the wheel's full-value color, not the light's color or intensity; strength is saved
    /// separately.
    /// </summary>
    public Color GetKeyColor() { return Color.HSVToRGB(lightHue, lightSat, 1f); }
    /// <summary>
    /// Only hue and saturation are kept, as in SyncFromScene, so a dim saved color comes back at
    /// full value.
    /// </summary>
    public void SetKeyColor(Color rgb)
    {
        float h, s, v;
        Color.RGBToHSV(rgb, out h, out s, out v);
        OnLightHueSat(h, s);
    }

    // The key Directional Light's Strength (the brightness slider = on/off + level).
    public float GetKeyStrength()
    {
        // Prefers the slider, which keeps the level while the eye hides the light; the light's own
        // intensity would then read 0.
        if (brightnessSlider != null) return brightnessSlider.value;
        EnsureKeyLight();
        return keyLight != null ? keyLight.intensity : 0f;
    }

    /// <summary>
    /// Without a slider it writes intensity directly, still honouring keyVisible.
    /// </summary>
    public void SetKeyStrength(float value)
    {
        if (brightnessSlider != null)
        {
            brightnessSlider.SetValueWithoutNotify(value);
            ApplyKeyIntensity();
        }
        else
        {
            EnsureKeyLight();
            if (keyLight != null) keyLight.intensity = keyVisible ? value : 0f;
        }
        UpdateBrightnessLabel(value);
    }

    /// <summary>
    /// Excludes brightness, which GetAmbientStrength returns, so save/load needs both.
    /// </summary>
    public Color GetAmbientColor() { return Color.HSVToRGB(ambientHue, ambientSat, 1f); }
    /// <summary>
    /// The value channel is dropped, so the level must come from SetAmbientStrength. Either call
    /// order works because each applies immediately.
    /// </summary>
    public void SetAmbientColor(Color rgb)
    {
        float h, s, v;
        Color.RGBToHSV(rgb, out h, out s, out v);
        ambientSeeded = true;   // a loaded value wins over the RenderSettings seed
        OnAmbientHueSat(h, s);
    }

    /// <summary>
    /// Returns the stored level even while the ambient is hidden and the scene holds black.
    /// </summary>
    public float GetAmbientStrength() { return ambientBrightness; }
    /// <summary>
    /// Hides nothing: if ambientVisible is false, ApplyAmbient still writes black.
    /// </summary>
    public void SetAmbientStrength(float value)
    {
        ambientSeeded = true;   // a loaded value wins over the RenderSettings seed
        ambientBrightness = value;
        if (ambientSlider != null) ambientSlider.SetValueWithoutNotify(value);
        ApplyAmbient();
        UpdateAmbientLabels();
    }

    /// <summary>
    /// Reports the panel's flag, which matches the scene only as of the last SetShadows or
    /// SyncFromScene.
    /// </summary>
    public bool GetShadowsOn() { return shadowsOn; }
    /// <summary>
    /// Unlike a pill click, a load must also move the pill, hence the extra refresh.
    /// </summary>
    public void SetShadowsOn(bool on) { SetShadows(on); UpdateShadowsSeg(); }
}
