using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Calsavel.CadShape;
using Calsavel.Geo;

namespace Calsavel;

/// <summary>
/// Writes a Solo job's own folder through the geometry server's export: the study with this machine's
/// settings, the Windows estimate, the restart and mesh it continues from, and the sweep and verify
/// blocks, then checks and marks the written job.
/// </summary>
public static class SoloJob
{
    /// <summary>
    /// Writes the job for <paramref name="est"/>'s meshing and, when <paramref name="meshOnly"/> is
    /// false, the run with the restart and mesh it continues from (<paramref name="restartFrom"/>,
    /// <paramref name="meshJob"/>).
    /// </summary>
    public static void Write(PartDocument doc, Job.Estimate? est, string dir, bool meshOnly, int n,
        string runFolder, string spent, string? restartFrom = null, string? meshJob = null, object? sweep = null, object? verify = null, SimSettings? sim = null,
        ResultsWanted? rw = null)
    {
        if (doc.Part is not StepPartModel step) throw new InvalidOperationException("A run needs a part read by the geometry server.");
        // The resource guard: a job the machine could not run is refused before anything is written.
        SoloGuard.BeforeJob(step, est, sim);
        var model = step;
        var study = StudyIO.Export(model, new StudyIO.Machine
        {
            Cores = SoloCores.Used,
            Run = n, Mode = meshOnly ? "mesh" : "run", ConductingBodiesSst = false,
            Fineness = est?.Fineness, Quick = est?.Quick ?? false, Rounded = est?.Rounded, Sim = sim,
            Results = rw,
        });
        // These four edit the exported study in place and must come before it is passed to the
        // server.
        WindowsEstimate(study, est);
        Continues(study, meshOnly, restartFrom, meshJob);
        SweepCase(study, meshOnly, sweep);
        VerifyCase(study, meshOnly, verify);
        // Only the parent is made here. The job folder itself is left to the export.
        Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
        var seen = new LastProgress();
        var passed = new JsonObject { ["study"] = study, ["out"] = Path.GetFullPath(dir) };
        var r = Checked(TestExport != null
            ? TestExport(passed)
            : model.Geo.CallAsync("export_job", passed, seen, default, TimeSpan.FromMinutes(10)),
            seen, dir);
        // The folder the server reports is used from here on, not dir.
        var written = (string?)r["job_dir"];
        if (!File.Exists(Path.Combine(written!, "job.json")))
            throw new InvalidOperationException("The job was not written: " + written);
        // A set-up check the user stopped while it ran: the job is marked cancelled and not sent.
        if (CancelledAfter(written!)) throw new Work.Canceled();
        // A job whose up axis differs from the study's is put aside and not sent.
        UpGuard(doc, written!);
        // Marks come only after both guards pass. The run folder is marked as the project's too.
        SoloTrialMark.IntoJob(written!);
        SoloFluidMark.IntoJob(doc, written!);
        SoloFreeCells.IntoJob(written!, est, doc);
        SoloProject.MarkOwn(model, written!);
        SoloProject.MarkOwn(model, runFolder);
        SoloUpConfirm.MarkRun(doc, written!, meshOnly);
        // This is logged only; spent affects nothing else.
        if (spent != null) Log.Write("solo job: a spent trial run id was given, but Solo keeps none yet: " + spent);
        Log.Write($"solo job: {(meshOnly ? "mesh" : "run")} {n} written to {written} " +
                  $"({r["cells"]} cells estimated){(restartFrom != null ? ", continues " + restartFrom : "")}" +
                  $"{(meshJob != null ? ", on the mesh of " + meshJob : "")}");
    }

