// Stand-in for the XDPaint package (XDPaint.Tools.Raycast.Data.RaycastData): where a paint ray hit.
using UnityEngine;

namespace XDPaint.Tools.Raycast.Data
{
    /// <summary>A paint hit: the triangle (may be null) and the UV of the hit.</summary>
    public class RaycastData
    {
        public RaycastData(Triangle triangle)
        {
            Triangle = triangle;
        }

        public Triangle Triangle { get; }
        public Vector2 UVHit { get; set; }
    }
}
