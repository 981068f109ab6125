namespace JalnoNor.PatternMaker
{
    /// <summary>Layer and colour blend modes, in the order of PatternBlend.ModeNames.</summary>
    public enum PatternBlendMode
    {
        Normal,
        Multiply,
        Screen,
        Overlay,
        Add,
        Subtract,
        Difference,
        Darken,
        Lighten
    }
}
