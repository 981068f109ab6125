using UnityEngine;

/// <summary>
/// Locks the clone stamp's mirror axis to a plane through the surface point at the centre of
/// the view: the plane holds the view direction and the screen's vertical (or horizontal) line.
/// </summary>
public class StampAxisLock : MonoBehaviour
{
    [Tooltip("Paint engine whose raycast finds the surface point at the screen centre; null uses Physics.")]
    public PaintEngine paintEngine;

    public bool locked { get; private set; }
    /// <summary>A point on the locked mirror plane (world).</summary>
    public Vector3 planePoint { get; private set; }
    /// <summary>Unit normal of the locked mirror plane (world).</summary>
    public Vector3 planeNormal { get; private set; } = Vector3.right;

    /// <summary>
    /// Locks the plane through the surface point under the screen centre. The plane's normal is
    /// the camera's right (a vertical mirror line) or, with horizontalAxis, its up. Returns false
    /// and stays unlocked when the centre ray misses the model.
    /// </summary>
    public bool LockToScreenCenter(Camera cam, bool horizontalAxis)
    {
        if (cam == null) return false;
        Rect px = cam.pixelRect;
        Ray ray = cam.ScreenPointToRay(new Vector2(px.x + px.width * 0.5f, px.y + px.height * 0.5f));
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit) return false;
        planePoint = hit.point;
        planeNormal = (horizontalAxis ? cam.transform.up : cam.transform.right).normalized;
        locked = true;
        return true;
    }

    public void Unlock()
    {
        locked = false;
    }
}
