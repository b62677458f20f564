using System.Globalization;
using System.Text.Json;

namespace Calsavel;

// The members the constructor and BuildStages wire up: the report's options, the saved views and
// the report's figures, and the window's own state.
public sealed partial class PostWindow
{
    // The report's option boxes: the caption, and the request sent for it (also the box's tip).
    static readonly (string Text, string Tip)[] Chips =
    {
        (SoloFree.StandardReport, SoloFree.StandardTag),
        ("2-page summary", "A 2-page summary: the key numbers, one figure and the verdict."),
        ("Full technical report", "A full technical report: the set-up, the mesh, the convergence, every result and the checks."),
        ("Convergence plot", "A chart of the convergence: the residuals and the forces over the iterations."),
        ("Cut behind the part", "A cut through the flow behind the part, coloured by speed."),
        ("Shedding charts", "Charts of the vortex shedding: the force across the flow in time, and its frequency."),
        ("Wake video", "A video of the wake behind the part."),
        ("Sweep video", "A video of a plane sweeping through the part."),
        ("Streamlines video", "A video of streamlines through the part."),
        ("Flow in time video", "A video of the flow in time on the plane along the part."),
    };
    // The report's language box offers these; any other typed in is sent as written.
    static readonly object[] Languages = { "English", "Deutsch", "Français", "Español", "Italiano", "Nederlands", "Português", "Polski", "Svenska", "Čeština", "日本語", "中文", "한국어" };

    bool rebuilding, negating, sizex;
    int mode;
    const int maxSessions = 3;
    string statusText = "";
    int? pendingPlaneCut;
    Action? DownloadsVideoAct;
    System.Windows.Forms.Timer? armTimer;

    Label ChipLabel(string heading) => new() { Text = heading, AutoSize = true, ForeColor = Card.Grey, Font = Card.F(9f, FontStyle.Bold), Margin = new(0, Ui.Px(6), Ui.Px(8), 0) };

    // Another run picked in the run box (its list holds the runs' labels, in the order of runs).
    void Switch(RunInfo? r)
    {
        r ??= picker.SelectedIndex >= 0 && picker.SelectedIndex < runs.Count ? runs[picker.SelectedIndex] : null;
        if (r == null || ReferenceEquals(r, run)) return;
        Show(r);
    }

    void HideAlarm() { alarmLine.Visible = false; alarmLine.Text = ""; }
    // The AI review's remarks come in after the run is shown: the verdict line counts them again then.
    void Arm(int seconds)
    {
        armTimer?.Stop(); armTimer?.Dispose();
        armTimer = new System.Windows.Forms.Timer { Interval = Math.Max(1, seconds) * 1000 };
        armTimer.Tick += (_, _) => { armTimer?.Stop(); if (!IsDisposed) Guard(Chip); };
        armTimer.Start();
    }
    void ShowYourLook() => FillLook();
    // The first opening, with no place kept yet, flies in.
    bool PostFlyIn => UserSettings.Load().Windows?.ContainsKey("post") != true;
    // Opened with Shift held: the run box opens, to pick another run.
    bool ChooseAnother() { if (runs.Count > 1) picker.DroppedDown = true; return false; }
    void OpenDesignCopy() { if (designCopy != null) Ui.ShellOpen(designCopy, null); }
    // The studio of this window's part goes with it.
    void ForgetStudio() { try { if (VideoStudio.Current is { IsDisposed: false } st && ReferenceEquals(st.Part, doc)) st.Close(); } catch { } }
    // Sections with nothing in them are hidden.
    void HideDead() { foreach (var p in new Control[] { soloTrust, soloSetupRev, aiRev }) if (p.Controls.Count == 0 && p.Visible) p.Visible = false; }

