/*
 * Runs the self-test's study stage. A study file is applied to the part, either through the app's
 * own windows or through StudyIO, and the outcome and step states go into a shared JSON report,
 * with each expectation passed to the Check callback. It then takes away the study's wind speed or
 * inlet faces to see the steps report the gap, and puts them back. With --run, the held job may be
 * checked first, the run is followed through RunDrive, and further check groups chosen by flags
 * run after it; given an export folder, the study is exported and the geometry server writes the
 * job folder. LiveCheck follows a run with a results window open and samples its live state
 * before, during and after.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// The standalone self-test: a study file applied, its steps checked, and, when asked,
/// a run followed through the app's windows and the job folder exported.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// The study file must hold a JSON object, or the null-forgiving uses of through below throw.
    /// The method returns early in three places: after the apply if it reported problems, when
    /// --job-must finds the held job lacking, and when no export folder was given.
    /// </summary>
    private static void StudyChecks(
        StepPartModel part, string studyPath, string? exportDir, CheckFn Check, JsonObject report)
    {
        // --windows drives the app's own windows through WindowDrive; without it the study
        // goes through StudyIO.Apply.
        var through = JsonNode.Parse(File.ReadAllText(studyPath)) as JsonObject;
        // Read right after the apply, so apply_s times only the apply.
        var sw = Stopwatch.StartNew();
        bool windows = Environment.GetCommandLineArgs().Contains("--windows");
        var argv = Environment.GetCommandLineArgs();
        int ri = Array.IndexOf(argv, "--run");
        // The word after --run picks the mode, or is null when --run is absent or last. For
        // example, "--run mesh" gives "mesh" and any other word, such as "--run full", gives
        // "run".
        string? mesh = ri >= 0 && ri + 1 < argv.Length ? argv[ri + 1] : null;
        // Jobs are sent only when a run was asked for, while runs are always held.
        SoloWindows.SendJobs = mesh != null;
        SoloRun.Hold = true;
        WindowDrive.RunMode = mesh == null ? null : mesh == "mesh" ? "mesh" : "run";

        var driven = windows ? WindowDrive.Apply(part, through!) : null;
        // Without --windows the async apply is waited on synchronously; either way the result is a
        // list of problem strings.
        var problems = windows ? driven!.Problems : StudyIO.ApplyAsync(part, through!).GetAwaiter().GetResult();
        report["study"] = new JsonObject
        {
            ["file"] = Path.GetFullPath(studyPath),
            ["apply_s"] = Math.Round(sw.Elapsed.TotalSeconds, 3),
            ["problems"] = new JsonArray([.. problems.Select(p => (JsonNode)p)]),
            ["through"] = windows ? "windows" : "StudyIO",
        };
        if (windows)
        {
            // The trail is cloned because a JsonNode can have only one parent, and it still
            // belongs to the drive result.
            report["study"]!["trail"] = driven!.Trail.DeepClone();
            report["study"]!["windows_seen"] = new JsonArray([.. driven.Seen.Select(s => (JsonNode)s)]);
            report["study"]!["driven"] = new JsonArray([.. Drive.Steps.Select(s => (JsonNode)s)]);
            report["study"]!["touched"] = new JsonObject(
                Drive.Touched().Select(kv => KeyValuePair.Create(kv.Key,
                    (JsonNode)new JsonArray([.. kv.Value.Select(x => (JsonNode)x)]))));
            report["study"]!["untouched"] = new JsonObject(
                Drive.Untouched().Select(kv => KeyValuePair.Create(kv.Key,
                    (JsonNode)new JsonArray([.. kv.Value.Select(x => (JsonNode)x)]))));
            report["study"]!["no_screen_violations"] = new JsonArray([.. NoScreenGuard.Violations.Select(s => (JsonNode)s)]);
        }
        // This check comes before the early return, so a failed apply is still recorded as a
        // failed check.
        Check("the study applies", problems.Count == 0, string.Join(" | ", problems));
        if (part.ServerBodies != null)
        {
            // the bodies the geometry server holds, against the app's
            report["study"]!["server_bodies"] = new JsonArray([.. part.ServerBodies.Select(b => (JsonNode)b)]);
            // Agrees is only asked when the part holds the server's body list; the detail lists
            // both sides' body ids.
            Check("the app's bodies and the geometry server's agree after a removal", part.Agrees(),
                "app: " + string.Join(", ", part.Bodies.Select(b => b.Id))
                + "; server: " + string.Join(", ", part.ServerBodies));
        }
        // The analysis and step checks below assume the study is fully in the document.
        if (problems.Count > 0) return;

        var study = Study.Analyse(part.Doc);
        report["study"]!["analysis"] = new JsonObject
        {
            ["type"] = study.Type.ToString(),
            ["fluid"] = study.Fluid?.Name,
            ["ports"] = new JsonArray([.. study.Ports.Select(p =>
                (JsonNode)$"{p.Label}: {p.Role} {p.Patch}, {p.Faces.Count} face(s), {p.AreaM2:R} m²")]),
            ["issues"] = new JsonArray([.. study.Issues.Select(i =>
                (JsonNode)((i.Blocking ? "blocking: " : "note: ") + i.Message))]),
        };

        var statuses = Steps.Evaluate(part.Doc);
        report["study"]!["steps"] = StepsJson(statuses);
        // Only the first four statuses must be done; later steps are not judged here.
        Check("steps 1 to 4 are done (the add-in's own Steps.Evaluate)",
            statuses.Take(4).All(s => s.State == "done"),
            string.Join(" | ", statuses.Take(4).Where(s => s.State != "done").Select(s => s.Line)));

        if (study.Type == StudyType.NaturalConvection)
        {
            // without its wind speed a step must say so; then the wind goes back
            var flow0 = Store.ReadFlow(part.Doc);
            // WindKind "en" keeps the wind in Vb0, any other kind in WindSpeed; the old value is
            // saved before it is zeroed so it can be written back.
            bool en = flow0.WindKind == "en";
            double wind0 = en ? flow0.Vb0 : flow0.WindSpeed;
            // Each change is made inside its own named part.Edit.
            using (var edit = part.Edit("self-test: no wind"))
            {
                var f = Store.ReadFlow(part.Doc);
                if (en) f.Vb0 = 0; else f.WindSpeed = 0;
                Store.WriteFlow(part.Doc, f);
            }
            var bad = Steps.Evaluate(part.Doc);
            report["study"]!["steps_without_inlet"] = StepsJson(bad);
            string words = en
                ? "The basic wind velocity v_b,0 must be greater than 0"
                : "Wind velocity must be greater than 0";
            // Passes when any of the first four steps is not done and lists a missing line that
            // begins with the expected text for that wind kind.
            Check("without its wind speed, a step says so in the add-in's words",
                bad.Take(4).Any(s => s.State != "done" && s.Missing.Any(m => m.StartsWith(words))),
                string.Join(" | ", bad.Take(4).Select(s => s.State + ": " + string.Join("; ", s.Missing))));
            using (var edit = part.Edit("self-test: wind back"))
            {
                var f = Store.ReadFlow(part.Doc);
                if (en) f.Vb0 = wind0; else f.WindSpeed = wind0;
                Store.WriteFlow(part.Doc, f);
            }
            // The restore must bring steps 1 to 4 back to done, so the removal left nothing
            // behind.
            Check("the wind back: steps 1 to 4 done again",
                Steps.Evaluate(part.Doc).Take(4).All(s => s.State == "done"), null);
        }
        else
        {
            // without its inlet faces, 2 Boundaries must say so and 4 is done or blocked by 2;
            // then the inlet goes back
            var inlets = part.Tags.Where(kv => kv.Value.Role == "Inlet").Select(kv => kv.Key).ToList();
            // Every inlet face's role is read before any is cleared, so that the restore writes
            // back exactly what was there.
            var tags = inlets.ToDictionary(face => face, face => Roles.Read(part.Doc.FaceOf(face)));
            using (var edit = part.Edit("self-test: inlet taken away"))
                foreach (var face in inlets) Roles.Clear(part.Doc.FaceOf(face));
            var bad = Steps.Evaluate(part.Doc);
            report["study"]!["steps_without_inlet"] = StepsJson(bad);
            // Indexes 0 to 3 are steps 1 to 4. Step 2 must name the missing inlet or outlet, steps
            // 1 and 3 must stay done, and step 4 may be done or blocked by step 2.
            Check("without its inlet, 2 Boundaries says so in the add-in's words",
                bad[1].State != "done" && bad[1].Missing.Any(Study.IsMissingInletOutlet)
                && bad[0].State == "done" && bad[2].State == "done"
                && (bad[3].State == "done" || blockedBy2(bad[3])),
                bad[1].Line + " | 4 Mesh: " + bad[3].State + " " + string.Join("; ", bad[3].Missing));
            using (var edit = part.Edit("self-test: inlet back"))
                foreach (var kv in tags) Roles.Write(part.Doc.FaceOf(kv.Key), kv.Value);
            Check("the inlet back: steps 1 to 4 done again",
                Steps.Evaluate(part.Doc).Take(4).All(s => s.State == "done"), null);
        }
        // Blocked means state "later" with a first missing entry that starts with the step 2
        // prefix, compared ordinally; a "later" step with no missing entries does not count.
        static bool blockedBy2(StepStatus s) =>
            s.State == "later" && s.Missing.Count > 0
            && s.Missing[0].StartsWith("Blocked by 2 Boundaries: ", StringComparison.Ordinal);

        int aiAt = Array.IndexOf(argv, "--ai-kind");
        // Without --run the AI kind checks run here; with --run they run only after the run,
        // further down.
        if (mesh == null && aiAt >= 0 && aiAt + 1 < argv.Length)
            AiKindChecks(part, through!, argv[aiAt + 1], Check, report);
        int tutorAt = Array.IndexOf(argv, "--tutor");
        if (tutorAt >= 0 && tutorAt + 1 < argv.Length)
            TutorChecks(part, argv[tutorAt + 1], Check, report);

        if (mesh != null)
        {
            int minutesAt = Array.IndexOf(argv, "--run-minutes");
            // Parsed with the invariant culture, so "1.5" means one and a half minutes. A missing
            // or unparsable value gives 90.
            double minutes = minutesAt >= 0 && minutesAt + 1 < argv.Length
                && double.TryParse(argv[minutesAt + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double mm) ? mm : 90;
            // --job-must: the held job must carry what it names, checked before the solve
            int jmAt = Array.IndexOf(argv, "--job-must");
            if (jmAt >= 0 && jmAt + 1 < argv.Length)
            {
                // JobMust returns null when the held job carries everything named, or else a
                // description of what is missing.
                string? broke = JobMust(part, argv[jmAt + 1], report);
                if (broke != null)
                {
                    Check("the held job carries what --job-must names (checked before the solve)", false, broke);
                    // Returning here skips the solve, the flag-driven checks and the export.
                    return;
                }
            }
            // minutes is how long to wait for this run's finish (default 90)
            var drive = RunDrive.Follow(part, mesh, TimeSpan.FromMinutes(minutes));
            drive.Report["mode"] = mesh;
            report["run"] = drive.Report;
            Check("the run was followed to its end through the windows",
                drive.Problems.Count == 0, string.Join(" | ", drive.Problems));
            // The optional check groups run in a fixed order after the run: results, actions,
            // quality, force group, report, video, then AI kind.
            if (argv.Contains("--results"))
                ResultsChecks(part, through!, argv, minutes, Check, report);
            if (argv.Contains("--actions"))
                ActionChecks(part, minutes, Check, report);
            int qAt = Array.IndexOf(argv, "--quality");
            if (qAt >= 0 && qAt + 1 < argv.Length) QualityChecks(part, argv[qAt + 1], minutes, Check, report);
            int fgAt = Array.IndexOf(argv, "--force-group");
            if (fgAt >= 0 && fgAt + 1 < argv.Length)
                ForceGroupChecks(part, through!, argv[fgAt + 1], minutes, Check, report);
            int pbAt = Array.IndexOf(argv, "--report");
            if (pbAt >= 0 && pbAt + 1 < argv.Length) ReportChecks(part, argv[pbAt + 1], Check, report);
            int vidAt = Array.IndexOf(argv, "--video");
            if (vidAt >= 0 && vidAt + 1 < argv.Length) VideoChecks(part, through!, argv[vidAt + 1], Check, report);
            if (aiAt >= 0 && aiAt + 1 < argv.Length)
                AiKindChecks(part, through!, argv[aiAt + 1], Check, report);
        }
        if (exportDir == null) return;

        // Machine settings come from the study's run object. Cores defaults to 8, mode to "run"
        // and run to 1. The conducting bodies SST flag stays true unless the file gives a JSON
        // boolean, so a string "false" still yields true.
        var study2 = StudyIO.Export(part, new StudyIO.Machine
        {
            Cores = (int?)(through!["run"]?["cores"]) ?? 8,
            Mode = (string?)(through!["run"]?["mode"]) ?? "run",
            Run = (int?)(through!["run"]?["run"]) ?? 1,
            ConductingBodiesSst = through!["run"]?["conducting_bodies_sst"] is JsonValue cb && cb.TryGetValue<bool>(out var cbSst) ? cbSst : true,
        });
        Directory.CreateDirectory(exportDir);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(exportDir, "app_study.json"), study2.ToJsonString(
            new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                // through the default encoder, non-ASCII text would come out escaped
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }),
            new System.Text.UTF8Encoding(false));

        var msw = Stopwatch.StartNew();
        // The geometry server writes the job under the export folder's "job" subfolder and is
        // given up to ten minutes; the call is waited on synchronously.
        var job = part.Geo.CallAsync("export_job", new JsonObject
        {
            ["study"] = study2,
            ["out"] = Path.Combine(Path.GetFullPath(exportDir), "job"),
        }, null, default, TimeSpan.FromMinutes(10)).GetAwaiter().GetResult();
        report["study"]!["export"] = new JsonObject
        {
            ["job_dir"] = (string)job["job_dir"]!,
            ["cells"] = job["cells"]?.DeepClone(),
            ["s"] = Math.Round(msw.Elapsed.TotalSeconds, 2),
        };
        // Existence is checked on the folder the server reported, not on the path that was sent.
        Check("the job folder is written", Directory.Exists((string)job["job_dir"]!), null);
        string? guardError = null;
        // UpGuard reports a mismatch by throwing, and its message becomes the check's detail.
        try { SoloJob.UpGuard(part.Doc, (string)job["job_dir"]!); }
        catch (Exception e) { guardError = e.Message; }
        // The study's up axis is stored next to the export so a failed up check can be read
        // against it.
        report["study"]!["export"]!["study_up"] = Study.Analyse(part.Doc).UpAxis;
        Check("the job's up is the study's up", guardError == null, guardError);
    }

    /// <summary>
    /// Follows a run with a results window open on it, sampling before, during and after,
    /// and checks that the window knew the run was live while it ran and not after it.
    /// </summary>
    private static RunDrive LiveCheck(StepPartModel part, RunInfo run1, double minutes,
        JsonObject res, CheckFn Check)
    {
        var samples = new JsonArray();
        var live = new JsonObject { ["samples"] = samples };
        res["live_check"] = live;
        PostWindow? w1 = null;
        // These flags let reflection reach PostWindow's private LoadView method and page field.
        var bf = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        RunInfo? last = null;
        // since_s is the minutes times 60, rounded. So 0 gives 0, 2.5 gives 150, and the -1 used
        // for the after sample gives -60.
        void Sample(double min, string phase)
        {
            var o = new JsonObject { ["phase"] = phase, ["since_s"] = Math.Round(min * 60.0) };
            samples.Add(o);
        }

        var opened = ResultsDrive.With(part, d =>
        {
            // Any open results window is closed first, so the window under test is the one opened
            // on this job folder.
            PostWindow.CloseCurrent();
            w1 = d.OpenResults(run1.JobFolder);
            // The private LoadView is called with "tv_study" so the window shows the study's view
            // before the run starts.
            typeof(PostWindow).GetMethod("LoadView", bf)!.Invoke(w1, ["tv_study"]);
        });
        live["open_problems"] = new JsonArray([.. opened.Problems.Select(p => (JsonNode)p)]);
        var page = w1 == null ? null : typeof(PostWindow).GetField("page", bf)?.GetValue(w1);
        live["page"] = page?.GetType().Name;
        // page_core is true only when the page is a WebView2 whose CoreWebView2 has been created.
        live["page_core"] = page is WebView2 w && w.CoreWebView2 != null;
        Sample(0, "before");

        // RunDrive calls this hook while it follows the run. The finally clears it even if Follow
        // throws, so later runs do not add samples here.
        RunDrive.Sample = min => Sample(min, "during");
        RunDrive f;
        try { f = RunDrive.Follow(part, "run", TimeSpan.FromMinutes(minutes)); }
        finally { RunDrive.Sample = null; }
        // Six rounds of tick, pump, half-second sleep and pump give the window at least three
        // seconds to see the run end before the after sample.
        for (int k = 0; k < 6; k++)
        {
            SoloWindows.Tick(part);
            Drive.Pump(3);
            System.Threading.Thread.Sleep(500);
            Drive.Pump(3);
        }
        Sample(-1, "after");

        // samples always holds at least the before and after entries, so Last cannot fail, and it
        // returns the after sample.
        var liveLast = System.Linq.Enumerable.Last(samples);
        // Passes when any during sample shows the run live and the live document is the part.
        Check("the results window knew the run was live (LiveDoc, RunLive) while it ran",
            w1 != null && samples.Any(s => s!["phase"]!.GetValue<string>() == "during"
                && Clear(s, "run_live") && Clear(s, "livedoc_is_part")), live.ToJsonString());
        // the page's live state is only judged where the page has a WebView2 core
        if ((bool)live["page_core"]!)
            Check("the window's live state followed (liveShown) while it ran",
                samples.Any(s => Clear(s, "live_shown")), live.ToJsonString());
        else live["live_shown_not_judged"] = "the page has no WebView2 core without a screen: ShowLive (the links dimmed) does not run";
        // After the run, the last sample must show none of the three live flags.
        Check("after the run: neither live nor shown live",
            !Clear(liveLast, "run_live") && !Clear(liveLast, "live_shown") && !Clear(liveLast, "livedoc_is_part"), liveLast!.ToJsonString());
        // Errors while disposing are swallowed so that CloseCurrent still runs and the drive
        // result is returned.
        try { if (w1 != null && !w1.IsDisposed) w1.Dispose(); } catch { }
        PostWindow.CloseCurrent();
        return f;
    }
}
