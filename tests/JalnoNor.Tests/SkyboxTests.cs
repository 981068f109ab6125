/*
 * Checks the skybox module's conversions between an equirectangular panorama and six cube faces,
 * using images where every direction is painted with the colour of its dominant axis. One test
 * paints such a panorama, imports and exports it through the UI, and compares each face's centre
 * with its axis colour. Another builds a panorama from six solid faces and samples it at known
 * directions. The rest write a large PNG by hand to test the panorama fit dialog and the fit-size
 * calculation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using JalnoNor.AssetForge;
using JalnoNor.SpherePainter;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>Skybox and panorama jobs: a panorama wrapped on the sky cube and written as six faces, the panorama fit.</summary>
    public class SkyboxTests
    {
        // Colours of +X, -X, +Y, -Y, +Z, -Z.
        static readonly Color32[] AxisColours =
        {
            new Color32(250, 20, 20, 255), new Color32(20, 250, 20, 255), new Color32(20, 20, 250, 255),
            new Color32(250, 250, 20, 255), new Color32(20, 250, 250, 255), new Color32(250, 20, 250, 255),
        };

        /// <summary>
        /// The largest absolute component wins, and ties go to Y first and then to Z. For example,
        /// (1, 1, 0) gives +Y (index 2) and (0, 0, -1) gives -Z (index 5).
        /// </summary>
        static Color32 ColourOf(Vector3 d)
        {
            float ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y), az = Mathf.Abs(d.z);
            if (ay >= ax && ay >= az) return AxisColours[d.y > 0 ? 2 : 3];
            if (az >= ax) return AxisColours[d.z > 0 ? 4 : 5];
            return AxisColours[d.x > 0 ? 0 : 1];
        }

        // The skybox module's panorama convention: v = 0 straight down, u = 0.5 looks down -Z, u grows toward -X.
        static Vector3 PanoDirection(float u, float v)
        {
            // Worked through: u = 0.5, v = 0.5 gives lon 0 and lat 0, so (0, 0, -1); u = 0.75
            // gives lon π/2, so (-1, 0, 0); v = 0 gives lat -π/2, so (0, -1, 0).
            float lon = (u - 0.5f) * 2f * Mathf.PI, lat = (v - 0.5f) * Mathf.PI;
            return new Vector3(-Mathf.Sin(lon) * Mathf.Cos(lat), Mathf.Sin(lat), -Mathf.Cos(lon) * Mathf.Cos(lat));
        }

        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jn-sky-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static Button ButtonText(string text)
        {
            // The last matching button is used, so a button added later, such as one in a dialog,
            // wins over an earlier one with the same text; the result is null when nothing
            // matches.
            return JalnoNor.Host.HostSession.MainRoot().Query<Button>().ToList().LastOrDefault(b => b.text == text);
        }

        /// <summary>The colour most pixels of the centre block hold (the trial mark crosses only some of them).</summary>
        static Color32 CentreColour(Texture2D t)
        {
            // Samples x and y offsets from -7 to +7 around the centre, groups the samples by RGB
            // only, and returns one colour from the largest group.
            return Enumerable.Range(0, 15 * 15)
                .Select(i => t.GetPixel(t.width / 2 - 7 + i % 15, t.height / 2 - 7 + i / 15))
                .Select(c => (Color32)c).GroupBy(c => (c.r, c.g, c.b))
                .OrderByDescending(g => g.Count()).First().First();
        }

        [Fact]
        public void PaintedPanoramaIsWrittenAsSixCubeFacesThatMatchItAtTheirCentres()
        {
            string dir = TempDir();
            using var run = new ProgramRun();
            var pano = new Texture2D(512, 256, TextureFormat.RGBA32, false);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 512; x++)
                    pano.SetPixel(x, y, ColourOf(PanoDirection((x + 0.5f) / 512, (y + 0.5f) / 256)));
            File.WriteAllBytes(Path.Combine(dir, "sky.png"), pano.EncodeToPNG());

            // Starts a new skybox project and then picks the export preset by its button text.
            Assert.True(run.Do("click tb-new-btn", "click np-skybox-btn"));
            Assert.True(UserActions.Click(ButtonText("Roblox")));
            // Each "pick" answers the next file dialog: first the panorama to import, then the
            // export base path "out.png".
            Assert.True(run.Do("frames 5", "click skybox-settings-btn", "pick " + Path.Combine(dir, "sky.png"), "click sky-layer-import-btn",
                "pick " + Path.Combine(dir, "out.png"), "click sky-export-btn"));

            // Roblox's names in face order: Up, Dn, Ft (-Z), Bk (+Z), Lf (-X), Rt (+X).
            string[] names = { "SkyboxUp", "SkyboxDn", "SkyboxFt", "SkyboxBk", "SkyboxLf", "SkyboxRt" };
            // Maps each face name to its index in AxisColours; for example, Ft looks down -Z, so
            // it maps to 5.
            int[] axis = { 2, 3, 5, 4, 1, 0 };
            for (int i = 0; i < 6; i++)
            {
                var face = new Texture2D(2, 2);
                // Each face is written beside the base path as out_<name>.png.
                face.LoadImage(File.ReadAllBytes(Path.Combine(dir, "out_" + names[i] + ".png")));
                Assert.Equal((1024, 1024), (face.width, face.height));
                Assert.Equal(AxisColours[axis[i]], CentreColour(face));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SixFacesFoldIntoAPanoramaWithEachFaceAtItsDirection()
        {
            // Faces in CubeFace order: Up, Down, Front (-Z), Back (+Z), Left (-X), Right (+X).
            int[] axis = { 2, 3, 5, 4, 1, 0 };
            var faces = axis.Select(a =>
            {
                var t = new Texture2D(8, 8, TextureFormat.RGBA32, false);
                t.SetPixels32(Enumerable.Repeat(AxisColours[a], 64).ToArray());
                t.Apply();
                return t;
            }).ToArray();

            var exporter = new GameObject("sky").AddComponent<SkyboxExporter>();
            // Asking for a width of 64 gives a 64 x 32 panorama, the 2:1 shape the assertion
            // checks.
            Texture2D pano = exporter.BuildEquirect(faces, 64);
            UnityEngine.Object.DestroyImmediate(exporter.gameObject);

            Assert.Equal((64, 32), (pano.width, pano.height));
            // Sample points: 0.5 looks down -Z, 0.25 looks down +X and 0.75 down -X; 0.02 sits
            // near the seam and gives about (0.13, 0, 0.99), so +Z; v = 0.97 is near the top and v
            // = 0.03 near the bottom. The pixel index truncates, so 0.02 × 64 becomes column 1.
            foreach (var (u, v) in new[] { (0.5f, 0.5f), (0.25f, 0.5f), (0.75f, 0.5f), (0.02f, 0.5f), (0.3f, 0.97f), (0.6f, 0.03f) })
                Assert.Equal(ColourOf(PanoDirection(u, v)), (Color32)pano.GetPixel((int)(u * 64), (int)(v * 32)));
        }

        /// <summary>A valid 1-bit grey PNG of that size (all black): big in pixels, tiny on disk.</summary>
        static void WriteBlankPng(string path, int w, int h)
        {
            var raw = new MemoryStream();
            // leaveOpen keeps raw usable after the zlib stream is disposed; disposing it flushes
            // the compressed data.
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                // Each scanline is a filter byte of 0 plus one bit per pixel rounded up to whole
                // bytes; a width of 10000 gives 1 + 1250 = 1251 zero bytes per row.
                byte[] row = new byte[1 + (w + 7) / 8];
                for (int y = 0; y < h; y++) z.Write(row, 0, row.Length);
            }
            // IHDR holds width, height, bit depth 1, and zeros for colour type (greyscale),
            // compression, filter and interlace.
            byte[] ihdr = new byte[13];
            BigEndian(ihdr, 0, w);
            BigEndian(ihdr, 4, h);
            ihdr[8] = 1;
            using var f = File.Create(path);
            // The fixed eight-byte PNG signature.
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", ihdr);
            Chunk(f, "IDAT", raw.ToArray());
            Chunk(f, "IEND", new byte[0]);
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            // PNG stores integers most significant byte first.
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            // The length field counts only the data, while the CRC covers the type and the data,
            // hence Skip(4) over the length.
            byte[] head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            uint crc = 0xFFFFFFFF;
            foreach (byte x in head.Skip(4).Concat(data))
            {
                crc ^= x;
                // Bitwise CRC-32 in its reflected form; negating the low bit gives an all-ones
                // mask when it is set, so the polynomial is XORed in only then.
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            byte[] tail = new byte[4];
            // The CRC is completed by inverting every bit.
            BigEndian(tail, 0, (int)~crc);
            s.Write(head);
            s.Write(data);
            s.Write(tail);
        }

        [Fact]
        public void OversizedPanoramaIsOfferedAtTheFittedSizeAndCancelOpensNothing()
        {
            string dir = TempDir();
            string path = Path.Combine(dir, "huge.png");
            // 10000 × 4000 pixels is over the limits in width, yet the file stays small because
            // every row compresses to almost nothing.
            WriteBlankPng(path, 10000, 4000);
            using var run = new ProgramRun();

            Assert.True(run.Do("pick " + path, "click tb-new-btn", "click np-spherical-btn"));

            var dialog = ProgramRun.Find<PanoramaFitDialog>();
            Assert.True(dialog.IsShowing);
            // The width is capped at 8192 and the height is scaled to keep the aspect: 4000 × 8192
            // / 10000 = 3276.8, which rounds to 3277.
            Assert.Equal(new Vector2Int(8192, 3277), dialog.lastOfferedSize);
            Assert.NotNull(ButtonText("Open at 8192 x 3277"));
            Assert.True(UserActions.Click(ButtonText("Cancel")));
            run.Do("frames 3");
            Assert.False(dialog.IsShowing);
            // Cancelling must leave no model loaded.
            Assert.Null(ProgramRun.Find<AppManager>().modelImporter.currentModel);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(8000, 5000, true, 6554, 4096)]   // the height is what does not fit
        [InlineData(4096, 2048, false, 4096, 2048)]  // fits already: nothing to offer
        [InlineData(0, 2048, false, 0, 2048)]        // no size to fit
        public void PanoramaFitKeepsTheAspectWithinTheLimits(int w, int h, bool offered, int fitW, int fitH)
        {
            // For 8000 × 5000 the height is capped at 4096, and 8000 × 4096 / 5000 = 6553.6 rounds
            // to 6554. When nothing is offered, the sizes come back unchanged.
            Assert.Equal(offered, PanoramaImage.SuggestedFitSize(w, h, out int gotW, out int gotH));
            Assert.Equal((fitW, fitH), (gotW, gotH));
        }
    }
}