    // The options ticked are kept for the next report.
    void SaveFlags()
    {
        if (rebuilding) return;
        try { var u = UserSettings.Load(); (u.Windows ??= new())["post.chips"] = string.Join("|", chipButtons.Where(b => b.Checked).Select(b => b.Text)); u.Save(); } catch { }
    }
    void RestoreFlags()
    {
        string? kept = null;
        try { UserSettings.Load().Windows?.TryGetValue("post.chips", out kept); } catch { }
        if (kept == null) return;
        rebuilding = true;
        try { foreach (var b in chipButtons) if (b.AutoCheck) b.Checked = kept.Split('|').Contains(b.Text); }
        finally { rebuilding = false; }
    }
    // The Make button's tip says what will be asked for.
    void RecomputeShown() => tip.SetToolTip(make, brief.Text.Trim().Length > 0 ? "Makes the report: " + brief.Text.Trim() : "Makes the report with the options ticked.");
    void ChangeSaveFolder()
    {
        var u = UserSettings.Load();
        using var d = new FolderBrowserDialog { Description = "Where the reports are saved", SelectedPath = u.ReportDir };
        if (Ui.Modal(d, this) != DialogResult.OK) return;
        u.ReportFolder = d.SelectedPath; u.Save();
        ShowSaveTo();
    }
    // A plain "no" typed in the box while the AI waits on its question is noted as the answer.
    void NoteAnswerIfNo(string text)
    {
        if (!string.Equals(text.Trim().TrimEnd('.', '!'), "no", StringComparison.OrdinalIgnoreCase)) return;
        if (answerDir != null && !File.Exists(Path.Combine(answerDir, "answer.json")))
        { negating = true; try { Answer(answerDir, "no"); brief.Text = ""; } finally { negating = false; } }
    }
    void UseDownloads() { var u = UserSettings.Load(); u.ReportFolder = null; u.Save(); ShowSaveTo(); }
    void MakeIt()
    {
        // A report being made: the same button stops it.
        if (makingDir != null) { StopMaking(); return; }
        Submit();
    }
    // The list of made reports is laid out again when its width changes.
    void Redo() { if (outputs.ClientSize.Width != listedWidth && run != null) ListOutputs(); }
    void OpenCompare() => CompareWindow.Open(doc);
    void StudioBtnClicked() => OpenVideoStep();
    void OpenVideoStep() { if (run != null) OpenStudio(app, doc, runs, run); }
    Action VideoAct => () => Ui.Notice("video", "A video is made from the run's 3D view; this run has none (yet).", true, this);
    void ShowStatus() { try { app.StatusBarText = statusText; } catch { } }
    void NeedSizing() => sizex = true;
    void ShowAhead() { PerformLayout(); StageControls(); }
    void NeedSync() => syncViewButtons?.Invoke();
    void TintViews() => FillTray();
    // The divider's share is kept while the window is open.
    void SaveIfOpen()
    {
        if (!Visible || IsDisposed || split == null || split.Width <= 0) return;
        try { var u = UserSettings.Load(); (u.Windows ??= new())["post.split4"] = frac.ToString(CultureInfo.InvariantCulture); u.Save(); } catch { }
    }
    void Do(string what)
    {
        switch (what)
        {
            case "HideDead": HideDead(); break;
            case "RefitView": viewHost?.PerformLayout(); break;
        }
    }

