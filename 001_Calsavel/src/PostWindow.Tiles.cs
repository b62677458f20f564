using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
  /// <summary>The folder to open the 3D view on, or null if this run has none. Re-collect first:
  /// the run's export may have arrived since.</summary>
  public static string View3dOf(RunInfo r)
  {
    try
    {
      Studies.CollectView3d(r);
      // The first folder whose export is ready wins: the results folder before the job folder's
      // copy.
      return new[] { Path.Combine(Studies.ResultsDir(r) ?? "", "view3d"), Path.Combine(r.JobFolder ?? "", "results", "view3d") }
        .FirstOrDefault(d => Studies.View3dState(d).complete);
    }
    catch { return null; }
  }
  /// <summary>The study's last view, made sane: the study's stored view may be a channel mesh or a
  /// CFD viewer record laid over this part (pale, or uniform where the mesh has no scalar). Force
  /// the surface back to the part's own colours; keep the camera.</summary>
  internal static string CalmView(string view)
  {
    try
    {
      // Empty text, JSON that is not an object, and mesh-mode views are returned unchanged.
      if (string.IsNullOrEmpty(view) || JsonNode.Parse(view) is not JsonObject o || o["mode"]?.ToString() == "mesh")
        return view;
      o["vectors"] = false; o["stream"] = false; o["iso"] = false; o["lic"] = false;
      o["clines"] = false; o["bands"] = 0;
      // The surface is left as stored only when partOwn is true and partColour is not true. In
      // every other case, including values that are not booleans and throw, it is forced to the
      // part's colours.
      bool partColoured = false; try { partColoured = ((bool?)o["partOwn"] ?? false) && o["partColour"]?.GetValue<bool>() != true; } catch { }
      if (!partColoured) { o["partColour"] = true; o["partBy"] = "p"; }
      // The camera and all keys not named above stay as they were.
      return o.ToJsonString();
    }
    catch { return view; }
  }

  /// <summary>Every run's 3D view in one studio window, each run labelled with its name, what it
  /// solved and its grade. The window that opens has the camera controls and the study's saved views.</summary>
  public static void OpenStudio(Calsavel.CadShape.Application app, Calsavel.CadShape.PartDocument doc,
                                  List<RunInfo> runs, RunInfo r)
  {
    // One label per run: its name, what it solved and its grade.
    string Label(RunInfo x)
    {
      // The part after the last " · " of the pretty job folder name.
      string result = ShippedExampleRun(x) ? "solved for the example"
        : RunWindow.Pretty(Path.GetFileName(x.JobFolder ?? "")).Split(" · ").LastOrDefault();
      return x.Label + " · " + result + Grade(Studies.ResultsDir(x));
    }
    string v3d = View3dOf(r);
    // With no ready 3D view, the studio does not open at all.
    if (v3d == null) return;
    // The study folder: where the studio keeps its own saved camera views.
    string studyDir;
    // A run with no RunFolder uses the active study's folder under the results root, or "Study"
    // when there is none. Any failure leaves studyDir null.
    try { studyDir = string.IsNullOrEmpty(r.RunFolder) ? Path.Combine(Studies.ResultsRoot(doc), Studies.Active(doc)?.Dir ?? "Study")
                                                : Path.GetDirectoryName(r.RunFolder); } catch { studyDir = null; }
    ViewStore store = null;
    try { var sfp = Path.Combine(studyDir ?? "", "Calsavel views.json");
      if (File.Exists(sfp)) store = System.Text.Json.JsonSerializer.Deserialize<ViewStore>(File.ReadAllText(sfp)); } catch { }
    // A missing or unreadable views file gives an empty store.
    store ??= new ViewStore();
    // Every run in the list, as it stands.
    string live = null; try { live = UserSettings.Load().Colours; } catch { }
    // Saved mesh-mode views are left out, as CalmView leaves them unchanged. Picking run k reopens
    // the studio on runs[k].
    VideoStudio.Open(v3d, Study.Analyse(doc).UpAxis, Units.US(doc), Studies.ResultsDir(r), SoloOneSource.KeepLevels(Path.GetFileNameWithoutExtension(doc.FullFileName) + " · " + SoloOneSource.StudyTitle(doc, studyDir) + " · " + r.Label),
      store.Views.Where(v => !string.IsNullOrEmpty(v.View) && !v.View.Contains("\"mode\":\"mesh\"")).Select(v => (v.Name, v.View)),
      CalmView(store.Last), live,
      runs.Select(Label).ToList(), runs.IndexOf(r), k => OpenStudio(app, doc, runs, runs[k]), doc);
  }

  void Fill3d(Control tv, RunInfo r)
  {
    // The timer tick calls Fill3d again, so the previous timer is stopped and disposed first.
    // Without this, each retry would add another timer.
    wait3d?.Stop(); wait3d?.Dispose(); wait3d = null;
    var old3d = tv.Controls.Cast<Control>().ToList();
    tv.Controls.Clear();
    foreach (var c in old3d) c.Dispose();
    Studies.CollectView3d(r);            // a finished run sheet may hold the export the copy is missing
    var dirs = new[] { Path.Combine(ResDir, "view3d"), Path.Combine(r.JobFolder ?? "", "results", "view3d") };
    string ready = dirs.FirstOrDefault(d => Studies.View3dState(d).complete);
    ready3d = ready; try { PushResult(); } catch { }   // the applier may have come first
    if (inInventor != null) inInventor.Enabled = ready != null;
    if (studioBtn != null) studioBtn.Enabled = ready != null;
    if (ready != null)
    {
      viewer = Web.Viewer(ready, Study.Analyse(doc).UpAxis, json => viewJson = json, us: Units.US(doc),
        onMsg: OnViewerMessage);
      viewer.Dock = DockStyle.Fill;
      meshDir = MeshDir(r); meshViewer = null; meshReady = false; meshMode = false; lastMeshJson = null;
      // Say so while the slow WebView2 page builds, so it doesn't read as a frozen, empty model.
      viewHost = new Panel { Dock = DockStyle.Fill };
      viewHost.Controls.Add(viewer);
      var loading = new Label { Text = "Loading the 3D view…", AutoSize = false, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter, Font = Card.F(11), ForeColor = Card.Grey, BackColor = Card.Bg };
      viewHost.Controls.Add(loading);            // in front until the page has shown once
      loading.BringToFront();
      var t0 = DateTime.UtcNow;
      // Capture this host. A later Fill3d can replace viewHost before this page finishes loading.
      var host0 = viewHost;
      if (viewer is Microsoft.Web.WebView2.WinForms.WebView2 wvMesh)
        wvMesh.NavigationCompleted += (_, _) =>
        { Log.Write($"3D view: page shown {(DateTime.UtcNow - t0).TotalSeconds:0.0} s after it was asked for");
          try { host0.Controls.Remove(loading); loading.Dispose(); } catch { } };
      tv.Controls.Add(viewHost);
    }
    else
    {
      // If no folder is ready, use the first one that has meta.json or some bytes written. When
      // none has either, the default tuple leaves ready null.
      var withMeta = dirs.Select(d => (d, s: Studies.View3dState(d))).FirstOrDefault(x => File.Exists(Path.Combine(x.d, "meta.json")) || x.s.have > 0); ready = withMeta.d;
      // A copy kept from a shared study with no 3D data arriving shows its own note.
      if (ready == null && Calsavel.SoloRunCopies.IsCopy(r.RunFolder)) { Calsavel.SoloRunCopies.ShowNo3d(tv, doc, r); return; }
      if (ready == null) { tv.Controls.Add(new Label { Text = "This run has no 3D view (made with an older version, or the 3D export failed: see the run log). Run it again for the 3D view.", AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(12), ForeColor = Ui.Note }); return; }
      // A tot of 0 or less means the total size is not known yet, so only the generic note is
      // shown. Otherwise 12 340 000 bytes shows as 12.3 MB.
      var v = withMeta.s;
      tv.Controls.Add(new Label { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(12),
        ForeColor = Color.FromArgb(30, 96, 176), Text = v.want <= 0
          ? "The 3D data is still arriving from the solver PC… It opens by itself when it is complete."
          : $"The 3D data is still {(Job.RemoteSolver() != null ? "arriving from the solver PC" : "being written")}: {Fmt.F(v.have / 1e6, "0.#")} of {Fmt.F(v.want / 1e6, "0.#")} MB… It opens by itself when it is complete." });
      wait3d = new System.Windows.Forms.Timer { Interval = 3000 };
      // The retry runs only while this window still shows run r and is not disposed.
      wait3d.Tick += (_2, _3) => { if (run == r && !IsDisposed) Fill3d(tv, r); };
      wait3d.Start();
    }
  }
  void EqualTiles()
  {
    int h = 0;
    // A single tile has nothing to match, so only its minimum is cleared.
    if (tiles.Controls.Count < 2) { foreach (Control c in tiles.Controls) c.MinimumSize = Size.Empty; return; }
    // Minimums are cleared before measuring, so a height set by the last pass does not inflate the
    // preferred height.
    foreach (Control c in tiles.Controls) { c.MinimumSize = Size.Empty; h = Math.Max(h, c.GetPreferredSize(Size.Empty).Height); }
    foreach (Control c in tiles.Controls) c.MinimumSize = new Size(0, h);
  }

  /// <summary>The percentage in a steadiness band ("±N %" or "within N %"), or null.</summary>
  static double? PctOf(string band)
  {
    if (band == null) return null;
    // A comma decimal is read as a point, so "within 2,5 %" gives 2.5. A number that does not
    // parse gives null.
    var m = System.Text.RegularExpressions.Regex.Match(band, @"(?:±|within)\s*([\d.,]+)\s*%");
    return m.Success && double.TryParse(m.Groups[1].Value.Replace(",", "."),
      System.Globalization.NumberStyles.Float,
      System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
  }

  /// <summary>Fit the results table to width w: the first three columns get what their words need,
  /// cut in turn while the table overflows but never below what each cell can wrap to; a note rides
  /// on its row while it fits and goes below the row otherwise.</summary>
  void FitNotes(int w)
  {
    // This stops a second fit from starting while one is running. The finally block always clears
    // the flag, even when the fit throws.
    if (fittingRes || resTab == null || resNotes.Count == 0) return;
    fittingRes = true;
    try
    {
      int pad = Ui.Px(20);
      // the text's own width in its font
      int W(Label l) => l.Text.Length == 0 ? 0
        : System.Windows.Forms.TextRenderer.MeasureText(l.Text, l.Font).Width + Ui.Px(3);
      var floor = new List<(Control c, Label l, int col, int fixedW)>();
      var need = new int[3]; var floorIdeal = new int[3];
      foreach (Control c in resTab.Controls)
      {
        if (c is Label nl && resNotes.Contains(nl)) continue;      // the notes are fitted below
        var pos = resTab.GetCellPosition(c);
        if (pos.Column < 0 || pos.Column > 2 || resTab.GetColumnSpan(c) > 1) continue;
        var l = c as Label ?? (c.Controls.Count > 0 ? c.Controls[0] as Label : null);
        if (l == null) continue;
        int fixedW = c.Margin.Horizontal + c.Padding.Horizontal;   // the widths around l
        if (!ReferenceEquals(c, l))
        { fixedW += l.Margin.Horizontal;
          for (int i = 1; i < c.Controls.Count; i++) fixedW += c.Controls[i].GetPreferredSize(Size.Empty).Width + c.Controls[i].Margin.Horizontal; }
        floor.Add((c, l, pos.Column, fixedW));
        need[pos.Column] = Math.Max(need[pos.Column], fixedW + W(l));
        floorIdeal[pos.Column] = Math.Max(floorIdeal[pos.Column], SoloWordFit.Least(l, fixedW));   // the least its words wrap to
      }
      // Worked example, taking Ui.Px as 1:1. With w = 620, avail is 600. With need = 300, 120,
      // 140, the total of 560 plus 150 for notes is over 600. So va becomes min(300, max(84,
      // min(340, 270))) = 270, and 530 then fits. The note column gets 600 − 530 − 8 = 62, which
      // is under 150, so every note goes below its row.
      int avail = w - pad, va = need[0], vb = need[1], ve = need[2];
      if (va + vb + ve + Ui.Px(150) > avail)             // leave the notes room: the first column gives first
        va = Math.Min(va, Math.Max(Ui.Px(84), Math.Min(avail - vb - ve, avail * 9 / 20)));
      if (va + vb + ve > avail)                          // still over-full: the band column
        ve = Math.Max(Math.Min(ve, Ui.Px(64)), avail - va - vb);
      if (va + vb + ve > avail)                          // then the value column
        vb = Math.Max(Math.Min(vb, Ui.Px(70)), avail - va - ve);
      // The floors are applied after the cuts, so the total can end above avail. The scroller
      // re-measured below takes what is left over.
      va = Math.Max(va, floorIdeal[0]); vb = Math.Max(vb, floorIdeal[1]); ve = Math.Max(ve, floorIdeal[2]);   // a cell wraps only past its own least width
      var F = new[] { va, vb, ve };
      resTab.SuspendLayout();
      foreach (var (c, l, col, fixedW) in floor)
      {
        // A label is capped only when its column was cut below what it needs, and never narrower
        // than 24. A height of 0 leaves the height unbounded.
        var cap = F[col] < need[col] ? new Size(Math.Max(Ui.Px(24), F[col] - fixedW), 0) : Size.Empty;
        if (l.MaximumSize != cap) l.MaximumSize = cap;       // only when the fit changed the cut
      }
      int oneCol = avail - va - vb - ve - Ui.Px(8);      // what is left for the note column
      bool narrow = oneCol < Ui.Px(150);

      foreach (var nl in resNotes)
      {
        // A label whose Tag is not its row number is skipped.
        if (nl.IsDisposed || nl.Tag is not int i) continue;
        if (string.IsNullOrWhiteSpace(nl.Text)) { nl.Visible = false; continue; }
        bool below = narrow || NoteBelow(nl, oneCol);         // the note joins its band's line while it fits
        var pos = below
          ? new TableLayoutPanelCellPosition(0, i + 1)        //   on the row below, across the table
          : new TableLayoutPanelCellPosition(3, i);           //   on its band's row
        // Position and span are set only when they change. A note below the row spans all four
        // columns.
        if (!resTab.GetCellPosition(nl).Equals(pos))
        { resTab.SetCellPosition(nl, pos); resTab.SetColumnSpan(nl, below ? 4 : 1); }
        int max = below ? Math.Max(Ui.Px(60), avail - Ui.Px(16)) : oneCol;    // the rest of the width, nothing more
        nl.Margin = below ? new Padding(Ui.Px(8), 0, Ui.Px(8), Ui.Px(3)) : new Padding(0, Ui.Px(4), Ui.Px(8), Ui.Px(2));
        if (nl.MaximumSize.Width != max) nl.MaximumSize = new Size(max, 0);
      }
      resTab.ResumeLayout(true);
      // re-measure the scroller now the table is fitted
      SoloResultScroll.Fit(resTab, w);
    }
    catch (Exception ex) { Log.Write("results table fit: " + ex.Message); try { resTab?.ResumeLayout(true); } catch { } }
    finally { fittingRes = false; }
  }

  /// <summary>The up axis for the Lift row's note: where the run's up axis differs from the
  /// study's, the short name of the run's frame, with the run's axis.</summary>
  ValueTuple<double?, string, string> LiftNote(double liftN, double? sideN, Func<double, string> fr)
  {
    try
    {
      string up = null;
      // The first job.json that names up_axis wins, with the job folder tried before the results
      // folder.
      foreach (var jp in new[] { Path.Combine(run?.JobFolder ?? "", "job.json"), Path.Combine(ResDir ?? "", "job.json") })
        if (File.Exists(jp))
        {
          using var j = JsonDocument.Parse(File.ReadAllText(jp));
          if (j.RootElement.TryGetProperty("up_axis", out var u) && u.ValueKind == JsonValueKind.String)
          { up = u.GetString(); break; }
        }
      up = SoloRunFrame.RunUpFor(run?.JobFolder, ResDir, doc) ?? up;   // the run's own frame wins where it names one
      var study = Study.Analyse(doc);
      var su = study.UpAxis;
      // When the axes match or either is unknown, there is no frame name. The first item is always
      // null.
      if (string.IsNullOrEmpty(up) || string.IsNullOrEmpty(su) || up == su)
        return (null, null, up ?? su);
      return (null, SoloRunFrame.Short(up, su), up);
    }
    catch { return (null, null, null); }
  }

  void Tile(string label, string value, string si = null, string band = null, string def = null, string info = null, bool bad = false)
  {
    // The table is reused until its outer wrapper is no longer in tiles. Once tiles is cleared,
    // the next call builds a new table with its header row.
    if (resTab == null || !ReferenceEquals(SoloResultScroll.Outer(resTab), tiles))                  // build at MOST once per results refresh
    {
      resTab = new TableLayoutPanel { AutoSize = true, ColumnCount = 4,
        Margin = new Padding(0, 0, 0, Ui.Px(4)), Padding = new Padding(0), BackColor = Color.FromArgb(242, 245, 249) };
      Label H(string t) => new() { Text = t, AutoSize = true, ForeColor = Color.FromArgb(90,100,115),
        Font = new Font("Segoe UI", 8f), Margin = new Padding(Ui.Px(8), Ui.Px(4), Ui.Px(10), Ui.Px(2)) };
      resTab.Controls.Add(H("Result"), 0, 0);
      resTab.Controls.Add(H("Value"), 1, 0);
      var h3 = H("Steadiness");
      resTab.Controls.Add(Info.Labelled(h3, "band"), 2, 0);
      resTab.Controls.Add(H(""), 3, 0);
      tiles.Controls.Add(SoloResultScroll.Wrap(resTab));
    }
    int row = resTab.RowCount = Math.Max(resTab.RowCount, 1) + 1; row--; // append (start at 1)
    // This is taken from the first row only.
    if (row == 1) chipKey = label + " " + value + " · ";   // the "rebuild" reuse signature
    resTab.RowCount = row + 2;       // the note below a row if it cannot share the band's line
    var H3 = new Label { Text = label, AutoSize = true, ForeColor = Color.FromArgb(50, 60, 72),
      Font = new Font("Segoe UI", 9f), Margin = new Padding(Ui.Px(8), Ui.Px(3), Ui.Px(10), Ui.Px(3)), Anchor = AnchorStyles.Left };
    { int bandRowH = Info.Mark("band").GetPreferredSize(Size.Empty).Height + Ui.Px(2); H3.MinimumSize = new Size(0, bandRowH); }
    H3.TextAlign = ContentAlignment.MiddleLeft;
    resTab.Controls.Add(info != null ? Info.Labelled(H3, info) : H3, 0, row);
    tip.SetToolTip(H3, label.Trim());
    resTab.Controls.Add(new Label { Text = value, AutoSize = true,
      Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = bad ? Color.FromArgb(183, 28, 28) : Color.FromArgb(30, 110, 200),
      Margin = new Padding(0, Ui.Px(2), Ui.Px(10), Ui.Px(2)), Anchor = AnchorStyles.Left }, 1, row);
    string bandCell = band?.Replace(" (convergence)", "").Replace("(95 %), time average", "(95 %)");
    var H2 = new Label { Text = bandCell ?? "", AutoSize = true, ForeColor = Color.FromArgb(90,100,115), Font = new Font("Segoe UI", 8.5f),
      Margin = new Padding(0, Ui.Px(4), Ui.Px(10), Ui.Px(2)), Anchor = AnchorStyles.Left };
    // The tooltip is set only when the cell text was shortened.
    if (band != null && band != bandCell) tip.SetToolTip(H2, band);        // the full band rides its tooltip
    resTab.Controls.Add(H2, 2, row);
    string note = def ?? si;
    // With both present, the note reads "si · def"; otherwise whichever one is present is used.
    if (def != null && si != null) note = si + " · " + def;
    var noteL = new Label { Text = note ?? "", AutoSize = true,
      // a first width from the tiles' width; FitNotes sets the real one
      MaximumSize = new Size(Math.Max(Ui.Px(150), (tiles.MaximumSize.Width > 0 ? tiles.MaximumSize.Width : Ui.Px(560)) - Ui.Px(330)), 0),
      ForeColor = Color.FromArgb(90, 100, 115), Font = new Font("Segoe UI", 8.5f),
      Margin = new Padding(0, Ui.Px(4), Ui.Px(8), Ui.Px(2)), Anchor = AnchorStyles.Left };
    // FitNotes reads this row and puts a note that does not fit into row i + 1, the spare row
    // reserved above.
    noteL.Tag = row;                                // its band's row, for the note below
    resNotes.Add(noteL);
    resTab.Controls.Add(noteL, 3, row);
    if (label == "Lift") RunFrameTip(noteL);
  }
}
