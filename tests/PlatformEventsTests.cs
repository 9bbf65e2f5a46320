using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace AlmeNix.Tests
{
    // PlatformEvents with the config that Config.Load reads from the embedded setup.json, against
    // the platform stand-in started with its defaults. Each test has its own product name, and
    // application data goes to a temp folder.
    public class PlatformEventsTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "platform-test-" + Guid.NewGuid().ToString("N"));
        readonly Config cfg = Config.Load();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        Process platform;

        public PlatformEventsTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            cfg.ProductName = "Pelrenor Test " + Guid.NewGuid().ToString("N");
        }

        public void Dispose()
        {
            StopPlatform();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + cfg.ProductName, false);
            try { Directory.Delete(home, true); } catch { }
        }

        string DataDir { get { return Path.Combine(home, "config", cfg.ProductName); } }
        string Received { get { return Path.Combine(home, "received.jsonl"); } }

        void StartPlatform(int offset)
        {
            platform = SetupTests.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlatformStandIn.exe"),
                "--offset " + offset + " --events \"" + Received + "\"", home);
            var uri = new Uri(cfg.PlatformUrl);
            for (var i = 0; i < 100; i++)
            {
                try { using (new TcpClient(uri.Host, uri.Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the platform stand-in did not start");
        }

        void StopPlatform()
        {
            if (platform == null) return;
            try { platform.Kill(); platform.WaitForExit(5000); } catch { }
            platform.Dispose();
            platform = null;
        }

        List<Dictionary<string, object>> ReceivedEvents()
        {
            return File.Exists(Received) ? File.ReadAllLines(Received).Select(l => json.Deserialize<Dictionary<string, object>>(l)).ToList()
                : new List<Dictionary<string, object>>();
        }

        string Pending { get { return Path.Combine(DataDir, "pending-events.json"); } }

        Dictionary<string, object> Event(string name)
        {
            return new Dictionary<string, object> { { "event", name }, { "locale", "en" } };
        }

        [Fact]
        public void InstalledReportReachesThePlatformAndKeepsOneInstallationId()
        {
            StartPlatform(0);
            PlatformEvents.Report(cfg, Event("installed"), true);
            PlatformEvents.Report(cfg, Event("installed"), true);

            var got = ReceivedEvents();
            Assert.Equal(2, got.Count);
            var installation = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(DataDir, "installation.json")));
            foreach (var e in got)
            {
                Assert.Equal("installed", e["event"]);
                Assert.Equal(installation["installation_id"], e["installation_id"]);
                Assert.Equal(cfg.Version, e["app_version"]);
                Assert.Equal("windows", e["platform"]);
                Assert.True(DateTime.TryParseExact((string)e["occurred_at"], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
            }
            Assert.NotEqual(got[0]["event_id"], got[1]["event_id"]);
            Assert.False(File.Exists(Pending));
        }

        [Fact]
        public void PostRetriesWithThePlatformsClockAfterA401()
        {
            StartPlatform(600);
            PlatformEvents.Report(cfg, Event("uninstalled"), false);
            Assert.Single(ReceivedEvents());
            Assert.False(File.Exists(Pending));
        }

        [Fact]
        public void ARefusedEventIsDoneAndNotKept()
        {
            StartPlatform(0);
            PlatformEvents.Report(cfg, Event("repaired"), false);
            Assert.Empty(ReceivedEvents());
            Assert.False(File.Exists(Pending));
        }

        [Fact]
        public void UndeliveredEventsAreKeptUpToTheNewest50()
        {
            PlatformEvents.Report(cfg, Event("installed"), false);
            Assert.Single(json.Deserialize<List<object>>(File.ReadAllText(Pending)));

            cfg.EventsKey = "";
            var sent = new List<string>();
            for (var i = 0; i < 52; i++)
            {
                var e = Event("uninstalled");
                PlatformEvents.Report(cfg, e, false);
                sent.Add((string)e["event_id"]);
            }
            var kept = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Pending));
            Assert.Equal(sent.Skip(2), kept.Select(e => (string)e["event_id"]));
        }

        [Fact]
        public void LanguageTakesCompanyLocaleThenSavedChoiceThenMachine()
        {
            var ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ar-SA");
                Assert.Equal("ar", PlatformEvents.Language(cfg));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal("en", PlatformEvents.Language(cfg));

                PlatformEvents.SaveLanguage(cfg, "ar");
                PlatformEvents.SaveLanguage(cfg, "de");
                Assert.Equal("ar", PlatformEvents.Language(cfg));

                File.WriteAllText(Path.Combine(DataDir, "company.json"), "{\"locale\":\"en\",\"host\":\"acme.example\"}");
                Assert.Equal("en", PlatformEvents.Language(cfg));
            }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }
        }
    }
}
