using System;
using UnityEngine;

/// <summary>
/// Reads Adobe Photoshop (.psd) images into a plain picture, so JalnoNor opens them
/// as ordinary layers like every other image.
///
/// Of a PSD, only the flattened composite image is read: the color table is kept for
/// Indexed Color files, and the resource and layer sections are stepped over. A file
/// saved with Maximize Compatibility on carries that composite whole.
/// </summary>
public static class PsdDecoder
{
    public static DecodedImage Decode(byte[] data)
    {
        try
        {
            return DecodeInner(data);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail(PsdMessages.Damaged(
                "JalnoNor hit an unexpected problem reading this Photoshop image.")
                + "\n\nDetails: " + e.Message);
        }
    }

    private static DecodedImage DecodeInner(byte[] data)
    {
        // 26 bytes is the size of the fixed PSD header.
        if (data == null || data.Length < 26)
        {
            return DecodedImage.Fail(PsdMessages.Truncated("header")
                + "\n\nDetails: file length " + (data == null ? 0 : data.Length) + " bytes, header needs " + 26 + ".");
        }
        AbrBinaryReader r = new AbrBinaryReader(data);

        PsdHeader header = PsdHeader.Read(r);
        if (!header.ok) return DecodedImage.Fail(header.error);

        string modeProblem = RefuseUnsupportedMode(header);
        if (modeProblem != null) return DecodedImage.Fail(modeProblem);

        // Sections before the flattened image, in order.
        int sectionLength;
        string error = ReadSectionLength(r, "color table", out sectionLength);
        if (error != null) return DecodedImage.Fail(error);
        Color32[] palette = null;
        // Only Indexed mode uses the colour table. Every other mode skips it.
        if (header.colourMode == 2) // Indexed Color
        {
            // The palette is read without moving the reader, so SkipSection below still moves past
            // the whole section.
            palette = ReadIndexedPalette(r, sectionLength);
            if (palette == null)
            {
                return DecodedImage.Fail(PsdMessages.Damaged(
                    "This Photoshop image uses an indexed color table but does not contain a readable one.")
                    + "\n\nDetails: color mode data section is " + sectionLength + " bytes at byte "
                    + r.position + ", expected 768.");
            }
        }
        error = SkipSection(r, sectionLength, "color table");
        if (error != null) return DecodedImage.Fail(error);

        error = ReadSectionLength(r, "resources", out sectionLength);
        if (error != null) return DecodedImage.Fail(error);
        error = SkipSection(r, sectionLength, "resources");
        if (error != null) return DecodedImage.Fail(error);

        error = ReadSectionLength(r, "layers", out sectionLength);
        if (error != null) return DecodedImage.Fail(error);
        error = SkipSection(r, sectionLength, "layers");
        if (error != null) return DecodedImage.Fail(error);

        // The flattened copy, which is last and may therefore be missing entirely.
        int compositeStart = r.position;
        // Three bytes is the least that could be a composite: a 2-byte compression code plus some
        // data.
        if (r.Remaining < 3)
        {
            return DecodedImage.Fail(NoComposite(r, ""));
        }
        DecodedImage composite = PsdComposite.Read(r, header, palette);
        // A file cut off inside the flattened copy gets the Maximize Compatibility advice
        // instead of a plain truncation message.
        if (!composite.ok && !string.IsNullOrEmpty(composite.error) && composite.error.IndexOf("ends before", StringComparison.Ordinal) >= 0)
        {
            // The position reported is where the composite began, not where reading stopped. Only
            // the details part of the inner message is kept.
            return DecodedImage.Fail(NoComposite(compositeStart, r.Length, Tail(composite.error)));
        }
        return composite;
    }

