/*
 * Exercises painting end to end: each test starts the program through ProgramRun, drops a
 * generated model onto the window and checks what the engine, layer stack and UI report
 * afterwards. TestModel writes a two-material OBJ into the run's data folder and sets the canvas
 * resolution override before the drop, so both submeshes get 64 px canvases. Its helpers pick a
 * submesh's triangles, fill them solid red on the active layer and read a layer texture back as
 * pixels. Components are reached with ProgramRun.Find, which returns the first object of a type in
 * the running program, so the tests rely on there being one engine and one layer manager.
 */
using System.Collections.Generic;
using System.IO;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>A two-submesh quad strip (materials Red, Blue; each a unit UV square) loaded into the running program.</summary>
    internal static class TestModel
    {
        /// <summary>
        /// Six vertices make two quads side by side: Red uses vertices 1-2-3-4 (x 0..1) and Blue
        /// uses 2-5-6-3 (x 1..2). Both quads map their corners to the full unit UV square, so
        /// filling one submesh's triangles covers its whole canvas, which is why the fill tests
        /// expect every texel to turn red.
        /// </summary>
        public const string Obj = "o Strip\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 2 0 0\nv 2 1 0\n"
            + "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 1\n"
            + "usemtl Red\nf 1/1/1 2/2/1 3/3/1\nf 1/1/1 3/3/1 4/4/1\n"
            + "usemtl Blue\nf 2/1/1 5/2/1 6/3/1\nf 2/1/1 6/3/1 3/4/1\n";

        /// <summary>Canvas side, as set in Meshes > Resolution before the load.</summary>
        public const int Size = 64;

        /// <summary>Drops the strip on the window; returns the engine.</summary>
        public static PaintEngine Load(ProgramRun run)
        {
            string path = Path.Combine(run.DataPath, "strip.obj");
            Directory.CreateDirectory(run.DataPath);
            File.WriteAllText(path, Obj);
            PaintEngine engine = ProgramRun.Find<PaintEngine>();
            // The override has to be in place before the drop, because the canvases are created
            // while the model loads.
            engine.paintResolutionOverride = Size;
            // The frames action gives the program frames to finish the import; Do returns false if
            // any action failed.
            Assert.True(run.Do("drop " + path, "frames 20"));
            return engine;
        }

        /// <summary>Triangle lists per submesh with only <paramref name="submesh"/>'s triangles (or the first of them).</summary>
        public static List<int>[] Tris(PaintEngine engine, int submesh, bool firstOnly = false)
        {
            // Only paint manager 0's mesh is read; the submesh triangles all come from it.
            Mesh mesh = PaintEngine.GetPaintManagerMesh(engine.GetPaintManagerByIndex(0));
            // Every slot except the requested submesh stays null, so a fill given this array
            // touches one submesh only.
            var lists = new List<int>[mesh.subMeshCount];
            var tris = new List<int>(mesh.GetTriangles(submesh));
            // GetRange(0, 3) keeps the first three indices, which is one triangle.
            lists[submesh] = firstOnly ? tris.GetRange(0, 3) : tris;
            return lists;
        }

        public static Renderer Renderer(PaintEngine engine) => engine.GetPaintManagerByIndex(0).ObjectForPainting.GetComponent<Renderer>();

        /// <summary>Fills the active layer's texels under the triangles solid red.</summary>
        public static bool FillRed(LayerManager layers, PaintEngine engine, List<int>[] tris)
        {
            Renderer r = Renderer(engine);
            // The returned bool is false when the fill is refused;
            // HiddenOrLockedSubmesh_TakesNoFill relies on this.
            return layers.FillComponentSolid(r, PaintEngine.GetPaintManagerMesh(engine.GetPaintManagerByIndex(0)), tris, Color.red, null, 1f, false);
        }

        public static Color[] Pixels(LayerManager layers, int layer, int submesh) => layers.ReadLayerTexture(layer, submesh, 0, 0).GetPixels();
    }

    public class PaintingTests
    {
        [Fact]
        public void LoadingAModel_GivesEverySubmeshItsPaintManager()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);

            Assert.True(engine.isPainting);
            Assert.Equal(AppManager.AppState.Painting, ProgramRun.Find<AppManager>().currentState);
            Assert.Equal(2, engine.GetSubmeshCount());
            // Paint managers are listed in submesh order, one for each of the two materials.
            Assert.Equal(new[] { 0, 1 }, engine.activePaintManagers.ConvertAll(pm => pm.SubMesh));
            Assert.All(engine.activePaintManagers, pm => Assert.True(pm.Initialized));
            Assert.Equal(new Vector2Int(TestModel.Size, TestModel.Size), engine.GetSubmeshResolution(1));
            // EndsWith is used because only the material name at the end of the display name is
            // checked.
            Assert.EndsWith("Red", engine.GetSubmeshDisplayName(0));
        }

        [Fact]
        public void LayerStack_AddRenameReorderHideAndFillOneSubmesh()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            int changes = 0;
            // Each notification bumps the counter; the check at the end needs at least four, one
            // for each change made below: add, rename, move and hide.
            layers.OnLayersChanged += () => changes++;

            // The model loads with one layer, so the added layer comes second and AddLayer returns
            // its index.
            int added = layers.AddLayer();
            Assert.Equal(2, layers.GetLayerCount());
            layers.RenameLayer(added, "Rust");
            layers.MoveLayer(added, 0);
            // After MoveLayer(added, 0), Rust sits at index 0 and the original layer moves to
            // index 1.
            Assert.Equal(new[] { "Rust", layers.GetLayerName(1) }, new[] { layers.GetLayerName(0), layers.GetLayerName(1) });
            // The layer stack is mirrored into submesh 1's controller, so a rename and move made
            // through LayerManager show up there as well.
            Assert.Equal(2, engine.GetPaintManagerByIndex(1).LayersController.Layers.Count);
            Assert.Equal("Rust", engine.GetPaintManagerByIndex(1).LayersController.Layers[0].Name);
            // Hiding a layer does not stop a fill into it; the fill below still writes red into
            // the hidden layer.
            layers.SetLayerVisible(0, false);
            Assert.False(layers.IsLayerVisible(0));

            layers.SetActiveLayer(0);
            Assert.True(TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0)));

            // Submesh 0's copy of layer 0 is fully red because its triangles cover the whole UV
            // square.
            Assert.All(TestModel.Pixels(layers, 0, 0), c => Assert.Equal(Color.red, c));
            // Submesh 1's copy of the same layer keeps alpha 0, so the fill stayed on the submesh
            // whose triangles were passed.
            Assert.All(TestModel.Pixels(layers, 0, 1), c => Assert.Equal(0f, c.a));
            Assert.True(changes >= 4);
        }

        /// <summary>Applies a material with colour and roughness maps onto a new layer: a material group.</summary>
        static void ApplyMaterialGroup(LayerManager layers, string name)
        {
            // The layer is added first so that the material is applied onto a fresh layer and
            // forms a group there.
            layers.AddLayer();
            var set = new OnlineMaterialSet { asset = new OnlineAsset { title = name } };
            set.Add(JalnoNor.PBR.PaintChannel.Albedo, new Texture2D(4, 4));
            // Adding a roughness map is what gives the group a matching layer in the Rough
            // channel; the tests expect it named after the asset title.
            set.Add(JalnoNor.PBR.PaintChannel.Rough, new Texture2D(4, 4));
            Assert.True(ProgramRun.Find<OnlineMaterialApplier>().Apply(set));
        }

        static string[] RoughLayerNames()
        {
            ChannelLayerManager channels = ProgramRun.Find<ChannelLayerManager>();
            // Counts and names are read for submesh 0 only.
            var names = new string[channels.GetLayerCount(0, JalnoNor.PBR.PaintChannel.Rough)];
            for (int i = 0; i < names.Length; i++) names[i] = channels.GetLayerName(0, JalnoNor.PBR.PaintChannel.Rough, i);
            return names;
        }

        [Fact]
        public void RemovingAMaterialGroupWithTheHeaderButton_TakesItsRoughnessLayerToo()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            ApplyMaterialGroup(layers, "MatA");
            // After the load plus the group, the active layer is the group, so the header's remove
            // button deletes it; the group's roughness layer has to go with it, leaving only the
            // base Roughness layer.
            Assert.True(run.Do("click section-layers/Layers", "click layer-remove-btn"));

            Assert.Equal(1, layers.GetLayerCount());
            Assert.Equal(new[] { "Roughness" }, RoughLayerNames());
        }

        [Fact]
        public void DraggingAMaterialGroupRowToTheTop_TakesItsRoughnessLayerAlong()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            ApplyMaterialGroup(layers, "MatA");
            ApplyMaterialGroup(layers, "MatB");
            layers.AddLayer();
            Assert.True(run.Do("click section-layers/Layers"));

            // Rows are read after the Layers section is opened, because their world bounds are
            // only laid out then.
            List<VisualElement> rows = HostSession.MainRoot().Q("layer-list").Query(null, "layer-row").ToList();
            Rect name = rows.Find(r => r.Q<Label>(null, "layer-name").text == "MatA").Q<Label>(null, "layer-name").worldBound;
            int x = Mathf.RoundToInt(name.center.x);
            // worldBound is in UI space with y growing downward, while the drag takes screen
            // coordinates with y growing upward, hence Screen.height minus y. The drag starts one
            // pixel above the bottom edge of MatA's name label and ends two pixels below the top
            // edge of the first row.
            Assert.True(run.Do("drag " + x + " " + Mathf.RoundToInt(Screen.height - name.yMax + 1) + " " + x + " " + Mathf.RoundToInt(Screen.height - rows[0].worldBound.y - 2) + " 40"));

            // Four layers exist (base, MatA, MatB, plain), and the first row shows the top layer,
            // so dropping MatA there moves it to index 3.
            Assert.Equal("MatA", layers.GetLayerName(3));
            // The roughness stack follows the move: MatA's roughness layer now sits above MatB's.
            Assert.Equal(new[] { "Roughness", "MatB", "MatA" }, RoughLayerNames());
        }

        [Fact]
        public void UndoOfAFill_BringsBackTheLayerAndRedoRepaintsIt()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            layers.AddLayer();
            // AddLayer makes the new layer active, so this index is the layer the fill writes
            // into.
            int top = layers.GetActiveLayerIndex();
            TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0));

            engine.Undo();
            // Undo takes the layer back to fully transparent, and redo has to restore every red
            // texel.
            Assert.All(TestModel.Pixels(layers, top, 0), c => Assert.Equal(0f, c.a));
            engine.Redo();
            Assert.All(TestModel.Pixels(layers, top, 0), c => Assert.Equal(Color.red, c));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HiddenOrLockedSubmesh_TakesNoFill(bool locked)
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            var visibility = ProgramRun.Find<SubmeshVisibilityController>();
            // The theory runs once with submesh 0 locked and once with it hidden; both have to
            // refuse the fill.
            if (locked) visibility.SetLocked(0, true);
            else visibility.SetHidden(0, true);

            Assert.False(TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0)));
            // No texel may turn red, so a partial write would fail the test as well.
            Assert.All(TestModel.Pixels(layers, layers.GetActiveLayerIndex(), 0), c => Assert.NotEqual(Color.red, c));
        }

        [Fact]
        public void BlendPreviewClick_CommitsTheModeAndTheWindowStaysOpen()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();

            // Clicking Multiply in the preview window commits it, and the layer's blend button
            // then shows the short label Mul.
            Assert.True(run.Do("click section-layers/Layers", "click \"Preview every blend mode...\"", "click Multiply"));
            Assert.Equal("Mul", HostSession.MainRoot().Q<Button>(className: "layer-blend-btn").text);
            // Screen is clicked in the same window without reopening it, which works only if the
            // window stayed open after the first click.
            Assert.True(run.Do("click Screen"));
            Assert.Equal(XDPaint.Core.BlendingMode.Screen, layers.GetLayerBlendingMode(0));
        }

        [Fact]
        public void BakedWireframeOnAWideCanvas_DrawsTheQuadsTopEdgeOnItsTopRow()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "wide.glb");
            Directory.CreateDirectory(run.DataPath);
            var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
            // A 64 x 32 base colour texture, with no resolution override set, gives the canvas
            // that same non-square size.
            var wide = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            SharpGLTF.Schema2.Image image = model.CreateImage("wide");
            image.Content = new SharpGLTF.Memory.MemoryImage(wide.EncodeToPNG());
            var mat = GltfModels.Material(model, "Wide", ("BaseColor", model.UseTexture(image)));
            model.UseScene("Scene").CreateNode("Panel").Mesh = GltfModels.Quad(model, "Panel", mat);
            GltfModels.Save(model, glb);
            Assert.True(run.Do("drop " + glb, "frames 20"));
            LayerManager layers = ProgramRun.Find<LayerManager>();

            Assert.True(ProgramRun.Find<WireframeBaker>().BakeWireframeIntoLayer(0, Color.green));

            Color[] px = TestModel.Pixels(layers, 0, 0);
            // 64 * 32 = 2048 texels confirms that the canvas follows the texture instead of being
            // square.
            Assert.Equal(64 * 32, px.Length);
            // GetPixels returns rows bottom first, so index 31 * 64 + 10 is column 10 of the last
            // row, 31, where the quad's top edge (v = 1) must be drawn.
            Assert.Equal(Color.green, px[31 * 64 + 10]);
        }
    }
}
