using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Text.Json.Nodes;
using CadDocument = Calsavel.CadShape.PartDocument;
using Calsavel.CadShape;

// The standalone's windows, one per door: Explore, the AI study,
// Post-processing, Compare and a run's results in the part's viewer.
namespace Calsavel;

public static partial class SoloWindows
{
    public const string RecordFile = "solo-run.json";

    static RunWindow runWindow;
    static bool runLive;
    static string liveFolder;
    static bool meshShown;
    static bool partChanged;
    static int hashTick;

    const string NoBin = "no Recycle Bin on this drive";
    // The step the user just chose.
    public static Action<int> StepChosen;
    // Explore: the reader on its own.
    public static void OpenExplore(IWin32Window owner)
    {
        if (owner != null)
            Ui.Owner = owner;
        using (SoloSwitch.Expect("Explore Calsavel", "Explore Calsavel"))
            Explore.Show(SoloExplore.OpenExample);
    }

    // Where one Explore step would put the reader (same choice as the panel's:
    // in the rectangle, kept to its end and at unchanged height) and the size
    // the user last chose, whose height the next step goes back to once the
    // rectangle is taller again. Nothing when there is no room at all or the
    // layout process has not reported the monitor yet.
    internal static Rectangle? ExploreRect(Form f)
    {
        // Null when no layout is wired or it has nothing to report yet; PlaceExplore then leaves
        // the window where it is.
        var l = PanelPlace.Layout?.Invoke();
        if (l is null) return null;
        var (showing, work, visible) = l.Value;
        var eff = PanelPlace.Work(showing);
        int m = PanelPlace.Margin;
        // The usable area is where the visible area and the work area overlap, with the bottom
        // also capped by the showing rectangle, then inset by the margin on every side.
        int top = Math.Max(visible.Top, eff.Top) + m;
        int bottom = Math.Min(Math.Min(visible.Bottom, showing.Bottom), eff.Bottom) - m;
        int left = Math.Max(visible.Left, eff.Left) + m;
        int right = Math.Min(visible.Right, eff.Right) - m;
        // Below 240 by 320 scaled pixels there is no room worth using, so nothing is placed.
        if (bottom - top < Ui.Px(240) || right - left < Ui.Px(320)) return null;
        // The reader keeps the size the user chose, capped to what the
        // rectangle holds.
        var want = ExploreWant.TryGetValue(f, out var chosen) ? chosen : f.Size;
        if (!ExploreWant.TryGetValue(f, out _)) ExploreWant.Add(f, want);
        var size = new Size(Math.Min(want.Width, right - left), Math.Min(want.Height, bottom - top));
        // The x position is right minus width, so the reader sits against the rectangle's right
        // end at its top.
        return new Rectangle(right - size.Width, top, size.Width, size.Height);
    }

    public static void PlaceExplore(Form f)
    {
        try
        {
            var rect = ExploreRect(f);
            if (rect is null) return;
            // Its minimum size may not push the window past the part they show:
            // clamp it first, so the window is the rectangle's whatever its own
            // chrome's minimum is.
            f.MinimumSize = new Size(Math.Min(f.MinimumSize.Width, rect.Value.Width), Math.Min(f.MinimumSize.Height, rect.Value.Height));
            // A manual start position keeps Windows from replacing the bounds set next.
            f.StartPosition = FormStartPosition.Manual;
            f.Bounds = rect.Value;
            // Once on screen, place it again and say where it actually ended up.
            f.Shown += (s, e) =>
            {
                // The layout may have changed between placing and showing; when there is no
                // rectangle now, the first one is used.
                try { var again = ExploreRect(f) ?? rect.Value; if (f.Bounds != again) f.Bounds = again; Log.Write($"explore: shown at {f.Left},{f.Top} {f.Width}x{f.Height}"); }
                catch (Exception ex) { Log.Write("explore: place at shown: " + ex.Message); }
            };
            // ExploreRect has just returned a rectangle, so Layout gave a value; any exception
            // here is only logged.
            var showing = PanelPlace.Layout.Invoke()!.Value.Item3;
            Log.Write($"explore: placed at {f.Left},{f.Top} {f.Width}x{f.Height} over the 3D view {showing.Left},{showing.Top} {showing.Width}x{showing.Height}");
        }
        catch (Exception ex) { Log.Write("explore: place: " + ex.Message); }
    }

