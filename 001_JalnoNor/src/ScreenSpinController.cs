using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Screen-axis spin: the model rolls about the camera's forward axis.
//
//   Middle-drag               roll around screen axis   (horizontal pointer delta)
//   Shift + middle-drag       roll in detent steps
//   Ctrl + scroll             roll                      (30 deg per notch)
//   Ctrl + Shift + scroll     SNAP to the next detent   (snapDegrees spacing)
//
// Middle-drag arrives by event: OrbitCamera exposes a hook (middleSpinHandler) rather
// than this component reading the mouse itself.
//
// ONE-GESTURE UNDO: RecordBeforeChange is taken on the FIRST step only, and the gesture is
// closed after a short idle gap so undo/redo stops landing mid-twist.
public class ScreenSpinController : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public MeshOrientationController meshOrientation;
    public ModelImporter modelImporter;
    public UIDocument uiDocument;

    public float spinDegreesPerPixel = 1.4f;  // middle-drag
    public float spinDegreesPerNotch = 30f;   // wheel stepping
    public float fineSpinScale = 0.25f;       // SpinBy with shift held
    public float snapDegrees   = 5f;          // DETENTS - detent spins round to this spacing
    public float scrollUnitsPerNotch = 120f;
    public float gestureIdleSeconds = 0.5f;
    public bool logSpin = false;

    public bool spinning;
    float lastSpinTime = -999f;
    public bool spinEnabled = false; // the wheel capture in Update() and the middle-drag hook
                                     // both bail first while this is off
    Vector3 gesturePivot;

    public static bool SpinModifierHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
    }

    public static bool FineModifierHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    public void Initialize(OrbitCamera cam, MeshOrientationController orientation, ModelImporter importer)
    {
        orbitCamera = cam;
        meshOrientation = orientation;
        modelImporter = importer;
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();
        // OrbitCamera calls this hook on middle-drag; OnDestroy removes it only if it still points
        // here.
        if (orbitCamera != null) orbitCamera.middleSpinHandler = OnMiddleSpin;
    }

    void OnDestroy()
    {
        if (orbitCamera != null && orbitCamera.middleSpinHandler == OnMiddleSpin)
            orbitCamera.middleSpinHandler = null;
    }

    // ---- Middle-drag: OrbitCamera delivers the gesture's screen-pixel travel ---------
    public void OnMiddleSpin(float pixelsX)
    {
        if (!spinEnabled) return;
        // Tiny travel is dropped so it does not open an undo record.
        if (Mathf.Abs(pixelsX) < 0.001f) return;
        float deg = pixelsX * spinDegreesPerPixel;
        // Shift on middle-drag snaps without a minimum step, so a short drag does nothing.
        if (FineModifierHeld()) SpinToDetent(deg, false); else SpinBy(deg);
    }

    void Update()
    {
        // This idle check runs before the spinEnabled guard, so a gesture still closes after spin
        // is turned off.
        if (spinning && Time.unscaledTime - lastSpinTime > gestureIdleSeconds)
            spinning = false;                       // next step starts a fresh undo record

        if (!spinEnabled) return;
        if (!SpinModifierHeld()) return;
        if (!PointerInput.HasDevice()) return;
        float scrollY = PointerInput.ScrollY();
        if (Mathf.Abs(scrollY) < 0.001f) return;

        Vector2 screenPos = PointerInput.Position();
        // Over a panel the wheel is left to scroll the UI and the model does not roll.
        if (IsPointerOverUI(screenPos)) return;     // let the panel scroll instead

        float multiplier = orbitCamera != null ? orbitCamera.wheelSpeedMultiplier : 1f;
        // One notch of 120 units with a multiplier of 1 gives 120 / 120 * 30 = 30 degrees; a unit
        // of 0.001 or less uses the raw scroll value.
        float degrees = (scrollUnitsPerNotch > 0.001f ? scrollY / scrollUnitsPerNotch : scrollY)
            * spinDegreesPerNotch * multiplier;
        if (FineModifierHeld()) SpinToDetent(degrees, true); else SpinBy(degrees);
    }

    // ---- The one true spin path -----------------------------------------------------
    public void SpinBy(float degrees)
    {
        // Shift scales the step down, with defaults a 30 degree notch becomes 7.5 degrees.
        if (FineModifierHeld()) degrees *= fineSpinScale;
        SpinRaw(degrees);
    }

    // Round the model's CURRENT angle to the nearest detent and land exactly on it.
    // The target is a fixed grid, not current + one step, so a fractional leftover can
    // never accumulate.
    // minimumOneStep is on for the wheel notch and off for middle-drag, so a sub-detent drag
    // is a no-op rather than a surprise jump.
    public void SpinToDetent(float degrees, bool minimumOneStep)
    {
        if (!CanSpin()) return;
        var cam = orbitCamera.GetComponent<Camera>();
        if (cam == null) return;

        // The step is clamped above zero so the division below cannot blow up.
        float step = Mathf.Max(0.01f, snapDegrees);
        int notches = Mathf.RoundToInt(degrees / step);
        if (notches == 0)
        {
            if (!minimumOneStep) return;                    // drag too small: do nothing
            notches = degrees > 0f ? 1 : -1;
        }

        float roll   = ScreenRoll(modelImporter.currentModel, cam);
        // Rounds onto the fixed grid: with a roll of 12, one notch and a 5 degree step, round(17 /
        // 5) * 5 = 15, so it turns by 3.
        float target = Mathf.Round((roll + notches * step) / step) * step;
        SpinRaw(target - roll);
    }

    public void SpinToDetent(float degrees) { SpinToDetent(degrees, true); }

    // Where the model reads on screen, as an angle (degrees, signed). Measured from the
    // model's up, or from its right when up points almost along the view direction, since
    // a tiny projected vector's direction is noise.
    public float ScreenRoll(GameObject model, Camera cam)
    {
        if (model == null || cam == null) return 0f;
        Vector3 viewDir   = cam.transform.forward;
        Vector3 modelAxis = model.transform.up;
        Vector3 screenUp  = cam.transform.up;
        // When up nearly lines up with the view, its projection is tiny and its angle unstable, so
        // right is compared with screen right instead.
        if (Mathf.Abs(Vector3.Dot(modelAxis.normalized, viewDir)) > 0.99f)
        {
            modelAxis = model.transform.right;
            screenUp  = cam.transform.right;
        }
        Vector3 oNscreen = Vector3.ProjectOnPlane(modelAxis, viewDir);
        if (oNscreen.sqrMagnitude < 1e-8f) return 0f;
        // Signed about the view direction so the value has the same sign as RotateAround about
        // camera forward, which SpinToDetent uses to land on the detent.
        return Vector3.SignedAngle(screenUp, oNscreen, viewDir);
    }

    // One undo entry per rest-to-rest gesture.
    public void SpinRaw(float degrees)
    {
        if (Mathf.Abs(degrees) < 0.0001f) return;
        if (!CanSpin()) return;

        var model = modelImporter.currentModel;
        var cam = orbitCamera.GetComponent<Camera>();
        if (cam == null) return;

        if (!spinning)
        {
            // First step: snapshot BEFORE the change, and pin the pivot for the whole gesture.
            spinning = true;
            // The pivot is fixed per gesture, so a moving bounds centre cannot make the model
            // drift while spinning.
            gesturePivot = ModelCenter(model);
            // Only the first step records, so a whole twist undoes as one entry.
            if (meshOrientation != null) meshOrientation.RecordBeforeChange();
        }
        // Every step pushes the idle timeout back, so a steady twist stays one gesture.
        lastSpinTime = Time.unscaledTime;

        // World pivot, world axis (camera forward) - never the local basis.
        model.transform.RotateAround(gesturePivot, cam.transform.forward, degrees);
        if (logSpin) Debug.Log($"[ScreenSpin] {degrees:0.##} deg about camera forward.");
    }

    public bool CanSpin()
    {
        if (!spinEnabled) return false;
        if (orbitCamera == null || modelImporter == null) return false;
        if (modelImporter.currentModel == null) return false;
        if (orbitCamera.interiorMode) return false;
        if (orbitCamera.blockInput) return false;
        return true;
    }

    // Bounds center across all renderers, falling back to the root position.
    Vector3 ModelCenter(GameObject model)
    {
        var renderers = model.GetComponentsInChildren<Renderer>();
        bool any = false;
        Bounds b = new Bounds(model.transform.position, Vector3.zero);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            // Starts from the first renderer's bounds, so a zero box at the root does not pull the
            // centre.
            if (!any) { b = renderers[i].bounds; any = true; }
            else b.Encapsulate(renderers[i].bounds);
        }
        return any ? b.center : model.transform.position;
    }

    // Any visible panel piece under the pointer counts.
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x,
            Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
