using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>A column whose depth keeps one fixed allowance below its last control, shown or hidden.</summary>
public sealed class SoloColumn : TableLayoutPanel
{
    private int layouts;
    private int clamp = -1;

    /// <summary>Where the column's own layout ends, without any of the .NET Form's reserve added.</summary>
    private int Needed()
    {
        // AutoScrollPosition.Y is zero or negative, so this turns on-screen bottoms into content
        // depth: scrolled 120 down, a control ending at 80 on screen reaches 200.
        int at = -AutoScrollPosition.Y, bottom = 0;
        foreach (Control c in Controls)
            if (c.Visible && (c.Width != 0 || c.Height != 0))
                bottom = Math.Max(bottom, c.Bottom + at + c.Margin.Bottom);
        return bottom + Padding.Bottom;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        layouts++;
        clamp = -1;
        try
        {
            base.OnLayout(levent);
            if (!IsHandleCreated)
                return;
            var needed = Needed();
            // Only too shallow is corrected, or it would grow without end: the minimum makes the next
            // layout end here, and only then does it hold. A little deeper than the controls is never
            // cut, so a label may hold empty space below it.
            var shallow = DisplayRectangle.Height + Padding.Vertical > Math.Max(ClientSize.Height, needed) + 2;
            var reserve = AutoScrollMinSize.Height != needed;
            if (!shallow && !reserve)
                return;
            if (reserve) AutoScrollMinSize = new Size(0, needed);
            if (shallow) clamp = Math.Max(ClientSize.Height, needed - Padding.Vertical);
            base.OnLayout(levent);
        }
        finally
        {
            layouts--;
            // Reset even when layout throws, so DisplayRectangle is clamped only during the second
            // pass above.
            clamp = -1;
        }
    }

    public override Rectangle DisplayRectangle
    {
        get
        {
            var r = base.DisplayRectangle;
            // The clamp only ever shrinks the display height, never grows it.
            if (clamp >= 0 && r.Height > clamp)
                r.Height = clamp;
            return r;
        }
    }

    public SoloColumn()
    {
        // One filter for the whole process, shared by every column and never removed.
        if (filter is null)
        {
            filter = new KeyTick();
            Application.AddMessageFilter(filter);
        }
    }

    private sealed class KeyTick : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // WM_KEYDOWN 0x100, WM_SYSKEYDOWN 0x104: note when a key was last pressed.
            if (m.Msg == 0x100 || m.Msg == 0x104)
                keyAt = Environment.TickCount;
            return false;
        }
    }

    private static KeyTick? filter;
    private static int keyAt = int.MinValue / 2;

    protected override Point ScrollToControl(Control activeControl)
    {
        // Within 500 ms of a key press the column scrolls to the focused control as usual, so
        // tabbing between fields still follows focus; otherwise refocusing the control that
        // already has focus keeps the scroll where it is.
        if (Environment.TickCount - keyAt >= 500 && IsActive(activeControl))
            return AutoScrollPosition;
        return base.ScrollToControl(activeControl);
    }

    /// <summary>True when keyboard focus, followed down through any nested container from the active
    /// control, ends at this control - a group box fills its frame with one panel that then holds the
    /// rows, and the column only ever sees the panel.</summary>
    private bool IsActive(Control c)
    {
        // Any failure counts as active, which keeps the scroll position.
        try
        {
            Control? focus = (GetContainerControl() as ContainerControl)?.ActiveControl;
            while (focus is ContainerControl nested && nested.ActiveControl is not null)
                focus = nested.ActiveControl;
            return focus is not null && ReferenceEquals(focus, c);
        }
        catch { return true; }
    }
}
