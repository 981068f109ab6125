using UnityEngine;

/// <summary>Encodes a texture's pixels in a <see cref="TextureFileFormat"/>.</summary>
public static class TextureEncoder
{
    /// <summary>JPG quality used for exports.</summary>
    public const int JpgQuality = 95;

    /// <summary>The encoded file bytes, or null when there is no texture.</summary>
    public static byte[] Encode(Texture2D texture, TextureFileFormat format)
    {
        if (texture == null) return null;
        switch (format)
        {
            case TextureFileFormat.Tga: return texture.EncodeToTGA();
            case TextureFileFormat.Jpg: return texture.EncodeToJPG(JpgQuality);
            default: return texture.EncodeToPNG();
        }
    }

    /// <summary>The encoder's name for error messages.</summary>
    public static string EncoderName(TextureFileFormat format)
    {
        switch (format)
        {
            case TextureFileFormat.Tga: return "EncodeToTGA";
            case TextureFileFormat.Jpg: return "EncodeToJPG";
            default: return "EncodeToPNG";
        }
    }
}
