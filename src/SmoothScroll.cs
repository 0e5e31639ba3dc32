using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OysterToolkitSetup {

    /// <summary>
    /// Eased mouse-wheel scrolling: a wheel turn sets where a ScrollViewer is
    /// headed, and the vertical offset is stepped towards it on every rendered
    /// frame until it settles.
    /// </summary>
    static class SmoothScroll {
        /// <summary>
        /// Line is pixels per wheel line. The other two are glide tails in ms: WheelMs for whole
        /// 120-step notches, PadMs for finer deltas.
        /// </summary>
        const double Line = 16.0, WheelMs = 90.0, PadMs = 40.0;

        static Func<bool> allowed;
        static readonly Dictionary<ScrollViewer, Glide> glides = new Dictionary<ScrollViewer, Glide>();
        static TimeSpan last;
        static bool ticking;

        class Glide {
            public double Target;                   // where it's headed
            public double Set;                      // where we last put it
            public double Ms;                       // how long the tail takes to get there
        }

        public static void Install(Func<bool> animate) {
            // Only the first call takes effect, and later callbacks are ignored.
            if (allowed != null) return;    // the callback doesn't change
            allowed = animate;
            EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.MouseWheelEvent,
                new MouseWheelEventHandler(OnWheel));
        }

        /// <summary>
        /// A callback that throws counts as switched off.
        /// </summary>
        static bool On { get { try { return allowed != null && allowed(); } catch { return false; } } }

        static void OnWheel(object sender, MouseWheelEventArgs e) {
            if (e.Handled || e.Delta == 0) return;
            var sv = sender as ScrollViewer;
            if (sv == null) return;
            // scrolling by item, nothing here to scroll, or switched off: leave it alone
            if (sv.CanContentScroll || sv.ScrollableHeight <= 0 || !On) { Stop(sv); return; }

            Glide g;
            bool gliding = glides.TryGetValue(sv, out g);
            // Turns during a glide add to its target, so quick turns build up. At 3 lines, one
            // notch moves 48 px and two quick notches move 96.
            double from = gliding ? g.Target : sv.VerticalOffset;
            int lines = SystemParameters.WheelScrollLines;
            double per = lines < 0 ? sv.ViewportHeight : lines * Line;      // negative: a page
            // Positive delta scrolls up. The result is clamped to 0 through ScrollableHeight.
            double next = Math.Max(0, Math.Min(sv.ScrollableHeight, from - e.Delta / 120.0 * per));

            // already at this end: let a scroller further out move instead
            if (Math.Abs(next - from) < 0.5 && !gliding) {
                ScrollViewer outer = Outer(sv);
                if (outer != null) { e.Handled = true; Wheel(outer, e.Delta); }
                return;
            }

            e.Handled = true;
            // A new glide starts from the current offset.
            if (!gliding) { g = new Glide(); g.Set = sv.VerticalOffset; glides[sv] = g; }
            g.Target = next;
            g.Ms = e.Delta % 120 != 0 ? PadMs : WheelMs;
            // Rendering is subscribed only once. Resetting last makes the first frame count as a
            // default step.
            if (!ticking) { ticking = true; last = TimeSpan.Zero; CompositionTarget.Rendering += Tick; }
        }

        /// <summary>
        /// Pass a wheel turn on to an outer viewer. If it doesn't glide there,
        /// it steps three lines, or goes on outwards when that viewer has
        /// nothing to scroll.
        /// </summary>
        static void Wheel(ScrollViewer sv, int delta) {
            // A fresh event is built so the outer viewer can glide through OnWheel. Handled then
            // shows whether it did.
            var forwarded = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta);
            forwarded.RoutedEvent = UIElement.MouseWheelEvent;
            OnWheel(sv, forwarded);
            if (forwarded.Handled) return;
            if (sv.ScrollableHeight > 0)
                for (int i = 0; i < 3; i++) { if (delta > 0) sv.LineUp(); else sv.LineDown(); }
            else { ScrollViewer outer = Outer(sv); if (outer != null) Wheel(outer, delta); }
        }

        static ScrollViewer Outer(DependencyObject d) {
            // The search starts at the parent, so the viewer itself is never returned.
            d = Parent(d);
            while (d != null && !(d is ScrollViewer)) d = Parent(d);
            return d as ScrollViewer;
        }

        static DependencyObject Parent(DependencyObject d) {
            // The visual parent is used when there is one, and the logical parent otherwise.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D) {
                DependencyObject p = VisualTreeHelper.GetParent(d);
                if (p != null) return p;
            }
            return LogicalTreeHelper.GetParent(d);
        }

        /// <summary>
        /// Drop any running glide on this viewer, leaving the offset where it is.
        /// </summary>
        public static void Stop(ScrollViewer sv) { glides.Remove(sv); }

        static void Tick(object sender, EventArgs args) {
            var re = args as RenderingEventArgs;
            TimeSpan now = re != null ? re.RenderingTime : TimeSpan.FromMilliseconds(Environment.TickCount);
            if (now == last) return;                        // two events, one frame's change
            // the first frame counts as one frame, and a long gap is capped,
            // so the glide doesn't skip ahead
            double ms = last == TimeSpan.Zero ? Line : Math.Min(50, (now - last).TotalMilliseconds);
            last = now;
            // Finished viewers are collected and removed after the loop, because the dictionary
            // can't change while it is enumerated.
            var done = new List<ScrollViewer>();
            foreach (KeyValuePair<ScrollViewer, Glide> p in glides) {
                ScrollViewer sv = p.Key;
                Glide g = p.Value;
                double max = sv.ScrollableHeight;
                // off again, or moved by anything else since (the user's grabbed
                // the scrollbar): leave it where it is and let ours go
                if (!sv.IsVisible || !On || Math.Abs(sv.VerticalOffset - Math.Min(g.Set, max)) > 1.5) {
                    done.Add(sv); continue;
                }
                // Clamped again because ScrollableHeight can shrink mid-glide.
                double target = Math.Max(0, Math.Min(max, g.Target));
                // The step is exponential and frame-rate independent. When ms equals Ms, e^-2.3 ≈
                // 0.1, so 90% of the gap is covered. A 16 ms frame with a 90 ms tail covers about
                // a third.
                double set = g.Set + (target - g.Set) * (1 - Math.Exp(-ms / g.Ms * 2.3));
                // Within half a pixel the offset snaps to the target and the glide ends.
                if (Math.Abs(target - set) < 0.5) { set = target; done.Add(sv); }
                g.Set = set;
                sv.ScrollToVerticalOffset(set);
            }
            foreach (ScrollViewer sv in done) glides.Remove(sv);
            // With nothing gliding there is no per-frame work. Clearing ticking lets the next turn
            // subscribe again.
            if (glides.Count == 0) { CompositionTarget.Rendering -= Tick; ticking = false; }
        }
    }
}
