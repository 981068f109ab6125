using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Measures the baseline of a grey map: its lowest value, clamped to 0..1.
    /// </summary>
    public static class PhotoMeshBaseline
    {
        /// <summary>
        /// Returned when there is nothing to measure.
        /// </summary>
        public const float Centred = 0.5f;

        public static float Measure(PhotoImageGray g)
        {
            if (g == null || g.data == null || g.data.Length == 0)
            {
                return Centred;
            }
            // The minimum starts at MaxValue, so any real sample replaces it; NaN samples never
            // compare lower and are skipped.
            float min = float.MaxValue;
            for (int i = 0; i < g.data.Length; i++)
            {
                float v = g.data[i];
                if (v < min)
                {
                    min = v;
                }
            }
            // Example: data {0.3, -0.2, 0.8} gives a minimum of -0.2, which is clamped to 0.
            return Mathf.Clamp01(min);
        }
    }
}
