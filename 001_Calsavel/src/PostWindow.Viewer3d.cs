using Calsavel.CadShape;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Calsavel.PostProcessing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel;

// The 3D views (section, contour, mesh), taking pictures and saving the study
// in the runs folder: all the work that goes with its 3D view.
public sealed partial class PostWindow
{
    // Save the current 3D view. For a report the name is shown and lined up
    // with the picture - renaming it here renames it there.
    // The figure just kept or attached, or null when a notice already said
    // why it was not (no view yet, a dialog cancelled): the caller carries on.
    public string AddView(bool toReport, JsonObject from = null)
    {
        // with a version given, the solid view is the base it is laid over
        string vj = from != null
            ? (lastViewJson ?? Store.Last ?? "{\"v\":1}")
            : (meshMode ? (lastMeshJson ?? "{\"v\":1,\"mode\":\"mesh\"}") : lastViewJson); // the live view, as it stands
        // Only the live solid view can be missing here: a given version always has a fallback, and
        // mesh mode has a default state.
        if (vj == null)
        {
            Confirm("The 3D view is not ready yet.");
            return null;
        }
        if (from != null)
        {
            // a picture shows its own version, not the one on screen
            var node = JsonNode.Parse(vj) as JsonObject ?? new JsonObject();
            // A mesh state carries keys the solid viewer does not use, so it is dropped and only
            // the given version is laid over a bare {"v":1}. A solid base keeps its own keys, and
            // the version's keys overwrite them.
            if (node["mode"] != null)                   // back to a solid view from a mesh one:
                node = new JsonObject { ["v"] = 1 };    // the mesh's keys must not follow
            foreach (var kv in from)
                node[kv.Key] = kv.Value?.DeepClone();
            vj = node.ToJsonString();
        }
        // Counted before the new view is added, so the new figure's number is already + 1. With
        // three figures in the report, the new one is figure 4.
        int already = Store.Views.Count(x => x.Star);   // figures already in the report
        // say first when this is the picture the report already shows: saving
        // it again would only put a second copy in the list
        if (toReport)
        {
            var key = ViewKey(vj);
            var taken = Store.Views.Where(x => x.Star).OrderBy(x => x.Order).ToList();
            // The index is taken in report order, so dup + 1 is the figure number the report
            // shows. A view whose key cannot be made is never called a duplicate.
            int dup = key == null ? -1 : taken.FindIndex(x => ViewKey(x.View) == key);
            if (dup >= 0
                && !Ui.Confirm("same view",
                    $"This view is the same as figure {dup + 1}, \"{taken[dup].Name}\", already in the report (same camera, cut and colours).\n\n"
                    + "Turn, cut or colour the view differently for a new figure, or add it again anyway.",
                    "Add it again", "Keep the existing figure", this))
            {
                Confirm($"Not added: figure {dup + 1}, \"{taken[dup].Name}\", already shows this view.");
                return null;
            }
        }
        // a name the viewer suggests is made distinct from the saved views' names
        var s = AskSaveView(string.IsNullOrWhiteSpace(suggestName) || from != null
                ? $"View {Store.Views.Count + 1}"
                : SoloViewNames.Distinct(suggestName,
                    vj,
                    Store.Views.Select(x => (x.Name, x.View))),
                already + 1);
        // A cancelled dialog returns null with no notice.
        if (s == null) return null;
        // The order is one past the highest order of all views, not only report ones. With orders
        // 0, 2 and 5 the new figure gets 6, and with no views it gets 1. A view kept only with the
        // study gets 0. The id is the first 8 hex digits of a new GUID and also names the
        // thumbnail file.
        var v = new SavedView
        {
            Id = Guid.NewGuid().ToString("N")[..8], Name = s.Value.Name.Trim(), View = vj, Star = toReport,
            Order = toReport ? Store.Views.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 : 0,
            Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Caption = string.IsNullOrWhiteSpace(s.Value.Notes) ? null : s.Value.Notes,   // the figure's words
        };
        // The view is saved to disk before the lists are refilled, so the lists show what is
        // stored.
        Store.Views.Add(v); SaveStore(); FillViews(); FillTray();
        string text = toReport ? "Added \"" + v.Name + "\"" : "Kept \"" + v.Name + "\" with the study. Tick it in the list below to put it in the report.";
        Confirm(text);
        // Flashes on the viewer in use, which is the mesh one in mesh mode. If that viewer is not
        // ready, only the status line says it.
        if (ActiveReady)
            ActiveWv.CoreWebView2.ExecuteScriptAsync($"calsavel.flash({JsonSerializer.Serialize(toReport ? $"Added: figure {already + 1}, {v.Name}" : "Kept: " + v.Name)})");
        // only the live views are pictured: a view made from a given version gets no thumbnail here
        if (from == null) GuardAsync(() => MakeThumb(v, false)); // picture it (no re-apply)
        return text;
    }