    /// <summary>
    /// Refuses the job just written when its up axis disagrees with the study's: <c>job.json</c> is
    /// moved aside and <see cref="InvalidOperationException"/> thrown, so nothing is sent. A study that
    /// cannot be analysed, or of another flow type, is left alone.
    /// </summary>
    internal static void UpGuard(PartDocument doc, string jobDir)
    {
        Study s;
        try { s = Study.Analyse(doc); }
        catch (Exception e) { Log.Write("up guard: " + e.Message); return; }
        // Only external-box and enclosed studies are compared.
        if (s.Type != FlowType.ExternalBox && s.Type != FlowType.ExternalAuto) return;
        var path = Path.Combine(jobDir, "job.json");
        string? job;
        using (var doc2 = JsonDocument.Parse(File.ReadAllText(path)))
            job = doc2.RootElement.TryGetProperty("up_axis", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // A job without up_axis disagrees unless the study's up is null too.
        if (job == s.UpAxis) return;
        // An earlier refused file is overwritten. A failed move is only logged, and the throw
        // still refuses the job.
        try { File.Move(path, path + ".up-refused", true); } catch (Exception e) { Log.Write("up guard: " + e.Message); }
        Log.Write($"solo job: up refused in {jobDir}: job {job ?? "(none)"}, study {s.UpAxis} ({s.UpSource})");
        throw new InvalidOperationException(
            $"The job's up is {SoloUpConfirm.Pretty(job ?? "(none)")} but the study's up is {SoloUpConfirm.Pretty(s.UpAxis)}: " +
            "the run is not sent (lift would be measured along the wrong axis). This is a fault in Calsavel: " +
            "set the up direction again at the top of the window, then run again.");
    }

    /// <summary>
    /// Waits for the export call while showing its progress in <see cref="Work"/>'s line; a cancel asked
    /// meanwhile is remembered (<see cref="Work.CancelAsked"/>) and the wait goes on until the call ends.
    /// Without an active <see cref="Work"/>, simply waits.
    /// </summary>
    internal static JsonObject Checked(Task<JsonObject> call, LastProgress seen, string dir)
    {
        // Without Work the call is awaited directly. GetResult rethrows the server's own
        // exception, not a wrapped one.
        if (!Work.Active) return call.GetAwaiter().GetResult();
        Work.Step("Checking the set-up", -1);
        var stopped = false;
        var slowUntil = TestSlowCheckMs > 0 ? DateTime.UtcNow.AddMilliseconds(TestSlowCheckMs) : DateTime.MinValue;
        // The loop polls every 40 ms so progress and cancel are seen. In tests, slowUntil keeps it
        // open after the call ends.
        while (!((IAsyncResult)call).AsyncWaitHandle.WaitOne(40) || DateTime.UtcNow < slowUntil)
        {
            // After a cancel, progress is no longer shown, but messages are still pumped until the
            // server finishes.
            if (stopped) { System.Windows.Forms.Application.DoEvents(); continue; }
            try
            {
                var stage = seen.Stage;
                // The stage's first letter is raised, so "meshing" shows as "Meshing". With no
                // stage, the default line shows.
                Work.Step(string.IsNullOrEmpty(stage) ? "Checking the set-up" : char.ToUpperInvariant(stage[0]) + stage[1..], seen.Frac);
            }
            catch (Work.Canceled)
            {
                // The call is still awaited; the written job is discarded once the server is done.
                stopped = true; Work.CancelAsked = true;
                Log.Write("set-up check: cancel asked; the job being written is discarded when the server is done");
            }
        }
        // The result is still returned after a cancel. Write then discards the job through
        // CancelledAfter.
        return call.GetAwaiter().GetResult();
    }

    /// <summary>After the write: when a cancel was asked, marks the written job cancelled and says so.</summary>
    internal static bool CancelledAfter(string jobDir)
    {
        if (!Work.Active || !Work.CancelAsked) return false;
        // A failed status write is logged, and the job still counts as cancelled.
        try { SoloRun.SetStatus(jobDir, "cancelled", "The set-up check was cancelled before the job was sent."); }
        catch (Exception e) { Log.Write("set-up check: marking the cancelled job failed: " + e.Message); }
        Log.Write("set-up check: cancelled; the job written is not sent: " + jobDir);
        return true;
    }

    /// <summary>Adds the Windows estimate to the study's run settings as its <c>estimate</c> block.</summary>
    internal static void WindowsEstimate(JsonObject study, Job.Estimate? est)
    {
        // A missing or non-positive estimate adds no block.
        if (est == null || est.Cells <= 0 || est.CellM <= 0) return; // the library's own estimate stands
        var run = study["run"] as JsonObject ?? throw new InvalidOperationException("The study has no run settings.");
        run["estimate"] = new JsonObject
        {
            ["cell_m"] = est.CellM, ["cells"] = est.Cells,
            ["memory_gb"] = Math.Round(est.MemGB, 1), ["minutes"] = Math.Round(est.Minutes, 1),
        };
    }

    /// <summary>The run's <c>restart_from</c> and <c>mesh_job</c>, when given.</summary>
    internal static void Continues(JsonObject study, bool meshOnly, string? restartFrom, string? meshJob)
    {
        // Mesh-only jobs never carry restart, mesh, sweep or verify settings.
        if (meshOnly) return;
        var run = study["run"] as JsonObject ?? throw new InvalidOperationException("The study has no run settings.");
        if (restartFrom != null) run["restart_from"] = restartFrom;
        if (meshJob != null) run["mesh_job"] = meshJob;
    }

    /// <summary>Adds this run's <c>sweep</c> block to the run settings, when given.</summary>
    internal static void SweepCase(JsonObject study, bool meshOnly, object? sweep)
    {
        if (meshOnly || sweep == null) return;
        var run = study["run"] as JsonObject ?? throw new InvalidOperationException("The study has no run settings.");
        // The object is serialized by its runtime type; a sweep point's tuple (whose fields System.Text.Json
        // does not write) goes by name, its id read back as job.json's param.id.
        run["sweep"] = sweep is ValueTuple<string, int, int, double, double[]> t
            ? new JsonObject { ["id"] = t.Item1, ["index"] = t.Item2, ["count"] = t.Item3, ["percent"] = t.Item4, ["percents"] = JsonSerializer.SerializeToNode(t.Item5) }
            : JsonSerializer.SerializeToNode(sweep);
    }

    /// <summary>Adds this run's <c>verify</c> block to the run settings, when given.</summary>
    internal static void VerifyCase(JsonObject study, bool meshOnly, object? verify)
    {
        if (meshOnly || verify == null) return;
        var run = study["run"] as JsonObject ?? throw new InvalidOperationException("The study has no run settings.");
        run["verify"] = JsonSerializer.SerializeToNode(verify);
    }

    /// <summary>
    /// Remembers the export call's last progress report from the geometry server: its stage and its
    /// fraction done (-1 when unknown).
    /// </summary>
    internal sealed class LastProgress : IProgress<GeoProgress>
    {
        /// <summary>
        /// Volatile because Report may run on another thread while Checked reads. Stage and pct are
        /// read separately, so they may come from different reports.
        /// </summary>
        volatile string? stage;
        /// <summary>
        /// The fraction is -1 until a report. Frac turns 45 into 0.45 and leaves -1 as unknown.
        /// </summary>
        volatile int pct = -1;
        public void Report(GeoProgress p) { stage = p.Stage; pct = p.Pct; }
        public string? Stage => stage;
        public double Frac => pct >= 0 ? pct / 100.0 : -1;
    }

    /// <summary>For tests: how long the set-up check's wait is held at least, in milliseconds.</summary>
    internal static int TestSlowCheckMs;
    /// <summary>For tests: a computed result in place of the geometry server's export; null everywhere else.</summary>
    internal static Func<JsonObject, Task<JsonObject>>? TestExport;
}
