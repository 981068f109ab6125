/// <summary>
/// Bounds-checked reads from TIFF bytes in the byte order the header names. A read past the end
/// returns 0 and sets <see cref="overran"/> instead of throwing.
/// </summary>
public class TiffReader
{
    public readonly byte[] data;

    /// <summary>True for "II" (Intel) files, false for "MM" (Motorola).</summary>
    public bool littleEndian { get; private set; }

    /// <summary>Set once any read ran past the end of the data.</summary>
    public bool overran { get; private set; }

    public int Length { get { return data.Length; } }

    public TiffReader(byte[] data)
    {
        this.data = data ?? new byte[0];
    }

    /// <summary>Reads the byte-order mark and the magic 42; gives the first directory's offset.</summary>
    public bool ReadHeader(out int firstIfdOffset)
    {
        firstIfdOffset = 0;
        if (data.Length < 8) return false;
        if (data[0] == (byte)'I' && data[1] == (byte)'I') littleEndian = true;
        else if (data[0] == (byte)'M' && data[1] == (byte)'M') littleEndian = false;
        else return false;
        if (UInt16At(2) != 42) return false;
        long offset = UInt32At(4);
        if (offset < 8 || offset >= data.Length) return false;
        firstIfdOffset = (int)offset;
        return true;
    }

    /// <summary>Whether count bytes from offset lie inside the data.</summary>
    public bool CanReadAt(int offset, int count)
    {
        return offset >= 0 && count >= 0 && (long)offset + count <= data.Length;
    }

    public int UInt8At(int offset)
    {
        if (!CanReadAt(offset, 1)) { overran = true; return 0; }
        return data[offset];
    }

    public int UInt16At(int offset)
    {
        if (!CanReadAt(offset, 2)) { overran = true; return 0; }
        return littleEndian
            ? data[offset] | (data[offset + 1] << 8)
            : (data[offset] << 8) | data[offset + 1];
    }

    public long UInt32At(int offset)
    {
        if (!CanReadAt(offset, 4)) { overran = true; return 0; }
        uint b0 = data[offset], b1 = data[offset + 1], b2 = data[offset + 2], b3 = data[offset + 3];
        return littleEndian
            ? b0 | (b1 << 8) | (b2 << 16) | (b3 << 24)
            : (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
    }
}
