namespace JalnoNor.AssetForge
{
    /// <summary>
    /// The six faces of a sky cube, in the order every face array, suffix table and cross
    /// layout is indexed by: Up, Down, then the four middle-row faces.
    /// Front looks down -Z (the centre of a panorama), Back +Z, Left -X, Right +X.
    /// </summary>
    public enum CubeFace
    {
        Up = 0,
        Down = 1,
        Front = 2,
        Back = 3,
        Left = 4,
        Right = 5
    }
}
