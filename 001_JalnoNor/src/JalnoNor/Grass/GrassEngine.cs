namespace JalnoNor.Grass
{
    /// <summary>The game engine a grass card set is exported for; All writes every engine's variant.</summary>
    public enum GrassEngine
    {
        Unity = 0,
        Unreal = 1,
        Godot = 2,
        All = 3,
    }
}
