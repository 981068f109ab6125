namespace JalnoNor.PatternMaker
{
    /// <summary>Axes the mirror-tile maker folds across: both, only across vertical lines (X) or only across horizontal lines (Y).</summary>
    public enum MirrorAxes
    {
        Both = 0,
        X = 1,
        Y = 2
    }
}
