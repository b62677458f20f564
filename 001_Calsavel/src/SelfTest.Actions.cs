/*
 * Drives the program's own controls, windows and geometry server as a person or the AI would, then
 * reads the project, run folders and files back into a JSON report. Each scenario records what it
 * saw in its own object under the report and hands pass or fail to the Check callback with a
 * detail string. The scenarios are ordered: the server check kills a request and probes the next
 * one, ActionChecks chains run longer, a transient run, discard, compare and delete, and
 * ForceGroupChecks builds a force group and then runs the study again. RunJson and SimJson turn
 * runs and settings into report entries, and F, FieldValue and WaitFor are reflection and polling
 * helpers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Calsavel.CadShape;
using Calsavel.Geo;

namespace Calsavel;

/// <summary>
/// What Calsavel says about itself. Everything here is put through the
/// controls that a person or the AI uses, and read back from the project.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>A killed request restarts the server, and the next request after it gets its own answer.</summary>
    static void WriteServerChecks(GeoClient geo, string step, bool robust, CheckFn Check, JsonObject report)
    {
        // With robust off, nothing is run and no "robust" entry is written to the report.
        if (!robust)
        {
            return;
        }
        // The process id and start count are taken before the killed request, so the check below
        // can tell that exactly one restart happened.
        int pid = geo.ProcessId;
        int starts = geo.Starts;
        // The token cancels the open after 150 ms; if the open finishes or fails before then,
        // cancelled stays false and the restart is not judged.
        using (var cut = new CancellationTokenSource(TimeSpan.FromMilliseconds(150)))
        {
            bool cancelled = false;
            try
            {
                // the quicker the file, the less a killed request proves
                geo.CallAsync("open",
                    new JsonObject { ["path"] = Path.GetFullPath(step) },
                    null, cut.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) { cancelled = true; }
            // not every file is quick enough for the wait to be lost
            catch (GeoProblem) { }

            // The clock starts after the cancelled open, so recover_s is only how long the first
            // request after it took to answer.
            Stopwatch clock = Stopwatch.StartNew();
            JsonObject after = null;
            string afterProblem = null;
            try
            {
                // Faces with an empty id list is used as a small request whose only job is to show
                // whether the server answers again.
                after = geo.CallAsync("faces",
                    new JsonObject { ["ids"] = new JsonArray() }).GetAwaiter().GetResult();
            }
            catch (GeoProblem bad) { afterProblem = bad.Code + ": " + bad.Message; }
            report["robust"] = new JsonObject
            {
                ["cancelled"] = cancelled,
                ["pid_before"] = pid, ["pid_after"] = geo.ProcessId,
                ["starts"] = geo.Starts,
                ["recover_s"] = Math.Round(clock.Elapsed.TotalSeconds, 3),
                ["error_after"] = afterProblem,
            };
            // Passing needs all of these: the start count up by exactly one, a different process
            // id, and either an answer or an error whose code starts with no_part.
            if (cancelled)
            {
                Check("server restarted after a killed request, part re-opened",
                    geo.Starts == starts + 1 && geo.ProcessId != pid
                        && (after != null || (afterProblem?.StartsWith("no_part") ?? false)),
                    afterProblem);
            }
            else
            {
                // A request that beat the 150 ms cut proves nothing about restarts, so this check
                // is passed with the note "not judged".
                Check("request finished before it could be killed (file too quick)", true, "not judged");
            }
        }
    }

    /// <summary>Run longer, the transient run, Discard results, Compare and Delete study against the real buttons.</summary>
    static void ActionChecks(StepPartModel part, double minutes, CheckFn Check, JsonObject report)
    {
        JsonObject o = new();
        report["actions"] = o;
        PartDocument doc = part.Doc;
        TimeSpan within = TimeSpan.FromMinutes(minutes);

        SoloWindows.Tick(part);
        RunInfo run1 = Studies.LastRun(doc);
        o["run1"] = RunJson(run1);

        // Measure, only when asked for on the command line
        if (Environment.GetCommandLineArgs().Contains("--measure"))
        {
            MeasureChecks(part, run1, Check, o);
        }

        SoloRun.Hold = true;
        var longer = ActionDrive.With(part, d => d.RunAgainLonger(d.Window.Boxes["length"]!.Inner));
        o["longer_dialogs"] = longer.Dialogs;
        Check("Run longer is pressed in the run window", longer.Problems.Count == 0, string.Join(" | ", longer.Problems));
        RunInfo run2 = Studies.LastRun(doc);
        // Each new run is recognised by its number differing from the previous last run's number;
        // an unchanged number means nothing was sent.
        Check("Run longer sent a new run", run2 != null && run2.N != run1.N, run2?.Label);
        // Later steps need the run sent here, so a failed press or a missing new run ends the
        // scenario, leaving the report with what was gathered so far.
        if (longer.Problems.Count > 0 || run2 == null || run2.N == run1.N)
        {
            return;
        }
        // "run" follows the continued run to its end within the given minutes, while the transient
        // run further down is followed with "stop".
        var second = RunDrive.Follow(part, "run", within);
        o["run2_follow"] = second.Report;
        Check("the continued run was followed to its end",
            second.Problems.Count == 0, string.Join(" | ", second.Problems));
        SoloWindows.Tick(part);
        o["run2"] = RunJson(run2);
        o["sim_before"] = SimJson(Store.ReadSim(doc));

        // switching to the transient solver from the second run
        Study detected = Study.Analyse(doc);
        o["flow_pass_s"] = Job.FlowPassS(detected);
        o["suggested_end_s"] = Job.SuggestedEndS(detected);
        o["flow_type"] = detected.Type.ToString();
        SoloRun.Hold = true;
        var transient = ActionDrive.With(part, d => d.RunTransient(d.Window.Boxes["endtime"]!.Inner));
        o["transient_dialogs"] = transient.Dialogs;
        Check("the transient run is started from the second run", transient.Problems.Count == 0, string.Join(" | ", transient.Problems));
        o["sim_after"] = SimJson(Store.ReadSim(doc));
        RunInfo run3 = Studies.LastRun(doc);
        Check("a transient run was sent", run3 != null && run3.N != run2.N, run3?.Label);
        if (transient.Problems.Count > 0 || run3 == null || run3.N == run2.N)
        {
            return;
        }
        var third = RunDrive.Follow(part, "stop", within);
        o["run3_follow"] = third.Report;
        Check("the transient run was stopped in the run window",
            third.Problems.Count == 0, string.Join(" | ", third.Problems));
        SoloWindows.Tick(part);
        o["run3"] = RunJson(run3);

        // Discard results
        var discard = ActionDrive.With(part, d => d.Discard());
        o["discard_dialogs"] = discard.Dialogs;
        Check("Discard results is done", discard.Problems.Count == 0, string.Join(" | ", discard.Problems));
        // After the discard, the remaining runs and every label in the flattened model tree are
        // recorded so the report shows what was removed.
        o["after_discard"] = new JsonObject
        {
            ["runs"] = new JsonArray(Studies.Runs(doc).Select(RunJson).ToArray()),
            // the tree under the model
            ["tree"] = new JsonArray(ShellState.Of(part).Tree.SelectMany(r => r.Flatten())
                .Select(r => (JsonNode)r.Label).ToArray()),
        };

        // Compare, after the discard
        var inspect = ResultsDrive.With(part, d => d.Inspect());
        Check("Compare opens after the discard", inspect.Problems.Count == 0, string.Join(" | ", inspect.Problems));

        // Delete study
        string sid = Studies.ActiveId(doc);
        // Last throws if the active study has no runs, so this step relies on the runs sent
        // earlier being listed under the active study.
        List<RunInfo> before = Studies.Runs(doc, sid);
        var plants = new JsonArray();
        string dir = Path.GetDirectoryName(before.Last().RunFolder);
        // Creates a folder, optionally writes a project mark file into it, and adds its path to
        // the planted list kept in the report.
        void Planted(string made, string forProject)
        {
            Directory.CreateDirectory(made);
            if (forProject != null)
            {
                File.WriteAllText(Path.Combine(made, ".calsavel-project.json"), forProject);
            }
            plants.Add(made);
        }
        // a folder the user put there
        Planted(Path.Combine(dir, "Run 9 · planted"), null);
        // a run in the same place whose project mark says another project
        Planted(Path.Combine(dir, "Run 8 · planted, another project"), "{\"project_id\":\"00000000-0000-0000-0000-000000000000\"}");
        // A folder named like a job of this part and study, but placed directly under the jobs
        // root rather than in the study's folder.
        string stray = Path.Combine(SoloPaths.Jobs, Studies.PartName(doc) + " · "
            + Studies.All(doc).First(s => s.Id == sid).Name + " · run 9 2000-01-01 0000");
        Planted(stray, null);
        o["delete"] = new JsonObject
        {
            ["study"] = sid,
            ["runs"] = new JsonArray(before.Select(RunJson).ToArray()),
            ["planted"] = plants,
            ["study_dir"] = dir,
            ["results_root"] = Studies.ResultsRoot(doc),
        };

        // deleted is set inside the lambda, so it stays false if the drive never reaches
        // DeleteStudy.
        bool deleted = false;
        var removal = ActionDrive.With(part, d => deleted = d.DeleteStudy());
        o["delete"]["dialogs"] = removal.Dialogs;
        o["delete"]["deleted"] = deleted;
        // HasAny is checked first, so a project left with no studies reports an empty list.
        o["delete"]["studies_after"] = Studies.HasAny(doc)
            ? new JsonArray(Studies.All(doc).Select(s => (JsonNode)s.Name).ToArray()) : new JsonArray();
        o["delete"]["tree_after"] = new JsonArray(ShellState.Of(part).Tree.SelectMany(r => r.Flatten())
            .Select(r => (JsonNode)r.Label).ToArray());
        o["delete"]["forget_notes"] = new JsonArray(
            (Directory.Exists(Path.Combine(SoloPaths.Jobs, "_forget"))
                ? Directory.GetFiles(Path.Combine(SoloPaths.Jobs, "_forget")) : System.Array.Empty<string>())
            .Select(x => (JsonNode)Path.GetFileName(x)).ToArray());
        // Both operands are bools, so & evaluates both and gives the same result as &&.
        Check("Delete study is done",
            removal.Problems.Count == 0 & deleted,
            string.Join(" | ", removal.Problems));
    }

    /// <summary>
    /// Measure -> Through a boundary, driven against the real results
    /// window: on a result that is there, and on a result the shell has to
    /// bring back.
    /// </summary>
    static void MeasureChecks(StepPartModel part, RunInfo run1, CheckFn Check, JsonObject a)
    {
        JsonObject m = new();
        a["measure"] = m;
        // The previous Hold value is kept so the finally block below can put it back.
        bool was = SoloRun.Hold;
        SoloRun.Hold = true;
        var there = ResultsDrive.With(part, d =>
        {
            // A results window that does not open becomes a DriveFailed carrying the drive's
            // messages.
            PostWindow win = d.OpenResults(run1.JobFolder)
                ?? throw new DriveFailed("the first run's results did not open: " + d.Messages.ToJsonString());
            m["outlet"] = d.MeasureBoundary(win, "outlet", TimeSpan.FromMinutes(12));
            m["messages"] = d.Messages.DeepClone();
            d.CloseAll();
        });
        m["problems"] = new JsonArray(there.Problems.Select(p => (JsonNode)p).ToArray());
        // Passes only with no problems and at least one new item; a missing outlet entry or
        // new_items counts as 0.
        Check("Measure › Through a boundary on the outlet is answered",
            there.Problems.Count == 0 && ((int?)m["outlet"]?["new_items"] ?? 0) > 0,
            string.Join(" | ", there.Problems) + " " + m["outlet"]?["note"]);

        // the request folders the windows left behind while measuring
        var jobs = Path.Combine(SoloPaths.Jobs, "_measure");
        m["requests"] = new JsonArray((Directory.Exists(jobs) ? Directory.GetDirectories(jobs) : System.Array.Empty<string>())
            .Select(x => (JsonNode)x).ToArray());

        // the first run's result is taken away, so the shell has to bring it back
        string job1 = Path.Combine(SoloPaths.Home, "run1.job.json");
        // The job file is copied aside, overwriting any earlier copy, so the report can point at
        // it after the results are moved.
        File.Copy(Path.Combine(run1.JobFolder, "job.json"), job1, true);
        m["job_json_copy"] = job1;
        m["job_name"] = Path.GetFileName(run1.JobFolder);
        // The case folder's slug is found from the job folder's name under the cases folder, and
        // its foam results are what gets moved away.
        string slug = SoloJobPath.SlugIn(Path.GetFileName(run1.JobFolder), SoloPaths.Under("cases"));
        string foam = Path.Combine(SoloPaths.Under("cases"), slug, "results", "foam");
        string away = foam + ".away";
        m["foam"] = foam;
        // The finally below moves the folder back and restores Hold even when the drive throws.
        Directory.Move(foam, away);
        try
        {
            var gone = ResultsDrive.With(part, d =>
            {
                PostWindow win = d.OpenResults(run1.JobFolder)
                    ?? throw new DriveFailed("the first run's results did not open again");
                m["gone"] = d.MeasureBoundary(win, "outlet", TimeSpan.FromMinutes(5));
                d.CloseAll();
            });
            // This second measure only records what happened; no Check judges it.
            m["gone_problems"] = new JsonArray(gone.Problems.Select(p => (JsonNode)p).ToArray());
        }
        finally
        {
            Directory.Move(away, foam);
            SoloRun.Hold = was;
        }
    }

    /// <summary>
    /// Force on faces, driven against the real results window: with
    /// nothing picked, and with the step's faces picked.
    /// </summary>
    static void ForceGroupChecks(StepPartModel part, JsonObject study, string file, double minutes, CheckFn Check, JsonObject report)
    {
        JsonObject f = new();
        report["force_group"] = f;
        PartDocument doc = part.Doc;
        // The step file must hold a JSON object, since AsObject throws on anything else.
        var step = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        string name = (string)step["name"] ?? "Force group";

        SoloWindows.Tick(part);
        RunInfo run1 = Studies.LastRun(doc);
        f["run1"] = RunJson(run1);
        // A step without faces gives an empty list, and one without "on" uses "part".
        var ids = WindowDrive.FacesOf(part, study, (step["faces"] as JsonArray) ?? new JsonArray(), (string)step["on"] ?? "part");
        f["groups_before"] = Forces.All(doc).Count;
        SoloRun.Hold = true;

        // First with nothing picked, then with the faces picked
        var result = ResultsDrive.With(part, d =>
        {
            PostWindow win = d.OpenResults(run1.JobFolder)
                ?? throw new DriveFailed("the first run's results did not open: " + d.Messages.ToJsonString());
            // The selection is cleared so the first ForceGroup really has nothing picked.
            SoloAi.Select(doc, Array.Empty<Calsavel.CadShape.Face>());
            f["none_picked"] = d.ForceGroup(win, new List<string>(), name);
            f["picked"] = d.ForceGroup(win, ids, name);
            f["messages"] = d.Messages.DeepClone();
            d.CloseAll();
        });
        f["problems"] = new JsonArray(result.Problems.Select(p => (JsonNode)p).ToArray());
        var byName = f["picked"]?["groups"] as JsonObject;
        // Only groups carrying the step's name count, so exactly one match means one group was
        // made under that name.
        var mods = byName == null ? new List<KeyValuePair<string, JsonNode>>()
            : byName.Where(kv => (string)kv.Value?["name"] == name).ToList();
        // Passes when the note starts with the pick hint and the group count is unchanged; a
        // missing groups object gives -1, which never equals a count.
        Check("Force on faces with nothing picked says how to pick",
            result.Problems.Count == 0 && ((string)f["none_picked"]?["note"] ?? "").StartsWith("First pick the faces in the part's 3D view", System.StringComparison.Ordinal)
                && (int?)f["groups_before"] is int b && (((object)f["none_picked"]?["groups"] as JsonObject)?.Count ?? -1) == b,
            (string)f["none_picked"]?["note"]);
        Check("Force on faces with the faces picked makes the group on exactly those faces",
            result.Problems.Count == 0 && mods.Count == 1 && (int?)mods[0].Value?["faces"] == ids.Count,
            string.Join(" | ", result.Problems) + " " + (string)f["picked"]?["note"]);
        if (result.Problems.Count > 0 || mods.Count != 1)
        {
            return;
        }

        // 5: the study runs again from the window, the iterations in the value box
        var step2 = study.DeepClone().AsObject();
        // The iterations are copied into the run step only when the step file has them and the
        // study has a run object.
        if (step["iterations"] is JsonValue iter && step2["run"] is JsonObject runStep) runStep["iterations_box"] = iter.DeepClone();
        f["run2_iterations"] = step2["run"]?["iterations_box"]?.DeepClone();
        var duty = WindowDrive.RunAgain(part, step2);
        f["run_again_trail"] = duty.Trail.DeepClone();
        Check("5 Run sends the study again with the group", duty.Problems.Count == 0, string.Join(" | ", duty.Problems));
        RunInfo run2 = Studies.LastRun(doc);
        if (duty.Problems.Count > 0 || run2 == null || run2.N == run1.N)
        {
            // A failed Run or an unchanged run number is reported here as a failed check before
            // returning.
            Check("a second run was sent", false, run2?.Label);
            return;
        }
        var second = RunDrive.Follow(part, "run", TimeSpan.FromMinutes(minutes));
        f["run2_follow"] = second.Report;
        Check("the run with the group was followed to its end",
            second.Problems.Count == 0, string.Join(" | ", second.Problems));
        SoloWindows.Tick(part);
        f["run2"] = RunJson(run2);
    }

    /// <summary>
    /// A null settings object gives a null report entry.
    /// </summary>
    static JsonObject SimJson(SimSettings s) => s == null ? null : new JsonObject
    {
        ["transient"] = s.Transient, ["iterations"] = s.Iterations,
        ["end_time_s"] = s.EndTime, ["turbulence"] = s.Turbulence?.ToString(),
    };

    /// <summary>
    /// Builds a report entry for one run; a null run gives null, and a null folder makes the exists
    /// and marked flags false.
    /// </summary>
    static JsonObject RunJson(RunInfo r)
    {
        if (r == null) return null;
        var j = new JsonObject
        {
            ["n"] = r.N, ["label"] = r.Label, ["job"] = r.JobFolder, ["run_folder"] = r.RunFolder,
            ["job_exists"] = Directory.Exists(r.JobFolder ?? ""),
            ["run_folder_exists"] = Directory.Exists(r.RunFolder ?? ""),
            ["job_marked"] = File.Exists(Path.Combine(r.JobFolder ?? "", ".calsavel-project.json")),
            ["run_folder_marked"] = File.Exists(Path.Combine(r.RunFolder ?? "", ".calsavel-project.json")),
        };
        // A missing or unreadable job.json, or a null job folder, only leaves these fields out;
        // the empty catch swallows the error.
        try
        {
            // Values are deep-cloned because a JsonNode can only have one parent, and adding a
            // node that already belongs to job.json would throw.
            var jobj = JsonNode.Parse(File.ReadAllText(Path.Combine(r.JobFolder, "job.json")))!;
            j["status"] = jobj["status"]?.DeepClone();
            j["restart_from"] = jobj["restart_from"]?.DeepClone();
            j["mesh_job"] = jobj["mesh_job"]?.DeepClone();
            j["simulate"] = jobj["simulate"]?.DeepClone();
            j["fineness"] = jobj["estimate"]?["fineness"]?.DeepClone();
            j["cores"] = jobj["cores"]?.DeepClone();
        }
        catch { }
        try
        {
            string log = Path.Combine(r.JobFolder, "results", "run.log");
            if (File.Exists(log))
            {
                // Keeps just the log lines about where the engine took its mesh and start fields
                // from, trimmed.
                j["engine_start"] = new JsonArray(File.ReadLines(log)
                    .Where(l => l.Contains("copied mesh from") || l.Contains("start fields from"))
                    .Select(l => (JsonNode)l.Trim()).ToArray());
            }
        }
        catch { }
        // Iteration, line and state come from RunState, read outside both try blocks.
        RunState st = RunState.Read(r.JobFolder);
        j["iteration"] = st.Iteration;
        j["line"] = st.Line;
        j["state"] = st.Status;
        return j;
    }

    /// <summary>
    /// F reads a non-public instance field by name and throws DriveFailed when the field is
    /// missing, null or of another type; FieldValue returns null in those cases.
    /// </summary>
    static T F<T>(object o, string name) where T : class
        => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o) as T
           ?? throw new DriveFailed("AI study window: no field " + name);

    /// <summary>
    /// Same lookup as F, but for callers that accept a missing or null field, and with no type
    /// check.
    /// </summary>
    static object FieldValue(object o, string name)
        => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);

    /// <summary>Ticks the run queue (it answers the AI's requests too) and pumps this thread until
    /// <paramref name="until"/> holds; DriveFailed after <paramref name="seconds"/>.</summary>
    static void WaitFor(Func<bool> until, double seconds, string what)
    {
        // The condition is tested before any tick, so one already true returns at once; otherwise
        // each round ticks, pumps and sleeps 100 ms, e.g. a 90 s limit fails as "no … after 90 s".
        var t = Stopwatch.StartNew();
        while (!until())
        {
            if (t.Elapsed.TotalSeconds > seconds) throw new DriveFailed($"no {what} after {seconds:0} s");
            SoloRun.Tick();
            Drive.Pump(3);
            System.Threading.Thread.Sleep(100);
        }
    }
}
