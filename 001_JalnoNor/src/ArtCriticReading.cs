using UnityEngine;

// ==========================================================================
//  ArtCriticReading
// ==========================================================================
//  What a snapshot MEASURES, as data. Kept out of the panel because the
//  reading is not UI - it is arithmetic over a texture.
// ==========================================================================
public class ArtCriticReading
{
    public bool valid;
    public int sampleCount;

    /// <summary>Reason the last analysis failed, or "".</summary>
    public string invalidReason = "Nothing has been analyzed yet.";

    // Coverage - how much of the view the model actually occupies.
    public float coverage;

    // Histogram
    public int[] histogram = new int[0];
    public int binCount;
    public float median;
    public float p05;          // points, 0..100
    public float p95;          // points, 0..100
    /// <summary>
    /// Example: p05 20 and p95 65 give 45. A few outlying pixels at either end do not widen it.
    /// </summary>
    public float effectiveRange; // p95 - p05
    public float shadowPct;    // share of the model in 0..33
    public float midPct;       // share in 33..66
    public float highPct;      // share in 66..100
    public float massLow;      // the fullest band of values,
    public float massHigh;     //  not the fixed thirds above
    public float massPct;

    // Local contrast
    public float meanLocalContrast; // average patch spread, points
    /// <summary>
    /// Used only when meanLocalContrast is above zero; the findings treat a zero mean as "not
    /// measured".
    /// </summary>
    public float flattestContrast;
    public float flattestX;
    public float flattestY;

    // The focal read - where the image would pull the viewer's eye
    public float focalContrast;
    public float focalX;
    public float focalY;
    /// <summary>
    /// An empty string suppresses the strongest-contrast finding even when focalContrast is set.
    /// </summary>
    public string focalWhere = "";

    // Edges
    public float edgePct;
    /// <summary>
    /// A percentage of the detected edges, not of the model, unlike edgePct.
    /// </summary>
    public float hardEdgePct;

    // Descriptions stored as words.
    public string sourceLabel = "";
    public string rangeWord = "";
}
