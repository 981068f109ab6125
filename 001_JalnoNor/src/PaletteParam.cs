// Tunable knob spec for a palette generator.
public class PaletteParam
{
    public string key, label;
    public float min, max, step, defaultValue;

    /// <summary>
    /// Stores all six values as given with no checks, so defaultValue may lie outside min..max and
    /// step may be zero.
    /// </summary>
    public PaletteParam(string key, string label, float min, float max, float step, float defaultValue)
    {
        this.key = key;
        this.label = label;
        this.min = min;
        this.max = max;
        this.step = step;
        this.defaultValue = defaultValue;
    }
}
