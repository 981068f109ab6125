/*
 * Builds an in-memory catalog of candidate export formats, sorted into five titled groups; each
 * format has an extension, a title, a summary and an ordered list of named options. Build calls
 * one private builder per group in a fixed order. Each builder creates a Group and appends Format
 * objects, adding options by chaining Opt, which appends and returns the same Format. No static
 * state is kept, so each call to Build returns a fresh tree the caller owns. Nothing here writes
 * files or checks that an option suits its format.
 */
using System.Collections.Generic;

// ExportFormatCatalog
//
// Nothing in here writes a file. It is the reference list of every candidate
// export format, and the options each one exposes.

public static class ExportFormatCatalog
{
    /// <summary>
    /// Returns the whole catalog as a new list of five groups, 30 formats in all (9 mesh, 10
    /// texture, 4 layered, 4 render, 3 project). Nothing is cached, so repeated calls build
    /// separate object trees and a caller that edits one result does not affect the next.
    /// </summary>
    public static List<Group> Build()
    {
        // The list order is the order the groups are added below, so any reader that shows them in
        // list order will show mesh formats first and project data last.
        var groups = new List<Group>();

        // Each builder returns a fully populated Group, so by the time it is added here its
        // formats and their options are complete; no later step fills them in.
        groups.Add(BuildMeshGroup());
        groups.Add(BuildTextureGroup());
        groups.Add(BuildLayeredGroup());
        groups.Add(BuildSceneGroup());
        groups.Add(BuildProjectGroup());

        // The caller gets the only reference to this list and may add, remove or reorder groups
        // freely.
        return groups;
    }

