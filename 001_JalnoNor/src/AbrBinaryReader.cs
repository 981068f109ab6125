using System;
using System.Text;
using UnityEngine;

// ============================================
// AbrBinaryReader.cs
// ============================================
// Tiny big-endian byte reader used to decode Photoshop ABR files. Photoshop's
// binary format is big-endian throughout, whereas .NET's BinaryReader is
// little-endian, so the helpers here read multi-byte values explicitly.
//
// A single logical read can fail partway through on malformed input, so callers
// should gate variable-length reads behind CanRead() / position checks.
// ============================================
public class AbrBinaryReader
{
    /// <summary>
    /// Exposed so ReadSampleData and DecodePackBitsRow can read bytes and move the cursor directly;
    /// position may run past the end after Skip or Seek, so later reads throw.
    /// </summary>
    public byte[] data;
    public int position;

    public AbrBinaryReader(byte[] bytes)
    {
        // A null array becomes an empty one, so Length and Remaining are always 0 instead of
        // throwing.
        data = bytes ?? new byte[0];
        position = 0;
    }

    public int Length { get { return data.Length; } }
    public int Remaining { get { return data.Length - position; } }

    // True when `count` more bytes are available at the current position.
    public bool CanRead(int count)
    {
        // A negative count or position counts as unreadable, so an oversized length from the file
        // is refused.
        return position >= 0 && count >= 0 && position + count <= data.Length;
    }

    /// <summary>
    /// No bounds check: callers pass block ends they have already clamped to Length.
    /// </summary>
    public void Seek(int pos) { position = pos; }
    public void Skip(int count) { position += count; }

    public byte ReadUInt8()
    {
        // Throws IndexOutOfRangeException past the end; AbrParser catches it per brush, per
        // descriptor block or for the whole file.
        byte v = data[position];
        position += 1;
        return v;
    }

    public sbyte ReadInt8() { return (sbyte)ReadUInt8(); }

    public ushort ReadUInt16()
    {
        byte hi = data[position];
        byte lo = data[position + 1];
        position += 2;
        // Big-endian: bytes 0x01 0x02 read as 258.
        return (ushort)((hi << 8) | lo);
    }

    public short ReadInt16() { return (short)ReadUInt16(); }

    public uint ReadUInt32()
    {
        byte b0 = data[position];
        byte b1 = data[position + 1];
        byte b2 = data[position + 2];
        byte b3 = data[position + 3];
        position += 4;
        // Each byte is cast to uint before shifting, so a high bit in b0 cannot sign-extend; 0xFF
        // 0x00 0x00 0x01 gives 4278190081.
        return ((uint)b0 << 24) | ((uint)b1 << 16) | ((uint)b2 << 8) | b3;
    }

    /// <summary>
    /// The cast keeps the bit pattern, so 0xFFFFFFFF reads as -1; a negative length then makes
    /// ReadIdString fail.
    /// </summary>
    public int ReadInt32() { return (int)ReadUInt32(); }

    // ABR descriptor `doub` values are IEEE-754 doubles stored big-endian.
    public double ReadDoubleBE()
    {
        ulong bits = 0;
        for (int i = 0; i < 8; i++)
            bits = (bits << 8) | data[position + i];
        position += 8;
        // The bits are reinterpreted without any conversion, so NaN and infinity come through as
        // stored.
        return BitConverter.Int64BitsToDouble((long)bits);
    }

    public string ReadAscii(int count)
    {
        // Throws when count is negative or runs past the end, which stops the current descriptor.
        string s = Encoding.ASCII.GetString(data, position, count);
        position += count;
        return s;
    }

    // Descriptor key/type: a 4-byte length, then that many ASCII bytes. A length
    // of 0 means a 4-char ID follows, so 4 bytes are read as an ASCII identifier.
    public string ReadIdString()
    {
        int len = ReadInt32();
        // Either branch advances position, so the key is always consumed.
        if (len == 0) return ReadAscii(4);
        return ReadAscii(len);
    }

    // Descriptor string/text/unicode value: a 4-byte count of UTF-16 code units,
    // followed by the units big-endian. Zero units are dropped.
    public string ReadUnicodeString()
    {
        int count = ReadInt32();
        // A zero or negative count reads only the 4 count bytes and no string units.
        if (count <= 0) return string.Empty;
        StringBuilder sb = new StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            ushort u = ReadUInt16();
            // Skipping zero units removes the usual trailing terminator.
            if (u != 0) sb.Append((char)u);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decode one PackBits-compressed row into <paramref name="dst"/> at
    /// <paramref name="dstOffset"/>. Consumes <paramref name="srcBytes"/>
    /// bytes of compressed input and produces at most <paramref name="maxOut"/>
    /// output bytes. Returns the number of output bytes written.
    /// </summary>
    public int DecodePackBitsRow(byte[] dst, int dstOffset, int srcBytes, int maxOut)
    {
        // srcEnd may pass data.Length when a caller's count is too large; the loops stop there
        // only at srcEnd.
        int srcEnd = position + srcBytes;
        int written = 0;
        while (position < srcEnd && written < maxOut)
        {
            sbyte n = (sbyte)data[position];
            position += 1;
            if (n >= 0)
            {
                // Literal run of (n + 1) bytes.
                int runLen = n + 1;
                int copied = 0;
                while (copied < runLen && position < srcEnd && written < maxOut)
                {
                    dst[dstOffset + written] = data[position];
                    position += 1;
                    written += 1;
                    copied += 1;
                }
            }
            else if (n != -128)
            {
                // Repeat the next byte (1 - n) times.
                int runLen = 1 - n;
                // A repeat header at the very end has no byte to repeat, so the row stops.
                if (position >= srcEnd) break;
                byte b = data[position];
                position += 1;
                // Example: n = -3 writes the next byte 4 times, with output still capped by
                // maxOut.
                for (int i = 0; i < runLen && written < maxOut; i++)
                {
                    dst[dstOffset + written] = b;
                    written += 1;
                }
            }
            // n == -128 is a no-op.
        }
        // The full row length is always consumed, even when maxOut stops output early, so the next
        // row starts at the right place.
        position = srcEnd;
        return written;
    }
}
