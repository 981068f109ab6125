namespace JalnoNor.PatternMaker
{
    /// <summary>The procedural patterns, in the order of the window's Pattern row.</summary>
    public enum ProceduralType
    {
        Noise,
        Cells,
        Stripes,
        Dots,
        Checker
    }
}
