/// <summary>
/// The inspection views the Art Critic overlay can show. The integer value is the view shader's
/// _Mode, so the order is fixed.
/// </summary>
public enum ArtCriticView
{
    Off = 0,
    FalseColor = 1,
    Isolate = 2,
    Group = 3,
    Contrast = 4,
    Edges = 5,
    Squint = 6,
    Grayscale = 7,
    Expand = 8
}
