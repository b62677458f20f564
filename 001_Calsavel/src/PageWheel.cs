using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// The mouse wheel moves a whole page, the way a browser moves a page. A wheel over one of the long panels
    /// first went to whichever small thing was under the cursor: a box of numbers turned its digits, and the
    /// page under it never moved.
    ///
    /// The wheel now stays where it moves the control's own contents, a drop-down list, a list, a box of text or a
    /// table with more than fits; elsewhere it turns the nearest scrollable panel that can still move that way,
    /// and a box of numbers or a slider never takes it. Each window calls <see cref="Attach"/> once.
    /// </summary>
    internal static class PageWheel
    {
        /// <summary>
        /// The keys are weak, so this table keeps no control alive. A control seen twice, through a
        /// second Attach or by being removed and added back, gets no second handler.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> hooked = new ConditionalWeakTable<Control, object>();
        private const int Vertical = 1;     // SB_VERT
        private const int RangePagePos = 0x0001 | 0x0002 | 0x0004;   // SIF_RANGE | SIF_PAGE | SIF_POS
        private const int WheelDelta = 120; // WHEEL_DELTA

        [StructLayout(LayoutKind.Sequential)]
        private struct ScrollInfo
        {
            /// <summary>
            /// The field order and sizes follow the Win32 SCROLLINFO layout. Size must be filled in
            /// before the call.
            /// </summary>
            public int Size, Mask, Min, Max, Page, Pos, TrackPos;
        }
        [DllImport("user32.dll")] private static extern bool GetScrollInfo(IntPtr h, int bar, ref ScrollInfo si);

        /// <summary>Reaches every control a window is built of, now and as more get added.</summary>
        public static void Attach(Control root) => Hook(root);

        private static void Hook(Control c)
        {
            if (hooked.TryGetValue(c, out _)) return;
            // The control is marked before recursing, so the ControlAdded subscription below is
            // made only once per control.
            hooked.Add(c, null);
            if (SetsByWheel(c) || c is ListBox || c is ListView || c is TextBoxBase || c is DataGridView)
                c.MouseWheel += Wheel;
            c.ControlAdded += (_, e) => Hook(e.Control);
            foreach (Control child in c.Controls) Hook(child);
        }

        /// <summary>A box of numbers, a slider and a drop-down change their value when the wheel turns over them;
        /// the text box inside a box of numbers counts as the box.</summary>
        private static bool SetsByWheel(Control c) =>
            c is ComboBox || c is UpDownBase || c is TrackBar || c?.Parent is UpDownBase;

        /// <summary>Whether the wheel moves this control's own contents: a drop-down list, or a list, a text box or
        /// a table that has more items than fit. One that fits cannot move, and the page is where the wheel goes.</summary>
        private static bool MovesItself(Control c, int delta)
        {
            if (c is ComboBox cb) return cb.DroppedDown;
            if (SetsByWheel(c) || !c.IsHandleCreated) return false;
            if (c is DataGridView d)
            {
                var vb = d.Controls.OfType<VScrollBar>().FirstOrDefault(b => b.Visible);
                // A grid scroll bar's last Value is Maximum − LargeChange + 1. With Maximum 99 and
                // LargeChange 10, Value 90 is the bottom, and 90 + 10 > 99 sends the wheel on to
                // the page.
                return vb != null && (delta <= 0 ? vb.Value + vb.LargeChange <= vb.Maximum : vb.Value > vb.Minimum);
            }
            var si = new ScrollInfo { Size = Marshal.SizeOf<ScrollInfo>(), Mask = RangePagePos };
            // Everything fits when the range is no longer than a page. For example, Min 0, Max 99
            // and Page 100 give 100 ≤ 100.
            if (!GetScrollInfo(c.Handle, Vertical, ref si) || si.Page <= 0 || si.Max - si.Min + 1 <= si.Page) return false;
            // A negative delta turns down, and zero counts as down. The bottom is Pos = Max − Page
            // + 1, which is 150 for Max 199 and Page 50.
            return delta <= 0 ? si.Pos + si.Page <= si.Max : si.Pos > si.Min;
        }

        /// <summary>The scrollable panel above the cursor that has more to show in this direction.</summary>
        private static ScrollableControl PageThatMoves(Control c, int delta)
        {
            for (var p = c.Parent; p != null; p = p.Parent)
            {
                if (p is ScrollableControl sp && sp.AutoScroll && p is not UpDownBase)
                {
                    // AutoScrollPosition.Y reads negative, so pos is the distance already
                    // scrolled. A display 1500 tall in a 600 client gives a max of 900.
                    int pos = -sp.AutoScrollPosition.Y, max = sp.DisplayRectangle.Height - sp.ClientSize.Height;
                    if (max > 0 && (delta > 0 ? pos > 0 : pos < max)) return sp;
                }
            }
            return null;
        }

        private static void Wheel(object sender, MouseEventArgs e)
        {
            if (e is not HandledMouseEventArgs he || he.Handled) return;
            var c = (Control)sender;
            if (MovesItself(c, e.Delta)) return;                 // a drop-down, a list, a text box, a table
            var page = PageThatMoves(c, e.Delta);
            // A list or text box at its end, with no page to move, leaves the event unhandled, so
            // its own handling still runs.
            if (page == null && !SetsByWheel(c)) return;
            he.Handled = true;                                    // nested panels would each turn their own page
            if (page == null) return;                             // a box of numbers, over a page that all shows

            int lines = SystemInformation.MouseWheelScrollLines;
            // MouseWheelScrollLines is −1 for "a screen at a time", which turns a whole client
            // height; a value of 0 still moves one line. With 3 lines and a 15-pixel font, one 120
            // notch moves 45 pixels.
            int step = lines < 0 ? page.ClientSize.Height : Math.Max(1, lines) * page.Font.Height;
            var p = page.AutoScrollPosition;
            // AutoScrollPosition reads negative and is set positive.
            page.AutoScrollPosition = new Point(-p.X, Math.Max(0, -p.Y - e.Delta * step / WheelDelta));
        }
    }
}
