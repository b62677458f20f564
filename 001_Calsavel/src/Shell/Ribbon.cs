/*
 * Lays out and paints a top-docked ribbon of button groups that shrinks through six stages to fit
 * the window width. Arrange runs Plan once per stage as a measuring pass until one fits, then runs
 * it again to place the controls, fold groups and set the label state. OnPaint reads that state to
 * draw group names and dividers. Everything scales by K, the band height over its 76-pixel
 * reference, so changing Height changes every padding, gap and width.
 */
namespace Calsavel.Shell;

/// <summary>The ribbon band: groups of buttons above a dark rule and under a thin label line,
/// reflowing into five narrower stages. If the window cannot hold the far end, groups fold,
/// and each fold stays visible so the path back is never lost.</summary>
public sealed class Ribbon : Panel
{
    /// <summary>
    /// Reference band height at scale 1; K divides the current height by it.
    /// </summary>
    public const int Height100 = 76;
    public const int OldBar100 = 48;

    public static readonly Color Slate = Color.FromArgb(43, 51, 61);
    internal static readonly Color Ink = Color.FromArgb(230, 235, 240);
    internal static readonly Color InkOff = Color.FromArgb(110, 121, 133);
    internal static readonly Color LabelInk = Color.FromArgb(156, 168, 180);
    internal static readonly Color Rule = Color.FromArgb(71, 81, 93);
    internal static readonly Color Hover = Color.FromArgb(58, 68, 80);
    internal static readonly Color Down = Color.FromArgb(86, 100, 116);
    internal static readonly Color PressRing = Color.FromArgb(180, 196, 212);
    internal static readonly Color FocusInk = Color.FromArgb(156, 195, 230);
    internal static readonly Color Chain = Color.FromArgb(90, 102, 115);
    internal static readonly Color OnTile = Color.FromArgb(72, 85, 100);
    internal static readonly Color OnHover = Color.FromArgb(80, 94, 110);
    internal static readonly Color OnInk = Color.White;
    internal const float OnLine100 = 3f;

    /// <summary>
    /// Plan tests the stage index against fixed thresholds (1 through 5), so this order must match
    /// those tests; the last entry is the fallback that Arrange applies even when it overflows.
    /// </summary>
    public static readonly string[] Stages =
        { "full", "no group labels", "two-line step names", "Help folded", "Results folded", "tight" };

    /// <summary>One group: its buttons left to right, the name under them.</summary>
    public sealed class Group
    {
        public string Name;
        public RibbonButton Fold;                  // the place-keeping button when folded
        public bool Folded;
        /// <summary>
        /// Set by the applying pass of Plan; spans from the button row to the band's bottom, and
        /// OnPaint centres the name and places dividers from it.
        /// </summary>
        public Rectangle Bounds;
        /// <summary>
        /// When the group is folded these stay in the list but are hidden, and Plan lays out the
        /// Fold button instead.
        /// </summary>
        public List<Control> Items = new();
    }

    public readonly List<Group> Groups = new();
    public readonly List<Control> RightEnd = new();
    public string Stage { get; private set; } = "";
    public int Needed { get; private set; }     // what the full width asks for

    private int labelTop;
    private Font labelFont;                      // built at the ribbon's own scale
    public int LabelTop => labelTop;             // where group names sit, in local pixels
    public int ButtonBottom { get; private set; }  // where the buttons end

    public Ribbon()
    {
        Dock = DockStyle.Top;
        Height = Height100;
        BackColor = Slate;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.ToolBar;
        AccessibleName = "Commands";
    }

    /// <summary>
    /// Written only by the applying pass and read by OnPaint, so labels are drawn only at stage 0.
    /// </summary>
    private bool labels = true;
    /// <summary>
    /// Height 114 gives 1.5; height 30 would give 0.39, which is raised to the 0.5 floor.
    /// </summary>
    public float K => Math.Max(0.5f, Height / (float)Height100);

