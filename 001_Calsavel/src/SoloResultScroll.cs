using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Scrolls a result table that is wider than its box, horizontally only: the table is hosted in a
/// panel as wide as fits, with a horizontal scrollbar when the table is wider than that. The host
/// takes the wheel only with Shift held (<see cref="WideHost"/>).
/// </summary>
public static class SoloResultScroll
{
    /// <summary>
    /// A page's own table, hosted so the page can scroll sideways: the host is sized from the table's
    /// own size, and again whenever the table's size changes.
    /// </summary>
    public static Control Wrap(TableLayoutPanel tab)
    {
        var host = new WideHost
        {
            AutoScroll = true,
            // AutoSize would grow the host to the table's whole width: the host must size itself from what fits.
            AutoSize = false,
            Margin = tab.Margin,
            Padding = Padding.Empty,
            BackColor = tab.BackColor,
        };
        // The host carries the table's margin; the table sits at the host's origin. The host is sized
        // from the table's own size rather than its AutoScrollMinSize.
        tab.Margin = Padding.Empty;
        tab.Location = Point.Empty;
        host.Controls.Add(tab);
        // Until Fit puts a width in Tag, Size treats the room as unlimited, so the host matches
        // the table.
        host.Size = tab.PreferredSize;
        // A table that grows or shrinks resizes its host, keeping the scrollbar only while it is
        // needed.
        tab.SizeChanged += (_, _) => Size(host, tab);
        return host;
    }

    /// <summary>
    /// The child an outside action must measure against: the host's parent when the table is wrapped,
    /// the table's own parent when it is not.
    /// </summary>
    public static Control? Outer(TableLayoutPanel? tab)
    {
        // A plain Panel parent is taken to be the host. Flow and table panels are layout parents,
        // not hosts.
        return tab?.Parent is Panel pnl and not FlowLayoutPanel and not TableLayoutPanel
            ? pnl.Parent : tab?.Parent;
    }

    /// <summary>Fits a wrapped table into the window <paramref name="w"/> wide, with the horizontal scrollbar if the table is wider than that.</summary>
    public static void Fit(TableLayoutPanel tab, int w)
    {
        if (tab?.Parent is Panel host and not FlowLayoutPanel and not TableLayoutPanel)
        {
            // The width is kept in the host's Tag for later resizes, never below Ui.Px(60).
            host.Tag = Math.Max(Ui.Px(60), w);
            Size(host, tab);
        }
    }

    static void Size(Panel host, TableLayoutPanel tab)
    {
        int avail = host.Tag is int t ? t : int.MaxValue;
        int w = tab.Width; // the table's own width, which the host scrolls sideways by
        int h = tab.Height;
        bool scroll = w > avail;
        // With room 400 and a 600×200 table, the host is 400 wide and 200 plus the scrollbar's
        // height tall. A 300-wide table gets 300×200 and no scrollbar.
        var size = new Size(scroll ? avail : w, h + (scroll ? SystemInformation.HorizontalScrollBarHeight : 0));
        if (host.Size != size) host.Size = size; // unchanged is no layout for the table either
    }

    /// <summary>Scrolls with the wheel only while Shift is held and only a horizontal scrollbar is shown; otherwise the wheel is left to the page.</summary>
    sealed class WideHost : Panel
    {
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Shift) != 0 && HScroll && !VScroll) base.OnMouseWheel(e);
        }
    }
}
