using System;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>A panel too wide for the display goes under: the engine's panels
/// have preferred widths that can come to more than a screen, and draw what does
/// not fit off the right edge -> the right column moves under the left one; the
/// shell's width is never changed to suit a layout.</summary>
public static class SoloStack
{
    public static void Below(Form f, TableLayoutPanel frame, Control? right)
    {
        if (f is null || frame is null || right is null) return;
        // Deferred to Load, so the measurement covers what the form holds when it is shown.
        f.Load += (_, _) =>
        {
            try
            {
                f.PerformLayout();
                // Mono leaves a docked frame's width out of the form's own preferred width.
                int wide = Math.Max(f.GetPreferredSize(System.Drawing.Size.Empty).Width,
                    frame.GetPreferredSize(System.Drawing.Size.Empty).Width + f.Padding.Horizontal);
                // Only a right control still in column 1 moves. A form already stacked has it in
                // column 0 and is left alone.
                if (wide <= PanelWide.Limit(f) || frame.GetColumn(right) != 1) return;
                frame.SuspendLayout();
                frame.Controls.Remove(right);
                foreach (Control c in frame.Controls)
                {
                    // Every row from 1 down shifts by one, freeing row 1 for the right column. Row
                    // 0 stays.
                    int row = frame.GetRow(c);
                    if (row >= 1) frame.SetRow(c, row + 1);
                }
                // At least 3 rows: the left column, the moved right column, then what was in row
                // 1.
                frame.RowCount = Math.Max(frame.RowCount, 3);
                right.Margin = new Padding(0, Ui.Px(12), 0, 0);
                frame.Controls.Add(right, 0, 1);
                // Spanning both columns gives it the full width.
                frame.SetColumnSpan(right, 2);
                frame.ResumeLayout(true);
                Log.Write($"stack: \"{f.Text}\" {wide} px wide for a limit of {PanelWide.Limit(f)}: its right column under the left");
            }
            catch (Exception ex) { Log.Write("stack: " + ex.Message); }
        };
    }
}