    // The heat study, opened already on heat, and when the model refuses it
    // it is not opened at all: the answer is the refusal, and the reasons are
    // computed where they live.
    internal static void HeatStudyFromFluid(IPartModel part, IPartView view, IWin32Window owner)
    {
        // The callback only sets OpenFileAfter; the refusal check decides whether to call it.
        var why = SoloIntent.HeatRefusal(Study.Bodies(Bind(part, view, owner)),
            () => { SoloIntent.OpenFileAfter = true; });
        // AfterNewStudy runs on refusal too, so the new-study flow ends the same way either way.
        if (why != null) { Ui.Refuse("Heat", why, null); SoloIntent.AfterNewStudy(); return; }
        SoloIntent.PresetHeat = true;
        // PresetHeat is reset in finally, so a NewStudy that throws cannot leave the next study
        // preset to heat.
        try { NewStudy(part, view, owner); } finally { SoloIntent.PresetHeat = false; }
    }

    // An update for the run window: a read of job.json that lands while it
    // is being written fails, and the window keeps the state it has.
    public static void UpdateRunWindow(RunWindow w, RunState r)
    {
        if (w == null || r == null) return;
        // The misread check comes first, so a half-written job.json never reaches Update.
        if (w.SoloMisread(r))
            Log.Write("run status: job.json was being written; the window keeps its state");
        else
        {
            // SoloBefore runs before Update and SoloHold after it, around every state that is
            // applied.
            w.SoloBefore(r);
            w.Update(r);
            w.SoloHold();
        }
    }

    internal static CadDocument DocOf(IPartModel part, IPartView view, IWin32Window owner) => Bind(part, view, owner);

    // AI study: bound to the solo host's own document, so the runs go under
    // this part's results folder and the panel steers this part's viewer.
    public static AiStudyWindow OpenAiStudy(IPartModel part, IPartView view, IWin32Window owner)
    {
        // Null tells the caller that no window opened.
        if (SoloChoice.Refused(part, view, owner, "AI study")) return null;
        var doc = Bind(part, view, owner);
        AiStudy.Open(new SoloAi.Host(part, view, owner), doc);
        SoloSwitch.Register(AiStudy.Current?.SoloForm, "AI study");
        return AiStudy.Current;
    }

    // The video studio for the part's runs, opened on the given run.
    public static void OpenVideoStudio(IPartModel part, IPartView view, IWin32Window owner, List<RunInfo> runs, RunInfo run)
    {
        var doc = Bind(part, view, owner);
        PostWindow.OpenStudio(doc.App, doc, runs, run);
    }

