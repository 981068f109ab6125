/// <summary>The image file formats texture exports write.</summary>
public enum TextureFileFormat
{
    Png = 0,
    Tga = 1,
    Jpg = 2
}
