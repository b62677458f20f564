using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Calsavel;

/// <summary>The slider row's one rule: the slider is whatever room the siblings leave,
/// measured from every sibling's current preferred width and margins, and measured again
/// whenever a font or the count's text changes.</summary>
public static class SoloMeshRow
{
    /// <summary>The count line's widest text: the row reserves this much beside the slider,
    /// or the count's own preferred width when that is wider.</summary>
    internal const string Widest = "level 8.88 M · about 88.8 M cells";

    /// <summary>Keep the slider the room the siblings leave, now and whenever that changes,
    /// never narrower than 200 px at the current scale.</summary>
    public static void Fit(FlowLayoutPanel row, TrackBar slider, Label count, int width)
    {
        // One reading at a time: a row-wide layout edit re-enters here.
        bool busy = false;
        void Breadth()
        {
            if (busy || row.IsDisposed) return;
            busy = true;
            try
            {
                // The slider and the count are left out here: the count is reserved separately
                // below, and the slider gets the remainder.
                int others = ((System.Collections.IEnumerable)row.Controls).Cast<Control>()
                    .Where(c => c != slider && c != count)
                    .Sum(c => c.GetPreferredSize(System.Drawing.Size.Empty).Width + c.Margin.Horizontal);
                // Max of the measured line and the label's own preferred box, so the
                // count's text never wraps onto two lines.
                int text = Math.Max(TextRenderer.MeasureText(Widest, count.Font).Width,
                                    count.GetPreferredSize(System.Drawing.Size.Empty).Width);
                // For example, width 900, others 300, text 220, and 6 px of margin on both the
                // count and the slider give a slider of 368 px with no row padding.
                int fit = width - others - text - count.Margin.Horizontal
                          - slider.Margin.Horizontal - row.Padding.Horizontal;
                // The 200 px floor wins over the room left, so the row can then be wider than
                // width.
                fit = Math.Max(Ui.Px(200), fit);
                if (slider.Width != fit) slider.Width = fit;
            }
            catch (Exception e) { Log.Write("4 Mesh slider row: " + e.Message); }
            finally { busy = false; }
        }
        // Only controls in the row now are watched; one added later does not trigger a new
        // measure. Each call to Fit adds another set of handlers.
        foreach (Control c in row.Controls) c.FontChanged += (s, e) => Breadth();
        count.TextChanged += (s, e) => Breadth();                 // wording changes alone, no resize
        row.FontChanged += (s, e) => Breadth();
        Breadth();
    }
}
