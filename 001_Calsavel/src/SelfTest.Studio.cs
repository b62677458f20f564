using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Calsavel;

static partial class SelfTest
{
    static readonly string[] ExploreUntrue =
    {
        "Inven" + "tor", "Calsavel" + "CFD", "work plane", "a dimension of the part", "Example ›", "All examples",
        "Click Calsavel in the assembly"
    };

    // Checks the studio's saved story, its films folder, the pictures consent around plan requests and the
    // Ideas dialog, by sending the page's bridge messages and reading back what the studio said.
    static void StudioControls(VideoStudio st, JsonObject spec, JsonObject o, Action<string, string> Send,
        Func<string> Dir, List<string> said, CheckFn Check)
    {
        // Each turn advances the run and pumps the UI on this thread, so the studio's handlers and
        // the fake AI make progress. It returns on success or timeout without saying which; the
        // checks decide.
        void Wait(Func<bool> until, double seconds)
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            while (!until() && t.Elapsed.TotalSeconds < seconds)
            {
                SoloRun.Tick();
                Drive.Pump(3);
                Thread.Sleep(300);
            }
        }

        // Reads the studio's private results folder by reflection. If the field is renamed, the
        // null-forgiving operators turn this into a NullReferenceException before any check runs.
        var outDir = (string)typeof(VideoStudio).GetField("outDir", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(st)!;
        var aiRoot = Path.Combine(SoloPaths.Jobs, "_ai");
        // The studio's saved "Calsavel video.json" as text, or null while there is none.
        string? VideoJson()
        {
            var path = (string)typeof(VideoStudio).GetProperty("VideoJsonPath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(st)!;
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // The plan requests this studio has made so far.
        HashSet<string> HaveReqs() => new(Directory.Exists(outDir) ? Directory.GetDirectories(outDir, "ai-*") : Array.Empty<string>());
        // The description of the film the run re-plans: a story with a picture (so the consent asks).
        string Story()
        {
            var m = new JsonObject { ["type"] = "plan", ["prompt"] = "A short film of the flow through the valve." };
            m["facts"] = new JsonObject();
            m["narrate"] = false;
            m["length"] = 6;
            m["story"] = new JsonArray(
                new JsonObject { ["text"] = "The water enters on the left." },
                new JsonObject { ["image"] = "data:image/png;base64,"
                    + "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmM"
                    + "IQAAAABJRU5ErkJggg==" });
            return m.ToJsonString();
        }

        // The studio's saved story: the run sends the events and reads back what the studio said.
        if (spec["story"] is JsonObject story)
        {
            var cleared = new JsonObject();
            o["story"] = cleared;
            Drive.Steps.Add("studio: the story is kept (saveStory)");
            Send("saveStory", new JsonObject { ["type"] = "saveStory", ["story"] = story.DeepClone() }.ToJsonString());
            string stored = Path.Combine(outDir, "video story.json");
            cleared["file"] = stored;
            cleared["exists"] = File.Exists(stored);
            // Compared after parsing, so whitespace and formatting in the saved file do not
            // matter, only the JSON structure.
            bool kept = File.Exists(stored) && JsonNode.DeepEquals(JsonNode.Parse(File.ReadAllText(stored)), story);

            // The message count is taken before sending, so that Said only considers what the
            // studio says in reply to this step.
            int marker = said.Count;
            Send("ready", "{\"type\":\"ready\"}");
            JsonNode? init = Said(said, "calsavel.storyInit(", marker);
            cleared["init_saved"] = init?["saved"]?.DeepClone();
            cleared["init_when"] = init?["savedWhen"]?.DeepClone();

            Check("M12x: saveStory writes the story, as sent, beside the run's results (video story.json)", kept, stored);
            Check("M12x: the kept story comes back when the studio's page opens again (storyInit \"saved\")",
                init != null && JsonNode.DeepEquals(init["saved"], story) && (string?)init["savedWhen"] != null,
                init?.ToJsonString() ?? "no storyInit");
        }

        string? chosen = (string?)spec["folder"];
        if (chosen != null)
        {
            var folder = new JsonObject();
            o["folder"] = folder;
            // Created first, so that the chosen folder exists when the dialog answers OK with it.
            Directory.CreateDirectory(chosen);
            string before = Dir();
            folder["before"] = before;
            var asked = new JsonArray();
            folder["dialogs"] = asked;
            // The hook reads this variable when a dialog opens, so setting it to OK later changes
            // the answer for the second dialog.
            var answer = DialogResult.Cancel;
            // A CommonDialog: the test hook returns its answer and records where the dialog thought it was.
            Ui.TestDialog = d =>
            {
                asked.Add(new JsonObject
                {
                    ["kind"] = d is FolderBrowserDialog ? "folder" : "file",
                    ["starts_at"] = d is FolderBrowserDialog fb ? fb.SelectedPath : (d as FileDialog)?.InitialDirectory
                });
                return answer;
            };

            int marker = said.Count;
            Drive.Steps.Add("studio: Change folder…, then Cancel");
            Send("folder", "{\"type\":\"folder\"}");
            JsonNode? refusal = Said(said, "calsavel.storyFolder(", marker);
            folder["after_cancel"] = Dir();
            folder["said_cancel"] = refusal?.DeepClone();
            // Cancel must leave the folder unchanged, tell the page "beside" with no "moved", and
            // write no "folder" key to the settings.
            bool refused = SameDir(Dir(), before)
                && refusal != null && (bool?)refusal["beside"] == true && refusal["moved"] == null
                && !(VideoJson() ?? "").Contains("\"folder\"");

            answer = DialogResult.OK;
            marker = said.Count;
            Drive.Steps.Add("studio: Change folder…, then " + chosen);
            Send("folder", "{\"type\":\"folder\"}");
            JsonNode? moved = Said(said, "calsavel.storyFolder(", marker);
            folder["after_ok"] = Dir();
            folder["said_ok"] = moved?.DeepClone();
            folder["video_json"] = VideoJson();
            folder["chosen"] = chosen;
            Ui.TestDialog = null;

            // Exactly two dialogs, one per "folder" message. The first must open on the folder
            // that was current before the change.
            Check("M12x: folder: the dialog opens on the films' folder; Cancel leaves it as it was",
                asked.Count == 2 && SameDir((string?)asked[0]?["starts_at"], before) && refused, folder.ToJsonString());

            Check("M12x: folder: OK makes the chosen folder the study's films folder (kept in Calsavel video.json, said to the page)",
                SameDir(Dir(), chosen) && moved != null && (bool?)moved["moved"] == true && SameDir((string?)moved["folder"], chosen)
                && (VideoJson() ?? "").Contains("\"folder\"") && Said(said, "calsavel.storyFilms(", marker) != null,
                folder.ToJsonString());
        }

        // The question about sending pictures, asked before anything with a picture is sent. The studio's
        // plan requests go to the fake AI, so no key or network is needed.
        if (spec["consent"] is JsonValue consent && (bool)consent)
        {
            o["consent"] = new JsonObject();
            st.FakeAi = true;
            var questions = new JsonArray();
            ((JsonObject)o["consent"]!)["questions"] = questions;
            string reply = "words-keep";
            // Any other modal goes to the hook that was there before; only the pictures question is answered here.
            Func<Form, DialogResult>? otherModal = Ui.TestModal;
            Ui.TestModal = f =>
            {
                // Only a form whose title contains this text, in any case, is treated as the
                // pictures question.
                if (!(f.Text ?? "").Contains("pictures to the AI", StringComparison.OrdinalIgnoreCase))
                    return otherModal != null ? otherModal(f) : DialogResult.Cancel;
                Drive.Open(f);
                questions.Add(new JsonObject
                {
                    ["title"] = f.Text,
                    ["texts"] = new JsonArray(Drive.Texts(f).Select(t => (JsonNode)t).ToArray()),
                    ["reply"] = reply
                });
                // "close" stands for the × button: it returns Cancel without ticking "Don't ask
                // again".
                if (reply == "close") return DialogResult.Cancel;
                // First throws if the checkbox or button text changes, which ends the consent
                // block.
                Drive.All(f).OfType<CheckBox>().First(c => c.Text.StartsWith("Don't ask again")).Checked = true;
                // Returns whatever result the button itself carries, so the test follows the
                // dialog's own mapping.
                return Drive.All(f).OfType<Button>().First(b => b.Text == "Send the words only").DialogResult;
            };
            try
            {
                // Plan with the picture, answered with "Send the words only": one question, no picture sent,
                // and the plan arrives.
                var had = HaveReqs();
                var t1 = System.Diagnostics.Stopwatch.StartNew();
                Drive.Steps.Add("studio: Plan the film (a story with a picture): the pictures question, \"Send the words only\", Don't ask again");
                Send("plan", Story());
                // Any of the three final statuses ends the wait; 120 s is the upper bound.
                Wait(() => st.LastStatus is "planned" or "plan failed" or "plan cancelled", 120);
                double took1 = t1.Elapsed.TotalSeconds;
                ((JsonObject)o["consent"]!)["plan1"] = new JsonObject
                {
                    ["status"] = st.LastStatus, ["seconds"] = Math.Round(took1, 1), ["consent"] = st.LastConsent,
                    ["pictures_sent"] = st.LastPicturesSent, ["questions"] = questions.Count, ["video_json"] = VideoJson(),
                    ["new_requests"] = HaveReqs().Except(had).Count()
                };
                // The kept answer must also reach Calsavel video.json as "text".
                Check("M12x: consent: a story with a picture asks before anything is sent; \"words only\" sends no picture and the plan arrives",
                    questions.Count == 1 && st.LastConsent == "text" && st.LastPicturesSent == 0 && st.LastStatus == "planned"
                    && (VideoJson() ?? "").Contains("\"text\""),
                    ((JsonObject)o["consent"]!)["plan1"]!.ToJsonString());

                // Plan again: the kept answer is used without a second question; then Cancel while it is
                // being planned, and no later message from this studio still says a film was planned.
                had = HaveReqs();
                Drive.Steps.Add("studio: Plan the film again (not asked: the answer is kept), then Cancel while it is being planned");
                Send("plan", Story());
                string? req = HaveReqs().Except(had).FirstOrDefault();
                // Waits up to 30 s for the request to be picked up or answered, so that the cancel
                // lands while the request is in flight. With no new request folder, it stops at
                // once.
                Wait(() => req == null || File.Exists(Path.Combine(req, "taken")) || File.Exists(Path.Combine(req, "response.json")), 30);
                bool taken = req != null && File.Exists(Path.Combine(req, "taken"));
                int mark = said.Count;
                Send("cancelPlan", "{\"type\":\"cancelPlan\"}");
                string afterCancel = st.LastStatus;
                // Waited for at least three times the first plan's duration.
                Wait(() => false, Math.Max(20, 3 * took1));
                // Only plan messages sent after the cancel count as late answers.
                var later = said.Skip(mark).Where(s => s.StartsWith("calsavel.studioPlan(")).ToList();
                ((JsonObject)o["consent"]!)["plan2"] = new JsonObject
                {
                    ["questions"] = questions.Count, ["consent"] = st.LastConsent, ["request"] = req,
                    ["taken_at_cancel"] = taken, ["status_at_cancel"] = afterCancel, ["status_after_wait"] = st.LastStatus,
                    ["late_plan_messages"] = later.Count, ["waited_s"] = Math.Round(Math.Max(20, 3 * took1), 1),
                    ["request_folder_left"] = req != null && Directory.Exists(req)
                };
                Check("M12x: consent: the kept answer is used without asking again",
                    questions.Count == 1 && st.LastConsent == "text", ((JsonObject)o["consent"]!)["plan2"]!.ToJsonString());
                Check("M12x: cancelPlan stops the wait: no later answer reaches the page and the status stays \"plan cancelled\"",
                    req != null && afterCancel == "plan cancelled" && st.LastStatus == "plan cancelled" && later.Count == 0,
                    ((JsonObject)o["consent"]!)["plan2"]!.ToJsonString());

                // Asking again (consentReset): the answer is forgotten and the pictures question is asked
                // again; closing it with × plans nothing.
                mark = said.Count;
                Drive.Steps.Add("studio: Ask again about pictures (consentReset)");
                Send("consentReset", "{\"type\":\"consentReset\"}");
                JsonNode? resetSaid = Said(said, "calsavel.storyConsent(", mark);
                ((JsonObject)o["consent"]!)["reset"] = new JsonObject { ["video_json"] = VideoJson(), ["said"] = resetSaid?.DeepClone() };
                reply = "close";
                had = HaveReqs();
                mark = said.Count;
                Drive.Steps.Add("studio: Plan the film: the pictures question again, closed with ×");
                Send("plan", Story());
                JsonNode? plan3 = Said(said, "calsavel.studioPlan(", mark);
                ((JsonObject)o["consent"]!)["plan3"] = new JsonObject
                {
                    ["questions"] = questions.Count, ["consent"] = st.LastConsent, ["pictures_sent"] = st.LastPicturesSent,
                    ["new_requests"] = HaveReqs().Except(had).Count(), ["said"] = plan3?.DeepClone()
                };
                Check("M12x: consentReset forgets the answer (Calsavel video.json without \"pictures\", the page told \"ask\")",
                    !(VideoJson() ?? "").Contains("\"pictures\"") && (string?)resetSaid?["state"] == "ask",
                    ((JsonObject)o["consent"]!)["reset"]!.ToJsonString());
                Check("M12x: after consentReset the pictures question is asked again; × sends nothing and says so",
                    questions.Count == 2 && st.LastConsent == "none" && st.LastPicturesSent == -1
                    && HaveReqs().Except(had).Count() == 0 && ((string?)plan3?["error"] ?? "").StartsWith("Nothing was sent"),
                    ((JsonObject)o["consent"]!)["plan3"]!.ToJsonString());
            }
            finally { Ui.TestModal = otherModal; st.FakeAi = false; }
        }

        // The Ideas dialog: opening with none kept asks nothing; Generate asks once and the answer is kept with
        // the run (video ideas.json); the next opening lists the kept ideas with no second request.
        string With(string rest) => IdeasRequest(true);
        if (spec["ideas"] is JsonValue ideaCheck && (bool)ideaCheck)
        {
            var idea = new JsonObject();
            o["ideas"] = idea;
            string ideasFile = Path.Combine(outDir, "video ideas.json");
            idea["kept_file"] = ideasFile;
            idea["kept_before"] = File.Exists(ideasFile);

            var had = HaveReqs();
            int mark = said.Count;
            Drive.Steps.Add("studio: opening (kept ideas only)");
            Send("ideas", With(",\"keptOnly\":true"));
            JsonNode? opening = Said(said, "calsavel.storyIdeas(", mark);
            idea["a"] = new JsonObject { ["said"] = opening?.DeepClone(), ["asked"] = st.IdeasAsked, ["new_requests"] = HaveReqs().Except(had).Count() };
            Check("M12x: ideas: with none kept, opening offers the button and asks nothing",
                (bool?)opening?["offer"] == true && st.IdeasAsked == 0 && HaveReqs().Except(had).Count() == 0,
                idea["a"]!.ToJsonString());

            // Generate: one ideas request goes out and the three ideas reach the page.
            had = HaveReqs();
            mark = said.Count;
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            Drive.Steps.Add("studio: Generate ideas for a script");
            Send("ideas", IdeasRequest(false));
            string? req = HaveReqs().Except(had).FirstOrDefault();
            idea["request_dir"] = req;
            if (req != null && File.Exists(Path.Combine(req, "request.json")))
            {
                // Keeps a copy of the request as soon as it exists, overwriting any earlier copy.
                // Whether the request folder is still there after the answer is recorded
                // separately as folder_left.
                string keptReq = Path.Combine(SoloPaths.Home, "ai-kept", "video_ideas"); Directory.CreateDirectory(keptReq);
                File.Copy(Path.Combine(req, "request.json"), Path.Combine(keptReq, "request.json"), true);
                idea["request_kept"] = Path.Combine(keptReq, "request.json");
            }
            Wait(() => st.LastStatus is "ideas" or "ideas failed" or "ideas cancelled", 200);
            JsonNode? got = Said(said, "calsavel.storyIdeas(", mark);
            idea["b"] = new JsonObject
            {
                ["said"] = got?.DeepClone(), ["seconds"] = Math.Round(t0.Elapsed.TotalSeconds, 1),
                ["asked"] = st.IdeasAsked, ["kept_exists"] = File.Exists(ideasFile),
                ["folder_left"] = req != null && Directory.Exists(req)
            };
            JsonNode? keptIdeas = null;
            // A missing or unreadable file leaves keptIdeas null, so the next check fails instead
            // of throwing.
            try { keptIdeas = JsonNode.Parse(File.ReadAllText(ideasFile))?["ideas"]; } catch { }
            idea["kept_ideas"] = keptIdeas?.DeepClone();
            var gotIdeas = got?["ideas"] as JsonArray;
            Check("M12x: ideas: Generate asks once and the three ideas reach the page",
                st.IdeasAsked == 1 && req != null && gotIdeas != null && gotIdeas.Count == 3
                && gotIdeas.All(x => !string.IsNullOrWhiteSpace((string?)x?["title"]) && !string.IsNullOrWhiteSpace((string?)x?["story"])),
                idea["b"]!.ToJsonString().Length > 600 ? idea["b"]!.ToJsonString()[..600] : idea["b"]!.ToJsonString());
            Check("M12x: ideas: the answer is kept with the run (video ideas.json, the same three ideas)",
                keptIdeas != null && JsonNode.DeepEquals(keptIdeas, gotIdeas), ideasFile);

            // Reopen with ideas kept, then Generate again: both answered from the kept file, no new request.
            had = HaveReqs();
            mark = said.Count;
            Drive.Steps.Add("studio: opening again (kept ideas), then Generate again");
            Send("ideas", With(",\"keptOnly\":true"));
            JsonNode? reopen = Said(said, "calsavel.storyIdeas(", mark);
            int mark2 = said.Count;
            Send("ideas", IdeasRequest(false));
            JsonNode? again = Said(said, "calsavel.storyIdeas(", mark2);
            idea["c"] = new JsonObject
            {
                ["said_open"] = reopen?["cached"]?.DeepClone(), ["said_generate"] = again?["cached"]?.DeepClone(),
                ["asked"] = st.IdeasAsked, ["from_file"] = st.IdeasFromFile, ["new_requests"] = HaveReqs().Except(had).Count()
            };
            Check("M12x: ideas: the next opening shows the kept ideas from the file, with no second request",
                (bool?)reopen?["cached"] == true && JsonNode.DeepEquals(reopen?["ideas"], keptIdeas)
                && (bool?)again?["cached"] == true && st.IdeasAsked == 1 && st.IdeasFromFile == 2
                && HaveReqs().Except(had).Count() == 0,
                idea["c"]!.ToJsonString());
        }
    }

    // The payload of the latest message from index "from" on that starts with head, e.g. "calsavel.storyInit(".
    static JsonNode? Said(List<string> said, string head, int from)
    {
        // Scans from the newest message back to "from" only, so the latest matching message of
        // this step wins and earlier steps are ignored. A payload that fails to parse gives null
        // instead of falling back to an older message. For example, "calsavel.storyInit({...})"
        // yields the text between the head and the final ")".
        for (int i = said.Count - 1; i >= from; i--)
            if (said[i].StartsWith(head) && said[i].EndsWith(")"))
                try { return JsonNode.Parse(said[i][head.Length..^1]); } catch { return null; }
        return null;
    }

    /// <summary>
    /// Null or empty never matches. Trailing separators and case are ignored, so "C:\Films\" equals
    /// "c:\films". Relative paths resolve against the current directory.
    /// </summary>
    static bool SameDir(string? a, string? b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key must exist and hold a JSON boolean; otherwise this throws.
    /// </summary>
    internal static bool Clear(JsonNode s, string k) => s[k].GetValue<bool>();

    /// <summary>
    /// Depth-first: each control comes before its own children, all the way down.
    /// </summary>
    internal static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
