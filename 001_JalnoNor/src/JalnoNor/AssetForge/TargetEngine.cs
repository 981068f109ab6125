namespace JalnoNor.AssetForge
{
    /// <summary>The game engine an export is shaped for (face names, size caps, conventions).</summary>
    public enum TargetEngine
    {
        Roblox = 0,
        Unity = 1,
        Polytoria = 2
    }
}
