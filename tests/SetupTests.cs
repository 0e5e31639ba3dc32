using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the process's environment (XDG_DATA_HOME) and the registry, so none overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OysterToolkitSetup.Tests
{
    /// <summary>
    /// Each test gets a LocalApplicationData of its own (XDG_DATA_HOME, so Program.Root moves with
    /// it) and loses the uninstall entry it made. The installer is stubs/install.ps1, run by pwsh
    /// through stubs/powershell.exe on PATH.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "oyster-test-" + Guid.NewGuid().ToString("N"));

        public SetupTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false);
            Directory.Delete(home, true);
        }

        private static object Call(string name, params object[] args)
        {
            return typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static string EntryVersion()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Program.UninstallKey))
                return k == null ? null : (string)k.GetValue("DisplayVersion");
        }

        private static string TrayFile
        {
            get { return Path.Combine(Program.Root, "App", "OysterToolkit.exe"); }
        }

        private static void WaitForInstaller(SetupVm vm)
        {
            for (int i = 0; i < 600 && vm.Screen == "work"; i++) Thread.Sleep(100);
        }

        [Fact]
        public void SilentInstallsEveryToolStampsItAndRegisters()
        {
            Assert.Equal(0, Call("Silent", "all"));

            foreach (ToolInfo t in Manifest.Load().Tools) Assert.Equal(t.Version, Manifest.InstalledVersion(t));
            Assert.True(File.Exists(TrayFile));
            Assert.Equal("1.0.0", EntryVersion());
            Assert.Contains("tray: installed", File.ReadAllText(Path.Combine(Path.GetTempPath(), "OysterToolkitSetup.log")));
        }

        [Fact]
        public void SilentWithoutIdsFailsAndRegistersNothing()
        {
            Assert.NotEqual(0, Call("Silent", ""));

            Assert.Null(EntryVersion());
            Assert.False(File.Exists(Manifest.VersionFile));
        }

        [Fact]
        public void RunnerReportsAnInstallerThatCannotStart()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            StringBuilder log = new StringBuilder();
            Environment.SetEnvironmentVariable("PATH", home);
            try { Assert.NotEqual(0, Runner.RunBlocking("install", "tray", log)); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }

            Assert.Contains("couldn't run", log.ToString());
            Assert.False(File.Exists(Manifest.VersionFile));
        }

        [Fact]
        public void WindowInstallsTheSelectedToolsAndRegisters()
        {
            SetupVm vm = new SetupVm(Manifest.Load(), false);
            Assert.Equal("choose", vm.Screen);
            vm.Tools.Find(delegate(ToolItem t) { return t.Info.Id == "hosts"; }).Selected = false;

            vm.PrimaryCommand.Execute(null);
            WaitForInstaller(vm);

            Assert.Equal("done", vm.Screen);
            Assert.Equal("Oyster Toolkit is installed", vm.Heading);
            Assert.Equal("1.0.0", vm.Tools[0].Installed);
            Assert.Null(vm.Tools[1].Installed);
            Assert.Equal("1.0.0", EntryVersion());
        }

        [Fact]
        public void UninstallRemovesToolsStampsAndEntry()
        {
            Assert.Equal(0, Call("Silent", "all"));
            SetupVm vm = new SetupVm(Manifest.Load(), true);
            Assert.Equal("remove", vm.Screen);

            vm.PrimaryCommand.Execute(null);
            WaitForInstaller(vm);

            Assert.Equal("Oyster Toolkit is removed", vm.Heading);
            foreach (ToolItem t in vm.Tools) Assert.Null(t.Installed);
            Assert.False(File.Exists(TrayFile));
            Assert.Null(EntryVersion());
        }

        [Fact]
        public void MakeIconWritesFourPngSizes()
        {
            string file = Path.Combine(home, "setup.ico");
            Assert.Equal(0, Call("MakeIcon", file));

            byte[] ico = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, new ArraySegment<byte>(ico, 0, 6));
            int[] widths = { 16, 32, 48, 0 };
            for (int i = 0; i < 4; i++)
            {
                int entry = 6 + 16 * i;
                Assert.Equal(widths[i], ico[entry]);
                int offset = BitConverter.ToInt32(ico, entry + 12);
                Assert.Equal("PNG", Encoding.ASCII.GetString(ico, offset + 1, 3));
            }
        }

        [Fact]
        public void LegacySettingsAreCopiedWithoutOverwriting()
        {
            foreach (string dir in new[] { "App", "updates", "Setup", "themes" })
                Directory.CreateDirectory(Path.Combine(Program.LegacyRoot, dir));
            File.WriteAllText(Path.Combine(Program.LegacyRoot, "settings.ini"), "old");
            File.WriteAllText(Path.Combine(Program.LegacyRoot, "keys.ini"), "old");
            File.WriteAllText(Path.Combine(Program.LegacyRoot, "themes", "dark.ini"), "old");
            Directory.CreateDirectory(Program.Root);
            File.WriteAllText(Path.Combine(Program.Root, "settings.ini"), "new");

            Call("CopyLegacySettings");

            Assert.Equal("new", File.ReadAllText(Path.Combine(Program.Root, "settings.ini")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Program.Root, "keys.ini")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Program.Root, "themes", "dark.ini")));
            foreach (string skipped in new[] { "App", "updates", "Setup" })
                Assert.False(Directory.Exists(Path.Combine(Program.Root, skipped)));
            Assert.True(File.Exists(Path.Combine(Program.LegacyRoot, "settings.ini")));
        }

        [Fact]
        public void ManifestReadsTheIniRules()
        {
            Manifest m = Manifest.FromText(
                "# comment\r\n; comment\r\nBUILD = 2-1-0 beta\r\ntools = a, ,b,\r\n=no key\r\n" +
                "a.name = x = y\r\na.name = Alpha = 1\r\na.admin = true\r\nb.admin = True\r\n");

            Assert.Equal("2-1-0 beta", m.Build);
            Assert.Equal(new[] { "a", "b" }, m.Ids);
            Assert.Equal("Alpha = 1", m.Tools[0].Name);
            Assert.True(m.Tools[0].Admin);
            Assert.False(m.Tools[1].Admin);
            Assert.Equal("", m.Tools[1].Version);
            Assert.False(Manifest.Parse("=no key").ContainsKey(""));
        }

        [Fact]
        public void InstalledVersionReadsTheStampThenDetect()
        {
            ToolInfo t = new ToolInfo { Id = "tray", Detect = Path.Combine(home, "tray.exe") };
            Assert.Null(Manifest.InstalledVersion(t));

            File.WriteAllText(t.Detect, "");
            Assert.Equal("?", Manifest.InstalledVersion(t));

            Directory.CreateDirectory(Program.Root);
            File.WriteAllText(Manifest.VersionFile, "TRAY = 0.9.0\n");
            Assert.Equal("0.9.0", Manifest.InstalledVersion(t));
        }

        [Fact]
        public void ScreensFollowWhatIsOnDisk()
        {
            Manifest m = Manifest.Load();
            SetupVm choose = new SetupVm(m, false);
            foreach (ToolItem t in choose.Tools) t.Selected = false;
            Assert.False(choose.PrimaryCommand.CanExecute(null));
            Assert.False(choose.LinkCommand.CanExecute(null));

            bool closed = false;
            choose.CloseRequested += delegate { closed = true; };
            choose.SecondaryCommand.Execute(null);
            Assert.True(closed);

            Directory.CreateDirectory(Program.Root);
            File.WriteAllText(Manifest.VersionFile, "tray = 0.9.0\n");
            SetupVm update = new SetupVm(m, false);
            Assert.Equal("update", update.Screen);
            Assert.True(update.Tools[0].Selected);
            Assert.False(update.Tools[1].Selected);

            update.LinkCommand.Execute(null);
            Assert.Equal("remove", update.Screen);
            update.SecondaryCommand.Execute(null);
            Assert.Equal("update", update.Screen);

            File.Delete(Manifest.VersionFile);
            SetupVm uninstall = new SetupVm(m, true);
            uninstall.SecondaryCommand.Execute(null);
            Assert.Equal("choose", uninstall.Screen);
        }
    }
}
