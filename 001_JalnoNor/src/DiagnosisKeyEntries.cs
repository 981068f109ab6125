/*
 * Builds the Diagnosis tab's reference entries afresh on each call to Build. There is one Block
 * per Action value, and each carries a title, a button name, a one-line summary, a long detail
 * text, an optional caution and the Swatches that pair a PaintIssueKind with the words explaining
 * it. Build creates and fills the blocks in list order, then passes the finished list to
 * AppendWhiteNote. That method closes every block's detail with a paragraph on what white means,
 * chosen by the block's ramp flags. Nothing is stored between calls, so each caller owns the
 * blocks it receives and can change them without affecting anyone else's copy.
 */
using System.Collections.Generic;

/// <summary>
/// The Diagnosis tab's answers: what each check paints, and what a face of that color means.
/// In this tab that is the whole manual, because "white" and "red" only become answers when
/// the manual can say which check they belong to.
///
/// What a check does NOT catch is said where it matters too. A tool that cannot catch something
/// and stays quiet about it is the bug report this is here to prevent.
/// </summary>
public static class DiagnosisKeyEntries
{
    /// <summary>
    /// Returns eleven blocks, one for each Action value, in this order: Issues, Flipped Normals,
    /// One-Sided, Normal Map Faults, Normal Directions, Surface Directions, Normal Noise,
    /// Unpainted, Hidden, Unlit, Texel Density. That order is set only by the sequence of Add calls
    /// and differs from the enum's declaration order. For example, Action.Hidden is the enum's
    /// second value but sits ninth in the list, so an enum value cannot be used as a list index.
    /// </summary>
    public static List<Block> Build()
    {
        // Each call allocates new Block and Swatch objects, so two callers never share a block,
        // and one caller editing a detail string leaves the other's list untouched.
        List<Block> blocks = new List<Block>();

        // Issues carries three swatches, more than any other block in the list; the four ramp
        // views carry none.
        Block issues = new Block();
        issues.action = Action.Issues;
        issues.title = "Issues";
        issues.buttonName = "paint-issues-btn";
        issues.summary = "Faults in the mesh itself.";
        // Paragraphs inside every detail string are separated by a blank line, written as two
        // newlines. AppendWhiteNote relies on that convention by starting its own note the same
        // way.
        issues.detail =
            "Walks every polygon looking for faults and paints the three below, each a different " +
            "color. This is the one to run on a model you did not build yourself, before you spend " +
            "an afternoon painting it. Not everything it marks is a bug - overlapping UVs are normal " +
            "on plenty of good models - so it reports what is TRUE and lets you decide.\n\n" +
            "THE FIRST TWO COLORS ARE DRAWN ON THE MESH, NOT ON THE LAYER, and that is not a style " +
            "choice. Both of them mean \"this face has no area on the texture\" - so there is nowhere " +
            "for their paint to go, and for a long time they were counted in this window and invisible " +
            "on the model. They are now marked with solid geometry laid over the model instead: " +
            "magenta over the unmapped faces, and a small red marker at each broken face, because a " +
            "zero-area face cannot be drawn at all. Those markings are not paint, they are not on " +
            "any layer, and they are not in your export. Clear removes them.\n\n" +
            "It still RUNS all five checks and the counts in every section below are live after it. " +
            "FLIPPED NORMALS and ONE-SIDED POLYGONS are not painted by this button - they have their " +
            "own sections below, so you can run either on its own and read it without the other " +
            "colors around it, which for those two is usually the only way to read it at all.";
        // The three swatches are added in the order the detail text introduces them: broken
        // geometry, then unmapped UVs, then overlap. A legend built by walking the list in order
        // therefore matches the prose above it.
        issues.swatches.Add(new Swatch(PaintIssueKind.Geometry,
            "Zero-area faces, faces whose corners collapsed onto each other, or a vertex at an " +
            "impossible position. These hold no paint and can break bakes and exports. Always " +
            "worth fixing. Shown as a small red marker floating at each broken face rather than " +
            "as paint - a zero-area face cannot be drawn, so the marker points at where it is."));
        issues.swatches.Add(new Swatch(PaintIssueKind.UvUnmapped,
            "These faces have no area on the texture, so there is literally nowhere for their paint " +
            "to go. If a part of your model refuses to take paint, this is usually why. Mesh Tools > " +
            "Rebuild UVs fixes it. Drawn as solid magenta over the faces themselves rather than as " +
            "paint, because paint is the one thing they cannot hold."));
        issues.swatches.Add(new Swatch(PaintIssueKind.UvOverlap,
            "These faces share texture space with other faces, so painting here also paints somewhere " +
            "else on the model. That is the cause of the oldest confusing bug in texture painting. It " +
            "is also completely normal on a mirrored model, where it halves texture cost on purpose."));
        // Each block is added only after all its fields and swatches are set, but nothing depends
        // on that: the list holds references, so later edits to a block would still show.
        blocks.Add(issues);

        // Flipped Normals is the only block here that sets caution. Every other block leaves the
        // field at its default null.
        Block flipped = new Block();
        flipped.action = Action.FlippedNormals;
        flipped.title = "Flipped Normals";
        flipped.buttonName = "paint-flipped-btn";
        flipped.summary = "Faces that light as if they faced the other way.";
        flipped.caution =
            "EXPERIMENTAL - this check can be wrong in BOTH directions. Trust it as a lead, not as " +
            "a verdict, and confirm what it marks by eye.";
        // The detail points readers to Hidden by its title. Renaming that block's title would
        // leave this text naming a section that no longer exists.
        flipped.detail =
            "Compares the order a face's corners are wound in against the vertex normals the file " +
            "actually shipped with. When the two disagree, the face shades as if it pointed the " +
            "other way - the classic symptom is a panel that goes dark or invisible from the side " +
            "you are looking at, usually from an import that came through a mirror or a negative " +
            "scale.\n\nWHY IT IS EXPERIMENTAL, in one sentence: on a mesh whose normals were " +
            "computed FROM its winding, the two can never disagree, so this check finds nothing " +
            "however inside out the model is. That covers most meshes any importer has smoothed, " +
            "which is most meshes. It can also mark faces that are perfectly fine - hard-edged and " +
            "hand-authored normals, and deliberately double-sided cards, both look like a " +
            "disagreement to it.\n\n" +
            "So a clean result here is NOT a guarantee that your normals are right, and a marked " +
            "face is a face worth looking at rather than a face that is wrong. It is on its own " +
            "button for exactly that reason: sitting inside the Issues result it was one color " +
            "among five, and a color in a legend gets believed. A face that points into a sealed " +
            "solid is a different question and is answered by Hidden, not here.";
        // There is only one swatch, because this check paints a single kind of fault. Its text
        // refers back to the caution, so the caution has to stay set for the swatch to make sense.
        flipped.swatches.Add(new Swatch(PaintIssueKind.FlippedNormal,
            "The face is wound the opposite way to its own normals. See the caution above before " +
            "you act on it."));
        blocks.Add(flipped);

        // One-Sided keeps the default false for all three ramp flags. AppendWhiteNote therefore
        // gives it the checked-and-fine note, even though its detail warns that most of what it
        // marks is fine.
        Block oneSided = new Block();
        oneSided.action = Action.OneSided;
        oneSided.title = "One-Sided Polygons";
        oneSided.buttonName = "paint-one-sided-btn";
        oneSided.summary = "Where the surface is not closed.";
        oneSided.detail =
            "Marks every polygon touching an edge that is not shared by exactly two faces: an edge " +
            "with only ONE face is a hole or a border, and an edge with three or more is a fin or a " +
            "wall meeting a wall.\n\n" +
            "MOST MODELS LIGHT UP AND MOST OF IT IS FINE. A game mesh is a hollow shell built to be " +
            "seen from outside, so its every border is one-sided on purpose. That is the reason " +
            "this moved out of the Issues result: a wide yellow swathe that means nothing sat next " +
            "to four colors that mean something, and drowned them.\n\n" +
            "It matters when the model has to be SOLID - 3D printing, booleans, a physics collider, " +
            "or a Save Solid export - because none of those can make sense of a surface with a hole " +
            "in it. It is also how you find the hole you did not know about: a shell that should be " +
            "closed and is not.\n\n" +
            "Edges are matched by POSITION, not by index, so the UV seams all over a normal model do " +
            "not report as holes. Faces this check would have marked only because a zero-area sliver " +
            "sits next to them are left alone - that fault is Bad geometry's, and it is reported there.";
        // The swatch text folds both edge counts, one face and three or more, into a single
        // PaintIssueKind, so the legend shows one color for both cases.
        oneSided.swatches.Add(new Swatch(PaintIssueKind.NonManifold,
            "An edge here is used by only one face - a hole or a border - or by three or more."));
        blocks.Add(oneSided);

        // Normal Map Faults is the first block whose swatches count texels rather than polygons;
        // both of its swatch texts say so explicitly.
        Block normalFaults = new Block();
        normalFaults.action = Action.NormalMapFaults;
        normalFaults.title = "Normal Map Faults";
        normalFaults.buttonName = "paint-normal-faults-btn";
        normalFaults.summary = "Texels of the normal map that are not valid normals.";
        // The detail opens with "the two checks in this section and the next". That wording holds
        // only while Normal Directions is added directly after this block; moving either Add call
        // would make it refer to the wrong section.
        normalFaults.detail =
            "The two checks in this section and the next read the IMPORTED NORMAL MAP - the image, " +
            "texel by texel - where everything above reads the mesh. A normal map's faults live in " +
            "its pixels, so they are marked on the pixels: the Diagnosis layer shares the map's UV " +
            "layout, and every marked texel sits exactly on the texel it is about.\n\n" +
            "Each texel of a normal map encodes a direction. This decodes every one and marks the " +
            "two ways a texel can be flatly invalid: it does not decode to a direction at all (not " +
            "normal data - a photo or a solid color in the normal slot), or it decodes to a " +
            "direction pointing INTO the surface, which no renderer can light correctly. Both are " +
            "facts about the file, not judgements.\n\n" +
            "What this CANNOT catch is a map whose texels are all individually valid but " +
            "collectively wrong - authored for another mesh, or exported with the green channel " +
            "flipped (the DirectX convention). Those decode cleanly and only look wrong next to the " +
            "surface they sit on, which is exactly what the Normal Directions view below is for. A " +
            "model that imported with no normal map comes back white with the status bar saying so - " +
            "white here means nothing to check, and the status line is where that difference is " +
            "reported.";
        // The two swatches are the two invalid cases the detail names, in the same order: not a
        // direction at all, then a direction pointing into the surface.
        normalFaults.swatches.Add(new Swatch(PaintIssueKind.NormalBroken,
            "The pixel here is not a direction - its decoded length is nowhere near one. Something " +
            "that is not normal data is in the normal map. Counted in texels, not polygons."));
        normalFaults.swatches.Add(new Swatch(PaintIssueKind.NormalInverted,
            "The texel decodes to a direction pointing into the surface. Always wrong: light can " +
            "never hit it from the side it claims to face. Counted in texels, not polygons."));
        blocks.Add(normalFaults);

        Block directions = new Block();
        directions.action = Action.NormalDirections;
        directions.title = "Normal Directions";
        directions.buttonName = "paint-normal-directions-btn";
        directions.summary = "Which way every texel of the normal map points.";
        // Setting isDirectionRamp makes AppendWhiteNote attach the gutter note ("no surface uses
        // that texel") to this block. Build adds no swatches here, so swatches stays the empty
        // list from the field initializer.
        directions.isDirectionRamp = true;
        directions.detail =
            "Paints every texel by the direction its normal actually points in the world, after the " +
            "normal map has had its say: GREEN points straight up, YELLOW at the horizon, RED " +
            "straight down. The top of a sphere paints green, its sides yellow, its underside red, " +
            "and every bump in the normal map shifts those colors exactly as it shifts the lighting.\n\n" +
            "This is the by-eye check for normals that are valid but WRONG, which no per-texel rule " +
            "can catch. Read it by looking for DISAGREEMENT: a patch whose color argues with the " +
            "surface it sits on - red on a panel that faces the sky - is a patch of normals pointing " +
            "somewhere the surface does not. A map exported with the green channel flipped (the " +
            "DirectX convention) shows up as relief reading backwards: the color shift across every " +
            "bump runs the wrong way, greener toward the bottom of a bump on an upward face where it " +
            "should be greener toward the top.\n\n" +
            "Submeshes that imported with no normal map are painted from their geometry normals " +
            "alone, so the view still works there - it then shows what the surface does, with no map " +
            "on top, and the status bar says which submeshes that was.";
        // Normal Directions and Surface Directions are added one after the other, which keeps the
        // pair the detail texts ask readers to compare next to each other in the list.
        blocks.Add(directions);

        Block surface = new Block();
        surface.action = Action.SurfaceDirections;
        surface.title = "Surface Directions";
        surface.buttonName = "paint-surface-directions-btn";
        surface.summary = "The same view with the normal map switched off.";
        // This block uses the same flag as Normal Directions, so both get the identical white
        // note. Only their title, button name, summary and detail differ.
        surface.isDirectionRamp = true;
        surface.detail =
            "The Normal Directions view again, painted from the GEOMETRY NORMALS ALONE - the normal " +
            "map is ignored even where one exists. Same ramp, same texels: green points straight " +
            "up, yellow at the horizon, red straight down. On a model with no normal map the two " +
            "views are identical and this one just says so honestly.\n\n" +
            "IT EXISTS TO BE COMPARED. Run this, look, run Normal Directions, look again: whatever " +
            "changed between the two pictures is exactly what the normal map contributes, and " +
            "nothing else is. A patch that reads wrong in BOTH views is the surface's own fault - " +
            "flipped or damaged geometry normals, which the checks near the top of this window " +
            "speak to. A patch that is fine here and wrong with the map on is the map's fault, and " +
            "the map is where to fix it.\n\n" +
            "It is also the plain answer to \"which way does this surface face\", with no map in the " +
            "way - useful on its own when deciding where gravity-driven effects like dirt, dust and " +
            "rain streaks belong.";
        blocks.Add(surface);

        Block noise = new Block();
        noise.action = Action.NormalNoise;
        noise.title = "Normal Noise";
        noise.buttonName = "paint-normal-noise-btn";
        noise.summary = "Grain in the normal map that only specular shows.";
        // isNoiseRamp selects the third note, in which white has two meanings: a smooth texel on
        // the surface, or the gutter between islands. Like the other ramp views, this block gets
        // no swatches.
        noise.isNoiseRamp = true;
        noise.detail =
            "Compares every texel of the normal map with its immediate neighbors and paints the " +
            "DISAGREEMENT, in degrees: white where a texel agrees with the texels around it, amber " +
            "at a few degrees of wobble, red at ten or more. This is the check for a map the two " +
            "sections above call healthy that still renders badly.\n\n" +
            "WHY THE OTHERS MISS IT, in one sentence each. Faults judges every texel on its own, and " +
            "compression grain decodes to perfectly valid normals. Directions paints a coarse " +
            "up-down color, and a two-degree wobble does not move a hue you can see. Specular is the " +
            "opposite: a glossy highlight is exponentially sensitive to normal direction, so that " +
            "same wobble scatters it into crunchy per-block sparkle - the surface looks pixelated " +
            "exactly where it shines, and looks fine with the map hidden.\n\n" +
            "WHAT THE COLORS USUALLY MEAN. Amber or red in tight 4x4 blocks is texture compression " +
            "(DXT/BC), and the fix is to re-import or re-save the map uncompressed - the mesh and " +
            "UVs are innocent. Red along authored edges is normal and harmless: a bump's edge is " +
            "SUPPOSED to disagree with its neighbors, so read this view for noise in the flat areas " +
            "between details, not for the details themselves.";
        blocks.Add(noise);

        // Unpainted's summary is a question rather than a description, the only summary in the
        // list written that way.
        Block unpainted = new Block();
        unpainted.action = Action.Unpainted;
        unpainted.title = "Unpainted";
        unpainted.buttonName = "paint-unpainted-btn";
        unpainted.summary = "Did I miss a spot?";
        unpainted.detail =
            "Marks every polygon that no paint layer has ever touched, so the parts still showing the " +
            "model's original texture stop hiding in plain sight. Worth running before any export: a " +
            "missed patch on a model that came with a decent texture does not look wrong, it looks " +
            "like the model, and you find it two days later. The base layer does not count as paint, " +
            "and neither does this window's own Diagnosis layer. Layers you have hidden DO count - " +
            "this is about work you did, not about what is on screen right now.";
        // The swatch text says "a texel this face uses", so one touched texel is enough to leave a
        // face unmarked. That is consistent with the detail's "no paint layer has ever touched".
        unpainted.swatches.Add(new Swatch(PaintIssueKind.Unpainted,
            "No layer has written a texel this face uses."));
        blocks.Add(unpainted);

        Block hidden = new Block();
        hidden.action = Action.Hidden;
        hidden.title = "Hidden";
        hidden.buttonName = "paint-hidden-btn";
        hidden.summary = "Paint that is out of sight - black wholly, gray partly.";
        // The detail promises a scale running from white through gray to black. The white end
        // comes from the appended checked-and-fine note, because this block sets no ramp flag.
        hidden.detail =
            "Fires rays outward from several points across every polygon, in a spread of directions. " +
            "If not one of them escapes the model, nothing outside can see that point - the inside " +
            "of a sealed pipe, the underside of a foot welded to a base, the back of a hatch that " +
            "never opens. Paint there is texture spent on nothing.\n\n" +
            "TWO COLORS, BECAUSE THERE ARE TWO ANSWERS AND THEY MEAN DIFFERENT THINGS TO YOU. A " +
            "polygon where every sample is blocked is BLACK: nothing on it will ever be seen, and " +
            "you can skip it entirely. A polygon where some samples escape and some do not is GRAY " +
            "- it is half sunk into another part, so some of your paint is going nowhere but the " +
            "rest of it still shows. Gray is NOT a fault and is usually not worth acting on; it is " +
            "there so a black marking can mean exactly what it says.\n\n" +
            "Read the two as a scale, lightest to darkest: white is fully visible, gray is half " +
            "buried, black is gone.\n\n" +
            "Takes a moment on a heavy model and shows progress in the status bar; press the button " +
            "again to cancel. It errs toward calling things visible, so it will under-report rather " +
            "than wrongly black something out - and for the same reason it will call a face gray " +
            "sooner than it will call it black.";
        // The swatches go from full to partial, matching the detail's black-then-gray order. Both
        // are PaintIssueKind values, so the legend lists them as two distinct answers even though
        // the detail reads them as steps on one scale.
        hidden.swatches.Add(new Swatch(PaintIssueKind.Hidden,
            "NO part of this face can be seen from outside the model. Every texel of paint on it is " +
            "wasted."));
        hidden.swatches.Add(new Swatch(PaintIssueKind.HiddenPartial,
            "Part of this face can be seen and part cannot - it is half buried in another piece of " +
            "the model. The visible half still needs its paint."));
        blocks.Add(hidden);

        Block unlit = new Block();
        unlit.action = Action.Unlit;
        unlit.title = "Unlit";
        unlit.buttonName = "paint-unlit-btn";
        unlit.summary = "Where the light never lands.";
        // The caveat tells readers to run Issues first and look for a color by name. The overlap
        // swatch that color corresponds to is defined in the Issues block above, so the two texts
        // have to stay in agreement.
        unlit.detail =
            "Marks every polygon that no light in the scene reaches, either because it turns away " +
            "from every light or because something blocks the path. Detail painted there will never " +
            "be read, so it tells you where NOT to spend your time. Two things to know. Ambient " +
            "light is ignored on purpose - it reaches every surface equally, so counting it would " +
            "mean nothing is ever unlit. And the key light counts even while its brightness is " +
            "turned down to zero, which is how the app starts: the answer is about where that light " +
            "POINTS, and the status bar says so when every light is off.\n\n" +
            "ONE CAVEAT, AND IT IS THE MODEL'S DOING RATHER THAN THE CHECK'S. If parts of your model " +
            "SHARE texture space - mirrored halves, tiled trim, a row of identical bolts laid on the " +
            "same UV island - then this answer can simply be wrong, and there is no way for it to be " +
            "right. Lighting is a fact about a face in the world; this marking is painted into UV " +
            "space, where those faces are the same texels. A mirrored panel lit on the left of the " +
            "model and in shadow on the right is both lit and unlit, and only one of them can win " +
            "the texels, so you get one color for two different truths. Run Issues first: whatever " +
            "it marks ORANGE is exactly the geometry this caveat applies to. On a model with no UV " +
            "overlap it does not apply at all.";
        // Unlit has one swatch. Its detail explains that the marking lives in UV space, so shared
        // texels can show only one of two truths; the swatch text does not repeat that.
        unlit.swatches.Add(new Swatch(PaintIssueKind.Unlit,
            "No light in the scene reaches this face."));
        blocks.Add(unlit);

        Block density = new Block();
        density.action = Action.Density;
        density.title = "Texel Density";
        density.buttonName = "paint-density-btn";
        density.summary = "How much texture each part actually gets.";
        // isRamp is tested first in AppendWhiteNote, so Density receives the "not measured" note.
        // If a block ever set more than one flag, this note would win.
        density.isRamp = true;
        density.detail =
            "TEXEL DENSITY IS HOW MANY PIXELS OF TEXTURE COVER ONE UNIT OF SURFACE. A face that gets " +
            "200 pixels per unit will hold crisp detail; a face that gets 20 will look soft and blurry " +
            "no matter how carefully you paint it, because the texture simply does not have the pixels. " +
            "It is decided by the UV layout, not by you - a part given a small corner of the UV square " +
            "is starved however big you make the canvas.\n\n" +
            "This paints the whole model as a heat map so you can see the imbalance at a glance: BLUE " +
            "is stretched thin, RED is dense. The usual thing it catches is one part that will always " +
            "look blurry next to its neighbors, and the fix is the UV layout - give the starved part " +
            "more room.\n\n" +
            "There is no correct value, so the scale describes THIS model at THIS resolution and " +
            "nothing else. That is why the two numbers matter more than the colors: an even model in " +
            "one narrow band still paints a full rainbow, because the ramp always spans whatever " +
            "spread it found.";
        // Density is added with no swatches. Its colors are a heat map whose ends, per the detail,
        // span whatever spread was found on the model.
        blocks.Add(density);

        // This has to be the last step before returning. AppendWhiteNote only edits blocks already
        // in the list, and it appends without checking existing text, so a second call on the same
        // list would add every note twice.
        AppendWhiteNote(blocks);

        return blocks;
    }

