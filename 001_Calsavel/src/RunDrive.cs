/*
 * Drives a mesh or solver run with no screen, through the program's own windows, and collects a
 * JSON report. Follow points the Ui modal and modeless hooks at this driver, so dialogs go to
 * Modal and new windows land in the modeless list, and then calls Run. Its finally block restores
 * the hooks, kills a run that is still live, and copies the timeline and problems into Report. Run
 * finds the job folder and opens the window. It may delete the geometry or press a stop or cancel
 * button, then polls until job.json leaves queued/running or the time limit passes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Follows a mesh or solver run through the program's own windows. It opens the run's
/// window, presses its buttons the way a person would, answers the stop question and
/// records what the window and the job folder show over time.
/// </summary>
public sealed class RunDrive
{
    private readonly StepPartModel part;
    private readonly PartDocument doc;
    private readonly string mode;
    /// <summary>
    /// Static, so it applies to every drive; it is called once per poll tick with the elapsed
    /// seconds rounded to 0.1, and anything it throws is logged as a problem instead of ending the
    /// drive.
    /// </summary>
    public static Action<double>? Sample;                 // a probe reads values off the screen here
    /// <summary>
    /// Stays null until Press sets it; while it is null, every dialog that comes up makes Modal
    /// throw.
    /// </summary>
    private string? answerStop;                           // how the run end question is answered
    private RunDrive(StepPartModel part, string mode) { this.part = part; doc = part.Doc; this.mode = mode; }
    private readonly List<Form> modeless = new();
    public readonly List<string> Problems = new();
    public readonly JsonObject Report = new();
    private readonly JsonArray timeline = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();

    private static readonly HashSet<string> SolverNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "blockMesh.exe", "snappyHexMesh.exe", "checkMesh.exe", "decomposePar.exe", "reconstructPar.exe",
        "reconstructParMesh.exe", "surfaceFeatureExtract.exe", "mpiexec.exe", "smpd.exe", "foamRun.exe",
        "foamMultiRun.exe", "simpleFoam.exe", "pimpleFoam.exe", "buoyantSimpleFoam.exe", "buoyantPimpleFoam.exe",
        "chtMultiRegionFoam.exe", "chtMultiRegionSimpleFoam.exe", "pvpython.exe"
    };

    public static RunDrive Follow(StepPartModel part, string mode, TimeSpan limit)
    {
        var drive = new RunDrive(part, mode);
        NoScreenGuard.Install();
        // The previous hooks are saved as a tuple so the finally block can put them back even when
        // Run throws.
        var before = (Ui.TestModal, Ui.TestModeless);
        Ui.TestModal = drive.Modal;                       // a window of its own that asks something
        Ui.TestModeless = f => drive.modeless.Add(f);       // the run's window stays open
        // DriveFailed and ShownWithoutScreen are recorded by message alone; any other exception is
        // recorded with its full text and stack.
        try { drive.Run(limit); }
        catch (Exception ex) { drive.Problems.Add(ex is DriveFailed or ShownWithoutScreen ? ex.Message : ex.ToString()); }
        finally
        {
            // The inner try/catch keeps a failing kill from skipping the hook restore and report
            // steps below it.
            try { if (SoloRun.Live != null) { drive.Problems.Add("a run was still live at the end of the drive: killed"); SoloRun.KillLive(); } } catch { }
            Ui.TestModal = before.Item1; Ui.TestModeless = before.Item2;
            foreach (var v in NoScreenGuard.Violations) drive.Problems.Add("NOT ALLOWED ON THE DESK: " + v);
            drive.Report["timeline"] = drive.timeline;
            drive.Report["problems"] = new JsonArray(drive.Problems.Select(p => (JsonNode)p).ToArray());
            foreach (var f in drive.modeless) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
        }
        return drive;
    }

    private DialogResult Modal(Form f)
    {
        Drive.Open(f);
        var text = string.Join(" | ", Drive.Texts(f));
        Add("dialog", "[" + Drive.Title(f) + "] " + text);
        // A dialog is accepted only after Press has run and only if its title contains "stop" or
        // "cancel", ignoring case. For example, after Press("Stop run", "Stop", ...), a dialog
        // titled "Stop the run?" has its "Stop" button clicked.
        if (answerStop != null && Drive.Title(f).Contains("stop", StringComparison.OrdinalIgnoreCase)
            || answerStop != null && Drive.Title(f).Contains("cancel", StringComparison.OrdinalIgnoreCase))
        {
            Report["stop_question"] = text;
            var button = Drive.FindText<Button>(f, answerStop!);
            Drive.Click(button);
            Drive.Register(f);
            // If the click left the form's DialogResult at None, the clicked button's own
            // DialogResult is returned instead.
            return f.DialogResult == DialogResult.None ? button.DialogResult : f.DialogResult;
        }
        throw new DriveFailed("A window the run driver did not expect came up: \"" + Drive.Title(f) + "\": " + text);
    }

    /// <summary>
    /// Times come from the drive's stopwatch rounded to one decimal, so 12.345 s is logged as 12.3.
    /// </summary>
    private void Add(string what, string text) => timeline.Add(new JsonObject { ["t_s"] = Math.Round(clock.Elapsed.TotalSeconds, 1), ["what"] = what, ["text"] = text });
    /// <summary>
    /// Gives null for a missing field and for a value that is not a string.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private void Run(TimeSpan limit)
    {
        Form window;
        string job;
        if (mode == "mesh")
        {
            var (dir, _, _) = Store.ReadMeshJob(doc);
            if (dir == null) throw new DriveFailed("Generate mesh sent no mesh job.");
            job = dir;
            var w = (MeshWindow)SoloWindows.OpenMesh(part, null, null);
            // RaiseShown fires the Shown event by hand, because the window is never really shown
            // on a screen.
            Drive.Open(w); Drive.RaiseShown(w);
            window = w;
        }
        else
        {
            var last = Studies.LastRun(doc);
            if (last?.JobFolder == null) throw new DriveFailed("5 Run sent no run.");
            job = last.JobFolder;
            SoloWindows.OpenRunStatus(part, null, null);
            // The run window arrives through the TestModeless hook, so it is taken as the last
            // form in modeless that is not yet disposed.
            window = modeless.LastOrDefault(f => !f.IsDisposed) ?? throw new DriveFailed("The run window did not open.");
            Drive.Open(window); Drive.RaiseShown(window);
        }
        Report["job_dir"] = job;
        Report["job_status_at_submit"] = JobStatus(job);
        Add("window", "[" + Drive.Title(window) + "] " + string.Join(" | ", Drive.Texts(window)));

        // The failed run: the solver dies, because the geometry is gone, the way a wrong
        // path, a full disk or an environment the solver cannot use kills it.
        if (mode == "fail")
        {
            // In fail mode every .stl file under the job's geom folder is deleted after submit,
            // and their file names go into the report.
            var geom = Path.Combine(job, "geom");
            var deleted = Directory.GetFiles(geom, "*.stl");
            foreach (var g in deleted) File.Delete(g);
            Report["deleted"] = new JsonArray(deleted.Select(g => (JsonNode)Path.GetFileName(g)).ToArray());
        }

        string? lastLine = null, lastWin = null;
        bool stopped = false;
        double? tStop = null, tGone = null, tEnd = null;
        // A button counts as offered only if its text matches exactly and it is on screen.
        bool Offered(string button) => Drive.All(window).OfType<Button>().Any(b => b.Text == button && Drive.OnScreen(b));
        void Press(string button, string answer, RunState r)
        {
            // answerStop is set before the click, so the confirmation dialog that the click raises
            // is answered through Modal rather than rejected.
            answerStop = answer;
            var b = Drive.Find<Button>(window, x => x.Text == button && Drive.OnScreen(x), "the window's " + button + " button");
            var kind = "click";
            Add(kind, $"{button} ({r.Status}, {r.Phase ?? "no phase"}, iteration {r.Iteration})");
            tStop = clock.Elapsed.TotalSeconds;
            Drive.Click(b);
            stopped = true;
            // stop_at holds the phase while the run is running and the status otherwise, for
            // example "queued" when Cancel run is pressed early.
            Report["stop_at_iteration"] = r.Iteration; Report["stop_at"] = r.Status == "running" ? r.Phase : r.Status;
        }
        // Maps each stop mode to the phase in which Stop run is pressed; any other mode gives null
        // and nothing is pressed.
        string? stopPhase = mode == "stop" ? "solving" : mode == "stop_meshing" ? "meshing" : mode == "stop_pictures" ? "pictures" : null;
        if (mode == "stop_queued")
        {
            // Stop while the run is still queued: wait up to 20 s for the window to offer
            // Cancel run, then press it.
            var wait = clock.Elapsed + TimeSpan.FromSeconds(20);
            while (!Offered("Cancel run") && clock.Elapsed < wait)
            {
                SoloWindows.Tick(part); Drive.Pump(3); Thread.Sleep(250);
            }
            Press("Cancel run", "Cancel run", RunState.Read(job));
        }
        // This is cleared only after the queued-cancel step, so that cancel is pressed while Hold
        // is still set.
        SoloRun.Hold = false;
        int runPid = 0;
        var solversAt0 = new HashSet<string>();
        var limitAt = clock.Elapsed + limit;
        while (clock.Elapsed < limitAt)
        {
            SoloWindows.Tick(part);
            Drive.Pump(3);
            try { Sample?.Invoke(Math.Round(clock.Elapsed.TotalSeconds, 1)); } catch (Exception ex) { Problems.Add("sample: " + ex.Message); }
            // runPid keeps the last pid seen after Live goes null, so the process tree can still
            // be checked afterwards and at the end.
            if (SoloRun.Live != null) runPid = SoloRun.Live.Pid;
            var s = RunState.Read(job);
            // Only changes are logged: a new state line or new window text adds one timeline
            // entry.
            if (s.Line != lastLine) { Add("state", $"{s.Status} · {s.Phase} · it {s.Iteration} · {s.Line}"); lastLine = s.Line; }
            var texts = string.Join(" | ", Drive.Texts(window));
            if (texts != lastWin) { Add("window", texts); lastWin = texts; }
            // Records the name of each known solver executable found under the run's process while
            // it is live; the set is reported sorted as solvers_seen.
            if (runPid != 0 && SoloRun.Live != null)
                foreach (var (_, _, nm) in ProcTree.Below(runPid))
                    if (SolverNames.Contains(nm)) solversAt0.Add(nm);
            // Stop mode waits for iteration 20 or more in the solving phase, while the other stop
            // modes press as soon as their phase is reached. Once stopped is true, no second press
            // happens.
            if (stopPhase != null && !stopped && s.Status == "running" && s.Phase == stopPhase &&
                (mode != "stop" || s.Iteration >= 20) && Offered("Stop run")) Press("Stop run", "Stop", s);
            // tGone is set only once: on the first tick after a stop when nothing but pvpython
            // remains among the solver names under the pid, or when the run is no longer live.
            if (stopped && tGone == null && runPid != 0
                && (ProcTree.Below(runPid).Where(p => SolverNames.Contains(p.Item3) && !p.Item3.Equals("pvpython.exe", StringComparison.OrdinalIgnoreCase)).Count() == 0
                    || SoloRun.Live == null))
                tGone = clock.Elapsed.TotalSeconds;            // the solver side is gone (pvpython is not the solver)
            // The run counts as ended only when RunState and SoloRun both show nothing live and
            // job.json has a readable status other than queued or running. An unreadable status
            // keeps the loop polling.
            if (!s.Live && SoloRun.Live == null)
            {
                var st = JobStatus(job);
                if (st != null && st != "queued" && st != "running")
                {
                    tEnd = clock.Elapsed.TotalSeconds;
                    // Four more ticks, about 2.4 s in all, let the window reach its final state
                    // before its texts are read into the report.
                    for (int i = 0; i < 4; i++) { SoloWindows.Tick(part); Drive.Pump(3); Thread.Sleep(600); Drive.Pump(3); }
                    break;
                }
            }
            // Polls every 200 ms while waiting for the solver to go after a stop, or while waiting
            // to reach a meshing, pictures or queued stop point; otherwise it polls every second.
            Thread.Sleep(stopped && tGone == null ? 200 : (stopPhase != null && mode != "stop" && !stopped ? 200 : 1000));
        }
        // A null tEnd means the loop ran out of time; the limit is reported in whole minutes, so
        // 1.5 min shows as 2.
        if (tEnd == null) Problems.Add($"the run did not end within {limit.TotalMinutes:0} min");
        var after = RunState.Read(job);
        Report["end"] = new JsonObject
        {
            ["status"] = after.Status, ["job_status"] = JobStatus(job), ["phase"] = after.Phase, ["iteration"] = after.Iteration,
            ["line"] = after.Line, ["timed_line"] = after.TimedLine, ["precision_level"] = after.PrecisionLevel, ["error"] = JobError(job),
            ["t_end_s"] = tEnd, ["t_stop_s"] = tStop,
            ["solver_gone_after_stop_s"] = tStop != null && tGone != null ? Math.Round(tGone.Value - tStop.Value, 1) : null,
            ["run_ended_after_stop_s"] = tStop != null && tEnd != null ? Math.Round(tEnd.Value - tStop.Value, 1) : null,
            ["solvers_seen"] = new JsonArray(solversAt0.OrderBy(x => x).Select(x => (JsonNode)x).ToArray()),
            ["solvers_left_now"] = new JsonArray((runPid != 0 ? ProcTree.Below(runPid) : new List<(int, int, string)>()).Select(p => (JsonNode)p.Item3).ToArray()),
            ["lock_after"] = File.Exists(@"C:\Users\alex\CFD\standalone-work\solver.lock") ? File.ReadAllText(@"C:\Users\alex\CFD\standalone-work\solver.lock") : null,
            ["window_texts"] = new JsonArray(Drive.Texts(window).Select(x => (JsonNode)x).ToArray()),
            ["notice"] = SoloWindows.LastNotice is (string title, string text) ? title + ": " + text : null,
            ["steps"] = new JsonArray(Steps.Evaluate(doc).Select(s => (JsonNode)s.Line).ToArray())
        };
        var summary = Path.Combine(job, "results", "summary.json");
        // The summary and guard logs are added only if they exist; a parse error in either
        // propagates to Follow and is recorded as a problem.
        if (File.Exists(summary)) Report["summary"] = JsonNode.Parse(File.ReadAllText(summary));
        var guard = GuardRunner.LogOf(job, ".guard.json");
        if (File.Exists(guard)) Report["guard"] = JsonNode.Parse(File.ReadAllText(guard));
    }

    private static string? JobStatus(string folder)
    {
        // Any failure to read or parse job.json, or a missing status, gives null.
        try { return Str(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "job.json")))!["status"]); } catch { return null; }
    }
    private static string? JobError(string folder)
    {
        try { return Str(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "job.json")))!["error"]); } catch { return null; }
    }
}
