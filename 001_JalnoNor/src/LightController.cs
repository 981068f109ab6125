/*
 * Lets the user aim and brighten a directional light with the pointer while this component is
 * enabled. Update turns scroll into intensity steps and a press-and-drag into yaw and pitch about
 * the camera's axes, skipping both over panels, the orbit camera's IsInMagicArea region, or while
 * another modifier owns the input. LateUpdate then places an optional gizmo on the side the light
 * shines from, at a distance taken from the model bounds that RefreshPivot caches. OnEnable and
 * OnDisable show and hide the gizmo and a sun-path marker together.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LightController : MonoBehaviour {
    public Light targetLight;
    public float sensitivity = 0.4f;
    public float intensityStep = 0.1f;
    public float maxIntensity = 5f;
    public float minIntensity;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public GameObject lightSourceModelPrefab;

    [Tooltip("Gizmo sits past the loaded model so the user clearly sees the light is outside, not inside.")]
    public float gizmoDistanceMultiplier = 1.6f;  // gizmo at (model radius * 1.6) along -light.forward
    public float gizmoFallbackDistance = 2f;   // used when no model is loaded yet
    public float gizmoScaleMultiplier = 0.25f; // gizmo size as a fraction of model radius

    [Tooltip("Animated sun-path marker (arc + sweeping dot). Driven each frame by the light's rotation; see SunlightMarker.cs.")]
    public SunlightMarker sunlightMarker;
    private bool isDragging = false;
    private Vector2 lastMousePos;

    private GameObject gizmoInstance;
    private Vector3 pivotPoint;
    private float pivotRadius;

    void OnEnable() {
        // With no light assigned, the first directional light found is used; if there is none,
        // targetLight stays null and Update returns at once.
        if (targetLight == null) {
            // Auto-find a dir light if none is assigned
            foreach (var l in FindObjectsOfType<Light>()) {
                if (l.type == LightType.Directional) { 
                    targetLight = l; 
                    break;
                }
            }
        }

        if (appManager == null)
            appManager = Object.FindObjectOfType<AppManager>();

        // RefreshPivot runs before ShowGizmo because the gizmo's scale is taken from pivotRadius
        // only when it is first instantiated. The pivot is measured here only, so a model loaded
        // later needs RefreshPivot called again.
        RefreshPivot();
        ShowGizmo();
        ShowSunlight();
    }

    void OnDisable() {
        HideGizmo();
        HideSunlight();
        isDragging = false;
    }

    /// <summary>
    /// Shows the sun-path marker while the light editor is active, adding it on first use.
    /// </summary>
    public void ShowSunlight()
    {
        // The marker is added on first use, and targetLight is handed over on every call so a
        // light found in OnEnable reaches it.
        if (sunlightMarker == null)
            sunlightMarker = gameObject.AddComponent<SunlightMarker>();
        sunlightMarker.targetLight = targetLight;
        sunlightMarker.enabled = true;
        sunlightMarker.Show();
    }

    public void HideSunlight()
    {
        if (sunlightMarker == null)
            return;
        sunlightMarker.Hide();
    }

    void Update() {
        if (targetLight == null) 
            return;
        if (!PointerInput.HasDevice()) return;

        // Scroll (outside the UI, without a navigation key) changes how bright the light is.
        Vector2 pointer = PointerInput.Position();

        // Holding the navigation modifier must never start a light drag.
        bool navModified = PointerInput.NavModifierHeld();

        bool overUi = orbitCamera != null && orbitCamera.IsInMagicArea(pointer);
        bool overPanel = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        bool rightDown = PointerInput.IsRightPressed();
        bool middleDown = PointerInput.IsMiddlePressed();

        // While the spin or brush-rotate modifier is held, scroll belongs to them, not the light.
        bool spin = ScreenSpinController.SpinModifierHeld();
        bool scrollRotatesBrush = BrushRotateScroll.RotateModifierHeld();

        // Only the scroll sign counts: each frame with more than 0.01 of scroll moves intensity by
        // one intensityStep. For example, 4.95 plus a 0.1 step clamps to maxIntensity 5.
        if (!overPanel && !navModified && !overUi && !rightDown && !spin && !scrollRotatesBrush) {
            float scroll = PointerInput.ScrollY();
            if (Mathf.Abs(scroll) > 0.01f) {
                float dir = scroll > 0f ? 1f : -1f;
                targetLight.intensity = Mathf.Clamp(
                    targetLight.intensity + dir * intensityStep,
                    minIntensity, maxIntensity);
            }
        }

        // A drag starts only on the press frame. Scroll ignores a held middle button, but a drag
        // cannot start while it is held.
        if (PointerInput.WasPressedThisFrame()
            && !navModified
            && !overUi
            && !overPanel
            && !rightDown
            && !middleDown)
        {
            isDragging = true;
            lastMousePos = pointer;
        }
        
        // Releasing ends the drag. The UI and modifier checks apply only when the drag starts, so
        // they do not stop a drag already under way.
        if (!PointerInput.IsPressed()){ isDragging = false;}

        if (!isDragging) return;

        Vector2 mousePos = pointer;
        Vector2 delta = mousePos - lastMousePos;
        lastMousePos = mousePos;

        Camera cam = Camera.main;
        Vector3 screenUp = cam != null ? cam.transform.up : Vector3.up;
        Vector3 screenRight = cam != null ? cam.transform.right : Vector3.right;

        // A 10 px horizontal move at sensitivity 0.4 gives 4 degrees of yaw. Multiplying on the
        // left applies yaw and pitch about the camera's up and right axes, not the light's own
        // axes.
        Quaternion yaw = Quaternion.AngleAxis(delta.x * sensitivity, screenUp);
        Quaternion pitch = Quaternion.AngleAxis(-delta.y * sensitivity, screenRight);
        targetLight.transform.rotation = yaw * pitch * targetLight.transform.rotation;
    }

    void LateUpdate()
    {
        if (gizmoInstance == null || targetLight == null)
            return;

        // With pivotRadius 2 and multiplier 1.6, the gizmo sits 3.2 units from the pivot. A radius
        // of 0 (no model or no renderers) uses gizmoFallbackDistance.
        float dist = (pivotRadius > 0f) ? pivotRadius * gizmoDistanceMultiplier : gizmoFallbackDistance;

        // Place the gizmo against the light's forward axis, on the side the light shines from, so the
        // source reads as outside the model rather than at the pivot.
        Vector3 backward = targetLight.transform.forward;
        // Subtracting the light's forward vector places the gizmo upstream of the light's
        // direction from the pivot.
        gizmoInstance.transform.position = pivotPoint - backward * dist;
        gizmoInstance.transform.rotation = targetLight.transform.rotation;
    }

    public void RefreshPivot()
    {
        pivotPoint = Vector3.zero;
        pivotRadius = 0f;

        if (appManager == null || appManager.modelImporter == null)
            return;

        GameObject model = appManager.modelImporter.currentModel;
        if (model == null)
            return;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
            return;

        // The pivot is the centre of the box around every renderer. The radius is half its
        // diagonal, so extents of (1, 1, 1) give about 1.73.
        Bounds combined = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; ++i)
            combined.Encapsulate(renderers[i].bounds);

        pivotPoint = combined.center;
        pivotRadius = combined.extents.magnitude;
    }

    void ShowGizmo()
    {
        if (lightSourceModelPrefab == null)
            return;

        if (gizmoInstance == null)
        {
            gizmoInstance = Object.Instantiate(lightSourceModelPrefab);
            gizmoInstance.name = "LightSourceGizmo";
            float scale = (pivotRadius > 0f) ? pivotRadius * gizmoScaleMultiplier : 1f;
            gizmoInstance.transform.localScale = Vector3.one * scale;
        }

        gizmoInstance.SetActive(true);
    }

    void HideGizmo()
    {
        // The gizmo is only deactivated, so ShowGizmo can reuse it; OnDestroy is where it is
        // destroyed.
        if (gizmoInstance != null)
            gizmoInstance.SetActive(false);
    }

    void OnDestroy()
    {
        if (gizmoInstance != null)
            Object.Destroy(gizmoInstance);
    }
}
