/// <summary>
/// The LZW decompression of TIFF (compression 5): codes of 9 to 12 bits, most significant bit
/// first, 256 clears the table, 257 ends the data, and the code width grows one code early.
/// </summary>
public static class TiffLzw
{
    private const int ClearCode = 256;
    private const int EndCode = 257;

    /// <summary>Decodes count bytes of src from offset into dst; returns the bytes written.</summary>
    public static int Decode(byte[] src, int offset, int count, byte[] dst)
    {
        var prefix = new int[4096];
        var suffix = new byte[4096];
        var length = new int[4096];
        for (int i = 0; i < 256; i++)
        {
            prefix[i] = -1;
            suffix[i] = (byte)i;
            length[i] = 1;
        }
        int next = 258, width = 9, old = -1, o = 0, bits = 0, p = offset, end = offset + count;
        long buffer = 0;
        while (o < dst.Length)
        {
            while (bits < width)
            {
                if (p >= end) return o;
                buffer = (buffer << 8) | src[p++];
                bits += 8;
            }
            bits -= width;
            int code = (int)(buffer >> bits) & ((1 << width) - 1);
            buffer &= (1L << bits) - 1;
            if (code == EndCode) break;
            if (code == ClearCode)
            {
                next = 258;
                width = 9;
                old = -1;
                continue;
            }
            if (old < 0)
            {
                if (code > 255) break;
                dst[o++] = (byte)code;
                old = code;
                continue;
            }
            if (code > next) break;
            // A code not yet in the table is the previous string plus its own first byte.
            int known = code < next ? code : old;
            int first = known;
            while (prefix[first] >= 0) first = prefix[first];
            if (next < 4096)
            {
                prefix[next] = old;
                suffix[next] = (byte)first;
                length[next] = length[old] + 1;
                next++;
            }
            o = Write(code, prefix, suffix, length, dst, o);
            old = code;
            if (next >= (1 << width) - 1 && width < 12) width++;
        }
        return o;
    }

    /// <summary>Writes the string of a table code at o, clipped to dst; returns the new end.</summary>
    private static int Write(int code, int[] prefix, byte[] suffix, int[] length, byte[] dst, int o)
    {
        int len = length[code];
        for (int i = len - 1; i >= 0; i--)
        {
            if (o + i < dst.Length) dst[o + i] = suffix[code];
            code = prefix[code];
        }
        return System.Math.Min(o + len, dst.Length);
    }
}
