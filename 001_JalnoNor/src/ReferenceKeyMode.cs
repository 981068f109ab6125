/// <summary>Which background a reference window keys out to transparent.</summary>
public enum ReferenceKeyMode
{
    Off,
    White,
    Black
}
