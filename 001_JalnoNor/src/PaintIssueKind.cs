/// <summary>
/// What a diagnosis scan found wrong with a polygon (or, for the normal-map kinds, a texel).
/// The values run from 0 to <see cref="PaintIssueColors.Count"/> - 1, so an int[] of counts can be
/// indexed by a cast kind.
/// </summary>
public enum PaintIssueKind
{
    Geometry,
    UvUnmapped,
    UvOverlap,
    FlippedNormal,
    NonManifold,
    NormalBroken,
    NormalInverted,
    Unpainted,
    Hidden,
    HiddenPartial,
    Unlit,

    /// <summary>The normal-map fault check counts its broken texels under the broken-normal kind.</summary>
    NormalMapBroken = NormalBroken,
    /// <summary>The normal-map fault check counts its inverted texels under the inverted-normal kind.</summary>
    NormalMapInverted = NormalInverted,
}
