using System;
using UnityEngine;

/// <summary>
/// Reads Radiance .hdr (RGBE) files into a plain 8-bit-per-channel picture.
///
/// Each pixel stores red, green and blue values with one shared exponent. This decoder
/// first rebuilds the linear light value from those four numbers, then squeezes it into
/// an ordinary sRGB picture with an x / (1 + x) curve, so the brightest parts fade out
/// gently instead of clipping to flat white.
///
/// Only the RGBE layout is read, flat or run-length compressed. Anything else - an XYZE
/// color space, an unknown FORMAT - says so in plain words rather than coming out wrong.
/// </summary>
public static class HdrDecoder
{
    /// <summary>
    /// Cap on width times height; 268435456 is 16384 squared. The product is taken as a long so it
    /// can't overflow, and the cap also keeps width * height within an int for the pixel array.
    /// </summary>
    private const long MaxPixels = 268435456L;

    public static DecodedImage Decode(byte[] data)
    {
        try
        {
            return DecodeInner(data);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail(
                "JalnoNor hit an unexpected problem reading this HDR image. It may be damaged - "
                + "try re-saving it from the program that made it, or exporting it as a PNG.\n\nDetails: " + e.Message);
        }
    }

    /// <summary>
    /// Fails on the first problem and returns a refusal with its own message. Nothing in here is
    /// meant to throw for a well-formed but unsupported file.
    /// </summary>
    private static DecodedImage DecodeInner(byte[] data)
    {
        // Sixteen bytes is the least accepted before any parsing starts. Shorter input, or null,
        // is refused as truncated.
        if (data == null || data.Length < 16)
        {
            return DecodedImage.Fail(
                "This HDR image is too short to be a complete file. Try getting a fresh copy, "
                + "or re-saving it as a PNG.\n\nDetails: file length " + (data == null ? 0 : data.Length) + " bytes.");
        }

        // -------------------------------------------------------------- Header
        int p = 0;
        string signature = ReadLine(data, ref p);
        // The "#?" signature must start the first line, and the rest of that line is ignored.
        if (signature == null || !signature.StartsWith("#?"))
        {
            return DecodedImage.Fail(
                "This does not look like an HDR image JalnoNor can open. If it was renamed from "
                + "another format, rename it back, or re-save it as a PNG.\n\nDetails: missing \"#?\" signature at byte 0.");
        }

        // The header carries key=value notes one per line, ended by a blank line. Only
        // FORMAT is needed: everything else in it happens to be typical bookkeeping.
        string format = "";
        // Runs until the blank line. If the data ends first, it is refused rather than guessed at.
        while (true)
        {
            if (p >= data.Length)
            {
                return DecodedImage.Fail(
                    "This HDR image ends inside its header, so JalnoNor cannot tell how big the "
                    + "picture is. Try getting a fresh copy, or re-saving it as a PNG.\n\nDetails: ran "
                    + "out of data at byte " + p + " of " + data.Length + ".");
            }
            string line = ReadLine(data, ref p);
            if (line == null)
            {
                return DecodedImage.Fail(
                    "This HDR image ends inside its header. Try getting a fresh copy, or re-saving it "
                    + "as a PNG.\n\nDetails: ran out of data at byte " + p + " of " + data.Length + ".");
            }
            line = line.Trim();
            if (line.Length == 0)
            {
                break; // the blank line that ends the header
            }
            // Comment lines (#@RADIANCE and friends) are notes, not part of the format.
            if (line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("FORMAT="))
            {
                // The text after "FORMAT=" is lower-cased, so differences in case still match the
                // two names checked below. If the key appears more than once, the last value wins.
                format = line.Substring(7).Trim().ToLowerInvariant();
            }
        }

        // A header with no FORMAT line is read as RGBE.
        if (format.Length > 0 && format != "32-bit_rle_rgbe")
        {
            if (format == "32-bit_rle_xyze")
            {
                return DecodedImage.Fail(
                    "This HDR image stores its colors in a scientific color space that JalnoNor does "
                    + "not convert yet. Re-export it from the program that made it as a standard RGBE "
                    + ".hdr, or as a PNG.\n\nDetails: FORMAT=32-bit_rle_xyze.");
            }
            return DecodedImage.Fail(
                "JalnoNor cannot open this kind of HDR image yet. Re-export it as a standard RGBE "
                + ".hdr, or as a PNG.\n\nDetails: FORMAT=" + format + ".");
        }

        string size = ReadLine(data, ref p);
        if (size == null)
        {
            return DecodedImage.Fail(
                "This HDR image ends before it says how big the picture is. Try getting a fresh copy, "
                + "or re-saving it as a PNG.\n\nDetails: ran out of data at byte " + p + " of " + data.Length + ".");
        }

        // Rows may run top-down (-Y) or bottom-up (+Y) and columns either way, but a size
        // line that names the columns first would need the picture transposed, so it is
        // refused rather than loaded with the rows and columns swapped.
        string[] parts = size.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            return DecodedImage.Fail(
                "JalnoNor could not work out the size of this HDR image. It may be damaged - try "
                + "re-saving it from the program that made it, or exporting it as a PNG.\n\nDetails: size line \"" + size.Trim() + "\".");
        }
        // The first pair must be a Y axis, either -Y or +Y. A size line that starts with X is
        // turned away here.
        if (parts[0].Length != 2 || (parts[0][1] != 'Y' && parts[0][1] != 'y'))
        {
            return DecodedImage.Fail(
                "This HDR image stores its rows in an orientation JalnoNor does not read yet. Re-export "
                + "it from the program that made it with the standard orientation, or save it as a PNG.\n\nDetails: size line \"" + size.Trim() + "\".");
        }
        if (parts[2].Length != 2 || (parts[2][1] != 'X' && parts[2][1] != 'x'))
        {
            return DecodedImage.Fail(
                "JalnoNor could not work out the size of this HDR image. It may be damaged - try "
                + "re-saving it from the program that made it, or exporting it as a PNG.\n\nDetails: size line \"" + size.Trim() + "\".");
        }

