/*
 * Gives the program's forms one look: a palette, a Segoe UI font factory, and builders for
 * headers, captions, button bars, four-column result tables, a drawn toggle and a row of pickable
 * segment buttons. Polish runs on a form after its controls are in place. It walks the existing
 * control tree, holds layout through SoloLayoutHold, restyles labels, containers and links, and
 * makes one button primary and the rest secondary. Primary, AsPrimary, AsSecondary and PolishCore
 * share the weakly keyed primaries set, which records which buttons currently wear the primary
 * style. PolishCore reads that set to leave an already styled form alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

// A single shared look for every form.
static internal class Card
{
    public static readonly Color Bg = Color.White;
    public static readonly Color Blue = Color.FromArgb(30, 96, 176);
    public static readonly Color BlueHover = Color.FromArgb(23, 78, 147);
    public static readonly Color Ink = Color.FromArgb(31, 41, 55);
    public static readonly Color Grey = Color.FromArgb(107, 114, 128);
    public static readonly Color Line = Color.FromArgb(229, 231, 235);
    public static readonly Color Border = Color.FromArgb(208, 213, 221);
    public static readonly Color Soft = Color.FromArgb(243, 246, 250);
    public static readonly Color Back = Soft;   // behind a page of cards
    public static readonly Color Mist = Line;   // a separator line
    /// <summary>
    /// VerdictColour maps verdict words onto these three colours, and onto Grey when there is no
    /// verdict.
    /// </summary>
    public static readonly Color Good = Color.FromArgb(46, 125, 50);
    public static readonly Color Fair = Color.FromArgb(176, 96, 0);
    public static readonly Color Bad = Color.FromArgb(198, 40, 40);

    /// <summary>
    /// Membership here means the button currently has the primary style. Primary and AsPrimary add
    /// to it, AsSecondary removes from it, and PolishCore reads it.
    /// </summary>
    private static readonly WeakButtons primaries = new();
    /// <summary>
    /// This set is kept apart from primaries because AsSecondary removes a button from primaries
    /// while the handler stays attached. The handler checks primaries, so a demoted button is not
    /// recoloured.
    /// </summary>
    private static readonly WeakButtons hooked = new();   // EnabledChanged, once each

    /// <summary>
    /// Each call builds a new Font object; nothing here caches them.
    /// </summary>
    public static Font F(float pt, FontStyle st = FontStyle.Regular) => new Font("Segoe UI", pt, st);

    public static void Style(Form f)
    {
        // The top padding adds the value from Ui.HeadOf for this form on top of the usual 14.
        int head = Ui.HeadOf(f);
        f.BackColor = Bg;
        f.Font = F(9.5f);
        f.ForeColor = Ink;
        f.Padding = new Padding(Ui.Px(18), Ui.Px(14) + head, Ui.Px(18), Ui.Px(14));
    }

    public static Control Header(string title, string sub)
    {
        // A single auto-sizing column stacks the title over the subtitle. A null or empty subtitle
        // adds no second label, and the 600 maximum width with zero height lets a long subtitle
        // wrap.
        var t = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, Ui.Px(8)) };
        t.Controls.Add(new Label { Text = title, AutoSize = true, Font = F(12.5f, FontStyle.Bold), ForeColor = Ink, Margin = new Padding(0) });
        if (!string.IsNullOrEmpty(sub))
            t.Controls.Add(new Label { Text = sub, AutoSize = true, ForeColor = Grey, Margin = new Padding(Ui.Px(1), Ui.Px(2), 0, 0), MaximumSize = new Size(Ui.Px(600), 0) });
        return t;
    }

    /// <summary>
    /// The text is upper-cased with the invariant culture, so the result does not depend on the
    /// user's locale.
    /// </summary>
    public static Label Caption(string text) =>
        new Label { Text = text.ToUpperInvariant(), AutoSize = true, Font = F(8f, FontStyle.Bold), ForeColor = Grey, Margin = new Padding(0, Ui.Px(10), 0, Ui.Px(4)) };

    /// <summary>
    /// Matching ignores case and checks the good words first. For example, "Too low" lowers to "too
    /// low", starts with "too" and gives Bad. "OK" gives Good, an unlisted word such as
    /// "borderline" gives Fair, and null or empty gives Grey.
    /// </summary>
    public static Color VerdictColour(string w)
    {
        if (string.IsNullOrEmpty(w)) return Grey;
        string v = w.ToLowerInvariant();
        if (v is "good" or "ok" or "passed" or "fits" or "steady") return Good;
        if (v.StartsWith("too") || v is "high" or "poor" or "failed" or "bad" or "reversed" or "backwards" or "over limit") return Bad;
        return Fair;
    }

    // Gives a finished form the shared look, with its layout held while
    // the controls are restyled.
    public static void Polish(Form f)
    {
        // Any exception is only logged, so the form is shown with whatever styling was applied
        // before the failure.
        try
        {
            var all = new List<Control>();
            void Walk(Control parent)
            {
                // The walk is depth-first with each parent before its children, so all holds every
                // nested control and not just the form's direct children.
                foreach (Control c in parent.Controls) { all.Add(c); Walk(c); }
            }
            Walk(f);
            // The controls that were held are released in the finally block even when PolishCore
            // throws.
            List<Control> held = SoloLayoutHold.Hold(f, all);
            try { PolishCore(f, all); }
            finally { SoloLayoutHold.Release(held); }
        }
        catch (Exception ex)
        {
            Log.Write("Polish: " + ex.Message);
        }
    }

    private static void PolishCore(Form f, List<Control> all)
    {
        // With mnemonics off, an ampersand in a label's text shows as itself instead of
        // underlining the next character.
        foreach (Control c in all)
            if (c is Label l) l.UseMnemonic = false;
        if (f.BackColor != Bg)
        {
            f.BackColor = Bg;
            f.ForeColor = Ink;
        }
        foreach (Control c in all)
        {
            // Only containers still on the default SystemColors.Control are whitened. A container
            // given its own colour keeps it.
            if ((c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel || c is GroupBox) && c.BackColor == SystemColors.Control)
                c.BackColor = Bg;
            if (c is LinkLabel link)
            {
                link.LinkColor = Blue;
                link.ActiveLinkColor = BlueHover;
            }
        }

        // A form that already has its primary button is left as it is.
        var buttons = all.OfType<Button>().Where(b => b.Visible || !b.IsHandleCreated).ToList();
        // Checking membership first makes a second Polish call on the same form leave all its
        // buttons as they are.
        if (buttons.Any(primaries.Contains)) return;
        // The first match wins: a button with DialogResult.Yes, then the form's AcceptButton, then
        // text starting "Next", then text exactly "OK". A form with OK and Cancel and no
        // AcceptButton gets OK as primary. If nothing matches, main is null and every button is
        // styled secondary.
        Button main = buttons.FirstOrDefault(b => b.DialogResult == DialogResult.Yes)
                      ?? f.AcceptButton as Button
                      ?? buttons.FirstOrDefault(b => (b.Text ?? "").StartsWith("Next"))
                      ?? buttons.FirstOrDefault(b => b.Text == "OK");
        foreach (Button b in buttons)
        {
            // Buttons inside Segments are skipped because Segments.Select sets their colours.
            if (b.Parent is Segments) continue;
            if (b == main) AsPrimary(b);
            else AsSecondary(b);
        }
    }

    public static void AsPrimary(Button b)
    {
        // The early return applies only when the button is already primary and its colour matches
        // its enabled state. In every other case the style is applied again.
        if (primaries.Contains(b) && b.BackColor == (b.Enabled ? Blue : Border)) return;
        // A throwaway button from Primary serves as the model. Its properties are copied over and
        // it is then disposed, so the two kinds of primary button cannot drift apart.
        Button model = Primary(b.Text);
        b.FlatStyle = model.FlatStyle;
        b.BackColor = b.Enabled ? Blue : Border;
        b.ForeColor = model.ForeColor;
        b.Font = model.Font;
        b.Padding = model.Padding;
        b.MinimumSize = model.MinimumSize;
        b.Cursor = model.Cursor;
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = BlueHover;
        model.Dispose();
        primaries.Add(b);
        // Add returns true only the first time, so a button that is promoted, demoted and promoted
        // again gets one EnabledChanged handler, not one per promotion.
        if (hooked.Add(b))
            b.EnabledChanged += (s, e) => { if (primaries.Contains(b)) b.BackColor = b.Enabled ? Blue : Border; };
    }

    public static void AsSecondary(Button b)
    {
        // Leaving primaries turns off any recolouring by an EnabledChanged handler that AsPrimary
        // attached earlier.
        primaries.Remove(b);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Bg;
        b.ForeColor = Ink;
        b.FlatAppearance.BorderSize = 1;
        b.Font = F(9f);
        b.Padding = new Padding(Ui.Px(8), Ui.Px(3), Ui.Px(8), Ui.Px(3));
        b.MinimumSize = new Size(0, Ui.Px(32));
        b.Cursor = Cursors.Hand;
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.MouseOverBackColor = Soft;
    }

    public static Button Primary(string text)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = Color.White,
            Font = F(9.5f, FontStyle.Bold), Padding = new Padding(Ui.Px(12), Ui.Px(3), Ui.Px(12), Ui.Px(3)),
            MinimumSize = new Size(Ui.Px(110), Ui.Px(32)), Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = BlueHover;
        b.FlatAppearance.MouseDownBackColor = BlueHover;
        // Here the handler recolours unconditionally: disabled shows Border grey and enabled shows
        // Blue.
        b.EnabledChanged += (s, e) => b.BackColor = b.Enabled ? Blue : Border;
        primaries.Add(b);
        return b;
    }

    /// <summary>
    /// Unlike AsSecondary, no font is set here, so the button inherits its parent's font. The
    /// button is also never added to primaries.
    /// </summary>
    public static Button Secondary(string text) => new Button
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Bg, ForeColor = Ink,
        Padding = new Padding(Ui.Px(8), Ui.Px(3), Ui.Px(8), Ui.Px(3)), MinimumSize = new Size(0, Ui.Px(32)),
        Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Border, MouseOverBackColor = Soft }
    };

    // The bar at the bottom of a form: buttons on the left and on the
    // right, under a thin rule.
    public static Control Buttons(Control[] left, params Control[] right)
    {
        // Column 0 takes the leftover width at 100 percent and column 1 sizes to the right-hand
        // group. The top padding of 12 keeps the buttons clear of the rule painted at y 0.
        var t = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(14), 0, 0),
            Padding = new Padding(0, Ui.Px(12), 0, 0), Tag = "calsavel:bar", AccessibleName = ""
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.Paint += (s, e) =>
        {
            using var pen = new Pen(Line);
            // The rule spans the bar's full width along its top edge.
            e.Graphics.DrawLine(pen, 0, 0, t.Width, 0);
        };
        var leftFlow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Dock = DockStyle.Left, AccessibleName = "" };
        // A null array counts as empty. Each control's own margin is overwritten to space the row
        // evenly.
        foreach (Control c in left ?? Array.Empty<Control>())
        {
            c.Margin = new Padding(0, 0, Ui.Px(6), 0);
            leftFlow.Controls.Add(c);
        }
        // The right anchor keeps the right-hand group flush with the right edge of its auto-sized
        // column.
        var rightFlow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(24), 0, 0, 0), Anchor = AnchorStyles.Right, AccessibleName = "" };
        foreach (Control c in right ?? Array.Empty<Control>())
        {
            c.Margin = new Padding(Ui.Px(6), 0, 0, 0);
            rightFlow.Controls.Add(c);
        }
        t.Controls.Add(leftFlow, 0, 0);
        t.Controls.Add(rightFlow, 1, 0);
        return t;
    }

    // One look for every row giving an item, a value and a verdict.
    // Everything about a row lives here.
    public sealed class Row
    {
        /// <summary>
        /// When Add spans the value across three columns, Verdict and Note are never added to the
        /// table. Set still writes to them, but nothing shows.
        /// </summary>
        public Label Item, Value, Verdict, Note;

        // No colour takes the verdict's own one, so a caller can colour a
        // verdict differently when it needs to.
        public void Set(string value, string verdict = null, Color? colour = null, string note = null)
        {
            // A null value or note becomes empty text, so Set can clear a row.
            Value.Text = Fmt.Nb(value ?? "");
            Verdict.Text = verdict ?? "";
            Verdict.ForeColor = colour ?? VerdictColour(verdict);
            Note.Text = Fmt.Nb(note ?? "");
        }
    }

    // Rows of four label-sized columns: item, value, verdict and note.
    public sealed class Table : TableLayoutPanel
    {
        /// <summary>
        /// A value of zero means the note column stretches and FitNotes manages the note widths.
        /// </summary>
        private readonly int noteW;
        private readonly int verdictW;
        /// <summary>
        /// This list holds only the notes actually placed in the table; FitNotes resizes them.
        /// </summary>
        private readonly List<Label> notes = new();

        /// <summary>
        /// All widths are given before Ui.Px is applied to them.
        /// </summary>
        public Table(int itemW = 140, int verdictW = 78, int noteW = 300)
        {
            this.noteW = noteW;
            ColumnCount = 4;
            AutoSize = true;
            Dock = DockStyle.Fill;
            Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(4));
            Padding = new Padding(0);
            itemPx = Ui.Px(itemW);
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.verdictW = verdictW;
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // A note width of zero lets the note column take the rest.
            ColumnStyles.Add(noteW > 0 ? new ColumnStyle(SizeType.AutoSize)
                                       : new ColumnStyle(SizeType.Percent, 100));
            // The handlers are attached only for a stretching note column, so FitNotes runs only
            // for such tables.
            if (noteW == 0) { Resize += (s, e) => FitNotes(); Layout += (s, e) => FitNotes(); }

            DoubleBuffered = true;
        }

        // With a stretching note column the columns share out whatever
        // width the table has; a narrow table lowers the item and verdict
        // columns' floors and the notes take what is left.
        private void FitNotes()
        {
            try
            {
                int[] widths = GetColumnWidths();
                // The method returns until the table has its four columns.
                if (widths.Length < 4) return;
                int itemCol = widths[0];
                // A table 200 wide or less skips the floor and cap work and only gets its note
                // widths set.
                if (Width > Ui.Px(200))
                {
                    bool narrow = Width < Ui.Px(440);
                    int floor = narrow ? Ui.Px(72) : itemPx;
                    // Below 440 the item column is held between 72 and 88. Otherwise the cap is 30
                    // percent of the width, or itemPx if that is larger: a table 1000 wide caps
                    // item labels at 300.
                    int cap = narrow ? Ui.Px(88) : Math.Max(itemPx, Width * 3 / 10);
                    int widest = floor;
                    foreach (Control c in Controls)
                    {
                        if (c is not Label l) continue;
                        int col = GetPositionFromControl(l).Column;
                        if (col == 2 && GetColumnSpan(l) == 1)
                        {
                            // On a narrow table, verdict labels in one column lose their minimum
                            // width, and a verdict containing a space is limited to 62 wide so it
                            // wraps onto two lines.
                            var min = new Size(narrow ? 0 : Math.Max(0, Ui.Px(verdictW) - l.Margin.Horizontal), 0);
                            var max = narrow && l.Text.Contains(" ") ? new Size(Ui.Px(62), 0) : Size.Empty;
                            if (l.MinimumSize != min) l.MinimumSize = min;
                            if (l.MaximumSize != max) l.MaximumSize = max;
                        }
                        if (col == 0)
                        {
                            var min = new Size(Math.Max(0, floor - l.Margin.Horizontal), 0);
                            if (l.MinimumSize != min) l.MinimumSize = min;
                            // The item text's measured width, plus padding, margin and 2 of slack,
                            // is the width the label needs. Above the cap, the label gets a
                            // maximum width so it wraps. widest keeps the largest need, held at
                            // the cap.
                            int need = TextRenderer.MeasureText(l.Text, l.Font).Width + l.Padding.Horizontal + l.Margin.Horizontal + Ui.Px(2);
                            var max = need <= cap ? Size.Empty : new Size(cap - l.Margin.Horizontal, 0);
                            if (l.MaximumSize != max) l.MaximumSize = max;
                            widest = Math.Max(widest, Math.Min(need, cap));
                        }
                    }
                    // The item column counts as the smaller of its actual width and the widest
                    // label's need.
                    itemCol = Math.Min(itemCol, widest);
                    foreach (Control c in Controls)
                    {
                        // Labels spanning three columns are the long values placed by Add. Their
                        // wrap width is held between 120 and 380 of what remains after the item
                        // column.
                        if (c is Label l && GetColumnSpan(l) == 3)
                        {
                            int w = Math.Min(Ui.Px(380), Math.Max(Ui.Px(120), Width - itemCol - l.Margin.Horizontal));
                            if (l.MaximumSize.Width != w) l.MaximumSize = new Size(w, 0);
                        }
                    }
                }
                // Notes get the width left after the first three columns and a small slack, and
                // never less than 72. With a table 600 wide, columns of 140, 100 and 80 and a
                // slack of 6, that is 274.
                int noteMax = Math.Max(Ui.Px(72), Width - itemCol - widths[1] - widths[2] - Ui.Px(6));
                foreach (Label n in notes)
                    if (n.MaximumSize.Width != noteMax) n.MaximumSize = new Size(noteMax, 0);
            }
            catch { }
        }

        // TableLayoutPanel offers no per-row line, so one is drawn by hand
        // under every row, stopping at the parent's right edge.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clear the background first, then the rules.
            base.OnPaintBackground(e);
            try
            {
                int right = ClientSize.Width - 1;
                // The right end is clipped to the parent's visible width, so a rule never runs
                // past what the parent shows.
                if (Parent != null) right = Math.Min(right, Parent.ClientSize.Width - Left - 1);
                if (right <= 0) return;
                using var pen = new Pen(Line);
                int y = 0;
                // y adds up the row heights, and each rule sits on the last pixel of its row. Rows
                // of zero height draw no rule.
                foreach (int h in GetRowHeights()) { y += h; if (h > 0) e.Graphics.DrawLine(pen, 0, y - 1, right, y - 1); }
            }
            catch { }
        }

        // A reflow moves the rows, so the rules are drawn again.
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Invalidating after each layout repaints the rules at the rows' new positions.
            Invalidate();
        }

        public Row Add(string item, string value = "", string verdict = null, string note = null)
        {
            // The right margin of 10 separates each column from the next.
            var pad = new Padding(0, Ui.Px(5), Ui.Px(10), Ui.Px(5));
            // The item's minimum width keeps the column at least itemPx wide, counting the margin.
            // On a stretching table the note starts at 200 wide until FitNotes replaces that.
            var r = new Row
            {
                Item    = new Label { Text = item, AutoSize = true, ForeColor = Grey, Margin = pad, MinimumSize = new Size(Math.Max(0, itemPx - pad.Horizontal), 0) },
                Value   = new Label { Text = Fmt.Nb(value), AutoSize = true, ForeColor = Ink, Font = F(9.5f, FontStyle.Bold), Margin = pad },
                Verdict = new Label { Text = verdict ?? "", AutoSize = true, Font = F(9.5f, FontStyle.Bold),
                                      ForeColor = VerdictColour(verdict), Margin = pad,
                                      MinimumSize = new Size(Math.Max(0, Ui.Px(verdictW) - pad.Horizontal), 0) },
                Note    = new Label { Text = Fmt.Nb(note ?? ""), AutoSize = true, ForeColor = Grey, Margin = new Padding(0, Ui.Px(5), 0, Ui.Px(5)),
                        MaximumSize = new Size(noteW > 0 ? Ui.Px(noteW) : Ui.Px(200), 0) }
            };

            // A plain reading with no verdict and no note spans the value
            // over the other three columns when it is long, or whenever
            // the note column stretches.
            if (verdict == null && note == null && (value.Length > 24 || (noteW == 0 && !string.IsNullOrEmpty(value))))
            {
                // For example, a 33-character value with no verdict and no note is placed here.
                // Its Verdict and Note labels are never added to the table or to notes.
                Controls.Add(r.Item);
                Controls.Add(r.Value);
                SetColumnSpan(r.Value, 3);
                r.Value.MaximumSize = new Size(Ui.Px(380), 0);
                return r;
            }

            Controls.Add(r.Item);
            Controls.Add(r.Value);
            Controls.Add(r.Verdict);
            Controls.Add(r.Note);
            notes.Add(r.Note);
            // Each added row on a stretching table refits every note at once.
            if (noteW == 0) FitNotes();
            return r;
        }

        private int itemPx;   // the item column's own floor, as the caller set it
    }

    // Buttons held weakly, so a closed form's buttons are not kept alive.
    private sealed class WeakButtons
    {
        /// <summary>
        /// Keys are held weakly, so membership alone keeps no button alive. The stored value is
        /// unused and is null.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, object> t = new();
        public bool Contains(Button b) => b != null && t.TryGetValue(b, out _);
        public bool Add(Button b)
        {
            // False means the button was null or already present; the hooked set depends on this
            // to attach a handler only once.
            if (b == null || Contains(b)) return false;
            t.Add(b, null);
            return true;
        }
        public void Remove(Button b) { if (b != null) t.Remove(b); }
    }

    // A toggle, drawn instead of a CheckBox.
    public sealed class Switch : CheckBox
    {
        public Switch()
        {
            // With UserPaint on, OnPaint draws the whole control and the CheckBox's own drawing is
            // not used.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // AutoSize is off because Fit sets the size; Fit runs again whenever the text or font
            // changes.
            AutoSize = false;
            Cursor = Cursors.Hand;
            Fit();
        }

        private void Fit()
        {
            // An "X" is measured when there is no text, so the height still follows the font.
            Size glyph = TextRenderer.MeasureText(string.IsNullOrEmpty(Text) ? "X" : Text, Font);
            // The width is the 30-wide track, plus a gap of 7 and the text width when there is
            // text. The height is the text height plus 2, but at least 20.
            Size = new Size(Ui.Px(30) + (string.IsNullOrEmpty(Text) ? 0 : Ui.Px(7) + glyph.Width),
                            Math.Max(Ui.Px(20), glyph.Height + Ui.Px(2)));
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }

        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's colour makes the pill's rounded corners blend into
            // whatever is behind it.
            g.Clear(Parent?.BackColor ?? Bg);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int w = Ui.Px(30), h = Ui.Px(16), y = (Height - h) / 2;
            Color on = Color.FromArgb(13, 111, 163), off = Color.FromArgb(201, 210, 220);
            Color track = Checked ? on : off;
            // A disabled switch draws its track at alpha 120, so it looks faded.
            if (!Enabled) track = Color.FromArgb(120, track);

            // A blue track when on, a light grey one when off.
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Two half-circles of diameter h, one at each end, joined by CloseFigure, make a
                // pill w wide.
                path.AddArc(0, y, h, h, 90, 180);
                path.AddArc(w - h, y, h, h, 270, 180);
                path.CloseFigure();
                using var b = new SolidBrush(track);
                g.FillPath(b, path);
            }

            // The knob's diameter is the track height less 4, inset by 2. It sits at the right end
            // when checked and at the left when not.
            int r = h - Ui.Px(4), x = Checked ? w - h + Ui.Px(2) : Ui.Px(2);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, x, y + Ui.Px(2), r, r);
            if (!string.IsNullOrEmpty(Text))
                TextRenderer.DrawText(g, Text, Font, new Rectangle(w + Ui.Px(7), 0, Width - w - Ui.Px(7), Height), Enabled ? ForeColor : Grey,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, Width, Height));
        }
    }

    // A row of buttons of equal width, one of which can be picked.
    public sealed class Segments : TableLayoutPanel
    {
        private readonly Button[] b;
        public event Action<int> Picked;

        public Segments((string Big, string Small)[] items, int width, int height = 48)
        {
            // There is one column per item. The width is used as given while the height goes
            // through Ui.Px.
            ColumnCount = items.Length;
            AutoSize = true;
            Margin = new Padding(0, 0, 0, Ui.Px(6));
            Padding = new Padding(0);
            b = new Button[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                // Integer division drops the remainder: 300 split over 7 gives 42 each, so the row
                // is 294 wide.
                ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width / items.Length));
                // k copies the loop index so each Click handler reports its own segment.
                int k = i;
                var x = new Button
                {
                    // The small text, where there is one, goes on a second line.
                    Text = string.IsNullOrEmpty(items[i].Small) ? items[i].Big : items[i].Big + "\n" + items[i].Small,
                    Width = width / items.Length,
                    Height = Ui.Px(height),
                    FlatStyle = FlatStyle.Flat,
                    Margin = new Padding(0),
                    Font = F(9.5f),
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter,
                    UseMnemonic = false,
                };
                x.FlatAppearance.BorderColor = Border;
                // A click only raises Picked. The caller has to call Select for the pick to show.
                x.Click += (s, e) => Picked?.Invoke(k);
                b[i] = x;
                Controls.Add(x, i, 0);
            }
            // A new row starts with no segment picked.
            Select(-1);
        }

        // Marks segment i as picked; -1 leaves none picked.
        public void Select(int i)
        {
            // Any index outside the range, not only -1, leaves every segment unpicked.
            for (int k = 0; k < b.Length; k++)
            {
                bool on = k == i;
                b[k].BackColor = on ? Blue : Bg;
                b[k].ForeColor = on ? Color.White : Ink;
                b[k].FlatAppearance.MouseOverBackColor = on ? BlueHover : Soft;
                b[k].Font = F(9.5f, on ? FontStyle.Bold : FontStyle.Regular);
            }
        }
    }
}
