/*
 * Runs a local HTTP service on a free loopback port for the whole test class, serving files laid
 * out under a temporary folder by host and path. Each test writes its responses with Put, then
 * points the program's service hosts at that port through an environment variable, or at a port
 * with no listener to imitate being offline. A ProgramRun is started only after that mapping is
 * set. The test then drives the UI and polls frame by frame with Until until the background
 * request settles. Dispose on the test class clears the mapping after every test, because the
 * variable is shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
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
    /// <summary>The stand-in web services (stubs/Services), in this process, once for the class.</summary>
    public sealed class ServicesFixture : IDisposable
    {
        /// <summary>
        /// Unique per fixture, so parallel or repeated runs never share files; the subfolders
        /// "files" and "reports" are passed to the server.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "jn-services-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = ServicesTests.FreePort();
        readonly JalnoNor.Services.ServiceServer server;

        public ServicesFixture()
        {
            // The server is given the same "files" folder that Put writes into, so a file put at
            // "host/path" is found there by the server.
            server = new JalnoNor.Services.ServiceServer(Port, Path.Combine(Root, "files"), Path.Combine(Root, "reports"));
        }

        /// <summary>
        /// Text is stored as UTF-8 bytes.
        /// </summary>
        public void Put(string hostAndPath, string text) => Put(hostAndPath, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Creates any missing folders and overwrites an existing file, so a later test can replace
        /// what an earlier one put. For example, "updates.example/latest.txt" lands at
        /// Root/files/updates.example/latest.txt.
        /// </summary>
        public void Put(string hostAndPath, byte[] bytes)
        {
            string file = Path.Combine(Root, "files", hostAndPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        public void Dispose()
        {
            // The server is disposed before its folder is removed; the Exists check lets Dispose
            // pass when nothing ever created the folder, since Directory.Delete throws on a
            // missing path.
            server.Dispose();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit builds one ServicesFixture for the class but a new ServicesTests per test, so this
    /// Dispose runs after each test.
    /// </summary>
    public sealed class ServicesTests : IClassFixture<ServicesFixture>, IDisposable
    {
        readonly ServicesFixture services;

        public ServicesTests(ServicesFixture fixture)
        {
            services = fixture;
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port, which is read back and
        /// released for reuse.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Sends the program's hosts to the running server, or to a port where nothing answers.</summary>
        void MapHosts(bool online)
        {
            string to = "=127.0.0.1:" + (online ? services.Port : FreePort()) + ";";
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", "www.store-host.example" + to + "updates.example" + to
                + "api.polyhaven.com" + to + "dl.polyhaven.org" + to + "ambientcg.com" + to + "tutor.jalnonor.example" + to);
        }

        public void Dispose()
        {
            // The variable is process-wide, so clearing it keeps the next test from inheriting
            // this test's mapping.
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", null);
        }

        /// <summary>Runs frames until the condition holds (requests finish on other threads) or 20 s pass.</summary>
        internal static bool Until(ProgramRun run, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so a condition that already holds
            // returns true without running a frame.
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20)) return false;
                // Each pass runs one frame and then sleeps 10 ms; after 20 s it returns false, so
                // the assertion fails instead of hanging.
                run.Do("frames 1");
                Thread.Sleep(10);
            }
            return true;
        }

        [Theory]
        [InlineData(true, "The licence server did not accept this activation code.")]
        [InlineData(false, "Could not reach the server. Check your internet connection.")]
        public void LicenceActivationIsRefusedAndTheProgramStaysUnregistered(bool online, string said)
        {
            MapHosts(online);
            using var run = new ProgramRun();
            ProgramRun.Find<RegistrationPanelController>().Open();
            Button activate = HostSession.MainRoot().Query<Button>().ToList().Find(b => b.text == "Activate");
            // Climbs three parents from the Activate button to the panel that holds both text
            // fields, so this depends on that nesting.
            VisualElement body = activate.parent.parent.parent;
            var fields = body.Query<TextField>().ToList();
            // The fields are taken in tree order: the first gets the e-mail address and the second
            // gets the code.
            UserActions.SetValue(fields[0], "buyer@example.com");
            UserActions.SetValue(fields[1], "12345");
            UserActions.Click(activate);

            // The button reading "Activate" again is taken as the sign that the request has
            // finished.
            Assert.True(Until(run, () => activate.text == "Activate"));
            Assert.Contains(body.Query<Label>().ToList(), l => l.text == said);
            // Neither the server's refusal nor an unreachable server may register the program or
            // leave a cached licence behind.
            Assert.False(ProgramRun.Find<RegistrationManager>().IsRegistered());
            Assert.False(ProgramRun.Find<RegistrationManager>().HasCachedLicense());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlineMaterialsPanelListsAndDownloadsAMaterialFromTheFolder(bool online)
        {
            // The asset list holds one asset; its file listing points a 1k PNG at a host that
            // MapHosts routes to the server.
            services.Put("api.polyhaven.com/assets", "{\"test_rock\":{\"name\":\"Test Rock\",\"tags\":[\"rock\"]}}");
            services.Put("api.polyhaven.com/files/test_rock",
                "{\"Diffuse\":{\"1k\":{\"png\":{\"url\":\"https://dl.polyhaven.org/file/rock_diff_1k.png\",\"size\":80}}}}");
            services.Put("dl.polyhaven.org/file/rock_diff_1k.png", new Texture2D(2, 2).EncodeToPNG());
            MapHosts(online);
            using var run = new ProgramRun();
            var catalog = ProgramRun.Find<OnlineMaterialCatalog>();
            Assert.True(run.Do("click online-materials-btn"));
            // The catalogue is awaited in both cases; loading counts as finished even when the
            // services could not be reached.
            Assert.True(Until(run, () => catalog.loaded));
            VisualElement root = HostSession.MainRoot();
            Label footer = root.Q<Label>("online-footer");
            if (!online)
            {
                Assert.Empty(catalog.assets);
                Assert.Equal("ambientCG and Poly Haven could not be reached, so those materials are missing.", footer.text);
                return;
            }

            // Takes the first element with the class "online-tile"; its name is not matched,
            // because null is passed.
            VisualElement tile = root.Q<VisualElement>(null, "online-tile");
            Assert.Equal("Test Rock", tile.Q<Label>().text);
            UserActions.Click(tile);
            // Clicking the tile fetches the asset's file listing, which fills in its offers.
            Assert.True(Until(run, () => catalog.assets[0].offers.Count > 0));
            UserActions.Click(root.Q("online-apply-btn"));
            // The footer text is passed as the failure message to show what the downloader
            // reported instead.
            Assert.True(Until(run, () => footer.text.StartsWith("Test Rock is ready")), footer.text);
            Assert.True(ProgramRun.Find<OnlineMaterialDownloader>().IsCached(catalog.assets[0], "1K"));
        }

        [Fact]
        public void TutorQuestionTypedIntoItsFieldIsAnsweredByTheService()
        {
            MapHosts(true);
            using var run = new ProgramRun();
            Assert.True(run.Do("click tutor-button"));
            VisualElement window = HostSession.MainRoot().Q("tutor-window");
            Vector2 field = window.Q<TextField>().worldBound.center;
            // Panel coordinates grow downward and mouse coordinates grow upward, so y is flipped
            // against the screen height. Invariant formatting keeps the decimal point a dot in
            // every culture.
            Assert.True(run.Do(FormattableString.Invariant($"mouse {field.x} {Screen.height - field.y}"), "press", "release",
                "type \"How do I bake AO?\"", "key Return"));
            string Transcript() => string.Join("\n", window.Q("tutor-transcript").Query<Label>().ToList().ConvertAll(l => l.text));

            // The transcript is rebuilt from every label on each poll, so it includes the question
            // and the reply as they arrive.
            Assert.True(Until(run, () => Transcript().Contains("This is the local tutor stand-in")), Transcript());
            Assert.Contains("How do I bake AO?", Transcript());
            // The field is emptied once the question has been sent.
            Assert.Equal("", window.Q<TextField>().value);
        }

        [Theory]
        [InlineData(true, "Version 99.1 is available. You have ")]
        [InlineData(false, "Check failed: Cannot connect to destination host")]
        public void UpdateCheckReportsTheVersionInTheManifest(bool online, string said)
        {
            // The manifest is written as "key = value" lines; the test expects the version and
            // notes to be read from it.
            services.Put("updates.example/latest.txt", "version = 99.1\nnotes = Faster brushes.\n");
            MapHosts(online);
            using var run = new ProgramRun();
            var checker = ProgramRun.Find<UpdateChecker>();
            // Opens Settings, then the Update section, then presses Check Now.
            Assert.True(run.Do("click settings-mode-btn", "click section-update/Update", "click \"Check Now\""));
            Assert.True(Until(run, () => checker.hasResult));
            Assert.True(checker.lastCheckWasUserInitiated);
            Assert.StartsWith(said, checker.StatusLine());
            VisualElement root = HostSession.MainRoot();
            // The welcome window's update row is shown only when the check reached a newer
            // version.
            Assert.Equal(online, root.Q("welcome-update-row").style.display.value == DisplayStyle.Flex);
            if (online) Assert.Equal("JalnoNor 99.1 is available. Faster brushes.", root.Q<Label>("welcome-update-label").text);
        }

        [Fact]
        public void UpdateCheckAtStartReadsTheManifestAndTheWelcomeWindowTellsOfIt()
        {
            services.Put("updates.example/latest.txt", "version = 99.3\nnotes = Quicker bakes.\n");
            MapHosts(true);
            using var run = new ProgramRun();
            var checker = ProgramRun.Find<UpdateChecker>();
            // No click is made: 240 frames give the check that runs at start time a chance to
            // begin before polling.
            run.Do("frames 240");
            Assert.True(Until(run, () => checker.hasResult));

            // The result comes from the start-time check, not from the user.
            Assert.False(checker.lastCheckWasUserInitiated);
            VisualElement root = HostSession.MainRoot();
            Assert.Equal("JalnoNor 99.3 is available. Quicker bakes.", root.Q<Label>("welcome-update-label").text);
            Assert.StartsWith("JalnoNor 99.3 is available (you have ", root.Q<Label>("status-label").text);
        }
    }
}
