using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.Skybox
{
    /// <summary>
    /// Builds the material a visible sky face renders with.
    /// </summary>
    public static class SkySurfaceMaterial
    {
        /// <summary>
        /// The unlit material each visible sky face renders with.
        /// </summary>
        /// <remarks>
        /// Unlit because lighting would re-light a painter's sky and make the paint
        /// disagree with itself as the viewer turns. Back faces are culled and shadows
        /// are not cast.
        /// </remarks>
        public static Material Build(string faceName, Texture2D baseTexture) {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            // Falls back to the built-in unlit shader when the URP one is not found.
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            var material = new Material(shader);
            material.name = string.IsNullOrEmpty(faceName) ? "SkyFace" : faceName;
            if (baseTexture != null) {
                // Both the URP and built-in property names are set, since which exists depends on
                // the shader found.
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", baseTexture);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", baseTexture);
            }
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Zero selects an opaque surface on URP shaders.
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            // Shadow casting is turned off by disabling the pass, which works whichever shader was
            // found.
            material.SetShaderPassEnabled("ShadowCaster", false);
            return material;
        }
    }

    /// <summary>
    /// The fold-out cross as a 4 x 3 contact sheet.
    /// </summary>
    /// <remarks>
    /// A cube map unfolded flat: four faces in a row, one above it and one below it,
    /// at aspect 4:3.
    /// <code>
    ///        col:      0    1    2    3
    ///   row 0:         .    UP   .    .
    ///   row 1:         x    x    x    x
    ///   row 2:         .   DOWN  .    .
    /// </code>
    /// Six of the twelve cells never hold a face, and on a real file they are blank to
    /// within <see cref="BlankTolerance"/>. That blankness is what distinguishes a cross
    /// from a 4:3 photograph, which shares its aspect.
    ///
    /// The faces handed back are ordered and named by <see cref="CubeFace"/>.
    /// </remarks>
    public static class SkyboxCrossLayout
    {
        /// <summary>Cells across.</summary>
        public const int Columns = 4;

        /// <summary>Cells down.</summary>
        public const int Rows = 3;

        /// <summary>The cross's own aspect, 4 : 3.</summary>
        public const float CrossAspect = 4f / 3f;

        /// <summary>
        /// The range of aspects a sheet may have and still be read as a cross.
        /// </summary>
        /// <remarks>
        /// A window rather than an equality, because a sheet resized through a size that
        /// does not divide evenly comes back a pixel off in width or height.
        /// </remarks>
        public const float MinAspect = 1.30f;
        /// <summary>
        /// 4:3 is about 1.333; for example 1024 x 769 gives 1.3316, still inside the window.
        /// </summary>
        public const float MaxAspect = 1.37f;

        /// <summary>
        /// The distance a blank cell's pixel may differ from the first sampled pixel.
        /// </summary>
        /// <remarks>
        /// Small but not zero: a cross an editor wrote may carry dither in its void, and
        /// demanding exact colour would refuse the files this check exists for.
        /// </remarks>
        public const int BlankTolerance = 16;

        /// <summary>
        /// How many taps per axis each unused cell is sampled at.
        /// </summary>
        public const int BlankSamplesPerAxis = 8;

        // Where each CubeFace sits on the sheet, (col, row) with the origin at the TOP
        // LEFT, indexed by the (int) CubeFace value, Up first.
        public static readonly int[] CellCol = { 1, 1, 1, 3, 0, 2 };
        /// <summary>
        /// Index order is Up, Down, then the four middle-row faces; reordering CubeFace breaks both
        /// tables, Slice and Compose.
        /// </summary>
        public static readonly int[] CellRow = { 0, 2, 1, 1, 1, 1 };

        public static bool IsCrossAspect(int width, int height)
        {
            // Below one pixel per cell the sheet cannot hold a face.
            if (width < Columns || height < Rows) return false;
            float aspect = width / (float)height;
            return aspect >= MinAspect && aspect <= MaxAspect;
        }

        /// <summary>
        /// The face size for a sheet of given width.
        /// </summary>
        public static int FaceSizeFor(int width) => width / Columns;

        /// <summary>
        /// The sheet height that goes with the given width: <see cref="Rows"/> faces tall.
        /// </summary>
        public static int IdealHeightFor(int width) => FaceSizeFor(width) * Rows;

        /// <summary>
        /// Whether every cell a cross does not use looks like empty space.
        /// </summary>
        /// <remarks>
        /// This is what separates a cross from a 4:3 photograph: both have the aspect,
        /// the photograph has detail where a cross is blank. Each unused cell is sampled
        /// on a grid of about <see cref="BlankSamplesPerAxis"/> taps per axis, offset half
        /// a step from the cell's edge, and every tap must be within
        /// <see cref="BlankTolerance"/> of the first one.
        /// </remarks>
        public static bool DeadCellsLookBlank(Texture2D image, out string why)
        {
            why = "";
            if (image == null)
            {
                why = "the image could not be read";
                return false;
            }

            // Face size comes from width only, so height just needs to pass the aspect window;
            // e.g. 1024 wide gives 256-pixel faces.
            int face = FaceSizeFor(image.width);
            if (face < 2)
            {
                why = "it is too small to hold six faces";
                return false;
            }

            bool haveCorner = false;
            Color32 corner = new Color32(0, 0, 0, 0);
            // E.g. a 256 face gives step 32 and taps at 16, 48 ... 240, eight per axis; a face
            // under 8 falls back to step 1, every pixel.
            int step = Mathf.Max(1, face / BlankSamplesPerAxis);

            for (int row = 0; row < Rows; row++)
            {
                for (int col = 0; col < Columns; col++)
                {
                    if (IsUsedCell(col, row)) continue;
                    for (int y = step / 2; y < face; y += step)
                    {
                        for (int x = step / 2; x < face; x += step)
                        {
                            Color32 px = SampleCell(image, col, row, face, x, y);
                            // The first tap of the first unused cell is the reference every other
                            // tap in all six unused cells is compared to, so they must share one
                            // colour.
                            if (!haveCorner)
                            {
                                corner = px;
                                haveCorner = true;
                                continue;
                            }
                            if (!Within(px, corner, BlankTolerance))
                            {
                                why = "the four corner areas of a cross are not blank in it " +
                                      "(they hold picture detail), so it is a 4:3 image rather " +
                                      "than a folded-out cube";
                                return false;
                            }
                        }
                    }
                }
            }
            // False when no tap was taken, so a cross is never accepted on no evidence.
            return haveCorner;
        }

        public static bool IsUsedCell(int col, int row)
        {
            for (int i = 0; i < 6; i++)
                if (CellCol[i] == col && CellRow[i] == row) return true;
            return false;
        }

        /// <summary>
        /// The six cube faces cut out of a cross sheet, in <see cref="CubeFace"/> order.
        /// </summary>
        /// <returns>Null with <paramref name="error"/> set if the image cannot be cut.</returns>
        /// <remarks>
        /// Each face is the square <see cref="FaceSizeFor"/> wide.
        /// </remarks>
        public static Texture2D[] Slice(Texture2D image, out string error)
        {
            error = "";
            if (image == null)
            {
                error = "The cross image could not be read.";
                return null;
            }

            int face = FaceSizeFor(image.width);
            if (face < 2)
            {
                error = "This cross image is only " + image.width + " x " + image.height +
                        " - too small to hold six faces.";
                return null;
            }

            int imageW = image.width;
            int imageH = image.height;
            // Texture rows run bottom-up, so a cell in sheet row r starts at pixel row height - (r
            // + 1) * face.
            Color32[] srcPixels = image.GetPixels32();
            var faces = new Texture2D[6];
            // One buffer is reused across faces; SetPixels32 copies it into each texture, so later
            // faces do not overwrite earlier ones.
            var blockPixels = new Color32[face * face];

            for (int faceIndex = 0; faceIndex < 6; faceIndex++)
            {
                int col = CellCol[faceIndex];
                int row = CellRow[faceIndex];

                // The block's bottom row is the cell's lower edge.
                for (int blockY = 0; blockY < face; blockY++)
                {
                    // Clamped so a sheet one pixel short, still in the aspect window, repeats its
                    // edge row instead of reading out of range.
                    int imgY = Mathf.Clamp(imageH - (row * face) - face + blockY, 0, imageH - 1);
                    int srcRow = imgY * imageW;
                    int dstRow = blockY * face;
                    for (int blockX = 0; blockX < face; blockX++)
                    {
                        int imgX = Mathf.Clamp(col * face + blockX, 0, imageW - 1);
                        blockPixels[dstRow + blockX] = srcPixels[srcRow + imgX];
                    }
                }

                var tex = new Texture2D(face, face, TextureFormat.RGBA32, false);
                tex.SetPixels32(blockPixels);
                tex.Apply(false);
                // Falls back to "cross" for an unnamed sheet, then appends the face name, e.g.
                // cross_Up.
                tex.name = (string.IsNullOrEmpty(image.name) ? "cross" : image.name) + "_" + (CubeFace)faceIndex;
                tex.wrapMode = TextureWrapMode.Clamp;
                faces[faceIndex] = tex;
            }

            return faces;
        }

        /// <summary>
        /// Lays six square faces out as a cross sheet: width four faces, height three.
        /// </summary>
        /// <remarks>
        /// The inverse of <see cref="Slice"/>. Face pixels are copied, not resampled, and
        /// the unused cells are filled with <paramref name="fill"/>.
        /// </remarks>
        public static Texture2D Compose(Texture2D[] faces, Color32 fill, out string error)
        {
            error = "";
            if (faces == null || faces.Length < 6)
            {
                error = "A cross needs all six faces.";
                return null;
            }
            for (int i = 0; i < 6; i++)
            {
                if (faces[i] == null)
                {
                    error = "The " + (CubeFace)i + " face is missing.";
                    return null;
                }
                // Every face is checked against face 0, so a size is taken only from square,
                // matching faces.
                if (faces[i].width != faces[i].height)
                {
                    error = "The " + (CubeFace)i + " face is " + faces[i].width + " x " +
                            faces[i].height + " - cross faces must be square.";
                    return null;
                }
                if (faces[i].width != faces[0].width)
                {
                    error = "The faces are different sizes (" + (CubeFace)i + " is " +
                            faces[i].width + ", " + CubeFace.Up + " is " + faces[0].width +
                            ") - a cross needs them all the same.";
                    return null;
                }
            }

            int face = faces[0].width;
            int w = face * Columns;
            int h = face * Rows;

            var sheetPixels = new Color32[w * h];
            // Every pixel starts as fill; only the six used cells are then overwritten.
            for (int i = 0; i < sheetPixels.Length; i++) sheetPixels[i] = fill;

            for (int i = 0; i < 6; i++)
            {
                int col = CellCol[i];
                int row = CellRow[i];
                Color32[] src = faces[i].GetPixels32();
                for (int y = 0; y < face; y++)
                {
                    // The block's last row is its own top edge.
                    int dy = (h - row * face - face + y) * w + col * face;
                    int sy = y * face;
                    for (int x = 0; x < face; x++) sheetPixels[dy + x] = src[sy + x];
                }
            }

            var sheet = new Texture2D(w, h, TextureFormat.RGBA32, false);
            sheet.SetPixels32(sheetPixels);
            sheet.Apply(false);
            sheet.wrapMode = TextureWrapMode.Clamp;
            return sheet;
        }

        private static Color32 SampleCell(Texture2D image, int col, int row, int face, int x, int y)
        {
            int px = Mathf.Clamp(col * face + x, 0, image.width - 1);
            // Rows counted from the top, converted to texture rows from the bottom, as in Slice.
            int py = Mathf.Clamp(image.height - row * face - face + y, 0, image.height - 1);
            return image.GetPixel(px, py);
        }

        private static bool Within(Color32 a, Color32 b, int tolerance)
        {
            // Each channel is compared separately, alpha included, so a transparent void that
            // changes alpha fails.
            return Mathf.Abs(a.r - b.r) <= tolerance &&
                   Mathf.Abs(a.g - b.g) <= tolerance &&
                   Mathf.Abs(a.b - b.b) <= tolerance &&
                   Mathf.Abs(a.a - b.a) <= tolerance;
        }
    }

}
