/*
 * End-to-end tests of the updater: each test starts from empty install, desktop and served
 * folders, publishes a release with Serve, runs Update and checks the files, shortcut and
 * started.txt left behind. Serve writes manifest.json and a release zip under served/main and
 * starts the HttpListener once per test. ServeFiles answers requests from that folder on a
 * background task until the listener closes. Tests share fixed folders, a fixed port and
 * process-wide console and environment settings, so parallel runs are disabled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Updater.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    // Runs AutoUpdaterMain.Update as Program does, with this assembly's Config.json: the release server is an
    // HttpListener over the folder "served", the product is installed under "install/Product".
    public class UpdaterTests : IDisposable
    {
        private const string Config = "Updater.Tests.Config.json";
        private const string MainFolder = "install/Product";
        private readonly string _desktop = Path.GetFullPath("desktop");
        private readonly string _served = Path.GetFullPath("served");
        private HttpListener _server;

        /// <summary>
        /// xUnit builds a new instance for every test, so this cleanup runs before each one.
        /// </summary>
        public UpdaterTests()
        {
            foreach (var folder in new[] { "install", _desktop, _served })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            Directory.CreateDirectory(_desktop);
            // The tests look for the desktop shortcut in _desktop, so the desktop folder is
            // pointed there through this variable.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _desktop);
            // An empty reader makes any console read see end of input at once instead of waiting
            // for a user.
            Console.SetIn(new StringReader(""));
        }

        public void Dispose()
        {
            // A test that never calls Serve has no listener; closing one also makes GetContext
            // throw, which ends ServeFiles.
            _server?.Close();
        }

        /// <summary>
        /// For example, "1.0" gives install/Product/Product_v1.0.
        /// </summary>
        private static string VersionFolder(string version) => Path.Combine(MainFolder, "Product_v" + version);

        private void Serve(string version)
        {
            var releases = Path.Combine(_served, "main", "releases");
            Directory.CreateDirectory(releases);
            File.WriteAllText(Path.Combine(_served, "main", "manifest.json"), $"{{ \"version\": \"{version}\" }}");

            var zip = Path.Combine(releases, $"Product_v{version}.zip");
            // ZipArchiveMode.Create fails on an existing file, and a second Serve of the same
            // version would leave one; File.Delete does not throw when the file is absent.
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Product.exe and Updater.exe are copied from the test's working folder, so both
                // builds must be present there.
                archive.CreateEntryFromFile("Product.exe", "Product.exe");
                archive.CreateEntryFromFile("Updater.exe", "Updater.exe");
                archive.CreateEntry("favicon.ico");
                using (var script = new StreamWriter(archive.CreateEntry("install_prerequisites.ps1").Open()))
                {
                    // The script leaves prerequisites.log beside itself, which is how the first
                    // test proves that it ran.
                    script.Write("Set-Content \"$PSScriptRoot/prerequisites.log\" ran");
                }
            }

            // NewVersionReplacesTheOldOne calls Serve twice, and the second call reuses the
            // running listener on the same port.
            if (_server == null)
            {
                _server = new HttpListener();
                _server.Prefixes.Add("http://localhost:8643/");
                _server.Start();
                Task.Run(() => ServeFiles(_server));
            }
        }

        private void ServeFiles(HttpListener server)
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // After Close, GetContext throws, and returning here ends the background task.
                    context = server.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // A request for /main/manifest.json maps to served/main/manifest.json.
                var file = Path.Combine(_served, context.Request.Url.AbsolutePath.TrimStart('/'));
                context.Response.KeepAlive = false;
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // An absent file gives a 404, which MissingReleaseZipEndsInUnzipFailed relies
                    // on.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private static Task<bool> Update() => AutoUpdaterMain.Update(typeof(UpdaterTests), Config);

        private static void AssertStarted(string version)
        {
            var started = Path.Combine(VersionFolder(version), "started.txt");
            // Polls for up to 100 × 200 ms = 20 s, because the launched product writes started.txt
            // on its own.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(File.Exists(started), "the product did not start from " + VersionFolder(version));
            // Deleting the marker means a later check of the same version needs a fresh start.
            File.Delete(started);
        }

        private async Task Install(string version)
        {
            Serve(version);
            Assert.True(await Update());
            AssertStarted(version);
        }

        [Fact]
        public async Task FirstInstallUnzipsRecordsReplacesTheShortcutRunsPrerequisitesAndStarts()
        {
            File.WriteAllText(Path.Combine(_desktop, "Product.appref-ms"), "");

            await Install("1.0");

            // The expected text includes the two spaces after the colon, so this check also
            // depends on the file's exact formatting.
            Assert.Contains("\"currentVersion\":  \"1.0\"", File.ReadAllText(Path.Combine(MainFolder, "latest.json")));
            Assert.False(File.Exists(Path.Combine(_desktop, "Product.appref-ms")));
            Assert.True(File.Exists(Path.Combine(VersionFolder("1.0"), "prerequisites.log")));
            Assert.True(File.Exists(Path.Combine(MainFolder, "favicon.ico")));
            var launcher = Path.Combine(MainFolder, "Updater.exe");
            Assert.True(File.Exists(launcher));
            Assert.Contains("TargetPath=" + launcher, File.ReadAllText(Path.Combine(_desktop, "Product.lnk")));
        }

        [Fact]
        public async Task InstalledVersionStartsWithoutADownload()
        {
            await Install("1.0");
            // With the zip gone, a successful run shows that the installed copy started without a
            // download.
            File.Delete(Path.Combine(_served, "main", "releases", "Product_v1.0.zip"));

            Assert.True(await Update());
            AssertStarted("1.0");
        }

        [Fact]
        public async Task NewVersionReplacesTheOldOne()
        {
            await Install("1.0");

            await Install("2.0");

            Assert.False(Directory.Exists(VersionFolder("1.0")));
            Assert.Contains("\"2.0\"", File.ReadAllText(Path.Combine(MainFolder, "latest.json")));
        }

        [Fact]
        public async Task WithoutServerOrManifestVersionTheRecordedVersionStarts()
        {
            await Install("1.0");
            // The manifest now has no version; the first update is made with the server up, the
            // second after it is closed.
            File.WriteAllText(Path.Combine(_served, "main", "manifest.json"), "{ \"name\": \"Product\" }");

            Assert.True(await Update());
            AssertStarted("1.0");
            _server.Close();

            Assert.True(await Update());
            AssertStarted("1.0");
        }

        [Fact]
        public async Task MissingReleaseZipEndsInUnzipFailed()
        {
            Serve("1.0");
            File.Delete(Path.Combine(_served, "main", "releases", "Product_v1.0.zip"));
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to look for the failure message, and the finally block
            // restores it for later tests.
            Console.SetOut(output);
            try
            {
                Assert.False(await Update());
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Unzip failed", output.ToString());
            Assert.False(Directory.Exists(VersionFolder("1.0")));
        }

        [Fact]
        public async Task FailingPrerequisitesScriptMakesCheckFalse()
        {
            Assert.True(await ConfigManager.LoadConfiguration(typeof(UpdaterTests).Assembly, Config));
            Directory.CreateDirectory("prerequisites");
            // The script exits with code 3, and the test expects that non-zero exit to make Check
            // return false.
            File.WriteAllText(Path.Combine("prerequisites", "install_prerequisites.ps1"), "exit 3");

            Assert.False(PrerequisiteChecker.Check("prerequisites"));
        }

        [Fact]
        public async Task ConfigurationWithoutResourceOrRequiredKeyStopsTheUpdate()
        {
            // Each name stands for a configuration that the update must refuse: one is a resource
            // name that cannot be loaded, the other lacks a required key.
            Assert.False(await AutoUpdaterMain.Update(typeof(UpdaterTests), "Updater.Tests.Missing.json"));
            Assert.False(await AutoUpdaterMain.Update(typeof(UpdaterTests), "Updater.Tests.NoBranch.json"));
        }
    }
}
