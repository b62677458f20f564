using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Calsavel
{
    public static class PanelWide
    {
        /// <summary>
        /// When set, Work returns this rectangle instead of the form's own work area.
        /// </summary>
        public static Rectangle? TestWork;

        public static Rectangle Work(Form f)
        {
            return TestWork ?? Ui.WorkArea(f);
        }

        public static int Limit(Form f)
        {
            return Work(f).Width - Ui.Px(36);
        }

        // hold: once the form has been shown (or resized by the user), keep it from growing
        // wider than that width.
        public static void Attach(Form f, bool hold = false)
        {
            // The weak table attaches each form only once and does not keep closed forms alive.
            if (f == null || attached.TryGetValue(f, out _)) return;
            attached.Add(f, new object());
            // busy stops re-entry, because wrapping and resizing raise SizeChanged and Layout
            // again; sizing skips all work while the user drags.
            bool busy = false, sizing = false;
            int held = 0;
            Action<int> fit = limit =>
            {
                if (busy || f.IsDisposed) return;
                busy = true;
                try
                {
                    int n = Cap(f, limit);
                    if (n > 0)
                        Log.Write("panel wide: \"" + f.Text + "\" held to " + limit + " px (" + n +
                            " line(s) or row(s) wrapped)");
                }
                catch (Exception ex) { Log.Write("panel wide: " + ex.Message); }
                finally { busy = false; }
            };
            f.Load += (s, e) => fit(Limit(f));
            if (hold) f.Shown += (s, e) => held = f.Width;
            f.ResizeBegin += (s, e) => sizing = true;
            // Set after any user resize, even when hold is false, so that width then caps later
            // growth.
            f.ResizeEnd += (s, e) => { sizing = false; held = f.Width; };
            f.SizeChanged += (s, e) =>
            {
                if (busy || sizing) return;
                if (f.Width > Limit(f)) fit(Limit(f));
                else if (held > 0 && f.Width > held) fit(held);
            };
            f.Layout += (s, e) =>
            {
                if (busy || sizing || f.IsDisposed) return;
                // Widens the panel by what its pinned content is short of, but never past the
                // limit; a panel that does not size itself is then held to the limit.
                int over = PinnedOver(f);
                if (over <= 0) return;
                busy = true;
                try
                {
                    int m = Limit(f);
                    // Width 500, over 80, limit 540: min(580, 540) = 540. A form already at 600
                    // stays at 600, because Max never lets w go below the current width.
                    int w = Math.Min(f.Width + over, Math.Max(f.Width, m));
                    if (w > f.Width)
                    {
                        f.Width = w;
                        // Moves held along with the widening, so SizeChanged does not wrap the
                        // panel straight back to the old width.
                        if (held > 0) held = w;
                        Log.Write("panel wide: \"" + f.Text + "\" " + over + " px wider for its pinned content");
                    }
                    if (!f.AutoSize && f.Width > m) f.Width = m;
                }
                catch (Exception ex) { Log.Write("panel wide: " + ex.Message); }
                finally { busy = false; }
            };
        }

        // How far a panel is short of fitting its pinned content: an auto-scrolling control
        // holding a single auto-sized control docked to the top, whose preferred width exceeds
        // the scrolling control's client width. Zero when it fits, or is not such a panel.
        internal static int PinnedOver(Form f)
        {
            int over = 0;
            foreach (Control ctl in f.Controls)
            {
                ScrollableControl sc = ctl as ScrollableControl;
                if (sc == null || !sc.AutoScroll || !ctl.Visible || ctl.Controls.Count != 1) continue;
                Control page = ctl.Controls[0];
                if (page != null && page.Dock == DockStyle.Top && page.AutoSize)
                    over = Math.Max(over, page.GetPreferredSize(Size.Empty).Width - sc.ClientSize.Width);
            }
            return over;
        }

        public static int Cap(Form f)
        {
            return Cap(f, Limit(f));
        }

        // Fits the panel into limit by wrapping auto-sized labels that reach past it, and,
        // when no label could be wrapped, by letting left-to-right flow rows wrap. Returns the
        // number of controls changed.
        public static int Cap(Form f, int limit)
        {
            int n = 0;
            int floor = Ui.Px(120);
            // Each pass may wrap more controls, and the next layout can expose new overflow. Six
            // passes at most; the loop stops early once the form fits or nothing changed.
            for (int pass = 0; pass < 6; pass++)
            {
                LayoutAll(f);
                if (f.Width <= limit) break;
                // Rightmost client x a control may reach. Limit 1000, Width 1016, ClientSize.Width
                // 1000, Padding.Right 12 gives max 972.
                int max = limit - (f.Width - f.ClientSize.Width) - f.Padding.Right;
                bool split = false;
                foreach (Control c in All(f))
                {
                    Label l = c as Label;
                    if (l == null || !l.AutoSize || string.IsNullOrEmpty(l.Text)) continue;
                    int left = Left(c, f);
                    // The floor keeps a label at least Ui.Px(120) wide, even near the right edge,
                    // so such a label can still overflow.
                    int avail = Math.Max(floor, max - left);
                    if (left + l.Width <= max) continue;
                    // Skips labels already capped at or below avail, so a label is not counted
                    // again on later passes.
                    if (l.MaximumSize.Width > 0 && l.MaximumSize.Width <= avail) continue;
                    l.MaximumSize = new Size(avail, l.MaximumSize.Height);
                    split = true;
                    n++;
                }
                if (!split)
                {
                    foreach (Control c in All(f))
                    {
                        FlowLayoutPanel p = c as FlowLayoutPanel;
                        // A row wrapped here has WrapContents set, so later passes skip it.
                        if (p == null || p.FlowDirection != FlowDirection.LeftToRight || p.WrapContents) continue;
                        int left = Left(c, f);
                        int avail = Math.Max(floor, max - left);
                        if (left + p.Width <= max) continue;
                        p.WrapContents = true;
                        p.MaximumSize = new Size(avail, p.MaximumSize.Height);
                        split = true;
                        n++;
                    }
                }
                if (!split) break;
            }
            return n;
        }

        private static void LayoutAll(Form f)
        {
            List<Control> all = new List<Control>(All(f));
            // All lists parents before their children; reversed, inner containers lay out before
            // their ancestors, and the form goes last.
            all.Reverse();
            foreach (Control c in all)
                if (c.HasChildren) c.PerformLayout();
            f.PerformLayout();
        }

        private static int Left(Control c, Form f)
        {
            int left = 0;
            for (Control p = c; p != null && p != f; p = p.Parent) left += p.Left;
            return left;
        }

        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control ch in c.Controls)
            {
                yield return ch;
                foreach (Control g in All(ch)) yield return g;
            }
        }

        private static readonly ConditionalWeakTable<Form, object> attached = new ConditionalWeakTable<Form, object>();
    }
}
