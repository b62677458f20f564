using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Fan curve: the fan's pressure rise against flow, typed or pasted into a table in any units and drawn
/// beside it. It can also be made from the fan's maximum pressure and maximum flow, or read from a datasheet by
/// the AI. The chosen units are remembered.</summary>
public sealed class FanEditor : TableLayoutPanel
{
    private readonly DataGridView grid = new();
    private readonly PictureBox plot = new();
    private readonly TextBox pMax = new() { Width = Ui.Px(60) };
    private readonly TextBox qMax = new() { Width = Ui.Px(60) };
    private readonly Label note = new() { AutoSize = true, ForeColor = Ui.Note };
    private readonly ComboBox qUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox pUnit = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox straight = new() { Text = "Straight lines between the points", AutoSize = true };

    /// <summary>Raised on every change.</summary>
    public event Action Changed;

    private List<(double q, double p)> shown = new();   // what the graph draws: the last valid curve
    private readonly Stack<(List<(string, string)> rows, string what)> undo = new();  // ctrl+Z: what you deleted, back

    /// <summary>
    /// Factor f converts a shown value to SI: value × f. For example, 100 l/s × 1e-3 = 0.1 m³/s,
    /// and 500 CFM × 0.00047194745 ≈ 0.236 m³/s.
    /// </summary>
    private static readonly (string l, double f)[] FlowUnits = { ("l/s", 1e-3), ("m³/h", 1.0 / 3600), ("m³/min", 1.0 / 60), ("m³/s", 1), ("CFM", 0.00047194745) };
    /// <summary>
    /// SI is Pa: 2 inH₂O × 249.0889 ≈ 498.2 Pa.
    /// </summary>
    private static readonly (string l, double f)[] PressUnits = { ("Pa", 1), ("kPa", 1e3), ("mbar", 100), ("mmH₂O", 9.80665), ("inH₂O", 249.0889) };

    /// <summary>The reason the curve is missing or unusable, for the card; null if it is good.</summary>
    public string Error { get; private set; }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected (for example, after SetUnitsByName with an
    /// unlisted name). The first unit is then used.
    /// </summary>
    private double QF => FlowUnits[Math.Max(0, qUnit.SelectedIndex)].f;
    private double PF => PressUnits[Math.Max(0, pUnit.SelectedIndex)].f;
    private string QU => FlowUnits[Math.Max(0, qUnit.SelectedIndex)].l;
    private string PU => PressUnits[Math.Max(0, pUnit.SelectedIndex)].l;
    private double QOut(double si) => si / QF;
    private double QIn(double v) => v * QF;
    private double POut(double si) => si / PF;
    private double PIn(double v) => v * PF;

    /// <summary>One line about a curve (SI), in the units the user last picked for fans.</summary>
    public static string Summary(List<(double q, double p)> c, bool usUnits)
    {
        if (c == null || c.Count < 2) return "no curve yet";
        // Sorted into a new list, so the first and last points are the lowest and highest flow and
        // the caller's list keeps its order.
        c = c.OrderBy(x => x.q).ToList();
        var qn = usUnits ? "CFM" : "l/s"; var pn = usUnits ? "inH₂O" : "Pa";
        // A settings read that fails leaves the defaults chosen from usUnits.
        try
        {
            var s = UserSettings.Load().Windows;
            if (s != null && s.TryGetValue("fan.q", out var qs) && Array.FindIndex(FlowUnits, u => u.l == qs) >= 0) qn = qs;
            if (s != null && s.TryGetValue("fan.p", out var ps) && Array.FindIndex(PressUnits, u => u.l == ps) >= 0) pn = ps;
        }
        catch { }
        // First cannot fail: qn is a listed default or a name checked against the list above.
        var qf = FlowUnits.First(u => u.l == qn).f;
        var pf = PressUnits.First(u => u.l == pn).f;
        string Q(double si) => Fmt.Sig4(si / qf);
        string P(double si) => Fmt.Sig4(si / pf);
        return $"fan curve, {c.Count} points: {P(c[0].p)} → {P(c[c.Count - 1].p)} {pn} over {Q(c[0].q)} → {Q(c[c.Count - 1].q)} {qn}";
    }

    public FanEditor()
    {
        AutoSize = true; ColumnCount = 2; RowCount = 5; Margin = new Padding(0);
        foreach (var u in FlowUnits) qUnit.Items.Add(u.l);
        foreach (var u in PressUnits) pUnit.Items.Add(u.l);
        // Set before the SelectedIndexChanged handlers are attached, so this start-up selection
        // does not run Reunit or save settings.
        qUnit.Width = pUnit.Width = Ui.Px(78); qUnit.SelectedIndex = pUnit.SelectedIndex = 0;

        var units = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Ui.Px(2)) };
        units.Controls.AddRange(new Control[] { L("Flow in"), qUnit, L("  ·  pressure rise in"), pUnit });
        Controls.Add(units, 0, 0); SetColumnSpan(units, 2);
        qUnit.SelectedIndexChanged += (_, _) => Reunit();
        pUnit.SelectedIndexChanged += (_, _) => Reunit();

