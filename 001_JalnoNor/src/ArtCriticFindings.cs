/*
 * Turns measurements of a lit snapshot, and of an unlit albedo snapshot when one is valid, into
 * findings that each carry a headline, the measured numbers, an explanation of when the reading
 * matters, and an inspection view to open. Build runs fixed threshold checks in order (framing,
 * range, where the values cluster, local contrast, edges, then the paint-versus-light comparison)
 * and appends a finding for each one that trips, so the list order follows the order of the
 * checks. Attribution gives a one-line summary using the same gap threshold as Build. Both methods
 * are static, keep no state, and read only the two readings passed in.
 */
using System.Collections.Generic;
using UnityEngine;

// ==========================================================================
//  ArtCriticFindings
// ==========================================================================
//  The readings are evidence, not a critique. A critique is a statement
//  about the IMAGE: its range, where the weight is, where the contrast is,
//  whether the detail still carries. This file writes those statements.
//
//  Every finding is written as a choice the author LOOKS UP and LEAVES
//  STANDING when it was deliberate:
//
//      "A flat background plane is right. A flat chest is a miss."
//
//  Findings are plain data, built from two readings. The UI that shows
//  them lives elsewhere; this file only decides WHAT to say and WHERE to
//  point it.
// ==========================================================================
public static class ArtCriticFindings
{
    /// <summary>
    /// Threshold on the 5th-to-95th percentile spread, in value points of 0..100. Below it the
    /// range finding fires, and at or above it the broad-but-flat finding is allowed, so those two
    /// never appear together.
    /// </summary>
    public const float CompressedRange = 30f;   // percentile spread, points
    public const float FlatCellContrast = 12f;  // mean patch spread, points
    /// <summary>
    /// Share of the model, in percent, that has to sit in the bottom or top third before the image
    /// counts as weighted to one end.
    /// </summary>
    public const float HeavyMassShare = 70f;       // % of the model in one zone
    public const float MassBandNarrow = 32f;       // value points
    /// <summary>
    /// Used in both directions: paint wider than lit by this much, or lit wider than paint by this
    /// much.
    /// </summary>
    public const float AttributionGap = 14f;       // points the two readings differ by
    public const float HardEdgeShare = 78f;     // % of detected edges that are hard
    public const float BusyEdgeShare = 26f;     // % of the model that carries an edge
    public const float DarkAlbedo = 12f;        // median, points
    public const float BrightAlbedo = 92f;      // median, points
    public const float TinyCoverage = 0.04f;    // fraction of the view the model fills

