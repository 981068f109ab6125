/*
 * Tests PBR channels and photo-made meshes: channels painted one by one through the running
 * program, then exported under two naming conventions and compared by colour, plus meshes built
 * from a photo and a depth map. LoadQuad drops a one-quad OBJ painted at 64 px, and Paint gives
 * submesh 0 a canvas for one channel and adds a flat image layer to it through the undoable path.
 * Missing reads the channel list UI and returns the names of rows whose empty label is shown. The
 * last two tests build a PhotoMeshBuilder or call PBRMapGen directly, without starting a
 * ProgramRun.
 */
using System.IO;
using System.Linq;
using JalnoNor.Export;
using JalnoNor.Host;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>PBR channels painted one by one and exported packed; meshes made from a photo and its depth.</summary>
    public class PbrTests
    {
        /// <summary>
        /// One four-vertex face with UVs over the unit square; there are no normals or materials,
        /// so the model has a single submesh.
        /// </summary>
        const string QuadObj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\n";

        /// <summary>Loads a one-quad model painted at 64 px.</summary>
        static void LoadQuad(ProgramRun run)
        {
            // The override must be set before the drop so the canvas is created at 64 px.
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            string obj = Path.Combine(run.DataPath, "quad.obj");
            File.WriteAllText(obj, QuadObj);
            Assert.True(run.Do("drop " + obj, "frames 10"));
        }

        /// <summary>Gives submesh 0 a channel canvas and paints it with one flat value as a layer of its own.</summary>
        static void Paint(PaintChannel channel, Color value)
        {
            var engine = ProgramRun.Find<PaintEngine>();
            // A channel canvas has to exist before ChannelLayerManager can add a layer to it, so
            // the assert also checks that one was created or found.
            Assert.NotNull(engine.EnsureChannelManager(engine.GetPaintManagerByIndex(0), channel));
            // A negative index would mean the layer was not added.
            Assert.True(ProgramRun.Find<ChannelLayerManager>().AddImageLayerUndoable(0, channel, "Paint", ExportTests.Solid(value)) >= 0);
        }

        /// <summary>
        /// A row counts as missing when its pbr-channel-empty label is displayed (Flex).
        /// </summary>
        internal static string[] Missing(VisualElement list) =>
            list.Query<VisualElement>(className: "pbr-channel-row").ToList()
                .Where(r => r.Q<Label>(className: "pbr-channel-empty").style.display.value == DisplayStyle.Flex)
                .Select(r => r.Q<Label>(className: "pbr-channel-name").text).ToArray();

        [Fact]
        public void ChannelsAreListedPaintedSeparatelyAndExportedPackedAsTheLayoutSays()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            VisualElement list = HostSession.MainRoot().Q("pbr-channel-list");
            Assert.Equal(new[] { "Albedo", "Normal", "Metallic", "Roughness", "AO", "Height" },
                list.Query<Label>(className: "pbr-channel-name").ToList().Select(l => l.text));
            // Straight after loading, every channel except Albedo reports itself as empty.
            Assert.Equal(new[] { "Normal", "Metallic", "Roughness", "AO", "Height" }, Missing(list));

            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Red", ExportTests.Solid(Color.red), false);
            Paint(PaintChannel.Metallic, new Color(0.8f, 0.8f, 0.8f));
            Paint(PaintChannel.Rough, new Color(0.3f, 0.3f, 0.3f));
            Paint(PaintChannel.Normal, new Color(0.7f, 0.4f, 0.9f));
            run.Do("frames 70");
            // Painting Metallic, Roughness and Normal removes them from the missing list, leaving
            // AO and Height.
            Assert.Equal(new[] { "AO", "Height" }, Missing(list));

            string unreal = Path.Combine(run.DataPath, "unreal"), unity = Path.Combine(run.DataPath, "unity");
            // Both exports write only the PBR set (no mesh) with the same stem, differing only in
            // naming convention and folder.
            Assert.StartsWith("ok", ExportTests.Export(run, new ExportPlan { meshFormat = MeshExportFormat.None, pbrSet = true, naming = NamingConvention.BaseColor, folder = unreal, stem = "Crate" }));
            Assert.StartsWith("ok", ExportTests.Export(run, new ExportPlan { meshFormat = MeshExportFormat.None, pbrSet = true, naming = NamingConvention.Albedo, folder = unity, stem = "Crate" }));

            void Map(string dir, string suffix, int r, int g, int b, int a)
            {
                Color32 c = ExportTests.MainColour(Path.Combine(dir, "Crate" + suffix + ".png"));
                // Each channel may differ from the expected byte by at most 2, which absorbs
                // rounding in encoding.
                Assert.True(new[] { c.r - r, c.g - g, c.b - b, c.a - a }.All(d => System.Math.Abs(d) <= 2), suffix + ": " + c);
            }
            // The painted normal (0.7, 0.4, 0.9) is stored unit length: (0.44, -0.22, 0.87).
            Map(unreal, "_BaseColor", 255, 0, 0, 255);
            // Encoding the unit normal as (n + 1) / 2 * 255 gives x 183 and z 239; flipping y to
            // +0.22 gives (1.22 / 2) * 255 = 155.
            Map(unreal, "_Normal", 183, 155, 239, 255);      // DirectX: green flipped
            // AO is unpainted and exports as 255, roughness 0.3 * 255 = 76.5 is 77, metallic 0.8 *
            // 255 = 204.
            Map(unreal, "_ORM", 255, 77, 204, 255);         // occlusion, roughness, metallic
            Map(unreal, "_Roughness", 77, 77, 77, 255);
            // This convention keeps y at -0.22, so green is (0.78 / 2) * 255 = 100.
            Map(unity, "_normal", 183, 100, 239, 255);
            // Smoothness is 1 - 0.3 = 0.7, and 0.7 * 255 = 178.5 is stored as 179 in alpha.
            Map(unity, "_metallic", 204, 255, 0, 179);      // metallic, occlusion, -, smoothness
            Assert.False(File.Exists(Path.Combine(unity, "Crate_height.png")), "an unpainted optional channel writes no map");
        }

        [Fact]
        public void ClickingAPaintedChannelOpensItsLayerListUnderTheRow()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            Paint(PaintChannel.Metallic, new Color(0.8f, 0.8f, 0.8f));
            Assert.True(run.Do("click section-pbr/Pbr"));
            VisualElement row = HostSession.MainRoot().Q("pbr-channel-list").Query<VisualElement>(className: "pbr-channel-row").ToList()
                .Single(r => r.Q<Label>(className: "pbr-channel-name").text == "Metallic");

            // Opening the channel's layer list needs the row to have been painted first, which
            // Paint did above.
            Assert.True(UserActions.Click(row));
            run.Do("frames 2");

            // The layer list is looked up under the row's parent, next to the row and not inside
            // it.
            VisualElement layers = row.parent.Q(className: "channel-layer-list");
            Assert.NotNull(layers);
            Assert.Equal(DisplayStyle.Flex, layers.style.display.value);
            Assert.Equal("Metallic layers", layers.Q<Label>(className: "channel-layer-title").text);
            // The painted layer is listed first, above the channel's own Metallic layer.
            Assert.Equal(new[] { "Paint", "Metallic" }, layers.Query<Label>(className: "layer-name").ToList().Select(l => l.text));
        }

        [Fact]
        public void LoadOnAnEmptyChannel_MakesItsFirstLayerFromTheImage()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            string png = Path.Combine(run.DataPath, "rough.png");
            File.WriteAllBytes(png, ExportTests.Solid(new Color(0.2f, 0.2f, 0.2f)).EncodeToPNG());

            // The pick action is given before the Load... click that asks for a file, so the
            // roughness channel's first layer comes from rough.png.
            Assert.True(run.Do("click section-pbr/Pbr", "click Roughness", "pick " + png, "click Load..."));

            var engine = ProgramRun.Find<PaintEngine>();
            XDPaint.PaintManager rough = engine.ChannelManagerFor(engine.GetPaintManagerByIndex(0), PaintChannel.Rough);
            Assert.Equal(new[] { "rough.png" }, rough.LayersController.Layers.Select(l => l.Name));
            // 0.2 * 255 = 51 in the red byte, read at the centre texel of the 64 px canvas.
            Assert.Equal(51, ((Color32)PaintEngine.ReadBack(rough.LayersController.Layers[0].RenderTexture).GetPixel(32, 32)).r);
        }

        [Fact]
        public void PbrSetPlanNamesUnpaintedChannelsAndAddsOptionalMapsOnlyOncePainted()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            var exporter = ProgramRun.Find<PbrExporter>();

            // Before anything is painted, the plan already names _metallic but marks Metallic as
            // unpainted.
            string before = exporter.DescribeSet(NamingConvention.Diffuse, false);
            Paint(PaintChannel.Height, Color.white);
            Paint(PaintChannel.Metallic, Color.white);
            string after = exporter.DescribeSet(NamingConvention.Diffuse, false);

            Assert.StartsWith("This will write: _diffuse, _normal, _roughness, _metallic.", before);
            Assert.Contains("Metallic is unpainted", before);
            // Painting Height adds the optional _height map at the end, and painting Metallic
            // removes its unpainted note while Rough keeps one.
            Assert.StartsWith("This will write: _diffuse, _normal, _roughness, _metallic, _height.", after);
            Assert.DoesNotContain("Metallic is unpainted", after);
            Assert.Contains("Rough is unpainted", after);
        }

        [Fact]
        public void ExtractedLayerMapsAreAppliedAtFullQualityWithNoPhotoLoaded()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Red", ExportTests.Solid(Color.red), false);
            // Extract PBR works from the painted layer; the gear then opens the photo parameters
            // sidebar.
            Assert.True(run.Do("click section-pbr/Pbr", "click Extract PBR"));
            Assert.True(UserActions.Click(HostSession.MainRoot().Q(className: "pbr-header-gear")));

            // Apply Full Quality has to succeed even though no photo was ever chosen.
            Assert.True(run.Do("click photo-params-sidebar/Apply Full Quality"), "the extract job needs no photo");
        }

        [Fact]
        public void ChoosingAnotherPhotoAfterAnApplyKeepsTheAppliedOne()
        {
            using var run = new ProgramRun();
            LoadQuad(run);
            string first = Path.Combine(run.DataPath, "first.png"), second = Path.Combine(run.DataPath, "second.png");
            File.WriteAllBytes(first, ExportTests.Solid(Color.red).EncodeToPNG());
            File.WriteAllBytes(second, ExportTests.Solid(Color.blue).EncodeToPNG());
            var window = ProgramRun.Find<PhotoMaterialWindowController>();
            window.Show();
            // The first photo is chosen and applied; the window is then shown again for a second
            // choice that is cancelled.
            Assert.True(run.Do("pick " + first, "click Choose Photo...", "click Apply", "frames 2"));
            window.Show();
            Assert.True(run.Do("pick " + second, "click Choose Photo...", "click Cancel"));

            Texture2D applied = ProgramRun.Find<PhotoMaterialController>().sourcePhoto;
            // The comparison with null uses UnityEngine.Object's overload, so a destroyed texture
            // also fails.
            Assert.True(applied != null, "the applied photo was destroyed");
            Assert.Equal(Color.red, applied.GetPixel(0, 0));
        }

        [Fact]
        public void PhotoWithADepthMapBecomesAMeshWhoseGridFollowsThePhotoSize()
        {
            using var run = new ProgramRun();
            var photo = new Texture2D(40, 20, TextureFormat.RGBA32, false);
            photo.SetPixels(Enumerable.Repeat(new Color(0.6f, 0.5f, 0.4f), 800).ToArray());
            string file = Path.Combine(run.DataPath, "photo.png");
            File.WriteAllBytes(file, photo.EncodeToPNG());
            var depth = new PhotoImageGray(40, 20);
            // i % 40 is the column, so columns 0..19 get depth 0.1 and columns 20..39 get depth
            // 0.9.
            for (int i = 0; i < depth.data.Length; i++) depth.data[i] = i % 40 < 20 ? 0.1f : 0.9f;
            var window = ProgramRun.Find<PhotoMeshWindowController>();
            var builder = ProgramRun.Find<PhotoMeshBuilder>();

            window.LoadPhoto(file);
            builder.parameters.depthMap = depth;
            // Tessellation sets the vertex count along the photo's longer side.
            builder.tessellation = 24;
            window.GenerateWithCurrentSettings();
            run.Do("frames 5");

            // 24 vertices along the longer side, 24 * 20 / 40 = 12 along the shorter.
            Mesh mesh = builder.GetLastMesh();
            Assert.Equal((24, 12, 24 * 12), (builder.lastGridWidth, builder.lastGridHeight, mesh.vertexCount));
            // A 24 x 12 grid has 23 x 11 cells, two triangles each: 506 triangles.
            Assert.Equal(2 * 23 * 11, mesh.triangles.Length / 3);
            // The generated mesh's root becomes the importer's current model, as a loaded model
            // would.
            Assert.Same(builder.GetLastRoot(), ProgramRun.Find<ModelImporter>().currentModel);
            // The photo's left reads from +x: the deep (0.9) right half stands higher than the shallow left.
            float Relief(bool right) => mesh.vertices.Where(v => v.x < 0 == right).Average(v => v.z);
            Assert.True(Relief(true) > Relief(false) + 0.05f, Relief(true) + " vs " + Relief(false));
        }

        [Theory]
        [InlineData(40, 20, 24, 24 * 12)]
        [InlineData(20, 40, 24, 12 * 24)]
        [InlineData(40, 20, 1, 2 * 2)]
        public void PhotoMeshGridTakesTessellationAlongTheLongerSide(int width, int height, int tessellation, int vertices)
        {
            // A bare builder on a new GameObject is enough, because PredictedVertexCount is
            // computed from the photo size and tessellation.
            var builder = new GameObject("PhotoMesh").AddComponent<PhotoMeshBuilder>();
            builder.sourcePhoto = new Texture2D(width, height);
            builder.tessellation = tessellation;

            Assert.Equal(vertices, builder.PredictedVertexCount());
        }

        [Fact]
        public void RoughnessFromColourAsSmoothness_IsOneMinusTheRoughness()
        {
            var colour = new Texture2D(2, 1, TextureFormat.RGBA32, false);
            colour.SetPixels32(new[] { new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255) });
            colour.Apply();

            // With the last argument true the result is smoothness, 1 minus the roughness, so
            // black reads 0.3 (roughness 0.7) and white reads 0.7 (roughness 0.3).
            Color32[] smooth = PBRMapGen.RoughnessFromAlbedo(colour, 0.5f, 0.4f, true).GetPixels32();

            // Values are compared to two decimal places after dividing the byte by 255.
            Assert.Equal(0.3f, smooth[0].r / 255f, 2);
            Assert.Equal(0.7f, smooth[1].r / 255f, 2);
        }
    }
}
