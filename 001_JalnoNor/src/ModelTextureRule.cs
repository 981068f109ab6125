/// <summary>How a texture a model file names was found, in the order the resolver tries.</summary>
public enum ModelTextureRule
{
    NotFound,
    Embedded,
    RelativePath,
    AbsolutePath,
    UniqueSearch,
    Ambiguous
}