    /// <summary>
    /// Turn two readings into findings: framing first, then range, then
    /// where the weight is, then where the contrast is, then the edges, and
    /// the paint last.
    /// Pass null (or an invalid reading) for a missing albedo reading.
    /// </summary>
    public static List<ArtCriticFinding> Build(ArtCriticReading lit, ArtCriticReading albedo)
    {
        // Stays empty when the lit reading is missing or invalid, because every check below reads
        // it.
        var found = new List<ArtCriticFinding>();
        if (lit == null || !lit.valid) return found;
        // A missing or invalid albedo reading only skips the last group of checks.
        bool hasAlbedo = albedo != null && albedo.valid;

        // Coverage is a fraction and Pct expects percent, so it is scaled by 100: 0.03 becomes "3
        // percent".
        if (lit.coverage < TinyCoverage)
        {
            found.Add(new ArtCriticFinding(
                "Small in frame",
                "The model covers " + Pct(lit.coverage * 100f) +
                " of the view, so every number below is measured from a small number of pixels.",
                "Readings from a small subject are noisy, and fine value structure that exists on the model " +
                "may simply not be present in this snapshot to be measured. Framing the model larger and " +
                "analyzing again gives the rest of this panel more to work with.",
                ArtCriticView.Off, ""));
        }

        if (lit.effectiveRange < CompressedRange)
        {
            found.Add(new ArtCriticFinding(
                "Compressed value range",
                "The lit view spans " + Val(lit.effectiveRange) + " points of value between its 5th and 95th " +
                "percentiles (" + Val(lit.p05) + " to " + Val(lit.p95) + "), which reads as " + lit.rangeWord + ".",
                "A narrow range gives form separation and depth less to work with, and it is the first thing " +
                "that disappears when an image is viewed small or in poor light. It is also exactly what fog, " +
                "overcast light, a limited palette and a deliberately soft look all measure as, so a narrow " +
                "range is only worth acting on if the flatness is not the intent.",
                ArtCriticView.FalseColor, "Show the value map",
                false, ArtCriticView.Expand, "Try a wider range"));
        }

        // Only one of clustered, shadow-weighted or light-weighted can fire, and clustered takes
        // precedence. Example: massPct 65 with a band from 40 to 68 is 28 points wide, which is
        // within 32, so it reports clustered even if shadowPct is also high. The 60 percent gate
        // here is a literal, separate from HeavyMassShare.
        if (lit.massPct >= 60f && lit.massHigh - lit.massLow <= MassBandNarrow)
        {
            found.Add(new ArtCriticFinding(
                "Values clustered",
                Pct(lit.massPct) + " of the model falls between value " + Val(lit.massLow) +
                " and " + Val(lit.massHigh) + ".",
                "When most of an image occupies one narrow band, the areas that fall outside it carry all " +
                "of the reading. That can be exactly the plan - it is how a single lit face in a dark " +
                "interior works - or it can be a midtone mass nobody chose. The value map says which, " +
                "because it says WHERE the band is rather than only how wide it is.",
                ArtCriticView.FalseColor, "Show the value map",
                false, ArtCriticView.Expand, "Try a wider range"));
        }
        else if (lit.shadowPct >= HeavyMassShare)
        {
            found.Add(new ArtCriticFinding(
                "Weighted to the shadows",
                Pct(lit.shadowPct) + " of the model sits below value 33.",
                "A shadow-weighted image holds together on a bright screen and loses its darkest separations " +
                "on a dim one, and in an engine it will lose more. Isolating the bottom of the range shows " +
                "how much structure is actually living down there.",
                ArtCriticView.Isolate, "Isolate the darks",
                false, ArtCriticView.Expand, "Try a wider range"));
        }
        else if (lit.highPct >= HeavyMassShare)
        {
            found.Add(new ArtCriticFinding(
                "Weighted to the lights",
                Pct(lit.highPct) + " of the model sits above value 66.",
                "A light-weighted image has its separations crowded into the top of the range, where a " +
                "display has the least room to show them, and any additional light in an engine pushes " +
                "them together further.",
                ArtCriticView.Isolate, "Isolate the lights",
                false, ArtCriticView.Expand, "Try a wider range"));
        }

        // A mean local contrast of zero or less is treated as not measured and skips both
        // local-contrast findings. Example: range 50 with an average patch of 8 fires, and range
        // 25 with patch 8 does not, because the compressed-range finding already covers it.
        if (lit.meanLocalContrast > 0f && lit.meanLocalContrast < FlatCellContrast && lit.effectiveRange >= CompressedRange)
        {
            found.Add(new ArtCriticFinding(
                "Broad overall, flat up close",
                "The whole model spans " + Val(lit.effectiveRange) + " points of value, but the average patch " +
                "of it spans only " + Val(lit.meanLocalContrast) + ".",
                "This is the split a histogram cannot show: the range is being supplied by a few widely " +
                "separated areas while each individual form stays flat. It is what an image looks like when " +
                "the big shapes were designed and the forms inside them were filled rather than modelled.",
                ArtCriticView.Contrast, "Show the contrast map"));
        }

        // Does not depend on the overall range, so it can appear alongside either the compressed
        // or the broad finding.
        if (lit.meanLocalContrast > 0f && lit.flattestContrast < 6f)
        {
            found.Add(new ArtCriticFinding(
                "A flat region",
                "The flattest patch of the model spans " + Val(lit.flattestContrast) + " points of value.",
                "A region that flat carries no form information at all. On a background plane, a decal or " +
                "an unlit interior that is correct; on a curved surface it means the curve is not being " +
                "described by the paint or by the light reaching it.",
                ArtCriticView.Contrast, "Show the contrast map"));
        }

        // Needs both a positive contrast and a non-empty location phrase, because the phrase is
        // inserted straight into the sentence.
        if (lit.focalContrast > 0f && !string.IsNullOrEmpty(lit.focalWhere))
        {
            found.Add(new ArtCriticFinding(
                "Strongest contrast",
                "The highest local contrast in the frame is " + lit.focalWhere + ", at " +
                Val(lit.focalContrast) + " points across one patch.",
                "The eye goes to the strongest contrast before it goes anywhere else and before the viewer " +
                "decides anything. If that is not where the subject is, the image is pointing somewhere its " +
                "author is not.",
                ArtCriticView.Contrast, "Show the contrast map"));
        }

        // The 2 percent edge floor keeps the hard-edge share from being judged on a handful of
        // edge pixels.
        if (lit.edgePct >= 2f && lit.hardEdgePct >= HardEdgeShare)
        {
            found.Add(new ArtCriticFinding(
                "Edges nearly all hard",
                Pct(lit.hardEdgePct) + " of the detected edges are hard rather than soft.",
                "Uniform edge treatment removes one of the main ways depth is signalled - near and in focus " +
                "reads hard, far and out of focus reads soft - and it is the most common tell after a " +
                "compressed value range. Hard-edged styles, cel shading and hard-surface subjects measure " +
                "this way on purpose.",
                ArtCriticView.Edges, "Show the edge map"));
        }

        // Independent of the hard-edge check, so a busy model with mostly hard edges gets both
        // findings.
        if (lit.edgePct >= BusyEdgeShare)
        {
            found.Add(new ArtCriticFinding(
                "Detail everywhere",
                Pct(lit.edgePct) + " of the model carries a detectable edge.",
                "Detail spread evenly over a surface gives a viewer no place to rest and no hierarchy to " +
                "follow, and it is the work most likely to vanish at distance. The squint test is the " +
                "quickest check: if the image reads the same with the detail thrown away, the detail was " +
                "not carrying it.",
                ArtCriticView.Squint, "Run the squint test"));
        }

        if (hasAlbedo)
        {
            // Positive when the paint alone spans more than the lit view. Example: albedo 60 and
            // lit 40 gives 20, which is at least 14, so the first branch fires. Anything strictly
            // between -14 and 14 adds neither finding.
            float gap = albedo.effectiveRange - lit.effectiveRange;
            if (gap >= AttributionGap)
            {
                found.Add(new ArtCriticFinding(
                    "The lighting is flattening the paint",
                    "The paint on its own spans " + Val(albedo.effectiveRange) + " points of value. Lit, it " +
                    "spans " + Val(lit.effectiveRange) + ".",
                    "The range is in the base color and the lighting is compressing it on the way to the " +
                    "screen. That points at the light rig rather than at the painting: the separation you " +
                    "painted exists and is not reaching the viewer.",
                    ArtCriticView.Grayscale, "Compare in grayscale"));
            }
            else if (gap <= -AttributionGap)
            {
                found.Add(new ArtCriticFinding(
                    "The range is coming from the lights",
                    "Lit, the model spans " + Val(lit.effectiveRange) + " points of value. The paint on its " +
                    "own spans " + Val(albedo.effectiveRange) + ".",
                    "Most of the separation on screen is being supplied by this light rig rather than by the " +
                    "base color. That is normal and often correct - it is what lighting is for - but it means " +
                    "the model will read differently, and flatter, under any other lighting, which is what it " +
                    "will meet in an engine.",
                    ArtCriticView.Grayscale, "Compare in grayscale"));
            }

            // Checked whatever the gap was, so it can follow either attribution finding or stand
            // alone.
            if (albedo.effectiveRange >= 55f && albedo.meanLocalContrast >= 18f)
            {
                found.Add(new ArtCriticFinding(
                    "Shading may be in the base color",
                    "With the lights removed the paint still spans " + Val(albedo.effectiveRange) + " points " +
                    "of value, with " + Val(albedo.meanLocalContrast) + " points across the average patch.",
                    "Gradients shaped like lighting inside a base color get multiplied by real lighting again " +
                    "at render time, which doubles shadows and flattens the surfaces that were meant to catch " +
                    "light. It is the usual first surprise moving from 2D painting to PBR. Painted material " +
                    "variation, dirt, wear and printed markings all measure the same way and are not this.",
                    ArtCriticView.Grayscale, "Look at the paint alone", true));
            }

            // The dark and bright medians exclude each other, and a median between 12 and 92 adds
            // nothing.
            if (albedo.median <= DarkAlbedo)
            {
                found.Add(new ArtCriticFinding(
                    "Base color darker than charcoal",
                    "The median value of the paint alone is " + Val(albedo.median) + ".",
                    "Very few real materials reflect that little light - fresh charcoal is about the floor - so a " +
                    "base color this dark tends to go black and featureless under any lighting that is not " +
                    "aimed straight at it.",
                    ArtCriticView.Grayscale, "Look at the paint alone", true));
            }
            else if (albedo.median >= BrightAlbedo)
            {
                found.Add(new ArtCriticFinding(
                    "Base color brighter than snow",
                    "The median value of the paint alone is " + Val(albedo.median) + ".",
                    "Fresh snow is near the top of what real materials reflect. Above it there is no headroom " +
                    "left for a highlight to be brighter than the surface, so lit forms tend to blow out into " +
                    "one flat white shape.",
                    ArtCriticView.Grayscale, "Look at the paint alone", true));
            }
        }

        // Can come back empty even for a valid reading when no threshold was crossed.
        return found;
    }

