using UnityEngine;

/// <summary>
/// The app's mouse cursor: the normal arrow, or the "not allowed" cursor while something (a hidden
/// layer under the brush) refuses the click.
/// </summary>
public class UICursorManager : MonoBehaviour
{
    [Tooltip("Cursor shown while painting is refused; null keeps the system cursor.")]
    public Texture2D refuseCursorTexture;
    public Vector2 refuseHotspot = new Vector2(16f, 16f);

    private bool refusing;

    /// <summary>Set every frame by whoever decides; the cursor only changes when the value does.</summary>
    public bool refuseCursor
    {
        get => refusing;
        set
        {
            if (refusing == value) return;
            refusing = value;
            Cursor.SetCursor(value ? refuseCursorTexture : null, value ? refuseHotspot : Vector2.zero, CursorMode.Auto);
        }
    }
}
