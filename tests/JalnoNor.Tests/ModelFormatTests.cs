/*
 * Writes 3D model files in several formats, drops each one on a running program and checks the
 * mesh it produces. One test paints a cube, exports it as FBX and reopens the export, comparing
 * vertex count, indices, UVs, submeshes and the painted texture. It then runs the built-in FBX
 * self-test with F10, and drops a half-length copy to check the import error dialog and that
 * loading works again afterwards. A theory over four formats takes the files Files builds, using
 * Bytes for the binary layouts, and checks each model's name and triangle count. LoadedMesh
 * expects exactly one mesh filter under the loaded model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using JalnoNor.Export;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>FBX, STL, PLY, DAE and 3MF files the tests write (or the program exports), opened through TriLib's stand-in.</summary>
    public class ModelFormatTests
    {
        /// <summary>
        /// Single throws when the model has no mesh filter or more than one, so every format here
        /// must load as a single mesh.
        /// </summary>
        static Mesh LoadedMesh() => ProgramRun.Find<ModelImporter>().currentModel.GetComponentsInChildren<MeshFilter>().Single().sharedMesh;

        [Fact]
        public void PaintedModelsFbxExportReopensWithItsCountsUvsTwoSubmeshesAndTextureAndPassesTheSelfTest()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            string obj = Path.Combine(run.DataPath, "cube.obj"), dir = Path.Combine(run.DataPath, "out");
            File.WriteAllText(obj, ExportTests.UvCubeObj);
            Assert.True(run.Do("drop " + obj, "frames 10"));
            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Red", ExportTests.Solid(Color.red), false);
            Mesh before = LoadedMesh();
            // Exports only the mesh, with no separate texture files, into the out folder under the
            // stem Crate; the result string must report success.
            Assert.StartsWith("ok", ExportTests.Export(run, new ExportPlan { meshFormat = MeshExportFormat.Fbx, exportTextures = false, folder = dir, stem = "Crate" }));

            Material[] materials = null;
            // The handler is attached before the drop so it captures the materials of the model
            // the reopened FBX produces.
            ProgramRun.Find<ModelImporter>().OnModelLoaded += m => materials = m.GetComponentInChildren<MeshRenderer>().sharedMaterials;
            Assert.True(run.Do("drop " + Path.Combine(dir, "Crate.fbx"), "frames 10"));
            Mesh after = LoadedMesh();
            // The vertex count must match the original, while 36 indices (the cube's 12 triangles)
            // and two submeshes are fixed expectations.
            Assert.Equal((before.vertexCount, 36, 2), (after.vertexCount, after.triangles.Length, after.subMeshCount));
            // The reopened mesh must carry the same UV array, element for element.
            Assert.Equal(before.uv, after.uv);
            Assert.Equal(2, materials.Length);
            // The second material's texture must hold the red layer, checked at one pixel near its
            // corner.
            Assert.Equal(new Color32(255, 0, 0, 255), (Color32)((Texture2D)materials[1].mainTexture).GetPixel(3, 3));

            var selfTest = ProgramRun.Find<FbxMultiMeshExportTest>();
            // F10 runs the FBX self-test component, which must report eight passes and no
            // failures.
            Assert.True(run.Do("key f10", "frames 5"));
            Assert.Equal((8, 0), (selfTest.lastPassCount, selfTest.lastFailCount));

            string cut = Path.Combine(run.DataPath, "cut.fbx");
            byte[] whole = File.ReadAllBytes(Path.Combine(dir, "Crate.fbx"));
            // Keeps only the first half of the exported bytes, so the file ends in the middle of
            // its data.
            File.WriteAllBytes(cut, whole.AsSpan(0, whole.Length / 2).ToArray());
            Assert.True(run.Do("drop " + cut, "frames 5"));
            VisualElement dialog = HostSession.MainRoot().Q("import-error-window");
            // The error window must say the FBX is cut short rather than failing silently.
            Assert.Contains(dialog.Query<Label>().ToList(), l => l.text == "The FBX file is cut short: it ends inside its data.");
            // After the dialog is dismissed, dropping the original OBJ must load normally again,
            // with the original vertex count.
            Assert.True(run.Do("click import-error-window/OK", "drop " + obj, "frames 10"));
            Assert.Equal(before.vertexCount, LoadedMesh().vertexCount);
        }

        /// <summary>The bytes a BinaryWriter leaves.</summary>
        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var memory = new MemoryStream();
            // Disposing the writer flushes it before the bytes are taken; MemoryStream.ToArray
            // still works after the stream is closed.
            using (var w = new BinaryWriter(memory)) write(w);
            return memory.ToArray();
        }

        /// <summary>
        /// PLY header with a {0} slot for the format line, five vertices with x, y, z and s, t
        /// coordinates, and faces whose vertex lists hold a one-byte count and int indices.
        /// </summary>
        const string PlyHeader = "ply\nformat {0} 1.0\nelement vertex 5\nproperty float x\nproperty float y\nproperty float z\nproperty float s\nproperty float t\n"
            + "element face 2\nproperty list uchar int vertex_indices\nend_header\n";
        /// <summary>
        /// Five vertices of five floats each (x, y, z, s, t): a unit square in z = 0 and a peak at
        /// (0.5, 2, 0) above its middle.
        /// </summary>
        static readonly float[] PlyVertices = { 0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 1, 1, 0, 1, 1, 0, 1, 0, 0, 1, 0.5f, 2, 0, 0.5f, 1 };

        /// <summary>Files of the format (ASCII and binary where it has both) with the triangles each holds.</summary>
        static (string Name, byte[] Data, int Triangles)[] Files(string format)
        {
            // Each facet is twelve floats: the normal first, then three vertex positions.
            float[][] facets = { new float[] { 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new float[] { 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1, 0 } };
            switch (format)
            {
                case "stl":
                    // ASCII STL writes a fixed normal line and takes positions from floats 3 to
                    // 11, skipping the three that hold the normal.
                    string ascii = "solid t\n" + string.Concat(facets.Select(f => "facet normal 0 0 1\nouter loop\n"
                        + string.Concat(Enumerable.Range(1, 3).Select(k => "vertex " + f[3 * k] + " " + f[3 * k + 1] + " " + f[3 * k + 2] + "\n")) + "endloop\nendfacet\n")) + "endsolid t\n";
                    // Binary STL layout: an 80-byte zero header, a uint count of 2, then for each
                    // facet all twelve floats and a two-byte attribute count of zero.
                    byte[] binary = Bytes(w => { w.Write(new byte[80]); w.Write(2u); foreach (var f in facets) { foreach (float v in f) w.Write(v); w.Write((ushort)0); } });
                    return new[] { ("ascii.stl", Encoding.ASCII.GetBytes(ascii), 2), ("binary.stl", binary, 2) };
                case "ply":
                    // Vertex values share one line separated by spaces; a quad and a triangle
                    // follow, so the file counts 3 triangles once the quad is split in two.
                    string text = string.Format(PlyHeader, "ascii") + string.Join(" ", PlyVertices) + "\n4 0 1 2 3\n3 3 2 4\n";
                    byte[] packed = Bytes(w =>
                    {
                        w.Write(Encoding.ASCII.GetBytes(string.Format(PlyHeader, "binary_little_endian")));
                        foreach (float v in PlyVertices) w.Write(v);
                        // Each face is written as its length in one byte and then its indices as
                        // four-byte ints, matching the uchar/int list property.
                        foreach (int[] face in new[] { new[] { 0, 1, 2, 3 }, new[] { 3, 2, 4 } }) { w.Write((byte)face.Length); foreach (int i in face) w.Write(i); }
                    });
                    return new[] { ("ascii.ply", Encoding.ASCII.GetBytes(text), 3), ("binary.ply", packed, 3) };
                case "dae":
                    // COLLADA file with the same five points, one four-sided polylist and one
                    // triangle under different materials, and a node matrix that moves it 2 along
                    // x; split, that makes 3 triangles.
                    return new[] { ("panel.dae", Encoding.UTF8.GetBytes("<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\"><library_geometries>"
                        + "<geometry id=\"g\" name=\"Panel\"><mesh><source id=\"p\"><float_array id=\"pa\" count=\"15\">0 0 0 1 0 0 1 1 0 0 1 0 0.5 2 0</float_array>"
                        + "<technique_common><accessor source=\"#pa\" count=\"5\" stride=\"3\"/></technique_common></source><vertices id=\"v\"><input semantic=\"POSITION\" source=\"#p\"/></vertices>"
                        + "<polylist count=\"1\" material=\"A\"><input semantic=\"VERTEX\" source=\"#v\" offset=\"0\"/><vcount>4</vcount><p>0 1 2 3</p></polylist>"
                        + "<triangles count=\"1\" material=\"B\"><input semantic=\"VERTEX\" source=\"#v\" offset=\"0\"/><p>3 2 4</p></triangles></mesh></geometry></library_geometries>"
                        + "<library_visual_scenes><visual_scene id=\"s\"><node name=\"Panel\"><matrix>1 0 0 2 0 1 0 0 0 0 1 0 0 0 0 1</matrix><instance_geometry url=\"#g\"/></node>"
                        + "</visual_scene></library_visual_scenes><scene><instance_visual_scene url=\"#s\"/></scene></COLLADA>"), 3) };
                default:
                    byte[] zip = Bytes(w =>
                    {
                        // leaveOpen is true so disposing the archive does not close the memory
                        // stream, which the BinaryWriter owns.
                        using var archive = new ZipArchive(w.BaseStream, ZipArchiveMode.Create, true);
                        // Declared after the archive, the entry writer is disposed first, so the
                        // model part is complete before the archive writes its directory.
                        using var model = new StreamWriter(archive.CreateEntry("3D/3dmodel.model").Open());
                        // A four-vertex, four-triangle tetrahedron in millimetres, placed by a
                        // build item whose transform shifts it 5 along x.
                        model.Write("<model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources><object id=\"1\" type=\"model\"><mesh><vertices>"
                            + "<vertex x=\"0\" y=\"0\" z=\"0\"/><vertex x=\"1\" y=\"0\" z=\"0\"/><vertex x=\"0\" y=\"1\" z=\"0\"/><vertex x=\"0\" y=\"0\" z=\"1\"/></vertices><triangles>"
                            + "<triangle v1=\"0\" v2=\"2\" v3=\"1\"/><triangle v1=\"0\" v2=\"1\" v3=\"3\"/><triangle v1=\"0\" v2=\"3\" v3=\"2\"/><triangle v1=\"1\" v2=\"2\" v3=\"3\"/>"
                            + "</triangles></mesh></object></resources><build><item objectid=\"1\" transform=\"1 0 0 0 1 0 0 0 1 5 0 0\"/></build></model>");
                    });
                    // 3MF is built only as a zipped package here.
                    return new[] { ("pyramid.3mf", zip, 4) };
            }
        }

        [Theory]
        [InlineData("stl")]
        [InlineData("ply")]
        [InlineData("dae")]
        [InlineData("3mf")]
        public void ModelFileOpensWithItsTriangles(string format)
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            // ASCII and binary variants load in the same run, each drop replacing the model before
            // it.
            foreach (var (name, data, triangles) in Files(format))
            {
                string path = Path.Combine(run.DataPath, name);
                File.WriteAllBytes(path, data);
                Assert.True(run.Do("drop " + path, "frames 10"));
                // The model is named after the file without its extension, and the triangle count
                // is the index count divided by three.
                Assert.Equal((Path.GetFileNameWithoutExtension(name), triangles), (ProgramRun.Find<ModelImporter>().currentModel.name, LoadedMesh().triangles.Length / 3));
            }
        }
    }
}
