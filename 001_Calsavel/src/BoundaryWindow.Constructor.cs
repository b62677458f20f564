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
    readonly ListView list = new() { View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, GridLines = false, Dock = DockStyle.Fill };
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
        // The solid, porous, contact and heat controls BoundaryWindow.cs declares: built here, with the
        // window, and filled and shown per row by BuildSolidBox, BuildPorous, BuildContact and the Fill* methods.
        Label Note() => new() { AutoSize = true, ForeColor = Color.DimGray, UseMnemonic = false, MaximumSize = new Size(Ui.Px(420), 0), Padding = new Padding(0, 2, 0, 2) };
        FlowLayoutPanel Row(bool down = false) => new() { AutoSize = true, WrapContents = false, Margin = new Padding(0), FlowDirection = down ? FlowDirection.TopDown : FlowDirection.LeftToRight };
        ComboBox List() => new() { DropDownStyle = ComboBoxStyle.DropDownList };
        refuseL = new Label { AutoSize = true, ForeColor = Color.Firebrick, UseMnemonic = false, Padding = new Padding(6, 8, 0, 0), Visible = false };
        matL = new Label { Text = "Material:", AutoSize = true, Padding = new Padding(0, 6, 0, 0), Visible = false };
        solidBox = Row(true); solidBox.Visible = false; mat = List(); matNote = Note(); customRow = Row(); customRow.Visible = false;
        kBox = new(); rhoBox = new(); cpBox = new(); powBox = new(); contactBox = new(); coatMm = new(); coatK = new();
        outsideBox = List(); outH = new(); outEmis = new(); outAbs = new(); outRow2 = Row(); outRow2.Visible = false;
        porBox = Row(true); porBox.Visible = false; porMode = List(); porDir = List(); porAxisBox = List();
        porTable = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = false };
        porCurve = new Panel { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        porTableL = Note(); porOpen = new(); porHole = new(); porThick = new(); porCpsi = new(); porWall = new();
        porSheet = Row(true); porOpenRow = Row(); porHoneyRow = Row(); porAxisRow = Row();
        porAxisPick = new Button { Text = "Pick in the 3D view…", AutoSize = true };
        porMeasure = new LinkLabel { Text = "Measure the holes on the plate…", AutoSize = true, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
        porAxisNote = Note(); porNote = Note();
        coatLink = new LinkLabel { Text = "Coating on its faces (paint, anodising)…", AutoSize = true, Margin = new Padding(Ui.Px(2), Ui.Px(4), 0, 0) };
        faceHeatLink = new LinkLabel { Text = "A heater or a fixed temperature on some of its faces: pick them…", AutoSize = true };
        faceCards = new HeatCards(false); bodyCards = new HeatCards(true);
        allWetNote = Note(); allWetNote.Visible = false;
        contactPanel = Row(true); contactPanel.Visible = false;
        cPerfect = new RadioButton { Text = "Perfect contact (as if one body)", AutoSize = true };
        cPaste = new RadioButton { Text = "Thermal paste or grease (0.2 K·cm²/W)", AutoSize = true };
        cMetal = new RadioButton { Text = "Dry metal on metal (1.5 K·cm²/W)", AutoSize = true };
        cPad = new RadioButton { Text = "A thermal pad", AutoSize = true };
        cR = new RadioButton { Text = "A resistance", AutoSize = true };
        cMm = new(); cK = new(); cRBox = new(); cNote = Note();
        emisBox = new TextBox { Visible = false }; emisU = new Label { Text = "emissivity", AutoSize = true, Padding = new Padding(2, 6, 0, 0), Visible = false };
        seeThrough = new LinkLabel { Text = "See through the fluid body", AutoSize = true, Visible = false };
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
        // editSpot follows the user's moves: the edit form goes back there when no kept spot is
        // found (PlaceForMode), and a move while editing keeps it where it was put (SoloPlacesItself).
        ResizeEnd += (_, _) => { editSpot = Location; if (editMode && !placing && !hold) userMoved = true; };
        PanelPlace.Remember(this, "boundaries", () => ReferenceEquals(this, Current));
        PanelPlace.SelfPlaced(this, () => building || SoloPlacesItself);
        PanelPlace.PlaceOnGrowth(this, "boundaries",
            () => SoloPlacesItself, () => "boundaries");
        // The fade only runs once the pointer is off the panel. While the pointer is over it, each
        // tick restarts the wait.
        fade.Tick += (_, _) => { if (Bounds.Contains(Cursor.Position)) Restart(); else TickFade(); };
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
        fanEd.Changed += () => { if (!building && shownDone) MarkDirty(); };   // under Mono the grid commits its empty row as the window first shows: no change of the user's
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
        emisBox.Width = Ui.Px(44); emisBox.TextChanged += (_, _) => MarkDirty();
        ed.Controls.Add(tempL, 0, 7); ed.Controls.Add(tempRow, 1, 7); ed.SetColumnSpan(tempRow, 5);
        tempBox.TextChanged += (_, _) => { if (!building) MarkDirty(); };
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
        // OK applies; an accepted change hides the editor (SoloOkHideNow/SoloOkAfter in Edit), a
        // refused entry is kept open with its reason shown.
        okBtn.Click += (_, _) =>
        {
            soloOkClosing = true;
            try { Apply(); } finally { soloOkClosing = false; }
            if (!errL.Visible && !refuseL.Visible && Visible && !IsDisposed) { dirty = false; Hide(); }
        };
        cancelBtn.Click += (_, _) => Close();
        bottom.Controls.Add(footer, 0, 0);
        bottom.Controls.Add(buttons, 0, 1);
        colourTick.Checked = UserSettings.Load().BoundaryColours;
        colourTick.CheckedChanged += (_, _) =>
        {
            var s = UserSettings.Load(); s.BoundaryColours = colourTick.Checked; s.Save();
            try { onChanged?.Invoke(); } catch { }   // the tree and the part's colours follow
        };
        bottom.Controls.Add(colourTick, 0, 2);
        seeThrough.LinkClicked += (_, _) => MakeSeeThrough();
        tips.SetToolTip(seeThrough, "Shows the fluid body see-through, so the part inside shows through the boundary colours.");
        bottom.Controls.Add(seeThrough, 0, 3);
        SoloUpBuild(bottom);
        // The steps run in order. The pick is cancelled and the highlight cleared before step 1
        // (Geometry) opens through the shell's step navigation; this editor then closes.
        backBtn.Click += (_, _) => { CancelBoundaryPick(); EndEdit(); try { nav?.Invoke(1); } catch (Exception ex) { Log.Write("boundaries: back to geometry: " + ex.Message); } Close(); };
        content = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(10)) };
        list.Visible = false;
        // The list stays the row and selection model that the handlers read by index, though it is
        // not shown.
        list.Dock = DockStyle.None; list.Size = new Size(1, 1);
        help.MaximumSize = new Size(Ui.Px(420), 0);
        footer.MaximumSize = new Size(Ui.Px(420), 0); // wraps with the text's own words, never mid-word
        content.Controls.Add(help, 0, 0); content.Controls.Add(ed, 0, 1); content.Controls.Add(bottom, 0, 2); content.Controls.Add(list, 0, 3);
        Controls.Add(content);
        // The root table, the editor's table, whether the one-column fit applies (a row edited in
        // place), and the guard every layout change runs under (quiet work: not the user's).
        PanelNarrow.Attach(this, () => content, () => ed,
            () => SoloPlacesItself && multi.Count <= 1,
            a => { quietRow++; try { a(); } finally { quietRow--; } });
        // The key is the row and the chosen type (SoloFitKey), for example "f12|3": another row
        // calls for a new fit. It is null while browsing.
        PanelNarrow.LockKey(this, () => SoloFitKey);
        // Browsing has one variant, the pane as SetMode lays it out; a row edited has none (-1),
        // so a fit that puts the shown variant back never leaves the edit.
        PanelNarrow.Variants(this, () => editMode || multi.Count > 1 ? 0 : 1, () => editMode || multi.Count > 1 ? -1 : 0,
            i => { if (i == 0 && !editMode) SetMode(); });
        // The types the fit measures are the entries of the Type list, the current one first;
        // SetType shows one without it counting as the user's choice.
        PanelNarrow.Types(this, () => editMode && type.Visible && multi.Count <= 1 ? type.Items.Count : 0, () => type.SelectedIndex, SetType,
            () =>
            {
                string picked(ComboBox c) => c.SelectedItem as string ?? "";
                bool heatShown = faceCards.Visible || contactPanel.Visible;
                bool showKind = kind.Visible || heatShown || roughBox.Visible;
                string[] a;
                if (multi.Count == 1) a = new[] { "Set to", picked(type), editMode ? picked(kind) : "" };
                else if (multi.Count > 1)
                {
                    bool set = splitBtn.Visible;
                    a = set ? new[] { "Set to", picked(type), Selected().Count == 1 && splitBtn.Visible ? picked(kind) : "" }
                            : new[] { "Pick the particular face that differs first", list.Items.Count <= 1 ? "Pick it once" : "", " ", " " };
                }
                else a = new[] { "Add", picked(type), (!valueL.Visible || showKind) && kind.Visible ? picked(kind) : "" };
                // The captions are joined with tabs, one per field of the narrow panel. Empty
                // strings keep the positions.
                return string.Join("\t", a);
            });
        list.SelectedIndexChanged += (_, _) =>
        {
            if (loading) return;                        // a refill by Reload, not a real selection
            // The list's selection and the row the editor shows must be the same row. The list is
            // not shown; it holds one item per row (Reload), so its indices are the rows'.
            var ix = list.SelectedIndices.Cast<int>().Where(i => i < rows.Count).ToArray();
            if (ix.Length == 1 && rows[ix[0]].Key != curKey) ShowIndex(ix[0]);
        };
        list.MouseDown += (_, e) =>
        {
            var hit = list.GetItemAt(e.X, e.Y);
            if (hit == null || hit.Index >= rows.Count) return;
            int r = hit.Index;
            // Several rows picked (Ctrl+click) are edited together, as Ctrl+clicked faces are:
            // what is set applies to each of them (SetMulti); bodies and sides stand alone.
            if ((ModifierKeys & Keys.Control) != 0 && rows[r].Kind is not ("body" or "side"))
            {
                var next = list.SelectedIndices.Cast<int>().Concat(new[] { r }).Where(i => i < rows.Count).Distinct().OrderBy(i => i).ToList();
                SetMulti(next.Select(i => rows[i]).ToList());
                return;
            }
            // A plain click edits the row alone, after asking about a change not yet applied.
            if (ConfirmLeave()) ShowIndex(r);
        };
        Picked(type, TypeChosen);
        Picked(kind, () => { if (!building) MarkDirty(); });
        Picked(terrain, MarkDirty);
        Picked(dir, () => { if (!building) MarkDirty(); });
        value.TextChanged += (_, _) => { if (!building) MarkDirty(); };
        turbI.TextChanged += (_, _) => { if (!building) MarkDirty(); };
        turbLen.TextChanged += (_, _) => { if (!building) MarkDirty(); };
        turbReset.LinkClicked += (_, _) => turbI.Text = turbLen.Text = "";
        vec.TextChanged += (_, _) => { if (!building) MarkDirty(); };
        // With KeyPreview the form's KeyDown sees Enter first and applies. Suppressing the key
        // press stops the single-line box from handling it as well.
        value.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) e.SuppressKeyPress = true; };
        vec.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) e.SuppressKeyPress = true; };
        pickBtn.Click += (_, _) => StartPick();
        finishBtn.Click += (_, _) => FinishPick();
        cancelPickBtn.Click += (_, _) => CancelBoundaryPick();
        // A body's row: its faces shown as rows of their own, or folded back into the body's row.
        allBtn.Click += (_, _) => { if (Cur?.Body is { } b) { if (!expanded.Remove(b.Name)) expanded.Add(b.Name); Reload(curKey); } };
        splitBtn.Click += (_, _) => { if (Split()) Status("Split: each face is a row of its own now; set the ones that differ."); };
        mergeBtn.Click += (_, _) => MergeKeys(Selected().Select(r => r.Key).ToList());
        removeBtn.Click += (_, _) =>
        {
            // The current row goes back to its body's type (an opening is removed); rows picked
            // together all go back, as one edit.
            var sel = multi.Count > 1 ? multi.ToList() : Cur is { } one ? new List<BRow> { one } : new List<BRow>();
            if (sel.Count == 0) return;
            // The rows are taken out inside the edit, which reloads the rows once at its end.
            Edit(sel.Count == 1 ? "remove" : $"remove {sel.Count} boundaries", () => { foreach (var x in sel) Take(x); },
                null, sel[0].Faces.FirstOrDefault(), sel[0].Kind == "opening" ? sel[0].Key : null);
            multi.Clear(); oneBoundary.Visible = false;
        };
        openingBtn.Click += (_, _) => StartOpeningPick();
        // A failing CancelPick is ignored, so Done still applies and closes.
        doneBtn.Click += (_, _) => { try { CancelBoundaryPick(); } catch { } Apply(); Close(); };
        KeyDown += (_, e) =>
        {
            // Escape ends any boundary pick before the window closes.
            if (e.KeyCode == Keys.Escape) { CancelBoundaryPick(); Close(); }
            else if (e.KeyCode == Keys.Return) Apply();
        };
        // If the highlight set cannot be created, hl stays null and the editing colour is not set.
        try { hl = doc.CreateHighlightSet(); hl.Color = BoundaryColours.Editing; } catch { }
        DoubleBuffered = true;                                   // no flicker while the window keeps appearing
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // The panel's chrome (its header band, grip, close button and edge) is painted by
        // Ui.AsPanel's Paint handler above; the background is recomposed at its own visible size.
        Layout += (_, _) => Invalidate();
        TransparencyKey = Color.FromArgb(1, 0, 1);   // not otherwise present: must match the key PanelForm composites
        // Reload runs while building is still true, so handlers guarded by !building do not mark
        // the window dirty or refresh the buttons for the initial fill.
        Reload(null);
        building = false;
        Shown += (_, _) =>
        {
            // The first frame is up: the editor is revealed, its row lit in the 3D view, and what
            // waited for it (WhenReady) runs.
            shownDone = true;
            Reveal();
            Highlight(Cur);
            var then = afterShown; afterShown = null;
            try { then?.Invoke(); } catch (Exception ex) { Log.Write("boundaries: when ready: " + ex.Message); }
        };
        // Current is cleared only if it still points at this window. A window opened from here
        // may already have replaced it.
        FormClosed += (_, _) => { if (ReferenceEquals(this, Current)) Current = null; StopInteraction(); try { hl?.Delete(); } catch { } PorousAxis.Clear(doc); fade.Stop(); fade.Dispose(); tips.Dispose(); };
    }

    static readonly IFormatProvider ci = System.Globalization.CultureInfo.InvariantCulture;
}
