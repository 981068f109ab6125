/*
 * Tests that build glTF models with GltfModels, save them and drop them into a ProgramRun. They
 * check that a model's own maps seed the paint channels, that a zipped glTF with a texture in a
 * subfolder loads, and that LOD nodes become selectable levels, where the shown level is the one
 * painted, exported and baked from the other. The last tests check that Rebuild UVs gives a
 * non-overlapping layout in the unit square and that the UV seam overlay finds every cube edge.
 * Overlap is a separating-axis test on pairs of UV triangles.
 */
using System;
using System.IO;
using System.Linq;
using JalnoNor.Export;
using JalnoNor.Host;
using JalnoNor.PBR;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using Xunit;
using Mesh = UnityEngine.Mesh;

namespace JalnoNor.Tests
{
    /// <summary>glTF models the tests write: their maps seed the paint channels, LOD nodes give levels, Rebuild UVs unwraps them.</summary>
    public class ModelLoaderTests
    {
        [Fact]
        public void GltfWithANormalMapSeedsTheNormalChannelFromIt()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "panel.glb");
            var model = ModelRoot.CreateModel();
            var mat = GltfModels.Material(model, "Painted",
                ("BaseColor", GltfModels.Png(model, "base", new Color32(200, 50, 50, 255))),
                ("MetallicRoughness", GltfModels.Png(model, "metalrough", new Color32(0, 64, 204, 255))),
                ("Normal", GltfModels.Png(model, "normal", new Color32(180, 128, 230, 255))),
                ("Occlusion", GltfModels.Png(model, "occlusion", new Color32(128, 128, 128, 255))));
            model.UseScene("Scene").CreateNode("Panel").Mesh = GltfModels.Quad(model, "Panel", mat);
            GltfModels.Save(model, glb);

            // 90 frames leave time for the four embedded maps to be read into their channels.
            Assert.True(run.Do("drop " + glb, "frames 90"));

