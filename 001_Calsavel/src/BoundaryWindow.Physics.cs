/*
 * Builds the controls of the body panel for a solid (material, heat it makes, contact, coating,
 * what its other faces do) and for a porous body, and wires their events. Each handler marks the
 * study dirty only while loading is false, so filling the controls from code leaves it clean. Some
 * handlers set loading briefly so that changes they cascade into other controls are not taken as
 * user edits. PorVis decides which porous rows show from the resistance mode and flow direction,
 * and it guesses a flow axis when one is needed. PorPoints parses the datasheet table, and
 * PorTagNow writes the current porous inputs into a BodyTag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The part's physics: its solids and its porous bodies.</summary>
public sealed partial class BoundaryWindow
{
    // ---------------- The body's material and heat (C.0) ----------------

    void BuildSolidBox()
    {
        mat.Width = Ui.Px(300);
        mat.AccessibleName = "Material";
        mat.Items.AddRange(Materials.All.Select(m => (object)m.Name).ToArray());
        // UseMnemonic is off so an ampersand in a label's text shows as written instead of marking
        // an access key.
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 6, 2, 0), UseMnemonic = false };
        // "Custom…" is added after every material, so it is always the last item; the
        // SelectedIndexChanged handler relies on that to show the custom k, ρ, cp row.
        mat.Items.Add("Custom…");
        mat.DropDownWidth = Ui.Px(340);
        var matMark = Info.Mark("material", null);
        matMark.Margin = new Padding(Ui.Px(4), Ui.Px(6), 0, 0);
        solidBox.Controls.Add(new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0), Controls = { mat, matMark } });
        solidBox.Controls.Add(matNote);
        foreach (var b in new[] { kBox, rhoBox, cpBox })
            b.Width = Ui.Px(56);
        customRow.Controls.AddRange(new Control[] { L("k"), kBox, L("W/m·K   ρ"), rhoBox, L("kg/m³   cp"), cpBox, L("J/kg·K") });
        solidBox.Controls.Add(customRow);

        // Heat it makes.
        var powRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(6), 0, 0) };
        powBox.Width = Ui.Px(60);
        powRow.Controls.Add(L("Heat it makes:"));
        powRow.Controls.Add(powBox);
        powRow.Controls.Add(new Label
        {
            Text = "W in all (0 = none: a chip, a resistor, a coil, a motor makes heat)",
            AutoSize = true, ForeColor = System.Drawing.Color.DimGray,
            Padding = new Padding(2, 6, 0, 0),
        });
        var powMark = Info.Mark("bodyPower", null);
        powMark.Margin = new Padding(Ui.Px(4), Ui.Px(8), 0, 0);
        powRow.Controls.Add(powMark);
        solidBox.Controls.Add(powRow);
        // Picking only starts while the current item is a body, so the link does nothing for any
        // other kind of item.
        faceHeatLink.LinkClicked += (s, e) =>
        {
            if (Cur?.Kind == "body")
                StartPick();
        };
        solidBox.Controls.Add(faceHeatLink);
        contactRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0, Ui.Px(2), 0, 0) };
        contactBox.Width = Ui.Px(50);
        contactRow.Controls.Add(L("Solid-solid contact:"));
        contactRow.Controls.Add(contactBox);
        contactRow.Controls.Add(new Label
        {
            Text = "K·cm²/W (0 = perfect; thermal pad ≈ 1, grease 0.1-0.3, bare metal 1-5)",
            AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Padding = new Padding(2, 6, 0, 0),
        });
        var contactMark = Info.Mark("contact", null);
        contactMark.Margin = new Padding(Ui.Px(4), Ui.Px(8), 0, 0);
        contactRow.Controls.Add(contactMark);
        solidBox.Controls.Add(contactRow);

        // The coating on its faces: a link until clicked, then its row.
        coatRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        coatMm.Width = Ui.Px(50);
        coatK.Width = Ui.Px(44);
        coatRow.Controls.Add(L("Coating on its faces:"));
        coatRow.Controls.Add(coatMm);
        // This empty label sits between the thickness box and the conductivity box, using the same
        // padding as the other labels.
        coatRow.Controls.Add(L(""));
        coatRow.Controls.Add(coatK);
        coatRow.Controls.Add(new Label
        {
            Text = "W/m·K (paint 0.05 mm · 0.2; anodising 0.025 mm · 0.7; 0 = none)",
            AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Padding = new Padding(2, 6, 0, 0),
        });
        // The coating row stays hidden until the link is clicked, and the link then hides itself
        // so only one of the two shows.
        coatLink.LinkClicked += (s, e) => { coatRow.Visible = true; coatLink.Visible = false; };
        solidBox.Controls.Add(coatLink);
        solidBox.Controls.Add(coatRow);

        // Everything that isn't against the fluid.
        var outRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(6), 0, 0) };
        otherHead = outRow;
        outRow.Controls.Add(new Label
        {
            Text = "All its other faces (not against the fluid): what happens to heat there?",
            AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(0, 6, 2, 0), UseMnemonic = false,
        });
        var outMark = Info.Mark("outside", null);
        outMark.Margin = new Padding(Ui.Px(4), Ui.Px(8), 0, 0);
        outRow.Controls.Add(outMark);
        solidBox.Controls.Add(outRow);
        solidBox.Controls.Add(bodyCards);
        solidBox.Controls.Add(allWetNote);
        // A change in the cards can change whether the sun row applies, so OutsideVis runs first
        // and then the study is marked dirty.
        bodyCards.Changed += () => { OutsideVis(); if (!loading) MarkDirty(); };
        outAbs.Width = Ui.Px(44);
        outRow2.Controls.AddRange(new Control[] { L("Absorbs the sun α"), outAbs,
            new Label { Text = "(white paint 0.2-0.3, mid colours 0.6, black 0.9-0.95, bare aluminium 0.15)",
                        AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Padding = new Padding(2, 6, 0, 0) } });
        solidBox.Controls.Add(outRow2);
        // outRow, bodyCards, allWetNote and outRow2 were added after the contact and coating rows,
        // so they are moved to sit directly after powRow, in that order. If powRow is at index 3,
        // they take 4, 5, 6 and 7, and the later controls shift down.
        var idx = solidBox.Controls.GetChildIndex(powRow) + 1;
        foreach (var c in new Control[] { outRow, bodyCards, allWetNote, outRow2 })
            solidBox.Controls.SetChildIndex(c, idx++);
        faceHeatLink.Margin = new Padding(Ui.Px(2), Ui.Px(6), 0, Ui.Px(2));
        outAbs.TextChanged += (s, e) => { if (!loading) MarkDirty(); };
        foreach (var b in new[] { contactBox, coatMm, coatK })
            b.TextChanged += (s, e) => { if (!loading) MarkDirty(); };
        // This event also fires when code sets the index, so matPicked and MarkDirty are guarded
        // by loading, but the custom row's visibility and the note are always refreshed.
        mat.SelectedIndexChanged += (s, e) =>
        {
            customRow.Visible = mat.SelectedIndex == mat.Items.Count - 1;
            if (!loading) matPicked = true;
            MatNote();
            if (!loading) MarkDirty();
        };
        // This handler covers a user's choice in the dropdown, setting matPicked and the note
        // again on that path.
        mat.SelectionChangeCommitted += (s, e) =>
        {
            if (loading) return;
            matPicked = true;
            MatNote();
            MarkDirty();
        };
        // Typing any custom property counts as picking a material, even if the combo box was not
        // touched.
        foreach (var b in new[] { kBox, rhoBox, cpBox })
            b.TextChanged += (s, e) =>
            {
                if (loading) return;
                matPicked = true;
                MarkDirty();
            };
        powBox.TextChanged += (s, e) => { if (!loading) MarkDirty(); };
    }

    void OutsideVis()
    {
        // The sun absorptance row shows only when the flow has the sun on, the cards read without
        // an error (Read returns null), and the chosen handling is not "heat_none".
        outRow2.Visible = study?.Flow?.SunOn == true && bodyCards.Read(out var c, out _, out _, out _, out _) == null && c != "heat_none";
    }

    // ---------------- Porous (A.2) ----------------
    bool PorLiquid => (study?.Flow?.Rho ?? 1.2) >= 500;

    void BuildPorous()
    {
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 6, 2, 0), UseMnemonic = false };
        // The porous controls are built once; later calls return here.
        if (porBuilt) return;
        porBuilt = true;
        // The index order is relied on below: 0 datasheet, 1 perforated plate, 2 wire screen, 3
        // honeycomb. PorVis, the handlers and PorKeys all use these positions.
        porMode.Items.AddRange(new object[] { "From its datasheet: pressure drops at face velocities", "A perforated plate: its open area", "A woven wire screen: its open area", "A honeycomb or monolith: its cell density" });
        porMode.Width = Ui.Px(340);
        var porMark = Info.Mark("porous", null);
        porMark.Margin = new Padding(Ui.Px(4), Ui.Px(8), 0, 0);
        porBox.Controls.Add(new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0), Controls = { L("Resistance:"), porMode, porMark } });
        foreach (var cb in new[] { porOpen, porHole, porThick, porCpsi, porWall })
        {
            cb.Width = Ui.Px(52);
            cb.TextChanged += (s, e) => { if (!loading) { MarkDirty(); PorNote(); } };
        }
        porTable.Size = new Size(Ui.Px(150), Ui.Px(84));
        porTable.AccessibleName = "Datasheet points";
        porCurve.Size = new Size(Ui.Px(260), Ui.Px(84));
        porCurve.Paint += PorPaint;
        porTable.TextChanged += (s, e) =>
        {
            if (!loading) { MarkDirty(); PorNote(); }
            porCurve.Invalidate();
        };
        var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        pair.Controls.Add(porTable);
        pair.Controls.Add(porCurve);
        porSheet.Controls.Add(porTableL);
        porSheet.Controls.Add(pair);
        porBox.Controls.Add(porSheet);
        porHoleL = L("holes");
        porThickL = L("plate");
        porHoleU = L("mm");
        porThickU = L("mm thick");
        porOpenRow.Controls.AddRange(new Control[] { L("Open area"), porOpen,
            L(""), porHoleL, porHole, porHoleU, porThickL, porThick, porThickU });
        porBox.Controls.Add(porOpenRow);
        tips.SetToolTip(porMeasure, "Then click the flat face of the plate that the holes go through. Calsavel reads the open area, the hole size and the plate's thickness from it. Measured once, the plate's numbers stay in the study: a STEP file exported without the holes then meshes the plate as one porous body.");
        porMeasure.LinkClicked += (s, e) => StartPorHolesPick();
        porBox.Controls.Add(porMeasure);
        porWallL = L("  walls");
        porWallU = L("mm thick");
        porHoneyRow.Controls.AddRange(new Control[] { L("Cells per square inch"), porCpsi,
            porWallL, porWall, porWallU });
        porBox.Controls.Add(porHoneyRow);
        // Index 1, "along one axis only", is the item the honeycomb mode forces. PorDirKey reads
        // PorousLaw.Dirs at this combo box's index, so the two orders must match.
        porDir.Items.AddRange(new object[] { "through its thin side (a filter, a plate, a screen)",
            "along one axis only (a honeycomb, a monolith)", "the same in every direction (a foam, a packed bed)" });
        porDir.Width = Ui.Px(340);
        porDir.AccessibleName = "The flow passes";
        porBox.Controls.Add(new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Margin = new Padding(0, Ui.Px(4), 0, 0), Controls = { L("The flow passes:"), porDir } });
        // The first three items map to unit vectors on X, Y and Z. The fourth shows that the axis
        // came from a pick.
        porAxisBox.Items.AddRange(new[] { "X", "Y", "Z", "a picked direction" });
        porAxisBox.Width = Ui.Px(130);
        porAxisBox.AccessibleName = "Axis";
        Card.AsSecondary(porAxisPick);
        tips.SetToolTip(porAxisPick, "Then click a flat face (its normal) or a cylinder face (its axis) in the 3D view.");
        porAxisRow.Controls.AddRange(new Control[] { L("Along:"), porAxisBox, porAxisPick });
        porBox.Controls.Add(porAxisRow);
        porBox.Controls.Add(porAxisNote);
        porBox.Controls.Add(porNote);
        porMode.SelectedIndexChanged += (s, e) =>
        {
            if (!loading)
            {
                // Switching to honeycomb forces the direction to one axis and remembers the
                // previous direction in porDirBefore. Switching away restores it. Setting loading
                // during this stops porDir's own handler from clearing porDirBefore or marking
                // dirty partway through.
                var was = loading;
                loading = true;
                if (porMode.SelectedIndex == 3)
                {
                    if (porDir.SelectedIndex != 1) { porDirBefore = porDir.SelectedIndex; porDir.SelectedIndex = 1; }
                }
                else if (porDirBefore >= 0)
                {
                    porDir.SelectedIndex = porDirBefore;
                    porDirBefore = -1;
                }
                loading = was;
            }
            PorEndPick(); PorVis(); PorNote();
            if (!loading) MarkDirty();
        };
        porDir.SelectedIndexChanged += (s, e) =>
        {
            // A user's own direction choice drops the remembered one, so leaving honeycomb later
            // does not overwrite it.
            if (!loading) porDirBefore = -1;
            PorEndPick(); PorVis(); PorNote();
            if (!loading) MarkDirty();
        };
        porAxisBox.SelectedIndexChanged += (s, e) =>
        {
            if (loading) return;
            var i = porAxisBox.SelectedIndex;
            // X, Y or Z set an exact unit vector that is no longer a guess. "A picked direction"
            // leaves porAxisNow as it is until the pick button supplies one.
            if (i >= 0 && i < 3)
            {
                porAxisNow = new double[3];
                porAxisNow[i] = 1;
                porAxisGuessed = false;
            }
            PorVis();
            PorNote();
            MarkDirty();
        };
        porAxisPick.Click += (s, e) => StartPorAxisPick();
    }

    void PorEndPick()
    {
        // Axis picking ends when the direction no longer needs an axis, and the view returns to
        // browsing.
        if (mode == "paxis" && PorDirKey != "axis")
        {
            StopInteraction();
            StartBrowse();
        }
    }

    /// <summary>
    /// Selects the combo item that matches the vector. A component within 1e-4 of ±1 names that
    /// axis, so (0, −1, 0) selects Y, while (0.6, 0.8, 0) selects "a picked direction" and null
    /// clears the selection. loading is set so the axis handler does not overwrite porAxisNow.
    /// </summary>
    void PorSetAxis(double[]? v, bool guessed)
    {
        porAxisNow = v;
        porAxisGuessed = guessed;
        var was = loading;
        loading = true;
        int named = -1;
        for (int i = 0; i < 3; i++)
            if (v != null && Math.Abs(Math.Abs(v[i]) - 1.0) < 1e-4)
                named = i;
        porAxisBox.SelectedIndex = v == null ? -1 : named >= 0 ? named : 3;
        loading = was;
        PorVis();
        PorNote();
    }

    /// <summary>
    /// Honeycomb mode always gives "axis". Otherwise an unselected direction (−1) is clamped to the
    /// first entry of Dirs.
    /// </summary>
    string PorDirKey => porMode.SelectedIndex != 3 ? PorousLaw.Dirs[Math.Max(0, porDir.SelectedIndex)] : "axis";

    void PorVis()
    {
        var m = porMode.SelectedIndex;
        porSheet.Visible = m == 0;
        porOpenRow.Visible = m == 1 || m == 2;
        porHoneyRow.Visible = m == 3;
        foreach (var c in new Control[] { porHoleL, porHole, porHoleU, porThickL, porThick, porThickU })
            c.Visible = m == 1;
        porMeasure.Visible = m == 1;
        porDir.Enabled = !(m == 3); // a monolith is along one axis, by what it is
        var axis = PorDirKey == "axis";
        // A body with no clear thin side has nothing to pass through: say so.
        bool noThin = PorDirKey == "thin" && porBody != null && !PorousAxis.ThinClear(porBody);
        porAxisRow.Visible = axis;
        porAxisNote.Visible = axis || noThin;
        if (noThin)
        {
            porAxisNote.ForeColor = System.Drawing.Color.Firebrick;
            porAxisNote.Text = $"This body has no clear thin side ({PorousAxis.SizeText(porBody, us)}): choose 'along one axis only' or 'the same in every direction'.";
        }
        // The first time an axis is needed and none is set, it is guessed from the body.
        // PorSetAxis then calls PorVis again, and that inner call, now with an axis, draws it. The
        // return keeps the rest from running twice.
        if (axis && porAxisNow == null && porBody != null)
        {
            porAxisNow = PorousAxis.Guess(porBody, out porAxisGuessed);
            PorSetAxis(porAxisNow, porAxisGuessed);
            return;
        }
        // The axis is drawn in the view only while the direction uses it, and cleared otherwise.
        if (axis && porBody != null)
            PorousAxis.Show(doc, porBody, porAxisNow, true);
        else
            PorousAxis.Clear(doc);
        // The unit texts follow the us flag on every call, so they update when the units change.
        porTableL.Text = $"One point per line: the face velocity ({PorousLaw.VUnit(us)}), then the pressure drop ({PorousLaw.PUnit(us, PorLiquid)}). Paste from the datasheet or a spreadsheet.";
        porHoleU.Text = us ? "in" : "mm";
        porThickU.Text = us ? "in thick" : "mm thick";
        porWallU.Text = us ? "mil thick (0.001 in)" : "mm thick";
    }

    // The datasheet's points in the study's units, sorted by velocity.
    List<(double v, double dp)> PorPoints(out string? err)
    {
        err = null;
        var pts = new List<(double v, double dp)>();
        var lineNo = 0;
        // lineNo also counts blank lines, so the line number in an error matches the line in the
        // text box.
        foreach (var raw in porTable.Text.Replace("\r", "").Split('\n'))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0) continue;
            line = System.Text.RegularExpressions.Regex.Replace(line, @"[,;]\s+", " "); // a list separator is not the pair's comma
            // Tabs, semicolons and spaces split the pair, and a trailing comma on a token is
            // trimmed. For example, "2.0;\t35" becomes "2.0 35" and then the two tokens 2.0 and
            // 35.
            var p = line.Split(new[] { '\t', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.TrimEnd(',', ';')).Where(x => x.Length > 0).ToArray();
            // A line needs exactly two numbers above zero. Only the first bad line is reported
            // (??=), and bad lines are skipped while good ones are still kept.
            if (p.Length != 2 || !Num(p[0], out var v) || !Num(p[1], out var dp) || v <= 0 || dp <= 0)
                err ??= $"Line {lineNo} of the datasheet (\"{(line.Length > 24 ? line.Substring(0, 24) + "…" : line)}\"): two numbers above 0, the face velocity and the pressure drop.";
            else pts.Add((PorousLaw.VIn(v, us), dp / PorousLaw.PK(us, PorLiquid)));
        }
        // Sorting puts the lowest velocity first and the highest last, which PorTagNow uses for
        // its two summary points.
        return pts.OrderBy(x => x.v).ToList();
    }

    BodyTag PorTagNow(BodyTag bt)
    {
        bt.Role = BodyRole.Porous;
        bt.PorMode = PorKeys[Math.Max(0, porMode.SelectedIndex)];
        List<(double v, double dp)> pts = PorPoints(out _);
        // While the table text is unchanged since it was shown, the stored points are kept instead
        // of the ones re-read from their displayed text.
        if (porTable.Text == porTableShown && porPointsStored != null)
            pts = PorousLaw.Points(porPointsStored); // the table as shown: its stored points
        bt.PorPoints = PorousLaw.PointsText(pts);
        // The first and last points give the summary. With no points, V1 is 1 and Dp1 is 0; with
        // one point, V2 and Dp2 are 0.
        bt.PorV1 = pts.Count > 0 ? pts[0].v : 1; bt.PorDp1 = pts.Count > 0 ? pts[0].dp : 0;
        bt.PorV2 = pts.Count > 1 ? pts[^1].v : 0; bt.PorDp2 = pts.Count > 1 ? pts[^1].dp : 0;
        // Open area, hole size and thickness change only when their text parses. Otherwise the tag
        // keeps its earlier value. Lengths go through Units.In and are scaled by 1000 into
        // millimetres.
        if (Num(porOpen.Text, out var o)) bt.PorOpen = o;
        if (Num(porHole.Text, out var h)) bt.PorHoleMm = Units.In(Q.SmallLength, h, us) * 1000;
        if (Num(porThick.Text, out var th)) bt.PorThickMm = Units.In(Q.SmallLength, th, us) * 1000;
        // An unparsable cell density is stored as 0, not left unchanged.
        bt.PorCpsi = Num(porCpsi.Text, out var cp) ? cp : 0;
        bt.PorPitchMm = 0; // no pitch is asked
        // The wall in mils (US) or mm, stored in mm; unchanged since shown, the stored value.
        bt.PorWallMm = porWall.Text == porWallShown ? porWallStored
            : (Num(porWall.Text, out var wl) ? (us ? wl * 0.0254 : wl) : 0);
        // The axis text is written only for the axis direction and is left empty for the others.
        bt.PorDir = PorDirKey; bt.PorAxis = bt.PorDir == "axis" ? PorousAxis.Text(porAxisNow) : "";
        return bt;
    }
}
