/*
 * Drives the program's background work from the jobs folder through repeated calls to Tick, which
 * settles jobs left running by an earlier process, finishes handles that have ended, gives
 * measurements, AI requests and reports their turn, and then starts the oldest queued job through
 * the current IRunner. Coordination is done with files: the status in job.json, plus marker and
 * answer files such as taken, cancel, response.json and status.json in each request folder. At
 * most one solver run, one measurement and one report are live at a time, alongside up to AiAtOnce
 * AI requests. KillLive reuses Tick with the closing flags set, so ended work is settled with
 * close-time wording. All state lives in static fields, and Reset clears the live handles.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel;

/// The batch half of Solo. A job is a folder under the jobs folder carrying a job.json. The
/// PROGRAM runs them, one at a time, starting the oldest waiting job the moment it can.
/// Measurements, AI requests and reports are taken in turn beside it.
public static class SoloRun
{
    /// <summary>
    /// Counts calls to NoWatcherTask.
    /// </summary>
    public static int WatcherAsks { get; private set; }

    public static void NoWatcherTask()
    {
        // The counter rises on every call but the log line is written only for the first one, so
        // repeated requests stay silent.
        var n = WatcherAsks++;
        if (n == 0)
            Log.Write("solo: no watcher task to start (the copied run status asked for one); Solo's own queue runs the jobs");
    }

    private static IRunner? runner;
    public static IRunner Runner
    {
        // The first non-null choice wins: the installed guard runner, then a found one, then a
        // DirectRunner. The choice is cached until the setter or Reset replaces it.
        get => runner ??= GuardRunner.ForInstalled() ?? GuardRunner.Find() ?? (IRunner)new DirectRunner(null);
        set => runner = value;
    }

    /// <summary>
    /// While true, Tick starts no new queued job. Measurement, AI and report turns still run.
    /// </summary>
    public static bool Hold;
    /// <summary>
    /// The one solver run in progress. Tick sets it when a job starts and clears it once the handle
    /// has ended and been settled.
    /// </summary>
    public static IRunHandle? Live { get; private set; }
    public static bool ReportLive => LiveReport != null;

    /// <summary>
    /// Makes sure SettleLeft runs on the first Tick only.
    /// </summary>
    private static bool leftSettled;

    private const string DevLock = "C:\\Users\\devuser\\CFD\\standalone-work\\solver.lock";
    /// <summary>
    /// Upper bound on the number of AI handles kept in LiveAi at once.
    /// </summary>
    public const int AiAtOnce = 2;
    /// <summary>
    /// Written by Settle when the program is closing and the run had already ended on its own while
    /// job.json still said queued or running.
    /// </summary>
    public const string ClosedLine = "Calsavel was closed while this run was going on, so the run ended there.";

    /// <summary>
    /// Start time of LiveReport, measured against ReportLimit.
    /// </summary>
    private static DateTime reportStarted;
    /// <summary>
    /// Pairs the shortened path the report writer was given with the job's real full path. It is
    /// empty when no alias is in use.
    /// </summary>
    private static (string? alias, string? real) reportAlias;
    /// <summary>
    /// Set once SoloReportPath.Sweep has run, which happens before the first report of this
    /// process.
    /// </summary>
    private static bool swept;
    /// <summary>
    /// Set only during KillLive. It stops the measurement, AI and report turns from taking new
    /// work, and it changes how Settle words the end.
    /// </summary>
    private static bool closing;
    /// <summary>
    /// Tells Settle whether the live run was still going when KillLive began.
    /// </summary>
    private static bool closedAlive;

    /// <summary>
    /// Raised with the job folder after a run has been settled. A handler's exception is logged,
    /// not passed on.
    /// </summary>
    public static event Action<string>? Ended;

    public static readonly List<IRunHandle> LiveAi = new();
    public static readonly TimeSpan ReportLimit = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Statuses a report writer may leave behind that count as its own ending. Any other status
    /// after the process ends is turned into a failure.
    /// </summary>
    private static readonly string[] ReportEnded = { "done", "failed", "question", "cancelled" };

    public static void LicenceBeforeRun(bool spend) => Licence.BeforeRun(spend);

    public static void EngineBeforeRun()
    {
        // The engine gate is checked before the runner's own BeforeRun. A refusal surfaces as
        // Licence.Blocked.
        if (!SoloEngine.Gate()) throw new Licence.Blocked();
        Runner.BeforeRun();
    }

    /// The queue, oldest first. "Queued" in job.json is the definition: a job is taken off
    /// the queue by writing its own status (SetStatus), not by deleting anything.
    public static List<string> Queued()
    {
        // A missing jobs folder means an empty queue.
        if (!Directory.Exists(SoloPaths.Jobs)) return new();
        // Jobs are ordered by created_utc, falling back to the folder's creation time. Ties are
        // broken by creation time and then by ordinal path, so the order is repeatable.
        return Directory.GetDirectories(SoloPaths.Jobs)
            .Where(d => Status(d) == "queued")
            .OrderBy(d => Created(d) ?? Directory.GetCreationTimeUtc(d))
            .ThenBy(d => Directory.GetCreationTimeUtc(d))
            .ThenBy(d => d, StringComparer.Ordinal)
            .ToList();
    }

    /// job.json's created_utc (export_job's stamp), or null: Linux keeps no creation time for a
    /// folder (Mono gives its last change, which moves with every file written into it).
    private static DateTime? Created(string dir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "job.json")));
            // A stamp without an offset is read as UTC; a stamp with an offset is converted to
            // UTC. A missing key or an unparsable stamp gives null.
            return doc.RootElement.TryGetProperty("created_utc", out var c) && DateTime.TryParse(c.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;
        }
        catch { return null; }
    }

    private static string? Status(string dir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "job.json")));
            // A missing file, bad JSON or a non-string status all end up as null, because
            // GetString throws on a non-string and the catch returns null.
            return doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : null;
        }
        catch { return null; }
    }

    public static void Tick()
    {
        // The first tick, once: jobs an earlier program left running (kill, power cut) are settled now.
        if (!leftSettled) { leftSettled = true; SettleLeft(); }

        // Live is cleared before Settle and before the Ended handlers run, so a handler already
        // sees no live run.
        if (Live is { HasEnded: true } ended)
        {
            Live = null;
            Settle(ended);
            SoloEngineWords.InRun(ended.JobDir);
            try { Ended?.Invoke(ended.JobDir); }
            catch (Exception ex) { Log.Write("run ended: " + ex.Message); }
        }
        // These turns run on every tick, even while a solver run is live. Each turn decides for
        // itself whether it may start something.
        MeasureTurn();
        AiTurn();
        ReportTurn();
        // Runs every tick, so a job queued before this process started never reaches the start
        // step below.
        CancelLeftQueued();
        // A new run waits for the live run, a live measurement and a live report. Live AI requests
        // do not block it.
        if (Live != null || Hold || LiveMeasure != null || LiveReport != null) return;
        var next = Queued().FirstOrDefault();
        if (next == null) return;
        if (File.Exists(Path.Combine(next, "cancel")))
        {
            // Cancelled while it waited, before it has ever started: nothing to reset.
            SetStatus(next, "cancelled", null);
            return;
        }
        Log.Write($"solo run: starting {next} ({Runner.Name})");
        // If the start fails, the job is marked failed. It leaves the queue instead of being
        // retried on every tick.
        try { Live = Runner.Start(next); }
        catch (Exception ex) { SetStatus(next, "failed", "The run could not start: " + ex.Message); }
        // Records the pid and start time so a later process can tell whether this run's process is
        // still alive.
        if (Live != null) NoteRoot(Live);
    }

    /// <summary>
    /// Read once, when the class is first used.
    /// </summary>
    private static readonly DateTime StartUtc = StartOfThisProgram();

    /// When this copy of the program started (its own process start).
    private static DateTime StartOfThisProgram()
    {
        // If the process start time cannot be read, the current time is used instead.
        try { using var self = Process.GetCurrentProcess(); return self.StartTime.ToUniversalTime(); }
        catch { return DateTime.UtcNow; }
    }

    /// Settles the queued jobs created before this copy of the program started.
    public static int CancelLeftQueued() => CancelQueued(
        d => Directory.GetCreationTimeUtc(d) < StartUtc,
        "queued by an earlier start", "was queued by an earlier start of the program");

    /// The jobs left waiting under this program right now (queued, not yet taken).
    public static List<string> Waiting()
    {
        // The live job may still read "queued" in job.json until the runner rewrites it, so it is
        // excluded here by path, ignoring case.
        var live = Live?.JobDir;
        return Queued().Where(d => !string.Equals(d, live, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// Settles every WAITING queued job (all of them but the one running right now).
    public static int CancelWaiting() => CancelQueued(
        d => !string.Equals(d, Live?.JobDir, StringComparison.OrdinalIgnoreCase),
        "queued when the program was closed", "was waiting when the program was closed");

    /// <summary>The one settlement of queued jobs. <paramref name="pick"/> names them; the two callers word it.</summary>
    private static int CancelQueued(Func<string, bool> pick, string why, string logWhy)
    {
        // Counts only the jobs whose cancel marker was written and whose status was set. A failure
        // on one job is logged and the loop moves on to the next.
        var n = 0;
        try
        {
            foreach (var d in Queued())
            {
                if (!pick(d)) continue;
                try
                {
                    // The cancel marker is written first. Even if SetStatus below throws, Tick
                    // then sees the marker and cancels the job instead of starting it.
                    File.WriteAllText(Path.Combine(d, "cancel"), $"{why}; cancelled at {DateTime.UtcNow:u}\n");
                    // A failed refund is only logged; the job is still cancelled.
                    try { Licence.RefundIfQueued(d); }
                    catch (Exception rx) { Log.Write("solo run: " + d + ": giving the trial run back: " + rx.Message); }
                    SetStatus(d, "cancelled", null); // from the queue at once, not at the next tick
                    Log.Write($"solo run: {d} {logWhy}: cancelled, not started");
                    n++;
                }
                catch (Exception ex) { Log.Write($"solo run: cancelling {d}, {why}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { Log.Write("solo run: cancelling the queued jobs: " + ex.Message); }
        return n;
    }

    // --- The record of the started process, and a copy that settles left-overs ---

    private static string RootFile(string dir) => GuardRunner.LogOf(dir, ".started.json");

    private static void NoteRoot(IRunHandle h)
    {
        try
        {
            // Handles without a real pid get no record. Without a record, RootThere returns null
            // and SettleLeft leaves the job alone.
            if (h.Pid <= 0) return;
            // If the process is already gone, this throws, and the catch only logs it, so no
            // record is written.
            using var p = Process.GetProcessById(h.Pid);
            var file = RootFile(h.JobDir);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var rec = new JsonObject { ["pid"] = h.Pid };
            // Stored in round-trip format so RootThere can parse it back exactly with
            // RoundtripKind.
            rec["started_utc"] = p.StartTime.ToUniversalTime().ToString("o");
            rec["job"] = h.JobDir;
            File.WriteAllText(file, rec.ToJsonString());
        }
        catch (Exception ex) { Log.Write("solo run: noting the started process: " + ex.Message); }
    }

    /// <summary>Is the job's root process still there? Null when its record is missing or unreadable; a process with the same pid but another start time is not it.</summary>
    private static bool? RootThere(string dir)
    {
        JsonObject? rec;
        try
        {
            var file = RootFile(dir);
            if (!File.Exists(file)) return null;
            rec = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
            if (rec == null) return null;
        }
        catch { return null; }
        try
        {
            // GetProcessById throws ArgumentException when no process has the pid, and
            // InvalidOperationException covers a process that has already exited. Both give false.
            // Any other error, such as start time being unreadable, is treated as the process
            // still being there.
            using var p = Process.GetProcessById((int)rec["pid"]!);
            if (p.HasExited) return false;
            var started = DateTime.Parse((string)rec["started_utc"]!, null, DateTimeStyles.RoundtripKind);
            // Guards against pid reuse by allowing a 2-second tolerance. A record of 12.0 s
            // against a start of 13.3 s matches (1.3 s apart); a process that started minutes
            // later does not, so the result is false.
            return Math.Abs((p.StartTime.ToUniversalTime() - started).TotalSeconds) < 2;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (Exception ex)
        {
            Log.Write("solo run: reading the started process: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Settles jobs the PROGRAM left "running" although the process that had them is no longer
    /// there. Doubt leaves the job as it is.
    /// </summary>
    public static int SettleLeft()
    {
        var n = 0;
        try
        {
            if (!Directory.Exists(SoloPaths.Jobs)) return 0;
            foreach (var d in Directory.GetDirectories(SoloPaths.Jobs))
            {
                // Only jobs whose job.json says "running" are considered.
                if (Status(d) != "running") continue;
                if (Live != null && string.Equals(Live.JobDir, d, StringComparison.OrdinalIgnoreCase)) continue;
                var there = RootThere(d);
                // Both true and null (no usable record) leave the job as it is. Only a definite
                // false marks it as ended with the program.
                if (there is not false)
                {
                    Log.Write("solo run: " + d + " says running and is not this program's live job; its process " + (there == true ? "is still there: left as it is" : "is not known: left as it is"));
                    continue;
                }
                SoloClosedRun.Mark(d);
                Log.Write($"solo run: {d} said running and its process is no longer there (the program ended without closing): settled as ended with the program");
                n++;
            }
        }
        catch (Exception ex) { Log.Write("solo run: settling the jobs left running: " + ex.Message); }
        return n;
    }

    // --- Measurements ---

    public static IRunHandle? LiveMeasure { get; private set; }

    public static List<string> MeasuresWaiting()
    {
        var root = Path.Combine(SoloPaths.Jobs, "_measure");
        if (!Directory.Exists(root)) return new();
        // A request waits while it has request.json and neither a taken marker nor a
        // response.json. Requests are ordered by the write time of request.json, then by path.
        return Directory.GetDirectories(root)
            .Where(d => File.Exists(Path.Combine(d, "request.json")) && !File.Exists(Path.Combine(d, "taken")) && !File.Exists(Path.Combine(d, "response.json")))
            .OrderBy(d => File.GetLastWriteTimeUtc(Path.Combine(d, "request.json"))).ThenBy(d => d, StringComparer.Ordinal).ToList();
    }

    private static void MeasureTurn()
    {
        if (LiveMeasure is { HasEnded: true } done)
        {
            var dir = done.JobDir;
            var exit = done.ExitCode;
            LiveMeasure = null;
            // A failure answer is written only when the measurement left no response. Exit 2
            // points to guard.json; any other exit points to runner.log, with the code added when
            // it is known.
            if (!File.Exists(Path.Combine(dir, "response.json"))) WriteAnswer(dir, new JsonObject { ["status"] = "failed", ["error"] = exit switch { 2 => "The measurement was refused before it started: see " + Path.Combine(dir, "guard.json"), _ => "The measurement did not run on this PC (its process ended" + (exit is int v ? $" with code {v}" : "") + "): see " + Path.Combine(dir, "runner.log") } });
        }
        // At most one measurement runs at a time, and none starts while closing.
        if (LiveMeasure != null || closing) return;
        // While a solver run is live, only requests for which MeasureNeedsNoSolver returns text
        // are taken.
        var take = MeasuresWaiting().FirstOrDefault(d => Live == null || MeasureNeedsNoSolver(d) != null);
        if (take == null) return;
        // The taken marker keeps MeasuresWaiting from offering this request again. If the marker
        // cannot be written, the request is left for a later tick.
        try { File.WriteAllText(Path.Combine(take, "taken"), ""); } catch { return; }
        Log.Write($"solo measure: starting {take} ({Runner.Name})");
        // If the start fails, the request gets a failure response, so it is finished rather than
        // stuck as taken.
        try { LiveMeasure = Runner.StartMeasure(take); }
        catch (Exception ex) { WriteAnswer(take, new JsonObject { ["status"] = "failed", ["error"] = "The measurement could not start: " + ex.Message }); }
    }

    public static string? MeasureNeedsNoSolver(string requestDir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(requestDir, "request.json")));
            var r = doc.RootElement;
            // A missing or non-string job counts as empty, which gives the "full flow is not kept"
            // text.
            var job = r.TryGetProperty("job", out var j) && j.ValueKind == JsonValueKind.String ? j.GetString() : "";
            if (string.IsNullOrEmpty(job)
                || !File.Exists(Path.Combine(SoloPaths.Under("cases"), SoloJobPath.SlugIn(job, SoloPaths.Under("cases")), "results", "foam", "case.foam")))
                return "the run's full flow is not kept";
            // Returns null when the case results exist and no list was asked for. An unreadable
            // request also gives null.
            return r.TryGetProperty("list", out var li) && li.ValueKind == JsonValueKind.True ? "the run's boundaries" : null;
        }
        catch { return null; }
    }

    /// The wait in words, or "" when the measurement is not waiting.
    public static string MeasureWaits(string? requestDir)
    {
        try
        {
            // No request folder, or one that already has an answer, means no wait text.
            if (requestDir == null || File.Exists(Path.Combine(requestDir, "response.json"))) return "";
            // An untaken request only waits while a solver run is live.
            if (!File.Exists(Path.Combine(requestDir, "taken")) && Live != null)
                return " Waiting for the run \"" + RunWindow.Pretty(SoloJobPath.Shown(Live.JobDir)) + "\" to end: one solver job at a time on this PC, the measurement starts then.";
            // A taken request waits if the lock file exists and its label does not end with this
            // request's folder name, meaning another job holds the solver. An unreadable lock
            // falls through to "".
            if (File.Exists(Path.Combine(requestDir, "taken")) && File.Exists(DevLock))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(DevLock));
                var label = doc.RootElement.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
                if (!label.EndsWith(Path.GetFileName(requestDir), StringComparison.Ordinal))
                    return " Waiting for another solver job on this PC to end; the measurement starts then.";
            }
        }
        catch { }
        return "";
    }

    // --- AI requests ---

    public static List<string> AiWaiting()
    {
        var root = Path.Combine(SoloPaths.Jobs, "_ai");
        if (!Directory.Exists(root)) return new();
        // Uses the same waiting rule and order as MeasuresWaiting, under _ai.
        return Directory.GetDirectories(root)
            .Where(d => File.Exists(Path.Combine(d, "request.json")) && !File.Exists(Path.Combine(d, "taken")) && !File.Exists(Path.Combine(d, "response.json")))
            .OrderBy(d => File.GetLastWriteTimeUtc(Path.Combine(d, "request.json"))).ThenBy(d => d, StringComparer.Ordinal).ToList();
    }

    private static void AiTurn()
    {
        // Iterates over a copy because finished handles are removed from LiveAi inside the loop.
        foreach (var h in LiveAi.ToList())
        {
            // The 4-minute clock starts at the creation time of the taken marker. A request taken
            // 5 minutes ago that is still running is killed and answered as too slow.
            var overdue = !h.HasEnded && File.GetCreationTimeUtc(Path.Combine(h.JobDir, "taken")) < DateTime.UtcNow.AddMinutes(-4);
            if (overdue) { try { h.Kill(); } catch { } }
            // A handle that is still running and not overdue stays in LiveAi.
            if (!h.HasEnded && !overdue) continue;
            LiveAi.Remove(h);
            try { File.Delete(Path.Combine(h.JobDir, "licence.json")); } catch { }
            // A failure answer is written only if the folder still exists and the process left no
            // response.
            if (Directory.Exists(h.JobDir) && !File.Exists(Path.Combine(h.JobDir, "response.json")))
                WriteAnswer(h.JobDir, new JsonObject
                {
                    ["status"] = "failed",
                    ["error"] = overdue ? "The AI took too long (4 min): try again." : "The AI's answer could not be made on this PC (its process ended without one). Try again."
                });
        }
        // Free slots are AiAtOnce minus the live count; with one live request, at most one more is
        // taken. While closing, none are taken.
        foreach (var d in AiWaiting().Take(closing ? 0 : Math.Max(0, AiAtOnce - LiveAi.Count)))
        {
            // Writing the taken marker also starts the overdue clock checked at the top of this
            // method.
            try { File.WriteAllText(Path.Combine(d, "taken"), ""); } catch { continue; }
            // On the free plan, no process is started: licence.json is removed and a failure
            // answer is written at once.
            if (SoloPlan.IsFree)
            {
                try { File.Delete(Path.Combine(d, "licence.json")); } catch { }
                Log.Write("solo ai: " + Path.GetFileName(d) + " not asked (Free: the AI is in the full version)");
                WriteAnswer(d, new JsonObject { ["status"] = "failed", ["error"] = "Not sent: the AI is in the full version." });
                continue;
            }
            var refusal = SoloLicence.AiRefusal(d);
            if (refusal != null)
            {
                Log.Write("solo ai: " + Path.GetFileName(d) + " not asked (licence checks off, no licence)");
                WriteAnswer(d, new JsonObject { ["status"] = "failed", ["error"] = refusal });
                continue;
            }
            Log.Write($"solo ai: answering {Path.GetFileName(d)} ({Runner.Name})");
            // If the start fails, licence.json is removed and a failure answer is written, so the
            // request does not stay taken without an answer.
            try { LiveAi.Add(Runner.StartAi(d)); }
            catch (Exception ex)
            {
                try { File.Delete(Path.Combine(d, "licence.json")); } catch { }
                WriteAnswer(d, new JsonObject { ["status"] = "failed", ["error"] = "The AI could not be asked on this PC: " + ex.Message });
            }
        }
    }

    // --- Reports ---

    public static IRunHandle? LiveReport { get; private set; }

    private static JsonObject? ReadObj(string path)
    {
        // Returns null for a missing file, bad JSON, or JSON that is not an object.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch { return null; }
    }

    /// The reports waiting to be made, oldest first: new requests, and questions the person has answered since.
    public static List<(string Job, string Id)> ReportsWaiting()
    {
        var waiting = new List<(DateTime At, string Job, string Id)>();
        if (!Directory.Exists(SoloPaths.Jobs)) return new();
        var dirs = new List<(string Job, string Dir)>();
        foreach (var job in Directory.GetDirectories(SoloPaths.Jobs))
        {
            var reports = Path.Combine(job, "reports");
            if (!Directory.Exists(reports)) continue;
            foreach (var r in Directory.GetDirectories(reports)) dirs.Add((job, r));
        }
        // Pointer folders that are already found under a job's reports folder are skipped, so no
        // report is counted twice.
        foreach (var p in Pointed())
            if (!dirs.Any(x => string.Equals(Path.GetFullPath(x.Dir), p.Dir, StringComparison.OrdinalIgnoreCase)))
                dirs.Add(p);
        foreach (var (job, dir) in dirs)
        {
            var request = Path.Combine(dir, "request.json");
            if (!File.Exists(request)) continue;
            // A cancelled request's folder is deleted and never offered.
            if (File.Exists(Path.Combine(dir, "cancel")))
            {
                try { Directory.Delete(dir, true); } catch { }
                continue;
            }
            var taken = Path.Combine(dir, "taken");
            var status = Path.Combine(dir, "status.json");
            // Without status.json, the request waits only if it has not been taken yet, and it is
            // dated by request.json.
            if (!File.Exists(status))
            {
                if (!File.Exists(taken)) waiting.Add((File.GetLastWriteTimeUtc(request), job, Path.GetFileName(dir)));
                continue;
            }
            var answer = Path.Combine(dir, "answer.json");
            // A report that asked a question is offered again once answer.json is newer than its
            // taken marker, dated by the answer's write time.
            if (Str(ReadObj(status), "status") == "question" && File.Exists(answer)
                && (!File.Exists(taken) || File.GetLastWriteTimeUtc(answer) > File.GetLastWriteTimeUtc(taken)))
                waiting.Add((File.GetLastWriteTimeUtc(answer), job, Path.GetFileName(dir)));
        }
        // Oldest first, with ties broken by ordinal job path.
        return waiting.OrderBy(x => x.At).ThenBy(x => x.Job, StringComparer.Ordinal).Select(x => (x.Job, x.Id)).ToList();
    }

    /// Report folders named by pointer files in _reports; stale, ended or foreign pointers are removed.
    private static List<(string Job, string Dir)> Pointed()
    {
        var found = new List<(string Job, string Dir)>();
        var root = Path.Combine(SoloPaths.Jobs, "_reports");
        if (!Directory.Exists(root)) return found;
        foreach (var pointer in Directory.GetFiles(root, "*.json"))
        {
            string? dir;
            try
            {
                dir = Str(ReadObj(pointer), "dir");
                dir = string.IsNullOrEmpty(dir) ? null : Path.GetFullPath(dir);
            }
            catch { dir = null; }
            // The job is two levels up from the report folder; for a pointer to a path ending in
            // X/reports/r1, reports is X/reports and job is X.
            var reports = dir == null ? null : Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
            var job = reports == null ? null : Path.GetDirectoryName(reports);
            // Because && binds tighter than ||, a pointer is stale when its dir is empty, or when
            // the folder is gone and the pointer is older than 7 days. A missing folder with a
            // newer pointer is kept but not offered.
            var stale = dir == null || !Directory.Exists(dir) && File.GetLastWriteTimeUtc(pointer) < DateTime.UtcNow.AddDays(-7);
            var status = dir == null ? null : Str(ReadObj(Path.Combine(dir, "status.json")), "status");
            var ended = status == "done" || status == "failed";
            // The parent folder must be named "reports", and the job must be a project copy or sit
            // inside the jobs folder.
            var allowed = job != null && string.Equals(Path.GetFileName(reports), "reports", StringComparison.OrdinalIgnoreCase)
                && (SoloRunCopies.IsCopy(job) || InJobs(job));
            // The pointer file is deleted when stale, ended, or naming an existing folder that is
            // not allowed. Only that last case is logged.
            if (stale || ended || dir != null && Directory.Exists(dir) && !allowed)
            {
                if (!stale && !ended)
                    Log.Write("solo report: a pointer names a folder that is neither a project copy nor this home's job, not made: " + dir);
                try { File.Delete(pointer); } catch { }
            }
            else if (Directory.Exists(dir))
                found.Add((job!, dir!));
        }
        return found;
    }

    public static bool InJobs(string? dir)
    {
        try
        {
            // The trailing separator keeps a sibling folder that shares a prefix with the jobs
            // folder name from matching. The comparison ignores case, and any error gives false.
            var jobs = Path.GetFullPath(SoloPaths.Jobs).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return !string.IsNullOrEmpty(dir) && Path.GetFullPath(dir).StartsWith(jobs, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Non-string values, missing keys and a null object all give null.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static void ReportTurn()
    {
        if (LiveReport != null)
        {
            // Maps the path the writer was given (possibly an alias) back to the real report
            // folder.
            var dir = SoloReportPath.Real(LiveReport.JobDir, reportAlias.alias, reportAlias.real);
            var cancelled = File.Exists(Path.Combine(dir, "cancel")) || !Directory.Exists(dir);
            var overdue = !LiveReport.HasEnded && DateTime.UtcNow - reportStarted > ReportLimit;
            // A running report is left alone unless it was cancelled, its folder vanished, or it
            // passed ReportLimit.
            if (!LiveReport.HasEnded && !cancelled && !overdue) return;
            if (!LiveReport.HasEnded) { try { LiveReport.Kill(); } catch { } }
            var exit = LiveReport.ExitCode;
            LiveReport = null;
            // The alias is removed before any outcome is handled, so it never outlives the report.
            DropAlias();
            if (cancelled)
            {
                try { Directory.Delete(dir, true); } catch { }
                Log.Write("solo report: stopped and discarded (Stop making)");
                return;
            }
            // A missing status, or one not in ReportEnded, becomes a failure. The note is chosen
            // in order: overdue, exit 75, exit 2, the crash line, then a generic note.
            var status = Str(ReadObj(Path.Combine(dir, "status.json")), "status");
            if (status == null || !ReportEnded.Contains(status))
            {
                var note = overdue ? "The report took more than 30 minutes and was stopped. Make it again; without videos it is much quicker."
                    : exit == 75 ? "The report was stopped for other work on this PC before it was finished. Make it again."
                    : exit == 2 ? "The report was refused before it started: see " + Path.Combine(dir, "guard.json")
                    : SoloReportPath.CrashLine(dir) ?? "The report writer stopped unexpectedly. Make the report again; if it stops again, make it without videos.";
                FailReport(dir, note);
            }
            else if (status != "question")
            {
                // The licence file is removed once the report has truly ended. A "question" status
                // keeps it in place.
                try { File.Delete(Path.Combine(dir, "licence.json")); } catch { }
            }
            SoloEngineWords.InFile(Path.Combine(dir, "status.json"));
            Log.Write($"solo report: ended {Path.GetFileName(dir)} ({status ?? "no status"}, exit {exit})");
        }
        // No new report starts while a run or a measurement is live, or while closing.
        if (Live != null || LiveMeasure != null || closing) return;
        var next = ReportsWaiting().FirstOrDefault();
        // With nothing waiting, FirstOrDefault gives the default tuple, whose Job is null.
        if (next.Job == null) return;
        var reportDir = Path.Combine(next.Job, "reports", next.Id);
        // The taken marker stops ReportsWaiting from offering this report again. If the marker
        // cannot be written, the report waits for a later tick.
        try { File.WriteAllText(Path.Combine(reportDir, "taken"), ""); } catch { return; }
        SoloTrialMark.WriteForReport(reportDir);
        Log.Write($"solo report: making {Path.GetFileName(next.Job)} / {next.Id} ({Runner.Name})");
        // May set reportAlias; both the success and failure paths below rely on DropAlias to clear
        // it again.
        var job = ShortJob(next.Job, next.Id);
        try
        {
            LiveReport = Runner.StartReport(job, next.Id);
            // The overdue clock starts only once the writer has actually started.
            reportStarted = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // The alias is dropped first, then status.json is marked failed so the report is not
            // left taken with no process.
            DropAlias();
            FailReport(reportDir, "The report could not be started on this PC: " + ex.Message);
        }
    }

    /// A shorter path to the job for the report writer, when the job folder's own path is too long for it.
    private static string ShortJob(string job, string rid)
    {
        if (!swept) { swept = true; SoloReportPath.Sweep(); }
        // With a guard runner, or when the path is short enough, the job's own path is used.
        if (Runner is GuardRunner || !SoloReportPath.Needed(job)) return job;
        var alias = SoloReportPath.Make(job, SoloPaths.Under("cases"));
        if (alias == null) return job;
        // Stored without a trailing backslash so SoloReportPath.Real can map alias paths back.
        var real = Path.GetFullPath(job).TrimEnd('\\');
        reportAlias = (alias, real);
        Log.Write($"solo report: {rid}: the job folder has {real.Length} characters; the writer works through {alias} ({alias.Length})");
        return alias;
    }

    private static void DropAlias()
    {
        // Does nothing when no alias is in use, so it is safe to call after every report.
        if (reportAlias.alias == null) return;
        SoloReportPath.Remove(reportAlias.alias);
        reportAlias = default;
    }

    internal static void FailReport(string d, string note)
    {
        // Other fields of an existing status are kept; only status, step, note and updated_utc are
        // overwritten.
        var status = ReadObj(Path.Combine(d, "status.json")) ?? new JsonObject();
        status["status"] = "failed";
        status["step"] = "Failed";
        status["note"] = note;
        status["updated_utc"] = DateTime.UtcNow.ToString("u");
        var tmp = Path.Combine(d, "status.tmp");
        // Written to a temporary file, then moved over status.json, so readers see either the old
        // file or the new one whole, never a half-written file.
        File.WriteAllText(tmp, status.ToJsonString(), new UTF8Encoding(false));
        File.Move(tmp, Path.Combine(d, "status.json"), true);
        try { File.Delete(Path.Combine(d, "licence.json")); } catch { }
    }

    private static void WriteAnswer(string d, JsonObject o)
    {
        // Uses the same write-then-move pattern as FailReport, for response.json.
        var tmp = Path.Combine(d, "response.tmp");
        File.WriteAllText(tmp, o.ToJsonString(), new UTF8Encoding(false));
        File.Move(tmp, Path.Combine(d, "response.json"), true);
    }

    // --- Ending runs ---

    private static void Settle(IRunHandle h)
    {
        var status = Status(h.JobDir);
        if (closing && closedAlive)
        {
            // When the close cut a live run short, jobs that already reached done, stopped or
            // cancelled keep that status. Any other status is marked as closed with the program.
            if (status == "done" || status == "stopped" || status == "cancelled") return;
            SoloClosedRun.Mark(h.JobDir);
            Log.Write($"solo run: closed with Calsavel by the person: {h.JobDir} (job.json said {status ?? "nothing readable"})");
            return;
        }
        // Outside that case, only a job still saying queued or running is turned into a failure.
        if (status != "queued" && status != "running") return;
        // Exit 1, for example, gives "...its process ended with code 1". When no exit code is
        // known, the code part is left out.
        var error = closing ? ClosedLine
            : h.ExitCode == 2 ? "The run was refused before it started: " + Reason(h.JobDir)
            : h.ExitCode == 75 ? "The run was stopped again and again for other work on this PC and gave up."
            : "The solver stopped without finishing its run (its process ended" + (h.ExitCode is int code ? $" with code {code}" : "") + ").";
        SetStatus(h.JobDir, "failed", error);
    }

    private static string? Reason(string dir)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(GuardRunner.LogOf(dir, ".guard.json")));
            // A missing file, bad JSON or a missing reason key all fall back to "see the run's
            // log".
            return doc.RootElement.GetProperty("reason").GetString();
        }
        catch { return "see the run's log"; }
    }

    public static void SetStatus(string dir, string status, string? error)
    {
        var file = Path.Combine(dir, "job.json");
        // Throws if job.json is missing or unreadable. Callers such as Tick and CancelQueued catch
        // that.
        var job = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
        // The error is written only when one is given, so an earlier one is kept. "<status>_utc"
        // (the key RunState reads) is stamped on every call, including "cancelled".
        job!["status"] = status;
        if (error != null) job["error"] = error;
        // For example, SetStatus(d, "failed", msg) also stamps failed_utc with the current UTC
        // time.
        job[status + "_utc"] = DateTime.UtcNow.ToString("u");
        File.WriteAllText(file, job.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    public static void Reset(IRunner? r = null)
    {
        // The handles are dropped without being killed. KillLive is the method that ends
        // processes.
        Live = null;
        LiveMeasure = null;
        LiveReport = null;
        DropAlias();
        LiveAi.Clear();
        // A null value lets the Runner getter pick a runner again on its next use.
        runner = r;
        Hold = false;
    }

    /// Ends everything this program has running (the program is closing) and settles the live run.
    public static void KillLive()
    {
        // The measurement, the report and every AI handle are killed first. Errors are ignored so
        // the close carries on.
        try { LiveMeasure?.Kill(); } catch { }
        try { LiveReport?.Kill(); } catch { }
        foreach (var h in LiveAi.ToList())
        {
            try { h.Kill(); } catch { }
        }
        var live = Live;
        if (live == null) return;
        // Decided before Kill, so Settle can tell a run cut short by closing from one that had
        // already ended.
        var wasAlive = !live.HasEnded;
        try { live.Kill(); }
        catch (Exception ex) { Log.Write("solo run: ending the live run: " + ex.Message); }
        if (wasAlive)
        {
            // Waits up to 5 seconds, checking every 20 ms, for the killed run to end.
            var sw = Stopwatch.StartNew();
            while (!live.HasEnded && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        }
        var held = Hold;
        // Hold stops Tick from starting a queued job. The closing flag stops the other turns from
        // taking new work while Tick runs once more.
        Hold = true;
        closing = true;
        closedAlive = wasAlive;
        try
        {
            // This Tick settles the run with close-time wording if it has ended, and also finishes
            // the killed measurement, report and AI handles.
            Tick();
            // If the run still had not ended after the wait, it is settled here anyway and Ended
            // is raised.
            if (ReferenceEquals(Live, live))
            {
                Live = null;
                Settle(live);
                try { Ended?.Invoke(live.JobDir); }
                catch (Exception ex) { Log.Write("run ended: " + ex.Message); }
            }
        }
        finally
        {
            // Restores the earlier Hold value and clears the closing flags, even if the Tick above
            // threw.
            Hold = held;
            closing = false;
            closedAlive = false;
        }
    }
}
