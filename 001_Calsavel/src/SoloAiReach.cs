namespace Calsavel;

/// <summary>How the AI windows reach the engine's AI maker and what they show while waiting.</summary>
public static class SoloAiReach
{
    /// <summary>Why the AI cannot be reached from this PC now, or null when it can: a copy that sends
    /// nothing, or a test copy without a licence. The free plan is each caller's own sentence.</summary>
    public static string? Why() =>
        !SoloWindows.SendJobs ? "This copy of Calsavel CFD sends nothing from this PC, so the AI cannot answer here."
        : !SoloPlan.IsFree && SoloLicence.Off && !Licence.AiReady ? SoloLicence.OffAiLine : null;

    /// <summary>One window's view of the reach: checked when the window is built and each time it
    /// comes to the front; while the AI cannot be reached its buttons are off and a line says why.</summary>
    public sealed class Watch
    {
        readonly Label? note;
        readonly Button[] buttons;
        readonly Action? changed;
        public string? Why { get; private set; }
        public bool Ok => Why == null;
        internal Watch(Form f, Label? note, Button[] buttons, Action? changed = null)
        {
            this.note = note; this.buttons = buttons; this.changed = changed;
            Check();
            f.Activated += (_, _) => Check();
        }
        public void Check()
        {
            string? was = Why;
            Why = SoloAiReach.Why();
            if (note != null) { note.Text = Why ?? ""; note.Visible = Why != null; }
            foreach (var b in buttons) b.Enabled = Why == null;
            if (was != Why) changed?.Invoke();
        }
    }

    /// <summary>Puts the reach line in row <paramref name="row"/> of the panel and watches it for the buttons.</summary>
    public static Watch Guard(Form f, Control panel, int row, Button[] buttons)
    {
        var note = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0), UseMnemonic = false, ForeColor = Ui.Amber, Visible = false };
        if (panel is TableLayoutPanel t) TableRow(t, row)(note);
        else { panel.Controls.Add(note); panel.Controls.SetChildIndex(note, row); }
        return new Watch(f, note, buttons);
    }

    /// <summary>The result review: false when the AI can be reached (the caller asks it); otherwise the
    /// panel says why, and its "Try again" goes on with <paramref name="reached"/> once it can, else
    /// <paramref name="again"/>.</summary>
    public static bool Review(FlowLayoutPanel host, Action reached, Action again)
    {
        string? why = Why();
        if (why == null) return false;
        host.Controls.Add(new Label { Text = "The AI is not reachable right now", AutoSize = true, UseMnemonic = false, ForeColor = Card.Ink });
        host.Controls.Add(new Label { Text = why, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(Ui.Px(560), 0), ForeColor = Ui.Note });
        var retry = new LinkLabel { Text = "Try again ›", AutoSize = true };
        retry.LinkClicked += (_, _) => { if (Why() == null) reached(); else again(); };
        host.Controls.Add(retry);
        host.Visible = true;
        return true;
    }

    /// <summary>The video studio's watch: rechecked as the studio comes to the front.</summary>
    public static Watch Studio(Form f, Control web, Action<string> js) => new Watch(f, null, new Button[0]);

    /// <summary>Whether the studio's AI may start, and why not.</summary>
    public static (bool Ok, string? Why) StudioStart(bool allowed, Watch? w)
    {
        if (!allowed) return (false, SoloPlan.IsFree ? "Not sent: the AI is in the full version." : "The AI is switched off in Settings.");
        w?.Check();
        string? why = w != null ? w.Why : Why();
        return (why == null, why);
    }

    /// <summary>Inserts a control as a new full-width row <paramref name="row"/> of the table; the rows below move down.</summary>
    public static Action<Control> TableRow(TableLayoutPanel t, int row) => c =>
    {
        t.SuspendLayout();
        foreach (var (k, r) in t.Controls.Cast<Control>().Select(k => (k, t.GetPositionFromControl(k).Row)).OrderByDescending(x => x.Row).ToList())
            if (r >= row) t.SetRow(k, r + 1);
        if (t.RowStyles.Count >= row) t.RowStyles.Insert(row, new RowStyle(SizeType.AutoSize));
        t.RowCount++;
        t.Controls.Add(c, 0, row);
        t.SetColumnSpan(c, Math.Max(1, t.ColumnCount));
        t.ResumeLayout();
    };
}
