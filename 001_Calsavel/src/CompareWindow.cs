using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsavel.CadShape;
using System.IO;using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Calsavel;

/// <summary>Compares two runs of the part (any study): their key results side by side, with each
/// result's own uncertainty, and what differs in the set-up.</summary>
public sealed class CompareWindow : Form
{
    static CompareWindow? current;
    readonly PartDocument doc;
    public static string? LastVerifyText;
    bool fitting;

    readonly List<(string Title, RunInfo Run)> runs = new();
    readonly ComboBox a = new() { DropDownStyle = ComboBoxStyle.DropDownList }, b = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ListView table = new() { View = System.Windows.Forms.View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Dock = DockStyle.Fill };
    readonly Label diffs = new() { AutoSize = true, ForeColor = Color.FromArgb(51, 64, 80), Padding = new Padding(0, 6, 0, 0) };
    // The assumptions that differ between the runs, so that a changed result can be told apart from a changed assumption.
    internal readonly Label assumeDiffs = new() { AutoSize = true, Dock = DockStyle.Top, ForeColor = Color.FromArgb(122, 69, 0),
        Visible = false, UseMnemonic = false, Padding = new Padding(0, 2, 0, 6), AccessibleName = "Assumptions that differ" };
    readonly Label note = new() { AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, 4, 0, 0) };
    // The one-line answer: whether the change of the key result is real.
    readonly Label answer = new() { AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Margin = new Padding(0, 8, 0, 6) };
    void FillAssumptions(RunInfo ra, RunInfo rb)
    {
        static AssumptionList? Of(RunInfo r) { var d = Studies.ResultsDir(r); return d == null ? null : Assumptions.ReadFile(Path.Combine(d, "summary.json")); }
        var diff = Assumptions.Differences(Of(ra), Of(rb), "A", "B");
        // Only an initial width; the layout handler resizes it with the window.
        if (assumeDiffs.MaximumSize.Width == 0) assumeDiffs.MaximumSize = new Size(Ui.Px(860), 0);
        // A single difference that is already a full sentence is shown alone, without the heading
        // and bullets.
        assumeDiffs.Text = diff == null ? ""
            : diff.Count == 1 && diff[0].StartsWith("The runs rest on") ? diff[0]
            : "The runs rest on different assumptions:\n" + string.Join("\n", diff.Select(x => "• " + x));
        // Hidden when Differences returns null.
        assumeDiffs.Visible = diff != null;
    }

    internal static Label AssumptionDiffsOf(CompareWindow w) => w.assumeDiffs;

    public static CompareWindow? Current => current is { IsDisposed: false } ? current : null;

    public static void Open(PartDocument doc)
    {
        // One window at a time: a previous one is closed, and any error from closing it is
        // ignored.
        try { current?.Close(); } catch { }
        current = new CompareWindow(doc);
        // A run is listed only if it has a results folder with summary.json, so fewer than two
        // such runs means there is nothing to compare.
        if (current.runs.Count < 2)
        {
            Ui.Notice("compare", "Compare needs two finished runs of this part (any study). Run the study again, or another study, first.", true, null);
            current.Dispose();
            current = null;
            return;
        }
        Ui.Modeless(current, Ui.Owner);
    }

    CompareWindow(PartDocument doc)
    {
        this.doc = doc;
        Text = "Calsavel: compare runs";
        Font = new Font("Segoe UI", 9f); ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        Ui.Place(this, "compare", new Size(Ui.Px(1040), Ui.Px(560)), new Size(Ui.Px(600), Ui.Px(380)));

        foreach (var st in Studies.All(doc))
            foreach (var r in Studies.Runs(doc, st.Id, false))
            {
                Studies.CollectResults(r);
                var d = Studies.ResultsDir(r);
                if (d != null && File.Exists(Path.Combine(d, "summary.json")))
                {
                    var time = RunWindow.Pretty(Path.GetFileName(r.JobFolder ?? "")).Split(" · ").LastOrDefault();
                    // The title: study, run and when it ran, for example "Cooling · Run 2 · 20 May, 16:11".
                    runs.Add(($"{st.Name} · {r.Label} · {time}", r));
                }
            }
        var l = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(12)) };
        l.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        l.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // the choice, then the answer sentence, then the table
        l.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        l.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        l.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        l.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        l.Controls.Add(Card.Header("Compare two runs", "Pick any two finished runs of this part: their key results side by side, each with " +
            "its uncertainty, and what differs in the set-up."));
        var choose = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        // Labels are long titles (study · run · time); wide drop-downs keep the rows filled.
        a.Width = b.Width = Ui.Px(380);
        // Item i of each drop-down is runs[i]; Fill and the 3D button index runs with
        // SelectedIndex.
        foreach (var (t, _) in runs) { a.Items.Add(t); b.Items.Add(t); }
        choose.Controls.Add(new Label { Text = "A:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) });
        choose.Controls.Add(a);
        choose.Controls.Add(new Label { Text = "B:", AutoSize = true, Padding = new Padding(Ui.Px(8), 4, 2, 0) });
        choose.Controls.Add(b);
        var in3d = new Button { Name = "in3d", Text = "Compare in 3D ›", AutoSize = true, Margin = new Padding(Ui.Px(10), 0, 0, 0) };
        Card.AsPrimary(in3d);
        new SoloToolTip().SetToolTip(in3d, "A and B next to each other in 3D, with the same view and the same colour range: turn either one");
        in3d.Click += (s, e) =>
        {
            if (a.SelectedIndex < 0 || b.SelectedIndex < 0) return;
            var first = table.Items.Count > 0 ? table.Items[0] : null;
            // The first table row in one line, for example "Drag: A … · B … · difference +3.1 %
            // (within the noise)". Runs of spaces in the Δ % cell are collapsed.
            var pick = first == null ? null : first.SubItems[0].Text + ": A " + first.SubItems[1].Text + " · B " + first.SubItems[2].Text
                + (first.SubItems.Count > 4 && first.SubItems[4].Text.Trim().Length > 0 ? " · difference " + Regex.Replace(first.SubItems[4].Text.Trim(), @"\s+", " ") : "");
            var reason = Compare3DWindow.Open(doc, runs[a.SelectedIndex].Title, runs[a.SelectedIndex].Run, runs[b.SelectedIndex].Title, runs[b.SelectedIndex].Run, pick, runs.Select(x => x.Title).ToList(), a.SelectedIndex, b.SelectedIndex);
            // A non-null reason means the 3D window did not open, and the note shows why.
            if (reason != null) note.Text = reason;
        };
        choose.Controls.Add(in3d);
        l.Controls.Add(choose);
        l.Controls.Add(answer);
        // Reflow the texts when the window is resized or maximised (they are wrapping labels).
        l.Layout += (s, e) =>
        {
            int width = l.ClientSize.Width - l.Padding.Horizontal;
            // Widths below 120 px (during construction or when minimised) are ignored.
            if (width < Ui.Px(120)) return;
            foreach (var wrap in new[] { answer, assumeDiffs, diffs, note }) // wrap lines to this width
            { var max = width - wrap.Margin.Horizontal; if (wrap.MaximumSize.Width != max) wrap.MaximumSize = new Size(max, 0); }
            // The header card was added first, so it is Controls[0].
            var ctl = l.Controls[0]; // the header
            foreach (var lb in ctl.Controls.OfType<Label>())
            {
                var max = Math.Min(Ui.Px(600), width - ctl.Margin.Horizontal - lb.Margin.Horizontal);
                if (lb.MaximumSize.Width != max) lb.MaximumSize = new Size(max, 0);
            }
        };
        table.Columns.Add("Result", Ui.Px(200)); table.Columns.Add("A", Ui.Px(170));
        table.Columns.Add("B", Ui.Px(170)); table.Columns.Add("B − A", Ui.Px(110));
        table.Columns.Add("Δ %", Ui.Px(270));
        var box = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        table.Dock = DockStyle.Top;
        chart.Dock = DockStyle.Fill;
        // Double buffering via reflection: the DoubleBuffered property is protected.
        try { typeof(Control).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(chart, true); } catch { }
        chart.Paint += (s, e) => PaintChart(e.Graphics);
        chart.Resize += (s, e) => chart.Invalidate();
        box.Controls.Add(chart);
        box.Controls.Add(table);
        // Docking runs from the back of the z-order, so the table (now at the back) takes the top
        // first and the chart fills what is left.
        chart.BringToFront();
        table.SizeChanged += (s, e) => FitTable();
        table.FontChanged += (s, e) => FitTable();
        l.RowCount = 7;
        // Inserting here shifts the Percent row from index 3 to 4, so the box holding the table
        // and chart takes the spare height; rows are header 0, choice 1, answer 2, assumptions 3,
        // box 4, set-up differences 5, note 6.
        l.RowStyles.Insert(3, new RowStyle(SizeType.AutoSize)); // assumptions that differ, between the runs and the comparison
        l.Controls.Add(assumeDiffs, 0, 3);
        l.Controls.Add(box, 0, 4);
        l.Controls.Add(diffs, 0, 5);
        l.Controls.Add(note, 0, 6);
        Controls.Add(l);
        a.SelectedIndexChanged += (s, e) => Fill();
        b.SelectedIndexChanged += (s, e) => Fill();
        // Defaults to the two last runs. Setting A first calls Fill while B is still unselected,
        // which returns early.
        if (runs.Count >= 2) (a.SelectedIndex, b.SelectedIndex) = (runs.Count - 2, runs.Count - 1);
        // The check keeps the close of an older window from clearing a newer current one.
        FormClosed += (s, e) => { Ui.Remember(this, "compare"); if (current == this) current = null; Ui.FrontInventor(); };
    }

    void PaintChart(Graphics gr)
    {
        try
        {
        // Cleared before the empty check, so a comparison without bars leaves a blank white panel.
        gr.Clear(Color.White);
        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int width = chart.ClientSize.Width, y = Ui.Px(10), rowH = Ui.Px(24), labelW = Ui.Px(230);
        using var title = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var small = new Font("Segoe UI", 9f);
        if (bars.Count == 0) return;                                      // no common key result: no chart
        gr.DrawString("Change from A to B", title, new SolidBrush(Card.Ink), Ui.Px(8), y);
        gr.DrawString("bar: the change · grey band: the two runs' own ± (inside it, the change may not be real)",
            small, new SolidBrush(Card.Grey), Ui.Px(150), y + 1);
        y += Ui.Px(26);
        // scale to 1.15 × the largest change or band, between 5 % and 100 %
        double scale = Math.Max(5, Math.Min(100, bars.Max(b => Math.Max(Math.Abs(b.Pct), b.Unc)) * 1.15));
        int x0 = Ui.Px(8) + labelW, x1 = width - Ui.Px(90), mid = (x0 + x1) / 2; // zero lies in the middle
        // Pixels per per cent on each side of zero. For example, x0 = 238, x1 = 950 and a scale of
        // 10 give 35.6 px per %.
        double unit = (x1 - x0) / 2.0 / scale;
        using var axis = new Pen(Color.FromArgb(201, 210, 220));
        gr.DrawLine(axis, mid, y - 4, mid, y + rowH * bars.Count);
        foreach (var (label, pct, unc, verdict) in bars)
        {
            gr.DrawString(label, small, new SolidBrush(Card.Ink), Ui.Px(8), y + Ui.Px(4));
            if (unc > 0)
            {
                int ub = (int)(unc * unit);
                using var band = new SolidBrush(Color.FromArgb(230, 234, 239));
                gr.FillRectangle(band, mid - ub, y + Ui.Px(3), 2 * ub, rowH - Ui.Px(6));
            }
            // The bar is clamped to the scale, so a change beyond 100 % stops at the edge while
            // its label still gives the true figure.
            int bw = (int)Math.Round(Math.Max(-scale, Math.Min(scale, pct)) * unit);
            var colour = verdict == 0 ? Color.FromArgb(154, 165, 177) : verdict == 1 ? Card.Blue : Card.Fair;
            using (var brush = new SolidBrush(colour))
                gr.FillRectangle(brush, bw >= 0 ? mid : mid + bw, y + Ui.Px(7), Math.Max(2, Math.Abs(bw)), rowH - Ui.Px(14));
            var word = (pct >= 0 ? "+" : "−") + Fmt.F(Math.Abs(pct), "0.#") + " %"
                + (verdict == 0 ? " · within the noise" : verdict == 2 ? " · ± not known" : "");
            gr.DrawString(word, small, new SolidBrush(colour == Card.Blue ? Card.Ink : Card.Grey),
                bw >= 0 ? mid + Math.Max(2, bw) + Ui.Px(4) : mid + Ui.Px(4), y + Ui.Px(4));
            y += rowH;
        }
        }
        catch (Exception e) { Log.Write("compare chart: " + e.Message); }
    }
    // The band within which a change may be noise: the two runs' convergence bands plus their mesh errors, at least 0.01 %
    // (a measurement's own rounding). Zero when nothing is known and one of the runs has no convergence band.
    static double Band(double? a, double? b, double? meshA = null, double? meshB = null)
    {
        // Examples: convergence bands 0.5 and 0.3 with mesh errors 0.6 and 0.6 give 2.0 %. Two
        // known bands of 0 give 0.01 %. If only B has a band of 0.3, the result is 0.3. With both
        // bands null and no mesh error, the result is 0, which means unknown.
        var band = (a ?? 0) + (b ?? 0) + (meshA ?? 0) + (meshB ?? 0);
        return band <= 0 && (a == null || b == null) ? 0 : Math.Max(band, 0.01);
    }
    /// <summary>
    /// Bands of 0.01 % or less (the floor set by Band) show as "&lt;±0.01 %".
    /// </summary>
    static string BandText(double unc) => unc <= 0.01 ? "<±0.01 %" : "±" + Fmt.F(unc, "0.0#") + " %";

    /// <summary>A run's key results: each value (SI), how much it still moved over the run's last iterations (per cent)
    /// and the mesh error from a verification (per cent), read from the run's summary, job file, 3D data and measurements.</summary>
    static List<KR> Key(PartDocument doc, RunInfo r, out JsonElement job)
    {
        var result = new List<KR>();
        job = default;
        // runs holds only runs whose ResultsDir is non-null (see the constructor).
        var res = Studies.ResultsDir(r)!;
        JsonElement s;
        // An unreadable summary gives no results, and job stays default; later code checks
        // job.ValueKind == Object before reading it.
        try { using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(res, "summary.json"))); s = j.RootElement.Clone(); } catch { return result; }
        // The run's own job file: the set-up the run was made with.
        try { using var jf = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.JobFolder ?? res, "job.json"))); job = jf.RootElement.Clone(); }
        catch { try { using var jf = JsonDocument.Parse(File.ReadAllText(Path.Combine(res, "job.json"))); job = jf.RootElement.Clone(); } catch { } }
        // How much each result still moved over the run's last iterations, as a per cent share (bands_pct).
        var bands = new Dictionary<string, double>();
        // Bands are read only when the convergence section exists and the run was not stopped;
        // entries that are not numbers are skipped.
        if (NoValue.Obj(s, "convergence", out var cg) && !SoloStartup.Stopped(cg) && NoValue.Obj(cg, "precision", out var pr)
            && NoValue.Obj(pr, "bands_pct", out var bp))
            foreach (var b in bp.EnumerateObject()) if (NoValue.Num(b.Value) is { } v) bands[b.Name] = v;
        // The mesh's own error for each result, from a verification of this part and set-up (see VerifyFor).
        var mesh = VerifyFor(doc, r);
        double? M(string fv) => mesh != null && mesh.TryGetValue(fv, out var v) ? v : null;
        double? B(string g) => bands.TryGetValue(g, out var v) ? v : null;
        // Forces of the first surface: drag, Cd, then lift with its band from the force log.
        if (NoValue.Obj(s, "forces", out var f))
            foreach (var force in f.EnumerateObject())
            {
                // Drag and Cd both take the "Cd" convergence band; mesh errors are looked up by
                // the summary's field names.
                if (NumOf(force.Value, "drag_N") is { } drag) result.Add(new("drag", "Drag", drag, Q.Force, B("Cd"), M("drag_N")));
                if (NumOf(force.Value, "Cd") is { } cd) result.Add(new("cd", "Cd", cd, null, B("Cd"), M("Cd")));
                if (NumOf(force.Value, "lift_N") is not { } lift) break;
                var liftBand = ForceBand(res,
                    job.ValueKind == JsonValueKind.Object && job.TryGetProperty("up_axis", out var up0) && up0.ValueKind == JsonValueKind.String ? Geometry.Axis(up0.GetString()) : null);
                // The lift band counts only when it is at most half the mean (Rel ≤ 0.5) and the
                // run was not stopped. It is turned into per cent, so a Rel of 0.02 gives 2 %.
                result.Add(new("lift", "Lift", lift, Q.Force, liftBand is { } lb && lb.Rel <= 0.5
                    && !SoloStartup.Stopped(s.TryGetProperty("convergence", out var cg0) ? cg0 : default) ? lb.Rel * 100 : null, M("lift_N")));
                // The loop always ends after the first surface, whether or not it has lift.
                break;
            }
        // Temperatures: the hottest place anywhere, then the fluid leaving through up to two openings.
        if (s.TryGetProperty("heat", out var heat) && heat.ValueKind == JsonValueKind.Object)
        {
            if (heat.TryGetProperty("hottest", out var hot) && hot.ValueKind == JsonValueKind.Object && NumOf(hot, "T_max_c") is { } tmax)
            {
                double? thotBand = null;
                result.Add(new("thot", "Hottest place", tmax, Q.Temperature, thotBand, null));
                // At most two openings with a positive mass flow and a temperature.
                foreach (var op in heat.TryGetProperty("openings", out var ops) && ops.ValueKind == JsonValueKind.Array
                    ? ops.EnumerateArray().Where(x => (NumOf(x, "mass_kg_s") ?? 0) > 0 && NumOf(x, "T_c") != null).Take(2)
                    : Enumerable.Empty<JsonElement>())
                    result.Add(new("tout_" + (op.TryGetProperty("region", out var n) ? n.GetString() : ""), "The fluid leaves at",
                        NumOf(op, "T_c")!.Value, Q.Temperature, null, null));
            }
        }
        // The pressure drop, the loss coefficient K and the flow rate.
        if (s.TryGetProperty("pressure_drop", out var dp))
        {
            Units.US(doc);
            if (NumOf(dp, "total_Pa") is { } dpp) result.Add(new("dp", "Pressure drop", dpp, Q.Pressure, B("Δp"), M("dp_total_Pa")));
            if (NumOf(dp, "K_total") is { } kk) result.Add(new("k", "Loss coefficient K", kk, null, B("Δp"), M("K_total")));
            if (NumOf(dp, "flow_m3_s") is { } fm) result.Add(new("q", "Flow rate", fm, Q.FlowRate, null, null));
        }
        // Outlet temperatures per port.
        if (NoValue.Obj(s, "temperature", out var temp) && NoValue.Arr(temp, "ports", out var ports))
            foreach (var p in ports.EnumerateArray().Where(x => NoValue.Str(x, "role") == "outlet" && NoValue.Num(x, "T_c") != null))
                result.Add(new("T_" + NoValue.Str(p, "name"), (NoValue.Str(p, "label") ?? NoValue.Str(p, "name") ?? "Outlet").Split(" (")[0] + " temperature",
                    NoValue.Num(p, "T_c")!.Value, Q.Temperature, null, M("T_" + NoValue.Str(p, "name"))));
        if (NoValue.Obj(s, "still_air", out var sa) && NoValue.Num(sa, "drawn_in_m3_s") is { } sad && sad > 0)
            result.Add(new("air_in", "Air drawn in", sad, Q.FlowRate, null, null));
        try // the highest velocity in the fluid, and the highest/lowest pressure in it
        {
            var viewDir = PostWindow.View3dOf(r);
            if (viewDir != null && File.Exists(Path.Combine(viewDir, "meta.json")))
            {
                using var mdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(viewDir, "meta.json")));
                var meta = mdoc.RootElement;
                // For example, a stored p_max of 50 with rho 1.2 gives 60 Pa. When rho is missing
                // or not positive, 1.2 is assumed.
                var rhoMeta = NumOf(meta, "rho") is { } rho && rho > 0 ? rho : 1.2; // the pressures are stored per density
                if (NumOf(meta, "speed_max") is { } vmax) result.Add(new("vmax", "Highest velocity", vmax, Q.Speed, null, null));
                // Internal flows name the extremes plainly; otherwise they are the stagnation and
                // suction pressures around the part.
                bool pressuresInternal = s.TryGetProperty("pressure_drop", out _) || s.TryGetProperty("still_air", out _);
                if (NumOf(meta, "p_max") is { } pmax) result.Add(new("pmax", pressuresInternal ? "Highest pressure" : "Highest pressure (stagnation)", pmax * rhoMeta, Q.Pressure, null, null));
                if (NumOf(meta, "p_min") is { } pmin) result.Add(new("pmin", pressuresInternal ? "Lowest pressure" : "Lowest pressure (suction)", pmin * rhoMeta, Q.Pressure, null, null));
            }
        }
        catch { }
        // Each measurement taken on the result page. A run without the file simply has no such rows.
        foreach (var mf in new[] { Path.Combine(r.JobFolder ?? "", "results", "measurements.json"), Path.Combine(res, "measurements.json") })
          try
          {
            if (!File.Exists(mf)) continue;
            using var md = JsonDocument.Parse(File.ReadAllText(mf));
            foreach (var it in md.RootElement.GetProperty("items").EnumerateObject().Select(x => x.Value))
            {
                if (!it.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True || !it.TryGetProperty("values", out var vals)) continue;
                double? V(string k) => vals.TryGetProperty(k, out var q2) && q2.TryGetProperty("v", out var v2) && v2.ValueKind == JsonValueKind.Number ? v2.GetDouble() : null;
                // Keys carry a prefix per quantity, so one measurement gives separate rows for
                // flow, pressure and the rest.
                var name = it.TryGetProperty("name", out var n2) ? n2.GetString() : "?";
                // The flow's sign is dropped; only its magnitude is compared.
                if (V("flow_m3_s") is { } fl) result.Add(new("mq_" + name, name + ": flow", Math.Abs(fl), Q.FlowRate, null, null));
                if (V("pt_flow_Pa") is { } pt) result.Add(new("mpt_" + name, name + ": total pressure", pt, Q.Pressure, null, null));
                if (V("T_flow_C") is { } tf) result.Add(new("mT_" + name, name + ": temperature", tf, Q.Temperature, null, null));
                if (V("force_mag_N") is { } fm) result.Add(new("mF_" + name, name + ": force", fm, Q.Force, null, null));
                if (V("heat_W") is { } hw) result.Add(new("mH_" + name, name + ": heat (W)", hw, null, null, null));
            }
            break;
          }
          catch (Exception e) { Log.Write("compare measurements: " + e.Message); }
        return result;
    }

    /// <summary>How much the force along an axis moves over the run's last iterations, from the force log: the half range
    /// relative to the mean, and the half range itself. Null when the log is missing or too short.</summary>
    public static (double Rel, double Abs)? ForceBand(string resDir, double[]? axis)
    {
        // Tokens may carry the brackets of a vector, such as "(1.2"; they are parsed in the
        // invariant culture.
        static double D(string s) => double.Parse(s.Trim('(', ')'), CultureInfo.InvariantCulture);
        try
        {
            if (string.IsNullOrEmpty(resDir) || axis == null) return null;
            var dat = Path.Combine(resDir, "data", "Forces per iteration.dat");
            if (!File.Exists(dat)) dat = Path.Combine(resDir, "Forces per iteration.dat");
            if (!File.Exists(dat)) return null;
            var f = new List<double>();
            foreach (var line in File.ReadLines(dat))
                if (!line.StartsWith("#") && line.Trim().Length > 0) { var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries); if (t.Length >= 4) f.Add(D(t[1]) * axis[0] + D(t[2]) * axis[1] + D(t[3]) * axis[2]); }
            // Fewer than 100 rows are too few for a band.
            if (f.Count < 100) return null;
            // For example, 500 rows use the last 200; 150 rows use the last 75.
            var tail = f.Count >= 200 ? f.Skip(f.Count - 200).ToList() : f.Skip(f.Count / 2).ToList(); // the last 200 iterations, or the second half
            // For example, a tail ranging from 98 to 102 N gives a mean of 100, a half range of 2
            // N and a Rel of 0.02.
            double mean = tail.Average(), band = (tail.Max() - tail.Min()) / 2;
            // A mean near zero gives an infinite Rel, so each Rel ≤ 0.5 test fails and BandText
            // falls back to the absolute half range.
            return (Math.Abs(mean) > 1e-12 ? (band / Math.Abs(mean), band) : (double.PositiveInfinity, band));
        }
        catch { return null; }
    }

    /// <summary>A result's uncertainty in words, or null where the run settled nothing.</summary>
    public static string? BandText((double Rel, double Abs)? b, Func<double, string> fr)
        => b is { } v
            ? (v.Rel > 0.5 ? "steady within " + fr(v.Abs) + " (convergence)" : SoloSteady.Within(v.Rel * 100) + " (convergence)") : null;
    static double[]? SumVec(RunInfo r, Func<JsonElement, JsonElement?> pick)
    {
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(r)!, "summary.json")));
            // Only a three-element array counts; a non-number element throws and gives null.
            if (pick(d.RootElement) is { } v && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3)
                return v.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            return null;
        }
        catch { return null; }
    }

    /// <summary>The surface's force vector (first surface in summary.json), in Newtons.</summary>
    static double[]? ForceVec(RunInfo r) => SumVec(r, s => s.TryGetProperty("forces", out var f) && f.ValueKind == JsonValueKind.Object
        ? f.EnumerateObject().Select(b => b.Value.TryGetProperty("F_N", out var v) ? (JsonElement?)v : null).FirstOrDefault() : null);

    /// <summary>Lift along a named axis: the stored lift when the run's up is that axis, else the force vector along it,
    /// else the side force rotated about the wind when the two ups are perpendicular to each other and to the wind.</summary>
    static double? LiftAlong(RunInfo r, JsonElement job, string? cur, string wind)
    {
        if (string.IsNullOrEmpty(cur)) return null;
        string? job0 = job.ValueKind == JsonValueKind.Object && job.TryGetProperty("up_axis", out var upAxis) && upAxis.ValueKind == JsonValueKind.String ? upAxis.GetString() : null;
        double? lift = null, side = null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(r)!, "summary.json")));
            var f = doc.RootElement.GetProperty("forces").EnumerateObject().First().Value;
            if (f.TryGetProperty("lift_N", out var liftN) && liftN.ValueKind == JsonValueKind.Number) lift = liftN.GetDouble();
            if (f.TryGetProperty("side_N", out var sideN) && sideN.ValueKind == JsonValueKind.Number) side = sideN.GetDouble();
        }
        catch { return null; }
        // The same up as the run's own: the stored lift_N, which is null if the run stored none.
        if (job0 == cur) return lift;
        var up0 = Geometry.Axis(cur);
        var forceVec = ForceVec(r);
        // Projecting the stored force vector onto the current up comes before the side-force
        // rotation.
        if (forceVec != null) return forceVec[0] * up0[0] + forceVec[1] * up0[1] + forceVec[2] * up0[2];
        if (job0 == null || side == null) return null;
        var a = Geometry.Axis(job0);
        var w = Geometry.Axis(wind);
        // Cross product of the run's up and the wind; its dot product with the current up is the
        // sine of the quarter turn between the two ups. Only ±1 is accepted, and its sign carries
        // the side force over as lift.
        var cross = new[] { a[1] * w[2] - a[2] * w[1], a[2] * w[0] - a[0] * w[2], a[0] * w[1] - a[1] * w[0] };
        double sin = cross[0] * up0[0] + cross[1] * up0[1] + cross[2] * up0[2];
        if (Math.Abs(Math.Abs(sin) - 1) >= 1e-6) return null;              // only a quarter turn about the wind maps side onto lift
        double s0 = sin;
        return s0 * side;
    }

    /// <summary>The frame's up direction of a run (frame.up of summary.json), or null for runs made before the frame existed.</summary>
    static double[]? FrameUp(RunInfo r) => SumVec(r, s => s.TryGetProperty("frame", out var f) && f.TryGetProperty("up", out var u) ? (JsonElement?)u : null);

    /// <summary>The verification's gci_pct per measure, from the verification with the most cells that was made for the
    /// same verification set as this run. Null when the run names no set or no such verification exists.</summary>
    public static Dictionary<string, double>? VerifyFor(PartDocument doc, RunInfo r)
    {
        string? set = null;
        // No job file, no verify section or no set name all give a null set.
        try { using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.JobFolder ?? "", "job.json"))); if (d.RootElement.TryGetProperty("verify", out var v) && v.ValueKind == JsonValueKind.Object) set = v.GetProperty("set").GetString(); } catch { }
        if (set == null) return null;
        Dictionary<string, double>? best = null;
        int bestCells = -1;
        string? bestReport = null;
        // Runs of every study of the part are searched.
        foreach (var o in Studies.Runs(doc, null, false))
        {
            var d = Studies.ResultsDir(o);
            if (d == null) continue;
            try
            {
                using var s = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "summary.json")));
                if (!s.RootElement.TryGetProperty("verify", out var vs) || vs.GetProperty("set").GetString() != set) continue;
                // Verification size is the length of the cells array. An equal count replaces the
                // earlier pick, so ties go to the last one found.
                int cells = vs.TryGetProperty("cells", out var l) && l.ValueKind == JsonValueKind.Array ? l.GetArrayLength() : 0;
                if (best != null && cells < bestCells) continue;
                var m = new Dictionary<string, double>();
                // If any measure lacks gci_pct, the exception skips that whole verification.
                foreach (var x in vs.GetProperty("results").EnumerateObject()) m[x.Name] = x.Value.GetProperty("gci_pct").GetDouble();
                best = m; bestCells = cells; bestReport = s.RootElement.GetProperty("text").GetString();
            }
            catch { }
        }
        // Set only when a verification is found; otherwise it keeps the text of an earlier call.
        if (best != null) LastVerifyText = bestReport;
        return best;
    }

    /// <summary>The run's pressure-drop basis with its flow-weighted and area-averaged values, or nulls for a run without
    /// a pressure drop.</summary>
    public static (string? Basis, double? FluxPa, double? AreaPa) DpBasis(RunInfo r)
    {
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(r)!, "summary.json")));
            if (!d.RootElement.TryGetProperty("pressure_drop", out var dp) || dp.ValueKind != JsonValueKind.Object)
                return (null, null, null);
            double? Num(string k) => dp.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
            string? basis = dp.TryGetProperty("total_basis", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : "area-averaged";
            // For an area-averaged basis, total_Pa is itself the area value; otherwise the area
            // value is stored separately as total_area_Pa.
            return (basis, Num("total_flux_Pa"), basis == "area-averaged" ? Num("total_Pa") : Num("total_area_Pa"));
        }
        catch { return (null, null, null); }
    }

    sealed record KR(string key, string label, double si, Q? q, double? conv, double? mesh); // one result: SI value, its convergence band and mesh error (per cent)

    void Fill()
    {
        double RhoOf(JsonElement ed)
        {
        return ed.ValueKind == JsonValueKind.Object && ed.TryGetProperty("fluid", out var fl)
            && fl.ValueKind == JsonValueKind.Object && fl.TryGetProperty("rho", out var rho) && rho.ValueKind == JsonValueKind.Number
            ? rho.GetDouble() : 0;
    }

        table.Items.Clear(); bars.Clear(); diffs.Text = ""; note.Text = ""; answer.Text = "";
        if (a.SelectedIndex < 0 || b.SelectedIndex < 0) return;
        var ra = runs[a.SelectedIndex].Run;
        var rb = runs[b.SelectedIndex].Run;
        var ka = Key(doc, ra, out var ja);
        var kb = Key(doc, rb, out var jb);
        var us = Units.US(doc);
        string? dpNote = null;
        bool dpNC = false; // pressure drop not comparable: the runs define it differently
        // 0 is returned when a job has no fluid density, so such a run never counts as liquid.
        bool liquid = RhoOf(ja) > 500 && RhoOf(jb) > 500 // water or another liquid: pressures and flows in liquid units
            && ka.Any(z => z.key == "dp");
        (double Factor, string? Unit)? LiquidUnit(KR x, KR? y)
        {
            if (!liquid) return null;
            // The unit is chosen from the larger of A and B, so both columns share one unit.
            if (x.q == Q.Pressure) return Units.DpUnit(Math.Max(Math.Abs(x.si), Math.Abs(y?.si ?? 0.0)), us, true);
            if (x.q == Q.FlowRate) return Units.FlowUnit(us, true);
            return null;
        }
        bool NotComparable(KR k) => dpNC && k.key is "dp" or "k";
        string Show(KR k, KR? o = null)
        {
            if (LiquidUnit(k, o) is { Unit: { } unit } lu) return Fmt.Sig4(k.si * lu.Factor) + " " + unit;
            if (k.q is not { } q) return Fmt.Sig4(k.si);
            return Units.Show(q, k.si, us);
        }
        // The uncertainty after the number: convergence band and mesh error
        static string Un(KR ia)
        {
            var u = new List<string>();
            if (ia.conv != null) u.Add(ia.conv < 0.01 ? "<±0.01 %" : "±" + Fmt.F(ia.conv, "0.0#") + " %");
            if (ia.mesh != null) u.Add(ia.mesh < 0.01 ? "<0.01 % mesh" : "±" + Fmt.F(ia.mesh, "0.0#") + " % mesh");
            return u.Count == 0 ? "" : " (" + string.Join(", ", u) + ")";
        }
        static string? UpOf(JsonElement js) { return js.ValueKind == JsonValueKind.Object && js.TryGetProperty("up_axis", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null; }
        // The pressure range of a run, to tell when a pressure is too near zero for a percentage
        double PRange(List<KR> k) => (k.FirstOrDefault(z => z.key == "pmax")?.si ?? 0) - (k.FirstOrDefault(z => z.key == "pmin")?.si ?? 0);
        try // the pressure-drop basis decides which number is compared
        {
            var (ba, fa, aa) = DpBasis(ra);
            var (bb, fb, ab) = DpBasis(rb);
            // Only when both runs state a basis and they differ. A missing total_basis reads as
            // area-averaged (see DpBasis).
            if (ba != null && bb != null && ba != bb)
            {
                // One run is older and showed the area-averaged drop: compare its flow-weighted value if it recorded one.
                bool aaA = ba == "area-averaged";
                var list = aaA ? ka : kb;
                var dpVal = aaA ? fa : fb;
                var dpRaw = aaA ? aa : ab;
                var tag = aaA ? "A" : "B";
                int iDp = list.FindIndex(z => z.key == "dp");
                if (iDp >= 0 && dpVal != null && Math.Abs(list[iDp].si) > 1e-12)
                {
                    double newVal = dpVal.Value;
                    // K is scaled by the same ratio as the drop. For example, an area-averaged
                    // drop of 100 Pa with a flow-weighted value of 110 Pa gives a ratio of 1.1, so
                    // K 2.0 becomes 2.2.
                    double ratio = newVal / list[iDp].si;
                    // list is ka or kb itself, so the replaced records are what the table and the
                    // answer use.
                    list[iDp] = list[iDp] with { si = newVal };
                    int iK = list.FindIndex(z => z.key == "k");
                    if (iK >= 0) list[iK] = list[iK] with { si = list[iK].si * ratio }; // K scales with the drop
                    dpNote = $"Run {tag} is an older run, which showed the area-averaged total-pressure drop (" + (dpRaw is { } raw ? (liquid ? Units.ShowDp(raw, us, true) : Units.Show(Q.Pressure, raw, us)) : "its own result page's number") + "). The pressure drop is now the flow-weighted one (the mechanical energy the flow loses); run " + tag + " recorded that too, and it is the number compared here. ";
                }
                else if (iDp >= 0) // no flow-weighted value to compare: the pressure drop and K rows are not judged
                {
                    // Set only when that run has a dp row. It greys the dp and K rows, removes
                    // them from the answer, and prepends the notice.
                    dpNC = true;
                    dpNote = $"The pressure drop and K are not compared: run {tag} has the area-averaged total-pressure drop only (it recorded no flow-weighted value); the pressure drop compared here is the flow-weighted one (the mechanical energy the flow loses). The two differ where the velocity profile changes between inlet and outlet, which is no change in the design. Run {tag} again to compare. ";
                }
            }
        }
        catch (Exception e) { Log.Write("compare, pressure-drop basis: " + e.Message); }
        // Lift and side forces: a difference is a real change only if both runs were taken along the same up axis.
        bool upDiff = false;
        {
            var up0 = UpOf(ja); var up1 = UpOf(jb);
            // Only when both runs name an up; a run without one never marks the ups as different.
            upDiff = up0 != null && up1 != null && up0 != up1;
        }
        string? curUp = null; string wind0 = "+X";
        // If the study cannot be analysed, curUp stays null, so lift with different ups is shown
        // as not comparable.
        try { var st = Study.Analyse(doc); curUp = st.UpAxis; wind0 = st.Flow?.WindDir ?? "+X"; }
        catch { }
        double? ForceBandPct(RunInfo r) => ForceBand(Studies.ResultsDir(r)!, Geometry.Axis(curUp)) is { } fb && fb.Rel <= 0.5 ? fb.Rel * 100 : null;
        var info = Differences(ja, jb, ra, rb);
        FillAssumptions(ra, rb);
        // A changed inlet velocity or wind means the flow rate was set by the user, so it is not
        // judged against the noise.
        bool still = info.Contains("inlet velocity") || info.Contains("wind "); // the inlet was changed: the flow rate moves by that choice
        bool anyNoise = false;                                                     // some change lies within the runs' uncertainty
        double prange = PRange(ka);
        foreach (var k in ka)
        {
        var m = kb.FirstOrDefault(z => z.key == k.key);
        var item = new ListViewItem(k.label);
        var o = kb.FirstOrDefault(z => z.key == k.key);
        item.SubItems.Add(Show(k, o) + Un(k));
        // A result only A has: B shows "–" and the difference cells stay empty.
        if (m == null) { item.SubItems.Add("–"); item.SubItems.Add(""); item.SubItems.Add(""); table.Items.Add(item); continue; }
        item.SubItems.Add(Show(m, k) + Un(m));
        // Cd on a different reference area is not a change in the part: the row says so and is not judged.
        if (k.key == "cd" && SoloRefArea.CompareNote(ra, rb, us) is { } notAChange)
        { item.SubItems.Add(""); item.SubItems.Add(notAChange); item.ForeColor = Color.Gray; table.Items.Add(item); continue; }
        if (NotComparable(k))
        { item.SubItems.Add(""); item.SubItems.Add("not comparable: defined differently in A and B"); item.ForeColor = Color.Gray; table.Items.Add(item); continue; }
        // Lift and side with different ups: lift is compared along the study's current up where both runs can give it.
        if (upDiff && IsLiftOrSide(k))
        {
            if (k.key == "lift" && LiftAlong(ra, ja, curUp, wind0) is { } la2 && LiftAlong(rb, jb, curUp, wind0) is { } lb2)
            {
                double? ua = ForceBandPct(ra), ub = ForceBandPct(rb);
                item.SubItems[1].Text = Units.Show(Q.Force, la2, us) + PctSuffix(ua) + (UpOf(ja) == curUp ? "" : " along " + curUp);
                item.SubItems[2].Text = Units.Show(Q.Force, lb2, us) + PctSuffix(ub) + (UpOf(jb) == curUp ? "" : " along " + curUp);
                double pd2 = lb2 - la2;
                // Per cent of |A|, so the sign follows B − A even for negative values. For
                // example, A −200 N and B −180 N give +10 %. When A is near zero, 0 % is shown.
                double dpPct = Math.Abs(la2) > 1e-12 ? 100.0 * pd2 / Math.Abs(la2) : 0;
                double? ban = ua, bbn = ub;
                double band2 = Band(ban, bbn);
                    // Noise needs a known band; band 0 means unknown, not exact.
                    bool within = band2 > 0 && Math.Abs(dpPct) <= band2;
                    anyNoise |= within;
                    bars.Add(("Lift (along " + curUp + ")", dpPct, band2, within ? 0 : band2 > 0 ? 1 : 2));
                    item.SubItems.Add(Units.Show(Q.Force, pd2, us));
                    item.SubItems.Add((dpPct >= 0 ? "+" : "−") + Fmt.F(Math.Abs(dpPct), "0.0") + " %"
                        + (within ? "  (within the noise; " : band2 > 0 ? "  (a real change; " : "  (") + "both along " + curUp + (band2 > 0 ? ")" : "; ± not known)")); table.Items.Add(item); continue;
            }
            item.SubItems.Add("");
            item.SubItems.Add($"not comparable: along {UpOf(ja)} in A, {UpOf(jb)} in B");
            item.ForeColor = Color.Gray; table.Items.Add(item); continue;
        }
        double pd = m.si - k.si;
        // Differences below a millionth of the larger magnitude count as zero. For example,
        // 100.00001 against 100.00005 differ by 4e-5, which is under 1e-4.
        if (Math.Abs(pd) <= 1e-6 * Math.Max(Math.Abs(k.si), Math.Abs(m.si))) pd = 0;   // floating-point rounding
        item.SubItems.Add(LiquidUnit(k, m) is { Unit: { } pu } press ? Fmt.Sig4(pd * press.Factor) + " " + pu
            : k.q is not { } kq ? Fmt.Sig4(pd)
            : kq != Q.Temperature ? Units.Show(kq, pd, us)
            : Fmt.Sig4(pd * (us ? 1.8 : 1.0)) + " " + (us ? "°F" : "°C"));       // a temperature difference, not a temperature
        // A per cent of a Celsius value would depend on where zero lies, so temperatures get none.
        if (k.q == Q.Temperature) item.SubItems.Add("");                                                       // temperature: no per cent
        else if (k.key is "pmin" or "pmax" && prange > 0 && Math.Abs(k.si) < 0.1 * prange) item.SubItems.Add("– (near zero: no %)"); // so near zero that a percentage is meaningless
        else if (k.key == "q" && still) { double pq = Math.Abs(k.si) > 1e-12 ? 100.0 * pd / Math.Abs(k.si) : 0; bars.Add((k.label, pq, 0, 1)); item.SubItems.Add((pq >= 0 ? "+" : "−") + Fmt.F(Math.Abs(pq), "0.0") + " %  (set by the inlet: the change you made)"); }
        else
        {
            double pct = Math.Abs(k.si) > 1e-12 ? 100.0 * pd / Math.Abs(k.si) : 0;
            double band = Band(k.conv, m.conv, k.mesh, m.mesh);
            bool within = band > 0 && Math.Abs(pct) <= band;
            anyNoise |= within;
            bars.Add((k.label, pct, band, within ? 0 : band > 0 ? 1 : 2));
            item.SubItems.Add((pct >= 0 ? "+" : "−") + Fmt.F(Math.Abs(pct), "0.0") + " %"
                + (within ? "  (within the noise)" : band <= 0 ? "  (its uncertainty is not known)" : ""));
            // A change above 20 % with no known uncertainty is coloured to draw the eye.
            if (!within && band <= 0 && Math.Abs(pct) > 20)
                item.ForeColor = Card.Fair; // a big change with no known uncertainty
        }
        table.Items.Add(item);
        }
        // Results only run B has.
        foreach (var k in kb.Where(z => ka.All(x => x.key != z.key)))
        { var item = new ListViewItem(k.label); item.SubItems.Add("–"); item.SubItems.Add(Show(k) + Un(k)); table.Items.Add(item); }
        // This runs before FitTable, so anything it writes into the cells is measured for the
        // column widths.
        SoloRefArea.CompareCells(table, ra, rb, us);
        FitTable();                                                      // after all rows exist
        chart.Invalidate();
        // A typographic minus instead of the hyphen, like the results page
        foreach (ListViewItem li in table.Items)
            for (int c = 1; c <= 3 && c < li.SubItems.Count; c++)
                if (li.SubItems[c].Text.StartsWith("-")) li.SubItems[c].Text = "−" + li.SubItems[c].Text[1..];
        diffs.Text = "What differs in the set-up: " + info;
        // Differences returns a text starting "nothing" only when no difference was found.
        bool same = info.StartsWith("nothing");                               // runs with the same set-up
        // The result the answer is about: the first shared one with a convergence band in both runs,
        // else the first that is not a field extreme or the flow rate, else the first shared one.
        var both = ka.Where(k => kb.Any(z => z.key == k.key) && k.q != Q.Temperature && !NotComparable(k) && k.key != "air_in").ToList();
        // First choice is a result with convergence bands in both runs. Field peaks and the flow
        // rate serve only as fallbacks.
        var k0 = both.FirstOrDefault(x => x.conv != null && kb.First(z => z.key == x.key).conv != null) ??
                 both.FirstOrDefault(x => !IsFieldPeak(x) && x.key != "q") ?? both.FirstOrDefault();
        if (k0 != null)
        {
            var kb0 = kb.First(z => z.key == k0.key);
            double pct0 = Math.Abs(k0.si) > 1e-12 ? 100.0 * (kb0.si - k0.si) / Math.Abs(k0.si) : 0;
            double band0 = Band(k0.conv, kb0.conv, k0.mesh, kb0.mesh);
            string word = k0.label + ": " + (pct0 >= 0 ? "+" : "−") + Fmt.F(Math.Abs(pct0), "0.0") + " % from A to B";
            // A missing band in either run holds back any verdict.
            string? unsettled = k0.conv != null ? (kb0.conv != null ? null : "run B has no settled value for it")
                : kb0.conv != null ? "run A has no settled value for it" : "neither run has a settled value for it";
            // The same set-up wins over every other verdict, since nothing in the design changed.
            if (same) answer.Text = word + ": the same set-up, so this is the runs' own scatter (how far each had settled), not a change in the design.";
            else if (unsettled != null) answer.Text = word + ", but " + unsettled + " (stopped early or not converged), so whether it is a real change cannot be said yet. Run it to the end, then compare.";
            else answer.Text = band0 <= 0 ? word + " (no uncertainty known for these runs)"
                : Math.Abs(pct0) > band0 ? word + ": a real change (more than the runs' own uncertainty, " + BandText(band0) + ")."
                : word + ": within the noise (the runs' own uncertainty is " + BandText(band0) + "): too small to call it a change.";
            answer.ForeColor = same || unsettled != null || (band0 > 0 && Math.Abs(pct0) <= band0) ? Card.Grey : Card.Ink;
        }
        else answer.Text = "";
        // The notice is prepended and forces the ink colour, whatever verdict follows.
        if (dpNC) { answer.Text = "The pressure drop and K cannot be compared between these two runs: they define it differently (the note below says why). Run the older one again. " + answer.Text; answer.ForeColor = Card.Ink; }
        // Lift with ups that changed between the runs
        if (upDiff && ka.Any(IsLiftOrSide))
        {
            double? la0 = LiftAlong(ra, ja, curUp, wind0), lb0 = LiftAlong(rb, jb, curUp, wind0);
            answer.Text += la0 != null && lb0 != null
                ? $" Lift along {curUp} (the study's up): A {Units.Show(Q.Force, la0.Value, us)}, B {Units.Show(Q.Force, lb0.Value, us)} " +
                  $"({(lb0 >= la0 ? "+" : "−")}{Fmt.F(Math.Abs(100.0 * (lb0.Value - la0.Value) / Math.Max(1e-12, Math.Abs(la0.Value))), "0")} %). " +
                  $"The runs were made with different ups ({UpOf(ja)}, {UpOf(jb)}); here both are taken along {curUp}."
                : $" Lift is not compared: A measured it along {UpOf(ja)}, B along {UpOf(jb)} (the study's up direction was changed between the runs: 2 Boundaries › Study · up direction).";
        }
        // Besides the main result, only the first other big change with no known band is mentioned
        // (break).
        foreach (var x in ka.Where(z => z != k0 && z.q != Q.Temperature && !IsFieldPeak(z) && !(upDiff && IsLiftOrSide(z)) && !NotComparable(z)))
        {
        var m = kb.FirstOrDefault(z => z.key == x.key);
        if (m == null || Math.Abs(x.si) < 1e-12 || x.key == "q" && still) continue; // q: set by the inlet
        double chgPct = 100.0 * (m.si - x.si) / Math.Abs(x.si);
        if (Band(x.conv, m.conv, x.mesh, m.mesh) <= 0 && Math.Abs(chgPct) > 20) // a big change with no known uncertainty: point it out
        {
            answer.Text += $" {x.label} changes by {(chgPct >= 0 ? "+" : "−")}{Fmt.F(Math.Abs(chgPct), "0")} % (no uncertainty known for it: check that both runs measure it the same way).";
            answer.ForeColor = Card.Ink; break;
        }
        }
        note.Text = SoloStillAirNote.CompareWords(ra, rb) + dpNote
            + (anyNoise ? "Within the noise: the difference is smaller than the two runs' uncertainties added up, so it may not be real. " : "")
            + "±: how much the result still moved over the run's last iterations (up to 200; a run in time: over its averaged time); "
            + "\"mesh\": from Verify ×3 (Study quality improvement suggestions).";
    }

    void FitTable()
    {
        // The columns take the width of their content, the spare width shared evenly; the table's height fits its rows.
        if (fitting || table.Columns.Count == 0 || table.Items.Count == 0) return;
        fitting = true;
        try
        {
            int n = table.Columns.Count;
            var want = new int[n];
            for (int i = 0; i < n; i++)
            {
                int w = TextRenderer.MeasureText(table.Columns[i].Text, table.Font).Width;
                foreach (ListViewItem it in table.Items)
                    if (i < it.SubItems.Count) w = Math.Max(w, TextRenderer.MeasureText(it.SubItems[i].Text, table.Font).Width);
                want[i] = w + Ui.Px(10);
            }
            // For example, wanted widths summing to 680 in a table 900 wide leave 214 spare; each
            // of five columns gets 42 more, and the remainder from integer division stays unused.
            int extra = table.Width - Ui.Px(6) - want.Sum();
            for (int i = 0; i < n; i++)
            {
                int w = want[i] + Math.Max(0, extra) / n;            // the spare width is shared evenly
                if (table.Columns[i].Width != w) table.Columns[i].Width = w;
            }
            // Rows times row height, plus room for the header and borders, plus the scroll bar's
            // height when the columns overflow.
            int h = table.GetItemRect(0).Height * table.Items.Count + Ui.Px(34)
                + (extra < 0 ? SystemInformation.HorizontalScrollBarHeight : 0); // rows, header, borders; and the scroll bar if the columns do not fit
            if (table.Height != h) table.Height = h;
        }
        catch (Exception e) { Log.Write("compare, the table's columns: " + e.Message); }
        finally { fitting = false; }
    }

    /// <summary>What differs in the set-up between two runs: mesh, flow type, up direction, fluid, inlet values,
    /// time behaviour, turbulence model, run length, inlet temperatures and the part itself, read from the runs' job files.</summary>
    string Differences(JsonElement ja, JsonElement jb, RunInfo ra, RunInfo rb)
    {
        // 0 when the summary or its mesh_cells is missing.
        long Cells(RunInfo r) { try { using var sj = JsonDocument.Parse(File.ReadAllText(Path.Combine(Studies.ResultsDir(r)!, "summary.json"))); return sj.RootElement.TryGetProperty("mesh_cells", out var c) ? c.GetInt64() : 0; } catch { return 0; } }
        var d = new List<string>();
        var us = Units.US(doc);
        long cta = Cells(ra), ctb = Cells(rb);
        // Cell counts come first; when either count is missing (0), the mesh fineness of the
        // estimate is compared instead.
        if (cta > 0 && ctb > 0 && cta != ctb) d.Add($"mesh {Fmt.F(cta, "N0")} → {Fmt.F(ctb, "N0")} cells");
        else if (StrOf(ja, "estimate", "fineness") != StrOf(jb, "estimate", "fineness")) d.Add("mesh " + StrOf(ja, "estimate", "fineness") + " → " + StrOf(jb, "estimate", "fineness"));
        void Diff(string what, Func<JsonElement, string?> f)
        { var eb = f(ja); var ls = f(jb); if (eb != ls) d.Add($"{what} {eb ?? "–"} → {ls ?? "–"}"); }
        Diff("flow type", j => StrOf(j, "flow_type"));
        Diff("up direction (lift is measured along it)", j => StrOf(j, "up_axis"));
        Diff("fluid", j => StrOf(j, "fluid", "medium"));
        // Speeds and temperatures in the chosen units; a value that is not a number is shown as "–".
        Diff("inlet velocity", j => double.TryParse(StrOf(j, "inlet_velocity_m_s"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Units.Show(Q.Speed, v, us) : null);
        Diff("wind", j => double.TryParse(StrOf(j, "wind", "speed"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? Units.Show(Q.WindSpeed, v, us) : null);
        // StrOf turns a JSON true into "True" (bool.ToString), so this test matches a boolean
        // transient flag as well as the string "True".
        Diff("time behaviour", j => StrOf(j, "simulate", "transient") == "True" ? "transient" : "steady");
        Diff("turbulence model", j => StrOf(j, "simulate", "turbulence"));
        // Transient runs compare end time, steady runs compare iterations.
        Diff("run length", j => StrOf(j, "simulate", "transient") == "True" ? (StrOf(j, "simulate", "end_time_s") is { } t ? t + " s" : null) : StrOf(j, "simulate", "iterations") is { } i ? i + " iterations" : null);
        // The inlets' own temperatures; older runs without them are spoken of as the fluid's.
        Diff("inlet temperatures", j => j.ValueKind == JsonValueKind.Object && j.TryGetProperty("temperature", out var temp) && temp.ValueKind == JsonValueKind.Object
            ? string.Join(", ", temp.GetProperty("inlets").EnumerateArray().Select(i => Units.Show(Q.Temperature, i.GetProperty("temp_c").GetDouble(), us))) : "the fluid's");
        bool sameSetup = Steps.OnThisPart(doc, ra.PartHash) && Steps.OnThisPart(doc, rb.PartHash);
        // A changed shape, when both runs were not on this part, goes first. A geometry or set-up
        // hash change is named on its own only if nothing else differs. It is added after other
        // differences unless an inlet, wind, temperature or run-length change already explains
        // them.
        if (ra.PartHash != null && rb.PartHash != null && !Steps.SameStored(ra.PartHash, rb.PartHash) && !sameSetup)
            d.Insert(0, "the part's shape (B was run on the changed part: the difference includes your geometry change)");
        else if (!Steps.SameStored(ra.GeometryHash, rb.GeometryHash) && !(Steps.SameSetup(doc, ra.GeometryHash) && Steps.SameSetup(doc, rb.GeometryHash)) && d.Count == 0)
            d.Add("the part, its boundaries or another setting of the study (geometry, faces, values)");
        else if (!Steps.SameStored(ra.GeometryHash, rb.GeometryHash) && !(Steps.SameSetup(doc, ra.GeometryHash) && Steps.SameSetup(doc, rb.GeometryHash)) && !d.Any(x => x.StartsWith("inlet velocity") || x.StartsWith("wind") || x.StartsWith("inlet temperatures") || x.StartsWith("run length")))
            d.Add("and the part or its boundaries");
        // Fill tests for this leading "nothing" to tell identical set-ups apart.
        if (d.Count == 0) return "nothing (the same set-up)";
        return string.Join(" · ", d);
    }

    /// <summary>A number property of a JSON object, or null when it is missing or not a number.</summary>
    internal static double? NumOf(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Same format as the A and B cells' own bands.
    /// </summary>
    internal static string PctSuffix(double? p) => p != null ? " (" + (p < 0.01 ? "<±0.01 %" : "±" + Fmt.F(p, "0.0#") + " %") + ")" : "";
    static bool IsLiftOrSide(KR k) => k.key == "lift" || k.key == "side";
    static bool IsFieldPeak(KR k) => k.key is "vmax" or "pmax" or "pmin"; // the highest speed and the extreme pressures in the field
    /// <summary>A value along a path of JSON properties, as text; null when the path is missing.</summary>
    internal static string? StrOf(JsonElement e, params string[] path)
    {
        // e is reused as the cursor: each TryGetProperty overwrites it with the next level.
        foreach (var k in path)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out e)) return null;
        // Numbers use the round-trip format in the invariant culture, so the text comparison in
        // Diff does not depend on the culture.
        return e.ValueKind switch { JsonValueKind.String => e.GetString(), JsonValueKind.Number => e.GetDouble().ToString("R", CultureInfo.InvariantCulture), JsonValueKind.True or JsonValueKind.False => e.GetBoolean().ToString(), _ => e.ToString() };
    }
    readonly List<(string Label, double Pct, double Unc, int Verdict)> bars = new(); // label, change in %, band, verdict: 0 within the noise, 1 compared, 2 no band
    readonly Panel chart = new() { BackColor = Color.White, AccessibleName = "Change from A to B, per result" };

    // Hooks for automated tests.
    public static string TestDump() => current is { IsDisposed: false }
        ? $"A: {current.a.Text}\nB: {current.b.Text}\n" + string.Join("\n",
            current.table.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))))
          + "\n" + current.diffs.Text + "\n" + current.note.Text
        : "no window";
    public static string TestPick(int ia, int ib)
    {
        if (current is not { IsDisposed: false }) return "no window";
        current.a.SelectedIndex = ia; current.b.SelectedIndex = ib;     // SelectedIndexChanged → Fill
        return TestDump();
    }
    public static string TestIn3d()
    {
        if (current is not { IsDisposed: false }) return "no window";
        var btn = current.Controls.Find("in3d", true);
        if (btn.Length == 0) return "no button";
        ((Button)btn[0]).PerformClick();
        return current.note.Text;   // empty string = the comparison window opened; else the reason it did not
    }

    /// <summary>
    /// current is cleared even if closing throws.
    /// </summary>
    public static void CloseCurrent() { try { current?.Close(); } catch { } current = null; }
    public static void Pick3D(int ia, int ib)
    {
        // Out-of-range indices are ignored, and no click is made.
        if (current is not { IsDisposed: false } || ia < 0 || ib < 0 || ia >= current.runs.Count || ib >= current.runs.Count) return;
        current.a.SelectedIndex = ia; current.b.SelectedIndex = ib;
        var btn = current.Controls.Find("in3d", true);
        if (btn.Length > 0) ((Button)btn[0]).PerformClick();
    }
}
