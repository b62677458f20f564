/*
 * Runs self-checks that drive the app's own windows and record what they show into a shared JSON
 * report. Each check is reported through the check callback. QualityChecks chains study-quality
 * actions, with each action starting from the run the previous one produced, and follows the new
 * runs to their end. ReportChecks opens one run's results, submits the spec file's report requests
 * and polls each request's folder for request.json and then status.json. ExploreChecks swaps the
 * Ui and SoloExplore hooks for recorders, walks every link on the Explore page through the private
 * Act handler, and restores the hooks in its finally block.
 */
using System.Runtime.InteropServices;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Checks driven through the app's own windows: the study-quality actions,
/// report requests through the results window, and the Explore page.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// The study-quality actions as the results page offers them: each action's
    /// dialog answered, the runs it sent followed to their end, and what the
    /// compare window then shows for the last of them.
    /// </summary>
    static void QualityChecks(StepPartModel part, string actions, double minutes,
        CheckFn check, System.Text.Json.Nodes.JsonObject report)
    {
        // The steps array is attached to the report before the loop, so steps already added stay
        // in the report even when a failed check returns early.
        var steps = new System.Text.Json.Nodes.JsonArray();
        report["quality"] = new System.Text.Json.Nodes.JsonObject
        {
            ["actions"] = actions, ["steps"] = steps
        };
        var doc = part.Doc;
        SoloWindows.Tick(part);

        // Every action needs a starting run, and the first action starts from the latest one.
        var last = Studies.LastRun(doc);
        if (last == null)
        { check("a first run to check", false, null); return; }

        // Actions are split on commas, trimmed, and blanks are dropped, so "verify, ,check_mesh"
        // gives two actions.
        foreach (string action in actions.Split(',',
            StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            var step = new System.Text.Json.Nodes.JsonObject
            {
                ["action"] = action, ["from"] = RunJson(last)
            };
            // The step is added before its run is driven, so an action that stops the loop still
            // shows in the report with its starting run.
            steps.Add(step);

            (string windowTitle, string button) = action switch
            {
                "verify" => ("verify ×3", "Start the three runs"),
                "check_mesh" => ("check the mesh", "Run the coarser mesh"),
                _ => ("check the mesh", "Run the finer mesh")
            };
            // This is the highest run number before acting, or 0 when there are none; runs
            // numbered above it are the ones this action sends.
            int before = Studies.Runs(doc).Select(r => r.N).DefaultIfEmpty(0).Max();
            SoloRun.Hold = true;
            // A local is used for each pass, so the lambda reads the run this action starts from
            // rather than the later reassignment of last.
            var acted = last;
            var answers = ActionDrive.With(part, d =>
            {
                // The dialog is answered according to the switch above, and any action other than
                // verify or check_mesh takes the finer-mesh answer.
                d.Answer(windowTitle, button);
                Drive.Steps.Add($"results page: Study quality › {action}");
                SoloWindows.HookQualityFor(part);
                // the page's action, the same path the window's buttons use
                PostWindow.Act.Invoke(action, acted.JobFolder);
            });
            step["dialogs"] = answers.Dialogs;
            check($"{action}: the study quality action asks and is answered",
                answers.Problems.Count == 0, string.Join(" | ", answers.Problems));

            // Runs are ordered by number, so the last of them is the one the compare window is
            // read for.
            var sent = Studies.Runs(doc).Where(r => r.N > before).OrderBy(r => r.N).ToList();
            // verify sends three runs and every other action sends one; a wrong count ends the
            // whole loop, so later actions are not tried.
            int expected = action == "verify" ? 3 : 1;
            step["sent"] = new System.Text.Json.Nodes.JsonArray(
                sent.Select(r => (System.Text.Json.Nodes.JsonNode?)RunJson(r)).ToArray());
            check($"{action}: sent {expected} run(s)", sent.Count == expected, sent.Count.ToString());
            if (sent.Count != expected) return;

            // The follow time scales with the run count, so minutes=20 with verify allows 60
            // minutes.
            var runDrive = RunDrive.Follow(part, "run",
                TimeSpan.FromMinutes(minutes * expected));
            step["follow"] = runDrive.Report;
            check($"{action}: the run(s) were followed to their end",
                runDrive.Problems.Count == 0, string.Join(" | ", runDrive.Problems));

            // the app's own tick, as after a finished run
            SoloWindows.Tick(part);
            var mine = sent.Last();
            var shown = new System.Text.Json.Nodes.JsonObject();
            // A failure in the compare window is recorded as an error in the step instead of
            // stopping the checks.
            try
            {
                var v = CompareWindow.VerifyFor(doc, mine);
                // mesh_pct is null when VerifyFor returns null; otherwise it maps each key to its
                // value.
                shown["mesh_pct"] = v == null ? null
                    : new System.Text.Json.Nodes.JsonObject(
                        v.Select(kv => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(kv.Key, kv.Value)));
                shown["text"] = CompareWindow.LastVerifyText;
            }
            catch (Exception ex) { shown["error"] = ex.Message; }
            step["shown"] = shown;
            // The next action starts from the run this one produced.
            last = mine;
        }
    }

    /// <summary>
    /// Report requests through the results window: each request is typed and
    /// made, its request.json is awaited, its status is followed until it ends,
    /// and whether the licence token sits beside it is recorded before and after.
    ///
    /// Where the spec names a key under "activate", that licence is activated
    /// first through the app's own Licence.
    /// </summary>
    static void ReportChecks(StepPartModel part, string file, CheckFn check, System.Text.Json.Nodes.JsonObject report)
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        report["report"] = o;
        // The spec supplies requests, an optional activate key and an optional minutes value.
        var spec = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(file))!.AsObject();
        // Activation happens only when activate holds a JSON value; a failed activation ends the
        // checks before any request is made.
        if (spec["activate"] is System.Text.Json.Nodes.JsonValue key)
        {
            // Activate runs on a pool thread and the caller blocks until it returns.
            var a = System.Threading.Tasks.Task.Run(() => Licence.Activate((string?)key)).GetAwaiter().GetResult();
            check("the test licence is activated through Solo's own Licence (the test copy)", a.Ok, a.Ok ? Licence.Api : a.Message);
            if (!a.Ok) return;
        }
        o["api"] = Licence.Api;
        var doc = part.Doc;
        SoloWindows.Tick(part);

        var run1 = Studies.LastRun(doc)!;
        o["run"] = RunJson(run1);
        // The default is 30 minutes. The same figure bounds each request's status wait.
        double minutes = (double?)spec["minutes"] ?? 30;
        var list = new System.Text.Json.Nodes.JsonArray();
        o["requests"] = list;
        // The caller's Hold value is restored in the finally block, even when the drive throws.
        bool held = SoloRun.Hold;
        SoloRun.Hold = true;
        try
        {
            // the run's results opened, then each request typed and made
            var answers = ResultsDrive.With(part, d =>
            {
                d.UseAi = true;
                if (d.OpenResults(run1.JobFolder) == null)
                    throw new DriveFailed("the run's results did not open: " + d.Messages.ToJsonString());
                // A missing or non-array requests entry gives no requests, and entries that are
                // not objects are skipped.
                var entries = spec["requests"] as System.Text.Json.Nodes.JsonArray
                              ?? new System.Text.Json.Nodes.JsonArray();
                foreach (var r in ((System.Collections.IEnumerable)entries).OfType<System.Text.Json.Nodes.JsonObject>())
                {
                    var item = new System.Text.Json.Nodes.JsonObject();
                    list.Add(item);

                    string outs = System.IO.Path.Combine(run1.JobFolder, "reports");
                    // Existing report folders are snapshotted, compared case-insensitively, so the
                    // new request is the folder not in this set that holds request.json.
                    var before = System.IO.Directory.Exists(outs)
                        ? System.IO.Directory.GetDirectories(outs).ToHashSet(StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>();
                    // the window writes request.json into a new folder
                    Drive.Steps.Add($"results window: typed \"{(string)r["text"]}\", " +
                                    $"formats {(string)r["formats"]}, Make it");
                    // Missing text becomes empty, missing formats become html, and flags may stay
                    // null.
                    item["submit"] = PostWindow.TestSubmit((string)r["text"] ?? "",
                        (string)r["formats"] ?? "html", (string?)r["flags"]);
                    string? dir = null;
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    // The folder is polled for up to two minutes, pumping messages and then
                    // sleeping 200 ms between looks.
                    while (wait.Elapsed < TimeSpan.FromMinutes(2))
                    {
                        Drive.Pump(3);
                        dir = System.IO.Directory.Exists(outs)
                            ? System.IO.Directory.GetDirectories(outs)
                                .FirstOrDefault(x => !before.Contains(x)
                                    && System.IO.File.Exists(System.IO.Path.Combine(x, "request.json")))
                            : null;
                        if (dir != null) break;
                        System.Threading.Thread.Sleep(200);
                    }
                    item["dir"] = dir;
                    // When no folder appears, the problem is recorded and the loop goes on to the
                    // next request.
                    if (dir == null) { item["problem"] = "no request was written"; continue; }
                    try { item["request"] = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(
                            System.IO.Path.Combine(dir, "request.json"))); }
                    catch (Exception ex) { item["request"] = ex.Message; }
                    // This records whether licence.json sits in the folder when the request is
                    // found; sidecar_after records the same once the status wait ends.
                    item["sidecar_at_submit"] = System.IO.File.Exists(System.IO.Path.Combine(dir, "licence.json"));
                    // the request's status followed until it ends
                    string? status = null;
                    // The stopwatch is restarted so that seconds measures only the status wait.
                    wait.Restart();
                    while (wait.Elapsed < TimeSpan.FromMinutes(minutes))
                    {
                        SoloRun.Tick();
                        Drive.Pump(3);
                        // A missing or half-written status.json reads as null, and polling
                        // continues.
                        try { status = (string?)System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(
                                System.IO.Path.Combine(dir, "status.json")))?["status"]; }
                        catch { status = null; }
                        // The pattern binds before &&, so the loop ends on done, failed or
                        // question only once SoloRun.ReportLive is false.
                        if (status is "done" or "failed" or "question" && !SoloRun.ReportLive) break;
                        System.Threading.Thread.Sleep(1000);
                    }
                    // One more tick and pump runs after the loop, so the final status and files
                    // are read after the app has handled the end.
                    SoloRun.Tick();
                    Drive.Pump(3);
                    item["seconds"] = Math.Round(wait.Elapsed.TotalSeconds, 1);
                    try { item["status"] = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(
                            System.IO.Path.Combine(dir, "status.json"))); }
                    catch (Exception ex) { item["status"] = "no status.json: " + ex.Message; }
                    // The file list covers every file under the request folder, as paths relative
                    // to it.
                    item["files"] = new System.Text.Json.Nodes.JsonArray(System.IO.Directory
                        .GetFiles(dir, "*", System.IO.SearchOption.AllDirectories)
                        .Select(x => (System.Text.Json.Nodes.JsonNode?)System.IO.Path.GetRelativePath(dir, x))
                        .ToArray());
                    item["sidecar_after"] = System.IO.File.Exists(System.IO.Path.Combine(dir, "licence.json"));
                    item["window_outputs"] = PostWindow.TestDump();
                }
                // A copy is stored, because a JsonNode can belong to only one parent.
                o["messages"] = d.Messages.DeepClone();
                d.CloseAll();
            });
            o["problems"] = new System.Text.Json.Nodes.JsonArray(
                answers.Problems.Select(p => (System.Text.Json.Nodes.JsonNode?)p).ToArray());
            check("the report requests are made through the results window",
                answers.Problems.Count == 0, string.Join(" | ", answers.Problems));
            // A request passes only when its status object says done and licence.json is gone
            // afterwards. A request with no folder has no status object, so it fails, and its
            // problem text is shown.
            foreach (System.Text.Json.Nodes.JsonObject item in list)
            {
                bool foot = (string?)(item["status"] as System.Text.Json.Nodes.JsonObject)?["status"] == "done"
                            && item["sidecar_after"] is System.Text.Json.Nodes.JsonValue sb
                            && !(bool)sb;
                check("report " + (string?)item["dir"] + " ends done, its licence token removed",
                    foot, (string?)(item["status"] as System.Text.Json.Nodes.JsonObject)?["note"] ?? (string?)item["problem"]);
            }
        }
        finally { SoloRun.Hold = held; }
    }

    /// <summary>
    /// Explore: the window is opened once, its page is read back and checked
    /// against what a part can do, and each link is followed — an example link
    /// opens that example, every other link asks the Tutor its question, and
    /// without the Tutor a link says where to ask. Nothing may be shown on the desk.
    /// </summary>
    static void ExploreChecks(CheckFn check, System.Text.Json.Nodes.JsonObject report)
    {
        var shown = new System.Text.Json.Nodes.JsonObject();
        report["explore"] = shown;
        var opened = new List<System.Windows.Forms.Form>();
        var notices = new System.Text.Json.Nodes.JsonArray();
        // Screen violations collected from here are checked in the finally block, even after an
        // early return or an exception.
        NoScreenGuard.Install();
        // The three hooks are saved here and put back in the finally block.
        var openedModal = Ui.TestModal;
        var openedModeless = Ui.TestModeless;
        var openedAsk = SoloExplore.AskTutor;
        // Modeless windows are opened through Drive and collected instead of being shown, which
        // lets the window count be checked.
        Ui.TestModeless = f =>
        {
            Drive.Open(f);
            opened.Add(f);
        };
        var suggestShown = new List<string>();
        // Other modal dialogs have their texts recorded as a notice, get whichever button
        // Drive.Find returns for the match-anything predicate clicked, and answer OK.
        Ui.TestModal = f =>
        {
            // a suggestion window is recorded and cancelled, never shown
            if (Drive.Title(f).Contains("Suggest"))
            {
                suggestShown.Add(Drive.Title(f));
                return System.Windows.Forms.DialogResult.Cancel;
            }
            Drive.Open(f);
            notices.Add($"[{Drive.Title(f)}] {string.Join(" | ", Drive.Texts(f))}");
            var b = f.Controls.Count > 0
                ? Drive.Find<System.Windows.Forms.Button>(f, _ => true, "a button")
                : null;
            if (b != null) Drive.Click(b);
            return System.Windows.Forms.DialogResult.OK;
        };
        try
        {
            SoloWindows.OpenExplore(null);
            check("Explore opens (one window)", opened.Count == 1, $"{opened.Count} windows");
            // The finally block still restores the hooks and disposes the windows.
            if (opened.Count == 0) return;
            var form = opened[0];
            shown["title"] = Drive.Title(form);
            string path = SoloPaths.Under("explore.html");
            // A missing page reads as empty, which fails the next check through html.Length.
            string html = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
            shown["file"] = path;
            // the page's own wording, styles and tags taken out
            string text = System.Text.RegularExpressions.Regex.Replace(html, "<style>.*?</style>", "",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", " ");
            text = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ")).Trim();
            shown["text"] = text;
            // Phrases in ExploreUntrue are searched for in both the page text and the window
            // title.
            var untrue = ExploreUntrue.Where(u => text.Contains(u, StringComparison.Ordinal)
                || shown["title"]!.ToString()!.Contains(u)).ToList();
            check("Explore says only what a STEP part can do",
                html.Length > 0 && untrue.Count == 0, string.Join(", ", untrue));

            // the page's links, by their targets
            var links = System.Text.RegularExpressions.Regex
                .Matches(html, "href='calsavel://([^']+)'")
                .Select(m => m.Groups[1].Value).ToList();
            shown["links"] = new System.Text.Json.Nodes.JsonArray(links.Select(l => (System.Text.Json.Nodes.JsonNode?)l).ToArray());
            // Act is the page's private static link handler, invoked as (form, link, callback).
            var act = typeof(Calsavel.Explore).GetMethod("Act",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?? throw new DriveFailed("Explore has no link handler");
            // The detail shows the last 200 characters of the text.
            check("the page has no \"Tell\" line (removed for launch)",
                !text.Contains("Tell " + "us") && !links.Contains("tell"),
                text.Length > 200 ? text[^200..] : text);
            // This records any suggestion windows the modal hook has cancelled so far.
            shown["tell_opened"] = new System.Text.Json.Nodes.JsonArray(suggestShown.Select(t => (System.Text.Json.Nodes.JsonNode?)t).ToArray());

            // the example links each open that example — every installed
            // example, in the order the page writes them
            var examples = links.Where(l => l.StartsWith("example/")).ToList();
            var installed = Calsavel.SoloExamples.List().Select(x => x.Key).ToList();
            shown["example_links"] = new System.Text.Json.Nodes.JsonArray(
                examples.Select(l => (System.Text.Json.Nodes.JsonNode?)l).ToArray());
            check("the example links are the installed examples, each once",
                examples.Select(l => Uri.UnescapeDataString(l[8..])).SequenceEqual(installed),
                string.Join(", ", examples) + " vs " + string.Join(", ", installed));
            var openedEx = new List<string>();
            // OpenExample is saved and restored around the link loop.
            var openedExample = SoloExplore.OpenExample;
            try
            {
                // Each example link gets a throwaway form, disposed right after, and a callback
                // that records the key it opens.
                foreach (string e in examples)
                    using (var f = new System.Windows.Forms.Form())
                        act.Invoke(null, new object?[] { f, e, new Action<string>(k => openedEx.Add(k)) });
            }
            finally { SoloExplore.OpenExample = openedExample; }
            check("each example link opens its example", openedEx.SequenceEqual(installed),
                string.Join(", ", openedEx));

            // every other line asks the Tutor through its own "ask/" link
            links.RemoveAll(l => l.StartsWith("example/"));
            check("every other link on the page asks the Tutor",
                links.Count > 0 && links.All(l => l.StartsWith("ask/")),
                string.Join(", ", links.Where(l => !l.StartsWith("ask/"))));
            var asked = new List<string>();
            SoloExplore.AskTutor = q => asked.Add(q);
            foreach (string l in links) act.Invoke(null, new object?[] { form, l, null });
            // l[4..] drops "ask/", so the expected questions are the unescaped rest, in page
            // order.
            var expected = links.Select(l => Uri.UnescapeDataString(l[4..])).ToList();
            shown["asked"] = new System.Text.Json.Nodes.JsonArray(asked.Select(q => (System.Text.Json.Nodes.JsonNode?)q).ToArray());
            check("with the shell: every link asks the Tutor its question",
                asked.SequenceEqual(expected), $"{asked.Count} of {expected.Count}");
            // With no Tutor hook, the first link alone is followed. The check expects exactly one
            // notice over the whole run, so any earlier modal dialog would also fail it.
            SoloExplore.AskTutor = null;
            act.Invoke(null, new object?[] { form, links[0], null });
            shown["notice_without_shell"] = notices.Count > 0 ? notices[^1]?.DeepClone() : null;
            check("without the shell's Tutor the link says where to ask",
                notices.Count == 1 && notices[0]!.ToString()!.Contains("Open the CFD Tutor"),
                notices.ToJsonString());

            // the open window answers again — brought to the front, not repeated
            SoloWindows.OpenExplore(null);
            check("Explore opened again brings the same window (no second one)", opened.Count == 1,
                $"{opened.Count} windows");
        }
        finally
        {
            SoloExplore.AskTutor = openedAsk;
            Ui.TestModal = openedModal;
            Ui.TestModeless = openedModeless;
            // Errors while disposing are ignored so that the violation check still runs.
            foreach (var f in opened) { try { if (!f.IsDisposed) f.Dispose(); } catch { } }
            var vis = NoScreenGuard.Violations.ToList();
            shown["no_screen_violations"] = new System.Text.Json.Nodes.JsonArray(vis.Select(x => (System.Text.Json.Nodes.JsonNode?)x).ToArray());
            check("nothing was shown on the desk", vis.Count == 0, string.Join(" | ", vis));
        }
    }

}
