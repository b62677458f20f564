using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The boundary-conditions table, in the translucent panel.
/// </summary>
public sealed partial class BoundaryWindow : PanelForm
{
    readonly CadShape.Application app;
    readonly PartDocument doc;
    readonly Action onChanged;
    readonly ListView list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, GridLines = false, Dock = DockStyle.Fill };
    readonly Label help = new() { AutoSize = true, ForeColor = Color.DimGray };
    readonly Label selLabel = new() { AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) },
                   footer = new() { AutoSize = true };
    readonly Label swatch = new() { AutoSize = true, Text = "■", Font = new Font("Segoe UI", 11f), Padding = new Padding(0, 0, 2, 0), Visible = false };
    readonly CheckBox colourTick = new() { Text = "Boundary colours", AutoSize = true };   // show what each boundary is
    readonly ComboBox type = new() { DropDownStyle = ComboBoxStyle.DropDownList }, kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox value = new();
    readonly Label unit = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly ComboBox terrain = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly FanEditor fanEd = new() { Visible = false };
    readonly Label fanL = new() { Text = "Fan curve:", AutoSize = true, Padding = new Padding(0, 6, 0, 0), Visible = false };
    readonly ComboBox dir = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox vec = new(), turbI = new(), turbLen = new();
    readonly Label turbL = new() { Text = "Turbulence:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly Label dirAngle = new() { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(4, 6, 0, 0) };
    readonly Label tempL = new() { Text = "Temperature:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly TextBox tempBox = new();
    readonly Label tempU = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.DimGray };
    readonly Label turbU1 = new() { Text = "% intensity ·", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                   turbU2 = new() { Text = "m length scale", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly LinkLabel turbReset = new() { Text = "Use suggested", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    readonly Button pickBtn = new() { Text = "Pick faces that differ…", AutoSize = true };
    readonly Button allBtn = new() { Text = "Show all faces", AutoSize = true };
    readonly Button splitBtn = new() { Text = "Split into faces", AutoSize = true };
    readonly Button mergeBtn = new() { Text = "Merge selected rows", AutoSize = true };
    readonly Button removeBtn = new() { Text = "Remove (back to the body's type)", AutoSize = true };
    readonly Button openingBtn = new() { Text = "Pick an opening edge…", AutoSize = true };
    readonly Button innerFanBtn = new() { Text = "Fan inside, on a work plane…", AutoSize = true, Visible = false };
    readonly Button finishBtn = new() { Text = "Finish picking (Enter)", AutoSize = true, Visible = false },
                    cancelPickBtn = new() { Text = "Cancel (Esc)", AutoSize = true, Visible = false };
    readonly Button doneBtn = new() { Text = "Done", AutoSize = true, MinimumSize = new(80, 0) },
                    backBtn = new() { Text = "‹ Geometry", AutoSize = true, MinimumSize = new(80, 0) },
                    okBtn = new() { Text = "OK", AutoSize = true, MinimumSize = new(80, 0) },
                    applyBtn = new() { Text = "Apply", AutoSize = true, MinimumSize = new(80, 0) },
                    cancelBtn = new() { Text = "Cancel", AutoSize = true, MinimumSize = new(80, 0) };
    readonly Label stateL = new() { AutoSize = true, Padding = new Padding(6, 8, 0, 0) };
    readonly Label typeL = new() { Text = "Type:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                   valueL = new() { Text = "Value:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                   terrainL = new() { Text = "Terrain (EN 1991-1-4):", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                   dirL = new() { Text = "Direction:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
                   desc = new() { AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107), Padding = new Padding(0, 2, 0, 4) },
                   errL = new() { AutoSize = true, ForeColor = Ui.Amber, Padding = new Padding(4, 6, 0, 0), Visible = false },
                   roughL = new() { Text = "Roughness:", AutoSize = true, Padding = new Padding(0, 6, 0, 0), Visible = false };
    readonly ComboBox roughList = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Wall roughness" };
    readonly TextBox roughVal = new() { AccessibleName = "Own roughness", Visible = false };
    readonly Label roughU = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0), Visible = false };
    readonly Label roughWarn = new() { AutoSize = true, ForeColor = Ui.Amber, UseMnemonic = false, Padding = new Padding(0, 2, 0, 2), Visible = false };
    readonly SoloToolTip tips = new() { AutoPopDelay = 20000, InitialDelay = 300 };
    List<BRow> rows = [];
    readonly HashSet<string> expanded = [];   // the (type -> value) pairs left open in the list
    bool building = true, composited = true;
    readonly System.Windows.Forms.Timer fade = new() { Interval = 6000 };

    readonly HighlightSet hl;
    List<BRow> merging = [];
    readonly List<BRow> multi = [];
    readonly CheckBox oneBoundary = new() { Text = "Make them one boundary", AutoSize = true, Visible = false };

    BoundaryWindow(CadShape.Application app, PartDocument doc, Action onChanged)
    {
        this.app = app;
        this.doc = doc;
        this.onChanged = onChanged;
        Text = "Calsavel: Boundaries · " + Studies.Active(doc).Name;
        Font = new Font("Segoe UI", 9f);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MinimizeBox = MaximizeBox = false;
        ShowIcon = false;
        Ui.AsPanel(this, "2 Boundaries · " + Studies.Active(doc).Name, false);
        Ui.NoFit(this);
        AutoSize = true;                       // grows with the boundary editor rather than scrolling
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The editor opens at a fixed offset from the top left of the working area on the main
        // frame's screen, for example 330 and 190 scaled pixels in. If the screen lookup throws,
        // the default location stays.
        try { editSpot = new System.Drawing.Point(Screen.FromHandle(new System.IntPtr(app.MainFrameHWND)).WorkingArea.Left + Ui.Px(330), Screen.FromHandle(new System.IntPtr(app.MainFrameHWND)).WorkingArea.Top + Ui.Px(190)); Location = editSpot; }
        catch { }
        // editSpot follows the user's moves, so the Geometry button reopens the rebuilt window
        // where this one was left.
        ResizeEnd += (_, _) => editSpot = Location;
        PanelPlace.Remember(this, "boundaries", () => ReferenceEquals(this, App.Boundaries));
        PanelPlace.SelfPlaced(this, () => building);
        PanelPlace.PlaceOnGrowth(this, "boundaries",
            () => App.Marker?.Entity == doc.Entity, () => LamG.Tr("pa.boundaries", "boundaries"));
        // The fade only runs once the pointer is off the panel. While the pointer is over it, each
        // tick restarts the wait.
        fade.Tick += (_, _) => { if (Bounds.Contains(Cursor.Position)) Restart(); else TickFade(null); };
        MouseEnter += (_, _) => Restart();
        Disposed += (_, _) => { fade.Stop(); fade.Dispose(); };
        KeyPreview = true;
        list.Columns.Add("", Ui.Px(26));                              // the swatch of the boundary's colour
        list.Columns.Add("Body / face", Ui.Px(300));
        list.Columns.Add("Type", Ui.Px(190));
        list.Columns.Add("Value", Ui.Px(200));
        list.Columns.Add("Direction", Ui.Px(120));
        help.Text = HelpText;
        type.Width = Ui.Px(170); kind.Width = Ui.Px(150); value.Width = Ui.Px(60);
        terrain.Width = Ui.Px(300); dir.Width = Ui.Px(200); vec.Width = Ui.Px(120);
        terrain.Items.AddRange(Terrain.All.Select(t => (object)t.Label).ToArray());
        // The drop-down is as wide as the widest terrain label plus a scrollbar and 12 pixels, so
        // no label is clipped in the open list.
        terrain.DropDownWidth = Terrain.All.Max(t => TextRenderer.MeasureText(t.Label, terrain.Font).Width)
                                + SystemInformation.VerticalScrollBarWidth + 12;
        ed = new TableLayoutPanel { ColumnCount = 6, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
        var nameRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        nameRow.Controls.Add(swatch); nameRow.Controls.Add(selLabel);
        ed.Controls.Add(nameRow, 0, 0); ed.SetColumnSpan(nameRow, 6);
        ed.Controls.Add(typeL, 0, 1); ed.Controls.Add(type, 1, 1); ed.Controls.Add(kind, 2, 1);
        ed.Controls.Add(value, 3, 1); ed.Controls.Add(unit, 4, 1);
        ed.Controls.Add(errL, 1, 2); ed.SetColumnSpan(errL, 5);                // why Apply is refused, by the fields
        ed.Controls.Add(desc, 1, 3); ed.SetColumnSpan(desc, 5);
        var terrainColl = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
        terrainColl.Controls.Add(terrainL); terrainColl.Controls.Add(fanL); terrainColl.Controls.Add(matL); terrainColl.Controls.Add(roughL);
        var terrainEd = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
        terrainEd.Controls.Add(terrain); terrainEd.Controls.Add(fanEd); terrainEd.Controls.Add(solidBox); terrainEd.Controls.Add(porBox); terrainEd.Controls.Add(faceCards); terrainEd.Controls.Add(contactPanel);
        roughBox = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0), Visible = false };
        var roughRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        roughList.Width = Ui.Px(260); roughVal.Width = Ui.Px(70); roughWarn.MaximumSize = new Size(Ui.Px(400), 0);
        roughRow.Controls.Add(roughList); roughRow.Controls.Add(roughVal); roughRow.Controls.Add(roughU);
        roughBox.Controls.Add(roughRow); roughBox.Controls.Add(roughWarn);
        terrainEd.Controls.Add(roughBox);
        roughList.SelectedIndexChanged += (_, _) =>
        {
            // The last roughness entry is the user's own value. Only that entry shows the
            // roughness box and its unit.
            bool typed = roughList.SelectedIndex == roughList.Items.Count - 1;
            roughVal.Visible = roughU.Visible = typed;
            // A preset label carries its roughness after " · k ". The text after that marker, 5
            // characters past its start, is copied into the box. This is skipped while building,
            // so a restored own value is not overwritten.
            if (!typed && !building && roughList.SelectedItem is string s && s.Contains(" · k "))
                roughVal.Text = s[(s.LastIndexOf(" · k ") + 5)..];
            RerollType();
        };
        roughVal.TextChanged += (_, _) => RerollType();   // the window's own roughness, entered
        BuildSolidBox(); BuildContact(); faceCards.Visible = false; faceCards.Changed += () => MarkDirty();
        ed.Controls.Add(terrainColl, 0, 4); ed.Controls.Add(terrainEd, 1, 4); ed.SetColumnSpan(terrainEd, 5);
        fanEd.Changed += () => { if (!building) UpdateButtons(); };
        SizeChanged += (_, _) => { if (ColourTick) App.Marker?.RepaintIf(new[] { doc.Entity }); };
        ed.Controls.Add(dirL, 0, 5); ed.Controls.Add(dir, 1, 5); ed.Controls.Add(vec, 2, 5);
        ed.Controls.Add(dirAngle, 3, 5);
        var turbEd = new TableLayoutPanel { AutoSize = true, ColumnCount = 5, RowCount = 2, Margin = new Padding(0) };
        turbI.Width = Ui.Px(44); turbLen.Width = Ui.Px(60);
        turbEd.Controls.Add(turbI, 0, 0); turbEd.Controls.Add(turbU1, 1, 0);
        turbEd.Controls.Add(turbLen, 2, 0); turbEd.Controls.Add(turbU2, 3, 0); turbEd.Controls.Add(turbReset, 4, 0);
        var presets = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(2), 0, 0) };
        turbPresets = presets;
        foreach (var (label, intensityPercent, tip) in new[] { ("Low 1 %", 1.0, "calm inflow: a large plenum, a free stream, a wind tunnel"), ("Medium 5 %", 5.0, "flow from a straight pipe or duct, a fan far upstream (Calsavel's default)"), ("High 10 %", 10.0, "right after a fan, a valve, a bend, a grille or a burner") })
        {
            var l = new LinkLabel { Text = label, AutoSize = true, Margin = new Padding(0, 0, Ui.Px(10), 0) };
            double v = intensityPercent;
            l.LinkClicked += (_, _) => turbI.Text = v.ToString(ci);
            tips.SetToolTip(l, tip); presets.Controls.Add(l);
        }
        presets.Controls.Add(Info.Mark("inletTurb"));
        turbEd.Controls.Add(presets, 0, 1); turbEd.SetColumnSpan(presets, 5);
        ed.Controls.Add(turbL, 0, 6); ed.Controls.Add(turbEd, 1, 6); ed.SetColumnSpan(turbEd, 5);
        tempBox.Width = Ui.Px(60);
        var tempRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        tempRow.Controls.Add(tempBox); tempRow.Controls.Add(tempU); tempRow.Controls.Add(emisBox); tempRow.Controls.Add(emisU);
        emisBox.Width = Ui.Px(44); emisBox.TextChanged += (_, _) => EmissivityChanged();
        ed.Controls.Add(tempL, 0, 7); ed.Controls.Add(tempRow, 1, 7); ed.SetColumnSpan(tempRow, 5);
        tempBox.TextChanged += (_, _) => { if (!building) UpdateButtons(); };
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.AddRange(new Control[] { pickBtn, finishBtn, cancelPickBtn, allBtn, splitBtn, mergeBtn, removeBtn, openingBtn, innerFanBtn });
        innerFanBtn.Click += (_, _) => { try { OnInnerFan?.Invoke(); } catch { } };   // the app starts the pick on its own 3D view
        ed.Controls.Add(actions, 0, 8); ed.SetColumnSpan(actions, 6);
        actions.Controls.Add(oneBoundary);
        desc.MaximumSize = new Size(Ui.Px(400), 0);
        errL.MaximumSize = new Size(Ui.Px(400), 0); errL.Padding = new Padding(0, 0, 0, 2);
        footer.Cursor = Cursors.Hand;
        // Clicking the footer applies only when at most one row is selected.
        footer.Click += (_, _) => { if (multi.Count <= 1) Apply(); };
        var bottom = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange(new Control[] { backBtn, doneBtn, okBtn, applyBtn, cancelBtn, stateL, refuseL });
        applyBtn.Click += (_, _) => Apply();
        okBtn.Click += (_, _) => { if (Apply()) Close(); };   // a refused entry is kept open
        cancelBtn.Click += (_, _) => Close();
        bottom.Controls.Add(footer, 0, 0);
        bottom.Controls.Add(buttons, 0, 1);
        colourTick.Checked = UserSettings.Load().BoundaryColours;
        colourTick.CheckedChanged += (_, _) =>
        {
            var s = UserSettings.Load(); s.BoundaryColours = colourTick.Checked; s.Save();
            App.Marker?.RepaintIf(new[] { doc.Entity });
        };
        bottom.Controls.Add(colourTick, 0, 2);
        seeThrough.LinkClicked += (_, _) => MakeBoxSeeThrough();
        tips.SetToolTip(seeThrough, "Shows the fluid body see-through, so the part inside shows through the boundary colours.");
        bottom.Controls.Add(seeThrough, 0, 3);
        SoloUpBuild(bottom);
        // The steps run in order. The pick is cancelled and the marker disposed before the fluid
        // box is located again. The new window is assigned to App.Boundaries and placed before
        // this one closes, so FormClosed sees it is no longer current and leaves App.Boundaries
        // alone.
        backBtn.Click += (_, _) => { CancelBoundaryPick(); App.Marker?.Dispose(); App.Marker = null; app.LocateFluidBox(Studies.ShowFaces(doc)); App.Boundaries = new BoundaryWindow(app, doc, onChanged); App.Boundaries.MoveTo(editSpot); App.Boundaries.ShowPage(1); Close(); };
        content = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(10)) };
        list.Visible = false;
        // The list stays the row and selection model that the handlers read by index, though it is
        // not shown.
        list.Dock = DockStyle.None; list.Size = new Size(1, 1);
        help.MaximumSize = new Size(Ui.Px(420), 0);
        footer.MaximumSize = new Size(Ui.Px(420), 0); // wraps with the text's own words, never mid-word
        content.Controls.Add(help, 0, 0); content.Controls.Add(ed, 0, 1); content.Controls.Add(bottom, 0, 2); content.Controls.Add(list, 0, 3);
        Controls.Add(content);
        PanelNarrow.Attach(this, () => ed, () => content,
            () => App.Marker?.Entity == doc.Entity && !editing && multi.Count <= 1,
            a => App.Marker.FaceAction = a);
        // The key is the multi-selection count and the row count, for example "2|5". It is null
        // while editing or while the marker belongs to another document.
        PanelNarrow.LockKey(this, () => App.Marker?.Entity == doc.Entity && !editing ? $"{multi.Count}|{rows.Count}" : null);
        PanelNarrow.Variants(this, () => editing || multi.Count > 1 ? 0 : 1, () => 0,
            i => { if (i == 0) { Denarrow(); EditDone(); } });
        // The variant index is 0 for one selected row, 1 for several, 2 for no rows, and otherwise
        // the current type's value.
        PanelNarrow.Types(this, () => multi.Count == 1 ? 0 : multi.Count > 1 ? 1 : rows.Count == 0 ? 2 : (int)CurrentType(), () => NarrowWidest, i => SetType((BType)i),
            () =>
            {
                string picked(ComboBox c) => c.SelectedItem is BKind k ? k.Label : "";
                bool heatShown = faceCards.Visible || contactPanel.Visible;
                bool showKind = kind.Visible || heatShown || roughBox.Visible;
                string[] a;
                if (multi.Count == 1) a = new[] { "Set to", picked(type), editing ? picked(kind) : "" };
                else if (multi.Count > 1)
                {
                    bool set = splitBtn.Visible;
                    a = set ? new[] { "Set to", picked(type), singleSelected && splitBtn.Visible ? picked(kind) : "" }
                            : new[] { "Pick the particular face that differs first", list.Items.Count <= 1 ? "Pick it once" : "", " ", " " };
                }
                else a = new[] { "Add", picked(type), (!valueL.Visible || showKind) && kind.Visible ? picked(kind) : "" };
                // The captions are joined with tabs, one per field of the narrow panel. Empty
                // strings keep the positions.
                return string.Join("\t", a);
            });
        list.SelectedIndexChanged += (_, _) =>
        {
            if (suppressSelect) return;                 // a restyle pass, not a real selection
            // The list's selection and the boundary the frame acts on must be the same boundary.
            if (rows.Count > 1 && !editing && App.Marker != null && App.Marker.Entity == doc.Entity)
            {
                // Only the first LiveFaces() marker faces have a row at the same index. The frame
                // follows only when exactly one of them is selected, and it is assigned only when
                // it differs.
                int live = LiveFaces();
                var ix = App.Marker.Faces.Take(live).Select((_, i) => i).Where(i => rows[i].Selected).ToArray();
                if (ix.Length == 1 && App.Marker.Selected != ix[0]) App.Marker.Selected = ix[0];
            }
            Changed();
        };
        list.MouseDown += (_, e) =>
        {
            var hit = list.GetItemAt(e.X, e.Y);
            if (hit == null) return;
            int r = hit.Index;
            int live = LiveFaces();
            // The list shows the live face rows first. One header row follows for each batch of
            // more than one row whose type-and-value key is not in expanded. With 4 live rows and
            // 2 batches, one of them expanded, visible is 5.
            int visible = live + Batches().Count(g => g.Count > 1 && !expanded.Contains(string.Concat(g[0].Def.Type, "\t", g[0].Def.Value)));
            // Rows from visible on are past the headers. A click on the row at visible plus the
            // number of batches unlinks only when the marker has faces beyond the live ones. Any
            // other click there, with nothing multi-selected, only refreshes the notes.
            if (r >= visible) { if (r == visible + Batches().Count && LiveFaces() < App.Marker.Faces.Count) UnlinkTape(); else if (multi.Count == 0) { Changed(); NoteConditions(); LimitNote(RowTypes().Count); } return; }
            // A header row toggles its batch's key. Remove returns false when the key was closed,
            // which then opens it.
            if (r >= live) { var open = Batches()[r - live]; string k = open[0].Def.Type + "\t" + open[0].Def.Value;
                // The typed values are read back before multi is cleared and the list is rebuilt,
                // as elsewhere in this handler.
                ReadSelection(); multi.Clear();
                if (!expanded.Remove(k)) expanded.Add(k);
                Reload(); list.SelectedIndices.Add(r); return; }
            // A batch is edited as a whole: expanding it is how you reach an odd row.
            if (rows[r].Group.Count(x => x.OfDef == true) > 1)
            {
                ReadSelection();
                var batch = Batches().First(g => g.Contains(rows[r]));
                expanded.Add(batch[0].Def.Type + "\t" + batch[0].Def.Value);
                Reload();
                // After Reload the indices have moved, so each row of the batch is found again and
                // selected.
                foreach (int i in RowIx(batch)) list.SelectedIndices.Add(i);
                return;
            }
            if (rows[r].Group.Count(x => x.Stacked) > 1)
            {
                var atSlot = rows[r].Group
                    .Where(x => x != rows[r] && BuildingSlot(x.Frags) == BuildingSlot(rows[r].Frags)).ToArray();
                if (atSlot.Length != 1) return;      // nothing to reopen
                ReadSelection();
                foreach (var m in rows[r].Group.Where(x => x != rows[r] && x != atSlot[0])) Take(m);   // its other faces go on their own rows
                Reload(); list.SelectedIndices.Add(rows.IndexOf(atSlot[0])); return;
            }
            // An attributed row is reopened, unless nothing is multi-selected and the row is one
            // of the unlinked ones.
            if (rows[r].Attributed != null && !(multi.Count == 0 && unlinked.Contains(rows[r].Attributed)))
            {
                ReadSelection();
                foreach (var m in rows[r].Group.Where(x => x != rows[r])) Take(m);   // reopened on its own row
                Reload(); return;
            }
            // Several rows picked resolve together when they make ONE boundary, else each on its own.
            var next = list.SelectedIndices.Cast<int>().Concat(new[] { r }).Where(i => i < live).Distinct().OrderBy(i => i).ToList();
            // Group handling below applies only with more than one row and the marker on this
            // document. The clicked row's first face must also index into the marker's faces and
            // be neither OfDef nor attributed.
            bool davit = rows.Count > 1 && App.Marker != null && App.Marker.Entity == doc.Entity && App.Marker.Faces.Count > 0 && rows[r].Group[0].Index < App.Marker.Faces.Count && rows[r].Group[0].OfDef != true && rows[r].Group[0].Attributed == null;
            if (davit && rows[r].Group.Count > 1) next = RowIx(rows[r].Group).OrderBy(i => i).ToList();   // one boundary taken intact puts its whole bond back
            // When every picked row shares one group but covers only part of it, the group is
            // expanded.
            if (davit && next.Count > 1 && !next.Select(GroupOf).Distinct().Skip(1).Any() && next.Count != rows[r].Group.Count)
                ExpandGroup(next);
            if (davit && next.Count > 1 && GroupOf(next[0]).Count != next.Count && UnionJack(next) && !IntentionalDisjoint(next)) ExpandGroup(next);
            colourTick.Visible = oneBoundary.Visible = false;
            var picked = list.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
            bool fresh = picked.Count != next.Count || !picked.SequenceEqual(next);   // the 3D highlight re-picks only when the rows actually change
            ReadSelection();
            if (next.Count == 0) { PaintShared(); UpdateFooter(); }
            if (next.Count == 0) { if (multi.Count == 0) { Changed(); NoteConditions(); LimitNote(RowTypes().Count); } }
            else if (next.Count == 1 || next.Select(GroupOf).Distinct().Count() == 1 || next.All(UnionJack) || CommonParallel(next) is not null)
            {
                multi.Clear(); multi.AddRange(next.Select(i => rows[i]));
                PickRows(next);
                Reload(); Selected = navigate;
                foreach (int i in next) list.SelectedIndices.Add(i);
            }
            else
            {
                // Several selected boundaries land on ONE frame, sharing what they agree on and naming what they do not.
                multi.Clear(); multi.AddRange(next.Select(i => rows[i]));
                PickRows(next);
                if (fresh)
                {
                    ReadSelection();   // what was typed reaches the rows in view before the frame becomes the selection's
                    Step(1, 1);
                }
            }
        };
        Picked(type, TypeChosen);
        Picked(kind, () => { if (!building) MarkDirty(); });
        Picked(terrain, MarkDirty);
        Picked(dir, () => { if (!building) MarkDirty(); });
        value.TextChanged += (_, _) => { if (!building) UpdateButtons(); };
        turbI.TextChanged += (_, _) => { if (!building) UpdateButtons(); };
        turbLen.TextChanged += (_, _) => { if (!building) UpdateButtons(); };
        turbReset.LinkClicked += (_, _) => turbI.Text = turbLen.Text = "";
        vec.TextChanged += (_, _) => { if (!building) UpdateButtons(); };
        // With KeyPreview the form's KeyDown sees Enter first and applies. Suppressing the key
        // press stops the single-line box from handling it as well.
        value.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) e.SuppressKeyPress = true; };
        vec.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) e.SuppressKeyPress = true; };
        pickBtn.Click += (_, _) => DrawEstablished();
        finishBtn.Click += (_, _) => { DetachSidePick(); FinishDrawing(); Open(app, doc, app.RunStatsDone, app.RunStatsHasStrong, app.RunStatsHasFan); };
        cancelPickBtn.Click += (_, _) => { DetachSidePick(); CancelBoundaryPick(); Open(app, doc, app.RunStatsDone, app.RunStatsHasStrong, app.RunStatsHasFan); };
        allBtn.Click += (_, _) => { if (multi.Count == 0) Status(); else { expanded.Add(KeyOf(multi[0])); Normalise(multi); Reload(); } };
        splitBtn.Click += (_, _) => { if (Split()) { PickRows(multi); Reload(); Selected = navigate; foreach (var r in multi) list.SelectedIndices.Add(rows.IndexOf(r)); NoteConditions(); } };
        mergeBtn.Click += (_, _) => Merge();
        removeBtn.Click += (_, _) =>
        {
            // Remove acts only with two or more rows selected. With one row or none it does
            // nothing.
            if (multi.Count <= 1) return;
            // One row goes back to the body it describes; the rest are taken out.
            BRow back = multi.FirstOrDefault(x => mergeBody && IsBodyBoundary(x.Frags) && !x.Stacked) ?? multi[0];
            var others = multi.Where(x => x != back).ToArray();
            // The others are taken out before multi is reset. back's index is then read again,
            // since Take shifts the rows.
            foreach (var x in others) Take(x);
            multi.Clear(); multi.Add(back);
            PickRows([rows.IndexOf(back)]);
            Reload(); Selected = navigate;
            list.SelectedIndices.Add(rows.IndexOf(back));
            NoteConditions();
            if (currentRow != null) UpdateButtons();
        };
        openingBtn.Click += (_, _) => { PickOpening(); if (onOpening) PickRows(multi); };
        // A failing CancelPick is ignored, so Done still applies and closes.
        doneBtn.Click += (_, _) => { try { App.Marker.CancelPick(); } catch { } Apply(); Close(); };
        KeyDown += (_, e) =>
        {
            // Escape ends any boundary pick before the window closes.
            if (e.KeyCode == Keys.Escape) { CancelBoundaryPick(); Close(); }
            else if (e.KeyCode == Keys.Return) Apply();
        };
        // If the highlight set cannot be created, hl stays null and the editing colour is not set.
        try { hl = doc.CreateHighlightSet(); var c = BoundaryColours.Editing; hl.Color = app.TransientObjects.CreateColor(c.R, c.G, c.B); } catch { }
        DoubleBuffered = true;                                   // no flicker while the window keeps appearing
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Paint += (_, e) =>
        {
            if (content == null) return;
            try { ProCanvas.PaintPanelChrome(e.Graphics, content.Bounds, (uint)Ui.Px(10), System.Threading.Thread.CurrentThread.CurrentUICulture.DisplayName, (int)(Handle != IntPtr.Zero ? Native.GetDpiForWindow(Handle) : 96), 0.92); } catch { }
        };
        // The background is recomposed at its own visible size.
        Layout += (_, _) => Invalidate();
        TransparencyKey = Color.FromArgb(1, 0, 1);   // not otherwise present: must match the key PanelForm composites
        // Reload runs while building is still true, so handlers guarded by !building do not mark
        // the window dirty or refresh the buttons for the initial fill.
        Reload();
        building = false;
        Shown += (_, _) =>
        {
            // A saved pick is restored only when no pick is already running.
            if (!inPick) TryRestorePick();
            HighlightBoundary();
        };
        FormClosing += (_, _) => { if (!accent) DisableModernSheen(); };
        // App.Boundaries is cleared only if it still points at this window. A window opened from
        // here may already have replaced it.
        FormClosed += (_, _) => { if (ReferenceEquals(this, App.Boundaries)) App.Boundaries = null; RestoreHighlight(); App.DetachSoloUp(this); fade.Stop(); fade.Dispose(); tips.Dispose();
            if (PendingSet == null && !HasModernSheen) DisableModernSheen(); };
    }

    static readonly IFormatProvider ci = System.Globalization.CultureInfo.InvariantCulture;
}