    // ---------------------------------------------------------------------
    // Model plus textures: one file carries the model, the maps travel beside
    // it, or both travel inside it.
    // ---------------------------------------------------------------------
    private static Group BuildMeshGroup()
    {
        // The first argument becomes the group's title and the second its summary, matching the
        // Group constructor's field assignments.
        var group = new Group("MESH FORMATS", "The model itself, with the painted maps written beside it or packed inside it.");

        // Each Opt call appends one Option and returns this same Format, so the whole chain yields
        // a single Format that is added once; options keep the order written here. The values
        // string holds the choices as free text separated by " / ", and no code in this class
        // splits or validates it.
        group.formats.Add(new Format(".fbx", "FBX", "The interchange format most game and film pipelines still read.")
            .Opt("Encoding", "Binary (smaller) / ASCII (diffable, much larger)")
            .Opt("FBX version", "FBX 2020 / FBX 2019 / FBX 2016 / FBX 2013 (older DCCs)")
            .Opt("Scene units", "Centimeters (FBX default) / Meters / Millimeters / Inches")
            .Opt("Up axis", "Y up / Z up")
            .Opt("Textures", "Beside the file / Embedded in the FBX / Not written")
            .Opt("Texture folder", "Same folder / textures subfolder / Named after the model")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height, any combination")
            .Opt("Map size", "Same as painted / 512 / 1024 / 2048 / 4096 / 8192")
            .Opt("Texture format", "PNG / JPG / TGA / TIFF / EXR")
            .Opt("Material", "One material per submesh / One merged material / No material")
            .Opt("Mesh", "Original mesh untouched / Triangulated / Welded / Decimated")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only")
            .Opt("Extras", "Vertex colors / Smoothing groups / Tangents / Second UV set / Blend shapes / Skin + skeleton")
            .Opt("Transform", "Keep imported transform / Reset to origin / Bake auto-scale into the mesh")
            .Opt("Naming", "Model name / Model name plus date / Model name plus channel"));

        // Some options here list a single value, such as Packing or Textures. They are still
        // stored as ordinary options, so a reader sees one choice rather than a missing option.
        group.formats.Add(new Format(".glb", "GLB", "One self-contained file. The web and AR default.")
            .Opt("Packing", "GLB (everything in one binary file)")
            .Opt("Scene units", "Meters (glTF is metric by contract)")
            .Opt("Up axis", "Y up (glTF is Y up by contract)")
            .Opt("Textures", "Always embedded")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Emissive, any combination")
            .Opt("Map size", "Same as painted / 512 / 1024 / 2048 / 4096")
            .Opt("Texture format", "PNG (lossless) / JPG (small) / WebP (smallest, needs an extension) / KTX2 Basis (GPU compressed)")
            .Opt("Channel packing", "Separate maps / ORM packed (AO in R, Roughness in G, Metallic in B)")
            .Opt("Material model", "Metallic-Roughness / Specular-Glossiness / Unlit")
            .Opt("Draco compression", "Off / On, with a quality setting")
            .Opt("Mesh", "Original mesh untouched / Triangulated / Welded / Decimated")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only")
            .Opt("Extras", "Vertex colors / Tangents / Second UV set / Blend shapes / Skin + skeleton / Animations")
            .Opt("Target", "Generic / Web viewer / Roblox / Unity / Unreal / Blender"));

        // This entry has fewer options than the GLB entry above. Each Format owns its own options
        // list, so entries share nothing even where their option names repeat.
        group.formats.Add(new Format(".gltf", "glTF (separate)", "Same as GLB, but readable JSON with the textures beside it.")
            .Opt("Packing", "glTF plus .bin plus loose textures / glTF with base64 inside it")
            .Opt("Scene units", "Meters")
            .Opt("Textures", "Beside the file / textures subfolder")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Emissive, any combination")
            .Opt("Map size", "Same as painted / 512 / 1024 / 2048 / 4096")
            .Opt("Texture format", "PNG / JPG / WebP / KTX2 Basis")
            .Opt("Channel packing", "Separate maps / ORM packed")
            .Opt("JSON", "Minified / Indented for reading")
            .Opt("Draco compression", "Off / On")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        // Option names are not checked for uniqueness or against a fixed set. The same name, such
        // as Scene units, can carry a different meaning per format, here a scale because the
        // values text says OBJ has no unit.
        group.formats.Add(new Format(".obj", "OBJ", "The oldest common denominator. Geometry and a small material file.")
            .Opt("Material file", "Write a .mtl beside it / Geometry only")
            .Opt("Scene units", "Meters / Centimeters / Millimeters / Inches (OBJ carries no unit, so this is a scale)")
            .Opt("Up axis", "Y up / Z up")
            .Opt("Textures", "Beside the file / textures subfolder / Not written")
            .Opt("Which maps", "Albedo / Normal / Roughness / AO (mapped onto .mtl slots as best it can)")
            .Opt("Map size", "Same as painted / 512 / 1024 / 2048 / 4096")
            .Opt("Texture format", "PNG / JPG / TGA")
            .Opt("Grouping", "One group per submesh / One object per submesh / Everything merged")
            .Opt("Mesh", "Triangles / Keep quads where they exist")
            .Opt("Extras", "Vertex normals / UVs / Vertex colors (nonstandard extension)")
            .Opt("Precision", "3 / 4 / 6 decimal places")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        group.formats.Add(new Format(".usdz", "USD / USDZ", "Apple AR Quick Look, and the film pipelines.")
            .Opt("Flavor", "USDZ (one zipped package) / USDA (text) / USDC (binary)")
            .Opt("Scene units", "Meters / Centimeters")
            .Opt("Up axis", "Y up / Z up")
            .Opt("Textures", "Packed into the USDZ / Beside the file")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Emissive")
            .Opt("Map size", "Same as painted / 512 / 1024 / 2048 / 4096")
            .Opt("Texture format", "PNG / JPG")
            .Opt("Material", "UsdPreviewSurface / MaterialX")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        // The Selection option here has four choices, one more than most mesh formats. Entries
        // need not share the same choices under an option of the same name.
        group.formats.Add(new Format(".stl", "STL", "Printing. No UVs, no color, no materials.")
            .Opt("Encoding", "Binary (smaller) / ASCII")
            .Opt("Scene units", "Millimeters (the printing default) / Centimeters / Inches")
            .Opt("Up axis", "Z up (printers) / Y up")
            .Opt("Mesh", "As is / Welded / Watertight check before writing")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only / One file per submesh")
            .Opt("Color", "None (STL carries no color) / Write a matching color map beside it"));

        group.formats.Add(new Format(".ply", "PLY", "Point clouds, scans, and vertex-colored meshes.")
            .Opt("Encoding", "Binary / ASCII")
            .Opt("Contents", "Mesh / Point cloud only")
            .Opt("Vertex colors", "Bake the painted albedo into the vertices / Off")
            .Opt("Extras", "Normals / UVs / Per-vertex alpha")
            .Opt("Scene units", "Meters / Centimeters / Millimeters")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        group.formats.Add(new Format(".dae", "Collada (DAE)", "Older toolchains and some engines still ask for it.")
            .Opt("Scene units", "Meters / Centimeters / Millimeters")
            .Opt("Up axis", "Y up / Z up")
            .Opt("Textures", "Beside the file / textures subfolder / Not written")
            .Opt("Which maps", "Albedo / Normal / Roughness / AO")
            .Opt("Map size", "Same as painted / 1024 / 2048 / 4096")
            .Opt("Texture format", "PNG / JPG / TGA")
            .Opt("Extras", "Vertex colors / Tangents / Skin + skeleton / Animations")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        // The last entry added here is the last format in this group's list, since the list keeps
        // insertion order.
        group.formats.Add(new Format(".abc", "Alembic (ABC)", "Baked geometry over time, for film and VFX.")
            .Opt("Encoding", "Ogawa / HDF5")
            .Opt("Scene units", "Meters / Centimeters")
            .Opt("Contents", "Static pose / Frame range")
            .Opt("Extras", "UVs / Normals / Vertex colors / Face sets per submesh")
            .Opt("Textures", "Written beside it as loose maps (Alembic carries no material)")
            .Opt("Selection", "Whole model / Visible submeshes only / Selected submeshes only"));

        // The returned group holds nine formats, in the order they were added above.
        return group;
    }

    // ---------------------------------------------------------------------
    // Texture maps alone, the painted channels written out as images: one
    // file per map, or one image with the maps packed into its channels.
    // ---------------------------------------------------------------------
    private static Group BuildTextureGroup()
    {
        // Texture formats start here. Several extensions reappear in other groups, so extension
        // alone does not identify a format across the catalog.
        var group = new Group("TEXTURE FORMATS", "The painted maps on their own, flattened, one file per map.");

        // This entry has thirteen options, the most of any texture format here. Counts vary freely
        // from entry to entry because Opt only appends.
        group.formats.Add(new Format(".png", "PNG", "Lossless with alpha. The safe default for painted maps.")
            .Opt("Bit depth", "8 bit per channel / 16 bit per channel")
            .Opt("Channels", "RGB / RGBA (keep transparency) / Grayscale")
            .Opt("Alpha", "Straight / Premultiplied / Discard, fill with a color")
            .Opt("Color space", "sRGB (albedo) / Linear (normal, roughness, metallic, AO, height)")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height, any combination")
            .Opt("Size", "Same as painted / 256 / 512 / 1024 / 2048 / 4096 / 8192 / Custom")
            .Opt("Resample", "Bilinear / Bicubic / Point (keeps hard pixel art edges)")
            .Opt("Per submesh", "One file per submesh / One atlas for the whole model")
            .Opt("Padding", "None / 2 / 4 / 8 / 16 texel dilation past the UV islands")
            .Opt("Flip", "None / Flip green channel on the normal map (OpenGL vs DirectX)")
            .Opt("Compression effort", "Fast / Small file")
            .Opt("Naming", "name_albedo / name_BaseColor / name_diffuse / Custom suffixes")
            .Opt("Background", "Transparent / Solid color / The unpainted base texture"));

        // An option can describe a limit rather than a choice, as Alpha does here. It is stored
        // the same way as any other option, with the text as its values.
        group.formats.Add(new Format(".jpg", "JPG", "Small, lossy, no transparency.")
            .Opt("Quality", "60 / 75 / 85 / 95 / 100")
            .Opt("Chroma subsampling", "4:4:4 (sharpest) / 4:2:2 / 4:2:0 (smallest)")
            .Opt("Progressive", "Off / On")
            .Opt("Color space", "sRGB")
            .Opt("Alpha", "Not supported - flatten onto a color, or write a separate mask")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height, any combination")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096 / Custom")
            .Opt("Per submesh", "One file per submesh / One atlas for the whole model")
            .Opt("Padding", "None / 2 / 4 / 8 / 16 texel dilation")
            .Opt("Naming", "name_albedo / name_BaseColor / name_diffuse / Custom suffixes"));

        group.formats.Add(new Format(".tga", "TGA", "Game pipelines that still want uncompressed 32 bit.")
            .Opt("Bit depth", "24 bit RGB / 32 bit RGBA")
            .Opt("Compression", "None / RLE")
            .Opt("Row order", "Bottom up (classic) / Top down")
            .Opt("Alpha", "Straight / Premultiplied / Discard")
            .Opt("Color space", "sRGB / Linear")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height, any combination")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096")
            .Opt("Per submesh", "One file per submesh / One atlas")
            .Opt("Padding", "None / 2 / 4 / 8 / 16 texel dilation"));

        group.formats.Add(new Format(".tif", "TIFF", "Print and archive. Big, lossless, high bit depth.")
            .Opt("Bit depth", "8 / 16 / 32 bit per channel")
            .Opt("Compression", "None / LZW / ZIP / PackBits")
            .Opt("Channels", "RGB / RGBA / Grayscale / CMYK")
            .Opt("Color space", "sRGB / Linear / Embed an ICC profile")
            .Opt("Resolution tag", "72 / 150 / 300 / 600 DPI")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height")
            .Opt("Size", "Same as painted / 1024 / 2048 / 4096 / 8192 / Custom")
            .Opt("Layers", "Flattened / Keep paint layers (TIFF supports them)"));

        // The values strings are display text, not numbers, so entries such as bit depth or sizes
        // would have to be parsed by whatever reads them.
        group.formats.Add(new Format(".exr", "OpenEXR", "Float. For height, displacement and anything past 0 to 1.")
            .Opt("Bit depth", "16 bit half float / 32 bit full float")
            .Opt("Compression", "None / RLE / ZIP / PIZ / DWAA / DWAB")
            .Opt("Channels", "RGB / RGBA / Single channel / Multi part, one map per part")
            .Opt("Color space", "Linear (EXR is linear by contract)")
            .Opt("Which maps", "Height / Displacement / Normal / AO / Curvature / Albedo")
            .Opt("Size", "Same as painted / 1024 / 2048 / 4096 / 8192")
            .Opt("Range", "Keep values as painted / Normalize to 0 to 1 / Signed, centered on 0")
            .Opt("Per submesh", "One file per submesh / One atlas"));

        group.formats.Add(new Format(".hdr", "Radiance HDR", "The other float option. Backdrops and lighting.")
            .Opt("Encoding", "RGBE")
            .Opt("Color space", "Linear")
            .Opt("Which maps", "Albedo / Height / Emissive / A captured viewport")
            .Opt("Size", "Same as painted / 1024 / 2048 / 4096"));

        group.formats.Add(new Format(".webp", "WebP", "Web delivery. Smaller than PNG, keeps alpha.")
            .Opt("Mode", "Lossless / Lossy")
            .Opt("Quality", "60 / 75 / 85 / 95 (lossy only)")
            .Opt("Effort", "Fast / Balanced / Slowest, smallest")
            .Opt("Alpha", "Keep / Discard")
            .Opt("Color space", "sRGB")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096"));

        group.formats.Add(new Format(".bmp", "BMP", "No compression, no surprises. Some old tools want it.")
            .Opt("Bit depth", "24 bit / 32 bit with alpha")
            .Opt("Row order", "Bottom up / Top down")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096"));

        // A constraint such as the power-of-two size rule lives only in the values text. No code
        // here enforces it.
        group.formats.Add(new Format(".dds", "DDS", "GPU ready blocks, straight into an engine.")
            .Opt("Block format", "BC1 / BC3 / BC4 (single channel) / BC5 (normals) / BC6H (float) / BC7 (best quality)")
            .Opt("Mipmaps", "None / Generate full chain")
            .Opt("Mip filter", "Box / Kaiser / Bicubic")
            .Opt("Color space", "sRGB / Linear")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096 (must be a power of two)")
            .Opt("Cubemap", "Off / Six faces"));

        group.formats.Add(new Format(".ktx2", "KTX2 / Basis", "One compressed file that transcodes to whatever the GPU has.")
            .Opt("Codec", "ETC1S (smallest) / UASTC (best quality)")
            .Opt("Quality", "Draft / Normal / High")
            .Opt("Mipmaps", "None / Generate full chain")
            .Opt("Supercompression", "None / Zstandard")
            .Opt("Color space", "sRGB / Linear")
            .Opt("Which maps", "Albedo / Normal / Metallic / Roughness / AO / Height")
            .Opt("Size", "Same as painted / 512 / 1024 / 2048 / 4096"));

        // The returned group holds ten formats, from PNG through KTX2.
        return group;
    }

    // ---------------------------------------------------------------------
    // Paint layers kept apart, one layer per layer, with names and blend
    // modes, so another package can keep working on them.
    // ---------------------------------------------------------------------
    private static Group BuildLayeredGroup()
    {
        // The layered group's summary speaks to the reader directly, unlike the other groups; the
        // summary is stored exactly as written.
        var group = new Group("LAYERED FORMATS", "Your paint layers kept apart, so the work can be edited somewhere else.");

        // The .tif extension used later in this group also appears in the texture group. The two
        // entries are separate Format objects with different titles and options.
        group.formats.Add(new Format(".psd", "Photoshop (PSD)", "Layers, groups, names and opacity carried across.")
            .Opt("Bit depth", "8 bit / 16 bit per channel")
            .Opt("Layers", "One PSD layer per paint layer / Grouped by PBR channel / Flattened")
            .Opt("Layer names", "Keep the names from the Layers panel / Numbered")
            .Opt("Blend modes", "Map to the nearest Photoshop mode / Flatten anything that has no match")
            .Opt("Layer opacity", "Keep / Bake into the pixels")
            .Opt("Hidden layers", "Include, hidden / Skip")
            .Opt("Which channels", "Albedo / Normal / Metallic / Roughness / AO / Height, one PSD each or all in one")
            .Opt("Size", "Same as painted / 1024 / 2048 / 4096 / 8192")
            .Opt("Composite", "Write a flattened preview layer as well / Layers only")
            .Opt("Color profile", "sRGB / Embed a profile / None")
            .Opt("Per submesh", "One file per submesh / One atlas"));

        // This entry has only four options. There is no minimum, and a Format with no Opt calls
        // would simply keep an empty options list.
        group.formats.Add(new Format(".psb", "Photoshop Large (PSB)", "The same, for anything past 30000 pixels.")
            .Opt("Bit depth", "8 bit / 16 bit / 32 bit per channel")
            .Opt("Layers", "One layer per paint layer / Grouped by channel / Flattened")
            .Opt("Size", "4096 / 8192 / 16384 / Custom")
            .Opt("Composite", "Include a flattened preview / Layers only"));

        // Here .tif is reused with the title Layered TIFF, so a lookup keyed on extension would
        // collide with the texture group's TIFF entry. The title tells the two apart.
        group.formats.Add(new Format(".tif", "Layered TIFF", "For tools that read TIFF layers but not PSD.")
            .Opt("Bit depth", "8 / 16 / 32 bit per channel")
            .Opt("Compression", "None / LZW / ZIP")
            .Opt("Layers", "One per paint layer / Flattened")
            .Opt("Hidden layers", "Include / Skip")
            .Opt("Size", "Same as painted / 2048 / 4096 / 8192"));

        group.formats.Add(new Format(".ora", "OpenRaster (ORA)", "An open layered format. Krita and friends read it.")
            .Opt("Layers", "One per paint layer / Flattened")
            .Opt("Layer names", "Keep from the Layers panel / Numbered")
            .Opt("Blend modes", "Map to the nearest OpenRaster mode / Flatten")
            .Opt("Size", "Same as painted / 2048 / 4096"));

        // The returned group holds four formats.
        return group;
    }

    // ---------------------------------------------------------------------
    // The model as shown right now: a picture rather than the maps behind it.
    // ---------------------------------------------------------------------
    private static Group BuildSceneGroup()
    {
        // All four entries in this group use the .png extension. Their File type options list
        // other outputs, so the extension alone does not fix the file type produced.
        var group = new Group("RENDERS AND CAPTURES", "A picture of the model as it looks right now, rather than the maps behind it.");

        // The Size option mixes keyword choices, multipliers and a custom entry in one string. Any
        // parser of values must handle text that is not a number.
        group.formats.Add(new Format(".png", "Viewport still", "One frame of the 3D view.")
            .Opt("File type", "PNG / JPG / TGA / TIFF / EXR / WebP")
            .Opt("Size", "Viewport size / 1x / 2x / 4x supersampled / Custom width and height")
            .Opt("Aspect", "As shown / 1:1 / 4:5 / 16:9 / 9:16")
            .Opt("Background", "Transparent / The backdrop as shown / A solid color")
            .Opt("Include", "Model only / Model plus notes and guides / Everything on screen")
            .Opt("Lighting", "As lit / Flat, unlit / Paint only, no lighting")
            .Opt("Camera", "Current view / Front / Back / Left / Right / Top / Bottom"));

        // Numbering shows sample file-name patterns as plain text; nothing here formats frame
        // numbers.
        group.formats.Add(new Format(".png", "Turntable frames", "A numbered sequence around the model.")
            .Opt("File type", "PNG / JPG / TGA / EXR")
            .Opt("Frames", "24 / 36 / 60 / 120 / Custom")
            .Opt("Axis", "Spin the model / Orbit the camera")
            .Opt("Size", "Viewport size / 1024 / 2048 / Custom")
            .Opt("Background", "Transparent / Backdrop as shown / Solid color")
            .Opt("Numbering", "name_0001 / name.0001 / name-001"));

        // The File type choices include PDF even though the extension is .png, again showing the
        // extension does not limit the listed outputs.
        group.formats.Add(new Format(".png", "Contact sheet", "Every submesh, or every layer, on one page.")
            .Opt("File type", "PNG / JPG / PDF")
            .Opt("Subject", "One tile per submesh / One tile per paint layer / One tile per PBR channel")
            .Opt("Grid", "Auto / 2 / 3 / 4 / 6 columns")
            .Opt("Labels", "Names under each tile / No labels")
            .Opt("Size", "1024 / 2048 / 4096 / Print at 300 DPI"));

        // This is the fourth .png entry in this group. Titles are the only field that separates
        // these entries.
        group.formats.Add(new Format(".png", "UV layout sheet", "The UV islands drawn as a flat picture.")
            .Opt("File type", "PNG / SVG / PDF")
            .Opt("Size", "512 / 1024 / 2048 / 4096")
            .Opt("Draw", "Wireframe / Filled islands / Wireframe over the painted map")
            .Opt("Color by", "One color / Per submesh / Per island / Texel density")
            .Opt("Background", "Transparent / White / Black"));

        return group;
    }

    /// <summary>
    /// Builds the last group, for outputs that are neither images nor meshes, with three formats.
    /// </summary>
    private static Group BuildProjectGroup()
    {
        // This group has no divider comment above its builder, but it is built and added the same
        // way as the others.
        var group = new Group("PROJECT AND DATA", "Things that are not a picture and not a model.");

        // Mesh format and Texture format here name formats defined elsewhere in the catalog only
        // as text; no reference links them to those Format objects.
        group.formats.Add(new Format(".zip", "Package folder", "Everything at once, in one folder or one zip.")
            .Opt("Wrapper", "Plain folder / ZIP")
            .Opt("Contents", "Mesh / Textures / Layered files / Renders / Notes, any combination")
            .Opt("Mesh format", "FBX / GLB / OBJ / USDZ / None")
            .Opt("Texture format", "PNG / JPG / TGA / EXR")
            .Opt("Folder shape", "Flat / mesh and textures subfolders / One folder per submesh")
            .Opt("Extras", "A readme listing what is inside / A manifest file"));

        // The .json extension is set even though the Format option also lists YAML, CSV and XML.
        group.formats.Add(new Format(".json", "Material manifest", "What the maps are, so a pipeline can wire them up.")
            .Opt("Format", "JSON / YAML / CSV / XML")
            .Opt("Contents", "Map paths / Material names per submesh / Color space per map / Sizes")
            .Opt("Paths", "Relative to the file / Absolute"));

        group.formats.Add(new Format(".txt", "Notes and annotations", "The notes placed on the model.")
            .Opt("Format", "TXT / Markdown / CSV / PDF")
            .Opt("Contents", "Note text only / Text plus the point it aims at / Text plus a viewport still per note")
            .Opt("Order", "As created / By position on the model"));

        return group;
    }

    /// <summary>
    /// One named export setting. It holds the choices as a single unparsed string rather than a
    /// list.
    /// </summary>
    public class Option
    {
        /// <summary>
        /// Shown as the option's label; duplicates within a format are allowed.
        /// </summary>
        public string name;
        /// <summary>
        /// All choices in one string, written with " / " separators in this catalog; a single
        /// choice is stored the same way.
        /// </summary>
        public string values;

        /// <summary>
        /// Stores both arguments as given, with no null or empty check, so a null name or values
        /// passes straight through to the fields.
        /// </summary>
        public Option(string optionName, string optionValues)
        {
            name = optionName;
            values = optionValues;
        }
    }

    /// <summary>
    /// One catalog entry. Its options list starts empty and grows only through Opt or direct
    /// changes to the public list.
    /// </summary>
    public class Format
    {
        /// <summary>
        /// Includes the leading dot, for example ".fbx"; the same value can appear on several
        /// entries.
        /// </summary>
        public string extension;
        public string title;
        public string summary;
        /// <summary>
        /// Initialized at construction, so it is never null unless a caller replaces it.
        /// </summary>
        public List<Option> options = new List<Option>();

        /// <summary>
        /// The name parameter is stored as title and what as summary; no argument is checked or
        /// changed.
        /// </summary>
        public Format(string ext, string name, string what)
        {
            extension = ext;
            title = name;
            summary = what;
        }

        /// <summary>
        /// Supports chaining: the caller builds a Format and its options in one expression and adds
        /// the result to a group once.
        /// </summary>
        public Format Opt(string optionName, string optionValues)
        {
            // Appends at the end, so options keep call order; a repeated name adds a second Option
            // rather than replacing the first.
            options.Add(new Option(optionName, optionValues));
            // Returns the same instance, not a copy, so every link in a chain changes one Format.
            return this;
        }
    }

    /// <summary>
    /// A titled section of the catalog, holding its formats in insertion order.
    /// </summary>
    public class Group
    {
        public string title;
        public string summary;
        /// <summary>
        /// Starts as an empty list; the builders above fill it with Add after construction.
        /// </summary>
        public List<Format> formats = new List<Format>();

        /// <summary>
        /// Like Format, it stores name as title and what as summary without any checks.
        /// </summary>
        public Group(string name, string what)
        {
            title = name;
            summary = what;
        }
    }
}
