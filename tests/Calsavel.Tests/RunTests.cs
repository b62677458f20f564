/*
 * Exercises meshing and running through SoloRun's job queue and RunState: facts write job folders,
 * tick the queue or the windows until RunState reads a wanted state, then check the status, the
 * job files and the windows' texts. Facts that open windows run inside OnOneThread, which disposes
 * every form and unbinds the part afterwards, and Shown hooks dialogs and toasts so they are
 * recorded and answered in place of being shown. The Queue helper writes bare queued job folders,
 * so the queue's order, cancel, status and progress rules are checked without a part. Dispose sets
 * CALSAVEL_STANDIN_SECONDS back to 1 and empties the queue, so a long job from one fact cannot
 * hold up the next.
 */
using System.Windows.Forms;
using System.Text.Json.Nodes;
using Calsavel.Geo;

namespace Calsavel.Tests;

/// <summary>
/// Jobs 13 (4 Mesh) and 14 (5 Run), and the queue they rest on: SoloRun's jobs through the engine's
/// stand-in, read back by RunState. The sign-up gate stays in force: the windows' own Generate/Run
/// end at it, and the job behind it is written the way Job.Submit writes it (SoloJob.Write: the
/// geometry reader's export_job).
/// </summary>
public class RunTests : IDisposable
{
    public RunTests()
    {
        TestEnv.Init();
        SoloRun.Reset();
        Ui.Owner = null;                                                        // no main window: the windows stand alone
    }

    public void Dispose()
    {
        // Two facts raise this variable to 30 s so a job can be stopped or cancelled; it is
        // process-wide and outlives the fact, so it is set to 1 here.
        Environment.SetEnvironmentVariable("CALSAVEL_STANDIN_SECONDS", "1");
        // The live run is killed before waiting jobs are cancelled and the queue is reset.
        SoloRun.KillLive(); SoloRun.CancelWaiting(); SoloRun.Reset();
        Ui.TestModal = null; Ui.TestToast = null;
    }

    /// The windows' work on the test's own thread, as on the program's one UI thread; every window is
    /// closed on it before the test ends.
    static void OnOneThread(Action body)
    {
        try { body(); }
        finally
        {
            // Copied to a list first, as disposing removes forms from OpenForms; DoEvents
            // afterwards lets messages the disposal posted run before the next fact.
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Application.DoEvents();
            Ui.PartOf = null; SoloAi.HookFinder(null);                          // what the windows bound to the part
        }
    }

    /// <summary>
    /// Ticks, then reads the job folder's state, every 100 ms until done accepts it or the seconds
    /// run out; the last state read is returned either way, so a timeout shows up in the caller's
    /// assertions.
    /// </summary>
    static RunState Until(string dir, Func<RunState, bool> done, Action? tick = null, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        RunState r;
        // With no tick given the queue's own Tick is used; window facts pass one that ticks the
        // part's windows.
        while (!done(r = RunState.Read(dir)) && DateTime.UtcNow < end) { (tick ?? SoloRun.Tick)(); Application.DoEvents(); Thread.Sleep(100); }
        return r;
    }

