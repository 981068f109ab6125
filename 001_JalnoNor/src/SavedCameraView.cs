using System;
using UnityEngine;

/// <summary>
/// A saved viewport camera shot: pivot offset, orbit distance, yaw/pitch, and the
/// perspective/orthographic state.
/// </summary>
[System.Serializable]
public class SavedCameraView
{
    /// <summary>Hotkey slot 1..9, or 0 for a view that has no hotkey assigned.</summary>
    public int slot;
    /// <summary>User-chosen label. Empty means "use the slot name" (see <see cref="DisplayName"/>).</summary>
    public string name = "";
    /// <summary>Focus point relative to the auto-framed model center - dolly distance is tracked separately.</summary>
    public Vector3 offset;
    /// <summary>
    /// Distance, yaw and pitch are handed unchanged to OrbitCamera.AnimateToView on recall.
    /// </summary>
    public float distance;
    public float yaw;
    public float pitch;
    public bool orthographic;
    /// <summary>
    /// Only applied on recall when orthographic is true, but it is stored either way.
    /// </summary>
    public float orthoSize;
    /// <summary>Small PNG thumbnail of the viewport at save time, base64 (no data-URI prefix). Empty if not captured.</summary>
    public string thumbnailPngBase64 = "";

    public SavedCameraView Clone()
    {
        // Every field is a value type or an immutable string, so this memberwise copy shares no
        // mutable state with the source.
        return new SavedCameraView
        {
            slot = slot,
            name = name,
            offset = offset,
            distance = distance,
            yaw = yaw,
            pitch = pitch,
            orthographic = orthographic,
            orthoSize = orthoSize,
            thumbnailPngBase64 = thumbnailPngBase64
        };
    }

    /// <summary>The user's name if set, otherwise "View 3" for a slotted shot or plain "View" without a hotkey slot.</summary>
    public string DisplayName()
    {
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        // Slot 0, or any value outside 1..9 from loaded data, falls back to the plain label.
        return slot >= 1 && slot <= 9 ? "View " + slot : "View";
    }
}
