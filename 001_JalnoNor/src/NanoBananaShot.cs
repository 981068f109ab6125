using UnityEngine;

/// <summary>
/// One photographed square: the picture sent, the square on screen, the camera it was taken
/// through (a result can only be painted back from that same view), and what came back.
/// </summary>
public class NanoBananaShot
{
    public Texture2D capture;
    public Rect region;

    /// <summary>Tries that brought a picture back.</summary>
    public int attempts;

    /// <summary>The latest picture that came back; null before the first.</summary>
    public Texture2D result { get; private set; }

    public bool HasResult { get { return result != null; } }

    private bool hasView;
    private Vector3 offset;
    private float distance, yaw, pitch, orthoSize, fieldOfView;
    private bool orthographic;
    private Vector3 camPosition;
    private Quaternion camRotation;
    private int screenW, screenH;

    /// <summary>Remembers the view the square was photographed in.</summary>
    public void CaptureViewState(OrbitCamera orbit, Camera cam)
    {
        hasView = orbit != null && orbit.GetViewState(out offset, out distance, out yaw, out pitch);
        if (cam != null)
        {
            camPosition = cam.transform.position;
            camRotation = cam.transform.rotation;
            fieldOfView = cam.fieldOfView;
            orthographic = cam.orthographic;
            orthoSize = cam.orthographicSize;
        }
        screenW = Screen.width;
        screenH = Screen.height;
    }

    /// <summary>
    /// Puts the camera back where the square was photographed. False with the reason when that view
    /// cannot be had again, since the square would then land in the wrong place.
    /// </summary>
    public bool TryRestoreView(OrbitCamera orbit, Camera cam, out string whyNot)
    {
        whyNot = "";
        if (!hasView || orbit == null || cam == null)
        {
            whyNot = "The view this square was photographed in is gone, so it cannot be painted back. Take the photograph again.";
            return false;
        }
        if (Screen.width != screenW || Screen.height != screenH)
        {
            whyNot = "The window changed size since the photograph, so the square no longer lines up. Take the photograph again.";
            return false;
        }
        orbit.SetViewState(offset, distance, yaw, pitch);
        cam.orthographic = orthographic;
        cam.orthographicSize = orthoSize;
        cam.fieldOfView = fieldOfView;
        cam.transform.position = camPosition;
        cam.transform.rotation = camRotation;
        return true;
    }

    /// <summary>Keeps a new picture, freeing the one it replaces.</summary>
    public void SetResult(Texture2D picture)
    {
        if (result != null && result != picture) Object.Destroy(result);
        result = picture;
    }

    /// <summary>Frees both pictures.</summary>
    public void Dispose()
    {
        if (capture != null) Object.Destroy(capture);
        if (result != null) Object.Destroy(result);
        capture = null;
        result = null;
    }
}
