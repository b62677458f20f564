using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel {
    /// <summary>
    /// What each Calsavel command does in the standalone window.
    /// </summary>
    public static partial class SoloWindows {

        /// <summary>
        /// What stops the whole of this folder going to the Recycle Bin, or
        /// null when it may: a root outside Solo's home, a folder outside
        /// its root, a link on the way there, or a drive without a Recycle
        /// Bin.
        /// </summary>
        internal static string? RecycleRefusal(string folder, string root) {
            var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var home = Path.GetFullPath(SoloPaths.Home).TrimEnd(Path.DirectorySeparatorChar);
            // The separator is added before comparing, so a sibling such as "Home2" never passes
            // for a folder under "Home". The root may be the home itself.
            if (!r.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !r.Equals(home, StringComparison.OrdinalIgnoreCase))
                return "its root is not under Solo's home";
            // The folder must lie strictly below its root, so the root folder itself is always
            // refused.
            if (!f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "not under " + r;
            // The walk checks the folder and each parent down to, but not including, the root.
            // Links at or above the root are not looked for here.
            for (var d = new DirectoryInfo(f); d != null && d.FullName.TrimEnd(Path.DirectorySeparatorChar).Length > r.Length; d = d.Parent)
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                    return "reached through a link: " + d.FullName;
            try {
                // Only fixed drives count as having a Recycle Bin. A drive that cannot be read is
                // treated the same as one without a bin.
                if (new DriveInfo(Path.GetPathRoot(f)!).DriveType != DriveType.Fixed)
                    return NoBin;
            } catch { return NoBin; }
            return null;
        }

        /// <summary>
        /// Takes the links out of this folder before it goes, so what they
        /// point at never goes with the run. Returns how many were taken out.
        /// </summary>
        internal static int UnlinkInside(string folder) {
            int gone = 0;
            var dirs = new Stack<string>(); dirs.Push(folder);
            // Depth-first with an explicit stack. Deleting a linked folder non-recursively removes
            // only the link, never its contents.
            while (dirs.Count > 0)
                foreach (var sub in Directory.GetDirectories(dirs.Pop()))
                    // A link is unlinked and not looked inside: its target
                    // is never followed.
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) {
                        Directory.Delete(sub, false);
                        gone++;
                        Log.Write("delete run: link taken out: " + sub);
                    } else dirs.Push(sub);
            // Runs only after every directory link is gone, so this listing covers just the
            // folder's own subfolders. It then removes file links. Any failure propagates to the
            // caller.
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                    .SelectMany(x => Directory.GetFiles(x))))
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                    File.Delete(path);
                    gone++;
                    Log.Write("delete run: link taken out: " + path);
                }
            return gone;
        }

        /// <summary>
        /// Deletes a run: its record, its results and its job folder. The
        /// study's set-up, its mesh and the other runs stay exactly as they
        /// are, and each keeps its number: numbers are never used twice.
        ///
        /// Asks first; never deletes a run that is still moving; never
        /// empties the Recycle Bin.
        /// </summary>
        public static string DeleteRun(IPartModel part, IPartView view, IWin32Window owner,
                                       string studyId, int n, bool ask = true) {
            var doc = Bind(part, view, owner);
            var run = Studies.Runs(doc, studyId, false).FirstOrDefault(x => x.N == n);
            if (run == null) return "no such run";

            // still moving? Say so, and do nothing: never delete a run
            // that is about to (or still could) write its results.
            string? status = null;
            // A missing job folder, a missing job.json or unreadable JSON leaves the status null,
            // and that counts as not moving.
            try {
                using var st = JsonDocument.Parse(File.ReadAllText(
                    Path.Combine(run.JobFolder ?? "", "job.json")));
                if (st.RootElement.TryGetProperty("status", out var sv)) status = sv.GetString();
            } catch { }
            // Only these four statuses hold the delete back. Any other value lets it go on.
            if (status is "queued" or "running" or "meshing" or "solving") {
                if (ask) Ui.Notice("delete run", run.Label + " is still " +
                    (status == "queued" ? "waiting to start" : "running") + ": stop it first (5 Run › Stop), then delete it.", true, Ui.Owner);
                // Refused the same way when ask is false. Only the notice is skipped.
                return "still " + status;
            }
            // The stored time is read as UTC and shown in local time, as in " of 7 Mar 09:30". A
            // value that cannot be parsed leaves the text empty.
            string submitted = DateTime.TryParse(run.Submitted, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
                ? " of " + when.ToLocalTime().ToString("d MMM HH:mm") : "";

            // Which of the run's folders this program made.
            var (ownedRun, ownedJob) = AddInServer.OwnFolders(doc, run.JobFolder, run.RunFolder);
            bool resultsOurs = ownedRun;
            bool jobOurs = ownedJob;
            bool runThere = !string.IsNullOrEmpty(run.RunFolder) && Directory.Exists(run.RunFolder);
            bool jobThere = !string.IsNullOrEmpty(run.JobFolder) && Directory.Exists(run.JobFolder);
            // Folders are there, but none of them is ours: the run only
            // comes off the list and its files stay.
            bool foreign = (runThere || jobThere)
                && !(resultsOurs && runThere)
                && !(jobOurs && jobThere);

            // The small copy Solo keeps in the project folder: when it is
            // what the run's record points at, it stays where it is.
            string? dir = Studies.All(doc).FirstOrDefault(x => x.Id == studyId)?.Dir;
            string? copy = SoloRunCopies.ExistingCopy(doc, dir, run);
            // The record's results folder is the copy, and the job folder is either gone or is the
            // same copy.
            bool copyOurs = copy != null
                && string.Equals(run.RunFolder, copy, StringComparison.OrdinalIgnoreCase)
                && (!jobThere || string.Equals(run.JobFolder, copy, StringComparison.OrdinalIgnoreCase));
            string copyLine = copy == null || copyOurs ? ""
                : " Its small copy in the project folder stays where it is, no longer listed:\n" + copy + "\n";
            // The path is shown only when the results folder exists and is not the copy itself.
            string resLine = runThere && !string.Equals(run.RunFolder, copy, StringComparison.OrdinalIgnoreCase)
                ? ":\n" + run.RunFolder + "\n" : ".";
            string q = copyOurs
                ? $"Take {run.Label}{submitted} off this study's list?\n\nIts results here are the small copy in the project folder; it stays where it is:\n{copy}\nThe study's set-up, its mesh and the other runs stay, and keep their numbers."
                : foreign
                ? $"Take {run.Label}{submitted} off this study's list?\n\nNothing says that this project made its results, so they stay where they are{resLine}{copyLine} The study's set-up, its mesh and the other runs stay, and keep their numbers."
                : $"Delete {run.Label}{submitted}?\n\nIts results (numbers, pictures, 3D data) go to the Recycle Bin, where you can restore them.{copyLine} The study's set-up, its mesh and the other runs stay, and keep their numbers.";

            // When a path line ends the text, the next sentence would start with a space after the
            // newline. This Replace removes that space.
            if (ask && !Ui.Confirm("delete run", q.Replace("\n The study", "\nThe study"),
                    foreign || copyOurs ? "Take it off the list" : "Delete run", "Keep", Ui.Owner)) return "kept";

            // A failure to close does not stop the delete.
            try { PostWindow.CloseCurrent(); } catch { }

            // The numbers stay spent even once this record goes: a name is never reused.
            int keepN = Studies.NextRunNumber(doc, studyId) - 1;
            // The removal is one undoable edit, but it leaves a saved part still marked as saved.
            var removed = KeepSaved(part, () => Tx(part, "delete run", () => {
                var r = Studies.RemoveRun(doc, run.JobFolder!);
                // So a new run is never numbered what this one had.
                Studies.KeepRunNumber(doc, studyId, keepN);
                SoloRunCopies.TakenOff(part, dir, run.RunFolder);
                return r;
            }));

            // Only folders we made ourselves go to the bin; anything else
            // is off the list but stays on disk.
            var sentBack = new List<string>();
            bool onDisk = false;
            // Each folder is checked against its own root. When the results folder and the job
            // folder are the same path, it is handled once.
            foreach (var (target, root) in new[] {
                    (resultsOurs ? run.RunFolder : null, SoloPaths.Under("Results")),
                    (jobOurs ? run.JobFolder : null, SoloPaths.Jobs) }
                .Where(x => !string.IsNullOrEmpty(x.Item1))
                .GroupBy(x => x.Item1!, StringComparer.OrdinalIgnoreCase).Select(g => g.First())) {
                // A folder already gone is skipped without a word.
                if (!Directory.Exists(target)) continue;
                try {
                    string? why = RecycleRefusal(target!, root);
                    if (why != null) {
                        Log.Write($"delete run: {target}: kept ({why})");
                        // A network or removable drive has no Recycle Bin:
                        // the folder stays, and the user is told.
                        if (why == NoBin) sentBack.Add(target!);
                        continue;
                    }
                    // Links inside are taken out first, so their targets
                    // never go with the folder.
                    UnlinkInside(target!);
                    if (!RecycleBin.Send(target!)) {
                        Log.Write("delete run: " + target + ": not moved to the Recycle Bin");
                        sentBack.Add(target!); onDisk = true;
                    }
                } catch (Exception x) {
                    Log.Write("delete run: " + target + ": " + x.Message);
                    sentBack.Add(target!); onDisk = true;
                }
            }
            // With ask false, nothing is shown. The folders left behind appear only in the log.
            if (sentBack.Count > 0 && ask) Ui.Notice(
                "delete run", $"{run.Label} is off the study's list. Its results stay where they are: they could not go to the Recycle Bin{(onDisk ? "" : " (a network or removable drive has none)")}, and we do not delete them for good:\n{string.Join("\n", sentBack)}\nDelete the folder yourself if you no longer need it.", true, Ui.Owner);

            // Forgotten only when the job folder was ours and is now gone.
            if (jobOurs && !Directory.Exists(run.JobFolder))
                Job.Forget(run.JobFolder!);
            Log.Write($"deleted {run.Label} of study {studyId} ({Path.GetFileName(run.JobFolder ?? "")})");
            Raise(part);
            // The folders are handled either way. The result reports only whether the record was
            // found.
            return removed == null ? "not found" : "deleted";
        }


        /// <summary>
        /// The faces a context-menu command is to act on: the current
        /// selection, or — if the right click was on a face not yet in it —
        /// that face only, which then becomes the selection.
        /// </summary>
        public static List<string> MenuFaces(IPartModel part, string face) {
            // A null selection counts as empty.
            var sel = (part.Selection ?? new List<string>()).ToList();
            if (sel.Contains(face)) return sel;
            // A right click outside the selection replaces the selection rather than adding to it.
            part.SetSelection(new[] { face });
            return new List<string> { face };
        }

        /// <summary>
        /// The right-click menu the model window shows on a face: set the
        /// boundary, plus the quick setters. No window opens until a row is
        /// clicked.
        /// </summary>
        public static List<RowMenuItem> FaceMenu(IPartModel part, IPartView view, IWin32Window owner, string face) {
            var faces = MenuFaces(part, face);
            // The label's count stops at 99: 150 faces read "Set boundary for 99 faces…".
            int many = Math.Min(faces.Count, 99);

            // A face of the fluid itself is offered only none, outlet and
            // wall.
            bool fluidFace = FluidOfFlowInside(part, view, owner, faces);

            var items = new List<RowMenuItem> {
                new RowMenuItem {
                    Label = many <= 1 ? "Set boundary…" : $"Set boundary for {many} faces…",
                    Tip = many <= 1 ? "Give the selected faces a boundary type"
                                    : "Give the selected faces a boundary type in one go",
                    Do = () => SetBoundary(part, view, owner, faces) }
            };
            foreach (var qt in QuickTypes) {
                var role = qt.Item1; var label = qt.Item2;
                // On a fluid face, every quick type but none, outlet and wall is left out.
                if (fluidFace && role != Role.None && role != Role.Outlet
                              && role != Role.Wall) continue;
                items.Add(new RowMenuItem {
                    Label = label,
                    Tip = (role == Role.None || role == Role.Outlet ? "Make the selected faces " + Roles.Info(role).Label.ToLower() + "s and type the value"
                                                                    : "Make the selected faces " + Roles.Info(role).Label)
                          + ". " + (role switch
                              {
                                  Role.Outlet => "Opens the editor with Outlet set: type the pressure.",
                                  Role.Inlet => "Opens the editor with Inlet set: type the velocity or flow rate.",
                                  _ => "Applied at once; each face keeps its own line.",
                              }),
                    Do = () => QuickBoundary(part, view, owner, role, faces) });
            }
            return items;
        }

        /// <summary>
        /// True when the study is an internal flow and one of these faces
        /// belongs to its fluid. An unreadable study offers all types.
        /// </summary>
        private static bool FluidOfFlowInside(IPartModel part, IPartView view,
                                              IWin32Window owner, List<string> faces) {
            try {
                var doc = Bind(part, view, owner);
                var s = Study.Analyse(doc);
                if (s == null || s.Type != FlowType.Internal || s.Fluid == null) return false;
                var keys = new HashSet<int>();
                // Faces are matched by TransientKey, not by id.
                foreach (var f in s.Fluid.Faces) keys.Add(f.TransientKey);
                return faces.Select(doc.FaceById).Any(f => f != null && keys.Contains(f.TransientKey));
            } catch (Exception e) {
                Log.Write("face menu: the study could not be read (" + e.Message + "); all types offered");
                // Returning false here is what offers all types.
                return false;
            }
        }

        /// <summary>
        /// Opens the one Boundaries window on the first face right-clicked,
        /// and (for several faces) switches it into multi mode with those
        /// faces.
        /// </summary>
        public static BoundaryWindow? SetBoundary(IPartModel part, IPartView view, IWin32Window owner,
                                                 List<string> faces) {
            // An empty list opens on no face. The result is null when no window opens.
            var w = (BoundaryWindow)OpenBoundaries(part, view, owner, null, faces.FirstOrDefault());
            if (w == null) return null;
            if (faces.Count > 1) {
                var doc = Bind(part, view, owner);
                // Ids that match no face are dropped.
                var fs = faces.Select(doc.FaceById).Where(f => f != null).ToList();
                // The switch into multi mode waits until the window is ready.
                w.WhenReady(() => w.SetMultiFaces(fs));
            }
            return w;
        }

        /// <summary>
        /// The quick setters, reached by right-clicking faces. None and
        /// outlet open the editor with that type preset; every other type
        /// is written to the faces at once.
        /// </summary>
        public static void QuickBoundary(IPartModel part, IPartView view, IWin32Window owner, Role role, List<string> faceIds) {
            if (SoloChoice.Refused(part, view, owner, "set boundary")) return;
            var doc = Bind(part, view, owner);
            // Ids that match no face are dropped. With none left, the notice is shown and nothing
            // changes.
            var faces = faceIds.Select(doc.FaceById).Where(f => f != null).ToList();
            if (faces.Count == 0) { Ui.Notice("set boundary", "Select one or more faces first (Ctrl+click adds more).", false, Ui.Owner); return; }

            if (role is Role.None or Role.Outlet) {
                // No preset to simply apply (none / outlet): open the editor
                // on the faces, and preselect the role once the window is up;
                // the user types the value.
                string? key = KeyForFace(doc, faces[0]);
                // A face that already has a row opens on that row. Otherwise the window opens on
                // the face id.
                var w = (BoundaryWindow)OpenBoundaries(part, view, owner, key, key == null ? faces[0].Id : null);
                if (w == null) return;
                // Deferred until the window has built its controls.
                w.WhenReady(() => {
                    try {
                        if (faces.Count > 1) w.SetMultiFaces(faces);
                        if (!w.PresetType(role)) Log.Write($"quick {role}: the editor has no such type here");
                    } catch (Exception e) { Log.Write($"quick {role}: " + e.Message); }
                });
                return;
            }

            // A preset does not depend on the window: write every face's tag first, then
            // close any open editor so it cannot save its own stale per-face values back
            // (which would wipe the preset); the next open reads the preset.
            var info = Roles.Info(role);
            // The edit is labelled, for example, "Wall: 3 faces" or "Wall: 1 face".
            Tx(part, $"{info.Label}: {faces.Count} face{(faces.Count > 1 ? "s" : "")}", () => {
                foreach (var f in faces) {
                    var t = new Roles.Tag { Role = role, Value = info.Default };
                    // A wall preset keeps the roughness a rough face already
                    // has: switching the type must not silently take it away.
                    if (role == Role.Wall) {
                        var cur = Roles.Read(f);
                        // Only a face whose current tag is rough passes on Ks and its preset.
                        // Otherwise the preset's defaults stand.
                        if (cur != null && cur.IsRough) { t.Ks = cur.Ks; t.KsPreset = cur.KsPreset; }
                    }
                    Roles.Write(f, t);
                    // Each face gets a group of its own, so it keeps its own line instead of
                    // joining one row with the others.
                    Roles.SetGroup(f, Roles.NewGroupId());
                }
                return 0;
            });
            try { var open = BoundaryWindow.Current; if (open != null && !open.IsDisposed) open.Close(); } catch { }
            Raise(part);
        }

        /// <summary>
        /// The 3D pane asks: which boundaries row is this face's?
        /// Null when the part is not a study, or the face matches no boundary.
        /// </summary>
        public static string? KeyForFace(Calsavel.CadShape.PartDocument doc, Calsavel.CadShape.Face f) {
            try {
                // A null face, a part with no study, or any failure below gives null.
                if (f == null || !Studies.HasAny(doc)) return null;
                var rows = BoundaryRows(doc);
                string id = f.Id; string body = f.Parent.Name;
                // A boundary row holding the face first, then its body's
                // own row, then any row holding it.
                var r = rows.FirstOrDefault(x => x.Kind != "body" && x.Faces.Any(t => t.Id == id))
                        ?? rows.FirstOrDefault(x => x.Kind == "body" && x.Body?.Name == body)
                        ?? rows.FirstOrDefault(x => x.Faces.Any(t => t.Id == id));
                return r?.Key;
            } catch { return null; }
        }

        /// <summary>The overload by id, for callers that only have the id.</summary>
        public static string? KeyForFace(IPartModel part, string faceId) {
            var doc = Bind(part, null, null);
            return KeyForFace(doc, doc.FaceById(faceId));
        }

        /// <summary>
        /// A row was picked in this window: select its faces in the
        /// 3D pane, so the two stay telling the same story. Returns the
        /// row's faces, or null when it is no boundary row.
        /// </summary>
        public static List<string>? RowSelected(IPartModel part, IPartView view, string treeKey) {
            string? bkey = BoundaryOfRow(treeKey);
            if (part == null || bkey == null) return null;
            var doc = Bind(part, view, null);
            var b = BoundaryRows(doc).FirstOrDefault(r => r.Key == bkey);
            if (b == null) return null;
            var ids = b.Faces.Select(f => f.Id).ToList();
            if (view != null) view.ShowSelection(ids);
            // An open editor follows the row.
            var ed = BoundaryWindow.Current;
            // Unlike EditorToRow, this is skipped while the editor has SoloTellingTree set.
            if (ed != null && !ed.IsDisposed && ed.Visible && !ed.SoloTellingTree && ed.SoloEditing) ed.ShowKey(bkey);
            return ids;
        }

        /// <summary>
        /// Shows the picked row in the Boundaries editor when it is open
        /// and editing. Silent on failure: this runs from the tree's change
        /// events.
        /// </summary>
        public static void EditorToRow(IPartModel part, string? treeKey) {
            string? bkey = BoundaryOfRow(treeKey);
            if (part == null || bkey == null) return;
            try {
                var ed = BoundaryWindow.Current;
                if (ed != null && !ed.IsDisposed && ed.Visible && ed.SoloEditing) ed.ShowKey(bkey);
            } catch (Exception x) { Log.Write("editor to the face's row: " + x.Message); }
        }

        /// <summary>
        /// The boundary row (study-qualified) for a face picked in Boundaries'
        /// own 3D view, or null.
        /// </summary>
        public static string? RowForFace(IPartModel part, string faceId) {
            if (part == null || part.ActiveStudyId == null || faceId == null) return null;
            var doc = Bind(part, null, null);
            if (!Studies.HasAny(doc)) return null;
            return RowOf(BoundaryRows(doc), part.ActiveStudyId, faceId);
        }

        /// <summary>
        /// Finds a face's row among an already collected survey.
        /// </summary>
        private static string? RowOf(List<BRow> rows, string sid, string faceId) {
            // Body rows are matched only through their own face list, not by body name as in
            // KeyForFace.
            var r = rows.FirstOrDefault(x => x.Kind != "body" && x.Faces.Any(t => t.Id == faceId))
                    ?? rows.FirstOrDefault(x => x.Faces.Any(t => t.Id == faceId));
            // The key is study-qualified: study "s1" and row "k" give "s1:bnd:k".
            return r == null ? null : sid + ":bnd:" + r.Key;
        }

        /// <summary>
        /// The boundary rows that hold given faces, each row once. One
        /// survey of the model serves them all.
        /// </summary>
        public static List<string> RowsForFaces(IPartModel part, IEnumerable<string> faceIds) {
            if (part?.ActiveStudyId == null || faceIds == null) return new List<string>();
            var doc = Bind(part, null, null);
            if (!Studies.HasAny(doc)) return new List<string>();
            var rows = BoundaryRows(doc);
            // Faces that match no row are dropped, and faces sharing a row give it once.
            return faceIds.Select(f => RowOf(rows, part.ActiveStudyId, f))
                .Where(k => k != null).Cast<string>().Distinct().ToList();
        }

        // Raised when a part changes: the pane repaints and open windows update.
        public static event Action<IPartModel>? Changed;

        /// <summary>
        /// Any other kind of part throws here, before anything is bound.
        /// </summary>
        private static StepPartModel Sp(IPartModel part)
            => part as StepPartModel
               ?? throw new ArgumentException("Calsavel's windows need a part read by the geometry server.");

        /// <summary>
        /// Records which part this command belongs to, so the console window and the
        /// toolbar buttons (which have no call of their own) still work.
        /// </summary>
        private static PartDocument Bind(IPartModel part, IPartView? view, IWin32Window? owner) {
            var sp = Sp(part);

            // This runs on every bound call. The latest part wins.
            Ui.PartOf = () => part;
            SoloAi.HookFinder(part);
            if (view != null) PartViews.Set(part, view);      // the 3D pane a plant pick scrolls into view
            // A call with no owner keeps the previous one.
            if (owner != null) Ui.Owner = owner;               // every dialogue anchors here
            return sp.Doc;
        }

        /// <summary>After a change: the view repaints, and listeners are told.</summary>
        internal static void Raise(IPartModel part) {
            // Each step has its own catch, so a failed repaint still tells the listeners.
            try { Colours(part); } catch (Exception e) { Log.Write("colours: " + e.Message); }
            try { Changed?.Invoke(part); } catch (Exception e) { Log.Write("changed: " + e.Message); }
        }

        /// <summary>
        /// Runs a change as one edit of the part, so it can be undone.
        /// </summary>
        private static T Tx<T>(IPartModel part, string label, Func<T> f) {
            // The edit scope closes even when f throws.
            using (part.Edit(label)) return f();
        }

        /// <summary>
        /// Runs a change that leaves a part with no unsaved changes still
        /// marked as saved.
        /// </summary>
        private static T KeepSaved<T>(IPartModel part, Func<T> f) {
            bool wasSaved = !part.Dirty;
            T result = f();
            // A part that was already dirty stays dirty. If f throws, the flag is not reset.
            if (wasSaved) part.Dirty = false;
            return result;
        }

        /// <summary>
        /// Logs a failed set-up check with its innermost cause, and shows
        /// the error once.
        /// </summary>
        internal static void CheckFailed(string what, Exception e) {
            while (e is AggregateException a && a.InnerException != null) e = a.InnerException;
            Log.Write(what + ": the set-up check failed: " + e);
            Ui.ErrorOnce("Calsavel CFD hit an error:\n\n" + e.Message, "Calsavel CFD " + SoloInstall.Version);
        }

        /// <summary>True while a set-up check runs: the command is then
        /// not run, instead of overlapping it.</summary>
        private static bool Busy(string what) {
            // True means the caller skips its command.
            if (!Work.Active) return false;
            Log.Write("a command came while the set-up was checked: not run (" + what + ")");
            return true;
        }

        /// <summary>
        /// Shows the part's tag colours and veils in its 3D pane.
        /// </summary>
        public static void Colours(IPartModel part) {
            var v = PartViews.Of(part);
            // A part with no pane shown has nothing to colour.
            if (v == null) return;
            v.ShowTagLooks(ShellState.ColoursOf(part));
            v.ShowVeils(ShellState.VeilsOf(part));
        }
    }
}
