using System.Globalization;
using System.Runtime.InteropServices;
using Calsavel.CadShape;
using static Calsavel.Ui;
using Application = System.Windows.Forms.Application;

namespace Calsavel;

/// <summary>
/// Assigns a role to a face, or to an opening (a shared edge of two faces), on a STEP part.
/// </summary>
public sealed partial class BoundaryWindow : PanelForm
{
    /// <summary>The row the editor shows, if any.</summary>
    BRow? Cur => curKey != null ? rows.FirstOrDefault(r => r.Key == curKey) : null;

    /// <summary>Clear the document's selection, the 3D highlight and the multi-selection.</summary>
    void EndEdit()
    {
        try { ((dynamic)doc.SelectSet).Clear(); } catch { }
        try { hl?.Clear(); } catch { }
        if (multi.Count > 0)
        {
            multi.Clear();
            oneBoundary.Visible = false;
        }
    }

    public int MultiCount => multi.Count;

    /// <summary>The face row shown for one face of a multi-selection (one per face).</summary>
    static BRow FaceRow(CadShape.Face f) => new()
    {
        Key = "face:" + BoundaryModel.Key(f),
        Kind = "patch",
        Faces = [f],
        Body = f.Parent,
        Tag = Roles.Read(f),
        Label = "face",
    };

    /// <summary>
    /// Toggle one face in the Ctrl-click set shown at once: add it, or remove it if it is
    /// already there. The set includes the boundary you opened this window from.
    /// </summary>
    public void ToggleFace(CadShape.Face f)
    {
        // The set starts from the opened row only on the first toggle. Body and side rows never
        // join it.
        if (multi.Count == 0 && Cur != null && Cur.Kind != "body" && Cur.Kind != "side")
            multi.Add(Cur);          // start the set from what was opened here
        // Only single-face rows match here. A face that sits inside a multi-face group row is not
        // found, so it is added as a row of its own.
        var at = multi.FindIndex(m => m.Faces.Count == 1
                                      && m.Faces[0].TransientKey == f.TransientKey);
        if (at >= 0)
            multi.RemoveAt(at);
        else
            multi.Add(FaceRow(f));
        SetMulti(multi.ToList());
    }

    /// <summary>
    /// Edit several boundaries together: faces or groups, mixed. Each keeps what it has;
    /// what you set is applied to all of them.
    /// </summary>
    public void SetMulti(IEnumerable<BRow> targets)
    {
        multi.Clear();
        // A row counts as a duplicate when it has the same number of faces and every face is
        // already present, in any order. Null targets are skipped, so unknown keys from
        // SetMultiKeys drop out.
        foreach (var t in targets ?? Enumerable.Empty<BRow>())
            if (t != null && t.Kind != "body" && t.Kind != "side"
                && !multi.Any(m => m.Faces.Count == t.Faces.Count
                    && m.Faces.All(a => t.Faces.Any(b => b.TransientKey == a.TransientKey))))
                multi.Add(t);               // a boundary, once
        // Toggling one of two faces off leaves one. The whole set is then dropped, and the current
        // row is edited alone.
        if (multi.Count < 2)
        {
            // Only one left (every toggled face was removed): back to single editing.
            multi.Clear();
            oneBoundary.Visible = false;
            OnRowSelected();
            return;
        }
        editMode = true;
        // Show the first boundary of the set as the current row, fill the editor, then
        // paint every face of every boundary at once.
        var at = rows.FindIndex(r => r.Faces.Any(x => x.TransientKey == multi[0].Faces[0].TransientKey));
        if (at >= 0) curKey = rows[at].Key;
        // OnRowSelected highlights only the current row, so HighlightMulti must run last to
        // repaint every face of the set.
        OnRowSelected();
        SetMode();
        foreach (var b in new[] { splitBtn, mergeBtn, removeBtn, pickBtn, allBtn, openingBtn })
            b.Visible = false;
        HighlightMulti();
    }

    /// <summary>Edit exactly these faces at once, however they are boundaries or groups.</summary>
    public void SetMultiFaces(IEnumerable<CadShape.Face> faces) =>
        SetMulti(faces.Select(FaceRow));