    /// <summary>
    /// Says what white means on every view. On the ramp views white is what was left over; on the
    /// issue views it is what a check did not mark.
    /// </summary>
    static void AppendWhiteNote(List<Block> blocks)
    {
        // Indexes through the list and writes back through blocks[i]. Block is a class, so the
        // edit lands on the object the list holds.
        for (int i = 0; i < blocks.Count; i++)
        {
            // Skips a null entry rather than reading flags through it; the other blocks still get
            // their notes.
            if (blocks[i] == null) continue;

            string note;
            // The flags are tested in this order: isRamp, isDirectionRamp, isNoiseRamp, then the
            // fallback. With Build's current flags, Density gets "not measured", the two direction
            // views get the gutter note, Noise gets the smooth note, and the remaining seven
            // blocks get "checked and fine".
            if (blocks[i].isRamp)
                note = "\n\nWHITE MEANS NOT MEASURED. The ramp covers everything this check could " +
                    "measure, so white is what was left over - faces with no usable UV area to " +
                    "measure against. On most models there is none of it. It is painted onto a " +
                    "layer called Diagnosis; delete that layer and everything is exactly as you " +
                    "left it.";
            else if (blocks[i].isDirectionRamp)
                note = "\n\nWHITE MEANS NO SURFACE USES THAT TEXEL. The colors cover every texel a " +
                    "UV island reaches; white is the gutter between islands, which no polygon " +
                    "reads. It is painted onto a layer called Diagnosis; delete that layer and " +
                    "everything is exactly as you left it.";
            else if (blocks[i].isNoiseRamp)
                note = "\n\nWHITE MEANS SMOOTH - OR NO SURFACE. On the surface, white is a texel that " +
                    "agrees with its neighbors (measured and fine); between the UV islands it is " +
                    "the gutter no polygon reads, as on every other view. It is painted onto a " +
                    "layer called Diagnosis; delete that layer and everything is exactly as you " +
                    "left it.";
            else
                note = "\n\nWHITE MEANS CHECKED AND FINE. Every run paints the whole model onto a " +
                    "layer called Diagnosis, so anything this check did not mark comes back " +
                    "white. A model that comes back solid white passed. Delete the Diagnosis " +
                    "layer and everything is exactly as you left it.";

            // Every note starts with two newlines, so it arrives as its own closing paragraph. If
            // detail were null, C# string concatenation would treat it as empty and detail would
            // become the note alone.
            blocks[i].detail += note;
        }
    }

