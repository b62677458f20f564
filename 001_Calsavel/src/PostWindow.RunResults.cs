/*
 * Rebuilds the results view for one finished run. It reads the run's summary.json and turns it
 * into a headline and subtitle, a grid of result tiles, a coloured verdict card, a 3D view, a
 * study-quality page and the request controls. ShowCore runs top to bottom: it resets the per-run
 * fields, parses the summary, and stores the convergence and precision records in fields that the
 * tile and note helpers read later. Tiles appear in the order they are added. That order changes
 * with the run, so temperature and fan tiles move ahead of the pressure-drop group only when the
 * summary calls for it. Each later check on the verdict (mesh, heat limit, reversed flow, speed,
 * cavitation) can prepend its own sentence and lower a shared tone string, and that tone then
 * picks the card's colours and its symbol.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsavel.Properties;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Called with a run whose results sit under ResDir. It replaces everything shown for the
    /// previous run, so the fields it sets (run, runSummary, hasCv, cv, prec, meshU, us, fansFirst)
    /// describe this run for every helper it calls afterwards.
    /// </summary>
    void ShowCore(RunInfo r)
    {
        // The previous id, brief and view JSON belong to the last run shown. They are cleared so
        // nothing from that run carries into this one.
        run = r;
        previousId = null;
        previousBrief = null;
        viewJson = null;

        JsonElement s;
        try
        {
            // A missing file, unreadable text or malformed JSON all land in the catch below.
            // Nothing after the parse runs in that case.
            using var sumDoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ResDir, "summary.json")));
            // Clone copies the root out of the JsonDocument. The element stays usable after the
            // using block disposes the document, and runSummary keeps it for later reads.
            s = sumDoc.RootElement.Clone();
        }
        catch
        {
            // Returns before the tiles are cleared or rebuilt, so the only change on screen is
            // this message in the head.
            head.Text = "The results of this run could not be read.";
            return;
        }
        runSummary = s;
        FillAssumptions(s, r);
        // A run counts as time-dependent if the summary has a "transient" or "shedding" object, or
        // if its convergence grade is the string "transient". Any one of these is enough.
        bool isTransientRun = (s.TryGetProperty("transient", out var trn) && trn.ValueKind == JsonValueKind.Object)
            || (s.TryGetProperty("shedding", out var shr) && shr.ValueKind == JsonValueKind.Object)
            || (s.TryGetProperty("convergence", out var crn) && crn.ValueKind == JsonValueKind.Object
                && crn.TryGetProperty("grade", out var grn) && grn.ValueKind == JsonValueKind.String
                && grn.GetString() == "transient");
        foreach (var cb in chipButtons)
        {
            // Chips are matched by their visible caption, so the "Flow in time video" option is
            // offered only for a time-dependent run.
            if ((string)cb.Text == "Flow in time video")
            {
                cb.Visible = isTransientRun;
                // A hidden chip is also unchecked, so an output the run cannot make is never left
                // selected out of sight.
                if (!isTransientRun) cb.Checked = false;
                // The extra sentence about frames looking alike is added only when the summary's
                // "notes" text contains "hardly changes in time".
                tip.SetToolTip(cb, isTransientRun
                    ? "The flow on the plane along the part at each saved time, with the time and the passes in the corner."
                        + (s.TryGetProperty("notes", out var stn) && stn.ToString().Contains("hardly changes in time")
                            ? " This flow is steady in time: the frames will look alike." : "")
                    : "");
            }
            if ((string)cb.Text == "Shedding charts")
            {
                // The shedding charts need a shedding object that carries an f_Hz entry. A
                // shedding object without a frequency hides the chip.
                bool show = s.TryGetProperty("shedding", out var shx)
                    && shx.ValueKind == JsonValueKind.Object
                    && shx.TryGetProperty("f_Hz", out _);
                cb.Visible = show;
                if (!show) cb.Checked = false;
                tip.SetToolTip(cb, show
                    ? "Two charts from this run: the force across the flow in time (each vortex pushes the part one way, then the other), and how often it swings, against a circular cylinder's Strouhal number." : "");
            }
        }

        // runLiquid is read from the job folder and results. It feeds the headline, the pressure
        // and flow units, the porous tiles and every RunText.InUnits call below.
        runLiquid = RunText.Liquid(r.JobFolder, ResDir);
        head.Text = s.TryGetProperty("headline", out _)
            ? RunText.Headline(s, Units.US(doc), runLiquid)
            : "Result";
        // Pre-v1.1.0.2 headlines carried the Kv here; now it is the tile next to Δp.
        head.Text = Regex.Replace(head.Text, @"\s*→\s*(?:Kv|Cv)\s[^·]*?(?=\s*(?:·|$))", "");
        {
            // The split point is the first " · " after the first marker found, tried in the order
            // "Hottest ", "Pressure drop", "Fan delivers". If no marker is found, sep stays -1 and
            // the subtitle is hidden.
            int i = head.Text.IndexOf("Hottest "); if (i < 0) i = head.Text.IndexOf("Pressure drop");
            if (i < 0) i = head.Text.IndexOf("Fan delivers");
            int sep = i >= 0 ? head.Text.IndexOf(" · ", i) : -1;
            headSub.Visible = sep > 0;
            // Beside the head in the same parent, the subtitle wraps at the head's width.
            headSub.MaximumSize = head.Parent != null && head.Parent == headSub.Parent
                ? new Size(Math.Max(0, head.MaximumSize.Width + head.Margin.Horizontal - headSub.Margin.Horizontal), 0)
                : head.MaximumSize;
            // sep + 3 skips the three-character " · " separator. "Pressure drop 120 Pa · flow 3
            // l/s" becomes head "Pressure drop 120 Pa" and subtitle "flow 3 l/s".
            if (sep > 0) { headSub.Text = head.Text[(sep + 3)..]; head.Text = head.Text[..sep]; }
            // With no marker to split on, a drag figure is built from the forces record and
            // becomes the head's lead.
            if (!headSub.Visible)
            {
                try
                {
                    if (runSummary.TryGetProperty("forces", out var hf) && hf.ValueKind == JsonValueKind.Object)
                    {
                        // Only parts with a positive drag_N are kept. A part whose name starts
                        // with "The rest" is used only if it is the sole candidate.
                        var pl = hf.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object
                            && p.Value.TryGetProperty("drag_N", out var d) && d.GetDouble() > 0).ToList();
                        var pm = pl.FirstOrDefault(p => !p.Name.StartsWith("The rest"));
                        // FirstOrDefault on a JsonProperty yields a default whose Value has an
                        // Undefined kind. That kind is the test for "nothing matched".
                        if (pm.Value.ValueKind != JsonValueKind.Object && pl.Count > 0) pm = pl[0];
                        if (pm.Value.ValueKind == JsonValueKind.Object)
                        {
                            double drag = pm.Value.GetProperty("drag_N").GetDouble();
                            string add = $"Drag {Units.Show(Q.Force, drag, Units.US(doc))}";
                            if (pm.Value.TryGetProperty("Cd", out var cd) && cd.ValueKind == JsonValueKind.Number)
                                add += " (" + SoloRefArea.Short("Cd", Fmt.Sig4(cd.GetDouble()), runSummary, Units.US(doc)) + ")";
                            if (runSummary.TryGetProperty("shedding", out var sw) && sw.ValueKind == JsonValueKind.Object
                                && sw.TryGetProperty("f_Hz", out var hfq) && hfq.ValueKind == JsonValueKind.Number)
                                add += $" · vortex shedding {Fmt.Sig4(hfq.GetDouble())} Hz";
                            // The split is on " · " only where no closing parenthesis follows
                            // before the next opening one, so a " · " inside brackets stays with
                            // its segment.
                            var bits = Regex.Split(head.Text, @" · (?![^()]*\))").Where(x => x.Length > 0).ToList();
                            // Leading segments about openings, pushes and speed stay in the head
                            // ahead of the drag text. Everything from the first other segment
                            // onward moves to the subtitle. If all segments are of those kinds,
                            // start becomes 0 and they all move.
                            int start = bits.FindIndex(x => !x.StartsWith("Opening") && !x.StartsWith("Pushes") && !x.StartsWith("Speed at"));
                            if (start < 0) start = 0;
                            headSub.Text = string.Join(" · ", bits.Skip(start));
                            headSub.Visible = true;
                            // An empty head plus the drag text gives just the drag text, because
                            // Take(0) yields nothing to join.
                            head.Text = string.Join(" · ", bits.Take(start).Append(add));
                        }
                    }
                }
                catch (Exception ex) { Log.Write($"post headline: {ex.Message}"); }
            }
            SoloRefArea.HeadTip(tip, head, runSummary, Units.US(doc));
        }
        // The space before °C becomes a non-breaking space and the unit becomes the single ℃
        // character, so the unit cannot wrap away from its number.
        head.Text = head.Text.Replace(" °C", "\u00A0℃").Replace("°C", "℃");
        headSub.Text = headSub.Text.Replace(" °C", "\u00A0℃").Replace("°C", "℃");
        // A run on an older part still shows its results: saying which version the numbers are on
        // keeps them from being read as the current geometry's answer.
        changed.Visible = !Steps.SameSetup(doc, r.GeometryHash);
        // designCopy is the path of design.ipt in the job folder if that file exists, otherwise
        // null. The open-design link appears only with both a changed set-up and a copy.
        designCopy = new[] { Path.Combine(r.JobFolder ?? "", "design.ipt") }.FirstOrDefault(File.Exists);
        openDesign.Visible = changed.Visible && designCopy != null;
        // EarlierPart picks between the two messages: one for an older geometry, one for any other
        // set-up change.
        changed.Text = Steps.EarlierPart(doc, r)
            ? "This run is on an earlier version of the part (before your last change): its results show that version. Run again to update; to keep both variants, Copy study first."
            : "The set-up has changed since this run: these are the previous set-up's results.";
        // The layout hold taken here is released only after every tile is added, just before
        // EqualTiles sizes them.
        soloHeld = SoloLayoutHold.Hold(this);
        // resTab, resNotes and chipKey are reset along with the tiles, so Tile starts a fresh
        // panel for this run.
        tiles.Controls.Clear();
        resTab = null;
        resNotes.Clear();
        chipKey = "";

        bool hasCv = NoValue.Obj(s, "convergence", out var cv);
        bool us = Units.US(doc);
        string? grade = hasCv && cv.TryGetProperty("grade", out var gr) ? gr.GetString() : null;
        // A drag bracket instead of one number where the Cd study did not settle.
        bool uncertain = grade == "not" && hasCv
            && NoBand(cv, "lo").HasValue && cv.TryGetProperty("goal", out var cgoal)
            && cgoal.GetString() == "Cd";
        var prec = default(JsonElement);
        // prec keeps its default value when absent, so it must only be read behind hasPrec.
        bool hasPrec = hasCv && cv.TryGetProperty("precision", out prec) && prec.ValueKind == JsonValueKind.Object;
        string? level = hasPrec && prec.TryGetProperty("level", out var lvl) ? lvl.GetString() : null;

        var meshU = CompareWindow.VerifyFor(doc, r);
        // The notes and tiles below read the run through these.
        this.hasCv = hasCv; this.cv = cv; this.hasPrec = hasPrec; this.prec = prec; this.meshU = meshU; this.us = us;

        // The break at the end of this body means only the first entry in "forces" produces tiles,
        // including the jets, groups and shedding tiles nested here.
        if (NoValue.Obj(s, "forces", out var forces))
            foreach (var p in forces.EnumerateObject())
            {
                // A missing drag or Cd value falls back to 0, and the *Given flags keep "absent"
                // apart from a real zero.
                double drag = NoBand(p.Value, "drag_N") ?? 0;
                double cdHere = NoBand(p.Value, "Cd") ?? 0;
                bool dragGiven = NoBand(p.Value, "drag_N").HasValue;
                bool cdGiven = NoBand(p.Value, "Cd").HasValue;

                if (!dragGiven) Tile("Drag", "–", null, null, "not available for this run");
                else
                {
                    // The bracket scales drag by each band end over this part's Cd. With drag 10
                    // N, Cd 0.5, lo 0.45 and hi 0.55 the tile reads 9 – 11 N. A Cd of 0 falls back
                    // to the single value to avoid dividing by zero.
                    string img = !uncertain || cdHere == 0 ? ForceText(drag)
                        : Fmt.Sig4(Units.Out(Q.Force, drag * NoBand(cv, "lo").Value / cdHere, us))
                            + " – " + ForceText(drag * NoBand(cv, "hi").Value / cdHere);
                    // The secondary line exists only in US units, where it repeats the force in
                    // newtons.
                    string? job = !us ? null
                        : !uncertain || cdHere == 0 ? Units.Show(Q.Force, drag, false)
                        : Fmt.Sig4(drag * NoBand(cv, "lo").Value / cdHere)
                            + " – " + Fmt.Sig4(drag * NoBand(cv, "hi").Value / cdHere) + " N";
                    Tile("Drag", img, job, MapNote(BandNote("Cd"), "drag_N"),
                        SoloFlowDir.DragNote(run?.JobFolder, ResDir));
                }
                // The Cd tile still appears in uncertain mode even without a Cd for this part,
                // because the bracket comes from the convergence record.
                if (!cdGiven && !uncertain) Tile("Cd", "–", null, null, "not available for this run");
                else
                {
                    // The Cd bracket is the raw lo and hi from the convergence record, not scaled
                    // by this part.
                    string cdImg = uncertain ? Fmt.Sig4(NoBand(cv, "lo")) + " – " + Fmt.Sig4(NoBand(cv, "hi"))
                        : Fmt.Sig4(cdHere);
                    Tile("Cd", cdImg, null, MapNote(BandNote("Cd"), "Cd"), CdNote());
                }

                if (!NoBand(p.Value, "lift_N").HasValue) Tile("Lift", "–", null, null, "not available for this run");
                else
                {
                    double side = NoBand(p.Value, "lift_N").GetValueOrDefault();
                    // LiftNote can give a different value, wording and axis from the lift and side
                    // forces. The tile falls back to lift_N when it gives no value.
                    var (liftV, liftWords, liftAxis) = LiftNote(side, NoBand(p.Value, "side_N"), ForceText);
                    double shown = liftV ?? side;
                    string lCap = "Lift";
                    string lImg = ForceText(shown);
                    string? lLvl = us ? Units.Show(Q.Force, shown, false) : null;
                    // A band is attached only when LiftNote names an axis. It reads that axis's
                    // force band from the results folder.
                    string? liftBand = liftAxis != null
                        ? SoloStartup.Band(cv, CompareWindow.BandText(CompareWindow.ForceBand(ResDir, Geometry.Axis(liftAxis)), ForceText))
                        : null;
                    string? liftMap = liftWords ?? SoloFlowDir.LiftNote(run?.JobFolder, ResDir, doc);
                    Tile(lCap, lImg, lLvl, liftBand, liftMap);
                }
                // These Labels are cleared for every run, so a run without a pitch tile leaves no
                // stale Label behind.
                pitchVal = pitchNote = null;
                var (pm, yw, rl, pAxis) = WholeMoments(s);
                if (pAxis != null)
                {
                    Tile("Pitching moment", MomentText(pm, us), null, null, PitchNote(yw, rl, pAxis, us));
                    // The tile's value and note Labels are the last children of its panel.
                    pitchVal = resTab.Controls[resTab.Controls.Count - 3] as Label;
                    pitchNote = resTab.Controls[resTab.Controls.Count - 1] as Label;
                }
                if (s.TryGetProperty("jets", out var jets) && jets.ValueKind == JsonValueKind.Array)
                    foreach (var t in jets.EnumerateArray())
                    {
                        // A missing flow or speed reads as 0 for the maths. The tile and note then
                        // say "not available" from the NoBand checks.
                        double q = NoBand(t, "flow_m3_s") ?? 0, u = NoBand(t, "speed_m_s") ?? 0;
                        // A flow of zero or more counts as blowing out, and a negative flow as
                        // drawn in.
                        bool io = q >= 0;
                        // The caption drops any text from the first " (" onward, so "Inlet 2
                        // (left)" becomes "Inlet 2".
                        string mark = (t.TryGetProperty("label", out var l) ? l.GetString()! : "Opening")
                            .Split(" (")[0];
                        // The reaction vector is used only if every element is a number. Any other
                        // element drops the whole vector.
                        var rxa = t.TryGetProperty("reaction_N", out var rx) && rx.ValueKind == JsonValueKind.Array
                            && rx.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Number)
                            ? rx.EnumerateArray().Select(e => e.GetDouble()).ToArray() : null;
                        double[]? rxn = rxa;
                        string img = !NoBand(t, "flow_m3_s").HasValue ? "–" : FlowText(Math.Abs(q), us);
                        string? liftCap = null;
                        string? liftImg = null;
                        // The reaction shown is the vector's magnitude: [3, 4, 0] N reads as 5 N.
                        string note = !NoBand(t, "flow_m3_s").HasValue || !NoBand(t, "speed_m_s").HasValue ? "not available for this run"
                            : (io ? "blows out of the part at " + Units.Show(Q.Speed, u, us) : "drawn into the part at " + Units.Show(Q.Speed, u, us))
                            + (rxn != null ? " · pushes the part with " + ForceText(Math.Sqrt(rxn.Sum(c => c * c))) + " (counted in the forces)" : "")
                            + (NoBand(t, "momentum_N") is double mo ? " · its jet's thrust " + ForceText(mo) + " (ρ·Q²/A)" : "");
                        Tile(mark, img, liftCap, liftImg, note);
                    }

                // Per-group resultants, the rest of the part last, at most seven tiles.
                if (NoValue.Arr(s, "groups", out var jGroups))
                {
                    var groups = jGroups.EnumerateArray()
                        .Where(gg => gg.ValueKind == JsonValueKind.Object && gg.TryGetProperty("drag_N", out _));
                    var rest = NoValue.Obj(s, "rest", out var jRest) ? jRest : default;
                    // The rest-of-part record is appended after the groups. When it is missing,
                    // its default element fails the object test and is dropped. Take(7) caps the
                    // total, the rest included.
                    foreach (var g in groups.Append(rest).Where(gg => gg.ValueKind == JsonValueKind.Object && gg.TryGetProperty("drag_N", out _)).Take(7))
                    {
                        string label = NoValue.Str(g, "label") ?? NoValue.Str(g, "patch") ?? "Faces";
                        var d = NoBand(g, "drag_N");
                        // Only the moments present are listed, each as "pitch …", "yaw …" or "roll
                        // …", joined with " · ".
                        string moments = string.Join(" · ", new[] { ("pitch", NoBand(g, "pitch_Nm")), ("yaw", NoBand(g, "yaw_Nm")), ("roll", NoBand(g, "roll_Nm")) }
                            .Where(m => m.Item2.HasValue).Select(m => $"{m.Item1} {NoValue.Show(m.Item2, ForceText)}"));
                        string note = d.HasValue
                            ? $"lift {NoValue.Show(NoBand(g, "lift_N"), ForceText)} · side {NoValue.Show(NoBand(g, "side_N"), ForceText)}"
                              + (moments.Length > 0 ? $" · {moments} about the run's moment centre" : "")
                            : "not available for this run";
                        // The caption changes only for the exact label "the rest of the part". Any
                        // other group is captioned "Faces <label>: drag".
                        Tile(label == "the rest of the part" ? "The rest of the part: drag" : "Faces " + label + ": drag", NoValue.Show(d, ForceText), null, null, note);
                    }
                }

                if (s.TryGetProperty("shedding", out var shd) && shd.ValueKind == JsonValueKind.Object)
                {
                    if (NoBand(shd, "f_Hz") is double fHz)
                    {
                        // The spread reads "± 3.2 % (12 periods)" when both figures are known, or
                        // omits the periods part.
                        string? spread = NoBand(shd, "f_pm_pct") is double fpm
                            ? "± " + Fmt.F(fpm, "0.#") + " %" + (NoBand(shd, "periods") is double per ? " (" + Fmt.F(per, "0") + " periods)" : "")
                            : null;
                        string stText = NoBand(shd, "St") is double st
                            ? "St = f·D/U = " + Fmt.SigN(st, 3) + (NoBand(shd, "D_m") is double dm ? " (D = " + Units.Show(Q.SmallLength, dm, us) + ")" : "")
                            : "St not available for this run";
                        string swing = NoBand(shd, "swing_N") is double sn ? " · the force across the flow swings ± " + ForceText(sn) : "";
                        string swingCoef = NoBand(shd, "swing_coef") is double sc ? " (± " + Fmt.SigN(sc, 2) + " as a coefficient)" : "";
                        Tile("Vortex shedding", Fmt.Sig4(fHz) + " Hz", null, spread, stText + swing + swingCoef);
                    }
                    else if (shd.TryGetProperty("text", out var stx) && stx.ValueKind == JsonValueKind.String)
                    {
                        // The tile reads "none" when shedding.shedding is JSON false. Anything
                        // else reads "too few periods", with the summary's text as the note.
                        Tile("Vortex shedding", shd.TryGetProperty("shedding", out var sth) && sth.ValueKind == JsonValueKind.False ? "none" : "too few periods", null, null,
                            stx.GetString());
                    }
                }
                break;
            }

        // A single fan that pushes backwards, sits inside or blows toward the inlets, or reports its rise, goes first.
        var dpFansFirst = s.TryGetProperty("fans", out var fans) && fans.ValueKind == JsonValueKind.Array && fans.GetArrayLength() == 1
            && ((fans[0].TryGetProperty("backwards", out var fBack) && fBack.ValueKind == JsonValueKind.True)
                || (fans[0].TryGetProperty("inside", out var fIn) && fIn.ValueKind == JsonValueKind.True)
                || (fans[0].TryGetProperty("toward_inlets", out var fTow) && fTow.ValueKind == JsonValueKind.True)
                || (fans[0].TryGetProperty("rise_Pa", out var fRise) && fRise.ValueKind == JsonValueKind.Number));
        // The one fan's operating point heads the fan tiles where it runs forwards with a rise; otherwise each fan says how it runs.
        fansFirst = false;
        // fansFirst also needs a rise, and is false if the fan runs backwards or toward the
        // inlets. So an inside fan with a rise sets it, while a backwards one does not.
        if (dpFansFirst && s.GetProperty("fans")[0] is var f1)
            fansFirst = NoBand(f1, "rise_Pa").HasValue && !(f1.TryGetProperty("backwards", out var fb) && fb.ValueKind == JsonValueKind.True)
                && !(f1.TryGetProperty("toward_inlets", out var ft) && ft.ValueKind == JsonValueKind.True);

        var hasTemp = s.TryGetProperty("heat", out var heatConv)
            && heatConv.ValueKind == JsonValueKind.Object
            && heatConv.TryGetProperty("hottest", out var hot) && hot.ValueKind == JsonValueKind.Object;
        // Temperature tiles come first only when the heat record has a hottest object. Otherwise
        // they are added after the porous tiles.
        if (hasTemp) AddTempTiles();
        // When not placed here, fan tiles are added after the temperature block further down.
        if (dpFansFirst) AddFanTiles();

        if (NoValue.Obj(s, "pressure_drop", out var pdrop))
        {
            double dp = NoBand(pdrop, "total_Pa") ?? 0;
            double flow = NoBand(pdrop, "flow_m3_s") ?? 0;
            bool dpOk = NoBand(pdrop, "total_Pa").HasValue;
            bool flowOk = NoBand(pdrop, "flow_m3_s").HasValue;
            bool kOk = NoBand(pdrop, "K_total").HasValue;
            double k = NoBand(pdrop, "K_total") ?? 0;

            var rho = 0.0; // the run's fluid, for the velocity the K note needs
            try
            {
                // If job.json is missing or has no fluid.rho, the catch leaves rho at 0. The code
                // below reads 0 as an unknown fluid.
                using var jdoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.JobFolder, "job.json")));
                rho = jdoc.RootElement.GetProperty("fluid").GetProperty("rho").GetDouble();
            }
            catch { }
            // A density above 500 counts as a liquid, as does anything RunText.Liquid reported.
            bool liq = rho > 500 || runLiquid;
            var (dpSI, dpU) = Units.DpUnit(dp, us, liq);
            string? dplInterval = null;
            if (s.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.Object)
            {
                // Stopped in the start-up ramp: the time average is only rough.
                bool suDp = tr.TryGetProperty("in_startup", out var panDp) && panDp.ValueKind == JsonValueKind.True;
                var dpSd = NoBand(tr, "dp_se95_Pa");
                var dpPs = NoBand(tr, "passes_averaged");
                // The note takes one of three forms: a 95 % interval of the time average, a plain
                // "time average", or a warning that the average was taken during the start-up
                // ramp.
                dplInterval = !suDp
                    ? (dpSd is double dpsd
                        ? "± " + (liq ? Fmt.Sig4(dpsd * dpSI) + " " + dpU : Units.Show(Q.Pressure, dpsd, us)) + " (95 %), time average" + (dpPs is double dpp ? " of " + Fmt.F(dpp, "0.0") + " passes" : "")
                        : "time average")
                    : "rough: stopped in the start-up";
            }

            // The decimals scale with the number's own band, not a fixed count.
            string dpcap = dplInterval ?? MapNote(BandNote("Δp"), "dp_total_Pa");
            // The number of digits comes from the band percentage parsed out of the note, so a
            // tighter band shows more figures.
            int dpDig = Fmt.DigitsFor(PctOf(dpcap));
            bool areaDp = pdrop.TryGetProperty("total_basis", out var baCore) && baCore.ValueKind == JsonValueKind.String;
            // Any basis other than "flow-weighted", or no basis at all, marks the figure as
            // area-averaged.
            bool areaDpOld = !areaDp || baCore.GetString() != "flow-weighted";
            string? dpOld = areaDpOld
                ? (areaDp ? "area-averaged: this run recorded no flow-weighted value" : "area-averaged over each opening: an older run (newer runs: flow-weighted)")
                : null;
            // The area-averaged value is mentioned only when it differs by at least 1 %. With dp
            // 100 Pa and an area value of 103 Pa the note ends "(+3 %)".
            if (!areaDpOld && NoBand(pdrop, "total_area_Pa") is double tap
                && Math.Abs(dp) > 1e-12 && Math.Abs(tap - dp) >= 0.01 * Math.Abs(dp))
                dpOld = "flow-weighted · area-averaged over each opening: "
                    + (liq ? Fmt.Sig4(tap * dpSI) + " " + dpU : Units.Show(Q.Pressure, tap, us))
                    + " (" + (tap >= dp ? "+" : "−") + Fmt.F(Math.Abs(100 * (tap - dp) / dp), "0.#") + " %)";
            // In non-Pa units the secondary line repeats the drop in Pa. The final "dp" tags the
            // tile for the Δp group.
            if (dpOk)
                Tile("Pressure drop", SoloOneNumber.Dp(dp, us, liq, dpDig),
                    dpU != "Pa" ? Fmt.SigN(dp, dpDig) + " Pa" : null, dpcap, dpOld, "dp");
            else Tile("Pressure drop", "–", null, null, "not available for this run", "dp");

            // The system curve across the cases, in each metric's own units.
            if (s.TryGetProperty("sweep", out var sw2) && sw2.ValueKind == JsonValueKind.Object)
            {
                if (NoBand(sw2, "a_Pa_per_ls2") is double sa)
                {
                    // The defaults make a missing fit fall back to the Q² form: exponent 2, power
                    // deviation 99 and coefficient 0.
                    double fitDev = NoBand(sw2, "fit_dev_pct") ?? 0;
                    double expo = NoBand(sw2, "exponent") ?? 2;
                    double powDev = NoBand(sw2, "power_dev_pct") ?? 99;
                    double cano = NoBand(sw2, "c_Pa_per_ls_n") ?? 0;
                    // The power law is shown only where it fits clearly better than Q².
                    bool shownN = fitDev > 5 && powDev < fitDev && cano > 0;
                    bool di2 = us
                        && NoBand(sw2, "a_inH2O_per_cfm2") is not null;
                    // The US air coefficients replace the SI ones only when the summary carries
                    // them. Otherwise the SI values stay.
                    if (di2)
                    {
                        sa = NoBand(sw2, "a_inH2O_per_cfm2").GetValueOrDefault(sa);
                        cano = NoBand(sw2, "c_inH2O_per_cfm_n").GetValueOrDefault(cano);
                    }
                    string curveUnits = di2 ? "inH₂O with Q in CFM" : "Pa with Q in l/s";
                    if (liq)
                    {
                        // For a liquid the same fit is re-expressed in psi / US gpm or bar / m³/h.
                        double aQ2 = NoBand(sw2, "a_Pa_per_ls2").GetValueOrDefault();
                        double cQn = NoBand(sw2, "c_Pa_per_ls_n").GetValueOrDefault();
                        double barQ2 = us ? 0.00014503774389728312 : 1e-5, barQ = us ? 15.85032 : 3.6;
                        // Both coefficients are rescaled from the Pa and l/s fit by factors chosen
                        // by the unit system. The power-law one divides by the flow factor raised
                        // to the fitted exponent, not squared.
                        sa = aQ2 * barQ2 / (barQ * barQ);
                        cano = cQn * barQ2 / Math.Pow(barQ, expo);
                        curveUnits = us ? "psi with Q in US gpm" : "bar with Q in m³/h";
                    }
                    string curveEq = shownN ? "Δp = " + Fmt.Sig4(cano) + "·Q^" + Fmt.F(expo, "0.00")
                        : "Δp = " + Fmt.Sig4(sa) + "·Q²";
                    string? curveLevel = null;
                    // The note lists the units, the number of cases, and the fit error of
                    // whichever form is shown, plus the Q² error when the power law is shown.
                    string curveNote = curveUnits + " · "
                        + (NoValue.Arr(sw2, "points", out var swPts) ? $"{swPts.GetArrayLength()} cases" : "the cases: not available for this run")
                        + " · "
                        + (NoBand(sw2, shownN ? "power_dev_pct" : "fit_dev_pct") is double fitIn ? "fit within " + Fmt.F(fitIn, "0.#") + " %" : "the fit: not available for this run")
                        + (shownN ? " (Q² fits within " + Fmt.F(fitDev, "0") + " %)" : "");
                    Tile("System curve", curveEq, curveLevel, curveNote, null);
                }
            }

            // The velocity is recovered from Δp = K·ρv²/2. With Δp 500 Pa, ρ 1.2 and K 2 this
            // gives v = √(1000/2.4) ≈ 20.4 m/s. Without K, ρ or Δp the note stays generic.
            string kv_ = k > 0 && rho > 0 && dpOk
                ? "at v = " + Units.Show(Q.Speed, Math.Sqrt(2 * dp / (rho * k)), us) + ", the mean inlet velocity" : "at the mean inlet velocity";
            Tile("Loss coefficient K", kOk ? Fmt.SigN(k, dpDig) : "–", null,
                kOk ? MapNote(BandNote("Δp"), "K_total") : null,
                kOk ? kv_ : "not available for this run",
                "K");
            // The mass balance is read only from the precision record. Without it the flow note
            // falls back to "total through the inlets".
            double? bna = hasPrec && prec.TryGetProperty("mass_balance_pct", out var bn) && bn.ValueKind == JsonValueKind.Number
                ? bn.GetDouble() : null;
            // Flow with as many figures as its own band carries (like dpDig).
            string? flCap = BandNote("flow total") ?? BandNote("flow *");
            int flDig = Fmt.DigitsFor(PctOf(flCap));
            var flOut = Units.FlowUnit(us, liq);
            if (flowOk)
                Tile("Flow rate", SoloOneNumber.Flow(flow, us, liq, flDig),
                    flOut.Item2 != "l/s" ? Fmt.SigN(flow * 1000, flDig) + " l/s" : null, flCap,
                    s.TryGetProperty("reversed", out _) ? "all that comes in, through any opening" : bna.HasValue ? "in = out within " + Fmt.F(bna, "0.00") + " %" : "total through the inlets");
            else Tile("Flow rate", "–", null, null, "not available for this run");
            // One-number lead in the head when both are known.
            if (dpOk && flowOk) SoloOneNumber.InHead(head, headSub,
                SoloOneNumber.DpLead(dp, flow, us, liq, dpDig, flDig));

            if (hasPrec && prec.TryGetProperty("bands_pct", out var bands) && bands.ValueKind == JsonValueKind.Object
                && s.TryGetProperty("ports", out var ports) && ports.ValueKind == JsonValueKind.Array)
            {
                // The two openings whose share still moves the most.
                double totB = PctOf(flCap) ?? 0;
                // Only openings whose band exceeds the total-flow band are shown, at most two,
                // widest band first. The "*" entry is skipped.
                foreach (var b in bands.EnumerateObject()
                    .Where(bp => bp.Name != "*" && bp.Value.ValueKind == JsonValueKind.Number && bp.Value.GetDouble() > totB)
                    .OrderByDescending(bp => Math.Abs(bp.Value.GetDouble())).Take(2))
                {
                    var port = ports.EnumerateArray().FirstOrDefault(po => po.ValueKind == JsonValueKind.Object
                        && po.TryGetProperty("kind", out var kn) && kn.ValueKind == JsonValueKind.String && kn.GetString() == b.Name);
                    if (port.ValueKind != JsonValueKind.Object) continue;
                    if (NoBand(port, "flow_m3_s") is not double m) continue;
                    double sd = b.Value.GetDouble();
                    int bDig = Fmt.DigitsFor(sd);
                    Tile("Flow through " + port.GetProperty("label").GetString()!.Split(" (")[0],
                        (us ? Fmt.SigN(Units.Out(Q.FlowRate, Math.Abs(m), true), bDig) + " " + Units.Unit(Q.FlowRate, true)
                            : Fmt.SigN(Math.Abs(m) * 1000, bDig) + " l/s") + (m < 0 ? " backwards" : ""),
                        us ? Fmt.SigN(Math.Abs(m) * 1000, bDig) + " l/s" : null,
                        SoloSteady.Within(sd), "still moving: run longer for this opening's share", "band", m < 0);
                }
            }

            // Kv and Cv only for a liquid (or an unknown fluid) through one inlet and one outlet.
            int nPorts = 1, nOut = 1;
            // With no ports array both counts stay 1, so the one-inlet, one-outlet test below
            // passes.
            if (s.TryGetProperty("ports", out var poA) && poA.ValueKind == JsonValueKind.Array)
            {
                nPorts = poA.EnumerateArray().Count(pa => pa.TryGetProperty("kind", out var kk) && kk.GetString() == "inlet");
                nOut = poA.EnumerateArray().Count(pa => pa.TryGetProperty("kind", out var kk) && kk.GetString() == "outlet");
            }
            // rho ≤ 0 means the fluid was not read, and counts like a liquid here, so Kv/Cv show
            // for an unknown fluid too.
            if (NoBand(pdrop, "kv_m3_h") is double kvm && kvm > 0 && (rho <= 0 || rho > 500) && nPorts == 1 && nOut == 1)
            {
                // Without a stored cv the value is derived as 1.156 · Kv: Kv 10 m³/h gives Cv
                // 11.56.
                double cvF = NoBand(pdrop, "cv") ?? kvm * 1.156;
                // In US units Cv leads and Kv follows. In metric units the order is reversed.
                if (us)
                {
                    Tile("Cv (flow coefficient)", Fmt.SigN(cvF, 3), null, MapNote(BandNote("Δp"), "kv_m3_h"),
                        "US gpm at 1 psi drop: to set beside a valve or fitting datasheet", "kv");
                    Tile("Kv (flow coefficient)", Fmt.SigN(kvm, 3) + " m³/h", null, MapNote(BandNote("Δp"), "kv_m3_h"),
                        "the metric Cv: m³/h at 1 bar drop", "kv");
                }
                else
                {
                    Tile("Kv (flow coefficient)", Fmt.SigN(kvm, 3) + " m³/h", null, MapNote(BandNote("Δp"), "kv_m3_h"),
                        "the flow at 1 bar drop, from this run's flow and total-pressure drop: to set beside a valve or fitting datasheet", "kv");
                    Tile("Cv (flow coefficient)", Fmt.SigN(cvF, 3), null, MapNote(BandNote("Δp"), "kv_m3_h"),
                        "= 1.156 · Kv, US gpm at 1 psi drop", "kv");
                }
            }
        }

        // Outlet temperatures are shown here only when the summary has no heat object.
        if (NoValue.Obj(s, "temperature", out var te) && NoValue.Arr(te, "ports", out var tp))
        {
            // Without a heat record the outlets carry the temperatures.
            if (!s.TryGetProperty("heat", out var ohp) || ohp.ValueKind != JsonValueKind.Object)
            {
                var outs = tp.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object).ToList();
                // At most four outlet tiles are added. Any others are counted in a "More outlets"
                // tile.
                foreach (var o in outs.Take(4))
                {
                    double? Tc = NoValue.Num(o, "T_c"); double T = Tc ?? 0;
                    // With more than one outlet each tile is named after its port label, cut at "
                    // (". A single outlet is captioned "Outlet temperature".
                    Tile(outs.Count > 1 ? o.GetProperty("label").GetString()!.Split(" (")[0] + ": temperature" : "Outlet temperature",
                        !Tc.HasValue ? "–" : Units.Show(Q.Temperature, T, us),
                        us && Tc.HasValue ? Fmt.Sig4(T) + " °C" : null,
                        Tc.HasValue ? MapNote(null, "T_" + NoValue.Str(o, "name")) : null,
                        !Tc.HasValue ? "not available for this run" : "mixed (flow-weighted)");
                }

                if (outs.Count > 4)
                    Tile("More outlets", $"{outs.Count - 4} more in the report", null, null, null);

                // The range tile needs both min_c and max_c.
                if (NoValue.Num(te, "min_c") is double tmin && NoValue.Num(te, "max_c") is double tmax)
                    Tile("Coldest to hottest in the flow", Units.Show(Q.Temperature, tmin, us) + " to " + Units.Show(Q.Temperature, tmax, us),
                        null, null, "anywhere in the fluid, carried with the flow");
            }
        }

        // The counterpart of the earlier placement: fan tiles land here when they did not lead.
        if (!dpFansFirst) AddFanTiles();

        // The porous bodies: the pressure across each, how evenly it passes the flow, and whether its channels stay laminar.
        if (s.TryGetProperty("porous", out var por) && por.ValueKind == JsonValueKind.Array)
            foreach (var b in por.EnumerateArray().Take(6))
            {
                double? dpP = NoValue.Num(b, "dp_Pa"), vF = NoValue.Num(b, "v_m_s"), qP = NoValue.Num(b, "flow_m3_s"); double dpPa = dpP ?? 0, vm = vF ?? 0, qm = qP ?? 0;
                Tile(b.GetProperty("label").GetString() + ": across it",
                    !dpP.HasValue ? "–" : runLiquid ? Units.ShowDp(dpPa, us, true)
                        : us ? Fmt.SigN(dpPa / 249.0889, 3) + " inH₂O" : Fmt.SigN(dpPa, 3) + " Pa",
                    dpP.HasValue && (us || (runLiquid && Math.Abs(dpPa) >= 10000)) ? Fmt.SigN(dpPa, 3) + " Pa" : null, null,
                    (!dpP.HasValue ? "its pressure drop: not available for this run · " : "") + (!qP.HasValue || !vF.HasValue ? "the flow through it: not available for this run"
                        : us ? FlowText(qm, true) + " through it at " + PorousLaw.ShowV(vm, true) + " face velocity"
                        : (runLiquid ? FlowText(qm, false) : Fmt.SigN(qm * 1000, 3) + " l/s")
                            + " through it at " + Fmt.SigN(vm, 3) + " m/s face velocity"),
                    "porous");
                // "uniformity": how evenly the flow crosses this body (1 = uniform).
                if (b.TryGetProperty("uniformity", out var uu) && uu.ValueKind == JsonValueKind.Number)
                {
                    double u = uu.GetDouble();
                    Tile(b.GetProperty("label").GetString() + ": how evenly the flow passes it",
                        Fmt.F(u, "0.00"), null, null,
                        "uniformity index: 1 is the same speed over its whole face · " + (u >= 0.95 ? "even" : u >= 0.90 ? "fairly even" : "uneven: part of it carries most of the flow"), "porous", u < 0.8);
                }
                // Above a channel Reynolds number of 2000 the channels are no longer laminar.
                if (b.TryGetProperty("channel_re", out var ch) && ch.ValueKind == JsonValueKind.Number && ch.GetDouble() > 2000)
                    Tile(b.GetProperty("label").GetString() + ": its channels", "turbulent", null, null, "Reynolds number " + Fmt.SigN(ch.GetDouble(), 2) + " in a channel: the honeycomb's pressure drop is computed for laminar channel flow and reads low here", "porous", true);
            }

        if (!hasTemp) AddTempTiles();

        // The hold is released here and the field is cleared, so the tiles lay out once, after all
        // of them exist.
        SoloLayoutHold.Release(soloHeld);
        soloHeld = null;
        EqualTiles();
        // A failure in the parameter study is logged and does not stop the rest of the view.
        try { ParamForRun(); } catch (Exception ex) { Log.Write("parameter study: " + ex); }
        ShowPath(ResDir);
        // Without a convergence text the verdict says so. The later checks still add to that
        // sentence.
        verdict.Text = hasCv && cv.TryGetProperty("text", out var vt) && vt.ValueKind == JsonValueKind.String
            ? RunText.InUnits(vt.GetString(), Units.US(doc),
                s.TryGetProperty("pressure_drop", out _) || s.TryGetProperty("still_air", out _), runLiquid)
            : "This run has no convergence record, so we cannot say how settled its numbers are.";
        // A run stops where its convergence goals are hit, not after the duration it asked for:
        // say where the stop came from, in the result's own units. (v1.0.4)
        if (s.TryGetProperty("transient", out var trStop) && trStop.ValueKind == JsonValueKind.Object
            && s.TryGetProperty("notes", out var stopNotes) && stopNotes.ValueKind == JsonValueKind.Array)
        {
            // Only the first note beginning "Stopped early," is used. It is converted to the
            // display units before it leads.
            var stopLine = stopNotes.EnumerateArray().Select(n => n.ValueKind == JsonValueKind.String ? n.GetString() : null)
                .FirstOrDefault(n => n != null && n.StartsWith("Stopped early,", StringComparison.Ordinal));
            if (stopLine != null) stopLine = RunText.InUnits(stopLine, Units.US(doc), true, runLiquid);
            // The StartsWith test keeps the stop line from being added twice when the same text is
            // shown again.
            if (stopLine != null && !verdict.Text!.StartsWith(stopLine)) verdict.Text = stopLine + " " + verdict.Text;
        }
        if (meshU != null)
        {
            var say = CompareWindow.LastVerifyText;
            // The verify sentence is appended only if the verdict does not already contain it.
            if (say != null && !verdict.Text!.Contains(say)) verdict.Text = verdict.Text + " " + say;
        }
        // Stopping in the start-up ramp changes both the tone and the verdict wording.
        bool startup = hasCv && SoloVerdict.StoppedInStartup(cv).GetValueOrDefault();
        string tone = SoloVerdict.Tone(level, grade, startup);
        if (startup)
            verdict.Text = SoloVerdict.StartupWords(verdict.Text);

        // Where the mesh still moves the result, the verdict says by how much and lowers its tone.
        var meshBands = meshU?.Values.Where(v => !double.IsNaN(v)).ToList();
        // Nothing happens at 1 % or less, or when the verdict already speaks of mesh independence.
        if (meshBands != null && meshBands.Count > 0 && meshBands.Max() > 1
            && !verdict.Text!.Contains("mesh-independent yet") && !verdict.Text.Contains("the mesh moves the result"))
        {
            double worst = meshBands.Max();
            // The old leading sentence is removed so it is not followed by a contradicting mesh
            // sentence.
            verdict.Text = Regex.Replace(verdict.Text, @"^(Good enough for engineering use|Usable for trends and comparisons)\.\s*", "");
            // Above 3 % the tone drops to "not". Between 1 % and 3 % a "good" tone drops to
            // "trends": a worst band of 2.4 % reads "…by up to ±2.4 %".
            if (worst > 3)
            {
                tone = "not";
                verdict.Text = "Not mesh-independent yet: the mesh still moves the result by up to ±" + Fmt.F(worst, "0.#")
                    + " %; run on a finer mesh before you report it. " + verdict.Text;
            }
            else
            {
                if (tone == "good") tone = "trends";
                verdict.Text = "Usable for trends and comparisons: the mesh moves the result by up to ±" + Fmt.F(worst, "0.#")
                    + " %. " + verdict.Text;
            }
        }

        // Above the temperature limit: the verdict leads with it.
        if (NoValue.Obj(s, "heat", out var heatM)
            && heatM.TryGetProperty("margin_K", out var ms2) && ms2.ValueKind == JsonValueKind.Number && ms2.GetDouble() < 0)
        {
            tone = "bad";
            var tooMore = "Too hot: the hottest place is "
                + (Units.US(doc) ? Fmt.SigN(-ms2.GetDouble() * 1.8, 2) + " °F" : Fmt.SigN(-ms2.GetDouble(), 2) + " K")
                + " above your limit.";
            if (!verdict.Text!.StartsWith(tooMore)) verdict.Text = tooMore + " " + verdict.Text;
        }

        // Flow that came in through an outlet: the verdict leads with it.
        if (s.TryGetProperty("reversed_text", out var revN) && revN.ValueKind == JsonValueKind.String)
        {
            tone = "bad";
            // The reversed-flow text is put into display units, and it leads unless the verdict
            // already starts with it.
            var revCap = RunText.InUnits(revN.GetString(), Units.US(doc), s.TryGetProperty("pressure_drop", out _), runLiquid);
            if (!verdict.Text!.StartsWith(revCap)) verdict.Text = revCap + " " + verdict.Text;
        }

        // The speed check's own note leads the verdict; its level can lower the tone.
        if (s.TryGetProperty("speed", out var wash) && wash.ValueKind == JsonValueKind.Object
            && wash.TryGetProperty("text", out var washTx) && washTx.ValueKind == JsonValueKind.String)
        {
            var washLvl = wash.TryGetProperty("level", out var washL) && washL.ValueKind == JsonValueKind.String
                ? washL.GetString()! : "note";
            var washNote = RunText.InUnits(washTx.GetString(), Units.US(doc),
                s.TryGetProperty("pressure_drop", out _), runLiquid);
            // A "bad" level sets bad, and "warn" sets not unless it is already bad. Any other
            // level only lowers "good" to "trends".
            if (washLvl == "bad") tone = "bad";
            else if (washLvl == "warn" && tone != "bad") tone = "not";
            else if (tone == "good") tone = "trends";
            if (!verdict.Text!.StartsWith(washNote))
                // Replace the verdict's own first sentence so the note can lead without it arriving twice.
                verdict.Text = washNote + " "
                    + Regex.Replace(verdict.Text!,
                        @"^(Good enough for engineering use|Not valid for this flow.*?\(see the notes\)|A rough guide only.*?\(see the notes\))\.\s*", "");
        }

        // Cavitation: a warning leads the verdict; a note is added at its end.
        if (s.TryGetProperty("cavitation", out var cav) && cav.ValueKind == JsonValueKind.Object
            && cav.TryGetProperty("text", out var cavTx) && cavTx.ValueKind == JsonValueKind.String)
        {
            var cavLvl = cav.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.String
                ? lv.GetString()! : "note";
            var cavBody = cavTx.GetString()!;
            // A warning lowers the tone to "not", but never raises a "bad" one.
            if (cavLvl == "warn" && tone != "bad") tone = "not"; // Caution, not Good
            // When the cavitation record names no liquid, the head says "The liquid".
            string? cavLiq = cav.TryGetProperty("liquid", out var lq) && lq.ValueKind == JsonValueKind.String ? lq.GetString() : "liquid";
            if (cavLvl == "warn")
            {
                var head3 = "The " + cavLiq + " would cavitate in the real part: a rough guide only.";
                // Both removals clear sentences that the new head replaces: an earlier cavitation
                // head and a "Good enough" sentence at the start or after a full stop.
                var rest3 = Regex.Replace(verdict.Text!, @"A rough guide only: the \w+ would cavitate in the real part \(see the notes\)\.\s*", "");
                rest3 = Regex.Replace(rest3, @"(^|(?<=\. ))Good enough for engineering use\.\s*", "");
                // Idempotent on a recalled run: a saved summary keeps the head it was written with.
                if (!verdict.Text.StartsWith(head3)) verdict.Text = head3 + " " + cavBody + " " + rest3;
            }
            else if (!verdict.Text!.Contains(cavBody))
                verdict.Text = verdict.Text.TrimEnd() + " A caution about cavitation. " + cavBody;
        }

        // Each known tone gets its own colours. Any other tone, including null, gets the neutral
        // blue-grey pair.
        verdict.BackColor = tone == "bad" ? Color.FromArgb(253, 236, 234)
            : tone == "good" ? Color.FromArgb(232, 245, 233)
            : tone == "trends" ? Color.FromArgb(255, 248, 225)
            : tone == "not" ? Color.FromArgb(255, 243, 224)
            : Color.FromArgb(238, 243, 249);
        verdict.ForeColor = tone == "bad" ? Color.FromArgb(183, 28, 28)
            : tone == "good" ? Color.FromArgb(27, 94, 32)
            : tone == "trends" || tone == "not" ? Color.FromArgb(122, 69, 0)
            : Color.FromArgb(51, 64, 80);
        // The tooltip carries the residual wording only when a precision record exists.
        tip.SetToolTip(verdict, hasPrec ? SoloOneSource.ResidualWordsOf(cv) : null);

        // The AI checks get the finished verdict text, so they must run after every verdict change
        // above. A failure is only logged.
        try { AiReview.Result(aiRev, ResDir, r.JobFolder, s, verdict.Text, false, false); }
        catch (Exception ex) { Log.Write($"ai checks: {ex.Message}"); }

        // The compact verdict card: level word, one short line; the long saying stays a tooltip.
        VerdictCompact(tone, r.JobFolder, tip.GetToolTip(verdict));
        SectionsCompact();
        SoloChecksShown(r);
        // The first sentence runs up to the first "." or ":" followed by whitespace or the end.
        // "Good enough for engineering use. Cd settled" gives "Good enough for engineering use".
        var vFirst = Regex.Match(verdict.Text!, @"^.*?[.:](\s|$)").Value.Trim().TrimEnd('.', ':');
        // ✓ marks good and ⛔ marks bad. A null tone gets no symbol, and every other tone gets ⚠.
        verdictLine.Text = (tone == "good" ? "✓ " : tone == "bad" ? "⛔ " : tone == null ? "" : "⚠ ")
            + (vFirst.Length > 0 ? vFirst : verdict.Text);
        // The chip copies the line and colours, and its tooltip holds the full verdict. Chip()
        // draws it from these fields.
        chipText = verdictLine.Text; chipBack = verdict.BackColor; chipFore = verdict.ForeColor;

        chipTip = verdict.Text; Chip();

        // Each stage after the rendering is timed.
        var wVw = Stopwatch.StartNew();
        // The old viewers are disposed before the new 3D view is built, and any error while
        // disposing is ignored.
        try { viewer?.Dispose(); page?.Dispose(); meshViewer?.Dispose(); } catch { }
        // The ready flags and cached view JSON are reset so nothing treats a disposed control as
        // live.
        viewer = page = null; viewerReady = false; lastViewJson = null;
        meshViewer = null; meshReady = false; meshMode = false;
        Fill3d(view3dHost, r);
        // The elapsed times taken after each stage are subtracted pairwise to give each stage's
        // own milliseconds.
        var msV = wVw.ElapsedMilliseconds;

        // The study-quality page and its suggestions; a run made before v0.13 has neither.
        var qualityFile = Path.Combine(ResDir, "Quality.html");
        // The quality page is looked for under ResDir first, then under the job folder's results
        // directory.
        if (!File.Exists(qualityFile) && File.Exists(Path.Combine(r.JobFolder ?? "", "results", "Quality.html")))
            qualityFile = Path.Combine(r.JobFolder ?? "", "results", "Quality.html");
        qualityHost.Controls.Clear();
        if (File.Exists(qualityFile))
        {
            page = Web.Page(SoloEngineWords.InFile(qualityFile), FixFromPage, SoloFit, ColumnWheel);
            page.Dock = DockStyle.Fill;
            qualityHost.Controls.Add(page);
        }
        else
        {
            qualityHost.Controls.Add(new Label
            {
                Text = "This run was made before v0.13, so it has no study quality check and no improvement suggestions. Run it again for them.",
                AutoSize = true, Padding = new Padding(12), ForeColor = Ui.Note
            });
        }

        var msQ = wVw.ElapsedMilliseconds;
        StagesForRun();
        var msStages = wVw.ElapsedMilliseconds;
        // Measurement failures are logged so they do not stop the AI note and request set-up
        // below.
        try { MeasureForRun(); } catch (Exception ex) { Log.Write("measurements: " + ex); }
        loadTimes += $" · 3D view {msV} · quality {msQ - msV} · stages {msStages - msQ} · measure {wVw.ElapsedMilliseconds - msStages}";

        // The AI line: the run's own report, or the fixed template when AI is off.
        bool aiReport = UserSettings.Load().AiReports == "yes" && !SoloPlan.IsFree; // free tier is template-only
        aiNote.Text = SoloFree.ReportNote(aiReport,
            "Written by Claude from the run's numbers and pictures. Pictures sent to the AI show your part's shape. Your CAD model never leaves your PC.",
            "AI is off (Settings): written from a fixed template.");
        tip.SetToolTip(aiNote, aiReport ? "Written by Claude (Anthropic) from this run's numbers and pictures. Pictures sent to the AI show your part's shape. Your CAD model never leaves your PC." : null);
        // A pending request fills an empty brief and its chosen outputs.
        var pend = PendingRequest();
        // A pending request fills the brief only when the brief is empty or whitespace, so text
        // already typed is kept.
        if (pend != null && brief.Text.Trim().Length == 0)
        {
            try
            {
                using var rq = JsonDocument.Parse(File.ReadAllText(Path.Combine(pend, "request.json")));
                if (rq.RootElement.TryGetProperty("brief", out var b) && b.ValueKind == JsonValueKind.String)
                    brief.Text = b.GetString();
                if (rq.RootElement.TryGetProperty("presets", out var ps) && ps.ValueKind == JsonValueKind.Array)
                {
                    var asked = ps.EnumerateArray().Select(p => p.GetString()).ToList();
                    // Every chip is set from the request: checked if its Tag is listed in presets,
                    // unchecked otherwise.
                    foreach (var cb in chipButtons) cb.Checked = asked.Contains((string)cb.Tag);
                }
            }
            catch { }
        }
        // SetMaking gets the pending request, or null, before the outputs are listed.
        SetMaking(pend);
        ListOutputs();
    }
}
