using UnityEngine;

/// <summary>
/// Remembers that the locked-axis mirror render failed for the current capture, so the
/// stamp tool falls back to the unmirrored view until the next capture clears it.
/// </summary>
public class StampMirrorLockFallback : MonoBehaviour
{
    [Tooltip("Why the last locked mirror render failed; empty when it did not.")]
    public string reason = "";

    private bool failed;

    public bool Failed() { return failed; }

    public void SetFailed(string why)
    {
        failed = true;
        reason = why ?? "";
        Debug.LogWarning("[StampMirror] Locked mirror render failed, cloning unmirrored: " + reason);
    }

    public void Clear()
    {
        failed = false;
        reason = "";
    }
}
