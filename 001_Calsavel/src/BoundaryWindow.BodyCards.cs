/*
 * Builds and reads the editing tiles for porous bodies, contacts between touching solids, and
 * solid bodies. Each Fill method loads a body's stored tag into the controls. Each Error method
 * validates what was typed. Each Save method writes the result back through Store. The Note
 * methods turn the current inputs into a worked example, and PorNote also invalidates the curve so
 * PorPaint redraws it from the same datasheet points. The loading flag keeps fills from marking
 * the window dirty. emisBody stays null until a solid fill finishes, so emissivity following is
 * off during setup.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class BoundaryWindow : PanelForm
{
    /// <summary>Write the porous tile's note: the loss law it gives and what that means at two face velocities.</summary>
    private void PorNote()
    {
        // Nothing to describe until the tile is built and bound to a body; the tag is read fresh
        // from the controls each time, not from storage.
        if (!porBuilt || porBody == null) return;
        BodyTag now = PorTagNow(new BodyTag());
        // Without a study flow, the defaults are roughly air at room temperature: density in kg/m³
        // and kinematic viscosity in m²/s.
        double rho = study?.Flow?.Rho ?? 1.204;
        double nu = study?.Flow?.Nu ?? 1.516e-5;
        bool liq = PorLiquid;
        bool byAxis = now.PorDir == "axis";
        // The thickness comes from the model only when the flow runs along a chosen axis;
        // otherwise it stays 0 and the law must do without it.
        double thk = byAxis && porAxisNow != null ? PorousAxis.Extent(porBody, porAxisNow) : 0;
        if (byAxis)
        {
            porAxisNote.ForeColor = porAxisGuessed ? Card.Fair : Color.DimGray;
            porAxisNote.Text = porAxisNow == null ? "" :
                $"The body is {Units.Show3(Q.SmallLength, thk, us)} long along {PorousAxis.Name(porAxisNow)}; across it, it is closed."
                + (porAxisGuessed ? " Calsavel's guess (its longest side): check it." : "");
        }
        string hand = "";
        if (now.PorMode == "plate" || now.PorMode == "screen")
        {
            // Written as negated comparisons so that a NaN fraction also fails, and the bounds
            // themselves are rejected.
            if (!(now.PorOpen > 0.02) || !(now.PorOpen < 0.98)) { porNote.Text = "The open area: a fraction between 0.02 and 0.98 (0.4 = 40 % open)."; return; }
            // The tag stores the plate's sizes in mm and the law takes metres, hence the division
            // by 1000.
            double k = now.PorMode == "screen" ? PorousLaw.KScreen(now.PorOpen) : PorousLaw.KPlate(now.PorOpen, now.PorThickMm / 1000, now.PorHoleMm / 1000);
            hand = "Loss coefficient K ≈ " + Fmt.SigN(k, 3) + " (Idelchik, on the approach velocity) · ";
        }
        else if (now.PorMode == "honeycomb")
        {
            var h = PorousLaw.Honeycomb(now);
            if (h == null) { porNote.Text = "The cell density (cells per square inch, above 0) and the wall thickness (thinner than one cell)."; return; }
            // Channel velocity is face velocity divided by the open fraction phi, and Re = channel
            // velocity × hydraulic width / nu. Setting Re to 2000 gives this face velocity: nu
            // 1.516e-5, phi 0.8 and a 1 mm channel give 2000 × 1.516e-5 × 0.8 / 0.001 ≈ 24.3 m/s.
            double vCrit = 2000 * nu * h.Value.phi / h.Value.hyd;     // Re ≈ 2000 — the flow stops being laminar
            hand = $"Open frontal area {Fmt.SigN(h.Value.phi * 100, 2)} %, channels {Units.Show3(Q.SmallLength, h.Value.hyd, us)} wide, {Units.Show3(Q.SmallLength, thk, us)} long (from the model). "
                + $"The channels' flow is laminar up to about {PorousLaw.ShowV(vCrit, us)} face velocity.\n";
        }
        else if (now.PorMode == "datasheet" && byAxis == false && porBody != null && PorousAxis.ThinClear(porBody))
        {
            // Only datasheet mode, not set to an axis, on a body whose thin side is clear, says
            // which size the quoted drop applies to: the smallest of the body's sizes.
            hand = "The datasheet's pressure drop is taken over the body's thin side ("
                + Units.Show3(Q.SmallLength, System.Linq.Enumerable.Min(PorousAxis.Sizes(porBody)), us) + "). ";
        }
        // The law is Δp = A·v + B·v²; if neither coefficient is positive there is nothing to
        // evaluate, so the note asks for input instead.
        var (A, B) = PorousLaw.Law(now, rho, nu, thk);
        if (A <= 0 && B <= 0)
        {
            porNote.Text = now.PorMode == "datasheet"
                ? "Give at least one point: the pressure drop at a face velocity. One point gives the velocity-squared law; more points fit the curve."
                : hand.TrimEnd();
            return;
        }
        {
            // Two sample face velocities in m/s, lower for liquids. In US units they are round
            // ft/min values converted by 196.85 ft/min per m/s: 200 ft/min ≈ 1.016 m/s.
            double vLo = liq ? 0.2 : 1, vHi = liq ? 1 : 3;
            if (us) { vLo = (liq ? 50D : 200) / 196.8503937; vHi = (liq ? 200D : 600) / 196.8503937; }
            string air = study?.Flow?.Medium; air = string.IsNullOrEmpty(air) ? (liq ? "the liquid" : "air") : air;
            // Both drops come from the same quadratic: with A = 10 and B = 5, v = 1 gives 10 + 5 =
            // 15. The datasheet suffix names which terms the fit kept, from the signs of A and B.
            porNote.Text = hand + $"Δp ≈ {PorousLaw.ShowP(A * vLo + B * vLo * vLo, us, liq)} at {PorousLaw.ShowV(vLo, us)}, {PorousLaw.ShowP(A * vHi + B * vHi * vHi, us, liq)} at " +
                           $"{PorousLaw.ShowV(vHi, us)} face velocity ({air})"
                           + (now.PorMode == "datasheet" ? (A > 0 && B > 0 ? " · fitted: a part that grows with the velocity and a part with its square" : B > 0 ? " · fitted: grows with the velocity squared" : " · fitted: grows with the velocity") : "")
                           ;
        }
        // Forces PorPaint to redraw the curve against the inputs just described.
        porCurve.Invalidate();
    }

    /// <summary>The curve drawn beside the table: the datasheet points and the fitted line over
    /// them, with the scale of each axis written beside it.</summary>
    private void PorPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Parse errors are ignored here; PorousError reports them, and the curve just shows
        // whatever points read.
        var pts = PorPoints(out string? _);
        int w = porCurve.Width, hpx = porCurve.Height;
        int m = Ui.Px(6), mb = Ui.Px(14);
        using var axis = new Pen(Color.Silver);
        using var font = new Font("Segoe UI", 7.5f);
        using var grey = new SolidBrush(Color.Gray);
        // The axes are drawn first so an empty tile still shows its frame.
        g.DrawLine(axis, m, hpx - mb, w - m, hpx - mb);
        g.DrawLine(axis, m, m, m, hpx - mb);
        if (pts.Count == 0)
        {
            g.DrawString("the fitted curve appears here", font, grey, m + 4, hpx / 2 - 8);
            return;
        }
        var (fa, fb) = PorousLaw.Fit(pts);
        // The velocity axis runs 15 % past the fastest point so the last dot is not on the edge.
        double vmax = pts.Max(p => p.v) * 1.15;
        // The pressure scale covers both the highest measured drop and the fitted curve at the
        // axis end, plus 5 % headroom, so neither leaves the box.
        double pmax = Math.Max(pts.Max(p => p.dp), fa * vmax + fb * vmax * vmax) * 1.05;
        float X(double vel) => (float)(m + vel / vmax * (w - 2 * m));
        // Screen y grows downward, so a drop of 0 maps to the bottom axis and pmax maps to the top
        // margin.
        float Y(double dp) => (float)(hpx - mb - dp / pmax * (hpx - mb - m));
        using var line = new Pen(Color.FromArgb(30, 136, 229), 2f);
        // 41 samples give 40 straight segments from 0 to vmax.
        var curve = Enumerable.Range(0, 41).Select(i =>
        {
            double vel = vmax * i / 40;
            return new PointF(X(vel), Y(fa * vel + fb * vel * vel));
        }).ToArray();
        g.DrawLines(line, curve);
        using var dot = new SolidBrush(Color.FromArgb(211, 47, 47));
        // Each point is a 6 px dot centred on its value, hence the 3 px offsets.
        foreach (var pt in pts)
            g.FillEllipse(dot, X(pt.v) - 3f, Y(pt.dp) - 3f, 6f, 6f);
        // Axis labels are converted into the display units; the internal scale stays in the law's
        // own units.
        g.DrawString("0 … " + Fmt.SigN(PorousLaw.VOut(vmax, us), 2) + " " + PorousLaw.VUnit(us), font, grey, m + 2, hpx - mb + 1);
        g.DrawString(Fmt.SigN(pmax * PorousLaw.PK(us, PorLiquid), 2) + " " + PorousLaw.PUnit(us, PorLiquid), font, grey, m + 4, m - 2);
    }

    /// <summary>Fill the porous tile from the body's stored values.</summary>
    private void FillPorous(BRow r)
    {
        BuildPorous();
        porBody = r.Body;
        // A body with no stored tag is treated as a fresh porous body with default values.
        BodyTag src = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Porous };
        bool liq = PorLiquid;
        // An unknown or missing mode key gives IndexOf −1, which clamps to the first entry.
        porMode.SelectedIndex = Math.Max(0, Array.IndexOf(PorKeys, src.PorMode ?? "datasheet"));
        // One line per stored point, velocity and drop separated by a tab, converted to display
        // units and with spaces removed so the text parses back.
        porTable.Text = string.Join("\r\n", PorousLaw.PointsOf(src).Select(p => Fmt.SigN(PorousLaw.VOut(p.v, us), 4).Replace(" ", "") + "\t" + Fmt.SigN(p.dp * PorousLaw.PK(us, liq), 4).Replace(" ", "")));
        // These snapshots record what was loaded, so later edits can be told apart from the stored
        // values.
        porTableShown = porTable.Text;
        porPointsStored = PorousLaw.PointsText(PorousLaw.PointsOf(src));
        porDirBefore = -1;
        porOpen.Text = Fmt.Sig4(src.PorOpen);
        porHole.Text = Units.Box(Q.SmallLength, src.PorHoleMm / 1000, us);
        porThick.Text = Units.Box(Q.SmallLength, src.PorThickMm / 1000, us);
        // A stored cell pitch overrides the stored density: cells per square inch = (25.4 / pitch
        // in mm)², so a 1.27 mm pitch gives 20² = 400.
        porCpsi.Text = src.PorPitchMm > 0 ? Fmt.SigN(Math.Pow(25.4 / src.PorPitchMm, 2), 4).Replace(" ", "") : Fmt.Sig4(src.PorCpsi);
        // US units show the wall in mil; 1 mil is 0.0254 mm.
        porWall.Text = (us ? src.PorWallMm / 0.0254 : src.PorWallMm).ToString("G3", System.Globalization.CultureInfo.InvariantCulture);
        porWallShown = porWall.Text;
        porWallStored = src.PorWallMm;
        // A honeycomb's channels only run one way, so its direction is forced to an axis whatever
        // was stored.
        string dir = src.PorMode == "honeycomb" ? "axis" : (src.PorDir ?? "thin");
        porDir.SelectedIndex = Math.Max(0, Array.IndexOf(PorousLaw.Dirs, dir));
        porAxisNow = PorousAxis.Parse(src.PorAxis);
        porAxisGuessed = false;
        // With no stored axis, one is guessed from the body, and the flag marks it so the note
        // asks the user to check it.
        if (porAxisNow == null && dir == "axis") porAxisNow = PorousAxis.Guess(r.Body, out porAxisGuessed);
        porBox.Visible = true;
        PorSetAxis(porAxisNow, porAxisGuessed);
    }

    /// <summary>Null when the numbers read; what is wrong, when they do not.</summary>
    private string? PorousError()
    {
        // Mode indices: 0 datasheet, 3 honeycomb, and the rest are open-area modes, of which 1
        // also needs hole and thickness.
        int by = porMode.SelectedIndex;
        if (by == 0)
        {
            var pts = PorPoints(out string? gridErr);
            if (gridErr != null) return gridErr;
            if (pts.Count == 0) return $"The datasheet: at least one line with a face velocity ({PorousLaw.VUnit(us)}) and a pressure drop ({PorousLaw.PUnit(us, PorLiquid)}), both above 0.";
            // Only neighbouring points are compared. Velocities closer than a relative 1e-9 count
            // as equal, and a drop that falls as velocity rises usually means swapped columns.
            for (int i = 1; i < pts.Count; i++)
            {
                if (Math.Abs(pts[i].v - pts[i - 1].v) < 1e-9 * pts[i].v) return "Two datasheet points have the same face velocity: keep one of them.";
                if (pts[i].dp < pts[i - 1].dp) return $"The datasheet's pressure drop falls from {PorousLaw.ShowP(pts[i - 1].dp, us, PorLiquid)} to {PorousLaw.ShowP(pts[i].dp, us, PorLiquid)} as the velocity rises: check the two columns (velocity first, then pressure drop).";
            }
        }
        else if (by == 3)
        {
            if (!Num(porCpsi.Text, out double cpsi) || cpsi <= 0) return "The honeycomb: its cell density in cells per square inch, above 0 (400 is a common catalytic converter).";
            if (!Num(porWall.Text, out double ww) || ww < 0) return "The honeycomb: its wall thickness in " + (us ? "mil (thousandths of an inch)" : "mm") + " (0 or more).";
            // The fields above can each be valid while the cells are still impossible, for example
            // a wall as thick as the cell pitch; Honeycomb returns null for that.
            if (PorousLaw.Honeycomb(PorTagNow(new BodyTag())) == null) return "The honeycomb's walls are as thick as a whole cell: check the cell density and the wall thickness.";
        }
        else
        {
            if (!Num(porOpen.Text, out double open) || open <= 0.02 || open >= 0.98) return "The open area: a fraction between 0.02 and 0.98 (0.4 = 40 % open).";
            if (porMode.SelectedIndex == 1 && (!Num(porHole.Text, out double hd) || hd <= 0 || !Num(porThick.Text, out double th) || th <= 0))
                return "The perforated plate: its hole diameter and its thickness, in " + (us ? "in" : "mm") + ", above 0.";
        }
        // the flow's direction: the body's thin side, or one axis
        if (PorDirKey == "thin") return porBody != null && !PorousAxis.ThinClear(porBody)
            ? "This body has no clear thin side (" + PorousAxis.SizeText(porBody, us) + "): say which way the flow passes it, 'along one axis only' (with the axis) or 'the same in every direction'."
            : null;
        // Any direction other than thin or axis needs no further input and passes.
        return PorDirKey == "axis" && porAxisNow == null ? "The axis the flow passes along: choose X, Y or Z, or press 'Pick it in the 3D view…' and click a face." : null;
    }

    /// <summary>Write the tile onto the body; a changed law counts a revision and keeps the
    /// law it started from.</summary>
    private void SavePorous(BRow r)
    {
        BodyTag src = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Porous };
        // The law's text before and after the edit decides whether anything changed; other fields
        // alone do not count as a revision.
        string before = src.PorText();
        BodyTag now = PorTagNow(src);
        if (now.PorText() != before)
        {
            // Only the first change records the base, so later edits keep the law first loaded.
            // Rev 0 → 1 stores the old text; 1 → 2 leaves it alone.
            if (now.PorRev == 0) now.PorBase = before;
            now.PorRev++;
        }
        Store.WriteBody(r.Body, now);
    }

    // public so a test can pick a heat card, press OK and read what was stored
    public string HeatCardForTest(string key, string h, string v)
    {
        // The current row decides which card set the pick goes to: body cards for a body row, face
        // cards otherwise.
        var pick = Cur?.Kind == "body" ? bodyCards : faceCards;
        pick.PickForTest(key, h, v);
        okBtn.PerformClick();
        // Lets the click's handlers and the resulting layout run before the state is read back.
        Application.DoEvents();
        return (errL.Visible ? "ERROR " + errL.Text + " · " : "") + Dump();
    }

}

public sealed partial class BoundaryWindow
{
    // ---------------------------------------------------------------------------------------
    // Between two touching solids: perfect contact, paste, bare metal, a gap pad (thickness
    // and k) or a resistance from a datasheet; a note says what it means as a temperature step.
    // ---------------------------------------------------------------------------------------
    private double RoomC => study?.Flow?.RoomC ?? Job.Fluid(study).tempC;
    /// <summary>
    /// The fluid's wall body is recognised only by having the same name as the fluid.
    /// </summary>
    private bool st0FluidWall(BRow r) => study.Fluid != null && r.Body != null && r.Body.Name == study.Fluid.Name;

    /// <summary>
    /// The order here must match CKeys, since a radio's index is used as its key both ways. Each
    /// access builds a new array over the same controls.
    /// </summary>
    private RadioButton[] CRadios => new[] { cPerfect, cPaste, cMetal, cPad, cR };

    private void BuildContact()
    {
        // Mnemonics are off so characters such as '&' in a label show as typed.
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new(0, 6, 2, 0), UseMnemonic = false };
        cK.Width = cMm.Width = cRBox.Width = Ui.Px(50);
        contactPanel.Controls.Add(cPerfect);
        contactPanel.Controls.Add(cPaste);
        contactPanel.Controls.Add(cMetal);
        var padRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0) };
        padRow.Controls.AddRange(new Control[] { cPad, cMm, L("mm thick, k"), cK, L("W/m·K (gap pads 1-6)") });
        var rRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0) };
        rRow.Controls.AddRange(new Control[] { cR, cRBox, L("K·cm²/W (from the datasheet)") });
        contactPanel.Controls.Add(padRow);
        contactPanel.Controls.Add(rRow);
        contactPanel.Controls.Add(cNote);
        // The radios sit in different containers (the panel and two rows), and WinForms only makes
        // radios in the same container exclusive, so each one unchecks the others itself.
        foreach (var radio in CRadios)
        {
            var mine = radio;
            radio.CheckedChanged += (_, _) =>
            {
                if (mine.Checked) foreach (var other in CRadios) if (other != mine) other.Checked = false;
                CNote(); if (!loading) MarkDirty();
            };
        }
        foreach (var extra in new[] { cMm, cK, cRBox })
            extra.TextChanged += (_, _) => { CNote(); if (!loading) MarkDirty(); };
    }

    private HeatSetup.Contact ContactNow(BRow r)
    {
        int at = Array.FindIndex(CRadios, x => x.Checked);
        // With no radio checked, FindIndex gives −1, which falls back to the first key.
        var c = new HeatSetup.Contact { A = r.Body?.Name, B = r.Side, Kind = CKeys[Math.Max(0, at)] };
        Num(cMm.Text, out c.Mm); Num(cK.Text, out c.K); Num(cRBox.Text, out c.R);
        return c;
    }

    private void CNote()
    {
        var r = Cur;
        if (r?.Kind != "contact") return;
        var c = ContactNow(r);
        // The resistance is in K·cm²/W, so the step is R × W/cm². With R = 0.2, 10 W through 4 cm²
        // is 2.5 W/cm² and gives 0.5 K.
        cNote.Text = c.RNow <= 0
            ? "The two bodies pass heat as if they were one: no temperature step where they touch."
        : $"Where they touch, the temperature steps by {Fmt.SigN(c.RNow, 3)} K for every W/cm² crossing (1 W through 1 cm²); e.g. 10 W through 4 cm² → {Fmt.SigN(c.RNow * 10 / 4.0, 3)} K.";
    }

    private void FillContact(BRow r)
    {
        selLabel.Text = r.Label;
        typeL.Visible = type.Visible = false;
        pickBtn.Visible = allBtn.Visible = false;
        // The group row for all contacts has no pair to edit; it only explains, and leaves the
        // contact panel as it was.
        if (r.Kind == "contacts")      // no contact row: a note instead
        {
            desc.Text = "Calsavel found these solid bodies touching each other. Heat crosses where they touch; how well depends on the contact (paste, a pad, bare metal). Click a pair to set it; unset pairs are perfect contact.";
            return;
        }
        contactPanel.Visible = true;
        var c = HeatSetup.Find(HeatSetup.ReadContacts(study.Flow), r.Body?.Name, r.Side);
        // An older per-body resistance on either body, the larger one, becomes the starting value
        // when the pair has no entry of its own.
        double bareR = Math.Max(Store.ReadBody(r.Body)?.ContactR ?? 0,
                        Store.ReadBody(study.Solids.FirstOrDefault(b => b.Name == r.Side))?.ContactR ?? 0);
        string kind = c?.Kind ?? (bareR > 0 ? "r" : "perfect");
        for (int i = 0; i < CKeys.Length; i++) CRadios[i].Checked = CKeys[i] == kind;
        // Blank or zero values fall back to 1 mm, k = 3 W/m·K and 1 K·cm²/W, so a radio switch
        // never starts from an empty box.
        cMm.Text = Fmt.Sig4(c != null && c.Mm > 0 ? c.Mm : 1);
        cK.Text = Fmt.Sig4(c != null && c.K > 0 ? c.K : 3);
        cRBox.Text = Fmt.Sig4(c?.Kind == "r" ? c.R : bareR > 0 ? bareR : 1);
        desc.Text = $"How heat crosses from {r.Body?.Name} to {r.Side} where they touch.";
        CNote();
    }

    private string? ContactError(BRow r)
    {
        var c = ContactNow(r);
        // Only the pad and resistance kinds take numbers; perfect, paste and metal always pass.
        if (c.Kind == "pad" && (c.Mm <= 0 || c.K <= 0))
            return "Thermal pad: its thickness (mm) and its conductivity k (W/m·K), both above 0.";
        return c.Kind == "r" && c.R <= 0 ? "Resistance: a number above 0 K·cm²/W (or choose Perfect contact)." : null;
    }

    private void SaveContact(BRow r)
    {
        // Prefer the flow stored in the document, so the contact list read here matches what gets
        // written back.
        var flow = Store.ReadFlow(doc) ?? study.Flow;
        var list = HeatSetup.ReadContacts(flow);
        var c = ContactNow(r);
        var old = HeatSetup.Find(list, c.A, c.B);
        // One entry per pair: any existing one found for A and B is dropped before the new one is
        // added.
        if (old != null) list.Remove(old);
        list.Add(c);
        flow.Contacts = HeatSetup.WriteContacts(list);
        Store.WriteFlow(doc, flow);
        // the per-body bare-metal field those pairs used to write: a pair's own list is truth now
        foreach (var b in study.Solids.Where(x => x.Name == c.A || x.Name == c.B))
        {
            var tg = Store.ReadBody(b);
            if (tg != null && tg.ContactR > 0) { tg.ContactR = 0; Store.WriteBody(b, tg); }
        }
    }

    private void MatNote()
    {
        // An index outside the list (such as the Custom row) counts as no known material, and the
        // note asks for the three values instead.
        var m = mat.SelectedIndex >= 0 && mat.SelectedIndex < Materials.All.Count ? Materials.All[mat.SelectedIndex] : null;
        matNote.Text = m == null ? "Type its conductivity k, density ρ and specific heat cp." :
            $"k {Fmt.Sig4(m.K)} W/m·K{(m.KThrough > 0 ? " along it, " + Fmt.Sig4(m.KThrough) + " through it" : "")} · ρ {Fmt.Sig4(m.Rho)} kg/m³ · cp {Fmt.Sig4(m.Cp)} J/kg·K · ε {Fmt.Sig4(m.Emis)}"
            + (matChosen || matPicked ? "" : matGuessed ? (matGeneric ? "  (a suggestion: the STEP file names no material for this body: pick what it is made of in the list, this one too if it is right)" : "  (a suggestion: pick what this body is made of in the list, this one too if it is right)") : matFromInventor != null ? $"  (from the CAD model: {matFromInventor})" : "");
        // Kept at the end so the emissivity card sees the same material the note just described.
        EmisFollowsMaterial();   // a suggestion moves what the tile shows (a pick or a saved value stays)
    }

    // Where the emissivity comes from, for the card's note, and the material's name without
    // what follows it in brackets.
    private static string EmisSource(Materials.Mat m, bool suggested)
        => m.Name == "Custom"
            ? "our default (a Custom material has none of its own)"
            : $"the {(suggested ? "suggested " : "")}material ({m.Name.Split(" (")[0]})";

    /// <summary>
    /// Returns null for Custom, and otherwise the material's lower-case name without its bracketed
    /// part.
    /// </summary>
    private static string? EmisMetal(Materials.Mat m)
        => m.Name == "Custom" ? null : m.Name.Split(" (")[0].ToLowerInvariant();

    /// <summary>Let the emissivity card follow the material the tile shows.</summary>
    private void EmisFollowsMaterial()
    {
        // No body bound yet, for example during a fill, means nothing follows.
        if (emisBody == null) return;
        // Only when the user has neither a saved material nor a new pick does the card track the
        // automatic guess; otherwise it uses the list selection.
        bool pick = !matChosen && !matPicked;
        var m = pick ? Materials.For(null, emisBody).Item1
                     : mat.SelectedIndex >= 0 && mat.SelectedIndex < Materials.All.Count ? Materials.All[mat.SelectedIndex] : new Materials.Mat("Custom", 0, 0, 0, 0.9, "");
        bodyCards.EmisFollow(m.Emis, EmisSource(m, pick && matGuessed), EmisMetal(m));
    }

    private void FillSolid(BRow r)
    {
        bool show = r.Kind == "body" && SolidHere;
        // Cleared first so the MatNote calls triggered while the controls load cannot push
        // emissivity to the previous body.
        emisBody = null;
        matL.Visible = solidBox.Visible = show;
        if (!show) return;
        var src = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Solid };
        var (guess, guessed) = Materials.For(src, r.Body);
        matChosen = !string.IsNullOrEmpty(src.Material);
        matPicked = false;
        matGuessed = guessed && !matChosen;
        matGeneric = Materials.InventorGeneric(r.Body);
        // A material read from the CAD model is named with its CAD suffix removed; without a saved
        // material, the CAD model's material name is shown instead.
        matFromInventor = !matChosen && guess.Name.EndsWith(" (from the CAD model)") ? guess.Name.Replace(" (from the CAD model)", "") + ", the CAD model's own values" : !matChosen ? Materials.InventorName(r.Body) : null;
        bool fromCad = !matChosen && guess.Name.EndsWith(" (from the CAD model)");
        // CAD values go in as a custom entry, the last item in the list, so the boxes show the
        // model's own k, ρ and cp.
        if (src.Material == "Custom" || fromCad) { mat.SelectedIndex = mat.Items.Count - 1; kBox.Text = Fmt.Sig4(fromCad ? guess.K : src.K); rhoBox.Text = Fmt.Sig4(fromCad ? guess.Rho : src.SolidRho); cpBox.Text = Fmt.Sig4(fromCad ? guess.Cp : src.Cp); }
        else mat.SelectedIndex = Math.Max(0, Materials.All.IndexOf(guess));
        customRow.Visible = src.Material == "Custom" || fromCad;
        if (contactRow != null) contactRow.Visible = false;
        // The coating row shows when the body has a coating; otherwise its link does.
        bool coated = src.CoatMm > 0;
        if (coatRow != null) { coatRow.Visible = coated; coatLink.Visible = !coated; }
        powBox.Text = src.PowerW > 0 ? Fmt.Sig4(src.PowerW) : "0";
        contactBox.Text = Fmt.Sig4(src.ContactR);
        coatMm.Text = Fmt.Sig4(src.CoatMm);
        coatK.Text = src.CoatK > 0 ? Fmt.Sig4(src.CoatK) : "0";
        // The stored outside mode maps to a card key, and anything unknown becomes "heat_none".
        // Without a saved preset, h ≥ 300 reads as a liquid and lower as a breeze.
        bodyCards.Load(src.Outside == "room" ? "heat_room" : src.Outside == "h" ? "heat_h" : "heat_none",
            src.OutsideH, string.IsNullOrEmpty(src.OutsidePreset) ? src.OutsideH >= 300 ? "liquid" : "breeze" : src.OutsidePreset,
            src.OutsideTaC, src.Emis > 0 ? src.Emis : guess.Emis, RoomC, study.Flow?.Radiation ?? false, us);
        // A body every face of which faces the fluid: its heat is the wall's own, so a card for
        // the outside has nothing to say. Say it instead of asking, when the body has faces loaded.
        bool allWet = r.Faces.Count > 0 && r.Faces.All(f => BoundaryModel.Wetted(study).Contains(BoundaryModel.Key(f)));
        bodyCards.Visible = otherHead.Visible = !allWet;
        allWetNote.Visible = allWet;
        allWetNote.Text = $"All {r.Faces.Count} of its faces are against the fluid: its heat goes into the {(study.Fluid?.Name ?? "fluid")} there, by itself. Nothing else to set for its faces.";
        outAbs.Text = Fmt.Sig4(src.Absorb);
        { var em = src.Emis; var mg = guess.Name == "Custom" ? 0.9 : guess.Emis; bodyCards.EmisFrom(mg, EmisSource(guess, guessed), EmisMetal(guess), em); emisBody = r.Body; OutsideVis(); MatNote(); }
    }
}
