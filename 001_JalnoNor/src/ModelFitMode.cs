/// <summary>Which size of a model the auto-normalise fits to the target length.</summary>
public enum ModelFitMode
{
    /// <summary>The longest of the bounds' width, height and depth.</summary>
    LargestDimension,
    /// <summary>The bounds' height (Y) only.</summary>
    Height
}
