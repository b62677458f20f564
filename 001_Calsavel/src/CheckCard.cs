using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel
{
    /// <summary>
    /// The waiting card for the Plot / Check set-up preflight: the same screen as the 3D and Setup Graph loads, because it is
    /// the same preparation, made before the 3D first-view. It says what is being done, for how long, and can be cancelled.
    /// </summary>
    public sealed class CheckCard : PanelForm
    {
        /// <summary>
        /// The label texts and the bar are replaced as the check reports progress; start is the
        /// zero of the seconds shown.
        /// </summary>
        readonly Label line, time;
        readonly ProgressBar bar;
        readonly DateTime start;
        readonly Timer tick;

        CheckCard(string step)
        {
            start = DateTime.UtcNow;
            tick = new Timer { Interval = 500 };
            Text = "Calsavel: " + step + " · checking the set-up";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = false;
            ShowIcon = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Card.Style(this);
            // The closing action given to the panel only asks the check to stop; the card itself
            // stays until Run closes it.
            Ui.AsPanel(this, step, true, () => Work.CancelAsked = true);

            int w = Ui.Px(480);
            var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(Padding.Left, Padding.Top), BackColor = Card.Bg };
            // The header drops a leading number and one space from the step, so "3 Mesh" reads
            // "Mesh"; the window title keeps the step whole.
            body.Controls.Add(Card.Header(System.Text.RegularExpressions.Regex.Replace(step, @"^\d+ ", "")
                + " · checking the set-up", "before the run is handed to the solver"));
            line = new Label { Text = "Checking the set-up…", AutoSize = true, MaximumSize = new Size(w, 0), Font = Card.F(9.5f, FontStyle.Bold),
                Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6)) };
            // A maximum of 1000 gives per-mille steps; the bar spins as a marquee until a fraction
            // of 0 or more arrives.
            bar = new ProgressBar { Width = w, Height = Ui.Px(10), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30, Margin = new Padding(0, 0, 0, Ui.Px(6)) };
            time = new Label { AutoSize = true, MaximumSize = new Size(w, 0), ForeColor = Card.Grey };
            body.Controls.Add(line);
            body.Controls.Add(bar);
            body.Controls.Add(time);
            var cancel = Card.Secondary("Cancel");
            // A second click would add nothing, so the button is disabled; "Cancelling…" stays
            // until the check stops.
            cancel.Click += (s, e) => { Work.CancelAsked = true; cancel.Enabled = false; line.Text = "Cancelling…"; };
            body.Controls.Add(Card.Buttons(null, new Control[] { cancel }));
            Controls.Add(body);

            // Escape cancels, and the cancel becomes a request rather than a close mid-measurement.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Work.CancelAsked = true; } };
            // Only a user close while work is active becomes a cancel request; closes from code,
            // such as the one in Run, go through.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing && Work.Active) { e.Cancel = true; Work.CancelAsked = true; } };
            Shown += (s, e) => Ui.KeepOnScreen(this);
            tick.Tick += (s, e) => Seconds();
            tick.Start();
            // Filled once now, because the first tick only comes after 500 ms.
            Seconds();
            Disposed += (s, e) => { try { tick.Stop(); tick.Dispose(); } catch { } };
        }

        void Seconds()
        {
            // The timer can still tick while the card is being torn down.
            if (time.IsDisposed) return;
            time.Text = Fmt.F((DateTime.UtcNow - start).TotalSeconds, "0") + " s · Cancel stops the check";
        }

        void Progress(string what, double frac)
        {
            line.Text = what + "…";
            if (frac >= 0)
            {
                if (bar.Style != ProgressBarStyle.Continuous) bar.Style = ProgressBarStyle.Continuous;
                // The fraction is clamped to 0..1, so 0.4 gives 400 and 1.7 gives 1000; a negative
                // fraction switches back to the marquee.
                bar.Value = (int)Math.Round(1000 * Math.Min(1, Math.Max(0, frac)));
            }
            else if (bar.Style != ProgressBarStyle.Marquee) bar.Style = ProgressBarStyle.Marquee;
        }

        /// <summary>
        /// Runs the whole check off the UI thread and shows this card while it is waiting. A check that answers within
        /// half a second never shows one. True when the check finished; false when you cancelled it.
        /// </summary>
        public static bool Run(string step, Action f)
        {
            CheckCard card = null;
            var t0 = DateTime.UtcNow;
            try
            {
                // The card is created only inside the progress callback, so a check that never
                // reports progress never shows one.
                Work.Run<int>((what, frac) =>
                {
                    // Only now, half a second in, so a check that answers in a moment never flashes a card.
                    if (card == null && (DateTime.UtcNow - t0).TotalMilliseconds > 500)
                    {
                        card = new CheckCard(step);
                        Ui.Modeless(card, Ui.Owner);
                    }
                    if (card != null) card.Progress(what, frac);
                }, () => { f(); return 0; });
                return true;
            }
            catch (Work.Canceled)
            {
                Log.Write(step + ": the set-up check was cancelled");
                return false;
            }
            finally
            {
                // card is still null when the check finished, or stopped reporting, within the
                // first half second.
                if (card != null)
                {
                    card.tick.Stop();
                    card.Close();
                    card.Dispose();
                }
            }
        }
    }
}
