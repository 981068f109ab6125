/// <summary>The kind of 3D application content tree a folder belongs to.</summary>
public enum ContentTreeKind
{
    None,
    LightWave,
    Maya,
    Max,
    Modo,
    /// <summary>A folder that is not a recognised content tree: the same value as None.</summary>
    Unknown = None
}
