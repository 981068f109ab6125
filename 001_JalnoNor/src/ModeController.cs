/*
 * Decides which left-column sidebar is shown from three fields: currentMode, sidebarVisible and
 * photoParamsOpen. Every tab click and mode change ends in ApplyMode, which recomputes each
 * sidebar's display and each tab's highlight from those fields. Initialize must run first: it
 * finds the buttons and sidebars by name, wires tab clicks to OnTabClicked and subscribes to the
 * app's state changes. Lighting controls are a separate on/off pair. Activation creates a
 * LightController on first use, disables the InputController singleton, puts the orbit camera into
 * lighting behaviour and suppresses the paint input blocker, and deactivation sets those back;
 * HandleStateChanged forces deactivation when the app leaves Viewing or Painting.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Controllers;

/// <summary>
/// Switches the top-bar tabs (Paint | Meshes | Lighting | Settings) and
/// shows/hides the corresponding left-column sidebar. Also owns the
/// lighting-controls activation/deactivation.
/// </summary>
public class ModeController : MonoBehaviour
{
    /// <summary>
    /// Only the first four modes have tab buttons, so while IdealTexelHelp, SandingOptions or
    /// RetopoOptions is current, ApplyMode shows that sidebar with no tab highlighted.
    /// </summary>
    public enum UIMode { Paint, Meshes, Lighting, Settings, IdealTexelHelp, SandingOptions, RetopoOptions }

    private UIDocument uiDocument;
    public AppManager appManager;
    public LightingPanel lightingPanel;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public ToolsPanel toolsPanel;

    private Button paintModeBtn;
    private Button meshesModeBtn;
    private Button lightingModeBtn;
    private Button settingsModeBtn;
    private VisualElement paintSidebar;
    private VisualElement meshesSidebar;
    private VisualElement lightingSidebar;
    private VisualElement settingsSidebar;
    private VisualElement idealTexelHelpSidebar;
    private VisualElement sandingOptionsSidebar;
    private VisualElement retopoOptionsSidebar;
    private VisualElement photoParamsSidebarElement;
    /// <summary>
    /// Created lazily by ActivateLightingControls and reused afterwards; this class only enables
    /// and disables it.
    /// </summary>
    private LightController lightController;

    public GameObject lightSourceModel;
    /// <summary>
    /// currentMode, sidebarVisible and photoParamsOpen are the flags ApplyMode reads, so changing
    /// one directly without calling ApplyMode leaves the sidebars out of date.
    /// </summary>
    public UIMode currentMode = UIMode.Paint;
    public bool sidebarVisible = true;

    /// True only while full lighting controls are active (gizmo + right-drag).
    public bool LightingControlsActive { get; private set; }

    /// Photo Params sidebar; while open, the regular sidebars are hidden.
    public bool photoParamsOpen;
    public PhotoParamSidebarController photoParamSidebar;

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;

        // Q returns null for a missing name, and each later use of these elements checks for null,
        // so an absent button or sidebar is simply skipped; app must not be null, since its event
        // is subscribed to without a check.
        var root = uiDocument.rootVisualElement;

        paintModeBtn = root.Q<Button>("paint-mode-btn");
        meshesModeBtn = root.Q<Button>("meshes-mode-btn");
        lightingModeBtn = root.Q<Button>("lighting-mode-btn");
        settingsModeBtn = root.Q<Button>("settings-mode-btn");
        paintSidebar = root.Q("sidebar");
        meshesSidebar = root.Q("meshes-sidebar");
        lightingSidebar = root.Q("lighting-sidebar");
        settingsSidebar = root.Q("settings-sidebar");
        idealTexelHelpSidebar = root.Q("ideal-texel-help-sidebar");
        sandingOptionsSidebar = root.Q("sanding-options-sidebar");
        retopoOptionsSidebar = root.Q("retopo-options-sidebar");
        photoParamsSidebarElement = root.Q("photo-params-sidebar");

        SetTabIcon(paintModeBtn, "brush");
        SetTabIcon(meshesModeBtn, "stack");
        SetTabIcon(lightingModeBtn, "lightbulb");
        SetTabIcon(settingsModeBtn, "gear-six");

        if (paintModeBtn != null) paintModeBtn.clicked += () => OnTabClicked(UIMode.Paint);
        if (meshesModeBtn != null) meshesModeBtn.clicked += () => OnTabClicked(UIMode.Meshes);
        if (lightingModeBtn != null) lightingModeBtn.clicked += () => OnTabClicked(UIMode.Lighting);
        if (settingsModeBtn != null) settingsModeBtn.clicked += () => OnTabClicked(UIMode.Settings);

        appManager.OnStateChanged += HandleStateChanged;
        // Runs the handler once for the current state, then ApplyMode draws the starting mode with
        // the sidebar open.
        HandleStateChanged(appManager.currentState);
        ApplyMode();
    }

    private void OnDestroy()
    {
        // Unsubscribes so the AppManager stops calling into this component once it is destroyed.
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    /// Show the given mode's sidebar and hide the rest; closes Photo Params.
    public void SetMode(UIMode mode)
    {
        // ClosePhotoParams does not call ApplyMode itself, so the ApplyMode below is what hides
        // the Photo Params element and shows the new sidebar.
        ClosePhotoParams();
        currentMode = mode;
        sidebarVisible = true;
        ApplyMode();
    }

    /// Top-bar tab click: selecting the already-open tab collapses the sidebar
    /// (maximises the viewport); any other click (re)opens that sidebar.
    public void OnTabClicked(UIMode mode)
    {
        // Example: with Paint open, clicking Paint sets sidebarVisible false and collapses it, and
        // a second click goes to SetMode and reopens it. With Photo Params open, clicking the
        // current tab reopens the sidebar instead of collapsing, because SetMode closes Photo
        // Params.
        if (mode == currentMode && sidebarVisible && !photoParamsOpen)
        {
            sidebarVisible = false;
            ApplyMode();
        }
        else
        {
            SetMode(mode);
        }
    }

    /// Toggles only the presentation of the Photo Params sidebar.
    public void SetPhotoParamsOpen(bool open)
    {
        // Only the flag and the element display change here, through ApplyMode; unlike
        // ClosePhotoParams, photoParamSidebar.SetVisible is not called.
        photoParamsOpen = open;
        ApplyMode();
    }

    public void ClosePhotoParams()
    {
        // The early return means SetVisible(false) is called only when the panel changes from open
        // to closed.
        if (!photoParamsOpen) return;
        photoParamsOpen = false;
        if (photoParamSidebar != null) photoParamSidebar.SetVisible(false);
    }

    /// Returns to Paint if the given helper sidebar is the current mode.
    public void CloseIdealTexelHelp()
    {
        // Each Close method acts only while its helper is the current mode, so a late call after
        // the user moved elsewhere leaves that mode alone.
        if (currentMode != UIMode.IdealTexelHelp) return;
        SetMode(UIMode.Paint);
    }

    public void CloseSandingOptions()
    {
        if (currentMode != UIMode.SandingOptions) return;
        SetMode(UIMode.Paint);
    }

    public void CloseRetopoOptions()
    {
        if (currentMode != UIMode.RetopoOptions) return;
        SetMode(UIMode.Paint);
    }

    // --- Lighting controls activation ---

    public bool CanActivateLighting()
    {
        if (appManager == null)
            return false;
        var state = appManager.currentState;
        // The same Viewing/Painting pair defines a live state in HandleStateChanged.
        return state == AppManager.AppState.Viewing || state == AppManager.AppState.Painting;
    }

    /// Enable light gizmo, right-drag elevation, scene-wide feedback, disable paint input.
    public void ActivateLightingControls()
    {
        if (!CanActivateLighting())
            return;

        // Switching mode first shows the Lighting sidebar and closes Photo Params before any
        // controller state changes.
        SetMode(UIMode.Lighting);

        if (lightController == null)
        {
            // The first activation builds the controller object, and later activations only
            // re-enable it.
            var go = new GameObject("LightController");
            lightController = go.AddComponent<LightController>();
            lightController.appManager = appManager;
            lightController.lightSourceModelPrefab = lightSourceModel;
        }
        lightController.enabled = true;
        // Reassigned on every activation, so the controller follows whatever camera appManager
        // holds now.
        lightController.orbitCamera = appManager != null ? appManager.orbitCamera : null;

        // Turned back on in DeactivateLightingControls.
        if (InputController.Instance != null)
            InputController.Instance.enabled = false;

        if (appManager.orbitCamera != null)
        {
            // Both blocks are cleared, so the camera takes input and zoom while lighting is
            // active.
            appManager.orbitCamera.blockInput = false;
            appManager.orbitCamera.blockZoom = false;
            // The light gizmo owns the plain LMB drag — keep OrbitCamera from also orbiting on it.
            appManager.orbitCamera.suppressPlainLeftRotate = true;
            appManager.orbitCamera.lightingScrollMode = true;
        }

        // Suspend the paint input blocker while lighting controls are in use.
        if (paintInputBlocker != null)
            paintInputBlocker.blockingSuppressed = true;

        if (lightingPanel != null)
        {
            lightingPanel.lightingActive = true;
            // The panel is marked active and given the controller through SyncFromScene.
            lightingPanel.SyncFromScene(lightController);
        }

        LightingControlsActive = true;
    }

    /// Ordinary tools again: gizmo off, right-drag zoom, texel painting enabled.
    public void DeactivateLightingControls(bool returnToPaint)
    {
        // Runs without checking LightingControlsActive, and every step assigns a fixed value, so
        // calling it when lighting is already off just reapplies the ordinary settings.
        if (lightController != null)
            lightController.enabled = false;

        if (InputController.Instance != null)
            InputController.Instance.enabled = true;

        if (appManager != null && appManager.orbitCamera != null)
        {
            appManager.orbitCamera.blockInput = false;
            appManager.orbitCamera.blockZoom = false;
            appManager.orbitCamera.suppressPlainLeftRotate = false;
            appManager.orbitCamera.lightingScrollMode = false;
        }

        if (paintInputBlocker != null)
            paintInputBlocker.blockingSuppressed = false;

        if (lightingPanel != null)
            lightingPanel.lightingActive = false;

        LightingControlsActive = false;

        // With returnToPaint false, or after the user has left Lighting, the current mode is kept.
        if (returnToPaint && currentMode == UIMode.Lighting)
            SetMode(UIMode.Paint);
    }

    // --- Internal ---

    /// Shows only the current mode's sidebar (none when collapsed or while Photo
    /// Params is open) and highlights the matching tab.
    private void ApplyMode()
    {
        // Example: if sidebarVisible is true and photoParamsOpen is true, sb is false, every
        // regular sidebar is hidden, Photo Params is shown and no tab is highlighted. If the
        // sidebar is collapsed, everything is hidden unless Photo Params is open.
        bool sb = sidebarVisible && !photoParamsOpen;
        bool paint = sb && currentMode == UIMode.Paint;
        bool meshes = sb && currentMode == UIMode.Meshes;
        bool lighting = sb && currentMode == UIMode.Lighting;
        bool settings = sb && currentMode == UIMode.Settings;
        bool idealHelp = sb && currentMode == UIMode.IdealTexelHelp;
        bool sandingOpts = sb && currentMode == UIMode.SandingOptions;
        bool retopoOpts = sb && currentMode == UIMode.RetopoOptions;

        SetSidebarVisible(paintSidebar, paint);
        SetSidebarVisible(meshesSidebar, meshes);
        SetSidebarVisible(lightingSidebar, lighting);
        SetSidebarVisible(settingsSidebar, settings);
        SetSidebarVisible(idealTexelHelpSidebar, idealHelp);
        SetSidebarVisible(sandingOptionsSidebar, sandingOpts);
        SetSidebarVisible(retopoOptionsSidebar, retopoOpts);
        SetSidebarVisible(photoParamsSidebarElement, photoParamsOpen);

        SetButtonActive(paintModeBtn, paint);
        SetButtonActive(meshesModeBtn, meshes);
        SetButtonActive(lightingModeBtn, lighting);
        SetButtonActive(settingsModeBtn, settings);
    }

    private void SetSidebarVisible(VisualElement sidebar, bool visible)
    {
        if (sidebar != null)
            sidebar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// Loads Icons/<iconName> from Resources and sets it as the tab glyph.
    private void SetTabIcon(Button btn, string iconName)
    {
        if (btn == null)
            return;
        // Q(null, className) returns the first descendant with that USS class.
        var icon = btn.Q(null, "mode-tab-icon");
        if (icon == null)
            return;
        // The path is resolved under a Resources folder. If the texture is missing, the button
        // keeps its existing background.
        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex == null)
            return;
        icon.style.backgroundImage = new StyleBackground(tex);
    }

    /// Active tab = accent fill + vivid icon tint, label and underline.
    /// Inactive tabs: classes and inline colours cleared.
    private void SetButtonActive(Button btn, bool on)
    {
        if (btn == null)
            return;
        // The lookup includes inactive objects. With no theme, only the class changes apply and no
        // inline colours are set.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        var icon = btn.Q(null, "mode-tab-icon");
        var label = btn.Q(null, "mode-tab-label");
        var underline = btn.Q(null, "mode-tab-underline");
        if (on)
        {
            btn.AddToClassList("mode-tab-active");
            btn.AddToClassList("accent-fill");
            if (icon != null) icon.AddToClassList("accent-vivid-image");
            if (label != null) label.AddToClassList("accent-vivid-fg");
            if (theme != null)
            {
                Color vivid = theme.GetAccentVivid();
                btn.style.backgroundColor = new StyleColor(theme.GetAccentFill());
                if (icon != null) icon.style.unityBackgroundImageTintColor = new StyleColor(vivid);
                if (label != null)
                {
                    label.style.color = new StyleColor(vivid);
                    label.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Normal);
                }
                if (underline != null) underline.style.backgroundColor = new StyleColor(vivid);
            }
            // Runs after the accent styling: the accent-fill class and the label and underline
            // colours are replaced, while the icon keeps its vivid tint and class.
            if (btn == settingsModeBtn) ApplySettingsTabProofColors(btn, label, underline);
        }
        else
        {
            btn.RemoveFromClassList("mode-tab-active");
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fill");
            if (icon != null) icon.RemoveFromClassList("accent-vivid-image");
            if (label != null) label.RemoveFromClassList("accent-vivid-fg");
            // Adding accent-bg to each inactive underline restores the class that
            // ApplySettingsTabProofColors removed from the settings tab.
            if (underline != null) underline.AddToClassList("accent-bg");
            // StyleKeyword.Null removes the inline value, so stylesheet rules take effect again.
            btn.style.backgroundColor = StyleKeyword.Null;
            if (icon != null) icon.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            if (label != null)
            {
                label.style.color = StyleKeyword.Null;
                label.style.unityFontStyleAndWeight = StyleKeyword.Null;
            }
            if (underline != null) underline.style.backgroundColor = StyleKeyword.Null;
        }
    }

    /// Settings tab: fixed purple fill + green label + red underline, without the
    /// accent classes.
    public void ApplySettingsTabProofColors(Button btn, VisualElement label, VisualElement underline)
    {
        if (btn == null) return;
        btn.RemoveFromClassList("accent-fill");
        if (label != null) label.RemoveFromClassList("accent-vivid-fg");
        if (underline != null) underline.RemoveFromClassList("accent-bg");
        // These colours are set inline, so they win over class rules until the inactive branch of
        // SetButtonActive clears them.
        btn.style.backgroundColor = new StyleColor(new Color(0.48235294f, 0f, 0.5882353f, 0.75f));
        if (underline != null) underline.style.backgroundColor = new StyleColor(new Color(1f, 0f, 0f, 1f));
        if (label != null) label.style.color = new StyleColor(new Color(0f, 1f, 0f, 1f));
    }

    /// Leaving the Viewing/Painting states while lighting controls are active turns
    /// them off, returns to Paint and reselects the brush.
    private void HandleStateChanged(AppManager.AppState state)
    {
        bool live = state == AppManager.AppState.Viewing || state == AppManager.AppState.Painting;
        if (!live && LightingControlsActive)
        {
            // The state leaves the live pair, so lighting is switched off and the app returns to
            // Paint if Lighting was still shown; the brush is selected either way.
            DeactivateLightingControls(returnToPaint: true);
            if (toolsPanel != null) toolsPanel.SelectBrush();
        }
    }
}
