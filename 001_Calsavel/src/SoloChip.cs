using System.Drawing;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Sizes a status chip to its text and its row: one line when it fits, else two, and grows the bar it sits in to match.</summary>
public static class SoloChip
{
    /// <summary>Refits the chip whenever its text or font changes or its row is resized.</summary>
    public static void Hook(Label chip, FlowLayoutPanel row, Control bar)
    {
        if (chip == null || row == null) return;
        hooked.Add(new WeakReference<Label>(chip), (row, bar));
        void fit()
        {
            if (chip == null || row == null || chip.IsDisposed) return; // a screen being torn down
            try { Fit(chip, row, bar); }
            catch (Exception e) { Log.Write("verdict chip: " + e.Message); }
        }
        // Text, font and row size all change the measured width, so each refits.
        chip.TextChanged += (_, _) => fit();
        chip.FontChanged += (_, _) => fit();
        row.Resize += (_, _) => fit();
    }

    private static readonly Dictionary<WeakReference<Label>, (FlowLayoutPanel row, Control bar)> hooked = new();

    /// <summary>Refits the chips hooked to <paramref name="bar"/>, after the bar's content changed (a mode switch).</summary>
    public static void Track(Control bar)
    {
        foreach (var kv in hooked.ToList())
        {
            if (!kv.Key.TryGetTarget(out var chip) || chip.IsDisposed) { hooked.Remove(kv.Key); continue; }
            if (kv.Value.bar != bar) continue;
            try { Fit(chip, kv.Value.row, bar); } catch (Exception e) { Log.Write("verdict chip: " + e.Message); }
        }
    }

    /// <summary>
    /// This flag is shared by every chip, so a Fit started while any chip is fitting is dropped.
    /// </summary>
    private static bool fitting;

    /// <summary>The chip on one line when the row has room for it, else on two lines at the width the row leaves; the bar grows to cover the chip.</summary>
    public static void Fit(Label chip, FlowLayoutPanel row, Control? bar)
    {
        if (fitting || chip.IsDisposed) return;
        fitting = true; // the Height write below is its own side effect, not a reason to measure again
        try
        {
            string text = chip.Text ?? "";
            int lead = text.Count(ch => ch is '⚠' or '✓' or '⛔' or '›'); // symbols get extra room
            int floor = TextRenderer.MeasureText(text, chip.Font, System.Drawing.Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + chip.Padding.Horizontal + lead * chip.Font.Height / 2 + Ui.Px(6);
            // The width already taken by the row's other own controls, with their margins.
            int natural = row.Controls.Cast<Control>().Where(c => c != chip && SoloRunFit.Own(c)).Sum(c => c.Width + c.Margin.Horizontal);
            int roomLast = row.ClientSize.Width - row.Padding.Horizontal - natural - chip.Margin.Horizontal - Ui.Px(4);
            if (roomLast <= 0) roomLast = floor; // the row is not measured yet: no shrinking against it
            // A chip is never narrower than 120 px, even if the row has less room.
            int width = Math.Max(Ui.Px(120), Math.Min(floor, roomLast));
            int line = TextRenderer.MeasureText("Ag", chip.Font).Height;
            // Text wider than the chosen width gets two lines, never more; one line is at least 26
            // px.
            int height = floor > width ? 2 * line + chip.Padding.Vertical + Ui.Px(4) : Math.Max(Ui.Px(26), line + chip.Padding.Vertical + Ui.Px(4));
            if (chip.Width != width) chip.Width = width; // layout, not a content change: no TextChanged of its own
            if (chip.Height != height) chip.Height = height;
            if (bar != null) // the bar is at least its rest height and covers the chip
            {
                // The bar never shrinks below 44 px and grows to hold a two-line chip.
                int needed = Math.Max(Ui.Px(44), height + bar.Padding.Vertical + chip.Margin.Vertical + Ui.Px(2));
                if (bar.Height != needed) bar.Height = needed;
            }
        }
        finally { fitting = false; }
    }
}
