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
    private sealed partial class jw {
        /// <summary>
        /// Adds the result tiles from the "heat" object of the run. Nothing is added when "heat" is
        /// missing or is not a JSON object.
        /// </summary>
        internal void eff() {
            JsonElement H;
            if (!s.TryGetProperty("heat", out H) || H.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            double? te = bvv(H, "t_amb_c");
            // A missing ambient falls back to 20 for the mean and margin text only. The steadiness
            // spread below still needs a real ambient value.
            double ta = te ?? 20;
            double? spread = null;
            JsonElement bands, band, sn;
            JsonElement df, dv, bb;
            // The out variable band is reused. It first holds the "T hot" percentage, then the
            // "hottest" object.
            if (hasPrec && prec.TryGetProperty("bands_pct", out bands) && bands.ValueKind == JsonValueKind.Object && bands.TryGetProperty("T hot", out band) && NoValue.Num(band) is { } bandPct && te.HasValue && H.TryGetProperty("hottest", out band) && bvv(band, "T_max_c") is { } hottestMax) {
                // The band percentage scales the rise above ambient. For example, 2 % with a
                // hottest of 80 and ambient of 20 gives 0.02 × 60 = 1.2 K.
                spread = bandPct / 100 * Math.Abs(hottestMax - ta);
            }
            if (H.TryGetProperty("hottest", out sn) && sn.ValueKind == JsonValueKind.Object && bvv(sn, "T_max_c") is { } hotMax) {
                double hot = hotMax;
                double? he = bvv(H, "limit_c");
                // Reaching the limit exactly does not count as over. With no limit there is never
                // an over state.
                bool over = he.HasValue && hot > he.Value;
                bool warm = H.TryGetProperty("warming", out bb) && bb.ValueKind == JsonValueKind.True;
                eev.Tile("Hottest: " + (NoValue.Str(sn, "label") ?? "the part"), efh(hot), null,
                    warm ? "still rising" : spread is { } sp ? "steady within " + efi(sp) : null, (bvv(sn, "T_avg_c") is double mean ? "its mean " + efh(mean) : "its mean: not available for this run") + (te.HasValue ? " · ambient " + efh(te.Value) : "") + (warm ? " · more heat goes in than comes out: the settled temperature is higher. Run longer" : ""), "hottest", over || warm);
                if (he.HasValue) {
                    // The margin is a temperature difference, so efi converts it without an
                    // offset.
                    eev.Tile("Margin to your limit", over ? efi(hot - he.Value, 3) + " over" : efi(he.Value - hot, 3), null, warm && !over ? "shrinking" : null, "limit " + efh(he.Value), null, over || warm);
                }
            }
            if (H.TryGetProperty("faces", out df) && df.ValueKind == JsonValueKind.Array) {
                // Only faces with a string mode other than "none" count as active.
                List<JsonElement> active = df.EnumerateArray().Where(x => x.TryGetProperty("mode", out JsonElement mode) && mode.ValueKind == JsonValueKind.String && mode.GetString() != "none").ToList();
                // A single active face is not listed separately, and at most five are shown. Each
                // listed face must carry a "label".
                if (active.Count > 1) {
                    foreach (JsonElement f in active.Take(5)) {
                        eev.Tile("  " + f.GetProperty("label").GetString(),
                            bvv(f, "T_max_c") is double faceMax ? efh(faceMax) : "–", null, null, (bvv(f, "heat_W") is double faceHeat ? "gives " + Fmt.SigN(faceHeat) + " W" : "") + (bvv(f, "T_avg_c") is double faceAvg ? " · mean " + efh(faceAvg) : "") + efg(f), null, false);
                    }
                }
            }
            if (H.TryGetProperty("solids", out dv) && dv.ValueKind == JsonValueKind.Array) {
                // At most eight solids are listed, and each needs a "label".
                foreach (JsonElement a in dv.EnumerateArray().Take(8)) {
                    string mat = a.TryGetProperty("material", out JsonElement matEl) && matEl.ValueKind == JsonValueKind.String ? matEl.GetString() : null;
                    eev.Tile("  " + a.GetProperty("label").GetString(), bvv(a, "T_max_c") is double solidMax ? efh(solidMax) : "–", null, null,
                        (bvv(a, "T_avg_c") is double solidAvg ? "mean " + efh(solidAvg) : "") + (bvv(a, "T_surface_c") is double surface ? " · surface " + efh(surface) : "")
                        + (bvv(a, "power_W") is { } p3 && p3 > 0 ? " · makes " + Fmt.SigN(p3) + " W" : "")
                        + (bvv(a, "heat_W") is double toFluid ? " · " + Fmt.SigN(toFluid) + " W to the fluid" : "")
                        + efg(a)
                        + (bvv(a, "to_room_W") is double toRoom ? " · " + Fmt.SigN(toRoom + (bvv(a, "sun_W") ?? 0)) + " W to the room" + (bvv(a, "sun_W") is double sun && sun > 0 ? " (" + Fmt.SigN(sun) + " W sun taken in)" : "") : "")
                        + (mat != null ? " · " + mat : ""), "material", false);
                }
            }
            if (H.TryGetProperty("openings", out JsonElement ops) && ops.ValueKind == JsonValueKind.Array) {
                // Only openings with positive mass flow and a temperature are kept. This is why
                // T_c.Value below cannot be null.
                List<JsonElement> flowing = ops.EnumerateArray().Where(o => bvv(o, "mass_kg_s") is > 0 && bvv(o, "T_c") is not null).ToList();
                foreach (JsonElement o in flowing.Take(4)) {
                    string name = o.TryGetProperty("label", out JsonElement labelEl) && labelEl.ValueKind == JsonValueKind.String ? labelEl.GetString() : "Outlet";
                    string range = bvv(o, "T_lo_c") is double lo && bvv(o, "T_hi_c") is double hi ? efh(lo) + " to " + efh(hi) + " across it" : "flow-weighted";
                    string mix = bvv(o, "mixing") is double mixing ? " · mixing " + Fmt.F(mixing, "0.00") + " (1 = even)" : "";
                    // The inlet temperature falls back to ambient. When both are missing, the
                    // phrase is left out.
                    string comes = (bvv(H, "T_in_c") ?? te) is double tin ? " · comes in at " + efh(tin) : "";
                    // The title depends on how many openings flow, not on the four shown.
                    eev.Tile(flowing.Count > 1 ? name + ": leaves at" : "The fluid leaves at", efh(bvv(o, "T_c").Value), null, null,
                        range + mix + comes, "outletMix", false);
                }
                // Gravity counts when it is true, or when it is a vector with any nonzero numeric
                // component. Flow is converted from kg/s to g/s, so 0.0025 becomes 2.5.
                if (H.TryGetProperty("gravity", out JsonElement grav) && (grav.ValueKind == JsonValueKind.True || (grav.ValueKind == JsonValueKind.Array && grav.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Number && x.GetDouble() != 0))) && bvv(H, "flow_out_kg_s") is { } flowOut && flowOut > 0) {
                    eev.Tile("Flow out", Fmt.SigN(flowOut * 1000) + " g/s", null, null, "with gravity on: includes what the warm fluid rising draws through" + SoloStillAirNote.Words(s), "natConv", false);
                }
            }
            // A heat input of magnitude 1e-9 W or less is treated as none. In that case neither
            // the heat-in tile nor the balance tile appears.
            if (bvv(H, "heat_in_W") is { } hin && Math.Abs(hin) > 1e-9) {
                bool rad = H.TryGetProperty("radiation", out JsonElement radEl) && radEl.ValueKind == JsonValueKind.True;
                eev.Tile("Heat in", Fmt.SigN(hin) + " W", null, null,
                    (bvv(H, "carried_out_W") is double carried ? Fmt.SigN(carried) + " W carried out with the flow" : "the heat carried out with the flow: not available for this run")
                    + (rad ? (bvv(H, "radiated_out_W") is { } rc ? " · " + (rc < 0 ? Fmt.SigN(-rc) + " W of radiation coming in" : Fmt.SigN(rc) + " W radiated out") : " · the radiated heat: not available for this run") : ""), "heatBalance", false);
                if (bvv(H, "balance_pct") is double bal) {
                    // Bands: below 0.1 reads "in = out", up to 5 counts as settled, and up to 10
                    // as nearly settled. Above 10 the wording depends on "warming", and only that
                    // case is highlighted.
                    eev.Tile("Heat balance", bal < 0.1 ? "in = out" : "within " + Fmt.F(bal, "0.#") + " %",
                        null, null, bal <= 5 ? "the heat has found its way out"
                        : bal <= 10 ? "nearly settled: the settled temperatures are slightly higher"
                        : H.TryGetProperty("warming", out JsonElement stillWarm) && stillWarm.ValueKind == JsonValueKind.True ? "not settled yet: let it run longer" : "more heat leaves than goes in: the temperatures shown are still falling (on the high side)", "heatBalance", bal > 10 && H.TryGetProperty("warming", out JsonElement stillWarm2) && stillWarm2.ValueKind == JsonValueKind.True);
                }
            }
        }

        internal string efg(JsonElement x) => bvv(x, "h_W_m2K") is double h
            ? " · h " + Fmt.SigN(us ? h * 0.17611 : h) + " " + (us ? "BTU/h·ft²·°F" : "W/m²·K") : "";

        internal string efh(double c) => Units.Show(Q.Temperature, c, us);

        /// <summary>
        /// This formats a difference, so it uses ×1.8 with no 32 offset. For example, 5 K shows 9
        /// °F.
        /// </summary>
        internal string efi(double k, int d = 2) => us ? Fmt.SigN(k * 1.8, d) + " °F" : Fmt.SigN(k, d) + " K";

        internal void efj(string a) {
            eev.Guard(() => PostWindow.Act?.Invoke(a, r.JobFolder));
        }
    }

    private sealed class jx {
        public JsonProperty p;

        /// <summary>
        /// A key ending in * matches by prefix, so "flow*" also matches "flow total". Other keys
        /// must match exactly.
        /// </summary>
        internal bool efk(string k)
            => k.EndsWith("*") ? p.Name.StartsWith(k.TrimEnd('*')) : p.Name == k;
    }

    private sealed class jy {
        public double totB;
        public Func<JsonProperty, bool> efl;

        internal bool efm(JsonProperty x) {
            // The threshold is the larger of 3 and totB + 1. With totB = 5, only entries above 6
            // qualify.
            return x.Name.StartsWith("flow ") && x.Name != "flow total"
                && NoValue.Num(x.Value) is { } n && n > Math.Max(3, totB + 1);
        }
    }

    private sealed class jz {
        public JsonProperty b;

        /// <summary>
        /// Substring(5) removes the five-character "flow " prefix, so b.Name must be at least that
        /// long.
        /// </summary>
        internal bool efn(JsonElement x) => x.GetProperty("name").GetString() == b.Name.Substring(5);
    }

    private sealed class kc {
        public string a;
        public jw efo;

        internal void efp() {
            Act?.Invoke(a, efo.r.JobFolder);
        }
    }

    private sealed class ki {
        public PostWindow efv;
        public string dir;
        public FlowLayoutPanel bar;
        public JsonElement rq;

        internal void efw(string text, Action a, bool on = true) {
            Button b = new()
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 2, 4, 0),
                Enabled = on
            };
            b.Click += (_, __) => a();
            bar.Controls.Add(b);
        }

        internal void efx() {
            // The folder path is quoted so that paths with spaces reach Explorer as one argument.
            SoloLaunch.Start("explorer.exe", "\"" + dir + "\"");
        }

        internal void efy() {
            // source.txt is optional. Without it the previous id is null.
            string src = File.Exists(Path.Combine(dir, "source.txt"))
                ? File.ReadAllText(Path.Combine(dir, "source.txt")).Trim() : null;
            efv.previousId = src;
            efv.previousBrief = PostWindow.RequestText(rq);
            // the same pages again: the kinds that were on carry over
            if (PostWindow.bvy(rq, "formats") == null && rq.ValueKind == JsonValueKind.Object && rq.TryGetProperty("formats", out JsonElement f)) {
                foreach (KeyValuePair<string, CheckBox> kv in efv.formats) {
                    // Every checkbox is set, so kinds not listed in the request end up unchecked.
                    kv.Value.Checked = f.EnumerateArray().Any(x => x.GetString() == kv.Key);
                }
            }
            efv.brief.Text = "";
            efv.brief.Focus();
            efv.make.Text = "Make it again";
            efv.aiNote.Text = "Say what should change; the rest stays as it was.";
        }
    }

    private sealed class kj {
        public TextBox box;
        public ki efz;

        internal void ega(object s, EventArgs e) {
            // A blank answer only refocuses the box. The trimmed text is what gets sent.
            if (box.Text.Trim().Length == 0) { box.Focus(); return; }
            efz.efv.Answer(efz.dir, box.Text.Trim());
        }
    }

    private sealed class kt {
        public PostWindow egj;
        public Panel host;

        internal void egk(object s, LinkLabelLinkClickedEventArgs e) => egj.tabs.SelectedIndex = 1;

        internal void egl()
        {
            // The tabs overhang the host by p on each side, plus one extra pixel at the top, so
            // their own edges are clipped. At p = 4 the bounds start at (-4, -5) and are 8 wider
            // and 9 taller than the host.
            int p = Ui.Px(4);
            egj.tabs.Bounds = new Rectangle(-p, -p - 1, host.ClientSize.Width + 2 * p,
                host.ClientSize.Height + 2 * p + 1);
        }

        internal void egm(object s, EventArgs e) => egl();

        internal void egn(object s, EventArgs e) => egj.StageTitles();

        internal void ego(object s, EventArgs e) => egj.StageControls();

        internal void egp(object s, EventArgs e) => egj.FitStrip();
    }

    private sealed class ku {
        public int k;
        public kt egq;

        internal void egr(object s, EventArgs e) => egq.egj.tabs.SelectedIndex = k;
    }

    private sealed partial class lb {
        public PostWindow ehc;
        public bool headFit;
        public SoloColumn r1;
        public TableLayoutPanel resBody;
        public TableLayoutPanel savedBox;
        public Button showV;
        public Button ren;
        public Button del;
        public Button makeTop;
        public Action ehd;
        public Action ehe;
        public Action ehf;
        public Func<Task> ehg;
        public Func<Task> ehh;
        public Action ehi;
        public Action ehj;
        public Action ehk;
        public Action ehl;
        public Action ehm;
        public Action ehn;
        public Action eho;
        public EventHandler ehp;

        internal void ehq(object s, EventArgs e) => ehc.Guard(ehr);

        internal void ehr() => ehc.OpenSection("checks", true);

        internal void ehs(object s, EventArgs e) {
            if (ehc.pathFile is not null && File.Exists(ehc.pathFile)) {
                PostWindow.OpenFile(ehc.pathFile);
            }
        }

        internal void eht(object s, ControlEventArgs e) {
            try {
                if (ehc.IsHandleCreated) {
                    // The call is deferred until the control change has finished. It is skipped
                    // before the handle exists, and errors are ignored.
                    ehc.BeginInvoke(new Action(ehc.Chip));
                }
            } catch { }
        }

        internal void ehu(object s, LayoutEventArgs e) {
            // Setting MaximumSize raises layout again. This flag stops the handler from
            // re-entering itself, and finally always clears it.
            if (headFit) return;
            headFit = true;
            try {
                // These have to wrap to the column they sit in, at every width it gets,
                // or the text runs off the right edge.
                int fit = r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal
                          - resBody.Margin.Horizontal - resBody.Padding.Horizontal;
                foreach (Label t in new[] { ehc.head, ehc.headSub, ehc.changed }) {
                    // Each label is kept at least 120 scaled pixels wide, even in a very narrow
                    // column.
                    int w = Math.Max(Ui.Px(120), fit - t.Margin.Horizontal);
                    // The size is written only when it changes, to avoid further layout passes.
                    if (t.MaximumSize.Width != w) {
                        t.MaximumSize = new Size(w, 0);
                    }
                }
            } finally {
                headFit = false;
            }
        }

        internal void ehv(object s, LayoutEventArgs e) {
            // Everything below is fitted to at least 240 scaled pixels.
            int fit = Math.Max(Ui.Px(240), r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal);
            ehc.FitMeasure(fit);
            ehc.FitParam(fit);
            PostWindow.WrapIn(ehc.aiRev, fit - ehc.aiRev.Padding.Horizontal - Ui.Px(24));
            if (ehc.verdict.MaximumSize.Width != fit) {
                ehc.verdict.MaximumSize = new Size(fit, 0);
                ehc.VerdictFit();
            }
            ehc.tiles.MaximumSize = new Size(fit, 0);
            // the card has to wrap to the same width the rest of the column is
            // inside, once a scrollbar is there
            ehc.FitNotes(r1.Width - SystemInformation.VerticalScrollBarWidth - r1.Padding.Horizontal
                         - resBody.Margin.Horizontal - resBody.Padding.Horizontal
                         - ehc.tiles.Margin.Horizontal - ehc.tiles.Padding.Horizontal);
            if (ehc.qualityHost.Width != fit) {
                ehc.qualityHost.Width = fit;
            }
            // The second column is fixed at 110, and the first gets the rest less 140, with a
            // minimum of 120. For example, a width of 400 gives 260.
            if (ehc.viewList.Width != fit && ehc.viewList.Columns.Count >= 2) {
                ehc.viewList.Width = fit;
                ehc.viewList.Columns[1].Width = Ui.Px(110);
                ehc.viewList.Columns[0].Width = Math.Max(Ui.Px(120), fit - Ui.Px(140));
            }
            foreach (object o in savedBox.Controls) {
                if (o is Label n) {
                    if (n.MaximumSize.Width != fit) {
                        n.MaximumSize = new Size(fit, 0);
                    }
                }
            }
        }

        internal void ehw(object s, EventArgs e) => ehc.Guard(ehx);

        internal void ehx() {
            // The same button both starts and finishes a pick.
            if (ehc.picking) {
                ehc.FinishPick();
                return;
            }
            ehc.StartPick();
        }

        internal void ehy(object s, EventArgs e) => ehc.StopPick("Cancelled: no cut made.");

        internal void ehz(object s, EventArgs e) => ehc.Guard(eia);

        internal void eia() => ehc.AddView(false);

        internal Task eic() => ehc.SavePicture(false);

        internal Task eie() => ehc.SavePicture(true);

        internal void eif(object s, LinkLabelLinkClickedEventArgs e) {
            if (ehc.lastPicture is not null) {
                PostWindow.OpenFile(ehc.lastPicture);
            }
        }

        internal void eig(object s, LinkLabelLinkClickedEventArgs e) {
            if (ehc.lastPicture is not null) {
                // /select opens the folder with the picture highlighted.
                SoloLaunch.Start("explorer.exe", "/select,\"" + ehc.lastPicture + "\"");
            }
        }

        internal void eii(object s, ItemCheckedEventArgs e) {
            try {
                // Checks set while the list is being filled are not saved.
                if (ehc.filling) return;
                if (e.Item?.Tag is not PostWindow.SavedView v) return;
                v.Star = e.Item.Checked;
                // A newly starred view with no order goes after the highest existing one. For
                // example, orders 0, 2 and 3 give 4.
                if (v.Star && v.Order == 0) {
                    v.Order = ehc.Store.Views.Max(x => x.Order) + 1;
                }
                ehc.SaveStore();
                // eij runs after this check event has finished.
                ehc.BeginInvoke(new Action(eij));
            } catch (Exception ex) {
                Log.Write("tick view: " + ex);
            }
        }
    }
}
