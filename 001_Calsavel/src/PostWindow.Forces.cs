using System.Text.Json;
using WfForm = System.Windows.Forms.Form;

namespace Calsavel;

public sealed partial class PostWindow : WfForm
{
    /// <summary>The part's centre of gravity in metres, any part shape (a sketch on a plane
    /// included): the centroid of the volume between the triangles and the origin, summed over
    /// every solid of the part; the old part centre when the geometry cannot be read.</summary>
    private double[] SolidsCentre()
    {
        // The cache is keyed by the geometry hash, so callers that ask once per row do not facet
        // the part again.
        var steps = Steps.Hash(doc);
        if (cogCache != null && cogFor == steps) return cogCache;
        double V = 0;
        var c = new double[3];
        try
        {
            foreach (var b in Study.Analyse(doc).Solids)
                foreach (var f in b.Faces)
                    foreach (var tri in Exporter.Facets(f, 0.05))
                    {
                        // The centroid of each tetrahedron spanned by a facet and the origin is (p
                        // + q + r + 0) / 4. Weighting it by the signed volume and dividing by the
                        // total gives the solid's centroid. Example: p=(1,0,0), q=(0,1,0),
                        // r=(0,0,1) gives v = 1/6 and a centroid of (0.25, 0.25, 0.25).
                        double[] p = tri[0], q = tri[1], r = tri[2];
                        // The signed volume of the tetrahedron face-(0,0,0).
                        double v = (p[0] * (q[1] * r[2] - q[2] * r[1]) - p[1] * (q[0] * r[2] - q[2] * r[0])
                                    + p[2] * (q[0] * r[1] - q[1] * r[0])) / 6d;
                        // Facets with opposite winding cancel, so a closed solid sums to its
                        // volume. If every solid is wound the other way, V and c both change sign
                        // and c / V is unchanged.
                        V += v;
                        for (int k = 0; k < 3; k++) c[k] += v * (p[k] + q[k] + r[k]) / 4d;
                    }
        }
        catch (Exception ex) { Log.Write("centre of gravity: " + ex.Message); }
        // A flat sketch or unreadable geometry leaves V near zero, so the old part centre is used.
        // That fallback is cached too, and it is not retried until the step hash changes.
        cogCache = Math.Abs(V) > 1e-15 ? [.. c.Select(x => x / V)] : BodyCentre();
        cogFor = steps;
        return cogCache;
    }
    private static double[] Vec3(JsonElement e, string k)
    {
        // Null means the value is absent or not a 3-vector; every caller checks for null before
        // using it. GetDouble throws on a non-number element.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var a)
            || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() != 3) return null;
        return [.. a.EnumerateArray().Select(x => x.GetDouble())];
    }
    private static double Dot(double[] a, double[] b) => a[0]*b[0] + a[1]*b[1] + a[2]*b[2];
    /// <summary>Moves a moment expressed about a CAG to the axes at another point: M about C, with the
    /// force F, becomes M about P = M + (C - P) x F (the axes do not move: M_P - M_C = (C - P) x F).
    /// The aero frames run through the same centre, so the drag, lift and side force are unchanged.</summary>
    private static double[] Shift(double[] M, double[] C, double[] P, double[] F)
    {
        var d = new[] { C[0] - P[0], C[1] - P[1], C[2] - P[2] };
        // This is M + d × F with d = C - P. Example: C=(1,0,0), P=(0,0,0), F=(0,0,10) and M=0 give
        // (0, -10, 0).
        return [M[0] + d[1] * F[2] - d[2] * F[1], M[1] + d[2] * F[0] - d[0] * F[2],
                M[2] + d[0] * F[1] - d[1] * F[0]];
    }
    private (double[] flow, double[] up, double[] side) Frame(JsonElement s)
    {
        if (!s.TryGetProperty("frame", out var fr)) return (null, null, null);
        return (Vec3(fr, "flow"), Vec3(fr, "up"), Vec3(fr, "side"));
    }

    /// <summary>The moment reading of a whole-part moment (N·m, about the reference centre), either unit
    /// system: "683 N·m" / "504 lbf·ft".</summary>
    public static string MomentText(double nm, bool us)
        => us ? Fmt.Sig4(nm * 0.7375621) + " lbf·ft" : Fmt.Sig4(nm) + " N·m";

    /// <summary>The whole part's moments of the run about the moment point, in the flow frame:
    /// (pitch, yaw, roll, moment point).</summary>
    private (double pitch, double yaw, double roll, string about) WholeMoments(JsonElement s)
    {
        try
        {
            if (!s.TryGetProperty("forces", out var f) || f.ValueKind != JsonValueKind.Object)
                return (0, 0, 0, null);
            // The first entry of "forces" is the whole part. If "forces" is empty, First throws,
            // and the catch returns zeros.
            var whole = f.EnumerateObject().First().Value;
            var (flow, up, side) = Frame(s);
            var F = Vec3(whole, "F_N"); var M = Vec3(whole, "M_Nm"); var cg = Vec3(whole, "cofr_m");
            if (flow == null || F == null || M == null || cg == null) return (0, 0, 0, null);
            var mp = Shift(M, cg, MomentPoint(out var at), F);
            // The order is pitch about side, yaw about up, roll about the flow, matching the sign
            // line in ForceLines.
            return (Dot(mp, side), Dot(mp, up), Dot(mp, flow), at);
        }
        catch { return (0, 0, 0, null); }
    }

    /// <summary>The run's force result for one named group (the patch or patches it carries), or null.</summary>
    private JsonElement? GroupOf(string patch)
    {
        if (runSummary.ValueKind != JsonValueKind.Object
            || !runSummary.TryGetProperty("groups", out var gs) || gs.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var g in gs.EnumerateArray())
            if (g.TryGetProperty("patch", out var p) && p.GetString() == patch) return g;
        return null;
    }

    /// <summary>The "Force on faces…" button: nothing picked yet → a note on how to pick;
    /// faces picked → a group of them; already picking → the session ends and names them.</summary>
    private void StartFacePick()
    {
        // While a session is open, the same button acts as Done.
        if (fPicking) { FinishFacePick(); return; }
        if (!AroundPart)
        { measureNote.Text = "Force on faces works in flow around a part (with an air box): the faces get a surface of their own in the mesh."; return; }
        var picked = SoloAi.Selected(doc);
        if (picked.Count > 0) { AddFaceGroup(picked); return; }
        measureNote.Text = "First pick the faces in the part's 3D view (click a face, Ctrl+click " +
            "the others: the wheels, the struts…), then choose Force on faces again.";
    }

    /// <summary>The button shows the pick count while the session waits for Done.</summary>
    private void FaceCount()
    {
        if (fPicking) mFaces.Text = $"Done ({fSel?.SelectedEntities.Count ?? 0} faces)";
    }

    /// <summary>Ends the session and names whatever was picked (the "Done" button).</summary>
    private void FinishFacePick()
    {
        var faces = new List<CadShape.Face>();
        try
        {
            // The faces are read before StopFacePick, which clears fSel. If fSel is already null,
            // the exception is swallowed and the empty list reports "No face was picked".
            foreach (var o in fSel.SelectedEntities)
                if (o is CadShape.Face f) faces.Add(f);
        }
        catch { }
        StopFacePick(faces.Count == 0 ? "No face was picked: no group made." : null);
        if (faces.Count > 0) AddFaceGroup(faces);
    }

    /// <summary>Ends the session: the button back to its ask text, the measurement list back,
    /// the interaction stopped, and an optional note.</summary>
    private void StopFacePick(string msg)
    {
        fPicking = false;
        mFaces.Text = "＋ Force on faces…";
        AddRow();
        // Stop may throw, but the picking state is still cleared after it, so the button never
        // stays stuck as Done.
        try { fIe?.Stop(); } catch { }
        fIe = null; fSel = null;
        if (msg != null) measureNote.Text = msg;
    }

    /// <summary>A new force group of these faces: the dialog names it, every chosen face is
    /// tagged, one transaction. Faces not on the part's solids (the sky, the flow volume, an
    /// excluded body fed by its own patch) and faces already wearing a role (an opening is the
    /// opening's force, not a body's) are not taken.</summary>
    private void AddFaceGroup(List<CadShape.Face> faces)
    {
        var onParts = new HashSet<string>(Study.Analyse(doc).Solids.Select(b => b.Name));
        var keep = new List<CadShape.Face>();
        int away = 0, wearing = 0;
        var olds = new HashSet<string>();          // the groups the picked faces left
        foreach (var f in faces)
        {
            string solid = null;
            try { solid = f.Parent.Name; } catch { }
            // A face whose parent cannot be read counts as off the part.
            if (solid == null || !onParts.Contains(solid)) { away++; continue; }
            var tag = Roles.Read(f);
            if (tag != null && (tag.Role == Role.Inlet || tag.Role == Role.Outlet))
            { wearing++; continue; }
            // Only the old group's label is kept for the note. Writing the new tag below replaces
            // the old one.
            var old = Forces.Read(f);               // a face already in a group moves, not copies
            if (old.id != null) olds.Add(old.name);
            keep.Add(f);
        }
        string skipNote = (away > 0 ? $" {away} picked face(s) are not on the part's solid bodies " +
            "(the air box, an excluded body) and were left out." : "") +
            (wearing > 0 ? $" {wearing} face(s) are openings of the part (inlet / outlet): their force is counted with the opening." : "");
        if (keep.Count == 0) { measureNote.Text = "No face of the part to group." + skipNote; return; }
        // The number is only a starting suggestion; UniqueName decides the final default.
        int n = Forces.All(doc).Count + 1;
        const string doing = "force on faces";
        string name = Ui.Ask(doing,
            $"Name of the group ({keep.Count} face" + (keep.Count == 1 ? "" : "s") + "; e.g. \"Landing gear\"):",
            UniqueName($"Force group {n}"));
        // An empty or blank answer is treated as a cancel, and nothing is written.
        if (string.IsNullOrWhiteSpace(name)) { measureNote.Text = "Cancelled: no group made."; return; }
        name = name.Trim();
        string id = Forces.NewId();
        // All tags go in one transaction: either every kept face is tagged or none is.
        var tx = app.TransactionManager.StartTransaction(doc, "Calsavel force on faces");
        try
        {
            foreach (var f in keep) Forces.Write(f, id, name);
            tx.End();
        }
        catch (Exception ex)
        {
            try { tx.Abort(); } catch { }
            measureNote.Text = "The group could not be kept on the faces: " + ex.Message;
            return;
        }
        // The faces that left a group leave with it: a measurement that no longer matches
        // its kept faces is removed, not left empty.
        var left = Forces.All(doc);
        // Moving faces can empty the group they came from. Measurements of groups that no longer
        // exist are dropped here, after the commit.
        foreach (var d in MStore.Items.Where(d => d.Kind == "faces" && !left.ContainsKey(d.Pick)).ToList())
            MStore.Items.Remove(d);
        double area = keep.Sum(Geometry.AreaM2);
        bool us = Units.US(doc);
        MStore.Items.Add(new MeasureDef
        {
            Id = "m" + Guid.NewGuid().ToString("N")[..8], Kind = "faces", Pick = id,
            Patches = [Forces.PatchOf(id)], Name = name, Made = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + "Z"
        });
        SaveMeasures();
        FillMeasures();
        measureNote.Text =
            $"\"{name}\": {keep.Count} face" + (keep.Count == 1 ? "" : "s") + ", " +
            (us ? Fmt.Sig4(area * 10.7639) + " ft²" : Fmt.Sig4(area) + " m²") +
            ". Its force and moments come with the next run: the faces get a surface of their " +
            "own in the mesh, so the next run makes the mesh again." +
            (olds.Count > 0 ? " Moved here from " + string.Join(", ", olds.Select(x => "\"" + x + "\"")) + "." : "") +
            skipNote;
    }

    /// <summary>A measurement table row for a "faces" group: the size of its faces' force, or why
    /// there is none yet.</summary>
    private void FaceRow(ListViewItem li, MeasureDef d)
    {
        bool us = Units.US(doc);
        // A missing Pick is looked up as "", so the row reads "no faces left" and does not throw.
        if (!Forces.All(doc).ContainsKey(d.Pick ?? ""))
        { li.SubItems.Add("no faces left"); li.SubItems.Add(""); li.SubItems.Add(""); li.ForeColor = Ui.Amber; return; }
        var c = GroupOf(d.Patches?.FirstOrDefault());
        if (c == null)
        { li.SubItems.Add("next run"); li.SubItems.Add(""); li.SubItems.Add(""); li.ForeColor = Card.Grey; return; }
        var f = Vec3(c.Value, "F_N");
        // Three sub-items are always added, one each for the flow, total pressure and force
        // columns, so every row stays as wide as the header.
        li.SubItems.Add("");
        li.SubItems.Add("");
        // The size of the force is |F|. Example: F=(3,4,0) shows as 5 N.
        li.SubItems.Add(f != null ? Units.Show(Q.Force, Math.Sqrt(Dot(f, f)), us) : "");
    }

    /// <summary>The study panel's text for a "faces" measurement from its group's result.</summary>
    private string FaceText(MeasureDef d)
    {
        bool us = Units.US(doc);
        // A missing group and a group with no faces left both give n = 0.
        int n = Forces.All(doc).TryGetValue(d.Pick ?? "", out var kept) ? kept.Item2.Count : 0;
        if (n == 0) return d.Name + ": its faces are gone from the part (the STEP file was read " +
            "again and changed?). Remove it and pick the faces again.";
        var c = GroupOf(d.Patches?.FirstOrDefault());
        if (c == null) return $"{d.Name}: {n} face" + (n == 1 ? "" : "s") + ". Its force and moments come with the next " +
            "run (set after this run: the faces get a surface of their own in the mesh).";
        return string.Join("\n", ForceLines(d.Name, c.Value, us, n));
    }

    /// <summary>The force result lines of one group, in this unit system: the three aero forces in the
    /// flow frame (drag, lift and side force), the force in the part's own axes, the three moments in the
    /// flow frame (pitch, yaw and roll) and the moment in the part's own axes, the pressure / friction
    /// split, a "groups + rest = whole" line, then the sign conventions. No force or no flow direction
    /// → the name only.</summary>
    private List<string> ForceLines(string name, JsonElement g, bool us, int faces = 0)
    {
        var L = new List<string>();
        string V3(double[] z, Func<double, string> f) => "(" + string.Join(", ", z.Select(f)) + ")";
        // A force, a force component and a moment component, in the unit system asked for.
        string Ls(double n) => Units.Show(Q.Force, n, us);
        string Num(double n) => Fmt.Sig4(Units.Out(Q.Force, n, us));
        string Tnm(double nm) => Fmt.Sig4(us ? nm * 0.7375621 : nm);
        L.Add(name + (faces > 0 ? $" · {faces} face{(faces == 1 ? "" : "s")}" : ""));
        var F = Vec3(g, "F_N");
        var Mm = Vec3(g, "M_Nm");
        var (flow, up, side) = Frame(runSummary);
        var cog = Vec3(runSummary.GetProperty("forces").EnumerateObject().First().Value, "cofr_m");
        // Without a force or a flow direction, only the name line is returned.
        if (F == null || flow == null) return L;
        L.Add($"Drag {Ls(Dot(F, flow))} · lift {Ls(Dot(F, up))} · side force {Ls(Dot(F, side))}");
        L.Add("Force in the part's axes (x, y, z) " + V3(F, Num) + " " + Units.Unit(Q.Force, us));
        var c = MomentPoint(out var at);
        // Both moments are moved from the run's reference centre to the chosen moment point.
        // A missing moment or centre drops both moment lines.
        var mpInStudy = Mm != null && cog != null ? Shift(Mm, cog, c, F) : null;
        if (mpInStudy != null)
        {
            L.Add($"Moments {at}: pitch {MomentText(Dot(mpInStudy, side), us)} · " +
                $"yaw {MomentText(Dot(mpInStudy, up), us)} · roll {MomentText(Dot(mpInStudy, flow), us)}");
            L.Add("Moment in the part's axes (x, y, z) " + V3(mpInStudy, Tnm) + " " + (us ? "lbf·ft" : "N·m"));
        }
        var p = Vec3(g, "pressure_N");
        // Friction is the total minus the pressure part, per component. Example: F=(10,0,0) and
        // pressure (8,0,0) give a friction of (2,0,0).
        if (p != null) L.Add($"  of the force, pressure {V3(p, Num)}, friction " +
            $"{V3(F.Zip(p).Select(t => t.First - t.Second).ToArray(), Num)} {Units.Unit(Q.Force, us)}");
        if (runSummary.TryGetProperty("groups_check", out var chk)
            && chk.TryGetProperty("ok", out var ok))
            L.Add(ok.ValueKind == JsonValueKind.True
                ? "The groups and the rest of the part add up to the whole part's walls (checked)."
                : "The groups and the rest of the part miss the whole part's force by " +
                  Ls(chk.TryGetProperty("off_N", out var o) ? o.GetDouble() : 0) +
                  ": a face may be in no patch.");
        L.Add("Pitch + = the upstream end up · yaw about up · roll about the flow (right-hand rule) · " +
              "pressure + friction on these faces only.");
        return L;
    }

    /// <summary>"Whole part", each group and the rest of the part: the force (Fx, Fy, Fz) and the moment
    /// (Mx, My, Mz) of each, with each group's torque about the moment point, and the
    /// same values in the flow frame (pitch, yaw and roll) so the sizing numbers read next to them; the
    /// moment point, so the numbers feed a structural study. N and N·m, or lbf / lbf·ft.</summary>
    private string ForceValuesText()
    {
        static string I(double x) => SoloForceCopy.Num(x);
        if (runSummary.ValueKind != JsonValueKind.Object || !runSummary.TryGetProperty("forces", out var forces))
            return "This run has no forces.";
        var whole = forces.EnumerateObject().First().Value;
        var cg = Vec3(whole, "cofr_m");
        // The point's text goes in the heading, so pasted numbers keep the moment point they refer
        // to.
        var at = MomentPoint(out var point);
        var rows = new List<(string name, double[] F, double[] M)>();
        if (runSummary.TryGetProperty("groups", out var gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (var g in gs.EnumerateArray())
                rows.Add((g.GetProperty("label").GetString(), Vec3(g, "F_N"), Vec3(g, "M_Nm")));
        if (runSummary.TryGetProperty("rest", out var rest) && rest.ValueKind == JsonValueKind.Object)
            rows.Add(("The rest of the part", Vec3(rest, "F_N"), Vec3(rest, "M_Nm")));
        // The whole part comes last, after the groups and the rest, so the total reads below its
        // parts.
        rows.Add(("Whole part" + (runSummary.TryGetProperty("jets", out _) ? " (with its openings' reaction)" : ""),
                  Vec3(whole, "F_N"), Vec3(whole, "M_Nm")));
        var (flow, up, side) = Frame(runSummary);
        var c = at;
        var sb = new System.Text.StringBuilder();
        sb.Append($"Forces and moments of {SoloForceCopy.RunName(run?.Label)}, in the part's axes; moments {point}\n");
        // The columns are tab-separated, so the table pastes into spreadsheet columns.
        sb.Append("Name\tFx (N)\tFy (N)\tFz (N)\tMx (N·m)\tMy (N·m)\tMz (N·m)\tPitch (N·m)\tYaw (N·m)\tRoll (N·m)\n");
        // Rows with no force are left out. A missing moment or centre writes zeros, so the columns
        // stay aligned.
        foreach (var (name, F, M) in rows)
            if (F != null)
                sb.Append($"{name}\t{I(F[0])}" + $"\t{I(F[1])}" +
                          $"\t{I(F[2])}" + $"\t{I(M != null && cg != null ? Shift(M, cg, c, F)[0] : 0)}" +
                          $"\t{I(M != null && cg != null ? Shift(M, cg, c, F)[1] : 0)}" +
                          $"\t{I(M != null && cg != null ? Shift(M, cg, c, F)[2] : 0)}" +
                          SoloForceCopy.Turns(M != null && cg != null ? Shift(M, cg, c, F) : [0, 0, 0], up, side, flow) + "\n");
        sb.Append("In a stress analysis: a force on the group's faces (components Fx, Fy, Fz) and a moment " +
                  "(Mx, My, Mz); the moment is about the point above.\n");
        sb.Append(SoloForceCopy.Signs(up) + "\n");
        return sb.ToString();
    }
    /// <summary>Keeps the result text, its long button notes, both button rows and the table
    /// inside the window.</summary>
    private void FitMeasure(int w)
    {
        // The inner width never drops below the 200 floor, even in a very narrow window.
        int inner = Math.Max(Ui.Px(200), w - Ui.Px(RowAt100));  // inner width, one scrollbar + border off
        // Sizes are only reassigned when the width changes, so a resize to the same width causes
        // no extra layout.
        if (measureDetail.MaximumSize.Width != inner)
        {
            measureDetail.MaximumSize = new Size(inner, 0);
            measureNote.MaximumSize = new Size(inner, 0);
        }
        // mRow1 is null until BuildMeasure has run. mRow2 is set in the same build, so checking
        // one covers both.
        if (mRow1 != null && mRow1.MaximumSize.Width != inner)
        {
            mRow1.MaximumSize = new Size(inner, 0);
            mRow2.MaximumSize = new Size(inner, 0);
        }
        if (measureList.Width != inner)
        {
            measureList.Width = inner;
            // Columns sized from the actual control width: on a narrow window the four columns
            // would otherwise add up wider than the control and the table would scroll sideways.
            int cw = inner - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - Ui.Px(6);
            // Each of the three value columns takes 22 % with a floor, and the name column takes
            // the rest. Example: cw=500 gives 110 each and 170 for the name.
            int rest = Math.Max(Ui.Px(70), cw * 22 / 100);
            measureList.Columns[1].Width = rest;
            measureList.Columns[2].Width = rest;
            measureList.Columns[3].Width = rest;
            measureList.Columns[0].Width = Math.Max(Ui.Px(90), cw - 3 * rest);
        }
    }

    private Control BuildMeasure()
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Card.Soft, Padding = new Padding(Ui.Px(10), Ui.Px(4), Ui.Px(10), Ui.Px(8)),
            Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6))
        };
        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        head.Controls.Add(Card.Caption("Measure in this run"));
        var mHelp = Info.Mark("measure");
        mHelp.Margin = new Padding(Ui.Px(4), Ui.Px(10), 0, 0);
        head.Controls.Add(mHelp);
        panel.Controls.Add(head);
        var row1 = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        foreach (var b in new[] { mBoundary, mCut, mBody, mFaces })
        {
            Card.AsSecondary(b);
            b.Margin = new Padding(0, 0, Ui.Px(4), Ui.Px(4));
            row1.Controls.Add(b);
        }
        tip.SetToolTip(mFaces, "Pick faces of the part in the 3D view (the wheels and struts, a wing, the " +
            "tail) and name them: the next run reports their force and moments apart from the rest of " +
            "the part (drag, lift, side force; pitch, yaw, roll), ready for a stress analysis.");
        mFaces.Click += (_, _) => Guard(StartFacePick);
        mFaces.Visible = AroundPart;
        tip.SetToolTip(mBoundary, "The flow through an inlet, an outlet or an opening, with its average " +
            "pressures, velocity and temperature.");
        tip.SetToolTip(mCut, "Click a cylindrical face in the 3D view of the part (a cut across that pipe) or a flat face (a cut in its plane): " +
            "the flow through it, its pressures, velocity and temperature.");
        tip.SetToolTip(mBody, "The force and moment the flow puts on a body or on the walls (pressure + friction)" +
            (Edition.Heat ? ", and the heat it gives to the fluid." : "."));
        mBoundary.Click += (_, _) => Guard(() => PatchMenu(mBoundary, false));
        mBody.Click += (_, _) => Guard(() => PatchMenu(mBody, true));
        mCut.Click += (_, _) => Guard(StartMeasurePick);
        panel.Controls.Add(row1);
        panel.Controls.Add(BuildMomentRow());
        mAboutRow.Visible = AroundPart;

        // The measurement table: name, flow, total pressure, and temperature or force.
        measureList.Columns.Add("Measurement", Ui.Px(170));
        measureList.Columns.Add("Flow", Ui.Px(90));
        measureList.Columns.Add("Total p", Ui.Px(90));
        measureList.Columns.Add(Edition.Heat ? "T · force" : "Force", Ui.Px(90));
        mRow1 = row1;
        AddRow();
        measureList.SelectedIndexChanged += (_, _) => MeasureDetail();
        measureList.Visible = false;
        panel.Controls.Add(measureList);
        panel.Controls.Add(measureDetail);
        var row2 = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        mRow2 = row2;
        foreach (var b in new[] { mRename, mRemove })
        {
            Card.AsSecondary(b);
            b.Margin = new Padding(0, 0, Ui.Px(4), 0);
            row2.Controls.Add(b);
        }
        mRename.Click += (_, _) => Guard(() =>
        {
            var d = SelectedDefs().FirstOrDefault();
            if (d == null) return;
            var ask = Ui.Ask("rename measurement", "Name of the measurement:", d.Name);
            if (string.IsNullOrWhiteSpace(ask)) return;
            d.Name = ask.Trim();
            // A face group carries its name in its tags: they move too.
            if (d.Kind == "faces") Forces.Rename(doc, d.Pick, d.Name);
            SaveMeasures();
            FillMeasures();
        });
        mRemove.Click += (_, _) => Guard(() =>
        {
            var d = SelectedDefs();
            if (d.Count == 0) return;
            bool groups = d.Any(x => x.Kind == "faces");
            if (!Ui.Confirm("remove measurement",
                (d.Count == 1 ? "Remove the measurement \"" + d[0].Name + "\" from the study?"
                    : $"Remove {d.Count} measurements from the study?") +
                (groups ? " A force group's faces become plain walls again: the next run makes the mesh again without its surface." : ""),
                "Remove", "Keep", this)) return;
            foreach (var m in d)
            {
                MStore.Items.Remove(m);
                measured.Remove(m.Id);
                // Removing a face group also clears its tags, so its faces mesh as plain walls
                // again.
                if (m.Kind == "faces") Forces.Remove(doc, m.Pick);
            }
            SaveMeasures();
            FillMeasures();
        });
        mRename.Visible = mRemove.Visible = false;
        panel.Controls.Add(row2);
        panel.Controls.Add(measureNote);
        measureDetail.MaximumSize = new Size(Ui.Px(560), 0);
        measureNote.MaximumSize = new Size(Ui.Px(560), 0);
        return panel;
    }
    /// <summary>
    /// The store is loaded on first use and kept afterwards.
    /// </summary>
    private MeasureStore MStore => mstore ?? (mstore = LoadMeasures());
}
