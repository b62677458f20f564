/*
 * Reads the boundary editor's controls, checks them, and writes the result either as a face's
 * boundary tag or as a body's stored settings. Apply is the entry point. It sends side, contact,
 * porous and body rows to their own check-and-save pairs. For faces it builds a Roles.Tag from the
 * chosen role, kind, value, turbulence, temperature, direction, heat card and roughness, then
 * commits it through Edit. Every check runs before the write, and a failed one shows its message
 * and returns. Put and Take share the shownVals map, so a displayed value the engineer left
 * unchanged goes back as its stored SI figure.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using Calsavel.CadShape;
using static System.Windows.Forms.Application;
namespace Calsavel;

public sealed partial class BoundaryWindow : PanelForm
{
    /// <summary>
    /// Returns the first problem in the solid card as a message, or null when the card is hidden or
    /// every field passes. The checks run in a fixed order, so only the earliest failure is shown.
    /// Apply calls this before SaveSolid, which then parses without checking again.
    /// </summary>
    string? SolidError()
    {
        if (!solidBox.Visible) return null;
        if (!Num(powBox.Text, out double v) || v < 0) return "Heat it makes: a number of watts, 0 or more.";
        if (!Num(contactBox.Text, out double tcr) || tcr < 0) return "Solid-solid contact: a number, 0 or more (K·cm²/W).";
        // A thickness of 0 means no coating, so k may then be 0 too. A positive thickness needs a
        // positive k: 0.2 mm with k 0 fails, while 0 mm with k 0 passes.
        if (!Num(coatMm.Text, out double cm) || cm < 0 || !Num(coatK.Text, out double ck) || ck < 0
            || (cm > 0 && ck <= 0)) return "Coating: its thickness in mm and its conductivity k (both above 0), or 0 for none.";
        // The face card runs its own checks, and its message is prefixed here.
        if (bodyCards.Read(out _, out _, out _, out _, out _) is { } e) return "All its other faces: " + e;
        // Absorptivity is checked only while its row is shown.
        if (outRow2.Visible && (!Num(outAbs.Text, out double a) || a < 0 || a > 1))
            return "The sun's absorptivity α: a number from 0 to 1.";
        // The last entry of the material list is the custom one.
        if (mat.SelectedIndex == mat.Items.Count - 1
            && (!Num(kBox.Text, out double k) || k <= 0 || !Num(rhoBox.Text, out double r) || r <= 0
                || !Num(cpBox.Text, out double cp) || cp <= 0)) return "Custom material: k, ρ and cp, each a number above 0.";
        return null;
    }

    // Heat it makes, the solid-solid contact resistance, the material and any coating,
    // written to the solid's stored settings.
    void SaveSolid(BRow? r)
    {
        // Nothing is written when the solid card is hidden or the row has no body.
        if (!solidBox.Visible || r?.Body is null) return;
        // Starting from the stored settings keeps fields this card does not show. A body with none
        // starts as a fresh Solid tag.
        var tg = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Solid };
        // Text that does not parse becomes 0, and so does a negative value: "-5" is stored as 0.
        tg.PowerW = Math.Max(0, Num(powBox.Text, out double p) ? p : 0);
        // Results of Num are ignored here. A failed parse leaves the field at 0, because TryParse
        // sets its out value to 0.
        Num(contactBox.Text, out tg.ContactR);
        Num(coatMm.Text, out tg.CoatMm);
        Num(coatK.Text, out tg.CoatK);
        // The material is written only after one was chosen or picked; otherwise the stored
        // material stays as it was.
        if (matChosen || matPicked)
        {
            if (mat.SelectedIndex == mat.Items.Count - 1)
            {
                tg.Material = "Custom";
                Num(kBox.Text, out tg.K); Num(rhoBox.Text, out tg.SolidRho); Num(cpBox.Text, out tg.Cp);
            }
            else
            {
                // Math.Max turns a selection of -1 into the first material.
                var m = Materials.All[Math.Max(0, mat.SelectedIndex)];
                tg.Material = m.Name; tg.K = m.K; tg.SolidRho = m.Rho; tg.Cp = m.Cp;
                tg.KThrough = m.KThrough;
            }
        }
        // What the solid gives up to: the card the engineer took.
        bodyCards.Read(out string fk, out double fv, out string? fp, out double? ft, out double fe);
        // Maps the card's key to the stored word: heat_room gives room, heat_h gives h, and
        // anything else gives insulated.
        tg.Outside = fk == "heat_room" ? "room" : fk == "heat_h" ? "h" : "insulated";
        tg.OutsidePreset = fp ?? "";
        tg.OutsideTaC = ft;
        // The coefficient is stored only for heat_h; otherwise the earlier stored value is left.
        if (fk == "heat_h") tg.OutsideH = fv;
        if (tg.Outside != "insulated") tg.Emis = fe;
        if (outRow2.Visible) Num(outAbs.Text, out tg.Absorb);
        Store.WriteBody(r.Body, tg);
    }

    /// <summary>True when the other solids stand on, or in, this one (a heat path).</summary>
    bool TouchesSolid(SurfaceBody b)
    {
        // Two bounding boxes count as touching when their ranges overlap on all three axes, with
        // 0.01 of slack on each. For example, X ranges [0, 1] and [1.005, 2] touch, because 1.005
        // ≤ 1 + 0.01. The body itself is skipped by name. Any exception answers true, so a failure
        // counts as a heat path.
        try
        {
            var bb = b.RangeBox;
            const double tol = 0.01;
            foreach (var o in study.Solids)
            {
                if (o is null || o.Name == b.Name) continue;
                var ob = o.RangeBox;
                if (bb.MinPoint.X <= ob.MaxPoint.X + tol && ob.MinPoint.X <= bb.MaxPoint.X + tol
                    && bb.MinPoint.Y <= ob.MaxPoint.Y + tol && ob.MinPoint.Y <= bb.MaxPoint.Y + tol
                    && bb.MinPoint.Z <= ob.MaxPoint.Z + tol && ob.MinPoint.Z <= bb.MaxPoint.Z + tol) return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// The text passes through Fmt.Typed and is then parsed with the invariant culture, so the
    /// decimal separator is a period whatever the system locale.
    /// </summary>
    static bool Num(string t, out double v) => double.TryParse(
        Fmt.Typed(t),
        NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// True only for internal studies with heat switched on; a missing flow counts as off.
    /// </summary>
    bool HeatHere => study?.Type == FlowType.Internal ? (study.Flow?.HeatOn ?? false) : false;
    /// <summary>
    /// Picks one key from wall, outletpart, inlet or inlet|wind and rebuilds the kind list only
    /// when that key changes. Moving between rows of the same sort therefore keeps the current
    /// choice.
    /// </summary>
    void KindsFor(Role? role, BRow? r)
    {
        string k = role == Role.Wall && HeatHere ? "wall"
            : role == Role.Outlet && PartFace(study, r) ? "outletpart" : "inlet";
        // Wind is offered only on top-level rows of external box studies whose tag kind is wind.
        bool box = study.Type == FlowType.ExternalBox && r?.Indent == 0 && r?.Tag?.Kind == "wind";
        if (k == "inlet" && box) k = "inlet|wind";
        // The count test also forces a rebuild after FillSide has cleared the list and reset
        // kindsLoaded to "".
        if (kindsLoaded == k && kind.Items.Count > 0) return;   // same kind of boundary kept chosen
        kindsLoaded = k;
        kind.Items.Clear();
        if (k == "wall")
        {
            // The item texts matter: KeyOf reads them back by prefix when Apply asks for KindKey.
            kind.Items.AddRange(["No heat (insulated)", "Power (W)", "Heat flux (W/m²)", "Fixed temperature"]);
            kind.SelectedIndex = 0; return;
        }
        if (k == "outletpart")
        {
            kind.Items.AddRange(["Pressure", "Flow rate (drawn in)"]);
            kind.SelectedIndex = 0; return;
        }
        // Velocity and flow rate are always offered. Wind appears only for the box, and total
        // pressure and fan only in internal studies.
        kind.Items.Add("Velocity"); kind.Items.Add("Flow rate");
        if (box) kind.Items.Add("Wind EN 1991-1-4 (v_b,0)");
        if (study.Type == FlowType.Internal)
        { kind.Items.Add("Pressure (total)"); kind.Items.Add("Fan (curve)"); }
        kind.SelectedIndex = 0;
    }

    /// <summary>
    /// True for heat kinds, whose keys begin with heat_.
    /// </summary>
    bool HeatKind => (KindKey ?? "").StartsWith("heat_");

    /// <summary>A heat's value is a power, a flux or a temperature: each on its own unit.</summary>
    void PutHeat(string k, double v)
    {
        // A temperature goes through Put, so it is unit-converted and its SI value remembered.
        // Other values are shown with up to three decimals (12.34567 becomes "12.346"), and their
        // shownVals entry is dropped so Take converts the typed text.
        if (k == "heat_temp") Put(value, Q.Temperature, v);
        else { value.Text = v.ToString("0.###", CultureInfo.InvariantCulture); shownVals.Remove(value); }
    }
    void FillTemp(double? own)
    {
        // The fourth item of Job.Fluid's result is the default when the inlet has no temperature
        // of its own.
        double def = Job.Fluid(study).Item4;
        // Because tempOwn is always set, Apply always reads and checks the temperature box for
        // inlets.
        tempOwn = true;   // shown always: the temperature travels with the flow
        Put(tempBox, Q.Temperature, own ?? def);
        tempBox.ForeColor = SystemColors.WindowText;
        tempU.Text = Units.Unit(Q.Temperature, us);
        tips.SetToolTip(tempBox, "The temperature of what flows in here. It is also the fluid's temperature (its density and viscosity); " +
            "with several inlets at different temperatures Calsavel carries the temperature with the flow, gives the mixed temperature at each outlet, and takes the fluid's properties at their flow-weighted mean.");
    }
    void FillTurb(Roles.Tag? own)
    {
        // Uses the inlet's own tag values when there are any, otherwise the suggested ones; the
        // intensity is shown in percent, so 0.05 becomes "5".
        var (auto, len, _) = Turb.InletDefault(study);
        turbOwn = own is not null;
        turbI.Text = ((own is not null ? own.TurbI : auto) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        double l = own is not null ? own.TurbL : len;
        // The length is converted to display units, rounded to three significant digits, and
        // reparsed so it prints plainly: 0.012345 m shows as "0.0123".
        turbLen.Text = double.Parse(Units.Out(TurbQ, l, us).ToString("G3", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Records the unrounded SI length, so Take returns it exactly while the text stays
        // unchanged.
        shownVals[turbLen] = (turbLen.Text, l);
        // Gray text marks a suggested value, and the reset button shows only for the engineer's
        // own values.
        turbI.ForeColor = turbLen.ForeColor = turbOwn ? SystemColors.WindowText : System.Drawing.Color.Gray;
        turbReset.Visible = turbOwn;
        tips.SetToolTip(turbI, turbOwn ? "Your own value"
            : "Suggested by Calsavel (" + Fmt.F(auto * 100, "0.#") + " %); type your own if you know it");
        tips.SetToolTip(turbLen, turbOwn ? "Your own value"
            : "Suggested by Calsavel (0.07 × the inlet's size); type your own if you know it");
    }
    /// <summary>
    /// Side rows come in three sorts, up, upaxis and floor, and each shows only the editors it
    /// needs before SyncEditor settles the rest.
    /// </summary>
    void FillSide(BRow r)
    {
        var f = study.Flow;
        // Rows set by Calsavel get only the label suffix and no editors.
        if (!r.Editable)
        {
            selLabel.Text += " · set by Calsavel";
            return;
        }
        if (r.Side == "up")
        {
            typeL.Visible = true; typeL.Text = "Inlet:";
            // Resetting kindsLoaded makes the next KindsFor rebuild the list, since this one holds
            // wind choices.
            kind.Visible = true; kind.Items.Clear(); kindsLoaded = "";
            kind.Items.AddRange(["Wind EN 1991-1-4 (v_b,0)", "Uniform velocity"]);
            // Index 0 stands for the en wind kind and index 1 for a uniform velocity; ApplySide
            // reads them back the same way.
            kind.SelectedIndex = f.WindKind == "en" ? 0 : 1;
            value.Visible = valueL.Visible = unit.Visible = true;
            Put(value, Q.WindSpeed, f.WindKind == "en" ? f.Vb0 : f.WindSpeed);
            dir.Visible = dirL.Visible = true; dir.Enabled = true;
            dirL.Text = "Wind blows towards:";
            dir.Items.Clear(); dir.Items.AddRange(Axes); dir.SelectedItem = f.WindDir;
        }
        else if (r.Side == "upaxis")
        {
            dir.Visible = dirL.Visible = true; dir.Enabled = true;
            dirL.Text = "Up is:";
            dir.Items.Clear(); dir.Items.AddRange(Axes); dir.SelectedItem = study.UpAxis;
        }
        else if (r.Side == "floor")
        {
            type.Visible = typeL.Visible = true; typeL.Text = "Floor:";
            type.Items.Clear();
            type.Items.AddRange(["Ground (rough, wind over terrain)", "Open (part free in the air)"]);
            type.SelectedIndex = f.Ground ? 0 : 1;
            // An unset terrain falls back to category II. FindIndex gives -1 when no category
            // matches.
            terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == (f.Terrain ?? "II"));
            dir.Visible = dirL.Visible = true; dir.Enabled = true;
            dirL.Text = "Up is:";
            dir.Items.Clear(); dir.Items.AddRange(Axes); dir.SelectedItem = f.Up;
        }
        SyncEditor();
    }

    /// <summary>
    /// Does nothing while the window is loading or when the current row is missing or not editable.
    /// Each path validates first, puts any message in errL or ShowError, and returns before Edit
    /// runs. Edit takes an undo label, the change, and the key or face that addresses it. An
    /// exception thrown inside is reported, not rethrown.
    /// </summary>
    void Apply()
    {
        if (loading) return;
        BRow? r = Cur;
        if (r is null || !r.Editable) return;
        try
        {
            if (r.Kind == "side") { ApplySide(r); return; }
            if (r.Kind == "contact")
            {
                if (ContactError(r) is { } ce) { errL.Text = ce; errL.Visible = true; return; }
                Edit("contact", () => SaveContact(r), r.Key); return;
            }
            // A porous body's card.
            if (r.Kind == "porous")
            {
                if (PorousError() is { } pe) { errL.Text = pe; errL.Visible = true; return; }
                Edit("porous body", () => SavePorous(r), r.Key); return;
            }
            // A solid body's card: a solid or a heat source.
            if (r.Kind == "body")
            {
                if (SolidError() is { } se) { errL.Text = se; errL.Visible = true; return; }
                var role = type.SelectedIndex == 1 ? Role.HeatSource : Role.Solid;
                Edit("body boundary", () =>
                {
                    BoundaryModel.SetTag(doc, r, new Roles.Tag { Role = role });
                    SaveSolid(r);
                }, r.Key); return;
            }
            var pick = SelectedRole();
            // No role is chosen, but a heat card other than Insulated is set, so the face is
            // treated as a wall and its heat is kept.
            if (pick is null && typeHasUnset && HeatHere && faceCards.SelectedTitle != "Insulated") pick = Role.Wall;
            if (pick is null)
            {
                // With several faces selected, each one is cleared and the multi-selection is
                // emptied.
                if (multi.Count > 1)
                {
                    var faces = multi.ToList();
                    Edit("clear boundaries", () => { foreach (var f in faces) BoundaryModel.SetTag(doc, f, null); },
                        null, r.Faces.FirstOrDefault());
                    multi.Clear();
                    return;
                }
                Edit("clear boundary", () => BoundaryModel.SetTag(doc, r, null), null, r.Faces.FirstOrDefault());
                return;
            }
            // The kind list is shown but nothing is picked, so its background is tinted and the
            // apply stops.
            if (kind.Visible && kind.SelectedIndex < 0)
            {
                errL.Text = "Choose what you set here: velocity, flow rate, total pressure or a fan curve.";
                errL.Visible = true; kind.BackColor = System.Drawing.Color.FromArgb(255, 241, 214); return;
            }
            kind.BackColor = SystemColors.Window;
            // Defaults are a speed kind pointing along the face normal; the branches below
            // overwrite them.
            var t = new Roles.Tag { Role = pick.Value, Kind = "speed", Dir = "normal" };
            // Without the heat edition the heat fields are not shown, so an existing wall's heat
            // settings are copied over rather than lost.
            if (!Edition.Heat && pick == Role.Wall && r.Tag is { IsHeat: true })
            { t.Kind = r.Tag.Kind; t.Value = r.Tag.Value;
              t.Preset = r.Tag.Preset; t.TaC = r.Tag.TaC; t.Emis = r.Tag.Emis; }
            if (pick == Role.Inlet || pick == Role.Outlet)
            {
                bool fan = false;
                if (pick == Role.Inlet && IsFan)
                {
                    fanEd.Tidy();
                    // An invalid curve is refused. The tag's value is the second item of the
                    // curve's first point.
                    if (fanEd.GetCurve(out string? fanErr) is not { } curve) { Refuse(fanErr, true); return; }
                    t.Kind = "fan";
                    t.Curve = FanMath.WithLinear(Roles.CurveString(curve), fanEd.Linear);
                    t.Value = curve[0].Item2;
                    fan = true;
                }
                if (!fan && !double.TryParse(Fmt.Typed(value.Text), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out t.Value)) { ShowError("Type a number."); return; }
                var q = ValueQ(pick.Value, kind.SelectedIndex);
                // Unit mode: a value typed in mph/in/°F is what the engineer set; the rest is SI.
                if (!fan) t.Value = Take(value, q, t.Value);
                // An outlet's flow rate is the fluid it DRAWS IN: a rate of 0 or below is
                // caught at the card.
                if (pick == Role.Outlet && kindsLoaded == "outletpart" && KindKey == "flow")
                {
                    t.Kind = "flow";
                    if (t.Value <= 0) { ShowError("An outlet's flow rate must be greater than 0 " + Units.Unit(q, us)
                        + " (the fluid it draws into the part). Fluid flowing out of the part here? Choose Inlet."); return; }
                }
                if (pick == Role.Inlet)
                {
                    if (!fan) { t.Kind = KindKey; t.Curve = null; }
                    // Only total pressure may be 0 or negative; every other inlet kind needs a
                    // positive value.
                    if (!fan && t.Kind != "ptotal" && t.Value <= 0)
                    {
                        string what = t.Kind == "flow" ? "flow rate must be greater than 0 " + Units.Unit(q, us)
                            : t.Kind == "wind" ? "basic wind velocity v_b,0 must be greater than 0 " + Units.Unit(q, us)
                            : "velocity must be greater than 0 " + Units.Unit(q, us);
                        ShowError("An inlet " + what + ". Flow leaving here? Choose Outlet.");
                        return;
                    }
                    // MphCheck may adjust the value through ref, or stop the apply by returning
                    // false.
                    if (!fan && (t.Kind == "speed" || t.Kind == "wind") && !MphCheck(ref t.Value)) return;
                    // Custom turbulence is not saved for wind. Intensity must lie in (0, 50]
                    // percent and is stored as a fraction (5 becomes 0.05); the length must be
                    // positive and is taken back to SI.
                    if (turbOwn && t.Kind != "wind")
                    {
                        if (!double.TryParse(Fmt.Typed(turbI.Text), NumberStyles.Float, CultureInfo.InvariantCulture, out double ti1)
                            || ti1 <= 0 || ti1 > 50 || !double.TryParse(Fmt.Typed(turbLen.Text), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double len1) || len1 <= 0)
                        { ShowError("Turbulence: an intensity between 0 and 50 % and a length scale above 0 " + Units.Unit(TurbQ, us) + " (or click Use suggested)."); return; }
                        t.TurbI = ti1 / 100; t.TurbL = Take(turbLen, TurbQ, len1);
                    }
                    // The temperature this inlet brings, carried with its flow.
                    if (tempOwn)
                    {
                        if (!double.TryParse(Fmt.Typed(tempBox.Text), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double tc))
                        { ShowError("Temperature: type a number."); return; }
                        double tcv = Take(tempBox, Q.Temperature, tc);
                        // The bounds are in SI degrees Celsius and are shown in the engineer's
                        // units.
                        if (tcv < -100 || tcv > 1000)
                        { ShowError($"Temperature: between {Units.Show(Q.Temperature, -100, us)} and {Units.Show(Q.Temperature, 1000, us)}."); return; }
                        t.TempC = tcv;
                    }
                    // A card you had set by hand keeps its direction when you move the boundary this way.
                    t.Dir = r.Tag?.Role == Role.Inlet ? r.Tag.Dir ?? "normal" : "normal";
                    // Index 0 forces the normal and index 2 reads a vector; any other index keeps
                    // the direction carried over above.
                    if (dir.SelectedIndex == 0) t.Dir = "normal";
                    else if (dir.SelectedIndex == 2)
                    {
                        var d = ParseVec(vec.Text);
                        // An empty vector box keeps the carried-over direction; text that is not
                        // three numbers is refused.
                        if (d is null) { if (vec.Text.Trim() != "") { vec.BackColor = System.Drawing.Color.FromArgb(255, 241, 214); ShowError("Type the direction as three numbers, e.g. 1, 0, 0."); return; } }
                        else
                        {
                            var o = Orient(d, r);   // turned round if it pointed out of the fluid
                            // A negative dot product means Orient reversed the typed vector.
                            if (Geometry.Dot(o, d) < 0) Status("The direction pointed out of the fluid; it was turned round to point in.");
                            t.Dir = Roles.DirString(o);
                        }
                    }
                }
            }
            if (pick == Role.Wall && HeatHere)
            {
                if (faceCards.Read(out string fk, out double fv, out string? fp, out double? ft, out double fe) is { } fb)
                { ShowError(fb); return; }
                // A wall row indented under a body that is one of the study's solids always stores
                // its heat card, even when insulated.
                bool wall = r.Indent > 0 && study.Solids.Any(b => b.Name == r.Body?.Name);
                // Since && binds tighter than ||, this is stored when the card is not none, or the
                // emissivity differs from the study's (0.9 without a flow), or the row is a solid
                // wall. Example: heat_none with 0.9 against a default of 0.9 stores nothing.
                if (fk != "heat_none" || fe > 0 && Math.Abs(fe - (study.Flow?.EmisWalls ?? 0.9)) > 1e-9 || wall)
                {
                    t.Kind = fk; t.Value = fv;
                    t.Preset = fp; t.TaC = ft;
                    // remember an emissivity only when it differs from the study's, or with a
                    // room or a heat transfer coefficient outside
                    if (fe > 0 && ((fk == "heat_room" || fk == "heat_h") || Math.Abs(fe - (study.Flow?.EmisWalls ?? 0.9)) > 1e-9))
                        t.Emis = fe;
                }
            }
            // Roughness comes from the box while it is shown. Otherwise a wall keeps the roughness
            // its old tag had.
            if (pick == Role.Wall && roughBox.Visible)
            {
                double k = RoughKs(out string? kerr);
                if (kerr is not null) { roughVal.BackColor = System.Drawing.Color.FromArgb(255, 241, 214); ShowError(kerr); return; }
                roughVal.BackColor = SystemColors.Window;
                // The preset key is kept only for a positive roughness taken from a named preset.
                t.Ks = k; t.KsPreset = k > 0 && RoughPreset.Key != "own" ? RoughPreset.Key : null;
            }
            else if (pick == Role.Wall && (r.Tag?.IsRough ?? false)) { t.Ks = r.Tag!.Ks; t.KsPreset = r.Tag!.KsPreset; }
            ClearError();
            // Math.Max turns an empty terrain selection into the first category.
            if (pick == Role.Ground) t.Terrain = Terrain.All[Math.Max(0, terrain.SelectedIndex)].Cat;
            if (multi.Count > 1) { ApplyMulti(t); return; }
            // Openings are addressed by their key, and every other row by its first face.
            Edit("boundary", () => BoundaryModel.SetTag(doc, r, t), null,
                r.Kind == "opening" ? null : r.Faces.FirstOrDefault(), r.Kind == "opening" ? r.Key : null);
        }
        catch (Exception ex)
        {
            // Any exception from the edit is shown in the status line and refused, with no
            // rethrow.
            Status("Could not set: " + ex.Message);
            Refuse("The part refused the change (" + ex.Message + ").", false);
        }
    }
    // The chosen roughness preset; the first when none is chosen.
    Roughness.Preset RoughPreset => roughList.SelectedIndex < 0 || roughList.SelectedIndex >= Roughness.Presets.Length
        ? Roughness.Presets[0] : Roughness.Presets[roughList.SelectedIndex];
    /// <summary>The list of roughness presets; a value of your own lands on the row that
    /// holds it.</summary>
    void FillRough(Roles.Tag? t)
    {
        // Setting the cell size to -1 makes SyncRough compute it again.
        roughCellM = -1;
        roughList.Items.Clear();
        foreach (var p in Roughness.Presets) roughList.Items.Add(Roughness.Line(p, us));
        // The list is as wide as its longest line plus a scroll bar and a margin, and never less
        // than 200 scaled pixels.
        int longest = Ui.Px(200);
        foreach (var s in roughList.Items)
            longest = Math.Max(longest, TextRenderer.MeasureText(s.ToString(), roughList.Font).Width
                + SystemInformation.VerticalScrollBarWidth + Ui.Px(10));
        roughList.Width = longest;          // wide enough for one line of its own, roughly
        double own = t?.Role == Role.Wall ? t.Ks : 0;
        // A stored value lands on a preset only when both the key and the roughness match (within
        // 1e-12). For example, ks 0.0001 with no preset key gives -1, so the last row, the
        // own-value row, is selected.
        int at = own <= 0 ? 0 : Array.FindIndex(Roughness.Presets, p => p.Key == (t!.KsPreset ?? "") && p.Key != "" && p.Key != "own"
            && Math.Abs(p.Ks - own) < 1e-12);
        // a value of your own: the row that holds it, when one holds it, otherwise the row for it
        roughList.SelectedIndex = own > 0 && at < 0 ? Roughness.Presets.Length - 1 : Math.Max(0, at);
        roughU.Text = Units.Unit(Q.SmallLength, us);
        if (own > 0) Put(roughVal, Q.SmallLength, own); else roughVal.Text = "";
    }
    /// <summary>
    /// A preset returns its own ks. The own-value row parses the box, converts it to SI, and
    /// accepts (0, 0.05]; on failure it returns 0 with err set.
    /// </summary>
    double RoughKs(out string? err)
    {
        err = null;
        var p = RoughPreset;
        if (p.Key != "own") return p.Ks;
        if (!double.TryParse(Fmt.Typed(roughVal.Text), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        { err = "Roughness: type the sand-grain roughness ks in " + Units.Unit(Q.SmallLength, us) + ", or pick a material."; return 0; }
        double ks = Take(roughVal, Q.SmallLength, v);
        if (ks <= 0 || ks > 0.05)
        { err = "Roughness: a value above 0 and up to " + Units.Show(Q.SmallLength, 0.05, us) + ", or Smooth."; return 0; }
        return ks;
    }
    void SyncRough()
    {
        var p = RoughPreset;
        bool own = p.Key == "own";
        // The value box and its unit appear only for the own-value row.
        roughVal.Visible = roughU.Visible = own;
        double ks = RoughKs(out string? kerr);
        string? warn = kerr;
        if (warn == null && ks > 0)
        {
            // Missing simulation settings fall back to new SimSettings.
            var s = Store.ReadSim(doc) ?? new SimSettings();
            // A laminar flow gets a warning that roughness has no effect, and no mesh check is
            // run.
            if (Turb.Resolve(s.Turbulence, study) == "laminar")
                warn = "This study's flow is laminar: there the wall friction does not depend on the roughness, so it changes nothing. It counts once the flow is turbulent.";
            else
            {
                // The cell size comes from one Job.Make call and is reused until FillRough resets
                // it. Any exception leaves the warning empty.
                try { if (roughCellM < 0) roughCellM = Job.Make(study, s, "Standard", false).CellM; warn = Roughness.Check(ks, roughCellM, us, "Standard"); }
                catch { }
            }
        }
        roughWarn.Text = warn ?? "";
        roughWarn.Visible = warn != null;
        tips.SetToolTip(roughList, (p.Key == "" ? "Smooth: " + p.Note
            : own ? p.Note : $"{p.Label}: {p.Note}, ks {Units.Show(Q.SmallLength, p.Ks, us)}")
            + ". A rough wall raises the friction, and with it the pressure drop, in turbulent flow (Colebrook, the Moody chart). The value is the equivalent sand-grain roughness ks of handbooks and pipe tables.");
    }

    /// <summary>
    /// The study's unit choice wins; without a study, the document's is used.
    /// </summary>
    bool us => study?.US ?? Units.US(doc);
    Q TurbQ => Q.SmallLength;
    void Put(System.Windows.Forms.TextBox b, Q q, double si)
    {
        b.Text = Units.Box(q, si, us);
        // Take compares against this text to decide whether the box was edited.
        shownVals[b] = (b.Text, si);     // what belongs with it: Take reuses this SI value verbatim
    }
    /// <summary>What travels to the solver. The box still shows what was typed, so when it is
    /// unchanged from what was put there the SI value is reused verbatim: a unit round trip
    /// would quietly drift it.</summary>
    double Take(System.Windows.Forms.TextBox b, Q q, double typed)
        => shownVals.TryGetValue(b, out var s) && s.Item1 == b.Text ? s.Item2 : Units.In(q, typed, us);

    // "Fan (curve)" chosen in the kind list.
    bool IsFan => KindKey == "fan";
    /// <summary>
    /// Maps list texts to keys by prefix, in this order. A missing text, or one that matches no
    /// prefix, gives speed, as "Velocity" and "Uniform velocity" do. "Flow rate (drawn in)" gives
    /// flow, and "Pressure (total)" gives ptotal.
    /// </summary>
    static string KeyOf(string? item)
    {
        item ??= "";
        if (item.StartsWith("No heat")) return "none";
        if (item.StartsWith("Power")) return "heat_power";
        if (item.StartsWith("Heat flux")) return "heat_flux";
        if (item.StartsWith("Fixed temp")) return "heat_temp";
        if (item.StartsWith("Fan")) return "fan";
        if (item.StartsWith("Pressure")) return "ptotal";
        if (item.StartsWith("Wind")) return "wind";
        if (item.StartsWith("Flow")) return "flow";
        return "speed";
    }
    /// <summary>
    /// The key of the selected kind; with nothing selected it is speed.
    /// </summary>
    string KindKey => KeyOf(kind.SelectedItem as string);
    /// <summary>The kind at an index of the current list; speed when the index is outside it.</summary>
    string KindAt(int i) => i >= 0 && i < kind.Items.Count ? KeyOf(kind.Items[i] as string) : "speed";
}
