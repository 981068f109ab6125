using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads any image file into a Unity texture: PNG, JPG/JPEG, WebP, OpenEXR, Radiance
/// HDR, TGA, TIFF, Photoshop PSD (flattened), and BMP.
///
/// PNG and JPEG go through Unity's own importer. The rest are decoded by the format
/// readers, each one checking every length and offset against the bytes before
/// trusting it.
/// </summary>
public static class ImageFileLoader
{
    /// <summary>Plain-English import problems ("" when nothing is wrong).</summary>
    public static string LastError = "";

    public static Texture2D Load(string path)
    {
        return Load(path, false, false);
    }

    /// <summary>Loads any supported image. linear is set for textures read as raw data (normal and mask maps) rather than colors.</summary>
    public static Texture2D Load(string path, bool linear, bool mipmaps)
    {
        LastError = "";
        if (string.IsNullOrEmpty(path))
        {
            LastError = "JalnoNor was not given a file to open.";
            return null;
        }
        if (!File.Exists(path))
        {
            LastError = "JalnoNor could not find that image file. It may have been moved or renamed since it was last used.\n\nDetails: " + path;
            return null;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            LastError = "JalnoNor could not read that image file. Check that it is not open in another "
                + "program and that you have permission to read it.\n\nDetails: " + e.Message;
            return null;
        }

        // The file name is passed as the name hint, so the extension helps pick a decoder when the
        // bytes carry no signature.
        Texture2D texture = LoadFromBytes(bytes, path, linear, mipmaps);
        // The texture name drops the extension, so "Sky.hdr" becomes "Sky".
        if (texture != null) texture.name = System.IO.Path.GetFileNameWithoutExtension(path);
        return texture;
    }

    public static Texture2D LoadFromBytes(byte[] data, string nameHint)
    {
        return LoadFromBytes(data, nameHint, false, false);
    }

    public static Texture2D LoadFromBytes(byte[] data, string nameHint, bool linear, bool mipmaps)
    {
        LastError = "";
        if (data == null || data.Length == 0)
        {
            LastError = "That image file is empty.";
            return null;
        }

        // null and a failed DecodedImage mean different things. null sends the bytes to Unity,
        // while a failure stops the load with its message.
        DecodedImage decoded = Decode(data, nameHint);

        // null means "this one is Unity's business" (PNG, JPG and anything unclaimed) - see Decode.
        if (decoded == null) return LoadThroughUnity(data, linear, mipmaps);

        if (!decoded.ok)
        {
            LastError = string.IsNullOrEmpty(decoded.error)
                ? "JalnoNor could not read that image file."
                : decoded.error;
            return null;
        }
        return ToTexture(decoded, data, linear, mipmaps);
    }

    /// <summary>
    /// Picks a decoder. Signatures are checked before the named extension because a
    /// file's own bytes are what decide how to read it.
    /// </summary>
    private static DecodedImage Decode(byte[] data, string nameHint)
    {
        // With an empty hint, ext is "". That leaves only signature matching and the TGA footer
        // test.
        string ext = string.IsNullOrEmpty(nameHint) ? "" : ImageFileExtensions.Normalize(nameHint);

        // Unity's own formats are best left to Unity.
        if (StartsWith(data, 0x89, 0x50, 0x4E, 0x47)) return null; // PNG
        if (StartsWith(data, 0xFF, 0xD8, 0xFF)) return null;       // JPEG

        if (StartsWith(data, (byte)'B', (byte)'M')) return BmpDecoder.Decode(data);
        if (StartsWith(data, (byte)'R', (byte)'I', (byte)'F', (byte)'F') && data.Length >= 12
            && data[8] == (byte)'W' && data[9] == (byte)'E' && data[10] == (byte)'B' && data[11] == (byte)'P')
        {
            return WebpDecoder.Decode(data);
        }
        if (StartsWith(data, (byte)'8', (byte)'B', (byte)'P', (byte)'S')) return PsdDecoder.Decode(data);
        // These are the four leading bytes OpenEXR files begin with.
        if (StartsWith(data, 0x76, 0x2F, 0x31, 0x01)) return ExrDecoder.Decode(data);
        if (StartsWith(data, (byte)'#', (byte)'?')) return HdrDecoder.Decode(data);

        // A TIFF signature is trusted unless the name claims another supported format;
        // TGA has no leading signature, so it is found by name or by its footer.
        if (StartsWith(data, (byte)'I', (byte)'I', 42, 0) || StartsWith(data, (byte)'M', (byte)'M', 0, 42))
        {
            // A TIFF signature is overruled only when the name is a different supported format.
            // Otherwise, including an unknown or missing extension, TIFF is used.
            if (ext == "tif" || ext == "tiff" || ext == "" || !ImageFileExtensions.Matches(ext)) return TiffDecoder.Decode(data);
        }
        // This comes after the signature checks because TGA has no leading magic. A file named
        // .tga with PNG bytes still goes to Unity.
        if (ext == "tga" || HasTgaFooter(data)) return TgaDecoder.Decode(data);

        // By name, for the few whose files start with something the cases above do not
        // already recognise exactly.
        if (ext == "tif" || ext == "tiff") return TiffDecoder.Decode(data);
        if (ext == "psd") return PsdDecoder.Decode(data);
        if (ext == "exr") return ExrDecoder.Decode(data);
        if (ext == "hdr") return HdrDecoder.Decode(data);

        // Anything unmatched falls back to Unity's importer, which reports its own failure.
        return null;
    }