    /// <summary>
    /// Cached, at 0.78 of the body font: a 9-point body gives a 7.02-point label.
    /// </summary>
    internal Font LabelFont()
    {
        if (labelFont == null)
        {
            labelFont = new Font(Font.FontFamily, Font.Size * 0.78f, FontStyle.Regular, Font.Unit);
        }
        // The body font can change under the ribbon, or the scale can:
        // the label font must keep a fixed ratio, built at the right size
        if (Math.Abs(labelFont.Size - Font.Size * 0.78f) > 0.01f)
        {
            labelFont.Dispose();
            labelFont = new Font(Font.FontFamily, Font.Size * 0.78f, FontStyle.Regular, Font.Unit);
        }
        return labelFont;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The label font size feeds the label height and group widths in Plan, so the layout has
        // to be recomputed.
        PerformLayout();
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Arrange();
    }

    /// <summary>Stage by stage: full, then the groupless band, then two-line step
    /// names, then the two widest folds, then tight; the first that fits wins.
    /// The final stage's band is what remains.</summary>
    public void Arrange()
    {
        if (Groups.Count == 0) return;
        float k = K;
        int availW = ClientSize.Width;

        for (int stage = 0; stage < Stages.Length; stage++)
        {
            // The measuring pass only returns a width and sets labelTop; no control moves until
            // the chosen stage is applied below.
            int need = Plan(stage, k, availW, apply: false);
            if (need <= availW || stage == Stages.Length - 1)
            {
                Needed = need;
                Stage = Stages[stage];
                Plan(stage, k, availW, apply: true);
                break;
            }
        }
        Invalidate();
    }

    private static int R(float v) => (int)Math.Round(v);

    private int Plan(int stage, float k, int avail, bool apply)
    {
        // Flags are cumulative: stage 4, for example, drops labels, allows two-line names and
        // folds both HELP and RESULTS, but keeps normal padding.
        bool groupLabels = stage < 1;
        bool twoLine = stage >= 2;
        bool helpFolds = stage >= 3;
        bool resultsFolds = stage >= 4;
        bool tight = stage >= 5;

        // At k = 1 this is pad 7 and minimum width 44, or 3 and 34 once tight.
        int pad = R((tight ? 3 : 7) * k), minW = R((tight ? 34 : 44) * k);
        int framePad = R(4f * k), gap = R((groupLabels ? 14 : 7) * k), end = R(12f * k);
        int labelH = TextRenderer.MeasureText("PART", LabelFont(), Size.Empty,
            TextFormatFlags.NoPadding).Height;

        int groupRow = 0;
        int bandH = ClientSize.Height;
        // Labels sit 3k above the bottom edge, measured on sample capitals in the label font.
        labelTop = bandH - labelH - R(3f * k);

        var plans = new List<(Group g, bool fold, List<(Control c, int w, bool two)> items, int width)>();
        foreach (var g in Groups)
        {
            // Only groups that have a Fold button and are named exactly HELP or RESULTS can fold;
            // any other group keeps its items at every stage.
            bool fold = g.Fold != null && ((g.Name == "HELP" && helpFolds) || (g.Name == "RESULTS" && resultsFolds));
            var items = new List<(Control, int, bool)>();
            foreach (var c in fold ? new List<Control> { g.Fold } : g.Items)
            {
                if (c is RibbonButton b)
                {
                    // Two lines are used only when they make the button narrower than one line
                    // would.
                    bool two = twoLine && b.TwoLine != null
                        && b.Need(true, pad, minW) < b.Need(false, pad, minW);
                    items.Add((c, b.Need(two, pad, minW), two));
                }
                else
                {
                    // Non-button controls keep their current width.
                    items.Add((c, c.Width, false));
                }
            }
            int width = items.Sum(x => x.Item2);
            if (groupLabels)
            {
                int lw = TextRenderer.MeasureText(Spaced(g.Name), LabelFont(), Size.Empty,
                    TextFormatFlags.NoPadding).Width + R(8f * k);
                // With labels on, a group is at least as wide as its spaced name plus 8k, so a
                // long name can widen a group beyond its buttons.
                width = Math.Max(width, lw);
            }
            plans.Add((g, fold, items, width));
        }

        int rightWidth = RightEnd.Where(c => c != null).Sum(c =>
            c is RibbonButton rb ? rb.Need(false, pad, minW) : c.Width + R(6f * k));
        // At k = 1 with labels, groups of 100 and 80 and a right end of 50: 4 + 180 + 14 + 12 + 50
        // + 4 = 264.
        int needed = framePad + plans.Sum(p => p.width) + gap * (plans.Count - 1) + end + rightWidth + framePad;
        if (!apply) return needed;

        labels = groupLabels;
        // Buttons stop 2k above the labels when labels show; otherwise they run to 3k above the
        // bottom. groupRow is 0, so they always start at the top.
        int btnH = (groupLabels ? labelTop - R(2f * k) : bandH - R(3f * k)) - groupRow;
        ButtonBottom = groupRow + btnH;
        int x = framePad;
        foreach (var (g, fold, items, width) in plans)
        {
            g.Folded = fold;
            // The fold button shows only while folded and the items only while not, so exactly one
            // form of the group is visible.
            if (g.Fold != null) g.Fold.Visible = fold;
            foreach (var c in g.Items) c.Visible = !fold;

            int itemW = items.Sum(i => i.Item2);
            // Items are centred in the group: a width of 120 driven by the label around 100 of
            // buttons starts them 10 pixels in.
            int ix = x + (width - itemW) / 2;
            foreach (var (c, w, two) in items)
            {
                if (c is RibbonButton rb) { rb.UseTwoLines = two; rb.Pad = pad; }
                c.SetBounds(ix, groupRow, w, btnH);
                ix += w;
            }
            g.Bounds = new Rectangle(x, groupRow, width, bandH - groupRow);
            x += width + gap;
        }
        int rx = ClientSize.Width - framePad;
        // Walks from the last entry backwards, so the last control ends up at the far right edge;
        // null entries are skipped here as in the measuring pass.
        for (int i = RightEnd.Count - 1; i >= 0; i--)
            if (RightEnd[i] is { } c)
            {
                if (c is RibbonButton rb)
                {
                    int w = rb.Need(false, pad, minW);
                    rb.UseTwoLines = false; rb.Pad = pad;
                    rx -= w;
                    c.SetBounds(rx, groupRow, w, btnH);
                }
                else
                {
                    int ph = c.Height;
                    rx -= c.Width + R(6f * k);
                    // Other controls keep their own height, are centred vertically in the button
                    // row and take a 6k spacing on their left.
                    c.SetBounds(rx, groupRow + Math.Max(0, (btnH - ph) / 2), c.Width, ph);
                }
            }
        return needed;
    }

