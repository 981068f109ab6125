// Stand-in for the XDPaint package (PaintManager.ToolsManager): one tool object per PaintTool.
using System.Collections.Generic;
using XDPaint.Core;
using XDPaint.Tools.Image.Base;

namespace XDPaint.Tools
{
    /// <summary>Hands out the tools of a PaintManager.</summary>
    public class ToolsManager
    {
        private readonly Dictionary<PaintTool, IPaintTool> tools = new Dictionary<PaintTool, IPaintTool>();

        /// <summary>The tool object for <paramref name="type"/> (made on first request).</summary>
        public IPaintTool GetTool(PaintTool type)
        {
            IPaintTool tool;
            if (!tools.TryGetValue(type, out tool))
            {
                tool = type == PaintTool.Brush ? new Brush.BrushTool() : new BasePaintTool();
                tools[type] = tool;
            }
            return tool;
        }
    }
}
