/// <summary>How lengths are displayed: millimetres/metres or feet and inches.</summary>
public enum UnitSystem
{
    Metric,
    Imperial
}
