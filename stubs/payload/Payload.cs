/*
 * Stand-in for the product's own installer (payload.exe), which is built elsewhere and cannot be
 * had here. One file plays three parts, chosen by its own file name:
 * - the installer (any other name), run with no arguments or with /S and /currentuser or
 *   /allusers: unpacks the product into <temp>\ns*.tmp\7z-out, copies it into the install folder
 *   and writes the registry entries that SetupForm reads;
 * - "Uninstall <productName>.exe", run with no arguments or with /S and the scope: removes the
 *   install folder's files and those registry entries;
 * - <exeName>, the product's app: stays running until it is closed or killed.
 * productName, exeName, guid and version come from the setup.json embedded by the build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AlmeNix.Stubs
{
    static class Payload
    {
        static int Main(string[] args)
        {
            Dictionary<string, object> cfg;
            using (var s = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("setup.json")))
                cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s.ReadToEnd());
            string product = (string)cfg["productName"], exe = (string)cfg["exeName"], guid = (string)cfg["guid"];
            string uninstaller = "Uninstall " + product + ".exe";
            string self = Assembly.GetExecutingAssembly().Location, name = Path.GetFileName(self);

            if (string.Equals(name, exe, StringComparison.OrdinalIgnoreCase))
            {
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            bool allUsers = args.Contains("/allusers");
            RegistryKey root = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            string appKey = @"Software\" + guid, uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;
            try
            {
                if (string.Equals(name, uninstaller, StringComparison.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(self);
                    File.Delete(Path.Combine(dir, exe));
                    // This file may still be locked while it runs; what stays is left for the user.
                    foreach (var f in Directory.GetFiles(dir)) try { File.Delete(f); } catch { }
                    try { Directory.Delete(dir, true); } catch { }
                    root.DeleteSubKeyTree(appKey, false);
                    root.DeleteSubKeyTree(uninstallKey, false);
                    return 0;
                }

                string target = allUsers
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), product)
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", product);
                string temp = Path.Combine(Path.GetTempPath(), "ns" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                string unpack = Path.Combine(temp, "7z-out");
                Directory.CreateDirectory(unpack);
                File.Copy(self, Path.Combine(unpack, exe), true);
                File.Copy(self, Path.Combine(unpack, uninstaller), true);
                Directory.CreateDirectory(target);
                foreach (var f in Directory.GetFiles(unpack)) File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
                Directory.Delete(temp, true);
                using (var k = root.CreateSubKey(appKey)) k.SetValue("InstallLocation", target);
                using (var k = root.CreateSubKey(uninstallKey))
                {
                    k.SetValue("DisplayVersion", (string)cfg["version"]);
                    k.SetValue("UninstallString", "\"" + Path.Combine(target, uninstaller) + "\"");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 2;
            }
        }
    }
}
