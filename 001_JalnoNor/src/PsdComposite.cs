using System;
using UnityEngine;

/// <summary>
/// Decodes the flattened (composite) image section of a PSD so a .psd can open as a
/// Reference Image layer the way a PNG does.
///
/// Only this section is ever read. The layer records are not: the composite already
/// carries all of them rendered, and skipping them keeps a damaged or unusual layer
/// section from stopping an otherwise readable file.
/// </summary>
public static class PsdComposite
{
    /// <summary>
    /// Reads the flattened image. The reader is positioned at the start of the image
    /// data section on entry. It always returns something: either a picture or a
    /// refusal worth reading.
    /// </summary>
    public static DecodedImage Read(AbrBinaryReader r, PsdHeader header, Color32[] palette)
    {
        int width = header.columns, height = header.rows;

        if (!r.CanRead(2))
        {
            return DecodedImage.Fail(PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length));
        }
        // Compression 0 means raw and 1 means PackBits. Each case is handled below.
        int compression = r.ReadUInt16();
        // ZIP variants (plain and with prediction) are not read.
        if (compression == 2 || compression == 3)
        {
            return DecodedImage.Fail("This Photoshop image stores its flattened preview in a compressed form "
                + "JalnoNor does not read yet. In Photoshop use Image > Mode > 8 Bits/Channel and save the "
                + "file again, or export it as a PNG.\n\nDetails: merged image compression " + compression
                + " at byte " + (r.position - 2) + ".");
        }
        if (compression != 0 && compression != 1)
        {
            return DecodedImage.Fail(PsdMessages.Damaged(
                "JalnoNor does not recognise how this Photoshop image's flattened preview is stored.")
                + "\n\nDetails: merged image compression " + compression + " at byte " + (r.position - 2) + ".");
        }

        // Modes 0, 1 and 2 all have one colour plane.
        int colourPlanes = header.colourMode == 3 ? 3 : 1; // every mode but RGB has one
        // Transparency is read only for RGB and Grayscale, and only when an extra channel exists.
        // Bitmap at 1 bit never has it. Indexed mode ignores extra channels.
        bool hasTransparencyChannel = (header.colourMode == 3 || header.colourMode == 1)
            && header.channels > colourPlanes && header.depth != 1;
        int alphaChannel = hasTransparencyChannel ? colourPlanes : -1;
        int channelsToRead = hasTransparencyChannel ? colourPlanes + 1 : colourPlanes;
        // This check runs before any planes are allocated, so a header with too few channels never
        // reaches the sampling code.
        if (header.channels < colourPlanes)
        {
            return DecodedImage.Fail(PsdMessages.Damaged(
                "This Photoshop image does not contain enough color channels for its color mode.")
                + "\n\nDetails: " + header.channels + " channels, " + PsdHeader.ModeName(header.colourMode)
                + " needs " + colourPlanes + ".");
        }

        // Row width is rounded up to whole bytes, which matters for 1-bit Bitmap. For example,
        // width 10 at depth 1 gives (10 + 7) / 8 = 2 bytes.
        int bytesPerRow = (int)(((long)width * header.depth + 7) / 8);
        long planeBytes = (long)bytesPerRow * height;
        // A cap on one channel plane, so a huge or damaged header cannot ask for
        // unbounded memory.
        if (planeBytes > 805306368L)
        {
            return DecodedImage.Fail("This Photoshop image is larger than JalnoNor can open. Try resizing it in "
                + "Photoshop, then open it again.\n\nDetails: header size " + width + "x" + height
                + " at " + header.depth + " bits per channel.");
        }
        byte[][] planes = new byte[channelsToRead][];
        // Only channelsToRead planes are allocated, even when the file has more channels than
        // that.
        for (int c = 0; c < channelsToRead; c++) planes[c] = new byte[(int)planeBytes];

        if (compression == 0)
        {
            // The rest of the checks below use planeBytes as an int, which is safe because of the
            // cap above.
            string error = ReadRaw(r, planes, channelsToRead, (int)planeBytes);
            if (error != null) return DecodedImage.Fail(error);
        }
        else
        {
            string error = ReadPackBits(r, planes, channelsToRead, header.channels, height, bytesPerRow);
            if (error != null) return DecodedImage.Fail(error);
        }