        int width;
        int height;
        // The first number is the height and the second the width, matching the Y-then-X order
        // checked above. Zero, negative or non-numeric sizes are refused.
        if (!int.TryParse(parts[1], out height) || !int.TryParse(parts[3], out width) || width <= 0 || height <= 0)
        {
            return DecodedImage.Fail(
                "This HDR image reports no size, so there is nothing to open. Try re-saving it from "
                + "the program that made it, or exporting it as a PNG.\n\nDetails: size line \"" + size.Trim() + "\".");
        }
        if ((long)width * height > MaxPixels)
        {
            return DecodedImage.Fail(
                "This HDR image is larger than JalnoNor can open. Try resizing it in the program that "
                + "made it, then open it again.\n\nDetails: size " + width + "x" + height + ".");
        }

        // "-Y" means the first stored row is the top one. "+X" means the first stored pixel in a
        // row is the leftmost one.
        bool topFirst = parts[0][0] == '-';
        bool leftFirst = parts[2][0] == '+';

        // ------------------------------------------------------------- Pixels
        Color32[] rows = new Color32[width * height];
        // The buffer is never cleared between rows. Both readers write every one of its width*4
        // bytes before the row is used, or return an error.
        byte[] scan = new byte[width * 4]; // one row's four planes, reused every row

        for (int row = 0; row < height; row++)
        {
            string error = ReadScanline(data, ref p, scan, width);
            if (error != null) return DecodedImage.Fail(error);

            // Output rows are always top-down, which is the order DecodedImage expects. A
            // bottom-up file has its rows placed in reverse. For example, with height 4, file row
            // 0 goes to row 3.
            int destRow = (topFirst ? row : height - 1 - row) * width;
            for (int i = 0; i < width; i++)
            {
                int x = leftFirst ? i : width - 1 - i;
                // The planes sit one after another in scan, so for width 10 the exponent of pixel
                // 3 is at 30 + 3 = 33.
                rows[destRow + x] = ToColor32(scan[i], scan[width + i], scan[width * 2 + i], scan[width * 3 + i]);
            }
        }

