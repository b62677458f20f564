/*
 * Lets the user put one fan on a work plane of the part, choose which way it blows, and edit its
 * curve. The constructor first asks FanPreview.CutOf about every work plane and remembers those
 * with no cut in missing. Changing the plane refills the direction combo through FillWay and then
 * redraws the note and model arrow through CutHere. OK checks the choice and builds Result, and
 * Remove sets Removed instead. Both close with DialogResult.OK, and any close clears the preview.
 */
namespace Calsavel;

/// <summary>The one fan a part may carry: where it stands, which way it blows, and its curve.</summary>
public sealed class InnerFanDialog : PanelForm
{
    private readonly ComboBox plane = new() { DropDownStyle = ComboBoxStyle.DropDownList }, way = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly FanEditor curve = new();
    private readonly Label err = new() { AutoSize = true, ForeColor = Card.Bad };
    /// <summary>
    /// Left unassigned unless OK passes all its checks, so Cancel and Remove both leave it as it
    /// was.
    /// </summary>
    public InnerFan Result;
    /// <summary>
    /// Remove also closes with DialogResult.OK, so callers must test this flag to tell a removal
    /// from a save.
    /// </summary>
    public bool Removed;
    private readonly Label wayNote = new() { AutoSize = true, ForeColor = Ui.Amber, MaximumSize = new Size(Ui.Px(420), 0) },
        cutL = new() { AutoSize = true, ForeColor = Ui.Note, Padding = new Padding(0, Ui.Px(2), 0, Ui.Px(4)) };
    /// <summary>
    /// Filled once in the constructor, then read by CutHere and OK to warn about and refuse planes
    /// that give no cut.
    /// </summary>
    private readonly HashSet<string> missing = new();

