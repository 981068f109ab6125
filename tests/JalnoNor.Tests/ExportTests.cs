/*
 * Tests that run exports through a ProgramRun and read the written OBJ, GLB and FBX meshes and
 * their texture files back with importers and probes. Two tests call TriLibExporter directly, to
 * check how mask-map channels are split and what happens when the only object is inactive. Others
 * check the runner's refusals, the file names the export window offers and writes, and
 * ExportFileNamer.Compose. Export starts a plan and steps frames until the runner's callback fills
 * in the summary. Other test classes also use the internal helpers Export, MainColour, Solid and
 * UvCubeObj.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>Mesh files and texture sets written by the export plan runner, read back.</summary>
    public class ExportTests
    {
        /// <summary>The unit cube of ImportTests with a UV square on every face: 20 (v, vt) pairs.</summary>
        internal const string UvCubeObj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
            + "usemtl Red\nf 1/1 2/2 3/3 4/4\nf 5/1 8/2 7/3 6/4\nf 1/1 5/2 6/3 2/4\nusemtl Blue\nf 4/1 3/2 7/3 8/4\nf 1/1 4/2 8/3 5/4\nf 2/1 6/2 7/3 3/4\n";

        /// <summary>Starts an export and runs frames until it reports; the summary, or null when it did not start.</summary>
        internal static string Export(ProgramRun run, ExportPlan plan)
        {
            // Stays null until the runner's completion callback sets it, and the loop below keeps
            // running frames while it is null.
            string result = null;
            // Run returning false means the plan was refused and no callback will come, so null is
            // returned at once. Otherwise the callback prefixes its message with "ok: " or
            // "failed: ".
            if (!ProgramRun.Find<ExportPlanRunner>().Run(plan, (ok, message) => result = (ok ? "ok: " : "failed: ") + message)) return null;
            // At most 20 batches of 5 frames, 100 in all. An export still unreported after that
            // returns null, so a caller's StartsWith("ok", ...) fails.
            for (int i = 0; i < 20 && result == null; i++) run.Do("frames 5");
            return result;
        }

        /// <summary>Length of the first "Vertices" array of a binary FBX, in vertices.</summary>
        static int FbxVertexCount(byte[] b)
        {
            // In a binary FBX the property name is followed by a type code, and 'd' marks an array
            // of doubles whose element count is the next 4 bytes. That count is three doubles per
            // vertex, hence the division by 3.
            byte[] key = Encoding.ASCII.GetBytes("Verticesd");
            // The bound keeps the 4 count bytes after the key inside the array.
            for (int i = 0; i + key.Length + 4 <= b.Length; i++)
                if (b.AsSpan(i, key.Length).SequenceEqual(key)) return BitConverter.ToInt32(b, i + key.Length) / 3;
            // -1 when no such array exists, which never equals a real vertex count.
            return -1;
        }

        /// <summary>The colour most texels of the image file hold.</summary>
        internal static Color32 MainColour(string file)
        {
            Texture2D t = ImageFileLoader.Load(file);
            Assert.True(t != null, file + ": " + ImageFileLoader.LastError);
            // Groups identical texels and takes the largest group, so a few stray or blended
            // texels do not change the answer.
            return t.GetPixels32().GroupBy(c => c).OrderByDescending(g => g.Count()).First().Key;
        }

        /// <summary>
        /// A 4 x 4 RGBA32 texture without mipmaps, all 16 texels of one colour. Apply uploads the
        /// pixels before the texture is handed to a layer or material.
        /// </summary>
        internal static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            t.Apply();
            return t;
        }

        [Fact]
        public void PaintedModelWrittenAsObjGlbAndFbxReadsBackWithItsVertexCounts()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            string obj = Path.Combine(run.DataPath, "cube.obj");
            File.WriteAllText(obj, UvCubeObj);
            // Loads the cube through the same drop path a user takes and gives it 10 frames to
            // finish.
            Assert.True(run.Do("drop " + obj, "frames 10"));
            // Adds a solid red layer. The checks at the end expect red as the main colour of both
            // materials' maps.
            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Red", Solid(Color.red), false);
            // Counting distinct indices in each submesh counts a vertex twice when two submeshes
            // share it. If the importer made one vertex per (v, vt) pair, the parts would hold 11
            // + 11 = 22 vertices against 20 for the whole mesh, because 1/1 and 7/3 occur under
            // both materials.
            Mesh mesh = ProgramRun.Find<ModelImporter>().currentModel.GetComponent<MeshFilter>().sharedMesh;
            // OBJ and GLB write one part per submesh with the vertices its triangles use; FBX writes the mesh whole.
            int perPart = Enumerable.Range(0, mesh.subMeshCount).Sum(s => mesh.GetTriangles(s).Distinct().Count());
            // Gives each format its own folder, out-Obj, out-Glb and out-Fbx, so the files cannot
            // collide.
            string dir(string f) => Path.Combine(run.DataPath, "out-" + f);

            // OBJ goes with TGA and the Diffuse naming, GLB with PNG and BaseColor. The
            // "_diffuse.tga" and "_BaseColor.png" names checked below come from this pairing.
            foreach (var (format, textures, naming) in new[] { (MeshExportFormat.Obj, TextureFileFormat.Tga, NamingConvention.Diffuse), (MeshExportFormat.Glb, TextureFileFormat.Png, NamingConvention.BaseColor) })
            {
                var plan = new ExportPlan { meshFormat = format, format = textures, naming = naming, folder = dir(format.ToString()), stem = "Crate" };
                Assert.StartsWith("ok", Export(run, plan));
            }
            // Textures are turned off here, so the FBX folder receives only the mesh.
            Assert.StartsWith("ok", Export(run, new ExportPlan { meshFormat = MeshExportFormat.Fbx, exportTextures = false, folder = dir("Fbx"), stem = "Crate" }));

            GameObject objBack = FastObjImporter.Load(Path.Combine(dir("Obj"), "Crate.obj"));
            // Two submeshes, one for each usemtl group of the source.
            Assert.Equal((perPart, 2), (objBack.GetComponent<MeshFilter>().sharedMesh.vertexCount, objBack.GetComponent<MeshFilter>().sharedMesh.subMeshCount));
            var glb = SharpGLTF.Schema2.ModelRoot.Load(Path.Combine(dir("Glb"), "Crate.glb"));
            // Sums POSITION counts over every primitive of every mesh, so a GLB split into
            // per-material primitives is compared to the same per-part total.
            Assert.Equal(perPart, glb.LogicalMeshes.SelectMany(m => m.Primitives).Sum(p => p.GetVertexAccessor("POSITION").Count));
            string fbx = Path.Combine(dir("Fbx"), "Crate.fbx");
            Assert.True(FbxFileProbe.Probe(fbx, out bool binary, out int version, out _, out string detail), detail);
            // Accepts only the binary form at version 7000 or newer. The probe's detail text is
            // the failure message.
            Assert.True(binary && version >= 7000, detail);
            Assert.Equal(mesh.vertexCount, FbxVertexCount(File.ReadAllBytes(fbx)));

            // The material library must point at the Red map by its exported name, stem first.
            Assert.Contains("map_Kd Crate_FastOBJ_Red_diffuse.tga", File.ReadAllText(Path.Combine(dir("Obj"), "Crate.mtl")));
            // Each of the four maps must be mostly opaque red.
            foreach (string file in new[] { "Obj/Crate_FastOBJ_Red_diffuse.tga", "Obj/Crate_FastOBJ_Blue_diffuse.tga", "Glb/Crate_FastOBJ_Red_BaseColor.png", "Glb/Crate_FastOBJ_Blue_BaseColor.png" })
                Assert.Equal(new Color32(255, 0, 0, 255), MainColour(Path.Combine(run.DataPath, "out-" + file)));
        }

        [Fact]
        public void FbxMaterialMapsTakeEachChannelOfAMaskMapTheirOwn()
        {
            // The channels are R 200, G 100, B 0 and A 50, so each channel read back shows which
            // one a map was taken from.
            var mask = Solid(new Color32(200, 100, 0, 50));
            var root = new GameObject("Masked");
            // One child per shader. Substring(0, 4) names them "HDRP" and "Univ", the names Red
            // looks up below.
            foreach (string shader in new[] { "HDRP/Lit", "Universal Render Pipeline/Lit" })
            {
                var part = new GameObject(shader.Substring(0, 4));
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
                var material = new Material(Shader.Find(shader));
                // The HDRP Lit shader takes the packed mask as _MaskMap, the URP Lit shader as
                // _MetallicGlossMap.
                material.SetTexture(shader == "HDRP/Lit" ? "_MaskMap" : "_MetallicGlossMap", mask);
                part.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            TriLibExporter.AssetWriterContext done = null;
            string path = Path.Combine(Path.GetTempPath(), "masked-" + Guid.NewGuid().ToString("N") + ".fbx");
            // The completion callback keeps the writer context, which holds the textures the
            // exporter built. That is why the file can be deleted before the checks. Errors are
            // rethrown with their inner exception so the test fails on them.
            TriLibExporter.AssetWriter.ExportToFile(root, path, null, c => done = c, e => throw e.GetInnerException(), false);
            File.Delete(path);
            // Reads the red value of the first texel of the texture built for one map of one
            // part's material. This works because each split map is expected to carry its channel
            // in red.
            byte Red(string part, TriLibExporter.Objects.GenericMaterialProperty map) =>
                done.MaterialMapping[root.transform.Find(part).GetComponent<MeshRenderer>().sharedMaterial].Textures[map].Data[0].r;
            // HDRP mask: metallic from R (200), occlusion from G (100) and glossiness from A (50),
            // each in its own texture.
            Assert.Equal(((byte)200, (byte)100, (byte)50), (Red("HDRP", TriLibExporter.Objects.GenericMaterialProperty.MetallicMap),
                Red("HDRP", TriLibExporter.Objects.GenericMaterialProperty.OcclusionMap), Red("HDRP", TriLibExporter.Objects.GenericMaterialProperty.GlossinessMap)));
            // URP: metallic from R (200) and glossiness from A (50). No occlusion map is checked
            // here.
            Assert.Equal(((byte)200, (byte)50), (Red("Univ", TriLibExporter.Objects.GenericMaterialProperty.MetallicMap),
                Red("Univ", TriLibExporter.Objects.GenericMaterialProperty.GlossinessMap)));
        }

        [Fact]
        public void InactiveModelWithInactiveObjectsLeftOutWritesAnEmptyFbx()
        {
            var root = new GameObject("Hidden");
            root.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            root.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // With the root itself inactive and inactive objects excluded below, nothing in the
            // hierarchy qualifies.
            root.SetActive(false);
            var options = ScriptableObject.CreateInstance<TriLibExporter.AssetWriterOptions>();
            options.ExportInactiveGameObjects = false;
            string path = Path.Combine(Path.GetTempPath(), "hidden-" + Guid.NewGuid().ToString("N") + ".fbx");
            TriLibExporter.AssetWriterContext done = null;
            TriLibExporter.AssetWriter.ExportToFile(root, path, options, c => done = c, e => throw e.GetInnerException(), false);
            bool probed = FbxFileProbe.Probe(path, out _, out _, out _, out string detail);
            File.Delete(path);
            // Export must still complete and leave a file the probe accepts, while the context's
            // RootModel is null because no model was written.
            Assert.True(done != null && done.RootModel == null && probed, detail);
        }

        [Fact]
        public void ExportPlanIsRefusedWithoutAFormatAFolderOrAModel()
        {
            using var run = new ProgramRun();
            var runner = ProgramRun.Find<ExportPlanRunner>();
            var status = JalnoNor.Host.HostSession.MainRoot().Q<Label>("status-label");
            string folder = Path.Combine(run.DataPath, "out");

            // No mesh format and textures off leave nothing to write. This plan also has no loaded
            // model, so this check comes before the model check.
            Assert.False(runner.Run(new ExportPlan { meshFormat = MeshExportFormat.None, exportTextures = false, folder = folder }, null));
            Assert.StartsWith("Nothing to export", status.text);
            // An empty folder is rejected before the missing model is reported, which shows the
            // destination is checked first.
            Assert.False(runner.Run(new ExportPlan { meshFormat = MeshExportFormat.Obj, folder = "" }, null));
            Assert.Equal("Pick a destination first.", status.text);
            Assert.False(runner.Run(new ExportPlan { meshFormat = MeshExportFormat.Obj, folder = folder }, null));
            Assert.Equal("Load a model first.", status.text);
            // None of the three refusals may leave the runner busy or create the destination
            // folder.
            Assert.False(runner.isRunning);
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ExportWindowNamesFilesAfterTheLoadedModel_AndBrowsesOfferedNameIsTheFileWritten()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            string outDir = Path.Combine(run.DataPath, "out");
            Directory.CreateDirectory(outDir);
            // Two identical one-triangle OBJs. Only their file names differ, and those names must
            // show up in the exported file names.
            foreach (string name in new[] { "robot", "ball" })
                File.WriteAllText(Path.Combine(run.DataPath, name + ".obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 0 1\nf 1/1 2/2 3/3\n");
            // Finds the export window's summary label, the one whose text starts with "Writes".
            Label Files() => JalnoNor.Host.HostSession.MainRoot().Q("export-window").Query<Label>().ToList().Find(l => l.text.StartsWith("Writes"));

            Assert.True(run.Do("drop " + Path.Combine(run.DataPath, "robot.obj"), "frames 10", "click tb-export-btn"));
            // The default set is a single albedo map named after the loaded model.
            Assert.Equal("Writes 1 file: robot_albedo.png", Files().text);
            // "pick" supplies the path that the Browse dialog returns, so Export then writes to
            // that exact name.
            Assert.True(run.Do("pick " + Path.Combine(outDir, "robot_albedo.png"), "click export-window/Browse...", "click export-window/Export"));
            Assert.True(ServicesTests.Until(run, () => File.Exists(Path.Combine(outDir, "robot_albedo.png"))));

            // No folder is picked for the second model, yet its four PBR maps land in outDir. The
            // checks below show the folder chosen for the first export is kept.
            Assert.True(run.Do("drop " + Path.Combine(run.DataPath, "ball.obj"), "frames 10", "click tb-export-btn", "click \"PBR set\"", "click export-window/Export"));
            Assert.True(ServicesTests.Until(run, () => File.Exists(Path.Combine(outDir, "ball_normal.png"))));
            Assert.Equal(new[] { "ball_albedo.png", "ball_metallic.png", "ball_normal.png", "ball_smoothness.png", "robot_albedo.png" },
                Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(f => f).ToArray());
        }

        /// <summary>
        /// With a real stem the result is stem plus suffix. With "_" the mesh name is used, but it
        /// gives way to a part name already in the suffix. An empty stem and suffix fall back to
        /// "Texture".
        /// </summary>
        [Theory]
        [InlineData("Chair", "_Seat_albedo", "Mesh", "Chair_Seat_albedo")]
        [InlineData("_", "_Seat_albedo", "Chair", "Seat_albedo")]
        [InlineData("_", "_albedo", "Chair", "Chair_albedo")]
        [InlineData("", "_albedo", "Chair", "Texture_albedo")]
        public void ExportFileNamesFollowTheStemOrTheMeshNames(string stem, string suffix, string mesh, string expected)
        {
            Assert.Equal(expected, ExportFileNamer.Compose(stem, suffix, mesh));
        }
    }
}
