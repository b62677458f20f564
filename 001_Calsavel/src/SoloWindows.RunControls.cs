/*
 * Handles the follow-up actions on a part's runs: continuing a result for longer or as a transient
 * run, starting a fresh run on a chosen mesh level, checking the mesh with one or three extra
 * steady runs, discarding a run and deleting a study. HookQuality sets PostWindow.Act and
 * Assumptions.OpenStep, so an action string and job folder sent from the result window reach
 * QualityAction, which dispatches to the matching routine. Each routine binds the part to its
 * document and reads the study and sim settings. It asks the user, then submits jobs inside
 * KeepSaved and Tx. A Licence.Blocked exception from submission leads to RunPendingNav instead of
 * opening the run window. RunLonger and SwitchToTransient first pass RefusedFromCopy and
 * ContinuesSameSetup, which compare the source run's recorded job.json and geometry hash with the
 * part as it is now.
 */
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The standalone part's run controls.</summary>
public static partial class SoloWindows
{
    // "Run longer": the run continues from the result's flow instead of starting the same
    // cycle again.

    static void RunLonger(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string? fromJob,
        bool? settleChosen = null)
    {
        // Both checks run before any dialog, so a refused continuation never shows the settle
        // question.
        var doc = Bind(part, view, owner);
        if (SoloRunCopies.RefusedFromCopy(doc, fromJob, "Run longer")) return;
        if (!ContinuesSameSetup(doc, fromJob, "Run longer")) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        // When settling is not offered, sim is left as read and is not written back inside the
        // transaction below.
        var offered = SoloRunTime.SettleOffered(study, sim);
        if (offered)
        {
            // A caller that has already asked, as QualityAction does, passes its answer and this
            // dialog is skipped. A null from the dialog means the user cancelled.
            settleChosen ??= Ui.RunLongerSettle(sim.SettleAir, sim.Iterations, owner);
            if (settleChosen == null) return;   // cancelled: nothing on the part changed
            sim.SettleAir = settleChosen == true;
            // For example, with settling chosen and 1500 iterations, the run gets 3000. A value
            // already above 3000, such as 5000, is kept.
            if (sim.SettleAir && sim.Iterations < 3000) sim.Iterations = 3000;   // its premise
        }
        // The run continues the same chain's mesh - possibly a finer level than the level
        // the flow would select fresh from the coarser measurement.
        var level = MeshLevelOf(fromJob) ?? SoloMemory.Level(doc, study, sim);
        // The estimate is built before the transaction from the same study, settings and level
        // that are submitted.
        var est = Job.Make(study, sim, level);
        try
        {
            KeepSaved(part, () => Tx(part, "run longer", () =>
            {
                // the setting is remembered
                if (offered) Store.WriteSim(doc, sim);
                // Only the last folder name of fromJob is passed. Path.GetFileName gives null when
                // fromJob is null.
                return Job.Submit(doc, study, sim, Steps.AllGoals(study), est, false,
                    Path.GetFileName(fromJob));
            }));
        }
        catch (Licence.Blocked) { Raise(part); RunPendingNav(part, view, owner); return; }
        // Reached only when submission did not throw Licence.Blocked. That case raises the part
        // and goes to RunPendingNav instead.
        OpenRunStatus(part, view, owner);
        Raise(part);
    }

