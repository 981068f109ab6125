/*
 * Decodes a WebP byte buffer into a DecodedImage of Color32 pixels, and turns any exception thrown
 * while reading or decoding into a failed result with a message for the user.
 */
using System;
using Sdcb.SimdCodecs.Webp;
using UnityEngine;

/// <summary>
/// Reads WebP images (lossy, lossless, with transparency; the first frame of an animation)
/// through the Sdcb.SimdCodecs.Webp package.
/// </summary>
public static class WebpDecoder
{
    public static DecodedImage Decode(byte[] data)
    {
        try
        {
            WebpInfo info = Sdcb.SimdCodecs.Webp.WebpDecoder.ReadInfo(data);
            // Four bytes per pixel, which the loop below reads as R, G, B, A, so a 2x2 image needs
            // 16 bytes.
            var rgba = new byte[info.Width * info.Height * 4];
            Sdcb.SimdCodecs.Webp.WebpDecoder.DecodeTo(data, rgba);
            var pixels = new Color32[info.Width * info.Height];
            for (int i = 0, p = 0; i < pixels.Length; i++, p += 4)
                pixels[i] = new Color32(rgba[p], rgba[p + 1], rgba[p + 2], rgba[p + 3]);
            return DecodedImage.From(info.Width, info.Height, pixels);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail("JalnoNor could not read this WebP image. It may be damaged - try the original, "
                + "or re-save it as a PNG.\n\nDetails: " + e.Message);
        }
    }
}
