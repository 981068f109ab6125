/*
 * Turns the bytes of an OpenEXR file into a DecodedImage of 8-bit pixels. Decode wraps DecodeInner
 * so that any exception, such as an out-of-range read on a malformed file, becomes a failure
 * message. DecodeInner walks the header attributes with ReadString and checks the data window,
 * compression and channel layout. It then follows the offset table to each block, which Unpack
 * expands into raw scanlines. Each pixel's colour channels are read by type and passed through
 * Encode to be tone-mapped and sRGB-encoded, while alpha is only clamped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads OpenEXR images: single-part scanline files with HALF, FLOAT or UINT channels, stored
/// uncompressed or with RLE, ZIPS or ZIP compression. R, G, B (or Y) and A are read, and the
/// linear light is squeezed into an ordinary picture with the same curve as the Radiance HDR
/// reader, so both high dynamic range formats open alike.
/// </summary>
public static class ExrDecoder
{
    /// <summary>
    /// Upper bound on width times height, 2^28 pixels (16384 by 16384); it is checked in long
    /// arithmetic before the pixel array is allocated.
    /// </summary>
    private const long MaxPixels = 268435456L;

    /// <summary>
    /// One entry of the header's channel list. The reads below treat type 1 as HALF, 2 as FLOAT and
    /// 0 as UINT, and only accept sampling factors of 1.
    /// </summary>
    private class Channel
    {
        public string name;
        public int type;
        public int xSampling;
        public int ySampling;
    }

    public static DecodedImage Decode(byte[] data)
    {
        try
        {
            // BitConverter and array reads throw on offsets past the end of a malformed file; the
            // catch below turns those into a failure message.
            return DecodeInner(data);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail("JalnoNor hit an unexpected problem reading this OpenEXR image. It may be damaged - "
                + "try the original, or re-save it as a PNG.\n\nDetails: " + e.Message);
        }
    }

    private static DecodedImage DecodeInner(byte[] data)
    {
        // The header proper starts after 8 bytes: a 4-byte magic number, then the 4-byte version
        // field read next.
        if (data == null || data.Length < 8) return DecodedImage.Fail(Truncated("header", 0, data == null ? 0 : data.Length));
        int flags = BitConverter.ToInt32(data, 4);
        // The mask combines the OpenEXR version bits for tiled, deep and multi-part files, so any
        // of them set rejects the file and only single-part scanline images go on.
        if ((flags & 0x1A00) != 0)
        {
            return DecodedImage.Fail("JalnoNor reads OpenEXR images stored as scanlines in one part. This one is tiled, "
                + "deep or multi-part. Re-save it as a scanline EXR, or export it as a PNG.\n\nDetails: version flags 0x"
                + flags.ToString("X") + ".");
        }

        // Attributes follow at byte 8, each stored as a name, a type name, a 4-byte size and the
        // value. A zero-length name (a lone null byte) ends the header and leaves p at the start
        // of the offset table.
        int p = 8;
        var channels = new List<Channel>();
        int compression = -1;
        // xMax and yMax start below xMin and yMin, so a header without a dataWindow gives a width
        // or height of 0 and is rejected below.
        int xMin = 0, yMin = 0, xMax = -1, yMax = -1;
        while (true)
        {
            string name = ReadString(data, ref p);
            if (name == null) return DecodedImage.Fail(Truncated("header", p, data.Length));
            if (name.Length == 0) break;
            string type = ReadString(data, ref p);
            if (type == null || p + 4 > data.Length) return DecodedImage.Fail(Truncated("header", p, data.Length));
            int size = BitConverter.ToInt32(data, p);
            p += 4;
            // The whole value must lie inside the file before any of it is read. A negative size
            // would move p backwards, so it is refused.
            if (size < 0 || p + size > data.Length) return DecodedImage.Fail(Truncated("header", p, data.Length));
            int v = p;
            if (name == "channels" && type == "chlist")
            {
                // Each entry is a null-terminated name and 16 bytes: the type at offset 0, bytes 4
                // to 7 skipped, then x and y sampling. A null byte in place of a name ends the
                // list.
                while (v < p + size && data[v] != 0)
                {
                    var c = new Channel { name = ReadString(data, ref v) };
                    c.type = BitConverter.ToInt32(data, v);
                    c.xSampling = BitConverter.ToInt32(data, v + 8);
                    c.ySampling = BitConverter.ToInt32(data, v + 12);
                    v += 16;
                    channels.Add(c);
                }
            }
            else if (name == "compression") compression = data[v];
            else if (name == "dataWindow")
            {
                xMin = BitConverter.ToInt32(data, v);
                yMin = BitConverter.ToInt32(data, v + 4);
                xMax = BitConverter.ToInt32(data, v + 8);
                yMax = BitConverter.ToInt32(data, v + 12);
            }
            p += size;
        }

        // The window bounds are inclusive, so xMin 0 and xMax 1023 give a width of 1024.
        int width = xMax - xMin + 1, height = yMax - yMin + 1;
        if (width <= 0 || height <= 0 || channels.Count == 0)
        {
            return DecodedImage.Fail("JalnoNor could not open this OpenEXR image: its header names no picture. The file is "
                + "probably damaged.\n\nDetails: data window " + width + "x" + height + ", " + channels.Count + " channels.");
        }
        if ((long)width * height > MaxPixels)
            return DecodedImage.Fail("This OpenEXR image is larger than JalnoNor can open. Scale it down and export it again.\n\nDetails: " + width + "x" + height + ".");
        // Per the names table, codes 0 to 2 (none, RLE, ZIPS) pack one scanline per block and ZIP
        // packs 16; every other code is refused.
        int linesPerBlock;
        switch (compression)
        {
            case 0: case 1: case 2: linesPerBlock = 1; break;
            case 3: linesPerBlock = 16; break;
            default:
                return DecodedImage.Fail("This OpenEXR image uses a compression JalnoNor does not read yet (" + CompressionName(compression)
                    + "). Re-save it with ZIP compression or none, or export it as a PNG.\n\nDetails: compression " + compression + ".");
        }
        foreach (Channel c in channels)
        {
            if (c.xSampling != 1 || c.ySampling != 1 || c.type < 0 || c.type > 2)
                return DecodedImage.Fail("This OpenEXR image stores channel '" + c.name + "' in a way JalnoNor does not read yet "
                    + "(subsampled or of an unknown type). Export it as a PNG.\n\nDetails: type " + c.type + ", sampling " + c.xSampling + "x" + c.ySampling + ".");
        }

        // This is the byte length of one scanline across all channels: HALF takes 2 bytes per
        // pixel and FLOAT or UINT take 4, so HALF RGBA at width 100 gives 800.
        int rowBytes = 0;
        foreach (Channel c in channels) rowBytes += width * (c.type == 1 ? 2 : 4);
        // Find returns -1 for a missing channel. With no R, G or B, the Y channel feeds all three;
        // with no Y either, the first listed channel does. Without A, every pixel is opaque.
        int r = Find(channels, "R"), g = Find(channels, "G"), b = Find(channels, "B"), a = Find(channels, "A");
        if (r < 0 && g < 0 && b < 0) r = g = b = Find(channels, "Y");
        if (r < 0 && g < 0 && b < 0) r = g = b = 0;

        // Ceiling division: 100 lines in 16-line ZIP blocks gives 7 blocks, the last one holding 4
        // lines.
        int blocks = (height + linesPerBlock - 1) / linesPerBlock;
        int tableAt = p;
        // The table holds one 8-byte file offset per block; multiplying by 8L keeps the bound
        // check in long arithmetic.
        if (tableAt + blocks * 8L > data.Length) return DecodedImage.Fail(Truncated("offset table", tableAt, data.Length));
        var pixels = new Color32[width * height];
        var values = new float[channels.Count];
        for (int blk = 0; blk < blocks; blk++)
        {
            // Each block begins with the y coordinate of its first scanline and its packed byte
            // count. Subtracting yMin makes y count output rows from 0.
            long offset = BitConverter.ToInt64(data, tableAt + blk * 8);
            if (offset < 0 || offset + 8 > data.Length) return DecodedImage.Fail(Truncated("pixel data", (int)Math.Min(offset, int.MaxValue), data.Length));
            int at = (int)offset;
            int firstLine = BitConverter.ToInt32(data, at) - yMin;
            int packed = BitConverter.ToInt32(data, at + 4);
            if (packed < 0 || at + 8L + packed > data.Length) return DecodedImage.Fail(Truncated("pixel data", at, data.Length));
            // A short final block holds only the lines left in the window. Blocks starting before
            // the window or past its end are skipped.
            int lines = Math.Min(linesPerBlock, height - firstLine);
            if (firstLine < 0 || lines <= 0) continue;
            // Unpack returns exactly rowBytes times lines bytes, whatever the packed size.
            byte[] block = Unpack(data, at + 8, packed, rowBytes * lines, compression);
            for (int line = 0; line < lines; line++)
            {
                int y = firstLine + line;
                // Within a scanline the channels lie one after another in header order, each as a
                // run of width values. So q jumps by width times the sample size per channel, and
                // x selects the pixel within each run.
                int rowStart = line * rowBytes;
                for (int x = 0; x < width; x++)
                {
                    int q = rowStart;
                    for (int c = 0; c < channels.Count; c++)
                    {
                        int t = channels[c].type;
                        int sz = t == 1 ? 2 : 4;
                        int i = q + x * sz;
                        // HALF values are widened from their 16-bit pattern, while UINT values are
                        // converted to float as they are.
                        values[c] = t == 1 ? (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(block, i))
                            : t == 2 ? BitConverter.ToSingle(block, i) : BitConverter.ToUInt32(block, i);
                        q += width * sz;
                    }
                    // Alpha is clamped to 0..1 and scaled linearly without tone mapping, so 0.5
                    // becomes 128.
                    pixels[y * width + x] = new Color32(Encode(values[r]), Encode(values[g]), Encode(values[b]),
                        a < 0 ? (byte)255 : (byte)Mathf.RoundToInt(Mathf.Clamp01(values[a]) * 255f));
                }
            }
        }
        return DecodedImage.From(width, height, pixels);
    }

    /// <summary>The uncompressed bytes of one block; a block no smaller packed is stored as it is.</summary>
    private static byte[] Unpack(byte[] data, int start, int packed, int expected, int compression)
    {
        // The buffer has the expected length, so a block that unpacks short leaves trailing zero
        // bytes.
        var result = new byte[expected];
        // A block whose packed size is not smaller than its unpacked size holds raw bytes, so it
        // is copied without decoding, even under RLE or ZIP.
        if (compression == 0 || packed >= expected)
        {
            Array.Copy(data, start, result, 0, Math.Min(packed, expected));
            return result;
        }
        byte[] raw;
        if (compression == 1)
        {
            raw = new byte[expected];
            int o = 0, s = start, end = start + packed;
            while (s < end && o < expected)
            {
                // A negative count n copies the next -n bytes literally, and a count of 0 or more
                // repeats the following byte n + 1 times. For example, FE 01 02 gives 01 02, and
                // 03 07 gives four 07 bytes.
                int n = (sbyte)data[s++];
                if (n < 0) { for (int i = 0; i < -n && s < end && o < expected; i++) raw[o++] = data[s++]; }
                else { byte v = data[s++]; for (int i = 0; i <= n && o < expected; i++) raw[o++] = v; }
            }
        }
        else
        {
            raw = new byte[expected];
            // ZIPS and ZIP both use zlib data. Read may return fewer bytes than asked, so the loop
            // keeps reading until the buffer is full or the stream ends.
            using (var z = new ZLibStream(new MemoryStream(data, start, packed), CompressionMode.Decompress))
            {
                int read, o = 0;
                while (o < expected && (read = z.Read(raw, o, expected - o)) > 0) o += read;
            }
        }
        // Undo the byte predictor, then interleave the two halves back into place.
        for (int i = 1; i < raw.Length; i++) raw[i] = (byte)(raw[i - 1] + raw[i] - 128);
        // The first half of raw holds the even-indexed output bytes and the rest the odd ones. For
        // 5 bytes, half is 3, so the output is raw[0], raw[3], raw[1], raw[4], raw[2].
        int half = (raw.Length + 1) / 2;
        for (int i = 0; i < raw.Length; i++) result[i] = (i & 1) == 0 ? raw[i / 2] : raw[half + i / 2];
        return result;
    }

    private static int Find(List<Channel> channels, string suffix)
    {
        for (int i = 0; i < channels.Count; i++)
        {
            string n = channels[i].name;
            // This matches a bare name or a layered one ending in a dot and the suffix, such as
            // diffuse.R; the first matching channel wins.
            if (n == suffix || n.EndsWith("." + suffix, StringComparison.Ordinal)) return i;
        }
        return -1;
    }

    /// <summary>x / (1 + x), then the sRGB transfer curve, as the Radiance HDR reader encodes.</summary>
    private static byte Encode(float linear)
    {
        // Negative values, zero and NaN all fail this test and map to black.
        if (!(linear > 0f)) return 0;
        // x / (1 + x) maps 0..infinity into 0..1. For example, linear 1 gives 0.5, which the sRGB
        // curve turns into about 0.735 and so byte 188.
        float t = linear / (1f + linear);
        float srgb = t <= 0.0031308f ? t * 12.92f : 1.055f * Mathf.Pow(t, 1f / 2.4f) - 0.055f;
        return (byte)Mathf.Clamp(Mathf.RoundToInt(srgb * 255f), 0, 255);
    }

    private static string ReadString(byte[] data, ref int p)
    {
        int start = p;
        while (p < data.Length && data[p] != 0) p++;
        // With no terminator before the end of the data, null tells the caller the header is cut
        // off. Otherwise p ends just past the terminator.
        if (p >= data.Length) return null;
        string s = Encoding.ASCII.GetString(data, start, p - start);
        p++;
        return s;
    }

    private static string CompressionName(int compression)
    {
        // The array is indexed by the header's compression code and used only for the wording of
        // the refusal message.
        string[] names = { "none", "RLE", "ZIPS", "ZIP", "PIZ", "PXR24", "B44", "B44A", "DWAA", "DWAB" };
        return compression >= 0 && compression < names.Length ? names[compression] : "unknown";
    }

    private static string Truncated(string what, int at, int length)
    {
        return "This OpenEXR file ends before its " + what + " does, so it was probably cut off while saving or "
            + "downloading. Try the original file.\n\nDetails: byte " + at + " of " + length + ".";
    }
}
