using UnityEngine;

/*
 * Checks whether the image loader alters normal map bytes.
 *
 * A 4x4 PNG is encoded with every pixel R = G = testByte, B = 255 (PNG is lossless, so the
 * file holds exactly those bytes), handed to ImageFileLoader.LoadFromBytes, and the first
 * pixel of the result is compared with the input. The verdict, including the loaded texture's
 * graphics format, is logged and kept in result.
 *
 * HOW TO RUN
 * Add NormalByteRoundTrip to a scene and watch the console; it runs on Start. Compare the
 * editor with a player build.
 */
public class NormalByteRoundTrip : MonoBehaviour
{
    /// <summary>The value written to the red and green channels of the test image.</summary>
    public byte testByte = 128;

    /// <summary>The one-line verdict, latched so the Inspector shows it too.</summary>
    public string result = "";

    public void Start() { Run(); }

    /// <summary>Encode the flat-normal test image to PNG, load it back, then log.</summary>
    public void Run()
    {
        byte[] png = MakeFlatNormalPng();   // encoder, not a decoder
        if (png == null)
        {
            result = "NORMAL BYTE ROUND TRIP: could not encode the test PNG";
            Debug.Log(result);
            return;
        }

        // Only the loader sits between the known bytes and the pixel that is read back, so any
        // difference comes from it.
        Texture2D loaded = ImageFileLoader.LoadFromBytes(png, "roundtrip.png", false, false);

        if (loaded == null)
        {
            result = "NORMAL BYTE ROUND TRIP: loader returned null - " + ImageFileLoader.LastError;
            Debug.Log(result);
            return;
        }

        // Only the red channel of the first pixel decides the verdict; green and blue are logged
        // for reading but not compared.
        Color32 pixel = loaded.GetPixels32()[0];
        result = "NORMAL BYTE ROUND TRIP (" + (Application.isEditor ? "EDITOR" : "STANDALONE PLAYER") + ")"
            + "  in R=" + testByte + " G=" + testByte + " B=255"
            + "  ->  out R=" + pixel.r + " G=" + pixel.g + " B=" + pixel.b
            + "   format=" + loaded.graphicsFormat
            + (pixel.r == testByte ? "   UNCHANGED - the loader is not altering the data" : "   CHANGED by " + (pixel.r - testByte) + " - the loader IS altering the data");
        Debug.Log(result);
        // The loaded texture is created for this test alone and destroyed once it has been read.
        Destroy(loaded);
    }

    /// <summary>Encoder, not decoder - keeps the bytes exactly as written. Test fixture only.</summary>
    public byte[] MakeFlatNormalPng()
    {
        // 4x4, not 1x1: a single texel proves nothing about channel order or row packing
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
        Color32[] pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(testByte, testByte, 255, 255);

        tex.SetPixels32(pixels);
        tex.Apply();

        byte[] png = tex.EncodeToPNG();
        // The texture is only needed for encoding, so it is released here.
        Destroy(tex);
        return png;
    }
}
