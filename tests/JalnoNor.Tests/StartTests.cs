/*
 * Starts the program through its host entry point or through ProgramRun, then checks the UI by
 * element name and the program state after scripted commands. The tests cover a clean start and
 * quit, model import from the import window, the unsaved-work quit prompt, resetting preferences,
 * pointer and keyboard commands, and which elements the pointer hits. Commands given to run.Do run
 * in order; a "pick" answers a file dialog that opens later. Results are read from the UI tree
 * through HostSession.MainRoot and from components found with ProgramRun.Find.
 */
using System;
using System.IO;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The start: the host builds the program, its panels are up, and a model opened from the UI loads.</summary>
    public class StartTests
    {
        [Fact]
        public void HostEntryStartsProgramWithMainPanelsAndNoError()
        {
            // A fresh data folder is set before Main so that anything the start writes goes into a
            // folder that is deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "jalnonor-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
            string script = Path.Combine(dir, "start.txt");
            // The script runs ten frames and then quits; Main returns the exit code.
            File.WriteAllLines(script, new[] { "frames 10", "quit" });
            // The engine loop is reset before the run and again in finally, so this direct Main
            // call neither sees nor leaves behind state from another run.
            EngineLoop.Reset();
            try
            {
                Assert.Equal(0, Program.Main(new[] { script }));
                VisualElement root = HostSession.MainRoot();
                Assert.Equal("State: Empty", root.Q<Label>("status-label").text);
                Assert.IsType<CollapsibleSection>(root.Q("section-layers"));
                Assert.NotNull(root.Q<Button>("tb-export-btn"));
                Assert.True(root.Q<Button>("brush-tool-btn").ClassListContains(ToolsPanel.ActiveClass));
                // The second argument is the message shown if the assertion fails.
                Assert.True(Application.QuitRequested, "with nothing unsaved the quit goes through");
            }
            finally
            {
                EngineLoop.Reset();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ToolbarImportButtonOpensTheImportWindowAndNoFileDialog()
        {
            using var run = new ProgramRun();
            // The "pick" answer is queued for a file dialog; the import button opens the import
            // window instead, so the answer stays pending.
            Assert.True(run.Do("pick model.obj", "click mesh-btn"));
            int unanswered = TriLibCore.SFB.StandaloneFileBrowser.PendingAnswers;
            // The count is read before clearing, and the clearing keeps the leftover answer from
            // reaching a later test.
            TriLibCore.SFB.StandaloneFileBrowser.ClearAnswers();

            Assert.Equal(1, unanswered);
            Assert.Equal(DisplayStyle.Flex, HostSession.MainRoot().Q("import-window").style.display.value);
        }

        [Fact]
        public void PickedObjOpenedFromImportWindowIsReportedOnStatusBar()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run.DataPath);
            string obj = Path.Combine(run.DataPath, "strip.obj");
            // Six vertices in a 3 × 2 grid form two quads, each split into two triangles, so there
            // are 4 triangles. Each position has a single UV, so the mesh keeps 6 vertices.
            File.WriteAllLines(obj, new[]
            {
                "v 0 0 0", "v 1 0 0", "v 2 0 0", "v 0 1 0", "v 1 1 0", "v 2 1 0",
                "vt 0 0", "vt 0.5 0", "vt 1 0", "vt 0 1", "vt 0.5 1", "vt 1 1",
                "f 1/1 2/2 5/5 4/4", "f 2/2 3/3 6/6 5/5",
            });

            Assert.True(run.Do("click mesh-btn", "pick " + obj, "click import-card-model", "frames 20"));

            VisualElement root = HostSession.MainRoot();
            AppManager app = ProgramRun.Find<AppManager>();
            Assert.Equal("strip", app.currentModelName);
            Assert.Equal(4, app.currentModelPolyCount);
            Assert.Equal(6, app.modelImporter.currentModel.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal("strip  -  4 tris", root.Q<Label>("model-name-label").text);
            Assert.Equal("Model ready to paint.", root.Q<Label>("status-label").text);
            // Any error logged during import fails the test.
            Assert.Equal(0, Debug.ErrorCount);
        }

        [Fact]
        public void ClosingWithUnsavedPaintAsksAndQuitsOnlyWhenConfirmed()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            // Painting some triangles red leaves unsaved work, which is what makes quitting ask
            // first.
            Assert.True(TestModel.FillRed(ProgramRun.Find<LayerManager>(), engine, TestModel.Tris(engine, 0)));

            // Cancelling must not quit and must close the prompt, so its "Quit Without Saving"
            // button is gone.
            Assert.True(run.Do("quit", "click Cancel"));
            Assert.False(Application.QuitRequested);
            Assert.Null(UserActions.FindByText(null, "Quit Without Saving"));

            // A second quit asks again; only the confirming button sets QuitRequested.
            Assert.True(run.Do("quit"));
            Assert.False(Application.QuitRequested);
            Assert.True(run.Do("click \"Quit Without Saving\""));
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void ResetPreferencesReloadsIntoAWorkingProgramWithTheDefaults()
        {
            using var run = new ProgramRun();
            // Turns on stamp follow, then resets preferences and confirms; the frames let the
            // reload finish.
            Assert.True(run.Do("click section-stamps/Stamps", "click stamp-open-btn", "set stamp-follow true",
                "click settings-mode-btn", "click section-reset/Reset", "click reset-prefs-btn", "click Reset", "frames 5"));

            // Follow being off again shows the default was restored.
            Assert.False(ProgramRun.Find<DecalSettings>().followStroke);
            Assert.Equal("State: Empty", HostSession.MainRoot().Q<Label>("status-label").text);
            PaintEngine engine = TestModel.Load(run);
            Assert.Equal(2, engine.GetSubmeshCount());
            Assert.Equal("strip", ProgramRun.Find<AppManager>().currentModelName);
            // The reload must not leave a second scene setup behind.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<TestSceneSetup>());
            Assert.Equal(0, Debug.ErrorCount);
        }

        [Fact]
        public void DragChordAndButtonByTextReachTheProgram()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run.DataPath);
            string obj = Path.Combine(run.DataPath, "quad.obj");
            File.WriteAllLines(obj, new[] { "v -1 -1 0", "v 1 -1 0", "v 1 1 0", "v -1 1 0", "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1", "f 1/1 2/2 3/3 4/4" });
            Assert.True(run.Do("click mesh-btn", "pick " + obj, "click import-card-model", "frames 20"));

            Vector3 before = Camera.main.transform.position;
            // A horizontal drag across the viewport must move the camera.
            Assert.True(run.Do("drag 150 540 350 540"));
            Assert.NotEqual(before, Camera.main.transform.position);

            var log = new StringWriter();
            // Session output is captured so that a failing command's log becomes the assertion
            // message.
            run.Session.Output = log;
            Assert.True(run.Do("key ctrl+e", "set \"Keep saving to this file\" false", "click Cancel"), log.ToString());

            string png = Path.Combine(run.DataPath, "tex.png");
            // The export writes its albedo map as the picked name with "_albedo" added, so tex.png
            // becomes tex_albedo.png.
            Assert.True(run.Do("click tb-export-btn", "pick " + png, "click \"export-window/Export...\""), log.ToString());
            Assert.True(File.Exists(Path.Combine(run.DataPath, "tex_albedo.png")));
            Assert.Equal(0, Debug.ErrorCount);
        }

        [Fact]
        public void WithAModelLoadedTheViewportCentreIsFreeAndAWindowShowsItsContentOnlyWhenOpen()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run.DataPath);
            string obj = Path.Combine(run.DataPath, "tri.obj");
            File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 0 1\nf 1/1 2/2 3/3\n");
            Assert.True(run.Do("click mesh-btn", "pick " + obj, "click import-card-model", "frames 20"));

            VisualElement root = HostSession.MainRoot();
            Rect viewport = root.Q("viewport-overlay").worldBound;
            Assert.True(viewport.width > 0f && viewport.height > 0f);
            // Nothing in the UI covers the viewport centre, so the pointer reaches the scene
            // there.
            Assert.Null(root.panel.Pick(viewport.center));

            Button box = root.Q<Button>("np-box-btn");
            // Before the New panel opens, a hit at the box button's centre lands outside it; after
            // opening, it lands on the button or inside it.
            Assert.False(Within(root.panel.Pick(box.worldBound.center), box));
            Assert.True(run.Do("click tb-new-btn"));
            Assert.True(Within(root.panel.Pick(box.worldBound.center), box));
        }

        [Fact]
        public void TheBakeRegionWindowsLetThePointerThroughTheirHoles()
        {
            using var run = new ProgramRun();
            VisualElement root = HostSession.MainRoot();
            foreach ((string feature, string prefix) in new[] { ("edge wear", "edgewear"), ("ambient occlusion", "ao"), ("smart wear", "smartwear") })
            {
                // Each pass finds the feature through the search field, opens its region window,
                // and lets two frames lay it out.
                Assert.True(run.Do("key ctrl+k", "set feature-search-field " + feature, "key Return", "click " + prefix + "-region-btn", "frames 2"));
                VisualElement hole = root.Q(prefix + "-bake-region-hole");
                Assert.True(hole.worldBound.width > 0f && hole.worldBound.height > 0f);
                // A hit at the hole's centre must fall outside the region window, so the pointer
                // passes through.
                Assert.False(Within(root.panel.Pick(hole.worldBound.center), root.Q(prefix + "-bake-region-window")), prefix);
                // Clicking the region button again closes the window before the next feature.
                Assert.True(run.Do("click " + prefix + "-region-btn"));
            }
        }

        [Fact]
        public void StyleSheetHidesAClosedPopoverAndGivesTheCaptureWindowItsRegion()
        {
            using var run = new ProgramRun();
            VisualElement root = HostSession.MainRoot();
            Assert.True(run.Do("click section-refs/Refs", "click refs-tool-btn", "click capture-window/Test"));
            Texture2D captured = ProgramRun.Find<CaptureRefWindow>().capturedTexture;
            // The 360 x 308 window less its side, title and bottom bars; the capture leaves out one more row.
            Assert.Equal((332, 263), (captured.width, captured.height));
            Assert.Equal(DisplayStyle.Flex, root.Q("capture-window-tile").style.display.value);

            Assert.True(run.Do("click color-fab"));
            // resolvedStyle reflects the stylesheet, not only the inline style, so this checks
            // that the stylesheet hides the closed popover.
            Assert.Equal(DisplayStyle.Flex, root.Q("color-popover").resolvedStyle.display);
            Assert.True(run.Do("click \"Close the paint color window\""));
            Assert.Equal(DisplayStyle.None, root.Q("color-popover").resolvedStyle.display);
            // With the popover hidden, its eyedropper button cannot be clicked and the brush tool
            // stays active.
            Assert.False(run.Do("click color-eyedrop-btn"));
            Assert.True(root.Q("brush-tool-btn").ClassListContains(ToolsPanel.ActiveClass));
        }

        /// <summary>
        /// True when e is the ancestor itself or lies anywhere below it; a null element gives
        /// false.
        /// </summary>
        static bool Within(VisualElement e, VisualElement ancestor)
        {
            for (; e != null; e = e.parent)
                if (e == ancestor) return true;
            return false;
        }
    }
}