    // Buttons under a label, in one row.
    Control LabelledButtons(string label, Button[] buttons)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(4), 0, 0) };
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, Ui.Px(6), Ui.Px(4), 0) });
        row.Controls.AddRange(buttons);
        return row;
    }
    void StageScroll(Control body) => PageWheel.Attach(body);

    // The part's work planes, each a button that cuts the flow in it.
    void FillPlanes()
    {
        planeList.Clear();
        planesRow.Controls.Clear();
        try { planeList.AddRange(doc.ComponentDefinition.WorkPlanes.Cast<CadShape.WorkPlane>()); }
        catch (Exception x) { Log.Write("planes: " + x.Message); }
        for (int i = 0; i < planeList.Count; i++)
        {
            int k = i;
            string text;
            try { text = PlaneLabel(planeList[i], null); } catch { text = planeList[i].Name; }
            var b = new Button { Text = (planeList[i].Name == planeShown ? "● " : "") + text, AutoSize = true };
            b.Click += (_, _) => Guard(() => CutInPlane(k));
            planesRow.Controls.Add(b);
        }
        planesRow.Visible = planeList.Count > 0;
        // A cut the viewer asked for before the planes were listed.
        if (pendingPlaneCut is int p && planeList.Count > 0) { pendingPlaneCut = null; CutInPlane(p); }
    }

    // The name and caption of a view to save.
    (string Name, string Notes)? AskSaveView(string name, int figure)
    {
        using var f = new Form { Text = "Save view", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = Font, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var t = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(10)) };
        var nameBox = new TextBox { Text = name, Width = Ui.Px(360) };
        var notesBox = new TextBox { Width = Ui.Px(360), AccessibleName = "Caption" };
        var ok = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        t.Controls.AddRange(new Control[] { new Label { Text = "Name of the view (figure " + figure + " if it goes in the report):", AutoSize = true }, nameBox,
            new Label { Text = "Caption (optional):", AutoSize = true }, notesBox, buttons });
        f.Controls.Add(t); f.AcceptButton = ok; f.CancelButton = cancel;
        if (Ui.Modal(f, this) != DialogResult.OK || string.IsNullOrWhiteSpace(nameBox.Text)) return null;
        return (nameBox.Text, notesBox.Text);
    }

    // --- the saved views ---
    SavedView? SelectedView => viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
    void ViewList_DoubleClick(object? s, EventArgs e) => GuardAsync(ShowSelectedView);
    void ViewList_SelectedIndexChanged(object? s, EventArgs e) => syncViewButtons?.Invoke();
    void SyncViewButtons(Button show, Button rename, Button delete) => show.Enabled = rename.Enabled = delete.Enabled = SelectedView != null;
    void ShowView_Click(object? s, EventArgs e) => GuardAsync(ShowSelectedView);
    void RenameView_Click(object? s, EventArgs e) => Guard(() =>
    {
        if (SelectedView is not SavedView v) return;
        var n = Ui.Ask("rename view", "Name of the view:", v.Name);
        if (string.IsNullOrWhiteSpace(n)) return;
        v.Name = n.Trim();
        SaveStore(); FillViews(); FillTray();
    });
    void DeleteView_Click(object? s, EventArgs e) => Guard(() =>
    {
        if (SelectedView is not SavedView v || !Ui.Confirm("delete view", $"Delete the view \"{v.Name}\"?", "Delete", "Keep", this)) return;
        Store.Views.Remove(v);
        try { File.Delete(ThumbFile(v)); } catch { }
        thumbs.Images.RemoveByKey(v.Id);
        SaveStore(); FillViews(); FillTray();
    });
    void ManageViews_Click(object? s, EventArgs e) => Guard(OpenViews);

    // --- the report's figures ---
    SavedView? TrayView => trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
    void TrayList_Resize(object? s, EventArgs e)
    {
        if (trayList.Columns.Count < 3) return;
        trayList.Columns[2].Width = Math.Max(Ui.Px(120), trayList.ClientSize.Width - trayList.Columns[0].Width - trayList.Columns[1].Width);
    }
    void TrayList_ItemChecked(object? s, ItemCheckedEventArgs e)
    {
        if (filling || e.Item?.Tag is not SavedView v || v.Star == e.Item.Checked) return;
        v.Star = e.Item.Checked;
        if (v.Star && v.Order == 0) v.Order = Store.Views.Max(x => x.Order) + 1;
        SaveStore();
        BeginInvoke(new Action(() => { FillViews(); FillTray(); }));
    }
    void TrayList_SelectedIndexChanged(object? s, EventArgs e)
    {
        filling = true;
        try { caption.Enabled = TrayView != null; caption.Text = TrayView?.Caption ?? ""; }
        finally { filling = false; }
    }
    void TrayUp_Click(object? s, EventArgs e) => Guard(() => MoveTray(-1));
    void TrayDown_Click(object? s, EventArgs e) => Guard(() => MoveTray(1));
    void Caption_TextChanged(object? s, EventArgs e)
    {
        if (filling || TrayView is not SavedView v) return;
        v.Caption = string.IsNullOrWhiteSpace(caption.Text) ? null : caption.Text.Trim();
        SaveStore();
        CaptionCell(trayList.SelectedItems[0], v);
        if (!outlineEdited) MakeOutline();
    }
    // A click on a caption cell writes it in place.
    void TrayList_MouseClick(object? s, MouseEventArgs e)
    {
        var hit = trayList.HitTest(e.Location);
        if (hit.Item != null && hit.SubItem != null && hit.Item.SubItems.IndexOf(hit.SubItem) == 2) CaptionIn(hit.Item);
    }
    void TrayList_MouseDoubleClick(object? s, MouseEventArgs e) { var it = trayList.HitTest(e.Location).Item; if (it != null) CaptionIn(it); }
    void TrayList_KeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F2 && trayList.SelectedItems.Count > 0) { CaptionIn(trayList.SelectedItems[0]); e.Handled = true; }
        else if (e.Alt && e.KeyCode is Keys.Up or Keys.Down) { MoveTray(e.KeyCode == Keys.Up ? -1 : 1); e.Handled = true; }
    }
    void NewOutline_LinkClicked(object? s, LinkLabelLinkClickedEventArgs e) { outlineEdited = false; MakeOutline(); }
    void Outline_TextChanged(object? s, EventArgs e) { if (!filling) outlineEdited = true; }
    void MakeTop_Click(object? s, EventArgs e) { try { MakeIt(); } catch (Exception ex) { Ui.Notice("note", ex.Message, true, this); } }
    void MakeEnabledChanged(Button makeTop) => makeTop.Enabled = make.Enabled;
    void MakeTextChanged(Button makeTop) => makeTop.Text = make.Text;
    void Back_Click(object? s, EventArgs e) => Guard(() => ShowMode?.Invoke(0));
    void Tabs_SelectedIndexChanged(object? s, EventArgs e) => StageControls();
    void VerdictLine_Click(object? s, EventArgs e) => Guard(() => { ShowMode?.Invoke(0); OpenSection("checks", true); });
    void ChipButton_CheckedChanged(object? s, EventArgs e)
    {
        if (s is CheckBox b && !rebuilding) ExportChecked((string)b.Tag, b);
        if (!outlineEdited && !filling) MakeOutline();
    }
    void PostWindow_FormClosed(object? s, FormClosedEventArgs e)
    {
        try { if (picking) StopPick(null); } catch { }
        armTimer?.Stop(); armTimer?.Dispose();
        if (ReferenceEquals(current, this)) current = null;
    }
}