    /// <summary>Nothing has drifted out from under a job whose payload is the previous run's
    /// own solution. Returns true when it is safe to continue.</summary>
    static bool ContinuesSameSetup(PartDocument doc, string? fromJob, string what)
    {
        try
        {
            // Both sides are reduced to their last folder name, with trailing slashes removed, and
            // compared ignoring case. For example, a fromJob ending in job7\ gives the key job7,
            // which matches a listed folder ending in JOB7. A null fromJob gives an empty key.
            var key = Path.GetFileName((fromJob ?? "").TrimEnd('\\', '/'));
            var run = Studies.Runs(doc, null).FirstOrDefault(x =>
                string.Equals(Path.GetFileName((x.JobFolder ?? "").TrimEnd('\\', '/')),
                    key, StringComparison.OrdinalIgnoreCase));
            if (run == null || run.GeometryHash == null) return true;   // nothing to judge by
            // The set-up is judged on the values the run actually used (its own job.json), the
            // same way its geometry is. A job that can't be judged by (an unreadable job.json,
            // or one predating a field of it) keeps the geometry-only check.
            SimSettings? runSim = null;
            ResultsWanted? runGoals = null;
            try
            {
                // A missing property throws from GetProperty, and a value of the wrong kind throws
                // from GetBoolean, GetInt32 or GetDouble. Either lands in the catch below. Since
                // both sections are fetched before anything is built, a missing results_wanted
                // leaves runSim null too.
                using var jj = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.JobFolder!, "job.json")));
                var sim = jj.RootElement.GetProperty("simulate");
                var goals = jj.RootElement.GetProperty("results_wanted");
                runSim = new SimSettings
                {
                    Transient = sim.GetProperty("transient").GetBoolean(),
                    Iterations = sim.GetProperty("iterations").GetInt32(),
                    EndTime = sim.GetProperty("end_time_s").GetDouble(),
                };
                // If a goals field fails here, runSim is already set and runGoals stays null, so
                // SameSetupBut is then called with null goals.
                runGoals = new ResultsWanted
                {
                    Forces = goals.GetProperty("forces").GetBoolean(),
                    PressureDrop = goals.GetProperty("pressure_drop").GetBoolean(),
                    Pictures = goals.GetProperty("pictures").GetBoolean(),
                    Video = goals.GetProperty("video").GetBoolean(),
                    Report = goals.GetProperty("report").GetBoolean(),
                };
            }
            catch (Exception e) { Log.Write("continue: the run's job.json: " + e.Message); }
            // Returning true here lets the continuation go ahead with no notice shown.
            if (runSim != null ? Steps.SameSetupBut(doc, run.GeometryHash, runSim, runGoals)
                    : Steps.SameSetup(doc, run.GeometryHash)) return true;
            // EarlierPart only picks the wording (a changed part or a changed set-up). Either way
            // the continuation is refused.
            var earlier = Steps.EarlierPart(doc, run);
            Ui.Notice(what,
                (earlier ? $"The part has changed since {run.Label} was made."
                         : $"The set-up has changed since {run.Label} was made (a boundary, a value, the fluid or the turbulence model).") + "\n\n" +
                what + " continues that run's own flow on its own mesh, so it cannot take the change: " +
                "it would give the old set-up's answer.\n\n" +
                "Start a new run in 5 Run instead: it uses the part as it is now.", false, Ui.Owner);
            Log.Write("continue refused: the set-up changed since " + key);
            return false;
        }
        catch (Exception e) { Log.Write("continue check: " + e.Message); return true; }   // never block on a check failure
    }

    /// <summary>
    /// Submits a transient continuation of fromJob after the same copy and set-up checks as
    /// RunLonger. Unlike RunLonger, it always writes the changed settings back to the part.
    /// </summary>
    public static void SwitchToTransient(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string? fromJob)
    {
        var doc = Bind(part, view, owner);
        if (SoloRunCopies.RefusedFromCopy(doc, fromJob, "A transient run from this result")) return;
        if (!ContinuesSameSetup(doc, fromJob, "A transient run from this result")) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        // Transient is set on the copy read from the part. It is stored only by the WriteSim
        // inside the transaction below.
        sim.Transient = true;
        string? note = null;
        if (study.Type == FlowType.Internal)
        {
            var pass = Job.FlowPassS(study);
            // The accepted window is 4 to 200 passes. With a pass time of 0.05 s, an end time of
            // 0.1 s (2 passes) or 12 s (240 passes) is replaced, while 1 s (20 passes) stays. When
            // the pass time is positive, an end time of zero or less is below 4 passes, and the
            // note reports it as none set.
            var was = sim.EndTime;
            // an end time far from the flow's own pass time is replaced by the suggested one
            if (sim.EndTime > 200 * pass || sim.EndTime < 4 * pass)
            {
                sim.EndTime = Job.SuggestedEndS(study);
                note = "Calsavel · transient run: we set the simulated time to " + Ui.S(sim.EndTime) +
                    " s, about 20 passes of the flow through the part, because " +
                    (was <= 0 ? "none was set." : Ui.S(was) + " s is " + (was > 200 * pass ? "more than 200" : "fewer than 4") + " passes.") +
                    " Change it in 5 Run.";
            }
        }
        // External flows never get a note, and their end time is used as read.
        if (note != null)
        {
            Log.Write(note);
            // Setting the status bar can throw. The note is already in the log, so the failure is
            // ignored.
            try { doc.App.StatusBarText = note; } catch { }
        }
        // The goals are all of the study's goals, not those the source run had.
        var goals = Steps.AllGoals(study);
        var level = MeshLevelOf(fromJob) ?? SoloMemory.Level(doc, study, sim);
        var est = Job.Make(study, sim, level);
        try
        {
            KeepSaved(part, () => Tx(part, "switch to transient", () =>
            {
                Store.WriteSim(doc, sim);
                return Job.Submit(doc, study, sim, goals, est, false, Path.GetFileName(fromJob));
            }));
        }
        catch (Licence.Blocked) { Raise(part); RunPendingNav(part, view, owner); return; }
        OpenRunStatus(part, view, owner);
        Raise(part);
    }

    /// <summary>
    /// Returns false only for an empty jobFolder. Otherwise the run is taken off the list and true
    /// is returned, whatever happened to its folders.
    /// </summary>
    public static bool DiscardRun(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string? jobFolder)
    {
        if (string.IsNullOrEmpty(jobFolder)) return false;
        var doc = Bind(part, view, owner);
        // which of the run's folders this project made, judged while the run is still listed
        (bool run, bool job)? owned = null;
        // Ownership is judged before removal, while the run is still listed. If this throws, owned
        // stays null and ownership is judged after removal from the removed entry's run folder.
        try
        {
            var found = Studies.Runs(doc, null).FirstOrDefault(x =>
                string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
            if (found != null) owned = AddInServer.OwnFolders(doc, jobFolder, found.RunFolder);
        }
        catch { }
        // RemoveRun returns the removed entry or null. TakenOff is told of its run folder under
        // the active study's directory.
        var removed = KeepSaved(part, () => Tx(part, "discard results", () =>
        {
            var r = Studies.RemoveRun(doc, jobFolder);
            if (r != null) SoloRunCopies.TakenOff(part, Studies.Active(doc)?.Dir, r.RunFolder);
            return r;
        }));
        // For example, a result of (true, false) deletes the run folder and keeps the job folder.
        var (ownRun, ownJob) = owned ?? AddInServer.OwnFolders(doc, jobFolder, removed?.RunFolder);
        // A folder that is not owned appears as null in the array and is skipped, like a missing
        // folder. A failed delete is logged and the loop goes on.
        foreach (var dir in new[] { ownRun ? removed?.RunFolder : null, ownJob ? jobFolder : null })
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            try { Directory.Delete(dir, true); }
            catch (Exception e) { Log.Write("discard: " + dir + ": " + e.Message); }
        }
        // Job.Forget runs only when the job folder was this project's and is now gone, so after a
        // failed delete the job stays known.
        if (ownJob && !Directory.Exists(jobFolder)) Job.Forget(jobFolder);
        // A run folder not made by this project that still exists is reported, since the study
        // list no longer shows it.
        if (!ownRun && !string.IsNullOrEmpty(removed?.RunFolder) && Directory.Exists(removed.RunFolder))
        {
            Log.Write("discard: left in place (not this project's): " + removed.RunFolder + (ownJob ? "" : " " + jobFolder));
            Ui.Notice("discard results",
                "The run is off this study's list now. Its results were left where they are, because nothing says that this project made them:\n" +
                removed.RunFolder, true, Ui.Owner);
        }
        Log.Write("discarded run " + Path.GetFileName(jobFolder));
        Raise(part);
        return true;
    }

    /// <summary>
    /// While runLive is set, every action is turned away with a notice, before any lookup.
    /// </summary>
    static void QualityAction(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string action, string job)
    {
        var doc = Bind(part, view, owner);
        if (runLive)
        {
            Ui.Notice("note", "Available when the current run has ended.", true, null);
            return;
        }
        // Only these four actions get the copy check. run_standard, run_fine and verify reach
        // their code without it. An action string not handled in the switch does nothing.
        var what = action switch
        {
            "run_longer" => "Run longer",
            "transient" => "A transient run from this result",
            "check_mesh" => "Check the mesh",
            "verify_finer" => "Check on a finer mesh",
            _ => null,
        };
        if (what != null && SoloRunCopies.RefusedFromCopy(doc, job, what)) return;
        var study = Study.Analyse(doc);
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        switch (action)
        {
            case "run_longer":
                // When settling is offered, the choice is made here and passed on, so RunLonger
                // does not ask again. Otherwise a plain confirmation is asked.
                if (SoloRunTime.SettleOffered(study, sim))
                {
                    var chosen = Ui.RunLongerSettle(sim.SettleAir, sim.Iterations, owner);
                    if (chosen == null) return;
                    // The result window is closed only after the user has agreed.
                    PostWindow.CloseCurrent();
                    RunLonger(part, view, owner, job, chosen);
                    return;
                }
                if (!Ui.Confirm("run longer", "Continue this run from its result for another full run length?",
                        "Run longer", "Not now", null)) return;
                PostWindow.CloseCurrent();
                RunLonger(part, view, owner, job);
                return;
            case "run_standard":
            case "run_fine":
            {
                var level = action == "run_fine" ? "Fine" : "Standard";
                var est = Job.Make(study, sim, level);
                if (!Ui.Confirm("run on the " + level + " mesh",
                        $"Start a full run on the {level} mesh? About {Fmt.Sig4(est.Cells / 1e6)} M cells, ~{Fmt.Dur(est.Minutes)} on this PC. This run stays as it is, for comparing.",
                        "Run " + level, "Not now", null)) return;
                PostWindow.CloseCurrent();
                // The level is stored and the mesh step is marked confirmed in a transaction of
                // its own, before the run's. So they stay stored even if submission is then
                // blocked.
                KeepSaved(part, () => Tx(part, "mesh level", () =>
                {
                    Store.WriteMeshLevel(doc, level);
                    Store.Confirm(doc, "mesh", true);
                    return 0;
                }));
                try
                {
                    // No source job is passed, unlike RunLonger and SwitchToTransient, and the
                    // estimate comes from the named level rather than the shown run's mesh.
                    KeepSaved(part, () => Tx(part, "run", () =>
                        Job.Submit(doc, study, sim, Steps.AllGoals(study), est, false, null)));
                }
                catch (Licence.Blocked) { Raise(part); RunPendingNav(part, view, owner); return; }
                OpenRunStatus(part, view, owner);
                Raise(part);
                return;
            }
            case "transient":
                if (!Ui.Confirm("continue as transient",
                        "Start a transient run from this result (same mesh, its flow as the start)? A transient run takes typically 5–20× as long; the run window shows its estimate.",
                        "Start transient", "Not now", null)) return;
                PostWindow.CloseCurrent();
                SwitchToTransient(part, view, owner, job);
                return;
            case "verify":
                Verify(part, view, owner, job);
                return;
            case "check_mesh":
                MeshCheck(part, view, owner, job, false);
                return;
            case "verify_finer":
                MeshCheck(part, view, owner, job, true);
                return;
        }
    }

    /// <summary>
    /// Queues three steady runs whose target cell counts are the base divided by 2.5, the base
    /// itself, and the base times 2.5.
    /// </summary>
    static void Verify(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string fromJob)
    {
        var doc = Bind(part, view, owner);
        var study = Study.Analyse(doc);
        // An incomplete study or a transient setting stops here, before any file is read.
        if (!study.Ok) { RefuseIncomplete(part, doc, "verify", study); return; }
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        if (sim.Transient)
        {
            Ui.Notice("verify", "Verify ×3 is for steady runs (a transient run's swing is the flow itself).", false, null);
            return;
        }
        // the run's own mesh size: its summary, else its job's estimate, else the level's target
        long cells = 0;
        // A missing or unreadable summary, or a mesh_cells that is not a number, leaves cells at
        // 0, and the job's estimate is tried next.
        try
        {
            using var summary = JsonDocument.Parse(File.ReadAllText(SoloRunCopies.Res(fromJob, "summary.json")));
            if (summary.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                cells = mc.GetInt64();
        }
        catch { }
        if (cells <= 0)
        {
            try
            {
                using var jj = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "job.json")));
                cells = jj.RootElement.GetProperty("estimate").GetProperty("cells").GetInt64();
            }
            catch { }
        }
        // The last fallback is the target cell count of the level SoloMemory picks for this study.
        if (cells <= 0) cells = Job.TargetCells(SoloMemory.Level(doc, study, sim));
        // This keeps the finest target within MaxCells. With a MaxCells of 10 000 000, any base
        // above 4 000 000 becomes 4 000 000, so the finer target is exactly the limit.
        if (cells * 2.5 > Job.MaxCells) cells = (long)(Job.MaxCells / 2.5);
        // A base whose coarse mesh would fall under 20 000 cells (a base under 50 000) is raised
        // to 50 000, giving a coarse target of 20 000.
        if (cells / 2.5 < 20000) cells = 50000;
        // LevelFor maps each target to a level. The estimates are made from those levels, so their
        // cell counts can differ from the targets.
        var levels = new[] { Job.LevelFor((long)(cells / 2.5)), Job.LevelFor(cells), Job.LevelFor((long)(cells * 2.5)) };
        var vsim = VerifySim(sim);
        var ests = levels.Select(l => Job.Make(study, vsim, l)).ToList();
        // RefuseFiner is given the largest of the three estimates. Its callback starts a single
        // coarser MeshCheck instead.
        if (SoloFreeCells.RefuseFiner("Verify ×3", ests.Max(x => x.Cells), true,
                () => MeshCheck(part, view, owner, fromJob, false), owner)) return;
        var minutes = ests.Sum(x => x.Minutes);
        if (!Ui.Confirm("verify ×3",
                $"Verify the result on three meshes: ~{string.Join(" · ~", ests.Select(x => Fmt.Sig4(x.Cells / 1000d) + " k"))} cells, one after the other, about {Fmt.Dur(minutes)} in all (each stops when converged within ±0.5 %)." +
                Environment.NewLine + Environment.NewLine +
                "When the last is done, every key result gets its mesh uncertainty beside the convergence band, e.g. 161.8 N ± 0.3 % (convergence) ± 1.8 % (mesh). This run stays as it is.",
                "Start the three runs", "Not now", null)) return;
        PostWindow.CloseCurrent();
        // The set id is "v" followed by the UTC time to the second. All three submissions carry
        // it, with index 1 to 3 of 3.
        var set = "v" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        try
        {
            // Memory is prepared once, for the estimate with the highest MemGB.
            SoloMemory.BeforeRun(doc, study, vsim, ests.OrderByDescending(x => x.MemGB).First(), false, false);
            for (int n = 0; n < 3; n++)
            {
                // k is a fresh variable on each pass, so the closure captures that pass's index
                // and estimate.
                int k = n;
                var est = ests[k];
                KeepSaved(part, () => Tx(part, "verify ×3", () =>
                    Job.Submit(doc, study, vsim, Steps.AllGoals(study), est, false, null,
                        new { set, index = k + 1, of = 3, cells = est.Cells })));
            }
        }
        catch (Licence.Blocked) { Raise(part); RunPendingNav(part, view, owner); return; }
        OpenRunStatus(part, view, owner);
        Tick(part);
        Raise(part);
    }

    /// <summary>
    /// Adds one steady run to a mesh check based on fromJob: a coarser one when finer is false, a
    /// finer one when it is true.
    /// </summary>
    static void MeshCheck(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string fromJob, bool finer)
    {
        var doc = Bind(part, view, owner);
        var study = Study.Analyse(doc);
        if (!study.Ok) { RefuseIncomplete(part, doc, "check the mesh", study); return; }
        var sim = Store.ReadSim(doc) ?? new SimSettings();
        if (sim.Transient)
        {
            Ui.Notice("check the mesh", "The mesh check is for steady runs (a transient run's swing is the flow itself).", false, null);
            return;
        }
        // a run that is itself part of a mesh check keeps its set and its base run
        string? set = null;
        // By default the base is fromJob's own folder name. A job that already belongs to a set
        // carries its set id, and possibly its base name, in job.json's verify object.
        var baseJob = Path.GetFileName(fromJob.TrimEnd(Path.DirectorySeparatorChar));
        long cells = 0;
        try
        {
            using var jj = JsonDocument.Parse(File.ReadAllText(Path.Combine(fromJob, "job.json")));
            if (jj.RootElement.TryGetProperty("verify", out var verify) && verify.ValueKind == JsonValueKind.Object)
            {
                set = verify.GetProperty("set").GetString();
                if (verify.TryGetProperty("base", out var b) && b.ValueKind == JsonValueKind.String)
                    baseJob = b.GetString();
            }
        }
        catch { }
        // The base run is looked for beside fromJob, in the same parent folder. Its summary gives
        // the cell count the step is measured from.
        var baseDir = Path.Combine(Path.GetDirectoryName(fromJob.TrimEnd(Path.DirectorySeparatorChar))!, baseJob!);
        try
        {
            using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(baseDir, "results", "summary.json")));
            if (summary.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                cells = mc.GetInt64();
        }
        catch { }
        if (cells <= 0) cells = Job.TargetCells(SoloMemory.Level(doc, study, sim));
        // For example, a base of 1 000 000 cells gives a finer target of 2 500 000, capped at
        // MaxCells, or a coarser target of 400 000. The coarser target never drops below 20 000.
        var target = finer ? (long)Math.Min((double)Job.MaxCells, cells * 2.5) : (long)Math.Max(20000d, cells / 2.5);
        var vsim = VerifySim(sim);
        var est = Job.Make(study, vsim, Job.LevelFor(target));
        // Only the finer run is checked against the free-cell limit, and it is given no coarser
        // fallback.
        if (finer && SoloFreeCells.RefuseFiner("Check on a finer mesh", est.Cells, false, null, owner)) return;
        var text = finer
            ? $"Complete the mesh check with one finer mesh: ~{Fmt.Sig4(est.Cells / 1000d)} k cells, about {Fmt.Dur(est.Minutes)}. With three meshes the result's mesh uncertainty is measured, not assumed."
            : $"Check the mesh with one coarser run: ~{Fmt.Sig4(est.Cells / 1000d)} k cells (this run ~{Fmt.Sig4(cells / 1000d)} k), about {Fmt.Dur(est.Minutes)}. Comparing the two shows how much the cell size still moves the result; this run stays as it is.";
        if (!Ui.Confirm("check the mesh", text, finer ? "Run the finer mesh" : "Run the coarser mesh", "Not now", null)) return;
        PostWindow.CloseCurrent();
        // A new set id, starting with "m", is made only when fromJob was not already in a set.
        set ??= "m" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        try
        {
            // The coarser run is index 2 of 2 and the finer run index 3 of 3. Both name the base
            // job.
            KeepSaved(part, () => Tx(part, "check the mesh", () =>
                Job.Submit(doc, study, vsim, Steps.AllGoals(study), est, false, null,
                    new { set, index = finer ? 3 : 2, of = finer ? 3 : 2, cells = est.Cells, @base = baseJob })));
        }
        catch (Licence.Blocked) { Raise(part); RunPendingNav(part, view, owner); return; }
        OpenRunStatus(part, view, owner);
        Tick(part);
        Raise(part);
    }

    /// <summary>
    /// Forces a steady run with at least 1500 iterations and a stop tolerance of 0.005. For
    /// example, 800 iterations become 1500, and 3000 stay 3000. Any SimSettings field not listed
    /// here, such as SettleAir, keeps its default.
    /// </summary>
    internal static SimSettings VerifySim(SimSettings sim) => new SimSettings
    {
        Transient = false,
        Iterations = Math.Max(sim.Iterations, 1500),
        EndTime = sim.EndTime,
        Turbulence = sim.Turbulence,
        StopTol = 0.005,
        RefArea = sim.RefArea,
        Layers = sim.Layers,
        YPlus = sim.YPlus,
    };

    /// <summary>
    /// Uses the part's view from PartViews and no owner window.
    /// </summary>
    internal static void HookQualityFor(IPartModel part) => HookQuality(part, PartViews.Of(part), null);

    /// <summary>
    /// Both handlers catch and log every exception, so a failing action never throws back into the
    /// window that raised it.
    /// </summary>
    static void HookQuality(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner)
    {
        PostWindow.Act = (action, job) =>
        {
            try { QualityAction(part, view, owner, action, job); }
            catch (Exception e) { Log.Write("study quality: " + e.Message); }
        };
        Assumptions.OpenStep = n =>
        {
            try { OpenStep(n, part, view, owner); }
            catch (Exception e) { Log.Write("assumption link: " + e.Message); }
        };
    }

    /// <summary>
    /// Returns false when the id is unknown, when a run of the study is live, or when the user
    /// keeps the study. Otherwise it returns true.
    /// </summary>
    public static bool DeleteStudy(IPartModel part, IPartView view, System.Windows.Forms.IWin32Window? owner, string id, bool ask = true)
    {
        var doc = Bind(part, view, owner);
        var st = Studies.All(doc).FirstOrDefault(x => x.Id == id);
        if (st == null) return false;
        var onlyStudy = Studies.All(doc).Count <= 1;
        // RunState is read from each run's job folder. Only the first live run is named in the
        // notice.
        var live = Studies.Runs(doc, id).Where(r => RunState.Read(r.JobFolder).Live).ToList();
        if (live.Count > 0)
        {
            Ui.Notice("delete study",
                $"\"{st.Name}\" has a run in progress ({live[0].Label}). Stop it in the run window first, then delete the study.", true, null);
            return false;
        }
        var folders = OwnFoldersOf(doc, id);
        var resultsText = folders.results.Count == 0 ? "" :
            "\n\nIts results are deleted too:\n" + string.Join("\n", folders.results.Take(3)) +
            (folders.results.Count > 3 ? $"\n(+{folders.results.Count - 3} more)" : "");
        var boxes = OwnedAirBoxes(doc, id);
        // Only the first box is named, though every box in the list is removed below.
        var boxText = boxes.Count == 0 ? "" : " Its air box \"" + boxes[0].Name + "\" is deleted too.";
        // The copies' folders are listed once each, compared ignoring case. They are mentioned
        // only and are not deleted.
        var copies = Studies.Runs(doc, id)
            .Select(r => SoloRunCopies.ExistingCopy(doc, st.Dir, r))
            .Where(c => c != null)
            .Select(c => Path.GetDirectoryName(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var copiesText = copies.Count == 0 ? "" :
            "\n\nIts runs' small copies in the project folder stay where they are, no longer listed:\n" + string.Join("\n", copies);
        // Run folders are gathered while the runs are still listed, for the TakenOff calls after
        // Studies.Delete.
        var offRuns = Studies.Runs(doc, id).Select(r => r.RunFolder).Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (ask)
        {
            if (!Ui.Confirm("delete study",
                    $"Delete the study \"{st.Name}\"? Its settings are removed from the part.{boxText}{resultsText}{copiesText}" +
                    (onlyStudy ? "\n\nIt is the part's only study: the study tree stays empty until you start a new study." : ""),
                    "Delete study", "Keep", null)) return false;
        }
        // Closing either window can throw, and that does not stop the deletion.
        try { PostWindow.CloseCurrent(); } catch { }
        try { MeshViewerWindow.CloseCurrent(); } catch { }
        // The set holds the study's job folders plus its mesh job, so the run window is hidden
        // when it shows any of them.
        var jobs = Studies.Runs(doc, id).Select(r => r.JobFolder)
            .Append(Store.ReadMeshJobOf(doc, id).Item1)
            .Where(j => j != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (runWindow != null && runWindow.Visible)
            {
                // && binds tighter than ||, so the window is hidden when this is the active study,
                // or when its folder is one of this study's jobs.
                if (Studies.ActiveId(doc) == id || runWindow.Folder != null && jobs.Contains(runWindow.Folder))
                    runWindow.Hide();
            }
        }
        catch { }
        // A failing air box removal is logged and the other boxes still go, since the study is
        // already deleted by then.
        KeepSaved(part, () => Tx(part, "delete study", () =>
        {
            Studies.Delete(doc, id);
            foreach (var run in offRuns) SoloRunCopies.TakenOff(part, st.Dir, run);
            foreach (var box in boxes)
            {
                try
                {
                    var name = box.Name;
                    Sp(part).RemoveDerived(box.Id);
                    doc.Forget(box.Id);
                    Log.Write("air box: '" + name + "' deleted with its study");
                }
                catch (Exception e) { Log.Write("air box: delete: " + e.Message); }
            }
            return 0;
        }));
        // Folders are deleted after the transaction, once the study is off the part.
        DeleteOwnFolders(folders);
        // & evaluates both sides and gives the same result as && here. The boundary-type question
        // comes only when the user was asked and this was the only study.
        if (ask & onlyStudy)
        {
            // A null summary skips the question and leaves the faces as they are.
            var roles = Roles.Summary(doc, (Func<SurfaceBody, bool>?)null);
            if (roles != null && Ui.Choice("delete study",
                    "Also remove the boundary types on the part's faces (" + roles + ")? Otherwise a new study starts with them.",
                    "Remove them", "Keep them"))
            {
                KeepSaved(part, () => Tx(part, "remove boundary types", () =>
                {
                    Roles.ClearAll(doc, (Func<SurfaceBody, bool>?)null);
                    return 0;
                }));
            }
        }
        Raise(part);
        return true;
    }

    /// <summary>
    /// These are air boxes whose role in this study is Fluid and for which AirBox.UsedBy returns an
    /// empty list. These are the boxes deleted with the study.
    /// </summary>
    static List<SurfaceBody> OwnedAirBoxes(PartDocument doc, string id) =>
        AirBox.All(doc)
            .Where(b => Store.RoleIn(b, id) == BodyRole.Fluid && AirBox.UsedBy(doc, b, id).Count == 0)
            .ToList();
}
