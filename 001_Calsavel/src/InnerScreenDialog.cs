/*
 * Builds a modal dialog that edits one porous screen on a work plane of a part, and returns it as
 * Result, as Removed, or as a Draft with WantsPick set. The constructor flags each plane whose cut
 * misses the fluid, fills the plane list, and restores values from a draft, the current screen or
 * blanks. Each edit runs Note, which calls Now to check the controls and build an InnerScreen,
 * then shows the pressure drops that screen implies. The datasheet table is parsed by PointsNow
 * both for Now and for the curve's Paint. The measure link closes the dialog so the caller can
 * take a face pick and reopen it with that draft and the picked face, which TakeHoles then
 * measures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;
using Calsavel.CadShape;

namespace Calsavel {
    // An inner screen: a filter or a perforated plate that sits where a work plane cuts the
    // flow and is not a body. What the fluid loses is the screen's resistance, whichever way
    // it passes.
    public sealed class InnerScreenDialog : PanelForm {
        /// <summary>
        /// The order matches the items of the mode combo, so a mode's index here is its combo
        /// index; Vis relies on 0 being the datasheet, 1 the plate and 2 the screen.
        /// </summary>
        static readonly string[] Modes = { "datasheet", "plate", "screen" };

        readonly ComboBox plane, mode;
        readonly TextBox table = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, AccessibleName = "Datasheet points" };
        readonly Panel curve = new Panel { Margin = new Padding(Ui.Px(8), 0, 0, 0) };
        readonly TextBox open = new TextBox(), hole = new TextBox(), thick = new TextBox();
        readonly Label tableL = new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(440), 0) };
        readonly Label note = new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(440), 0), Padding = new Padding(0, Ui.Px(4), 0, 0) };
        readonly Label cutL = new Label { AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
        readonly Label err = new Label { AutoSize = true, ForeColor = Card.Bad, MaximumSize = new Size(Ui.Px(440), 0) };
        readonly FlowLayoutPanel sheet = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        readonly FlowLayoutPanel openRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        Label holeL, holeU, thickL, thickU;
        /// <summary>
        /// Names of planes whose cut with the fluid came back null; filled once in the constructor
        /// before the plane list is built, and never changed after.
        /// </summary>
        readonly HashSet<string> missing = new HashSet<string>();
        readonly bool us, liquid;
        readonly double rho, nu;
        readonly string medium;
        /// <summary>
        /// Set only by a successful OK.
        /// </summary>
        public InnerScreen Result;
        public bool Removed;
        public bool WantsPick;
        /// <summary>
        /// Filled when the measure link is clicked, so the values typed so far survive the round
        /// trip through the face pick.
        /// </summary>
        public InnerScreen Draft;
        public string LastMeasure = "";
        /// <summary>
        /// Planes that already carry a screen or a fan, as passed by the caller; OK refuses them.
        /// </summary>
        readonly List<string> taken;
        List<string> planeNames;
        LinkLabel measureLink;
        /// <summary>
        /// Stays null until a measurement succeeds; Note then puts it in front of the plate's text.
        /// </summary>
        string measured;
        Button okBtn;
        /// <summary>
        /// Kept as a delegate so TestOk can run the same checks as the OK button.
        /// </summary>
        Action okAction;

        public InnerScreenDialog(PartDocument doc, InnerScreen cur, Study st, string preselect = null,
            List<string> takenPlanes = null, InnerScreen draft = null, object pickedFace = null) {
            taken = takenPlanes ?? new List<string>();
            us = st.US;
            // Used when the study has no flow settings.
            rho = st.Flow?.Rho ?? 1.204; nu = st.Flow?.Nu ?? 1.516e-05;
            // A density of 500 or more counts as a liquid, which changes the pressure unit and the
            // sample velocities in Note.
            liquid = rho >= 500;
            medium = string.IsNullOrEmpty(st.Flow?.Medium) ? (liquid ? "the liquid" : "air") : st.Flow.Medium;
            Text = "Calsavel: Porous screen inside the part";
            Font = new Font("Segoe UI", 9);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false; ShowIcon = ShowInTaskbar = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; BackColor = Card.Bg;
            Ui.AsPanel(this, "Porous screen inside the part", true, null, true);
            var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(Ui.Px(14)) };
            var intro = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0), ForeColor = Card.Ink, Padding = new Padding(0, 0, 0, Ui.Px(8)) };
            intro.Text = "A filter, a perforated plate or a grille that is not drawn as a body: it sits where a work plane cuts the flow and fills the passage there. A STEP file carries no work planes, so a screen cannot be placed inside a STEP part. The flow loses pressure by the screen's resistance, whichever way it passes.";
            t.Controls.Add(intro, 0, 0); t.SetColumnSpan(intro, 2);
            var planes = doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>().ToList();
            planeNames = planes.Select(w => w.Name).ToList();
            // Planes that are not coordinate-system elements; a plane whose flag cannot be read
            // counts as its own. Only these can be chosen by default, though every plane is
            // listed.
            var own = new HashSet<string>(planes.Where(w => { try { return !w.IsCoordinateSystemElement; } catch { return true; } }).Select(w => w.Name));
            bool Selectable(string n) { return own.Contains(n) && !missing.Contains(n) && !taken.Contains(n); }
            string SelectedPlane() { return plane.SelectedIndex < 0 ? null : planeNames[plane.SelectedIndex]; }
            // Previews the cut on the chosen plane, using a throwaway InnerFan with Sign 1 so that
            // the fan's geometry code can find the section.
            void ShowCut() { string w0 = SelectedPlane(); if (w0 == null) return;
                if (missing.Contains(w0)) { cutL.Text = "This plane does not cross the fluid region: choose another, or move it across the duct in CadShape."; cutL.ForeColor = Card.Bad; FanPreview.Clear(doc); }
                else { var fo = new InnerFan { Plane = w0, Sign = 1 };
                    var cu = FanPreview.CutOf(doc, fo, st.Fluid); var th = InnerFans.Geometry(doc, fo);
                    // With no geometry the count is 0, so the note about several passages is not
                    // shown.
                    int n = th == null ? 0 : FanPreview.Section(doc, th.Value.Item1, th.Value.Item2, st.Fluid).Count;
                    cutL.ForeColor = Ui.Note;
                    // The area is converted from m² to in² (× 1550.0031) or to cm² (× 1e4), with
                    // two decimals at most.
                    cutL.Text = cu == null ? "" : "Fills the passage there: " + (us ? cu.A * 1550.0031 : cu.A * 1e4).ToString("0.##", CultureInfo.InvariantCulture) + " " + (us ? "in²" : "cm²")
                        + (n > 1 ? $" (the plane cuts {n} passages: the one nearest to the plane's origin is used)" : "");
                    FanPreview.ShowOutline(doc, w0);
                }
            }
            // Each plane is tested once here, so later checks read the set and do not cut the part
            // again.
            foreach (var nm in planeNames)
                if (FanPreview.CutOf(doc, new InnerFan { Plane = nm }, st.Fluid) == null) missing.Add(nm);
            plane = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(300), AccessibleName = "Work plane" };
            plane.Items.AddRange(planeNames.Select(nm => (object)(missing.Contains(nm) ? nm + "   (does not cross the flow)"
                : taken.Contains(nm) ? nm + "   (has a screen or a fan already)" : nm)).ToArray());
            // A preselected plane wins over the draft's, which wins over the current screen's.
            var sel = preselect ?? draft?.Plane ?? cur?.Plane;
            if (sel != null && planeNames.Contains(sel)) plane.SelectedIndex = planeNames.IndexOf(sel);
            else { var first = planeNames.FirstOrDefault(Selectable); plane.SelectedIndex = first != null ? planeNames.IndexOf(first) : -1; }
            plane.SelectedIndexChanged += (s, e) => ShowCut();
            // The preview is cleared however the dialog closes.
            FormClosed += (s, e) => FanPreview.Clear(doc);
            var pr = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            pr.Controls.Add(plane); pr.Controls.Add(cutL);
            t.Controls.Add(L("Work plane:"), 0, 1); t.Controls.Add(pr, 1, 1);
            mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(340), AccessibleName = "Resistance" };
            mode.Items.AddRange(new object[] { "From its datasheet: pressure drops at face velocities", "A perforated plate: its open area", "A woven wire screen: its open area" });
            var col = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            col.Controls.Add(mode);
            table.Size = new Size(Ui.Px(150), Ui.Px(84));
            curve.Size = new Size(Ui.Px(260), Ui.Px(84)); curve.Paint += Paint;
            tableL.Text = $"One point per line: the face velocity ({PorousLaw.VUnit(us)}), then the pressure drop ({PorousLaw.PUnit(us, liquid)}). Paste from the datasheet or a spreadsheet.";
            var pte = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            pte.Controls.Add(table); pte.Controls.Add(curve);
            sheet.Controls.Add(tableL); sheet.Controls.Add(pte); col.Controls.Add(sheet);
            foreach (var b in new[] { open, hole, thick }) { b.Width = Ui.Px(52); b.TextChanged += (s, e) => Note(); }
            holeL = L("holes"); holeU = L(us ? "in" : "mm"); thickL = L("plate"); thickU = L(us ? "in thick" : "mm thick");
            open.AccessibleName = "Open area"; hole.AccessibleName = "Hole diameter"; thick.AccessibleName = "Plate thickness";
            openRow.Controls.AddRange(new Control[] { L("Open area"), open, L(""), holeL, hole, holeU, thickL, thick, thickU });
            col.Controls.Add(openRow);
            var meas = new LinkLabel { Text = "Measure a face with holes in the 3D view ›", AutoSize = true,
                Margin = new Padding(Ui.Px(2), Ui.Px(2), 0, Ui.Px(2)) };
            // Saves the current values even when they do not pass Now, falling back to an empty
            // plate. The mode is forced to plate and the dialog closes with Cancel, so the caller
            // must look at WantsPick to tell this from a real cancel.
            meas.LinkClicked += (s, e) => {
                string why0;
                Draft = Now(out why0) ?? new InnerScreen { Mode = "plate" };
                Draft.Mode = "plate";
                Draft.Plane = plane.SelectedIndex >= 0 ? planeNames[plane.SelectedIndex] : null;
                WantsPick = true; DialogResult = DialogResult.Cancel; Close(); };
            measureLink = meas;
            col.Controls.Add(meas);
            col.Controls.Add(note);
            t.Controls.Add(L("Resistance:"), 0, 2); t.Controls.Add(col, 1, 2);
            t.Controls.Add(err, 1, 3);
            // A draft wins over the current screen; with neither, the fields start from a new
            // InnerScreen.
            var from = draft ?? cur ?? new InnerScreen();
            // An unknown or null mode gives index -1, which becomes 0, the datasheet.
            mode.SelectedIndex = Math.Max(0, Array.IndexOf(Modes, from.Mode ?? "datasheet"));
            // Stored points are shown in the project's units with four significant figures; the
            // spaces that Fmt.SigN may insert are removed, so that PointsNow, which splits on
            // spaces, reads each number whole.
            table.Text = string.Join("\r\n", PorousLaw.Points(from.Points).Select(x =>
                Fmt.SigN(PorousLaw.VOut(x.Item1, us), 4).Replace(" ", "") + "\t" + Fmt.SigN(x.Item2 * PorousLaw.PK(us, liquid), 4).Replace(" ", "")));
            // Kept so that an unchanged table saves the stored points exactly, not the four-figure
            // rounding shown in the box.
            var shownTable = table.Text;
            var storedPoints = from.Points ?? "";
            open.Text = Fmt.Sig4(from.Open);
            hole.Text = Units.Box(Q.SmallLength, from.HoleMm / 1000.0, us);
            thick.Text = Units.Box(Q.SmallLength, from.ThickMm / 1000.0, us);
            // These two handlers are attached after the initial values are set; the explicit Vis
            // and Note calls then bring the form in line with them once.
            table.TextChanged += (s, e) => { Note(); curve.Invalidate(); };
            mode.SelectedIndexChanged += (s, e) => { Vis(); Note(); };
            Vis(); Note();
            // The measured hole reading, when this form opens because of such a reading.
            if (pickedFace != null) LastMeasure = TakeHoles(pickedFace);
            else if (draft != null) err.Text = "No face was clicked: the values are as they were.";

            var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Tag = "calsavel:bar" };
            var ok = new Button { Text = "OK", AutoSize = true };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var rm = new Button { Text = "Remove the screen", AutoSize = true, Visible = cur != null };
            Card.AsPrimary(ok); Card.AsSecondary(cancel); Card.AsSecondary(rm);
            bar.Controls.AddRange(new Control[] { ok, cancel, rm });
            t.Controls.Add(bar, 0, 4); t.SetColumnSpan(bar, 2);
            okAction = () => {
                if (plane.SelectedIndex < 0) { err.Text = "Choose a work plane."; return; }
                if (missing.Contains(planeNames[plane.SelectedIndex])) { err.Text = "Not saved: this plane does not cross the fluid region."; return; }
                // One screen or fan per plane: the message asks the user to combine both
                // resistances in one screen instead.
                if (taken.Contains(planeNames[plane.SelectedIndex])) { err.Text = "Not saved: this plane already carries a porous screen or a fan. Give one screen the resistance of both, or place a second work plane."; return; }
                string why; var s = Now(out why);
                if (s == null) { err.Text = why; return; }
                // An untouched table in datasheet mode keeps the stored points as they were.
                if (table.Text == shownTable && s.Mode == "datasheet") s.Points = storedPoints;
                s.Plane = planeNames[plane.SelectedIndex]; Result = s; DialogResult = DialogResult.OK; Close(); };
            ok.Click += (s, e) => okAction();
            rm.Click += (s, e) => { Removed = true; DialogResult = DialogResult.OK; Close(); };
            // With no accept button, Enter does not press OK, so Enter in the datasheet box only
            // adds a line.
            CancelButton = cancel; AcceptButton = null;
            Controls.Add(t);
            // No own plane at all is read as a STEP part; otherwise the user is only asked to pick
            // one.
            if (plane.SelectedIndex < 0 && draft == null) err.Text = own.Count == 0 ? "A STEP file carries no work planes, so there is none to put the screen on."
                : "Choose the work plane the screen sits on.";
            okBtn = ok;
            // Exceptions from keeping the form on screen or from the preview are swallowed, so the
            // dialog still opens.
            Shown += (s, e) => { try { Ui.KeepOnScreen(this); ShowCut(); } catch {} };
        }

        /// <summary>
        /// Runs the OK checks and reports the outcome as text instead of showing it.
        /// </summary>
        public string TestOk() {
            okAction();
            if (Result == null) return "not saved: " + err.Text;
            return "saved " + Result.Plane;
        }

        // Measures a face the user clicks in the 3D view, and fills the hole fields.
        public string TakeHoles(object face) {
            // This local shadows the error label, hence this.err below.
            string err;
            var h = PorousHoles.Measure(face, out err);
            // On failure the fields keep their values and only the error is shown.
            if (h == null) { this.err.Text = err; return "not measured: " + err; }
            this.err.Text = "";
            mode.SelectedIndex = Array.IndexOf(Modes, "plate");
            open.Text = Fmt.SigN(h.Open, 3).Replace(" ", "");
            hole.Text = Units.Box(Q.SmallLength, h.HoleMm / 1000.0, us);
            // The thickness is replaced only when the measurement found one above 0.
            if (h.ThickMm > 0) thick.Text = Units.Box(Q.SmallLength, h.ThickMm / 1000.0, us);
            measured = "Measured: " + PorousHoles.Text(h, us) + ". ";
            Note();
            return "measured: " + PorousHoles.Text(h, us);
        }

        static Label L(string t) { return new Label { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(6), 0), ForeColor = Card.Ink, UseMnemonic = false }; }
        /// <summary>
        /// The text is passed through Fmt.Typed first, then parsed with the invariant culture.
        /// </summary>
        static bool Num(string t, out double v) { return double.TryParse(Fmt.Typed(t), NumberStyles.Float, CultureInfo.InvariantCulture, out v); }

        void Vis() {
            int i = mode.SelectedIndex;
            // The table shows only for the datasheet; the open-area row shows for the plate and
            // the screen.
            sheet.Visible = i == 0; openRow.Visible = i > 0;
            // Hole diameter, thickness and the measure link only apply to the perforated plate.
            foreach (var c in new Control[] { holeL, hole, holeU, thickL, thick, thickU }) c.Visible = i == 1;
            if (measureLink != null) measureLink.Visible = i == 1;
        }

        // The datasheet's columns, honouring the project's units; a bad line names itself.
        List<(double v, double p)> PointsNow(out string why) {
            // Lines are counted from 1, blank lines included, so the reported number matches the
            // box.
            why = null; var pts = new List<(double v, double p)>(); int line = 0;
            foreach (var raw in table.Text.Replace("\r", "").Split('\n')) {
                line++;
                // A comma or semicolon followed by whitespace becomes a space, so "2, 35" and "2;
                // 35" both split into two fields; a comma with no space after it stays inside the
                // field.
                var row = System.Text.RegularExpressions.Regex.Replace(raw.Trim(), @"[,;]\s+", " ");
                if (row.Length == 0) continue;
                var f = row.Split(new[] { '\t', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => x.TrimEnd(',', ';')).Where(x => x.Length > 0).ToArray();
                double v, p;
                // Only the first bad line is reported, but the good lines are still collected, so
                // the curve can be drawn while the table holds an error.
                if (f.Length != 2 || !Num(f[0], out v) || !Num(f[1], out p) || v <= 0 || p <= 0)
                    why = why ?? $"Line {line} of the datasheet (\"{(row.Length > 24 ? row.Substring(0, 24) + "…" : row)}\"): two numbers above 0, the face velocity and the pressure drop.";
                else pts.Add((PorousLaw.VIn(v, us), p / PorousLaw.PK(us, liquid)));
            }
            // Sorted by velocity so that Now can compare neighbours and the curve can be fitted in
            // order.
            return pts.OrderBy(x => x.v).ToList();
        }

        InnerScreen Now(out string why) {
            // Returns null with the reason in why whenever a field fails its check.
            var s = new InnerScreen { Mode = Modes[Math.Max(0, mode.SelectedIndex)] };
            if (s.Mode == "datasheet") {
                var pts = PointsNow(out why);
                if (why != null) return null;
                if (pts.Count == 0) { why = $"The datasheet: at least one line with a face velocity ({PorousLaw.VUnit(us)}) and a pressure drop ({PorousLaw.PUnit(us, liquid)}), both above 0."; return null; }
                // After sorting, neighbours must differ in velocity by more than a relative 1e-9,
                // and the pressure drop must not fall; for example 1 → 10 and then 2 → 8 is
                // refused.
                for (int i = 1; i < pts.Count; i++) {
                    if (Math.Abs(pts[i].v - pts[i - 1].v) < 1e-9 * pts[i].v) { why = "Two datasheet points have the same face velocity: keep one of them."; return null; }
                    if (pts[i].p < pts[i - 1].p) { why = $"The datasheet's pressure drop falls from {PorousLaw.ShowP(pts[i - 1].p, us, liquid)} to {PorousLaw.ShowP(pts[i].p, us, liquid)} as the velocity rises: check the two columns (velocity first, then pressure drop)."; return null; }
                }
                s.Points = PorousLaw.PointsText(pts);
            } else {
                double o;
                // The fraction must lie strictly between 0.02 and 0.98, so typing 40 for 40 % is
                // refused.
                if (!Num(open.Text, out o) || o <= 0.02 || o >= 0.98) { why = "The open area: a fraction between 0.02 and 0.98 (0.4 = 40 % open)."; return null; }
                s.Open = o;
                if (s.Mode == "plate") {
                    double hd, th;
                    if (!Num(hole.Text, out hd) || hd <= 0 || !Num(thick.Text, out th) || th <= 0) { why = "The perforated plate: its hole diameter and its thickness, in " + (us ? "in" : "mm") + ", above 0."; return null; }
                    // The boxes are read in the project's small length unit, converted to metres,
                    // then stored in millimetres.
                    s.HoleMm = Units.In(Q.SmallLength, hd, us) * 1000; s.ThickMm = Units.In(Q.SmallLength, th, us) * 1000;
                }
            }
            why = null; return s;
        }

        /// <summary>
        /// Shows either the reason the values fail, or the loss coefficient and two sample pressure
        /// drops.
        /// </summary>
        void Note() {
            string why;
            var s = Now(out why);
            if (s == null) {
                // An empty datasheet gets a hint instead of the error about the missing line.
                note.Text = mode.SelectedIndex == 0 && table.Text.Trim().Length == 0
                    ? "Give at least one point: the pressure drop at a face velocity. One point gives the velocity-squared law; more points fit the curve."
                    : why;
                return;
            }
            // The law gives a and b in Δp = a·v + b·v², computed for the flow's density and
            // viscosity.
            var la = PorousLaw.Law(s.Tag(), rho, nu, 0);
            double a = la.Item1, b = la.Item2;
            string kk = s.Mode == "datasheet" ? "" : "Loss coefficient K ≈ " + Fmt.SigN(s.Mode == "screen" ? PorousLaw.KScreen(s.Open)
                : PorousLaw.KPlate(s.Open, s.ThickMm / 1000, s.HoleMm / 1000), 3) + " (Idelchik, on the approach velocity) · ";
            // a low and a running face velocity, in the project's units
            double vo = liquid ? 0.2 : 1, vh = liquid ? 1 : 3;
            // In US units the samples are 200 and 600 fpm for air, 50 and 200 for a liquid;
            // dividing by 196.85 fpm per m/s gives m/s.
            if (us) { vo = (liquid ? 50 : 200) / 196.8503937; vh = (liquid ? 200 : 600) / 196.8503937; }
            // The measured reading is shown only while the plate mode is chosen.
            note.Text = (s.Mode == "plate" ? measured ?? "" : "") + kk + $"Δp ≈ {PorousLaw.ShowP(a * vo + b * vo * vo, us, liquid)} at {PorousLaw.ShowV(vo, us)}, "
                + $"{PorousLaw.ShowP(a * vh + b * vh * vh, us, liquid)} at {PorousLaw.ShowV(vh, us)} face velocity ({medium})";
        }

        // The curve: Δp against the face velocity, the points and the fitted quadratic.
        void Paint(object sender, PaintEventArgs e) {
            // The table is parsed again on each repaint, so the points shown always match the text
            // box.
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            string why;
            var pts = PointsNow(out why);
            int W = curve.Width, H = curve.Height, m = Ui.Px(6), mb = Ui.Px(14);
            using (var axis = new Pen(Color.Silver)) using (var f = new Font("Segoe UI", 7.5f)) using (var gray = new SolidBrush(Color.Gray)) {
                g.DrawLine(axis, m, H - mb, W - m, H - mb); g.DrawLine(axis, m, m, m, H - mb);
                // With no valid point the axes show only a placeholder.
                if (pts.Count == 0) { g.DrawString("the fitted curve appears here", f, gray, m + 4, H / 2 - 8); return; }
                var fit = PorousLaw.Fit(pts);
                double a = fit.Item1, b = fit.Item2;
                // The velocity axis runs 15 % past the fastest point, for example 2 m/s gives 2.3;
                // the pressure axis covers both the highest point and the curve at that end, plus
                // 5 %.
                double vmax = pts.Max(p => p.v) * 1.15, pmax = Math.Max(pts.Max(p => p.p), a * vmax + b * vmax * vmax) * 1.05;
                float X(double v) { return (float)(m + (W - 2 * m) * v / vmax); }
                float Y(double p) { return (float)(H - mb - (H - mb - m) * p / pmax); }
                using (var pen = new Pen(Color.FromArgb(30, 136, 229), 2))
                    g.DrawLines(pen, Enumerable.Range(0, 41).Select(i => { var v = vmax * i / 40; return new PointF(X(v), Y(a * v + b * v * v)); }).ToArray());
                using (var red = new SolidBrush(Color.FromArgb(211, 47, 47)))
                    foreach (var p in pts) g.FillEllipse(red, X(p.v) - 3, Y(p.p) - 3, 6, 6);
                // The axis labels are converted back into the project's units.
                g.DrawString("0 … " + Fmt.SigN(PorousLaw.VOut(vmax, us), 2) + " " + PorousLaw.VUnit(us), f, gray, m + 2, H - mb + 1);
                g.DrawString(Fmt.SigN(pmax * PorousLaw.PK(us, liquid), 2) + " " + PorousLaw.PUnit(us, liquid), f, gray, m + 4, m - 2); }
        }

        /// <summary>
        /// One line holding the plane count, the choice, the mode and the three message texts.
        /// </summary>
        public string State { get { return $"planes {plane.Items.Count} · selected {plane.SelectedItem} · mode {Modes[Math.Max(0, mode.SelectedIndex)]} · {note.Text} · {cutL.Text} · {err.Text}"; } }
    }
}
