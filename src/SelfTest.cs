/*
 * Runs the setup window through its states and writes a report and pictures to outDir. Binding
 * warnings are captured by a trace listener; the manifest and the embedded install script are
 * checked; then, for the light and dark themes, the window's content is rendered to PNG after each
 * sampled state. A positioned real window then goes through FocusRing.SelfTest, and the logo is
 * saved as an icon. Each problem sets the result to 1, and the report always ends with OK or
 * FAILED.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;

namespace OysterToolkitSetup {

    /// <summary>
    /// Build check. Drives every visual state of the setup window, reports any
    /// binding warning, renders each state and the icon to PNG, and runs
    /// FocusRing.SelfTest over the setup window.
    /// </summary>
    static class SelfTest {

        public static int Run(string outDir) {
            var report = new StringBuilder();
            var bindings = new Collector();
            int fail = 0;
            try {
                Directory.CreateDirectory(outDir);
                PresentationTraceSources.Refresh();
                // Captures data-binding trace output from here on, at Warning level and above, so
                // that any binding problem makes the run fail.
                PresentationTraceSources.DataBindingSource.Listeners.Add(bindings);
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;

                var app = new Application();
                FocusRing.Install();
                // Closing setupWin later must not shut the application down.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                Manifest manifest = Manifest.Load();
                report.AppendLine("manifest: build " + manifest.Build + ", "
                    + manifest.Tools.Count + " tools: " + string.Join(", ", manifest.Ids.ToArray()));
                // An empty manifest counts as a failure, but the run goes on so that the renders
                // are still produced.
                if (manifest.Tools.Count == 0) { report.AppendLine("no tools in manifest.ini"); fail = 1; }

                string inst = Manifest.Resource("install.ps1");
                // The marker is searched for ordinally; if it is absent, the resource is not the
                // expected installer.
                if (inst.IndexOf("##OYSTER-POWERSHELL-BELOW##", StringComparison.Ordinal) < 0) {
                    report.AppendLine("install.ps1 isn't the toolkit installer"); fail = 1;
                }

                // both themes
                foreach (bool dark in new[] { false, true }) {
                    Ui.LoadTheme(app, dark);
                    string suffix = dark ? "-dark" : "";

                    // every visual state of the setup window
                    var vm = new SetupVm(manifest, false);
                    foreach (ToolItem tool in vm.Tools) { tool.Installed = null; tool.SetQuiet(true); }
                    // The content is rendered outside its Window, at the fixed size set in Save,
                    // without the window being shown.
                    FrameworkElement view = Detach(Ui.BuildWindow(vm));
                    vm.Sample("choose");
                    Save(view, Path.Combine(outDir, "setup-choose" + suffix + ".png"), report);
                    // Only the light theme renders the update, remove, working and done states, so
                    // the dark theme yields just setup-choose-dark.png.
                    if (!dark) {
                        vm.SampleInstalled();
                        Save(view, Path.Combine(outDir, "setup-update.png"), report);
                        // The same view is rendered again after each command or sample changes the
                        // view model, so the order of these steps decides what each PNG shows.
                        vm.LinkCommand.Execute(null);
                        Save(view, Path.Combine(outDir, "setup-remove.png"), report);
                        vm.SecondaryCommand.Execute(null);
                        vm.Sample("work");
                        Save(view, Path.Combine(outDir, "setup-working.png"), report);
                        vm.Sample("done");
                        Save(view, Path.Combine(outDir, "setup-done.png"), report);
                    }
                }

                Ui.LoadTheme(app, false);
                var setupVm = new SetupVm(manifest, false);
                foreach (ToolItem tool in setupVm.Tools) { tool.Installed = null; tool.SetQuiet(true); }
                Window setupWin = Ui.BuildWindow(setupVm);
                setupVm.Sample("choose");
                setupWin.WindowStartupLocation = WindowStartupLocation.Manual;
                setupWin.Left = 16; setupWin.Top = 16;
                if (!FocusRing.SelfTest(setupWin, "setup", report, 40, null)) fail = 1;
                setupWin.Close();

                using (Bitmap icon = Ui.DrawLogo(256)) icon.Save(Path.Combine(outDir, "setup-icon.png"));
            } catch (Exception err) {
                report.AppendLine("FAILED: " + err);
                fail = 1;
            }
            // Count goes up once per WriteLine, so each finished trace message counts as one
            // problem.
            if (bindings.Count > 0) {
                report.AppendLine("Binding problems:");
                report.Append(bindings.Text);
                fail = 1;
            }
            report.AppendLine(fail == 0 ? "OK" : "FAILED");
            // A failure to write the report is ignored; the return value still carries the result.
            try { File.WriteAllText(Path.Combine(outDir, "selftest.txt"), report.ToString()); }
            catch { }
            return fail;
        }

        /// <summary>
        /// Re-parent a window's content for off-screen rendering, re-inheriting
        /// its window-level resources the way a Window does.
        /// </summary>
        static FrameworkElement Detach(Window w) {
            var view = (FrameworkElement)w.Content;
            w.Content = null;
            // The bindings no longer inherit the window's DataContext once the content is
            // detached, so it is copied onto the view.
            view.DataContext = w.DataContext;
            // The font family and foreground are resource references, so they follow whichever
            // theme is loaded.
            view.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
            view.SetResourceReference(TextElement.ForegroundProperty, "Ink");
            TextElement.SetFontSize(view, 14.0);
            return view;
        }

        static void Save(FrameworkElement root, string file, StringBuilder report) {
            const int w = 640, h = 720;
            // Three passes of settle, measure, arrange and update let layout changes queued by one
            // pass take effect before the render.
            for (int i = 0; i < 3; i++) { Ui.Settle(); root.Measure(new Size(w, h)); root.Arrange(new Rect(0, 0, w, h)); root.UpdateLayout(); }
            // At 96 dpi one device-independent unit is one pixel, so the PNG is 640 by 720 pixels.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = File.Create(file)) encoder.Save(fs);
            report.AppendLine("rendered " + Path.GetFileName(file));
        }

        /// <summary>
        /// Write adds a message fragment without counting it; WriteLine ends the message and counts
        /// it.
        /// </summary>
        class Collector : TraceListener {
            public readonly StringBuilder Text = new StringBuilder();
            public int Count;
            public override void Write(string message) { Text.Append(message); }
            public override void WriteLine(string message) { Text.AppendLine(message); Count++; }
        }
    }
}
