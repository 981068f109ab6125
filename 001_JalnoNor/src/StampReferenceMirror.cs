using UnityEngine;

/// <summary>
/// Mirrors a reference-window clone across the symmetry plane: finds the far-side surface hit
/// for a screen point and gives the mirrored camera (position, forward, view-projection) the
/// far-side dab is projected with.
/// </summary>
public class StampReferenceMirror : MonoBehaviour
{
    [Tooltip("Symmetry plane to mirror across.")]
    public SymmetrySettings symmetry;
    [Tooltip("View camera the near-side rays come from; null uses Camera.main.")]
    public Camera viewCamera;
    [Tooltip("Paint engine whose raycast finds the far-side hit; null uses Physics.")]
    public PaintEngine paintEngine;

    private Camera Cam() { return viewCamera != null ? viewCamera : Camera.main; }

    public bool CanMirror()
    {
        return symmetry != null && symmetry.CanMirror() && Cam() != null;
    }

    /// <summary>Casts the view ray through screenPos mirrored across the plane; true when it hits the far side.</summary>
    public bool TryFarSideHit(Vector2 screenPos, out RaycastHit hit)
    {
        hit = default;
        if (!CanMirror()) return false;
        Ray mirrored;
        if (!symmetry.TryMirrorRay(Cam().ScreenPointToRay(screenPos), out mirrored)) return false;
        return paintEngine != null
            ? paintEngine.PaintRaycast(mirrored, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(mirrored, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
    }

    public Vector3 MirroredCamPos(Vector3 camPos) { return symmetry.MirrorPoint(camPos); }

    public Vector3 MirroredForward(Vector3 forward) { return symmetry.MirrorDirection(forward); }

    /// <summary>View-projection of the mirrored camera: a far-side point is reflected to the near side, then projected.</summary>
    public Matrix4x4 MirroredVP(Matrix4x4 camVP) { return camVP * symmetry.ReflectionMatrix(); }

    /// <summary>Reflects a far-side point back to the near side.</summary>
    public Vector3 ReflectToNearSide(Vector3 point) { return symmetry.MirrorPoint(point); }
}
