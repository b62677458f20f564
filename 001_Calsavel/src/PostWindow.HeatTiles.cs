/*
 * Turns the "heat" object of the run summary into result tiles, and handles a set of the window's
 * layout, picture, view and report events. AddTempTiles reads the sections in a fixed order:
 * hottest spot, margin to the limit, faces, solids, outlets, flow, heat in and balance. Each
 * section adds tiles through Tile, and every number comes from a NoBand lookup that yields a
 * nullable double. HeatCoef, TempText and TempDiff format values in metric or US units, depending
 * on the shared us flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Adds nothing when the summary has no "heat" object. Any missing value drops only its own
    /// text or tile.
    /// </summary>
    void AddTempTiles() {
        JsonElement H;
        if (!runSummary.TryGetProperty("heat", out H) || H.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        double? te = NoBand(H, "t_amb_c");
        // The 20 fallback never reaches the text: the ambient part is shown only when te has a
        // value.
        double ta = te ?? 20;
        double? spread = null;
        JsonElement bands, band, sn;
        JsonElement df, dv, bb;
        // The spread is the "T hot" band percent of the rise above ambient. With a band of 2, a
        // hottest of 80 and an ambient of 20: 2 / 100 × 60 = 1.2 K.
        if (hasPrec && prec.TryGetProperty("bands_pct", out bands) && bands.ValueKind == JsonValueKind.Object && bands.TryGetProperty("T hot", out band) && NoValue.Num(band) is { } bandPct && te.HasValue && H.TryGetProperty("hottest", out band) && NoBand(band, "T_max_c") is { } hottestMax) {
            spread = bandPct / 100 * Math.Abs(hottestMax - ta);
        }
        if (H.TryGetProperty("hottest", out sn) && sn.ValueKind == JsonValueKind.Object && NoBand(sn, "T_max_c") is { } hotMax) {
            double hot = hotMax;
            double? he = NoBand(H, "limit_c");
            // Over only with a limit and a hottest strictly above it.
            bool over = he.HasValue && hot > he.Value;
            bool warm = H.TryGetProperty("warming", out bb) && bb.ValueKind == JsonValueKind.True;
            // "still rising" wins over the steady spread. The tile is flagged when over the limit
            // or still warming.
            Tile("Hottest: " + (NoValue.Str(sn, "label") ?? "the part"), TempText(hot), null,
                warm ? "still rising" : spread is { } sp ? "steady within " + TempDiff(sp) : null, (NoBand(sn, "T_avg_c") is double mean ? "its mean " + TempText(mean) : "its mean: not available for this run") + (te.HasValue ? " · ambient " + TempText(te.Value) : "") + (warm ? " · more heat goes in than comes out: the settled temperature is higher. Run longer" : ""), "hottest", over || warm);
            if (he.HasValue) {
                // Always shows a positive difference. With hot 85 and limit 80, 5 goes to
                // TempDiff, followed by " over". A margin is "shrinking" only while warming and
                // not yet over.
                Tile("Margin to your limit", over ? TempDiff(hot - he.Value, 3) + " over" : TempDiff(he.Value - hot, 3), null, warm && !over ? "shrinking" : null, "limit " + TempText(he.Value), null, over || warm);
            }
        }
        if (H.TryGetProperty("faces", out df) && df.ValueKind == JsonValueKind.Array) {
            // Faces whose mode is missing, not a string or "none" are left out.
            List<JsonElement> active = df.EnumerateArray().Where(x => x.TryGetProperty("mode", out JsonElement mode) && mode.ValueKind == JsonValueKind.String && mode.GetString() != "none").ToList();
            // Per-face tiles appear only when two or more faces are active, and then for at most
            // five of them.
            if (active.Count > 1) {
                foreach (JsonElement f in active.Take(5)) {
                    Tile("  " + f.GetProperty("label").GetString(),
                        NoBand(f, "T_max_c") is double faceMax ? TempText(faceMax) : "–", null, null, (NoBand(f, "heat_W") is double faceHeat ? "gives " + Fmt.SigN(faceHeat, 3) + " W" : "") + (NoBand(f, "T_avg_c") is double faceAvg ? " · mean " + TempText(faceAvg) : "") + HeatCoef(f), null, false);
                }
            }
        }
        if (H.TryGetProperty("solids", out dv) && dv.ValueKind == JsonValueKind.Array) {
            // At most eight solids get a tile. The room figure adds sun_W to to_room_W, so 10 and
            // 3 give "13 W to the room (3 W sun taken in)".
            foreach (JsonElement a in dv.EnumerateArray().Take(8)) {
                string mat = a.TryGetProperty("material", out JsonElement matEl) && matEl.ValueKind == JsonValueKind.String ? matEl.GetString() : null;
                Tile("  " + a.GetProperty("label").GetString(), NoBand(a, "T_max_c") is double solidMax ? TempText(solidMax) : "–", null, null,
                    (NoBand(a, "T_avg_c") is double solidAvg ? "mean " + TempText(solidAvg) : "") + (NoBand(a, "T_surface_c") is double surface ? " · surface " + TempText(surface) : "")
                    + (NoBand(a, "power_W") is { } p3 && p3 > 0 ? " · makes " + Fmt.SigN(p3, 3) + " W" : "")
                    + (NoBand(a, "heat_W") is double toFluid ? " · " + Fmt.SigN(toFluid, 3) + " W to the fluid" : "")
                    + HeatCoef(a)
                    + (NoBand(a, "to_room_W") is double toRoom ? " · " + Fmt.SigN(toRoom + (NoBand(a, "sun_W") ?? 0), 3) + " W to the room" + (NoBand(a, "sun_W") is double sun && sun > 0 ? " (" + Fmt.SigN(sun, 3) + " W sun taken in)" : "") : "")
                    + (mat != null ? " · " + mat : ""), "material", false);
            }
        }
        if (H.TryGetProperty("openings", out JsonElement ops) && ops.ValueKind == JsonValueKind.Array) {
            // A null mass flow fails the "> 0" pattern, so only openings with positive flow and a
            // temperature remain. This makes T_c.Value below non-null.
            List<JsonElement> flowing = ops.EnumerateArray().Where(o => NoBand(o, "mass_kg_s") is > 0 && NoBand(o, "T_c") is not null).ToList();
            foreach (JsonElement o in flowing.Take(4)) {
                string name = o.TryGetProperty("label", out JsonElement labelEl) && labelEl.ValueKind == JsonValueKind.String ? labelEl.GetString() : "Outlet";
                string range = NoBand(o, "T_lo_c") is double lo && NoBand(o, "T_hi_c") is double hi ? TempText(lo) + " to " + TempText(hi) + " across it" : "flow-weighted";
                string mix = NoBand(o, "mixing") is double mixing ? " · mixing " + Fmt.F(mixing, "0.00") + " (1 = even)" : "";
                // The inlet temperature falls back to the ambient when T_in_c is absent.
                string comes = (NoBand(H, "T_in_c") ?? te) is double tin ? " · comes in at " + TempText(tin) : "";
                // The title names each opening only when more than one is flowing.
                Tile(flowing.Count > 1 ? name + ": leaves at" : "The fluid leaves at", TempText(NoBand(o, "T_c").Value), null, null,
                    range + mix + comes, "outletMix", false);
            }
            // Gravity counts as on when it is true, or an array holding any non-zero number. Flow
            // converts kg/s to g/s, so 0.0025 shows as 2.5 g/s.
            if (H.TryGetProperty("gravity", out JsonElement grav) && (grav.ValueKind == JsonValueKind.True || (grav.ValueKind == JsonValueKind.Array && grav.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Number && x.GetDouble() != 0))) && NoBand(H, "flow_out_kg_s") is { } flowOut && flowOut > 0) {
                Tile("Flow out", Fmt.SigN(flowOut * 1000, 3) + " g/s", null, null, "with gravity on: includes what the warm fluid rising draws through" + SoloStillAirNote.Words(runSummary), "natConv", false);
            }
        }
        // Heat tiles are skipped when the heat in is zero, within 1e-9 W.
        if (NoBand(H, "heat_in_W") is { } hin && Math.Abs(hin) > 1e-9) {
            bool rad = H.TryGetProperty("radiation", out JsonElement radEl) && radEl.ValueKind == JsonValueKind.True;
            // A negative radiated_out_W is shown as radiation coming in: -4 becomes "4 W of
            // radiation coming in".
            Tile("Heat in", Fmt.SigN(hin, 3) + " W", null, null,
                (NoBand(H, "carried_out_W") is double carried ? Fmt.SigN(carried, 3) + " W carried out with the flow" : "the heat carried out with the flow: not available for this run")
                + (rad ? (NoBand(H, "radiated_out_W") is { } rc ? " · " + (rc < 0 ? Fmt.SigN(-rc, 3) + " W of radiation coming in" : Fmt.SigN(rc, 3) + " W radiated out") : " · the radiated heat: not available for this run") : ""), "heatBalance", false);
            if (NoBand(H, "balance_pct") is double bal) {
                // Below 0.1 it reads "in = out". Up to 5 counts as settled, up to 10 as nearly
                // settled, and above that the text depends on warming. For example, 7 gives
                // "nearly settled". The tile is flagged only above 10 while still warming.
                Tile("Heat balance", bal < 0.1 ? "in = out" : "within " + Fmt.F(bal, "0.#") + " %",
                    null, null, bal <= 5 ? "the heat has found its way out"
                    : bal <= 10 ? "nearly settled: the settled temperatures are slightly higher"
                    : H.TryGetProperty("warming", out JsonElement stillWarm) && stillWarm.ValueKind == JsonValueKind.True ? "not settled yet: let it run longer" : "more heat leaves than goes in: the temperatures shown are still falling (on the high side)", "heatBalance", bal > 10 && H.TryGetProperty("warming", out JsonElement stillWarm2) && stillWarm2.ValueKind == JsonValueKind.True);
            }
        }
    }

    /// <summary>
    /// 0.17611 turns W/m²·K into BTU/h·ft²·°F, so an h of 10 is shown as about 1.76.
    /// </summary>
    string HeatCoef(JsonElement x) => NoBand(x, "h_W_m2K") is double h
        ? " · h " + Fmt.SigN(us ? h * 0.17611 : h, 3) + " " + (us ? "BTU/h·ft²·°F" : "W/m²·K") : "";

    string TempText(double c) => Units.Show(Q.Temperature, c, us);

    /// <summary>
    /// Takes a difference, so only the 1.8 factor applies and no 32 offset: 5 K shows as 9 °F.
    /// </summary>
    string TempDiff(double k, int d = 2) => us ? Fmt.SigN(k * 1.8, d) + " °F" : Fmt.SigN(k, d) + " K";

    // A tile's action, sent to the handler of the run's job folder.
    void ActOn(string a) {
        // Does nothing when no handler is set on Act.
        Guard(() => PostWindow.Act?.Invoke(a, run.JobFolder));
    }

    // "Change it…" of a made report: the same request again, with the box for what should change.
    void ChangeReport(string dir) {
        JsonElement rq = default;
        // If reading or parsing fails, rq stays default, and its ValueKind is not Object.
        try { using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "request.json"))); rq = d.RootElement.Clone(); }
        catch { }
        string src = File.Exists(Path.Combine(dir, "source.txt"))
            ? File.ReadAllText(Path.Combine(dir, "source.txt")).Trim() : null;
        // Stays null when the folder has no source.txt.
        previousId = src;
        previousBrief = PostWindow.RequestText(rq);
        // the same pages again: the kinds that were on carry over
        if (NoValue.Str(rq, "formats") == null && rq.ValueKind == JsonValueKind.Object && rq.TryGetProperty("formats", out JsonElement f)) {
            foreach (KeyValuePair<string, CheckBox> kv in formats) {
                kv.Value.Checked = f.EnumerateArray().Any(x => x.GetString() == kv.Key);
            }
        }
        // The brief is emptied so that it takes only what should change; the earlier text travels
        // in previousBrief.
        brief.Text = "";
        brief.Focus();
        make.Text = "Make it again";
        aiNote.Text = "Say what should change; the rest stays as it was.";
    }

    // The results column's pieces the handlers below fit (set by BuildStages).
    TableLayoutPanel resBody = null!, savedBox = null!;

    void AlarmLine_Click(object? s, EventArgs e) => Guard(() => OpenSection("checks", true));

    void PathPic_Click(object? s, EventArgs e) {
        if (pathFile is not null && File.Exists(pathFile)) {
            PostWindow.OpenFile(pathFile);
        }
    }

    void AiRev_ControlAdded(object? s, ControlEventArgs e) {
        try {
            if (IsHandleCreated) {
                // Chip is deferred until the add has finished, and only once the window has a
                // handle. Any failure to post it is ignored.
                BeginInvoke(new Action(Chip));
            }
        } catch { }
    }

    /// <summary>
    /// The caller-owned flag makes a nested call return at once, for instance one raised by the
    /// layout that the MaximumSize changes start. The finally block clears the flag even on
    /// failure.
    /// </summary>
    void FitHead(SoloColumn r1, ref bool headFit) {
        if (headFit) return;
        headFit = true;
        try {
            // These have to wrap to the column they sit in, at every width it gets,
            // or the text runs off the right edge.
            int fit = r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal
                      - resBody.Margin.Horizontal - resBody.Padding.Horizontal;
            foreach (Label t in new[] { head, headSub, changed }) {
                // Each label keeps at least 120 scaled pixels, however narrow the column gets.
                int w = Math.Max(Ui.Px(120), fit - t.Margin.Horizontal);
                if (t.MaximumSize.Width != w) {
                    t.MaximumSize = new Size(w, 0);
                }
            }
        } finally {
            headFit = false;
        }
    }

    void KeepColumnWidth(SoloColumn r1) {
        // The working width never falls below 240 scaled pixels, whatever the column's size.
        int fit = Math.Max(Ui.Px(240), r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal);
        FitMeasure(fit);
        FitParam(fit);
        PostWindow.WrapIn(aiRev, fit - aiRev.Padding.Horizontal - Ui.Px(24));
        // The verdict is re-fitted only when its width really changes, which avoids needless
        // layout passes.
        if (verdict.MaximumSize.Width != fit) {
            verdict.MaximumSize = new Size(fit, 0);
            VerdictFit();
        }
        tiles.MaximumSize = new Size(fit, 0);
        // the card has to wrap to the same width the rest of the column is
        // inside, once a scrollbar is there
        FitNotes(r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal
                     - resBody.Margin.Horizontal - resBody.Padding.Horizontal
                     - tiles.Margin.Horizontal - tiles.Padding.Horizontal);
        if (qualityHost.Width != fit) {
            qualityHost.Width = fit;
        }
        // The second column is fixed at 110, and the first takes the rest less 140, at least 120.
        // A fit of 500 gives 360.
        if (viewList.Width != fit && viewList.Columns.Count >= 2) {
            viewList.Width = fit;
            viewList.Columns[1].Width = Ui.Px(110);
            viewList.Columns[0].Width = Math.Max(Ui.Px(120), fit - Ui.Px(140));
        }
        // Only labels in the saved box are resized; other controls keep their size.
        foreach (object o in savedBox.Controls) {
            if (o is Label n) {
                if (n.MaximumSize.Width != fit) {
                    n.MaximumSize = new Size(fit, 0);
                }
            }
        }
    }

    void PickBtn_Click(object? s, EventArgs e) => Guard(() => {
        // The same button starts a pick, and while picking it finishes the pick.
        if (picking) {
            FinishPick();
            return;
        }
        StartPick();
    });

    void PickCancel_Click(object? s, EventArgs e) => StopPick("Cancelled: no cut made.");

    void SaveView_Click(object? s, EventArgs e) => Guard(() => AddView(false));

    /// <summary>
    /// Passes false to SavePicture, while the copy handler passes true.
    /// </summary>
    async void SavePng_Click(object? s, EventArgs e) => await SavePicture(false);

    async void CopyPicture_Click(object? s, EventArgs e) => await SavePicture(true);

    void PicOpen_LinkClicked(object? s, LinkLabelLinkClickedEventArgs e) {
        if (lastPicture is not null) {
            PostWindow.OpenFile(lastPicture);
        }
    }

    void PicFolder_LinkClicked(object? s, LinkLabelLinkClickedEventArgs e) {
        if (lastPicture is not null) {
            // Explorer's /select switch opens the folder with the picture selected.
            SoloLaunch.Start("explorer.exe", "/select,\"" + lastPicture + "\"");
        }
    }

    void ViewList_ItemChecked(object? s, ItemCheckedEventArgs e) {
        try {
            // Returns while filling is set, so a check made while the list is being filled saves
            // nothing.
            if (filling) return;
            if (e.Item?.Tag is not PostWindow.SavedView v) return;
            v.Star = e.Item.Checked;
            if (v.Star && v.Order == 0) {
                // A newly starred view with no order goes after the highest: orders 1 and 3 give
                // 4.
                v.Order = Store.Views.Max(x => x.Order) + 1;
            }
            SaveStore();
            // The report's list follows once this check event has finished.
            BeginInvoke(new Action(FillTray));
        } catch (Exception ex) {
            // Errors are logged and not rethrown, so a failed tick leaves the list as it is.
            Log.Write("tick view: " + ex);
        }
    }
}
