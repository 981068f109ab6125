namespace JalnoNor.PatternMaker
{
    /// <summary>Which cross seams the offset-heal pass blends: both, only the vertical (X) or only the horizontal (Y) one.</summary>
    public enum SeamAxis
    {
        Both = 0,
        X = 1,
        Y = 2
    }
}
