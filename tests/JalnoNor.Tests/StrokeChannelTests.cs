/*
 * Drives the program with scripted ProgramRun commands (click, set, drag, pick, key, frames)
 * against the loaded test model. It then reads the results back: per-channel composites, the
 * albedo texture, the transparency mask, or PNGs inside a saved project archive. Each test owns
 * its run, and the `using` declaration disposes it at the end. The At helper turns points on the
 * strip into the screen-pixel text that drag commands take, so strokes land on known texels of
 * submesh 0.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>What a brush stroke writes besides the brush colour: the masked channels, transparency, erase, wear, material.</summary>
    public class StrokeChannelTests
    {
        /// <summary>Screen pixels of a point on the strip (z = 0, x = 1 is u = 0 of submesh 0).</summary>
        static string At(float x, float y)
        {
            // Camera.main projects the world point. The coordinates are rounded to whole pixels
            // because the drag command takes them as integer text.
            Vector3 s = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f));
            return Mathf.RoundToInt(s.x) + " " + Mathf.RoundToInt(s.y);
        }

        /// <summary>
        /// Drags from x 0.9 to x 0.1 along y 0.5. By the strip mapping, this runs across submesh 0
        /// through v 0.5, so texels at v 0.5 lie on the stroke and texels at v 0.1 lie off it. It
        /// is built once and shared by every test.
        /// </summary>
        static readonly string Across = "drag " + At(0.9f, 0.5f) + " " + At(0.1f, 0.5f);

        /// <summary>A texel of submesh 0's channel composite; null when the stroke made no such channel.</summary>
        static Color? Channel(PaintEngine engine, PaintChannel ch, float u, float v)
        {
            // ChannelManagerFor yields null for a channel the stroke never created, and Channel
            // passes that null on; the Height check in the first test relies on this.
            XDPaint.PaintManager cpm = engine.ChannelManagerFor(engine.GetPaintManagerByIndex(0), ch);
            return cpm == null ? null : cpm.GetResultTexture(true).GetPixelBilinear(u, v);
        }

        /// <summary>
        /// Index 0 of the painted textures is submesh 0's albedo. The colour-off tests compare it
        /// to white to show the brush colour never reached it.
        /// </summary>
        static Color Albedo(PaintEngine engine, float u, float v) => engine.GetPaintedTextures()[0].GetPixelBilinear(u, v);

        [Fact]
        public void RoughAndMetalChipsWithColourOff_PutTheSliderValuesInTheirChannelsAndLeaveTheColour()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // Toggles albedo, normal, AO and height out of the mask, then sets rough to 0.3 and
            // metallic to 0.8 before painting with a 0.1 brush.
            Assert.True(run.Do("click section-layers/Layers", "click channel-mask-tog-albedo", "click channel-mask-tog-normal",
                "click channel-mask-tog-ao", "click channel-mask-tog-height", "click channel-mask-rough", "set channel-mask-slider 0.3",
                "click channel-mask-metallic", "set channel-mask-slider 0.8", "click \"section-brush-settings/Brush Settings\"", "set size-slider 0.1", Across));

            Assert.Equal(0.3f, Channel(engine, PaintChannel.Rough, 0.5f, 0.5f).Value.r, 2);
            Assert.Equal(0.8f, Channel(engine, PaintChannel.Metallic, 0.25f, 0.5f).Value.r, 2);
            // At v 0.1 the stroke never passed, so rough still holds its neutral 0.5.
            Assert.Equal(0.5f, Channel(engine, PaintChannel.Rough, 0.5f, 0.1f).Value.r, 2);
            // Height was toggled off, so no height channel exists and Channel returns null.
            Assert.Null(Channel(engine, PaintChannel.Height, 0.5f, 0.5f));
            Assert.Equal(Color.white, Albedo(engine, 0.5f, 0.5f));
        }

        [Fact]
        public void LinearGradientDragOverAnIslandWithColourOff_FillsTheRoughChannelAndLeavesTheColour()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // With the linear gradient mode and the Islands seed fill, the short drag from x 0.9
            // to 0.6 fills the whole island rather than tracing a line.
            Assert.True(run.Do("click section-layers/Layers", "click channel-mask-tog-albedo", "click channel-mask-tog-normal",
                "click channel-mask-tog-metallic", "click channel-mask-tog-ao", "click channel-mask-tog-height", "click channel-mask-rough",
                "set channel-mask-slider 0.3", "click color-fab", "click gradient-mode-linear-btn", "click color-fab",
                "click seedfill-tool-btn", "click seed-fill-modes/Islands", "drag " + At(0.9f, 0.5f) + " " + At(0.6f, 0.5f)));

            // The centre texel sits beyond the drag's end at x 0.6, yet it still holds the
            // slider's 0.3, which shows the fill covers the island.
            Assert.Equal(0.3f, Channel(engine, PaintChannel.Rough, 0.5f, 0.5f).Value.r, 2);
            Assert.Equal(Color.white, Albedo(engine, 0.5f, 0.5f));
        }

        [Fact]
        public void GlassStroke_MovesTheMaskToItsGoal_TheSaveHoldsItAndUndoTakesItBack()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            TransparencyMask mask = ProgramRun.Find<TransparencyMask>();
            string file = Path.Combine(run.DataPath, "Pane.mpaintz");
            // Picks the Dirty Glass PBR preset and strokes across the strip with no channel-mask
            // changes.
            Assert.True(run.Do("set size-slider 0.1", "click color-fab", "click color-pbr-btn", "click glass-btn", "click \"Dirty Glass\"", Across));

            // The stroke moves mask alpha to 0.45 on its path, while the off-stroke texel at v 0.1
            // keeps full opacity.
            Assert.Equal(0.45f, mask.ReadLiveMask(0).GetPixelBilinear(0.5f, 0.5f).a, 2);
            Assert.Equal(1f, mask.ReadLiveMask(0).GetPixelBilinear(0.5f, 0.1f).a, 2);
            Assert.Equal(0.45f, Channel(engine, PaintChannel.Rough, 0.5f, 0.5f).Value.r, 2);
            // The save comes before the undo, so the file keeps the stroke while the undo returns
            // the live mask to 1.
            Assert.True(run.Do("pick " + file, "click project-save-btn", "key ctrl+z"));
            Assert.Equal(1f, mask.ReadLiveMask(0).GetPixelBilinear(0.5f, 0.5f).a, 2);
            Assert.Equal(Color.white, Albedo(engine, 0.5f, 0.5f));

            ProgramRun.Find<ProjectManager>().LoadProjectFromFile(file);
            // Thirty frames give the loaded project time to apply before the mask is read again;
            // the reloaded 0.45 comes from the saved file.
            Assert.True(run.Do("frames 30"));
            Assert.Equal(0.45f, mask.ReadLiveMask(0).GetPixelBilinear(0.5f, 0.5f).a, 2);
        }

        [Fact]
        public void EraserWithOnlyHeightInTheMask_FlattensHeightAndLeavesTheColour()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // Only height is left in the mask, at slider 1. A horizontal height stroke is followed
            // by a vertical eraser drag from y 0.1 to 0.9 that crosses it at the centre.
            Assert.True(run.Do("click section-layers/Layers", "click channel-mask-tog-albedo", "click channel-mask-tog-normal",
                "click channel-mask-tog-metallic", "click channel-mask-tog-rough", "click channel-mask-tog-ao", "click channel-mask-height",
                "set channel-mask-slider 1", "click \"section-brush-settings/Brush Settings\"", "set size-slider 0.1", Across,
                "click eraser-tool-btn", "drag " + At(0.5f, 0.1f) + " " + At(0.5f, 0.9f)));

            // Where the erase crosses the stroke, height drops back to the neutral 0.5; at u 0.25
            // only the stroke passed, so it stays 1.
            Assert.Equal(0.5f, Channel(engine, PaintChannel.Height, 0.5f, 0.5f).Value.r, 2);
            Assert.Equal(1f, Channel(engine, PaintChannel.Height, 0.25f, 0.5f).Value.r, 2);
            Assert.Equal(Color.white, Albedo(engine, 0.5f, 0.5f));
        }

        [Fact]
        public void ChannelStrokeThenFlatteningEraseAcrossAnUntouchedPart_TheSavedChannelsHoldTheAskedValues()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            string file = Path.Combine(run.DataPath, "Values.mpaintz");
            // Height is not toggled off here, so it stays in the mask alongside rough at 0.15. The
            // vertical erase also crosses texels the horizontal stroke never touched.
            Assert.True(run.Do("click section-layers/Layers", "click channel-mask-tog-albedo", "click channel-mask-tog-normal",
                "click channel-mask-tog-metallic", "click channel-mask-tog-ao", "click channel-mask-rough", "set channel-mask-slider 0.15",
                "click \"section-brush-settings/Brush Settings\"", "set size-slider 0.1", Across,
                "click eraser-tool-btn", "drag " + At(0.5f, 0.1f) + " " + At(0.5f, 0.9f), "pick " + file, "click project-save-btn"));

            using ZipArchive zip = ZipFile.OpenRead(file);
            // Decodes one archive entry as a PNG. The 2×2 size is only a placeholder, because
            // LoadImage resizes the texture to the image.
            Color32 Saved(string entry, float u, float v)
            {
                using var bytes = new MemoryStream();
                zip.GetEntry(entry).Open().CopyTo(bytes);
                var png = new Texture2D(2, 2);
                Assert.True(png.LoadImage(bytes.ToArray()));
                return png.GetPixelBilinear(u, v);
            }
            // Rough at 0.15 is saved as 8-bit 0.15 × 255 = 38.25, which rounds to 38.
            Assert.Equal(38, Saved("submesh0_rough_layer1.png", 0.25f, 0.5f).r);
            // At (0.5, 0.25) only the erase passed, and it leaves the neutral 0.5, which is stored
            // as 128.
            Assert.Equal(128, Saved("submesh0_rough_layer1.png", 0.5f, 0.25f).r);
            Assert.Equal(128, Saved("submesh0_height_layer1.png", 0.5f, 0.25f).r);
        }

        [Fact]
        public void WearDrag_RevealsMetalInTheMetallicAndRoughChannelsAndLeavesTheColour()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // The wear tool needs no channel setup; its stroke alone writes metal into the PBR
            // channels.
            Assert.True(run.Do("set size-slider 0.1", "click wear-tool-btn", Across));

            Assert.Equal(1f, Channel(engine, PaintChannel.Metallic, 0.5f, 0.5f).Value.r, 2);
            Assert.Equal(0.25f, Channel(engine, PaintChannel.Rough, 0.5f, 0.5f).Value.r, 2);
            Assert.Equal(Color.white, Albedo(engine, 0.5f, 0.5f));
        }

        [Fact]
        public void ArmedMaterialStroke_StampsEachChannelsStencilAndNoBrushColour()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            var set = new OnlineMaterialSet();
            // Each map is a 4×4 texture filled with default Color values, so every pixel is zero
            // in all four components.
            foreach (PaintChannel ch in new[] { PaintChannel.Albedo, PaintChannel.Rough })
            {
                var map = new Texture2D(4, 4);
                map.SetPixels(new Color[16]);
                set.maps[ch] = map;
            }
            // Adding a layer first makes the stroke land on layer 1, which is what
            // ReadLayerTexture(1, …) reads below.
            Assert.True(run.Do("click section-layers/Layers", "click layer-add-btn", "click \"section-brush-settings/Brush Settings\"", "set size-slider 0.1"));
            // Arms the material set so the next stroke stamps its stencils instead of the brush
            // colour.
            ProgramRun.Find<MaterialSwatchActions>().Use(set);
            Assert.True(run.Do(Across));

            // The bake runs through Hidden/SMP/MaterialBakeTriplanar, which is not drawn here: each stencil holds the
            // channel's neutral value the bake clears to.
            MaterialBrushController brush = ProgramRun.Find<MaterialBrushController>();
            XDPaint.PaintManager pm = engine.GetPaintManagerByIndex(0);
            Color stencil = brush.StencilFor(pm, PaintChannel.Albedo).GetPixelBilinear(0.5f, 0.5f);
            Color painted = layers.ReadLayerTexture(1, 0, 0, 0).GetPixelBilinear(0.5f, 0.5f);
            Assert.Equal(stencil, painted);
            // Inequality with brushColor shows the brush colour did not reach the layer.
            Assert.NotEqual(engine.brushColor, painted);
            // Reads the rough channel's active layer render target back to the CPU to compare it
            // with the rough stencil.
            Color rough = PaintEngine.ReadBack(layers.GetActiveLayerRenderTexture(engine.ChannelManagerFor(pm, PaintChannel.Rough))).GetPixelBilinear(0.5f, 0.5f);
            Assert.Equal(brush.StencilFor(pm, PaintChannel.Rough).GetPixelBilinear(0.5f, 0.5f), rough);
        }
    }
}
