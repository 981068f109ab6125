// Stand-in for the XDPaint package (XDPaint.Core.PaintTool): the tools a PaintManager can hold.
namespace XDPaint.Core
{
    /// <summary>Paint tool kinds.</summary>
    public enum PaintTool
    {
        Brush,
        Erase
    }
}
