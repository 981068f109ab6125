using UnityEngine;

/// <summary>
/// Remembers how the reference image window and the 3D orbit camera relate, so the user
/// can frame both once and then snap back to that framing later.
/// What gets saved: the camera's view (pivot offset, distance, yaw, pitch, ortho-vs-persp,
/// ortho size) via OrbitCamera.GetViewState, plus the window's rect, rotation, zoom and pan.
/// </summary>
public class CameraRelationship : MonoBehaviour
{
    /// <summary>
    /// RestoreTo refuses until one SaveFrom has succeeded.
    /// </summary>
    public bool hasSaved;

    // Camera view state.
    public Vector3 camOffset;
    public float camDistance;
    public float camYaw;
    public float camPitch;
    public bool camOrthographic;
    public float camOrthoSize;

    // Window state.
    public float refPosX;
    public float refPosY;
    public float refWidth;
    public float refHeight;
    public float refRotationDeg;
    public float refZoom;
    public float refPanX;
    public float refPanY;

    public float restoreDuration = 0.35f;

    public bool SaveFrom(ReferenceImageWindow win, OrbitCamera cam)
    {
        if (win == null || cam == null) return false;
        // When the camera cannot report its view, nothing is overwritten and any earlier save
        // stays intact.
        if (!cam.GetViewState(out Vector3 offset, out float distance, out float yaw, out float pitch)) return false;

        camOffset = offset;
        camDistance = distance;
        camYaw = yaw;
        camPitch = pitch;
        camOrthographic = cam.orthographic;
        // Ortho size is recorded even for a perspective camera, so a later switch restores a
        // consistent value.
        camOrthoSize = cam.GetOrthoSize();

        refPosX = win.posX;
        refPosY = win.posY;
        refWidth = win.width;
        refHeight = win.height;
        refRotationDeg = win.rotationDeg;
        refZoom = win.zoom;
        refPanX = win.panX;
        refPanY = win.panY;

        hasSaved = true;
        return true;
    }

    /// <summary>
    /// Snap the window and the camera back to the saved state. Returns false if nothing is
    /// saved yet or either the window or the camera is missing.
    /// </summary>
    public bool RestoreTo(ReferenceImageWindow win, OrbitCamera cam)
    {
        if (!hasSaved || win == null || cam == null) return false;

        win.ApplyRelationshipState(refPosX, refPosY, refWidth, refHeight,
            refRotationDeg, refZoom, refPanX, refPanY);

        // Orthographic views snap straight to the saved view; perspective views animate.
        cam.SetProjection(camOrthographic);
        if (camOrthographic)
        {
            // Zero duration makes the orthographic snap immediate; the ortho size is set after it.
            cam.AnimateToView(camOffset, camDistance, camYaw, camPitch, 0f);
            cam.SetOrthoSize(camOrthoSize);
        }
        else
        {
            // restoreDuration is in seconds; the default 0.35 gives a short animated return.
            cam.AnimateToView(camOffset, camDistance, camYaw, camPitch, restoreDuration);
        }

        return true;
    }
}
