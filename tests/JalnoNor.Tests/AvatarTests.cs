/*
 * Tests that drive the whole program through a ProgramRun, which is disposed by each test's using
 * declaration, then check the scene state or the files the program wrote. Actions go through
 * run.Do scripts such as "click", "frames", "pick" and "drop", or through UserActions on the main
 * UI root. The helpers fit together as follows: Solid builds textures in memory and Paint puts
 * them straight into a layer in place of brush strokes. TempDir gives each export its own folder,
 * and Read with Majority load the written images back and judge their colours.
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
    /// <summary>Avatar kits, animation, grass cards and weapon finishes, each through the program.</summary>
    public class AvatarTests
    {
        /// <summary>
        /// The GUID in "N" form has no hyphens and is unique per call, so repeated runs never share
        /// a folder; the test deletes it after reading its files back.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jn-kit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// When several buttons in the main root carry the same text, the last one in query order
        /// is returned; with no match the result is null.
        /// </summary>
        static Button ButtonText(string text)
        {
            return HostSession.MainRoot().Query<Button>().ToList().LastOrDefault(b => b.text == text);
        }

        /// <summary>
        /// Fills the texture row by row: index i gives x = i % w and y = i / w, so with w = 8, i =
        /// 10 is (2, 1). SetPixels32 starts at the bottom row, so y = 0 is the bottom of the
        /// picture.
        /// </summary>
        static Texture2D Solid(int w, int h, Func<int, int, Color32> at)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = at(i % w, i / w);
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>Stands in for brush strokes: the named layer of each submesh gets that submesh's picture.</summary>
        static void Paint(string layer, Func<string, Texture2D> forSubmesh)
        {
            // Asks for one picture per submesh by its display name, so a caller can colour by
            // part. The list is built in submesh index order, the order SetLayerTexturePerSubmesh
            // receives it.
            var engine = ProgramRun.Find<PaintEngine>();
            var layers = ProgramRun.Find<LayerManager>();
            var pictures = new List<Texture>();
            for (int s = 0; s < engine.GetSubmeshCount(); s++) pictures.Add(forSubmesh(engine.GetSubmeshDisplayName(s)));
            layers.SetLayerTexturePerSubmesh(layers.FindLayerByName(layer), pictures);
        }

        static Texture2D Read(string path)
        {
            // The 2x2 size is only a placeholder; LoadImage replaces it with the size of the PNG
            // read from disk.
            var t = new Texture2D(2, 2);
            t.LoadImage(File.ReadAllBytes(path));
            return t;
        }

        /// <summary>The colour most pixels of the rect hold (the trial mark crosses only some of them).</summary>
        static Color32 Majority(Texture2D t, RectInt r)
        {
            Color32[] px = t.GetPixels32();
            // Pixel i of the rect lies at row r.y + i / r.width and column r.x + i % r.width of
            // the full image. For the rect (120, 100, 16, 56) in a 256-wide image, i = 17 is row
            // 101, column 121, index 101 * 256 + 121. Colours are grouped by their four channels,
            // and on a tie the first group met wins.
            return Enumerable.Range(0, r.width * r.height).Select(i => px[(r.y + i / r.width) * t.width + r.x + i % r.width])
                .GroupBy(c => (c.r, c.g, c.b, c.a)).OrderByDescending(g => g.Count()).First().First();
        }

        /// <summary>
        /// Each R6 part gets its own opaque colour, so a template rect's majority colour shows
        /// which part was drawn into it.
        /// </summary>
        static readonly Dictionary<RobloxTemplateMap.Part, Color32> PartColours = new Dictionary<RobloxTemplateMap.Part, Color32>
        {
            { RobloxTemplateMap.Part.Torso, new Color32(200, 30, 30, 255) },
            { RobloxTemplateMap.Part.LeftArm, new Color32(30, 200, 30, 255) },
            { RobloxTemplateMap.Part.RightArm, new Color32(30, 30, 200, 255) },
            { RobloxTemplateMap.Part.LeftLeg, new Color32(200, 200, 30, 255) },
            { RobloxTemplateMap.Part.RightLeg, new Color32(30, 200, 200, 255) },
            { RobloxTemplateMap.Part.Head, new Color32(200, 30, 200, 255) },
        };

        [Fact]
        public void PaintedR6ShirtIsWrittenWithEachPartInItsTemplateRects()
        {
            string dir = TempDir();
            using var run = new ProgramRun();
            ProgramRun.Find<RobloxAvatarController>().forcedResolution = 256;
            Assert.True(run.Do("click tb-new-btn", "click np-roblox-btn", "frames 5"));
            // Each submesh's name is mapped to its part and painted solid in that part's colour.
            Paint("Paint", name => Solid(8, 8, (x, y) => PartColours[RobloxTemplateMap.PartForSubmeshName(name)]));

            ProgramRun.Find<UVPreviewController>().Show();
            Assert.True(run.Do("click uv-roblox-btn"));
            // The save path is given with pick before the Shirt click, which writes shirt.png
            // there.
            run.Do("pick " + Path.Combine(dir, "shirt.png"));
            Assert.True(UserActions.Click(ButtonText("Shirt")));

            Texture2D sheet = Read(Path.Combine(dir, "shirt.png"));
            Directory.Delete(dir, true);
            // The sheet must be 585 by 559. RectToUnity converts each template face rect into
            // texture coordinates for that size before its majority colour is checked.
            Assert.Equal((585, 559), (sheet.width, sheet.height));
            foreach (RobloxTemplateMap.Part part in RobloxTemplateMap.PartsForGarment(RobloxTemplateMap.Garment.Shirt))
                foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
                    Assert.Equal(PartColours[part], Majority(sheet,
                        RobloxTemplateMap.RectToUnity(RobloxTemplateMap.FaceRect(part, face), 585, 559)));
            // Outside every rect the sheet stays clear.
            Assert.Equal(0, sheet.GetPixel(5, 5).a);
        }

        [Fact]
        public void PolytoriaStarterOpensTheShippedAvatarWithItsPartsAndLayers()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do("click tb-new-btn", "click np-polytoria-btn", "frames 30"));

            var avatar = ProgramRun.Find<PolytoriaAvatarController>();
            Assert.True(avatar.IsPolytoriaAvatarLoaded());
            // A negative submesh index counts as a missing part, so each of the six parts must
            // have been found in the shipped avatar.
            foreach (PolytoriaTemplateMap.Part part in new[] { PolytoriaTemplateMap.Part.Head, PolytoriaTemplateMap.Part.Torso,
                PolytoriaTemplateMap.Part.LeftArm, PolytoriaTemplateMap.Part.RightArm, PolytoriaTemplateMap.Part.LeftLeg, PolytoriaTemplateMap.Part.RightLeg })
                Assert.True(avatar.GetPartSubmeshIndex(part) >= 0, part.ToString());
            Assert.True(ProgramRun.Find<LayerManager>().FindLayerByName("Paint") >= 0);
            Assert.StartsWith("Polytoria avatar ready.", HostSession.MainRoot().Q<Label>("status-label").text);
        }

        [Fact]
        public void ScrubbingTheWalkClipPosesTheRig()
        {
            using var run = new ProgramRun();
            ProgramRun.Find<RobloxAvatarController>().forcedResolution = 64;
            Assert.True(run.Do("click tb-new-btn", "click np-roblox-btn", "frames 5"));
            var animation = ProgramRun.Find<ModelAnimationController>();
            Assert.Equal("Walk", animation.ClipName(animation.currentClipIndex));
            Transform rightArm = ProgramRun.Find<RobloxAvatarController>().PartTransform(RobloxTemplateMap.Part.RightArm);
            Transform leftLeg = ProgramRun.Find<RobloxAvatarController>().PartTransform(RobloxTemplateMap.Part.LeftLeg);
            Vector3 restArm = rightArm.localPosition;

            // A quarter into the one-second walk the arms and legs are at the top of their swing.
            UserActions.SetValue(HostSession.MainRoot().Q<Slider>(null, "anim-transport-scrub"), "0.25");
            // At 0.25 of the walk clip the right arm must be within half a degree of 40 degrees
            // about X, and the left leg within half a degree of 35 degrees.
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(40f, Vector3.right), rightArm.localRotation) < 0.5f);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(35f, Vector3.right), leftLeg.localRotation) < 0.5f);
            Assert.NotEqual(restArm, rightArm.localPosition);

            // StopAndRest must put back the exact rest rotation and position that were recorded
            // before scrubbing.
            animation.StopAndRest();
            Assert.Equal(Quaternion.identity, rightArm.localRotation);
            Assert.Equal(restArm, rightArm.localPosition);
        }

        [Fact]
        public void PaintedGrassCardIsExportedAsACardSet()
        {
            string dir = TempDir();
            using var run = new ProgramRun();
            // A paint size already chosen, so the card opens at 256 without asking.
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            Assert.True(run.Do("click tb-new-btn", "click np-grass-btn", "frames 5"));
            // One blade: an opaque green strip up the middle of the card.
            var green = new Color32(40, 160, 40, 255);
            // Only columns 28 to 35 of the 64-pixel card are opaque green; everything else is
            // fully transparent.
            Paint("Paint", _ => Solid(64, 64, (x, y) => x >= 28 && x < 36 ? green : new Color32(0, 0, 0, 0)));

            ProgramRun.Find<GrassExportDialogController>().Show();
            run.Do("pick " + Path.Combine(dir, "blade.png"));
            Assert.True(UserActions.Click(ButtonText("Export...")));

            // Sorting names ordinally keeps the list independent of culture. The README must then
            // name every other file written, and the MTL must point its diffuse map at the base
            // colour PNG.
            string[] files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Assert.Contains("blade_BaseColor.png", files);
            Assert.Contains("blade_README.txt", files);
            Assert.Contains("blade_Quad.obj", files);
            string readme = File.ReadAllText(Path.Combine(dir, "blade_README.txt"));
            Assert.All(files.Where(f => f != "blade_README.txt"), f => Assert.Contains(f, readme));
            Assert.Contains("map_Kd blade_BaseColor.png", File.ReadAllText(Path.Combine(dir, "blade_Quad.mtl")));

            Texture2D baseColor = Read(Path.Combine(dir, "blade_BaseColor.png"));
            Directory.Delete(dir, true);
            Assert.Equal((256, 256), (baseColor.width, baseColor.height));
            // Scaled by four to 256, the strip covers columns 112 to 143, so the checked rect at
            // 120 to 135 lies inside it while column 25 lies well outside and stays clear.
            Assert.Equal(green, Majority(baseColor, new RectInt(120, 100, 16, 56)));
            Assert.Equal(0, baseColor.GetPixel(25, 128).a);
        }

        [Fact]
        public void WeaponFinishIsWrittenAsItsTextFileAndPatternImage()
        {
            string dir = TempDir();
            string obj = Path.Combine(dir, "weapon.obj");
            // The OBJ is a single quad whose UVs span 0 to 1, and its MTL names skin.png, a
            // 256-pixel grey image, as the diffuse map. The dropped model's submesh should
            // therefore open at 256 by 256, which the next lines check.
            File.WriteAllText(obj, "mtllib weapon.mtl\nv -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nusemtl skin\nf 1/1 2/2 3/3 4/4\n");
            File.WriteAllText(Path.Combine(dir, "weapon.mtl"), "newmtl skin\nmap_Kd skin.png\n");
            File.WriteAllBytes(Path.Combine(dir, "skin.png"), Solid(256, 256, (x, y) => new Color32(128, 128, 128, 255)).EncodeToPNG());
            using var run = new ProgramRun();
            Assert.True(run.Do("drop " + obj, "frames 10"));
            Assert.Equal(new Vector2Int(256, 256), ProgramRun.Find<PaintEngine>().GetSubmeshResolution(0));
            var orange = new Color32(230, 120, 20, 255);
            Paint("Layer 1", _ => Solid(8, 8, (x, y) => orange));

            // One Do call runs all three steps in order, so the target path is picked before the
            // export click writes the text file and PNG.
            Assert.True(run.Do("click cs2-finish-btn", "pick " + Path.Combine(dir, "ak_fire.txt"), "click cs2-finish-export-btn"));

            string text = File.ReadAllText(Path.Combine(dir, "ak_fire.txt"));
            // The text file is named from the picked file: its block is keyed "ak_fire" and its
            // pattern line names ak_fire.png beside it.
            Assert.StartsWith("\"ak_fire\"\n{\n\t\"style\"\t\t\"7\"\n\t\"pattern\"\t\t\"ak_fire.png\"\n", text);
            Assert.Contains("\t\"wear_remap_max\"\t\t\"1\"\n}\n", text);
            Texture2D pattern = Read(Path.Combine(dir, "ak_fire.png"));
            Directory.Delete(dir, true);
            // Only a 16-pixel square at the centre of the pattern is checked for the painted
            // orange.
            Assert.Equal(orange, Majority(pattern, new RectInt(pattern.width / 2 - 8, pattern.height / 2 - 8, 16, 16)));
        }

        [Fact]
        public void FinishStyleWithoutTextureWritesOnlyTheTextFile()
        {
            string dir = TempDir();
            // Style 1 is set with its defaults and a reversed wear range, 0.8 down to 0.1.
            var solid = new CS2FinishDefinition();
            solid.ApplyStyleDefaults(1);
            solid.wearMin = 0.8f;
            solid.wearMax = 0.1f;

            // The 4x4 texture is passed, but for this style the result must carry no image path
            // and the folder must hold plain.txt alone.
            CS2FinishExporter.Result result = CS2FinishExporter.Write(solid, new Texture2D(4, 4), dir, "plain");

            Assert.True(result.ok, result.message);
            Assert.Null(result.imagePath);
            Assert.Equal(new[] { "plain.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            string text = File.ReadAllText(result.textPath);
            Directory.Delete(dir, true);
            Assert.DoesNotContain("pattern\"\t", text);
            Assert.Contains("\t\"color1\"\t\t\"179 74 47\"\n", text);
            // A reversed wear range is written low to high.
            Assert.Contains("\t\"wear_remap_min\"\t\t\"0.1\"\n\t\"wear_remap_max\"\t\t\"0.8\"\n", text);
        }

        [Theory]
        [InlineData("Left Arm.001", RobloxTemplateMap.Part.LeftArm)]
        [InlineData("right_leg", RobloxTemplateMap.Part.RightLeg)]
        [InlineData("UpperTorso", RobloxTemplateMap.Part.Torso)]
        [InlineData("HeadMesh", RobloxTemplateMap.Part.Head)]
        [InlineData("HumanoidRootPart", RobloxTemplateMap.Part.None)]
        public void SubmeshNamesFindTheirR6Part(string name, RobloxTemplateMap.Part part)
        {
            // The cases cover a numbered suffix, lower case with an underscore, a prefix before
            // Torso, a suffix after Head, and a name that maps to None.
            Assert.Equal(part, RobloxTemplateMap.PartForSubmeshName(name));
        }
    }
}
