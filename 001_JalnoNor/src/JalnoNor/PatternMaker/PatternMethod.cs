namespace JalnoNor.PatternMaker
{
    /// <summary>How the pattern maker turns its input into a tile, in the method bar's order.</summary>
    public enum PatternMethod
    {
        OffsetHeal = 0,
        MirrorTile = 1,
        PatchSynth = 2,
        Procedural = 3
    }
}
