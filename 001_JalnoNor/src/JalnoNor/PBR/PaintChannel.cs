namespace JalnoNor.PBR
{
    /// <summary>
    /// The material channel a paint canvas holds. Albedo is the base colour canvas (the submesh's
    /// own PaintManager); the others each have a channel PaintManager of their own. The values are
    /// bit positions in channel masks. Color, BaseColor, None and NONE name the albedo canvas too
    /// ("no extra channel").
    /// </summary>
    public enum PaintChannel
    {
        Albedo = 0,
        Normal = 1,
        Metallic = 2,
        Rough = 3,
        AO = 4,
        Height = 5,
        Opacity = 6,
        Color = Albedo,
        BaseColor = Albedo,
        None = Albedo,
        NONE = Albedo,
    }
}
