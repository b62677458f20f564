using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>
    /// 0.1.22, milestone 2: the Calsavel windows, opened as native Solo panels. Each opener binds to the
    /// saved part (SoloBase.Ensure enforces that), calls the form's launcher, and writes only what the
    /// editor returned OK on: Solo raises part.Changed only on save, so a Cancel writes nothing.
    /// </summary>
    public static partial class SoloWindows
    {
        // 0.2.39, milestone 5: the set-up check in full, shared by the run, the mesh and Generate mesh.
        // The Part review's Objects rows open the faces to review.
        private static CheckReport PartCheck(PartDocument doc, Study study, System.Collections.Generic.List<SurfaceBody> bodies, IPartView view = null)
        {
            // Bodies in study.Excluded are left out of the check. Any drawn issue fails the report
            // on its own, and in that case the repair search never runs.
            var drawn = Steps.PartIssues(bodies.Except(study.Excluded).ToList(), study.Type);
            // one line of the check: its text, and whether it stops the study
            static CheckItem CheckLine(string text, bool problem) => new CheckItem(text, "", "", problem);
            string note = "The part is in " + UnitName(doc.Part.FileUnit) +
                "; Calsavel converts it, so the results are right whatever the part's units.";
            if (drawn.Count > 0)
                return new CheckReport(false, drawn.Select(i => CheckLine(i, true)).ToList(), note, null);
            List<Repairs.Finding> found;
            // If the repair search throws, the error is logged and treated as no findings, so the
            // report still passes.
            try { found = Repairs.Find(doc.App, doc, study); }
            catch (Exception ex) { Log.Write("part check: " + ex.Message); found = new List<Repairs.Finding>(); }
            // Distinct keeps a face named by several findings to one highlight entry.
            var lit = found.SelectMany(fd => fd.Faces).Select(f => f.Id).Distinct().ToList();
            var items = found.Select(fd => CheckLine(fd.Message, false)).Concat(
                doc.Part.Notices.Select(n => CheckLine(n.Text, false))).ToList();
            // The toggle exists only when there are faces to light and a view to light them in;
            // otherwise the report carries null.
            Func<bool, bool> enable = lit.Count > 0 && view != null ? on =>
            {
                // Turning the toggle off passes an empty list, which clears the highlight. The
                // result is true only while faces are lit. A highlight failure is logged and reads
                // as off.
                try { view?.Highlight(on && lit.Count > 0 ? lit : new List<string>()); return on && lit.Count > 0 && view != null; }
                catch (Exception ex) { Log.Write("part check highlight: " + ex.Message); return false; }
            } : (Func<bool, bool>)null;
            return new CheckReport(true, items, note, enable);
        }

        // The plain phrase the check speaks the unit in, from the part's own unit (mm, cm, in, ft, mil).
        private static string UnitName(string u)
        {
            switch ((u ?? "").ToLowerInvariant())
            {
                case "mm": return "millimetres";
                case "cm": return "centimetres";
                case "m": return "metres";
                case "in": return "inches";
                case "ft": return "feet";
                case "mil": return "mils";
                case "um": return "microns";
                default: return (u ?? "").ToLowerInvariant() + "s";
            }
        }

        // 0.1.43: from 0.1.41's measurement. A step's opener built the part's faces itself (Bind), then
        // built the editor on top, every time. Now Bind hands them back: the part's full map is made
        // once, when the part is bound, and each step builds its editor from it.
        public static System.Windows.Forms.Form OpenBoundaries(IPartModel part, IPartView view, IWin32Window owner,
                                                               string rowKey = null, string faceId = null)
        {
            if (SoloChoice.Refused(part, view, owner, "2 Boundaries")) return null;
            // 0.2.45: this call wears its own cover while the window is not up yet.
            var step = System.Diagnostics.Stopwatch.StartNew();
            // TotalFitMs is a running total, so the difference taken later is this open's layout
            // share.
            long a0 = PanelNarrow.TotalFitMs;
            var doc = Bind(part, view, owner);
            var face = faceId != null ? doc.FaceById(faceId) : null;
            long bind = step.ElapsedMilliseconds;
            // The busy cover is shown only when no boundary window is alive; a reused window gets
            // no cover.
            bool first = BoundaryWindow.Current == null || BoundaryWindow.Current.IsDisposed;
            var f = first ? SoloBusy.Show(doc, "opening 2 Boundaries…") : null;
            try
            {
                var w = BoundaryWindow.Open(doc.App, doc, () => Raise(part), face, rowKey,
                    key => ShowRowInTree(part, key),
                    n => OpenStep(n, part, view, owner));
                // The cover closes when the window is ready or when it is disposed, whichever
                // happens first.
                if (f != null) { w.WhenReady(f.Dispose); w.Disposed += (s, e) => f.Dispose(); }
                long all = step.ElapsedMilliseconds;
                long fit = PanelNarrow.TotalFitMs - a0;
                Log.Write($"editor open: {all} ms: {fit} ms the editor's layout (its form, size and place, PanelNarrow), " +
                    $"{bind} ms finding the part and the face, {Math.Max(0L, all - fit - bind)} ms building and filling the editor (its rows from the part's faces and the study: the part's share)");
                return w;
            }
            catch { f?.Dispose(); throw; }
        }

        /// <summary>0.2.82: raised to show a boundary row in the plug-in's structure tree, with the part
        /// and the row's key.</summary>
        public static event Action<IPartModel, string> RowShown;

        private static void ShowRowInTree(IPartModel part, string rowKey)
        {
            // With no key, no part or no active study, nothing is raised. The event key has the
            // form "<study>:bnd:<row>".
            if (string.IsNullOrEmpty(rowKey) || part == null || part.ActiveStudyId == null) return;
            // A subscriber's exception is logged, not passed back to the caller.
            try { RowShown?.Invoke(part, part.ActiveStudyId + ":bnd:" + rowKey); }
            catch (Exception ex) { Log.Write("row shown: " + ex.Message); }
        }

        /// <summary>3 Fluid &amp; flow: the fluid and the flow, the patches wearing the story's words.</summary>
        public static bool OpenFluid(IPartModel part, IPartView view, IWin32Window owner)
        {
            if (SoloChoice.Refused(part, view, owner, "3 Fluid & flow")) return false;
            var doc = Bind(part, view, owner);
            var study = Study.Analyse(doc);
            var pre = Job.Fluid(study);
            // The flag is cleared before the dialog, so a yes left over from an earlier open
            // cannot start a heat study.
            SoloIntent.HeatAsked = false;
            FlowSettings flow; SimSettings sim;
            bool ok;
            using (SoloSwitch.Expect("3 Fluid & flow", "3 Fluid & flow"))
                ok = FluidDialog.Show(Store.ReadFlow(doc) ?? study.Flow, pre.medium, pre.rho, pre.nu, pre.tempC, Store.ReadSim(doc), study, out flow, out sim);
            if (!ok)
            {
                // The choice named a heat the part has no colour for, and yes was chosen to add
                // one: HeatAsked flags the yes, so a No changes nothing.
                if (SoloIntent.HeatAsked) { SoloIntent.HeatAsked = false; HeatStudyFromFluid(part, view, owner); }
                return false;
            }
            // Flow, sim, the derived fluid boundaries and the confirmation go in one transaction,
            // written only after OK.
            KeepSaved(part, () => Tx(part, "fluid and flow", () =>
            {
                Store.WriteFlow(doc, flow);
                Store.WriteSim(doc, sim);
                Job.FluidFromInlets(doc);          // the heat boundaries and gravity the fluid wears
                Store.Confirm(doc, "fluid", true);
                return 0;
            }));
            Raise(part);
            return true;
        }

        public static System.Windows.Forms.Form OpenMesh(IPartModel part, IPartView view, IWin32Window owner)
        {
            if (SoloChoice.Refused(part, view, owner, "4 Mesh")) return null;                 // 0.2.32
            var doc = Bind(part, view, owner);
            // 0.2.44: the same cover around the level opener's first work, its per-level
            // estimates on the part's faces.
            using (SoloBusy.Show(doc, "opening 4 Mesh: counting the cells from the part's faces…"))
                return MeshWindow.Open(doc, MeshHost(part, view, owner, doc));
        }

        /// <summary>
        /// The refusal offered when a step opens on an incomplete setup: one dialog that lays out
        /// what is not set or not right; its fix switches the study to flow around a part.
        /// </summary>
        internal static bool RefuseIncomplete(IPartModel part, PartDocument doc, string title, Study study)
        {
            var fix = SoloRefusal.Of(study, SwitchFix(part, doc));
            return Ui.Refuse(title, fix, null);
        }

        internal static System.Action SwitchFix(IPartModel part, PartDocument doc) =>
            () => { KeepSaved(part, () => Tx(part, "flow around a part", () =>
            {
                SoloRefusal.SwitchToAround(part, doc);
                return 0;
            })); Raise(part); };

        /// <summary>The mesh form's host: one part's cell counts, mesh, rounded edges, run-length rows,
        /// and the per-body refine at each level's own copy. The first estimate makes the part's faces
        /// (0.2.11), on the model's view.</summary>
        private static MeshWindow.Host MeshHost(IPartModel part, IPartView view, IWin32Window owner, PartDocument doc)
        {
            return new MeshWindow.Host
            {
                Keep = level =>
                {
                    KeepSaved(part, () => Tx(part, "mesh", () =>
                    {
                        Store.WriteMeshLevel(doc, SoloMemory.KeepLevel(doc, level));
                        Store.Confirm(doc, "mesh", true);
                        return 0;
                    }));
                    Raise(part);
                },
                // 0.2.17: the rounded flag written on its own, for an occurrence switch before Generate mesh.
                KeepRounded = (level, on) =>
                {
                    // The flag is written only when it differs, so repeating the same switch opens
                    // no transaction.
                    if (Store.ReadRounded(doc, level) != on)
                        KeepSaved(part, () => Tx(part, "mesh", () => { Store.WriteRounded(doc, level, on); return 0; }));
                },
                KeepMore = (layers, yPlus, refine) => {
                    var sim = Store.ReadSim(doc) ?? new SimSettings();
                    // Only bodies whose refine differs from the stored value are kept, and a body
                    // with no tag counts as 1. A null or empty map writes no body tags.
                    var bodies = (refine ?? new Dictionary<SurfaceBody, int>())
                        .Where(kv => (Store.ReadBody(kv.Key)?.RefineLevels ?? 1) != kv.Value).ToList();
                    // When nothing changed, this returns before any transaction, so the part is
                    // not marked changed.
                    if (sim.Layers == layers && Math.Abs(sim.YPlus - yPlus) < 1e-9 && bodies.Count == 0) return;
                    KeepSaved(part, () => Tx(part, "mesh", () =>
                        {
                            if (sim.Layers != layers || Math.Abs(sim.YPlus - yPlus) > 1e-9)
                            {
                                sim.Layers = layers;                    // the layers slider pair, "more cells" row
                                sim.YPlus = yPlus;                      // the target y+, its "more robust" row
                                Store.WriteSim(doc, sim);
                            }
                            foreach (var kv in bodies) { var t = Store.ReadBody(kv.Key) ?? new BodyTag(); t.RefineLevels = kv.Value; Store.WriteBody(kv.Key, t); }
                            return 0;
                        }));
                },
                CanGenerate = level =>
                {
                    // The licence is asked only when jobs would really be sent.
                    if (SendJobs && !SoloEngine.Gate()) return false;                // 0.2.85: the licence, before the check
                    // 0.2.86: the setup memory's refusal before the check, with the offer's level at this
                    // level's card when it opens.
                    try { var s0 = Study.Analyse(doc);
                        if (s0.Ok) { var ss = Store.ReadSim(doc) ?? new SimSettings();
                            if (SoloMemory.Refused(doc, s0, ss, Job.Make(s0, ss, level), onFinishedMesh: false, meshOnly: true, fixAt: lvl => { if (lvl != null) MeshWindow.Current?.SoloSetLevel(lvl); })) return false; } }
                    catch (Exception ex) { Log.Write("memory (generate mesh): " + ex.Message); }
                    // Keep the level the box shows before the check, so the check never opens a document.
                    KeepSaved(part, () => Tx(part, "mesh", () =>
                    {
                        Store.WriteMeshLevel(doc, SoloMemory.KeepLevel(doc, level));
                        Store.Confirm(doc, "mesh", true);
                        return 0;
                    }));
                    Raise(part);
                    var study = Study.Analyse(doc);
                    // The level is already kept above, so a refusal here still leaves the chosen
                    // level on the part.
                    if (!study.Ok) { RefuseIncomplete(part, doc, "generate mesh", study); return false; }
                    // Without SendJobs the check ends as false after keeping the level, so
                    // Generate is not reached through this gate.
                    if (!SendJobs)
                    {
                        Ui.Notice("generate mesh", "The mesh level is kept. This check sets the study up and sends no job.");     // 0.2.34
                        return false;
                    }
                    return true;
                },
                // Submit the mesh generation job: set-up check and granularity delta run in the
                // background, the engine launch on the main thread. The job's folder goes back.
                Generate = (level, listen) => {
                    string folder = null;
                    // 0.2.80: the level's card survives the reopen, so an internally set higher level
                    // stays chosen after the study is digested.
                    KeepSaved(part, () => Tx(part, "mesh", () =>
                    {
                        Store.WriteMeshLevel(doc, SoloMemory.KeepLevel(doc, level));
                        Store.Confirm(doc, "mesh", true);
                        return 0;
                    }));
                    Raise(part);
                    Study study = Study.Analyse(doc);
                    if (!study.Ok) { RefuseIncomplete(part, doc, "generate mesh", study); return null; }
                    if (!SendJobs)
                    {
                        Ui.Notice("generate mesh", "The mesh level is kept. This check sets the study up and sends no job.");     // 0.2.34
                        return null;
                    }
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // The check runs under Work.Run with listen. A cancel surfaces as
                        // Work.Canceled, and every failure path below raises the part so the kept
                        // level shows.
                        folder = Work.Run(listen, () => KeepSaved(part, () => Tx(part, "generate mesh",
                            () => Job.SubmitMesh(doc, study, level))));
                    }
                    catch (Licence.Blocked) { return null; }
                    catch (Work.Canceled) { Log.Write("generate mesh: the set-up check was cancelled; nothing was sent"); Raise(part); return null; }
                    catch (Exception ex) { CheckFailed("generate mesh", ex); Raise(part); return null; }
                    Log.Write($"generate mesh: set-up checked and sent in {sw.ElapsedMilliseconds} ms");
                    Raise(part);
                    Tick(part);                                // 0.2.24: the ticker meters the part time
                    return folder;
                },
                Cancel = f => CancelMeshJob(part, f),
                // 0.2.18: the mesh window is a pane of the shell; Next opens the run settings pane in the
                // host, Back the fluid step. The mesh form reads the model's view directly.
                Next = () => OpenStep(5, part, view, owner),
                Back = () => OpenStep(3, part, view, owner),
                Changed = () => Raise(part),
                ShowOnPart = f => MeshIn3D(part, view, owner, f),
                HideOnPart = () => { },
                Shown = () => false,
                // 0.2.78: one picture plus its verdict, the engine's own read of the mesh (MeshInspect):
                // Inspect draws and titles, Ended merges the verdict's line into wherever the part shows.
                Inspect = f => MeshIn3D(part, view, owner, f),
                Ended = (f, s) => MeshEnded(part, view, owner, f, s)
            };
        }

        /// <summary>The 3D tab opener: mesh.bin drawn as wireframe over the part's own edges, the part
        /// faces shaded. The up confirmation (a mesh-time choice) is read from the part; the part stays on
        /// its shown bodies, since the mesh viewer does not hide and show a body's faces.</summary>
        private static string MeshIn3D(IPartModel part, IPartView view, IWin32Window owner, string jobFolder)
        {
            if (jobFolder == null || !MeshView.Available(jobFolder)) return "This mesh has no 3D data: generate it again.";
            // 0.2.30: the part stays on its own bodies (the viewer frames the mesh bounds).
            string up = null;
            try { up = Study.Analyse(Bind(part, view, owner)).UpAxis; } catch (Exception ex) { Log.Write("mesh in 3D: " + ex.Message); }
            MeshViewerWindow.Open(jobFolder, up ?? "+Y");
            return null;
        }

        /// <summary>5 Run: preparation-time parameters, then live status. 0.2.36: the checks run either
        /// way, and an actual launch goes out only with SendJobs.</summary>
        public static bool OpenRun(IPartModel part, IPartView view, IWin32Window owner)
        {
            var doc = Bind(part, view, owner);
            Tick(part);                                // 0.2.24: the ticker meters the part time
            if (SoloChoice.Refused(part, view, owner, "5 Run")) return false;
            if (runLive) { OpenRunStatus(part, view, owner); return false; }

            var steps = Steps.Evaluate(doc);
            var need = steps.Take(3).Where(s => s.State == "bad" || s.State == "todo").ToList();      // 0.2.29: the checkbox paint
            // 0.2.59: the refusal pane's Open button jumps to the step that needs the attention.
            SoloRefusal.Short refusal = null;
            if (need.Count > 0) refusal = SoloRefusal.NotReady(Study.Analyse(doc), need, SwitchFix(part, doc),
                n => OpenStep(n, part, view, owner));
            if (need.Count > 0) {
                Ui.Refuse("not ready to run", refusal);                // 0.2.30: SolidWorks's modal stop sign
                return false;
            }

            var study = Study.Analyse(doc);
            // 0.2.32: the advisory faces, named and reachable before the run: the dialog lists them with a
            // Review button per finding; choosing a finding opens its faces in the boundary step and
            // cancels the run.
            var warnings = study.Issues.Where(i => !i.Blocking && i.Faces.Count > 0).ToList();
            if (warnings.Count > 0)
            {
                int pick = RunGate.Ask(warnings.Select(i => i.Message).ToList());
                // -1 cancels the run, and a pick of 0 or more opens that finding's first face,
                // which exists because warnings keep only findings with faces. Any other value
                // goes on to the run.
                if (pick == -1) return false;
                if (pick >= 0) { OpenBoundaries(part, view, owner, faceId: warnings[pick].Faces[0].Id); return false; }
            }
            var sim = Store.ReadSim(doc) ?? new SimSettings();
            var rw = Steps.AllGoals(study);                            // the 4 Setup tickboxes only pick the tabs
            var sug = steps.Where(s => s.State == "sug").Select(s => (string)($"{s.Number} {s.Title}")).ToList();
            var warns = study.Issues.Where(i => !i.Blocking && i.Message.Contains("surrounds the other bodies"))
                       .Select(i => i.Message).ToList();
            // The up axis and the kept custom direction, each with its own line before the run.
            var upLine = SoloUpConfirm.RunLine(study);
            if (upLine != null) warns.Add(upLine);
            var ann = SoloFlowDir.RunLine(study);
            if (ann != null) warns.Add(ann);                    // 0.2.73: the kept custom direction mismatch
            // Faces re-found after a change to the part are read from the second step's missing
            // list. They are accepted only once a run is sent (see below).
            var lost = steps[1].Missing.Where(m => m.Contains("in the last change to the part")).ToList();
            if (lost.Count > 0) warns.Add(string.Join(" ", lost) + " Tip: when the STEP file changes, Calsavel finds each tagged face again " +
                "by its size and place; a face that was split, merged or moved far must be set again.");
            // 0.2.93: the assumptions the meshing lesson named, with a Review button per note.
            var aIgn = new List<string>();
            try {
                var (beforeRun, aNote) = AssumptionsBefore.RunCheckLines(AssumptionsBefore.Of(doc));
                warns.AddRange(beforeRun);
                if (aNote != null) aIgn.Add(aNote);
            } catch (Exception ex) { Log.Write("assumptions before the run: " + ex.Message); }
            string keptLevel = SoloMemory.Level(doc, study, sim);
            var keptMesh = Steps.CurrentMesh(doc, keptLevel);
            (string Folder, long Cells, string Level, bool Stale)? kept =
                keptMesh.state == "other" ? (keptMesh.dir, keptMesh.cells, Steps.MeshLevelOf(doc), false)        // an older mesh kept anyway
              : keptMesh.state == "stale" && keptMesh.dir != null
                  ? (keptMesh.dir, keptMesh.cells, (string)null, true) : (ValueTuple<string, long, string, bool>?)null;   // 0.2.44: one run in progress
            // 0.2.88: the narrowest passage the mesh draws through, read on the kept mesh only; the
            // warning shows before the run (RunDialog's notes).
            if (keptMesh.state == "ok" && study.Type == FlowType.Internal
                && Job.PassageFew(keptMesh.dir) is var pas && pas.HasValue)
            {
                var (least, few) = pas.Value;
                double shown = least;
                try
                {
                    // This rounds the width to two significant figures for display. For example,
                    // least = 0.0123 gives floor(log10) = -2, so scale = 0.001 and 12.3 rounds to
                    // 12, giving 0.012. If the rounding throws, the unrounded width is shown.
                    double scale = Math.Pow(10, Math.Floor(Math.Log10(least)) - 1);
                    shown = Math.Round(least / scale) * scale;
                }
                catch { }
                string pass = Units.Show3(Q.SmallLength, shown, study.US);
                // Below one cell the wording is fixed. Otherwise the count is rounded with
                // Math.Round's default midpoint rule, so 1.4 shows "~1 cell", 2.6 shows "~3 cells"
                // and 2.5 shows "~2 cells".
                string n = few < 1 ? "less than 1 cell"
                    : "only ~" + Fmt.F(Math.Round(few), "0") + " cell" + (Math.Round(few) > 1 ? "s" : "");
                warns.Add($"The narrowest passage inside the part ({pass} wide) has {n} " +
                    $"across on this mesh. If the flow goes through it, the pressure drop comes out too low: " +
                    $"for a result to use, choose more cells first (4 Mesh); for a first look, run as it is.");
            }
            // 0.2.44: the disk's room, checked before the run window opens; on a disk read that failed
            // the check says nothing. 0.2.47: a transient run's estimate carries its time steps.
            try {
                // Counted cells are used when the kept mesh is current and non-empty; otherwise
                // the level's estimate is used. A failed disk read only logs.
                var roomWarn = Room.Warning(keptMesh.state == "ok" && keptMesh.cells > 0 ? keptMesh.cells : Job.Make(study, sim, keptLevel).Cells,
                    transient: sim?.Transient == true);
                if (roomWarn != null) warns.Add(roomWarn);
            } catch (Exception ex) { Log.Write("disk room: " + ex.Message); }
            // 0.2.84: what this run weighs against this computer's memory, the cells already counted
            // or estimated.
            try {
                var mEst = Job.Make(study, sim, keptLevel);
                // The estimate is corrected by the counted cells before it is weighed against
                // memory.
                if (keptMesh.state == "ok" && keptMesh.cells > 0) SoloCells.OnMesh(mEst, keptMesh.cells);
                var memWarn = SoloMemory.Warning(mEst, keptMesh.state == "ok"); if (memWarn != null) warns.Add(memWarn);
            } catch (Exception ex) { Log.Write("memory: " + ex.Message); }
            // These are static dialog flags. They are reset before Show so values from an earlier
            // open cannot leak into this one.
            RunDialog.UseMeshLevel = null;
            RunDialog.SoloKept = false;                // 0.2.83: not read until a Save is pressed below
            Job.Estimate est;
            try {
                using (SoloSwitch.Expect("5 Run", "5 Run"))
                    est = RunDialog.Show(study, sim, keptLevel, sug, warns,
                        keptMesh.state == "ok" ? keptMesh.cells : 0L,
                        aIgn,
                        keptMesh.state == "ok" ? keptMesh.dir : null, kept);
            } finally { RunDialog.SoloKeep = null; }
            // Save (no estimate, but SoloKept set) writes the sim once and ends without a run.
            if (est == null && RunDialog.SoloKept)     // 0.2.83: Save: one Tx, the run length written once
            {
                RunDialog.SoloKept = false; KeepSaved(part, () => Tx(part, "run length", () => { Store.WriteSim(doc, sim); return 0; })); Raise(part); return false;
            }
            if (est == null)
            {
                string useLvl = RunDialog.UseMeshLevel;                               // 0.2.19: kept mesh only
                if (useLvl != null)
                {
                    // If the part was clean before this write, it is marked clean again
                    // afterwards. The run window then reopens on the newly kept level.
                    bool cleanKeep = !part.Dirty;              // the mesh tab's unsaved work stays the same kind
                    Tx(part, "use the finished mesh", () => { Store.WriteMeshLevel(doc, useLvl); Store.Confirm(doc, "mesh", true); return 0; });
                    if (cleanKeep) part.Dirty = false;
                    RunDialog.UseMeshLevel = null; Raise(part); return OpenRun(part, view, owner);    // 5 Run refreshed to the kept mesh
                }
            }
            if (est == null) return false;                 // Cancel (5 Run's own Close)
            // 0.2.63: the up axis is asked before the run; its fix opens the boundary tags' Top selection.
            if (!SoloUpConfirm.AskBeforeRun(doc, () => OpenBoundaries(part, view, owner, rowKey: "side:upaxis"), owner))
            {
                // A refused up axis still keeps the run length chosen in the dialog.
                KeepSaved(part, () => Tx(part, "run length", () => { Store.WriteSim(doc, sim); return 0; })); Raise(part); return false;
            }
            // 0.2.37: the chosen time stepper stays for every future run (the dialog only previewed it);
            // its card survives any refusal below, like the mesh level.
            KeepSaved(part, () => Tx(part, "run length", () => { Store.WriteSim(doc, sim); return 0; }));
            if (!SendJobs) {                            // the no-send middle step: 5 Run's checks run, nothing goes out
                Raise(part);
                Ui.Notice("5 Run", "The run's settings are kept. This check sets the study up and sends no job.");     // 0.2.34
                return true;
            }
            JobState job = null;
            // Everything sent so far is collected here so a failure or cancel can take all of it
            // back.
            var sent = new List<JobState>();            // every folder a check sent, for cancel's take-back
            try {
                // A STEP file carries no named dimensions, so the parameter study is refused.
                if (RunDialog.Param != null)
                {
                    Ui.Notice("Parameter study", "A STEP file carries no named dimensions, so a parameter study is not possible on it. Export each variant as its own STEP file.", false);
                    return false;
                }
                // The set-up check runs with the dialog retired and the dialog's measures kept. A sweep
                // sends one job per value, each after the first pointing at the first job's folder;
                // a refusal takes back what was sent.
                var ev = System.Diagnostics.Stopwatch.StartNew();
                if (!CheckCard.Run("5 Run", () =>
                {
                    double[] values = RunDialog.Sweep;
                    // A sweep needs at least two values; a single value is sent as one plain job.
                    if (values != null && values.Length >= 2)
                    {
                        // All points share an 8-character id cut from a GUID's "N" form.
                        string sweepId = Guid.NewGuid().ToString("N").Substring(0, 8);
                        string firstFolder = null;
                        for (int idx = 0; idx < values.Length; idx++)
                        {
                            // k and after are captured per pass. The first point gets a null
                            // after, and each later point gets the first point's folder name.
                            int k = idx;
                            string after = firstFolder;
                            var point = KeepSaved(part, () => Tx(part, "run", () =>
                                Job.Submit(doc, study, sim, rw, est, false, null, null, (sweepId, k, values.Length, values[k], values), after)));
                            sent.Add(point);
                            // Only the folder's last path part is passed on to later points.
                            if (firstFolder == null) firstFolder = Path.GetFileName(point.Folder);
                            if (job == null) job = point;
                        }
                        return;
                    }
                    job = KeepSaved(part, () => Tx(part, "run", () => Job.Submit(doc, study, sim, rw, est)));
                    sent.Add(job);
                })) { TakeBack(part, doc, sent); Raise(part); return false; }
                Log.Write($"run: set-up checked in {ev.ElapsedMilliseconds} ms");
            }
            catch (Licence.Blocked) { TakeBack(part, doc, sent); Raise(part); RunPendingNav(part, view, owner); return false; }    // 0.2.85
            catch (Exception ex) { TakeBack(part, doc, sent); CheckFailed("run", ex); Raise(part); return false; }
            if (lost.Count > 0) Lost.Accept(doc);            // 0.2.80: the re-found faces are accepted once the run is sent
            // 0.2.73: the passing checks' lines land in the job folder's ai-review.md.
            if (job != null)
                try { AiReview.Setup(job.Folder, study.Issues.Select(i => i.Message).Concat(warns).Concat(sug.Select(x => "suggested, not confirmed: " + x))); }
                catch (Exception ex) { Log.Write("ai checks: " + ex.Message); }
            Raise(part);
            OpenRunStatus(part, view, owner);
            Tick(part);                                // 0.2.24: the ticker meters the part time
            return job != null;
        }

        /// <summary>0.2.37: take_back for a cancelled check: each run folder the check sent is marked
        /// cancelled and its run removed from the part again.</summary>
        private static void TakeBack(IPartModel part, PartDocument doc, List<JobState> sent)
        {
            // Entries with no folder are skipped. Each step has its own try, so one folder's
            // failure does not stop the rest.
            foreach (var js in sent.Where(j => j?.Folder != null))
            {
                try { SoloRun.SetStatus(js.Folder, "cancelled", "The set-up check was cancelled before the job was sent."); } catch (Exception ex) { Log.Write("take back: " + ex.Message); }
                try { KeepSaved(part, () => Tx(part, "run cancelled", () => Studies.RemoveRun(doc, js.Folder))); } catch (Exception ex) { Log.Write("take back: " + ex.Message); }
                Log.Write("run: not sent (check cancelled or failed): " + js.Folder);
            }
            // The list is cleared, so a second take-back on it does nothing.
            sent.Clear();
        }

        /// <summary>Navigate to a step: the current one's window changes only when saved (0.2.24).</summary>
        public static void OpenStep(int step, IPartModel part, IPartView view, IWin32Window owner) { if (Busy("step " + step)) return; OpenStepOnly(step, part, view, owner); RunPendingNav(part, view, owner); }
    }
}
