using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Border flatten: a factor that is 0 at the UV borders and rises to 1 inside a border width.
    /// </summary>
    public static class PhotoMeshBorderFlatten
    {
        /// <summary>
        /// The smaller of the U and V axis ramps.
        /// </summary>
        public static float Factor(float u, float v, float widthU, float widthV)
        {
            float flatU = AxisRamp(u, widthU);
            float flatV = AxisRamp(v, widthV);
            // Taking the smaller ramp makes corners flatten as much as the nearer edge.
            return flatU < flatV ? flatU : flatV;
        }

        /// <summary>
        /// 0 at an edge, smoothstep up to 1 at <paramref name="width"/> from the nearest edge.
        /// A width of 0 or less gives a hard step: 0 on or outside the edges, 1 inside.
        /// </summary>
        public static float AxisRamp(float t, float width)
        {
            if (width <= 0f)
            {
                return (t <= 0f || t >= 1f) ? 0f : 1f;
            }
            // Distance to the closer of the 0 and 1 edges; values outside 0..1 give a negative
            // distance and so 0.
            float distanceFromEdge = t < 1f - t ? t : 1f - t;
            if (distanceFromEdge <= 0f)
            {
                return 0f;
            }
            if (distanceFromEdge >= width)
            {
                return 1f;
            }
            float u = distanceFromEdge / width;
            // Smoothstep: distance 0.05 with width 0.1 gives u=0.5, so 0.5; the slope is zero at
            // both ends.
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Border width in UV from a number of grid cells (at least 1), capped at 0.49. Fewer than 2 grid lines give 0.
        /// </summary>
        public static float WidthFromCells(int cells, int gridCount)
        {
            if (gridCount < 2)
            {
                return 0f;
            }
            if (cells < 1)
            {
                cells = 1;
            }
            // Example: 2 cells on 11 grid lines is 2/10 = 0.2; the 0.49 cap keeps the two borders
            // from meeting in the middle.
            return Mathf.Min(cells / (float)(gridCount - 1), 0.49f);
        }
    }
}
