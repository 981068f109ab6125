using UnityEngine;

/// <summary>Owner of the decal brush; tells the cursors whether the brush (not the eraser) is painting.</summary>
public class DecalManager : MonoBehaviour
{
    [Tooltip("The decal brush this manager owns.")]
    public DecalBrushController brush;

    /// <summary>True while the decal brush paints (active and not erasing).</summary>
    public bool IsBrushMode()
    {
        return brush != null && brush.brushActive && !brush.eraseMode;
    }
}
