/*
 * Entry point and support code for a per-user installer. Main picks a mode from the first
 * argument: writing the icon, running the self test, a silent install, or the WPF setup window,
 * optionally in uninstall mode. Manifest parses an embedded key = value list of tools and a
 * version stamp file. Runner writes the embedded PowerShell script to a temp file, runs it for an
 * action and an id list, then updates the stamps. Registration adds or removes the per-user
 * Uninstall entry and keeps a copy of the setup exe under the install root, and settings from the
 * older folder are copied in at every start before any mode runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace OysterToolkitSetup
{
    internal static class Program
    {
        public const string Site = "https://oyster-toolkit.example/";
        public const string Repo = "https://code.example/oyster-toolkit";
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OysterToolkit";
        public const string LegacyName = "WindowsUnlockedToolkit";

        /// <summary>
        /// All paths hang off the per-user local application data folder, and each one is computed
        /// on every read rather than cached.
        /// </summary>
        public static string Local
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }
        public static string Root { get { return Path.Combine(Local, "OysterToolkit"); } }
        public static string SetupDir { get { return Path.Combine(Root, "Setup"); } }
        public static string SetupCopy { get { return Path.Combine(SetupDir, "OysterToolkitSetup.exe"); } }
        public static string TrayExe { get { return Path.Combine(Root, @"App\OysterToolkit.exe"); } }
        public static string LegacyRoot { get { return Path.Combine(Local, LegacyName); } }

        [STAThread]
        private static int Main(string[] args)
        {
            // Only the first argument chooses the mode, matched case-insensitively; a missing or
            // unknown one opens the setup window, and --uninstall opens it in uninstall mode.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // Runs before every mode, so the self test and the silent install also see migrated
            // settings.
            CopyLegacySettings();

            try
            {
                if (mode == "--make-icon")
                    return MakeIcon(args.Length > 1 ? args[1] : "setup.ico");

                if (mode == "--selftest")
                    return SelfTest.Run(args.Length > 1 ? args[1] : ".");

                if (mode == "--silent")
                    return Silent(args.Length > 1 ? args[1] : "all");

                Application app = new Application();
                FocusRing.Install(); // before any window
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Unhandled errors on the UI thread are shown and marked handled, so the window
                // stays open instead of the process ending.
                app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
                {
                    MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message,
                                    "Oyster Toolkit Setup");
                    e.Handled = true;
                };
                Ui.LoadTheme(app);
                SmoothScroll.Install(delegate { return SystemParameters.ClientAreaAnimation; });
                SetupVm vm = new SetupVm(Manifest.Load(), mode == "--uninstall");
                Window win = Ui.BuildWindow(vm);
                app.Run(win); // returns when the window closes (ShutdownMode above)
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Oyster Toolkit Setup couldn't start:\n\n" + ex.Message, "Oyster Toolkit Setup");
                return 1;
            }
        }

        /// <summary>
        /// ids is a comma-separated list or "all", which becomes every manifest id; tools a, b and
        /// c give "a,b,c". The uninstall entry is written only when the script exits 0. The log
        /// goes to the temp folder whatever the result, and the script's exit code becomes the
        /// process exit code.
        /// </summary>
        private static int Silent(string ids)
        {
            Manifest m = Manifest.Load();
            if (ids == "all") ids = string.Join(",", m.Ids.ToArray());
            StringBuilder log = new StringBuilder();
            int rc = Runner.RunBlocking("install", ids, log);
            if (rc == 0) Registration.Register(m);
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "OysterToolkitSetup.log"), log.ToString()); }
            catch { }
            return rc;
        }

        /// <summary>
        /// Migrates the older per-user folder. Top-level files are copied only where no file of
        /// that name exists yet, and each subfolder except App, updates and Setup goes through
        /// CopyTree. Any error ends or skips the migration silently, so startup continues.
        /// </summary>
        private static void CopyLegacySettings()
        {
            try
            {
                if (!Directory.Exists(LegacyRoot)) return;
                Directory.CreateDirectory(Root);
                foreach (string f in Directory.GetFiles(LegacyRoot))
                {
                    string dest = Path.Combine(Root, Path.GetFileName(f));
                    if (!File.Exists(dest)) { try { File.Copy(f, dest); } catch { } }
                }
                foreach (string dir in Directory.GetDirectories(LegacyRoot))
                {
                    string name = Path.GetFileName(dir);
                    if (name.Equals("App", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("updates", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("Setup", StringComparison.OrdinalIgnoreCase)) continue;
                    CopyTree(dir, Path.Combine(Root, name));
                }
            }
            catch { }
        }

        /// <summary>
        /// A destination folder that already exists is left untouched along with its contents, so
        /// existing data is not overwritten. Otherwise files are copied one by one, with a failed
        /// copy skipping only that file, and subfolders follow recursively.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            if (Directory.Exists(to)) return;
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                try { File.Copy(f, Path.Combine(to, Path.GetFileName(f))); } catch { }
            }
            foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Returns 0 as the exit code; a write failure throws instead, and Main reports it and
        /// returns 1.
        /// </summary>
        private static int MakeIcon(string path)
        {
            OysterGlyphs.WriteIco(path, Ui.DrawLogo);
            return 0;
        }
    }

    /// <summary>
    /// One tool from the manifest; Detect is a file path that may hold environment variables, and
    /// Admin comes from the manifest's admin flag.
    /// </summary>
    internal class ToolInfo
    {
        public string Id;
        public string Name;
        public string Version;
        public string Summary;
        public string Detect;
        public bool Admin;
    }

    internal class Manifest
    {
        public string Build = "";
        public List<string> Ids = new List<string>();
        public List<ToolInfo> Tools = new List<ToolInfo>();

        public static Manifest Load()
        {
            return FromText(Resource("manifest.ini"));
        }

        /// <summary>
        /// The tools key lists ids separated by commas; empty entries are skipped, and an id listed
        /// twice gives two entries. Each id reads its own keys, such as a.name and a.version, with
        /// missing keys becoming empty strings. Admin is true only for the exact lowercase text
        /// true.
        /// </summary>
        public static Manifest FromText(string text)
        {
            Dictionary<string, string> m = Parse(text);
            Manifest mf = new Manifest();
            mf.Build = Get(m, "build");
            foreach (string t in Get(m, "tools").Split(','))
            {
                string id = t.Trim();
                if (id.Length == 0) continue;
                mf.Ids.Add(id);
                ToolInfo info = new ToolInfo();
                info.Id = id;
                info.Name = Get(m, id + ".name");
                info.Version = Get(m, id + ".version");
                info.Summary = Get(m, id + ".summary");
                info.Detect = Get(m, id + ".detect");
                info.Admin = Get(m, id + ".admin") == "true";
                mf.Tools.Add(info);
            }
            return mf;
        }

        /// <summary>
        /// Reads one key = value pair per line, ignoring blank lines and lines starting with # or
        /// ;. Trimming also removes a trailing carriage return. The key ends at the first =, so
        /// "a.summary = x=y" gives the value "x=y". Lines with no = or starting with = are dropped,
        /// keys compare case-insensitively, and a later duplicate overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0 || l[0] == '#' || l[0] == ';') continue;
                int eq = l.IndexOf('=');
                if (eq > 0) d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
            return d;
        }

        public static string Get(Dictionary<string, string> d, string key)
        {
            string v; return d.TryGetValue(key, out v) ? v : "";
        }

        /// <summary>
        /// Reads an embedded resource as text by its exact manifest name; a missing resource throws
        /// FileNotFoundException, which Main turns into a startup message.
        /// </summary>
        public static string Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("Setup was built without " + name + ".");
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        /// <summary>What is on disk: the stamp setup writes, falling back to detect for tools that predate it.</summary>
        public static string InstalledVersion(ToolInfo t)
        {
            // The stamp file is read again on each call. A tool with no stamp whose detect path
            // exists gives "?", meaning installed at an unknown version; null means not installed.
            Dictionary<string, string> m = Parse(File.Exists(VersionFile) ? File.ReadAllText(VersionFile) : "");
            string v = Get(m, t.Id);
            if (v.Length > 0) return v;
            if (t.Detect.Length > 0 && File.Exists(Environment.ExpandEnvironmentVariables(t.Detect))) return "?";
            return null;
        }

        public static string VersionFile { get { return Path.Combine(Program.Root, "installed.ini"); } }
    }

    internal static class Registration
    {
        public static void Register(Manifest m)
        {
            try
            {
                // Copies the running exe into the setup folder unless it is already running from
                // there, since the uninstall entry points at that copy. The key goes under
                // HKEY_CURRENT_USER, so no elevation is needed, and every error is swallowed, so
                // registration never stops the caller.
                string self = Process.GetCurrentProcess().MainModule.FileName;
                Directory.CreateDirectory(Program.SetupDir);
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Program.SetupCopy), StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, Program.SetupCopy, true);

                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.UninstallKey))
                {
                    string exe = "\"" + Program.SetupCopy + "\"";
                    k.SetValue("DisplayName", "Oyster Toolkit");
                    k.SetValue("DisplayVersion", DisplayVersion(m.Build));
                    k.SetValue("Publisher", "Oyster Toolkit (open source)");
                    // The ",0" suffix selects the first icon resource in the exe.
                    k.SetValue("DisplayIcon", Program.SetupCopy + ",0");
                    k.SetValue("InstallLocation", Program.Root);
                    k.SetValue("UninstallString", exe + " --uninstall");
                    k.SetValue("ModifyPath", exe);
                    k.SetValue("URLInfoAbout", Program.Site);
                    k.SetValue("HelpLink", Program.Repo + "/issues");
                    // NoRepair hides the repair option; EstimatedSize is read in kilobytes, so
                    // 2048 shows about 2 MB.
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                }

                // Removes the entry used under the older name, found by swapping that name into
                // the same key path; false means a missing key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey.Replace("OysterToolkit", Program.LegacyName), false);
            }
            catch { }
        }

        public static void Unregister()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false); } catch { }
            // The setup folder holds this running exe, so it is removed a few seconds later by a separate process.
            try
            {
                if (!Directory.Exists(Program.SetupDir)) return;
                // A % or " in the path would change the cmd command line, so removal is skipped in
                // that case.
                if (Program.SetupDir.IndexOf('%') >= 0 || Program.SetupDir.IndexOf('"') >= 0) return;
                // ping -n 4 sends four echoes about a second apart, giving this process roughly
                // three seconds to exit before rmdir deletes the folder and the exe inside it.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + Program.SetupDir + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi).Dispose();
            }
            catch { }
        }

        private static string DisplayVersion(string build)
        {
            // Keeps the first space-separated word of the build and swaps hyphens for dots, so
            // "1-4-2 beta" gives "1.4.2"; an empty build gives an empty string.
            string v = build.Split(' ')[0];
            return v.Replace('-', '.');
        }
    }

    internal static class Runner
    {
        /// <summary>
        /// Runs the embedded install.ps1 with an action (install or uninstall) and a comma-separated
        /// id list, adds every line it prints to log, and returns its exit code. After a run that
        /// returned 0 the version stamps follow: install stamps each named id, uninstall drops it.
        /// </summary>
        public static int RunBlocking(string action, string ids, StringBuilder log)
        {
            // A fresh GUID in the name keeps concurrent runs from sharing a script file; the file
            // is deleted in the finally block whatever happens.
            string script = Path.Combine(Path.GetTempPath(), "OysterToolkit-" + Guid.NewGuid().ToString("N") + ".ps1");
            try
            {
                File.WriteAllText(script, Manifest.Resource("install.ps1"));
                // The id list is quoted so it reaches the script as one argument even if it
                // contains spaces.
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" " + action + " \"" + ids + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                int rc;
                using (Process p = new Process())
                {
                    // Output and errors arrive on two threads, so the log is locked.
                    DataReceivedEventHandler add = delegate(object s, DataReceivedEventArgs e)
                    {
                        if (e.Data != null) lock (log) log.AppendLine(e.Data);
                    };
                    p.StartInfo = psi;
                    p.OutputDataReceived += add;
                    p.ErrorDataReceived += add;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for both redirected streams to
                    // reach their end, so the log is complete before the exit code is read.
                    p.WaitForExit();
                    rc = p.ExitCode;
                }
                if (rc == 0) Stamp(action, ids);
                return rc;
            }
            catch (Exception ex)
            {
                // Failing to write the script or to start PowerShell counts as exit code 1, with
                // the reason in the log.
                lock (log) log.AppendLine("The installer couldn't run: " + ex.Message);
                return 1;
            }
            finally
            {
                try { File.Delete(script); } catch { }
            }
        }

        private static void Stamp(string action, string ids)
        {
            // Reloads the manifest and the current stamp file. For uninstall each id is removed;
            // for install the manifest version is recorded under the manifest's spelling of the
            // id, and ids not in the manifest add nothing. The whole file is rewritten as key =
            // value lines that Parse reads back, after the root folder is created in case it is
            // missing.
            Manifest m = Manifest.Load();
            Dictionary<string, string> d = Manifest.Parse(File.Exists(Manifest.VersionFile) ? File.ReadAllText(Manifest.VersionFile) : "");
            foreach (string t in ids.Split(','))
            {
                string id = t.Trim();
                if (action == "uninstall") { d.Remove(id); continue; }
                foreach (ToolInfo info in m.Tools)
                    if (info.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) d[info.Id] = info.Version;
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, string> p in d) text.AppendLine(p.Key + " = " + p.Value);
            Directory.CreateDirectory(Program.Root);
            File.WriteAllText(Manifest.VersionFile, text.ToString());
        }
    }

    internal static class OysterGlyphs
    {
        /// <summary>
        /// An .ico whose entries are PNGs of draw(size) for 16, 32, 48 and 256 pixels. The
        /// directory stores 256 as 0.
        /// </summary>
        public static void WriteIco(string path, Func<int, System.Drawing.Bitmap> draw)
        {
            // Each size is drawn and stored as PNG bytes first, because the directory needs every
            // image's length before any image data is written.
            int[] sizes = { 16, 32, 48, 256 };
            List<byte[]> images = new List<byte[]>();
            foreach (int size in sizes)
            {
                using (System.Drawing.Bitmap b = draw(size))
                using (MemoryStream ms = new MemoryStream())
                {
                    b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    images.Add(ms.ToArray());
                }
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // Header: reserved 0, type 1 for an icon, then the number of images.
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)sizes.Length);
                // Image data starts after the 6-byte header and one 16-byte entry per image, which
                // is 70 bytes for four sizes. Each entry's offset then advances by the previous
                // image's length: 70, then 70 plus the length of the 16-pixel PNG, and so on.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    w.Write((byte)(sizes[i] % 256));
                    w.Write((byte)(sizes[i] % 256));
                    w.Write((short)0);      // no palette, reserved
                    w.Write((short)1);      // planes
                    w.Write((short)32);     // bits per pixel
                    w.Write(images[i].Length);
                    w.Write(offset);
                    offset += images[i].Length;
                }
                // Images follow in the same order as their entries, matching the offsets computed
                // above.
                foreach (byte[] png in images) w.Write(png);
            }
        }
    }
}