    // A view's identity for "this is already a figure": the same camera, cut and
    // colours is the same picture, whatever it is called and however it was opened.
    // Floats are rounded so a still-settling click does not make two of one.
    static string ViewKey(string json)
    {
        try
        {
            // The key is a canonical text form. Object keys are sorted ordinally, so key order in
            // the JSON does not matter, while array order does.
            var sb = new System.Text.StringBuilder();
            void W(JsonNode n)
            {
                switch (n)
                {
                    case JsonObject o:
                        sb.Append('{');
                        foreach (var kv in o.OrderBy(k => k.Key, StringComparer.Ordinal))
                        { sb.Append(kv.Key).Append(':'); W(kv.Value); sb.Append(','); }
                        sb.Append('}');
                        break;
                    case JsonArray a:
                        sb.Append('[');
                        foreach (var e in a) { W(e); sb.Append(','); }
                        sb.Append(']');
                        break;
                    case null: sb.Append("null"); break;
                    default:
                        var v = n.AsValue();
                        // Numbers keep 4 significant digits, so 1.23456 and 1.23461 both give
                        // "1.235", and 12345 gives "1.235E+04". Anything under 1e-9 in size,
                        // including -0, becomes "0". Values that are not numbers keep their JSON
                        // text.
                        if (v.TryGetValue<double>(out var d))
                            sb.Append(Math.Abs(d) < 1e-9 ? "0" : d.ToString("G4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(v.ToJsonString());
                        break;
                }
            }
            W(JsonNode.Parse(json)!);
            return sb.ToString();
        }
        catch { return null; }    // not parseable: never counted as a duplicate
    }

    // A plain result line: the picture links and their tooltip go away.
    void Confirm(string text)
    {
        exploreStatus.Text = text;
        // The picture links belong to a saved picture, so a plain result line hides them.
        picOpen.Visible = picFolder.Visible = false;
        tip.SetToolTip(exploreStatus, null);
    }

    void SaveCurrentView() => AddView(false);

    // Double-clicking a view restores it exactly.
    async Task ShowSelectedView()
    {
        // Only the first selected item is used. A view's item that does not hold a SavedView does
        // nothing.
        SavedView v = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
        if (v == null) return;
        // Awaited, so the line says "Showing" only once the view is applied.
        await ApplyView(v.View);
        Confirm("Showing \"" + v.Name + "\".");
    }

    // --- plane depth and the part: the viewer works the cut out in JS from the
    // geometry JSON; C# sends it and remembers what the viewer says back.
    public string GeometryResult { get; private set; }
    void SendGeometry()
    {
        string js = GeometryJs(doc, out string note);
        // The note is kept first, and the viewer's answer is added to it when it comes.
        GeometryResult = note;
        if (js != null) SendGeometryJs(js);
    }
    async Task SendGeometryJs(string js)
    {
        try
        {
            // The call is not awaited by SendGeometry. Failures are only logged.
            string r = await Wv.CoreWebView2.ExecuteScriptAsync(js);
            GeometryResult = GeometryResult + " · viewer: " + r;
            Log.Write("geometry viewer: " + r);
        }
        catch (Exception e) { Log.Write("geometry js: " + e.Message); }
    }
    /// <summary>
    /// Returns "none" when no window is open or no result has come back yet.
    /// </summary>
    public static string TestGeometry() => current?.GeometryResult ?? "none";

    // --- review thumbnails ----------------------------------------------------
    // A small picture of every view beside its name: the designer sees what was
    // saved before running anything.
    string ThumbFile(SavedView v) => Path.Combine(StudyFolder(), "views", v.Id + ".png");
    void LoadThumbs()
    {
        foreach (var v in Store.Views)
        {
            // Views already in the list are skipped. Views without a file are skipped too and are
            // made by MakeMissingThumbs.
            if (thumbs.Images.ContainsKey(v.Id)) continue;
            if (v.Kind != null)
            {
                // the chart wears its own little picture: three lines rising
                // from left to right
                thumbs.Images.Add(v.Id, ChartIcon(thumbs.ImageSize));
                continue;
            }
            string f = ThumbFile(v);
            if (!File.Exists(f)) continue;
            try
            {
                // copied out of the stream so the file is not left locked for the life of the run
                using var fs = File.OpenRead(f);
                using var img = Image.FromStream(fs);
                thumbs.Images.Add(v.Id, new Bitmap(img));
            }
            catch (Exception e) { Log.Write("thumb: " + e.Message); }
        }
    }

    // The chart's picture in the lists and the tray: the other thumbnails
    // are made from the 3D view, while a chart gets small lines on a grid,
    // left-to-right like the chart itself.
    static Bitmap ChartIcon(Size z)
    {
        // At least 16 × 9, so width - 4 and height - 6 below stay positive.
        var bmp = new Bitmap(Math.Max(16, z.Width), Math.Max(9, z.Height));
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        using (var grid = new Pen(Color.FromArgb(224, 228, 234)))
            for (int i = 1; i < 4; i++) g.DrawLine(grid, 0, bmp.Height * i / 4, bmp.Width, bmp.Height * i / 4);
        // The line width grows with the height but is never under 1.5 px.
        float kick = Math.Max(1.5f, bmp.Height / 20f);
        using (var pen = new Pen(Color.FromArgb(31, 111, 197), kick))
        {
            // There are 12 points from x = 2 to width - 2. At height 36, y runs from 33 up to 3,
            // and the 0.8 power makes the rise steepest at the left.
            var pts = Enumerable.Range(0, 12)
                .Select(i => new PointF(2 + i * (bmp.Width - 4) / 11f,
                    bmp.Height - 3 - (float)(Math.Pow(i / 11.0, 0.8) * (bmp.Height - 6))))
                .ToArray();
            g.DrawLines(pen, pts);                     // the first line, rising the most

            // the second and third lines, each rising less
            using (var pen2 = new Pen(Color.FromArgb(46, 160, 138), kick))
                g.DrawLines(pen2, Enumerable.Range(0, 12)
                    .Select(i => new PointF(2 + i * (bmp.Width - 4) / 11f,
                        bmp.Height - 3 - (float)(Math.Pow(i / 11.0, 0.8) * (bmp.Height - 6)) * 0.62f))
                    .ToArray());
            using (var pen3 = new Pen(Color.FromArgb(224, 78, 43), kick))
                g.DrawLines(pen3, Enumerable.Range(0, 12)
                    .Select(i => new PointF(2 + i * (bmp.Width - 4) / 11f,
                        bmp.Height - 3 - (float)(Math.Pow(i / 11.0, 0.8) * (bmp.Height - 6)) * 0.30f))
                    .ToArray());
        }
        return bmp;
    }

    async Task MakeThumb(SavedView v, bool apply)
    {
        // With no viewer, no file is written. The view stays missing and MakeMissingThumbs makes
        // it the next time.
        if (!viewerReady) return;
        if (apply) await ApplyView(v.View);

        // Four times the 64 × 36 list size, scaled by Ui.Px, so the shape stays 16:9.
        byte[] png = await Picture(Ui.Px(64) * 4, Ui.Px(36) * 4, null, null, true);   // large enough to show the model clearly in the list
        string f = ThumbFile(v); Directory.CreateDirectory(Path.GetDirectoryName(f));
        Disk.WriteAllBytes(f, png);

        // The old picture goes first, so the view's key finds only the new one.
        thumbs.Images.RemoveByKey(v.Id);
        using (var ms = new MemoryStream(png))
        using (var img = Image.FromStream(ms))
        {
            thumbs.Images.Add(v.Id, new Bitmap(img));   // copied, so the stream can go
        }
        // The items are re-keyed and redrawn so the lists show the new picture at once.
        foreach (ListViewItem it in viewList.Items) if (it.Tag == v) it.ImageKey = v.Id;
        foreach (ListViewItem it in trayList.Items) if (it.Tag == v) it.ImageKey = v.Id;
        viewList.Invalidate(); trayList.Invalidate();
    }

    // Covers views saved before thumbnails existed, and any whose file went
    // away, the next time this window opens: makes them one at a time the way
    // the iso buttons do, then puts the designer's own view back. Kind views
    // have no picture - their thumbnail is their own icon.
    async Task MakeMissingThumbs()
    {
        // The thumbing flag stops a second pass while one is running. Each thumbnail applies its
        // own view, so two passes would fight over the screen.
        if (thumbing || !viewerReady || makingFigures) return;
        // Chart views are left out because their picture is drawn, not taken.
        var need = Store.Views.Where(v => v.Kind == null && !File.Exists(ThumbFile(v))).ToList();
        if (need.Count == 0) return;
        thumbing = true;
        // Taken before any view is applied, because every apply changes the live view.
        string keep = lastViewJson; bool keepMesh = meshMode; // put back the view the designer was on
        try
        {
            foreach (var v in need) await MakeThumb(v, true);
        }
        finally
        {
            thumbing = false;
            if (keep != null) await ApplyView(keep);
            if (keepMesh) await ShowMeshMode(true);      // back on the cells if that was where they left it
        }
    }

    void PushCount()
    {
        try
        {
            // the viewer's count of the figures in the report
            if (viewerReady && Wv?.CoreWebView2 != null)
                Wv.CoreWebView2.ExecuteScriptAsync($"calsavel.setCount({Store.Views.Count(x => x.Star)})");
        }
        catch { }
        // Runs even when the viewer is not ready or the script call failed.
        ReportCount();       // and the view studio's "Report (n)" button beside it
    }

    // The Report button's count of the figures in the report.
    void ReportCount()
    {
        if (reportBtn == null) return;
        // With no store loaded the count is 0, and the button then shows no number.
        int n = store?.Views.Count(x => x.Star) ?? 0;
        reportBtn.Text = n > 0 ? $"Report ({n}) ›" : "Report ›";
        PushResult();
    }

    // The viewer's result line: the figure count, whether the Report tab
    // shows, and whether the 3D results are ready. Sent only when the state
    // changes: every trip from the Report tab back would otherwise flash the
    // old pulse again.
    void PushResult()
    {
        try
        {
            if (!viewerReady || Wv?.CoreWebView2 == null) return;
            int n = store?.Views.Count(x => x.Star) ?? 0;
            bool rep = tabs != null && tabs.SelectedIndex == 1;
            bool ran = ready3d != null;
            // The call does nothing on a page that defines no setResult.
            string js = $"calsavel.setResult && calsavel.setResult({n}, {(rep ? "true" : "false")}, {(ran ? "true" : "false")})";
            try // the mesh view stays in step as well
            {
                if (meshViewer is WebView2 mw && mw.CoreWebView2 != null)
                    mw.CoreWebView2.ExecuteScriptAsync("calsavel.setManage && calsavel.setManage(true); " + js);
            }
            catch { }
            // The mesh view gets the line every time, but the main viewer only when it changed.
            // The ready handlers clear resultSent so a freshly loaded page still gets it.
            if (js == resultSent) return;
            resultSent = js;
            Wv.CoreWebView2.ExecuteScriptAsync(js);
        }
        catch { }
    }

    Microsoft.Web.WebView2.WinForms.WebView2 MeshWv => meshViewer as Microsoft.Web.WebView2.WinForms.WebView2;
    Microsoft.Web.WebView2.WinForms.WebView2 ActiveWv => meshMode ? MeshWv : Wv;
    bool ActiveReady => meshMode ? meshReady : viewerReady;

    // The run's mesh folder: the job's results/, else the results/ of a
    // sibling job named in job.json, else a data/ folder of the run or job.
    static string MeshDir(RunInfo r)
    {
        try
        {
            // With no job folder, reading job.json throws and the search falls through to the
            // data/ folders.
            string data = Path.Combine(r.JobFolder ?? "", "results");
            if (File.Exists(Path.Combine(data, "mesh_cells.json"))) return data;
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.JobFolder, "job.json")));
            if (doc.RootElement.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String)
            {
                // The sibling is the job named in mesh_job, in the same parent folder as this job.
                string back = Path.Combine(Path.GetDirectoryName(r.JobFolder), mj.GetString(), "results");
                if (File.Exists(Path.Combine(back, "mesh_cells.json"))) return back;
            }
        }
        catch { }
        // Each folder is tried on its own, so a failure on the run folder still lets the job
        // folder be tried. The result is null when no mesh_cells.json is found.
        foreach (string folder in new[] { r.RunFolder, r.JobFolder })
        try
        {
            if (string.IsNullOrEmpty(folder)) continue;
            string back = Path.Combine(folder, "data");
            if (File.Exists(Path.Combine(back, "mesh_cells.json"))) return back;
        }
        catch { }
        return null;
    }

    // The mesh view's main.js keeps its whole state in a versioned string of
    // its own: the same JSON state the designer's views are saved in, marked
    // "mode": "mesh", so the picture stores and restores by the same words.
    static bool IsMeshView(string json) => json != null && json.Contains("\"mode\":\"mesh\"");

    void PushCountTo(Microsoft.Web.WebView2.WinForms.WebView2 w)
    {
        try
        {
            if (w?.CoreWebView2 != null)
                w.CoreWebView2.ExecuteScriptAsync($"calsavel.setCount({Store.Views.Count(x => x.Star)})");
        }
        catch { }
    }

    // Messages from the mesh view: its state, its buttons, and the answers
    // to applied views and pictures.
    void OnMeshMessage(string type, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            switch (type)
            {
                case "state":
                    lastMeshJson = root.GetProperty("view").GetRawText();
                    break;
                case "ready":
                    meshReady = true;
                    PushCountTo(MeshWv);
                    // Clearing resultSent forces the result line to be sent to the newly loaded
                    // page.
                    resultSent = null; PushResult();
                    break;
                case "flowMode":
                    BeginInvoke(new Action(() => GuardAsync(() => ShowMeshMode(false))));
                    break;
                case "addView":
                    BeginInvoke(new Action(() => Guard(() => AddView(true))));
                    break;
                case "compare":
                    BeginInvoke(new Action(() => Guard(() => CompareWindow.Open(this.doc))));
                    break;
                case "video":
                    BeginInvoke(new Action(() => Guard(() => studioAct?.Invoke())));
                    break;
                case "report":
                    BeginInvoke(new Action(() => Guard(() => ShowReport(tabs.SelectedIndex != 1))));
                    break;
                case "manageViews":
                    BeginInvoke(new Action(() => Guard(() => OpenViews())));
                    break;
                case "applied":
                    {
                        string id = root.GetProperty("id").GetString();
                        // The id is removed before the answer is set, so a second answer for the
                        // same id, or one for an unknown id, is ignored. Both viewers answer into
                        // the same waiting map.
                        if (waiting.TryGetValue(id, out var tcs)) { waiting.Remove(id); tcs.TrySetResult("ok"); }
                        break;
                    }
                case "png":
                    {
                        string id = root.GetProperty("id").GetString();
                        // The waiter gets the picture data string as sent.
                        if (waiting.TryGetValue(id, out var tcs)) { waiting.Remove(id); tcs.TrySetResult(root.GetProperty("data").GetString()); }
                        break;
                    }
            }
        }
        catch (Exception e) { Log.Write("mesh view message: " + e.Message); }
    }

    WebView2 Wv => viewer as WebView2;

    static bool HintSeen
    {
        get
        {
            // This covers the current session even if saving the setting failed. If the settings
            // cannot be read, the hint shows again.
            if (hintSeenNow) return true;
            try { var s = UserSettings.Load().Windows; return s != null && s.ContainsKey("post.hint"); }
            catch { return false; }
        }
    }

    void OnViewerMessage(string type, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            switch (type)
            {
                case "state":
                    lastViewJson = root.GetProperty("view").GetRawText();
                    // Only marked dirty here. FlushLast saves it later, rather than on every state
                    // message.
                    Store.Last = lastViewJson; lastDirty = true;
                    break;
                case "copyPicture":
                    BeginInvoke(new Action(async () => await GuardAsync(async () =>
                    {
                        bool copied = await SavePicture(true);
                        Flash(copied ? "Copied the picture (3840 × 2160): paste it into Word, PowerPoint or an e-mail."
                            : ClipBusy);
                    })));
                    break;
                case "savePicture":
                    BeginInvoke(new Action(async () => await GuardAsync(async () =>
                    {
                        await SavePicture(false);
                        Flash("Saved the picture (3840 × 2160) in the report folder: " + Path.GetFileName(lastPicture));
                    })));
                    break;
                case "ready":
                    viewerReady = true;
                    BeginInvoke(new Action(StageControls));
                    try            // the designer's saved colours over the viewer's own
                    {
                        var colours = UserSettings.Load().Colours;
                        if (!string.IsNullOrEmpty(colours))
                            Wv.CoreWebView2.ExecuteScriptAsync("calsavel.setDefaults(" + colours + ")");
                    }
                    catch { }
                    // The saved defaults are set first, so the restored view or recipe is drawn in
                    // them. Heat runs take the temperature recipe before internal flow.
                    if (Store.Last != null)
                        ApplyView(Store.Last);
                    else
                        Wv.CoreWebView2.ExecuteScriptAsync("calsavel.recipe('" + (HeatRun ? "temperature" : InternalFlow ? "through" : "wake") + "')");
                    PushCount();
                    Wv.CoreWebView2.ExecuteScriptAsync(HintSeen ? "calsavel.hintQ && calsavel.hintQ()" : "calsavel.showHint()");
                    // Thumbnails are made only while the first tab is shown.
                    if (tabs.SelectedIndex == 0) GuardAsync(MakeMissingThumbs);   // any views saved without a thumbnail
                    SendGeometry();
                    BeginInvoke(new Action(FillPlanes));
                    Wv.CoreWebView2.ExecuteScriptAsync("calsavel.setTree && calsavel.setTree(true); calsavel.setMesh && calsavel.setMesh(" + (meshDir != null ? "true" : "false") + "); calsavel.setManage && calsavel.setManage(true); " + SoloMeshCaution.Js(run));
                    resultSent = null; PushResult();
                    BeginInvoke(new Action(PushMeasures));
                    BeginInvoke(new Action(PushLooks));
                    ShowPendingPanel();
                    break;
                case "addView":
                    // the viewer's add button, with the name it suggests
                    {
                        string vname = root.TryGetProperty("name", out var vn) ? vn.GetString() : null;
                        // AddView reads suggestName, so it is set just for this call and cleared
                        // after.
                        BeginInvoke(new Action(() => { suggestName = string.IsNullOrWhiteSpace(vname) ? null : vname.Trim(); AddView(true); suggestName = null; }));
                        break;
                    }
                case "gotoTray":
                    BeginInvoke(new Action(() => ShowReport(true)));
                    break;
                case "planeCut":
                    {
                        // With no index given, the first plane is used. An index out of range is
                        // ignored while planes are listed.
                        int i = root.TryGetProperty("i", out var ix) ? ix.GetInt32() : 0;
                        BeginInvoke(new Action(() =>
                        {
                            if (i >= 0 && i < planeList.Count)
                            {
                                CutInPlane(i);
                            }
                            else if (planeList.Count == 0)
                            {
                                pendingPlaneCut = i;                    // met before the planes were listed: asked again once they are
                            }
                        }));
                        break;
                    }
                case "pickCut":
                    BeginInvoke(new Action(() => Guard(() => { if (picking) FinishPick(); else StartPick(); })));
                    break;
                case "shown":
                    // the views restored from the report, so the tray lists the
                    // picture's own points and names instead of the run's planes
                    {
                        // The document is disposed when this handler returns, before the queued
                        // work runs.
                        var copy = root.Clone();                 // parsed after this message ends
                        BeginInvoke(new Action(() => Guard(() => FillShown(copy))));
                        break;
                    }
                case "meshMode":
                    // the viewer's switch to the mesh cells
                    BeginInvoke(new Action(() => GuardAsync(() => ShowMeshMode(true))));
                    break;
                case "measure":
                    // a measure point picked in the viewer
                    {
                        // With no index given, -1 is passed.
                        int mi = root.TryGetProperty("i", out var mx) ? mx.GetInt32() : -1;
                        BeginInvoke(new Action(() => Guard(() => MeasureFromToolbar(mi))));
                        break;
                    }
                case "pickCancel":
                    BeginInvoke(new Action(() => Guard(() => StopPick("Cancelled: no cut made."))));
                    break;
                case "manageViews":
                    // the view studio's manage menu, bridged from the model view
                    BeginInvoke(new Action(() => Guard(() => OpenViews())));
                    break;
                case "compare":
                    BeginInvoke(new Action(() => Guard(() => CompareWindow.Open(this.doc))));
                    break;
                case "video":
                    BeginInvoke(new Action(() => Guard(() => studioAct?.Invoke())));
                    break;
                case "report":
                    BeginInvoke(new Action(() => Guard(() => ShowReport(tabs.SelectedIndex != 1))));
                    break;
                case "colourDefault":
                    // a recolour is remembered as the designer's default palette and background
                    try
                    {
                        var us = UserSettings.Load();
                        // The palette is kept as its raw JSON and the background as a string. The
                        // text is later passed as-is into setDefaults when the viewer is ready.
                        us.Colours = JsonSerializer.Serialize(new
                        {
                            pal = root.GetProperty("pal"),
                            bg = root.GetProperty("bg").GetString(),
                        });
                        us.Save();
                    }
                    catch (Exception e) { Log.Write("colour default: " + e.Message); }
                    break;
                case "hintSeen":
                    // the hint was seen: it is not shown again by itself
                    hintSeenNow = true;
                    try
                    {
                        var s = UserSettings.Load();
                        (s.Windows ??= new Dictionary<string, string>())["post.hint"] = "seen"; s.Save();
                    }
                    catch { }
                    break;
                case "applied":
                    {
                        string id = root.GetProperty("id").GetString();
                        if (waiting.TryGetValue(id, out var tcs)) { waiting.Remove(id); tcs.TrySetResult("ok"); }
                        break;
                    }
                case "png":
                    {
                        string id = root.GetProperty("id").GetString();
                        if (waiting.TryGetValue(id, out var tcs)) { waiting.Remove(id); tcs.TrySetResult(root.GetProperty("data").GetString()); }
                        break;
                    }
            }
        }
        catch (Exception e) { Log.Write("viewer message: " + e.Message); }
    }

    /// <summary>
    /// The flag is cleared before saving, and nothing happens while no store is loaded.
    /// </summary>
    void FlushLast() { if (lastDirty && store != null) { lastDirty = false; SaveStore(); } }
}