            // "Normal" must not be listed among the PBR channels still missing a map.
            Assert.DoesNotContain("Normal", PbrTests.Missing(HostSession.MainRoot().Q("pbr-channel-list")));
            var engine = ProgramRun.Find<PaintEngine>();
            PaintManager normal = engine.ChannelManagerFor(engine.GetPaintManagerByIndex(0), PaintChannel.Normal);
            Assert.NotNull(normal);
            // The status counts the four maps the material carried and reports that PBR Display
            // was switched on.
            Assert.Equal("This model brought its own PBR maps (4 channels). Turned on for you: PBR Display on.",
                HostSession.MainRoot().Q<Label>("status-label").text);
        }

        [Fact]
        public void ZipOfAGltfWithItsBufferAndATextureInASubfolderLoadsTheMeshAndAppliesTheMap()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            string dir = Path.Combine(run.DataPath, "gltf"), zip = Path.Combine(run.DataPath, "Rock.zip");
            var model = ModelRoot.CreateModel();
            var mat = GltfModels.Material(model, "Rock", ("BaseColor", GltfModels.Png(model, "Rock_basecolor", new Color32(200, 30, 40, 255))));
            model.UseScene("Scene").CreateNode("Rock").Mesh = GltfModels.Quad(model, "Rock", mat);
            // Writes the image beside the .gltf under this name, so the JSON refers to it by that
            // URI.
            model.LogicalImages[0].AlternateWriteFileName = "Rock_basecolor.png";
            Directory.CreateDirectory(dir);
            model.SaveGLTF(Path.Combine(dir, "Rock.gltf"));
            using (var archive = new System.IO.Compression.ZipArchive(File.Create(zip), System.IO.Compression.ZipArchiveMode.Create))
            {
                // Rewrites the image URI into the zip's textures/ subfolder and stores the PNG
                // there. The loader must resolve it relative to the .gltf.
                using (var w = new StreamWriter(archive.CreateEntry("Rock.gltf").Open()))
                    w.Write(File.ReadAllText(Path.Combine(dir, "Rock.gltf")).Replace("\"Rock_basecolor.png\"", "\"textures/Rock_basecolor.png\""));
                // The buffer stays at the zip root next to the .gltf.
                using (Stream s = archive.CreateEntry("Rock.bin").Open()) s.Write(File.ReadAllBytes(Path.Combine(dir, "Rock.bin")));
                using (Stream s = archive.CreateEntry("textures/Rock_basecolor.png").Open()) s.Write(File.ReadAllBytes(Path.Combine(dir, "Rock_basecolor.png")));
            }
            var importer = ProgramRun.Find<MaterialFolderImporter>();

            Assert.True(run.Do("drop " + zip));
            // The zip is handled by MaterialFolderImporter, which works over several frames, so
            // the test waits until it is idle.
            Assert.True(ServicesTests.Until(run, () => !importer.busy));

            Assert.True(importer.lastReport.ok, importer.lastReport.Text());
            Assert.Equal("Rock", ProgramRun.Find<ModelImporter>().currentModel.name);
            Assert.Contains("Base colour <- Rock_basecolor.png", importer.lastReport.lines);
            // The base colour becomes the first layer, named after the material.
            Assert.Equal("Rock", ProgramRun.Find<PaintEngine>().GetPaintManagerByIndex(0).LayersController.Layers[0].Name);
        }

        [Fact]
        public void ModelWithTwoLodNodesShowsTwoLevelsAndBakesTheLowOneFromTheHighOne()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "ball.glb");
            var model = ModelRoot.CreateModel();
            var mat = GltfModels.Material(model, "Ball");
            Node ball = model.UseScene("Scene").CreateNode("Ball");
            // LOD1 is created before LOD0, and the dropdown still lists LOD0 first, so levels are
            // ordered by their LOD number rather than by node order.
            ball.CreateNode("Ball_LOD1").Mesh = GltfModels.Sphere(model, "Low", 1f, 6, 8, mat);
            ball.CreateNode("Ball_LOD0").Mesh = GltfModels.Sphere(model, "High", 1f, 24, 32, mat);
            GltfModels.Save(model, glb);

            Assert.True(run.Do("drop " + glb, "frames 30"));
            VisualElement root = HostSession.MainRoot();
            var levels = root.Q<DropdownField>("mesh-lod-dropdown");
            Assert.Equal(new[] { "LOD0 (high)", "LOD1 (low)" }, levels.choices);
            Assert.Equal(DisplayStyle.Flex, root.Q("mesh-lod-row").style.display.value);

            Assert.True(run.Do("set mesh-lod-dropdown LOD1 (low)", "frames 5"));
            // The high sphere has 24 stacks and 32 slices: 24 * 32 * 2 = 1,536 triangles, less one
            // for each of the 2 * 32 pole cells, gives 1,472.
            Assert.Equal("Baking from LOD0 (high) (1,472 triangles).", root.Q<Label>("hpbake-status").text);
            var bake = ProgramRun.Find<MeshBakeManager>();
            // A 32 x 32 bake keeps the test short.
            bake.resolution = 32;
            Assert.True(run.Do("click meshes-mode-btn", "click section-hpbake/Hpbake", "click hpbake-bake-btn"));
            Assert.True(ServicesTests.Until(run, () => !bake.isBaking));

            Assert.Equal("Normal map baked onto 1 submesh.", root.Q<Label>("status-label").text);
            var baker = ProgramRun.Find<NormalMapBaker>();
            // More than 500 texels baked, with misses under 1% of them.
            Assert.True(baker.lastTexelsEncoded > 500 && baker.lastTexelsMissed < baker.lastTexelsEncoded / 100, baker.lastTexelsEncoded + " / " + baker.lastTexelsMissed);
        }

        [Fact]
        public void OnlyTheShownLodLevelIsPaintedAndExported()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "sign.glb"), dir = Path.Combine(run.DataPath, "out");
            var model = ModelRoot.CreateModel();
            var mat = GltfModels.Material(model, "Sign");
            Node sign = model.UseScene("Scene").CreateNode("Sign");
            sign.CreateNode("Sign_LOD0").Mesh = GltfModels.Sphere(model, "High", 1f, 6, 8, mat);
            sign.CreateNode("Sign_LOD1").Mesh = GltfModels.Quad(model, "Low", mat);
            GltfModels.Save(model, glb);
            var engine = ProgramRun.Find<PaintEngine>();
            engine.paintResolutionOverride = 64;

            Assert.True(run.Do("drop " + glb, "frames 10"));
            // Only LOD0, the shown level, has a paint manager after loading.
            Assert.Equal(new[] { "Sign_LOD0" }, engine.activePaintManagers.Select(pm => pm.ObjectForPainting.name));
            Assert.True(run.Do("set mesh-lod-dropdown LOD1 (low)", "frames 10"));
            Assert.Equal(new[] { "Sign_LOD1" }, engine.activePaintManagers.Select(pm => pm.ObjectForPainting.name));

            Assert.StartsWith("ok", ExportTests.Export(run, new ExportPlan { meshFormat = MeshExportFormat.Obj, exportTextures = false, folder = dir, stem = "Sign" }));
            // Only lines starting "v " count (not "vt" or "vn"). Four matches the quad of LOD1 and
            // not the sphere of LOD0.
            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "Sign.obj")).Count(l => l.StartsWith("v ")));
        }

        /// <summary>True when the two UV triangles' insides meet (no edge of either separates them).</summary>
        static bool Overlap(Vector2[] a, Vector2[] b)
        {
            // Checks every edge of both triangles. The axis is the edge's normal, and both
            // triangles are projected onto it.
            foreach (var (p, q) in new[] { (a, b), (b, a) })
                for (int i = 0; i < 3; i++)
                {
                    Vector2 e = p[(i + 1) % 3] - p[i], axis = new Vector2(-e.y, e.x).normalized;
                    float pMin = p.Min(v => Vector2.Dot(v, axis)), pMax = p.Max(v => Vector2.Dot(v, axis));
                    float qMin = q.Min(v => Vector2.Dot(v, axis)), qMax = q.Max(v => Vector2.Dot(v, axis));
                    // Intervals that only touch, within 1e-6, count as separated. Two triangles
                    // sharing an edge therefore do not overlap, since along that edge's normal one
                    // ends where the other starts.
                    if (pMax <= qMin + 1e-6f || qMax <= pMin + 1e-6f) return false;
                }
            return true;
        }

        [Fact]
        public void RebuildUvsGivesAModelUvsInsideTheSquareWithNoTwoTrianglesOverlapping()
        {
            using var run = new ProgramRun();
            string glb = Path.Combine(run.DataPath, "ball.glb"), saved = Path.Combine(run.DataPath, "ball_uv.obj");
            var model = ModelRoot.CreateModel();
            model.UseScene("Scene").CreateNode("Ball").Mesh = GltfModels.Sphere(model, "Ball", 1f, 12, 16, GltfModels.Material(model, "Ball"));
            GltfModels.Save(model, glb);
            var unwrap = ProgramRun.Find<UVUnwrapBaker>();

            // Opens the mesh tools and starts Rebuild UVs. "pick" supplies the save path, and
            // Continue confirms it.
            Assert.True(run.Do("drop " + glb, "frames 10", "click mesh-tools-btn", "click mesh-tools-uvrebuildnox-btn", "pick " + saved, "click Continue..."));
            Assert.True(ServicesTests.Until(run, () => !unwrap.isRunning));
            // Extra frames after the unwrap ends let the saved OBJ replace the loaded model.
            run.Do("frames 5");

            var importer = ProgramRun.Find<ModelImporter>();
            // The current model must now be the saved file.
            Assert.Equal(saved, importer.currentFilePath);
            Mesh mesh = importer.currentModel.GetComponentsInChildren<MeshFilter>().Single().sharedMesh;
            Vector2[] uv = mesh.uv;
            Assert.All(uv, p => Assert.True(p.x >= 0 && p.x <= 1 && p.y >= 0 && p.y <= 1, p.ToString()));
            int[] tris = Enumerable.Range(0, mesh.subMeshCount).SelectMany(s => mesh.GetTriangles(s)).ToArray();
            // 12 * 16 * 2 = 384 cells' triangles, less one for each of the 2 * 16 pole cells,
            // gives 352. The rebuilt mesh keeps every triangle.
            Assert.Equal(12 * 16 * 2 - 2 * 16, tris.Length / 3);
            Vector2[][] faces = Enumerable.Range(0, tris.Length / 3).Select(f => new[] { uv[tris[3 * f]], uv[tris[3 * f + 1]], uv[tris[3 * f + 2]] }).ToArray();
            // Every pair is tested, 352 * 351 / 2 = 61,776 pairs.
            for (int a = 0; a < faces.Length; a++)
                for (int b = a + 1; b < faces.Length; b++)
                    Assert.False(Overlap(faces[a], faces[b]), "triangles " + a + " and " + b + " overlap");
        }

        [Fact]
        public void UvSeamsOfACubeWhoseFacesEachHaveTheirOwnUvCellAreAllItsEdges()
        {
            using var run = new ProgramRun();
            // The two-material cube centred on the origin, face k in UV cell k of six along u: each submesh's three
            // faces have 10 edges.
            string vt = string.Concat(Enumerable.Range(0, 24).Select(i => $"vt {(i / 4 + (i % 4 == 1 || i % 4 == 2 ? 0.9f : 0.1f)) / 6f} {(i % 4 >= 2 ? 0.9f : 0.1f)}\n"));
            // Shared across all "f" lines, so successive face corners take successive vt indices:
            // the first face gets 1..4, the next 5..8, and so on.
            int n = 0;
            string faces = string.Join("\n", ImportTests.CubeObj.Substring(ImportTests.CubeObj.IndexOf('u')).Split('\n')
                .Select(l => l.StartsWith("f ") ? "f " + string.Join(" ", l.Substring(2).Split(' ').Select(v => v + "/" + ++n)) : l));
            string obj = Path.Combine(run.DataPath, "cube.obj");
            // Corners at plus or minus 1 put the cube's centre at the origin.
            File.WriteAllText(obj, "v -1 -1 -1\nv 1 -1 -1\nv 1 1 -1\nv -1 1 -1\nv -1 -1 1\nv 1 -1 1\nv 1 1 1\nv -1 1 1\n" + vt + faces);

            Assert.True(run.Do("drop " + obj, "frames 10", "click settings-mode-btn", "click \"section-visual-details/Visual Details\"",
                "click uvseams-seg/On", "frames 2"));
            // Each seam overlay draws lines, two indices per segment, so half the index count is
            // its edge count.
            int[] seams = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "UVSeamOverlay")
                .Select(f => f.sharedMesh.GetIndices(0).Length / 2).ToArray();
            Assert.Equal(new[] { 10, 10 }, seams);
        }
    }
}