    /// The dialogs shown, each as "title: texts"; the 5 Run dialog is run, a stop/cancel question answered yes.
    static List<string> Shown()
    {
        var shown = new List<string>();
        Ui.TestToast = t => shown.Add("toast: " + t.Title);                      // no tray icon in tests
        Ui.TestModal = f =>
        {
            shown.Add(f.Text + ": " + Texts(f));
            // The 5 Run dialog is driven by invoking its run button through RunDialog.Test, and
            // the result that click left on the form is returned as the dialog's answer.
            if (f.Text.EndsWith("5 Run")) { Click(RunDialog.Test.run); return f.DialogResult; }
            // Stop and cancel questions get Yes; any other dialog, the sign-up gate included, gets
            // Cancel, so no job passes it.
            return f.Text.Contains("Stop") || f.Text.Contains("Cancel") ? DialogResult.Yes : DialogResult.Cancel;
        };
        return shown;
    }
    /// A click as the button gets it, shown or not (PerformClick needs a shown button).
    static void Click(Control b) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, new object[] { EventArgs.Empty });
    /// <summary>
    /// Every control's text, hidden ones too, joined with single spaces.
    /// </summary>
    static string Texts(Control c) => string.Join(" ", All(c).Select(x => x.Text));
    static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

    [Fact]
    public void MeshWindowGeneratesBehindTheGateAndItsJobRunsToTheMeshViewer() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var shown = Shown();
        var w = (MeshWindow)SoloWindows.OpenMesh(part);
        All(w).OfType<Button>().Single(b => b.Text == "Generate mesh").PerformClick();
        // Generate mesh ends at the cancelled sign-up dialog: the window stays on its settings
        // stage and nothing is queued.
        Assert.Contains(shown, s => s.Contains("sign up"));
        Assert.Equal("settings", w.Stage);
        Assert.Empty(SoloRun.Queued());

        // The job is written as it is once the gate lets it through, and the queue meshes it.
        var dir = TestEnv.WriteJob(part, meshOnly: true);
        var r = Until(dir, x => !x.Live);
        Assert.Equal("done", r.Status);
        Assert.True(r.IsMesh, "mesh " + r.Line);
        // On failure the message lists every file in the job folder.
        Assert.True(MeshView.Available(dir), string.Join(",", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)));
        w.Close();
        // A reopened window reads the finished mesh job back.
        w = (MeshWindow)SoloWindows.OpenMesh(part);
        Assert.Contains("Last mesh: Done · the mesh is ready", Texts(w));
        var inspect = All(w).OfType<Button>().Single(b => b.Text == "Inspect mesh");
        Assert.True(inspect.Enabled, "inspect");
        inspect.PerformClick();
        // Inspect mesh must leave exactly one mesh viewer window open.
        var viewer = Assert.Single(Application.OpenForms.Cast<Form>(), f => f is MeshViewerWindow);
        Assert.DoesNotContain("mesh data", Texts(viewer));                      // the cells are all there: the 3D view shows
    });

    [Fact]
    public void ARefinedModelInAFlowInsideAPartGoesToTheMeshWithItsLevels()
    {
        using var geo = TestEnv.Geo();
        // A compound of two boxes, a 100 x 20 x 20 one and a 10 x 10 x 10 one placed at x = 200,
        // opened as a part with two bodies.
        var part = (StepPartModel)SoloProject.OpenAsync(geo, TestEnv.Step("duct-and-pin",
            "Part.makeCompound([Part.makeBox(100,20,20), Part.makeBox(10,10,10,Vector(200,0,0))])")).GetAwaiter().GetResult().Part;
        var doc = part.Doc;
        Studies.Create(doc, "Duct", "");
        // An internal flow, with the first body below tagged as the fluid.
        Store.WriteFlow(doc, new FlowSettings { Type = FlowType.Internal });
        var bodies = Study.Bodies(doc).ToList();
        Store.WriteBody(bodies[0], new BodyTag { Role = BodyRole.Fluid });
        // The second body is kept out of the flow but refined two levels.
        Store.WriteBody(bodies[1], new BodyTag { Role = BodyRole.Excluded, Refine = true, RefineLevels = 2 });
        // Exported for mesh mode with one core and run 1; only the body list is checked.
        var study = StudyIO.Export(part, new StudyIO.Machine { Cores = 1, Run = 1, Mode = "mesh" });
        var pin = study["bodies"]!.AsArray().Single(b => (string)b!["body"]! == bodies[1].Id)!;
        // The export gives the excluded, refined body the role "refine" with its level count.
        Assert.Equal(("refine", 2), ((string)pin["role"]!, (int)pin["refine_levels"]!));
    }

    [Fact]
    public void RunDialogRunsIntoTheGateAndARunJobEndsDoneWithItsSummaryInTheRunWindow() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var shown = Shown();
        // OpenRun returns false: the 5 Run dialog is run first, then the sign-up gate is cancelled
        // and nothing is queued.
        Assert.False(SoloWindows.OpenRun(part, null, null));
        Assert.Contains("5 Run:", shown[0]);
        Assert.Contains(shown, s => s.Contains("sign up"));
        Assert.Empty(SoloRun.Queued());

        var dir = TestEnv.WriteJob(part, meshOnly: false);
        // The written job carries SoloFreeCells.CellCap under SoloFreeCells.JobKey.
        Assert.Equal(SoloFreeCells.CellCap, (long)JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "job.json")))![SoloFreeCells.JobKey]!);
        var (otherGeo, other) = TestEnv.Duct();                                 // the run window shown for another part first
        using var __ = otherGeo;
        SoloWindows.OpenRunStatus(other);
        var runWindow = SoloWindows.OpenRunStatus(part);
        // Waits for the job to end and the queue to hold nothing live, ticking the part's windows;
        // the extra Tick after it lets the windows take in the end.
        var r = Until(dir, x => !x.Live && SoloRun.Live == null, () => SoloWindows.Tick(part));
        SoloWindows.Tick(part);
        Assert.Equal("done", r.Status);
        Assert.NotNull(r.ConvGrade);
        // The end is announced both as the last notice and as a toast.
        Assert.Contains("run finished", SoloWindows.LastNotice?.title);
        Assert.Contains(shown, x => x.StartsWith("toast:") && x.EndsWith("run finished"));
        // After run windows were opened for two parts, a single run-status window is open.
        var w = Assert.Single(Application.OpenForms.Cast<Form>(), f => f.Text.Contains("run status"));
        Assert.Contains("Done", Texts(w));
        Assert.Contains("Pressure drop", Texts(w));                             // the summary, read into the window
        runWindow.OpenResults();                                               // its results: of this part's run
        Assert.DoesNotContain(shown, s => s.Contains("No run yet"));
        Assert.NotNull(PostWindow.Current);
    });

    [Fact]
    public void SweepPointsRunAtTheirShareOfTheSetInflowAndShowSideBySideInTheResults() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();                                       // inlet 2 m/s into 20 x 20 mm
        using var _ = geo;
        double[] shares = { 0.5, 1.5 };                                         // "50, 150" in the 5 Run dialog's sweep
        // Each point is written as point k of 2 in one sweep, with its share of the set inflow and
        // the full list of shares.
        var dirs = shares.Select((v, k) => TestEnv.WriteJob(part, false, ("ab12cd34", k, shares.Length, v, shares))).ToList();
        Assert.All(dirs, d => Assert.Equal("done", Until(d, x => !x.Live).Status));
        var drops = dirs.Select(d => JsonNode.Parse(File.ReadAllText(Path.Combine(d, "results", "summary.json")))!["pressure_drop"]!).ToList();
        // 2 m/s × 0.5 = 1 m/s and 2 m/s × 1.5 = 3 m/s.
        Assert.Equal(new[] { 1.0, 3.0 }, drops.Select(p => (double)p["velocity_m_s"]!));
        // Flow is speed times the 20 x 20 mm inlet: 1 m/s × 0.0004 m² = 0.0004 m³/s, 0.4 after
        // ×1000; rounding to six places removes floating-point noise before the exact compare.
        Assert.Equal(new[] { 0.4, 1.2 }, drops.Select(p => Math.Round((double)p["flow_m3_s"]! * 1000, 6)));
        SoloWindows.OpenPost(part, null, null, dirs[0]);                        // 6 Post-processing on the first point
        Application.DoEvents();
        // The parameter table names each point by its share as a percent, 50 and 150, as the first
        // word of rows 2 and 3.
        var table = PostWindow.ParamTest().Split('\n');
        Assert.Equal("Parameter study: Flow rate, 2 of 2 cases finished", table[0]);
        Assert.Equal(new[] { "50", "150" }, table.Skip(2).Take(2).Select(l => l.Split(' ')[0]));
    });

    [Fact]
    public void RunWindowShowsProgressStopsARunningJobAndCancelsAQueuedOneBeforeItStarts() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        Shown();
        Environment.SetEnvironmentVariable("CALSAVEL_STANDIN_SECONDS", "30");     // long enough to be stopped
        var a = TestEnv.WriteJob(part, meshOnly: false);
        SoloWindows.OpenRunStatus(part);
        var w = Application.OpenForms.Cast<Form>().Single(f => f.Text.Contains("run status"));
        void Tick() => SoloWindows.Tick(part);
        // Waits for the solver to report at least one iteration, then ticks once more so the
        // window shows it.
        var r = Until(a, x => x.Phase == "solving" && x.Iteration > 0, Tick);
        Tick();
        Assert.Contains("iteration", Texts(w));
        // Click reaches the button whether or not the form is shown; First takes the visible Stop
        // run button.
        Click(All(w).OfType<Button>().First(b => b.Text == "Stop run" && b.Visible));
        // Stopping is asked for through a stop file in the job folder.
        Assert.True(File.Exists(Path.Combine(a, "stop")));
        r = Until(a, x => !x.Live && SoloRun.Live == null, Tick);
        Assert.Equal("stopped", r.Status);
        // A stopped run ends before its last iteration.
        Assert.True(r.Iteration < r.Total, r.Line);

        // Hold keeps the queue from starting the next job, so b is still waiting when it is
        // cancelled.
        SoloRun.Hold = true;
        var b = TestEnv.WriteJob(part, meshOnly: false);
        // The tick lets the window show b as queued, with its Cancel run button.
        Tick();
        Click(All(w).OfType<Button>().First(x => x.Text == "Cancel run" && x.Visible));
        SoloRun.Hold = false;
        Tick();
        r = RunState.Read(b);
        Assert.Equal("cancelled", r.Status);
        // Cancelled before it started: no start time, nothing live, and job.json itself says
        // cancelled.
        Assert.Null(r.RunningUtc);
        Assert.Null(SoloRun.Live);
        Assert.Equal("cancelled", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(b, "job.json")))!["status"]);
    });

    [Fact]
    public void FreePlanCapsTheLevelAndRefusesAFinerMeshThatAPaidPlanRuns() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var shown = Shown();
        var doc = part.Doc; var st = Study.Analyse(doc); var sim = Store.ReadSim(doc) ?? new SimSettings();
        // The Standard level's cell count exceeds the free cap, which lets the two plans be told
        // apart.
        var big = Job.Make(st, sim, "Standard").Cells;
        Assert.True(big > SoloFreeCells.CellCap, big.ToString());
        try
        {
            SoloPlan.TestFree = true;
            // Under the free plan the level chosen for the document gives a job of 1 to CellCap
            // cells.
            Assert.InRange(Job.Make(st, sim, SoloMemory.Level(doc)).Cells, 1, SoloFreeCells.CellCap);
            // A mesh finer than the cap is refused, with a dialog offering the Full version.
            Assert.True(SoloFreeCells.RefuseFiner("Check on a finer mesh", big, false, null));
            Assert.Contains(shown, x => x.Contains("Full version"));
            SoloPlan.TestFree = false;
            Assert.Equal("Standard", SoloMemory.Level(doc));
            // Under a paid plan the level is Standard and the same finer mesh is allowed, with no
            // dialog beyond the one already recorded.
            Assert.False(SoloFreeCells.RefuseFiner("Check on a finer mesh", big, false, null));
            Assert.Single(shown);
        }
        finally { SoloPlan.TestFree = null; }
    });

    [Fact]
    public void MemoryIsTheMachinesAndARunItCannotHoldIsRefusedBeforeTheGate() => OnOneThread(() =>
    {
        // /proc/meminfo lines read as name, value and kB; splitting on spaces and colons keys each
        // value by its name, so MemTotal in kB / 1024² gives GiB.
        var kb = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(x => x[0], x => double.Parse(x[1]));
        // Equal to six decimal places.
        Assert.Equal(kb["MemTotal"] / (1024 * 1024), SoloMemory.RamGB, 6);
        Assert.Equal(kb["SwapTotal"] / (1024 * 1024), SoloMemory.PageGB, 6);

        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        var shown = Shown();
        var doc = part.Doc; var st = Study.Analyse(doc); var sim = Store.ReadSim(doc) ?? new SimSettings();
        try
        {
            SoloMemory.TestRamGB = 2; SoloMemory.TestPageGB = 0;              // nothing left beside Windows' share
            // Submit refuses before the gate: it throws Licence.Blocked after a single dialog
            // saying how much memory the run needs, and nothing is queued.
            Assert.Throws<Licence.Blocked>(() => Job.Submit(doc, st, sim, Steps.AllGoals(st), Job.Make(st, sim, "Draft")));
            Assert.Contains("needs about", Assert.Single(shown));
            Assert.Empty(SoloRun.Queued());
        }
        finally { SoloMemory.TestRamGB = SoloMemory.TestPageGB = null; }
    });

    // --- the queue, on job folders as export_job writes them ---

    static string Queue(string name, DateTime created)
    {
        // A job folder under SoloPaths.Jobs whose name gets a four-hex suffix, so repeated names
        // do not collide.
        var d = Path.Combine(SoloPaths.Jobs, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 4));
        Directory.CreateDirectory(d);
        // created_utc is written to the second, with T and Z as literal characters; the jobs in
        // the queue fact are a second apart so their order shows.
        File.WriteAllText(Path.Combine(d, "job.json"), "{\"status\":\"queued\",\"mode\":\"run\",\"created_utc\":\"" + created.ToString("yyyy-MM-ddTHH:mm:ssZ")
            + "\",\"flow_type\":\"Internal\",\"inlet_velocity_m_s\":2.0,\"estimate\":{\"cells\":8000,\"cell_m\":0.005}}");
        return d;
    }

    [Fact]
    public void QueueStartsTheOldestEvenAfterItsFolderChangedAndEndsACancelledOneUnstarted()
    {
        var now = DateTime.UtcNow;
        // Names run c, b, a, so name order is the reverse of creation order.
        var cancelled = Queue("c", now.AddSeconds(-3));
        var older = Queue("b", now.AddSeconds(-2));
        var newer = Queue("a", now.AddSeconds(-1));
        // A later write changes the older folder's time, so ordering by folder time would put it
        // last; the expected order follows created_utc.
        File.WriteAllText(Path.Combine(older, "note"), "a file written later into the older job");
        Assert.Equal(new[] { cancelled, older, newer }, SoloRun.Queued().Where(d => d == cancelled || d == older || d == newer));
        // A cancel file in the oldest job asks for it to end before it starts.
        File.WriteAllText(Path.Combine(cancelled, "cancel"), "x");

        // The first tick ends the cancelled job without starting it, so it writes no progress.
        SoloRun.Tick();
        Assert.Equal("cancelled", RunState.Read(cancelled).Status);
        Assert.False(File.Exists(Path.Combine(cancelled, "results", "progress.json")));
        // The second tick starts the next oldest; the newer job stays queued while it runs.
        SoloRun.Tick();
        Assert.Equal(older, SoloRun.Live?.JobDir);
        Assert.Equal("done", Until(older, x => !x.Live).Status);
        Assert.Equal("queued", RunState.Read(newer).Status);
    }

    [Fact]
    public void OutcomeIsJobJsonsStatusAndAFailureSaysWhy()
    {
        foreach (var status in new[] { "done", "stopped", "cancelled", "failed" })
        {
            var d = Queue(status, DateTime.UtcNow);
            // Each ending status set directly reads back as not live and with an end time.
            SoloRun.SetStatus(d, status, null);
            var r = RunState.Read(d);
            Assert.Equal(status, r.Status);
            Assert.False(r.Live);
            Assert.NotNull(r.EndedUtc);
        }
        var f = Queue("failed", DateTime.UtcNow);
        // The reason passed to SetStatus appears in the state's line.
        SoloRun.SetStatus(f, "failed", "The run could not start: no solver");
        Assert.Contains("no solver", RunState.Read(f).Line);
        var j = JsonNode.Parse(File.ReadAllText(Path.Combine(f, "job.json")))!;
        // A why field written into job.json afterwards reaches the line too.
        j["why"] = "the inlet face is gone";
        File.WriteAllText(Path.Combine(f, "job.json"), j.ToJsonString());
        Assert.Contains("the inlet face is gone", RunState.Read(f).Line);
    }

    [Fact]
    public void AHalfWrittenProgressFileLeavesTheRunRunningWithNoMadeUpProgress()
    {
        var d = Queue("p", DateTime.UtcNow);
        SoloRun.SetStatus(d, "running", null);
        Directory.CreateDirectory(Path.Combine(d, "results"));
        // A complete progress record gives the iteration line.
        var full = new JsonObject { ["phase"] = "solving", ["iteration"] = 12, ["total"] = 60, ["fraction"] = 0.2, ["eta_s"] = 30, ["updated_utc"] = DateTime.UtcNow.ToString("o") };
        var pf = Path.Combine(d, "results", "progress.json");
        File.WriteAllText(pf, full.ToJsonString());
        Assert.StartsWith("Running · iteration 12 of 60", RunState.Read(d).Line);
        // Three records each missing one of phase, iteration or total, plus the full record cut
        // after 30 characters, which is not valid JSON.
        var broken = new[] { "phase", "iteration", "total" }.Select(k => { var o = (JsonObject)full.DeepClone(); o.Remove(k); return o.ToJsonString(); })
            .Append(full.ToJsonString().Substring(0, 30));
        foreach (var text in broken)
        {
            File.WriteAllText(pf, text);
            var r = RunState.Read(d);
            // In every broken case the run stays running and the line says only preparing, with
            // nothing guessed from the remaining fields.
            Assert.True(r.Status == "running" && r.Line == "Running · preparing", text + " -> " + r.Line);
        }
    }

    [Fact]
    public void CancelMeshingInTheMeshWindowEndsTheJobAndLetsItsFolderGo() => OnOneThread(() =>
    {
        var (geo, part) = TestEnv.Duct();
        using var _ = geo;
        Shown();
        Environment.SetEnvironmentVariable("CALSAVEL_STANDIN_SECONDS", "30");     // long enough to be cancelled
        var dir = TestEnv.WriteJob(part, meshOnly: true);
        void Tick() => SoloWindows.Tick(part);
        // Waits until the mesh job is running before the window is opened on it.
        Until(dir, x => x.Status == "running", Tick);
        var w = (MeshWindow)SoloWindows.OpenMesh(part);
        Assert.True(w.Generating);
        All(w).OfType<Button>().Single(b => b.Text == "Cancel meshing").PerformClick();
        // After the click there is either a stop file in the folder or no folder at all.
        Assert.True(File.Exists(Path.Combine(dir, "stop")) || !Directory.Exists(dir));
        Assert.Null(Store.ReadMeshJob(part.Doc).job);                           // no mesh kept for 5 Run
        Assert.Equal("settings", w.Stage);
        // Waits until the folder is deleted and nothing is live.
        Until(dir, x => !Directory.Exists(dir) && SoloRun.Live == null, Tick);
        Assert.False(Directory.Exists(dir));                                    // the half-made mesh is let go
        Assert.Null(SoloRun.Live);
    });
}
