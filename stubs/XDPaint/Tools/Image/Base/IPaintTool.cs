// Stand-in for the XDPaint package (XDPaint.Tools.Image.Base.IPaintTool): a paint tool and its settings.
namespace XDPaint.Tools.Image.Base
{
    /// <summary>A paint tool held by a ToolsManager.</summary>
    public interface IPaintTool
    {
        BasePaintToolSettings BaseSettings { get; }
    }

    /// <summary>Settings shared by the paint tools.</summary>
    public class BasePaintToolSettings
    {
        /// <summary>Whether successive points of a stroke are joined by lines.</summary>
        public bool CanPaintLines { get; set; } = true;
    }

    /// <summary>A tool that keeps its settings.</summary>
    internal class BasePaintTool : IPaintTool
    {
        public BasePaintToolSettings BaseSettings { get; } = new BasePaintToolSettings();
    }
}
