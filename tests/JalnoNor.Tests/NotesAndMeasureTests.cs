/*
 * Runs the program on OBJ boxes written to a temporary folder and checks notes and guides saved
 * with the project, the ruler and its calibration, fitting an import to a target size, and the
 * reference image window. WriteBox builds the box, Load drops it with a 256-pixel paint texture,
 * and each test deletes its folder at the end. The project test queues the save path with a pick
 * command and saves through the file.saveas token. It then clears the scene and reopens the file
 * to compare the note and the guide. The calibration and fit tests work on bare objects without a
 * program run.
 */
using System;
using System.IO;
using System.Linq;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>Notes and guides kept with the project, measuring, fitting the model and reference images.</summary>
    public class NotesAndMeasureTests
    {
        static string TempDir()
        {
            // A fresh GUID gives every call its own folder, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "jn-notes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An OBJ box from min to max (a flat quad when one side is zero).</summary>
        static string WriteBox(string dir, Vector3 min, Vector3 max)
        {
            var sb = new System.Text.StringBuilder();
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z from min or max; for example i =
            // 5 (binary 101) writes (max.x, min.y, max.z) as OBJ vertex 6.
            for (int i = 0; i < 8; i++)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "v {0} {1} {2}\n",
                    (i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            sb.Append("vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n");
            // Six quads over the 1-based vertex numbers; in each face the k-th corner takes
            // texture coordinate k + 1, so every side maps the whole unit square.
            foreach (int[] f in new[] { new[] { 1, 2, 4, 3 }, new[] { 5, 7, 8, 6 }, new[] { 1, 5, 6, 2 }, new[] { 3, 4, 8, 7 }, new[] { 1, 3, 7, 5 }, new[] { 2, 6, 8, 4 } })
                sb.Append("f " + string.Join(" ", f.Select((v, k) => v + "/" + (k + 1))) + "\n");
            string path = Path.Combine(dir, "model.obj");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        static ProgramRun Load(string obj)
        {
            var run = new ProgramRun();
            // Set before the drop so the loaded model paints at 256 pixels.
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            Assert.True(run.Do("drop " + obj, "frames 10"));
            return run;
        }

        [Fact]
        public void NoteAndGuideAreSavedWithTheProjectAndReadBack()
        {
            string dir = TempDir();
            // With z equal at both ends, the box is a flat 2 by 2 quad in the z = 0 plane.
            using var run = Load(WriteBox(dir, new Vector3(-1, -1, 0), new Vector3(1, 1, 0)));
            NoteData note = ProgramRun.Find<NotesController>().NewNote();
            note.title = "Seam";
            note.body = "Hide the seam\nunder the strap";
            // The note gets an aimed pointer anchored at a point in the model's local space.
            note.hasPointer = note.pointerAimed = true;
            note.anchorLocal = new Vector3(0.25f, 0.5f, 0f);
            ProgramRun.Find<GuidesController>().AddVertical();
            var guides = ProgramRun.Find<GuidesStore>();
            // The new vertical guide is the first item, and it is moved to 0.3.
            guides.items[0].position = 0.3f;
            var menu = ProgramRun.Find<CWMenuBarController>();
            string file = Path.Combine(dir, "crate.mpaintz");

            // The pick command queues the path used by the following file command, so save as
            // writes here.
            run.Do("pick " + file);
            menu.RunToken("file.saveas");
            ProgramRun.Find<AppManager>().ClearScene();
            var notes = ProgramRun.Find<NotesStore>();
            // Clearing the scene empties both stores, so anything found afterwards can only have
            // come from the file.
            Assert.Equal((0, 0), (notes.Count, guides.Count));
            run.Do("pick " + file);
            menu.RunToken("file.open");
            // Ten frames let the open finish and the stores refill.
            run.Do("frames 10");

            NoteData back = notes.items.Single();
            Assert.Equal(("Seam", "Hide the seam\nunder the strap", true), (back.title, back.body, back.pointerAimed));
            Assert.Equal(new Vector3(0.25f, 0.5f, 0f), back.anchorLocal);
            GuideData guide = guides.items.Single();
            // AddVertical made a guide that is not horizontal, and its 0.3 position survives the
            // save.
            Assert.Equal((false, 0.3f), (guide.horizontal, guide.position));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DistanceBetweenTwoPickedPointsIsShownInTheChosenUnit()
        {
            string dir = TempDir();
            using var run = Load(WriteBox(dir, new Vector3(-1, -1, 0), new Vector3(1, 1, 0)));
            Bounds wall = ProgramRun.Find<AppManager>().modelImporter.currentModel.GetComponentInChildren<Renderer>().bounds;
            var ruler = ProgramRun.Find<MeasureRulerOverlay>();
            ruler.SetVisible(true);

            // Two points 0.6 either side of the quad's centre along x, so they are 1.2 units
            // apart.
            Vector3 a = wall.center + new Vector3(-0.6f, 0f, 0f), b = wall.center + new Vector3(0.6f, 0f, 0f);
            // Each end is placed by projecting its world point to the screen, and the call must
            // succeed for both ends.
            Assert.True(ruler.PlaceEndAtScreen(0, Camera.main.WorldToScreenPoint(a)));
            Assert.True(ruler.PlaceEndAtScreen(1, Camera.main.WorldToScreenPoint(b)));
            run.Do("frames 1");
            // One unit reads as one metre, so 1.2 units is shown as 1.200 m next to the raw 1.2 u.
            Assert.Equal(1.2f, ruler.SpanUnits(), 3);
            var labels = HostSession.MainRoot().Query<Label>().ToList();
            Assert.Contains(labels, l => l.text == "1.200 m");
            Assert.Contains(labels, l => l.text == "1.2 u");

            UnitDisplay.Instance.SetSystem(UnitSystem.Imperial);
            run.Do("frames 1");
            // 1.2 m is about 47.24 in, that is 3 ft 11.24 in, shown to the nearest quarter inch as
            // 11 1/4.
            Assert.Contains(HostSession.MainRoot().Query<Label>().ToList(), l => l.text == "3 ft 11 1/4 in");
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ImportedModelIsFittedToTheTargetHeightAndSetOnTheGround()
        {
            string dir = TempDir();
            // A box 4 wide, 0.5 tall and 2 deep, set off the origin at x 4 to 8 and y 3 to 3.5.
            string obj = WriteBox(dir, new Vector3(4, 3, -1), new Vector3(8, 3.5f, 1));
            using var run = new ProgramRun();
            var app = ProgramRun.Find<AppManager>();
            // Set before the drop so the fit applies to this import.
            app.modelFitMode = ModelFitMode.Height;
            app.targetModelHeight = 1.8f;
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            Assert.True(run.Do("drop " + obj, "frames 10"));

            Bounds b = app.modelImporter.currentModel.GetComponentInChildren<Renderer>().bounds;
            Assert.Equal(1.8f, b.size.y, 3);
            // The scale 1.8 / 0.5 = 3.6 applies on every axis, so the width of 4 becomes 14.4.
            Assert.Equal(4f * 1.8f / 0.5f, b.size.x, 2);
            // After scaling, the box rests on y = 0 and is centred on x and z.
            Assert.Equal(0f, b.min.y, 3);
            Assert.Equal(0f, b.center.x, 3);
            Assert.Equal(0f, b.center.z, 3);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ReferenceImageOpensFittedToItsAspectAndFitResetsTheView()
        {
            string dir = TempDir();
            string png = Path.Combine(dir, "front.png");
            // A blank 200 by 100 texture, aspect 2:1.
            var tex = new Texture2D(200, 100, TextureFormat.RGBA32, false);
            File.WriteAllBytes(png, tex.EncodeToPNG());
            using var run = new ProgramRun();

            run.Do("pick " + png);
            ProgramRun.Find<CWMenuBarController>().RunToken("file.import.refimage");

            ReferenceImageWindow win = ProgramRun.Find<ReferenceImageController>().windows.Single();
            // The window opens 360 wide and 180 tall, keeping the image's 2:1 aspect.
            Assert.Equal((360f, 180f), (win.width, win.height));
            Assert.Equal((200, 100), (win.texture.width, win.texture.height));
            win.zoom = 3f;
            win.panX = 40f;
            // Clicking Fit must restore zoom 1 and pan 0 and size the image back to the window.
            Assert.True(UserActions.Click(win.root.Q<Button>("ref-window-fit")));
            Assert.Equal((1f, 0f), (win.zoom, win.panX));
            Assert.Equal(360f, win.image.style.width.value.value);
            Assert.Equal(180f, win.image.style.height.value.value);
            Directory.Delete(dir, true);
        }
        [Fact]
        public void CalibrationSetsTheScaleTheRulerReadsIn()
        {
            var state = new GameObject("measure").AddComponent<MeasureState>();
            // Uncalibrated, 0.25 units shows as 25.00 cm, so one unit counts as a metre.
            Assert.Equal("25.00 cm", UnitDisplay.FormatMetric(state.DisplaySpanMm(0.25f)));

            // A zero span is refused and leaves the state uncalibrated.
            Assert.False(state.Calibrate(0f));
            Assert.False(state.Calibrated());
            Assert.True(state.Calibrate(0.5f));
            // Calibrated over 0.5 units, a span of 0.25 units is half the known length.
            Assert.Equal(state.knownLengthMm / 2f, state.DisplaySpanMm(0.25f), 3);
            // A negative custom length is refused.
            Assert.False(state.SetCustomLengthMm(-4f));
            Assert.True(state.SetCustomLengthMm(300f));
            Assert.True(state.Calibrate(1.5f));
            // With 300 mm over 1.5 units, 0.25 units is 300 × 0.25 / 1.5 = 50 mm.
            Assert.Equal("50.0 mm", UnitDisplay.FormatMetric(state.DisplaySpanMm(0.25f)));
            UnityEngine.Object.DestroyImmediate(state.gameObject);
        }

        [Theory]
        [InlineData(ModelFitMode.Height, 2f, 0.5f, 4f)]
        [InlineData(ModelFitMode.LargestDimension, 2f, 4f, 0.5f)]
        [InlineData(ModelFitMode.Height, 0f, 0f, 1f)]
        public void FitScalesByTheChosenDimension(ModelFitMode mode, float target, float measured, float factor)
        {
            GameObject box = BoxMeshFactory.Build();
            box.transform.localScale = new Vector3(4f, 0.5f, 1f);

            // On the 4 × 0.5 × 1 scale, Height measures 0.5 and scales by 2 / 0.5 = 4, and
            // LargestDimension measures 4 and scales by 0.5. A zero target returns 0 and leaves
            // the scale as it was.
            Assert.Equal(measured, ModelPlacement.NormalizeToFit(box, target, mode), 4);

            Assert.Equal(new Vector3(4f, 0.5f, 1f) * factor, box.transform.localScale);
            UnityEngine.Object.DestroyImmediate(box);
        }
    }
}
