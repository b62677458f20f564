/*
 * Connects the results window to the WebView2 page and to the CAD part's selection. Call runs a
 * script on the page and waits for the answer under a fresh id in `waiting`. ApplyView and Picture
 * build on Call to show a saved view and render it as a PNG, which SavePicture puts on the
 * clipboard or in the report folder, and MakeFigures renders once for each starred view before
 * restoring the view on screen. MakeOutline drafts the report outline from the starred views and
 * the chosen chips. The static Test and Show methods drive the window held in `current`. The pick
 * methods collect faces, axes or points and hand them to CutFrom.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Point = System.Drawing.Point;

namespace Calsavel;

/// <summary>The results window: the run's 3D picture (a WebView2 viewer) and the report made from it.</summary>
public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Installs a WindowsFormsSynchronizationContext when the thread has another context or none,
    /// so continuations after the following awaits are posted back through the Windows Forms
    /// message loop.
    /// </summary>
    static void UiContext()
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }
    /// <summary>Run a script on the page on screen and wait for the answer it posts back under <paramref name="id"/>.</summary>
    async Task<string> Call(string js, string id, int ms = 30000)
    {
        // ActiveWv is read once, so the check, the marshalling and the script all use the same
        // control.
        WebView2 wv = ActiveWv;
        // Off the UI thread the whole call is re-run on the control's thread; Invoke returns the
        // inner Task, which is then awaited here.
        if (wv != null && wv.InvokeRequired)
            return await wv.Invoke<Task<string>>(() => Call(js, id, ms));
        UiContext();
        // Both the control's core and the page's readiness are required; otherwise the caller gets
        // an InvalidOperationException rather than a hang.
        if (wv?.CoreWebView2 == null || !ActiveReady) throw new InvalidOperationException("The 3D view is not ready yet.");
        var t = new TaskCompletionSource<string>();
        // The waiter is registered before the script runs so an answer that comes back quickly
        // still finds it; reusing an id would replace the earlier waiter.
        waiting[id] = t;
        await wv.CoreWebView2.ExecuteScriptAsync(js);
        // The timeout starts only after ExecuteScriptAsync has returned; on expiry the entry is
        // removed so it does not stay in `waiting`.
        if (await Task.WhenAny(t.Task, Task.Delay(ms)) != t.Task)
        {
            waiting.Remove(id);
            throw new TimeoutException("The 3D view did not answer.");
        }
        // Reading Result here cannot block, because WhenAny has just shown this task completed.
        return t.Task.Result;
    }
    async Task ApplyView(string viewJson)
    {
        // The page is switched first when the view's kind differs from the current mode, or when
        // it is a mesh view and the mesh page has not finished loading.
        bool mesh = IsMeshView(viewJson);
        if (mesh != meshMode || mesh && !meshReady) await ShowMeshMode(mesh);
        // A fresh id per call keeps overlapping calls from answering each other's waiters.
        string id = Guid.NewGuid().ToString("N");
        // viewJson is placed into the script unquoted, so it must already be valid JSON object
        // text.
        await Call($"calsavel.apply('{id}', {viewJson})", id);
    }
    async Task<byte[]> Picture(int w, int h, string? title, string? cap, bool thumb = false)
    {
        string id = Guid.NewGuid().ToString("N");
        // Title and caption go through JsonSerializer.Serialize so they arrive as quoted
        // JavaScript string literals; a null becomes "" (the empty string).
        string js = $"calsavel.picture('{id}', {w}, {h}, {JsonSerializer.Serialize(title ?? "")}, {JsonSerializer.Serialize(cap ?? "")}, {SoloFreeMark.PictureOpts(thumb)})";
        // Rendering gets 60 s, twice Call's default.
        string answer = await Call(js, id, 60000);
        // The answer is handled as a data URL, and everything after the first comma is decoded as
        // base64; with no comma IndexOf gives -1 and the whole string is decoded.
        return Convert.FromBase64String(answer.Substring(answer.IndexOf(',') + 1));
    }
    /// <summary>
    /// Joins part name, active study name and run label with middle dots; a missing study or run
    /// leaves that segment empty.
    /// </summary>
    string CaptionFor(string name) => $"{Studies.PartName(doc)} · {Studies.Active(doc)?.Name} · {run?.Label}";
    static bool ToClipboard(object data)
    {
        // Four attempts, with 150 ms between them after an ExternalException; SetDataObject also
        // retries 5 times at 100 ms inside each attempt. Returns false once all four fail.
        for (int i = 0; i < 4; i++)
        {
            try
            {
                var d = new DataObject();
                if (data is string s) d.SetText(s, TextDataFormat.UnicodeText);
                else d.SetImage((Image)data);
                // copy = true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(d, true, 5, 100);
                return true;
            }
            catch (ExternalException e)
            {
                Log.Write("clipboard: " + e.Message);
                Thread.Sleep(150);
            }
        }
        return false;
    }
    void Flash(string text)
    {
        // Fire-and-forget: the script's task is not awaited, and any exception thrown while
        // starting it is dropped.
        try { Wv?.CoreWebView2?.ExecuteScriptAsync("calsavel.flash(" + JsonSerializer.Serialize(text) + ")"); }
        catch { }
    }
    /// <summary>Make a 3840 × 2160 picture of the view on screen: onto the clipboard, or as a PNG in the report folder.</summary>
    async Task<bool> SavePicture(bool clipboard)
    {
        // The name comes from the first selected saved view, or "3D view" when none is selected.
        var selected = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
        string name = selected != null ? selected.Name : "3D view";
        Confirm("Making the picture…");
        // No ApplyView here: the picture shows whatever view is currently on screen.
        byte[] bytes = await Picture(3840, 2160, name, CaptionFor(name));
        if (clipboard)
        {
            // Image.FromStream needs its stream open for the image's lifetime, so both stay alive
            // until the end of this block, after the clipboard copy.
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            bool ok = ToClipboard(img);
            Confirm(ok ? "Copied the picture (3840 × 2160): paste it into Word, PowerPoint or an e-mail." : ClipBusy);
            return ok;
        }
        string dir = UserSettings.Load().ReportDir;
        Directory.CreateDirectory(dir);
        string stem = SafeFileName($"{Studies.PartName(doc)} · {Studies.Active(doc)?.Name} · {name} · {run?.Label}");
        string file = Path.Combine(dir, stem + ".png");
        // When the name is taken, the counter starts at 2: "X.png" exists → tries "X (2).png",
        // then "X (3).png", and so on.
        for (int n = 2; File.Exists(file); n++) file = Path.Combine(dir, $"{stem} ({n}).png");
        Disk.WriteAllBytes(file, bytes);
        lastPicture = file;
        // TrimEnd removes a trailing backslash, because GetFileName on a path ending in a
        // backslash returns an empty string instead of the folder name.
        exploreStatus.Text = "Saved the picture (3840 × 2160) in " + Path.GetFileName(dir.TrimEnd('\\')) + ":";
        tip.SetToolTip(exploreStatus, file);
        picOpen.Visible = picFolder.Visible = true;
        return true;
    }
    async Task GuardAsync(Func<Task> work)
    {
        // Any exception from work is logged and shown through Confirm but not rethrown, which
        // makes it usable for the `_ =` fire-and-forget calls in this window.
        UiContext();
        try
        {
            await work();
        }
        catch (Exception e)
        {
            Log.Write("post: " + e);
            Confirm(e.Message);
        }
    }
    /// <summary>The report's figures: one picture per starred view, written under dir/figures; the view on screen is put back after.</summary>
    async Task<List<object>> MakeFigures(string dir)
    {
        UiContext();
        var figs = new List<object>();
        var starred = Store.Views.Where(x => x.Star).OrderBy(x => x.Order).ToList();
        // With nothing starred, a single screen figure is made only if the viewer is ready and the
        // brief text asks for one.
        if (starred.Count == 0 && viewerReady && SoloScreenFigure.Asked(brief.Text)) return await ScreenFigure(dir);
        if (starred.Count == 0 || !viewerReady) return figs;
        // The flow view, the mesh mode and the mesh view are kept before the loop, because every
        // ApplyView below changes them.
        string? keep = lastViewJson;
        bool keepMesh = meshMode;
        string? keepMeshView = lastMeshJson;
        Directory.CreateDirectory(Path.Combine(dir, "figures"));
        int i = 0;
        foreach (var v in starred)
        {
            i++;
            // Convergence figures get no picture and a null file; i still counts them so numbering
            // follows the starred order, e.g. starred [convergence, Lift] → fig1 without file,
            // fig2 at figures/fig2.png.
            if (v.Kind == "convergence")
            {
                figs.Add(new { id = $"fig{i}", file = (string?)null, kind = "convergence", title = v.Name,
                    caption = string.IsNullOrWhiteSpace(v.Caption) ? "Residuals per iteration (log scale) and the drag coefficient Cd: low and flat means the solution has settled" : v.Caption });
                continue;
            }
            aiNote.Text = $"Making figure {i} of {starred.Count}: {v.Name}…";
            // DoEvents lets the progress text repaint between the long awaits.
            Application.DoEvents();
            await ApplyView(v.View);
            // The picture's caption falls back to CaptionFor, while the figure entry below falls
            // back to the bare view name.
            byte[] bytes = await Picture(1920, 1080, v.Name, string.IsNullOrWhiteSpace(v.Caption) ? CaptionFor(v.Name) : v.Caption);
            string rel = $"figures/fig{i}.png";
            Disk.WriteAllBytes(Path.Combine(dir, "figures", $"fig{i}.png"), bytes);
            string caption = string.IsNullOrWhiteSpace(v.Caption) ? v.Name : v.Caption;
            // Mesh views are tagged kind "mesh"; other pictured views carry no kind.
            if (IsMeshView(v.View))
                figs.Add(new { id = $"fig{i}", file = rel, kind = "mesh", title = v.Name, caption });
            else
                figs.Add(new { id = $"fig{i}", file = rel, title = v.Name, caption });
        }
        aiNote.Text = "";
        // Restores the flow view first, then returns to mesh mode and its view if mesh was on
        // before the loop.
        if (keep != null) await ApplyView(keep);
        if (keepMesh)
        {
            await ShowMeshMode(true);
            if (keepMeshView != null) await ApplyView(keepMeshView);
        }
        return figs;
    }
    /// <summary>Fill the outline box from the starred views and the chosen chips.</summary>
    void MakeOutline()
    {
        if (run == null) return;
        // filling is true only while outline.Text is being rewritten here.
        filling = true;
        var lines = new List<string>();
        // Chips are matched by their button text, so renaming a chip changes the outline.
        bool summary = chipButtons.Any(b => b.Checked && b.Text == "2-page summary");
        bool convergence = chipButtons.Any(b => b.Checked && b.Text == "Convergence plot");
        // Numbering example: two starred views, a shedding run and no chips checked → 1 result, 2
        // and 3 views, 4 shedding, 5 mesh and convergence, 6 limits.
        lines.Add("1 The result and how sure it is (key numbers, convergence, the verdict)");
        int n = 2;
        foreach (var v in Store.Views.Where(x => x.Star).OrderBy(x => x.Order))
            lines.Add($"{n++} {v.Name} (figure: {(string.IsNullOrWhiteSpace(v.Caption) ? v.Name : v.Caption)})");
        // Shedding gets a section when the run shed, unless the 2-page summary is chosen without
        // the Shedding charts chip.
        if (ShedRun && (!summary || chipButtons.Any(b => b.Checked && b.Text == "Shedding charts")))
            lines.Add($"{n++} {ShedLine}");
        // The mesh section is likewise dropped only when the summary is chosen without the
        // Convergence plot chip.
        if (!summary || convergence) lines.Add($"{n++} Mesh and convergence (chart)");
        lines.Add($"{n++} What the result rests on (limits) · Set-up");
        outline.Text = string.Join(Environment.NewLine, lines);
        filling = false;
    }
    /// <summary>
    /// Outline lines come back trimmed, with blank lines dropped.
    /// </summary>
    List<string> OutlineLines() => outline.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    /// <summary>The run found vortex shedding (its summary carries a shedding frequency).</summary>
    bool ShedRun => runSummary.ValueKind == JsonValueKind.Object
        && runSummary.TryGetProperty("shedding", out var shed)
        && shed.ValueKind == JsonValueKind.Object
        && shed.TryGetProperty("f_Hz", out _);
    /// <summary>
    /// Puts the mode switch on mode 0 first (errors ignored), then sets the page through TestStage.
    /// </summary>
    public static void ShowStage(int i)
    {
        if (current == null || current.IsDisposed) return;
        try { current.ShowMode?.Invoke(0); }
        catch { }
        TestStage(i);
    }
    /// <summary>
    /// Stage 2 or higher shows the Report page; the returned line reports the tab, readiness, view
    /// count, store file and button text.
    /// </summary>
    public static string TestStage(int i)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.ShowReport(i >= 2);
        Application.DoEvents();
        return $"{current.tabs.SelectedTab.Text} · ready {current.viewerReady} · views {current.Store.Views.Count} · file {current.storeFile} · button {current.reportBtn?.Text}";
    }
    /// <summary>Which page the window is on: the results, or the Report.</summary>
    public void ShowReport(bool on)
    {
        // Tab index 1 is the Report page and index 0 the results; ShowMode gets the same 1 or 0.
        tabs.SelectedIndex = on ? 1 : 0;
        try { ShowMode?.Invoke(on ? 1 : 0); }
        catch { }
        StageControls();
    }
    /// <summary>Bring the stage controls in line with the page on show: the Report button, the mode switch
    /// and the model page's own controls.</summary>
    void StageControls()
    {
        try
        {
            bool oklaar = true;
            // The clarity line: shown only while it has something to warn about.
            verdictLine.Visible = verdictLine.Text.Length > 0;
            // The Report button is lit while the window shows the report.
            if (reportBtn != null)
            {
                // The button is shaded light blue on the Report tab and white otherwise.
                bool rapport = tabs.SelectedIndex == 1;
                reportBtn.BackColor = rapport ? Color.FromArgb(220, 234, 248) : Color.White;
                reportBtn.AccessibleName = "Report";
                ReportCount();
            }
            //mode switch
            if (modeSwitch?.Parent != null) modeSwitch.Parent.Visible = oklaar;
            if (!oklaar && meshMode) _ = GuardAsync(() => ShowMeshMode(false));
            if (viewerReady)
            {
                // The script checks that calsavel.stageControls exists before calling it, so a
                // page without it does not raise a script error.
                Wv?.CoreWebView2?.ExecuteScriptAsync("calsavel.stageControls && calsavel.stageControls(" + (oklaar ? "true" : "false") + ")");
            }
        }
        catch (Exception e)
        {
            // Failures are logged only, so a page switch never throws from here.
            Log.Write("post: stage controls: " + e.Message);
        }
    }
    public static void OpenPanel(string k)
    {
        // The request is always stored; it is posted to the UI thread now only if the viewer is
        // ready, otherwise it stays pending.
        pendingPanel = k;
        var c = current;
        if (c != null && !c.IsDisposed && c.viewerReady)
            c.BeginInvoke(new Action(c.ShowPendingPanel));
    }
    /// <summary>Show the one panel asked for, once the viewer is ready.</summary>
    void ShowPendingPanel()
    {
        // Read-and-clear, so each request opens the panel at most once.
        string? k = pendingPanel;
        pendingPanel = null;
        if (k == null || Wv?.CoreWebView2 == null) return;
        if (tabs.SelectedIndex != 0) tabs.SelectedIndex = 0;   // the panel lives on the picture page, show it
        // The panel opens on the picture, never on the mesh - take the view back to the flow.
        if (meshMode) _ = GuardAsync(() => ShowMeshMode(false));
        // The key is serialized so it reaches the page as a quoted string literal.
        Wv.CoreWebView2.ExecuteScriptAsync("calsavel.openPanel && calsavel.openPanel(" + JsonSerializer.Serialize(k) + ")");
    }
    /// <summary>Run a line of script on the model page and return what it answers.</summary>
    public static async Task<string> TestEval(string js)
    {
        // The answer is ExecuteScriptAsync's JSON-encoded result, returned unparsed.
        if (current?.Wv?.CoreWebView2 == null) return "no viewer";
        return await current.Wv.CoreWebView2.ExecuteScriptAsync(js);
    }
    /// <summary>Script on the mesh page, for tests.</summary>
    public static async Task<string> TestEvalMesh(string js)
    {
        if (current?.MeshWv?.CoreWebView2 == null) return "no mesh viewer";
        return await current.MeshWv.CoreWebView2.ExecuteScriptAsync(js);
    }
    public static async Task<string> TestPicture(string path)
    {
        if (current == null || current.IsDisposed) return "no window";
        byte[] bytes = await current.Picture(3840, 2160, "Test picture", current.CaptionFor("Test picture"));
        Disk.WriteAllBytes(path, bytes);
        return $"{bytes.Length} bytes";
    }
    /// <summary>
    /// Passes null as the first argument and the specs text as the second.
    /// </summary>
    public static Task<string> AiViews(string specs) => RebuildDoorsFrom(null, specs);
    public static string TestSaveView(string name, bool star, string cap)
    {
        if (current == null || current.IsDisposed) return "no window";
        // Starring captures the model page; otherwise whichever page is on screen is what to name.
        string? v = current.meshMode ? current.lastMeshJson ?? "{\"v\":1,\"mode\":\"mesh\"}" : current.lastViewJson;
        if (v == null) return "no view state yet";
        // Id is the first 8 hex digits of a GUID; a starred view gets Order = count + 1, which
        // puts it after those already stored, and an unstarred one gets 0.
        var sv = new SavedView { Id = Guid.NewGuid().ToString("N")[..8], Name = name, View = v, Star = star,
            Caption = cap, Order = star ? current.Store.Views.Count + 1 : 0, Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        current.Store.Views.Add(sv);
        current.SaveStore();
        current.FillViews();
        current.FillTray();
        // The thumbnail is made in the background, with errors logged through GuardAsync.
        _ = current.GuardAsync(() => current.MakeThumb(sv, false));
        return "saved · tray " + current.trayList.Items.Count + "\n" + current.outline.Text;
    }
    public static string TestMode(bool mesh)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = 0; //pictures is the first page, start there
        Application.DoEvents();
        // This method is synchronous, so the task is polled while pumping messages, for up to 40
        // s; the result line tells whether it faulted, finished or is still loading.
        var task = current.ShowMeshMode(mesh);
        var sw = Stopwatch.StartNew();
        while (!task.IsCompleted && sw.ElapsedMilliseconds < 40000) { Application.DoEvents(); Thread.Sleep(20); }
        return $"mesh dir {current.meshDir ?? "none"} · mode {(current.meshMode ? "mesh" : "flow")} · mesh ready {current.meshReady} · " + (task.IsFaulted ? "error " + task.Exception?.InnerException?.Message : task.IsCompleted ? "ok" : "still loading");
    }
    public static string TestTickView(int i, bool on)
    {
        if (current == null || current.IsDisposed) return "no window";
        current.tabs.SelectedIndex = 0;
        Application.DoEvents();
        // An index past the end is reported; a negative one throws inside the try below and comes
        // back as "tick failed".
        if (i >= current.viewList.Items.Count) return "no item " + i;
        try { current.viewList.Items[i].Checked = on; Application.DoEvents(); }
        catch (Exception ex) { return "tick failed: " + ex; }
        current.ShowReport(true);
        Application.DoEvents();
        return $"star: {string.Join(",", current.Store.Views.Select(v => v.Name + "=" + v.Star))} · tray {current.trayList.Items.Count} · thumbs {current.thumbs.Images.Count} · filling {current.filling} · page {current.tabs.SelectedTab.Text}";
    }
    public static string TestCutFromSelection()
    {
        if (current == null || current.IsDisposed) return "no window";
        current.CutFromSelection();
        return current.exploreStatus.Text;
    }
    /// <summary>Test the pick road by itself: start it, or finish it with what is selected in the CAD view.</summary>
    public static string TestPick(string what)
    {
        if (current == null || current.IsDisposed) return "no window";
        // "start" begins, "done" finishes, and any other word cancels.
        if (what == "start") current.StartPick();
        else if (what == "done") current.FinishPick();
        else current.StopPick("Cancelled: no cut made.");
        return $"picking {current.picking} · button {current.pickBtn.Text} · {current.exploreStatus.Text}";
    }
    public static string TestLastView() => current?.lastViewJson ?? "none";
    /// <summary>A new cut from what is selected in the part's 3D view; without a usable selection, say what to pick.</summary>
    void StartPick()
    {
        if (!viewerReady)
        {
            Confirm("The 3D view is not ready yet.");
            return;
        }
        // The current selection in the part's document is tried first.
        var sel = SoloAi.Selected(doc).Cast<object>().ToList();
        // When CutFrom accepts the selection, nothing more is said; otherwise the hint depends on
        // whether anything was selected at all.
        if (sel.Count > 0 && CutFrom(sel, false)) return;
        PickSay(sel.Count > 0
            ? "The faces picked in the part's 3D view make no plane: pick one flat face, or two cylinders (Ctrl+click the second), then press this button again."
            : "First pick in the part's 3D view: one flat face, or two cylinders (Ctrl+click the second). Then press this button again.");
    }
    void OnPick(CadShape.ObjectsEnumerator just, CadShape.SelectionDeviceEnum dev, CadShape.Point mp, CadShape.Point2d vp, CadShape.View v)
    {
        try
        {
            // Picks accumulate across events in `picked` until FinishPick or StopPick clears them.
            foreach (object o in just) picked.Add(o);
            // Each object counts as at most one kind: planes are work planes or planar faces, axes
            // are work axes or cylindrical faces, points are work points or vertices.
            int planes = picked.Count(o => o is CadShape.WorkPlane
                || o is CadShape.Face f && f.SurfaceType == CadShape.SurfaceTypeEnum.kPlaneSurface);
            int axes = picked.Count(o => o is CadShape.WorkAxis
                || o is CadShape.Face f && f.SurfaceType == CadShape.SurfaceTypeEnum.kCylinderSurface);
            int points = picked.Count(o => o is CadShape.WorkPoint || o is CadShape.Vertex);
            // One plane, two axes or three points is enough, e.g. two cylindrical faces give axes
            // = 2; FinishPick is posted so it runs after this selection event returns.
            if (planes > 0 || axes >= 2 || points >= 3)
            {
                BeginInvoke(new Action(FinishPick));
                return;
            }
            PickSay(axes == 1 ? "One axis picked: click Done for a cut through it, or pick a second cylinder / axis."
                : points > 0 ? $"{points} of 3 points picked."
                : "Pick a flat face, cylinders or three points.");
        }
        catch (Exception e)
        {
            // Errors are logged and not thrown back into the CAD event.
            Log.Write("pick: " + e);
        }
    }
    void OnPickEnd()
    {
        try
        {
            // Ending the interaction while still picking becomes a cancel, run on the UI thread.
            if (picking) BeginInvoke(new Action(() => StopPick("Cancelled: no cut made.")));
        }
        catch { }
    }
    void FinishPick()
    {
        // Ignored once picking is off, e.g. when a posted FinishPick arrives after a cancel.
        if (!picking) return;
        // Copied before StopPick clears `picked`.
        var sel = picked.ToList();
        StopPick(null);
        if (sel.Count == 0)
        {
            PickSay("Nothing was picked: no cut made.");
            return;
        }
        CutFrom(sel, true);
        // Brings the window forward after the cut; failures are ignored.
        try { Activate(); }
        catch { }
    }
    void StopPick(string? msg)
    {
        var ie = pickIe;
        // picking goes false and the handlers are detached before Stop, so OnPickEnd cannot post a
        // second cancel for this stop.
        picking = false;
        pickIe = null;
        try
        {
            if (pickSel != null) pickSel.OnSelect -= OnPick;
            if (ie != null)
            {
                ie.OnTerminate -= OnPickEnd;
                ie.Stop();
            }
        }
        catch (Exception e)
        {
            Log.Write("pick stop: " + e.Message);
        }
        pickSel = null;
        picked.Clear();
        pickBtn.Text = "New cut from the part…";
        pickCancel.Visible = false;
        ViewerPickState(false);
        // A null message leaves the status untouched; FinishPick passes null and then says its
        // own.
        if (msg != null) PickSay(msg);
    }
    void ViewerPickState(bool on)
    {
        try
        {
            if (viewerReady)
                Wv?.CoreWebView2?.ExecuteScriptAsync("calsavel.pickState && calsavel.pickState(" + (on ? "true" : "false") + ")");
        }
        catch { }
    }
    void CutFromSelection() => CutFrom(SoloAi.Selected(doc).Cast<object>().ToList(), true);
    void PickSay(string? text)
    {
        // An empty or null text hides the label; the same text goes to the viewer's cut note.
        pickStatus.Text = text ?? "";
        pickStatus.Visible = !string.IsNullOrEmpty(text);
        try
        {
            if (viewerReady)
                Wv?.CoreWebView2?.ExecuteScriptAsync("calsavel.cutNote && calsavel.cutNote(" + JsonSerializer.Serialize(text ?? "") + ")");
        }
        catch { }
    }
    /// <summary>Cut the flow in the part's work plane number i.</summary>
    void CutInPlane(int i)
    {
        // Out-of-range indexes are ignored.
        if (i < 0 || i >= planeList.Count) return;
        var plane = planeList[i];
        // Mesh mode is left in the background while the cut is made on the flow view.
        if (meshMode) _ = GuardAsync(() => ShowMeshMode(false));
        // Only a successful cut records the plane's name and refreshes the plane list.
        if (CutFrom(new List<object> { plane }, true))
        {
            planeShown = plane.Name;
            FillPlanes();
        }
    }
}