    /// <summary>
    /// A kind was chosen for an unset face: present the fields for it, so the user fills
    /// in (or keeps) the value and the app knows what to do with this face.
    /// </summary>
    void TypeChosen()
    {
        var chosen = SelectedRole();
        // The value is reset to the role's default only when the role actually changes to inlet or
        // outlet. Picking the same role again keeps what was typed.
        if (chosen is Role.Inlet or Role.Outlet && Cur?.Tag?.Role != chosen)
            Put(value, ValueQ(chosen.Value, 0), Roles.Info(chosen.Value).Default);
        Freeze();                      // picking a kind redoes the fields; one repaint
        try
        {
            SyncEditor();
        }
        finally
        {
            Thaw();
        }
        MarkDirty();
        if (UserSettings.Load().BoundaryColours)
        {
            swatch.Visible = true;
            swatch.ForeColor = BoundaryColours.Preview(chosen);
        }
    }

    /// <summary>Choose a kind from the keyboard.</summary>
    public bool PresetType(Role r)
    {
        var at = Array.IndexOf(typeRoles, r);
        if (at < 0 || type.Items.Count == 0) return false;
        // With the unset entry, typeRoles index 2 becomes combo index 3.
        type.SelectedIndex = at + (typeHasUnset ? 1 : 0);   // the combo has an “unset” entry first
        TypeChosen();
        // Put the cursor in value, ready to type: after this handler returns.
        try { BeginInvoke(new Action(() => { if (IsDisposed) return; try { value.Focus(); value.SelectAll(); } catch { } })); } catch { }
        return true;
    }

    /// <summary>What the Type combo shows for the current row.</summary>
    public string TypeText => type.Text;

    /// <summary>Select several boundaries at once, for the test.</summary>
    public void SetMultiKeys(IEnumerable<string> keys) =>
        SetMulti(keys.Select(k => rows.FirstOrDefault(r => r.Key == k)!));

    /// <summary>
    /// Paint every face of every boundary of the multi-selection at once.
    /// </summary>
    void HighlightMulti()
    {
        if (multi.Count < 2) return;
        try
        {
            hl?.Clear();
            foreach (var f in multi.SelectMany(m => m.Faces))
                hl?.AddItem(f);
        }
        catch { }
    }

    /// <summary>True when the picked boundaries carry different choices.</summary>
    bool MultiDiffers => multi.Count > 1
              && multi.Select(m => m.Tag == null ? "–" : $"{m.Tag.Role}|{m.Tag.Kind}|{m.Tag.Value:R}")
                  .Distinct().Count() > 1;

    /// <summary>
    /// Writes one tag to every boundary of the multi-selection as one undoable edit, then ends the
    /// multi-selection.
    /// </summary>
    void ApplyMulti(Roles.Tag t)
    {
        // Flow rate across several boundaries: for each one, or in total to split by area.
        double total = t.Kind == "flow" ? t.Value : 0;
        bool split = false;
        if (t.Role == Role.Inlet && t.Kind == "flow")
        {
            var choice = Ui.Ask("Flow rate", $"The flow rate {Units.Show(Q.FlowRate, t.Value, us)} for {multi.Count} boundaries: for each of them, or in total (split by their areas)?",
                                "For each one", "In total, split by area");
            // null means the question was cancelled, so nothing is written.
            if (choice is null) return;
            // false is the second button, "In total, split by area".
            split = choice == false;
        }
        // Worked example: a total of 3 over boundaries of 1 m² and 2 m² gives 1 and 2.
        var areaAll = multi.Sum(m => m.Faces.Sum(Geometry.AreaM2));
        Edit($"{multi.Count} boundaries", () =>
        {
            if (oneBoundary.Checked)
            {
                // One boundary, not one each: all the faces into a single row and one apply,
                // exactly as one Ctrl+click of several faces.
                var row = new BRow { Kind = "patch", Faces = multi.SelectMany(m => m.Faces).ToList() };
                BoundaryModel.SetTag(doc, row, t);
                return;
            }
            foreach (var m in multi)
            {
                var own = Roles.Copy(t);
                // With zero total area, each boundary keeps the full value instead of a share.
                if (split && areaAll > 0)   // by-area share of the total, for this boundary's faces
                    own.Value = total * m.Faces.Sum(Geometry.AreaM2) / areaAll;
                // One group for this boundary's faces; a lone face gets a group of its own.
                var id = m.Faces.Count > 1 ? Roles.NewGroupId() : null;
                foreach (var f in m.Faces)
                {
                    Roles.Write(f, own);
                    Roles.SetGroup(f, m.Faces.Count > 1 ? id! : Roles.NewGroupId());
                }
            }
        }, null, multi[0].Faces.FirstOrDefault());
        multi.Clear();
        oneBoundary.Visible = false;
        oneBoundary.Checked = false;
    }

