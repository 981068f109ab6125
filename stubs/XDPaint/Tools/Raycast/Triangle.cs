// Stand-in for the XDPaint package (XDPaint.Tools.Raycast): a mesh triangle a paint ray hit.
namespace XDPaint.Tools.Raycast
{
    /// <summary>A triangle of the painted mesh.</summary>
    public class Triangle
    {
        /// <summary>Index of the triangle in the sub-mesh.</summary>
        public int Id;
    }
}
