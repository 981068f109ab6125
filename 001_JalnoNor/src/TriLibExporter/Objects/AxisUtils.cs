using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Normal-map helpers.</summary>
    public static class AxisUtils
    {
        /// <summary>
        /// The Z byte of a unit normal from its X and Y bytes (0..255 mapping -1..1), e.g. a flat
        /// (128, 128) gives 255.
        /// </summary>
        public static byte ReconstructZ(byte x, byte y)
        {
            float nx = x / 255f * 2f - 1f;
            float ny = y / 255f * 2f - 1f;
            float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny));
            return (byte)Mathf.Clamp(Mathf.RoundToInt((nz * 0.5f + 0.5f) * 255f), 0, 255);
        }
    }
}
