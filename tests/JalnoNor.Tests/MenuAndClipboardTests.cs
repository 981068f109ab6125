/*
 * Drives a whole program run through the menu bar controller, checking the menus it builds, the
 * tokens it runs and the dynamic submenus it fills from the recent-file list. Each test opens or
 * drops files with run.Do and then advances frames, so the import finishes before the model, menus
 * or clipboard are read. The clipboard test puts file paths on the clipboard and then copies the
 * painted result. It checks that the image replaces the paths and that the Edit menu's paste entry
 * follows what the clipboard holds. The last test loads an OBJ and uses the load profiler to
 * confirm the managed parser read it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The application menu, the clipboard and OBJ reading without the native plug-ins.</summary>
    public class MenuAndClipboardTests
    {
        /// <summary>
        /// Finds the one node with this label; Single throws when there are none or several, so a
        /// renamed or duplicated menu entry fails the test here.
        /// </summary>
        static CWMenuNode Item(IEnumerable<CWMenuNode> items, string label) => items.Single(n => n.label == label);

        [Fact]
        public void FileMenuOffersItsCommandsAndRunsTheOnesPicked()
        {
            using var run = new ProgramRun();
            var menu = ProgramRun.Find<CWMenuBarController>();
            // Keeps the paint texture at 64 pixels so the starter box and the later drop load
            // quickly.
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;

            List<CWMenuNode> groups = menu.BuildDefaultMenus();
            Assert.Equal(new[] { "File", "Edit", "Tools", "View", "Help" }, groups.Select(g => g.label));
            List<CWMenuNode> file = groups[0].items;
            // Only nodes that carry a token are compared, so entries without one, such as submenu
            // headers, stay out of the order check.
            Assert.Equal(new[] { "file.new", "file.open", "file.save", "file.saveas", "file.import.refimage", "file.import.refmesh", "file.info", "file.close", "file.quit" },
                file.Where(n => n.token != null).Select(n => n.token));
            Assert.Equal("recent", Item(file, "Open Recent").dynamicKey);
            // With nothing loaded the FBX export entry is greyed out; once the starter box loads,
            // the menus are rebuilt and the same entry must be enabled.
            Assert.True(Item(Item(file, "Export").items, "Export Mesh (FBX)").disabled, "no model to export yet");
            Assert.Contains(Item(file, "New From Starter").items, n => n.token == "file.starter.box");

            // The starter model is opened through its token, and five frames let the import finish
            // before currentModel is read.
            menu.RunToken("file.starter.box");
            run.Do("frames 5");
            Assert.Equal("Box", ProgramRun.Find<ModelImporter>().currentModel.name);
            Assert.False(Item(Item(menu.BuildDefaultMenus()[0].items, "Export").items, "Export Mesh (FBX)").disabled);

            string obj = Path.Combine(run.DataPath, "cube.obj");
            File.WriteAllText(obj, ImportTests.CubeObj);
            run.Do("drop " + obj, "frames 5");
            // The top-level recent submenu holds a Meshes entry whose dynamicKey names a second
            // submenu that lists the dropped meshes.
            CWMenuNode recent = Item(menu.BuildDynamicSubmenu("recent"), "Meshes");
            CWMenuNode entry = Assert.Single(menu.BuildDynamicSubmenu(recent.dynamicKey));
            // A recent mesh that still exists is enabled and opens through a token made of the
            // file.openpath: prefix and its full path.
            Assert.Equal(("cube.obj", "file.openpath:" + obj, false), (entry.label, entry.token, entry.disabled));
        }

        [Fact]
        public void UnknownTokensAndSubmenusDoNothingAndMissingRecentFilesAreGreyed()
        {
            using var run = new ProgramRun();
            var menu = ProgramRun.Find<CWMenuBarController>();
            string gone = Path.Combine(run.DataPath, "gone.obj");
            File.WriteAllText(gone, ImportTests.CubeObj);
            run.Do("drop " + gone, "frames 5");
            // Deleting the file after it has loaded leaves it on the recent list but pointing
            // nowhere.
            File.Delete(gone);
            GameObject model = ProgramRun.Find<ModelImporter>().currentModel;

            menu.RunToken("file.nonsense");
            run.Do("frames 2");

            // The unknown token is ignored, so the model from the drop is still the same object.
            Assert.Same(model, ProgramRun.Find<ModelImporter>().currentModel);
            Assert.Empty(menu.BuildDynamicSubmenu("nonsense"));
            // The deleted file keeps its recent entry, but that entry is greyed out.
            Assert.True(Assert.Single(menu.BuildDynamicSubmenu("recent.meshes")).disabled);
            // With no project ever saved, the recent submenu shows only a disabled placeholder.
            Assert.True(Item(menu.BuildDynamicSubmenu("recent"), "No recent projects").disabled);
        }

        [Fact]
        public void PaintedResultCopiedToTheClipboardReadsBackAndReplacesCopiedFiles()
        {
            using var run = new ProgramRun();
            var menu = ProgramRun.Find<CWMenuBarController>();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 64;
            string obj = Path.Combine(run.DataPath, "cube.obj");
            File.WriteAllText(obj, ExportTests.UvCubeObj);
            Assert.True(run.Do("drop " + obj, "frames 10"));
            Assert.True(ProgramRun.Find<PaintEngine>().isPainting);
            ProgramRun.Find<LayerManager>().AddLayerWithTexture("Blue", ExportTests.Solid(Color.blue), false);
            Assert.True(CWClipboardBridge.TrySetFilePaths(new[] { obj }));
            // Files on the clipboard leave Paste Image as Reference greyed out, because there is
            // no image to paste.
            Assert.True(Item(menu.BuildDefaultMenus()[1].items, "Paste Image as Reference").disabled);

            menu.RunToken("edit.copyresult");
            run.Do("frames 2");

            Assert.False(CWClipboardBridge.TryGetFilePaths(out _), "an image replaces the copied files");
            Assert.True(CWClipboardBridge.TryGetImageTexture(out Texture2D image));
            Assert.Equal((64, 64), (image.width, image.height));
            // Unregistered, the copy carries the trial mark (its shadow darkens the blue).
            Color32[] px = image.GetPixels32();
            // The most frequent colour is still the blue layer, so the mark covers only part of
            // the copy.
            Assert.Equal(new Color32(0, 0, 255, 255), px.GroupBy(p => p).OrderByDescending(g => g.Count()).First().Key);
            // Somewhere in the copy there must be a pixel blended 45 percent from blue toward
            // black.
            Assert.Contains(Color32.Lerp(new Color32(0, 0, 255, 255), new Color32(0, 0, 0, 255), 0.45f), px);
            Assert.True(CWClipboardBridge.TryGetImagePng(out byte[] png));
            // The PNG form of the clipboard image must start with the PNG signature bytes.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.False(Item(menu.BuildDefaultMenus()[1].items, "Paste Image as Reference").disabled);
        }

        [Fact]
        public void ObjIsReadByTheManagedParserOnceTheNativeBridgeDeclines()
        {
            using var run = new ProgramRun();
            string obj = Path.Combine(run.DataPath, "tri.obj");
            // One triangle with three texture coordinates and one shared normal; each face corner
            // is written as index/uv/normal.
            File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 0 1\nvn 0 0 1\nf 1/1/1 2/2/1 3/3/1\n");

            Assert.True(run.Do("drop " + obj, "frames 5"));

            Mesh mesh = ProgramRun.Find<ModelImporter>().currentModel.GetComponent<MeshFilter>().sharedMesh;
            // Three vertices, three indices and one submesh: the corners are neither merged nor
            // duplicated.
            Assert.Equal((3, 3, 1), (mesh.vertexCount, mesh.triangles.Length, mesh.subMeshCount));
            // The second vertex keeps the second vt line as its texture coordinate.
            Assert.Equal(new Vector2(1, 0), mesh.uv[1]);
            // The profiler's format string must end with the managed parser's tag, which shows
            // that reader loaded the file.
            Assert.EndsWith("[Managed C#]", LoadProfiler.Instance.format);
        }
    }
}
