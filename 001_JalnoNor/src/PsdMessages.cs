/// <summary>The plain-English refusals the Photoshop reader shows.</summary>
public static class PsdMessages
{
    /// <summary>The file stops inside the named part; the text always holds "ends before".</summary>
    public static string Truncated(string what)
    {
        return "This Photoshop file ends before its " + what + " does, so it was probably cut off while "
            + "saving or downloading. Try the original file, or re-save it as a PNG.";
    }

    /// <summary>A sentence about what is wrong, with the advice for a damaged file.</summary>
    public static string Damaged(string sentence)
    {
        return sentence + " The file may be damaged - try opening the original, or re-save it as a PNG.";
    }

    /// <summary>Where reading stopped, as a details line.</summary>
    public static string Detail(int position, int length)
    {
        return "\n\nDetails: stopped at byte " + position + " of " + length + ".";
    }

    public static string UnsupportedMode(int mode, string why)
    {
        return "JalnoNor does not open Photoshop images in " + PsdHeader.ModeName(mode) + " mode. "
            + (string.IsNullOrEmpty(why) ? "" : why + " ")
            + "In Photoshop use Image > Mode > RGB Color, save the file again and open that copy."
            + "\n\nDetails: color mode " + mode + ".";
    }
}
