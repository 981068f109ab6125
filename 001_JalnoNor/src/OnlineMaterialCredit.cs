using System;
using System.Globalization;
using System.Text;

/// <summary>One downloaded source, for the credits file and the import window.</summary>
///
/// <remarks>
/// CC0 is a public-domain dedication, so nothing here is a licence obligation. It is courtesy:
/// the people who make these materials should be able to see they were used and where they
/// came from.
/// </remarks>
[Serializable]
public class OnlineMaterialCredit
{
    /// <summary>
    /// Empty by default, so a credit built without Record still formats without null checks.
    /// </summary>
    public string provider = "";
    public string assetId = "";
    public string title = "";
    public string authors = "";
    /// <summary>
    /// The default matches the short form that LicenceLongName expands.
    /// </summary>
    public string licence = "CC0 1.0";
    public string sourceUrl = "";
    public string resolution = "";

    /// <summary>ISO date, day resolution only. Deliberately no time and no timezone.</summary>
    public string fetchedUtc = "";

    /// <summary>Two entries are the same download when the provider, the asset and the resolution match.</summary>
    public bool SameAs(OnlineMaterialCredit other)
    {
        // A null other is never the same download, so Add appends rather than skipping.
        if (other == null) return false;
        // Title, authors and fetch date are not compared, so a later fetch of the same asset at
        // the same resolution keeps the first entry's details.
        return provider == other.provider
            && assetId == other.assetId
            && resolution == other.resolution;
    }

    /// <summary>One short line for the import window.</summary>
    public string OneLine()
    {
        // Falls back to the asset id when there is no title, so the line is never headed by an
        // empty name.
        string name = string.IsNullOrEmpty(title) ? assetId : title;
        if (!string.IsNullOrEmpty(authors)) name += " - " + authors;
        if (!string.IsNullOrEmpty(licence)) name += ", " + licence;
        return name;
    }

    /// <summary>
    /// A block of lines: a lead line, then the details hanging off it with no bullets.
    /// </summary>
    public string Paragraph()
    {
        StringBuilder sb = new StringBuilder(256);
        sb.AppendLine(string.IsNullOrEmpty(title) ? assetId : title);
        sb.AppendLine("  Source:     " + provider);
        // With no authors the provider stands in, so the Author line is never blank.
        sb.AppendLine("  Author:     " + (string.IsNullOrEmpty(authors) ? provider : authors));
        sb.AppendLine("  License:    " + LicenceLongName());
        sb.AppendLine("  URL:        " + sourceUrl);
        sb.AppendLine("  Resolution: " + resolution);
        return sb.ToString();
    }

    /// <summary>Paragraph() with anything outside 7-bit ASCII replaced. See Ascii().</summary>
    public string ParagraphAscii()
    {
        return Ascii(Paragraph());
    }

    /// <summary>The legible form of the short identifier. "CC0 1.0" is a code nobody parses.</summary>
    public string LicenceLongName()
    {
        // An empty licence reads as CC0 too, matching the field's default.
        if (string.IsNullOrEmpty(licence) || licence == "CC0 1.0") return "Creative Commons CC0 1.0 Universal";
        return licence;
    }

    /// <summary>Today, in UTC, as yyyy-MM-dd.</summary>
    public static string TodayUtc()
    {
        // Invariant culture keeps the digits and separators fixed whatever the machine locale is.
        return DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // Replacements for anything outside 7-bit ASCII. Em and en dashes become spaced hyphens,
    // typographic quotes become plain ones, and the Latin-1 supplement is folded letter for letter.

    private const char NonBreakingSpace = '\u00A0';
    private const char EnDash = '\u2013';
    private const char EmDash = '\u2014';
    private const char LeftSingleQuote = '\u2018';
    private const char RightSingleQuote = '\u2019';
    private const char LeftDoubleQuote = '\u201C';
    private const char RightDoubleQuote = '\u201D';
    private const char Ellipsis = '\u2026';

    /// <summary>
    /// Latin-1 supplement, U+00C0 to U+00FF, folded to ASCII. Most folds to its base letter;
    /// the rest are the standard transliteration of the letter the reader meant, so "Seyðisfjörður"
    /// reads "Seydisfjordur" rather than "Seyd?sfjrur". No character folds to nothing.
    /// </summary>
    private static readonly string[] Latin1 = new string[]
    {
        "A",  "A",  "A",  "A",  "A",  "A",  "AE", "C",  "E",  "E",  "E",  "E",  "I",  "I",  "I",  "I",   // C0-CF
        "D",  "N",  "O",  "O",  "O",  "O",  "O",  "?",  "O",  "U",  "U",  "U",  "U",  "Y",  "Th", "ss",  // D0-DF
        "a",  "a",  "a",  "a",  "a",  "a",  "ae", "c",  "e",  "e",  "e",  "e",  "i",  "i",  "i",  "i",   // E0-EF
        "d",  "n",  "o",  "o",  "o",  "o",  "o",  "?",  "o",  "u",  "u",  "u",  "u",  "y",  "th", "y"    // F0-FF
    };

    /// <summary>
    /// Reduces a string to 7-bit ASCII by substitution, case preserved. Newlines and tabs pass
    /// through. Nothing it replaces is printable ASCII, so a string that comes back unchanged is
    /// one that was already written in ASCII.
    /// </summary>
    public static string Ascii(string s)
    {
        // Null and empty both come back as an empty string, never null.
        if (string.IsNullOrEmpty(s)) return "";

        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Line breaks and tabs are kept so the paragraph layout survives folding.
            if (c == '\n' || c == '\r' || c == '\t') { sb.Append(c); continue; }
            // Printable ASCII (32 to 126) passes through untouched; everything below 32 other than
            // the three above goes to Fold and becomes "?".
            if (c >= 32 && c < 127) { sb.Append(c); continue; }

            sb.Append(Fold(c));
        }
        return sb.ToString();
    }

    private static string Fold(char c)
    {
        switch (c)
        {
            // Folds can be longer than one character: a dash becomes three and an ellipsis three,
            // so the result can be longer than the input.
            case NonBreakingSpace:  return " ";
            case EnDash:
            case EmDash:            return " - ";
            case LeftSingleQuote:
            case RightSingleQuote:  return "'";
            case LeftDoubleQuote:
            case RightDoubleQuote:  return "\"";
            case Ellipsis:          return "...";
        }
        // Only U+00C0 to U+00FF use the table; U+0080 to U+00BF other than the non-breaking space
        // fall through to "?".
        if (c >= 0xC0 && c <= 0xFF)
        {
            // For example U+00F6 gives index 0x36 = 54, the "o" in the F0 row.
            int i = c - 0xC0;
            // The bounds check holds only while the table keeps 64 entries, one per code point
            // from C0 to FF.
            if (i >= 0 && i < Latin1.Length) return Latin1[i];
        }
        // Anything with no fold, including characters outside the Basic Multilingual Plane split
        // into surrogates, becomes "?" per UTF-16 unit.
        return "?";
    }
}