    /// <summary>
    /// By mode, naming the mode rather than the refusal's shape. CMYK is excluded on
    /// purpose - its conversion is a colour transform, not arithmetic.
    /// </summary>
    private static string RefuseUnsupportedMode(PsdHeader header)
    {
        switch (header.colourMode)
        {
            case 0: // Bitmap
                if (header.depth != 1)
                {
                    return PsdMessages.Damaged("This Photoshop image says it is a black-and-white bitmap but is not stored as one.")
                        + "\n\nDetails: Bitmap mode at " + header.depth + " bits per channel.";
                }
                return null;
            case 1: // Grayscale
            case 3: // RGB
                return null;
            case 2: // Indexed
                if (header.depth != 8)
                {
                    return PsdMessages.Damaged("This Photoshop image uses an indexed color table at a color depth JalnoNor cannot match to it.")
                        + "\n\nDetails: Indexed Color at " + header.depth + " bits per channel.";
                }
                return null;
            case 4: return PsdMessages.UnsupportedMode(header.colourMode,
                "CMYK is a print color space and has no direct on-screen equivalent.");
            case 7: return PsdMessages.UnsupportedMode(header.colourMode,
                "Multichannel documents have no combined color image to open.");
            case 8: return PsdMessages.UnsupportedMode(header.colourMode,
                "Duotone documents store their ink colors separately from their picture.");
            case 9: return PsdMessages.UnsupportedMode(header.colourMode,
                "");
            default: return PsdMessages.UnsupportedMode(header.colourMode, "");
        }
    }

    private static string ReadSectionLength(AbrBinaryReader r, string what, out int length)
    {
        length = 0;
        if (!r.CanRead(4))
        {
            return PsdMessages.Truncated(what) + PsdMessages.Detail(r.position, r.Length);
        }
        uint claimed = r.ReadUInt32();
        // A length that points past the end of the file means the four bytes read were
        // not a length at all - no guessing about where the composite starts.
        if (claimed > int.MaxValue || (long)r.position + claimed > r.Length)
        {
            return PsdMessages.Truncated(what) + "\n\nDetails: " + what + " section claims " + claimed
                + " bytes at byte " + (r.position - 4) + " of " + r.Length + ".";
        }
        length = (int)claimed;
        return null;
    }

    private static string SkipSection(AbrBinaryReader r, int length, string what)
    {
        if (!r.CanRead(length))
        {
            return PsdMessages.Truncated(what) + PsdMessages.Detail(r.position, r.Length);
        }
        r.Skip(length);
        return null;
    }

    /// <summary>
    /// 768 bytes holding three 256-byte tables laid side by side (all the red entries,
    /// then all the greens, then all the blues).
    /// </summary>
    private static Color32[] ReadIndexedPalette(AbrBinaryReader r, int sectionLength)
    {
        // Sections longer than 768 bytes are accepted, and only the first 768 bytes are read.
        if (sectionLength < 768 || !r.CanRead(768)) return null;
        Color32[] table = new Color32[256];
        int o = r.position;
        for (int i = 0; i < 256; i++)
        {
            table[i] = new Color32(r.data[o + i], r.data[o + 256 + i], r.data[o + 512 + i], 255);
        }
        return table;
    }

    private static string NoComposite(AbrBinaryReader r, string extra)
    {
        return NoComposite(r.position, r.Length, "It holds " + r.Remaining + " bytes." + (extra == null || extra.Length == 0 ? "" : " " + extra));
    }

    private static string NoComposite(int start, int length, string details)
    {
        return "This Photoshop file does not contain a complete flattened copy of the image, so there is "
            + "nothing for JalnoNor to open yet. Photoshop only saves one when Maximize Compatibility is on: "
            + "in Photoshop turn on Preferences > File Handling > Maximize PSD and PSB File Compatibility, "
            + "save the file again, and open that copy. Exporting it as a PNG works too.\n\nDetails: merged image "
            + "section starts at byte " + start + " of " + length + ". " + details;
    }

    private static string Tail(string message)
    {
        int at = message.IndexOf("Details:", StringComparison.Ordinal);
        // Returns the text after "Details:", or the whole message if that marker is missing.
        return at < 0 ? message : message.Substring(at + 8).Trim();
    }
}
