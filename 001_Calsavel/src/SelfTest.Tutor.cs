namespace Calsavel;

using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.Shell;

static partial class SelfTest
{
    // The CFD Tutor window and its Explore door.
    static void TutorChecks(StepPartModel part, string file, CheckFn Check, JsonObject report)
    {
        var request = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var tutor = new JsonObject();
        report["tutor"] = tutor;

        // The test licence: a person with a licence can only ask the model, so the
        // window starts on the licence page until one is activated. The key is
        // activated through Solo's own Licence class, the same as anyone's (the
        // key lives in the test file, never in the source).
        if (request["activate"] is JsonValue activate)
        {
            // Activation runs on the thread pool and is waited on here, so its continuations never
            // need this blocked Windows Forms thread.
            var result = Task.Run(() => Licence.Activate((string)activate.AsValue()!)).GetAwaiter().GetResult();
            Check("the test licence is activated through Solo's own Licence (the test copy)",
                result.Ok, result.Ok ? Licence.Api : result.Message);
            // A failed activation ends the check here, so the window check below never runs and
            // the report keeps an empty tutor entry.
            if (!result.Ok) return;
        }
        // This is the wait limit for each ask, not for the whole run; it defaults to 3 minutes.
        double minutes = request["minutes"]?.GetValue<double>() ?? 3;

        // Asking the model is a failure mode of its own: an unsent question has
        // to say so rather than sit there saying "Asking the model..." for minutes.
        // Jobs are sent here unless asked not.
        bool sendJobs = SoloWindows.SendJobs;
        // Jobs are sent unless the variable is exactly "1". The old setting is restored in the
        // finally block.
        SoloWindows.SendJobs = Environment.GetEnvironmentVariable("CALSAVEL_NO_JOBS") != "1";
        tutor["send_jobs"] = SoloWindows.SendJobs;

        // Nothing the script did may spawn a window the person cannot reach: the
        // dialog it presses are owner-scoped, so "which screens are there" is the
        // same question the window's own buttons ask (1.0.186).
        NoScreenGuard.Install();

        var savedTestModal = Ui.TestModal;
        string? press = null;
        var dialogs = new JsonArray();
        // Each dialog must have a button whose text equals press. Any other dialog throws
        // DriveFailed, which ends every remaining ask and is reported as the problem.
        Ui.TestModal = owner =>
        {
            Drive.Open(owner);
            dialogs.Add(Drive.Title(owner) + ": " + string.Join(" | ", Drive.Texts(owner)));
            var ok = Drive.All(owner).OfType<Button>().FirstOrDefault(b => b.Text == press)
                ?? throw new DriveFailed("a dialog the script did not expect: " + Drive.Title(owner));
            Drive.Steps.Add("dialog \"" + Drive.Title(owner) + "\": " + ok.Text);
            Drive.Click(ok);
            return ok.DialogResult;
        };

        // A command is itself the door it names: LatestReport is the part's own
        // Show Limit Report door, CaseSetup the case-setup window's. Recording them
        // is what proves the Tutor's Commands really open the windows they name.
        var commands = new JsonArray();
        var window = new TutorWindow(
            () => part, code => commands.Add(code), null);
        try
        {
            Drive.Open(window);
            tutor["can_ask_at_open"] = window.CanAsk;
            tutor["status_at_open"] = window.StatusText;

            string jobsRoot = Path.Combine(SoloPaths.Jobs, "_ai");
            var asks = new JsonArray();
            tutor["asks"] = asks;
            foreach (var ask in (request["asks"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var result = new JsonObject();
                asks.Add(result);
                press = (string?)ask["dialog"];

                // This marks where this ask's dialogs start, so the report below lists only those.
                int dialogsAt = dialogs.Count;
                // New job folders are found by comparing against this snapshot. Case is ignored
                // because Windows paths are case-insensitive.
                var before = Directory.Exists(jobsRoot)
                    ? Directory.GetDirectories(jobsRoot).Select(d => d).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : [];

                string question = (string?)ask["q"] ?? "";
                if ((string?)ask["via"] == "explore")
                {
                    // The "See your own data" door - and it must work when no mesh
                    // has been made: the Explore window's critique is sent before the
                    // mesh asks, and the Tutor door waited on that mesh, so asking the
                    // Tutor from Explore stayed disabled forever (1.0.184).
                    Drive.Steps.Add("Explore: Ask the Tutor › \"" + question + "\"");
                    window.AskFromExplore(question);
                }
                else
                {
                    Drive.Steps.Add("CFD Tutor: typed \"" + question + "\", Ask");
                    Drive.Type(window.QuestionBox, question);
                    if (window.CanAsk) Drive.Click(window.AskButton);
                }
                // A click can switch the status to "Asking…" and clear CanAsk, so that status also
                // counts as pressed.
                result["could_press_ask"] = window.CanAsk || window.StatusText.StartsWith("Asking");

                string? folder = null;
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromMinutes(minutes))
                {
                    if (folder is null && Directory.Exists(jobsRoot))
                    {
                        folder = Directory.GetDirectories(jobsRoot)
                            .FirstOrDefault(d => !before.Contains(d) && File.Exists(Path.Combine(d, "request.json")));
                        if (folder is not null)
                            try { result["request"] = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "request.json"))); }
                            catch { }
                    }
                    // The break comes after the folder search, so an ask that finishes quickly
                    // still records its request.
                    if (!window.StatusText.StartsWith("Asking")) break;
                    // There is no message loop here, so ticking and pumping are what let the job
                    // and the window make progress.
                    SoloRun.Tick();
                    Drive.Pump(3);
                    Thread.Sleep(250);
                }
                Drive.Pump(3);

                result["seconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1);
                // The strings are copied because a JsonNode can have only one parent, and the
                // dialogs array already owns them.
                result["dialogs"] = new JsonArray([.. dialogs.Skip(dialogsAt).Select(x => (JsonNode)x!.GetValue<string>())]);
                result["status"] = window.StatusText;
                result["answer"] = new JsonArray([.. window.AnswerTexts.Select(x => (JsonNode)x)]);
                result["sent"] = folder is not null;
                result["folder_left"] = folder is not null && Directory.Exists(folder);
                result["consent_after"] = UserSettings.Load().AiTutor;
                result["can_ask_after"] = window.CanAsk;
            }
            tutor["commands_pressed"] = commands;
        }
        catch (Exception ex)
        {
            // Expected failures report only their message; anything else keeps the full stack
            // trace.
            tutor["problem"] = ex is DriveFailed or ShownWithoutScreen ? ex.Message : ex.ToString();
        }
        finally
        {
            Ui.TestModal = savedTestModal;
            SoloWindows.SendJobs = sendJobs;
            try { window.Dispose(); } catch { }
            // 1.0.186: not a single dialog may open while this runs - not the ones the
            // script presses, and not the answer notification the Tutor is always
            // owed. What it opened would sit on screens the test then reports away.
            tutor["violations"] = new JsonArray([.. NoScreenGuard.Violations.Select(v => (JsonNode)v)]);
        }
        // This passes only with no problem and no dialog opened on a screen.
        Check("the CFD Tutor window is driven without a screen",
            tutor["problem"] is null && ((JsonArray)tutor["violations"]!).Count == 0, (string?)tutor["problem"]);
    }
}