    /// <summary>
    /// One line comparing the lit value range with that of the paint alone:
    /// paint, light, or both.
    /// </summary>
    public static string Attribution(ArtCriticReading lit, ArtCriticReading albedo)
    {
        // An empty string lets the caller show nothing when there is no lit reading, while a
        // missing albedo still gets an explanatory sentence.
        if (lit == null || !lit.valid) return "";
        if (albedo == null || !albedo.valid)
            return "Paint and light could not be compared for this snapshot - the unlit pass found nothing to measure.";

        float gap = albedo.effectiveRange - lit.effectiveRange;
        // Shared prefix, so every outcome states both spreads before it judges them.
        string spread = "Lit " + Val(lit.effectiveRange) + " points, paint alone " + Val(albedo.effectiveRange) + " points. ";

        // The same cut as Build: with lit 30 and paint 50, the gap of 20 blames the lighting for
        // compressing the paint.
        if (gap >= AttributionGap)
            return spread + "The separation is in the paint and the lighting is compressing it.";
        if (gap <= -AttributionGap)
            return spread + "The separation is coming from the lighting rather than from the paint.";
        // Reached when the gap is strictly inside ±14, for example lit 40 and paint 45.
        return spread + "Paint and lighting are contributing about equally to the value range.";
    }

    /// <summary>
    /// Uses the magnitude, so negative values keep a decimal too: 7.25 gives "7.3", -5 gives
    /// "-5.0", and 47.6 gives "48".
    /// </summary>
    private static string Val(float v)
    {
        // Integers read cleaner; keep one decimal below 10.
        return Mathf.Abs(v) < 10f ? v.ToString("0.0") : Mathf.RoundToInt(v).ToString();
    }

    private static string Pct(float v)
    {
        // Only values below 1 keep a decimal: 0.6 gives "0.6 percent" and 3.4 gives "3 percent".
        // Negative inputs also take the decimal branch.
        return v < 1f ? v.ToString("0.0") + " percent" : Mathf.RoundToInt(v).ToString() + " percent";
    }
}
