// Stand-in for the XDPaint package (XDPaint.Tools.Brush): the brush tool.
using XDPaint.Tools.Image.Base;

namespace XDPaint.Tools.Brush
{
    /// <summary>The brush tool; its strokes are not drawn by this stand-in.</summary>
    internal sealed class BrushTool : BasePaintTool
    {
    }
}
