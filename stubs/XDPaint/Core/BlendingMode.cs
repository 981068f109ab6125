// Stand-in for the XDPaint package (XDPaint.Core.BlendingMode): the layer blend modes.
namespace XDPaint.Core
{
    /// <summary>How a layer combines with the composite of the layers below it.</summary>
    public enum BlendingMode
    {
        Normal,
        Darken,
        Multiply,
        ColorBurn,
        LinearBurn,
        DarkerColor,
        Lighten,
        Screen,
        ColorDodge,
        LinearDodge,
        LighterColor,
        Overlay,
        SoftLight,
        HardLight,
        VividLight,
        LinearLight,
        PinLight,
        HardMix,
        Difference,
        Exclusion,
        Subtract,
        Divide,
        Hue,
        Saturation,
        Color,
        Luminosity
    }
}
