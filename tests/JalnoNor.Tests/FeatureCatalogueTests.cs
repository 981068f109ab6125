using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The feature finder and the parts whose way in is a catalogue entry.</summary>
    public class FeatureCatalogueTests
    {
        /// <summary>Opens the finder, types the words and presses Enter: the top match runs.</summary>
        internal static string[] Search(string words) => new[] { "click feature-search-button", "set feature-search-field " + words, "key Return" };

        static VisualElement Q(string name) => JalnoNor.Host.HostSession.MainRoot().Q(name);

        static string Text(string name) => JalnoNor.Host.HostSession.MainRoot().Q<Label>(name).text;

        static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.style.display.value == DisplayStyle.None) return false;
            return true;
        }

        [Fact]
        public void FinderListsAFeatureByItsWordsAndEnterOpensIt_AiEntriesStayHiddenWhileTheToolsAreOff()
        {
            using var run = new ProgramRun();

            Assert.True(run.Do("key ctrl+k", "set feature-search-field nano banana"));
            Assert.Empty(Q("feature-search-panel").Q<ScrollView>().contentContainer.Children());
            Assert.True(run.Do("set feature-search-field texture factory"));
            Label top = Q("feature-search-panel").Q<ScrollView>().Q<Label>();
            Assert.Equal("Texture Factory", top.text);
            Assert.True(run.Do("key Return"));

            Assert.False(Shown(Q("feature-search-overlay")));
            VisualElement factory = Q("texturefactory-window");
            Assert.True(Shown(factory));
            Assert.Contains(factory.Query<Button>().ToList(), b => b.text == "Save PNG");
        }

        [Fact]
        public void PanelsWithNoButtonOpenFromTheFinderAndShowTheLoadedModel()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do(Search("imperial units")));
            TestModel.Load(run);

            Assert.EndsWith(" in", Text("import-height-caption"));
            Assert.True(run.Do(Search("uv view")));
            Assert.True(Shown(Q("uv-panel")));
            Assert.EndsWith("Red  (1/2)", Text("uv-submesh-label"));
            Assert.True(run.Do(Search("palette lab")));
            Assert.True(Shown(Q("palette-lab-window")));
            Assert.NotEmpty(Q("palette-lab-scroll").Query(null, "palette-card").ToList());
            Assert.True(run.Do(Search("mesh panel")));
            Assert.True(Shown(Q("mesh-panel")));
            Assert.Equal("strip.obj", Text("mesh-model-name"));
            Assert.True(run.Do(Search("export formats")));
            Assert.True(Shown(Q("export-formats-window")));
        }

        [Fact]
        public void ABakeFromTheFinderIsCreditedToThePickedPaintAndUndoAndRedoStepItThroughTheJournal()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            LayerManager layers = ProgramRun.Find<LayerManager>();
            string csv = Path.Combine(run.DataPath, "paints.csv");

            Assert.True(run.Do("click paint-picker-btn", "click \"Placeholder Basic W1 White  #FFFFFF\""));
            Assert.True(run.Do(Search("bake position map")));
            run.Do("frames 20");
            int index = layers.FindLayerByName("Position");
            Assert.True(index >= 0);
            int centre = TestModel.Size * TestModel.Size / 2 + TestModel.Size / 2;
            // The bake writes one submesh a frame, the last one (1) as the newest step.
            Color baked = TestModel.Pixels(layers, index, 1)[centre];
            Assert.True(baked.r + baked.g + baked.b > 0.1f, "the position map colours the strip");
            Assert.True(run.Do("click \"Paint List (1)\"", "pick " + csv, "click paint-list-save-btn"));
            Assert.Matches("Placeholder,Basic,W1,White,#FFFFFF,[1-9][0-9]*,yes", File.ReadAllLines(csv)[1]);

            Assert.True(run.Do(Search("undo")));
            Assert.All(TestModel.Pixels(layers, index, 1), c => Assert.Equal(0f, c.r + c.g + c.b));
            Assert.Single(ProgramRun.Find<UndoJournal>().redoEntries);
            Assert.True(run.Do(Search("redo")));
            Assert.Equal(baked, TestModel.Pixels(layers, index, 1)[centre]);
        }

        [Fact]
        public void ATextureFactoryTileFillsALayerAndTheRobloxSetTakesItsNormalAndRoughnessFromThatColour()
        {
            using var run = new ProgramRun();
            TestModel.Load(run);
            string set = Path.Combine(run.DataPath, "set.png");

            Assert.True(run.Do(Search("texture factory")));
            Assert.True(run.Do("click texturefactory-window/To Layer"));
            Assert.True(ProgramRun.Find<LayerManager>().FindLayerByName("Clouds") >= 0);
            Assert.True(run.Do(Search("export pbr texture set")));
            Assert.True(run.Do("pick " + set, "click \"Roblox - SurfaceAppearance (4 maps)\"", "frames 5"));

            foreach (string map in new[] { "normal", "roughness" })
            {
                string file = Path.Combine(run.DataPath, "set_FastOBJ_Red_" + map + ".png");
                Assert.True(File.Exists(file), file);
                var tex = new Texture2D(2, 2);
                Assert.True(tex.LoadImage(File.ReadAllBytes(file)));
                Assert.True(tex.GetPixels32().Select(p => p.r).Distinct().Count() > 4, map + " follows the clouds, not one flat value");
            }
        }
    }
}
