using System;
using System.IO;
using System.Reflection;
using IXNORIA;
using Xunit;

namespace NorvoLia.Tests
{
    public class LauncherTests
    {
        private static T CallPrivate<T>(string name, object[] args)
        {
            var method = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            return (T)method.Invoke(null, args);
        }

        [Fact]
        public void PlayerNameMustBeRoleplayName()
        {
            var args = new object[] { "Carlos_Perez", null };
            Assert.True(CallPrivate<bool>("TryValidatePlayerName", args));
            foreach (var bad in new[] { "", "Ab", "carlos" })
            {
                args = new object[] { bad, null };
                Assert.False(CallPrivate<bool>("TryValidatePlayerName", args));
                Assert.False(string.IsNullOrEmpty((string)args[1]));
            }
        }

        [Fact]
        public void GamePathResolvesFolderOrExeAndRefusesOtherFolders()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvolia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var args = new object[] { dir, null, null, null };
                Assert.False(CallPrivate<bool>("TryResolveGamePath", args));
                Assert.Contains("gta_sa.exe", (string)args[3]);

                string exe = Path.Combine(dir, "gta_sa.exe");
                File.WriteAllText(exe, "x");
                args = new object[] { exe, null, null, null };
                Assert.True(CallPrivate<bool>("TryResolveGamePath", args));
                Assert.Equal(exe, args[1]);
                Assert.Equal(dir, args[2]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BlockedModFilesAreRefusedBeforeLaunch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvolia-mods-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var args = new object[] { dir, null };
                Assert.False(CallPrivate<bool>("IsGameBlockedByMods", args));
                File.WriteAllText(Path.Combine(dir, "inyector.bat"), "x");
                Assert.True(CallPrivate<bool>("IsGameBlockedByMods", args));

                // The play chain's integrity scan reports executables with a blocked name too.
                File.WriteAllText(Path.Combine(dir, "agent.exe"), "x");
                var found = GameIntegrityScanner.ScanGameDirectory(dir, new HashDatabase());
                Assert.Contains(found, r => r.RelativePath == "agent.exe" && r.IsBlocked);
            }
            finally { Directory.Delete(dir, true); }
        }
    

        [Fact]
        public void GameExitIsAwaitedWithoutHoldingTheCaller()
        {
            var form = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            typeof(MainForm).GetField("_launcherClosing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, 1);
            using (var game = System.Diagnostics.Process.Start("sleep", "3"))
            {
                var monitor = (System.Threading.Tasks.Task)typeof(MainForm).GetMethod("MonitorGameExitAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { game, Path.GetTempPath(), DateTime.UtcNow, false });
                Assert.False(monitor.IsCompleted);
                game.Kill();
                Assert.True(monitor.Wait(5000));
            }
        }

        [Fact]
        public void FileManifestIsAcceptedOnlyWithItsSignature()
        {
            var service = typeof(MainForm).Assembly.GetType("IXNORIA.GameFileUpdateService");
            var manifestType = service.GetNestedType("Manifest", BindingFlags.NonPublic);
            var verify = service.GetMethod("VerifyManifestSignature", BindingFlags.NonPublic | BindingFlags.Static);
            string hash = new string('a', 64);
            string sig = IXNORIA.Services.LauncherProofBuilder.ComputeHmacSha256Hex(Secrets.LauncherProofSecret, "cef/libcef.dll|" + hash.ToUpperInvariant() + Environment.NewLine);
            object Manifest(string signature) => Newtonsoft.Json.JsonConvert.DeserializeObject(
                "{\"files\":[{\"path\":\"cef/libcef.dll\",\"sha256\":\"" + hash + "\"}],\"sig\":\"" + signature + "\"}", manifestType);

            Assert.True((bool)verify.Invoke(null, new[] { Manifest(sig) }));
            Assert.False((bool)verify.Invoke(null, new[] { Manifest(sig.Replace('A', 'B').Replace('1', '2')) }));
            Assert.False((bool)verify.Invoke(null, new[] { Manifest("") }));
        }

        [Fact]
        public void PackageExtractsIntoItsFolderAndNeverOverwritesADifferentFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvolia-pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string Zip(string name, params string[] entries)
            {
                string path = Path.Combine(dir, name);
                using (var zip = new System.IO.Compression.ZipArchive(File.Create(path), System.IO.Compression.ZipArchiveMode.Create))
                    foreach (string entry in entries)
                        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("official " + entry);
                return path;
            }
            object[] Extract(string archive, string target) => new object[]
            {
                archive, target, CallPrivate<object>("AnalyzePackageLayout", new object[] { archive, target }),
                System.Threading.CancellationToken.None, null, null
            };
            try
            {
                string package = Zip("gta.zip", "gta_sa.exe", "models/gta3.img");
                string game = Path.Combine(dir, "game");
                CallPrivate<object>("ExtractPackageDirectlySafely", Extract(package, game));
                Assert.Equal("official gta_sa.exe", File.ReadAllText(Path.Combine(game, "gta_sa.exe")));
                Assert.True(File.Exists(Path.Combine(game, "models", "gta3.img")));
                CallPrivate<object>("ExtractPackageDirectlySafely", Extract(package, game));

                File.WriteAllText(Path.Combine(game, "gta_sa.exe"), "mine");
                var refused = Assert.Throws<TargetInvocationException>(() => CallPrivate<object>("ExtractPackageDirectlySafely", Extract(package, game)));
                Assert.IsType<IOException>(refused.InnerException);
                Assert.Equal("mine", File.ReadAllText(Path.Combine(game, "gta_sa.exe")));

                string unsafePackage = Zip("evil.zip", "../evil.txt");
                refused = Assert.Throws<TargetInvocationException>(() => CallPrivate<object>("AnalyzePackageLayout", new object[] { unsafePackage, game }));
                Assert.IsType<InvalidDataException>(refused.InnerException);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void WebUiPageIsExtractedForTheWebView()
        {
            string data = Path.Combine(Path.GetTempPath(), "norvolia-ui-" + Guid.NewGuid().ToString("N"));
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                var form = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
                // SetDllDirectory, the step after the extraction, exists only on Windows.
                try { typeof(MainForm).GetMethod("PrepareWebUiResources", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null); }
                catch (TargetInvocationException e) when (e.InnerException is DllNotFoundException || e.InnerException is EntryPointNotFoundException) { }
                string dir = (string)typeof(MainForm).GetField("_webUiDirectory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.StartsWith(data, dir);
                string web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web");
                foreach (string name in new[] { "index.html", "app.js", "style.css", "noticias.json", "hero_bg.png" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(web, name)), File.ReadAllBytes(Path.Combine(dir, name)));
                Assert.True(new FileInfo(Path.Combine(dir, "WebView2Loader.dll")).Length > 0);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
