/// <summary>
/// The PackBits run-length decompression of TIFF (compression 32773): a header n of 0..127 copies
/// n + 1 bytes, -1..-127 repeats the next byte 1 - n times, -128 is skipped.
/// </summary>
public static class TiffPackBits
{
    /// <summary>Decodes count bytes of src from offset into dst; returns the bytes written.</summary>
    public static int Decode(byte[] src, int offset, int count, byte[] dst)
    {
        int p = offset, end = offset + count, o = 0;
        while (p < end && o < dst.Length)
        {
            int n = (sbyte)src[p++];
            if (n >= 0)
            {
                for (int i = 0; i <= n && p < end && o < dst.Length; i++) dst[o++] = src[p++];
            }
            else if (n != -128)
            {
                if (p >= end) break;
                byte value = src[p++];
                for (int i = 0; i < 1 - n && o < dst.Length; i++) dst[o++] = value;
            }
        }
        return o;
    }
}
