using System.Globalization;
using UnityEngine;
using XDPaint;

/// <summary>
/// A length in inches rounded to a fraction: whole inches + numerator/denominator, plus the
/// rounding error against the original value.
/// </summary>
public struct ImperialFraction
{
    public int whole;
    public int numerator;
    public int denominator;
    public float errorInches;

    /// <summary>
    /// A zero denominator is treated as no fraction rather than dividing by zero.
    /// </summary>
    public float ValueInches() { return whole + (denominator > 0 ? (float)numerator / denominator : 0f); }

    public bool IsExact(float toleranceInches) { return Mathf.Abs(errorInches) <= toleranceInches; }

    /// <summary>Formats as "2", "3/4" or "2 3/4".</summary>
    public string ToShortString()
    {
        // Numerator 0 prints only the whole part, so 3 0/1 reads "3".
        if (numerator <= 0) return whole.ToString();
        // Whole 0 drops the leading zero, so 0 3/4 reads "3/4".
        if (whole <= 0) return numerator + "/" + denominator;
        return whole + " " + numerator + "/" + denominator;
    }
}

/// <summary>
/// Imperial measurement support: inches (and feet+inches) formatting, fraction rounding,
/// and imperial input parsing. All data stays in MILLIMETERS - this is purely a display +
/// input layer (UnitDisplay is the seam every label uses).
///
/// Conversion: 1 inch = 25.4 mm exactly (the international inch, 1959). 1 foot = 304.8 mm.
///
/// Formats:
///   - Inches, fractions, render rounding: 1/16 by default.
///   - Feet and inches display (e.g. 5 ft 2 1/2 in) used when a length is 12 in or more.
///   - Inch inputs accept fractions: "2 3/4", "2-3/4", "2.75", "1/8".
///   - Foot inputs: "5 ft", "5 ft 2 1/2 in", "5'", "5' 2 1/2\"", "1.5 ft".
/// </summary>
public static class ImperialLength
{
    /// <summary>
    /// Exact international inch; 304.8 is 12 times this.
    /// </summary>
    public const float MmPerInch = 25.4f;
    public const float MmPerFoot = 304.8f;
    public const int DefaultDenominator = 16;

    public static float MmToInches(float mm) { return mm / MmPerInch; }
    public static float InchesToMm(float inches) { return inches * MmPerInch; }
    public static float FeetToMm(float feet) { return feet * MmPerFoot; }

    /// <summary>Splits a millimeter length into feet and remaining inches.</summary>
    public static void MmToFeetInches(float mm, out int feet, out float inches)
    {
        float totalInches = MmToInches(Mathf.Max(0f, mm));
        // Truncation toward zero; mm was clamped to non-negative first, so this is a floor. E.g.
        // 1600 mm = 62.99 in gives 5 ft and 2.99 in.
        feet = (int)(totalInches / 12f);
        inches = totalInches - feet * 12f;
    }

    /// <summary>
    /// Rounds inches to the nearest fraction with the given maximum denominator (e.g. 16),
    /// reducing (e.g. 8/16 -> 1/2). Returns whole inches + numerator/denominator.
    /// </summary>
    public static ImperialFraction ToFraction(float inches, int maxDenominator)
    {
        // A denominator below 1 would divide by zero later, so it becomes whole inches only.
        if (maxDenominator < 1) maxDenominator = 1;
        float clamped = Mathf.Max(0f, inches);
        int whole = (int)clamped;
        float frac = clamped - whole;
        // E.g. 2.47 in at 16: 0.47*16 = 7.52 rounds to 8, giving 8/16 before reduction.
        int numerator = Mathf.RoundToInt(frac * maxDenominator);
        int denominator = maxDenominator;
        // Fractions that round up to a full inch (e.g. 0.98*16 rounds to 16) carry into whole.
        if (numerator >= denominator) { whole++; numerator = 0; denominator = 1; }
        // reduce the fraction
        int g = Gcd(numerator, denominator);
        // 8/16 has gcd 8 and becomes 1/2.
        if (g > 1) { numerator /= g; denominator /= g; }
        // Normalizes zero fractions to 0/1 so callers can test numerator alone.
        if (numerator == 0) denominator = 1;
        var result = new ImperialFraction { whole = whole, numerator = numerator, denominator = denominator };
        // Positive when rounded up; e.g. 2.47 in to 2 1/2 gives +0.03.
        result.errorInches = result.ValueInches() - clamped;
        return result;
    }

    /// <summary>Rounds a millimeter length to the nearest inch fraction.</summary>
    public static ImperialFraction MmToFraction(float mm, int maxDenominator)
    {
        return ToFraction(MmToInches(mm), maxDenominator);
    }

