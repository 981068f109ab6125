/*
 * Resolves the millimetres-per-unit scale for an export by precedence: a positive export-resize
 * value wins, then a positive calibration value, and otherwise 1000 mm per unit (one metre).
 * HasMeasure and SourceName repeat the same two tests in the same order, so they always agree with
 * MmPerUnit about which source applies.
 */
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Measured-scale value semantics for exports: a resize or a measure
    /// calibration supplies the scale, otherwise the default applies.
    /// Does not touch geometry.
    /// </summary>
    public static class ExportMeasuredScale
    {
        /// <summary>
        /// Divides the millimetre scale by 1000; for example, a 25 mm-per-unit calibration gives
        /// 0.025 m.
        /// </summary>
        public static float MetersPerUnit(MeasureState measure) { return MmPerUnit(measure) / 1000f; }

        public static float MmPerUnit(MeasureState measure)
        {
            if (measure != null)
            {
                if (measure.ExportResized() && measure.exportMmPerUnit > 0f) return measure.exportMmPerUnit;
                if (measure.Calibrated() && measure.mmPerUnit > 0f) return measure.mmPerUnit;
            }
            return 1000f;
        }

        public static bool HasMeasure(MeasureState measure)
        {
            return measure != null && ((measure.ExportResized() && measure.exportMmPerUnit > 0f)
                || (measure.Calibrated() && measure.mmPerUnit > 0f));
        }

        public static string SourceName(MeasureState measure)
        {
            if (measure == null) return "";
            if (measure.ExportResized() && measure.exportMmPerUnit > 0f) return "Resize";
            if (measure.Calibrated() && measure.mmPerUnit > 0f) return "Measure calibration";
            return "";
        }
    }
}
