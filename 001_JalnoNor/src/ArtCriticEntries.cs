/*
 * Supplies the fixed reference text for the Art Critic's inspection views. Build makes eight Block
 * objects, one for each ArtCriticView except Off. Each Block pairs a view with its title, button
 * name, summary and detail text, and with flags for the legend ramp and the inline controls that
 * go with it. Nothing is cached: every call creates new objects, so a caller can change what it
 * gets without touching later results.
 */
using System.Collections.Generic;

/// <summary>
/// The reference blocks under the Art Critic's findings: one per inspection view, saying what the
/// view shows and how to read it, with the legend and controls that belong to it.
/// </summary>
public static class ArtCriticEntries
{
    /// <summary>The inline controls a block carries.</summary>
    public enum Controls
    {
        /// <summary>
        /// Default for blocks with no inline controls. Four blocks keep it: Value map, Contrast
        /// map, Edge map and Grayscale.
        /// </summary>
        None,
        /// <summary>
        /// Each of the other four values is used by exactly one block: the Isolate, Group, Squint
        /// and Expand views, in that order.
        /// </summary>
        IsolateBand,
        GroupLevels,
        SquintSize,
        ExpandAmount
    }

    /// <summary>One view's block of text, its button and its controls.</summary>
    public class Block
    {
        public string title;
        public string buttonName;
        /// <summary>
        /// Links the block to its inspection view. Build gives each non-Off view exactly one block,
        /// so a view can be matched to its text by searching the list for it.
        /// </summary>
        public ArtCriticView view;
        /// <summary>
        /// A one-sentence statement of what the view shows. The longer detail text explains how to
        /// read it.
        /// </summary>
        public string summary;
        /// <summary>Read before the detail; empty for none.</summary>
        public string caution = "";
        public string detail;
        /// <summary>
        /// Only the Value map block sets this flag, matching its ten value bands.
        /// </summary>
        public bool showsValueRamp;
        /// <summary>
        /// Only the Contrast map block sets this flag. No block sets both ramp flags.
        /// </summary>
        public bool showsHeatRamp;
        /// <summary>
        /// Left as None unless the block's initializer sets it. This is why the Value map, Contrast
        /// map, Edge map and Grayscale blocks show no inline controls.
        /// </summary>
        public Controls controls = Controls.None;
    }

    public static List<Block> Build()
    {
        // The blocks follow the enum's order from FalseColor (1) to Expand (8), so the block at
        // index k holds the view whose value is k + 1. For example, index 3 is Contrast (4).
        return new List<Block>
        {
            new Block
            {
                // The only block with showsValueRamp set. Its caution stays at the empty default,
                // as on every block except the Range expander.
                title = "Value map", buttonName = "art-critic-view-falsecolor", view = ArtCriticView.FalseColor, showsValueRamp = true,
                summary = "Every pixel coloured by its value alone, in ten bands from black to white.",
                detail = "Colour hides value. With hue taken away and each band given its own colour, the shape of the light reads at a glance: " +
                         "where the darks pool, where the lights are, and whether a form turns through several bands or sits in one."
            },
            new Block
            {
                title = "Isolate a band", buttonName = "art-critic-view-isolate", view = ArtCriticView.Isolate, controls = Controls.IsolateBand,
                summary = "Only the values inside one band are shown; the rest of the image is dimmed away.",
                detail = "Slide the band through the range, or let it sweep, to see which parts of the model share a value. " +
                         "Shapes that light up together read as one mass from a distance, whatever their colour."
            },
            new Block
            {
                title = "Group into levels", buttonName = "art-critic-view-group", view = ArtCriticView.Group, controls = Controls.GroupLevels,
                summary = "The values posterized into a few flat steps.",
                detail = "Three to five values are all a design needs to hold together. If the image still reads at three levels, " +
                         "the big shapes are working; if it turns to mush, the structure is living in the detail."
            },
            new Block
            {
                title = "Contrast map", buttonName = "art-critic-view-contrast", view = ArtCriticView.Contrast, showsHeatRamp = true,
                summary = "Local contrast as heat: hot where values change quickly, cold where they are flat.",
                detail = "The eye is pulled to the hottest area first. Compare where the heat is with where the subject is, " +
                         "and look for cold patches on forms that are meant to turn."
            },
            new Block
            {
                title = "Edge map", buttonName = "art-critic-view-edges", view = ArtCriticView.Edges,
                summary = "Where the value changes sharply enough to read as an edge, hard edges brighter than soft ones.",
                detail = "A mix of hard, soft and lost edges gives depth and a place to look. Edges that are all the same weight flatten the image."
            },
            new Block
            {
                title = "Squint test", buttonName = "art-critic-view-squint", view = ArtCriticView.Squint, controls = Controls.SquintSize,
                summary = "The image shrunk to a thumbnail and blown back up, the way squinting throws detail away.",
                detail = "What survives the squint is what reads from across a room or at icon size. If the model reads the same " +
                         "with the detail gone, the detail was decoration; if it falls apart, the detail was holding it up."
            },
            new Block
            {
                title = "Grayscale", buttonName = "art-critic-view-grayscale", view = ArtCriticView.Grayscale,
                summary = "The image with its colour removed, at perceptual lightness.",
                detail = "Switch the source to Paint only to see the base color without the lighting, and compare the two: " +
                         "range that exists in the paint but not in the lit view is being flattened by the lights."
            },
            new Block
            {
                title = "Range expander", buttonName = "art-critic-view-expand", view = ArtCriticView.Expand, controls = Controls.ExpandAmount,
                summary = "A preview of the image stretched to the full value range, from the measured 5th and 95th percentiles.",
                caution = "Preview only. Nothing is painted and no layer is touched.",
                detail = "Slide the amount back to zero to compare with the original. If the stretched version reads better, " +
                         "the paint or the lighting has room to widen."
            }
        };
    }
}