    /// <summary>
    /// Never returns 0, so the caller's division is always defined even for gcd(0,0).
    /// </summary>
    static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return Mathf.Max(a, 1); }

    /// <summary>
    /// Formats a millimeter value as inches with fraction rounding, e.g. 1/2 in, 5 7/8 in.
    /// </summary>
    public static string FormatInchesFraction(float mm, int maxDenominator)
    {
        var f = MmToFraction(mm, maxDenominator);
        return f.ToShortString() + " in";
    }

    /// <summary>
    /// Formats a millimeter value as feet + inches (fraction-rounded), e.g. 5 ft 2 7/8 in.
    /// Used when the length is 12 in or more; below that, plain inches are used instead.
    /// </summary>
    public static string FormatFeetInchesFraction(float mm, int maxDenominator)
    {
        MmToFeetInches(mm, out int feet, out float inches);
        var f = ToFraction(inches, maxDenominator);
        // rounding can push inches up to 12 - e.g. 59.96 in -> 5 ft 12 in -> must read 6 ft
        if (f.whole >= 12) { feet++; f.whole -= 12; }
        // Under a foot, output matches plain inch formatting.
        if (feet <= 0)
            return f.ToShortString() + " in";
        if (f.whole == 0 && f.numerator == 0)
            return feet + " ft";
        return feet + " ft " + f.ToShortString() + " in";
    }

    /// <summary>Formats inches as a decimal (precise mode).</summary>
    public static string FormatInchesDecimal(float mm) { return MmToInches(mm).ToString("0.####") + " in"; }

    /// <summary>
    /// Formats feet+inches with a decimal inch part: "5 ft 2.5 in" (or plain inches under
    /// 12 in). Used in precise mode.
    /// </summary>
    public static string FormatFeetInchesDecimal(float mm)
    {
        MmToFeetInches(mm, out int feet, out float inches);
        // Below one foot no rollover is needed, so the plain decimal is returned.
        if (feet <= 0) return inches.ToString("0.####") + " in";   // guard
        // rounding can push decimal inches up to ~12.000 - must roll over to the next foot
        if (inches > 11.9995f) { feet++; inches = 0f; }
        if (inches < 0.0005f)
            return feet + " ft";
        return feet + " ft " + inches.ToString("0.###") + " in";
    }

    /// <summary>
    /// Parses an imperial length string into millimeters. Returns -1 when unparseable.
    ///
    /// Inch forms (no "ft" present):
    ///   "2.75", "45", "2 3/4", "2-3/4", "1/16", "45 in", "45\""
    ///
    /// Foot forms ("ft" present):
    ///   "5 ft", "5 ft 2.5 in", "5 ft 2 1/2 in",
    ///   "5'", "5' 2.5\"", "5' 2 1/2\"", "5' 2-1/2\""
    ///
    /// A bare number with no unit is taken as inches.
    /// </summary>
    public static float ParseToMm(string text)
    {
        // -1 is the failure sentinel; valid lengths are never negative.
        if (string.IsNullOrEmpty(text)) return -1f;
        string t = text.Trim().ToLowerInvariant();
        if (t.Length == 0) return -1f;

        // Unified tokenizer so feet and inches accumulate across a single length
        // (e.g. `5 ft 2 1/2 in` = 5 feet + 2 1/2 inches = 62.5 in, not 5 ft flat).
        // Recognized: `ft`/`feet`/`foot`/`'` -> feet; `in`/`inch`/`inches`/`"` -> inches.
        // Numbers (decimal, N/D fraction, M-N/D mixed) accumulate into the current
        // unit's pending value and land on the next keyword or end-of-string.
        // Bare trailing numbers land in inches.
        t = t.Replace("\"", " in ").Replace("''", " in ")
             .Replace("'", " ft ")
             .Replace("feet", " ft ").Replace("foot", " ft ")
             .Replace("inches", " in ").Replace("inch", " in ")
             .Replace("ft", " ft ").Replace("in", " in ");

        float feetAccum = 0f;
        float inAccum = 0f;
        bool sawFeet = false;
        bool sawInch = false;
        float pending = 0f;
        bool havePending = false;

        var tokens = t.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int ti = 0; ti < tokens.Length; ti++)
        {
            string tok = tokens[ti];
            if (tok == "ft")
            {
                // A unit with no number before it, e.g. "ft 5", is rejected.
                if (!havePending) return -1f;
                feetAccum += pending;
                // Sets sawInch as well, so a feet-only input like "5 ft" still passes the "nothing
                // parsed" check.
                pending = 0f; havePending = false; sawFeet = true; sawInch = true;
            }
            else if (tok == "in")
            {
                if (!havePending) return -1f;
                inAccum += pending;
                pending = 0f; havePending = false; sawInch = true;
            }
            else
            {
                float value;
                if (!TryParseNumberOrFraction(tok, out value)) return -1f;
                // Successive numbers add up: "2" + "1/2" => 2.5 (mixed number).
                pending = havePending ? pending + value : value;
                havePending = true;
            }
        }

        // Final bare number with no trailing unit -> inches.
        if (havePending) { inAccum += pending; sawInch = true; }

        if (!sawInch && !sawFeet) return -1f;   // nothing parsed

        float total = FeetToMm(feetAccum) + InchesToMm(inAccum);
        // Negative numbers like "-2" pass TryParse, so a negative total is mapped to failure.
        return total >= 0f ? total : -1f;
    }

    /// <summary>
    /// Parses a single number token: a whole ("45"), decimal ("2.75"), fraction ("1/16"),
    /// or mixed ("2-3/4", dash-separated) - invariant culture, decimal point.
    /// Returns false on any other shape.
    /// </summary>
    static bool TryParseNumberOrFraction(string token, out float value)
    {
        value = 0f;
        if (string.IsNullOrEmpty(token)) return false;
        // mixed "2-3/4" (dash before the slash)
        int dashIdx = token.IndexOf('-');
        // dashIdx > 0 keeps a leading minus sign from being read as a mixed-number dash.
        if (dashIdx > 0 && token.IndexOf('/') > dashIdx)
        {
            float whole, frac;
            if (!TryParseNumberOrFraction(token.Substring(0, dashIdx), out whole)) return false;
            if (!TryParseNumberOrFraction(token.Substring(dashIdx + 1), out frac)) return false;
            value = whole + frac;
            return true;
        }
        int slash = token.IndexOf('/');
        if (slash > 0)
        {
            float num, den;
            if (!float.TryParse(token.Substring(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return false;
            if (!float.TryParse(token.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out den)) return false;
            // Rejects zero, negative and NaN denominators in one test, since NaN fails every
            // comparison.
            if (!(den > 0f)) return false;
            value = num / den;
            return true;
        }
        return float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
