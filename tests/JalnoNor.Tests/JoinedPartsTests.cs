using System.IO;
using System.Linq;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The light tool, text stamps, kept brush tips, library thumbnails, luminance masks and the trial mark on GLB images.</summary>
    public class JoinedPartsTests
    {
        /// <summary>Writes a 16x16 PNG: a disc of <paramref name="inside"/> on <paramref name="outside"/>.</summary>
        static string Disc(ProgramRun run, string name, Color32 inside, Color32 outside)
        {
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Range(0, 256).Select(i => (i % 16 - 7.5f) * (i % 16 - 7.5f) + (i / 16 - 7.5f) * (i / 16 - 7.5f) <= 36f ? inside : outside).ToArray());
            string path = Path.Combine(run.DataPath, name + ".png");
            Directory.CreateDirectory(run.DataPath);
            File.WriteAllBytes(path, t.EncodeToPNG());
            return path;
        }

        [Fact]
        public void TheLightToolTurnsTheLightingControlsOnAndOff_AndThePanelShowsTheKeyLight()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            Object.FindObjectsOfType<Light>().First(l => l.type == LightType.Directional).intensity = 2.5f;
            ModeController modes = ProgramRun.Find<ModeController>();

            Assert.True(run.Do("click light-tool-btn"));
            Assert.True(modes.LightingControlsActive);
            Assert.Equal(ModeController.UIMode.Lighting, modes.currentMode);
            VisualElement root = HostSession.MainRoot();
            Assert.Equal(2.5f, root.Q<Slider>("light-brightness-slider").value);
            Assert.Equal("2.50", root.Q<Label>("light-brightness-value").text);

            Assert.True(run.Do("click brush-tool-btn"));
            Assert.False(modes.LightingControlsActive);
            Assert.Equal(ModeController.UIMode.Paint, modes.currentMode);
        }

        [Fact]
        public void TheLightingTab_ShowsTheKeyLightFromTheStart()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do("click lighting-mode-btn"));

            VisualElement root = HostSession.MainRoot();
            Assert.Equal(1f, root.Q<Slider>("light-brightness-slider").value);
            Assert.Equal("1.00", root.Q<Label>("light-brightness-value").text);
        }

        [Fact]
        public void ATextStampIsMadeWithTheDefaultFont()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do("click text-tool-btn", "click \"text-decal-options/Create Text Stamp\"", "set text-decal-text HELLO", "click text-decal-create"));

            // The generator's camera render stays undrawn here: the stamp is its square canvas, sized from the text.
            StampManager stamps = ProgramRun.Find<StampManager>();
            Texture2D stamp = stamps.stampTextures[stamps.currentStampIndex];
            Assert.Equal("HELLO", stamp.name);
            Assert.Equal(stamp.width, stamp.height);
            Assert.Equal("HELLO", Assert.Single(ProgramRun.Find<TextDecalManager>().decals).label);
        }

        [Fact]
        public void ABrushBuilderTipSavedToTheLibrary_IsInTheBrushesAfterARestart()
        {
            using var run = new ProgramRun();
            string disc = Disc(run, "disc", new Color32(255, 255, 255, 255), new Color32(0, 0, 0, 255));
            Assert.True(run.Do("click section-stamps/Stamps", "click stamp-open-btn", "pick " + disc, "click stamp-load-btn",
                "click stamp-open-btn", "click stamp-editor-btn", "click \"Save to Library\""));

            EngineLoop.Reset();
            run.Session.Start();
            Assert.True(run.Do("click section-stamps/Stamps", "click stamp-open-btn"));
            Texture2D tip = ProgramRun.Find<StampManager>().stampTextures.Last();
            Assert.Equal("Built Brush", tip.name);
            Color32[] px = tip.GetPixels32();
            Assert.Equal((255, 0), ((int)px[tip.width * tip.height / 2 + tip.width / 2].a, (int)px[0].a));
        }

        [Fact]
        public void UndoAfterASwitchToHeight_GivesTheFlatMidGreyPadBack()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do("click section-stamps/Stamps", "click brush-builder-open-btn", "click brush-builder-window/Clear",
                "click brush-builder-window/Clear", "click brush-builder-window/Height", "click brush-builder-window/Undo"));
            BrushBuilderCanvas canvas = ProgramRun.Find<BrushBuilderCanvas>();
            Assert.True(canvas.heightMode);
            Assert.Equal(128, ((Color32)PaintEngine.ReadBack(canvas.Pad).GetPixel(4, 4)).r);
        }

        [Fact]
        public void AWideImageAddedToThePersonalLibrary_HasItsThumbnailFittedWithClearBorders()
        {
            using var run = new ProgramRun();
            var wide = new Texture2D(256, 128, TextureFormat.RGBA32, false);
            wide.SetPixels32(Enumerable.Repeat(new Color32(255, 0, 0, 255), 256 * 128).ToArray());
            string path = Path.Combine(run.DataPath, "wide.png");
            Directory.CreateDirectory(run.DataPath);
            File.WriteAllBytes(path, wide.EncodeToPNG());
            Assert.True(run.Do("click library-btn", "pick " + path, "click \"Add Files...\""));

            var thumb = new Texture2D(2, 2);
            Assert.True(thumb.LoadImage(File.ReadAllBytes(Directory.GetFiles(LibraryPaths.ThumbsDir()).Single())));
            Color32[] px = thumb.GetPixels32();
            Assert.Equal((128, 128), (thumb.width, thumb.height));
            Assert.Equal(new Color32(255, 0, 0, 255), px[64 * 128 + 64]);
            Assert.Equal((0, 0), ((int)px[16 * 128 + 64].a, (int)px[112 * 128 + 64].a));
        }

        [Fact]
        public void TheLuminanceToggle_MakesTheDarkInkOnALightImageTheMark()
        {
            using var run = new ProgramRun();
            string ink = Disc(run, "ink", new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255));
            Assert.True(run.Do("click section-stamps/Stamps", "click stamp-open-btn", "pick " + ink, "click stamp-load-btn",
                "click stamp-open-btn", "set stamp-luma-alpha true"));

            StampManager stamps = ProgramRun.Find<StampManager>();
            Color32[] px = stamps.stampTextures[stamps.currentStampIndex].GetPixels32();
            Assert.Equal(new Color32(255, 255, 255, 255), px[8 * 16 + 8]);
            Assert.Equal(new Color32(255, 255, 255, 0), px[0]);
        }

        [Fact]
        public void UnregisteredTheImageInAGlbExportCarriesTheTrialMark()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Blue", ExportTests.Solid(Color.blue), false);
            string glb = Path.Combine(run.DataPath, "strip.glb");
            Assert.True(run.Do("pick " + glb));
            ProgramRun.Find<CWMenuBarController>().RunToken("file.export.glb");
            Assert.True(run.Do("frames 3"));

            Assert.False(ProgramRun.Find<RegistrationManager>().IsRegistered());
            var image = new Texture2D(2, 2);
            Assert.True(image.LoadImage(SharpGLTF.Schema2.ModelRoot.Load(glb).LogicalImages[0].Content.Content.ToArray()));
            Color32[] px = image.GetPixels32();
            Assert.Equal(new Color32(0, 0, 255, 255), px.GroupBy(p => p).OrderByDescending(g => g.Count()).First().Key);
            Assert.Contains(Color32.Lerp(new Color32(0, 0, 255, 255), new Color32(0, 0, 0, 255), 0.45f), px);
        }
    }
}