    /// <summary>
    /// Unity's own importer, for PNG, JPEG and anything no decoder claims. The result
    /// goes through the same orientation correction as a decoded picture.
    /// </summary>
    private static Texture2D LoadThroughUnity(byte[] data, bool linear, bool mipmaps)
    {
        // The 2x2 size is only a placeholder. LoadImage resizes the texture to the file's real
        // size.
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear);
        // The placeholder is destroyed on failure, so a failed load leaves no texture behind.
        if (!ImageConversion.LoadImage(t, data))
        {
            DestroyTexture(t);
            LastError = "JalnoNor could not read that image file. It may be damaged, or in a format "
                + "JalnoNor does not open yet - try re-saving it as a PNG.";
            return null;
        }
        return TextureOrientation.Correct(t, data, mipmaps, linear);
    }

    private static Texture2D ToTexture(DecodedImage img, byte[] originalBytes, bool linear, bool mipmaps)
    {
        // The decoders hand back rows starting at the TOP of the image, while Texture2D
        // stores its first row at the bottom, so the rows are flipped into place here.
        Color32[] rows = new Color32[img.width * img.height];
        for (int y = 0; y < img.height; y++)
        {
            int src = y * img.width;
            int dst = (img.height - 1 - y) * img.width;
            // One row at a time is copied into the mirrored slot. For example, with height 3,
            // source row 0 goes to texture row 2.
            System.Array.Copy(img.pixelsTopDown, src, rows, dst, img.width);
        }

        Texture2D t = new Texture2D(img.width, img.height, TextureFormat.RGBA32, mipmaps, linear);
        t.SetPixels32(rows);
        // Apply(mipmaps) recalculates the mipmap levels from the top level when the texture has them.
        t.Apply(mipmaps);
        return TextureOrientation.Correct(t, originalBytes, mipmaps, linear);
    }

    /// <summary>
    /// The magic values are ints so literals like 0x89 need no casts. The check compares them
    /// against the leading bytes only.
    /// </summary>
    private static bool StartsWith(byte[] data, params int[] magic)
    {
        if (data.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++)
        {
            if (data[i] != magic[i]) return false;
        }
        return true;
    }

    private static bool HasTgaFooter(byte[] data)
    {
        if (data.Length < 26) return false;
        // The signature is read from 18 bytes before the end, which leaves room for the 16 letters
        // plus two more bytes.
        int offset = data.Length - 18;
        for (int i = 0; i < "TRUEVISION-XFILE".Length; i++)
        {
            if (data[offset + i] != (byte)"TRUEVISION-XFILE"[i]) return false;
        }
        return true;
    }

    private static void DestroyTexture(Texture2D t)
    {
        if (t == null) return;
        // Destroy is used in play mode and DestroyImmediate in the editor outside play mode.
        if (Application.isPlaying) UnityEngine.Object.Destroy(t);
        else UnityEngine.Object.DestroyImmediate(t);
    }
}