    public InnerFanDialog(CadShape.PartDocument doc, InnerFan cur, bool us, string? preselect = null)
    {
        Text = "Calsavel: Fan inside the part"; Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false; ShowIcon = false; ShowInTaskbar = false;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowOnly; BackColor = Card.Bg;
        Ui.AsPanel(this, "Fan inside the part", true);
        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(Ui.Px(14)) };
        var intro = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(440), 0), ForeColor = Card.Ink, Padding = new Padding(0, 0, 0, Ui.Px(8)),
            Text = "A fan inside the part, where a work plane cuts the flow; the fan fills the duct's cross-section there and the run finds its operating point. A STEP file carries no work planes, so a fan cannot be placed inside a STEP part." };
        grid.Controls.Add(intro, 0, 0);
        grid.SetColumnSpan(intro, 2);
        var planes = doc.ComponentDefinition.WorkPlanes.Cast<CadShape.WorkPlane>().Select(w => w.Name).ToList();
        // A work plane that misses the fluid region (outside it, or in a hole inside it) can never start a
        // cut. CutOf's own gate is what draws the arrow, so the combo marks it and OK refuses it.
        foreach (var nm in planes) if (FanPreview.CutOf(doc, new InnerFan { Plane = nm }) == null) missing.Add(nm);
        // Items are display strings that may carry a suffix, so every lookup maps the selected
        // index back into planes instead of reading the text.
        plane.Items.AddRange(planes.Select(nm => (object)(missing.Contains(nm) ? nm + "   (does not cross the flow)" : nm)).ToArray()); plane.Width = Ui.Px(300);
        var pre = preselect ?? cur?.Plane;
        // An explicit preselect wins over the current fan's plane. A name that is not a plane of
        // the part falls through to the first plane that crosses the flow.
        if (pre != null && planes.Contains(pre)) plane.SelectedIndex = planes.IndexOf(pre);
        else
        {
            var first = planes.FirstOrDefault(nm => !missing.Contains(nm));   // a plane that cuts nothing is no selection
            if (first != null) plane.SelectedIndex = planes.IndexOf(first);
            else if (planes.Count > 0) plane.SelectedIndex = 0;
        }
        var studyNow = Study.Analyse(doc);                                    // the in/out of the run

        string? PlaneAt() => plane.SelectedIndex < 0 ? null : planes[plane.SelectedIndex];

        // Gives 0 when no plane is selected or the run cannot orient the plane. Otherwise the
        // value is stored as Sign when the fan blows downstream.
        int Downstream(string? nm) => nm != null ? InnerFans.DownstreamSign(doc, nm, studyNow) : 0;

        // A plane the run can orient asks "upstream or downstream"; any other asks "along the normal".
        void FillWay(string? nm, int sign)
        {
            way.Items.Clear();
            var down = Downstream(nm);
            if (down != 0)
            {
                way.Items.AddRange(new object[] { "Toward the outlet (downstream)", "Toward the inlets (upstream, against the flow)" });
                // A new fan (sign 0) defaults to downstream. With down = -1, a stored sign of -1
                // gives index 0 and +1 gives index 1.
                way.SelectedIndex = sign == 0 || sign == down ? 0 : 1;
                return;
            }
            way.Items.AddRange(new object[] { "Along the plane's normal (+)", "Against the plane's normal (−)" });
            way.SelectedIndex = sign < 0 ? 1 : 0;
        }

        // Inverse of FillWay. With down = -1, choosing index 1 (upstream) gives +1. On a plane the
        // run cannot orient, index 0 means +1.
        int WayToSign(string nm)
        {
            var down = Downstream(nm);
            if (down == 0) return way.SelectedIndex != 1 ? 1 : -1;
            return way.SelectedIndex != 1 ? down : -down;
        }

        void CutHere()
        {
            var nm = PlaneAt();
            if (nm == null) return;
            var fan = new InnerFan { Plane = nm, Sign = WayToSign(nm) };
            // The warning appears only for the upstream choice on a plane the run can orient.
            wayNote.Text = Downstream(nm) != 0 && way.SelectedIndex == 1
                ? "Against the flow: this fan pushes the air back toward the inlets. Only for a fan that works against the main flow on purpose."
                : "";
            if (missing.Contains(nm))
            {
                cutL.Text = "This plane does not cross the fluid region: choose another, or move it across the duct in CadShape.";
                cutL.ForeColor = Card.Bad;
                // The arrow is removed so no direction is shown for a plane that cuts nothing.
                FanPreview.Clear(doc);
                return;
            }
            var cut = FanPreview.CutOf(doc, fan);
            var geo = InnerFans.Geometry(doc, fan);
            // The number of sections the plane cuts through the fluid, or 0 when
            // InnerFans.Geometry has no value.
            var times = geo.HasValue ? FanPreview.Section(doc, geo.Value.Item1, geo.Value.Item2).Count : 0;
            cutL.ForeColor = Ui.Note;
            cutL.Text = cut == null ? "" : "Cuts the duct: "
                + (us ? cut.A * 1550.0031 : cut.A * 10000d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + " " + (us ? "in²" : "cm²")
                + (times > 1 ? $" (it cuts the fluid {times} times: the cut nearest the plane's origin is used)" : "")
                + "; the arrow in the model shows which way it blows.";
            FanPreview.Show(doc, fan);
        }

        way.Width = Ui.Px(300);
        way.SelectedIndexChanged += (s, e) =>
        {   // only a choice the user makes redraws the note and the arrow
            // FillWay sets SelectedIndex in code, which also fires this event. The Focused test
            // skips those cases, since the plane handler calls CutHere itself. Preview errors are
            // swallowed so the dialog stays usable.
            try { if (plane.SelectedIndex >= 0 && way.Focused) CutHere(); }
            catch { }
        };
        // The plane column: the combo and the cut note share it, so the note stands under the chosen name
        // rather than pushing the way down a line.
        var planeCol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        planeCol.Controls.Add(plane); planeCol.Controls.Add(cutL);
        grid.Controls.Add(L("Work plane:"), 0, 1); grid.Controls.Add(planeCol, 1, 1);
        // Going back to the fan's own plane restores its saved sign. Any other plane starts at
        // sign 0, meaning downstream or along the normal.
        plane.SelectedIndexChanged += (s, e) => { FillWay(PlaneAt(), PlaneAt() == cur?.Plane ? cur?.Sign ?? 0 : 0); CutHere(); };
        // The first selection was made before this handler was attached, so the direction combo is
        // filled here directly.
        FillWay(PlaneAt(), cur?.Sign ?? 0); FormClosed += (s, e) => FanPreview.Clear(doc);
        var wayCol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        wayCol.Controls.Add(way); wayCol.Controls.Add(wayNote);
        grid.Controls.Add(L("Blows:"), 0, 2); grid.Controls.Add(wayCol, 1, 2);
        grid.Controls.Add(L("Fan curve:"), 0, 3); grid.Controls.Add(curve, 1, 3); curve.SetUnits(us);
        // With no current fan, null points are passed.
        curve.SetCurve(cur?.Points, FanMath.IsLinear(cur?.Curve));
        grid.Controls.Add(err, 1, 4);
        var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Tag = "calsavel:bar" };
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var remove = new Button { Text = "Remove the fan", AutoSize = true, Visible = cur != null };
        Card.AsPrimary(ok); Card.AsSecondary(cancel); Card.AsSecondary(remove);
        bar.Controls.AddRange(new Control[] { ok, cancel, remove }); grid.Controls.Add(bar, 0, 5);
        grid.SetColumnSpan(bar, 2);
        ok.Click += (s, e) =>
        {
            if (plane.SelectedIndex < 0) { err.Text = "Choose a work plane."; return; }
            // Selecting a missing plane is allowed, so the refusal happens here.
            if (missing.Contains(planes[plane.SelectedIndex])) { err.Text = "Not saved: this plane does not cross the fluid region."; return; }
            // Returns null for a curve that cannot be used, and cerr then holds the message to
            // show.
            var pts = curve.GetCurve(out var cerr);
            if (pts == null) { err.Text = cerr; return; }
            Result = new InnerFan
            {
                Plane = planes[plane.SelectedIndex],
                Sign = WayToSign(planes[plane.SelectedIndex]),
                Curve = FanMath.WithLinear(Roles.CurveString(pts), curve.Linear)
            };
            DialogResult = DialogResult.OK; Close();
        };
        remove.Click += (s, e) => { Removed = true; DialogResult = DialogResult.OK; Close(); };
        CancelButton = cancel; AcceptButton = ok;
        Controls.Add(grid);
        // With no work planes, OK is disabled, but Cancel and Remove still work.
        if (planes.Count == 0) { err.Text = "A STEP file carries no work planes, so there is none to put the fan on."; ok.Enabled = false; }
        // The first preview runs only once the form is shown, after it has been moved fully onto
        // the screen. Failures are ignored.
        Shown += (s, e) => { try { Ui.KeepOnScreen(this); CutHere(); } catch { } };
    }

    /// <summary>
    /// Builds a row label whose top padding lines its text up with the combo in the next column.
    /// </summary>
    private static Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(5), Ui.Px(6), 0), ForeColor = Card.Ink };

    /// <summary>Snapshot of the dialog's state.</summary>
    public string State => $"planes {plane.Items.Count} · selected {plane.SelectedItem} · blows {way.SelectedItem} · {curve.State}";
}
