using PaintIn3D;

/// <summary>
/// Whether the AI tools are switched on for this user, as stored in the user
/// preferences.
/// </summary>
public static class AiUnlock
{
    /// <summary>The tag the AI tools are gated on.</summary>
    public const string GateTag = "ai";

    /// <summary>
    /// Off by default: with no saved preference the AI tools stay disabled.
    /// </summary>
    public static bool IsEnabled() => UserPreferences.GetAiToolsEnabled(false);

    public static void Save(bool on) => UserPreferences.SaveAiToolsEnabled(on);
}
