using UnityEngine;

/// <summary>
/// First-sample drag-axis discriminator. Accumulates per-drag screen-pixel deltas until
/// the difference between |dx| and |dy| clears thresholdPixels, then reports the winning axis
/// for the rest of the drag. Reset() starts a new drag; a gap of more than one frame between
/// Feed() calls also starts a new drag.
/// </summary>
public class DragAxisLock
{
    public enum Axis
    {
        Undecided,
        Horizontal,
        Vertical
    }

    public float thresholdPixels = 10f;
    public Axis axis = Axis.Undecided;

    private float sumX;
    private float sumY;

    // Last frame Feed() was called; a frame gap >1 since the last Feed is treated as a fresh drag.
    private int lastFedFrame = -999;

    public bool Decided => axis != Axis.Undecided;

    public void Reset()
    {
        axis = Axis.Undecided;
        sumX = 0f;
        sumY = 0f;
    }

    // Return the delta to apply this frame. Zero while still undecided (below the
    // discrimination threshold) and on the deciding frame, then the single surviving
    // axis component once decided.
    public Vector2 Feed(Vector2 delta)
    {
        // A skipped frame means the previous drag ended without Reset, so the accumulated sums are
        // discarded.
        if (Time.frameCount - lastFedFrame > 1) Reset();
        lastFedFrame = Time.frameCount;

        if (axis == Axis.Undecided)
        {
            sumX += delta.x;
            sumY += delta.y;
            // This uses the absolute values of the running sums, so back-and-forth motion cancels
            // out. With a threshold of 10, sums of (12, 1) give 11, which locks horizontal.
            float discriminator = Mathf.Abs(sumX) - Mathf.Abs(sumY);
            if (discriminator > thresholdPixels)
            {
                axis = Axis.Horizontal;
                // Drop the vertical wiggle that got us past the threshold, so there's no
                // accidental vertical pan of a pixel or two this frame.
                return Vector2.zero;
            }
            // A tie or a difference within the threshold band stays undecided.
            if (discriminator < -thresholdPixels)
            {
                axis = Axis.Vertical;
                return Vector2.zero;
            }
            return Vector2.zero;
        }

        // Once locked, only the raw per-frame component on that axis passes through. The other
        // axis is zeroed.
        return axis == Axis.Horizontal ? new Vector2(delta.x, 0f) : new Vector2(0f, delta.y);
    }
}