    /// <summary>Hair spaces between the letters.</summary>
    private static string Spaced(string name) => string.Join("\u200A", name.ToCharArray());

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        float k = K;
        using var rule = new Pen(Rule, Math.Max(1f, k));
        for (int i = 0; i < Groups.Count; i++)
        {
            var g = Groups[i];
            if (labels)
            {
                TextRenderer.DrawText(e.Graphics, Spaced(g.Name), LabelFont(),
                    new Rectangle(g.Bounds.Left, labelTop, g.Bounds.Width, ClientSize.Height - labelTop),
                    LabelInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            if (i < Groups.Count - 1)
            {
                // Dividers sit midway across the gap between neighbouring groups, running from 8k
                // down to 6k above the bottom, with a pen at least 1 pixel wide.
                float gx = (g.Bounds.Right + Groups[i + 1].Bounds.Left) / 2f;
                e.Graphics.DrawLine(rule, gx, 8 * k, gx, ClientSize.Height - 6 * k);
            }
        }
    }

    /// <summary>Every place and its rectangle: the map behind the display proof.</summary>
    public IEnumerable<(string name, Rectangle r, bool shown)> Places()
    {
        foreach (var g in Groups)
        {
            // Every item and fold button is listed whatever the fold state, with the Shown flag
            // telling which form is visible; the name falls back to Text when AccessibleName is
            // null.
            foreach (var c in g.Items) yield return (c.AccessibleName ?? c.Text, c.Bounds, Shown(c));
            if (g.Fold != null) yield return (g.Fold.AccessibleName, g.Fold.Bounds, Shown(g.Fold));
        }
        foreach (var c in RightEnd)
            if (c != null) yield return (c.AccessibleName ?? c.Text, c.Bounds, Shown(c));
    }

    /// <summary>The control's own visible flag, whatever its parents show.</summary>
    public static bool Shown(Control c)
        => (bool)typeof(Control).GetField("is_visible", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(c)!;

    protected override void Dispose(bool disposing)
    {
        // The cached label font belongs to the ribbon and is released with it.
        if (disposing) labelFont?.Dispose();
        base.Dispose(disposing);
    }
}
