using System;
using StbImageSharp;
using UnityEngine;

/// <summary>
/// Reads Windows bitmap (.bmp) images through StbImageSharp: 1, 4, 8, 16, 24 and 32 bits per pixel,
/// stored bottom-up or top-down.
/// </summary>
public static class BmpDecoder
{
    public static DecodedImage Decode(byte[] data)
    {
        return DecodeWithStb(data, "bitmap (BMP)");
    }

    /// <summary>Decodes with StbImageSharp into top-down RGBA; the format name goes into the refusal.</summary>
    internal static DecodedImage DecodeWithStb(byte[] data, string formatName)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail("JalnoNor could not read this " + formatName + " image. It may be damaged, "
                + "or stored in a variation JalnoNor does not read yet - try re-saving it as a PNG.\n\nDetails: " + e.Message);
        }
        if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0)
            return DecodedImage.Fail("JalnoNor could not read this " + formatName + " image: it holds no picture.");
        var pixels = new Color32[image.Width * image.Height];
        byte[] d = image.Data;
        for (int i = 0, p = 0; i < pixels.Length; i++, p += 4)
            pixels[i] = new Color32(d[p], d[p + 1], d[p + 2], d[p + 3]);
        return DecodedImage.From(image.Width, image.Height, pixels);
    }
}
