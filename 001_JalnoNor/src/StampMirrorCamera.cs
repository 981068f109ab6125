using UnityEngine;

/// <summary>
/// Renders the view reflected across the stamp's locked mirror plane into the clone source,
/// through a hidden camera that copies the view camera and carries the reflected view matrix.
/// </summary>
public class StampMirrorCamera : MonoBehaviour
{
    [Tooltip("View camera to mirror; null uses Camera.main.")]
    public Camera viewCamera;

    private Camera mirrorCam;

    /// <summary>Renders the mirrored view into target. False when there is no camera, target or valid plane.</summary>
    public bool RenderMirror(RenderTexture target, Vector3 planePoint, Vector3 planeNormal)
    {
        Camera view = viewCamera != null ? viewCamera : Camera.main;
        if (view == null || target == null || planeNormal.sqrMagnitude < 1e-8f) return false;
        if (mirrorCam == null)
        {
            GameObject go = new GameObject("StampMirrorCamera") { hideFlags = HideFlags.HideAndDontSave };
            mirrorCam = go.AddComponent<Camera>();
            mirrorCam.enabled = false;
        }
        mirrorCam.CopyFrom(view);
        mirrorCam.rect = new Rect(0f, 0f, 1f, 1f);
        Matrix4x4 reflect = Reflection(planeNormal.normalized, planePoint);
        mirrorCam.worldToCameraMatrix = view.worldToCameraMatrix * reflect;
        mirrorCam.transform.position = reflect.MultiplyPoint(view.transform.position);
        mirrorCam.targetTexture = target;
        mirrorCam.Render();
        mirrorCam.targetTexture = null;
        return true;
    }

    /// <summary>Reflection across the plane through p with unit normal n: x - 2((x - p)·n)n.</summary>
    private static Matrix4x4 Reflection(Vector3 n, Vector3 p)
    {
        float d = -Vector3.Dot(n, p);
        Matrix4x4 m = Matrix4x4.identity;
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++) m[r, c] = (r == c ? 1f : 0f) - 2f * n[r] * n[c];
            m[r, 3] = -2f * d * n[r];
        }
        return m;
    }

    private void OnDestroy()
    {
        if (mirrorCam != null) Destroy(mirrorCam.gameObject);
    }
}