public sealed partial class PostWindow
{
    // The checks section's head, which its line is written on (a hidden one until the section is there).
    Button soloCks => secs.TryGetValue("checks", out var c) ? c.Row : noRow;
    readonly Button noRow = new() { Visible = false };
    // The verdict's words again, on a line of its own under the checks (shown only where a page asks for it).
    readonly Label volt = new() { AutoSize = true, Visible = false };
    void SoloVoltageRow(Label row) => row.Text = verdictLine.Text;
    // The key the AI review of this run is kept under.
    string aiMark() => run?.JobFolder ?? "";
    // An action a link on the quality page asks for (calsavel://…); not while the run is still live.
    void FixFromPage(string act) => Guard(() => { if (!RunLive && run != null) Act?.Invoke(act, run.JobFolder); });

    // A check's status in the verdict's words; null for one that is not known.
    static string? StatusWord(string? status) => status switch
    {
        "ok" or "pass" or "good" or "fine" => "fine",
        "warn" or "warning" => "worth a look",
        "fail" or "bad" or "error" => "to act on",
        _ => null,
    };
    static string? WorstStatus(params string[] statuses) =>
        statuses.OrderByDescending(s => StatusWord(s) switch { "to act on" => 2, "worth a look" => 1, "fine" => 0, _ => -1 }).FirstOrDefault();
}

