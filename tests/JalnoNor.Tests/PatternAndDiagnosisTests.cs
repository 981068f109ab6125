/*
 * Tests for texture and pattern generation, paint diagnosis and the brand footer stamp. Most tests
 * open a disposable ProgramRun and fetch its live components with ProgramRun.Find, then set fields
 * directly before calling the method under test. The procedural-mask and footer-scale tests
 * instead build a bare component on a new GameObject and destroy it by hand. The diagnosis tests
 * load a test model, paint part of it red on a fresh layer, and then read back the texels of the
 * layer the scan adds.
 */
using System.IO;
using System.Linq;
using JalnoNor.PatternMaker;
using JalnoNor.TextureFactory;
using UnityEngine;
using Xunit;

namespace JalnoNor.Tests
{
    public class PatternAndDiagnosisTests
    {
        /// <summary>
        /// Only r, g and b are compared, each within 0.01, so alpha never affects the result; the
        /// message shows both colours when it fails.
        /// </summary>
        static void Near(Color expected, Color actual)
        {
            Assert.True(Mathf.Abs(expected.r - actual.r) < 0.01f && Mathf.Abs(expected.g - actual.g) < 0.01f
                && Mathf.Abs(expected.b - actual.b) < 0.01f, expected + " != " + actual);
        }

        [Fact]
        public void TextureFactoryWoodPreset_SavesAWoodColouredTile()
        {
            using var run = new ProgramRun();
            TextureFactoryManager factory = ProgramRun.Find<TextureFactoryManager>();
            factory.EnsureGenerators();
            // The wood generator is chosen by its id once EnsureGenerators has run, and the output
            // is set to 32 px so the saved tile's size can be checked exactly.
            factory.activeIndex = factory.generators.FindIndex(g => g.id == "wood");
            factory.outputSize = 32;
            string png = Path.Combine(run.DataPath, "wood.png");

            // The path is handed over through the "pick" command, and OutputToPng then writes to
            // it, which is why the file can be read back from the same path.
            Assert.True(run.Do("pick " + png));
            ProgramRun.Find<TextureFactoryController>().OutputToPng();

            // LoadImage resizes the 2x2 placeholder to the PNG's own size, so the width and height
            // checked next come from the file.
            var tile = new Texture2D(2, 2);
            Assert.True(tile.LoadImage(File.ReadAllBytes(png)));
            Assert.Equal((32, 32), (tile.width, tile.height));
            Color32[] px = tile.GetPixels32();
            // Every pixel must satisfy r >= g >= b, and more than 8 distinct red values show the
            // tile has grain rather than one flat colour.
            Assert.All(px, c => Assert.True(c.r >= c.g && c.g >= c.b, "not a wood colour: " + c));
            Assert.True(px.Select(c => c.r).Distinct().Count() > 8);
        }

        [Fact]
        public void ProceduralPattern_GeneratesACheckerTile()
        {
            using var run = new ProgramRun();
            PatternMakerManager maker = ProgramRun.Find<PatternMakerManager>();
            maker.method = PatternMethod.Procedural;
            Assert.True(maker.CanGenerate());
            Assert.NotNull(maker.procedural);
            maker.procedural.type = ProceduralType.Checker;
            maker.procedural.periods = 2;
            maker.procedural.octaves = 1;

            Color32[] px = maker.Generate(16).GetPixels32();

            // The four samples are (0,0), (8,0), (0,8) and (8,8) in rows of 16, so the squares on
            // this tile are 8 px wide and alternate 255, 0, 0, 255 diagonally.
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, new[] { px[0].r, px[8].r, px[8 * 16].r, px[8 * 16 + 8].r });
        }

