/*
 * Hosts a web-page setup UI in a borderless window and does the real install or uninstall work for
 * it. The page sends commands as JSON web messages, which OnMessage dispatches. Install and
 * uninstall run the bundled payload silently on a thread-pool worker. Results come back through
 * BeginInvoke, so the page and the `installing` flag are only touched on the UI thread.
 * FindInstallDir, which runs from the page's "ready" message, must run before Start,
 * StartUninstall or OpenApp, because it fills installDir, perMachine, existed and previousVersion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace AlmeNix
{
    // The setup window. Borderless, centred, and hosts the HTML/WebView2 UI from uiDir. State
    // changes go to the page as {type} messages (init, installing, progress, installed, removing,
    // uninstalled, error, running); the page asks for work with {type} commands (ready, drag,
    // minimize, close, size, start, uninstall, closeApp, open, quit).
    internal class SetupForm : Form
    {
        /// <summary>
        /// cfg, payload and uiDir are fixed at construction; payload is the installer run for
        /// install and uninstall and is also the fallback when the browser runtime cannot start.
        /// </summary>
        private readonly Config cfg;
        private readonly string payload, uiDir;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private WebView2 web;
        private string installDir, previousVersion;
        /// <summary>
        /// lang starts as "ar" and is overwritten by the page's start or uninstall message; reason
        /// and comment are only filled by the uninstall message.
        /// </summary>
        private string lang = "ar", reason = "", comment = "";
        /// <summary>
        /// installing is true from the moment work starts until the worker's result is applied on
        /// the UI thread; while set, both the window's close and the page's "close" are ignored.
        /// </summary>
        private bool perMachine, existed, installing;
        /// <summary>
        /// Stays 1 unless an install or uninstall succeeds (0) or the user cancels (1602); OnLoad's
        /// fallback copies the payload's own exit code.
        /// </summary>
        public int ExitCode = 1;

        // A drop shadow for the borderless window, and a minimize box so the taskbar can minimize it.
        protected override CreateParams CreateParams
        {
            get
            {
                // The two values match numerically but go to different fields: one is a class
                // style, the other a window style.
                const int CS_DROPSHADOW = 0x20000, WS_MINIMIZEBOX = 0x20000;
                var cp = base.CreateParams; cp.ClassStyle |= CS_DROPSHADOW; cp.Style |= WS_MINIMIZEBOX; return cp;
            }
        }

        // Windows 11's rounded corners; older systems keep square edges.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
            int corners = 2; // DWMWCP_ROUND
            try { NativeMethods.DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int)); }
            catch { }
        }

        public SetupForm(Config cfg, string payload, string uiDir)
        {
            this.cfg = cfg; this.payload = payload; this.uiDir = uiDir;
            Text = cfg.ProductName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Sizes are given at 96 DPI and scaled by Px, so the first paint matches the page's
            // layout before it asks for its own size.
            ClientSize = Px(560, 470);

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White; // page loads light until its own CSS paints
            Controls.Add(web);
            Load += OnLoad;
            FormClosing += (s, e) => { if (installing) e.Cancel = true; }; // never close mid-install
        }

        /// <summary>
        /// Scales logical pixels by DeviceDpi/96; at 144 DPI the factor is 1.5, so 560x470 becomes
        /// 840x705.
        /// </summary>
        private Size Px(int w, int h)
        {
            float f = DeviceDpi / 96f;
            return new Size((int)Math.Round(w * f), (int)Math.Round(h * f));
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                // Gives the browser its own user-data folder under Program.Work instead of the
                // default one beside the executable.
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Program.Work, "profile"));
                await web.EnsureCoreWebView2Async(env);
                var wv = web.CoreWebView2;
                wv.Settings.AreDefaultContextMenusEnabled = false;
                // Right-click and F12 stay off; ALMENIX_DEVTOOLS=1 turns DevTools on for debugging.
                wv.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("ALMENIX_DEVTOOLS") == "1";
                wv.Settings.IsZoomControlEnabled = false;
                wv.Settings.IsStatusBarEnabled = false;
                wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // Serves the files in uiDir over https under a virtual host name, so the page
                // loads as a normal https origin with no local web server.
                wv.SetVirtualHostNameToFolderMapping("setup.pelrenor", uiDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                // The message handler is attached before Navigate so the page's first "ready"
                // cannot arrive before anyone listens for it.
                wv.WebMessageReceived += OnMessage;
                wv.NewWindowRequested += (s, a) => a.Handled = true; // links open nowhere, not in a window
                wv.Navigate("https://setup.pelrenor/index.html");
            }
            catch (Exception ex)
            {
                Program.Log("WebView2 start failed: " + ex);
                // A machine without the runtime: fall back to running the bundled installer directly.
                Hide();
                // The form is hidden and the UI thread blocks until the plain installer finishes;
                // its exit code becomes this program's.
                var p = Process.Start(payload);
                p.WaitForExit();
                ExitCode = p.ExitCode;
                Close();
            }
        }

        /// <summary>
        /// Messages are dropped without error when the browser core was never created, as in the
        /// fallback path.
        /// </summary>
        private void Send(Dictionary<string, object> msg)
        {
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg));
        }
        private static Dictionary<string, object> Msg(string type)
        {
            return new Dictionary<string, object> { { "type", type } };
        }

        // ---- page → helper ----

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The serializer returns numbers as boxed int, long or decimal, which is why the cases
            // below read them through Convert rather than casts.
            var msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string type = (string)msg["type"];
            Program.Log("page: " + type);
            switch (type)
            {
                case "ready":
                    SendInit();
                    break;
                case "drag":
                    const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
                    // Releasing mouse capture and faking a non-client left-button press on the
                    // caption lets Windows run its own move loop, so the borderless window drags
                    // like a titled one.
                    NativeMethods.ReleaseCapture();
                    NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    break;
                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "close":
                    if (!installing) { ExitCode = 1602; Close(); } // cancelled, Windows's "closed before finishing"
                    break;
                case "size":
                    // The page asks for a size in CSS px with its device pixel ratio; logged so a resize can be traced.
                    Program.Log("size " + msg["w"] + "x" + msg["h"] + " dpr " + msg["dpr"] + " dpi " + DeviceDpi);
                    FitTo(Convert.ToInt32(msg["w"]), Convert.ToInt32(msg["h"]), Convert.ToDouble(msg["dpr"]));
                    break;
                case "start":
                    if (msg.ContainsKey("lang")) lang = (string)msg["lang"];
                    Start();
                    break;
                case "uninstall":
                    if (msg.ContainsKey("lang")) lang = (string)msg["lang"];
                    reason = msg.ContainsKey("reason") ? Convert.ToString(msg["reason"]) : "";
                    comment = msg.ContainsKey("comment") ? Convert.ToString(msg["comment"]) : "";
                    StartUninstall();
                    break;
                case "closeApp":
                    CloseApp();
                    break;
                case "open":
                    OpenApp();
                    break;
                case "quit":
                    Close();
                    break;
            }
        }

        // Resize to the page's requested size in device pixels, keeping the window centred where it was.
        private void FitTo(int w, int h, double dpr)
        {
            // CSS size times device pixel ratio gives device pixels; w=400, h=300 at dpr 1.25
            // gives 500x375. An unchanged size returns early to avoid a needless move.
            Size target = new Size((int)Math.Round(w * dpr), (int)Math.Round(h * dpr));
            if (target == ClientSize) return;
            // The centre comes from the outer bounds before resizing, and the new Location is set
            // from the outer bounds after it, so the window grows or shrinks about its old centre.
            Point centre = new Point(Left + Width / 2, Top + Height / 2);
            ClientSize = target;
            Location = new Point(centre.X - Width / 2, centre.Y - Height / 2);
        }

        private void SendInit()
        {
            // Registry reads happen here on each "ready", so every init carries up-to-date install
            // state.
            FindInstallDir();
            var m = Msg("init");
            m["mode"] = cfg.Mode;
            m["lang"] = PlatformEvents.Language(cfg);
            // The Windows display language is reduced to "ar" or "en"; every other language
            // reports "en".
            m["winLang"] = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
            m["version"] = cfg.Version;
            m["dir"] = installDir;
            // Rounded up to whole MiB: 150,000,000 bytes is 143.05 MiB and is shown as 144.
            m["needMB"] = (int)Math.Ceiling(cfg.ExpectedBytes / 1048576.0);
            Send(m);
        }

        private void FindInstallDir()
        {
            string key = @"Software\" + cfg.Guid;
            string user = ReadLocation(Registry.CurrentUser, key);
            string machine = ReadLocation(Registry.LocalMachine, key);
            // A per-user InstallLocation wins. perMachine is set only when HKLM alone has one, and
            // with neither the default is a per-user folder under LocalApplicationData\Programs.
            perMachine = user == null && machine != null;
            installDir = user ?? machine
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", cfg.ProductName);
            if (cfg.Mode == "uninstall")
            {
                // When uninstalling, the payload sits in the installed folder, so its directory is
                // the install dir. The scope is all-users only if HKLM's location names the same
                // folder, compared case-insensitively and ignoring a trailing backslash.
                installDir = Path.GetDirectoryName(payload);
                perMachine = machine != null &&
                    string.Equals(machine.TrimEnd('\\'), installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            existed = Directory.Exists(installDir);
            previousVersion = ReadUninstallValue("DisplayVersion");
            Program.Log("install dir " + installDir + (perMachine ? " (all users)" : ""));
        }

        /// <summary>
        /// Looks in the per-user uninstall entry first, then the machine one, and returns the first
        /// non-empty string value, or null.
        /// </summary>
        private string ReadUninstallValue(string name)
        {
            string sub = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + cfg.Guid;
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var k = root.OpenSubKey(sub))
            {
                string v = k == null ? null : k.GetValue(name) as string;
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return null;
        }

        private static string ReadLocation(RegistryKey root, string key)
        {
            using (var k = root.OpenSubKey(key))
            {
                string s = k == null ? null : k.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }

        /// <summary>
        /// Matches running processes by the app exe's file name without extension, so any process
        /// of that name counts, from whatever folder.
        /// </summary>
        private Process[] Running()
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(cfg.ExeName));
        }

        // Install/reinstall/upgrade — the app has to be closed first.
        private void Start()
        {
            if (Running().Length > 0) { Send(Msg("running")); return; }
            // Free space is measured on the root of installDir's drive, which is where the payload
            // will write.
            long free = new DriveInfo(Path.GetPathRoot(installDir)).AvailableFreeSpace;
            long have = existed ? DirSize(installDir) : 0;
            // With 200 MiB expected and 50 MiB already installed, need is 220 MiB minus 50 MiB,
            // which is 170 MiB. An install larger than 110% of the expected size makes need
            // negative, and the check always passes.
            long need = (long)(cfg.ExpectedBytes * 1.1) - have; // 10% headroom, less what an existing install already occupies
            if (free < need)
            {
                var m = Msg("error");
                m["reason"] = "space";
                m["drive"] = Path.GetPathRoot(installDir).TrimEnd('\\');
                m["needMB"] = (int)Math.Ceiling(need / 1048576.0);
                // needMB is rounded up and freeMB down, so the page never shows a shortfall as
                // enough.
                m["freeMB"] = (int)(free / 1048576);
                Send(m);
                Program.Log("not enough space: need " + m["needMB"] + " MB, free " + m["freeMB"] + " MB on " + m["drive"]);
                ReportFailure("install_failed", "no_space", null,
                    "Need " + m["needMB"] + " MB on " + m["drive"] + ", " + m["freeMB"] + " MB free");
                return;
            }
            Install();
        }

        /// <summary>
        /// Sends a failure event with the log tail attached. The uninstall reason and comment go
        /// only with uninstall failures. The report runs on a pool thread so the UI never waits on
        /// it.
        /// </summary>
        private void ReportFailure(string evt, string kind, int? exitCode, string message)
        {
            var details = new Dictionary<string, object> { { "kind", kind } };
            if (exitCode != null) details["exit_code"] = exitCode.Value;
            details["message"] = message;
            details["log"] = Program.LogTail();
            var ev = new Dictionary<string, object>
            {
                { "event", evt },
                { "locale", lang },
                { "previous_version", previousVersion },
                { "details", details },
            };
            if (evt == "uninstall_failed") { ev["reason"] = reason; ev["comment"] = comment; }
            ThreadPool.QueueUserWorkItem(_ => PlatformEvents.Report(cfg, ev, false));
        }

        private void CloseApp()
        {
            // Each running copy is first asked to close its main window, which gives it a chance
            // to close normally before any kill.
            foreach (var p in Running())
                try { p.CloseMainWindow(); } catch { }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                DateTime end = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < end && Running().Length > 0) Thread.Sleep(300);
                // Copies still alive after 10 seconds of 300 ms polling are killed. The original
                // action then runs again on the UI thread, and it checks Running once more before
                // doing anything.
                foreach (var p in Running())
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                BeginInvoke(cfg.Mode == "uninstall" ? new Action(StartUninstall) : new Action(Start));
            });
        }

        private void Install()
        {
            installing = true;
            Send(Msg("installing"));
            // The start time is captured before the worker is queued, so FindUnpackDir's time
            // window covers the moment the payload begins.
            var started = DateTime.Now;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // "/S" runs the payload silently, and the scope switch follows the install
                // location found in FindInstallDir. Track then blocks this pool thread until the
                // payload exits.
                var psi = new ProcessStartInfo(payload, "/S " + (perMachine ? "/allusers" : "/currentuser"));
                psi.UseShellExecute = false;
                Process proc;
                try { proc = Process.Start(psi); }
                catch (Exception ex)
                {
                    // A payload that cannot start (missing, or refused elevation) fails the install
                    // with -1 as its exit code, as the uninstall does.
                    Program.Log("payload start failed: " + ex.Message);
                    BeginInvoke(new Action(() =>
                    {
                        installing = false;
                        var m = Msg("error");
                        m["reason"] = "files";
                        m["code"] = -1;
                        Send(m);
                        ReportFailure("install_failed", "install_error", -1, "The installer could not start: " + ex.Message);
                    }));
                    return;
                }
                Program.Log("payload started " + psi.Arguments);
                Track(proc, started);
            });
        }

        // Progress while the payload runs: until its unpack folder shows up, a curve easing towards 95; after,
        // 80 for the unpacked bytes and 17 for the files landing. It stays at 97 at most until the payload exits.
        private void Track(Process proc, DateTime started)
        {
            int shown = 0;
            string unpack = null;
            DateTime settled = DateTime.MinValue;
            // The expected size is clamped to at least 1 byte so the fractions below cannot divide
            // by zero.
            double total = Math.Max(1, cfg.ExpectedBytes);
            while (!proc.HasExited)
            {
                if (unpack == null) unpack = FindUnpackDir(started);
                double frac;
                if (unpack == null)
                    frac = 95.0 * (1 - Math.Exp(-(DateTime.Now - started).TotalSeconds / 12.0));
                else
                {
                    double u = Math.Min(1, DirSize(unpack) / total);
                    // The unpack is treated as finished once it reaches 99% of the expected bytes,
                    // and that moment is kept as the start of the copy phase.
                    if (u >= 0.99 && settled == DateTime.MinValue) settled = DateTime.Now;
                    double done =
                        settled == DateTime.MinValue ? 0 :
                        existed ? Math.Min(1, (DateTime.Now - settled).TotalSeconds / 4.0) :
                        Math.Min(1, DirSize(installDir) / total); // an existing install is already full, so time stands in for it
                    // With the unpack complete and half the bytes in a fresh installDir, 80 + 8.5
                    // gives 88.
                    frac = 80.0 * u + 17.0 * done;
                }
                int pct = Math.Min(97, (int)frac);
                // Only rising values are sent, so the bar never moves back when the formula
                // switches from the time curve to measured sizes.
                if (pct > shown)
                {
                    shown = pct;
                    var m = Msg("progress");
                    m["pct"] = pct;
                    BeginInvoke(new Action(() => Send(m)));
                }
                Thread.Sleep(250);
            }
            int code = proc.ExitCode;
            Program.Log("payload exit " + code);
            BeginInvoke(new Action(() =>
            {
                installing = false;
                // Success needs both a zero exit and the app exe actually present in installDir;
                // either alone is reported as a "files" error.
                if (code == 0 && File.Exists(Path.Combine(installDir, cfg.ExeName)))
                {
                    ExitCode = 0;
                    Send(Msg("installed"));
                    // The chosen language is saved only after a successful install.
                    PlatformEvents.SaveLanguage(cfg, lang);
                    var ev = new Dictionary<string, object>
                    {
                        { "event", "installed" }, { "upgrade", existed },
                        { "previous_version", previousVersion }, { "locale", lang }
                    };
                    ThreadPool.QueueUserWorkItem(_ => PlatformEvents.Report(cfg, ev, true));
                }
                else
                {
                    var m = Msg("error");
                    m["reason"] = "files";
                    m["code"] = code;
                    Send(m);
                    string cause = code != 0
                        ? "The installer exited with " + code
                        : "The installer finished but " + cfg.ExeName + " is not in " + installDir;
                    Program.Log("install failed: " + cause);
                    ReportFailure("install_failed", "install_error", code, cause);
                }
            }));
        }

        private static string FindUnpackDir(DateTime since)
        {
            try
            {
                string best = null;
                // Only folders created no earlier than two seconds before the payload started
                // count. Among those that contain a 7z-out subfolder, the newest wins, so
                // leftovers from older runs are ignored.
                DateTime bestTime = since.AddSeconds(-2);
                foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), "ns*.tmp"))
                {
                    var made = Directory.GetCreationTime(dir);
                    var cand = Path.Combine(dir, "7z-out");
                    if (made >= bestTime && Directory.Exists(cand)) { best = cand; bestTime = made; }
                }
                return best;
            }
            catch { return null; }
        }

        private void StartUninstall()
        {
            if (Running().Length > 0) { Send(Msg("running")); return; }
            installing = true;
            Send(Msg("removing"));
            // The event is built now, so it keeps the reason and comment as they were when the
            // removal started.
            var ev = new Dictionary<string, object>
            {
                { "event", "uninstalled" }, { "reason", reason },
                { "comment", comment }, { "locale", lang }
            };
            // Read on the UI thread with the other registry reads, not on the worker below.
            string uninstallEntry = ReadUninstallValue("UninstallString");
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = false;
                // -1 stays as the reported exit code if the first launch throws before any
                // uninstaller exits.
                int lastExit = -1;
                var psi = new ProcessStartInfo(payload, "/S " + (perMachine ? "/allusers" : "/currentuser"));
                psi.UseShellExecute = false;
                try
                {
                    string appExe = Path.Combine(installDir, cfg.ExeName);
                    // Two attempts: if the app's exe is still there after the first, running copies are
                    // killed and the uninstaller runs again.
                    for (int attempt = 1; attempt <= 2 && !ok; attempt++)
                    {
                        if (attempt == 2)
                        {
                            foreach (var p in Running()) try { p.Kill(); p.WaitForExit(5000); } catch { }
                            Thread.Sleep(2000);
                        }
                        Program.Log("attempt " + attempt + ": " + payload + " " + psi.Arguments + (File.Exists(payload) ? "" : " (missing!)"));
                        var proc = Process.Start(psi);
                        proc.WaitForExit();
                        lastExit = proc.ExitCode;
                        Program.Log("uninstaller exit " + proc.ExitCode);
                        // The payload may exit before its files are gone, so the exe's
                        // disappearance is polled for up to 60 seconds on the first attempt and 90
                        // on the second.
                        var until = DateTime.Now.AddSeconds(attempt == 1 ? 60 : 90);
                        while (File.Exists(appExe) && DateTime.Now < until)
                            Thread.Sleep(300);
                        ok = !File.Exists(appExe);
                        if (!ok) Program.Log("still there: " + appExe + "; app processes: " + Running().Length);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends all attempts at once and counts as a failure, even if the
                    // first attempt was still pending a retry.
                    Program.Log("uninstall failed: " + ex.Message);
                    ok = false;
                }
                Program.Log("uninstall " + (ok ? "done" : "failed") + " (entry was " + uninstallEntry + ")");
                BeginInvoke(new Action(delegate
                {
                    installing = false;
                    if (ok)
                    {
                        ExitCode = 0;
                        Send(Msg("uninstalled"));
                        // Reported in the background; the user doesn't wait for it.
                        ThreadPool.QueueUserWorkItem(_ => PlatformEvents.Report(cfg, ev, false));
                    }
                    else
                    {
                        var m = Msg("error");
                        m["reason"] = "uninstall";
                        Send(m);
                        ReportFailure("uninstall_failed", "uninstall_error", lastExit,
                            "The app is still in " + installDir + " after the uninstaller ran twice (last exit " +
                            lastExit + ")");
                    }
                }));
            });
        }

        /// <summary>
        /// The window closes whether or not the app launched; a launch failure is only logged.
        /// </summary>
        private void OpenApp()
        {
            try
            {
                var psi = new ProcessStartInfo(Path.Combine(installDir, cfg.ExeName));
                psi.WorkingDirectory = installDir;
                Process.Start(psi);
            }
            catch (Exception ex) { Program.Log("open failed: " + ex.Message); }
            Close();
        }

        /// <summary>
        /// Sums file sizes in the whole tree. Files that cannot be read are skipped, and a missing
        /// or unreadable folder gives 0, which Track reads as no progress yet.
        /// </summary>
        private static long DirSize(string dir)
        {
            long total = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    try { total += new FileInfo(f).Length; } catch { }
            }
            catch { }
            return total;
        }

    }
}