public sealed partial class PostWindow
{
    // The four stages, as the strip and the pages name them; the short names where the long ones do not fit.
    static readonly string[] StageNames = { "① Check the result", "② Explore and pick", "③ Arrange the report", "④ Make the report" };
    static readonly string[] StageShort = { "① Check", "② Explore", "③ Arrange", "④ Make" };
}

public sealed partial class PostWindow
{
    // A cut of the flow in the plane the picks fix: a flat face or work plane, one cylinder (across
    // it), two cylinders (the plane through both axes) or three points. False when they fix none.
    bool CutFrom(List<object> sel, bool say)
    {
        MeasureDef? d = null;
        try
        {
            var flat = sel.FirstOrDefault(o => o is CadShape.WorkPlane || o is CadShape.Face f && f.SurfaceType == CadShape.SurfaceTypeEnum.kPlaneSurface);
            var cyl = sel.Where(o => o is CadShape.Face f && f.SurfaceType == CadShape.SurfaceTypeEnum.kCylinderSurface).ToList();
            var pts = sel.Where(o => o is CadShape.WorkPoint || o is CadShape.Vertex).Select(o => PointXyz((object)((dynamic)o).Point)).Select(p => new[] { p[0] / 100, p[1] / 100, p[2] / 100 }).ToList();
            if (flat != null) d = CutDef(flat);
            else if (cyl.Count >= 2 && CutDef(cyl[0]) is MeasureDef a && CutDef(cyl[1]) is MeasureDef b)
                d = Through(a.P0, a.N, Minus(b.P0, a.P0), "Through both axes");
            else if (cyl.Count == 1) d = CutDef(cyl[0]);
            else if (pts.Count >= 3) d = Through(pts[0], Minus(pts[1], pts[0]), Minus(pts[2], pts[0]), "Through the three points");
        }
        catch (Exception x) { Log.Write("cut from the part: " + x.Message); }
        if (d?.N == null || d.P0 == null)
        {
            if (say) PickSay("These picks make no plane: pick one flat face, two cylinders or three points.");
            return false;
        }
        try { Wv?.CoreWebView2?.ExecuteScriptAsync("calsavel.cutAt && calsavel.cutAt(" + JsonSerializer.Serialize(new { p0 = d.P0, n = d.N, name = d.Name }) + ")"); }
        catch (Exception x) { Log.Write("cut from the part: " + x.Message); }
        if (say) PickSay("Cut: " + d.Name + ".");
        return true;

        static double[] Minus(double[] p, double[] q) => new[] { p[0] - q[0], p[1] - q[1], p[2] - q[2] };
        // The plane through p spanned by u and v; none where they are parallel.
        static MeasureDef? Through(double[] p, double[] u, double[] v, string name)
        {
            var n = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double l = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            return l < 1e-12 ? null : new MeasureDef { Kind = "cut", Pick = "all", P0 = p, N = new[] { n[0] / l, n[1] / l, n[2] / l }, Name = name };
        }
    }
}

public sealed partial class PostWindow
{
    // A measurement's vectors in the unit system asked for.
    sealed class Xyz
    {
        public readonly bool us;
        public Xyz(bool us) => this.us = us;
        // (x, y, z) and the unit of q.
        public string Text(double[] v, Q q) => "(" + string.Join(", ", v.Select(x => Fmt.Sig4(Units.Out(q, x, us)))) + ") " + Units.Unit(q, us);
        // A moment component, in lbf·ft or N·m.
        public string Moment(double nm) => Fmt.Sig4(us ? nm * 0.7375621 : nm);
    }
}

public sealed partial class PostWindow
{
    // The set-up review's head and its findings' titles.
    static readonly Font SetupBold = new("Segoe UI", 9f, FontStyle.Bold);
}
