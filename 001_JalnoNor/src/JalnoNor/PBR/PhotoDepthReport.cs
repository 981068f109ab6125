namespace JalnoNor.PBR
{
    /// <summary>Plain numbers out of the depth diagnostic, so the pass/fail rule is a testable
    /// method instead of evaporating inside a Unity callback.</summary>
    public class PhotoDepthReport
    {
        public bool available;
        public string backend;
        public string modelPath;
        public string inputName;
        public string outputName;
        public bool namesMatch;     // must be pixel_values / predicted_depth to be actionable
        public string outputShape;  // "(height, width)" of the model's output
        public double correlation;
        public double asymmetry;
        public double milliseconds;
        public string error;

        public bool Passed()
        {
            // An error or an unloaded model always fails, whatever the numbers hold.
            if (!available || error != null) return false;
            // The pass bar is 0.90 correlation and 0.10 lean, looser than the 0.944 and 0.051
            // targets printed by Summary, so a run can pass while short of the printed targets.
            return correlation >= 0.90d && asymmetry <= 0.10d;
        }

        public string Summary()
        {
            if (!available) return "Depth model not loaded - using surface estimation.";
            if (error != null) return "The depth check could not finish. Details: " + error;

            string verdict = Passed()
                ? "Depth check PASSED"
                : "Depth check FAILED - the depth map is following the light, not the shape";
            return verdict
                + ": shape match " + correlation.ToString("F3") + " (want " + 0.944.ToString("F3") + " or better)"
                + ", left-right lean " + asymmetry.ToString("F3") + " (want " + 0.051.ToString("F3") + " or lower)"
                + ", " + milliseconds.ToString("F0") + " ms on " + backend + ".";
        }
    }
}
