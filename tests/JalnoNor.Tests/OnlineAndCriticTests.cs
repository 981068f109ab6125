/*
 * Checks the program's network features and gated features. These are the online material
 * catalogue read from a local HTTP server, the tutor's offline manual answer, the Art Critic on a
 * program snapshot and on made-up images, the trial watermark on exported textures, and the AI
 * tools switch. The catalogue test finds a free loopback port and serves a canned JSON answer on
 * it from a background thread. It points the catalogue hosts there through the UNITY_HOST_MAP
 * variable and clears that variable afterwards. Shot, Grey and ReadPng build small textures and
 * read written PNGs back, so the critic and watermark tests can compare pixels. Several tests poll
 * frames until a result appears or a limit runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JalnoNor.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>The online catalogue, the Art Critic, the trial watermark and the AI tools gate.</summary>
    public class OnlineAndCriticTests
    {
        /// <summary>
        /// A catalogue answer with two assets: the first has tags, a category, two previews and
        /// three zip downloads, and the second has an empty downloadFolders.
        /// </summary>
        const string AmbientCgAnswer = @"{""foundAssets"": [
            {""assetId"": ""Bricks059"", ""displayName"": ""Bricks 059"", ""tags"": [""brick"", ""wall""], ""displayCategory"": ""Bricks"",
             ""previewImage"": {""64-PNG"": ""https://acg.test/64.png"", ""256-PNG"": ""https://acg.test/256.png""},
             ""downloadFolders"": {""default"": {""downloadFiletypeCategories"": {""zip"": {""downloads"": [
                {""attribute"": ""1K-PNG"", ""downloadLink"": ""https://acg.test/1K-PNG.zip"", ""size"": 900},
                {""attribute"": ""1K-JPG"", ""downloadLink"": ""https://acg.test/1K-JPG.zip"", ""size"": 300},
                {""attribute"": ""2K-PNG"", ""downloadLink"": ""https://acg.test/2K-PNG.zip"", ""size"": 2000}]}}}}},
            {""assetId"": ""Wood001"", ""displayName"": ""Wood 001"", ""downloadFolders"": {}}]}";

        [Fact]
        public void CatalogueIsReadFromTheSitesAnswerWhenTheWindowOpens()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped so
            // HttpListener can take that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            var serving = new Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    // Stopping the HttpListener makes GetContext throw, and either exception ends
                    // the serving thread.
                    try { c = http.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    // Only the full_json path gets the canned answer; any other request, such as
                    // one for the second host, gets an empty JSON object.
                    bool acg = c.Request.Url.AbsolutePath.StartsWith("/api/v2/full_json");
                    byte[] body = Encoding.UTF8.GetBytes(acg ? AmbientCgAnswer : "{}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true };
            serving.Start();
            // Maps both catalogue hosts to the local server for this program run.
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", "ambientcg.com=127.0.0.1:" + port + ";api.polyhaven.com=127.0.0.1:" + port);
            try
            {
                using var run = new ProgramRun();
                Assert.True(run.Do("click online-materials-btn"));
                var catalog = ProgramRun.Find<OnlineMaterialCatalog>();
                // Waits up to 200 rounds of 10 ms plus one frame each for the catalogue to finish
                // loading.
                for (int i = 0; i < 200 && !catalog.loaded; i++)
                {
                    Thread.Sleep(10);
                    run.Do("frames 1");
                }

                // The asset with no downloads is left out, so only Bricks059 remains.
                OnlineAsset bricks = catalog.assets.Single();
                Assert.Equal(("ambientCG", "Bricks059", "Bricks 059"), (bricks.provider, bricks.id, bricks.title));
                // The display category comes after the asset's own tags.
                Assert.Equal(new[] { "brick", "wall", "Bricks" }, bricks.tags);
                // The 256-pixel preview becomes the thumbnail rather than the 64-pixel one.
                Assert.Equal("https://acg.test/256.png", bricks.thumbnailUrl);
                // One archive per size, JPG preferred over PNG.
                Assert.Equal(new[] { "1K https://acg.test/1K-JPG.zip", "2K https://acg.test/2K-PNG.zip" },
                    bricks.offers.Select(o => o.resolution + " " + o.archiveUrl));
                // Searching by tag and provider returns the very same asset object.
                Assert.Same(bricks, catalog.Search("brick", "ambientCG").Single());
                // The status line counts assets per provider; the other host's empty answer gives
                // 0.
                Assert.Equal("ambientCG 1, Poly Haven 0", catalog.StatusLine());
            }
            finally
            {
                // Done in finally so later runs are not redirected even when an assertion fails.
                Environment.SetEnvironmentVariable("UNITY_HOST_MAP", null);
                http.Stop();
            }
        }

        [Fact]
        public void TutorWithNoNetworkAnswersFromTheShippedManual()
        {
            using var run = new ProgramRun();
            Assert.True(run.Do("click tutor-button"));
            VisualElement window = HostSession.MainRoot().Q("tutor-window");
            UserActions.SetValue(window.Q<TextField>(), "How do I export my textures?");
            Assert.True(run.Do("click tutor-send-btn"));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Joins every label in the transcript; the loop polls two frames at a time, for up to
            // 20 seconds, until the manual's answer shows.
            string Transcript() => string.Join("\n", window.Q("tutor-transcript").Query<Label>().ToList().Select(l => l.text));
            while (!Transcript().Contains("From the manual:") && clock.Elapsed < TimeSpan.FromSeconds(20)) run.Do("frames 2");

            string said = Transcript();
            Assert.Contains("From the manual:", said);
            // The answer must quote the manual's passages on exporting.
            Assert.Contains("Or take the finished work", said);
            Assert.Contains("Export writes out just the results", said);
        }

        [Fact]
        public void AnalyzeInTheProgramRunsTheCriticOnTheViewSnapshot()
        {
            string obj = Path.Combine(Path.GetTempPath(), "jn-critic-" + Guid.NewGuid().ToString("N") + ".obj");
            // A 2 by 2 quad with UVs, written to a temp file and deleted once it has loaded.
            File.WriteAllText(obj, "v -1 -1 0\nv 1 -1 0\nv 1 1 0\nv -1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\n");
            using var run = new ProgramRun();
            ProgramRun.Find<PaintEngine>().paintResolutionOverride = 256;
            // Loads the quad, opens the critic panel and presses Analyze in one series of
            // commands.
            Assert.True(run.Do("drop " + obj, "frames 10", "click art-critic-btn", "click art-critic-analyze-btn"));
            File.Delete(obj);

            var critic = ProgramRun.Find<ArtCriticController>();
            Assert.True(critic.hasRun);
            // The capture keeps a lit snapshot even when the reading from it is invalid.
            Assert.NotNull(ProgramRun.Find<ArtCriticCapture>().litShot);
            // The stand-in camera draws nothing, so the snapshot holds no model pixels and the panel says so.
            Assert.False(critic.lit.valid);
            Assert.Contains(JalnoNor.Host.HostSession.MainRoot().Query<Label>().ToList(),
                l => l.text == critic.lit.invalidReason && l.text.StartsWith("The model barely shows"));
        }

        /// <summary>A 64 x 64 snapshot: flat grey, 3-pixel black and white stripes, or a model of 100 pixels.</summary>
        static Texture2D Shot(string kind)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++)
            {
                // Row-major layout: index i is column i % 64 and row i / 64.
                int x = i % 64, y = i / 64;
                // Stripes change every three columns: x 0 to 2 is black, 3 to 5 white, and so on.
                byte v = kind == "stripes" ? (byte)(x / 3 % 2 == 0 ? 0 : 255) : (byte)128;
                // The tiny shot is transparent outside a 10 by 10 corner, which leaves 100 opaque
                // pixels.
                px[i] = new Color32(v, v, v, (byte)(kind == "tiny" && (x >= 10 || y >= 10) ? 0 : 255));
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        [Theory]
        [InlineData("flat", "Compressed value range|Values clustered")]
        [InlineData("stripes", "Strongest contrast|Edges nearly all hard|Detail everywhere")]
        [InlineData("tiny", "")]
        public void CriticFindingsFollowTheMeasuredImage(string kind, string titles)
        {
            // Measure reads the texture directly, with no program run.
            ArtCriticReading lit = ArtCriticController.Measure(Shot(kind), "the lit view");
            // The 100-pixel model is too small to read, and it yields no findings at all.
            Assert.Equal(kind != "tiny", lit.valid);
            // Findings are built from the lit reading alone and compared by their titles in order.
            Assert.Equal(titles, string.Join("|", ArtCriticFindings.Build(lit, null).Select(f => f.title)));
            if (kind == "stripes")
            {
                // Black and white stripes span almost the whole value range.
                Assert.InRange(lit.effectiveRange, 95f, 100f);
                Assert.Equal("toward the bottom left of the frame", lit.focalWhere);
            }
        }

        static Texture2D Grey(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Every pixel has the same colour with alpha 200, so a change made by the export shows
            // in RGB while alpha can be checked on its own.
            t.SetPixels32(Enumerable.Repeat(new Color32(90, 120, 150, 200), size * size).ToArray());
            t.Apply();
            return t;
        }

        static Color32[] ReadPng(string path)
        {
            // LoadImage resizes the 2 by 2 texture to the PNG's own size.
            var t = new Texture2D(2, 2);
            t.LoadImage(File.ReadAllBytes(path));
            return t.GetPixels32();
        }

        [Fact]
        public void ExportFromThisUnregisteredCopyCarriesTheTrialMark()
        {
            string file = Path.Combine(Path.GetTempPath(), "jn-mark-" + Guid.NewGuid().ToString("N") + ".png");
            using var run = new ProgramRun();
            // A fresh run is unregistered, so its exports get the mark.
            Assert.False(ProgramRun.Find<RegistrationManager>().IsRegistered());
            Texture2D painted = Grey(256);

            // The pick queues the path that the single-texture export writes to.
            run.Do("pick " + file);
            ProgramRun.Find<TextureExporter>().ExportSingleTexture(painted, "paint");

            Color32[] written = ReadPng(file);
            File.Delete(file);
            // The written copy must have pixels both lighter and darker than the grey, so the mark
            // both lightens and darkens.
            Assert.Contains(written, p => p.r > 90 && p.g > 120 && p.b > 150);
            Assert.Contains(written, p => p.r < 90 && p.g < 120 && p.b < 150);
            // Alpha stays 200 on every pixel.
            Assert.All(written, p => Assert.Equal(200, p.a));
            // The mark goes on the written copy, not on the painting.
            Assert.All(painted.GetPixels32(), p => Assert.Equal(new Color32(90, 120, 150, 200), p));
        }

        [Theory]
        [InlineData("path")]
        [InlineData("folder")]
        public void EveryExportRouteMarksTheWholeImage(string route)
        {
            string dir = Path.Combine(Path.GetTempPath(), "jn-mark-" + Guid.NewGuid().ToString("N"));
            // A bare exporter on its own object, with only a watermark component added.
            var exporter = new GameObject("export").AddComponent<TextureExporter>();
            // No registration manager to ask counts as unregistered.
            exporter.trialWatermark = exporter.gameObject.AddComponent<TrialWatermark>();
            // The path route writes one texture to a file; the folder route exports a list into a
            // folder under the stem m.
            if (route == "path") Assert.True(exporter.WriteTextureToPath(Grey(256), Path.Combine(dir, "m.png")));
            else exporter.ExportTexturesToFolder(new System.Collections.Generic.List<Texture2D> { Grey(256) }, "m", dir);

            // Either route must leave exactly one file in the folder.
            Color32[] written = ReadPng(Directory.GetFiles(dir).Single());
            Directory.Delete(dir, true);
            UnityEngine.Object.DestroyImmediate(exporter.gameObject);
            // Rows of the mark run across every quarter of the image, top to bottom.
            for (int quarter = 0; quarter < 4; quarter++)
                Assert.Contains(written.Skip(quarter * 64 * 256).Take(64 * 256), p => p.r != 90);
        }

        [Fact]
        public void AiToolsStayHiddenUntilSwitchedOnInSettings()
        {
            using var run = new ProgramRun();
            VisualElement keyButton = JalnoNor.Host.HostSession.MainRoot().Q("nano-key-btn");
            // A fresh run starts with the AI tools off and the key button hidden.
            Assert.False(AiUnlock.IsEnabled());
            Assert.Equal(DisplayStyle.None, keyButton.style.display.value);

            // Switching the settings toggle on shows the button, and switching it off hides it
            // again.
            Assert.True(run.Do("set ai-tools-toggle true"));
            Assert.True(AiUnlock.IsEnabled());
            Assert.Equal(DisplayStyle.Flex, keyButton.style.display.value);

            Assert.True(run.Do("set ai-tools-toggle false"));
            Assert.False(AiUnlock.IsEnabled());
            Assert.Equal(DisplayStyle.None, keyButton.style.display.value);
        }

        [Fact]
        public void WhileOffTheAiBrushDisarmsAndTheImageClientSendsNothing()
        {
            using var run = new ProgramRun();
            var brush = ProgramRun.Find<NanoBananaBrushController>();
            // Arming the brush while the tools are off is undone within one frame.
            brush.SetActive(true);
            run.Do("frames 1");
            Assert.False(brush.nanoBrushActive);

            string error = null;
            // The callback gets the refusal reason, and the refused request must not leave the
            // client busy.
            ProgramRun.Find<NanoBananaClient>().Send(Grey(8), null, "a red door", (tex, why) => error = why);
            Assert.Equal("The AI tools are switched off. Turn them on in Settings > AI TOOLS.", error);
            Assert.False(ProgramRun.Find<NanoBananaClient>().busy);
        }
    }
}
