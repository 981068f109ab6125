// Stand-in for the XDPaint package (XDPaint.Tools.Brush): the brush tool.
using XDPaint.Tools.Image.Base;

namespace XDPaint.Tools.Brush
{
    /// <summary>The brush tool; its settings say whether a stroke's points are joined by lines.</summary>
    internal sealed class BrushTool : BasePaintTool
    {
    }
}
