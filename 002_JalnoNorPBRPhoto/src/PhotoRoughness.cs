/*
 * Builds a roughness map from a color image. It starts from a base level, raises it where local
 * luminance varies, lowers it where pixels are bright, then scales it into an output range and
 * optionally inverts it. GenerateRoughness falls back to the same defaults as the field
 * initializers of PhotoRoughnessParams when no parameters are given.
 */
namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Roughness estimate that combines:
    /// - base roughness (assumes overall material is rough),
    /// - high-frequency detail (micro-surface from texture variation),
    /// - bright highlights (highlight -> smoother).
    /// </summary>
    public static class PhotoRoughness
    {
        public static PhotoImageGray GenerateRoughness(PhotoImageRGBA source, PhotoRoughnessParams p)
        {
            int detailRadius = p != null ? p.detailRadius : 3;
            float baseValue = p != null ? p.baseValue : 0.6f;
            float detailAmount = p != null ? p.detailAmount : 1.0f;
            float highlightAmount = p != null ? p.highlightAmount : 0.35f;
            // A null range uses the default bounds; a non-null one is read by index and needs at
            // least two entries.
            float outMin = p != null && p.range != null ? p.range[0] : 0.15f;
            float outMax = p != null && p.range != null ? p.range[1] : 0.95f;

            var lum = PhotoImageOps.Luminance(source);
            // A standard deviation from 0 to 0.15 is stretched to 0..1. The 0.5 center used below
            // turns this into a shift of up to ±0.4 times detailAmount.
            var detail = PhotoStats.RemapGray(PhotoStats.LocalStdDev(lum, detailRadius), 0, 0.15f, 0, 1);
            // Only values from 0.75 up count as highlights, rising to 1 at full value.
            var highlights = PhotoStats.RemapGray(PhotoColor.ValueMap(source), 0.75f, 1, 0, 1);

            var outImg = new PhotoImageGray(source.w, source.h);
            for (int i = 0; i < outImg.data.Length; i++)
            {
                // With the defaults, a textured pixel (detail 1) with no highlight gives 0.6 + 0.4
                // = 1.0, so the output is 0.95. A flat pixel (detail 0.5) that is fully bright
                // gives 0.6 - 0.35 = 0.25, so the output is 0.15 + 0.25 * 0.8 = 0.35.
                double raw = baseValue + (detail.data[i] - 0.5) * detailAmount * 0.8 - (double)highlights.data[i] * highlightAmount;
                outImg.data[i] = (float)(outMin + PhotoImageOps.Clamp01(raw) * (outMax - outMin));
            }
            outImg.Inherit(source);

            if (p != null && p.invert) outImg = PhotoImageOps.InvertGray(outImg);
            return outImg;
        }
    }

    public class PhotoRoughnessParams
    {
        public int detailRadius = 3;
        public float baseValue = 0.6f;
        public float detailAmount = 1.0f;
        public float highlightAmount = 0.35f;
        public float[] range = { 0.15f, 0.95f };
        public bool invert = false;

        public PhotoRoughnessParams Clone()
        {
            // The range pair goes into a new array, so the clone and the original can be edited
            // separately. The copy reads range[0] and range[1], so range must hold two values.
            return new PhotoRoughnessParams
            {
                detailRadius = detailRadius,
                baseValue = baseValue,
                detailAmount = detailAmount,
                highlightAmount = highlightAmount,
                range = new[] { range[0], range[1] },
                invert = invert,
            };
        }
    }
}