        grid.ColumnCount = 2; grid.RowHeadersVisible = false;
        grid.AllowUserToResizeRows = grid.AllowUserToResizeColumns = false;
        // Added after the two value columns, so it is column 2. Every ColumnIndex == 2 test below
        // refers to it, and every < 2 test to the values.
        var del = new DataGridViewButtonColumn { Text = "×", UseColumnTextForButtonValue = true, Width = Ui.Px(24), FlatStyle = FlatStyle.Flat, HeaderText = "" };
        del.DefaultCellStyle.ForeColor = del.DefaultCellStyle.SelectionForeColor = Color.FromArgb(0x8A, 0x95, 0xA3);
        del.DefaultCellStyle.BackColor = del.DefaultCellStyle.SelectionBackColor = SystemColors.Window;   // same button, no highlight
        grid.Columns.Add(del);
        // pointing the × tells you what it does (without going through the table's ? bubble)
        grid.CellToolTipTextNeeded += (_, e) => { if (e.ColumnIndex == 2 && e.RowIndex >= 0) e.ToolTipText = "Remove this row (Ctrl+Z brings it back)"; };
        var hotX = -1;
        grid.CellFormatting += (_, e) =>
        {
            if (e.ColumnIndex == 2 && e.RowIndex >= 0)
            {
                e.CellStyle.ForeColor = e.CellStyle.SelectionForeColor = e.RowIndex == hotX
                    ? Color.FromArgb(0xC6, 0x28, 0x28) : Color.FromArgb(0x8A, 0x95, 0xA3);
                e.CellStyle.BackColor = e.CellStyle.SelectionBackColor = SystemColors.Window;
            }
        };
        // InvalidateColumn repaints the × column, so CellFormatting colours the hovered row's ×
        // red.
        grid.CellMouseEnter += (_, e) => { if (e.ColumnIndex == 2 && e.RowIndex >= 0) { hotX = e.RowIndex; grid.InvalidateColumn(2); } };
        grid.CellMouseLeave += (_, e) => { if (e.ColumnIndex == 2 && hotX >= 0) { hotX = -1; grid.InvalidateColumn(2); } };
        grid.Width = Ui.Px(206); grid.Height = Ui.Px(150);
        grid.ScrollBars = ScrollBars.Vertical;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.Columns[0].Width = grid.Columns[1].Width = Ui.Px(80);
        foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        grid.BackgroundColor = SystemColors.Window;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = Color.FromArgb(0xD0, 0xD5, 0xDD);
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0xF3, 0xF6, 0xFA);
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // filling suppresses redrawing while the code itself fills the table.
        grid.CellValueChanged += (_, _) => { if (!filling) Redraw(); };
        // whatever you type or paste here, remembered before it lands: Ctrl+Z undoes one step at a time
        grid.CellBeginEdit += (_, _) => { if (!filling) Remember(null); };
        grid.RowsRemoved += (_, _) => { if (!filling) Redraw(); };   // the × button, Delete, clearing a row
        grid.CellEndEdit += (_, e) =>   // a typed number is rewritten in the table's own format
        {
            var cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Rewritten only when the text differs from Fmt.Sig4's form of the same number.
            // filling keeps this rewrite from redrawing or raising Changed.
            if (e.ColumnIndex < 2 && Num(Convert.ToString(cell.Value), out double _)
                && Convert.ToString(cell.Value) != Fmt.Sig4(Num(Convert.ToString(cell.Value), out double v) ? v : null))
            {
                filling = true; cell.Value = Fmt.Sig4(Num(Convert.ToString(cell.Value), out var v2) ? v2 : null); filling = false;
            }
        };
        grid.Leave += (_, _) => Tidy();   // click anywhere outside the table: it gets in order
        grid.CellContentClick += (_, e) =>
        {
            // The new-row placeholder cannot be removed; RemoveAt on it would throw.
            if (e.ColumnIndex == 2 && e.RowIndex >= 0 && !grid.Rows[e.RowIndex].IsNewRow)
            {
                var r = grid.Rows[e.RowIndex];
                // Remembered before removal, so Ctrl+Z restores the row.
                Remember($"Row {Convert.ToString(r.Cells[0].Value)} {QU} · {Convert.ToString(r.Cells[1].Value)} {PU} removed");
                grid.Rows.RemoveAt(e.RowIndex);
                Redraw();
            }
        };
        // Ctrl+Z must not be swallowed by the table (nothing in it undoes a row): it is ours, to the last step
        grid.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.V) { Remember("Pasted"); Paste(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; }
            else if (e.KeyCode is Keys.Delete or Keys.Back)
            {
                // empties the cells in selection, not the row (click its × to remove it)
                Remember("Cleared");
                // Only the two value columns are emptied; the × column is left alone.
                foreach (DataGridViewCell c in grid.SelectedCells) if (c.ColumnIndex < 2) c.Value = null;
                Redraw(); e.Handled = true;
            }
        };
        // DataGridView reuses its editing control from cell to cell. Removing the handler before
        // adding it keeps EditKeys attached once, not once per edit.
        grid.EditingControlShowing += (_, e) => { e.Control.KeyDown -= EditKeys; e.Control.KeyDown += EditKeys; };

        plot.Width = Ui.Px(210); plot.Height = Ui.Px(150); plot.BackColor = Color.White;
        plot.BorderStyle = BorderStyle.FixedSingle;
        plot.Paint += (_, e) => Draw(e.Graphics);
        Controls.Add(grid, 0, 1); Controls.Add(plot, 1, 1);

        var under = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(Ui.Px(440), 0), Margin = new Padding(0, Ui.Px(2), 0, 0) };
        var fill = new LinkLabel { Text = "Clear the table", AutoSize = true, Margin = new Padding(Ui.Px(14), Ui.Px(4), 0, 0) };
        fill.LinkClicked += (_, _) => { Remember("Table cleared"); grid.Rows.Clear(); Redraw(); };
        straight.CheckedChanged += (_, _) => Redraw();
        // The undo controls are created before anything can call Remember, which writes into them.
        undoNote = new Label { AutoSize = true, ForeColor = Ui.Note, Margin = new Padding(Ui.Px(14), Ui.Px(4), 0, 0), Visible = false };
        undoLink = new LinkLabel { Text = "Undo", AutoSize = true, Margin = new Padding(Ui.Px(4), Ui.Px(4), 0, 0), Visible = false };
        undoLink.LinkClicked += (_, _) => Undo();
        under.Controls.Add(straight);
        under.Controls.Add(fill);
        under.Controls.Add(undoNote);
        under.Controls.Add(undoLink);
        Controls.Add(under, 0, 2); SetColumnSpan(under, 2);

        // the curve from the fan's maximum pressure and maximum airflow (what datasheets give):
        // a straight line from one to the other, which you can check and edit
        var f = new LinkLabel { Text = "Only the fan's maximum pressure and maximum flow? Make a curve from them…", AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        var two = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = new Padding(Ui.Px(12), Ui.Px(2), 0, 0), Visible = false };
        // unitP and unitQ must exist before SetUnits below, because it calls Headers, which writes
        // into them.
        two.Controls.Add(L("Pressure at zero flow (the datasheet's 'max static pressure')"), 0, 0); two.Controls.Add(pMax, 1, 0); two.Controls.Add(unitP = L(""), 2, 0);
        two.Controls.Add(L("Flow at zero pressure (its 'max airflow', free air)"), 0, 1); two.Controls.Add(qMax, 1, 1); two.Controls.Add(unitQ = L(""), 2, 1);
        var go = new Button { Text = "Make the curve (replaces the table)", AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, 0) }; Card.AsSecondary(go);
        go.Click += (_, _) => TwoPoints();
        var gof = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var goInfo = Info.Mark("fanTwo");
        goInfo.Margin = new Padding(Ui.Px(6), Ui.Px(8), 0, 0);   // floats up next to the button: the card keeps one height
        gof.Controls.Add(go); gof.Controls.Add(goInfo);
        two.Controls.Add(gof, 0, 2); two.SetColumnSpan(gof, 3);
        f.LinkClicked += (_, _) => two.Visible = !two.Visible;
        var under2 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        readLink = new LinkLabel { Text = "Read the curve from the fan's datasheet (PDF or picture) with the AI…", AutoSize = true, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        readLink.LinkClicked += (_, _) => ReadDatasheet();
        // No link area until Say gives one.
        readNote = new LinkLabel { AutoSize = true, MaximumSize = new Size(Ui.Px(420), 0), ForeColor = Ui.Note, Margin = new Padding(Ui.Px(12), Ui.Px(2), 0, 0), Visible = false, LinkArea = new LinkArea(0, 0) };
        readNote.LinkClicked += (_, _) => { try { if (sheet != null) SoloLaunch.Start(new System.Diagnostics.ProcessStartInfo(sheet) { UseShellExecute = true }); } catch { } };
        readLink.Visible = false;
        under2.Controls.Add(f);
        under2.Controls.Add(two);
        Controls.Add(under2, 0, 3); SetColumnSpan(under2, 2);
        note.MaximumSize = new Size(Ui.Px(420), 0);
        Controls.Add(note, 0, 4); SetColumnSpan(note, 2);
        SetUnits(false);
        HandleCreated += (_, _) =>
        {
            var form = FindForm();
            // Removed before being added, so a recreated handle does not subscribe twice.
            if (form != null) { form.Deactivate -= TidyOnLeave; form.Deactivate += TidyOnLeave; }
            // the form losing focus tidies the table too: an undock tears down without going through Leave
        };
        HandleDestroyed += (_, _) => stopRead?.Invoke();   // the datasheet reading dies with its editor
    }

    /// <summary>
    /// A failure while the form deactivates or tears down is ignored.
    /// </summary>
    private void TidyOnLeave(object s, EventArgs e) { try { Tidy(); } catch { } }

    /// <summary>Picks one of the offered curves, as a click on it does (for the tests).</summary>
    public string PickForTest(int i)
    {
        if (pickMenu == null || i >= pickMenu.Items.Count) return "no choice open";
        var t = pickMenu.Items[i].Text;
        // The menu is closed before the click, as a real pick closes it.
        pickMenu.Close();
        pickMenu.Items[i].PerformClick();
        return t;
    }

    /// <summary>A datasheet's flow unit in SI, whatever the user happens to have on screen.</summary>
    private static double? FlowSi(string u)
    {
        // Normalised before matching. For example, "M³ / h" becomes "m3/h" (1/3600), and
        // "ft^3/min" becomes "ft3/min".
        var w = (u ?? "").ToLowerInvariant().Replace("³", "3").Replace(" ", "").Replace("^", "").Replace(".", "");
        return w switch
        {
            "l/s" or "lps" or "dm3/s" => 1e-3,
            "lpm" or "l/min" => 1e-3 / 60, "cmh" or "m3/hr" or "m3/h" => 1.0 / 3600,
            "cmm" or "m3/min" => 1.0 / 60, "cms" or "m3/s" => 1, "cfm" or "ft3/min" => 0.00047194745, "cfs" or "ft3/s" => 0.0283168,
            _ => null,
        };
    }

    private static double? PressSi(string u)
    {
        // For example, "mmH₂O" becomes "mmh2o", and "in. wc" becomes "inwc".
        var w = (u ?? "").ToLowerInvariant().Replace("₂", "2").Replace(" ", "").Replace(".", "");
        return w switch
        {
            "pa" => 1, "kpa" => 1e3, "hpa" or "mbar" => 1e2, "bar" => 1e5,
            "mmwc" or "mmaq" or "mmwg" or "mmh2o" => 9.80665,
            "inwc" or "inwg" or "\"h2o" or "inh2o" => 249.0889, "psi" => 6894.757,
            _ => null,
        };
    }

    private void ReadDatasheet()
    {
        if (!AiAssist.Allowed()) { Say(SoloPlan.IsFree
            ? "Reading a datasheet is in the full version. Type or paste the fan's points into the table."
            : "The AI is switched off: Settings › AI (Claude by Anthropic)."); return; }
        using var dlg = new OpenFileDialog
        {
            Title = "The fan's datasheet (sent to Claude by Anthropic to read the curve)",
            Filter = "Datasheets (PDF, pictures)|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.gif|All files|*.*",
        };
        if (Ui.Modal(dlg, FindForm()) != DialogResult.OK) return;
        ReadDatasheet(dlg.FileName);
    }

    /// <summary>Sends the datasheet (PDF or picture) for the curve (also for file associations).</summary>
    public void ReadDatasheet(string file)
    {
        // a file past the server's body cap is rejected before it reads a page: say so now instead
        // of sending it and reporting an error that only names the (huge) response
        if (new FileInfo(file).Length > 25_000_000) { Say("That file is over 25 MB: use the page with the curve (print it to PDF, or a screenshot)."); return; }
        // Cancels the previous reading, so only the last file's answer fills the table.
        stopRead?.Invoke();   // a new file submitted while the old one is still reading: the last one wins
        string jobId;
        // A failed send is reported with its message, and nothing changes.
        try { jobId = AiAssist.Send(new { kind = "fan_curve", name = Path.GetFileName(file) }, file); }
        catch (Exception e) { Say("The datasheet could not be sent: " + e.Message); return; }
        // The link is disabled until the success or failure callback enables it again.
        sheet = file; readLink.Enabled = false;
        var name = Path.GetFileName(file);
        Log.Write("fan: reading " + name);
        stopRead = AiAssist.Wait(jobId,
            secs => Say($"Reading {name}… {secs} s (the AI reads the chart point by point; answered by {AiAssist.Who()})"),
            el =>
            {
                // Cleared first, so HandleDestroyed does not cancel a job that has already
                // answered.
                stopRead = null; readLink.Enabled = true;
                // A missing "curves" property counts as no curve found.
                var curves = el.TryGetProperty("curves", out var cs) ? cs.EnumerateArray().ToList() : new List<JsonElement>();
                var aiNote = el.TryGetProperty("note", out var nn) ? nn.GetString() : null;
                var fan = el.TryGetProperty("fan", out var f) ? f.GetString() : null;
                if (curves.Count == 0) { Say($"No pressure-flow curve found in {name}." + (string.IsNullOrWhiteSpace(aiNote) ? "" : " " + aiNote)); return; }
                if (curves.Count == 1) Apply(curves[0], name, fan, aiNote);
                else
                {
                    // the same fan at several speeds: pick the one the run is set to
                    var m = pickMenu = new ContextMenuStrip();
                    foreach (var cc in curves)
                        m.Items.Add(cc.GetProperty("label").GetString() + $"  ({cc.GetProperty("points").GetArrayLength()} points)", null,
                            (_, _) => Apply(cc, name, fan, aiNote));
                    Say($"{curves.Count} curves in {name}: pick the one for your fan.");
                    Ui.Menu(m, readLink);
                }
            },
            why => { stopRead = null; readLink.Enabled = true; Say(why); },
            300, false);
    }

    /// <summary>A readable line, with the datasheet's name as a link when there is one.</summary>
    private void Say(string t, string link = null)
    {
        // The link follows after one space, so its area starts at t.Length + 1. For example,
        // "Read" with "Open" gives "Read Open" and the area (5, 4).
        readNote.Text = t + (link != null ? " " + link : "");
        readNote.Visible = true;
        readNote.LinkArea = link != null ? new LinkArea(t.Length + 1, link.Length) : new LinkArea(0, 0);
    }

    private void Apply(JsonElement c, string name, string fan, string aiNote)
    {
        var qu = c.GetProperty("flow_unit").GetString();
        var pu = c.GetProperty("pressure_unit").GetString();
        var label = c.GetProperty("label").GetString();
        var qf = FlowSi(qu); var pf = PressSi(pu);
        // Unknown units stop here, before anything is remembered or changed.
        if (qf == null || pf == null) { Say($"The datasheet's units ({qu}, {pu}) are not ones Calsavel knows: type the points in."); return; }
        // Each point is [flow, pressure] in the datasheet's units, converted to SI and sorted by
        // flow.
        var pts = c.GetProperty("points").EnumerateArray()
            .Select(pt => (q: pt[0].GetDouble() * qf.Value, p: pt[1].GetDouble() * pf.Value))
            .OrderBy(x => x.q).ToList();
        // Taken before the units and rows change, so one undo brings the previous table back.
        Remember("Read from " + name);
        // the points go in the datasheet's own units where they match the chart list; otherwise ours are used
        var qi = Array.FindIndex(FlowUnits, u => Math.Abs(u.f - qf.Value) < 1e-12 * Math.Max(1, qf.Value) || Math.Abs(u.f / qf.Value - 1) < 1e-6);
        var pi = Array.FindIndex(PressUnits, u => Math.Abs(u.f / pf.Value - 1) < 1e-6);
        // Under filling, Reunit returns early, so the datasheet's units neither refill the table
        // from the old curve nor become the user's remembered units.
        filling = true; try { if (qi >= 0) qUnit.SelectedIndex = qi; if (pi >= 0) pUnit.SelectedIndex = pi; } finally { filling = false; }
        // Reunit was skipped above, so the headers must be set here.
        Headers(); filling = true; straight.Checked = false; filling = false;   // a datasheet gives points: a smooth curve through them
        FillRows(pts); Redraw();
        // Only an explicit false adds the total-pressure warning. A missing value or true adds
        // nothing.
        var stat = c.TryGetProperty("static", out var st) && st.ValueKind == JsonValueKind.False;
        Say($"Read by the AI from {name}{(string.IsNullOrWhiteSpace(fan) ? "" : " (" + fan + ")")}, curve '{label}', {pts.Count} points. Compare it with the datasheet before OK."
            + (stat ? " The sheet gives total pressure, not static: the static curve is lower." : "") + (string.IsNullOrWhiteSpace(aiNote) ? "" : " " + aiNote), "Open the datasheet");
        Log.Write($"fan: read {name} '{label}' {pts.Count} points"); Changed?.Invoke();
    }

    // --- undo (ctrl+Z): every change to the table is remembered before it happens
    private ContextMenuStrip pickMenu;
    private Label unitP, unitQ, undoNote;
    private LinkLabel undoLink;

    private void Remember(string what)
    {
        var now = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => (Convert.ToString(r.Cells[0].Value), Convert.ToString(r.Cells[1].Value))).ToList();
        // A snapshot equal to the top step is not pushed. This happens, for example, when a cell
        // is entered twice without a change in between.
        if (undo.Count > 0 && undo.Peek().rows.SequenceEqual(now)) return;   // same as the step before: not a new one
        undo.Push((now, what));
        // Stack enumerates newest first, so Take(30) keeps the 30 newest steps and Reverse pushes
        // them back oldest first, leaving the newest on top again. With 31 steps, only the oldest
        // one is dropped.
        if (undo.Count > 30) { var keep = undo.Take(30).Reverse().ToList(); undo.Clear(); foreach (var k in keep) undo.Push(k); }
        // A null label (typing in a cell) records the step but leaves the undo note as it was.
        if (what != null) { undoNote.Text = what + " ·"; undoNote.Visible = undoLink.Visible = true; }
    }

    public void Undo()
    {
        // An open cell is cancelled first, so its half-typed text is not committed over the
        // restored rows.
        if (grid.IsCurrentCellInEditMode) grid.CancelEdit();
        if (undo.Count == 0) return;
        var rows = undo.Pop().rows;
        filling = true; try { grid.Rows.Clear(); foreach (var r in rows) grid.Rows.Add(r.Item1, r.Item2); } finally { filling = false; }
        // The note and link hide after one undo even if more steps remain; Ctrl+Z keeps undoing.
        undoNote.Visible = undoLink.Visible = false; Redraw();
    }

    /// <summary>Ctrl+Z inside an open cell: the undo runs once the key is done.</summary>
    private void EditKeys(object s, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.Z)
        {
            // SuppressKeyPress keeps the cell's text box from acting on the key too. BeginInvoke
            // delays Undo until this key handler has returned, because Undo cancels the edit and
            // clears the rows that own this editing control.
            e.Handled = true; e.SuppressKeyPress = true;
            BeginInvoke((Action)Undo);
        }
    }
    // for the tests
    public int UndoDepth => undo.Count;
    public void RemoveRowForTest(int i)
    {
        var r = grid.Rows[i];
        Remember($"Row {Convert.ToString(r.Cells[0].Value)} {QU} · {Convert.ToString(r.Cells[1].Value)} {PU} removed");
        grid.Rows.RemoveAt(i);
        Redraw();
    }

    /// <summary>A label beside a box.</summary>
    private static Label L(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(0, Ui.Px(4), Ui.Px(2), 0) };

    private bool us, filling, ending;
    private LinkLabel readLink, readNote;
    private string sheet;
    private Action stopRead;   // cancels the datasheet reading if the editor goes away before it arrives

    /// <summary>Metric or US customary units as the default; units the user picked before win.</summary>
    public void SetUnits(bool usUnits)
    {
        // The rows are not converted here: their numbers stay as they are and are read in the
        // units chosen below.
        us = usUnits;
        // While filling is set, the SelectedIndexChanged handlers reach Reunit and return at once,
        // so nothing is refilled or saved.
        filling = true;
        try
        {
            var qd = us ? "CFM" : "l/s"; var pd = us ? "inH₂O" : "Pa";
            var s = UserSettings.Load().Windows;
            if (s != null && s.TryGetValue("fan.q", out var qs) && Array.FindIndex(FlowUnits, u => u.l == qs) >= 0) qd = qs;
            if (s != null && s.TryGetValue("fan.p", out var ps) && Array.FindIndex(PressUnits, u => u.l == ps) >= 0) pd = ps;
            // Always a valid index: qd is either a listed default or a saved name that was checked
            // against the list.
            qUnit.SelectedIndex = Array.FindIndex(FlowUnits, u => u.l == qd);
            pUnit.SelectedIndex = Array.FindIndex(PressUnits, u => u.l == pd);
        }
        catch { }
        finally { filling = false; }
        Headers(); Redraw();
    }

    private void Headers()
    {
        grid.Columns[0].HeaderText = "Flow [" + QU + "]";
        grid.Columns[1].HeaderText = "Rise [" + PU + "]";
        unitP.Text = PU; unitQ.Text = QU;
    }

    private void Reunit()
    {
        if (filling) return;   // a unit set by the code itself: the table is filled there
        // Copy of the last valid curve in SI, refilled in the new unit. For example, 0.1 m³/s
        // shows as 100 in l/s and as 360 in m³/h. Rows that do not read as a valid curve at this
        // moment are replaced by that curve.
        var keep = shown.ToList();
        Headers(); FillRows(keep);
        try { var s = UserSettings.Load(); s.Windows ??= new(); s.Windows["fan.q"] = QU; s.Windows["fan.p"] = PU; s.Save(); } catch { }
        Redraw();
    }

    private void FillRows(List<(double q, double p)> si)
    {
        filling = true;
        // An open cell is cancelled first (as Undo does), and the table is left with no open cell,
        // so an edit box's old text is not committed over the new rows by the next read.
        try
        {
            _ = grid.Handle;   // made here, not as the table first shows: Mono then remakes its new row and current cell, which is no typing of the user's
            if (grid.IsCurrentCellInEditMode) grid.CancelEdit();
            grid.Rows.Clear(); foreach (var r in si) grid.Rows.Add(Fmt.Sig4(QOut(r.q)), Fmt.Sig4(POut(r.p)));
            if (grid.IsCurrentCellInEditMode) { grid.CancelEdit(); grid.CurrentCell = null; }
        }
        finally { filling = false; }
    }

    /// <summary>Puts a curve in the table (SI). With linear true, straight lines join its points; otherwise a smooth curve.</summary>
    public void SetCurve(List<(double q, double p)> si, bool linear = false)
    { filling = true; straight.Checked = linear; filling = false; FillRows(si ?? new()); Redraw(); }

    /// <summary>True if straight lines join the points.</summary>
    public bool Linear => straight.Checked;

    /// <summary>Table → the curve in SI (flow m³/s, pressure rise Pa), or null with the reason in error (in the user's units). Does not touch the screen.</summary>
    public List<(double q, double p)> GetCurve(out string error) { return Read(out error, out _); }

    /// <summary>Reads the table: flow ascending, with the reason in error if something is not right, and a stall warning.</summary>
    private List<(double q, double p)> Read(out string error, out string warning)
    {
        error = null;
        warning = null;
        // Commits an open cell, so its text is read too. The commit raises CellValueChanged, whose
        // Redraw reads again: that inner read does not commit once more (ending), or the two would
        // call each other without end where the grid is still in edit mode while it raises the event (Mono).
        if (!ending && grid.IsCurrentCellInEditMode)
        { ending = true; try { grid.EndEdit(); } catch { } finally { ending = false; } }   // an open cell: read the text being typed
        var raw = new List<(double q, double p)>();
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            var a = (Convert.ToString(row.Cells[0].Value) ?? "").Trim();
            var b = (Convert.ToString(row.Cells[1].Value) ?? "").Trim();
            // Both cells blank means the row is skipped; one blank cell is an error.
            if (a == "" && b == "") continue;   // an empty row is not a point
            if (!Num(a, out var q) || !Num(b, out var p) || q < 0 || p < 0)
            { error = $"Row {row.Index + 1}: two numbers ≥ 0 (flow {QU}, pressure rise {PU})."; return null; }
            raw.Add((QIn(q), PIn(p)));
        }
        if (raw.Count < 2) { error = "The fan curve needs at least two points (or make one from the fan's maximum pressure and flow, below)."; return null; }
        var pts = raw.OrderBy(x => x.q).ToList();
        // After sorting, equal flows sit next to each other. 1e-15 m³/s counts as equal.
        for (int i = 1; i < pts.Count; i++) if (Math.Abs(pts[i].q - pts[i - 1].q) < 1e-15) { error = "Two points have the same flow."; return null; }
        // A curve with every rise at 0 is rejected.
        if (pts.Max(x => x.p) <= 0) { error = "The fan must give some pressure somewhere on its curve."; return null; }
        if (FanMath.HasStall(pts))
            warning = $"Rising at low flow (up to {Fmt.Sig4(QOut(FanMath.PeakFlow(pts)))} {QU}): the fan's stall region, unstable (pulsing, noise). The run tells you if the operating point lands there.";
        return pts;
    }

    /// <summary>True if the text, as typed, is a number.</summary>
    private static bool Num(string s, out double v)
        => double.TryParse(Fmt.Typed(s), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Puts the table in order when you move away: blank rows out, points sorted by flow.</summary>
    public void Tidy()
    {
        // An open cell is committed before the rows are compared and redone.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();   // the cell's value up to date before the rows are redone
        var pts = Read(out _, out _);
        if (pts == null) return;   // not a valid curve: the rows stay as typed
        // rows already in order: the table is not redone, so the selection stays put
        var now = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[0].Value) + ":" + Convert.ToString(r.Cells[1].Value)).ToList();
        // Compared as text in the table's own format. Blank rows or unsorted points make the lists
        // differ, so the table is redone.
        var then = pts.Select(p => Fmt.Sig4(QOut(p.q)) + ":" + Fmt.Sig4(POut(p.p))).ToList();
        if (now.SequenceEqual(then)) return;
        FillRows(pts); Redraw();
    }

    /// <summary>Builds the two-point curve: a straight line from the fan's maximum pressure (they give the static one) to its maximum flow.</summary>
    private void TwoPoints()
    {
        if (!Num(pMax.Text, out var dp) || !Num(qMax.Text, out var q) || dp <= 0 || q <= 0)
        { note.ForeColor = Ui.Amber; note.Text = $"Type the pressure at zero flow ({PU}) and the flow at zero pressure ({QU}), both above 0."; return; }
        Remember("Table replaced by the two-number curve");
        // For example, 120 Pa and 14 l/s give (0 m³/s, 120 Pa) and (0.014 m³/s, 0 Pa).
        FillRows(new() { (0, PIn(dp)), (QIn(q), 0) }); Redraw();
    }

    /// <summary>Pastes text as Ctrl+V does (for the tests).</summary>
    public string PasteForTest(string text) { Paste(text); return State + (filling ? " · STILL FILLING" : " · listening"); }

    private void Paste(string text = null)
    {
        // A clipboard that cannot be read leaves the table as it is.
        try
        {
            var lines = (text ?? Clipboard.GetText()).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var rows = new List<(string, string)>();
            foreach (var ln in lines)
            {
                var c = ln.Split(new[] { '\t', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines whose first two fields are not numbers, such as headers, are skipped.
                // Extra columns are ignored.
                if (c.Length >= 2 && Num(c[0], out _) && Num(c[1], out _)) rows.Add((c[0], c[1]));
            }
            // Nothing usable means the table is left as it was.
            if (rows.Count == 0) return;
            // The paste replaces the whole table rather than inserting at the selection.
            filling = true; try { grid.Rows.Clear(); foreach (var r in rows) grid.Rows.Add(r.Item1, r.Item2); } finally { filling = false; }
            Redraw();
        }
        catch { }
    }

    private void Redraw()
    {
        // Takes l/s and Pa and shows them in the chosen units. For example, 5 l/s × 1e-3 = 0.005
        // m³/s, which is 18 in m³/h.
        string Ex(double q_ls, double p_pa) => Fmt.F(q_ls * 1e-3 / QF, "G3") + " : " + Fmt.F(p_pa / PF, "G3");
        var pts = Read(out var err, out var warn);
        // Rows.Count includes the new-row placeholder, so 1 or less means no rows typed.
        Error = grid.Rows.Count <= 1
            ? "The fan curve needs at least two points (or make one from the fan's maximum pressure and flow, below)." : err;
        // An invalid table keeps the previous shown curve, while an empty table clears it.
        if (pts != null) shown = pts;   // the graph keeps its last good curve while you mistype the next number
        else if (grid.Rows.Count <= 1) shown = new();   // the blank table shows no curve
        if (grid.Rows.Count <= 1)
        {
            note.ForeColor = Ui.Note;
            note.Text = $"One row per datasheet point: the flow and the fan's pressure rise there (e.g. {Ex(0, 120)}, {Ex(5, 100)}, {Ex(10, 60)}, {Ex(14, 0)} in {QU} : {PU}). Click a cell to type; paste two columns with Ctrl+V.";
        }
        else if (err != null) { note.ForeColor = Ui.Amber; note.Text = err; }
        else
        { var left = warn != null ? warn + " " : ""; note.ForeColor = warn != null ? Ui.Amber : Ui.Note;
          note.Text = left + $"{pts.Count} points, {(straight.Checked ? "straight lines between them" : "a smooth curve through them")}; dashed beyond the last point: Calsavel's extension (outside the datasheet). The run finds where the part's resistance meets this curve."; }
        plot.Invalidate();
        // Changed is not raised while the code itself fills the table.
        if (!filling) Changed?.Invoke();
    }

    /// <summary>Draws the fan's curve in the chosen units: its points in dark blue, the curve in blue, a stall
    /// region in amber, and dashed beyond the last point: Calsavel's extension (outside the datasheet).</summary>
    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.White);
        var pts = Read(out _, out _) ?? new();
        using var font = new Font("Segoe UI", 7.5f);
        using var grey = new SolidBrush(Color.FromArgb(0x5F, 0x6B, 0x7A));
        float L0 = Ui.Px(40), B0 = plot.Height - Ui.Px(30), R0 = plot.Width - Ui.Px(14), T0 = Ui.Px(20);
        using var far = new StringFormat { Alignment = StringAlignment.Far };
        using var center = new StringFormat { Alignment = StringAlignment.Center };
        using (var greyPen = new Pen(Color.FromArgb(0xB0, 0xBE, 0xC5)))
        {
            g.DrawLine(greyPen, L0, T0, L0, B0);
            g.DrawLine(greyPen, L0, B0, R0, B0);
        }
        g.DrawString("pressure rise [" + PU + "]", font, grey, Ui.Px(2), Ui.Px(2));
        g.DrawString("flow [" + QU + "]", font, grey, new RectangleF(L0, B0 + Ui.Px(14), R0 - L0, Ui.Px(16)), center);
        g.DrawString("0", font, grey, new RectangleF(0, B0 - Ui.Px(7), L0 - Ui.Px(3), Ui.Px(14)), far);
        if (pts.Count < 2) { g.DrawString("the curve shows here", font, grey, L0 + Ui.Px(20), (T0 + B0) / 2f); return; }
        // beyond the datasheet's last point the curve runs on, as far as the fan's extension reaches
        var qEnd = pts[pts.Count - 1].q;
        // The drawn range runs past the last datasheet flow by FanMath.Reach's multiple of it.
        var end = FanMath.Reach(pts) * qEnd;
        var lin = straight.Checked;
        // 121 samples give 120 segments from zero flow to the end.
        var g0 = Enumerable.Range(0, 121).Select(i => end * i / 120.0)
            .Select(q => (q: q, p: FanMath.Eval(pts, q, lin))).ToList();
        // 10% headroom above the highest rise. The 1e-12 floor keeps ym - yLo above zero when no
        // rise is positive.
        var ym = Math.Max(1e-12, Math.Max(pts.Max(p => p.p), g0.Max(p => p.p))) * 1.1;
        var yLo = Math.Min(0, g0.Min(p => p.p));   // the extension can keep falling into a negative rise
        // The 1e-12 floor avoids dividing by zero; the 2% leaves room at the right edge.
        float fx(double q) => (float)(L0 + (R0 - L0) * QOut(q) / Math.Max(1e-12, QOut(end) * 1.02));
        float fy(double dp) => (float)(B0 - (B0 - T0) * (dp - yLo) / (ym - yLo));
        if (yLo < 0) using (var zero = new Pen(Color.FromArgb(0xE0, 0xE4, 0xE9))) g.DrawLine(zero, L0, fy(0), R0, fy(0));
        var peak = FanMath.PeakFlow(pts);
        using (var cur = new Pen(Color.FromArgb(0x1E, 0x88, 0xE5), Ui.Px(2)))
        using (var stallPen = new Pen(Color.FromArgb(0xF5, 0x9E, 0x0B), Ui.Px(2)))
        using (var dash = new Pen(Color.FromArgb(0x90, 0xA4, 0xAE), Ui.Px(2)) { DashStyle = DashStyle.Dash })
            for (int i = 1; i < g0.Count; i++)
            {
                var a = g0[i - 1]; var b = g0[i];
                // Segments starting at or beyond the last datasheet point are dashed. With stall,
                // segments ending at or before the peak flow are amber.
                var pen = a.q >= qEnd - 1e-15 ? dash : (FanMath.HasStall(pts) && b.q <= peak + 1e-15) ? stallPen : cur;
                g.DrawLine(pen, fx(a.q), fy(a.p), fx(b.q), fy(b.p));
            }
        g.DrawString(Fmt.Sig4(POut(pts.Max(p => p.p))), font, grey,
            new RectangleF(0, fy(pts.Max(p => p.p)) - Ui.Px(7), L0 - Ui.Px(3), Ui.Px(14)), far);
        g.DrawString(Fmt.Sig4(QOut(qEnd)), font, grey, new RectangleF(fx(qEnd) - Ui.Px(30), B0 + Ui.Px(1), Ui.Px(60), Ui.Px(14)), center);
        using var pt = new SolidBrush(Color.FromArgb(0x0D, 0x47, 0xA1));
        foreach (var r in pts) g.FillEllipse(pt, fx(r.q) - Ui.Px(3), fy(r.p) - Ui.Px(3), Ui.Px(6), Ui.Px(6));
    }

    /// <summary>What the reading last said: user-facing.</summary>
    public string ReadState => readNote.Visible ? readNote.Text : "";

    /// <summary>Text for the tests: units, rows and the note.</summary>
    public string State => $"[{QU} | {PU}] " + string.Join("; ", grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => $"{r.Cells[0].Value}:{r.Cells[1].Value}")) + " | " + note.Text;

    /// <summary>Sets the units by name.</summary>
    public void SetUnitsByName(string q, string p)
    {
        // An unlisted name gives -1, clearing the selection, and the unit properties then fall
        // back to the first entry. A changed selection runs Reunit, which saves it.
        qUnit.SelectedIndex = Array.FindIndex(FlowUnits, u => u.l == q);
        pUnit.SelectedIndex = Array.FindIndex(PressUnits, u => u.l == p);
    }

    /// <summary>Types into a cell through its editing control, as the keyboard does (for the tests).</summary>
    public string TypeCell(int row, int col, string text)
    {
        if (row >= grid.Rows.Count) return "no row";
        grid.CurrentCell = grid.Rows[row].Cells[col];
        grid.BeginEdit(true);
        if (grid.EditingControl is TextBox tb) tb.Text = text; else return "no edit control";
        // Commits the text, so CellEndEdit reformats it before State is read.
        grid.EndEdit();   // the cell value up to date before reading State
        return State;
    }
}