        return ToPixels(planes, header, palette, alphaChannel, bytesPerRow);
    }

    /// <summary>
    /// Photoshop writes all of a channel's rows before the next channel when
    /// compression is off, so the planes can be filled one at a time.
    /// </summary>
    private static string ReadRaw(AbrBinaryReader r, byte[][] planes, int channelsToRead, int planeBytes)
    {
        for (int channel = 0; channel < channelsToRead; channel++)
        {
            if (!r.CanRead(planeBytes))
            {
                return PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length);
            }
            // Reads directly from the reader's backing array at its position. CanRead above has
            // checked the whole plane fits.
            Array.Copy(r.data, r.position, planes[channel], 0, planeBytes);
            r.Skip(planeBytes);
        }
        return null;
    }

    /// <summary>
    /// PackBits rows: every channel's compressed row lengths up front, then the rows
    /// back to back per channel.
    ///
    /// Every row is checked against the data left before it is decoded, and written at
    /// its own offset in its own plane.
    /// </summary>
    private static string ReadPackBits(AbrBinaryReader r, byte[][] planes, int channelsToRead,
        int totalChannels, int height, int bytesPerRow)
    {
        // The table covers every channel in the file, including ones not read, so it must be
        // skipped as a whole. For example, 100 rows by 5 channels is a 1000-byte table.
        long tableEntries = (long)height * totalChannels;
        long tableBytes = tableEntries * 2;
        if (tableBytes > int.MaxValue || !r.CanRead((int)tableBytes))
        {
            return PsdMessages.Truncated("flattened preview") + "\n\nDetails: needs a " + tableBytes
                + "-byte row table (" + height + " rows x " + totalChannels + " channels) at byte "
                + r.position + " of " + r.Length + ".";
        }
        int[] rowLengths = new int[(int)tableEntries];
        // Entries are grouped by channel, all rows of channel 0 first, which the lookup channel *
        // height + row depends on.
        for (int i = 0; i < rowLengths.Length; i++) rowLengths[i] = r.ReadUInt16();

        for (int channel = 0; channel < channelsToRead; channel++)
        {
            for (int row = 0; row < height; row++)
            {
                int compressed = rowLengths[channel * height + row];
                if (!r.CanRead(compressed))
                {
                    return PsdMessages.Truncated("flattened preview") + PsdMessages.Detail(r.position, r.Length);
                }
                // Each row is decoded into its own offset, row * bytesPerRow, so a short row can't
                // shift the rows after it.
                r.DecodePackBitsRow(planes[channel], row * bytesPerRow, compressed, bytesPerRow);
            }
        }
        return null;
    }

    private static DecodedImage ToPixels(byte[][] planes, PsdHeader header, Color32[] palette,
        int alphaChannel, int bytesPerRow)
    {
        int width = header.columns, height = header.rows, depth = header.depth, mode = header.colourMode;
        Color32[] pixels = new Color32[width * height];
        bool sawHiddenPixel = false;
        bool hasAlpha = alphaChannel >= 0 && alphaChannel < planes.Length;

        for (int y = 0; y < height; y++)
        {
            int rowStart = y * bytesPerRow;
            int dstRow = y * width;
            for (int x = 0; x < width; x++)
            {
                byte alpha = 255;
                if (hasAlpha)
                {
                    alpha = Sample(planes[alphaChannel], rowStart, x, depth);
                    // This flag is true once any pixel has nonzero alpha. It does not mean some
                    // pixel is hidden. An all-zero channel leaves it false.
                    if (alpha != 0) sawHiddenPixel = true;
                }

                Color32 c;
                if (mode == 3) // RGB
                {
                    c = new Color32(Sample(planes[0], rowStart, x, depth),
                                    Sample(planes[1], rowStart, x, depth),
                                    Sample(planes[2], rowStart, x, depth), alpha);
                }
                else if (mode == 2) // Indexed
                {
                    // Indexed mode is always 8-bit here, since the decoder refuses other depths,
                    // so a byte is one palette index.
                    int index = planes[0][rowStart + x];
                    // A missing palette or an index past its end gives opaque black.
                    c = palette != null && index < palette.Length ? palette[index] : new Color32(0, 0, 0, 255);
                    c.a = alpha;
                }
                else if (mode == 0) // Bitmap: 1 is black on screen, 0 white
                {
                    // Bit 7 of each byte is the leftmost of its eight pixels. Bitmap ignores
                    // alpha.
                    byte grey = ((planes[0][rowStart + (x >> 3)] >> (7 - (x & 7))) & 1) != 0 ? (byte)0 : (byte)255;
                    c = new Color32(grey, grey, grey, 255);
                }
                else // Grayscale
                {
                    byte grey = Sample(planes[0], rowStart, x, depth);
                    c = new Color32(grey, grey, grey, alpha);
                }

                pixels[dstRow + x] = c;
            }
        }

        // A transparency channel that is zero everywhere would hide the whole picture;
        // keep the colours opaque rather than showing nothing.
        if (hasAlpha && !sawHiddenPixel)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }
        return DecodedImage.From(width, height, pixels);
    }

    /// <summary>
    /// One sample at a whole-byte depth: 8-bit as is, 16-bit by its high byte, and
    /// 32-bit float converted from linear to an sRGB byte.
    /// </summary>
    private static byte Sample(byte[] plane, int rowStart, int x, int depth)
    {
        if (depth == 8) return plane[rowStart + x];
        // 16-bit: the most significant byte comes first in the plane, which is a fair
        // 8-bit preview of it.
        if (depth == 16) return plane[rowStart + x * 2];
        int o = rowStart + x * 4;
        // PSD stores samples big-endian, so the four bytes are joined with the most significant
        // first.
        return LinearFloatToSrgbByte(BitsToFloat((uint)plane[o] << 24 | (uint)plane[o + 1] << 16
            | (uint)plane[o + 2] << 8 | plane[o + 3]));
    }

    // Bit reinterpretation without unsafe: copy the four bytes into a float's slot and
    // read them back.
    private static readonly byte[] scratch = new byte[4];
    private static float BitsToFloat(uint bits)
    {
        scratch[0] = (byte)(bits & 0xFF);
        scratch[1] = (byte)((bits >> 8) & 0xFF);
        scratch[2] = (byte)((bits >> 16) & 0xFF);
        scratch[3] = (byte)((bits >> 24) & 0xFF);
        return BitConverter.ToSingle(scratch, 0);
    }

    // A 32-bit float flattened image is linear, so it is brought into sRGB bytes like
    // every other picture.
    private static byte LinearFloatToSrgbByte(float v)
    {
        // The negated test also sends NaN to 0. Values above 1 are clipped, unlike the HDR curve.
        if (!(v > 0f)) return 0;
        if (v > 1f) v = 1f;
        int encoded = Mathf.RoundToInt((v <= 0.0031308f ? v * 12.92f
            : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f) * 255f);
        if (encoded < 0) encoded = 0;
        if (encoded > 255) encoded = 255;
        return (byte)encoded;
    }
}
