using UnityEngine;

/// <summary>
/// Turns pictures upright. A JPEG from a camera or phone often stores its pixels sideways with an
/// EXIF Orientation tag saying how to show them; Correct applies that tag. (TIFF orientation is
/// applied by the TIFF reader itself.)
/// </summary>
public static class TextureOrientation
{
    /// <summary>
    /// Returns the texture turned as the file's EXIF orientation asks: t itself when nothing needs
    /// turning, otherwise a new texture (t is destroyed).
    /// </summary>
    public static Texture2D Correct(Texture2D t, byte[] fileBytes, bool mipmaps, bool linear)
    {
        if (t == null) return null;
        int orientation = JpegOrientation(fileBytes);
        if (orientation <= 1 || orientation > 8) return t;
        Texture2D turned = Transform(t, orientation, mipmaps, linear);
        Object.Destroy(t);
        return turned;
    }

    /// <summary>A new texture holding t turned a quarter turn; t is left as it is.</summary>
    public static Texture2D Rotate90(Texture2D t, bool clockwise)
    {
        if (t == null) return null;
        Texture2D turned = Transform(t, clockwise ? 6 : 8, false, false);
        turned.name = t.name;
        return turned;
    }

    /// <summary>Applies an EXIF orientation (2..8) to the pixels.</summary>
    private static Texture2D Transform(Texture2D t, int orientation, bool mipmaps, bool linear)
    {
        int w = t.width, h = t.height;
        bool swap = orientation >= 5;
        int dw = swap ? h : w, dh = swap ? w : h;
        Color32[] src = t.GetPixels32();
        var dst = new Color32[dw * dh];
        // Worked in top-down coordinates: Unity's rows start at the bottom, so row r is h - 1 - r.
        for (int dy = 0; dy < dh; dy++)
        {
            for (int dx = 0; dx < dw; dx++)
            {
                int sx, sy;
                switch (orientation)
                {
                    case 2: sx = w - 1 - dx; sy = dy; break;
                    case 3: sx = w - 1 - dx; sy = h - 1 - dy; break;
                    case 4: sx = dx; sy = h - 1 - dy; break;
                    case 5: sx = dy; sy = dx; break;
                    case 6: sx = dy; sy = h - 1 - dx; break;
                    case 7: sx = w - 1 - dy; sy = h - 1 - dx; break;
                    default: sx = w - 1 - dy; sy = dx; break;
                }
                dst[(dh - 1 - dy) * dw + dx] = src[(h - 1 - sy) * w + sx];
            }
        }
        var result = new Texture2D(dw, dh, TextureFormat.RGBA32, mipmaps, linear);
        result.SetPixels32(dst);
        result.Apply(mipmaps);
        return result;
    }

    /// <summary>The Orientation tag (1..8) of a JPEG's EXIF block, or 1 when there is none.</summary>
    private static int JpegOrientation(byte[] d)
    {
        if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return 1;
        int p = 2;
        while (p + 4 <= d.Length && d[p] == 0xFF)
        {
            int marker = d[p + 1];
            int length = (d[p + 2] << 8) | d[p + 3];
            if (marker == 0xDA || marker == 0xD9 || length < 2) break;
            int body = p + 4;
            if (marker == 0xE1 && body + 14 <= d.Length && d[body] == 'E' && d[body + 1] == 'x' && d[body + 2] == 'i'
                && d[body + 3] == 'f' && d[body + 4] == 0 && d[body + 5] == 0)
            {
                return TiffOrientation(d, body + 6, p + 2 + length);
            }
            p += 2 + length;
        }
        return 1;
    }

    /// <summary>Reads tag 274 from the first directory of the TIFF structure at start.</summary>
    private static int TiffOrientation(byte[] d, int start, int end)
    {
        end = Mathf.Min(end, d.Length);
        bool little = d[start] == 'I';
        int ifd = start + (int)Read(d, start + 4, 4, little);
        if (ifd < start || ifd + 2 > end) return 1;
        int count = (int)Read(d, ifd, 2, little);
        for (int i = 0; i < count; i++)
        {
            int e = ifd + 2 + i * 12;
            if (e + 12 > end) break;
            if (Read(d, e, 2, little) == 274) return (int)Read(d, e + 8, 2, little);
        }
        return 1;
    }

    private static long Read(byte[] d, int at, int bytes, bool little)
    {
        long v = 0;
        for (int i = 0; i < bytes; i++)
            v |= (long)d[at + i] << (8 * (little ? i : bytes - 1 - i));
        return v;
    }
}
