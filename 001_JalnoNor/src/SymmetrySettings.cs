using UnityEngine;

/// <summary>
/// Global mirror-plane state for symmetric painting: the mirror axis, the plane coordinate
/// along it and the model it applies to. Points, directions and rays are reflected per axis.
/// </summary>
public class SymmetrySettings : MonoBehaviour
{
    public bool enabled;
    [Tooltip("World axis the mirror plane is perpendicular to.")]
    public Axis axis;

    /// <summary>
    /// Plane coordinate along the X or Z axis. The Y plane runs through the model's bounds center instead.
    /// </summary>
    public float planeWorldCoord;

    [Header("References")]
    public ModelImporter modelImporter;

    /// <summary>Fires when mirror state changes so UI/gizmos can refresh.</summary>
    public event System.Action OnChanged;

    /// <summary>
    /// Turn mirroring on or off for the given axis and notify listeners.
    /// </summary>
    public void SetEnabledAxis(bool on, Axis ax)
    {
        enabled = on;
        axis = ax;
        OnChanged?.Invoke();
    }

    public void Initialize(ModelImporter importer)
    {
        modelImporter = importer;
    }

    public GameObject Model()
    {
        return modelImporter != null ? modelImporter.currentModel : null;
    }

    public bool CanMirror() { return enabled && Model() != null; }

    /// <summary>World component index of the mirror axis (X = 0, Y = 1, Z = 2).</summary>
    private int AxisIndex()
    {
        if (axis == Axis.Z) return 2;
        if (axis == Axis.Y) return 1;
        return 0;
    }

    /// <summary>Public axis index for authored plane tools.</summary>
    public int AxisComponentIndex() { return AxisIndex(); }

    /// <summary>Plane coordinate along the mirror axis; the Y axis uses the model's bounds center.</summary>
    public float PlaneCoordinate()
    {
        if (axis == Axis.Y) return ModelCenterY();
        return planeWorldCoord;
    }

    private int cachedYFrame = -1;
    private float cachedYCenter;

    /// <summary>World Y through the model's visible bounds center, cached per frame.</summary>
    private float ModelCenterY()
    {
        // The Y plane is recomputed at most once per frame, so repeated mirror calls in one frame
        // share one bounds pass and see the same plane.
        if (Time.frameCount == cachedYFrame) return cachedYCenter;
        cachedYFrame = Time.frameCount;
        GameObject model = Model();
        cachedYCenter = (model != null && TryModelBounds(model, out Bounds b))
            ? b.center.y
            : planeWorldCoord;
        return cachedYCenter;
    }

    /// <summary>Union of every renderer under <paramref name="root"/>.</summary>
    private bool TryModelBounds(GameObject root, out Bounds bounds)
    {
        bounds = default;
        if (root == null) return false;
        bool any = false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            if (!any) { bounds = rs[i].bounds; any = true; }
            else bounds.Encapsulate(rs[i].bounds);
        }
        return any;
    }

    /// <summary>
    /// Reflect a world point across the plane along the mirror axis.
    /// </summary>
    public Vector3 MirrorPoint(Vector3 worldPoint)
    {
        int a = AxisIndex();
        // Reflection about coordinate p: x maps to 2p - x, so with p = 1 a point at x = 3 goes to
        // -1. Other components stay unchanged.
        worldPoint[a] = 2f * PlaneCoordinate() - worldPoint[a];
        return worldPoint;
    }

    /// <summary>
    /// Mirror a ray across the plane. Returns false without a model or when the
    /// mirrored direction is degenerate.
    /// </summary>
    public bool TryMirrorRay(Ray ray, out Ray mirrored)
    {
        mirrored = ray;
        if (Model() == null) return false;

        int ax = AxisIndex();
        float plane = PlaneCoordinate();
        Vector3 mo = ray.origin;
        mo[ax] = 2f * plane - mo[ax];
        Vector3 mdir = ray.direction;
        mdir[ax] = -mdir[ax];
        // Negating one component cannot shorten a non-zero direction, so this is false only for a
        // zero-length input direction.
        if (mdir.sqrMagnitude < 1e-12f) return false;
        mirrored = new Ray(mo, mdir.normalized);
        return true;
    }

    public Vector3 MirrorDirection(Vector3 worldDir)
    {
        int a = AxisIndex();
        // Directions have no position, so only the axis component flips and the plane coordinate
        // is not used.
        worldDir[a] = -worldDir[a];
        return worldDir;
    }

    /// <summary>World reflection matrix across the plane for the active axis.</summary>
    public Matrix4x4 ReflectionMatrix()
    {
        int a = AxisIndex();
        Matrix4x4 m = Matrix4x4.identity;
        m[a, a] = -1f;
        // Column 3 carries the translation, so the matrix maps x to -x + 2p on the axis, matching
        // MirrorPoint. Its determinant is -1, which flips triangle winding.
        m[a, 3] = 2f * PlaneCoordinate();
        return m;
    }

    public enum Axis
    {
        /// <summary>
        /// Enum values do not follow component order: Z is 1 and Y is 2, so AxisIndex maps by name
        /// rather than casting.
        /// </summary>
        X = 0,
        Z = 1,
        Y = 2,
    }
}
