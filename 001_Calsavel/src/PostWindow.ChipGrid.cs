/*
 * Lays out the post window's chip grid, keeps it and the prompt box fitted to the report column,
 * and builds the notes and fan tiles for the run being shown. chipRows keeps each row's heading,
 * controls and span flag, so Rebuild can lay every row out again whenever GridRewrap settles on a
 * different column count (4, 2 or 1). SetFold shows or hides the result panel and saves that
 * choice in user settings. The note and tile helpers read cv, prec, meshU, us, fansFirst and
 * runSummary, which must be set before they run.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    // The chip grid: a fixed heading column, then one auto-sized column per chip.
    void Rebuild(int ncols)
    {
        // Layout is suspended while the grid is emptied and refilled; the cleared controls are not
        // lost, because chipRows still holds them and the loop below adds them back.
        chips.SuspendLayout();
        chips.Controls.Clear(); chips.RowStyles.Clear(); chips.ColumnStyles.Clear();
        chips.ColumnCount = 1 + ncols; chipCols = ncols; gridRow = 0;
        // The heading column is a fixed 92 px; GridRewrap subtracts the same Ui.Px(92) to find the
        // width left for chips, so the two numbers must agree.
        chips.ColumnStyles.Add(new(SizeType.Absolute, Ui.Px(92)));
        for (int c = 0; c < ncols; c++) chips.ColumnStyles.Add(new(SizeType.AutoSize));
        foreach (var (h, cells, span) in chipRows) Chip(h, cells, span);
        chips.ResumeLayout(true);
    }
    // A chip row either spans all columns in a wrapping flow, or fills the columns after the heading, one chip per cell.
    void Chip(string heading, List<Control> cells, bool span)
    {
        // Column 0 holds the heading, so chips start at column 1.
        var c = 1;
        chips.Controls.Add(ChipLabel(heading), 0, gridRow);
        if (span)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new(0),
                MaximumSize = new(Ui.Px(chipCols == 2 ? 300 : 560), 0) };
            foreach (var b in cells) row.Controls.Add(b);
            chips.Controls.Add(row, 1, gridRow); chips.SetColumnSpan(row, chipCols);
            gridRow++;
            return;
        }
        foreach (var b in cells)
        {
            // Chips wrap onto extra rows with an empty heading cell. For example, 6 chips in 4
            // columns fill columns 1–4 of this row and 1–2 of the next, and the gridRow++ after
            // the loop moves on to the row after that.
            if (c > chipCols) { c = 1; gridRow++; }
            b.Margin = new(0, Ui.Px(4), Ui.Px(14), Ui.Px(2));
            chips.Controls.Add(b, c++, gridRow);
        }
        gridRow++;
    }
    // The constructor's grid: a new row of chips under its heading.
    void AddGridRow(string heading, IEnumerable<Control> cells, bool span)
    {
        // The cells are copied into a list once, so a lazy sequence is not run again and Rebuild
        // can re-add the very same controls.
        var list = cells.ToList();
        chipRows.Add((heading, list, span));
        Chip(heading, list, span);
    }
    // The grid's columns follow the report column's width.
    void GridRewrap()
    {
        // The sizing flag guards against re-entry: a call that arrives while a pass is still
        // running returns at once.
        if (sizing) return;
        sizing = true;
        try
        {
            var vw = Ui.Px(200);
            // avail is never below 200 px; first is the width left after the heading column.
            var avail = Math.Max(vw, rep.ClientSize.Width - rep.Padding.Horizontal);
            var first = avail - Ui.Px(92);
            var cols = 1;
            // Tries 4 columns and then 2. Column i % n is as wide as the widest chip in that
            // position across all non-spanning rows, plus 36 px. Four chips of 100 px give 4 × 136
            // = 544, which fails when first is 500; in 2 columns they need 272, so cols becomes 2.
            // If neither fits, cols stays 1.
            foreach (var n in new[] { 4, 2 })
            {
                var w = new int[n];
                foreach (var (_, cells, span) in chipRows) if (!span) for (int i = 0; i < cells.Count; i++) w[i % n] = Math.Max(w[i % n], TextRenderer.MeasureText(cells[i].Text, cells[i].Font).Width + Ui.Px(36));
                if (w.Sum() <= first) { cols = n; break; }
            }
            // The grid is rebuilt only when the column count changes and there are rows to lay
            // out.
            if (cols != chipCols && chipRows.Count > 0) Rebuild(cols);
            foreach (var (_, cells, span) in chipRows)
                foreach (var cell in cells)
                    if (cell is Label or ButtonBase)
                    {
                        // In spanning rows, or when there is a single column, labels and buttons
                        // are capped at the free width (never below 60 px) so their text wraps.
                        // Otherwise Size.Empty removes the cap.
                        var wide = span || chipCols == 1 ? new Size(Math.Max(Ui.Px(60), first - cell.Margin.Horizontal), 0) : Size.Empty;
                        if (cell.MaximumSize != wide) cell.MaximumSize = wide;
                    }
            foreach (var row in chips.Controls.OfType<FlowLayoutPanel>())
                if (row.MaximumSize.Width != first) row.MaximumSize = new(Math.Max(Ui.Px(60), first), 0);
            // The prompt box grows to its content, at most 10 rows; beyond that it scrolls.
            var askW = avail;
            const int askMin = 3, askMax = 10;  // at least the box gets this many rows
            // Rows needed = wrapped text height / line height + 1, clamped to 3–10; Math.Max(1, …)
            // keeps the division from being by zero. Text that wraps to 5 lines gets 6 rows.
            var askRows = Math.Max(askMin, Math.Min(askMax, TextRenderer.MeasureText(brief.Text + "W", brief.Font, new(Math.Max(50, askW - Ui.Px(8)), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height / Math.Max(1, brief.Font.Height) + 1));
            // The prompt row shrinks to 0 when the ask box is hidden.
            var want = SoloFree.AskShown ? askRows * brief.Font.Height + Ui.Px(10) : 0;
            // The height is rewritten only when it differs by more than 1 px, so rounding does not
            // cause repeated layout passes.
            if (Math.Abs(rep.RowStyles[1].Height - want) > 1) rep.RowStyles[1].Height = want;
            brief.ScrollBars = askRows >= askMax ? ScrollBars.Vertical : ScrollBars.None;
            // Capped labels follow the summary's current width.
            foreach (Control ch in rep.Controls)
                if (ch is Label lb && lb.MaximumSize.Width > 0 && lb.MaximumSize.Width != avail - lb.Margin.Horizontal)
                    lb.MaximumSize = new(avail - lb.Margin.Horizontal, 0);
        }
        finally { sizing = false; }
    }

    void AnyMesh(object? s, EventArgs e) => rep.PerformLayout();
    void modeFit(object? s2, LayoutEventArgs e2)
    {
        // aiNote may be as wide as the mode row minus 14 px, but never narrower than 160 px.
        var want = Math.Max(Ui.Px(160), mrow.ClientSize.Width - Ui.Px(14));
        if (aiNote.MaximumSize.Width != want) aiNote.MaximumSize = new(want, 0);
    }
    // Painted rules: the mode row's top and the mode bar's bottom.
    void folLine(object? s, PaintEventArgs e) { using var p = new Pen(Card.Line); e.Graphics.DrawLine(p, 0, 0, mrow.Width, 0); }
    /// <summary>
    /// Draws a one-pixel rule along the mode bar's last pixel row.
    /// </summary>
    void divLine(object? s, PaintEventArgs e) { using var p = new Pen(Color.FromArgb(0xDD, 0xE3, 0xEA)); e.Graphics.DrawLine(p, 0, modeBar.Height - 1, modeBar.Width, modeBar.Height - 1); }
    Control GapBar() => new Panel { Dock = DockStyle.Right, Width = Ui.Px(6), BackColor = modeBar.BackColor };

    void SetFold(bool f)
    {
        folded = f;
        fold.Text = f ? "▶ Show result panel" : "◀ Hide result panel";
        fold.AccessibleName = f ? "Show result panel" : "Hide result panel";
        // The button is sized for the wider of its two captions, with a 104 px minimum, so it
        // keeps the same width when it toggles.
        fold.Width = Math.Max(Ui.Px(104), Math.Max(TextRenderer.MeasureText("▶ Show result panel", fold.Font).Width,
            TextRenderer.MeasureText("◀ Hide result panel", fold.Font).Width) + fold.Padding.Horizontal + Ui.Px(12));
        // Folding collapses Panel1 only; Panel2 is always kept visible. Any failure is logged
        // rather than thrown.
        try { split.Panel1Collapsed = f; split.Panel2Collapsed = false; }
        catch (Exception x) { Log.Write("post fold: " + x.Message); }
        // The choice is stored as "1" or "0" under "post.fold"; failures to load or save are
        // ignored.
        try { var u = UserSettings.Load(); (u.Windows ??= new())["post.fold"] = f ? "1" : "0"; u.Save(); } catch { }
    }
    void ModeChanged(object? s, EventArgs e) => SetFold(!folded);
    /// <summary>
    /// Mode 1 folds the panel, and any other mode unfolds it.
    /// </summary>
    void Mode(int m) => SetFold(m == 1);
    /// <summary>
    /// The split is restored from the fixed frac field, not from splitFrac.
    /// </summary>
    void printFit(object? s, EventArgs e) { PostFit.Mend(split); PostFit.Split(split, ClientSize.Width, frac); }
    /// <summary>
    /// Records the splitter as a share of the client width, e.g. 270 of 1000 px gives 0.27. It is
    /// skipped when the width is 0 to avoid dividing by zero.
    /// </summary>
    void splitMoved(object? s, SplitterEventArgs e) { if (ClientSize.Width > 0) splitFrac = (double)split.SplitterDistance / ClientSize.Width; }
    void modeFit2(object? s, EventArgs e)
    {
        // splitFrac is saved before Keep and put back afterwards if it was positive, in case Keep
        // moves the splitter and splitMoved overwrites the value.
        try { var f = splitFrac; PostFit.Keep(split); if (f > 0) splitFrac = f; }
        catch { }
    }

    // A checked export option: a video option needs a video format, and the two report kinds exclude each other.
    void ExportChecked(string key, CheckBox box)
    {
        if (!box.Checked) return;
        // A video option with neither mp4 nor gif checked turns mp4 on.
        if (key.Contains("video") && !formats["mp4"].Checked && !formats["gif"].Checked)
            formats["mp4"].Checked = true;
        if (box.Text == "2-page summary" || box.Text == "Full technical report")
            foreach (CheckBox other in chipButtons)
                if (other != box && (other.Text == "2-page summary" || other.Text == "Full technical report"))
                    other.Checked = false;
    }

    // The constructor's layout, kept for the members below.
    TableLayoutPanel chips = null!, rep = null!, mrow = null!;
    /// <summary>
    /// gridRow is the next free grid row; chipCols starts at 4 columns.
    /// </summary>
    int gridRow, chipCols = 4;
    List<(string, List<Control>, bool)> chipRows = new();
    bool sizing, folded;
    Button fold = null!;
    SplitContainer split = null!;
    Panel modeBar = null!;
    double frac = 0.27;

    // The run ShowCore is showing, for the notes below (set by ShowCore).
    bool hasCv;
    JsonElement cv;
    bool hasPrec;
    JsonElement prec;
    Dictionary<string, double>? meshU;
    bool us;
    bool fansFirst;

    // A number of the summary, or null where it is missing or no number.
    static double? NoBand(JsonElement e, string key) => NoValue.Num(e, key);
    static double? JsonNum(JsonElement e, string key) => NoValue.Num(e, key);

    // The worst convergence band of the given keys ("name*" matches a prefix).
    string? BandNote(params string[] keys)
    {
        // A run stopped in the start-up reports "rough", whatever its bands say.
        if (hasCv && SoloStartup.Stopped(cv)) return "rough: stopped in the start-up";
        if (!hasPrec || !prec.TryGetProperty("bands_pct", out var bands) || bands.ValueKind != JsonValueKind.Object) return null;
        double? worst = null;
        // A key ending in "*" matches a name prefix. worst is the largest matching numeric band,
        // starting from 0: for keys "cd" and "cl*" with cd 0.4 and cl_front 1.2, it is 1.2.
        foreach (var p in bands.EnumerateObject())
            if (keys.Any(k => k.EndsWith("*") ? p.Name.StartsWith(k.TrimEnd('*')) : p.Name == k) && NoValue.Num(p.Value).HasValue)
                worst = Math.Max(worst.GetValueOrDefault(), p.Value.GetDouble());
        return worst.HasValue ? SoloSteady.Within(worst.Value) + " (convergence)" : null;
    }
    string? MapNote(string? conv, string meshKey)
    {
        // Mesh uncertainty below 0.1 % is shown as a bound, not as a rounded number.
        var mesh = meshU != null && meshU.TryGetValue(meshKey, out var u)
            ? (u < 0.1 ? "< ±0.1 % (mesh)" : "± " + Fmt.F(u, "0.#") + " % (mesh)")
            : null;
        if (conv != null) return mesh != null ? conv + " " + mesh : conv;
        return mesh;
    }
    string? CdNote()
    {
        var area = JsonNum(runSummary, "Aref_m2");
        // When Aref_kind is not a string, the first note matching "reference area X m²" with a
        // parsable number supplies the area.
        if ((runSummary.TryGetProperty("Aref_kind", out var kind) && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null) == null
            && runSummary.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
            foreach (var note in notes.EnumerateArray())
            {
                var m = Regex.Match(note.GetString() ?? "", "[Rr]eference area ([0-9.eE+-]+) m²");
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) { area = a; break; }
            }
        if (!area.HasValue) return null;
        // 1 ft² is 0.09290304 m². SoloRefArea.On takes precedence whenever it returns text.
        var shown = us ? Fmt.Sig4(area.Value / 0.09290304) + " ft²" : Fmt.Sig4(area.Value) + " m²";
        return SoloRefArea.On(runSummary, us) ?? "on " + shown;
    }
    string ForceText(double si) => Units.Show(Q.Force, si, us);
    /// <summary>
    /// Item2 must hold a value; .Value throws on null.
    /// </summary>
    string MomentLine((string, double?) x) => x.Item1 + " " + MomentText(x.Item2.Value, us);
    void AddFanTiles()
    {
        if (!runSummary.TryGetProperty("fans", out var fans) || fans.ValueKind != JsonValueKind.Array) return;
        // With fansFirst set, only the first fan is shown, as a single "Fan delivers" tile.
        if (fansFirst)
        {
            var f = fans[0];
            var flow = NoValue.Num(f, "flow_m3_s");
            var q = flow.GetValueOrDefault();
            // rise_Pa is required here; GetProperty throws if it is absent. 249.0889 Pa is one
            // inH₂O.
            var rise = f.GetProperty("rise_Pa").GetDouble();
            Tile("Fan delivers",
                !flow.HasValue ? "–" : FlowText(q) + " at " + (us ? Fmt.SigN(rise / 249.0889, 3) + " inH₂O" : Fmt.SigN(rise, 3) + " Pa"),
                us && flow.HasValue ? Fmt.SigN(q * 1000, 3) + " l/s at " + Fmt.SigN(rise, 3) + " Pa" : null,
                null,
                "its operating point: where the fan curve at " + f.GetProperty("label").GetString()!.Split(" (")[0] + " meets the part's resistance",
                "opPoint", false);
            return;
        }
        foreach (var fan in fans.EnumerateArray())
        {
            // The tile heading keeps the label only up to the first " (".
            var head = "Fan: " + fan.GetProperty("label").GetString()!.Split(" (")[0];
            var flow = NoValue.Num(fan, "flow_m3_s");
            var q = flow.GetValueOrDefault();
            // The secondary l/s figure appears only in US units.
            var si = us && flow.HasValue ? Fmt.SigN(Math.Abs(q) * 1000, 3) + " l/s" : null;
            // backwards is checked before toward_inlets, and its flow is negated so it displays as
            // positive.
            if (fan.TryGetProperty("backwards", out var backwards) && backwards.ValueKind == JsonValueKind.True)
                Tile(head, !flow.HasValue ? "–" : FlowText(-q) + " backwards", si, null, "driven backwards: no operating point", "reverse", true);
            else if (fan.TryGetProperty("toward_inlets", out var toward) && toward.ValueKind == JsonValueKind.True)
            {
                var shownFlow = NoValue.Show(flow, FlowText);
                var rise = NoValue.Num(fan, "rise_Pa");
                Tile(head, shownFlow, si, null,
                    "blows toward the inlets (against the flow)" + (rise.HasValue ? ", at " + PressureText(rise.Value) : ""),
                    "fanDir", true);
            }
            else
            {
                var shownFlow = NoValue.Show(flow, FlowText);
                var rise = NoValue.Num(fan, "rise_Pa");
                Tile(head, shownFlow, si, null,
                    rise.HasValue && flow.HasValue ? "at " + PressureText(rise.Value) + ", its operating point" : "its operating point: not available for this run",
                    "opPoint", false);
            }
        }
    }
    string FlowText(double m3s)
    {
        // SI flow is shown in l/s: 0.012 m³/s becomes 12 l/s.
        if (!us) return Fmt.SigN(m3s * 1000, 3) + " l/s";
        return Fmt.SigN(Units.Out(Q.FlowRate, m3s, true), 3) + " " + Units.Unit(Q.FlowRate, true);
    }
    string PressureText(double pa)
    {
        if (!us) return Fmt.SigN(pa, 3) + " Pa";
        // US pressure shows inH₂O, followed by the Pa value in brackets.
        return Fmt.SigN(pa / 249.0889, 3) + " inH₂O (" + Fmt.SigN(pa, 3) + " Pa)";
    }
}
