/// <summary>
/// Reads Truevision Targa (.tga) images through StbImageSharp: colour-mapped, true-colour and
/// grey, plain or run-length encoded, with either row origin.
/// </summary>
public static class TgaDecoder
{
    public static DecodedImage Decode(byte[] data)
    {
        return BmpDecoder.DecodeWithStb(data, "Targa (TGA)");
    }
}
