using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel
{
    // Solo's run window, its notices and the study tree's row commands.
    public static partial class SoloWindows
    {
        public static RunWindow RunStatusWindow { get { return runWindow; } }
        public static event Action<IPartModel, string, string> RunEnded;
        public static (string title, string text)? LastNotice { get; private set; }

        // the study's folders this project made: its runs' result folders, and
        // the study folders that hold them (kept for the clean-up)
        static Studies.StudyFolders OwnFoldersOf(Calsavel.CadShape.PartDocument doc, string id)
        {
            var folders = Studies.FoldersOf(doc, id);
            var runs = Studies.Runs(doc, id);
            var parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var results = new List<string>();
            foreach (var run in runs)
            {
                if (string.IsNullOrEmpty(run.RunFolder) || !Directory.Exists(run.RunFolder)) continue;
                // The trailing backslash is trimmed so GetDirectoryName yields the parent folder
                // rather than the folder itself, and so paths compare alike.
                var full = Path.GetFullPath(run.RunFolder).TrimEnd(Path.DirectorySeparatorChar);
                // Only run folders the ownership check accepts go into the clean-up.
                if (!AddInServer.OwnFolders(doc, run.JobFolder, full).Item1) continue;
                results.Add(full);
                parents.Add(Path.GetDirectoryName(full));
            }
            var study = Studies.All(doc).FirstOrDefault(x => x.Id == id);
            if (study != null && folders.Root != null) parents.Add(Path.GetFullPath(Path.Combine(folders.Root, study.Dir)).TrimEnd(Path.DirectorySeparatorChar));
            folders.results = results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // ownStudyDirs is a static field that DeleteOwnFolders reads, so OwnFoldersOf must run
            // for the same study just before DeleteOwnFolders; another call in between replaces
            // the list.
            ownStudyDirs = parents.ToList();
            return folders;
        }

        // a folder that holds nothing but the project's marker files
        static bool OnlyMarkers(string dir)
        {
            return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).All(x =>
            {
                var n = Path.GetFileName(x);
                // Names must match exactly, with case. A folder with no entries at all also counts
                // as marker-only.
                return n == ".calsavel-part.json" || n == ".calsavel-project.json";
            });
        }

        // deletes a study's result and job folders, then the study folders
        // that are left holding only markers
        static void DeleteOwnFolders(Studies.StudyFolders f)
        {
            // A failed delete is logged and the next folder is still tried.
            foreach (var d in f.results.Concat(f.jobs))
            {
                try { if (Directory.Exists(d)) Directory.Delete(d, recursive: true); }
                catch (Exception ex) { Log.Write("delete study: " + d + ": " + ex.Message); }
            }
            // Only folders that are really gone are forgotten, so a folder whose delete failed
            // stays known to Job.
            foreach (var j in f.jobs)
                if (!Directory.Exists(j)) Job.Forget(j);
            // Study folders are checked only after the result and job folders inside them are
            // gone. The root comes last because it holds the study folders; a null root is skipped
            // by the empty-name test.
            foreach (var d in ownStudyDirs.Append(f.Root))
            {
                try
                {
                    if (!string.IsNullOrEmpty(d) && OnlyMarkers(d)) Directory.Delete(d, recursive: true);
                    else if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) Log.Write("delete study: kept (holds what this project did not make): " + d);
                }
                catch (Exception ex) { Log.Write("delete study: " + d + ": " + ex.Message); }
            }
            if (f.results.Count + f.jobs.Count > 0) Log.Write("delete study: removed " + string.Join(", ", f.results.Concat(f.jobs)));
        }

        // the part, view and owner the run window's callbacks act on: those of the latest call
        static IPartModel runWindowPart;
        static IPartView runWindowView;
        static IWin32Window runWindowOwner;

        public static RunWindow OpenRunStatus(IPartModel part, IPartView view, IWin32Window owner)
        {
            Bind(part, view, owner);
            runWindowPart = part; runWindowView = view; runWindowOwner = owner;
            // The window is made once, and its callbacks act on the part, view and owner of the
            // latest call; later calls only bind and show it.
            if (runWindow == null)
            {
                runWindow = new RunWindow(null, "Calsavel.Solo")
                {
                    OpenResults = () => OpenResults(runWindowPart, runWindowView, runWindowOwner),
                    Back = () => { runWindow.Hide(); },
                    OpenResultsNow = () => OpenResults(runWindowPart, runWindowView, runWindowOwner),
                    OpenRun = () => OpenStep(5, runWindowPart, runWindowView, runWindowOwner),
                    SwitchToTransient = f => SwitchToTransient(runWindowPart, runWindowView, runWindowOwner, f),
                    SaveAndPost = f => OpenPost(runWindowPart, runWindowView, runWindowOwner, f),
                    Discard = f => DiscardRun(runWindowPart, runWindowView, runWindowOwner, f),
                    RunLonger = f => RunLonger(runWindowPart, runWindowView, runWindowOwner, f),
                    ShowMeshOnPart = f =>
                    {
                        var doc = Bind(runWindowPart, runWindowView, runWindowOwner);
                        var ri = Studies.Runs(doc, null).FirstOrDefault(x => string.Equals(x.JobFolder, f, StringComparison.OrdinalIgnoreCase));
                        // When no run record names the folder, the folder passed in is shown as it
                        // is.
                        meshShown = ShowRunInViewer(runWindowPart, runWindowView, ri?.JobFolder ?? f, "mesh");
                        return meshShown ? null : "The mesh could not be shown in the 3D view.";
                    },
                    HideMeshOnPart = () =>
                    {
                        if (meshShown) ShowRunInViewer(runWindowPart, runWindowView, null, "result");  // back to the set-up
                        meshShown = false;
                    },
                    MeshShown = () => meshShown,
                    // the Inspect mesh window, with the study's up axis
                    InspectMesh = f =>
                    {
                        if (f != null) MeshViewerWindow.Open(f, Study.Analyse(Bind(runWindowPart, runWindowView, runWindowOwner)).UpAxis);
                    },
                    // Cancel meshing outside its own window: the same as its Cancel button
                    CancelMeshing = f => CancelMeshJob(runWindowPart, f, runWindowView, runWindowOwner, true),
                    AnyLive = () => runLive
                };
            }
            runWindow.Show();
            // One pass right away so the window opens with the current state.
            Tick(part);
            return runWindow;
        }
        // opens the Results page on the part
        static void SixResults(IPartModel part, IPartView view, IWin32Window owner)
        {
            OpenResults(part, view, owner);
        }

        // "cancel meshing": a live mesh job is told to stop, the study's mesh
        // goes back to the previous one (or none), a mesh this app put on the
        // 3D view gives way to the set-up, and a folder of this project's is
        // queued for deletion
        static void CancelMeshJob(IPartModel part, string folder, IPartView view = null, IWin32Window owner = null, bool reopen = false)
        {
            if (string.IsNullOrEmpty(folder)) return;
            var doc = Bind(part, view, owner);
            var rs = RunState.Read(folder);
            if (rs.Live)
            {
                // A running job gets a "stop" file and any other live job a "cancel" file. If the
                // write fails it is logged and the rest of the cancel still goes ahead.
                try { Disk.WriteAllText(Path.Combine(folder, rs.Status == "running" ? "stop" : "cancel"), "cancel meshing · " + Environment.MachineName + " · " + DateTime.UtcNow.ToString("u") + "\n"); }
                catch (Exception ex) { Log.Write("cancel meshing: " + ex.Message); }
            }
            // step 5's mesh side is released, and the previous mesh comes back if the study had one
            if (string.Equals(Store.ReadMeshJob(doc).job, folder, StringComparison.OrdinalIgnoreCase))
            {
                KeepSaved(part, () => Tx(part, "cancel meshing", () =>
                {
                    var (pf, pp, pb) = Store.ReadPrevMesh(doc);
                    // The previous mesh comes back only while its folder exists. The previous-mesh
                    // slot is cleared either way, so it cannot be restored twice.
                    if (pf != null && Directory.Exists(pf)) Store.WriteMeshJob(doc, pf, pp, pb);
                    else Store.ClearMeshJob(doc);
                    Store.WritePrevMesh(doc, null, null, null);
                    return 0;
                }));
            }
            // this app put a mesh on the 3D view: the set-up comes back
            if (meshShown)
            {
                try { ShowRunInViewer(part, view, null, "result"); }   // back to the set-up
                catch (Exception ex) { Log.Write("cancel meshing: " + ex.Message); }
                meshShown = false;
            }
            // The folder is only queued here; DiscardPending deletes it once the job no longer
            // holds it.
            if (AddInServer.OwnFolders(doc, folder).Item2) pendingDiscard.Add(Path.GetFullPath(folder));
            else Log.Write("cancel meshing: the folder is not this project's, it stays: " + folder);
            Log.Write("cancel meshing: " + Path.GetFileName(folder));
            // Without reopen the tree is only refreshed. With reopen the run window hides and the
            // user is taken to step 4.
            if (!reopen) { Raise(part); return; }
            runWindow?.Hide();
            Raise(part);
            Ui.PendingNav = 4;
            RunPendingNav(part, view, owner);
        }

        // the folders the tick deletes once they are no longer used: cancelled
        // or out-of-date mesh jobs
        internal static IReadOnlyCollection<string> PendingDiscard { get { return pendingDiscard; } }
        internal static void DiscardPending()
        {
            // The queue is copied first because entries are removed inside the loop.
            foreach (var f in pendingDiscard.ToList())
            {
                var rs = RunState.Read(f);
                // Such a folder stays queued and is tried again on a later tick.
                if (rs.Live || rs.WatcherJob == Path.GetFileName(f)) continue;   // its own process still holds the files
                var why = DeleteRefusal(f, SoloPaths.Jobs);
                // A refused folder leaves the queue for good and is not retried on later passes.
                if (why != null) { pendingDiscard.Remove(f); Log.Write("discard mesh job: kept (" + why + "): " + f); continue; }
                try
                {
                    if (Directory.Exists(f))
                    {
                        UnlinkInside(f);   // take a link-point out before the delete
                        Directory.Delete(f, recursive: true);
                    }
                    // The entry leaves the queue even when the folder was already gone.
                    pendingDiscard.Remove(f);
                    Job.Forget(f);
                    Log.Write("discarded mesh job " + Path.GetFileName(f));
                }
                catch (Exception ex) { Log.Write("discard mesh job: " + ex.Message); }   // stays for the next pass
            }
        }

        // the study's mesh knobs changed since this mesh was made: the study
        // drops the mesh and goes back to meshing. The folder is queued for
        // deletion only when no run used it and it is this project's own.
        internal static string StaleMeshCleanup(IPartModel part, Calsavel.CadShape.PartDocument doc)
        {
            try
            {
                var cur = Steps.CurrentMesh(doc, SoloMemory.Level(doc));
                if (cur.state != "stale" || cur.dir == null) return null;
                if (!Disk.Answers(cur.dir, 1500)) return null;   // can't read the disk right now: ask later
                // Both answers are taken before the mesh job is cleared below.
                bool used = UsedByRun(doc, cur.dir); bool ownFolder = AddInServer.OwnFolders(doc, cur.dir).Item2;
                // The study drops the mesh in every case; only the deletion depends on use and
                // ownership.
                KeepSaved(part, () => Tx(part, "drop out-of-date mesh", () => { Store.ClearMeshJob(doc); return 0; }));
                if (!used && ownFolder) pendingDiscard.Add(Path.GetFullPath(cur.dir));
                var msg = "out-of-date mesh " + Path.GetFileName(cur.dir) + " dropped" + (used ? " (kept on disk: a run ran on it)" : !ownFolder ? " (kept on disk: it is not this project's)" : ", folder deleted");
                Log.Write(msg);
                Raise(part);   // the mesh knobs come back open: a fresh mesh follows on its own
                return msg;
            }
            catch (Exception ex) { Log.Write("stale mesh: " + ex.Message); }
            // Null means nothing was dropped or the pass failed.
            return null;
        }
        // does any study run record name this mesh folder?
        static bool UsedByRun(Calsavel.CadShape.PartDocument doc, string meshFolder)
        {
            // Matching is by folder name alone; trailing separators are trimmed so GetFileName
            // returns the last name and not "".
            var name = Path.GetFileName(meshFolder.TrimEnd('\\', '/'));
            foreach (var s in Studies.All(doc))
                foreach (var r in Studies.Runs(doc, s.Id))
                {
                    try
                    {
                        // A run whose job.json is missing or unreadable counts as not using the
                        // mesh.
                        using (var jd = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.JobFolder, "job.json"))))
                            if (jd.RootElement.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String &&
                                Path.GetFileName(mj.GetString().TrimEnd('\\', '/')) == name) return true;
                    }
                    catch { }
                }
            return false;
        }
        // may this folder be deleted from its root? The root must be under
        // Solo's home, the folder under the root, and no folder on the way
        // down from the root may be a link-point
        internal static string DeleteRefusal(string folder, string root)
        {
            var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var home = Path.GetFullPath(SoloPaths.Home).TrimEnd(Path.DirectorySeparatorChar);
            // the root must be one under Solo's own home
            if (!r.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !r.Equals(home, StringComparison.OrdinalIgnoreCase))
                return "its root is not under Solo's home";
            // The appended separator keeps a sibling such as "…\jobs2" from passing for root "…\jobs".
            // A folder equal to the root never passes this test, so the root itself is never
            // deleted from here.
            if (!f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return "not under " + r;
            // A folder that no longer exists needs no refusal.
            if (!Directory.Exists(f)) return null;
            // Walks up from the folder to just below the root, comparing lengths of the trimmed
            // paths; the root itself is not tested for being a link-point.
            for (var d = new DirectoryInfo(f); d != null && d.FullName.TrimEnd(Path.DirectorySeparatorChar).Length > r.Length; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return "reached through a link: " + d.FullName;
            return null;
        }

        // one Notice for a mesh job that has ended; a toast too while the
        // Mesh window is closed or the app is not in front
        static void MeshEnded(IPartModel part, IPartView view, IWin32Window owner, string folder, RunState r)
        {
            // A null folder is shown from an empty path.
            var name = RunWindow.Pretty(SoloJobPath.Shown(folder ?? ""));
            var verdict = r.Status == "done" ? "mesh ready" : "meshing ended";
            Notice(part, verdict, name + "\n" + r.Line);
            if (!MeshWindow.IsOpen || !Ui.AppInFront())
                if (FirstToast(folder, r))
                    Ui.Toast("Calsavel: " + verdict, name + "\n" + r.Line + "\nClick to open the Mesh window.", r.Status != "done", () => OpenStep(4, part, view ?? PartViews.Of(part), owner ?? Ui.Owner));
            Raise(part);
        }

        // true the first time a folder reaches a given end state
        static bool FirstToast(string folder, RunState r)
        { return toasted.Add(folder + "|" + r.Status + "|" + r.EndedUtc?.ToString("o")); }

        // keeps the last notice, logs it and tells the RunEnded listeners
        static void Notice(IPartModel part, string title, string text)
        {
            LastNotice = (title, text);
            Log.Write("notice: " + title + ": " + text.Replace("\n", " | "));
            // A listener's exception is logged so it cannot break the tick that raised the notice.
            try { RunEnded?.Invoke(part, title, text); }
            catch (Exception ex) { Log.Write("run ended: " + ex.Message); }
        }

        // the state of the study run last shown (null when nothing has run)
        public static RunState RunStateOf(IPartModel part)
        {
            var m = part as StepPartModel;
            // Null for parts of another model type and for parts without studies.
            if (m == null || part.Studies.Count == 0) return null;
            var r = Studies.LastRun(m.Doc);
            return r == null || r.JobFolder == null ? null : RunState.Read(r.JobFolder);
        }

        // the periodic pass: the queue's own steps first, then pending
        // deletions, out-of-date meshes, the latest runs' results, the end of
        // a live run, and the run window
        public static void Tick(IPartModel part)
        {
            // The whole pass is skipped while Work is active.
            if (Work.Active) return;
            // A queue failure is logged and the rest of the pass still runs.
            try { SoloRun.Tick(); }
            catch (Exception ex) { Log.Write("queue: " + ex.Message); }
            if (pendingDiscard.Count > 0) DiscardPending();
            var m = part as StepPartModel;
            if (m == null || part.Studies.Count == 0) return;
            var doc = m.Doc;
            // The out-of-date mesh check runs at most once every 20 seconds.
            if ((DateTime.UtcNow - lastMeshCheck).TotalSeconds > 20)
            {
                lastMeshCheck = DateTime.UtcNow;
                StaleMeshCleanup(part, doc);
            }
            // Only the three latest runs are collected; a failure in one does not stop the others.
            foreach (var ri in Studies.Runs(doc, null).TakeLast(3))
            {
                try { Collect(doc, ri); }
                catch (Exception ex) { Log.Write("collect: " + ex.Message); }
            }
            var last = Studies.LastRun(doc);
            var state = RunState.Read(last?.JobFolder);
            var wasLive = runLive;
            runLive = state.Live;
            if (!state.Live && wasLive)
            {
                // the run that was live, which need not be the last one any more
                var ended = liveFolder != null ? Studies.Runs(doc, null).FirstOrDefault(x => string.Equals(x.JobFolder, liveFolder, StringComparison.OrdinalIgnoreCase)) : null;
                // The last run's state is reused when it is the ended run; otherwise the ended
                // run's own state is read.
                var endState = ended == null || ReferenceEquals(ended, last) ? state : RunState.Read(ended.JobFolder);
                // A cancelled run ends without a notice, but the tree is still refreshed.
                if (endState.Status != "cancelled") Notify(part, ended ?? last, endState);
                Raise(part);
            }
            // liveFolder is only set while a run is live and keeps its value after the run ends.
            if (state.Live) liveFolder = last?.JobFolder;
            if (state.Live) LiveDuties(part, doc, last, state);
            else partChanged = false;
            // Another document's live entry is left alone; it is cleared only when it still points
            // at this one.
            PostWindow.LiveDoc = runLive ? doc : ReferenceEquals(PostWindow.LiveDoc, doc) ? null : PostWindow.LiveDoc;
            if (runWindow != null && runWindow.Visible)
            {
                var shownF = runWindow.Folder;
                RunState shown = null;
                // an older run of this part the window shows keeps its cancelled state
                if (shownF != null && !string.Equals(shownF, last?.JobFolder, StringComparison.OrdinalIgnoreCase) &&
                    Studies.Runs(doc, null).Any(x => string.Equals(x.JobFolder, shownF, StringComparison.OrdinalIgnoreCase)))
                {
                    var old = RunState.Read(shownF);
                    if (old.Status == "cancelled") shown = old;
                }
                UpdateRunWindow(runWindow, shown ?? state);
            }
        }

        // while a run is live: the transient hint once, and every third tick
        // the loaded part against the run's set-up
        internal static bool LivePartChanged { get { return partChanged; } }
        internal static void LiveDuties(IPartModel part, Calsavel.CadShape.PartDocument doc, RunInfo run, RunState r)
        {
            // The "unsteady" marker file makes the hint once per run. If writing it fails, the
            // check and the notice come back on the next tick.
            if (r.Verdict.Item1 == "unsteady" && run != null && run.JobFolder != null &&
                !File.Exists(Path.Combine(run.JobFolder, "unsteady")))
            {
                try { Disk.WriteAllText(Path.Combine(run.JobFolder, "unsteady"), "transient flow detected at iteration " + r.Iteration + " · " + DateTime.UtcNow.ToString("u") + "\n"); }
                catch (Exception ex) { Log.Write("unsteady: " + ex.Message); }
                Notice(part, "Transient flow detected. Switch to a transient simulation?",
                    RunWindow.Pretty(SoloJobPath.Shown(run.JobFolder)) + "\nThe flow keeps swinging; the steady run continues meanwhile. The run window offers the transient simulation.");
            }
            // the loaded part against this run's set-up, every third tick
            if (++hashTick % 3 == 0 && run != null)
            {
                try { partChanged = run.GeometryHash != null && !Steps.SameSetup(doc, run.GeometryHash); } catch { }
            }
            if (runWindow != null) runWindow.PartChanged = partChanged;
        }

        static void Notify(IPartModel part, RunInfo run, RunState r)
        {
            if (run == null) return;
            var name = RunWindow.Pretty(SoloJobPath.Shown(run.JobFolder ?? ""));
            // A stopped run counts as done when its summary file exists.
            var done = r.Status == "done" || (r.Status == "stopped" && File.Exists(SoloRunCopies.Res(run.JobFolder, "summary.json")));
            var subject = name.Split(new[] { " · " }, StringSplitOptions.None)[0];
            // a run whose start-up was cut off is rough, said too
            var verdict = r.Status == "failed" ? "run failed" : done ? "run finished" : "run ended";
            // Order of the wording: a stop in the start-up wins, then cavitation, which applies
            // only at level "good" or "trends", then the level alone; "results ready" when no
            // level is set.
            var what = done ? "Done · " + (r.StoppedInStartup ? "a rough value: stopped in the start-up" : r.Cavitation != null && r.PrecisionLevel is "good" or "trends" ? "a rough guide only: the " + r.Cavitation + " would cavitate" : r.PrecisionLevel == "good" ? "good for engineering use" : r.PrecisionLevel == "trends" ? "usable for trends" : r.PrecisionLevel != null ? "not settled yet" : "results ready") : r.Line;
            Notice(part, verdict, what + "\n" + subject + " · " + run.Label);
            // a toast only while the app can't show it itself
            if ((runWindow != null && runWindow.Visible && Ui.AppInFront()) || !FirstToast(run.JobFolder, r)) return;
            var folder = run.JobFolder;
            Ui.Toast("Calsavel: " + verdict, what + "\n" + subject + " · " + run.Label + (done ? "\nClick to open the results." : "\nClick for the run window."), r.Status == "failed",
                () => { var v = PartViews.Of(part); var o = Ui.Owner; if (done) OpenPost(part, v, o, folder); else { OpenRunStatus(part, v, o); runWindow?.Update(RunState.Read(folder)); } });
        }

        // ===== task routes ===============================================

        // tree rows are keyed "study:<id>" for a study headline
        public static string StudyOfRow(string key) { return key != null && key.StartsWith("study:") ? key.Substring(6) : null; }

        // tree rows keyed "<study id>:run<n>" for a run headline
        public static (string sid, int n)? RunOfRow(string key)
        {
            // The study id holds no colon, and the run number is digits only.
            var m = System.Text.RegularExpressions.Regex.Match(key ?? "", "^([^:]+):run(\\d+)$");
            return m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : ((string sid, int n)?)null;
        }

        // tree rows keyed "<study id>:bnd:<boundary key>" for a boundary row
        public static string BoundaryOfRow(string key)
        {
            var m = System.Text.RegularExpressions.Regex.Match(key ?? "", "^[^:]+:bnd:(.+)$");
            // The test is on the whole key: rows ending ":untouched" or ":untouchedslip" give
            // null.
            return m.Success && !key.EndsWith(":untouched") && !key.EndsWith(":untouchedslip") ? m.Groups[1].Value : null;
        }
        public static string BodyOfRow(string key) { return key != null && key.StartsWith("body:") ? key.Substring(5) : null; }

        // the boundary rows of the active study
        static List<BRow> BoundaryRows(Calsavel.CadShape.PartDocument doc)
        {
            // No studies: no boundary rows, and Study.Analyse is not called.
            if (!Studies.HasAny(doc)) return new List<BRow>();
            return BoundaryModel.Build(doc, Study.Analyse(doc), null);
        }

        // the right-clicked rows: every row the set-up side can act on
        public static List<RowMenuItem> TreeMenu(IPartModel part, IPartView view, IWin32Window owner, IReadOnlyList<string> keys)
        {
            var items = new List<RowMenuItem>();
            if (part == null || keys == null || keys.Count == 0) return items;
            var doc = Bind(part, view, owner);
            // Only the first key decides which kind of menu is built; a study or run menu ignores
            // the other keys.
            var first = keys[0];
            RowMenuItem I(string label, string tip, Action a) { return new RowMenuItem { Label = label, Tip = tip, Do = a }; }
            var sid = StudyOfRow(first);
            // A study row whose id no longer exists falls through to the other kinds.
            if (sid != null && Studies.All(doc).Any(s => s.Id == sid))
            {
                if (sid != Studies.ActiveId(doc)) items.Add(I("Make active", "Make this the active study", () => MakeActive(part, view, owner, sid)));
                items.Add(I("Copy study", "A copy of this study right below it, \"Study (copy)\": the same set-up, no runs", () => CopyStudy(part, view, owner, sid)));
                items.Add(I("Rename study…", "Rename this study", () => RenameStudy(part, view, owner, sid)));
                items.Add(I("Delete study…", "Delete this study (asks first)", () => DeleteStudy(part, view, owner, sid, true)));
                return items;
            }
            var run = RunOfRow(first);
            if (run.HasValue && run.Value.sid != null)
            {
                var rr = run.Value;
                items.Add(I("Delete run…", "Delete this run (asks first): its results go to the Recycle Bin", () => DeleteRun(part, view, owner, rr.sid, rr.n, true)));
                return items;
            }
            if (!Studies.HasAny(doc)) return items;
            var rows = BoundaryRows(doc);
            var bodyId = BodyOfRow(first);
            if (bodyId != null)
            {
                // a body row: "Set boundary…" opens the body's boundary row
                var brow = rows.FirstOrDefault(r => r.Kind == "body" && r.Body?.Id == bodyId);
                if (brow?.Key != null) items.Add(I("Set boundary…", "Set boundary…", () => BoundaryCommand(part, view, owner, "edit", new List<string> { brow.Key })));
                return items;
            }
            // Keys not among the active study's boundary rows are dropped, so First below always
            // finds a row.
            var bnd = keys.Select(BoundaryOfRow).Where(k => k != null && rows.Any(r => r.Key == k)).Distinct().ToList();
            if (bnd.Count == 0) return items;
            var first2 = rows.First(r => r.Key == bnd[0]);
            items.Add(I("Edit boundary…", "Edit boundary…", () => BoundaryCommand(part, view, owner, "edit", bnd)));
            if (first2.Kind == "body") items.Add(I("Pick faces that differ…", "Pick faces that differ…", () => BoundaryCommand(part, view, owner, "pick", bnd)));
            if (first2.Faces.Count > 1 && first2.Kind != "body") items.Add(I("Split into faces", "Split into faces", () => BoundaryCommand(part, view, owner, "split", bnd)));
            if (bnd.Count > 1) items.Add(I("Merge selected boundaries", "Merge selected boundaries", () => BoundaryCommand(part, view, owner, "merge", bnd)));
            // Remove is offered for indented rows that carry a tag, and for openings.
            if ((first2.Indent > 0 && first2.Tag != null) || first2.Kind == "opening") items.Add(I("Remove (back to the body's type)", "Remove (back to the body's type)", () => BoundaryCommand(part, view, owner, "remove", bnd)));
            return items;
        }

        // one of the row menu's boundary actions, done in the Boundaries window
        public static BoundaryWindow BoundaryCommand(IPartModel part, IPartView view, IWin32Window owner, string what, List<string> k)
        {
            // k must hold at least one key; the window opens on the first.
            var w = (BoundaryWindow)OpenBoundaries(part, view, owner, k[0]);
            if (w == null) return null;
            switch (what)
            {
                // With one key, "edit" only opens the window on that row.
                case "edit": if (k.Count > 1) w.SetMultiKeys(k); break;
                case "pick": w.PickKey(k[0]); break;
                case "split": w.SplitKey(k[0]); break;
                case "merge": w.MergeKeys(k); break;
                case "remove": w.RemoveKey(k[0]); break;
            }
            Raise(part);
            return w;
        }
        public static void MakeActive(IPartModel part, IPartView view, IWin32Window owner, string id)
        {
            var doc = Bind(part, view, owner);
            // The transaction is skipped when the study is already active; the tree is refreshed
            // anyway.
            if (Studies.ActiveId(doc) != id)
                Tx(part, "make study active", () => { Studies.SetActive(doc, id); return 0; });
            Raise(part);
        }
        public static bool RenameStudy(IPartModel part, IPartView view, IWin32Window owner, string id)
        {
            var doc = Bind(part, view, owner);
            // The id must name an existing study; First throws otherwise.
            var current = Studies.All(doc).First(x => x.Id == id).Name;
            var name = Ui.Ask("rename study", "New name for the study:", current);
            // A cancelled or blank answer leaves the name as it was and returns false.
            if (string.IsNullOrWhiteSpace(name)) return false;
            Tx(part, "rename study", () => { Studies.Rename(doc, id, name); return 0; });
            Raise(part);
            return true;
        }
        public static string CopyStudy(IPartModel part, IPartView view, IWin32Window owner, string id)
        {
            var doc = Bind(part, view, owner);
            string made = null;
            // The copy is made active in the same transaction, so one undo step covers both.
            Tx(part, "duplicate study", () => { made = Studies.Duplicate(doc, id).Id; Studies.SetActive(doc, made); return 0; });
            Raise(part);
            return made;
        }
    }
}
