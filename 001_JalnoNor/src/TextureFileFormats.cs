using System.IO;

/// <summary>Extensions, labels and path detection for <see cref="TextureFileFormat"/>.</summary>
public static class TextureFileFormats
{
    /// <summary>The file extension without the dot, e.g. "png".</summary>
    public static string Extension(TextureFileFormat format)
    {
        switch (format)
        {
            case TextureFileFormat.Tga: return "tga";
            case TextureFileFormat.Jpg: return "jpg";
            default: return "png";
        }
    }

    public static string Label(TextureFileFormat format)
    {
        switch (format)
        {
            case TextureFileFormat.Tga: return "TGA (32 bit, uncompressed)";
            case TextureFileFormat.Jpg: return "JPG (lossy, no alpha)";
            default: return "PNG (lossless)";
        }
    }

    /// <summary>The format a path's extension names, or <paramref name="fallback"/> for any other.</summary>
    public static TextureFileFormat FromPath(string path, TextureFileFormat fallback)
    {
        switch (Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant())
        {
            case "png": return TextureFileFormat.Png;
            case "tga": return TextureFileFormat.Tga;
            case "jpg":
            case "jpeg": return TextureFileFormat.Jpg;
            default: return fallback;
        }
    }
}
