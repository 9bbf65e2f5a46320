using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AlmeNix.Tests
{
    // Starts the built setup and uninstaller under Mono, as a user starts them, each with HOME and
    // TMPDIR in a temp folder. No WebView2 runtime exists here, so they take the plain path.
    public class SetupTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string home = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        static readonly Config Cfg = Config.Load();
        readonly string product = Cfg.ProductName, exe = Cfg.ExeName;

        public SetupTests() { Directory.CreateDirectory(Path.Combine(home, "tmp")); }
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        string InstallDir { get { return Path.Combine(home, ".local", "share", "Programs", product); } }
        string Logs { get { return Path.Combine(home, ".config", product, "logs"); } }

        internal static Process Start(string exe, string args, string home)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            psi.EnvironmentVariables["MONO_PATH"] = Bin;
            return Process.Start(psi);
        }

        int RunSetup()
        {
            using (var p = Start(Path.Combine(Bin, "PelrenorERPSetup.exe"), "", home))
            {
                Assert.True(p.WaitForExit(60000), "setup did not finish");
                return p.ExitCode;
            }
        }

        [Fact]
        public void SetupWithoutWebView2RunsTheInstallerAndCleansUp()
        {
            Assert.Equal(0, RunSetup());
            Assert.True(File.Exists(Path.Combine(InstallDir, exe)));
            Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall " + product + ".exe")));
            Assert.Contains("no WebView2 runtime, running ", File.ReadAllText(Path.Combine(Logs, "setup.log")));
            Assert.Empty(Directory.GetDirectories(Path.Combine(home, "tmp"), "PelrenorERPSetup-*"));
        }

        [Fact]
        public void SetupReturnsTheInstallersFailureCode()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstallDir));
            File.WriteAllText(InstallDir, "a file where the install folder goes");
            Assert.NotEqual(0, RunSetup());
        }

        [Fact]
        public void SetupRotatesALogOver1MiB()
        {
            Directory.CreateDirectory(Logs);
            var log = Path.Combine(Logs, "setup.log");
            File.WriteAllText(log, new string('x', (1 << 20) + 1));
            Assert.Equal(0, RunSetup());
            Assert.Equal((1 << 20) + 1, new FileInfo(log + ".1").Length);
            Assert.True(new FileInfo(log).Length < 1 << 20);
            Assert.Contains("---- ", File.ReadAllText(log));
        }

        [Fact]
        public void UninstallerRelaunchesFromTempAndRemovesTheApp()
        {
            Assert.Equal(0, RunSetup());
            var uninstaller = Path.Combine(InstallDir, "PelrenorERPUninstall.exe");
            File.Copy(Path.Combine(Bin, "PelrenorERPUninstall.exe"), uninstaller);

            var watch = Stopwatch.StartNew();
            using (var p = Start(uninstaller, "", home))
            {
                Assert.True(p.WaitForExit(30000), "uninstaller did not return");
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "uninstaller waited for the removal");

            var app = Path.Combine(InstallDir, exe);
            for (var i = 0; i < 100 && File.Exists(app); i++) Thread.Sleep(300);
            Assert.False(File.Exists(app), "the app is still installed");
            var log = File.ReadAllText(Path.Combine(Logs, "uninstall.log"));
            Assert.Contains("--dir " + InstallDir, log);
            Assert.Contains("no WebView2 runtime, running " + Path.Combine(InstallDir, "Uninstall " + product + ".exe"), log);
        }
    }
}
