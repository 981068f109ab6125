namespace JalnoNor.TextureFactory
{
    /// <summary>How an image layer combines with the generated base, in TfLayerStack.BlendModeNames order.</summary>
    public enum TfBlendMode
    {
        Normal,
        Multiply,
        Screen,
        Overlay,
        Add,
        Darken,
        Lighten
    }
}
