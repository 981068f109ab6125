using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Big-endian reads of the LightWave object data types (ID4, U2, U4, F4, VX, S0, VEC12, COL12),
/// each moving the offset past what it read. A read past the end throws.
/// </summary>
public static class LwoReader
{
    public static string ReadID4(byte[] b, ref int p)
    {
        Need(b, p, 4);
        string s = Encoding.ASCII.GetString(b, p, 4);
        p += 4;
        return s;
    }

    public static ushort ReadU2(byte[] b, ref int p)
    {
        Need(b, p, 2);
        ushort v = (ushort)((b[p] << 8) | b[p + 1]);
        p += 2;
        return v;
    }

    public static uint ReadU4(byte[] b, ref int p)
    {
        Need(b, p, 4);
        uint v = ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];
        p += 4;
        return v;
    }

    public static float ReadF4(byte[] b, ref int p)
    {
        return BitConverter.Int32BitsToSingle((int)ReadU4(b, ref p));
    }

    /// <summary>A variable-length index: two bytes, or four when the first byte is 0xFF.</summary>
    public static int ReadVX(byte[] b, ref int p)
    {
        Need(b, p, 2);
        if (b[p] != 0xFF) return ReadU2(b, ref p);
        return (int)(ReadU4(b, ref p) & 0x00FFFFFF);
    }

    /// <summary>A null-terminated string padded to an even length.</summary>
    public static string ReadS0(byte[] b, ref int p)
    {
        int start = p;
        while (p < b.Length && b[p] != 0) p++;
        string s = Encoding.UTF8.GetString(b, start, p - start);
        p++;
        if (((p - start) & 1) != 0) p++;
        if (p > b.Length) p = b.Length;
        return s;
    }

    public static Vector3 ReadVec3(byte[] b, ref int p)
    {
        float x = ReadF4(b, ref p);
        float y = ReadF4(b, ref p);
        float z = ReadF4(b, ref p);
        return new Vector3(x, y, z);
    }

    public static Color ReadColor(byte[] b, ref int p)
    {
        Vector3 c = ReadVec3(b, ref p);
        return new Color(c.x, c.y, c.z, 1f);
    }

    private static void Need(byte[] b, int p, int count)
    {
        if (p < 0 || p + count > b.Length)
            throw new Exception("Corrupt LWO file: a value at offset " + p + " runs past the end of the file.");
    }
}
