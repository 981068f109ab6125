using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Fine-modifier + scroll wheel rotates the brush stamp. The modifier keys
/// are read from ScreenSpinController; scrolling is ignored while the spin
/// modifier or a mouse button is held, while the orbit camera blocks input,
/// in lighting-scroll mode, and over the UI.
/// </summary>
public class BrushRotateScroll : MonoBehaviour
{
    public DecalSettings decalSettings;
    public DecalBrushController decalBrush;       // optional
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public BrushOptionBar brushOptionBar;
    public BrushSettingsPanel brushSettingsPanel;
    public bool logRotate;

    /// <summary>Degrees rotated per scroll notch.</summary>
    public float rotateDegreesPerNotch = 30f;
    /// <summary>Scroll units per notch (120-unit convention).</summary>
    public float scrollUnitsPerNotch = 120f;

    private static BrushRotateScroll instance;

    /// <summary>
    /// The last Awake becomes the instance the static check reads.
    /// </summary>
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>True while scroll should rotate the brush: the component is active,
    /// the spin modifier is not held, the fine modifier is held, and there is
    /// something to rotate.</summary>
    public static bool RotateModifierHeld()
    {
        if (instance == null || !instance.isActiveAndEnabled) return false;
        // The spin modifier wins over the fine modifier, so holding both never rotates.
        if (ScreenSpinController.SpinModifierHeld()) return false;
        if (!ScreenSpinController.FineModifierHeld()) return false;
        return instance.CanRotateNow();
    }

    /// <summary>
    /// True when there is something to rotate: a stamp, or the brush reticle.
    /// </summary>
    public bool CanRotateNow()
    {
        return HasRotatableStamp() || BrushReticleShowing();
    }

    /// <summary>True when the decal stamp texture exists.</summary>
    public bool HasRotatableStamp()
    {
        return decalSettings != null && decalSettings.texture != null;
    }

    /// <summary>True while the decal brush is active and not in erase mode.</summary>
    public bool BrushReticleShowing()
    {
        return decalBrush != null && decalBrush.brushActive && !decalBrush.eraseMode;
    }

    private void Update()
    {
        if (!PointerInput.HasDevice()) return;
        float scrollY = PointerInput.ScrollY();
        // Cheap checks first; the UI pick runs only for a real scroll with the modifier held.
        if (Mathf.Abs(scrollY) < 0.001f) return;
        if (!RotateModifierHeld()) return;

        if (PointerInput.IsPressed()) return;
        if (PointerInput.IsRightPressed()) return;
        if (PointerInput.IsMiddlePressed()) return;
        if (orbitCamera != null)
        {
            if (orbitCamera.blockZoom || orbitCamera.blockInput) return;
        }
        if (orbitCamera != null && orbitCamera.lightingScrollMode) return;
        if (IsPointerOverUI()) return;

        // Example: 120 scroll units is one notch, 30 deg. A notch size near 0 takes raw scroll as
        // notches.
        float notches = scrollUnitsPerNotch > 0.001f ? scrollY / scrollUnitsPerNotch : scrollY;
        RotateBy(notches * rotateDegreesPerNotch);
    }

    /// <summary>Rotate the stamp by a delta in DEGREES (wrapped 0..360) and
    /// refresh the option bar and settings panel.</summary>
    public void RotateBy(float degrees)
    {
        if (decalSettings == null || Mathf.Abs(degrees) < 0.0001f) return;
        // Mathf.Repeat keeps the angle in [0, 360): 350 + 30 gives 20, 10 - 30 gives 340.
        float wrapped = Mathf.Repeat(decalSettings.angle + degrees, 360f);
        decalSettings.angle = wrapped;
        if (brushOptionBar != null) brushOptionBar.RefreshChipValues();
        if (brushSettingsPanel != null) brushSettingsPanel.SyncRotationFromSettings();
        if (logRotate)
            Debug.Log($"[BrushRotateScroll] {degrees.ToString("0.#")} deg -> angle {wrapped.ToString("0.#")}");
    }

    private bool IsPointerOverUI()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 ip = PointerInput.Position();
        // Screen y grows upward and panel y downward, so y is flipped before ScreenToPanel.
        Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(ip.x, Screen.height - ip.y));
        return panel.Pick(panelPoint) != null;
    }
}
