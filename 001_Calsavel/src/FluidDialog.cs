/*
 * Builds and shows the modal "Fluid & flow" dialog. It covers the medium and its ρ, ν and T, the
 * turbulence model with its suggestion and warnings, and, where the edition and flow type allow, a
 * panel for heat, gravity, radiation, the room air and the sun. Local functions are wired to
 * control events so that dependent boxes, notes and warnings stay in step as the user edits.
 * FluidApply validates everything, converts it to SI and writes a FlowSettings plus a fresh
 * SimSettings. The OK button, the navigation bar, the heat overview's links and closing by hand
 * all go through FluidApply. Show returns true, with both outputs set, only when the form ends
 * with OK after a successful apply.
 */
using System.Globalization;

namespace Calsavel;

/// <summary>Fluid & flow — the medium, the turbulence model, the heat/gravity/radiation set and the sun.</summary>
public static class FluidDialog
{
    public static bool Show(FlowSettings cur, string medium, double rho, double nu, double tc,
        SimSettings sim, Study? study, out FlowSettings? flow, out SimSettings? simOut)
    {
        // The form is disposed when Show returns. Tooltips and the detached heat block hook its
        // Disposed event so they go with it.
        using var f = Ui.NewForm("3 Fluid & flow");
        flow = null; simOut = null;
        Label Bold(string cm) => new() { Text = cm, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Anchor = AnchorStyles.Left };
        ComboBox? tmRef = null;
        // Read lazily by the Fluid head's Info lambda, so the value assigned further down is the
        // one shown.
        string fluidExtra = ""; // the inlet count, appended to the Fluid head's Info text
        // These holders are filled once the heat controls exist. heatUi validates the heat panel
        // and fills heatOut, conductionOut and downSetOut, which FluidApply then copies into the
        // settings.
        Func<string?>? heatUi = null;
        Action<FlowSettings>? roomOut = null;
        (bool heat, bool gra, bool rad, string down, double eps, double? lim) heatOut = default;
        bool conductionOut = false, downSetOut = false;
        var grid = new TableLayoutPanel { ColumnCount = 5, AutoSize = true, Dock = DockStyle.Fill };
        // With no study, the dialog uses SI units. U gives a quantity's unit label and V formats
        // an SI value in the chosen units to four significant digits.
        var us = study?.US ?? false;
        string U(Q q) => Units.Unit(q, us);
        string V(Q q, double si) => Units.Out(q, si, us).ToString("G4", Fmt.Num);
        Label Gl(string cv) => new() { Text = cv, AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(Ui.Px(2), Ui.Px(5), Ui.Px(2), 0) };
        Label Tl(string cx) => new() { Text = cx, AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(2), 0) };
        grid.Controls.Add(Info.Labelled(Bold("Fluid"), "fluid", () => Info.Text("fluid") + fluidExtra), 0, 0);
        grid.Controls.Add(Bold("ρ [" + U(Q.Density) + "]"), 1, 0);
        grid.Controls.Add(Bold("ν [" + U(Q.KinViscosity) + "]"), 2, 0);
        grid.Controls.Add(Bold("T [" + U(Q.Temperature) + "]"), 3, 0);
        var med = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // the widest medium decides the width
        med.Width = Math.Max(Ui.Px(150), SoloFluidRow.ListWidth(med.Font));
        med.DropDownWidth = med.Width;
        med.Items.AddRange(SoloFluidList.Items.Cast<object>().ToArray());
        med.SelectedIndex = SoloFluidList.IndexOf(medium);
        var tr = new TextBox { Width = Ui.Px(70), Text = V(Q.Density, rho) };
        var tn = new TextBox { Width = Ui.Px(80), Text = V(Q.KinViscosity, nu) };
        var tt = new TextBox { Width = Ui.Px(50), Text = V(Q.Temperature, tc) };
        var soloRow = new SoloFluidRow(f, medium, cur, tt.Text, us);
        grid.Controls.Add(Bold(soloRow.Head), 4, 0);
        var ttTip = new SoloToolTip();
        f.Disposed += (_, _) => ttTip.Dispose();
        void FluidLocked()
        {
            // Only the custom entry unlocks ρ and ν. Every preset derives them from the
            // temperature box.
            var custom = med.SelectedIndex == SoloFluidList.CustomIndex; // the custom rows stay open
            // the fluid's temperature is inlet data when an inlet has its own temperature
            var e = study; bool inletHot = e is not null && e.Inlets.Any(ip => ip.TempC is not null);
            // The temperature box is locked whenever any inlet carries its own temperature,
            // because the fluid temperature is then taken from the inlets.
            tr.Enabled = tn.Enabled = custom;
            tt.Enabled = !inletHot;
            soloRow.Choose(SoloFluidList.BaseAt(med.SelectedIndex), tt, inletHot, inletHot ? Job.InletTemp(study) : null);
            if (inletHot)
                ttTip.SetToolTip(tt,
                    "The temperature comes from the inlet (2 Boundaries › the inlet › Temperature); with several inlets, their flow-weighted mean.");
            // For a preset, ρ and ν are refreshed at once to match the current temperature.
            if (!custom) FluidPreset();
        }
        void FluidPreset()
        {
            // Entries at or beyond the custom index leave the boxes as typed. A null result from
            // soloRow.Live also leaves them unchanged.
            if (med.SelectedIndex >= SoloFluidList.CustomIndex) return; // custom: the boxes stand
            var live = soloRow.Live(SoloFluidList.BaseAt(med.SelectedIndex), tt, medium, rho, nu, tc);
            if (live is null) return;
            var lr = V(Q.Density, live.Value.Item1); var ln = V(Q.KinViscosity, live.Value.Item2);
            // Text is written only when it differs. Otherwise each refresh would raise TextChanged
            // again, and tn's handler would re-run FluidTurb for no change.
            if (tr.Text != lr) tr.Text = lr;
            if (tn.Text != ln) tn.Text = ln;
        }
        // Changing the temperature or the soloRow.P box recomputes a preset's ρ and ν.
        tt.TextChanged += (_, _) => FluidPreset();
        soloRow.P.TextChanged += (_, _) => FluidPreset();
        grid.Controls.Add(med, 0, 1); grid.Controls.Add(tr, 1, 1); grid.Controls.Add(tn, 2, 1); grid.Controls.Add(tt, 3, 1);
        grid.Controls.Add(soloRow.P, 4, 1);
        // A null sim is replaced here because the turbulence list and FluidApply both read fields
        // from it.
        if (sim is null) sim = new SimSettings();
        // Turbulence model: the headline model, a suggestion from the Reynolds number and a warning.
        var turbHead = Info.Labelled(Bold("Turbulence model"), "turbulence", () => Turb.Meaning(Turb.Keys[tmRef!.SelectedIndex]) + "\n\nAutomatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, k-ω SST otherwise. Keep it unless you have a reason.\nLaminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow round small parts). Wrong, and too optimistic, at high Re.\nk-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\nk-ε realizable: for comparing with older reports, and for fully turbulent flow inside parts and mixing. Weaker where the flow separates.\nIf unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them (Compare): if the key result moves more than its band, the flow is sensitive to the model.\n\nThe turbulence at each inlet is suggested by Calsavel (5 % inside a part and in an air box, 1 % for wind round a part in free air; over the ground the wind's profile sets it); change it in that inlet's boundary if you know it.");
        turbHead.Padding = new Padding(0, Ui.Px(10), 0, Ui.Px(2));
        var turbRow = soloRow.HeadRow(turbHead);
        grid.Controls.Add(turbRow, 0, 2); grid.SetColumnSpan(turbRow, 4);
        var tm = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(150) };
        tm.Items.AddRange(Turb.Names.Cast<object>().ToArray());
        // A stored model whose key is not in Turb.Keys falls back to the first entry.
        tm.SelectedIndex = Math.Max(0, Array.IndexOf(Turb.Keys, Turb.Key(sim.Turbulence)));
        tmRef = tm;
        var tmWhy = new Label { AutoSize = true, ForeColor = Ui.Note, Anchor = AnchorStyles.Left, MaximumSize = new Size(Ui.Px(330), 0) };
        var tmWarn = new Label { AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new Size(Ui.Px(480), 0), Visible = false };
        var whichLink = new LinkLabel { Text = "Which one do I need?", AutoSize = true };
        var tmMean = new Label { AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107), MaximumSize = new Size(Ui.Px(480), 0), Padding = new Padding(0, 2, 0, 2) };
        var whichText = new Label { Text = "Automatic: Calsavel picks from the Reynolds number: laminar for slow, small flows, k-ω SST otherwise. Keep it unless you have a reason.\nLaminar: no turbulence model. Right for low Reynolds numbers (pipe Re below ~2 000, slow flow round small parts). Wrong, and too optimistic, at high Re.\nk-ω SST: the industry default for separation, wakes, ducts and wind loads. Good near walls.\nk-ε realizable: for comparing with older reports, and for fully turbulent flow inside parts and mixing. Weaker where the flow separates.\nIf unsure, keep Automatic. To check: run k-ω SST and k-ε on the same mesh and compare them (Compare): if the key result moves more than its band, the flow is sensitive to the model.",
            AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107), MaximumSize = new Size(Ui.Px(480), 0), Visible = false };
        // The link toggles the long guide text on and off.
        whichLink.LinkClicked += (_, _) => whichText.Visible = !whichText.Visible;
        Label? inletNoteRef = null; string tempNoteRef = "";
        // Until the heat checkboxes exist, conduction is judged from the study alone. HeatOn later
        // swaps in a version that follows the checkboxes.
        Func<bool> conductsHere = () => study is not null && Turb.ConductsHeat(study); // overwritten once the heat checkbox exists
        tm.SelectedIndexChanged += (_, _) => FluidTurb();
        // FluidTurb runs once here, before the inlet note exists, so the suggestion and warning
        // are filled in. It runs again once inletNoteRef has been set.
        FluidTurb();
        soloRow.ReserveTurb(f, tmWhy, tmWarn, study);
        grid.Controls.Add(tm, 0, 3); grid.Controls.Add(tmWhy, 1, 3); grid.SetColumnSpan(tmWhy, 3);
        var tmCol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Margin = new Padding(0) };
        tmCol.Controls.Add(tmWarn);
        grid.Controls.Add(tmCol, 0, 4);
        grid.SetColumnSpan(tmCol, 4);
        // Counts the inlets that have their own temperature. For example, 2 gives "2 inlets with
        // their own temperature"; 0 adds only a full stop.
        var ni = study is null ? 0 : study.Inlets.Count(p => p.TempC is not null);
        const string fluidTU = "The fluid's temperature comes from the inlets (2 Boundaries › the inlet › Temperature); several at different temperatures: their flow-weighted mean, and the temperature is carried with the flow. Walls pass no heat. Density and viscosity stay the fluid's: temperature is carried with the flow and does not change them";
        string g = fluidTU + (ni > 0
            ? $" ({ni} inlet{(ni > 1 ? "s" : "")} with {(ni > 1 ? "their" : "its")} own temperature: mixing only, no buoyancy)."
            : ".");
        var lblN = new Label { Text = "The turbulence at each inlet is suggested by Calsavel; change it in that inlet's boundary if you know it.\n" + g,
            AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(480), 0), Padding = new Padding(0, 4, 0, 0) };
        // Storing the note and its temperature text before calling FluidTurb again lets that call
        // prefix the turbulence sentence to match the chosen model.
        inletNoteRef = lblN; tempNoteRef = g; FluidTurb();
        fluidExtra = ni > 0 ? $"\n\n{ni} inlet{(ni > 1 ? "s" : "")} with {(ni > 1 ? "their" : "its")} own temperature: mixing only, no buoyancy." : "";
        void FluidTurb()
        {
            // The effective model for checks is the suggested pick when "auto" is chosen, and the
            // chosen key otherwise.
            var k = Turb.Keys[tm.SelectedIndex];
            string? w;
            try
            {
                // Turb.NuNow is set only while Suggest and Contradiction run. It holds the
                // viscosity box's value in SI when the box holds a positive number, and null
                // otherwise. The finally clause clears it even if a call throws, so no stale
                // viscosity leaks into later calls.
                Turb.NuNow = Ui.Num(tn, out var nm) && nm > 0 ? Units.In(Q.KinViscosity, nm, us) : null;
                var (pick, why, heated) = Turb.Suggest(study);
                tmWhy.Text = k == "auto" ? "suggested: " + Turb.Name(pick) + " · " + why : why;
                // A contradiction between the model and the study wins. Failing that, an automatic
                // pick for a heated case gets the transitional caution.
                w = Turb.Contradiction(k == "auto" ? pick : k, study) ??
                    (k == "auto" && heated ? "Between laminar and turbulent: results are less certain. Compare with Laminar if it matters." : null);
            }
            finally { Turb.NuNow = null; }
            tmMean.Text = Turb.Meaning(k);
            // If the chosen model would be replaced (for example when solids conduct heat), that
            // message overrides any earlier warning.
            var repl = Turb.Replaced(k, conductsHere());
            if (repl is not null) w = repl + " Choose k-ω SST or Automatic to see what runs.";
            tmWarn.Text = w ?? ""; tmWarn.Visible = true;
            // the note over the inlets' temperature follows the chosen model
            if (inletNoteRef is not null) inletNoteRef.Text = (k != "laminar" ? "The turbulence at each inlet is suggested by Calsavel; change it in that inlet's boundary if you know it.\n" : "") + tempNoteRef;
        }
        // Changing the medium re-locks the boxes and may rewrite ν. Changes to ν re-run the
        // turbulence suggestion, which depends on the viscosity.
        med.SelectedIndexChanged += (_, __) => FluidLocked();
        FluidLocked();
        tn.TextChanged += (_, __) => FluidTurb();
        // These are set only by a successful FluidApply and are handed out when the dialog ends.
        FlowSettings? rf = null; SimSettings? rs = null;

        // Heat, gravity and radiation, the room air and the sun.
        var phys = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(8), 0, 0) };
        phys.Controls.Add(Info.Labelled(Bold("Heat"), "heat", null));
        // A null study also gives false here, so with no study every heat control is disabled and
        // unticked.
        var canHeat = study?.Type == FlowType.Internal; // heat is calculated for flow inside a part only
        // cf supplies the initial values of the heat panel. It is cur when one was passed, or a
        // default FlowSettings.
        var cf = cur ?? new FlowSettings();
        var hasSolids = (study?.Solids.Count ?? 0) > 0;
        // Heat ticks only load as checked when the flow is internal, so a non-internal study
        // always opens with heat off.
        var hOn = new CheckBox { Text = "Heat transfer: temperatures, heat sources and where the heat goes", AutoSize = true, Checked = cf.HeatOn && canHeat, Enabled = canHeat };
        var hSolid = new CheckBox { Text = "The solid parts conduct heat (each body's material, power and other faces in 2 Boundaries)",
            AutoSize = true, Checked = cf.HeatOn && cf.Conduction && canHeat, Enabled = canHeat, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
        phys.Controls.Add(hOn);
        if (!canHeat)
            phys.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey, Text = "Heat transfer, and with it gravity, radiation and the sun, is calculated for flow inside a part (the fluid modelled as its own body)." });
        phys.Controls.Add(hSolid);
        // the indented overview of where the heat comes in and where it can leave
        var ov = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(Ui.Px(18), Ui.Px(4), 0, Ui.Px(4)) };
        phys.Controls.Add(ov);
        HeatSetup.Overview? ovm = null;
        var mTipsF = new SoloToolTip(); f.Disposed += (_, _) => mTipsF.Dispose();
        // Any failure while building the heat overview is swallowed. ovm then stays null and
        // HeatView shows the placeholder text instead of the lists.
        try { if (study?.Doc is not null && canHeat) ovm = HeatSetup.Build(study.Doc, study); } catch { }
        // the temperature limit — optional, one box; empty ⇒ no limit
        var limRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), Ui.Px(2), 0, 0) };
        // An empty box means no limit. A stored limit is shown in display units.
        var limBox = new TextBox { Width = Ui.Px(50), Text = cf.LimitC is double lv ? V(Q.Temperature, lv) : "" };
        limRow.Controls.Add(new Label { Text = "The hottest place must stay below", AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(4), 0) });
        limRow.Controls.Add(limBox);
        limRow.Controls.Add(new Label { Text = U(Q.Temperature) + " (optional: the result is judged against it)",
            AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(Ui.Px(2), Ui.Px(5), 0, 0) });
        phys.Controls.Add(limRow);
        var gravHead = Info.Labelled(Bold("Gravity"), "gravity", null);
        gravHead.Padding = new Padding(0, Ui.Px(6), 0, 0);
        phys.Controls.Add(gravHead);
        var gravRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var grav = new CheckBox { Text = "Gravity: warm fluid rises (natural convection) · up is", AutoSize = true, Checked = cf.Gravity && canHeat, Enabled = canHeat };
        var down = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(200) };
        // "up" is given in the part's own axes; the 3D view's up is labelled
        var invUp = study?.Doc is not null ? HeatSetup.InventorUp(study.Doc) : "+Z";
        var ups = new[] { "+Z", "-Z", "+Y", "-Y", "+X", "-X" };
        down.Items.AddRange(ups.Select(x => (object)(x == invUp ? x + " (the 3D view's up)" : x + " (the part's axes)")).ToArray());
        // The stored down direction is used when it was set explicitly or heat with gravity was
        // already on. Otherwise the document's up is preselected.
        var setNo = cf.DownSet || (cf.HeatOn && cf.Gravity);
        // Settings store "down" while the list shows "up". Opp is applied both here and when
        // writing back in heatUi, so the pair stays consistent. With no stored value, "-Z" is
        // used.
        var live = setNo ? FlowSettings.Opp(cf.Down ?? "-Z") : invUp;
        down.SelectedIndex = Math.Max(0, Array.IndexOf(ups, live));
        var upChosen = setNo;
        // A change of selection by the user counts as an explicit choice, saved as DownSet. The
        // preselection above does not count, because it happens before this handler is attached.
        down.SelectedIndexChanged += (_, __) => upChosen = true;
        gravRow.Controls.Add(grav);
        gravRow.Controls.Add(down);
        phys.Controls.Add(gravRow);
        // the buoyancy/forced-flow ratio over the fastest inlet's speed and diameter
        var ratio = new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(540), 0),
            Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(2)) };
        try
        {
            var inlets = study?.Inlets.ToList() ?? new List<Study.Port>();
            // Finds the fastest inlet speed, which is 0 when there are no inlets. That inlet's
            // area gives the length scale.
            var resolved = inlets.Select(p => p.Speed).DefaultIfEmpty(0).Max();
            var dp = inlets.OrderByDescending(p => p.Speed).FirstOrDefault();
            // Equal-area circle diameter, √(4A/π). For example, A = 0.001963 m² gives √0.0025 =
            // 0.05 m.
            var D = dp is not null && dp.AreaM2 > 0 ? Math.Sqrt(4 * dp.AreaM2 / Math.PI) : 0.05; // pipe diameter from the inlet area; 5 cm fallback
            // Liquids get a fixed expansion coefficient. Gases use the ideal-gas value 1/T in
            // kelvin, for example 1/293.15 ≈ 0.00341 1/K at 20 °C.
            var tIn = Job.Fluid(study).Item4; var betaK = SoloFluidKind.IsLiquid(Job.Fluid(study).Item1) ? 0.00021 : 1.0 / (tIn + 273.15);
            // With a limit of 80 °C and a 20 °C inlet, dT is 60 K. With no limit, or a limit not
            // above the inlet, dT is 20 K.
            var dT = cf.LimitC is double lim && lim > tIn ? lim - tIn : 20.0; // the hottest place at the limit if any, else 20 K
            if (resolved < 0.05) ratio.Text = "No forced flow at an inlet: rising warm fluid drives it all (natural convection). Keep gravity on.";
            else { var Ri = 9.81 * betaK * dT * D / (resolved * resolved);
                ratio.Text = $"Ri ≈ {Fmt.SigN(Ri, 2)} (at {Units.Show(Q.Speed, resolved, us)}, " + (cf.LimitC is not null ? $"with the hottest place at your limit, {Fmt.SigN(dT, 2)} K above the inlet" : $"for a place {Fmt.SigN(dT, 2)} K warmer than the inlet") + ")"
                    + ": " + (Ri < 0.1 ? "the flow is forced; warm fluid rising changes little. Off runs faster, on is safe." : Ri <= 10 ? "both the flow and rising warm fluid matter: keep gravity on." : "rising warm fluid dominates (natural convection): keep gravity on."); }
        }
        catch { }
        // The Richardson note is only added for internal flow. If anything above threw, it is
        // added with empty text.
        if (canHeat) phys.Controls.Add(ratio);
        var radHead = Info.Labelled(Bold("Radiation"), "radiation", null);
        radHead.Padding = new Padding(0, Ui.Px(6), 0, 0);
        phys.Controls.Add(radHead);
        var radRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var rad = new CheckBox { Text = "Radiation between surfaces · the walls' emissivity", AutoSize = true, Checked = cf.Radiation && canHeat, Enabled = canHeat };
        // Emissivity is written with the invariant culture and read back in heatUi the same way,
        // after Fmt.Typed.
        var emis = new TextBox { Width = Ui.Px(44), Text = cf.EmisWalls.ToString("0.##", CultureInfo.InvariantCulture) };
        radRow.Controls.Add(rad);
        radRow.Controls.Add(emis);
        radRow.Controls.Add(new Label { Text = "(0.9 painted, 0.1 bare metal)", AutoSize = true, ForeColor = Card.Grey, Padding = new Padding(Ui.Px(2), Ui.Px(5), 0, 0) });
        phys.Controls.Add(radRow);
        // The room air round the part and the sun.
        var rs2 = Info.Labelled(Bold("The room and the sun"), "sun", null);
        rs2.Padding = new Padding(0, Ui.Px(6), 0, 0);
        phys.Controls.Add(rs2);
        var roomRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var roomBox = new TextBox { Width = Ui.Px(50), Text = cf.RoomC is double rv ? V(Q.Temperature, rv) : "" };
        // Counts the face settings that use the room air. The grey note picks one of three
        // wordings from this count and the radiation tick.
        var users = ovm?.RoomUsers ?? 0;
        roomRow.Controls.Add(Tl("Room air round the part:"));
        roomRow.Controls.Add(roomBox);
        roomRow.Controls.Add(Gl(U(Q.Temperature) + " (empty = the fluid's) · " +
            (users != 0 ? $"used by {users} face setting{(users == 1 ? "" : "s")} (2 Boundaries){(cf.Radiation ? " and the radiation through the openings" : "")}"
                  : cf.Radiation ? "used for the radiation through the openings; no face is given to the room air, a breeze or a liquid (2 Boundaries)"
                  : "used when a face is given to the room air, a breeze or a liquid (2 Boundaries); the openings take the fluid's temperature")));
        phys.Controls.Add(roomRow);
        var sunOn = new CheckBox { Text = "Sun on the faces given to the surroundings · direct beam", AutoSize = true, Checked = cf.SunOn && canHeat, Enabled = canHeat };
        var sunRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var sunG = new TextBox { Width = Ui.Px(50), Text = Fmt.Sig4(cf.SunG) };
        var sunU = Gl("W/m² (clear midday 800-1000, hazy 400-600)");
        // shown only while the sun is off
        var sunHint = Gl("tick to set the sun's strength and its direction");
        sunRow.Controls.Add(sunOn); sunRow.Controls.Add(sunG); sunRow.Controls.Add(sunU);
        sunRow.Controls.Add(sunHint);
        phys.Controls.Add(sunRow);
        // The "place" mode is the default for any stored mode other than "dir".
        var sPlace = new RadioButton { Text = "From a date, time and place:", AutoSize = true, Checked = cf.SunMode != "dir" };
        var sDir = new RadioButton { Text = "From a direction (towards the sun, the part's axes x, y, z):", AutoSize = true, Checked = cf.SunMode == "dir" };
        var sDate = new TextBox { Width = Ui.Px(82), Text = cf.SunDate };
        var sTime = new TextBox { Width = Ui.Px(44), Text = cf.SunTime };
        var sTz = new TextBox { Width = Ui.Px(34), Text = Fmt.Sig4(cf.SunTz) };
        var sLat = new TextBox { Width = Ui.Px(54), Text = Fmt.Sig4(cf.SunLat) };
        var sLon = new TextBox { Width = Ui.Px(54), Text = Fmt.Sig4(cf.SunLon) };
        var sNorth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(60) };
        var axes6 = new[] { "+Y", "-Y", "+X", "-X", "+Z", "-Z" }; // the part's axes
        sNorth.Items.AddRange(axes6);
        // An unknown or missing north falls back to +Y, the first entry.
        sNorth.SelectedIndex = Math.Max(0, Array.IndexOf(axes6, cf.SunNorth ?? "+Y"));
        var sVec = new TextBox { Width = Ui.Px(90), Text = cf.SunDir };
        var pRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
        pRow.Controls.AddRange(new Control[] { sPlace, sDate, Gl("(yyyy-mm-dd)"), sTime, Tl(" UTC+"), sTz,
            Tl(" lat"), sLat, Tl("° lon"), sLon, Tl("° · north is"), sNorth });
        var dRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, 0) };
        dRow.Controls.AddRange(new Control[] { sDir, sVec, Gl("e.g. 0, 0, 1 = straight above") });
        phys.Controls.Add(pRow); phys.Controls.Add(dRow);
        var sunNote = new Label { AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(2)),
            Text = "Faces turned away from the sun get none; other parts do not shade it. Each body's absorptivity α in 2 Boundaries." };
        phys.Controls.Add(sunNote);
        // The sun's strength, mode radios and rows are usable only while the sun is ticked and
        // heat is possible. Within each row, the fields follow their own radio button.
        void SunAt() { var sn = sunOn.Checked & canHeat;
            sunG.Enabled = sn; sPlace.Enabled = sDir.Enabled = sn;
            sunG.Visible = sunU.Visible = pRow.Visible = dRow.Visible = sunNote.Visible = sn;
            sunHint.Visible = canHeat && !sn; // the hint gives way to the size and direction
            foreach (Control c in pRow.Controls) if (c != sPlace) c.Enabled = sn && sPlace.Checked;
            foreach (Control c in dRow.Controls) if (c != sDir) c.Enabled = sn && sDir.Checked; }
        // The two radio buttons sit in different FlowLayoutPanels, so WinForms does not group
        // them. Each unticks the other by hand here.
        sPlace.CheckedChanged += (_, __) => { if (sPlace.Checked) sDir.Checked = false; SunAt(); };
        sDir.CheckedChanged += (_, __) => { if (sDir.Checked) sPlace.Checked = false; SunAt(); };
        sunOn.CheckedChanged += (_, __) => SunAt(); SunAt();
        string? roomErr = null;
        // the room and sun settings read out into the flow settings
        roomOut = fs2 =>
        {
            // roomOut runs only after heatUi has accepted the room box. A non-empty box is
            // therefore a valid number here, and an empty one stores null, which means the fluid's
            // temperature.
            roomErr = null;
            fs2.RoomC = roomBox.Text.Trim().Length > 0 && Ui.Num(roomBox, out var rv2) ? Units.In(Q.Temperature, rv2, us) : (double?)null;
            fs2.SunOn = sunOn.Checked & canHeat; fs2.SunMode = sDir.Checked ? "dir" : "place";
            // The sun's strength, time zone, latitude and longitude are only overwritten when they
            // parse. The strength must also be positive, so unparsable values leave the earlier
            // settings in place.
            if (Ui.Num(sunG, out var sg) && sg > 0) fs2.SunG = sg;
            fs2.SunDate = sDate.Text.Trim(); fs2.SunTime = sTime.Text.Trim();
            if (Ui.Num(sTz, out var stz)) fs2.SunTz = stz; if (Ui.Num(sLat, out var slat)) fs2.SunLat = slat; if (Ui.Num(sLon, out var slon)) fs2.SunLon = slon;
            fs2.SunNorth = axes6[Math.Max(0, sNorth.SelectedIndex)]; fs2.SunDir = sVec.Text.Trim(); };
        // heatTouched starts true when heat was already on, so reopening the dialog never
        // reapplies the first-time defaults.
        var heatTouched = cf.HeatOn;
        void HeatOn()
        {
            var on = hOn.Checked && canHeat;
            // Unticking heat also unticks conduction, so conduction can never be saved without
            // heat.
            hSolid.Enabled = on; if (!on) hSolid.Checked = false;
            limRow.Enabled = on;
            down.Enabled = grav.Checked && canHeat;
            emis.Enabled = rad.Checked && canHeat;
            // The first time heat is turned on, gravity is ticked, and conduction too when the
            // study has solids.
            if (on && !heatTouched) { grav.Checked = true; if (hasSolids) hSolid.Checked = true; heatTouched = true; } // turning heat on the first time sets the defaults
            HeatView(); // the list of heat and of ways out
            // From now on, the turbulence check treats solids as conducting only while both heat
            // boxes are ticked, the flow is internal and solids exist. FluidTurb is re-run so the
            // warnings follow.
            conductsHere = () => hOn.Checked && hSolid.Checked && canHeat && hasSolids;
            FluidTurb();
        }
        hOn.CheckedChanged += (_, __) => HeatOn();
        hSolid.CheckedChanged += (_, __) => HeatOn();
        grav.CheckedChanged += (_, __) => HeatOn();
        rad.CheckedChanged += (_, __) => HeatOn();
        // HeatOn runs once at start-up to set the enabled states and draw the overview before the
        // form is shown.
        HeatOn();
        void HeatView()
        {
            // The overview is cleared and rebuilt on each call, inside Suspend/ResumeLayout so it
            // lays out in one pass.
            ov.SuspendLayout();
            ov.Controls.Clear();
            var show = hOn.Checked && canHeat;
            ov.Visible = show;
            if (show)
            {
                // The lists need both a built overview and heat already saved as on. Ticking heat
                // in this session therefore shows only the guidance text until the settings are
                // applied.
                if (ovm is null || !cf.HeatOn)
                    ov.Controls.Add(new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(540), 0),
                        Text = "Next, in 2 Boundaries: what makes the heat (a body's power, a heater face) and where it goes (the outlets, faces to the room air, a breeze or a liquid, a face held at a temperature). This panel then lists them." });
                else
                {
                    ov.Controls.Add(CaptionLabel("Heat comes in"));
                    foreach (var line in ovm.In) ov.Controls.Add(HeatLine(line));
                    if (ovm.In.Count == 0) ov.Controls.Add(new Label { Text = "· nothing yet", AutoSize = true, ForeColor = Card.Grey });
                    ov.Controls.Add(AddLink("+ Add a heat source ›"));
                    ov.Controls.Add(CaptionLabel("Heat can leave"));
                    foreach (var line in ovm.Out)
                    {
                        var c = HeatLine(line);
                        // Out-lines flagged as hints are coloured amber. This only applies when
                        // the line has a row key, because only then is it a LinkLabel.
                        if (line.Hint && c is LinkLabel hintLink) hintLink.LinkColor = Ui.Amber;
                        ov.Controls.Add(c);
                    }
                    if (ovm.Out.Count == 0) ov.Controls.Add(new Label { Text = "· nowhere yet: every other face is insulated", AutoSize = true, ForeColor = Card.Grey });
                    ov.Controls.Add(AddLink("+ Add a way out ›", ovm.AddWayOutKey));
                    // A red level is shown with ✗, amber with !, and any other level with a green
                    // ✓.
                    foreach (var (text, level) in ovm.Checks)
                        ov.Controls.Add(new Label { Text = (level == "red" ? "✗ " : level == "amber" ? "! " : "✓ ") + text, AutoSize = true,
                            MaximumSize = new Size(Ui.Px(540), 0), UseMnemonic = false,
                            ForeColor = level == "red" ? Color.FromArgb(198, 40, 40) : level == "amber" ? Ui.Amber : Color.FromArgb(46, 125, 50),
                            Padding = new Padding(0, Ui.Px(2), 0, 0) });
                }
            }
            ov.ResumeLayout();
        }
        Control HeatLine(HeatSetup.Line l)
        {
            // Lines without a row key are plain text. UseMnemonic is off so an ampersand in the
            // text is shown as written.
            if (l.RowKey is null)
                return new Label { Text = "· " + l.Text, AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0), UseMnemonic = false };
            var link = new LinkLabel { Text = "· " + l.Text + " ›", AutoSize = true, MaximumSize = new Size(Ui.Px(540), 0), UseMnemonic = false };
            var key = l.RowKey;
            link.LinkClicked += (_, _) => GoToRow(key);
            mTipsF.SetToolTip(link, "Opens it in 2 Boundaries");
            return link;
        }
        LinkLabel AddLink(string t, string? key = null)
        {
            // Without a key, the link still applies the panel and goes to 2 Boundaries, just
            // without a row to open.
            var link = new LinkLabel { Text = t, AutoSize = true, Margin = new Padding(Ui.Px(8), 0, 0, Ui.Px(2)) };
            link.LinkClicked += (_, _) => GoToRow(key);
            return link;
        }
        // applies the panel, then opens the given row in 2 Boundaries
        void GoToRow(string? key)
        {
            // The pending page and row are set before applying so the caller can act on them after
            // the dialog closes. They are cleared again if applying fails and the dialog stays
            // open.
            Ui.PendingNav = 2;
            Ui.PendingRow = key;
            if (FluidApply()) { f.DialogResult = DialogResult.OK; f.Close(); return; }
            Ui.PendingNav = null;
            Ui.PendingRow = null;
        }
        heatUi = () =>
        {
            // Returns the first validation message it finds, or null. Only on null does it fill
            // heatOut, conductionOut and downSetOut.
            double? lim2 = null;
            if (limBox.Text.Trim().Length > 0)
            {
                if (!Ui.Num(limBox, out var lv2)) return "The temperature limit: a number (or leave it empty).";
                lim2 = Units.In(Q.Temperature, lv2, us);
            }
            if (roomBox.Text.Trim().Length > 0 && !Ui.Num(roomBox, out _))
                return "The room air's temperature: a number (or leave it empty for the fluid's).";
            if (sunOn.Checked)
            {
                // The sun's strength must lie in (0, 1400] W/m², and it is only checked when the
                // sun is ticked.
                if (!Ui.Num(sunG, out var sgWr) || sgWr <= 0 || sgWr > 1400) return "The sun: its W/m², above 0 (at most ~1360 above the atmosphere).";
                // In place mode, the date must be exactly yyyy-MM-dd and the time must parse
                // invariantly. Latitude must be within ±90, longitude within ±180, and the time
                // zone must be a number.
                if (sPlace.Checked && (!DateTime.TryParseExact(sDate.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    || !TimeSpan.TryParse(sTime.Text.Trim(), CultureInfo.InvariantCulture, out _) || !Ui.Num(sLat, out var slat) || Math.Abs(slat) > 90
                    || !Ui.Num(sLon, out var slon) || Math.Abs(slon) > 180 || !Ui.Num(sTz, out _)))
                    return "The sun: a date (yyyy-mm-dd), a time (hh:mm), the time zone (hours from UTC), the latitude (-90…90) and longitude (-180…180).";
                // The direction text is split on commas and the parts that parse as numbers are
                // counted. Exactly three must parse.
                if (sDir.Checked && sVec.Text.Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).Count(v => !double.IsNaN(v)) != 3)
                    return "The sun's direction: three numbers x, y, z (towards the sun), e.g. 0, 0, 1.";
            }
            // An empty box keeps 0.9. A typed value must parse and lie in (0, 1].
            double eps2 = 0.9;
            if (emis.Text.Trim().Length > 0 && (!double.TryParse(Fmt.Typed(emis.Text), NumberStyles.Float, CultureInfo.InvariantCulture, out eps2) || eps2 <= 0 || eps2 > 1))
                return "The walls' emissivity: a number from 0.01 to 1 (0.9 painted, 0.1 bare metal), or leave it empty for 0.9.";
            conductionOut = hOn.Checked && hSolid.Checked && canHeat;
            // Every flag is ANDed with canHeat, so a flow that is not internal always saves heat,
            // gravity and radiation as off.
            heatOut = (hOn.Checked && canHeat, grav.Checked && canHeat, rad.Checked && canHeat,
                FlowSettings.Opp(ups[Math.Max(0, down.SelectedIndex)]), eps2, lim2);
            downSetOut = upChosen;
            return null;
        };
        // With no cur, the heat edition is assumed. In the heat edition, flows that are not
        // internal get the no-heat row in place of the heat block.
        if ((cur?.HeatEdition ?? Edition.Heat) && !canHeat)
        {
            var nh = SoloIntent.NoHeatRow(f);
            grid.Controls.Add(nh, 0, 8); grid.SetColumnSpan(nh, 4);
            // The heat block was built but never added, so it is disposed along with the form.
            f.Disposed += (_, __) => phys.Dispose(); // the block is not in the grid, so the form does not free it
        }
        else if (cur?.HeatEdition ?? Edition.Heat)
        {
            grid.Controls.Add(phys, 0, 8); grid.SetColumnSpan(phys, 4);
        }
        else if (cf.HeatStored)
        {
            var kept = new Label { AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(540), 0),
                Margin = new Padding(0, Ui.Px(8), 0, 0),
                Text = "This part has heat settings. They are kept in the part; heat transfer is switched off for this test session, which simulates the flow only." };
            grid.Controls.Add(kept, 0, 8); grid.SetColumnSpan(kept, 4);
        }
        bool FluidApply()
        {
            // When cur was passed, it is written into directly. Otherwise a new FlowSettings is
            // filled.
            var fs2 = cur ?? new FlowSettings();
            // Custom and later entries are saved as "Custom". Indexes inside Medium.Presets take
            // the preset's name, and any others take the name from SoloFluidList.BaseAt.
            fs2.Medium = med.SelectedIndex >= SoloFluidList.CustomIndex ? "Custom"
                : med.SelectedIndex < Medium.Presets.Length ? Medium.Presets[med.SelectedIndex].Name : SoloFluidList.BaseAt(med.SelectedIndex);
            // The boxes are parsed straight into the settings fields. The values are still in
            // display units here and are converted or replaced below.
            if (!Ui.Num(tr, out fs2.Rho) || !Ui.Num(tn, out fs2.Nu) || !Ui.Num(tt, out fs2.TempC) || fs2.Rho <= 0 || fs2.Nu <= 0)
            { Ui.Notice("note", "Check ρ, ν and T of the fluid (positive numbers).", true); return false; }
            // unchanged custom boxes keep the SI values as given
            if (tr.Text == V(Q.Density, rho) && tn.Text == V(Q.KinViscosity, nu) && tt.Text == V(Q.Temperature, tc)
                && med.SelectedIndex == SoloFluidList.CustomIndex) { fs2.Rho = rho; fs2.Nu = nu; fs2.TempC = tc; }
            else if (med.SelectedIndex < SoloFluidList.CustomIndex)
            { if (!soloRow.Commit(fs2, SoloFluidList.BaseAt(med.SelectedIndex), tt, medium, rho, nu, tc)) return false; }
            else { fs2.Rho = Units.In(Q.Density, fs2.Rho, us); fs2.Nu = Units.In(Q.KinViscosity, fs2.Nu, us); fs2.TempC = Units.In(Q.Temperature, fs2.TempC, us); } // the boxes show the mode's units
            fs2.MediumSet = true;
            if (heatUi is not null)
            {
                // Heat settings are only validated and written in the heat edition. The room and
                // sun values are copied last, after heatUi has passed.
                if (cur?.HeatEdition ?? Edition.Heat)
                {
                    var wr = heatUi();
                    if (wr is not null) { Ui.Notice("note", wr, true); return false; }
                    (fs2.HeatOn, fs2.Gravity, fs2.Radiation, fs2.Down, fs2.EmisWalls, fs2.LimitC) = heatOut;
                    fs2.Conduction = conductionOut;
                    fs2.DownSet = downSetOut;
                    roomOut?.Invoke(fs2);
                }
            }
            // The combined settings get a final check by SoloFluid.HeatRefusal. Any message keeps
            // the dialog open.
            var hr = SoloFluid.HeatRefusal(fs2, us);
            if (hr is not null) { Ui.Notice("note", hr, true); return false; }
            rf = fs2;
            // The simulation settings are copied from sim, with only the turbulence key taken from
            // the list.
            rs = new SimSettings { Transient = sim.Transient, Iterations = sim.Iterations, EndTime = sim.EndTime,
                Turbulence = Turb.Keys[tm.SelectedIndex], StopTol = sim.StopTol, RefArea = sim.RefArea, Layers = sim.Layers, YPlus = sim.YPlus,
                SettleAir = sim.SettleAir };
            return true;
        }
        var bar = Ui.Bar();
        Ui.AddNav(bar, f, null, 3, false, FluidApply);
        var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(Ui.Px(80), 0) };
        Card.AsPrimary(ok);
        ok.Click += (_, __) =>
        {
            // The form closes with OK only after a successful apply. On failure the message has
            // already been shown and the form stays open.
            if (FluidApply()) { f.DialogResult = DialogResult.OK; f.Close(); }
        };
        bar.Controls.Add(ok);
        // Moves OK to the front of the bar's control list.
        bar.Controls.SetChildIndex(ok, 0);
        f.AcceptButton = ok; // Enter = OK
        grid.Controls.Add(bar, 0, 9); grid.SetColumnSpan(bar, 4);
        // rows spanning up to the fourth column also take the fifth
        foreach (Control ctl in grid.Controls)
        {
            var c0 = grid.GetColumn(ctl);
            var span = grid.GetColumnSpan(ctl);
            if (span > 1 && c0 + span == 4) grid.SetColumnSpan(ctl, span + 1);
        }
        f.Controls.Add(grid);
        // closing the window by hand applies the panel, as OK does
        f.FormClosing += (_, e) =>
        {
            // Closing by hand applies the panel, and a failed apply cancels the close. A result of
            // OK or Abort closes without applying again.
            if (f.DialogResult != DialogResult.OK && e.CloseReason == CloseReason.UserClosing && f.DialogResult != DialogResult.Abort)
            {
                if (FluidApply()) { f.DialogResult = DialogResult.OK; return; }
                e.Cancel = true;
            }
        };
        // True only when the form ended with OK and an apply stored its settings.
        var okFluid = Ui.Modal(f, Ui.Owner) == DialogResult.OK && rf is not null;
        flow = rf; simOut = rs;
        return okFluid;
    }

    // Small caption: bold left-aligned label for the overview's heads
    internal static Label CaptionLabel(string t) => new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(0, Ui.Px(4), 0, 0) };
}
