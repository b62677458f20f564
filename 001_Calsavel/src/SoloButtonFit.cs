using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// A column of command buttons must not grow past the room the window gives it. A button whose label is
/// too long is shortened with ellipsis and keeps its full text in its ToolTip. FlowLayoutPanel and
/// TableLayoutPanel both measure their controls at GetPreferredSize(Size.Empty), which ignores
/// MaximumSize, so the width has to be taken off the button.
/// </summary>
public static class SoloButtonFit
{
    /// <summary>
    /// Re-fits <paramref name="buttons"/> whenever <paramref name="bar"/> is laid out, when a button's
    /// text or visibility changes, and when the bar's host changes size or font.
    /// </summary>
    public static void Attach(Control bar, params Button[] buttons)
    {
        if (bar == null || buttons == null || buttons.Length == 0) return;
        // One tooltip serves every button of this bar and is disposed with it.
        var tip = new SoloToolTip();
        // FitNow changes AutoSize and Size, which raise Layout on the bar again. The flag ignores
        // those nested calls.
        bool busy = false;
        void fit()
        {
            if (busy || bar.IsDisposed) return;
            busy = true;
            try { FitNow(bar, buttons, tip); }
            catch (Exception e) { Log.Write("button fit: " + e.Message); }
            finally { busy = false; }
        }
        foreach (var b in buttons)
            if (b != null)
            {
                b.TextChanged += (_, _) => fit();
                b.VisibleChanged += (_, _) => fit();
            }
        bar.ParentChanged += (_, _) =>
        {
            if (bar.Parent != null)
            {
                bar.Parent.SizeChanged += (_, _) => fit();
                bar.Parent.FontChanged += (_, _) => fit();
                fit();
            }
        };
        bar.FontChanged += (_, _) => fit();
        bar.Layout += (_, _) => fit();
        bar.Disposed += (_, _) => tip.Dispose();
        if (bar.Parent != null)
        {
            bar.Parent.SizeChanged += (_, _) => fit();
            fit();
        }
    }

    // A button's own ToolTip, which Attach may have replaced; null while its text fits in full.
    internal static string? TipFor(Button? b) =>
        b != null && tips.TryGetValue(b, out var t) && t.GetToolTip(b) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Weak keys, so a disposed button is not kept alive by the table.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, ToolTip> tips = new();

    private static void FitNow(Control bar, Button[] buttons, ToolTip tip)
    {
        foreach (var b in buttons)
        {
            if (b == null || b.IsDisposed) continue;
            // Remember the tip each button uses.
            tips.AddOrUpdate(b, tip);

            // The width the siblings and the borders leave the button.
            int room = Room(bar, b);

            // A button shortened on an earlier pass goes back to AutoSize before it is measured,
            // so it is judged by its full label and can grow again.
            if (!b.AutoSize) b.AutoSize = true;
            int w = b.GetPreferredSize(Size.Empty).Width;
            int h = b.GetPreferredSize(Size.Empty).Height;

            // Room of zero or less, or int.MaxValue with no parent, leaves the button at its
            // natural size.
            if (room > 0 && w > room)
            {
                b.AutoSize = false;
                b.AutoEllipsis = true;
                // A button never goes narrower than Ui.Px(80), even when room is smaller, and its
                // height is at least its MinimumSize.
                b.Size = new Size(Math.Max(Ui.Px(80), room), Math.Max(b.MinimumSize.Height, h));
                // The label keeps its full text; only the drawing is cut, so the tip shows what is
                // hidden.
                tip.SetToolTip(b, b.Text);
            }
            else
            {
                b.AutoEllipsis = false;
                b.AutoSize = true;
                // Clearing the tip makes TipFor return null.
                tip.SetToolTip(b, null);
            }
        }
    }

    /// <summary>
    /// What a button may spend on its width: its row's width less the widest sibling element beside it,
    /// less the rails and margins between them, and less the button's own margin. int.MaxValue when there
    /// is no parent yet.
    /// </summary>
    internal static int Room(Control bar, Button b)
    {
        var parent = bar.Parent;
        if (parent == null) return int.MaxValue;
        int reserved = 0;
        foreach (Control c in parent.Controls)
            if (c != bar && SoloRunFit.Own(c))
                reserved = Math.Max(reserved, c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal);
        // With no sizable sibling, the whole client width less padding is available.
        if (reserved == 0) reserved = parent.ClientSize.Width - parent.Padding.Horizontal;
        else if (parent.IsHandleCreated && parent.ClientSize.Width > 0 && parent.Dock != DockStyle.None)
            // A docked parent's client width caps the sibling's width as well.
            reserved = Math.Min(reserved, parent.ClientSize.Width - parent.Padding.Horizontal);
        // The bar's own margin and padding.
        int room = reserved - bar.Margin.Horizontal - bar.Padding.Horizontal;
        // Every other flow panel in the bar takes its own width off the room.
        var reserving = new List<FlowLayoutPanel>(bar.Controls.OfType<FlowLayoutPanel>());
        // The button's own row is left out here and handled below.
        foreach (var rail in reserving.Where(p => p != b.Parent))
            room -= rail.GetPreferredSize(Size.Empty).Width + rail.Margin.Horizontal;
        // The button's own row: its margin, its maximum width, its padding, and the row's other children.
        if (b.Parent is FlowLayoutPanel row)
        {
            room -= row.Margin.Horizontal;
            if (row.MaximumSize.Width > 0) room = Math.Min(room, row.MaximumSize.Width);
            room -= row.Padding.Horizontal;
            foreach (Control c in row.Controls)
                if (c != b && SoloRunFit.Own(c))
                    room -= (c.AutoSize ? c.GetPreferredSize(Size.Empty).Width : c.Width) + c.Margin.Horizontal;
        }
        // Example: reserved 400, bar margin 6 and padding 4 give 390; another rail of 120+6 gives
        // 264; a row margin of 6 gives 258; a row maximum of 200 gives 200; row padding of 4 gives
        // 196; a sibling of 50+6 gives 140; a button margin of 6 gives 134. The result may be
        // negative.
        return room - b.Margin.Horizontal;
    }
}
