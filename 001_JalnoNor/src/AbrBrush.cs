using UnityEngine;

// ============================================
// AbrBrush.cs
// ============================================
// Plain carrier for one brush decoded out of an ABR file. AbrParser produces
// these; AbrImporter turns each one into the matching runtime assets (a stamp
// for a sampled tip, plus a BrushPreset).
//
// Values that were stored as Photoshop "percent" numbers (hardness, spacing,
// angle jitter, roundness) have already been converted to 0..1, so nothing
// downstream needs to know it was Photoshop.
// ===========================================
public class AbrBrush
{
    /// <summary>
    /// Replaced by a descriptor name or an "ABR Tip N" label.
    /// </summary>
    public string name = "ABR Brush";
    public bool sampled; // true = sampled image data, false = computed shape
    public Texture2D tip; // alpha texture, white RGB + alpha
    public int diameterPx; // longest side, in pixels of the source image
    public float hardness = 1f; // 0..1
    /// <summary>
    /// Values of 0 or below make AbrImporter use 0.25.
    /// </summary>
    public float spacingFraction = -1f; // 0..1 of diameter, -1 = unspecified
    /// <summary>
    /// Copied from the descriptor; nothing in the import uses it yet.
    /// </summary>
    public float angleDeg; // image rotation
    public bool angleJitterKnown;
    public float angleJitter; // 0..1 (Photoshop stores percent)
    /// <summary>
    /// Only the v6 descriptor sets this; sampled tips keep 1.
    /// </summary>
    public float roundness = 1f; // 0..1 (minor/major)
    public bool roundnessJitterKnown;
    /// <summary>
    /// No parser code sets this or the scatter fields, so they keep their defaults.
    /// </summary>
    public float roundnessJitter; // 0..1
    public bool scatterKnown;
    public float scatter; // 0..1
    public int sourceVersion; // 1, 2 or 6
}
