/// <summary>
/// One configuration of the two-switch normal-map probe and what it is FOR: the values of
/// both switches, the model to re-import, what to expect and which question the step answers.
/// </summary>
public class NormalProbeStep
{
    /// <summary>Swaps the red and blue channels of the imported normal map.</summary>
    public bool swapNormalRedBlue = true;

    /// <summary>Whether the imported normal map is decoded as sRGB.</summary>
    public bool decodeNormalAsSrgb = true;

    public string label = "";

    /// <summary>Model to re-import for this step; empty uses the currently imported model.</summary>
    public string modelPath = "";

    public string expectation = "";

    public string question = "";

    /// <summary>
    /// Leaves both switches true and all texts empty.
    /// </summary>
    public NormalProbeStep()
    {
    }

    /// <summary>
    /// expect is stored as expectation and why as question; NormalProbeRunner prints them as EXPECT
    /// and WHY.
    /// </summary>
    public NormalProbeStep(string stepLabel, bool swap, bool srgb, string expect, string why)
    {
        label = stepLabel;
        swapNormalRedBlue = swap;
        decodeNormalAsSrgb = srgb;
        expectation = expect;
        question = why;
    }

    /// <summary>
    /// "srgbUndo" in this text is decodeNormalAsSrgb.
    /// </summary>
    public override string ToString()
    {
        return label + " (swap=" + (swapNormalRedBlue ? "ON" : "OFF") +
               ", srgbUndo=" + (decodeNormalAsSrgb ? "ON" : "OFF") + ")";
    }
}
