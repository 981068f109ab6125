namespace JalnoNor.AssetForge
{
    /// <summary>The shape GrassCardBuilder builds: crossing quads, a fan of swept blades, or a scattered clump field.</summary>
    public enum GrassStyle
    {
        CrossedQuads,
        BladeFan,
        Field,
    }
}