        [Theory]
        [InlineData(ProceduralType.Noise)]
        [InlineData(ProceduralType.Cells)]
        [InlineData(ProceduralType.Stripes)]
        [InlineData(ProceduralType.Dots)]
        public void ProceduralPatterns_WrapWithoutASeam(ProceduralType type)
        {
            var maker = new GameObject("maker").AddComponent<ProceduralPatternMaker>();
            maker.type = type;
            maker.seed = 3;
            const int n = 64;
            // The mask is n*n floats, row by row.
            float[] m = maker.GenerateMask(n);

            // inner is the largest step between neighbours within a row, and edge is the step
            // across the horizontal wrap from the last column back to the first. The test passes
            // only if the mask is not flat and the wrap step is no larger than the largest inner
            // step, within 1e-4.
            float inner = 0f, edge = 0f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x + 1 < n; x++) inner = Mathf.Max(inner, Mathf.Abs(m[y * n + x + 1] - m[y * n + x]));
                edge = Mathf.Max(edge, Mathf.Abs(m[y * n] - m[y * n + n - 1]));
            }
            Assert.True(inner > 0f && edge <= inner + 1e-4f, "seam " + edge + " > steps " + inner);
            UnityEngine.Object.DestroyImmediate(maker.gameObject);
        }

        [Fact]
        public void PaintUnpainted_MarksTheTexelsNoLayerCovers()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            layers.AddLayer();
            // Only the first triangle of submesh 0 is filled red on the new layer, so the rest of
            // the model stays unpainted.
            TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0, firstOnly: true));

            ProgramRun.Find<PaintDiagnosisController>().RunPaintUnpainted();

            int diag = DiagnosisLayerRule.Find(layers);
            // The scan creates its own diagnosis layer, and its index has to be above 0.
            Assert.True(diag > 0);
            // below is the texel at row n/4, column 3n/4, and above is the one at row 3n/4, column
            // n/4; for n = 64 they are 1072 and 3088. The two texels lie on opposite sides of the
            // diagonal, and only below falls under the painted triangle.
            int n = TestModel.Size, below = n / 4 * n + n * 3 / 4, above = n * 3 / 4 * n + n / 4;
            Color[] sub0 = TestModel.Pixels(layers, diag, 0);
            Near(Color.white, sub0[below]);                                    // under the painted triangle
            Near(PaintIssueColors.For(PaintIssueKind.Unpainted), sub0[above]);  // the other half
            // Nothing was painted on submesh 1, so its texel is marked as unpainted too.
            Near(PaintIssueColors.For(PaintIssueKind.Unpainted), TestModel.Pixels(layers, diag, 1)[above]);
        }

        [Fact]
        public void PaintOnTheDiagnosisLayer_IsNotCountedAsPaint()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            // A layer named " diagnosis ", padded with spaces, is still taken as the diagnosis
            // layer. The red fill on it counts as no paint: all 4 triangles stay unpainted and no
            // layers are counted.
            layers.RenameLayer(layers.AddLayer(), " diagnosis ");
            TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0));

            PaintUnpaintedScanner scanner = ProgramRun.Find<PaintUnpaintedScanner>();
            // Assert.Single also requires the scan to return exactly one target.
            PaintIssueTarget target = Assert.Single(scanner.Scan());

            Assert.Equal(4, target.TriangleCount(PaintIssueKind.Unpainted));
            Assert.Equal(0, scanner.lastLayersCounted);
        }

        [Theory]
        [InlineData(1024, 128, 2)]   // grows with the width
        [InlineData(1024, 64, 1)]    // shrunk so the bar stays within 15% of the height
        [InlineData(8, 64, 0)]       // the text cannot fit: nothing is stamped
        public void FooterScale_FollowsWidthWithinTheBarCap(int w, int h, int scale)
        {
            // Reading the next test, the bar takes 9 rows per scale step: 7 glyph rows plus one
            // padding row above and one below. 15% of 128 is 19.2, which allows scale 2 (18 rows);
            // 15% of 64 is 9.6, which allows only scale 1. The text "AB" needs 11 columns at scale
            // 1, more than the 8 px width allows, so the scale is 0.
            var stamp = new GameObject("footer").AddComponent<BrandFooterStamp>();
            stamp.brandText = "AB";
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Assert.Equal(scale, stamp.ScaleFor(w, h));
            // StampFooter reports whether it stamped anything, and that must match a non-zero
            // scale.
            Assert.Equal(scale > 0, stamp.StampFooter(tex));
            UnityEngine.Object.DestroyImmediate(stamp.gameObject);
        }

        [Fact]
        public void BrandFooter_Writes5x7TextIntoTheImage()
        {
            using var run = new ProgramRun();
            BrandFooterStamp stamp = ProgramRun.Find<BrandFooterStamp>();
            stamp.brandText = "JN";
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);

            Assert.True(stamp.StampFooter(tex));

            // Scale 1, one glyph row of padding: text of 11 columns centred from x = 26, glyph rows from y = 7 down.
            Color32[] px = tex.GetPixels32();
            for (int ch = 0; ch < 2; ch++)
            {
                string[] glyph = PixelFont5x7.Glyph("JN"[ch]);
                for (int row = 0; row < 7; row++)
                {
                    // Glyph row r is read at image row 7 - r, because GetPixels32 rows count from
                    // the bottom. Character ch starts at column 26 + 6*ch (5 glyph columns plus a
                    // 1-column gap), and a red value of 255 counts as ink.
                    var read = new string(Enumerable.Range(0, 5).Select(c => px[(7 - row) * 64 + 26 + ch * 6 + c].r == 255 ? '#' : '.').ToArray());
                    Assert.Equal(glyph[row], read);
                }
            }
            // The bottom-left corner and a texel in row 8, the padding row above the glyphs, must
            // have no ink.
            Assert.Equal(0, px[0].r);
            Assert.Equal(0, px[8 * 64 + 30].r);
        }
    }
}
