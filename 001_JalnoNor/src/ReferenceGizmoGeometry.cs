using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Screen-space geometry of the reference gizmo: the handles of the current pose projected into
/// panel coordinates (arrows for Move, rings for Turn, a box for Size) and hit testing against
/// them. Handles keep a fixed size in pixels whatever the distance of the reference.
/// </summary>
public static class ReferenceGizmoGeometry
{
    public enum Mode { Move, Turn, Size }

    /// <summary>Handles; 0..2 are the X/Y/Z arrows and rings (pitch, yaw, roll), matching axis indices.</summary>
    public enum HandleId { None = -1, X = 0, Y = 1, Z = 2, Uniform = 3 }

    /// <summary>One projection of the gizmo, in panel pixels.</summary>
    public class Frame
    {
        public bool valid;
        public Vector2 originPanel;
        public Vector2[] arrowTip = new Vector2[3];
        public bool[] arrowDegenerate = new bool[3];
        public Vector2[][] ringPoints = new Vector2[3][];
        public bool[][] ringPointBehind = new bool[3][];
        public Vector2 sizeBoxPanel;
        /// <summary>World length of a handle at the origin's depth.</summary>
        public float worldLength;
    }

    public const int RingSegments = 48;

    static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };

    /// <summary>Red is pitch (X), green is yaw (Y), blue is roll (Z).</summary>
    public static Color AxisColor(int axis)
    {
        switch (axis)
        {
            case 0: return new Color(0.93f, 0.26f, 0.26f, 1f);
            case 1: return new Color(0.36f, 0.85f, 0.33f, 1f);
            default: return new Color(0.30f, 0.52f, 0.97f, 1f);
        }
    }

    /// <summary>Projects the handles of a gizmo at <paramref name="origin"/> with handles <paramref name="handlePixels"/> long.</summary>
    public static Frame Build(Camera cam, IPanel panel, Vector3 origin, float handlePixels)
    {
        Frame f = new Frame();
        if (cam == null || panel == null || Screen.height <= 0) return f;
        Vector3 toOrigin = origin - cam.transform.position;
        float depth = Vector3.Dot(toOrigin, cam.transform.forward);
        if (!(depth > 0f)) return f;
        float viewH = cam.orthographic ? 2f * cam.orthographicSize : 2f * depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        f.worldLength = viewH * handlePixels / Screen.height;
        if (!(f.worldLength > 0f)) return f;

        f.originPanel = Project(cam, panel, origin);
        float panelPerScreen = panel.visualTree.worldBound.height >= 1f ? panel.visualTree.worldBound.height / Screen.height : 1f;
        float full = handlePixels * panelPerScreen;
        for (int a = 0; a < 3; a++)
        {
            f.arrowTip[a] = Project(cam, panel, origin + Axes[a] * f.worldLength);
            f.arrowDegenerate[a] = (f.arrowTip[a] - f.originPanel).magnitude < full * 0.25f;

            Vector3 u = Axes[(a + 1) % 3] * f.worldLength, v = Axes[(a + 2) % 3] * f.worldLength;
            f.ringPoints[a] = new Vector2[RingSegments];
            f.ringPointBehind[a] = new bool[RingSegments];
            for (int i = 0; i < RingSegments; i++)
            {
                float t = i * Mathf.PI * 2f / RingSegments;
                Vector3 p = origin + u * Mathf.Cos(t) + v * Mathf.Sin(t);
                f.ringPoints[a][i] = Project(cam, panel, p);
                f.ringPointBehind[a][i] = Vector3.Dot(p - origin, cam.transform.forward) > 0f;
            }
        }
        f.sizeBoxPanel = f.originPanel + new Vector2(full, -full) * 0.7071f;
        f.valid = true;
        return f;
    }

    /// <summary>The handle of <paramref name="mode"/> within <paramref name="tolerance"/> panel pixels of the point.</summary>
    public static HandleId HitTest(Frame f, Mode mode, Vector2 p, float tolerance)
    {
        if (f == null || !f.valid) return HandleId.None;
        if (mode == Mode.Size)
            return (p - f.sizeBoxPanel).magnitude <= tolerance + 6f ? HandleId.Uniform : HandleId.None;
        HandleId best = HandleId.None;
        float bestD = tolerance;
        for (int a = 0; a < 3; a++)
        {
            float d = float.MaxValue;
            if (mode == Mode.Move)
            {
                d = SegmentDistance(p, f.originPanel, f.arrowTip[a]);
            }
            else
            {
                Vector2[] pts = f.ringPoints[a];
                for (int i = 0; i < pts.Length; i++) d = Mathf.Min(d, SegmentDistance(p, pts[i], pts[(i + 1) % pts.Length]));
            }
            if (d <= bestD)
            {
                bestD = d;
                best = (HandleId)a;
            }
        }
        return best;
    }

    /// <summary>World axis of an axis handle.</summary>
    public static Vector3 Axis(HandleId id)
    {
        int a = (int)id;
        return a >= 0 && a < 3 ? Axes[a] : Vector3.zero;
    }

    static Vector2 Project(Camera cam, IPanel panel, Vector3 world)
    {
        Vector3 s = cam.WorldToScreenPoint(world);
        return NotesProjection.ScreenToPanel(panel, new Vector2(s.x, s.y));
    }

    static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        float t = len2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
        return (p - (a + ab * t)).magnitude;
    }
}