    /// <summary>
    /// Lists the eleven actions, and Build uses each value exactly once. The declaration order does
    /// not match the list's display order, so the enum's numeric values say nothing about where a
    /// block appears.
    /// </summary>
    public enum Action
    {
        Issues,
        Hidden,
        Unlit,
        Unpainted,
        Density,
        FlippedNormals,
        OneSided,
        NormalMapFaults,
        NormalDirections,
        SurfaceDirections,
        NormalNoise
    }

    /// <summary>
    /// Pairs one PaintIssueKind with the sentence explaining it. Build only creates swatches
    /// through this constructor, and both fields remain public and writable afterwards.
    /// </summary>
    public class Swatch
    {
        public PaintIssueKind kind;
        public string meaning;

        /// <summary>
        /// Stores both arguments as given, with no checks. A null meaning would simply be kept.
        /// </summary>
        public Swatch(PaintIssueKind k, string what)
        {
            kind = k;
            meaning = what;
        }
    }

    /// <summary>
    /// One entry in the Diagnosis key. All fields are public and writable; Build fills them, and
    /// AppendWhiteNote then extends detail in place.
    /// </summary>
    public class Block
    {
        public Action action;
        public string title;
        /// <summary>
        /// Build gives every block a distinct value ending in "-btn"; the names follow a
        /// "paint-...-btn" pattern.
        /// </summary>
        public string buttonName;
        public string summary;
        /// <summary>
        /// After AppendWhiteNote runs, this holds both the block's own text and the white-meaning
        /// note appended to it.
        /// </summary>
        public string detail;

        /// <summary>Set on Texel Density: its swatches are a SCALE, not a list of distinct answers.</summary>
        public bool isRamp;

        /// <summary>
        /// Set on Normal Directions and Surface Directions: their swatches are compass ROLES (up /
        /// horizon / down), not a set of distinct answers - the same argument as isRamp.
        /// </summary>
        public bool isDirectionRamp;

        /// <summary>Set on Normal Noise: its swatches are steps of angular disagreement, not distinct answers.</summary>
        public bool isNoiseRamp;

        /// <summary>
        /// Left null for the fault checks - those are facts about THIS mesh and worth believing as
        /// stated - and set to the blunt warning for the check whose answers are guesses, so
        /// the panel can say so before anyone acts on them.
        /// </summary>
        public string caution;

        /// <summary>
        /// Starts as an empty list, so a block with no swatches, as every ramp view is, has an
        /// empty list rather than null and can be iterated safely.
        /// </summary>
        public List<Swatch> swatches = new List<Swatch>();
    }
}