    // 6 Post-processing, with the run the user means: open straight to its
    // results. Everything else (no Calsavel study in the part yet; no run yet
    // in the active study; a run still going, shown live; a run that failed,
    // explained) is decided here, so the launcher's Post-processing page, its
    // run icon and PANEL's doors all behave the same way. Returns the viewer
    // window, or null when another window (the run window, a dialog) opened
    // instead.
    public static PostWindow OpenResults(IPartModel part, IPartView view, IWin32Window owner,
                                         string jobFolder = null)
    {
        var doc = Bind(part, view, owner);
        // FindRunsAgain runs only when the part has no study. It can list studies again from the
        // results folder, so the second check sees what it restored; when it found nothing, this
        // first check answers.
        if (!Studies.HasAny(doc) && FindRunsAgain(part) == 0)
        {
            Ui.Notice("Post-processing", "This part has no Calsavel study yet: start one with New study.", false);
            return null;
        }
        if (!Studies.HasAny(doc))
        {
            Ui.Notice("Post-processing", "This part has no Calsavel study yet: start one with New study.", false);
            return null;
        }
        // An explicit job folder skips all the latest-run handling below, even when that run has
        // no result.
        if (jobFolder != null) return OpenPost(part, view, owner, jobFolder);
        // The study's latest run: runs the user ran here, or runs the part
        // already held that were found again in the results folder.
        var run = Studies.LastRun(doc);
        // A run counts as missing when neither its job folder nor its run folder is on disk.
        if (run == null || (!Directory.Exists(run.JobFolder) && !Directory.Exists(run.RunFolder)))
        {
            // No run yet: the question's button brings the wizard straight
            // to 5 Run.
            if (Ui.Choice("Post-processing",
                    "No run yet in this study. Run it first (5 Run); its results open here.",
                    "Open 5 Run", "Close"))
                OpenStep(5, part, view, owner);
            return null;
        }
        // A result that has not reached this part yet: bring it home now, the
        // viewer then opens the copy
        Collect(doc, run);
        if (!File.Exists(Path.Combine(Studies.ResultsDir(run), "summary.json")))
        {
            // This is "unknown" when job.json is missing or unreadable, and that case falls
            // through to the run window below.
            var status = JobStatusOf(run.JobFolder);
            // Calsavel was closed while this run went: the run ended there.
            // The text says the app was closed, not a failure.
            if (SoloClosedRun.IsFolder(run.JobFolder))
            {
                Ui.Notice("Post-processing",
                    "Calsavel was closed while this run was going on, so the run ended there. It has no result. " +
                    "Run starts a new one.", false);
                return null;
            }
            // Cancelled before the solver ran: nothing happened to the model,
            // so say that directly, and do not open a run window
            if (status == "stopped" || status == "cancelled")
            {
                Ui.Notice("Post-processing", status == "cancelled"
                    ? "This run was cancelled before it started. Run starts a new one."
                    : "This run was stopped before the solver started, so there is no result. Run starts a new one.", false);
                return null;
            }
            // Engine failed: show the reason now, not only in a run window
            if (status == "failed")
            {
                var (err, why, fix) = Failure(run.JobFolder);
                Ui.Notice("The run failed",
                    $"What happened: {err}\n\nWhy: {why ?? "see run.log in the results folder"}" +
                    $"\n\nFix: {fix ?? "check the study's set-up (steps 1 to 4), then run it again; run.log in the results folder says where it stopped"}" +
                    $"\n\n{run.JobFolder}", false);
                return null;
            }
            // The latest run has no result yet, but the study may hold runs
            // that do. Bring every run home, then open the latest one that
            // has a result.
            foreach (var r in Studies.Runs(doc)) Collect(doc, r);
            // The latest run is excluded both by reference and by job folder; LastOrDefault takes
            // the last match in the study's run order.
            var done = Studies.Runs(doc).Where(x => x != run &&
                x.JobFolder != run.JobFolder &&
                File.Exists(Path.Combine(Studies.ResultsDir(x) ?? "", "summary.json"))).LastOrDefault();
            if (done != null)
                return PostOpen(part, view, doc, done.JobFolder, run.JobFolder,
                    openRunStatus: () => OpenRunStatus(part, view, owner).Update(RunState.Read(run.JobFolder)));
            // Still going: show the screen that is alive
            OpenRunStatus(part, view, owner).Update(RunState.Read(run.JobFolder));
            return null;
        }
        return PostOpen(part, view, doc, run.JobFolder, null, null);
    }

