/*
 * Runs either setup or removal, depending on the mode read from the embedded setup.json. Main sets
 * up a per-process temporary folder and the log, then Run unpacks the embedded installer and
 * WebView2 DLLs into that folder, and Resolve loads those DLLs from it. If a WebView2 runtime is
 * found, the browser UI is extracted and shown in a form; otherwise the plain installer or
 * uninstaller is run and its exit code is returned. Cleanup always runs last and removes the
 * folder, and in uninstall mode it also removes the relaunched copy of this executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlmeNix
{
    static class Program
    {
        /// <summary>
        /// Rotation threshold of 1 &lt;&lt; 20 = 1,048,576 bytes; a log over this size is moved to
        /// ".1" when the next session opens it.
        /// </summary>
        const long LogMax = 1 << 20;

        /// <summary>
        /// Per-process folder named after the process id, so runs at the same time don't collide;
        /// Extract, Resolve, HasWebView2 and Cleanup all work inside it.
        /// </summary>
        public static string Work;
        static StreamWriter log;
        static string LogPath;
        public static string SelfCopy;

        [STAThread]
        static int Main(string[] args)
        {
            // Per-monitor DPI awareness has to be set before anything creates a window
            var dpi = false;
            try { dpi = NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            // Read at once, before the calls below can replace the last error.
            int dpiError = Marshal.GetLastWin32Error();
            // Falls back to system-wide awareness when the first call returns false or throws.
            if (!dpi) { try { dpi = NativeMethods.SetProcessDPIAware(); } catch { } }

            Work = Path.Combine(Path.GetTempPath(), "PelrenorERPSetup-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Work);
            OpenLog();
            Log("---- " + Assembly.GetExecutingAssembly().Location + " " + string.Join(" ", args));
            Log("dpi aware " + dpi + " (error " + dpiError + ")");

            // Registered before Run is called, so the WebView2 assemblies Run needs can be found
            // in Work once they are extracted.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            var rc = 0;
            try { rc = Run(args); }
            catch (Exception ex) { Log("fatal " + ex); rc = 1; }
            finally { Cleanup(); }
            return rc;
        }

        // last lines of the log
        public static string LogTail()
        {
            try
            {
                if (log != null) log.Flush();
                using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reads at most the last 30 KB (30 << 10 = 30,720 bytes); for a 100 KB file,
                    // reading starts at byte 71,680.
                    var pos = Math.Max(0, fs.Length - (30 << 10));
                    fs.Seek(pos, SeekOrigin.Begin);
                    var text = new StreamReader(fs, System.Text.Encoding.UTF8).ReadToEnd();
                    var lines = text.Split('\n');
                    // When the read starts mid-file, the first split piece is a partial line and
                    // is skipped; at most the last 200 lines are kept.
                    var idx = pos > 0 ? 1 : 0;
                    var start = Math.Max(idx, lines.Length - 200);
                    return string.Join("\n", lines, start, lines.Length - start).Trim();
                }
            }
            catch { return null; }
        }

        static void OpenLog()
        {
            try
            {
                var cfg = Config.Load();
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), cfg.ProductName, "logs");
                var path = Path.Combine(dir, cfg.Mode == "uninstall" ? "uninstall.log" : "setup.log");
                LogPath = path;
                Directory.CreateDirectory(dir);
                // Only one old generation is kept, because each rotation overwrites the previous
                // ".1" file.
                if (File.Exists(path) && new FileInfo(path).Length > LogMax)
                {
                    File.Copy(path, path + ".1", true);
                    File.Delete(path);
                }
                // Opened for append with shared read access, so LogTail can read the file while it
                // stays open; if anything here fails, log stays null and Log writes nothing.
                var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                log = new StreamWriter(fs, new System.Text.UTF8Encoding(false));
                log.AutoFlush = true;
            }
            catch { }
        }

        /// <summary>
        /// Not inlined, so the WebView2 and form types it uses are resolved only when it runs,
        /// after Main has hooked Resolve.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            var cfg = Config.Load();
            string bin;

            if (cfg.Mode == "uninstall")
            {
                var dir = Arg(args, "--dir");
                // The first launch has no --dir. It copies itself to the temp folder, starts that
                // copy with the install folder as --dir, and exits at once with 0.
                if (dir == null)
                {
                    // The registered uninstaller is this file. Copy out of the install folder so
                    // removing it doesn't pull the rug.
                    var self = Assembly.GetExecutingAssembly().Location;
                    var copy = Path.Combine(Path.GetTempPath(), "PelrenorERPUninstall-" + Process.GetCurrentProcess().Id + ".exe");
                    File.Copy(self, copy, true);
                    Process.Start(copy, "--dir \"" + Path.GetDirectoryName(self) + "\"");
                    return 0;
                }
                // Marks this process as the temporary copy, so Cleanup also deletes this
                // executable.
                SelfCopy = Assembly.GetExecutingAssembly().Location;
                bin = Path.Combine(dir, "Uninstall " + cfg.ProductName + ".exe");
            }
            else
            {
                bin = Extract("payload.exe", "Setup-payload.exe");
            }

            Extract("Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Core.dll");
            Extract("Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll");
            Extract("WebView2Loader.dll", "WebView2Loader.dll");

            // WebView2 is checked only after its DLLs are extracted, because the check loads them
            // from Work.
            if (!HasWebView2())
            {
                Log("no WebView2 runtime, running " + bin);
                // Without WebView2 there is no UI, and the exit code of the installer or
                // uninstaller becomes this program's exit code.
                var p = Process.Start(bin);
                p.WaitForExit();
                return p.ExitCode;
            }

            var ui = Path.Combine(Work, "ui");
            using (var s = Resource("ui.zip"))
            using (var z = new ZipArchive(s)) z.ExtractToDirectory(ui);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new SetupForm(cfg, bin, ui);
            Application.Run(form);
            // After the form closes, waits up to 10 seconds before returning the form's exit code.
            PlatformEvents.WaitForPending(TimeSpan.FromSeconds(10));
            return form.ExitCode;
        }

        static string Arg(string[] args, string name)
        {
            // A flag counts only if a value follows it, so "--dir" as the last argument returns
            // null.
            for (var i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool HasWebView2()
        {
            try
            {
                // Points the native loader at Work, where WebView2Loader.dll was extracted; an
                // empty version string or any exception means no runtime.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Work);
                var v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                Log("WebView2 " + v);
                return !string.IsNullOrEmpty(v);
            }
            catch (Exception ex)
            {
                Log("WebView2 check: " + ex.Message);
                return false;
            }
        }

        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Maps a requested assembly to its DLL in Work; returning null lets the normal load
            // failure go ahead.
            var name = new AssemblyName(e.Name).Name + ".dll";
            var path = Path.Combine(Work, name);
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        public static Stream Resource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        static string Extract(string resource, string file)
        {
            var path = Path.Combine(Work, file);
            // Overwrites any existing file with the same name.
            using (var s = Resource(resource)) using (var o = File.Create(path)) s.CopyTo(o);
            return path;
        }

        public static void Log(string line)
        {
            if (log != null) { try { log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line); } catch { } }
        }

        // Remove our temp folder when the session ends. A running uninstall copy cannot delete
        // itself, so cmd deletes it a moment after ping gives up waiting, once the process has exited.
        static void Cleanup()
        {
            // Set only in the relaunched uninstall copy. In that case the retry loop is skipped
            // and the deletion goes straight to cmd.
            var extra = SelfCopy == null ? "" : " & del /f /q \"" + SelfCopy + "\"";
            // Files in the folder may still be locked for a moment, so retry a few times
            for (var i = 0; i < 10 && extra == ""; i++)
            {
                try { Directory.Delete(Work, true); return; }
                catch { Thread.Sleep(300); }
            }
            try
            {
                // ping -n 6 waits about five seconds, giving this process time to exit and release
                // its files before rmdir and del run.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 6 127.0.0.1 >nul & rmdir /s /q \"" + Work + "\"" + extra)
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
        }
    }

    class Config
    {
        public string Mode;
        /// <summary>
        /// All of these come from setup.json; ProductName names both the log folder and the
        /// uninstaller executable.
        /// </summary>
        public string Version, ProductName, ExeName, Guid, PlatformUrl, EventsKey;
        public long ExpectedBytes;

        public static Config Load()
        {
            using (var s = new StreamReader(Program.Resource("setup.json")))
            {
                // Every key except eventsKey is required; a missing key throws
                // KeyNotFoundException. expectedBytes goes through Convert because the serializer
                // may return int, long or decimal.
                var d = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(s.ReadToEnd());
                return new Config {
                    Mode = (string)d["mode"],
                    PlatformUrl = (string)d["platformUrl"],
                    EventsKey = d.ContainsKey("eventsKey") ? (string)d["eventsKey"] : "",
                    Version = (string)d["version"],
                    ProductName = (string)d["productName"],
                    ExeName = (string)d["exeName"],
                    Guid = (string)d["guid"],
                    ExpectedBytes = Convert.ToInt64(d["expectedBytes"]),
                };
            }
        }
    }
}
