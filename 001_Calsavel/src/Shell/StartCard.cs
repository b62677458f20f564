namespace Calsavel.Shell;

/// <summary>The start card shown while no part is open: open a STEP file or an example.</summary>
public sealed class StartCard : Panel
{
    public enum Mode { Start, Reading, Problem }

    public readonly Label Title, Text2;
    public readonly Button Open;
    private readonly Label lead, notes;
    private readonly FlowLayoutPanel examples;
    private Mode mode = Mode.Start;
    private bool openShown = true, examplesShown, notesShown; // own flags: Visible reads false while the card is hidden

    /// <summary>An example's link was clicked: its key.</summary>
    public event Action<string>? ExampleClicked;

    public StartCard(string title, string text, string open)
    {
        BackColor = Color.White;
        Padding = new Padding(Ui.Px(24));
        Title = new Label { Text = title, AutoSize = false, UseMnemonic = false, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(33, 37, 41) };
        Text2 = new Label { Text = text, AutoSize = false, UseMnemonic = false, ForeColor = Color.FromArgb(73, 80, 87) };
        Open = new Button { Text = open, AutoSize = true, AccessibleName = open, UseMnemonic = false };
        lead = new Label { Text = SoloExamples.Lead.Trim(), AutoSize = true, UseMnemonic = false, ForeColor = Color.FromArgb(73, 80, 87), Margin = new Padding(0, 3, 0, 0) };
        examples = new FlowLayoutPanel { AutoSize = false, WrapContents = true, BackColor = Color.White };
        notes = new Label { AutoSize = false, UseMnemonic = false, ForeColor = Color.FromArgb(108, 117, 125) };
        examples.Controls.Add(lead);
        Controls.AddRange(new Control[] { Title, Text2, Open, examples, notes });
    }

    /// <summary>The examples as links (key, name), with one note line each (null: none).</summary>
    public void SetExamples(List<(string key, string name)> list, IEnumerable<string?> noteLines)
    {
        while (examples.Controls.Count > 1) examples.Controls[1].Dispose();
        foreach (var (key, name) in list)
        {
            var link = new LinkLabel { Text = name, AutoSize = true, UseMnemonic = false, AccessibleName = "Example: " + name, Margin = new Padding(0, 3, 8, 0) };
            link.LinkClicked += (_, _) => ExampleClicked?.Invoke(key);
            examples.Controls.Add(link);
        }
        notes.Text = string.Join("\n", noteLines.Where(n => !string.IsNullOrEmpty(n)));
        Shows();
    }

    /// <summary>What the card says: the start, a file being read, or a file that could not be opened.</summary>
    public void Set(Mode m, string title, string text, bool openShown)
    {
        mode = m;
        Title.Text = title;
        Title.ForeColor = m == Mode.Problem ? Color.FromArgb(176, 42, 55) : Color.FromArgb(33, 37, 41);
        Text2.Text = text;
        Open.Visible = this.openShown = openShown;
        Shows();
        if (Parent != null) Parent.PerformLayout();
        PerformLayout();
    }

    // Examples are offered on the start and after a problem, not while a file is read.
    private void Shows()
    {
        bool any = examples.Controls.Count > 1;
        examples.Visible = examplesShown = any && mode != Mode.Reading;
        notes.Visible = notesShown = examplesShown && notes.Text.Length > 0;
    }

    /// <summary>The card's size for an area: at most 560 px wide (scaled), tall enough for its copy.</summary>
    public Size SizeFor(Size area)
    {
        int w = Math.Max(Ui.Px(280), Math.Min(Ui.Px(560), area.Width - Ui.Px(32)));
        return new Size(w, Place(w, false));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (notes != null) Place(Width, true); // not while the constructor is still building the card
    }

    // Stacks the parts at width w; returns the height they take.
    private int Place(int w, bool apply)
    {
        int inner = Math.Max(1, w - Padding.Horizontal), y = Padding.Top, gap = Ui.Px(10);
        int H(Label l) => TextRenderer.MeasureText(l.Text.Length == 0 ? " " : l.Text, l.Font, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height;
        void Put(Control c, int h) { if (apply) c.SetBounds(Padding.Left, y, c is Button ? c.PreferredSize.Width : inner, h); y += h + gap; }
        Put(Title, H(Title));
        Put(Text2, H(Text2));
        if (openShown) Put(Open, Math.Max(Open.PreferredSize.Height, Ui.Px(28)));
        if (examplesShown)
        {
            if (apply) examples.Width = inner;
            Put(examples, examples.GetPreferredSize(new Size(inner, 0)).Height);
        }
        if (notesShown) Put(notes, H(notes));
        return y - gap + Padding.Bottom;
    }
}
