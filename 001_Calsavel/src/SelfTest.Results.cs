/*
 * Drives the self-test's results checks: it opens the post-processing windows through ResultsDrive
 * without a screen, writes what each window reads into a JSON report, and passes each pass/fail
 * verdict to the Check callback. ResultsChecks is the entry point. It reads the last finished run,
 * calls SweepChecks when the study has a sweep_box, and, given --rerun-speed, sets up a second run
 * with WindowDrive, follows it, then reads it and opens Compare on both runs. ReopenChecks and
 * FromProjectChecks cover a restart and a start from the project, with ProjectJson and RunViewJson
 * turning state into JSON. Each drive's problems are copied into "problems" arrays, and a failed
 * setup ends its sequence early.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// The check a '--selftest' run asks for: the 6 POST-PROCESSING windows read a
/// finished run, and (with --rerun-speed &lt;x&gt;) a second run is sent through the
/// usual windows and Compare opens on the two runs.
/// </summary>
internal static partial class SelfTest
{
    private static void ResultsChecks(StepPartModel part, JsonObject study,
        string[] argv, double minutes, CheckFn Check, JsonObject report)
    {
        // The object is attached to the report before it is filled, so every later write shows up
        // in the report even if a step throws partway through.
        var res = new JsonObject();
        report["results"] = res;

        SoloWindows.Tick(part);
        var last = Studies.LastRun(part.Doc);
        // A run counts as finished only when its job folder holds results/summary.json; otherwise
        // the results window is opened with null and OpenResults picks what to show.
        var finished = File.Exists(Path.Combine(last?.JobFolder ?? "", "results", "summary.json"));

        // The 6 windows read their results without a screen
        var rd = ResultsDrive.With(part, d =>
        {
            var win = finished ? d.OpenResults(last!.JobFolder) : d.OpenResults(null);
            // A window that does not open leaves "first" as JSON null instead of failing here;
            // only the drive's own problems fail the check below.
            res["first"] = win == null ? null : d.Read(win);
            res["first_messages"] = d.Messages.DeepClone();
            res["first_viewer"] = RunViewJson(SoloWindows.RunViewOf(part, last?.JobFolder, "result"));
            d.CloseAll();
        });
        // This array is created now because the second round of problems, from the Compare on two
        // runs, is appended to the same array further down.
        res["problems"] = new JsonArray([.. rd.Problems.Select(p => (JsonNode)p)]);
        Check("the results windows open without a screen", rd.Problems.Count == 0,
            string.Join(" | ", rd.Problems));

        // A sweep study: every case is its own run, and Compare opens on the first
        // and the last case
        if (study["run"]?["sweep_box"] != null) SweepChecks(part, Check, res);

        // --rerun-speed <x>: a second run through the usual windows, then the 6
        // windows and Compare on the two runs
        var i = Array.IndexOf(argv, "--rerun-speed");
        // Ends the checks when the flag is missing or is the last argument, e.g. argv
        // ["--selftest","--rerun-speed"] gives i = 1, and 1 + 1 >= 2 returns.
        if (i < 0 || i + 1 >= argv.Length) return;
        // The invariant culture makes "1.5" read as 1.5 on any locale; text that is not a number
        // throws FormatException.
        var speed = double.Parse(argv[i + 1], CultureInfo.InvariantCulture);
        SoloRun.Hold = true;
        var wd = WindowDrive.SecondRun(part, study, speed);
        res["second_setup"] = new JsonObject
        {
            ["problems"] = new JsonArray([.. wd.Problems.Select(p => (JsonNode)p)]),
            ["seen"] = new JsonArray([.. wd.Seen.Select(s => (JsonNode)s)])
        };
        Check("the second run is set up and sent through the windows", wd.Problems.Count == 0,
            string.Join(" | ", wd.Problems));
        // The second run is neither followed nor read when its setup through the windows reported
        // any problem.
        if (wd.Problems.Count > 0) return;

        // With --live-check the second run goes through LiveCheck, which also receives the first
        // run, the time budget and the results object; otherwise RunDrive.Follow waits for the
        // "run" for at most the given minutes.
        var second = argv.Contains("--live-check")
            ? LiveCheck(part, last, minutes, res, Check)
            : RunDrive.Follow(part, "run", TimeSpan.FromMinutes(minutes));
        res["second_run"] = second.Report;
        Check("the second run was followed to its end", second.Problems.Count == 0,
            string.Join(" | ", second.Problems));

        // The 6 windows of the second run, then Compare on the two runs
        SoloWindows.Tick(part);
        var last2 = Studies.LastRun(part.Doc);
        var rd2 = ResultsDrive.With(part, d =>
        {
            // Unlike the first round, a window that does not open throws DriveFailed here,
            // carrying the drive's messages.
            var win = d.OpenResults(last2!.JobFolder)
                ?? throw new DriveFailed("the second run's results did not open: " +
                                         d.Messages.ToJsonString());
            res["second"] = d.Read(win);
            // Compare is given the first run's number and the second run's number, in that order.
            res["compare"] = d.Compare(win, last!.N, last2.N);
            res["second_messages"] = d.Messages.DeepClone();
            d.CloseAll();
        });
        // Appends to the array created for the first round, so the report keeps one problem list
        // for the whole results check.
        foreach (var p in rd2.Problems) ((JsonArray)res["problems"]!).Add(p);
        Check("Compare opens on the two runs", rd2.Problems.Count == 0,
            string.Join(" | ", rd2.Problems));
    }

    /// <summary>A sweep study: the runs it produced, the 6 windows for each of them,
    /// and Compare on the first and the last case.</summary>
    private static void SweepChecks(StepPartModel part, CheckFn Check, JsonObject res)
    {
        var sw = new JsonObject();
        res["sweep"] = sw;
        // The run list is read only after three rounds of Tick and Pump(3).
        for (var i = 0; i < 3; i++) { SoloWindows.Tick(part); Drive.Pump(3); }
        // Runs are ordered by N, so cases[i] lines up with runs[i] and the first and last cases
        // are the lowest and highest run numbers.
        var runs = Studies.Runs(part.Doc).OrderBy(r => r.N).ToList();
        var cases = new JsonArray();
        sw["cases"] = cases;
        foreach (var r in runs)
        {
            var job = Path.Combine(r.JobFolder ?? "", "job.json");
            // The "sweep" node is null when job.json is missing or has no "sweep" key. It is
            // cloned because a parsed node already has a parent and could not be added to the case
            // object otherwise.
            var sweep = File.Exists(job)
                ? JsonNode.Parse(File.ReadAllText(job))?["sweep"]?.DeepClone()
                : null;
            cases.Add(new JsonObject
            {
                ["n"] = r.N,
                ["label"] = r.Label,
                ["job"] = r.JobFolder,
                ["run_folder"] = r.RunFolder,
                ["sweep"] = sweep,
                ["summary"] = File.Exists(Path.Combine(r.JobFolder ?? "","results","summary.json"))
            });
        }
        // Every case is marked with one and the same sweep
        var sweepRuns = runs.Where((r, i) => cases[i]?["sweep"] is JsonObject).ToList();
        // A single distinct id joins without a comma. For example, ids "a","a","b" give "a,b" and
        // fail the check, and a case without a sweep adds a null entry to the distinct set.
        var ids = string.Join(",", cases.Select(c => (string?)(c?["sweep"]?["id"])).Distinct());
        Check("every case of the sweep is its own run with job.json \"sweep\" (one id)",
            sweepRuns.Count >= 2 && sweepRuns.Count == runs.Count &&
            !ids.Contains(','),
            $"{sweepRuns.Count} of {runs.Count} runs; ids {ids}");
        // With fewer than two marked cases there is nothing to open Compare on, so the window
        // checks are skipped.
        if (sweepRuns.Count < 2) return;
        var shown = new JsonArray();
        sw["shown"] = shown;
        var rd = ResultsDrive.With(part, d =>
        {
            foreach (var r in sweepRuns)
            {
                // Each case is opened, read and closed before the next, so only one results window
                // is open at a time.
                var win = d.OpenResults(r.JobFolder) ??
                    throw new DriveFailed($"the results of case {r.N} did not open: " +
                                          d.Messages.ToJsonString());
                shown.Add(d.Read(win));
                d.CloseAll();
            }
            // Compare runs from the last case's window, between the first and the last case by run
            // number.
            var last = d.OpenResults(sweepRuns[^1].JobFolder);
            sw["compare"] = d.Compare(last, sweepRuns[0].N, sweepRuns[^1].N);
            d.CloseAll();
        });
        sw["problems"] = new JsonArray([.. rd.Problems.Select(p => (JsonNode)p)]);
        Check("each case's results open, and Compare opens on the first and the last case",
            rd.Problems.Count == 0, string.Join(" | ", rd.Problems));
    }

    /// <summary>After Solo was started again: what Solo knows of the studies, found
    /// again from the disk, and the 6 windows of an earlier run.</summary>
    private static void ReopenChecks(StepPartModel part, CheckFn Check, JsonObject report)
    {
        var res = new JsonObject();
        report["reopen"] = res;
        // The names are taken before FindRunsAgain so the report shows what Solo knew before and
        // after searching the disk.
        res["studies_before"] = new JsonArray(
            Studies.HasAny(part.Doc) ? Studies.All(part.Doc).Select(s => (JsonNode)s.Name).ToArray() : []);
        // The returned count is checked to be above zero and later against the number of windows
        // read.
        var a = SoloWindows.FindRunsAgain(part);
        res["found_again"] = a;
        res["studies"] = new JsonArray(Studies.HasAny(part.Doc)
            ? Studies.All(part.Doc).Select(s => (JsonNode)$"{s.Id}: {s.Name} ({s.Dir})").ToArray()
            : []);
        res["runs"] = new JsonArray(Studies.HasAny(part.Doc)
            ? Studies.Runs(part.Doc).Select(r => (JsonNode)new JsonObject
            {
                ["n"] = r.N, ["label"] = r.Label,
                ["job"] = r.JobFolder, ["run_folder"] = r.RunFolder
            }).ToArray()
            : []);
        Check("the earlier runs are found again from Solo's Results folder", a > 0, $"{a} run(s)");

        // The 6 windows of an earlier run, without starting anything
        var shown = new JsonArray();
        var rd = ResultsDrive.With(part, d =>
        {
            var win = d.OpenResults(null) ??
                throw new DriveFailed("6 Post-processing did not open: " + d.Messages.ToJsonString());
            shown.Add(d.Read(win));
            // With no run shown, firstN is -1, no run number matches it, and every run is picked
            // in turn.
            var firstN = win.ShownRun?.N ?? -1;
            // ToList fixes the set of runs before PickRun changes the window.
            foreach (var r in Studies.Runs(part.Doc).Where(r => r.N != firstN).ToList())
            {
                d.PickRun(win, r.N);
                shown.Add(d.Read(win));
            }
            var runs = Studies.Runs(part.Doc);
            if (runs.Count >= 2) res["compare"] = d.Compare(win, runs[0].N, runs[^1].N);
            res["messages"] = d.Messages.DeepClone();
            d.CloseAll();
        });
        res["shown"] = shown;
        res["problems"] = new JsonArray([.. rd.Problems.Select(p => (JsonNode)p)]);
        // Expects one read per run found: for a = 3, the first window plus two picked runs make
        // three entries in shown.
        Check("the results open after the restart", rd.Problems.Count == 0 && shown.Count == a,
            string.Join(" | ", rd.Problems));
    }

    /// <summary>
    /// Maps are sorted with ordinal key order, so the JSON comes out the same from run to run. A
    /// body with no Derived value is written as "file".
    /// </summary>
    private static JsonObject ProjectJson(ProjectOpen po) => new()
    {
        ["folder"] = po.Folder,
        ["beside"] = po.Beside,
        ["existing"] = po.Existing,
        ["changed"] = po.Changed,
        ["refused"] = po.Refused,
        ["where_note"] = po.WhereNote,
        ["project_id"] = po.Part.ProjectId,
        ["sentences"] = new JsonArray([.. po.Sentences.Select(s => (JsonNode)s)]),
        ["not_placed"] = new JsonArray([.. po.NotPlaced.Select(n => (JsonNode)new JsonObject
        {
            ["what"] = n.What, ["owner"] = n.Owner, ["set"] = n.Set, ["name"] = n.Name
        })]),
        ["face_map"] = new JsonObject(po.FaceMap
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
        ["body_map"] = new JsonObject(po.BodyMap
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
        ["match"] = po.MatchReply?.DeepClone(),
        ["tags"] = new JsonObject(po.Part.Tags
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value.Role))),
        ["up"] = po.Part.UpAxis,
        ["up_source"] = po.Part.UpSource,
        ["bodies"] = new JsonArray([.. po.Part.Bodies.Select(b => (JsonNode)$"{b.Id} {b.Name} {b.Derived ?? "file"}")])
    };

    /// <summary>A start from the project itself: the studies it records, the
    /// analysis of its connectivity, and (given an export folder) the export of
    /// its own study into that folder.</summary>
    private static void FromProjectChecks(StepPartModel part, string? studyPath,
        string? exportDir, CheckFn Check, JsonObject report)
    {
        var existing = SoloProject.Of(part);
        // A failed check here does not stop the method; the study list, steps and analysis are
        // still recorded.
        Check("the part was opened with its project",
            existing != null && existing.Existing && existing.Refused == null, existing?.Refused);
        var res = new JsonObject();
        report["from_project"] = res;

        res["studies"] = new JsonArray(Studies.HasAny(part.Doc)
            ? Studies.All(part.Doc).Select(s => (JsonNode)(s.Id + ": " + s.Name)).ToArray()
            : []);
        var steps = Steps.Evaluate(part.Doc);
        res["steps"] = StepsJson(steps);

        try
        {
            // An analysis that throws is stored as analysis_problem, and the export below is still
            // attempted.
            var analysis = Study.Analyse(part.Doc);
            res["analysis"] = new JsonObject
            {
                ["type"] = analysis.Type.ToString(),
                ["fluid"] = analysis.Fluid?.Name,
                ["ports"] = new JsonArray([.. analysis.Ports.Select(p =>
                    (JsonNode)$"{p.Label}: {p.Role} {p.Patch}, {p.Faces.Count} face(s), {p.AreaM2:R} m²")]),
                ["issues"] = new JsonArray([.. analysis.Issues.Select(i =>
                    (JsonNode)((i.Blocking ? "blocking: " : "note: ") + i.Message))])
            };
        }
        catch (Exception exception) { res["analysis_problem"] = exception.Message; }

        if (exportDir == null) return;
        // Without a study file the settings are empty, so the defaults apply: 8 cores, mode "run",
        // run 1, conducting_bodies_sst true. A file whose root is not an object gives null, and
        // the first read below then throws inside the try, which ends in export_problem.
        var studySettings = studyPath != null
            ? JsonNode.Parse(File.ReadAllText(studyPath)) as JsonObject
            : new JsonObject();
        try
        {
            var study = StudyIO.Export(part, new StudyIO.Machine
            {
                Cores = (int)(studySettings!["run"]?["cores"] ?? 8) ,
                Mode = (string?)studySettings["run"]?["mode"] ?? "run",
                Run = (int)(studySettings["run"]?["run"] ?? 1),
                ConductingBodiesSst = studySettings["run"]?["conducting_bodies_sst"]
                    is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true
            });
            Directory.CreateDirectory(exportDir);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(Path.Combine(exportDir, "app_study.json"),
                study.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    // '+' stays '+'
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }), new UTF8Encoding(false));
            // The export_job call blocks until it replies, for up to ten minutes, and is given an
            // absolute output path under the export folder's "job".
            var reply = part.Geo.CallAsync("export_job", new JsonObject
            {
                ["study"] = study,
                ["out"] = Path.Combine(Path.GetFullPath(exportDir), "job")
            }, timeout: TimeSpan.FromMinutes(10)).GetAwaiter().GetResult();
            res["export"] = new JsonObject
            {
                ["job_dir"] = (string?)reply["job_dir"],
                ["cells"] = reply["cells"]?.DeepClone()
            };
        }
        catch (Exception exception) { res["export_problem"] = exception.Message; }
    }

    /// <summary>
    /// A null view gives null, and "data_complete" is true only when the data folder exists and
    /// holds meta.json.
    /// </summary>
    private static JsonObject? RunViewJson(RunView? v)
    {
        if (v == null) return null;
        return new JsonObject
        {
            ["job"] = v.JobFolder,
            ["label"] = v.Label,
            ["data_dir"] = v.DataDir,
            ["mesh_dir"] = v.MeshDir,
            ["up"] = v.UpAxis,
            ["us"] = v.Us,
            ["mode"] = v.Mode,
            ["data_complete"] = v.DataDir != null && File.Exists(Path.Combine(v.DataDir, "meta.json"))
        };
    }
}
