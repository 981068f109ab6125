/// <summary>
/// The fixed 26-byte header of a Photoshop file: signature "8BPS", version 1, six reserved bytes,
/// then channels, rows, columns, bits per channel and colour mode, all big-endian.
/// </summary>
public class PsdHeader
{
    /// <summary>
    /// Starts false and stays false until Read passes every check. On a refusal the fields read
    /// before the failing check keep their values: after a bad size, channels, depth and colourMode
    /// are filled while rows and columns stay 0.
    /// </summary>
    public bool ok { get; private set; }
    public string error { get; private set; }
    public int channels { get; private set; }
    public int rows { get; private set; }
    public int columns { get; private set; }
    public int depth { get; private set; }
    public int colourMode { get; private set; }

    /// <summary>Reads the header at the reader's position and leaves the reader after it.</summary>
    public static PsdHeader Read(AbrBinaryReader r)
    {
        var h = new PsdHeader();
        // Checks the whole fixed header up front, so none of the reads below can run past the end
        // of the data.
        if (!r.CanRead(26)) return h.Refuse(PsdMessages.Truncated("header") + PsdMessages.Detail(r.position, r.Length));
        // Kept so the refusal can say where the bad signature was read from.
        int start = r.position;
        string signature = r.ReadAscii(4);
        if (signature != "8BPS")
        {
            return h.Refuse("This file is not a Photoshop image, although it is named like one. Try opening the "
                + "original, or re-save it as a PNG.\n\nDetails: signature '" + signature + "' at byte " + start + ".");
        }
        int version = r.ReadUInt16();
        if (version == 2)
        {
            return h.Refuse("This is a Photoshop Large Document (PSB), which JalnoNor does not read yet. Save it "
                + "as a PSD or export it as a PNG.\n\nDetails: version 2.");
        }
        if (version != 1) return h.Refuse(PsdMessages.Damaged("This Photoshop image has a version JalnoNor does not know.") + "\n\nDetails: version " + version + ".");
        r.Skip(6);
        h.channels = r.ReadUInt16();
        // Read as unsigned and only cast to int after the range check, so a huge value such as
        // 4294967295 is refused by the 300000 limit instead of turning negative.
        uint rows = r.ReadUInt32();
        uint columns = r.ReadUInt32();
        h.depth = r.ReadUInt16();
        h.colourMode = r.ReadUInt16();
        // Accepts 1 to 56 channels and 1 to 300000 rows and columns. The colour mode is only
        // stored here, never checked.
        if (h.channels < 1 || h.channels > 56 || rows < 1 || columns < 1 || rows > 300000 || columns > 300000)
        {
            return h.Refuse(PsdMessages.Damaged("This Photoshop image's header does not describe a picture.")
                + "\n\nDetails: " + h.channels + " channels, " + columns + "x" + rows + ".");
        }
        // Only 1, 8, 16 and 32 bits per channel pass.
        if (h.depth != 1 && h.depth != 8 && h.depth != 16 && h.depth != 32)
            return h.Refuse(PsdMessages.Damaged("This Photoshop image has a color depth Photoshop never writes.") + "\n\nDetails: " + h.depth + " bits per channel.");
        h.rows = (int)rows;
        h.columns = (int)columns;
        h.ok = true;
        h.error = "";
        return h;
    }

    /// <summary>Photoshop's name for a colour mode number.</summary>
    public static string ModeName(int mode)
    {
        // Numbers 5 and 6, and any other unknown number, fall to the default and read as "mode 5".
        switch (mode)
        {
            case 0: return "Bitmap";
            case 1: return "Grayscale";
            case 2: return "Indexed Color";
            case 3: return "RGB Color";
            case 4: return "CMYK Color";
            case 7: return "Multichannel";
            case 8: return "Duotone";
            case 9: return "Lab Color";
            default: return "mode " + mode;
        }
    }

    /// <summary>
    /// Returns this so each check in Read can refuse and return in one statement.
    /// </summary>
    private PsdHeader Refuse(string message)
    {
        ok = false;
        error = message;
        return this;
    }
}
