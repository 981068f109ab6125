namespace JalnoNor.IconBuilder
{
    /// <summary>The icon export sizes the size menu offers: small pixel-art sizes above its divider, large ones below.</summary>
    public static class IconBuilderMap
    {
        public static readonly int[] SizesTop = { 16, 24, 32, 48, 64 };
        public static readonly int[] SizesBottom = { 128, 256, 512, 1024 };
        public const int DefaultSize = 32;
    }
}
