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
        static T ByText<T>(VisualElement root, string text) where T : TextElement =>
            root.Query<T>().ToList().FirstOrDefault(e => e.text == text);

        [Fact]
        public void ASetting_IsReadBackAfterARestart()
        {
            using var run = new ProgramRun();
            Assert.False(ProgramRun.Find<DecalSettings>().followStroke);
            Assert.True(run.Do("set stamp-follow true"));

            // Restart on a copy of the settings file, so they come from disk.
            string again = Path.Combine(run.DataPath, "again");
            Directory.CreateDirectory(again);
            File.Copy(PlayerPrefs.FilePath, Path.Combine(again, "prefs.json"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", again);
            EngineLoop.Reset();
            new HostSession { Output = TextWriter.Null }.Start();

            Assert.True(ProgramRun.Find<DecalSettings>().followStroke);
        }

        [Fact]
        public void AProjectWithAPaintedLayer_IsSavedListedAndOpenedWithTheSamePixels()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            layers.RenameLayer(layers.AddLayer(), "Rust");
            TestModel.FillRed(layers, engine, TestModel.Tris(engine, 0, firstOnly: true));
            Color[] painted = TestModel.Pixels(layers, 1, 0);
            string file = Path.Combine(run.DataPath, "Crate.mpaintz");

            Assert.True(run.Do("pick " + file, "click project-save-btn"));
            Assert.True(File.Exists(file));
            ProgramRun.Find<AppManager>().ClearScene();
            Assert.Equal(0, engine.GetSubmeshCount());

            Assert.True(run.Do("click projects-btn"));
            VisualElement root = HostSession.MainRoot();
            Label row = ByText<Label>(root, "Crate");
            Assert.NotNull(row);
            Assert.True(UserActions.Click(row.parent));
            Assert.True(UserActions.Click(ByText<Button>(root, "Open")));
            run.Do("frames 30");

            Assert.Equal(2, engine.GetSubmeshCount());
            Assert.Equal("Rust", layers.GetLayerName(1));
            Assert.Equal(painted, TestModel.Pixels(layers, 1, 0));
            Assert.Equal("Crate", ProgramRun.Find<ProjectManager>().currentProjectName);
        }

        [Fact]
        public void AReopenedProject_HasItsCameraViewsAndAutoSwatches()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            TestModel.FillRed(ProgramRun.Find<LayerManager>(), engine, TestModel.Tris(engine, 0));
            Assert.True(run.Do("click camera-btn", "click color-fab", "click color-autoswatch-btn"));
            SavedCameraView saved = Assert.Single(ProgramRun.Find<SavedViewStore>().views);
            List<Color> swatches = ProgramRun.Find<ColorFavoritesController>().favorites.Select(f => f.color).ToList();
            Assert.Contains(Color.red, swatches);
            string file = Path.Combine(run.DataPath, "Crate.mpaintz");
            Assert.True(run.Do("pick " + file, "click project-save-btn"));

            // A fresh start on the same settings, then the project opened from the Projects panel.
            EngineLoop.Reset();
            run.Session.Start();
            Assert.Empty(ProgramRun.Find<SavedViewStore>().views);
            Assert.True(run.Do("click projects-btn"));
            VisualElement root = HostSession.MainRoot();
            Assert.True(UserActions.Click(ByText<Label>(root, "Crate").parent));
            Assert.True(UserActions.Click(ByText<Button>(root, "Open")));
            run.Do("frames 30");

            SavedCameraView view = Assert.Single(ProgramRun.Find<SavedViewStore>().views);
            Assert.Equal((saved.slot, saved.distance, saved.yaw, saved.pitch), (view.slot, view.distance, view.yaw, view.pitch));
            var favourites = ProgramRun.Find<ColorFavoritesController>().favorites;
            Assert.Equal(swatches, favourites.Select(f => f.color));
            Assert.All(favourites, f => Assert.True(f.isAuto));
            VisualElement strip = root.Q(ColorFavoritesController.StripName);
            Assert.Equal(swatches.Count, strip.Query<Button>(className: "color-favorite-auto").ToList().Count);
            Assert.Equal("Auto", strip.Q<Label>().text);
        }

        [Fact]
        public void OpeningAMissingProject_ReportsItAndKeepsTheScene()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            ProjectManager projects = ProgramRun.Find<ProjectManager>();
            var results = new List<(bool, string)>();
            projects.OnResult += (ok, msg) => results.Add((ok, msg));

            projects.LoadProjectFromFile(Path.Combine(run.DataPath, "Gone.mpaintz"));

            Assert.Equal((false, "'Gone' was not found. It may have been moved or deleted."), Assert.Single(results));
            Assert.Equal(2, engine.GetSubmeshCount());
        }

        [Fact]
        public void SavingAnEmptyScene_IsRefused()
        {
            using var run = new ProgramRun();
            string file = Path.Combine(run.DataPath, "Empty.mpaintz");
            Assert.False(ProgramRun.Find<ProjectManager>().SaveProjectToFile(file));
            Assert.False(File.Exists(file));
        }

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
            tools.Select("smudge");
            tools.SelectBlur();

            Assert.Equal(new[] { "smudge True", "smudge False", "blur True" }, calls);
            Assert.False(smudgeBtn.ClassListContains(ToolsPanel.ActiveClass));
        }

        [Fact]
        public void AReopenedModel_KeepsItsNamesItsTransparentPartAndItsBaseMaterial()
        {
            using var run = new ProgramRun();
            PaintEngine engine = TestModel.Load(run);
            Assert.True(run.Do("key ctrl+k", "set feature-search-field \"Toggle Submesh Opacity\"", "key Return"));
            ProgramRun.Find<SubmeshSelectionController>().Select(1);
            Assert.True(run.Do("click \"Base Material\"", "click basemat-preset-metal-btn"));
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
            Assert.Equal((1f, 0.25f), (baseMaterials.PeekValues(1).metallic, baseMaterials.PeekValues(1).rough));
            Assert.Equal(new[] { "strip_FastOBJ_Blue_albedo.png", "strip_FastOBJ_Red_albedo.png" }, exported);
            Assert.Equal(exported, Export(Path.Combine(run.DataPath, "after")));
        }

        [Fact]
        public void AReopenedPolytoriaAvatar_HasItsAvatarExports()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<PolytoriaAvatarController>().forcedResolution = 128;
            Assert.True(run.Do("click tb-new-btn", "click np-polytoria-btn", "frames 30"));
            string file = Path.Combine(run.DataPath, "avatar.mpaintz");
            Assert.True(run.Do("pick " + file, "key ctrl+shift+s"));

            EngineLoop.Reset();
            run.Session.Start();
            Assert.False(ProgramRun.Find<PolytoriaAvatarController>().IsPolytoriaAvatarLoaded());
            Assert.True(run.Do("pick " + file, "key ctrl+o", "frames 20"));

            Assert.True(ProgramRun.Find<PolytoriaAvatarController>().IsPolytoriaAvatarLoaded());
            Assert.True(ProgramRun.Find<ExportWindowController>().HasContextualExports());
        }
    }
}