    // 6 Post-processing for a specific run: when it is one of this part's
    // runs, its results are brought home first.
    public static PostWindow OpenPost(IPartModel part, IPartView view, IWin32Window owner, string jobFolder)
    {
        var doc = Bind(part, view, owner);
        // The match ignores case, as Windows paths do.
        var run = Studies.Runs(doc).FirstOrDefault(x =>
            string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
        // A folder that is not one of this part's runs still opens, only without being collected.
        if (run != null) Collect(doc, run);
        var window = PostOpen(part, view, doc, jobFolder, null, null);
        Raise(part);
        return window;
    }

    // Opens the viewer window on a run; the first window shows a busy notice
    // while it reads and lays out the result. runningJob names a run that is
    // still going, for the window's way back to its status.
    static PostWindow PostOpen(IPartModel part, IPartView view, CadDocument doc, string jobFolder,
                               string runningJob, Action openRunStatus)
    {
        HookQuality(part, view, null);
        // A disposed Current counts as no window, so reopening after a close is treated as a first
        // open.
        bool first = PostWindow.Current == null || PostWindow.Current.IsDisposed;
        if (first) SoloAiFirst.Ask();
        // A null resource in using is skipped, so only the first open shows the reading notice.
        using (first ? SoloBusy.Show(doc, "opening 6 Post-processing: reading the run's results…") : null)
            PostWindow.Open(doc.App, doc, jobFolder, runningJob, openRunStatus);
        var window = PostWindow.Current;
        if (first && window != null && !window.IsDisposed)
        {
            var busy = SoloBusy.Show(doc, "opening 6 Post-processing: laying out the result…");
            // The handler removes itself after the first Shown. The Disposed handler covers a
            // window closed before it was shown, so both paths can dispose the same notice.
            EventHandler onShown = null;
            onShown = (s, e) =>
            {
                window.Shown -= onShown;
                busy.Dispose();
            };
            window.Shown += onShown;
            window.Disposed += (s, e) => busy.Dispose();
        }
        var shown = window?.ShownRun;
        // The part's viewer follows the run the window shows; a false result is ignored here.
        if (shown != null) ShowRunInViewer(part, view, shown.JobFolder, "result");
        return window;
    }

    // Compare: the part's runs side by side.
    public static CompareWindow OpenCompare(IPartModel part, IPartView view, IWin32Window owner)
    {
        CompareWindow.Open(Bind(part, view, owner));
        return CompareWindow.Current;
    }

    // Every run with a result, shaped for the viewer's run picker.
    public static List<RunView> RunsWithResults(IPartModel part)
    {
        // Parts that are not a StepPartModel, or have no study, give an empty list, never null.
        if (!(part is StepPartModel host) || !Studies.HasAny(host.Doc)) return new List<RunView>();
        var doc = host.Doc;
        foreach (var r in Studies.Runs(doc)) Collect(doc, r);
        return Studies.Runs(doc)
            .Where(r => File.Exists(Path.Combine(Studies.ResultsDir(r) ?? "", "summary.json")))
            .Select(r => ViewOf(doc, r, "result"))
            .ToList();
    }

    // One run of this part by job folder, shaped for the viewer, whether or
    // not it has a result yet; null when the part has no such run.
    public static RunView RunViewOf(IPartModel part, string jobFolder, string mode = "result")
    {
        if (!(part is StepPartModel host) || !Studies.HasAny(host.Doc)) return null;
        var r = Studies.Runs(host.Doc).FirstOrDefault(x =>
            string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
        return r != null ? ViewOf(host.Doc, r, mode) : null;
    }

    // One run shaped for the viewer: what it plots, how its numbers read,
    // and where each mode's folder is (either may be null on a given run).
    static RunView ViewOf(CadDocument doc, RunInfo r, string mode)
    {
        // the part's up axis, +Y when the part cannot be analysed
        string up = null;
        // Any failure of the analysis leaves up null, so the +Y default applies.
        try { up = Study.Analyse(doc).UpAxis; } catch { }
        return new RunView
        {
            JobFolder = r.JobFolder,
            Label = r.Label,
            DataDir = PostWindow.View3dOf(r),
            MeshDir = PostWindow.MeshDirOf(r),
            UpAxis = up ?? "+Y",
            Us = Units.US(doc),
            Mode = mode
        };
    }

    // Shows a run in the part's viewer, whichever way the user found it: a
    // launcher page button, PANEL, or a window's own Mesh/Result checkbox.
    // Null closes the results view; a failed switch is false, so the caller
    // can fall back to the launcher.
    public static bool ShowRunInViewer(IPartModel part, IPartView view, string jobFolder,
                                       string mode = "result")
    {
        if (view == null) view = PartViews.Of(part);
        if (view == null) return false;
        var run = jobFolder != null ? RunViewOf(part, jobFolder, mode) : null;
        // A mesh request needs a mesh folder and a result request a data folder. A null jobFolder
        // skips this check and clears the results view.
        if (jobFolder != null && (run == null || (mode == "mesh" ? run.MeshDir : run.DataDir) == null)) return false;
        try { view.ShowResults(run); return true; }
        catch (Exception e) { Log.Write("viewer results: " + e.Message); return false; }
    }

    // A finished run's result folders into the part's own folder, and the
    // run's record there (its number, job and input fingerprints).
    internal static bool Collect(CadDocument doc, RunInfo r)
    {
        // The record and the own mark are written only when collecting succeeded; the run copy
        // below is attempted either way.
        var ok = Studies.CollectResults(r);
        if (ok)
        {
            KeepRecord(r);
            // a run this machine knows about: mark it as its own
            SoloProject.MarkOwn(doc.Part, r.RunFolder);
        }
        // the run's folder into the part's run copies too; the part is saved
        // when that copy changed
        try
        {
            if (!string.IsNullOrEmpty(r?.RunFolder) &&
                SoloRunCopies.Keep(doc, r, Path.GetFileName(Path.GetDirectoryName(r.RunFolder.TrimEnd('\\', '/'))), out bool changed) != null && changed)
                SoloProject.Save(doc.Part);
        }
        catch (Exception e) { Log.Write("results copy: " + e.Message); }
        return ok;
    }

    // The run's record holds this machine's input fingerprints and the run's
    // number; it is written into the run folder, so when the part is opened
    // cold this machine's own run can be re-bound from the folder on disk
    // (FindRunsAgain reads it back). A read-only folder keeps the listing
    // without it.
    static void KeepRecord(RunInfo r)
    {
        try
        {
            // Nothing is written when the run folder is gone.
            if (string.IsNullOrEmpty(r.RunFolder) || !Directory.Exists(r.RunFolder)) return;
            var obj = new JsonObject
            {
                ["n"] = r.N,
                ["job"] = r.JobFolder,
                ["submitted"] = r.Submitted,
                ["geometry_hash"] = r.GeometryHash,
                ["part_hash"] = r.PartHash,
                ["level"] = r.Level,
                ["quick"] = r.Quick,
                ["est_cells"] = r.EstCells,
                ["est_minutes"] = r.EstMinutes
            };
            // This overwrites any earlier record, so the latest number and fingerprints win.
            Disk.WriteAllText(Path.Combine(r.RunFolder, RecordFile),
                obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Write("run record: " + e.Message); }
    }

    // A part opened cold: the runs of each study come back from the results
    // folder (folder name and run.json), each folder's own record keeping
    // its inputs.
    public static int FindRunsAgain(IPartModel part)
    {
        if (!(part is StepPartModel host)) return 0;
        var doc = host.Doc;
        string dir;
        try { dir = Studies.ResultsRoot(doc); }
        catch (Exception e) { Log.Write("find runs: " + e.Message); return 0; }
        // no results folder marked for this part: nothing to find again there
        if (!Directory.Exists(dir) || !File.Exists(Path.Combine(dir, ".calsavel-part.json"))) return 0;
        var all = new List<(string name, string folder, JsonObject run, JsonObject record)>();
        // The layout is two levels deep: the results root holds one folder per study, and each of
        // those holds one folder per run with run.json.
        foreach (var d in Directory.GetDirectories(dir))
            foreach (var sub in Directory.GetDirectories(d))
            {
                var rfile = Path.Combine(sub, "run.json");
                // Folders without run.json are passed over silently; unreadable ones are logged
                // and skipped.
                if (!File.Exists(rfile)) continue;
                // every readable run folder is listed
                try
                {
                    var obj = JsonNode.Parse(File.ReadAllText(rfile)) as JsonObject;
                    JsonObject record = null;
                    var recFile = Path.Combine(sub, RecordFile);
                    if (File.Exists(recFile))
                        record = JsonNode.Parse(File.ReadAllText(recFile)) as JsonObject;
                    all.Add((Path.GetFileName(d), sub, obj, record));
                }
                catch (Exception e) { Log.Write("find runs: " + sub + ": " + e.Message); }
            }
        // No edit is opened when nothing was found.
        if (all.Count == 0) return 0;
        int num = 0;
        using (part.Edit("runs found again"))
        {
            // Runs whose record marks them quick are never listed again, while a run without a
            // record is kept. Runs are grouped by the record's study, else by the folder name.
            foreach (var grp in all.Where(x => !(x.record?["quick"] is JsonValue qv && qv.TryGetValue<bool>(out var q) && q))
                                   .GroupBy(x => x.record?["study"]?.ToString() ?? x.name))
            {
                // The study's name comes from the group's first run.json, falling back to the
                // group key.
                var name = (string)grp.First().run["study"] ?? grp.Key;
                var study = Studies.HasAny(doc) ? Studies.All(doc).FirstOrDefault(x => x.Name == name) : null;
                // a study not found is listed again
                if (study == null) study = ListStudyAgain(part, doc, name, grp.Key);
                var existing = Studies.Runs(doc, study.Id);
                // Runs are ordered by the text of their submission time, and a missing time sorts
                // first.
                foreach (var (_, folder, run, record) in grp.OrderBy(x => x.run["submitted_utc"]?.ToString()))
                {
                    // A run already bound to the same folder (exact string match) is skipped, so a
                    // second call adds nothing for it.
                    if (existing.Any(x => x.RunFolder == folder)) continue;
                    var job = (string)run["job_folder"];
                    var r = new RunInfo
                    {
                        JobFolder = !string.IsNullOrEmpty(job) && Directory.Exists(job) ? job : folder,
                        RunFolder = folder,
                        Submitted = (string)run["submitted_utc"],
                        Level = (string)run["level"] ?? "Standard",
                        Quick = run["quick_look"] is JsonValue qv && qv.TryGetValue<bool>(out var q) && q,
                        GeometryHash = (string)record?["geometry_hash"],
                        PartHash = (string)record?["part_hash"],
                        EstCells = record?["est_cells"] is JsonValue ec && ec.TryGetValue<long>(out var cells) ? cells : 0,
                        EstMinutes = record?["est_minutes"] is JsonValue em && em.TryGetValue<double>(out var mins) ? mins : 0
                    };
                    // a run copy without a record: its inputs are those of the
                    // run it was made from
                    if (record == null && SoloRunCopies.MadeFrom(folder) is { } made)
                    {
                        var (gh, ph) = made;
                        r.GeometryHash = gh; r.PartHash = ph;
                    }
                    Studies.AddRun(doc, r, study.Id);
                    // a recorded number that differs from the listed one is logged
                    var nr = (int?)run["run"] ?? r.N;
                    if (r.N != nr) Log.Write($"find runs: {folder} was run {nr}, listed as run {r.N}");
                    num++;
                }
            }
        }
        Log.Write($"find runs: {num} run(s) found again in {dir}");
        // Raise happens only when something was added.
        if (num > 0) Raise(part);
        return num;
    }

    // A folder with no study to sit in still gets one (older cards, runs
    // dropped into the folder); its id never reuses an existing one, in the
    // running document or in the file, so a later save cannot collide.
    static StudyInfo ListStudyAgain(IPartModel part, CadDocument doc, string name, string dir)
    {
        var list = Studies.HasAny(doc) ? Studies.All(doc) : new List<StudyInfo>();
        // The number is the larger of the document's next number and one past the highest existing
        // id. Example: with next 3 and ids s1 and s5, the new id is s6.
        int n = Math.Max(Studies.HasAny(doc) ? Studies.NextNumber(doc) : 1,
            list.Select(x => Studies.Number(x.Id)).DefaultIfEmpty(0).Max() + 1);
        var st = new StudyInfo
        {
            Id = "s" + n, Name = name, Question = "", Folder = dir
        };
        list.Add(st);
        var cur = part.Attributes("", "Calsavel.Studies");
        // The active study is kept while it still names a listed study; otherwise the new one
        // becomes active.
        var active = cur != null && cur.TryGetValue("active", out var a) && list.Any(x => x.Id == a) ? a : st.Id;
        part.SetAttributes("", "Calsavel.Studies", new Dictionary<string, string>
        {
            ["list"] = string.Join("\n",
                list.Select(x => $"{x.Id}\t{Studies.CleanName(x.Name)}\t{x.Question}" + (x.Folder != null ? "\t" + x.Folder : ""))),
            ["active"] = active,
            ["next"] = (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
        }, new Dictionary<string, string> { ["next"] = "int" });
        // The study is returned as the document now reads it, not as the local object.
        return Studies.All(doc).First(x => x.Id == st.Id);
    }

    // A run's failure shaped for the notice: the engine's error in plain
    // words, and the why and fix SoloFailure finds for it from job.json and
    // the run folder.
    static (string engine, string why, string fix) Failure(string folder)
    {
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
            // A missing or non-string key gives null, so SoloFailure can tell it apart from an
            // empty string.
            string S(string key) => j.RootElement.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            var (why, fix) = SoloFailure.Hint(folder, S("error"), S("why"), S("fix"));
            // An unreadable job.json gives that text with no why or fix, so the notice falls back
            // to its defaults.
            return (SoloEngineWords.Say(S("error")) ?? "unknown error", why, fix);
        }
        catch { return ("job.json unreadable", null, null); }
    }

    // The run's status as job.json gives it, or "unknown".
    static string JobStatusOf(string folder)
    {
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
            // A missing status throws into the catch and reads as "unknown".
            return j.RootElement.GetProperty("status").GetString();
        }
        catch { return "unknown"; }
    }

    // A run's own mesh fineness, from its estimate in job.json (an old run
    // without the record gives back null).
    static string MeshLevelOf(string jobFolder)
    {
        try
        {
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json")));
            // A missing estimate or fineness gives null.
            return j.RootElement.GetProperty("estimate").GetProperty("fineness").GetString();
        }
        catch { return null; }
    }

    public static void RunLonger(IPartModel part, IPartView view, IWin32Window owner, string fromJob) =>
        RunLonger(part, view, owner, fromJob, null);
}
