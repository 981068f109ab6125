/// <summary>
/// Debounced re-run coalescer for the photo-mode parameter panel. Every change
/// requests a re-run; consecutive changes within the debounce window collapse
/// into a single launch. Holding (pointer captured on a slider drag) keeps the
/// pending flag without firing, so a drag triggers one re-run on release
/// instead of one per tick.
/// </summary>
public class PhotoParamRerunScheduler
{
    /// <summary>Minimum quiet window between the last change and the launch.</summary>
    public float debounceSeconds = 0.15f;

    /// <summary>True while the pointer is held (slider drag).</summary>
    public bool holding;

    bool pending;
    float lastRequestTime;

    /// <summary>Record a change; does not fire.</summary>
    public void Request(float now)
    {
        // Each request pushes the launch time forward, so the window is measured from the last
        // change, not the first.
        pending = true;
        lastRequestTime = now;
    }

    /// <summary>Drop the pending launch and release the hold.</summary>
    public void Cancel()
    {
        pending = false;
        // Clears the hold too, so a cancel during a drag doesn't leave later launches blocked when
        // no release event arrives.
        holding = false;
    }

    /// <summary>Drop the pending launch without touching the hold flag.</summary>
    public void CancelPending()
    {
        pending = false;
    }

    public bool HasPending() => pending;

    /// <summary>
    /// Call every frame. Returns true exactly once when the debounce window
    /// after the last change has elapsed and the pointer is not held.
    /// </summary>
    public bool Tick(float now)
    {
        if (!pending) return false;
        // The pending flag survives the hold, so release followed by the quiet window still fires
        // once.
        if (holding) return false;
        // Example: with 0.15 s, a change at 2.00 fires on the first tick at or after 2.15.
        if (now - lastRequestTime < debounceSeconds) return false;
        pending = false;
        return true;
    }
}
