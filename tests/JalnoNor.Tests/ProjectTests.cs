/*
 * Each test starts the program through ProgramRun, drives it with host action strings or direct
 * component calls, and then checks the state that comes back after a restart or a reopen. There
 * are two ways to restart. Restart copies the prefs file into a subfolder and points the data path
 * there, so settings are read back from disk. The other tests call EngineLoop.Reset and then
 * run.Session.Start again on the same data path, and reopen a saved .mpaintz file. After any
 * restart, components must be looked up again with ProgramRun.Find, because the earlier references
 * belong to the scene that was reset. Disposing the run resets the loop and deletes its temp
 * folder, subfolders included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Compares the text exactly and returns null when no element matches, so the callers
        /// either assert NotNull or pass the result straight to a click.
        /// </summary>
        static T ByText<T>(VisualElement root, string text) where T : TextElement =>
            root.Query<T>().ToList().FirstOrDefault(e => e.text == text);

        /// <summary>
        /// The stamp-follow setting starts off, is switched on through the host, and must still be
        /// on after the settings are reloaded from the copied file.
        /// </summary>
        [Fact]
        public void ASetting_IsReadBackAfterARestart()
        {
            using var run = new ProgramRun();
            Assert.False(ProgramRun.Find<DecalSettings>().followStroke);
            Assert.True(run.Do("set stamp-follow true"));

            // The new session reads only the copied prefs file, so this passes only if the set
            // action reached that file before the copy.
            Restart(run);

            Assert.True(ProgramRun.Find<DecalSettings>().followStroke);
        }

        /// <summary>Starts the program again on a copy of the settings file, so they come from disk.</summary>
        static void Restart(ProgramRun run)
        {
            // The subfolder sits inside run.DataPath, so the Dispose call on the run deletes it as
            // well.
            string again = Path.Combine(run.DataPath, "again");
            Directory.CreateDirectory(again);
            // File.Copy throws if the prefs file is missing, which fails the test instead of
            // starting on empty settings.
            File.Copy(PlayerPrefs.FilePath, Path.Combine(again, "prefs.json"));
            // The variable has to point at the new folder before Start, because Start is what
            // reads the settings.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", again);
            // The new session is not kept; the Dispose call on the run later resets the loop again
            // and ends it.
            EngineLoop.Reset();
            // Host output is discarded, the same way ProgramRun does it.
            new HostSession { Output = TextWriter.Null }.Start();
        }

        /// <summary>
        /// The actions run in order, and each click needs the control that an earlier click showed,
        /// such as the Visual Details section inside settings mode.
        /// </summary>
        [Fact]
        public void TheViewSeamsCutStretchedAndSymmetry_ComeBackAfterARestart()
        {
            using var run = new ProgramRun();
            // A quoted argument keeps its spaces as one name; "section/label" picks a child by its
            // text.
            Assert.True(run.Do("click ortho-btn", "click settings-mode-btn", "click \"section-visual-details/Visual Details\"",
                "click uvseams-seg/On", "set photomesh-cutstretch-toggle true", "click paint-mode-btn", "click symmetry-toolbar-seg/Z"));

            Restart(run);

            // Each setting is checked both on its component and on its control, so a value
            // restored in the component but not shown in the UI still fails.
            VisualElement root = HostSession.MainRoot();
            Assert.True(ProgramRun.Find<OrbitCamera>().orthographic);
            Assert.True(root.Q("ortho-btn").ClassListContains("accent-on-fill-image"));
            Assert.True(ProgramRun.Find<UVSeamOverlay>().IsEnabled());
            // The active segment is found by its seg-btn-active class and read from its label.
            Assert.Equal("On", root.Q("uvseams-seg").Q(null, "seg-btn-active").Q<Label>().text);
            Assert.True(ProgramRun.Find<JalnoNor.PBR.PhotoMeshBuilder>().cutStretchedTriangles);
            Assert.True(root.Q<Toggle>("photomesh-cutstretch-toggle").value);
            SymmetrySettings symmetry = ProgramRun.Find<SymmetrySettings>();
            Assert.True(symmetry.enabled);
            Assert.Equal(SymmetrySettings.Axis.Z, symmetry.axis);
            Assert.Equal("Z", root.Q("symmetry-toolbar-seg").Q(null, "seg-btn-active").Q<Label>().text);
        }

        /// <summary>
        /// Saving, listing in the Projects panel and opening again must give back the added layer
        /// with its name and the exact pixels.
        /// </summary>
        [Fact]
        public void AProjectWithAPaintedLayer_IsSavedListedAndOpenedWithTheSamePixels()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            // The new layer is at index 1, after the base layer; the checks below read it by that
            // index.
            layers.RenameLayer(layers.AddLayer(), "Rust");
            // Only the first triangle is filled, so a change to a few pixels, or a shift of them,
            // shows up in the comparison.
            TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0, firstOnly: true));
            // This snapshot, taken before the save, is the expected value after the reopen.
            Color[] painted = TestModel.Pixels(layers, 1, 0);
            string file = Path.Combine(run.DataPath, "Crate.mpaintz");

            // pick supplies the path that the following save uses; the File.Exists check confirms
            // where it went.
            Assert.True(run.Do("pick " + file, "click project-save-btn"));
            Assert.True(File.Exists(file));
            // The scene is cleared to zero submeshes, so the counts below can only come from
            // loading the file.
            ProgramRun.Find<AppManager>().ClearScene();
            Assert.Equal(0, engine.GetSubmeshCount());

            Assert.True(run.Do("click projects-btn"));
            VisualElement root = HostSession.MainRoot();
            // The row shows the project name without its .mpaintz extension; clicking the row's
            // parent selects it before Open.
            Label row = ByText<Label>(root, "Crate");
            Assert.NotNull(row);
            Assert.True(UserActions.Click(row.parent));
            Assert.True(UserActions.Click(ByText<Button>(root, "Open")));
            // The load is given 30 frames to finish; this action's own result is not checked.
            run.Do("frames 30");

            Assert.Equal(2, engine.GetSubmeshCount());
            Assert.Equal("Rust", layers.GetLayerName(1));
            Assert.Equal(painted, TestModel.Pixels(layers, 1, 0));
            Assert.Equal("Crate", ProgramRun.Find<ProjectManager>().currentProjectName);
        }

        /// <summary>
        /// The camera view and the auto swatches must be restored from the project file, not from
        /// the settings.
        /// </summary>
        [Fact]
        public void AReopenedProject_HasItsCameraViewsAndAutoSwatches()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            TestModel.FillRed(ProgramRun.Find<LayerManager>(), engine, TestModel.Tris(engine, 0));
            // The camera button stores one view; the color panel's auto-swatch button builds
            // swatches that include the red just painted.
            Assert.True(run.Do("click camera-btn", "click color-fab", "click color-autoswatch-btn"));
            SavedCameraView saved = Assert.Single(ProgramRun.Find<SavedViewStore>().views);
            List<Color> swatches = ProgramRun.Find<ColorFavoritesController>().favorites.Select(f => f.color).ToList();
            Assert.Contains(Color.red, swatches);
            string file = Path.Combine(run.DataPath, "Crate.mpaintz");
            Assert.True(run.Do("pick " + file, "click project-save-btn"));

            // A fresh start on the same settings, then the project opened from the Projects panel.
            EngineLoop.Reset();
            // This restarts on the same data path, reusing the run's session, with no project
            // opened yet.
            run.Session.Start();
            // No views right after the restart, so the view checked later must come from the
            // project.
            Assert.Empty(ProgramRun.Find<SavedViewStore>().views);
            Assert.True(run.Do("click projects-btn"));
            VisualElement root = HostSession.MainRoot();
            Assert.True(UserActions.Click(ByText<Label>(root, "Crate").parent));
            Assert.True(UserActions.Click(ByText<Button>(root, "Open")));
            run.Do("frames 30");

            SavedCameraView view = Assert.Single(ProgramRun.Find<SavedViewStore>().views);
            // The fields are compared as one tuple, so a single failure reports all four values.
            Assert.Equal((saved.slot, saved.distance, saved.yaw, saved.pitch), (view.slot, view.distance, view.yaw, view.pitch));
            var favourites = ProgramRun.Find<ColorFavoritesController>().favorites;
            Assert.Equal(swatches, favourites.Select(f => f.color));
            // Every restored swatch keeps its auto flag, and the strip shows one auto button for
            // each swatch under an "Auto" label.
            Assert.All(favourites, f => Assert.True(f.isAuto));
            VisualElement strip = root.Q(ColorFavoritesController.StripName);
            Assert.Equal(swatches.Count, strip.Query<Button>(className: "color-favorite-auto").ToList().Count);
            Assert.Equal("Auto", strip.Q<Label>().text);
        }

        /// <summary>
        /// A failed open must report once and leave the loaded model untouched.
        /// </summary>
        [Fact]
        public void OpeningAMissingProject_ReportsItAndKeepsTheScene()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            ProjectManager projects = ProgramRun.Find<ProjectManager>();
            var results = new List<(bool, string)>();
            // Every OnResult callback is collected, so Assert.Single below also proves there was
            // exactly one report.
            projects.OnResult += (ok, msg) => results.Add((ok, msg));

            // No file was ever written at this path.
            projects.LoadProjectFromFile(Path.Combine(run.DataPath, "Gone.mpaintz"));

            // The message names the project by its file name without the extension.
            Assert.Equal((false, "'Gone' was not found. It may have been moved or deleted."), Assert.Single(results));
            // The two submeshes of the test model are still loaded.
            Assert.Equal(2, engine.GetSubmeshCount());
        }

        /// <summary>
        /// A fresh run has no model loaded; the save returns false and creates no file.
        /// </summary>
        [Fact]
        public void SavingAnEmptyScene_IsRefused()
        {
            using var run = new ProgramRun();
            string file = Path.Combine(run.DataPath, "Empty.mpaintz");
            Assert.False(ProgramRun.Find<ProjectManager>().SaveProjectToFile(file));
            Assert.False(File.Exists(file));
        }

        /// <summary>
        /// The tool starts as brush; the eyedropper button inside the color panel switches to it.
        /// </summary>
        [Fact]
        public void TheEyedropperButton_MakesItTheCurrentTool()
        {
            using var run = new ProgramRun();
            ToolsPanel tools = ProgramRun.Find<ToolsPanel>();
            Assert.Equal("brush", tools.CurrentTool);

            Assert.True(run.Do("click color-fab", "click color-eyedrop-btn"));

            Assert.Equal("eyedropper", tools.CurrentTool);
            Assert.True(tools.EyedropperActive);
        }

        /// <summary>
        /// The registered callbacks record each on/off call in order, which shows the old tool is
        /// switched off before the new one is switched on.
        /// </summary>
        [Fact]
        public void ChoosingATool_SwitchesThePreviousOffAndMarksOnlyItsButton()
        {
            using var run = new ProgramRun();
            ToolsPanel tools = ProgramRun.Find<ToolsPanel>();
            var calls = new List<string>();
            tools.RegisterTool("smudge", on => calls.Add("smudge " + on));
            tools.RegisterTool("blur", on => calls.Add("blur " + on));
            Button smudgeBtn = HostSession.MainRoot().Q<Button>("smudge-tool-btn");

            Assert.True(run.Do("click smudge-tool-btn"));
            Assert.Equal("smudge", tools.CurrentTool);
            Assert.True(smudgeBtn.ClassListContains(ToolsPanel.ActiveClass));
            // Selecting the tool that is already current adds no call, as the expected list shows;
            // SelectBlur then turns smudge off and blur on.
            tools.Select("smudge");
            tools.SelectBlur();

            Assert.Equal(new[] { "smudge True", "smudge False", "blur True" }, calls);
            // The smudge button loses the active class once blur is chosen.
            Assert.False(smudgeBtn.ClassListContains(ToolsPanel.ActiveClass));
        }

        /// <summary>
        /// Many kinds of project state are built up, saved with save-as, reopened after a restart
        /// and checked one by one.
        /// </summary>
        [Fact]
        public void AReopenedProject_HasItsJarsPaintsUsedLiveRegionsTextureTapeAndGhosts()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            // Turns a point on the z = 0 plane into rounded screen coordinates, written as "x y"
            // for drag actions.
            string At(float x, float y)
            {
                Vector3 s = Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f));
                return Mathf.RoundToInt(s.x) + " " + Mathf.RoundToInt(s.y);
            }
            string png = Path.Combine(run.DataPath, "front.png");
            // An 8 x 8 picture with one red pixel at (2, 3); that pixel is checked later on the
            // second region's overlay image.
            var front = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            front.SetPixel(2, 3, Color.red);
            File.WriteAllBytes(png, front.EncodeToPNG());
            TextureLibraryManager library = ProgramRun.Find<TextureLibraryManager>();
            // The added 4 x 4 texture named Burlap becomes the selected one, and the selection is
            // checked after the reopen.
            ProgramRun.Find<TexturesPanel>().RefreshAndSelect(library.AddTextureFromTexture(new Texture2D(4, 4), "Burlap", true));
            // A paint is chosen in the picker, put in a jar and the picker closed; this gives one
            // jar and one entry in the paint-use log.
            Assert.True(run.Do("click paint-picker-btn", "click \"Placeholder Basic G1 Grey\"", "click paint-picker-window/Jar", "click paint-picker-header/X"));
            Assert.True(run.Do(FeatureCatalogueTests.Search("masking tape")));
            // A rectangle is dragged and filled as a solid region, the tape is stored in a slot,
            // and then the live tape is inverted so the live mask and the stored slot differ.
            Assert.True(run.Do("click \"Edit Mask: Off\"", "click regionfill-tool-btn", "click region-fill-modes/Region", "click region-fill-modes/Rectangle",
                "drag " + At(0.2f, 0.2f) + " " + At(0.6f, 0.7f), "click \"Fill the region\"", "click region-fill-titlebar/X",
                "click \"Store Tape\"", "click \"Invert Tape\"", "click \"Edit Mask: On\""));
            // The picked image is opened as a reference overlay and then used by a second region
            // fill, which makes the Overlay region checked later.
            Assert.True(run.Do("pick " + png, "key ctrl+r", "click ref-window-overlay", "click regionfill-tool-btn", "drag 300 300 400 420", "click region-fill-titlebar/X"));
            // Saves a ghost, which the store later lists as "Ghost 1".
            Assert.True(run.Do("click ghost-tool-btn", "click ghost-options/Flip", "click ghost-options/...", "click Save", "click x"));
            PaintMask tape = ProgramRun.Find<PaintMask>();
            // Reads the live mask and stored slot 0 before saving; the NotEqual check confirms the
            // inversion made them differ.
            Color32[] live = tape.ReadMaskTexture(0).GetPixels32(), slot = tape.ReadMaskTexture(0, 0).GetPixels32();
            Assert.NotEqual(live, slot);
            string file = Path.Combine(run.DataPath, "Shelf.mpaintz");
            // ctrl+shift+s saves to the picked path; after the restart, ctrl+o opens the path
            // picked for it.
            Assert.True(run.Do("pick " + file, "key ctrl+shift+s"));

            EngineLoop.Reset();
            run.Session.Start();
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 30"));

            JarSwatch jar = Assert.Single(ProgramRun.Find<JarSwatchController>().jars);
            Assert.Equal("Grey", jar.paintName);
            // The jar's left position must come back as 24, to one decimal place.
            Assert.Equal(24f, jar.element.style.left.value.value, 1);
            Assert.Equal("Placeholder Basic G1 Grey", Assert.Single(ProgramRun.Find<PaintUseLog>().entries).DisplayName());
            List<LiveRegionData> regions = ProgramRun.Find<LiveRegionsStore>().items;
            // The region order is kept: the solid fill first, then the overlay.
            Assert.Equal(new[] { LiveRegionData.FillType.Solid, LiveRegionData.FillType.Overlay }, regions.Select(r => r.fillType));
            Assert.Equal(Color.red, regions[1].overlayImage.GetPixel(2, 3));
            // Looked up again because the restart replaced the components.
            library = ProgramRun.Find<TextureLibraryManager>();
            Assert.Equal("Burlap", library.textures[library.selectedIndex].name);
            tape = ProgramRun.Find<PaintMask>();
            Assert.Equal(1, tape.MaskSlotCount);
            Assert.Equal(live, tape.ReadMaskTexture(0).GetPixels32());
            Assert.Equal(slot, tape.ReadMaskTexture(0, 0).GetPixels32());
            Assert.Equal(new[] { "Ghost 1" }, ProgramRun.Find<GhostPaintStore>().ListNames());
        }

        /// <summary>
        /// The reference image window's frame, its pixels and the fitted reference mesh pose must
        /// come back after a reopen.
        /// </summary>
        [Fact]
        public void AReopenedProject_HasItsReferenceWindowAndFittedReferenceMesh()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            var picture = new Texture2D(8, 4, TextureFormat.RGBA32, false);
            // Each pixel has its own red value (i * 8, from 0 to 248), so a flip or reorder of the
            // picture fails the pixel comparison.
            for (int i = 0; i < 32; i++) picture.SetPixel(i % 8, i / 8, new Color32((byte)(i * 8), 40, 200, 255));
            string png = Path.Combine(run.DataPath, "ref.png"), stl = Path.Combine(run.DataPath, "cone.stl");
            File.WriteAllBytes(png, picture.EncodeToPNG());
            // An ASCII STL holding a single triangle.
            File.WriteAllText(stl, "solid c\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 2 0\nendloop\nendfacet\nendsolid c\n");
            string file = Path.Combine(run.DataPath, "Refs.mpaintz");
            // Opens the Reference Mesh feature, loads the STL, sets scale 1.5 and yaw 30, then
            // toggles its visibility. It then opens the picture as a reference window, drags it,
            // zooms it with one scroll step and saves as.
            Assert.True(run.Do("key ctrl+k", "set feature-search-field \"Reference Mesh\"", "key Return", "frames 3",
                "pick " + stl, "click reference-load-btn",
                "click reference-scale-field", "set reference-scale-field 1.5", "key Return",
                "click reference-yaw-field", "set reference-yaw-field 30", "key Return", "click reference-show-toggle",
                "pick " + png, "key ctrl+r", "drag 750 607 650 507 5", "mouse 800 430", "scroll 1", "click ref-window-overlay",
                "pick " + file, "key ctrl+shift+s"));
            ReferenceImageWindow saved = ProgramRun.Find<ReferenceImageController>().activeOverlayWindow;
            var frame = (saved.posX, saved.posY, saved.width, saved.height, saved.zoom);
            // Only the position and zoom have fixed expected values; width and height are carried
            // along in the frame and compared after the reopen.
            Assert.Equal((500f, 514f, 1.1f), (frame.posX, frame.posY, frame.zoom));
            Transform fitted = ProgramRun.Find<ReferenceMeshLoader>().root.transform;
            // The fitted pose is captured so it can be compared exactly with the reopened one.
            var pose = (fitted.position, fitted.rotation.eulerAngles, fitted.localScale);

            EngineLoop.Reset();
            run.Session.Start();
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 30"));

            ReferenceImageController refs = ProgramRun.Find<ReferenceImageController>();
            // Exactly one window comes back, and it is again the active overlay.
            ReferenceImageWindow win = Assert.Single(refs.windows);
            Assert.Equal(frame, (win.posX, win.posY, win.width, win.height, win.zoom));
            Assert.Same(win, refs.activeOverlayWindow);
            Assert.Equal(picture.GetPixels32(), win.texture.GetPixels32());
            ReferenceMeshLoader loader = ProgramRun.Find<ReferenceMeshLoader>();
            // The loader keeps the full path of the mesh file.
            Assert.Equal(stl, loader.filePath);
            Assert.Equal((1.5f, 30f), (loader.fit.userScale, loader.fit.userYaw));
            // The visibility toggle clicked before the save is restored, so the reference mesh
            // stays hidden.
            Assert.False(loader.ghost.IsVisible());
            Assert.Equal(pose, (loader.root.transform.position, loader.root.transform.rotation.eulerAngles, loader.root.transform.localScale));
        }

        /// <summary>
        /// An OBJ quad loads as the reference mesh, and its file name is shown in the label.
        /// </summary>
        [Fact]
        public void AnObjReferenceMesh_Loads()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            string obj = Path.Combine(run.DataPath, "quad.obj");
            File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 1 2 0\nv 0 2 0\nf 1 2 3 4\n");
            Assert.True(run.Do("key ctrl+k", "set feature-search-field \"Reference Mesh\"", "key Return", "frames 3",
                "pick " + obj, "click reference-load-btn"));

            ReferenceMeshLoader loader = ProgramRun.Find<ReferenceMeshLoader>();
            Assert.True(loader.HasReference());
            Assert.Equal("quad.obj", loader.ReferenceFileName());
            Assert.Equal("quad.obj", HostSession.MainRoot().Q<Label>("reference-file-label").text);
        }

        /// <summary>
        /// The export path, credits, symmetry, camera, calibration and texel scale must survive a
        /// reopen.
        /// </summary>
        [Fact]
        public void AReopenedProject_KeepsItsExportLinkSymmetryViewCreditsAndScales()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            string png = Path.Combine(run.DataPath, "tex.png");
            string file = Path.Combine(run.DataPath, "Linked.mpaintz");
            // The credit is added directly, and is later expected as a file next to the export.
            ProgramRun.Find<OnlineMaterialCredits>().Add(new OnlineMaterialCredit { provider = "Poly Haven", assetId = "red_bricks", title = "Red Bricks" });
            // Exports to tex.png, sets symmetry to Z, calibrates a measurement as 100 mm, sets the
            // ideal texel scale to 2.5 and switches to orthographic before saving.
            Assert.True(run.Do("pick " + png, "key ctrl+e", "click Export...", "click symmetry-toolbar-seg/Z",
                "click calibrate-tool-btn", "frames 2", "set measure-mm-field 100", "click measure-calibrate-card/Save",
                "click idealtexels-tool-btn", "set ideal-texel-scale 2.5", "drag 700 400 800 450", "click ortho-btn",
                "pick " + file, "key ctrl+shift+s"));
            OrbitCamera cam = ProgramRun.Find<OrbitCamera>();
            cam.GetViewState(out Vector3 _, out float distance, out float yaw, out float pitch);
            float orthoSize = cam.GetOrthoSize();
            float mmPerUnit = ProgramRun.Find<MeasureState>().mmPerUnit;
            Assert.True(mmPerUnit > 0f);

            EngineLoop.Reset();
            run.Session.Start();
            // The first export's files are deleted, so any tex files found later must come from
            // the export after the reopen.
            foreach (string f in Directory.GetFiles(run.DataPath, "tex*")) File.Delete(f);
            // This ctrl+e needs no dialog click, so the files can appear only if the reopened
            // project kept the export path.
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 30", "key ctrl+e"));

            Assert.NotEmpty(Directory.GetFiles(run.DataPath, "tex_*.png"));
            Assert.True(File.Exists(Path.Combine(run.DataPath, "tex" + OnlineMaterialCredits.FileSuffix)));
            SymmetrySettings symmetry = ProgramRun.Find<SymmetrySettings>();
            Assert.Equal((true, SymmetrySettings.Axis.Z), (symmetry.enabled, symmetry.axis));
            cam = ProgramRun.Find<OrbitCamera>();
            cam.GetViewState(out Vector3 _, out float distance2, out float yaw2, out float pitch2);
            Assert.Equal((distance, yaw, pitch, true, orthoSize), (distance2, yaw2, pitch2, cam.orthographic, cam.GetOrthoSize()));
            MeasureState measure = ProgramRun.Find<MeasureState>();
            // The calibration comes back with the same mm-per-unit, a 100 mm length and -1 as the
            // known object index.
            Assert.Equal((-1, 100f, mmPerUnit), (measure.knownObjectIndex, measure.knownLengthMm, measure.mmPerUnit));
            Assert.Equal(2.5f, ProgramRun.Find<IdealTexelRulerOverlay>().unitsPerMetre);
        }

        /// <summary>
        /// Starting a new model must drop the old export path and credits.
        /// </summary>
        [Fact]
        public void ANewModel_ForgetsTheLastModelsExportLinkAndCredits()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            string png = Path.Combine(run.DataPath, "tex.png");
            OnlineMaterialCredits credits = ProgramRun.Find<OnlineMaterialCredits>();
            credits.Add(new OnlineMaterialCredit { provider = "Poly Haven", assetId = "red_bricks", title = "Red Bricks" });
            Assert.True(run.Do("pick " + png, "key ctrl+e", "click Export..."));
            foreach (string f in Directory.GetFiles(run.DataPath, "tex*")) File.Delete(f);
            // The override is set before the new box is created, so the box paints at the test
            // size.
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = TestModel.Size;

            // A Cancel click only succeeds if export asks for a path again instead of reusing the
            // old one, and cancelling it must write no tex file.
            Assert.True(run.Do("key ctrl+n", "click np-box-btn", "frames 20", "key ctrl+e", "click Cancel"));

            Assert.Equal("Box", ProgramRun.Find<AppManager>().currentModelName);
            Assert.Empty(Directory.GetFiles(run.DataPath, "tex*"));
            Assert.False(credits.HasAny);
        }

        /// <summary>
        /// Submesh names, the transparent part and the base material must come back, and exporting
        /// again must give the same files.
        /// </summary>
        [Fact]
        public void AReopenedModel_KeepsItsNamesItsTransparentPartAndItsBaseMaterial()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // The opacity toggle runs before Select(1), so it applies to submesh 0, which matches
            // the transparent index checked after the reopen.
            Assert.True(run.Do("key ctrl+k", "set feature-search-field \"Toggle Submesh Opacity\"", "key Return"));
            ProgramRun.Find<SubmeshSelectionController>().Select(1);
            Assert.True(run.Do("click \"Base Material\"", "click basemat-preset-metal-btn"));
            // Exports into the folder, waits until it holds two files, and returns their names in
            // sorted order for comparison.
            string[] Export(string folder)
            {
                Directory.CreateDirectory(folder);
                Assert.True(run.Do("click tb-export-btn", "pick " + Path.Combine(folder, "x.png"), "click export-window/Browse...", "click export-window/Export"));
                Assert.True(ServicesTests.Until(run, () => Directory.GetFiles(folder).Length == 2));
                return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            }
            string[] exported = Export(Path.Combine(run.DataPath, "before"));
            string file = Path.Combine(run.DataPath, "p1.mpaintz");
            Assert.True(run.Do("pick " + file, "key ctrl+shift+s"));

            EngineLoop.Reset();
            run.Session.Start();
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 20"));

            engine = ProgramRun.Find<PaintEngine>();
            Assert.Equal(new[] { "FastOBJ_Red", "FastOBJ_Blue" }, new[] { engine.GetSubmeshDisplayName(0), engine.GetSubmeshDisplayName(1) });
            Assert.Equal(new[] { 0 }, ProgramRun.Find<ModelOpacityController>().TransparentIndices());
            var baseMaterials = ProgramRun.Find<JalnoNor.PBR.SubmeshBaseMaterialController>();
            Assert.Equal(new[] { 1 }, baseMaterials.TrackedIndices());
            // The metal preset gives metallic 1 and roughness 0.25.
            Assert.Equal((1f, 0.25f), (baseMaterials.PeekValues(1).metallic, baseMaterials.PeekValues(1).rough));
            Assert.Equal(new[] { "strip_FastOBJ_Blue_albedo.png", "strip_FastOBJ_Red_albedo.png" }, exported);
            // An export after the reopen must produce the same file names as the one before.
            Assert.Equal(exported, Export(Path.Combine(run.DataPath, "after")));
        }

        /// <summary>
        /// Each submesh keeps a non-square paint size through two saves: the first save, then a
        /// reopen and a second save.
        /// </summary>
        [Fact]
        public void ANonSquareSourceCanvas_ReopensAndSavesAgainAtItsWidthAndHeight()
        {
            using var run = new ProgramRun();
            string obj = Path.Combine(run.DataPath, "quad.obj");
            // Two parts, each painting at its own texture's size.
            File.WriteAllText(obj, "mtllib quad.mtl\nv -1 -0.5 0\nv 0 -0.5 0\nv 0 0.5 0\nv -1 0.5 0\nv 1 -0.5 0\nv 1 0.5 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n"
                + "usemtl skin\nf 1/1 2/2 3/3 4/4\nusemtl cap\nf 2/1 5/2 6/3 3/4\n");
            // Each material maps its own texture, and each submesh paints at that texture's size.
            File.WriteAllText(Path.Combine(run.DataPath, "quad.mtl"), "newmtl skin\nmap_Kd skin.png\nnewmtl cap\nmap_Kd cap.png\n");
            // 256 x 128 for skin and 128 x 128 for cap, so a swapped or squared size changes the
            // checks.
            File.WriteAllBytes(Path.Combine(run.DataPath, "skin.png"), new Texture2D(256, 128).EncodeToPNG());
            File.WriteAllBytes(Path.Combine(run.DataPath, "cap.png"), new Texture2D(128, 128).EncodeToPNG());
            string p1 = Path.Combine(run.DataPath, "p1.mpaintz"), p2 = Path.Combine(run.DataPath, "p2.mpaintz");
            Assert.True(run.Do("drop " + obj, "frames 10", "pick " + p1, "key ctrl+shift+s"));

            EngineLoop.Reset();
            run.Session.Start();
            // Saving the reopened project again as p2 tests the second save, not only the first.
            Assert.True(run.Do("pick " + p1, "key ctrl+o", "frames 20", "pick " + p2, "key ctrl+shift+s"));

            Assert.Equal(new Vector2Int(256, 128), ProgramRun.Find<PaintEngine>().GetSubmeshResolution(0));
            Assert.Equal(new Vector2Int(128, 128), ProgramRun.Find<PaintEngine>().GetSubmeshResolution(1));
            string unpacked = Path.Combine(run.DataPath, "p2");
            // The archive is unpacked so the stored layer PNGs, named submesh{n}_layer0.png, can
            // be measured directly.
            Assert.True(ProjectArchive.Unpack(p2, unpacked, out _));
            Texture2D layer = ImageFileLoader.Load(Path.Combine(unpacked, "submesh0_layer0.png"));
            Assert.Equal((256, 128), (layer.width, layer.height));
            layer = ImageFileLoader.Load(Path.Combine(unpacked, "submesh1_layer0.png"));
            Assert.Equal((128, 128), (layer.width, layer.height));
        }

        /// <summary>
        /// The avatar exports must come back when a saved Polytoria avatar project is reopened.
        /// </summary>
        [Fact]
        public void AReopenedPolytoriaAvatar_HasItsAvatarExports()
        {
            using var run = new ProgramRun();
            // Set before creating the avatar so it is built at 128.
            ProgramRun.Find<PolytoriaAvatarController>().forcedResolution = 128;
            Assert.True(run.Do("click tb-new-btn", "click np-polytoria-btn", "frames 30"));
            string file = Path.Combine(run.DataPath, "avatar.mpaintz");
            Assert.True(run.Do("pick " + file, "key ctrl+shift+s"));

            EngineLoop.Reset();
            run.Session.Start();
            // The avatar is not loaded after the restart, so the check after the reopen proves the
            // project restored it.
            Assert.False(ProgramRun.Find<PolytoriaAvatarController>().IsPolytoriaAvatarLoaded());
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 20"));

            Assert.True(ProgramRun.Find<PolytoriaAvatarController>().IsPolytoriaAvatarLoaded());
            Assert.True(ProgramRun.Find<ExportWindowController>().HasContextualExports());
        }
    }
}