        return DecodedImage.From(width, height, rows);
    }

    /// <summary>
    /// One scanline, stored in scan as four separate planes of red, then green, then blue,
    /// then the shared exponent. New-style compressed rows encode each plane on its own.
    /// </summary>
    private static string ReadScanline(byte[] d, ref int p, byte[] scan, int width)
    {
        // Both row forms need at least four bytes, either the tag or one flat pixel.
        if (p + 4 > d.Length) return Truncated(p, d.Length);

        // The new compression format marks each scanline with its own four-byte tag:
        // 2, 2, then the row's true width as two bytes. Older files (and narrow
        // images, which the format rules out) simply start the planes here instead.
        if (d[p] == 2 && d[p + 1] == 2 && ((d[p + 2] << 8) | d[p + 3]) == width
            && width >= 8 && width < 32768)
        {
            p += 4;
            for (int plane = 0; plane < 4; plane++)
            {
                int i = plane * width;
                int end = i + width;
                while (i < end)
                {
                    if (p >= d.Length) return Truncated(p, d.Length);
                    // A code above 128 is a run of code - 128 copies of one byte, at most 127. A
                    // code from 1 to 128 is that many literal bytes.
                    int code = d[p++];
                    if (code > 128)
                    {
                        // Run: one value repeated.
                        int count = code - 128;
                        if (p >= d.Length) return Truncated(p, d.Length);
                        byte value = d[p++];
                        // A run or literal is not allowed to cross into the next plane. It must
                        // end inside its own plane.
                        if (i + count > end) return Corrupt(p, d.Length);
                        for (int k = 0; k < count; k++) scan[i++] = value;
                    }
                    else
                    {
                        // A zero-length literal is refused as corrupt. It would consume no pixels,
                        // so accepting it could loop without progress.
                        if (code == 0) return Corrupt(p, d.Length);
                        if (p + code > d.Length) return Truncated(p, d.Length);
                        if (i + code > end) return Corrupt(p, d.Length);
                        for (int k = 0; k < code; k++) scan[i++] = d[p++];
                    }
                }
            }
            return null;
        }

        return ReadScanlineFlat(d, ref p, scan, width);
    }

    private static string ReadScanlineFlat(byte[] d, ref int p, byte[] scan, int width)
    {
        int x = 0;
        int shift = 0;
        // The "same as last time" codes repeat the previous pixel, so that is tracked
        // separately rather than trusting whatever the four planes last received.
        byte pr = 0, pg = 0, pb = 0, pe = 0;
        // A repeat code before any real pixel has nothing to copy, so the row is refused.
        bool havePixel = false;

        while (x < width)
        {
            if (p + 4 > d.Length) return Truncated(p, d.Length);
            byte r = d[p], g = d[p + 1], b = d[p + 2], e = d[p + 3];
            p += 4;

            // Here 1,1,1 is a marker and not a pixel colour. Its fourth byte carries the repeat
            // count.
            if (r == 1 && g == 1 && b == 1)
            {
                // Repeat: the brightness byte is the run length, shifted left by whatever
                // shifts earlier repeats had already built up.
                if (!havePixel) return Corrupt(p, d.Length);
                // Consecutive repeat codes build one larger count. The first supplies bits 0 to 7
                // and the next bits 8 to 15. For example, counts 4 then 1 give 4 + 256 = 260
                // pixels.
                int repeat = e << shift;
                if (repeat == 0)
                {
                    // A zero count still moves the shift on, so the next repeat counts in higher
                    // bits.
                    shift += 8; // too big for this pass; a later one may still fit
                    continue;
                }
                // If the shift grows large the value can wrap to a negative number, which is
                // refused together with any run past the row end.
                if (repeat < 0 || x + repeat > width) return Corrupt(p, d.Length);
                for (int i = 0; i < repeat; i++)
                {
                    scan[x] = pr;
                    scan[width + x] = pg;
                    scan[width * 2 + x] = pb;
                    scan[width * 3 + x] = pe;
                    x++;
                }
                shift += 8;
                continue;
            }

            scan[x] = r;
            scan[width + x] = g;
            scan[width * 2 + x] = b;
            scan[width * 3 + x] = e;
            x++;
            pr = r; pg = g; pb = b; pe = e;
            havePixel = true;
            // A real pixel resets the shift, so the next repeat code starts a fresh count.
            shift = 0;
        }

        return null;
    }

    /// <summary>
    /// Rebuilds one pixel's linear light value from its three mantissas and shared
    /// exponent, then encodes it for an ordinary picture.
    /// </summary>
    private static Color32 ToColor32(byte r, byte g, byte b, byte e)
    {
        if (e == 0)
        {
            // Too dark for an 8-bit exponent to record: it is no light at all.
            return new Color32(0, 0, 0, 255);
        }
        // Exponent 128 stands for 2^0, and the extra 8 treats the mantissa byte as a fraction of
        // 256. For example, e = 129 and r = 127 give (127.5) * 2^-7, about 1.0.
        float scale = Mathf.Pow(2f, e - (128f + 8f));
        // The 0.5 centres each value in its mantissa step, so mantissa 0 still gives a little
        // light when the exponent is nonzero.
        float lr = (r + 0.5f) * scale;
        float lg = (g + 0.5f) * scale;
        float lb = (b + 0.5f) * scale;
        return new Color32(Encode(lr), Encode(lg), Encode(lb), 255);
    }

    /// <summary>
    /// Squeezes linear light - which has no upper end - into an ordinary sRGB byte. The
    /// x / (1 + x) curve is what stops a bright sky bleaching out: doubling an already
    /// bright value only nudges it up, instead of doubling it off the top of the scale.
    /// </summary>
    private static byte Encode(float linear)
    {
        if (linear <= 0f) return 0;
        // The curve maps 0 to 0, 1 to 0.5 and 3 to 0.75, and never reaches 1. Plain white in the
        // file therefore comes out as mid-grey before sRGB encoding.
        float t = linear / (1f + linear);
        // This is the standard sRGB transfer function, with a linear part below 0.0031308 and a
        // 1/2.4 power above it.
        float srgb = t <= 0.0031308f
            ? t * 12.92f
            : 1.055f * Mathf.Pow(t, 1f / 2.4f) - 0.055f;
        int v = Mathf.RoundToInt(srgb * 255f);
        if (v < 0) v = 0;
        if (v > 255) v = 255;
        return (byte)v;
    }

    /// <summary>One text line, ending at a line feed (carriage returns are dropped, so Windows-saved notes count).</summary>
    private static string ReadLine(byte[] d, ref int p)
    {
        if (p >= d.Length) return null;
        System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
        while (p < d.Length)
        {
            byte b = d[p++];
            if (b == (byte)'\n') return sb.ToString();
            if (b == (byte)'\r') continue;
            // Only the first 1024 characters are kept. Each byte maps straight to one char, which
            // suits ASCII header text.
            if (sb.Length < 1024) sb.Append((char)b);
            // A line that runs this long is not a well-formed header; keep reading to the
            // line end so the real size line that follows still parses.
        }
        // A last line with no line feed is still returned, so a file that ends after the header is
        // caught later as truncated data.
        return sb.ToString();
    }

    private static string Truncated(int offset, int length)
    {
        return "This HDR image ends before the picture is complete, so JalnoNor can only read part "
            + "of it. The file may have been copied or downloaded incompletely - try getting a fresh "
            + "copy, or re-saving it as a PNG.\n\nDetails: ran out of data at byte " + offset + " of " + length + ".";
    }

    private static string Corrupt(int offset, int length)
    {
        return "JalnoNor could not read the picture data in this HDR image. It may be damaged - try "
            + "re-saving it from the program that made it, or exporting it as a PNG.\n\nDetails: bad "
            + "compressed data near byte " + offset + " of " + length + ".";
    }
}
