/*
 * Shows a modal list of boundary warnings before a run and returns the person's choice as one
 * integer. Each item becomes a row with its explained text and a "Show ›" link. Clicking a link,
 * "Run anyway" or "Close" sets the result and closes the form, and Ui.Modal blocks until then. The
 * caller reads -2 as run anyway, -1 as close, and zero or more as the index of the item whose
 * boundary to show.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// Before the run, what went unsaid. Each line names what is likely wrong and what it will cost, and shows the boundary.
    /// "Show" jumps to that boundary and stops, so the person sees it on the model rather than in a sentence.
    /// </summary>
    public static class RunGate
    {
        /// <summary>
        /// Returns the index into items of the clicked "Show" link, -2 for Run anyway, or -1 for
        /// Close, Escape, Enter or any other way the form is shut.
        /// </summary>
        public static int Ask(IList<string> items)
        {
            using (var f = Ui.NewForm("Before the run"))
            {
                // Starts at -1, so closing the window by its frame counts as Close.
                int res = -1;
                var body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill,
                    WrapContents = false };
                body.Controls.Add(new Label
                {
                    Text = items.Count == 1 ? "One boundary needs a look before the run:"
                         : items.Count + " boundaries need a look before the run:",
                    AutoSize = true, Font = Card.F(9.5f, System.Drawing.FontStyle.Bold), MaximumSize = new System.Drawing.Size(Ui.Px(480), 0),
                    Margin = new Padding(0, 0, 0, Ui.Px(6))
                });
                for (int i = 0; i < items.Count; i++)
                {
                    // Copies i so each link's lambda captures its own index; capturing i itself
                    // would hand every link items.Count once the loop ends.
                    int idx = i;
                    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Ui.Px(4)) };
                    row.Controls.Add(new Label
                    {
                        Text = "⚠ " + Advice.Explain(items[i], "   "), AutoSize = true, ForeColor = Card.Fair,
                        MaximumSize = new System.Drawing.Size(Ui.Px(400), 0), UseMnemonic = false
                    });
                    var link = new LinkLabel { Text = "Show ›", AutoSize = true, LinkColor = Card.Blue, Margin = new Padding(Ui.Px(8), 0, 0, 0) };
                    link.LinkClicked += (s, e) => { res = idx; f.Close(); };
                    row.Controls.Add(link);
                    body.Controls.Add(row);
                }
                body.Controls.Add(new Label
                {
                    Text = "Run anyway uses them as they are now.", AutoSize = true, ForeColor = Card.Grey,
                    MaximumSize = new System.Drawing.Size(Ui.Px(480), 0), Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(8))
                });
                var run = new Button { Text = "Run anyway", AutoSize = true, MinimumSize = new System.Drawing.Size(Ui.Px(90), 0) };
                var no = new Button { Text = "Close", AutoSize = true, MinimumSize = new System.Drawing.Size(Ui.Px(80), 0) };
                run.Click += (s, e) => { res = -2; f.Close(); };
                no.Click += (s, e) => { res = -1; f.Close(); };
                // Enter and Escape both go to Close, so a stray key never starts a run.
                f.AcceptButton = no; f.CancelButton = no;
                var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
                // With RightToLeft flow, the first control added, Close, sits at the right edge,
                // with Run anyway to its left.
                btns.Controls.AddRange(new Control[] { no, run });
                body.Controls.Add(btns);
                f.Controls.Add(body);
                f.Shown += (s, e) => no.Focus();
                Ui.Modal(f, Ui.Owner);
                return res;
            }
        }
    }
}
