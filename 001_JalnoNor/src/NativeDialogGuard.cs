using UnityEngine;

/// <summary>
/// Marks the frame a native (modal) dialog was opened. While such a dialog is up the engine sees
/// no input, so the press that opened it never gets its release; <see cref="armedFrame"/> lets
/// input code tell that press apart.
/// </summary>
public static class NativeDialogGuard
{
    /// <summary>Frame count at the last <see cref="Arm"/>; -1 before any dialog.</summary>
    public static int armedFrame = -1;

    public static void Arm()
    {
        armedFrame = Time.frameCount;
    }
}
