// SelfTest.cs. The add-in under a tape measure.
// Everything the add-in does goes through these calls, in the same order, and records what it saw.
// The window is not created; the server starts on the first call and says hello.
//
//   Calsavel.Standalone.exe --selftest step\part.step [--out DIR] [--timeout DUR] [--study FIX.json] [--export DIR]
//                [--ai FIX.json] [--two-studies MODEL.step FIX.json] [--reopen]
//                [--variant-run FIX.studyx] [--run-minutes M] [--explore] [--robust]
//
// reports DIR/selftest.json.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Diagnostics;
using Calsavel.Geo;
using Calsavel.Shell;

namespace Calsavel;

static partial class SelfTest
{
    /// <summary>
    /// Runs the add-in headless against one STEP file and records each observation as a named check
    /// in a JSON report. It returns 1 if any check failed or an exception escaped, and 0 otherwise.
    /// Run sets Solo's home, locates Python and the server, and builds the ShellForm and GeoClient
    /// without showing the window. It then times startup and the first hello, opens the part and
    /// applies it to the shell. Command-line flags choose at most one further family of checks, and
    /// both the early return for an unreadable file and the normal or exceptional end write
    /// selftest.json through Finish.
    /// </summary>
    public static int Run(string step, string outDir, TimeSpan timeout)
    {
        // The report starts at schema 1 with the step path and a UTC start time in the sortable
        // "u" format.
        var report = new JsonObject { ["schema"] = 1, ["step"] = step, ["started_utc"] = DateTime.UtcNow.ToString("u") };
        var checks = new JsonArray();
        report["checks"] = checks;
        var sw = Stopwatch.StartNew();
        // Check is a closure over code, so any failing check sets the exit to 1 and nothing sets
        // it back to 0.
        int code = 0;
        void Check(string name, bool ok, string detail = null)
        {
            checks.Add(new JsonObject { ["name"] = name, ["ok"] = ok, ["detail"] = detail });
            if (!ok) code = 1;
        }
        try
        {
            // Created first because the default solo home lives under outDir and Finish writes the
            // report there.
            Directory.CreateDirectory(outDir);
            // inv 102: --selftest runs the add-in, and the add-in's code must not see the add-in folder as anywhere Solo is.
            // A run that sets its own CALSAVEL_SOLO_HOME keeps it.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CALSAVEL_SOLO_HOME")))
                Environment.SetEnvironmentVariable("CALSAVEL_SOLO_HOME", Path.Combine(Path.GetFullPath(outDir), "solo-home"));
            // Read after the variable is set, so the report shows the home actually in force,
            // whether set by the caller or by this run.
            report["solo_home"] = SoloPaths.Home;
            Check("Solo's home is not the add-in's", !SoloPaths.InAddinFolder(SoloPaths.Home), SoloPaths.Home);
            // Placed after the solo home check, so that check is still recorded when no STEP is
            // given; the throw goes to the outer catch, which still writes the report with exit 1.
            if (string.IsNullOrEmpty(step)) throw new ArgumentException("--selftest needs a STEP file");
            // --robust is read from the process arguments, not from Run's parameters.
            bool robust = Environment.GetCommandLineArgs().Contains("--robust");
            // Locate may return nulls, and then the fallbacks python.exe and server.py are used,
            // with the found values kept in the report.
            var (py, serverPath) = GeoClient.Locate();
            report["python"] = py;
            report["server"] = serverPath;
            using (var shell = new ShellForm())
            using (var g = new GeoClient(py ?? "python.exe", serverPath ?? "server.py", Path.Combine(outDir, "geometry.log")) { DefaultTimeout = timeout })
            {
                shell.Geo = g;
                Check("window not created", !shell.IsHandleCreated && !shell.Visible);
                // the life, in pieces
                double procMs = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds - sw.Elapsed.TotalSeconds;
                var tShell = sw.Elapsed;
                // The first call starts the server, so the time from tShell to after hello covers
                // both the server start and the handshake.
                var hello = g.CallAsync("hello").GetAwaiter().GetResult();
                report["startup"] = new JsonObject
                {
                    ["process_to_main_s"] = Math.Round(procMs, 3),
                    ["shell_form_s"] = Math.Round(tShell.TotalSeconds, 3),
                    ["server_start_and_hello_s"] = Math.Round((sw.Elapsed - tShell).TotalSeconds, 3),
                };
                // DeepClone gives the report its own copy, since a JsonNode can belong to only one
                // parent.
                report["server_hello"] = hello.DeepClone();

                // Progress messages are gathered as strings while the part opens.
                var progress = new List<string>();
                var tOpen = sw.Elapsed;
                StepPartModel part = null;
                // Only GeoProblem is caught here, so an unreadable file becomes an open_problem
                // entry and the run goes on; any other exception goes to the outer catch.
                try
                {
                    part = StepPartModel.OpenAsync(g, Path.GetFullPath(step), new SyncProgress(p => progress.Add(p.ToString()))).GetAwaiter().GetResult();
                }
                catch (GeoProblem ex)
                {
                    // what a bad file costs: a named code and the explanation, not a code to decode
                    report["open_problem"] = new JsonObject { ["code"] = ex.Code, ["text"] = ex.Message };
                }
                // --project is honoured only when the part opened.
                if (part != null && Environment.GetCommandLineArgs().Contains("--project"))
                {
                    // inv 96: the project facts for the opened file.
                    var tProject = Stopwatch.StartNew();
                    var project = SoloProject.AttachAsync(part).GetAwaiter().GetResult();
                    report["project"] = ProjectJson(project);
                    report["project"]!["attach_s"] = Math.Round(tProject.Elapsed.TotalSeconds, 3);
                    var args = Environment.GetCommandLineArgs();
                    int vi = Array.IndexOf(args, "--variant-file");
                    // --variant-file needs a following value, and its checks may replace part with
                    // the model they return.
                    if (vi >= 0 && vi + 1 < args.Length)
                        part = VariantFileChecks(shell, part, args[vi + 1], Check, report);
                }
                // open_s also covers the project attach and the variant file checks when they run.
                report["open_s"] = Math.Round((sw.Elapsed - tOpen).TotalSeconds, 3);
                // Duplicates are removed first, keeping first-seen order, and then the list is
                // capped at 50 entries.
                report["progress"] = new JsonArray(progress.Distinct().Take(50).Select(p => (JsonNode)p).ToArray());
                if (part == null)
                {
                    // Passes only when an explanation exists and is longer than 20 characters.
                    Check("a file we cannot read is told in plain words", report["open_problem"]?["text"] is JsonValue v && ((string)v).Length > 20, (string)report["open_problem"]?["text"]);
                    shell.ShowOpenProblem(step, (string)report["open_problem"]["text"]);
                    report["tree"] = TreeJson(shell);
                    report["status"] = shell.StatusText;
                    // inv 34: the server survives a file it cannot read, and is still the same instance.
                    int pid = g.ProcessId;
                    var again = g.CallAsync("hello").GetAwaiter().GetResult();
                    Check("the server survives a bad file", g.Starts == 1 && (int)again["pid"] > 0 && g.ProcessId == pid);
                    // The unreadable-file path writes its server checks and returns here, skipping
                    // ApplyPart and the flag checks.
                    WriteServerChecks(g, step, robust, Check, report);
                    return Finish(report, outDir, sw, code);
                }
                // the window, with the real load
                var tApply = sw.Elapsed;
                // ApplyPart is timed on its own, and the next check confirms that applying a part
                // still leaves the window uncreated.
                shell.ApplyPart(part);
                report["apply_s"] = Math.Round((sw.Elapsed - tApply).TotalSeconds, 3);
                Check("window still not created", !shell.IsHandleCreated && !shell.Visible);
                report["part"] = PartJson(part);
                report["steps"] = new JsonArray(shell.Steps.Select(s => (JsonNode)new JsonObject
                {
                    ["number"] = s.Number, ["title"] = s.Title, ["state"] = s.State, ["missing"] = new JsonArray(s.Missing.Select(m => (JsonNode)m).ToArray())
                }).ToArray());
                // The strip as button strings.
                report["steps_bar"] = new JsonArray(shell.StepButtonTexts.Select(t => (JsonNode)t).ToArray());
                report["tree"] = TreeJson(shell);
                report["status"] = shell.StatusText;
                // the object tree, as it shows: the rows the window holds against the row model (25d).
                var rowsShown = shell.Rows.SelectMany(r => r.Flatten()).Select(r => r.Label).ToList();
                var treeShown = shell.TreeAsShown().Select(r => r.label).ToList();
                Check("tree rows in the window = the row model", rowsShown.SequenceEqual(treeShown), $"{treeShown.Count} rows");
                var a = Environment.GetCommandLineArgs();
                int si = Array.IndexOf(a, "--study");
                int ei = Array.IndexOf(a, "--export");
                int ai = Array.IndexOf(a, "--ai");
                int two = Array.IndexOf(a, "--two-studies");
                // The first flag that matches wins, in this order; given both --ai and --study,
                // only AiChecks runs. --two-studies needs two values after it, and --export passes
                // its value where it applies or null otherwise.
                if (ai >= 0 && ai + 1 < a.Length)
                    AiChecks(part, a[ai + 1], Check, report);
                else if (two >= 0 && two + 2 < a.Length)
                    TwoStudiesChecks(part, a[two + 1], a[two + 2], ei >= 0 && ei + 1 < a.Length ? a[ei + 1] : null, Check, report);
                else if (Array.IndexOf(a, "--variant-run") is int vr && vr >= 0 && vr + 1 < a.Length)
                {
                    int ri = Array.IndexOf(a, "--run-minutes");
                    // --run-minutes is parsed with the invariant culture; when it is missing or
                    // unparsable, 20 is used.
                    double runMin = ri >= 0 && ri + 1 < a.Length && double.TryParse(a[ri + 1],
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 20;
                    VariantChecks(part, a[vr + 1], runMin, Check, report);
                }
                else if (Array.IndexOf(a, "--suggest") is int sg && sg >= 0)
                    SuggestChecks(shell, Check, report);
                else if (Array.IndexOf(a, "--explore") is int ex && ex >= 0)
                    ExploreChecks(Check, report);
                else if (Array.IndexOf(a, "--two-studies-reopen") is int ro && ro >= 0)
                    TwoStudiesReopenChecks(part, ei >= 0 && ei + 1 < a.Length ? a[ei + 1] : null, Check, report);
                else if (Array.IndexOf(a, "--from-project") is int fp && fp >= 0)
                    FromProjectChecks(part, si >= 0 && si + 1 < a.Length ? a[si + 1] : null, ei >= 0 && ei + 1 < a.Length ? a[ei + 1] : null, Check, report);
                else if (si >= 0 && si + 1 < a.Length)
                    StudyChecks(part, a[si + 1], ei >= 0 && ei + 1 < a.Length ? a[ei + 1] : null, Check, report);
                else if (Array.IndexOf(a, "--reopen") is int r && r >= 0)
                    ReopenChecks(part, Check, report);
                else if (Array.IndexOf(a, "--variant-file") is int vf && vf >= 0)
                {
                    // Handled above, together with --project.
                }
                else
                    ShellChecks(shell, part, Check);
                // inv 34, again, after the file: the same instance, still the same handshake.
                WriteServerChecks(g, step, robust, Check, report);
            }
        }
        catch (Exception ex)
        {
            // The whole exception text, stack trace included, goes into the report.
            report["exception"] = ex.ToString();
            code = 1;
        }
        return Finish(report, outDir, sw, code);
    }

    static int Finish(JsonObject report, string outDir, Stopwatch sw, int code)
    {
        // total_s is taken when the report is written, so it includes everything before Finish.
        report["total_s"] = Math.Round(sw.Elapsed.TotalSeconds, 3);
        report["exit"] = code;
        File.WriteAllText(Path.Combine(outDir, "selftest.json"), report.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n",
            new System.Text.UTF8Encoding(false));
        return code;
    }

    static JsonObject PartJson(StepPartModel p)
    {
        return new JsonObject
        {
            ["name"] = p.DisplayName, ["path"] = p.Path, ["part_id"] = p.PartId, ["unit"] = p.FileUnit,
            ["us"] = p.IsUs, ["up"] = p.UpAxis, ["up_source"] = p.UpSource,
            ["bodies"] = new JsonArray(p.Bodies.Select(b => (JsonNode)new JsonObject
            {
                // faces comes from FaceCount while faces_listed counts what Faces returns for the
                // same body, so the report shows both side by side.
                ["id"] = b.Id, ["name"] = b.Name, ["status"] = b.Status, ["solid"] = b.Solid, ["left_out"] = b.LeftOut, ["closed"] = b.Closed,
                ["faces"] = b.FaceCount, ["faces_listed"] = p.Faces(b.Id).Count, ["volume_mm3"] = b.VolumeMm3,
                ["problems"] = new JsonArray(b.Problems.Select(x => (JsonNode)new JsonObject { ["code"] = x.Code, ["severity"] = x.Severity, ["text"] = x.Text }).ToArray()),
            }).ToArray()),
            ["notices"] = new JsonArray(p.Notices.Select(x => (JsonNode)new JsonObject { ["code"] = x.Code, ["severity"] = x.Severity, ["text"] = x.Text }).ToArray()),
            ["problems"] = new JsonArray(p.Problems.Select(x => (JsonNode)new JsonObject { ["code"] = x.Code, ["severity"] = x.Severity, ["text"] = x.Text }).ToArray()),
            ["groups"] = p.Bodies.Where(b => !b.LeftOut).SelectMany(b => p.Faces(b.Id)).Select(f => f.Group).Distinct().Count(),
            ["timings"] = new JsonObject(p.Part.Timings.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, kv.Value))),
        };
    }

    static JsonArray TreeJson(Shell.ShellForm shell)
        => new JsonArray(shell.TreeAsShown().Select(r => (JsonNode)new JsonObject
        {
            // Each shown row becomes one object, with its level written as depth and its image as
            // icon.
            ["depth"] = r.level, ["key"] = r.key, ["label"] = r.label, ["icon"] = r.image
        }).ToArray());
}
