/*
 * Stops mouse presses on buttons, sliders, thumbs, scroll bars and scroll viewers from taking
 * keyboard focus, and measures that on a live window. Install registers two class-wide handlers
 * once per process. One cancels such a pointer-driven focus change and moves focus onto the
 * window. The other hooks each window as it loads, so hiding the window forgets its focused
 * element and showing it resynchronises the mouse. SelfTest drives real cursor moves, clicks and a
 * Tab press through user32, pumping the dispatcher between steps so WPF handles the injected
 * input, and writes each finding to a report.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Text;
using System.Windows.Automation;
using System.Windows.Threading;

namespace OysterToolkitSetup
{
    internal static class FocusRing
    {
        /// <summary>
        /// Attached flag set on a window once OnWindowLoaded has hooked its IsVisibleChanged, so a
        /// repeated Loaded doesn't add a second handler.
        /// </summary>
        private static readonly DependencyProperty HookedProperty =
            DependencyProperty.RegisterAttached(
                "FocusRingHooked", typeof(bool), typeof(FocusRing), new PropertyMetadata(false));

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int i);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Set by the first Install call; later calls return at once, so the class handlers are
        /// registered a single time.
        /// </summary>
        private static bool done;

        public static void Install()
        {
            if (done) return;
            done = true;
            // Passing true as the last argument runs the handler even when another handler already
            // marked the event handled. A class handler covers every UIElement, including ones
            // created later, which is why it is installed before any window exists.
            EventManager.RegisterClassHandler(typeof(UIElement),
                Keyboard.PreviewGotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnPreviewFocus), true);
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded), true);
        }

        /// <summary>
        /// Controls treated as used by pointer alone; a press on any of these, or on any subclass
        /// such as Button, CheckBox or RepeatButton, should not move keyboard focus.
        /// </summary>
        private static bool PointerOnly(object o)
        {
            return o is ButtonBase || o is Slider || o is Thumb || o is ScrollBar || o is ScrollViewer;
        }

        /// <summary>
        /// True only when the latest input came from a mouse or stylus and a mouse button is still
        /// down; a focus change driven by Tab or another key leaves the keyboard as
        /// MostRecentInputDevice and returns false.
        /// </summary>
        private static bool PointerPressed()
        {
            InputDevice d = InputManager.Current.MostRecentInputDevice;
            if (!(d is MouseDevice) && !(d is StylusDevice)) return false;
            return Mouse.LeftButton == MouseButtonState.Pressed ||
                   Mouse.RightButton == MouseButtonState.Pressed ||
                   Mouse.MiddleButton == MouseButtonState.Pressed;
        }

        private static void OnPreviewFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // PreviewGotKeyboardFocus tunnels from the root, so this class handler runs for every
            // ancestor on the route; only the call whose sender is the element receiving focus
            // acts.
            if (!ReferenceEquals(sender, e.NewFocus)) return;
            if (!PointerOnly(e.NewFocus) || !PointerPressed()) return;
            // Marking the preview event handled cancels the focus change, so the pressed control
            // never becomes focused.
            e.Handled = true;
            Window w = Window.GetWindow((DependencyObject)e.NewFocus);
            DependencyObject back = e.OldFocus as DependencyObject;
            // With no earlier focus, or with focus already on the window itself, there is nothing
            // to move off.
            if (w == null || back == null || back == w) return;
            // Posted at Send priority so it runs ahead of other queued work once the current focus
            // change unwinds. It moves focus from the old element to the window, but only while
            // the window is active and a child of it, not the window, holds focus; if the window
            // refuses focus, keyboard focus is cleared instead.
            w.Dispatcher.BeginInvoke((Action)(delegate()
            {
                if (!w.IsActive || !w.IsKeyboardFocusWithin || w.IsKeyboardFocused) return;
                if (!w.Focus())
                    Keyboard.ClearFocus();
            }), DispatcherPriority.Send);
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Window w = sender as Window;
            if (w == null || (bool)w.GetValue(HookedProperty)) return;   // Loaded can repeat
            w.SetValue(HookedProperty, true);
            // On hide, clearing the window's logical focused element keeps WPF from giving focus
            // back to that control when the window is activated again. On show, Mouse.Synchronize
            // is posted at Input priority so hover state is recomputed for where the cursor is
            // now.
            w.IsVisibleChanged += delegate
            {
                if (!w.IsVisible)
                {
                    FocusManager.SetFocusedElement(w, null);
                    return;
                }
                w.Dispatcher.BeginInvoke((Action)(delegate() { Mouse.Synchronize(); }), DispatcherPriority.Input);
            };
        }

        /// <summary>
        /// Measures the focus ring on a window that is already built: presses each button for real
        /// and checks that the press left nothing focused, then reopens the window and checks again,
        /// and finally checks that Tab still moves the keyboard focus to a control.
        /// </summary>
        public static bool SelfTest(Window w, string name, StringBuilder report, int limit, Func<ButtonBase, bool> skip)
        {
            // ok gathers every failure; pressed counts buttons clicked, and compared counts
            // buttons checked after reopening.
            bool ok = true;
            int pressed = 0, compared = 0;
            try
            {
                Install();
                // Topmost, activation and Front keep the window in front, so injected clicks land
                // on it rather than on another window.
                w.Topmost = true;
                w.ShowActivated = true;
                if (!w.IsVisible) w.Show();
                Front(w);
                // The wait lets the window lay out and render before any position is read.
                Pump(400);
                // Indices 0 and 1 give the primary screen's width and height. The cursor is parked
                // in a corner away from the window, e.g. 1920×1080 gives (1917, 1077), or (3,
                // 1077) when the window covers that corner. The window's bounds are in
                // device-independent units and are scaled to pixels before the comparison.
                Rect screen = new Rect(0, 0, GetSystemMetrics(0), GetSystemMetrics(1));
                Point arrow = new Point(screen.Right - 3, screen.Bottom - 3);
                Rect wr = new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight);
                wr.Transform(PresentationSource.FromVisual(w).CompositionTarget.TransformToDevice);
                if (wr.Contains(arrow)) arrow = new Point(3, screen.Bottom - 3);

                SetCursorPos((int)arrow.X, (int)arrow.Y);
                Pump(300);

                List<ButtonBase> buttons = new List<ButtonBase>();
                Collect(w, w, screen, buttons, skip);

                // Each button's pixels are captured now, with the cursor parked away, as the
                // baseline for the look check after reopening.
                List<byte[]> before = new List<byte[]>();
                foreach (ButtonBase b in buttons) before.Add(Snap(b));

                // limit caps the number of presses, not the buttons visited; hidden or disabled
                // buttons are passed over without counting.
                for (int i = 0; i < buttons.Count && pressed < limit; i++)
                {
                    ButtonBase b = buttons[i];
                    if (!b.IsVisible || !b.IsEnabled) continue;
                    Point c = b.PointToScreen(new Point(b.ActualWidth / 2, b.ActualHeight / 2));
                    Front(w);
                    SetCursorPos((int)c.X, (int)c.Y);
                    Pump(60);
                    // The left button goes down at the centre, and h records whether focus arrived
                    // during the press. The cursor returns to the parked corner before the
                    // release, so the release happens away from the button.
                    Press(true);
                    Pump(80);
                    bool h = b.IsKeyboardFocusWithin;
                    SetCursorPos((int)arrow.X, (int)arrow.Y);
                    Pump(60);
                    Press(false);
                    Pump(60);
                    pressed++;
                    // A button fails if it had focus while pressed or still has it after the
                    // release.
                    if (h || b.IsKeyboardFocusWithin)
                    {
                        ok = false;
                        report.AppendLine("FAILED: " + name + ": " + Describe(b) + " took the keyboard focus from a mouse press");
                    }
                }

                // Hiding and showing runs the IsVisibleChanged hook, and the longer wait lets any
                // focus restore and hover update settle.
                w.Hide();
                Pump(150);
                w.Show();
                Front(w);
                SetCursorPos((int)arrow.X, (int)arrow.Y);
                Pump(500);

                DependencyObject f = Keyboard.FocusedElement as DependencyObject;
                // A pointer-only control holding focus right after reopening means focus was
                // handed back to it.
                if (f != null && f != w && PointerOnly(f))
                {
                    ok = false;
                    report.AppendLine("FAILED: " + name + ": " + Describe(f) + " got the keyboard focus back when the window opened again");
                }
                for (int i = 0; i < buttons.Count; i++)
                {
                    ButtonBase b = buttons[i];
                    if (!b.IsVisible) continue;
                    compared++;
                    if (b.IsKeyboardFocusWithin)
                    {
                        ok = false;
                        report.AppendLine("FAILED: " + name + ": " + Describe(b) + " has the keyboard focus after reopening");
                    }
                    // Fails when more pixels differ than the larger of 12 or one percent of the
                    // rounded-up area. For example, a 100 by 30 button allows Max(12, 3000 / 100)
                    // = 30 pixels, while a 16 by 16 button gets 256 / 100 = 2 and so the floor of
                    // 12.
                    int d = Diff(before[i], Snap(b));
                    int area = (int)(Math.Ceiling(b.ActualWidth) * Math.Ceiling(b.ActualHeight));
                    if (d > Math.Max(12, area / 100))
                    {
                        ok = false;
                        report.AppendLine("FAILED: " + name + ": " + Describe(b) + " looks different after a press and reopening (" + d + " pixels: a border, ring or shade stayed)");
                    }
                }

                Front(w);
                Pump(100);
                // Sends a real Tab key press; focus counts as reached only when it lands on a
                // visual inside this window other than the window itself.
                Key(0x09);
                Pump(250);
                DependencyObject t = Keyboard.FocusedElement as DependencyObject;
                bool reached = t != null && t != w && t is Visual && w.IsAncestorOf((Visual)t);
                if (!reached)
                {
                    ok = false;
                    report.AppendLine("FAILED: " + name + ": Tab didn't move the keyboard focus to a control");
                }

                report.AppendLine("focus ring " + name + ": pressed " + pressed + " of " + buttons.Count +
                    " buttons, compared " + compared + ", Tab " +
                    (reached ? "reaches " + Describe(t) : "does nothing") + (ok ? ", OK" : ""));
                // With no press made, the run proved nothing, so it counts as a failure even when
                // no other check failed.
                if (pressed == 0)
                {
                    ok = false;
                    report.AppendLine("FAILED: " + name + ": no button on screen to press");
                }
            }
            catch (Exception ex)
            {
                // An exception at any step ends the run as a failure, with its message in the
                // report; the finally block hides the window whether or not the run passed.
                ok = false;
                report.AppendLine("FAILED: " + name + ": focus ring test: " + ex.Message);
            }
            finally
            {
                try { w.Hide(); } catch { }
            }
            return ok;
        }

        /// <summary>
        /// Walks the visual tree depth first, collecting buttons that a real click at their centre
        /// would hit. A subtree is dropped when its root is hidden or collapsed, disabled, not
        /// hit-testable, or a slider or scroll bar. A collected button's children are not walked,
        /// so a button nested in another isn't listed, while a repeat button or a button failing
        /// the checks has its children walked.
        /// </summary>
        private static void Collect(DependencyObject d, Window w, Rect screen, List<ButtonBase> list, Func<ButtonBase, bool> skip)
        {
            UIElement el = d as UIElement;
            if (el != null && (el.Visibility != Visibility.Visible || !el.IsEnabled || !el.IsHitTestVisible)) return;
            if (d is Slider || d is ScrollBar) return;
            ButtonBase b = d as ButtonBase;
            // skip lets the caller exclude a button together with everything inside it.
            if (b != null && skip != null && skip(b)) return;
            if (b != null && !(b is RepeatButton) && b.ActualWidth >= 8 && b.ActualHeight >= 8)
            {
                // Only buttons whose centre is on screen and actually hit-tests to the button itself.
                try
                {
                    Point local = new Point(b.ActualWidth / 2, b.ActualHeight / 2);
                    Point c = b.PointToScreen(local);
                    // Hit-testing the window at the centre, translated into window coordinates,
                    // rules out buttons covered by another element; the hit may be a part of the
                    // button's template, hence IsAncestorOf.
                    HitTestResult hit = VisualTreeHelper.HitTest(w, b.TranslatePoint(local, w));
                    DependencyObject hv = hit == null ? null : hit.VisualHit;
                    if (screen.Contains(c) && hv != null && (hv == b || b.IsAncestorOf(hv)))
                    {
                        list.Add(b);
                        return;
                    }
                }
                catch { }
            }
            // Reached when the element is not a collectable button, including when a coordinate
            // conversion above threw, so its children are searched instead.
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++) Collect(VisualTreeHelper.GetChild(d, i), w, screen, list, skip);
        }

        /// <summary>
        /// Renders the element through a VisualBrush drawn at its top-left, unscaled, into a 96 dpi
        /// premultiplied BGRA bitmap, and returns the raw bytes: four per pixel, row after row.
        /// Sizes round up and are at least 1, so 80.4 by 0 gives 81 by 1, which is 324 bytes.
        /// </summary>
        private static byte[] Snap(FrameworkElement el)
        {
            int width = Math.Max(1, (int)Math.Ceiling(el.ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(el.ActualHeight));
            DrawingVisual d = new DrawingVisual();
            using (DrawingContext dc = d.RenderOpen())
                dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null, new Rect(0, 0, width, height));
            RenderTargetBitmap r = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            r.Render(d);
            byte[] px = new byte[width * height * 4];
            r.CopyPixels(px, width * 4, 0);
            return px;
        }

        /// <summary>
        /// Counts pixels where any of the four channels moved by more than 40. Arrays of different
        /// length, meaning the element changed size, give int.MaxValue / 2, which exceeds any
        /// threshold SelfTest uses.
        /// </summary>
        private static int Diff(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return int.MaxValue / 2;
            int n = 0;
            for (int i = 0; i < a.Length; i += 4)
            {
                if (Math.Abs(a[i] - b[i]) > 40 || Math.Abs(a[i + 1] - b[i + 1]) > 40 ||
                    Math.Abs(a[i + 2] - b[i + 2]) > 40 || Math.Abs(a[i + 3] - b[i + 3]) > 40) n++;
            }
            return n;
        }

        /// <summary>
        /// Builds a label for report lines: the type name, then the element's Name if set, then
        /// quoted text. The text is taken from the automation name, else string content, else the
        /// first non-empty TextBlock inside, else a string tooltip. A Button named Go whose content
        /// is "Next" gives Button Go "Next"; null gives nothing, and a non-FrameworkElement gives
        /// just its type name.
        /// </summary>
        private static string Describe(object o)
        {
            FrameworkElement fe = o as FrameworkElement;
            string type = o == null ? "nothing" : o.GetType().Name;
            if (fe == null) return type;
            string text = AutomationProperties.GetName(fe);
            if (string.IsNullOrEmpty(text))
            {
                ContentControl cc = fe as ContentControl;
                if (cc != null && cc.Content is string) text = (string)cc.Content;
                else
                {
                    TextBlock tb = FirstText(fe);
                    if (tb != null) text = tb.Text;
                }
            }
            if (string.IsNullOrEmpty(text) && fe.ToolTip is string) text = (string)fe.ToolTip;
            if (!string.IsNullOrEmpty(fe.Name)) type += " " + fe.Name;
            return string.IsNullOrEmpty(text) ? type : type + " \"" + text + "\"";
        }

        /// <summary>
        /// Pre-order depth-first search returning the first TextBlock with non-empty text, or null
        /// if none exists.
        /// </summary>
        private static TextBlock FirstText(DependencyObject d)
        {
            TextBlock t = d as TextBlock;
            if (t != null && !string.IsNullOrEmpty(t.Text)) return t;
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++)
            {
                TextBlock r = FirstText(VisualTreeHelper.GetChild(d, i));
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Forces the window to the foreground only when another window holds it, then activates it
        /// in WPF. Any failure is ignored, so a test step is not aborted here.
        /// </summary>
        private static void Front(Window w)
        {
            try
            {
                IntPtr me = new WindowInteropHelper(w).Handle;
                if (GetForegroundWindow() != me)
                {
                    // ALT down then up lets this process bring its window to the foreground.
                    keybd_event(0x12, 0, 0, UIntPtr.Zero);
                    // Flag 2 marks a key release.
                    keybd_event(0x12, 0, 2, UIntPtr.Zero);
                    SetForegroundWindow(me);
                }
                w.Activate();
            }
            catch { }
        }

        /// <summary>
        /// Runs a nested dispatcher loop for about ms milliseconds, so layout, rendering, input and
        /// posted work proceed while SelfTest waits; the timer stops itself and ends the frame on
        /// its first tick.
        /// </summary>
        private static void Pump(int ms)
        {
            DispatcherFrame f = new DispatcherFrame();   // WPF work is dispatcher posts, so the queue has to run
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += delegate { t.Stop(); f.Continue = false; };
            t.Start();
            Dispatcher.PushFrame(f);
        }

        private static void Press(bool down)
        {
            // Left button down or up at the cursor's current position; no move flag is passed, so
            // the zero offsets mean no movement.
            mouse_event(down ? 0x0002u : 0x0004u, 0, 0, 0, UIntPtr.Zero);
        }

        /// <summary>
        /// Presses and releases one virtual key, for example 0x09 for Tab.
        /// </summary>
        private static void Key(byte vk)
        {
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, 2, UIntPtr.Zero);
        }
    }
}
