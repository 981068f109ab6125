using System.Globalization;

/// <summary>Number formatting for Valve KeyValues text files.</summary>
public static class KeyValuesWriter
{
    /// <summary>
    /// A float with up to six decimals, invariant culture, no trailing zeros, e.g. 0.5 gives "0.5"
    /// and 2 gives "2".
    /// </summary>
    public static string Num(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) value = 0f;
        string s = value.ToString("0.######", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }
}
