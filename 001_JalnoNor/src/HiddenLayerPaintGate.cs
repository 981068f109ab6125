using UnityEngine;

/// <summary>
/// No brush stroke paints a hidden layer.
///
/// Every stroke in this app has the same shape - a PRESS, then DRAG samples, then a RELEASE commit. Refusing at the
/// press refuses the stroke outright.
///
/// Armed. The first refusal while the pointer is down disarms the gate; only a release re-arms it, so the reveal and
/// the log fire once per stroke.
///
/// Refused strokes reveal the layer once through <see cref="HiddenLayerReveal"/>.
/// </summary>
public class HiddenLayerPaintGate : MonoBehaviour
{
    public LayerManager layerManager;
    public HiddenLayerReveal reveal;

    /// <summary>Master switch. Off: strokes drive the active layer's brush whatever its visibility.</summary>
    public bool enforce = true;

    public bool logRefusals = false;

    /// <summary>
    /// Public so other scripts can see or reset it; the gate only clears it on a refusal and sets
    /// it again on release.
    /// </summary>
    public bool armed = true;

    private void Update()
    {
        // Re-arms every frame the pointer is up, so the next press that is refused reveals and
        // logs again.
        if (!PointerInput.IsPressed())
        {
            armed = true;
        }
    }

    public bool IsBlocking()
    {
        if (!enforce)
        {
            return false;
        }
        // With enforce on, the layer rule decides alone; a missing layer manager is handled there.
        return LayerVisibilityRule.ActiveLayerRefusesPaint(layerManager);
    }

    /// <summary>
    /// Call at the very top of every brush-stroke command. True means the stroke must do nothing at all; the caller
    /// must return before touching any state.
    /// </summary>
    public bool RefusePaint()
    {
        if (!IsBlocking())
        {
            return false;
        }
        // Still refuses on every call while disarmed; only the reveal and log are limited to once
        // per stroke.
        if (armed)
        {
            armed = false;
            if (reveal != null)
            {
                reveal.Show();
            }
            if (logRefusals)
            {
                Debug.Log("[HiddenLayerPaintGate] Stroke refused - the active layer is hidden.");
            }
        }
        return true;
    }

    /// <summary>Re-arm as if the mouse had just come up.</summary>
    public void ResetCooldown()
    {
        armed = true;
    }
}
