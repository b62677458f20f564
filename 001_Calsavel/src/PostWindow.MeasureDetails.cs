/*
 * Turns the solver's per-measurement JSON results, held in `measured` and keyed by each
 * `MeasureDef.Id`, into the measurement list rows, a detail text for one selection and a
 * comparison for two. It also fills a parameter-study table drawn from the sibling runs of the
 * same study. `FillMeasures` rebuilds the rows and then calls `MeasureDetail`, which picks
 * `DetailText` or `DiffText` by how many are selected. Every value is read through
 * `Val`/`Vec`/`VecPm` and shown in the document's units. The pressure family follows `runPatches`
 * and `runLiquid`. `ParamForRun` finds the study's most complete case, hands its block to
 * `FillParam` and remembers its `param.png`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Reads `values[key]` as a number and its optional spread. It returns false, with both outputs
    /// NaN, when `values` or the key is absent or `v` is not a number.
    /// </summary>
    static bool Val(JsonElement it, string key, out double v, out double pm)
    {
        v = pm = double.NaN;
        if (!it.TryGetProperty("values", out var vs) || !vs.TryGetProperty(key, out var o)
            || o.GetProperty("v").ValueKind != JsonValueKind.Number) return false;
        v = o.GetProperty("v").GetDouble();
        // A missing or non-numeric `pm` becomes 0, so `Pm` prints no ± suffix for it.
        pm = o.TryGetProperty("pm", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
        return true;
    }
    /// <summary>
    /// Copies a vector-valued `v` into a new array; null when it isn't an array, so callers can
    /// test it with `is { }`.
    /// </summary>
    static double[] Vec(JsonElement it, string key) =>
        it.TryGetProperty("values", out var vs) && vs.TryGetProperty(key, out var o)
        && o.GetProperty("v").ValueKind == JsonValueKind.Array
        ? [.. o.GetProperty("v").EnumerateArray().Select(e => e.GetDouble())] : null;
    /// <summary>
    /// Same as `Vec` but for the `pm` array, read on its own whether `v` is an array or not.
    /// </summary>
    static double[] VecPm(JsonElement it, string key) =>
        it.TryGetProperty("values", out var vs) && vs.TryGetProperty(key, out var o)
        && o.TryGetProperty("pm", out var p) && p.ValueKind == JsonValueKind.Array
        ? [.. p.EnumerateArray().Select(e => e.GetDouble())] : null;
    /// <summary>The solver's number in the user's units, ± its spread (a temperature spread converts by the
    /// scale only; abs drops the sign).</summary>
    string Pm(Q q, double v, double pm, bool abs = false)
    {
        bool us = Units.US(doc);
        string s = Units.Show(q, abs ? Math.Abs(v) : v, us);
        // The spread is scaled by the unit conversion's slope, `Out(q,1) − Out(q,0)`, so offsets
        // drop out. For temperature the slope is 1.8 in US units, so 0.5 °C shows as ±0.9 °F. A
        // NaN or non-positive spread adds nothing.
        if (pm > 0 && !double.IsNaN(pm))
            s += " ±" + Fmt.SigN(pm * (q == Q.Temperature ? us ? 1.8 : 1 : Math.Abs(Units.Out(q, 1, us) - Units.Out(q, 0, us))), 2);
        return s;
    }
    /// <summary>The unit family pressures in this run's summary are in — wind pressure when the run
    /// has an "object" patch, liquid pressure for a liquid run, pressure otherwise (the solver's
    /// numbers stay in Pa).</summary>
    Q PQ => runPatches != null && runPatches.Any(p => p.role == "object") ? Q.WindPressure
        : runLiquid ? Q.LiquidPressure : Q.Pressure;

    void FillMeasures()
    {
        // Redraw is held off while every row is rebuilt and resumed by `EndUpdate` below.
        measureList.BeginUpdate();
        measureList.Items.Clear();
        foreach (var d in MStore.Items)
        {
            var it = new ListViewItem(d.Name) { Tag = d };
            if (d.Kind == "faces") FaceRow(it, d);
            else if (measured.TryGetValue(d.Id, out var r) && r.TryGetProperty("ok", out var k) && k.ValueKind == JsonValueKind.True)
            {
                // Flow is shown unsigned here; `DetailText` reports the direction.
                it.SubItems.Add(Val(r, "flow_m3_s", out var mdot, out _) ? FlowText(Math.Abs(mdot), Units.US(doc)) : "");
                it.SubItems.Add(Val(r, "pt_flow_Pa", out var pt, out _) ? Units.Show(PQ, pt, Units.US(doc)) : "");
                // The third column prefers the force magnitude, then the flow-averaged
                // temperature, then the average wall temperature.
                it.SubItems.Add(Val(r, "force_mag_N", out var fmag, out _) ? Units.Show(Q.Force, fmag, Units.US(doc))
                    : Val(r, "T_flow_C", out var ttf, out _) || Val(r, "T_wall_avg_C", out ttf, out _) ? Units.Show(Q.Temperature, ttf, Units.US(doc)) : "");
            }
            else if (measured.TryGetValue(d.Id, out var bad))
            {
                it.SubItems.Add("not measured");
                it.ForeColor = Ui.Amber;
                // The tooltip belongs to the whole list, so when several rows failed, the last
                // one's error is what shows.
                tip.SetToolTip(measureList, bad.TryGetProperty("error", out var er) ? er.GetString() : null);
            }
            else { it.SubItems.Add(mBusy ? "measuring…" : "—"); it.ForeColor = Card.Grey; }
            measureList.Items.Add(it);
        }
        measureList.EndUpdate();
        measureList.Visible = MStore.Items.Count > 0;
        // Row height and header offset come from the first row when there is one, else from scaled
        // defaults.
        int rowH = measureList.Items.Count > 0 ? measureList.GetItemRect(0).Height : Ui.Px(20),
            top = measureList.Items.Count > 0 ? measureList.GetItemRect(0).Top : Ui.Px(RowAt100);
        // Height fits between 1 and 8 rows plus 6 px: with a top of 24 and rows of 20, three items
        // give 24 + 60 + 6.
        measureList.Height = top + Math.Min(8, Math.Max(1, MStore.Items.Count)) * rowH + Ui.Px(6);
        mRename.Visible = mRemove.Visible = MStore.Items.Count > 0;
        // The hint is written only when the note is empty, so it never replaces a message already
        // there.
        if (MStore.Items.Count == 0 && !mBusy && string.IsNullOrEmpty(measureNote.Text))
            measureNote.Text =
                "No measurements yet: Measure ▾ above the 3D view adds one (the flow through an opening or a passage, the force on a body or on faces). " +
                "Every run of the study is measured the same way.";
        // The rows were just rebuilt, so the detail pane is recomputed from whatever is selected
        // now.
        MeasureDetail();
    }
    /// <summary>The selection, measured: one measurement is its full numbers; two are the difference
    /// between them.</summary>
    void MeasureDetail()
    {
        var sel = SelectedDefs();
        if (sel.Count == 0)
        {
            measureDetail.Text = MStore.Items.Count > 0 ? "Select a measurement for all its values; select two for the difference between them." : "";
            measureDetail.ForeColor = Card.Grey;
            return;
        }
        measureDetail.ForeColor = Card.Ink;
        // With more than two selected, only the first two are compared.
        measureDetail.Text = sel.Count == 1 ? DetailText(sel[0]) : DiffText(sel[0], sel[1]);
    }
    public string DetailText(MeasureDef d)
    {
        var F = new Xyz(Units.US(doc));
        if (d.Kind == "faces") return FaceText(d);
        if (!measured.TryGetValue(d.Id, out var r)) return d.Name + ": not measured yet.";
        if (!r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return d.Name + ": " + (r.TryGetProperty("error", out var er) ? er.GetString() : "not measured");
        // A cut's name says whether it covers the whole plane (`Pick == "all"`) or only the piece
        // around the picked place.
        var L = new List<string> { d.Name + (d.Kind == "cut" ? d.Pick == "all" ? " (the whole plane through the fluid)" : " (the cut's piece around the picked place)" : "") };
        if (Val(r, "area_m2", out var area, out _))
            L.Add("Area " + Fmt.Sig4(area * (F.us ? 1550.0031 : 10000)) + " " + (F.us ? "in²" : "cm²"));
        if (Val(r, "flow_m3_s", out var q, out var pq))
        {
            // A negative flow is shown as its size with "(into the fluid)". Its spread is scaled
            // by the flow unit's factor for this run.
            L.Add("Flow " + FlowText(Math.Abs(q), F.us) + (pq > 0 ? " ±" + Fmt.SigN(pq * Units.FlowUnit(F.us, runLiquid).Item1, 2) : "") + (q < 0 ? " (into the fluid)" : "")
                + (Val(r, "mass_kg_s", out var m, out _) ? " · " + Fmt.Sig4(Math.Abs(m)) + " kg/s" : ""));
            if (Val(r, "speed_avg_m_s", out var v, out var pv))
                L.Add("Mean velocity " + Pm(Q.Speed, v, pv, abs: true) + " · highest " + (Val(r, "speed_max_m_s", out var vm, out _) ? Units.Show(Q.Speed, vm, F.us) : ""));
        }
        if (Val(r, "pt_flow_Pa", out var pt, out var ppt)) L.Add("Total pressure (flow-averaged) " + Pm(PQ, pt, ppt));
        if (Val(r, "p_flow_Pa", out var p, out var pp))
            L.Add("Static pressure (flow-averaged) " + Pm(PQ, p, pp) +
                  (Val(r, "p_area_Pa", out var pa, out _) ? " · area-averaged " + Units.Show(PQ, pa, F.us) : ""));
        if (Val(r, "T_flow_C", out var tf, out var pt2))
            L.Add("Temperature (flow-averaged, the mixed-cup) " + Pm(Q.Temperature, tf, pt2) +
                  (Val(r, "T_area_C", out var ta, out _) ? " · area-averaged " + Units.Show(Q.Temperature, ta, F.us) : ""));
        if (Vec(r, "force_N") is { } f3)
        {
            var e3 = VecPm(r, "force_N");
            // Magnitude and spread both come from the root of the sum of squares: components (3,
            // 4, 0) give 5.
            L.Add($"Force on it {F.Text(f3, Q.Force)} = {Pm(Q.Force, Math.Sqrt(f3.Sum(x => x * x)), e3 != null ? Math.Sqrt(e3.Sum(x => x * x)) : 0)} along x, y, z");
            if (Vec(r, "force_pressure_N") is { } fp && Vec(r, "force_friction_N") is { } fr)
                L.Add($"  of it pressure {F.Text(fp, Q.Force)}, friction {F.Text(fr, Q.Force)}");
            if (Vec(r, "moment_Nm") is { } mo) L.Add("Moment about the middle of the part's box (" + string.Join(", ", mo.Select(F.Moment)) + ") " + (F.us ? "lbf·ft" : "N·m"));
            // A solver note is shown only alongside a force result.
            if (r.TryGetProperty("note", out var note)) L.Add(note.GetString());
        }
        if (Val(r, "heat_W", out var hq, out var phq))
            L.Add("Heat into the fluid " + Fmt.Sig4(hq) + " W" + (phq > 0 ? " ±" + Fmt.SigN(phq, 2) : ""));
        if (Val(r, "h_W_m2K", out var h, out _) && Val(r, "T_ref_C", out var tr, out _))
            L.Add($"Heat transfer coefficient h = {Fmt.Sig4(h)} W/m²·K (its heat ÷ its area × (mean surface temperature − the incoming {Units.Show(Q.Temperature, tr, F.us)}))");
        if (Val(r, "T_wall_max_C", out var tmax, out _))
            L.Add("Surface temperature: hottest " + Units.Show(Q.Temperature, tmax, F.us)
                  + (Val(r, "T_wall_avg_C", out var tavg, out _) ? ", average " + Units.Show(Q.Temperature, tavg, F.us) : ""));
        // This footer is added to every successful result to explain what ± means.
        L.Add("± = how much the value moves between the solver's cell values and the same field smoothed over the cell corners: the mesh's resolution there.");
        return string.Join("\n", L);
    }
    /// <summary>The flow role of an opening measurement ("inlet", "outlet", or null): the one role
    /// all its patches share, so a pair can be read inlet-first whatever order it's in.</summary>
    string OpeningRole(MeasureDef d)
    {
        // Only patch measurements with patches, and a run that has a patch list, can have a role.
        if (d?.Kind != "patch" || d.Patches == null || d.Patches.Count == 0 || runPatches == null) return null;
        var roles = d.Patches.Select(n => runPatches.FirstOrDefault(p => p.name == n).role).Distinct().ToList();
        // Mixed roles, or a role other than inlet or outlet, give null.
        return roles.Count == 1 && (roles[0] is "inlet" or "outlet") ? roles[0] : null;
    }
    public string DiffText(MeasureDef a, MeasureDef b)
    {
        // A faces measurement cannot be differenced. It shows the faces text instead, and shows
        // both only when both are faces.
        if (a.Kind == "faces" || b.Kind == "faces") return FaceText(a.Kind == "faces" ? a : b) + "\n\n" + (a.Kind == "faces" && b.Kind == "faces" ? FaceText(b) : "");
        // Only the presence of a result is checked; a failed one has no values, so every `Val`
        // below returns false and its line is skipped.
        if (!measured.TryGetValue(a.Id, out var ra) || !measured.TryGetValue(b.Id, out var rb)) return "Both must be measured first.";
        bool us = Units.US(doc);
        var oa = OpeningRole(a); var ob = OpeningRole(b);
        // Puts the inlet first: with an outlet selected before an inlet, the pair is swapped so
        // the text reads from inlet to outlet.
        if (oa == "outlet" && ob == "inlet") { (a, b) = (b, a); (ra, rb) = (rb, ra); (oa, ob) = (ob, oa); }
        // Two openings of the same role run in parallel, so shares are shown instead of a loss.
        if (oa != null && oa == ob)
        {
            var twin = new List<string> { $"\"{a.Name}\" and \"{b.Name}\" (two {oa}s, side by side):" };
            if (Val(ra, "flow_m3_s", out var q1, out _) && Val(rb, "flow_m3_s", out var q2, out _) && Math.Abs(q1) + Math.Abs(q2) > 0)
            {
                var tot = Math.Abs(q1) + Math.Abs(q2);
                // With flows 0.3 and 0.1 the shares are 75 % and 25 %, and the second carries 33.3
                // % of the first's. The 1e-30 floor keeps a zero first flow from dividing by zero.
                twin.Add($"Flow share: \"{a.Name}\" {Fmt.SigN(100 * Math.Abs(q1) / tot, 3)} %, \"{b.Name}\" {Fmt.SigN(100 * Math.Abs(q2) / tot, 3)} % of the two together (the second carries {Fmt.SigN(100 * Math.Abs(q2) / Math.Max(Math.Abs(q1), 1e-30), 3)} % of the first's)");
            }
            if (Val(ra, "pt_flow_Pa", out var pa2, out var ppa) && Val(rb, "pt_flow_Pa", out var pb2, out var ppb))
                twin.Add($"Total pressure: \"{b.Name}\" minus \"{a.Name}\" {Pm(PQ, pb2 - pa2, ppb + ppa)}");
            return string.Join("\n", twin);
        }
        var L = new List<string> { $"From \"{a.Name}\" to \"{b.Name}\":" };
        if (Val(ra, "pt_flow_Pa", out var pt1, out var e1) && Val(rb, "pt_flow_Pa", out var pt2, out var e2))
            L.Add("Total pressure lost " + Pm(PQ, pt1 - pt2, e1 + e2)
                  + (Val(ra, "speed_avg_m_s", out var v0, out _) && Math.Abs(v0) > 1e-9 && Val(ra, "mass_kg_s", out var m0, out _) && Val(ra, "flow_m3_s", out var s0, out _) && Math.Abs(s0) > 0
                     ? " (K = " + Fmt.SigN((pt1 - pt2) / (0.5 * Math.Abs(m0 / s0) * v0 * v0), 3) + " of the first's dynamic pressure)" : ""));
        if (Val(ra, "p_flow_Pa", out var p1, out var ep1) && Val(rb, "p_flow_Pa", out var p2, out var ep2))
            L.Add("Static pressure difference " + Pm(PQ, p1 - p2, ep1 + ep2));
        if (Val(ra, "flow_m3_s", out var qa, out _) && Val(rb, "flow_m3_s", out var qb, out _) && Math.Abs(qa) > 0)
            L.Add("Flow: the second carries " + Fmt.SigN(100 * Math.Abs(qb) / Math.Abs(qa), 3) + " % of the first's");
        if (Val(ra, "T_flow_C", out var ta, out var eta) && Val(rb, "T_flow_C", out var tb, out var etb))
        {
            double dT = tb - ta;
            // A temperature difference converts by the scale only, 1.8 for °F, and is labelled K
            // in metric.
            L.Add($"Temperature rise {Fmt.SigN(us ? dT * 1.8 : dT, 3)} {(us ? "°F" : "K")} ±{Fmt.SigN((eta + etb) * (us ? 1.8 : 1), 2)}");
            // Heat uses the second section's mass flow and the run's cp, and is skipped when cp is
            // unknown or not positive.
            if (!double.IsNaN(runCp) && runCp > 0 && Val(rb, "mass_kg_s", out var mb, out _))
                L.Add("Heat the stream picked up between them ṁ·cp·ΔT = " + Fmt.Sig4(Math.Abs(mb) * runCp * dT) + " W");
        }
        return string.Join("\n", L);
    }
    /// <summary>Test hook: drive one action on the open window.</summary>
    public static string MeasureTest(string action)
    {
        // Answers "no window" unless a window is open, not disposed, and has a run.
        if (current is not { IsDisposed: false } w || w.run == null) return "no window";
        // The first word is the action and the rest its arguments; a null action is treated as
        // empty.
        var w2 = (action ?? "").Split(' ');
        switch (w2[0])
        {
            case "patch":
            case "body":
                // Ids are "m" plus the first 8 hex digits of a new GUID. A body measurement also
                // takes `BodyCentre()` as its `Cofr`.
                w.MStore.Items.Add(new MeasureDef { Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = w2[0], Patches = w2.Skip(1).ToList(),
                    Name = (w2[0] == "body" ? "Force on " : "Through ") + string.Join("+", w2.Skip(1)), Cofr = w2[0] == "body" ? w.BodyCentre() : null });
                w.SaveMeasures(); w.FillMeasures();
                // The new definition is saved and listed before measuring, and only definitions
                // without a result are sent.
                w.Measure(w.MStore.Items.Where(d => !w.measured.ContainsKey(d.Id)).ToList());
                return "asked";
            case "cut": // cut <ox> <oy> <oz> <nx> <ny> <nz> [nearest|all]
            {
                var a = w2.Skip(1).Take(6).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                // Origin is the first three numbers and normal the next three, parsed invariant;
                // pick defaults to "nearest".
                w.MStore.Items.Add(new MeasureDef { Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = "cut", P0 = a[..3], N = a[3..6],
                    Pick = w2.Length > 7 ? w2[7] : "nearest", Name = "Cut at " + string.Join(" ", a[..3].Select(x => x.ToString(CultureInfo.InvariantCulture))) });
                w.SaveMeasures(); w.FillMeasures();
                w.Measure(w.MStore.Items.Where(d => !w.measured.ContainsKey(d.Id)).ToList());
                return "asked";
            }
            case "faces":
                Ui.TestAnswer = w2.Length > 1 ? string.Join(" ", w2.Skip(1)) : "Force group";
                w.StartFacePick();
                // Returns the note text right after `StartFacePick`, with `Ui.TestAnswer` set to
                // the remaining words or "Force group".
                return w.measureNote.Text;
            case "forcetext": return w.ForceValuesText();
            case "about": // about cog|origin
                w.MStore.MomentAbout = w2.Length > 1 ? w2[1] : "cog"; w.SaveMeasures(); w.FillMeasures();
                // Returns the moment point to four decimals, followed by the label `MomentPoint`
                // hands back.
                return string.Join(",", w.MomentPoint(out var lb).Select(x => x.ToString("0.####", CultureInfo.InvariantCulture))) + " " + lb;
            case "list":
                return w.runPatches != null ? string.Join("; ", w.runPatches.Select(p => $"{p.name}={p.label}/{p.role}")) : "no list";
            case "asklist": // re-ask the group list
                // An empty list asks for no measurements.
                w.Measure(new());
                return "asked";
            case "clear":
                // Both definitions and results are dropped, then the emptied store is saved and
                // listed.
                w.MStore.Items.Clear(); w.measured.Clear(); w.SaveMeasures(); w.FillMeasures();
                return "cleared";
            case "select": // select <list indices>
                w.measureList.SelectedItems.Clear();
                // Arguments are row positions in the list, not measurement ids.
                foreach (var s in w2.Skip(1)) w.measureList.Items[int.Parse(s)].Selected = true;
                w.MeasureDetail();
                return w.measureDetail.Text;
            case "pickdef":
                // Builds a cut definition from the first selected element, if any, without adding
                // it.
                var e = SoloAi.Selected(w.doc).Cast<object>().FirstOrDefault();
                var cd = e == null ? null : CutDef(e);
                return cd == null ? "no cut" : $"{cd.Name} p0 {string.Join(",", cd.P0.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture)))} n {string.Join(",", cd.N.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)))} {cd.Pick}";
            default:
                // Any other action reports the busy flag, the note, and each row's cells joined by
                // " | ".
                return $"busy {w.mBusy} · note: {w.measureNote.Text}\n" + string.Join("\n", w.measureList.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        }
    }
    /// <summary>Keep the size-dependent furniture (both note labels' wrap width, the table's width
    /// and columns) matched to the page width.</summary>
    void FitParam(int w)
    {
        // Width is the page width less 4 px, never under 200 px scaled.
        int pw = Math.Max(Ui.Px(200), w - Ui.Px(4));
        // A height of 0 in `MaximumSize` leaves the labels' height free, so they wrap at this
        // width.
        if (paramNote.MaximumSize.Width != pw) paramNote.MaximumSize = paramHead.MaximumSize = new Size(pw, 0);
        if (paramList.Width != pw && paramList.Columns.Count > 0)
        {
            paramList.Width = pw;
            // Columns share the width less the scrollbar and 6 px equally, by integer division:
            // 600 − 17 − 6 over 4 columns is 144 each.
            int cw = pw - SystemInformation.VerticalScrollBarWidth - Ui.Px(6), n = paramList.Columns.Count;
            foreach (ColumnHeader c in paramList.Columns) c.Width = cw / n;
        }
    }

    void BuildParam(TableLayoutPanel r1)
    {
        r1.Controls.Add(paramHead);
        r1.Controls.Add(paramList);
        r1.Controls.Add(paramNote);
        paramList.DoubleClick += (_, _) => Guard(() =>
        {
            // switch the runs list to the chosen case if it is loaded
            if (paramList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag is not string job) return;
            // Rows are matched to loaded runs by job folder name, ignoring case.
            int i = runs.FindIndex(r => string.Equals(Path.GetFileName(r.JobFolder ?? ""), job, StringComparison.OrdinalIgnoreCase));
            // A found case is selected in the run picker; otherwise the note explains it.
            if (i >= 0) picker.SelectedIndex = i;
            else paramNote.Text = "That case has no results here yet.";
        });
        tip.SetToolTip(paramList, "Double-click a case to show it (its 3D view, its numbers).");
    }

    /// <summary>Fill the parameter table from the param_study block of the study's most complete
    /// case and find that case's param.png (in results/, pictures/ or beside the job). Hides the
    /// table first; leaves it hidden when this run has no parameter study.</summary>
    void ParamForRun()
    {
        // Everything is hidden and the picture forgotten first, so a run without a study shows
        // none of the previous run's table.
        paramList.Visible = paramNote.Visible = paramHead.Visible = false;
        paramPng = null;
        try
        {
            var my = ParamId(run?.JobFolder);
            if (my == null) return;
            var root = Path.GetDirectoryName(run.JobFolder);
            var best = default(JsonElement); int cases = -1; string dir = null;
            // Every folder beside the run's own, itself included, is checked for the same study
            // id.
            foreach (var j in Directory.GetDirectories(root))
            {
                if (ParamId(j) != my) continue;
                // `results/summary.json` is tried before a summary beside the job.
                var sp = new[] { Path.Combine(j, "results", "summary.json"), Path.Combine(j, "summary.json") }
                    .FirstOrDefault(File.Exists);
                if (sp == null) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(sp));
                if (!doc.RootElement.TryGetProperty("param_study", out var pstudy)) continue;
                // A case counts as complete when its `results` object has at least one entry.
                int n = pstudy.GetProperty("cases").EnumerateArray().Count(c => c.GetProperty("results").EnumerateObject().Any());
                // Only a strictly larger count wins, so on a tie the first folder found is kept.
                // `Clone` keeps the block usable after this iteration's document is disposed.
                if (n > cases) { cases = n; best = pstudy.Clone(); dir = j; } // most-complete case's run
            }
            // No sibling had a `param_study` block, so the table stays hidden.
            if (cases < 0) return;
            FillParam(best);
            paramPng = new[] { Path.Combine(dir, "results", "param.png"), Path.Combine(dir, "pictures", "param.png"), Path.Combine(dir, "param.png") }
                .FirstOrDefault(File.Exists);
        }
        catch (Exception ex) { Log.Write("parameter study view: " + ex.Message); }
    }
    /// <summary>From a run's job.json: its parameter study's id, which tells one study's cases apart
    /// from another's; null when there is none or the file can't be read.</summary>
    static string ParamId(string jobFolder)
    {
        try
        {
        var job = Path.Combine(jobFolder ?? "", "job.json");
        if (!File.Exists(job)) return null;
        using var d = JsonDocument.Parse(File.ReadAllText(job));
        // The id is read only when `param` is an object. Any read or parse failure lands in the
        // catch and gives null.
        return d.RootElement.TryGetProperty("param", out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("id", out var id) ? id.GetString() : null;
        }
        catch { return null; }
    }
}
