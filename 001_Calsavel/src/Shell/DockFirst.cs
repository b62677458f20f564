using System.Drawing;
using System.Windows.Forms;

namespace Calsavel.Shell;

// Showing a docked control: it is handed the bounds the parent's layout will give it
// before it becomes visible, so it does not show up at a stale place first.
internal static class DockFirst
{
    public static void Show(Control? c, bool on)
    {
        if (c == null)
        {
            return;
        }
        // Only an edge-docked control that is about to appear is placed first. Fill and None go
        // straight to Visible, and a control with no parent has no layout to predict.
        if (on && !c.Visible && c.Parent != null && c.Dock is DockStyle.Left or DockStyle.Right or DockStyle.Top or DockStyle.Bottom)
        {
            try
            {
                // A failure here only loses the early placement; the Visible change below still
                // happens.
                c.Bounds = Docked(c);
            }
            catch
            {
            }
        }
        if (c.Visible != on)
        {
            c.Visible = on;
        }
    }

    // What the parent's layout will give c, given the visible controls docked before it.
    internal static Rectangle Docked(Control c)
    {
        Control p = c.Parent!;
        Rectangle r = p.DisplayRectangle;
        int n = p.Controls.GetChildIndex(c);
        // WinForms docks from the highest child index down, so the visible controls after c claim
        // their edges before c does.
        for (int i = p.Controls.Count - 1; i > n; i--)
        {
            Control y = p.Controls[i];
            if (!y.Visible)
            {
                continue;
            }
            switch (y.Dock)
            {
                case DockStyle.Left:
                    // For example, with a 800-wide area and a visible 200-wide left pane, r
                    // becomes X + 200 and 600 wide.
                    r = new Rectangle(r.X + y.Width, r.Y, r.Width - y.Width, r.Height);
                    continue;
                case DockStyle.Top:
                    r = new Rectangle(r.X, r.Y + y.Height, r.Width, r.Height - y.Height);
                    continue;
                case DockStyle.Right:
                    r = new Rectangle(r.X, r.Y, r.Width - y.Width, r.Height);
                    continue;
                case DockStyle.Bottom:
                    r = new Rectangle(r.X, r.Y, r.Width, r.Height - y.Height);
                    continue;
                default:
                    continue;
            }
        }
        // An AutoSize control takes its preferred size, not its current one.
        Size s = c.AutoSize ? c.GetPreferredSize(Size.Empty) : c.Size;
        // Show only calls in for the four edges, so the default arm stands for Right.
        return c.Dock switch
        {
            DockStyle.Left => new Rectangle(r.X, r.Y, s.Width, r.Height),
            DockStyle.Top => new Rectangle(r.X, r.Y, r.Width, s.Height),
            DockStyle.Bottom => new Rectangle(r.X, r.Bottom - s.Height, r.Width, s.Height),
            _ => new Rectangle(r.Right - s.Width, r.Y, s.Width, r.Height),
        };
    }
}
