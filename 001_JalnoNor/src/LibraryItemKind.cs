/// <summary>What a personal library item is. The index stores the name, not the number.</summary>
public enum LibraryItemKind
{
    Texture,
    Reference,
    Brush,
    Color,
    RealPaint,
    Object,
    Material
}
