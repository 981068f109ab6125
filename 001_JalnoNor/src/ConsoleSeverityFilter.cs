/// <summary>The console window's filter modes, as ConsoleWindowController.SetFilter takes them.</summary>
public static class ConsoleSeverityFilter
{
    public const int All = 0;
    public const int Warning = 1;
    public const int Error = 2;
}