    /// <summary>
    /// Several rows at once: the rows being merged, else the lone current row.
    /// </summary>
    List<BRow> Selected()
    {
        // The merge list is returned only when it holds more than one row. Otherwise this is a new
        // list holding Cur, or an empty one.
        if (merging.Count > 1) return merging;
        return Cur == null ? new List<BRow>() : new List<BRow> { Cur };
    }

    void Reload(string? keepKey, CadShape.Face? keepFace = null)
    {
        // loading stays true for the whole refill and is reset in finally, even if analysis or
        // building throws.
        loading = true;
        try
        {
            study = Study.Analyse(doc);
            rows = BoundaryModel.Build(doc, study, expanded);
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var r in rows)
            {
                var item = new ListViewItem(r.Dot) { UseItemStyleForSubItems = false };
                item.SubItems.Add(new string(' ', 4 * r.Indent) + (r.Indent > 0 ? "└ " : "") + r.Label);
                item.SubItems.Add(r.TypeText);
                item.SubItems.Add(r.ValueText ?? "");
                item.SubItems.Add(r.DirText ?? "");
                item.ForeColor = r.Dot == "✗" ? Color.FromArgb(217, 59, 59)   // missing
                    : r.Dot == "!" ? Color.FromArgb(194, 122, 0)              // review
                    : r.Dot == "●" ? Color.FromArgb(67, 160, 71)              // done
                    : Color.Gray;                                             // unset
                if (r.Tag == null && r.Kind != "body" && r.Kind != "side")
                    item.SubItems[2].ForeColor = Color.Gray;
                list.Items.Add(item);
            }
            list.EndUpdate();
            FitColumns();
            // Keep the selected row: prefer the face's row, else any row holding it
            var at = keepFace != null
                ? rows.FindIndex(r => r.Faces.Any(f => f.TransientKey == keepFace.TransientKey) && r.Kind != "body")
                : keepKey != null ? rows.FindIndex(r => r.Key == keepKey) : rows.FindIndex(r => r.Key == curKey);
            // The second pass also accepts the body row.
            if (at < 0 && keepFace != null)
                at = rows.FindIndex(r => r.Faces.Any(f => f.TransientKey == keepFace.TransientKey));
            // If nothing matches, this falls back to the first row, or to null when there are no
            // rows.
            curKey = at >= 0 ? rows[at].Key : rows.FirstOrDefault()?.Key;

            var left = BoundaryModel.UnsetFaces(rows);
            var blocking = study.Issues.Where(i => i.Blocking).ToList();
            // A missing inlet or outlet gets its own hint in the footer; the other blocking
            // issues are listed as they are.
            var noPorts = blocking.Where(i => Study.IsMissingInletOutlet(i.Message)).ToList();
            var notes = blocking.Except(noPorts).ToList();
            var fs = new List<string>();
            if (noPorts.Count > 0)
                fs.Add("Set at least one inlet and one outlet: double-click a face above."
                       + (HeatHere && study.Flow?.Gravity == true
                           ? " (Natural convection without a fan: the bottom opening as an inlet at 0 Pa total pressure, the top as an outlet.)"
                           : ""));
            // This counts faces, not rows: top-level unset patch and group rows whose default is
            // slip.
            var slip = rows.Where(r => r.Kind is "patch" or "group" && r.Indent == 0 && r.Tag == null && SlipDefault(r))
                .Sum(r => r.Faces.Count);
            // Whatever unset faces are not slip faces are reported as walls.
            var plain = left - slip;
            if (slip > 0) fs.Add($"{(slip == 1 ? "1 outer face of the box not set: it is Symmetry / slip wall, as on Calsavel's own box" : $"{slip} outer faces of the box not set: they are Symmetry / slip wall, as on Calsavel's own box")}");
            if (plain > 0) fs.Add($"{(plain == 1 ? "1 face not set: it is a wall" : $"{plain} faces not set: they are walls")}");
            footer.Text = string.Join("\n", fs);
            if (!editMode)
            {
                help.Text = noPorts.Count > 0 ? "" : "Double-click a boundary in the tree to edit it, or right-click a face in the 3D view (Ctrl+click for several): Set boundary…";
                help.Visible = help.Text.Length > 0;
            }
            footer.ForeColor = Ui.Note;
            if (notes.Count > 0)
            {
                // With 5 notes this shows 3 lines, then "… and 2 more".
                footer.Text = string.Join("\n", notes.Take(3).Select(i => i.Message))
                              + (notes.Count > 3 ? $"\n… and {notes.Count - 3} more" : "")
                              + (notes.Any(i => i.Faces.Count > 0) ? "   (click to go there)" : "")
                              + (fs.Count > 0 ? "\n" + string.Join("\n", fs) : "");
                // Amber replaces the note colour only when there are blocking issues other than a
                // missing inlet or outlet.
                footer.ForeColor = Ui.Amber;
            }
            // Never wider than the dialog can show, and as many lines as the text needs.
            footer.MaximumSize = new Size(Math.Max(Px(300), ClientSize.Width - Px(260)), 0);
            SoloUpShow();
            openingBtn.Visible = false; innerFanBtn.Visible = false;
        }
        finally { loading = false; }
        // Runs after loading is cleared, and not while the window is still being built.
        if (!building) OnRowSelected();
    }

    /// <summary>Size the columns to their content, capped so a long value cannot
    /// take the whole table. Only while the list is on screen.</summary>
    void FitColumns()
    {
        if (!list.IsHandleCreated) return;   // meaningless before it is on screen
        for (int i = 1; i < list.Columns.Count; i++)
        {
            list.AutoResizeColumn(i, ColumnHeaderAutoResizeStyle.ColumnContent);
            int header = TextRenderer.MeasureText(list.Columns[i].Text, list.Font).Width + Px(16);
            // Content width plus Px(12), at least the header plus Px(16), at most Px(440).
            list.Columns[i].Width = Math.Min(Math.Max(list.Columns[i].Width + Px(12), header), Px(440));
        }
    }

    /// <summary>Fill the editor for the highlighted row (does not change the model).</summary>
    void OnRowSelected()
    {
        var r = Cur;
        ClearError();
        // In the pick, dir and opening modes the help line keeps its step instructions.
        if (mode is not ("pick" or "dir" or "opening"))
        {
            help.Text = HelpText;
            help.ForeColor = Color.DimGray;
        }
        Highlight(r);
        FillEditor(r);
    }

    /// <summary>Jump to the first face a blocking issue points at.</summary>
    void GoToProblem()
    {
        var f = study?.Issues.Where(i => i.Blocking).SelectMany(i => i.Faces).FirstOrDefault();
        if (f != null) FocusFace(f);
    }

    /// <summary>Say what is wrong, where the user is typing: in the editor.</summary>
    void ShowError(string msg)
    {
        errL.Text = msg;
        errL.Visible = !string.IsNullOrEmpty(msg);
        value.BackColor = Color.FromArgb(255, 241, 214);
        Refuse(msg, flashFan: false);   // no flash: the message says it
    }

    void ClearError()
    {
        errL.Text = "";
        errL.Visible = false;
        value.BackColor = SystemColors.Window;
        vec.BackColor = SystemColors.Window;
        refuseL.Visible = false;
    }

    /// <summary>Say why a fan placement or value was refused, where the user is looking.</summary>
    void Refuse(string msg, bool flashFan = true)
    {
        refuseL.Text = "Not saved: " + msg;
        refuseL.MaximumSize = new Size(Px(380), 0);
        refuseL.Visible = !string.IsNullOrEmpty(msg);
        // 6 ticks of 160 ms is about one second, three on/off flashes. The timer stops and
        // disposes itself and leaves the table transparent.
        if (flashFan && fanEd.Visible)
        {
            // Flash the fan's table so it is obviously the fan that has not been saved.
            var blink = new System.Windows.Forms.Timer { Interval = 160 };
            var n = 0;
            blink.Tick += (_, _) =>
            {
                fanEd.BackColor = n % 2 == 0 ? Color.FromArgb(255, 224, 224) : Color.Transparent;
                if (++n >= 6) { blink.Stop(); blink.Dispose(); fanEd.BackColor = Color.Transparent; }
            };
            blink.Start();
        }
    }

    /// <summary>A face of a part's own surface (not the box) in a box study.</summary>
    static bool PartFace(Study? st, BRow? row) =>
        st != null && st.Type == FlowType.ExternalBox && row is { Indent: > 0 }
                   && row.Body != null && st.Solids.Any(b => b.Name == row.Body.Name);

    // The explanation of a role, more specific on a part's own face.
    static string Explain(Role? r, Study? st, BRow? row)
    {
        if (r == Role.Inlet && PartFace(st, row))
            return "Inlet on the part: the air blows out of this face into the flow (a nozzle, an exhaust), at the velocity or flow rate you set. Its push on the part counts in the forces. The opening must be a face of its own: if it is part of a larger face, split it in your CAD (with a sketch of the opening) and export the STEP file again.";
        if (r == Role.Outlet && PartFace(st, row))
            return "Outlet on the part: the air is drawn into the part here (an intake, a suction face), at the flow rate or the pressure you set. Its pull on the part counts in the forces. The opening must be a face of its own: if it is part of a larger face, split it in your CAD (with a sketch of the opening) and export the STEP file again.";
        return r switch
        {
            Role.Inlet => $"Inlet: the flow enters here, at the velocity, flow rate or wind profile you set, or driven by a fan (its curve: the list beside).{(st.Type == FlowType.ExternalBox && st.GroundSide == null ? "" : "")}",
            Role.Outlet => "Outlet: the flow leaves here at a fixed pressure. Use it where the flow goes out (behind the part, a duct's end).",
            Role.OpenFarField => "Open (far field): a side far from the part where the fluid can go in or out freely at ambient pressure. Use it on box sides and the top that are far away.",
            Role.Wall => "Wall (no-slip): a real wall; the fluid sticks to it (friction)." + (st.Type == FlowType.Internal ? " Smooth unless you give it a roughness below: a rough pipe or duct wall raises the pressure drop of turbulent flow." : ""),
            Role.SlipSymmetry => "Symmetry / slip wall: a mirror plane (half models), or a wall without friction. Also used for box sides that only guide the flow.",
            Role.Ground => "Ground: the earth under the wind, with its terrain (roughness).",
            _ => row is { Indent: 0 } and not { Kind: "body" }
                ? (SlipDefault(row)
                    ? "Not set: Symmetry / slip wall, as on Calsavel's own box (the fluid slides along this outer side of the box)."
                    : "Not set: treated as a wall (no-slip)."
                ) : "",
        };
    }

    /// <summary>Whether an unset row defaults to Symmetry / slip wall (an outer side of a box).</summary>
    static bool SlipDefault(BRow? r) => r != null && r.Tag == null && (r.Default ?? "") == Roles.Info(Role.SlipSymmetry).Label;

    /// <summary>
    /// Highlight the row's faces in the 3D view, and zoom the camera on them when they are
    /// hidden from the current view.
    /// </summary>
    void Highlight(BRow? r)
    {
        try
        {
            if (hl == null) return;
            hl.Clear();
            if (r == null) return;
            // An opening lights its edge rather than its faces, and a side row lights nothing. The
            // camera zoom is skipped for side and body rows.
            if (r.Kind == "opening" && r.Edge != null) hl.AddItem(r.Edge);
            else if (r.Kind != "side")
                foreach (var f in r.Faces)
                    hl.AddItem(f);
            if (r.Kind is not "side" and not "body")
                ZoomIfHidden(r);
        }
        catch { }
    }

    /// <summary>
    /// Select a row and give it a temperature (°C, °F in US units), as a test does. Returns
    /// what the model reports back: the answer the user sees, not what was sent.
    /// </summary>
    public string TempForTest(int i, double c)
    {
        ShowKey(KeyAt(i));
        // Each DoEvents lets the queued handlers of one step run before the next step starts.
        Application.DoEvents();
        tempBox.Text = c.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Application.DoEvents();
        okBtn.PerformClick();
        Application.DoEvents();
        // The study is analysed again, so the result reflects what the model stored.
        var st = Study.Analyse(doc);
        var f = Job.Fluid(st);
        return $"fluid {f.Item1} · {f.Item4:0.###} °C · rho {f.Item2:0.####} · nu {f.Item3:0.###e0} · inlets "
               + string.Join(", ", st.Inlets.Select(p => $"{p.Patch} {p.TempC}"));
    }

    public string OpenCountForTest(int i)
    {
        // The counters are reset before the open, so only repaints caused by this open are
        // counted.
        Repaints = Relayouts = 0;      // count this open, not the ones it was built by
        ShowKey(KeyAt(i));             // also selects the row, and refreshes the editor
        for (int k = 0; k < 10; k++)   // let queued picks/highlights drain
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
        return $"repaints {Repaints} · relayouts {Relayouts} · {Width}x{Height}";
    }

    // ---- Flicker-free rebuilds --------------------------------------------
    // This window refills its grid for one selection, changes which editing
    // rows are visible, and sizes it to fit, as a single change: freeze the
    // form and the grid while the new contents are built, then bring it up
    // with one repaint at the end.
    void Freeze()
    {
        // Under NoFreezeForTest the counter still moves, so Freeze and Thaw stay paired, but
        // nothing is suspended or redrawn.
        if (NoFreezeForTest) { frozen++; return; }
        // Freeze calls nest. Only the outermost one suspends layout and drawing, and each Freeze
        // must be matched by exactly one Thaw.
        if (frozen++ > 0) return;
        SuspendLayout();
        content?.SuspendLayout();
        ed?.SuspendLayout();
        // Drawing is held back only when the window and grid have handles and are visible.
        // Otherwise only layout is suspended, and Thaw skips the redraw steps.
        frozeDraw = IsHandleCreated && content != null && content.IsHandleCreated && Visible && Opacity > 0;
        if (!frozeDraw) return;
        SetComposited(true);
        try { SendMessage(content.Handle, 0xB, 0, 0); }   // WM_SETREDRAW off: no grid repaint yet
        catch { }
    }

    void Thaw()
    {
        // Only the last matching Thaw resumes anything. Resetting to 0 keeps an extra Thaw from
        // leaving the count negative.
        if (--frozen > 0) return;
        frozen = 0;
        if (NoFreezeForTest) return;
        ed?.ResumeLayout(true);
        content?.ResumeLayout(true);
        // This runs after the inner layouts resume and before the form's own, so the fit measures
        // the finished editor.
        PanelNarrow.Fit(this);   // re-measures, and resizes the window if its measure changed
        ResumeLayout(true);
        if (!frozeDraw) return;
        frozeDraw = false;
        // Bring it up drawn: redraw back on for the grid, then repaint the whole
        // window with its children at once; composited drawing stays on only
        // while the window is held open.
        try { SendMessage(content.Handle, 0xB, 1, 0); }
        catch { }
        try { RedrawWindow(Handle, 0, 0, 0x585); }  // invalidate and erase all, frame, children, paint now
        catch { }
        // While hold is set, composited drawing stays on after the repaint.
        if (hold) return;
        SetComposited(false);
    }

    /// <summary>
    /// The editor for the selected boundary, filled in with one repaint for all of it.
    /// </summary>
    void FillEditor(BRow? r)
    {
        // NameBoxes runs before Thaw and even if filling throws, so the freeze is always released.
        Freeze();
        try { FillEditorCore(r); }
        finally { NameBoxes(); Thaw(); }
    }
}
