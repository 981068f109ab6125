/*
 * Describes every tunable setting of the photo-to-PBR run as plain data: 13 groups, each a section
 * key, a heading, a one-line description, two flags and an ordered list of rows. Each row ties a
 * section key and field key to a label, a value kind (enum, int, float, bool, nullable float or
 * array), a range, a step, a unit and help text. Groups() builds the whole table on first use and
 * caches it. AllRows() flattens that cached table once, and Find() searches the flattened copy.
 * Because of this, array order here is the order consumers see.
 */
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Parameter schema for the photo workflow - the data behind the guide panel.
    ///
    /// Not a panel. Zero dependency on any UI or editor type, so it runs and can be tested
    /// anywhere.
    /// </summary>
    public static class PhotoParamSchema
    {
        /// <summary>
        /// Cache filled by Groups() on its first call; stays null until then and is never rebuilt
        /// afterwards.
        /// </summary>
        static PhotoParamGroup[] groups;
        /// <summary>
        /// Flattened cache filled by AllRows() from the groups cache, so it holds the same row
        /// objects, not copies.
        /// </summary>
        static PhotoParamRow[] allRows;

        /// <summary>
        /// Returns the same array instance on every call after the first, so anything a caller
        /// writes into it is seen by every later caller.
        /// </summary>
        public static PhotoParamGroup[] Groups()
        {
            // Build() runs only while the cache is null, so the row factories execute once per
            // process rather than once per query.
            if (groups == null) groups = Build();
            return groups;
        }

        /// <summary>
        /// Concatenates every group's rows into one array, in group order and then row order. For
        /// example, the five SOURCE rows fill entries 0-4 and the two OUTPUT rows fill 5-6. With
        /// the current table that gives 65 entries.
        /// </summary>
        public static PhotoParamRow[] AllRows()
        {
            // The flattening is done once; later calls skip straight to the return.
            if (allRows == null)
            {
                // Goes through Groups(), not the field, so calling AllRows() first still triggers
                // the build.
                PhotoParamGroup[] gs = Groups();
                // The first pass only counts rows, so the result array can be allocated at its
                // exact size with no resizing. A group with zero rows adds nothing.
                int n = 0;
                for (int i = 0; i < gs.Length; i++) n += gs[i].rows.Length;
                // Sized from the count just taken, so the second pass fills every slot exactly
                // once.
                allRows = new PhotoParamRow[n];
                // Write cursor shared across all groups; it ends equal to n.
                int p = 0;
                // The second pass copies rows in the same order the count pass walked them, which
                // keeps the flat order identical to the grouped order.
                for (int i = 0; i < gs.Length; i++)
                    for (int j = 0; j < gs[i].rows.Length; j++) allRows[p++] = gs[i].rows[j];
            }
            return allRows;
        }

        /// <summary>
        /// Looks up a row by both keys, because field names repeat across sections. For example,
        /// "feather" exists in both global and matte, and "mode" in output, matte, depth, metallic
        /// and alpha. Matching uses string equality, so case must match exactly.
        /// </summary>
        public static PhotoParamRow Find(string section, string field)
        {
            PhotoParamRow[] rows = AllRows();
            // A linear scan over the flat list, which is fine for a table of this size. If a key
            // pair ever appeared twice, the first in build order would win.
            for (int i = 0; i < rows.Length; i++)
                if (rows[i].section == section && rows[i].field == field) return rows[i];
            // Returns null rather than throwing when no row has that section and field, including
            // when either argument is null. Callers must check the result.
            return null;
        }

        /// <summary>
        /// The position of each builder in this array fixes the order of groups in Groups() and of
        /// rows in AllRows(). Moving one reorders both.
        /// </summary>
        static PhotoParamGroup[] Build()
        {
            // The array holds 13 groups. The pipeline consumes most of them through its own
            // parameter objects; this table only describes them.
            return new PhotoParamGroup[]
            {
                BuildGlobal(), BuildOutput(), BuildMatte(), BuildDepth(), BuildHeight(),
                BuildNormal(), BuildCurvature(), BuildAO(), BuildRoughness(), BuildToksvig(),
                BuildMetallic(), BuildAlbedo(), BuildAlpha()
            };
        }

        /// <summary>
        /// The SOURCE group describes the preparation steps applied before any map is measured.
        /// Pre-Blur is ignored below 1 px, and Pre-Blur Amount at 0 turns it off regardless of
        /// radius, so both rows must be set for either to matter.
        /// </summary>
        static PhotoParamGroup BuildGlobal()
        {
            // The section key "global" must match the section argument of every row below, because
            // Find() matches rows by that string.
            return new PhotoParamGroup("global", "SOURCE",
                "What the photo is before anything measures it.", false, false, new[]
            {
                PhotoParamRow.Enum("global", "seamless", "Seamless",
                    new[] { "off", "wrap", "make" }, new[] { "Off", "Wrap", "Make" },
                    "Off leaves the photo alone. Wrap assumes it already tiles. Make blends the " +
                    "edges so it does."),
                PhotoParamRow.Int("global", "feather", "Edge Feather", 0, 256, 1, "px",
                    "Width of the blend Make uses. In pixels of the PREPARED source, so it covers " +
                    "less of the frame at full size than on the preview."),
                PhotoParamRow.Bool("global", "flatten", "Flatten Lighting",
                    "Remove the broad light-to-dark gradient across the photo before anything is " +
                    "measured from it."),
                PhotoParamRow.Float("global", "preBlur", "Pre-Blur", 0f, 8f, 1f, "px",
                    "Softens the photo before anything measures it, which keeps sensor and JPEG " +
                    "noise out of every map below. DEAD WITHOUT Pre-Blur Amount: under 1px, or " +
                    "Amount 0, this does nothing."),
                PhotoParamRow.Float("global", "preBlurAmount", "Pre-Blur Amount", 0f, 1f, 0.01f, null,
                    "How much of the Pre-Blur is mixed back in. 0 turns Pre-Blur off no matter " +
                    "what the radius says. Color only - a cutout's alpha edge is never softened.")
            });
        }

        /// <summary>
        /// The OUTPUT group chooses the size of the finished maps. Its Size row only matters in
        /// Fixed mode.
        /// </summary>
        static PhotoParamGroup BuildOutput()
        {
            // The Size row runs from 128 to 8192 in steps of 128. Both ends are multiples of the
            // step, so the slider lands on 64 possible values.
            return new PhotoParamGroup("output", "OUTPUT",
                "How big the finished maps are.", false, false, new[]
            {
                PhotoParamRow.Enum("output", "mode", "Size Mode",
                    new[] { "source", "fixed", "fitPot" },
                    new[] { "Match Photo", "Fixed", "Nearest Power Of Two" },
                    "Match Photo keeps the source pixels. The other two resize, and every radius " +
                    "below is in pixels - so they change what each value means."),
                PhotoParamRow.Int("output", "size", "Size", 128, 8192, 128, "px",
                    "Used by Fixed. Ignored by Match Photo.")
            });
        }

        /// <summary>
        /// The MATTE group controls how the backdrop is separated from the subject. Tolerance is a
        /// 0-1 fraction in 0.01 steps, and Feather is in pixels.
        /// </summary>
        static PhotoParamGroup BuildMatte()
        {
            // The field keys "mode" and "feather" also occur in other sections, which is why
            // lookups need the "matte" section key as well.
            return new PhotoParamGroup("matte", "MATTE",
                "Keeping the background out of the measurements.", false, false, new[]
            {
                PhotoParamRow.Enum("matte", "mode", "Mode",
                    new[] { "off", "auto" }, new[] { "Off", "Auto" },
                    "Auto can misfire on one continuous surface - it took a reference target from " +
                    "0.819 correlation to 0.000 with no warning. Turn it on if you see a dark " +
                    "rim hugging the silhouette, then check the result."),
                PhotoParamRow.Float("matte", "tolerance", "Tolerance", 0f, 1f, 0.01f, null,
                    "How different from the backdrop a pixel must be to count as subject."),
                PhotoParamRow.Int("matte", "feather", "Feather", 0, 256, 1, "px",
                    "Softness of the matte edge.")
            });
        }

        /// <summary>
        /// The DEPTH group picks between brightness and a depth model for the shape. The help text
        /// warns that an absent model falls back to brightness silently.
        /// </summary>
        static PhotoParamGroup BuildDepth()
        {
            // Of all 13 groups, only this one passes true as the second flag.
            return new PhotoParamGroup("depth", "DEPTH",
                "Measuring the shape instead of guessing it from brightness.", false, true, new[]
            {
                PhotoParamRow.Enum("depth", "mode", "Mode",
                    new[] { "off", "model" }, new[] { "Off (brightness)", "Model" },
                    "Model measures 0.99 against a side-lit sphere where brightness scores " +
                    "0.12. WITH NO MODEL INSTALLED IT FALLS BACK TO BRIGHTNESS SILENTLY and the " +
                    "result still looks convincing - check the SHAPE readout, not the picture."),
                PhotoParamRow.Int("depth", "size", "Inference Size", 126, 1036, 14, "px",
                    "The square the model sees. Multiples of 14; 518 is what the shipped model " +
                    "was trained at. Bigger is slower and not automatically better.")
            });
        }

        /// <summary>
        /// The HEIGHT group holds the relief settings, with 19 rows, far more than any other group.
        /// Several rows are inert unless another is set: Level Amount needs Level Tilt, and Depth
        /// Amount needs Depth mode with a model present.
        /// </summary>
        static PhotoParamGroup BuildHeight()
        {
            // Of all 13 groups, only this one passes true as the first flag.
            return new PhotoParamGroup("height", "HEIGHT",
                "The relief every other map is derived from. Start here.", true, false, new[]
            {
                PhotoParamRow.Int("height", "detailRadius", "Detail Radius", 0, 64, 1, "px",
                    "Size of the fine detail the detail path works on. 0 lets the pipeline pick."),
                PhotoParamRow.Int("height", "lightingRadius", "Lighting Radius", 0, 512, 1, "px",
                    "What stops features all starting at the same height. Do NOT push much past " +
                    "128 with Depth on - the form scores fall (dome 0.778 at 64, 0.727 at 128, " +
                    "0.709 at 256)."),
                PhotoParamRow.Float("height", "macroAmount", "Macro Amount", 0f, 1f, 0.01f, null,
                    "How much of the broad shape is KEPT as form rather than subtracted as "
                    + "lighting. Object photos want this high."),
                PhotoParamRow.Float("height", "contrast", "Contrast", 0f, 4f, 0.01f, null,
                    "Overall strength of the finished relief."),
                PhotoParamRow.Bool("height", "invert", "Invert",
                    "Swap high for low. A carved surface photographed from the other side of the "
                    + "light needs this."),
                PhotoParamRow.Enum("height", "detilt", "Level Tilt",
                    new[] { "off", "plane", "quadratic" }, new[] { "Off", "Plane", "Quadratic" },
                    "Takes the lean out of the finished height without touching the relief. Plane "
                    + "removes a flat tilt; Quadratic also removes a bowl or dome, which is what "
                    + "vignetting and a close light leave behind. Leave it Off if the subject "
                    + "really is a slope."),
                PhotoParamRow.Float("height", "detiltAmount", "Level Amount", 0f, 1f, 0.01f, null,
                    "How much of the tilt to remove. 1 is dead level, 0 turns Level Tilt off."),
                PhotoParamRow.Float("height", "maxHeight", "Max Height Cap", 0.05f, 1f, 0.01f, null,
                    "Ceiling on the finished height; 1 is off. A hard clamp, so capped areas "
                    + "become flat plateaus and the boundary can show as a crease in the normal "
                    + "map. Prefer Level Tilt if the complaint is a lean rather than a spike."),
                PhotoParamRow.Float("height", "clip", "Clip", 0f, 0.05f, 0.001f, null,
                    "Fraction trimmed off each end before the range is normalised. Lives in the "
                    + "third decimal place - a coarser step would read as doing nothing."),
                PhotoParamRow.Float("height", "decontaminate", "Decontaminate", 0f, 1f, 0.01f, null,
                    "Uses color to tell pigment from relief. Near-monochrome subjects (stone, "
                    + "bronze) carry almost no pigment evidence, so a high value there just eats "
                    + "real detail."),
                PhotoParamRow.Float("height", "decontamBias", "Decontaminate Bias", 0f, 2f, 0.01f,
                    null, "Which way Decontaminate leans when the evidence is ambiguous."),
                PhotoParamRow.Float("height", "edgeAware", "Edge Aware", 0f, 1f, 0.01f, null,
                    "Reads backwards until measured: at 1 the guided filter treats carved grooves "
                    + "as edges worth preserving and keeps them in the MACRO term, so only 28% of "
                    + "the fine signal reaches the detail path. Buys 23% fewer silhouette halos, "
                    + "costs most of the carved detail."),
                PhotoParamRow.Float("height", "edgeThreshold", "Edge Threshold", 0f, 0.1f, 0.001f, null,
                    "How steep a change counts as an edge. Third decimal place, like Clip."),
                PhotoParamRow.Float("height", "depthAmount", "Depth Amount", 0f, 1f, 0.01f, null,
                    "How much of the form comes from the depth model. Inert while Depth is off "
                    + "or no model is installed."),
                PhotoParamRow.Float("height", "detailAmount", "Detail Amount", 0f, 2f, 0.01f, null,
                    "Strength of the fine detail laid over the form."),
                PhotoParamRow.Enum("height", "detailMode", "Detail Mode",
                    new[] { "highpass", "integrate" }, new[] { "Highpass", "Integrate" },
                    "Integrate scores 0.878 against true relief where highpass scores 0.019 - it "
                    + "is the entire case for this engine. It also rounds things off: integrated "
                    + "relief carries about 30x less high-frequency energy."),
                PhotoParamRow.Float("height", "microAmount", "Micro Amount", 0f, 2f, 0.01f, null,
                    "IF THE CARVED DETAIL LOOKS LIKE A SMOOTH BLOB, RAISE THIS BEFORE ANYTHING "
                    + "ELSE. It is the price Integrate charges for its rounding."),
                PhotoParamRow.NullableFloat("height", "lightAzimuth", "Light Direction",
                    0f, 360f, 1f, "deg",
                    "Which way the light came from. AUTO estimates it from the lighting ramp, and "
                    + "auto is not a missing value - set this by hand only when the estimate is "
                    + "visibly wrong."),
                PhotoParamRow.Int("height", "edgeFade", "Edge Fade", 0, 256, 1, "px",
                    "Relief faded off at the frame border. IN PIXELS: 12px covers far less of the "
                    + "frame at full size than on the preview.")
            });
        }

        /// <summary>
        /// The NORMAL group turns height into surface directions. It has a strength from 0 to 8 and
        /// independent flips for the green (Y) and red (X) channels.
        /// </summary>
        static PhotoParamGroup BuildNormal()
        {
            // Flip X is written on a single line because its help text is short; it is a Bool row
            // like Flip Y.
            return new PhotoParamGroup("normal", "NORMAL",
                "The height turned into surface directions.", false, false, new[]
            {
                PhotoParamRow.Float("normal", "strength", "Strength", 0f, 8f, 0.01f, null,
                    "How pronounced the bumps read when lit."),
                PhotoParamRow.Bool("normal", "flipY", "Flip Y",
                    "Green channel direction. IF EVERY BUMP LIGHTS INSIDE-OUT while looking "
                    + "otherwise correct, this is the control - and check the row-order note in "
                    + "the port plan before assuming it is the cause."),
                PhotoParamRow.Bool("normal", "flipX", "Flip X", "Red channel direction.")
            });
        }

        /// <summary>
        /// The CURVATURE group describes a map that, per its description, feeds AO and roughness.
        /// Its radius minimum is 1, not 0, unlike the height and roughness detail radii.
        /// </summary>
        static PhotoParamGroup BuildCurvature()
        {
            // Amount runs from 0 to 16 in steps of 0.1, giving 160 increments; this is a coarser
            // step than the 0.01 used by most float rows.
            return new PhotoParamGroup("curvature", "CURVATURE",
                "Where the surface bends. Feeds AO and roughness.", false, false, new[]
            {
                PhotoParamRow.Int("curvature", "radius", "Radius", 1, 32, 1, "px",
                    "Scale of bend that counts."),
                PhotoParamRow.Float("curvature", "amount", "Amount", 0f, 16f, 0.1f, null,
                    "Strength of the curvature signal.")
            });
        }

        /// <summary>
        /// The AO group sets ambient occlusion. Radii is an integer-array row with a unit but no
        /// range or step, so its help text marks it read-only.
        /// </summary>
        static PhotoParamGroup BuildAO()
        {
            // Floor is the lowest darkness allowed, as a 0-1 fraction, so a Floor of 0.2 keeps
            // crevices at 0.2 or above rather than black.
            return new PhotoParamGroup("ao", "AMBIENT OCCLUSION",
                "Contact shadow in the crevices.", false, false, new[]
            {
                PhotoParamRow.IntArray("ao", "radii", "Radii", "px",
                    "Three sampling scales, small to large. Read-only here; a per-element editor "
                    + "is a later slice."),
                PhotoParamRow.Float("ao", "strength", "Strength", 0f, 4f, 0.01f, null,
                    "How dark the occlusion goes."),
                PhotoParamRow.Float("ao", "floor", "Floor", 0f, 1f, 0.01f, null,
                    "The darkest value allowed. Stops crevices going to black.")
            });
        }

        /// <summary>
        /// The ROUGHNESS group holds six rows. Range is a float array with no unit and no bounds,
        /// and Base is the only row in the schema with .Json("base") chained on.
        /// </summary>
        static PhotoParamGroup BuildRoughness()
        {
            // Detail Radius here uses the field key "detailRadius", the same key as in HEIGHT, so
            // the section key is what tells the two apart.
            return new PhotoParamGroup("roughness", "ROUGHNESS",
                "How scattered the reflections are.", false, false, new[]
            {
                PhotoParamRow.Int("roughness", "detailRadius", "Detail Radius", 0, 64, 1, "px",
                    "Scale of the surface texture read as roughness."),
                PhotoParamRow.Float("roughness", "baseValue", "Base", 0f, 1f, 0.01f, null,
                    "The value everything else varies around.").Json("base"),
                PhotoParamRow.Float("roughness", "detailAmount", "Detail Amount", 0f, 2f, 0.01f, null,
                    "How much the surface texture varies the roughness."),
                PhotoParamRow.Float("roughness", "highlightAmount", "Highlight Amount", 0f, 1f, 0.01f, null,
                    "How much a bright specular patch in the photo is read as SMOOTH."),
                PhotoParamRow.FloatArray("roughness", "range", "Range", null,
                    "The low and high clamp. Read-only here; a per-element editor is a later slice."),
                PhotoParamRow.Bool("roughness", "invert", "Invert", "Swap rough for smooth.")
            });
        }

        /// <summary>
        /// The TOKSVIG group raises roughness where normal detail exceeds what a pixel footprint of
        /// 1 to 16 px can show.
        /// </summary>
        static PhotoParamGroup BuildToksvig()
        {
            // Power runs from 0.25 to 8 in 0.05 steps. Its minimum is above zero, unlike Amount's
            // minimum of 0.
            return new PhotoParamGroup("toksvig", "TOKSVIG",
                "Roughness raised where the normal map has more detail than the pixels can hold.",
                false, false, new[]
            {
                PhotoParamRow.Int("toksvig", "footprint", "Footprint", 1, 16, 1, "px",
                    "How wide a neighbourhood counts as one shading sample."),
                PhotoParamRow.Float("toksvig", "amount", "Amount", 0f, 2f, 0.01f, null,
                    "How much of the correction is applied."),
                PhotoParamRow.Float("toksvig", "power", "Power", 0.25f, 8f, 0.05f, null,
                    "Curve on the correction.")
            });
        }
        /// <summary>
        /// The METALLIC group chooses among off, uniform and auto. Uniform Value is used only by
        /// Uniform, the two thresholds only by Auto, and Softness is described as inert while
        /// Binary is on.
        /// </summary>
        static PhotoParamGroup BuildMetallic()
        {
            // The mode keys are "off", "uniform" and "auto", shown as "Off", "Uniform" and "Auto".
            // The two arrays are paired by index, so both must keep the same order and length.
            return new PhotoParamGroup("metallic", "METALLIC",
                "Which parts are bare metal.", false, false, new[]
            {
                PhotoParamRow.Enum("metallic", "mode", "Mode",
                    new[] { "off", "uniform", "auto" }, new[] { "Off", "Uniform", "Auto" },
                    "Off writes nothing. Uniform makes the whole surface one value. Auto guesses "
                    + "from color and brightness."),
                PhotoParamRow.Float("metallic", "uniformValue", "Uniform Value", 0f, 1f, 0.01f, null,
                    "Used by Uniform. A MID value is the only one that can catch a color-space "
                    + "round trip; 0 and 1 are fixed points."),
                PhotoParamRow.Float("metallic", "satThreshold", "Saturation Threshold",
                    0f, 1f, 0.01f, null,
                    "Used by Auto. Metal is near-neutral, so anything more colorful than this is "
                    + "treated as not metal."),
                PhotoParamRow.Float("metallic", "threshold", "Brightness Threshold",
                    0f, 1f, 0.01f, null, "Used by Auto. Above this brightness reads as metal."),
                PhotoParamRow.Float("metallic", "softness", "Softness", 0f, 1f, 0.01f, null,
                    "How gradual the crossing of the threshold is. Inert while Binary is on."),
                PhotoParamRow.Bool("metallic", "binary", "Binary",
                    "Force every texel fully metal or fully not. Physically the honest answer for "
                    + "most surfaces.")
            });
        }

        /// <summary>
        /// The ALBEDO group sets delighting and color. Delight Radius allows 0-512 px, the same
        /// span as the height Lighting Radius, and Saturation runs to 2, so values above 1 boost
        /// color.
        /// </summary>
        static PhotoParamGroup BuildAlbedo()
        {
            // All four rows carry the "albedo" section key that Find() matches on.
            return new PhotoParamGroup("albedo", "ALBEDO",
                "The color, with the light taken back out of it.", false, false, new[]
            {
                PhotoParamRow.Int("albedo", "delightRadius", "Delight Radius", 0, 512, 1, "px",
                    "Scale of the lighting removed. Broad enough to be lighting, not so broad it "
                    + "eats real color variation."),
                PhotoParamRow.Float("albedo", "delightAmount", "Delight Amount", 0f, 1f, 0.01f, null,
                    "How much of that lighting is removed."),
                PhotoParamRow.Float("albedo", "highlightFix", "Highlight Fix", 0f, 1f, 0.01f, null,
                    "Pulls blown-out specular patches back toward the surrounding color."),
                PhotoParamRow.Float("albedo", "saturation", "Saturation", 0f, 2f, 0.01f, null,
                    "Color intensity of the finished albedo.")
            });
        }

        /// <summary>
        /// The ALPHA group decides what is cut out. Threshold applies to Brightness mode, while Key
        /// Color and Key Tolerance belong to Chroma Key. Key Color is a float array read as R, G, B
        /// in 0-1.
        /// </summary>
        static PhotoParamGroup BuildAlpha()
        {
            // The value key "luminance" is paired with the label "Brightness", so stored values
            // and shown labels differ here. The value array is the one to use when matching saved
            // settings.
            return new PhotoParamGroup("alpha", "ALPHA",
                "What is cut out entirely.", false, false, new[]
            {
                PhotoParamRow.Enum("alpha", "mode", "Mode",
                    new[] { "off", "luminance", "chromaKey" },
                    new[] { "Off", "Brightness", "Chroma Key" },
                    "Brightness cuts by how dark a pixel is. Chroma Key cuts by how close it is to "
                    + "Key Color."),
                PhotoParamRow.Float("alpha", "threshold", "Threshold", 0f, 1f, 0.01f, null,
                    "Used by Brightness. Darker than this is cut."),
                PhotoParamRow.Float("alpha", "softness", "Softness", 0f, 1f, 0.01f, null,
                    "How gradual the cut edge is."),
                PhotoParamRow.Bool("alpha", "invert", "Invert",
                    "Keep what would have been cut and cut what would have been kept."),
                PhotoParamRow.FloatArray("alpha", "keyColor", "Key Color", null,
                    "The color Chroma Key removes, as R G B in 0-1. Read-only here; a color picker "
                    + "is a later slice."),
                PhotoParamRow.Float("alpha", "keyTolerance", "Key Tolerance", 0f, 1f, 0.01f, null,
                    "How close to Key Color still counts as background."),
                PhotoParamRow.Int("alpha", "despeckle", "Despeckle", 0, 16, 1, "px",
                    "Removes isolated specks left in the cut-out.")
            });
        }
    }
}
