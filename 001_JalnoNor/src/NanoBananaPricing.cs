using System.Globalization;

/// <summary>
/// What one try at the image service costs, estimated from the model name and the output size. The
/// service bills the maker's own account; these figures are list-price estimates for the display,
/// and a model not listed here is said to be unknown rather than guessed.
/// </summary>
public static class NanoBananaPricing
{
    /// <summary>US dollars for one image of this size, or a negative number when the model is not known.</summary>
    public static float PerTry(string model, string size)
    {
        string m = (model ?? "").ToLowerInvariant();
        bool big = size == "4K";
        if (m.Contains("pro-image") || m.Contains("pro-preview-image")) return big ? 0.24f : 0.134f;
        if (m.Contains("flash-image") || m.Contains("flash-preview-image")) return 0.039f;
        return -1f;
    }

    public static string Money(float usd)
    {
        return "$" + usd.ToString(usd < 1f ? "0.000" : "0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>e.g. "About $0.039 a try at 1K".</summary>
    public static string DescribePerTry(string model, string size)
    {
        float p = PerTry(model, size);
        if (p < 0f) return "Price per try unknown for " + model + " - see your Google AI Studio billing.";
        return "About " + Money(p) + " a try at " + size;
    }

    /// <summary>What this many tries come to, e.g. "about $0.117 (3 tries)"; "" before the first try.</summary>
    public static string DescribeSession(string model, string size, int attempts)
    {
        if (attempts <= 0) return "";
        string tries = attempts + (attempts == 1 ? " try" : " tries");
        float p = PerTry(model, size);
        return p < 0f ? tries : "about " + Money(p * attempts) + " (" + tries + ")";
    }
}
