namespace Calsavel.Shell;

/// <summary>A ribbon button: an icon above its word.</summary>
public sealed class RibbonButton : Button
{
    private readonly string word, iconKey;
    private bool hover, down, useTwo, on, active, fullOnly, arrow;
    private int pad = 7;

    /// <param name="word">The caption on one line.</param>
    /// <param name="iconKey">The icon's name (Icons.Png); an Image set later wins.</param>
    /// <param name="twoLine">The caption split over two lines, or null when it has no split.</param>
    public RibbonButton(string word, string iconKey, string? twoLine)
    {
        this.word = word; this.iconKey = iconKey; TwoLine = twoLine;
        Text = word;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseMnemonic = false;
        ForeColor = Ribbon.Ink;
        BackColor = Ribbon.Slate;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    public string? TwoLine { get; }
    /// <summary>The caption on one line, for the fold menus.</summary>
    public string OneLine => word;
    public bool NoWord { get; set; }
    public bool ChainIn { get; set; }
    public bool ChainOut { get; set; }
    public bool Arrow { get => arrow; set { arrow = value; Invalidate(); } }
    /// <summary>Marked as a feature of the full version.</summary>
    public bool FullOnly { get => fullOnly; set { fullOnly = value; Invalidate(); } }
    /// <summary>The state icon's name the button shows (null without a part).</summary>
    public string? Mark { get; set; }
    /// <summary>The run's progress ring (state, tenths) the image shows, or null.</summary>
    public (string, int)? Ring { get; set; }
    /// <summary>The selected step.</summary>
    public bool Active { get => active; set { if (active != value) { active = value; Invalidate(); } } }
    /// <summary>Its window is open.</summary>
    public bool On { get => on; set { if (on != value) { on = value; Invalidate(); } } }
    public bool UseTwoLines { get => useTwo; set { if (useTwo != value) { useTwo = value; Invalidate(); } } }
    public int Pad { get => pad; set { if (pad != value) { pad = value; Invalidate(); } } }

    /// <summary>Clicks the button even while it is hidden (a folded group), if it is enabled.</summary>
    public void Fire() { if (Enabled) OnClick(EventArgs.Empty); }

    private int IconSize => Math.Max(16, (int)Math.Round(16 * Math.Max(1f, Height / (float)Ribbon.Height100)));
    private string Caption(bool two) => NoWord ? "" : (two && TwoLine != null ? TwoLine : word) + (Arrow ? " ▾" : "");

    /// <summary>The width the button needs with one or two caption lines.</summary>
    public int Need(bool two, int pad, int minW)
    {
        var text = Caption(two);
        int w = text.Length == 0 ? 0 : text.Split('\n').Max(l => TextRenderer.MeasureText(l, Font, Size.Empty, TextFormatFlags.NoPadding).Width);
        return NoWord ? Math.Max(w, IconSize) + 2 * pad : Math.Max(minW, Math.Max(w, IconSize) + 2 * pad);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var back = down ? Ribbon.Down : on ? (hover ? Ribbon.OnHover : Ribbon.OnTile) : hover && Enabled ? Ribbon.Hover : Ribbon.Slate;
        g.Clear(back);
        int s = IconSize, top = Math.Max(2, pad / 2);
        var img = Image ?? Icons.Png(iconKey, s);
        int iconY = NoWord ? (Height - s) / 2 : top;
        if (img != null)
        {
            var r = new Rectangle((Width - s) / 2, iconY, s, s);
            if (Enabled) g.DrawImage(img, r); else ControlPaint.DrawImageDisabled(g, img, r.X, r.Y, Color.Transparent);
        }
        else if (NoWord) TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? Ribbon.Ink : Ribbon.InkOff, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // The chain: a short line from the edge to the icon, so the six steps read as one path.
        using (var chain = new Pen(Ribbon.Chain, Math.Max(1, s / 8)))
        {
            int cy = iconY + s / 2;
            if (ChainIn) g.DrawLine(chain, 0, cy, (Width - s) / 2 - 2, cy);
            if (ChainOut) g.DrawLine(chain, (Width + s) / 2 + 2, cy, Width, cy);
        }
        if (!NoWord)
        {
            var text = Caption(useTwo);
            var area = new Rectangle(0, iconY + s + 2, Width, Height - iconY - s - 2);
            TextRenderer.DrawText(g, text, Font, area, on ? Ribbon.OnInk : Enabled ? Ribbon.Ink : Ribbon.InkOff,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
        if (fullOnly)
            using (var small = new Font(Font.FontFamily, Math.Max(6f, Font.Size * 0.7f)))
                TextRenderer.DrawText(g, "full", small, new Point(Width - TextRenderer.MeasureText("full", small).Width, 1), Ribbon.LabelInk, TextFormatFlags.NoPadding);
        if (active)
            using (var line = new SolidBrush(Ribbon.OnInk))
                g.FillRectangle(line, 2, Height - (int)Math.Ceiling(Ribbon.OnLine100), Width - 4, (int)Math.Ceiling(Ribbon.OnLine100));
        if (Focused && ShowFocusCues)
            using (var focus = new Pen(Ribbon.FocusInk)) g.DrawRectangle(focus, 1, 1, Width - 3, Height - 3);
        if (down)
            using (var ring = new Pen(Ribbon.PressRing)) g.DrawRectangle(ring, 0, 0, Width - 1, Height - 1);
    }
}
