using UnityEngine;

// Camera restore for the photo-mesh auto re-apply pass.
//
// Captures the orbit camera's view and, when armed, re-applies it for a few LateUpdates so a re-frame
// during the rebuild ends at the captured pose.
public class PhotoMeshCameraHold : MonoBehaviour
{
    // ----- REFERENCES ---------------------------------------------------------
    public OrbitCamera orbitCamera;

    /// Re-apply attempts after a re-frame. Small budget: this is a hold, not a simulation.
    public int holdFrames = 4;

    // ----- STATE --------------------------------------------------------------
    private bool hasSnapshot;
    private Vector3 offset;
    private float distance;
    private float yaw;
    private float pitch;
    private bool ortho;
    private float orthoSize;
    private int framesLeft;

    /// Capture the current view.
    public bool Capture()
    {
        // Cleared first, so a failed capture leaves no stale pose to hold.
        hasSnapshot = false;
        if (orbitCamera == null) return false;
        if (!orbitCamera.GetViewState(out offset, out distance, out yaw, out pitch)) return false;

        Camera cam = orbitCamera.GetComponent<Camera>();
        ortho = cam != null && cam.orthographic;
        // Recorded even in perspective mode. Restore uses it only when ortho was on and the size
        // is above zero.
        orthoSize = orbitCamera.GetOrthoSize();
        hasSnapshot = true;
        return true;
    }

    /// Arm the hold for the next few frames.
    public void Hold()
    {
        if (!hasSnapshot) return;
        // At least one frame of hold, even if holdFrames is set to zero or less. With the default
        // of 4, the pose is reapplied in Hold() and then in four LateUpdates.
        framesLeft = Mathf.Max(1, holdFrames);
        Restore();                          // catch an in-flight tween before the first frame draws
    }

    /// Drop the held view.
    public void Cancel()
    {
        hasSnapshot = false;
        framesLeft = 0;
    }

    private void LateUpdate()
    {
        if (framesLeft <= 0) return;
        framesLeft--;
        Restore();
        // The snapshot is used up when the hold ends. A later Hold() needs a new Capture().
        if (framesLeft <= 0) hasSnapshot = false;
    }

    private void Restore()
    {
        if (orbitCamera == null) return;
        // A duration of zero snaps to the view instead of animating, which overrides any re-frame
        // tween that started during the rebuild.
        orbitCamera.AnimateToView(offset, distance, yaw, pitch, 0f);
        if (ortho && orthoSize > 0f) orbitCamera.SetOrthoSize(orthoSize);
    }
}
