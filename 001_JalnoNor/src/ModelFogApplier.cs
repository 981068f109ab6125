using UnityEngine;

/// <summary>
/// The scene fog that tints the model with distance. The PBR display's tone mapping is graded
/// without fog, so switching it clears the fog rather than let the two stack.
/// </summary>
public static class ModelFogApplier
{
    /// <summary>Turns the scene fog off; a no-op when it is already off.</summary>
    public static void ClearOnSmpSwitch()
    {
        if (!RenderSettings.fog) return;
        RenderSettings.fog = false;
        Debug.Log("[ModelFogApplier] Fog cleared for the display switch.");
    }
}
