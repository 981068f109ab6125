namespace JalnoNor.PatternMaker
{
    /// <summary>How strongly the heal pass pulls a pixel toward its mirror across the seam: Gentle ("Blend") at half weight, Mirror at full weight.</summary>
    public enum SeamHealMode
    {
        Gentle = 0,
        Mirror = 1
    }
}
