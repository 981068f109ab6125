using UnityEngine;

/// <summary>
/// What an image decoder hands back: either a picture (rows from the top of the image down) or a
/// plain-English reason it could not be read.
/// </summary>
public class DecodedImage
{
    public bool ok { get; private set; }
    public string error { get; private set; }
    public int width { get; private set; }
    public int height { get; private set; }

    /// <summary>width * height pixels, the first row being the top of the image.</summary>
    public Color32[] pixelsTopDown { get; private set; }

    public static DecodedImage From(int width, int height, Color32[] pixelsTopDown)
    {
        return new DecodedImage { ok = true, error = "", width = width, height = height, pixelsTopDown = pixelsTopDown };
    }

    public static DecodedImage Fail(string error)
    {
        return new DecodedImage { ok = false, error = error ?? "" };
    }
}
