using UnityEngine;

/// <summary>
/// Lazy-mouse ("rope") stroke smoothing: the brush point trails the pointer on a rope of
/// followDistance pixels and only moves when the pointer pulls the rope tight, so hand
/// jitter shorter than the rope never reaches the stroke.
/// </summary>
public class SmoothFollowBrush : MonoBehaviour
{
    [Tooltip("Rope length in screen pixels; 0 turns smoothing off.")]
    public float followDistance;
    [Tooltip("Draw the rope between the pointer and the brush point.")]
    public bool showLeash = true;

    /// <summary>Pointer position, screen pixels (bottom-left origin).</summary>
    public Vector2 rawScreen { get; private set; }
    /// <summary>Smoothed brush position the stroke paints at.</summary>
    public Vector2 brushScreen { get; private set; }

    private bool hasState;

    public bool IsActive()
    {
        return followDistance > 0f && isActiveAndEnabled;
    }

    public void SetFollowDistance(float pixels)
    {
        followDistance = Mathf.Max(0f, pixels);
    }

    /// <summary>Forgets the trailing point; the next update snaps the brush onto the pointer.</summary>
    public void ClearState()
    {
        hasState = false;
        brushScreen = rawScreen;
    }

    /// <summary>Distance in pixels between the pointer and the brush point.</summary>
    public float CurrentLag()
    {
        return hasState ? Vector2.Distance(rawScreen, brushScreen) : 0f;
    }

    private void Update()
    {
        if (!PointerInput.HasDevice()) return;
        Follow(PointerInput.Position());
    }

    private void Follow(Vector2 pointer)
    {
        rawScreen = pointer;
        if (!hasState || followDistance <= 0f)
        {
            brushScreen = pointer;
            hasState = true;
            return;
        }
        Vector2 d = pointer - brushScreen;
        float len = d.magnitude;
        if (len > followDistance) brushScreen = pointer - d / len * followDistance;
    }
}
