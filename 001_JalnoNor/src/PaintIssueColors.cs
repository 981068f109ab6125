using UnityEngine;

/// <summary>
/// The one colour and name table for the diagnosis kinds: the Diagnosis layer is painted from it
/// and the key window's swatches read it, so the two cannot drift apart.
/// </summary>
public static class PaintIssueColors
{
    /// <summary>How many distinct kinds there are (the length of every counts array).</summary>
    public const int Count = (int)PaintIssueKind.Unlit + 1;

    static readonly Color[] Colors =
    {
        new Color(0.90f, 0.10f, 0.10f, 1f),   // Geometry: red
        new Color(0.95f, 0.15f, 0.85f, 1f),   // UvUnmapped: magenta
        new Color(1.00f, 0.55f, 0.10f, 1f),   // UvOverlap: orange
        new Color(0.20f, 0.45f, 1.00f, 1f),   // FlippedNormal: blue
        new Color(1.00f, 0.88f, 0.15f, 1f),   // NonManifold: yellow
        new Color(0.85f, 0.05f, 0.05f, 1f),   // NormalBroken: red
        new Color(1.00f, 0.50f, 0.40f, 1f),   // NormalInverted: coral
        new Color(0.15f, 0.80f, 0.25f, 1f),   // Unpainted: green
        new Color(0.00f, 0.00f, 0.00f, 1f),   // Hidden: black
        new Color(0.50f, 0.50f, 0.50f, 1f),   // HiddenPartial: gray
        new Color(0.35f, 0.20f, 0.70f, 1f),   // Unlit: violet
    };

    static readonly string[] Labels =
    {
        "Bad geometry", "No UVs", "UV overlap", "Flipped normals", "One-sided", "Broken normals",
        "Inverted normals", "Unpainted", "Hidden", "Partly hidden", "Unlit",
    };

    /// <summary>
    /// The kinds Paint Issues paints, in fill order: a triangle under several of them ends in the
    /// colour of the last.
    /// </summary>
    public static readonly PaintIssueKind[] IssuesPaintOrder =
    {
        PaintIssueKind.Geometry, PaintIssueKind.UvUnmapped, PaintIssueKind.UvOverlap,
    };

    /// <summary>The warning colour of a kind; gray for a value outside the table.</summary>
    public static Color For(PaintIssueKind kind)
    {
        int i = (int)kind;
        return i >= 0 && i < Colors.Length ? Colors[i] : Color.gray;
    }

    /// <summary>The short user-facing name of a kind.</summary>
    public static string Label(PaintIssueKind kind)
    {
        int i = (int)kind;
        return i >= 0 && i < Labels.Length ? Labels[i] : kind.ToString();
    }
}
