/*
 * Tests each stage of the photo-to-PBR library on small images drawn in code. Paint fills a
 * PhotoImageRGBA row by row from a colour function, with four floats per pixel and alpha
 * defaulting to 1, and Px reads one channel back by the same index. Disc draws a textured subject
 * on a plain backdrop for the stages that need something to find or shape. One test runs the whole
 * pipeline and checks every map's size and range. The rest call a single stage with chosen
 * parameters and check traced values, passed-through instances, wrap flags and the
 * ArgumentException that unknown mode strings raise.
 */
using System;
using System.Linq;
using JalnoNor.PBR.Photo;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The photo-to-PBR library's stages, run on images the tests draw.</summary>
    public class PhotoPipelineTests
    {
        /// <summary>A textured warm disc of radius r on a plain blue backdrop.</summary>
        static PhotoImageRGBA Disc(int w, int h, float r)
        {
            return Paint(w, h, (x, y) =>
            {
                // The centre is ((w-1)/2, (h-1)/2), so a 48x40 image is centred at (23.5, 19.5).
                // Inside the radius, a sine ripple gives t between 0.6 and 1.0, so the disc has
                // texture rather than one flat colour.
                double dx = x - (w - 1) / 2.0, dy = y - (h - 1) / 2.0;
                if (dx * dx + dy * dy > r * r) return new[] { 0.2f, 0.3f, 0.8f };
                float t = 0.8f + 0.2f * (float)Math.Sin(x * 0.9 + y * 0.4);
                return new[] { 0.8f * t, 0.6f * t, 0.4f * t };
            });
        }

        static PhotoImageRGBA Paint(int w, int h, Func<int, int, float[]> rgb)
        {
            var img = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float[] c = rgb(x, y);
                    // Pixel (x, y) starts at float (y*w + x)*4, so y = 0 is the first row of data.
                    int i = (y * w + x) * 4;
                    img.data[i] = c[0]; img.data[i + 1] = c[1]; img.data[i + 2] = c[2];
                    img.data[i + 3] = c.Length > 3 ? c[3] : 1f;
                }
            return img;
        }

        static float Px(PhotoImageRGBA img, int x, int y, int c) => img.data[(y * img.w + x) * 4 + c];

        [Fact]
        public void Pipeline_MakesEveryMapAtTheOutputSizeWithinItsRange()
        {
            PhotoParams p = PhotoParams.AppDefault();
            // fitPot sets the output size, and the tolerance and feather settings shape the
            // subject matte.
            p.output.mode = "fitPot";
            p.matte.tolerance = 0.18f;
            p.matte.feather = 4;
            PhotoImageRGBA photo = Disc(48, 40, 12);

            PhotoMapSet m = PhotoPipeline.RunPipeline(photo, p);

            // fitPot floors each side to a power of two: 48x40 -> 32x32.
            var grays = new[] { m.subjectMatte, m.height, m.curvature, m.ao, m.roughness, m.metallic, m.alpha };
            // Every grey map must be 32x32 with all values in [0, 1].
            Assert.All(grays, g => Assert.True(g.w == 32 && g.h == 32 && g.data.All(v => v >= 0f && v <= 1f)));
            Assert.All(new[] { m.source, m.albedo, m.normal }, g => Assert.True(g.w == 32 && g.h == 32 && g.data.All(v => v >= 0f && v <= 1f)));
            Assert.True(m.height.data.Max() <= 0.35f + 1e-6f);                // AppDefault height cap
            Assert.True(m.ao.data.Min() >= 0.2f - 1e-6f);                     // AO floor
            Assert.True(m.roughness.data.Min() >= 0.15f - 1e-6f);            // range floor; Toksvig only raises
            Assert.True(m.metallic.data.All(v => v == 0f) && m.alpha.data.All(v => v == 1f));  // both "off"
            // The blue channel stores 0.5 + 0.5 z, so a value of at least 0.5 means no normal
            // points into the surface.
            Assert.True(Enumerable.Range(0, 32 * 32).All(i => m.normal.data[i * 4 + 2] >= 0.5f));
            // (16,16) lies inside the disc after resizing and (0,0) is backdrop, so the matte
            // reads near 1 and near 0 there.
            Assert.True(m.subjectMatte.Sample(16, 16) > 0.9f && m.subjectMatte.Sample(0, 0) < 0.1f);
            // The caller's parameters are cloned, never changed.
            Assert.NotSame(p, m.parameters);
            // The input photo keeps its width of 48, so resizing did not change it in place.
            Assert.Equal(48, photo.w);
        }

        [Fact]
        public void Seamless_MakesOppositeEdgesMeetAndRepairsTheInnerSeam()
        {
            // Red rises from 0 to 1 across the 32 columns and green from 0 to 1 down the 16 rows,
            // so both edge pairs start far apart.
            PhotoImageRGBA ramp = Paint(32, 16, (x, y) => new[] { x / 31f, y / 15f, 0f });

            PhotoImageRGBA s = PhotoSeamless.MakeSeamless(ramp, 4, false);

            Assert.True(s.wrap);
            // After the change, red on the left and right edges agrees within 0.05, and green on
            // the top and bottom edges within 0.1.
            for (int y = 0; y < 16; y++) Assert.True(Math.Abs(Px(s, 0, y, 0) - Px(s, 31, y, 0)) < 0.05f);
            for (int x = 0; x < 32; x++) Assert.True(Math.Abs(Px(s, x, 0, 1) - Px(s, x, 15, 1)) < 0.1f);
            // The old outer edges (0 and 1) now meet between columns 15 and 16: blended, no step.
            Assert.True(Math.Abs(Px(s, 15, 3, 0) - Px(s, 16, 3, 0)) < 0.1f);
        }

        [Fact]
        public void Perspective_MapsTheChosenQuadOntoTheWholeOutput()
        {
            // Red is x/10 and green is y/10 on an 11x11 grid, and alpha is 0.5 everywhere.
            PhotoImageRGBA ramp = Paint(11, 11, (x, y) => new[] { x / 10f, y / 10f, 0f, 0.5f });
            // The quad runs from 0.2 to 0.8 on both axes in normalised coordinates, listed
            // top-left, top-right, bottom-right, bottom-left.
            float[][] quad = { new[] { 0.2f, 0.2f }, new[] { 0.8f, 0.2f }, new[] { 0.8f, 0.8f }, new[] { 0.2f, 0.8f } };

            PhotoImageRGBA r = PhotoPerspective.Rectify(ramp, quad);

            // Output column 0 samples u = 0.2, so red is 0.2; column 5 samples the middle, so red
            // is 0.5; row 10 samples v = 0.8, so green is 0.8.
            Assert.Equal(0.2f, Px(r, 0, 5, 0), 3);
            Assert.Equal(0.5f, Px(r, 5, 5, 0), 3);
            Assert.Equal(0.8f, Px(r, 0, 10, 1), 3);
            // Alpha reads 1 even though the source alpha is 0.5.
            Assert.Equal(1f, Px(r, 5, 5, 3));
            // The default corners give back the same instance rather than a copy.
            Assert.Same(ramp, PhotoPerspective.Rectify(ramp, PhotoPerspective.DefaultCorners()));
        }

        [Fact]
        public void Matte_FindsTheSubjectAndDeclinesWhatItCannotTrust()
        {
            // With feather 0 the matte has hard values, so the centre reads exactly 1 and the
            // backdrop exactly 0.
            var p = new PhotoMatteParams { mode = "auto", tolerance = 0.18f, feather = 0 };
            PhotoImageGray m = PhotoMatte.SubjectMatte(Disc(40, 40, 12), p);

            Assert.Equal(1f, m.Sample(20, 20));
            Assert.Equal(0f, m.Sample(2, 2));
            // A flat grey image gives null, as do default matte parameters on the disc, and the
            // unknown mode "magic" throws.
            Assert.Null(PhotoMatte.SubjectMatte(Paint(20, 20, (x, y) => new[] { 0.5f, 0.5f, 0.5f }), p));
            Assert.Null(PhotoMatte.SubjectMatte(Disc(40, 40, 12), new PhotoMatteParams()));
            Assert.Throws<ArgumentException>(() => PhotoMatte.SubjectMatte(Disc(8, 8, 2), new PhotoMatteParams { mode = "magic" }));
        }

        [Fact]
        public void Resample_SizesByModeAndAveragesWhenShrinking()
        {
            int w, h;
            // fitPot floors each side to a power of two, so 300x200 becomes 256x128. With fixed
            // mode and size 0 the result is 2048x2048, and an unknown mode throws.
            PhotoResample.TargetSize(300, 200, new PhotoOutputParams { mode = "fitPot" }, out w, out h);
            Assert.Equal((256, 128), (w, h));
            PhotoResample.TargetSize(300, 200, new PhotoOutputParams { mode = "fixed", size = 0 }, out w, out h);
            Assert.Equal((2048, 2048), (w, h));
            Assert.Throws<ArgumentException>(() => PhotoResample.TargetSize(1, 1, new PhotoOutputParams { mode = "huge" }, out w, out h));

            // The left two columns alternate 0 and 1 by (x + y) % 2, and the right two columns are
            // 0.6. Halving averages each 2x2 block: (0 + 1 + 1 + 0) / 4 = 0.5 and 0.6. The wrap
            // flag is carried over.
            PhotoImageRGBA checker = Paint(4, 2, (x, y) => new[] { x < 2 ? (x + y) % 2 : 0.6f, 0f, 0f });
            checker.wrap = true;
            PhotoImageRGBA half = PhotoResample.ResizeRGBA(checker, 2, 1);
            Assert.Equal(0.5f, Px(half, 0, 0, 0), 5);
            Assert.Equal(0.6f, Px(half, 1, 0, 0), 5);
            Assert.True(half.wrap);
        }

        [Fact]
        public void Normal_TiltsAgainstTheRiseAndFlipsOnRequest()
        {
            var ramp = new PhotoImageGray(5, 5);
            // Height rises by 0.25 per column and is the same in every row.
            for (int i = 0; i < 25; i++) ramp.data[i] = (i % 5) / 4f;

            PhotoImageRGBA n = PhotoNormal.GenerateNormal(ramp, new PhotoNormalParams { strength = 1f });
            PhotoImageRGBA f = PhotoNormal.GenerateNormal(ramp, new PhotoNormalParams { strength = 1f, flipX = true });

            // Sobel gx = 2 across the ramp: n = (-2, 0, 1) / sqrt(5), stored as 0.5 + 0.5 n.
            Assert.Equal(0.5f - 1f / (float)Math.Sqrt(5), Px(n, 2, 2, 0), 4);
            // The ramp has no slope along y, so green stays at 0.5.
            Assert.Equal(0.5f, Px(n, 2, 2, 1), 4);
            Assert.Equal(0.5f + 0.5f / (float)Math.Sqrt(5), Px(n, 2, 2, 2), 4);
            // flipX negates the x component, so red mirrors about 0.5: 0.5 - 0.447 becomes 0.5 +
            // 0.447.
            Assert.Equal(0.5f + 1f / (float)Math.Sqrt(5), Px(f, 2, 2, 0), 4);
        }

        [Fact]
        public void MetallicAndRoughness_ReadMetalAndGlossFromColour()
        {
            // The left half is light grey and the right half pure red. Auto mode reads the grey as
            // metal (1) and the red as not metal (0), and uniform mode fills every texel with 0.4.
            PhotoImageRGBA greyAndRed = Paint(16, 8, (x, y) => x < 8 ? new[] { 0.9f, 0.9f, 0.9f } : new[] { 1f, 0f, 0f });
            PhotoImageGray auto = PhotoMetallic.GenerateMetallic(greyAndRed, new PhotoMetallicParams { mode = "auto" });
            Assert.Equal(1f, auto.Sample(1, 4));
            Assert.Equal(0f, auto.Sample(14, 4));
            Assert.All(PhotoMetallic.GenerateMetallic(greyAndRed, new PhotoMetallicParams { mode = "uniform", uniformValue = 0.4f }).data, v => Assert.Equal(0.4f, v));

            PhotoImageRGBA grey = Paint(8, 8, (x, y) => new[] { 0.5f, 0.5f, 0.5f });
            PhotoImageRGBA white = Paint(8, 8, (x, y) => new[] { 1f, 1f, 1f });
            // Flat grey: base 0.6 - 0.5 * 0.8 = 0.2, mapped into [0.15, 0.95] = 0.31. A highlight reads smooth.
            Assert.Equal(0.31f, PhotoRoughness.GenerateRoughness(grey, new PhotoRoughnessParams()).Sample(4, 4), 2);
            // Pure white reads fully smooth and lands on the 0.15 floor of the range.
            Assert.Equal(0.15f, PhotoRoughness.GenerateRoughness(white, new PhotoRoughnessParams()).Sample(4, 4), 2);
            // Inverting turns 0.31 into 1 - 0.31 = 0.69.
            Assert.Equal(0.69f, PhotoRoughness.GenerateRoughness(grey, new PhotoRoughnessParams { invert = true }).Sample(4, 4), 2);
        }

        [Fact]
        public void PrepareSource_PreBlurMixesColourOnlyAndSeamlessModesAreChecked()
        {
            // Red alternates 0 and 1 from column to column, and alpha is 1 in the left half and 0
            // in the right, so column 7 sits next to the alpha edge.
            PhotoImageRGBA bars = Paint(16, 4, (x, y) => new[] { x % 2, 0f, 0f, x < 8 ? 1f : 0f });
            PhotoImageRGBA blurred = PhotoImageOps.BlurRGBA(bars, 2, 3);

            // An amount of 0.25 moves each colour a quarter of the way toward the reference blur.
            PhotoImageRGBA quarter = PhotoPipeline.ApplyPreBlur(bars, new PhotoGlobalParams { preBlur = 2, preBlurAmount = 0.25f });
            Assert.Equal(Px(bars, 3, 1, 0) + (Px(blurred, 3, 1, 0) - Px(bars, 3, 1, 0)) * 0.25f, Px(quarter, 3, 1, 0), 5);
            // At amount 0.25, alpha at column 7 keeps its original 1. At amount 1 it equals the
            // blurred alpha.
            Assert.Equal(1f, Px(quarter, 7, 1, 3));
            Assert.Equal(Px(blurred, 7, 1, 3), Px(PhotoPipeline.ApplyPreBlur(bars, new PhotoGlobalParams { preBlur = 2, preBlurAmount = 1f }), 7, 1, 3));
            // A preBlur of 0.5 returns the input instance untouched.
            Assert.Same(bars, PhotoPipeline.ApplyPreBlur(bars, new PhotoGlobalParams { preBlur = 0.5f }));

            bars.wrap = true;
            // With seamless "off" the result has wrap false while the input keeps wrap true. The
            // unknown mode "mirror" throws.
            PhotoImageRGBA off = PhotoPipeline.ApplySeamless(bars, new PhotoGlobalParams { seamless = "off" });
            Assert.False(off.wrap);
            Assert.True(bars.wrap);
            Assert.Throws<ArgumentException>(() => PhotoPipeline.ApplySeamless(bars, new PhotoGlobalParams { seamless = "mirror" }));
        }

        [Fact]
        public void HeightAndDerivedMaps_FollowTheirSettings()
        {
            PhotoImageRGBA photo = Disc(32, 32, 9);
            // edgeFade is set to 0 so that only the height mapping itself is compared.
            var hp = new PhotoHeightParams { edgeFade = 0 };
            PhotoImageGray h = PhotoHeight.GenerateHeight(photo, hp, null, null);
            PhotoImageGray inv = PhotoHeight.GenerateHeight(photo, new PhotoHeightParams { edgeFade = 0, invert = true }, null, null);
            Assert.True(h.data.Min() >= 0f && h.data.Max() <= 1f);
            // Inverting gives 1 - h at every texel, to 4 digits.
            Assert.All(Enumerable.Range(0, h.data.Length), i => Assert.Equal(1f - h.data[i], inv.data[i], 4));
            Assert.True(PhotoHeight.GenerateHeight(photo, new PhotoHeightParams { maxHeight = 0.4f }, null, null).data.Max() <= 0.4f);

            // A depth map pulls the form toward it; one of the wrong size is ignored by the pipeline.
            var p = PhotoParams.Default();
            // The Default run gives the reference height. A 16x16 depth map on this 32x32 photo
            // leaves it unchanged, while a 32x32 left-to-right gradient changes it.
            PhotoMapSet plain = PhotoPipeline.RunPrepared(photo, p);
            p.depthMap = new PhotoImageGray(16, 16);
            Assert.Equal(plain.height.data, PhotoPipeline.RunPrepared(photo, p).height.data);
            p.depthMap = new PhotoImageGray(32, 32);
            for (int i = 0; i < 32 * 32; i++) p.depthMap.data[i] = (i % 32) / 31f;
            Assert.NotEqual(plain.height.data, PhotoPipeline.RunPrepared(photo, p).height.data);

            // A pit is occluded down to the floor at most; flat ground is open.
            var pit = new PhotoImageGray(16, 16);
            // A single 0 texel at (8,8) on flat ground of 1.
            for (int i = 0; i < pit.data.Length; i++) pit.data[i] = i == 8 * 16 + 8 ? 0f : 1f;
            // AO at the bottom of the pit clamps to the floor of 0.3, the open corner reads 1, and
            // curvature at the pit reads below 0.5.
            PhotoImageGray ao = PhotoAO.GenerateAO(pit, new PhotoAOParams { strength = 4f, floor = 0.3f });
            Assert.Equal(0.3f, ao.Sample(8, 8));
            Assert.Equal(1f, ao.Sample(0, 0));
            Assert.True(PhotoCurvature.GenerateCurvature(pit, null).Sample(8, 8) < 0.5f);
        }

        [Fact]
        public void Alpha_CutsByKeyOrBrightnessAndDespeckles()
        {
            // The left half is pure green except for one orange-red speck at (2,2), which matches
            // the right half.
            PhotoImageRGBA greenScreen = Paint(12, 12, (x, y) => x < 6 && !(x == 2 && y == 2) ? new[] { 0f, 1f, 0f } : new[] { 0.9f, 0.2f, 0.1f });
            var key = new PhotoAlphaParams { mode = "chromaKey", despeckle = 0 };
            PhotoImageGray a = PhotoAlpha.GenerateAlpha(greenScreen, key);
            // The chroma key cuts the green to 0 and keeps the rest at 1. With despeckle 0 the
            // lone speck survives; despeckle 1 removes it, and invert cuts the right half.
            // Luminance mode keeps the bright green, and "lasso" throws.
            Assert.Equal((0f, 1f, 1f), (a.Sample(1, 1), a.Sample(9, 9), a.Sample(2, 2)));
            key.despeckle = 1;
            Assert.Equal(0f, PhotoAlpha.GenerateAlpha(greenScreen, key).Sample(2, 2));
            key.invert = true;
            Assert.Equal(0f, PhotoAlpha.GenerateAlpha(greenScreen, key).Sample(9, 9));
            Assert.Equal(1f, PhotoAlpha.GenerateAlpha(greenScreen, new PhotoAlphaParams { mode = "luminance", despeckle = 0 }).Sample(1, 1));
            Assert.Throws<ArgumentException>(() => PhotoAlpha.GenerateAlpha(greenScreen, new PhotoAlphaParams { mode = "lasso" }));
        }

        [Fact]
        public void Bridges_BytesFlipRowsAndDepthTensorsNormalise()
        {
            // The buffer holds 24 bytes, 2 wide by 3 high by 4 channels, with values 0, 10, ...,
            // 230.
            byte[] bytes = Enumerable.Range(0, 2 * 3 * 4).Select(i => (byte)(i * 10)).ToArray();
            PhotoImageRGBA img = PhotoImageOps.FromBytesBottomUp(2, 3, bytes);
            // Byte rows are 8 bytes long, so byte 16 starts the last row, and it becomes the first
            // float. Converting back with either flag restores the original bytes.
            Assert.Equal(bytes[2 * 2 * 4] / 255f, img.data[0]);          // top row = last byte row
            Assert.Equal(bytes, PhotoImageOps.ToBytesBottomUp(img, false));
            Assert.Equal(bytes, PhotoImageOps.ToBytesBottomUp(img, true));

            // A side of 2 gives 3 channels × 2 × 2 = 12 values. The first is red 1, normalised as
            // (1 - 0.485) / 0.229.
            float[] nchw = PhotoDepthPreprocess.ToNCHW(Paint(5, 3, (x, y) => new[] { 1f, 0f, 0f }), 2);
            Assert.Equal(12, nchw.Length);
            Assert.Equal((1f - 0.485f) / 0.229f, nchw[0], 4);
            // The 2x2 output is resized to 4x4 and min-max normalised, so (v - 2) / 8 maps 2 to 0
            // at (0,0) and 10 to 1 at (3,3).
            PhotoImageGray d = PhotoDepthPreprocess.FromModelOutput(new[] { 2f, 4f, 6f, 10f }, 2, 2, 4, 4);
            Assert.Equal((4, 0f, 1f), (d.w, d.Sample(0, 0), d.Sample(3, 3)));

            PhotoImageRGBA sphere;
            PhotoImageGray truth;
            // The true depth correlates perfectly with itself and is left-right symmetric within
            // 0.01. The shaded sphere's luminance differs between its sides by more than 0.1.
            PhotoDepthProbe.BuildSphere(true, out sphere, out truth);
            Assert.Equal(1.0, PhotoDepthProbe.Correlation(truth, truth), 6);
            Assert.True(PhotoDepthProbe.LeftRightAsymmetry(truth) < 0.01);
            Assert.True(PhotoDepthProbe.LeftRightAsymmetry(PhotoImageOps.Luminance(sphere)) > 0.1);
        }

        [Fact]
        public void Poisson_IntegratesTheGradientOfAParaboloidBackToIt()
        {
            // A paraboloid centred at (17.5, 12) and divided by 800; the corner (0,0) holds
            // (306.25 + 144) / 800 ≈ 0.563.
            var bowl = new PhotoImageGray(40, 28);
            for (int y = 0; y < 28; y++)
                for (int x = 0; x < 40; x++)
                    bowl.data[y * 40 + x] = ((x - 17.5f) * (x - 17.5f) + (y - 12f) * (y - 12f)) / 800f;

            PhotoGradientField g = PhotoPoisson.Gradient(bowl);
            PhotoImageGray back = PhotoPoisson.Integrate(g.gx, g.gy);

            Assert.True(PhotoDepthProbe.Correlation(bowl, back) > 0.999);
            // Integrating a gradient loses the constant, so the difference of the means is
            // subtracted before each texel is compared within 0.02.
            double offset = back.data.Average() - bowl.data.Average();
            Assert.True(Enumerable.Range(0, bowl.data.Length).All(i => Math.Abs(back.data[i] - offset - bowl.data[i]) < 0.02));
        }

        [Fact]
        public void Toksvig_RaisesRoughnessOnlyWhereNormalsDisagree()
        {
            var rough = new PhotoImageGray(8, 8);
            // Roughness starts at 0.3 everywhere. The flat normal (0.5, 0.5, 1) encodes straight
            // up, while the bumpy one alternates its x between 0.9 and 0.1 each column, tilting
            // neighbours opposite ways.
            for (int i = 0; i < 64; i++) rough.data[i] = 0.3f;
            PhotoImageRGBA flat = Paint(8, 8, (x, y) => new[] { 0.5f, 0.5f, 1f });
            PhotoImageRGBA bumpy = Paint(8, 8, (x, y) => x % 2 == 0 ? new[] { 0.9f, 0.5f, 0.8f } : new[] { 0.1f, 0.5f, 0.8f });

            // Flat normals leave roughness at 0.3, disagreeing neighbours raise it above 0.4, and
            // amount 0 returns the input instance.
            Assert.Equal(0.3f, PhotoToksvig.ApplyToksvig(rough, flat, null).Sample(4, 4), 4);
            Assert.True(PhotoToksvig.ApplyToksvig(rough, bumpy, null).Sample(4, 4) > 0.4f);
            Assert.Same(rough, PhotoToksvig.ApplyToksvig(rough, bumpy, new PhotoToksvigParams { amount = 0f }));
        }
    }
}
