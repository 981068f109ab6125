using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The orientation cube in the viewport corner (#gizmo-display): shows the OrientationGizmo's
/// render, and a click on a face turns the camera to look at the model from that side. A press
/// that travels further than <see cref="clickThresholdPixels"/> is a drag and orbits the camera
/// instead.
/// </summary>
public class OrientationGizmoPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrientationGizmo gizmo;
    public OrbitCamera orbitCamera;

    [Tooltip("How far (panel pixels) a press may move and still count as a click on a face.")]
    public float clickThresholdPixels = 6f;
    [Tooltip("Seconds the camera takes to turn to a clicked face.")]
    public float turnDuration = 0.3f;

    VisualElement display;
    bool pressed;
    bool dragging;
    Vector2 pressPos;
    Vector2 lastPos;
    RenderTexture shown;

    void Start()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        display = uiDocument.rootVisualElement.Q<VisualElement>("gizmo-display");
        if (display == null) return;
        if (gizmo != null && !gizmo.isSetUp) gizmo.Setup();
        display.RegisterCallback<PointerDownEvent>(OnDown);
        display.RegisterCallback<PointerMoveEvent>(OnMove);
        display.RegisterCallback<PointerUpEvent>(OnUp);
    }

    void LateUpdate()
    {
        if (display == null || gizmo == null) return;
        RenderTexture rt = gizmo.GetTexture();
        if (rt == null || rt == shown) return;
        shown = rt;
        display.style.backgroundImage = Background.FromRenderTexture(rt);
    }

    void OnDown(PointerDownEvent e)
    {
        if (e.button != 0) return;
        pressed = true;
        dragging = false;
        pressPos = lastPos = new Vector2(e.localPosition.x, e.localPosition.y);
        display.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    void OnMove(PointerMoveEvent e)
    {
        if (!pressed) return;
        Vector2 p = new Vector2(e.localPosition.x, e.localPosition.y);
        if (!dragging && (p - pressPos).magnitude > clickThresholdPixels) dragging = true;
        if (dragging && orbitCamera != null) orbitCamera.RotateByPixels(p.x - lastPos.x, lastPos.y - p.y);
        lastPos = p;
        e.StopPropagation();
    }

    void OnUp(PointerUpEvent e)
    {
        if (!pressed) return;
        pressed = false;
        if (display.HasPointerCapture(e.pointerId)) display.ReleasePointer(e.pointerId);
        if (!dragging) ClickAt(new Vector2(e.localPosition.x, e.localPosition.y));
        e.StopPropagation();
    }

    /// <summary>Turns the camera to face the cube face under a point of the display (local pixels).</summary>
    void ClickAt(Vector2 local)
    {
        Rect r = display.contentRect;
        if (gizmo == null || orbitCamera == null || r.width < 1f || r.height < 1f) return;
        Vector2 uv = new Vector2(local.x / r.width, 1f - local.y / r.height);
        Vector3 n;
        if (!gizmo.TryPickFace(uv, out n)) return;
        Vector3 viewDir = -n.normalized;
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(viewDir.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
        float yaw = Mathf.Atan2(viewDir.x, viewDir.z) * Mathf.Rad2Deg;
        orbitCamera.AnimateToYawPitch(yaw, pitch, turnDuration);
    }
}
