using UnityEngine;

/// <summary>
/// Shift-stroke modifier:
///
///   • Press + drag without shift: standard free painting.
///   • Shift + press + drag: constrain the stroke to horizontal or vertical. The axis is
///     undecided until the pointer travels past the threshold, then the dominant axis
///     locks and every position is snapped onto it against the press anchor.
///   • Releasing a stroke stores its end as an anchor; a following stroke started with
///     shift held takes that anchor so it connects from the previous stroke's end.
/// </summary>
public class ShiftStrokeModifier : MonoBehaviour
{
    public static ShiftStrokeModifier Instance;

    public bool featureEnabled = true;
    public StrokeAxisConstraint constraint = new StrokeAxisConstraint();
    public StrokeDepthLock depthLock;
    public bool hasAnchor;
    public Vector2 anchor;

    public void SetTool(string toolId)
    {
        // Reselecting the same tool keeps the anchor, so connecting strokes continue to work.
        if (toolId == currentTool)
        {
            return;
        }
        currentTool = toolId == null ? "" : toolId;
        // Switching tools drops the anchor, constraint and depth lock, so a stroke never links
        // across tools.
        ClearAnchor();
        constraint.Release();
        if (depthLock != null)
        {
            depthLock.EndStroke();
        }
    }

    public void ClearAnchor()
    {
        hasAnchor = false;
        anchorTool = "";
    }

    /// <summary>
    /// When shift is held and an anchor is stored, returns the previous stroke's end and
    /// marks this frame as connecting.
    /// </summary>
    public bool TakeConnectAnchor(out Vector2 from)
    {
        from = anchor;
        bool connect = featureEnabled && hasAnchor && ShiftHeld();
        if (connect)
        {
            // Records the frame so that BeginStroke in the same frame arms the depth lock as a
            // connecting stroke. TakeConnectAnchor must therefore run before BeginStroke.
            connectFrame = Time.frameCount;
        }
        return connect;
    }

    public void BeginStroke(Vector2 pressScreen)
    {
        if (featureEnabled && ShiftHeld())
        {
            constraint.Begin(pressScreen);
        }
        else
        {
            constraint.Release();
        }
        if (depthLock != null)
        {
            depthLock.ArmStroke(connectFrame == Time.frameCount);
        }
    }

    public Vector2 Constrain(Vector2 screenPos)
    {
        return constraint.Apply(screenPos);
    }

    public void NoteStrokeEnd(Vector2 lastPaintedScreen)
    {
        anchor = lastPaintedScreen;
        anchorTool = currentTool;
        hasAnchor = true;
        constraint.Release();
        if (depthLock != null)
        {
            depthLock.EndStroke();
        }
    }

    public void CancelStroke()
    {
        constraint.Release();
        if (depthLock != null)
        {
            depthLock.EndStroke();
        }
    }

    public string anchorTool = "";
    string currentTool = "";
    // Set when a connect anchor is taken so the stroke begun in the same frame arms the
    // depth lock as a connecting stroke.
    int connectFrame = -1;

    void Awake()
    {
        Instance = this;
    }

    public bool ShiftHeld()
    {
        return PointerInput.ShiftHeld();
    }
}

/// <summary>
/// Axis constraint: the constrained zone starts at the press anchor; once the pointer
/// travels past the threshold the dominant axis (abs dx vs abs dy) locks for the rest of
/// the stroke.
/// </summary>
public class StrokeAxisConstraint
{
    public enum Axis
    {
        Undecided,
        Horizontal,
        Vertical
    }

    public bool active;
    public Vector2 anchor;
    public Axis axis;
    public float thresholdPixels = 5f;

    public bool Decided
    {
        get { return axis != Axis.Undecided; }
    }

    public void Begin(Vector2 pressScreen)
    {
        active = true;
        anchor = pressScreen;
        axis = Axis.Undecided;
    }

    public void Release()
    {
        active = false;
        axis = Axis.Undecided;
    }

    public Vector2 Apply(Vector2 screenPos)
    {
        if (!active)
        {
            return screenPos;
        }
        Vector2 delta = screenPos - anchor;
        if (axis == Axis.Undecided)
        {
            // Positive means mostly horizontal. The axis locks only once one axis leads the other
            // by more than thresholdPixels, so a diagonal drag stays undecided.
            float axisMargin = Mathf.Abs(delta.x) - Mathf.Abs(delta.y);
            if (axisMargin > thresholdPixels)
            {
                axis = Axis.Horizontal;
            }
            else if (axisMargin < -thresholdPixels)
            {
                axis = Axis.Vertical;
            }
            else
            {
                // Until the axis is decided, the pointer is pinned to the press anchor so nothing
                // drifts off-axis.
                return anchor;
            }
        }
        if (axis == Axis.Horizontal)
        {
            return new Vector2(screenPos.x, anchor.y);
        }
        return new Vector2(anchor.x, screenPos.y);
    }
}
