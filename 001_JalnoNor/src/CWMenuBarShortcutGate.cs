/// <summary>
/// Says whether the menu owns the common shortcuts (Ctrl+Z, Ctrl+S, Ctrl+O, Ctrl+N, Ctrl+V), so the
/// in-scene handlers stand down and one keypress never runs twice. Only an OS menu bar with key
/// equivalents owns them; the in-window menu (<see cref="AppMenuButton"/>) has none, so the
/// scene's handlers keep them.
/// </summary>
public static class CWMenuBarShortcutGate
{
    public static bool SuppressMenuOwnedShortcuts => false;
}
