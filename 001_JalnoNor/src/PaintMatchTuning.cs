using UnityEngine;

// Tuning for the paint picker's colour-match blend (PaintColorMatch.MatchScore).
//
// PaintColorMatch.MatchScore = weighted CIEDE2000 + ChromaGapPenalty * |ΔC*_ab|.
public static class PaintMatchTuning
{
    // Sharma 2005 kL/kC/kH.
    public static float LightnessWeight = 2.0f;
    public static float ChromaWeight = 0.6f;
    public static float HueWeight = 0.8f;

    // How hard a chroma MISMATCH (one colour near-grey, the other vivid) counts against a match.
    // A straight linear term on |ΔC*_ab| in CIE L*a*b* chroma, added to the CIEDE2000 score,
    // so 0 means "no penalty" and larger matters more.
    public static float ChromaGapPenalty = 0.25f;
}
