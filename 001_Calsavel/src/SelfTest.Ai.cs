/*
 * Drives the AI features of the app headlessly and records what they do into a JSON report.
 * AiChecks follows a script: it licenses, sets up and fills the part, asks the tutor and the
 * set-up review, types each turn into the AI study window and can press Go. AiKindChecks runs one
 * named case, either the result review or a fan datasheet read, and then checks that the request
 * folder it wrote was removed. Both swap the Ui test hooks so dialogs are answered and windows are
 * kept off screen, and restore the hooks afterwards. SpendTotal measures AI cost as the difference
 * between two totals of the spend log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.CadShape;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
namespace Calsavel;

internal static partial class SelfTest
{
    /// <summary>
    /// Every script key is optional; a step runs only when its key is present. Failures inside the
    /// try become strings in problems, and the final Check passes only when that list is empty.
    /// </summary>
    static void AiChecks(StepPartModel part, string scriptPath, CheckFn Check, JsonObject report)
    {
        var script = JsonNode.Parse(File.ReadAllText(scriptPath)) as JsonObject
            ?? throw new ArgumentException("the AI script is not a JSON object");
        var rec = new JsonObject();
        report["ai"] = rec;
        var messages = new JsonArray(); rec["messages"] = messages;
        var problems = new List<string>();
        var modeless = new List<Form>();
        // Resets the guard, the driver and the earlier violations first, so that only what this
        // run puts on screen is counted in the final two checks.
        NoScreenGuard.Install(); Drive.Reset(); NoScreenGuard.Violations.Clear();
        // Saves the current hooks so the finally block can restore them even if a step throws.
        var tm = Ui.TestModal; var tl = Ui.TestModeless;
        Ui.TestModal = _ => DialogResult.OK;
        // Modeless windows are collected instead of shown, so they can be driven and then disposed
        // in the finally block.
        Ui.TestModeless = f => modeless.Add(f);                     // show it to no one, but keep it drivable
        var sw = Stopwatch.StartNew();
        try
        {
            // Establish field's licence through Solo's own Licence (the test copy).
            if (script["activate"] is JsonValue actK)
            {
                // Runs the activation on the thread pool and blocks until it returns, so the check
                // below sees its outcome before anything else runs.
                var key = (string)actK!; var ans = Task.Run(() => Licence.Activate(key)).GetAwaiter().GetResult();
                Check("the test licence is activated through Solo's own Licence (the test copy)", ans.Ok, ans.Ok ? Licence.Api : ans.Message);
            }
            SoloAi.HookFinder(part);
            if (script["up"] is JsonValue upK) part.SetUp((string)upK!, source: "user");
            var doc = part.Doc;
            if (script["fill"] is JsonArray fill)
            {
                // The selectors are resolved by the geometry service; if no faces array comes
                // back, an empty list is used, and the count check below then fails.
                var faces = (part.Geo.CallAsync("resolve", new JsonObject { ["selectors"] = fill.DeepClone(), ["on"] = "part" })
                    .GetAwaiter().GetResult()["faces"] as JsonArray) ?? new JsonArray();
                // FaceById may give null, so the check needs both the same count as the selectors
                // and no null entries.
                var ff = faces.Select(x => doc.FaceById((string)x!["face"]!)).ToList();
                Check("the openings to fill are found", ff.Count == fill.Count && ff.All(x => x != null),
                    string.Join(", ", ff.Select(x => x?.Id)));
                var one = FillInside.Make(doc.App, doc, ff!);
                rec["fill"] = (one.Ok ? "ok" : "not ok") + " · " + one.Text;
                Check("the Fill window's Make filled the inside", one.Ok, one.Text);
            }
            // Serialising and parsing again turns the object returned by Describe into a JsonNode
            // the report can hold.
            rec["describe"] = JsonNode.Parse(JsonSerializer.Serialize(AiStudy.Describe(doc)));
            rec["study_text"] = Finder.StudyText?.Invoke();

            // Baseline for the whole run's AI cost, which is subtracted again just before the
            // catch.
            double spend0 = SpendTotal();

            if (script["tutor"] is JsonValue tutorK)
            {
                string? got = null, why = null;
                // The callbacks set either got or why, and the wait ends on whichever comes first.
                SoloAi.AskTutor(part, (string)tutorK!, canvas => got = canvas.GetRawText(), d => why = d);
                WaitFor(() => got != null || why != null, 300, "the Tutor's answer");
                rec["tutor"] = got == null ? new JsonObject { ["failed"] = why } : JsonNode.Parse(got);
            }
            if (script["review_setup"] is JsonValue)
            {
                string? got = null, why = null;
                AiAssist.Wait(AiAssist.Send(new { request = "review_setup", text = "",
                        study = Finder.StudyText!.Invoke(), units = Finder.UnitsText!.Invoke(),
                        fixed_notes = new List<string>() }),
                    _ => { }, c => got = c.GetRawText(), d => why = d, 240);
                WaitFor(() => got != null || why != null, 300, "the set-up review");
                rec["review_setup"] = got == null ? new JsonObject { ["failed"] = why } : JsonNode.Parse(got);
            }

            // The turns, each with its fake answer where one is given.
            var turns = (script["turns"] as JsonArray) ?? new JsonArray();
            // Each turn must be a string; anything else throws and is recorded as a problem.
            var lines = turns.Select(x => (string)x!).ToList();
            var fakes = script["fakes"] as JsonArray;
            if (lines.Count > 0)
            {
                // Creates a study only when none has been chosen for the part yet, so the AI study
                // window has one to work on.
                if (!SoloChoice.Made(part)) SoloWindows.CreateStudy(part, "Study 1", FlowType.ExternalAuto);
                var win = SoloWindows.OpenAiStudy(part, null, null) ?? throw new DriveFailed("AI study did not open (consent or the AI switched off)");
                var f = F<Form>(win, "f"); var input = F<TextBox>(win, "input"); var send = F<Button>(win, "send");
                var go = F<Button>(win, "go"); var log = F<RichTextBox>(win, "log"); var status = F<Label>(win, "status");
                rec["opening_text"] = log.Text;
                var done = new JsonArray(); rec["turns"] = done;

                for (int t = 0; t < lines.Count; t++)
                {
                    if (fakes != null && t < fakes.Count && fakes[t] is JsonObject fk) AiStudy.TestFake = fk.ToJsonString();
                    // at marks where this turn's new log text starts and c0 marks the spend before
                    // it, so shown and cost_usd cover this turn only. For example, totals of
                    // 0.120000 before and 0.134500 after give 0.0145.
                    int at = log.TextLength; double c0 = SpendTotal();
                    Drive.Type(input, lines[t]); Drive.Click(send);
                    // The window's private busy flag, read by name, shows when the answer has
                    // finished arriving.
                    WaitFor(() => !(bool)FieldValue(win, "busy"), 300, "the AI study's answer");
                    done.Add(new JsonObject
                    {
                        ["sent"] = lines[t],
                        ["shown"] = log.Text[at..],
                        ["status"] = status.Text,
                        ["ready"] = (bool)FieldValue(win, "ready"),
                        ["go_enabled"] = go.Enabled,
                        ["plan"] = FieldValue(win, "plan") is JsonElement pe ? JsonNode.Parse(pe.GetRawText()) : null,
                        ["cost_usd"] = Math.Round(SpendTotal() - c0, 6)
                    });
                }

                // When asked: press Go and see what follows.
                if (script["go"] is JsonValue goK && (bool)goK!)
                {
                    // Holds the run before Go is pressed, so the job folder can be copied before
                    // the run goes on.
                    SoloRun.Hold = true;
                    if (script["answer_fake"] is JsonObject ansFake) AiStudy.TestFake = ansFake.ToJsonString();
                    int at = log.TextLength;
                    if (!go.Enabled) problems.Add("Go is not enabled: the plan was not ready");
                    else
                    {
                        Drive.Click(go);
                        WaitFor(() => !(bool)FieldValue(win, "busy"), 600, "Go (set up and start)");
                        string? job = FieldValue(win, "jobFolder") as string;
                        var gres = new JsonObject { ["shown"] = log.Text[at..], ["status"] = status.Text, ["job_folder"] = job };
                        rec["go"] = gres;
                        if (job != null)
                        {
                            // Copies the job into ai-held under the same folder name, along with
                            // its .study.json file when there is one, so the job is kept as it was
                            // sent.
                            string held = Path.Combine(SoloPaths.Home, "ai-held", Path.GetFileName(job));
                            CopyTree(job, held);
                            if (File.Exists(job + ".study.json")) File.Copy(job + ".study.json", held + ".study.json", true);
                            gres["job_as_sent"] = held;
                        }
                        // With hold set to true in the script, Hold stays on and the held job is
                        // cancelled below; in every other case it is released.
                        if (script["hold"] is JsonValue heldK && (bool)heldK!) { }
                        else SoloRun.Hold = false;
                        if (job != null && SoloRun.Hold)
                        {
                            // Writes an empty file named cancel into the job folder, then releases
                            // the hold and ticks the runner once so that it acts on it.
                            File.WriteAllText(Path.Combine(job, "cancel"), "");
                            SoloRun.Hold = false; SoloRun.Tick();
                            gres["held_and_cancelled"] = true;
                        }
                        else if (job != null && script["run_minutes"] is JsonValue min)
                        {
                            // The limit is run_minutes times 60; for example, 2 minutes gives 120.
                            WaitFor(() => (bool)FieldValue(win, "reported"), 60 * (double)(JsonNode)min!, "the run");
                            gres["run_status"] = RunState.Read(job).Status;
                            int after = log.TextLength;
                            // Looks only at log text added after the run reported, so an earlier
                            // "Your answer:" cannot end the wait.
                            WaitFor(() => log.Text[after..].Contains("Your answer:") || status.Text.Contains("did not come"), 300, "the answer after the run");
                            gres["after_run"] = log.Text[at..];
                            gres["answer_status"] = status.Text;
                        }
                    }
                }
                rec["log"] = log.Text;
                // Closing is best effort; the finally block still disposes any collected forms.
                try { f.Close(); } catch { }
            }
            rec["cost_usd"] = Math.Round(SpendTotal() - spend0, 6);
        }
        catch (Exception e) { problems.Add(e is DriveFailed || e is ShownWithoutScreen || e is NotInStepPart ? e.Message : e.ToString()); }
        finally
        {
            // Hold is cleared here whatever the script asked, so a failed step cannot leave later
            // runs held.
            Ui.TestModal = tm; Ui.TestModeless = tl; SoloRun.Hold = false;
            foreach (var f in modeless) try { if (!f.IsDisposed) f.Dispose(); } catch { }
            // Anything the guard saw shown on screen is turned into a problem, which also fails
            // the check on the next line.
            foreach (var v in NoScreenGuard.Violations) problems.Add("NOT ALLOWED ON THE DESK: " + v);
        }
        rec["problems"] = new JsonArray(problems.Select(p => (JsonNode)p).ToArray());
        Check("AI study driven without problems", problems.Count == 0, string.Join(" | ", problems));
        Check("nothing shown on the desk", NoScreenGuard.Violations.Count == 0);
    }

    /// <summary>
    /// Creates every subfolder first and then the root, then copies each file, overwriting what is
    /// already there. Target paths are made by text replacement of from with to inside each source
    /// path.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }

    /// <summary>
    /// Sums cost_usd over the JSON lines of the spend log named by CALSAVEL_AI_SPEND, or of a
    /// default path. A missing or unreadable file gives 0, and lines that fail to parse are
    /// skipped. For example, lines costing 0.01 and 0.02 total 0.03.
    /// </summary>
    static double SpendTotal()
    {
        string path = Environment.GetEnvironmentVariable("CALSAVEL_AI_SPEND") ?? @"C:\Users\tester\CFD\standalone-work\ai\spend.jsonl";
        double total = 0;
        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                try
                {
                    if (JsonNode.Parse(line)?["cost_usd"] is JsonValue cost) total += (double)cost;
                }
                catch { }
            }
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Listing the _ai folders before the case starts lets the request folder written by this case
    /// be found as the one that is new.
    /// </summary>
    static void AiKindChecks(StepPartModel part, JsonObject study, string file, CheckFn Check, JsonObject report)
    {
        var c = JsonNode.Parse(File.ReadAllText(file)).AsObject();
        var kind = (string?)c["kind"] ?? "";
        var o = new JsonObject { ["kind"] = kind };
        report["ai_kind"] = o;
        if (c["activate"] is JsonValue actK)
        {
            var key = (string)actK!; var ans = Task.Run(() => Licence.Activate(key)).GetAwaiter().GetResult();
            Check("the test licence is activated through Solo's own Licence (the test copy)", ans.Ok,
                ans.Ok ? Licence.Api : ans.Message);
            // A failed activation stops here, before Hold is changed, so there is nothing to
            // restore.
            if (!ans.Ok) return;
        }
        double minutes = (double?)c["minutes"] ?? 5;

        string aiRoot = System.IO.Path.Combine(SoloPaths.Jobs, "_ai");
        var before = Directory.Exists(aiRoot)
            ? Directory.GetDirectories(aiRoot).ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
        string? reqDir = null;                  // the folder this test's request was taken from
        // The previous Hold is restored in the outer finally, so any run started during the case
        // stays held only for its duration.
        bool heldBefore = SoloRun.Hold;
        SoloRun.Hold = true;
        try
        {
        if (kind == "review_result")
        {
            var run = Studies.LastRun(part.Doc, null);
            o["run"] = RunJson(run);
            // Turns every AI check on in the saved user settings; the change is written to disk.
            var kr = UserSettings.Load(); kr.AiChecks = "yes"; kr.Save();     // every check on
            var drive = ResultsDrive.With(part, rd =>
            {
            });
            o["problems"] = new JsonArray(drive.Problems.Select(p => (JsonNode)p).ToArray());
            // Passes only with no driver problems, an answer object and a panel with more than one
            // entry.
            Check("the result review is asked by the results window and shown in its ①",
                drive.Problems.Count == 0 && o["answer"] is JsonObject && ((JsonArray)o["panel"]!).Count > 1,
                string.Join(" | ", drive.Problems) + " " + o["panel"]?.ToJsonString());
        }
        else if (kind == "fan_curve")
        {
            var fanFaces = WindowDrive.FacesOf(part, study, c["fan_faces"] as JsonArray ?? new JsonArray(), (string?)c["fan_on"] ?? "fill");
            var tm = Ui.TestModal; var tmenu = Ui.TestMenu; var tml = Ui.TestModeless;
            // Modeless windows are dropped and modal ones are recorded by type name and answered
            // OK, so the report lists each prompt the read raised.
            Ui.TestModeless = f => { };                      // shown to no one
            var asked = new JsonArray(); o["asked"] = asked;
            Ui.TestModal = f => { asked.Add(f.GetType().Name); return DialogResult.OK; }; // answered on my behalf
            // Context menus are recorded and answered with their first item.
            Ui.TestMenu = ctx => { asked.Add("context-menu"); return ctx.Items.OfType<ToolStripItem>().First(); };
            NoScreenGuard.Install();
            try
            {
                // Opens the boundaries window on the first fan face; an empty face list throws and
                // leaves this branch.
                var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null, null, fanFaces[0])!; Drive.Open(w); Drive.RaiseShown(w);
                o["fan_before"] = w.FanState;
                string abs = Path.GetFullPath((string)c["datasheet"]!);
                Drive.Steps.Add("2 Boundaries: the fan's Read from a datasheet, file " + Path.GetFileName(abs));
                w.FanReadForTest(abs);
                // The read's request is the folder that was not there before; the answer removes it.
                reqDir = Directory.Exists(aiRoot) ? Directory.GetDirectories(aiRoot).FirstOrDefault(d => !before.Contains(d)) : null;
                Drive.Pump(3);
                // The read counts as finished once the fan state differs from its value before the
                // read.
                WaitFor(() => w.FanState != (string)o["fan_before"]!, 240, "the datasheet read");
                o["note"] = w.FanReadState;
                o["fan_after"] = w.FanState;
                // The fan editor, its grid and its unit boxes are private fields read by
                // reflection; renaming any of them makes these lines throw.
                var ed = typeof(BoundaryWindow).GetField("fanEd", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w);
                var grid = typeof(FanEditor).GetField("grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ed) as DataGridView;
                // The fan editor's unit lists, read as they show.
                string Unit(string name) => (typeof(FanEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ed) as ComboBox)!.Text;
                o["units"] = new JsonObject { ["flow"] = Unit("qUnit"), ["pressure"] = Unit("pUnit") };
                // The grid's trailing new-entry row is skipped, and each remaining row is reported
                // as its first two cells joined by a bar.
                o["rows"] = new JsonArray(grid!.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => (JsonNode)$"{r.Cells[0].Value} | {r.Cells[1].Value}").ToArray());
                var cancel = Drive.All(w).OfType<Button>().FirstOrDefault(b => b.Text == "Cancel");
                if (cancel != null) Drive.Click(cancel);
                try { w.Dispose(); } catch { }
            }
            finally { Ui.TestModal = tm; Ui.TestMenu = tmenu; Ui.TestModeless = tml; foreach (var x in NoScreenGuard.Violations) o["violations"] = (string)o["violations"]! + x + "; "; }
            // Passes when the note begins with "Read by the AI", at least three rows were read and
            // no violation was recorded.
            Check("the fan datasheet is read by the AI into the fan editor",
                ((string?)o["note"] ?? "").StartsWith("Read by the AI")
                && ((JsonArray)o["rows"]!).Count >= 3 && o["violations"] == null,
                (string?)o["note"] + " " + o["rows"]?.ToJsonString() + " " + (string?)o["violations"]);
        }
        else
        {
            Check("a known AI kind", false, kind);
        }
        // When no request folder was found, both flags are false and the check below fails with
        // "no request was written".
        o["folder_left"] = reqDir != null && Directory.Exists(reqDir);
        o["sidecar_after"] = reqDir != null && File.Exists(Path.Combine(reqDir, "licence.json"));
        Check("the answered request leaves no folder and no licence token behind",
            reqDir != null && !(bool)o["folder_left"]! && !(bool)o["sidecar_after"]!, reqDir ?? "no request was written");
        }
        finally { SoloRun.Hold = heldBefore; }
    }

    /// <summary>
    /// Walks the controls depth first and yields the non-blank text of every label, link label and
    /// button, at any depth.
    /// </summary>
    static IEnumerable<string> Texts(Control c)
    {
        foreach (Control x in c.Controls)
        {
            if (x is Label or LinkLabel or Button && !string.IsNullOrWhiteSpace(x.Text)) yield return x.Text;
            foreach (var t in Texts(x)) yield return t;
        }
    }
}
