/*
 * Runs three self-test sections; each writes its own object into the report and records pass or
 * fail through the given check callback. The variant section fingerprints the original STEP and
 * project files and scripts the answer to the variant question. It stubs modal windows, runs the
 * variant task while pumping the message loop, then compares fingerprints and probes how boundary
 * edits move the set-up hash. The reopen section counts studies and air boxes. The suggest section
 * drives the suggestion box through a scripted sequence of steps and restores every hook it
 * replaced.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.Shell;

namespace Calsavel;

// Self-test: drives the window through its own checks and writes what it finds
// into a report.
internal static partial class SelfTest
{
    /// <summary>
    /// Returns the part the run should continue with: the original on timeout, the window's current
    /// part (or the original) when no variant opened, otherwise the variant's part.
    /// </summary>
    private static StepPartModel VariantFileChecks(ShellForm shell, StepPartModel part, string other, CheckFn Check, JsonObject report)
    {
        // The fingerprint of each file is taken from its content; a project file is
        // compared without its save time and app stamp. An unreadable file gives none.
        string Sha(string f)
        {
            try
            {
                // Anything not ending in ".json", such as the STEP file, is hashed byte for byte.
                if (!f.EndsWith(".json"))
                    return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f)));
                // The JSON is parsed, the two keys are dropped and it is re-serialised, so a save
                // that only changes those keys hashes the same.
                var n = JsonNode.Parse(File.ReadAllText(f)).AsObject();
                n.Remove("saved_utc");
                n.Remove("app");
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(n.ToJsonString())));
            }
            catch { return null; }
        }
        var v = new JsonObject();
        report["variant_make"] = v;
        // the answer to the variant question comes from the command line, "no" by default
        var clargs = Environment.GetCommandLineArgs();
        int vi = Array.IndexOf(clargs, "--variant-answer");
        // For example "--variant-answer yes" gives "yes"; the flag given last with no value falls
        // back to "no".
        string answer = vi >= 0 && vi + 1 < clargs.Length ? clargs[vi + 1] : "no";
        // When the part has no folder, Path.Combine with "" yields a bare "project.json" relative
        // to the working directory.
        string project = Path.Combine(SoloProject.FolderOf(part) ?? "", "project.json");
        v["original_step"] = part.Path;
        v["original_project"] = project;
        v["original_step_sha_before"] = Sha(part.Path);
        v["original_project_sha_before"] = Sha(project);
        v["other_had_project"] = ProjectFile.Find(other);
        shell.ApplyPart(part);
        // With no study, the study name and both original fingerprints stay null and are reported
        // as null.
        string study = Studies.HasAny(part.Doc) ? Studies.ActiveId(part.Doc) : null;
        v["study"] = study;
        // First throws if the active id is not among the listed studies.
        v["original_study_name"] = study == null ? null : Studies.All(part.Doc).First(s => s.Id == study).Name;
        string orig_setup = study == null ? null : Steps.Hash(part.Doc);
        string orig_part = study == null ? null : Steps.PartHash(part.Doc);

        // A single scripted answer is queued, and the log is cleared so "asked" below lists only
        // this run's prompts.
        Ui.TestScript = new Queue<string>(new[] { answer });
        Ui.TestLog.Clear();
        string modal_shown = null;
        var savedModal = Ui.TestModal;
        // Every modal window is cancelled so none can block the loop; only the last title is kept.
        Ui.TestModal = f => { modal_shown = f.Text; return DialogResult.Cancel; };
        // The variant is made on a worker task; the message loop is drained here
        // while it runs, bounded to 5 minutes.
        VariantMade m;
        try
        {
            // If the task's continuations run on this thread, blocking on it without DoEvents
            // would stall them; Sleep(10) keeps the wait loop from spinning.
            var rt = shell.MakeVariantAsync(study, other);
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (!rt.IsCompleted && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            // On timeout only the "before" entries are in the report; the finally block still
            // restores the hooks.
            if (!rt.IsCompleted) { Check("the variant is made within 5 minutes", false, null); return part; }
            // GetResult rethrows a task failure as the original exception rather than an
            // AggregateException.
            m = rt.GetAwaiter().GetResult();
        }
        finally { Ui.TestModal = savedModal; Ui.TestScript = null; }
        v["asked"] = new JsonArray(Ui.TestLog.Select(x => (JsonNode)x).ToArray());
        v["modal_shown"] = modal_shown;
        // With no result, these fields are JSON null and "made" is false.
        v["refused"] = m == null ? null : m.Refused;
        v["nothing"] = m == null ? null : m.Nothing;
        v["faces_found"] = m == null ? null : m.FacesFound;
        v["faces_asked"] = m == null ? null : m.FacesAsked;
        v["made"] = m != null && m.Open != null;
        v["other_project_after"] = ProjectFile.Find(other);
        // the original must be unchanged after making the variant
        v["original_step_sha_after"] = Sha(part.Path);
        v["original_project_sha_after"] = Sha(project);
        // The hex fingerprints are compared as strings after casting the JSON nodes.
        Check("the original's STEP and project files are not changed by making the variant",
            (string)v["original_step_sha_before"] == (string)v["original_step_sha_after"]
            && (string)v["original_project_sha_before"] == (string)v["original_project_sha_after"], null);
        v["shell_part"] = shell.Part == null ? null : shell.Part.Path;
        v["sentences"] = new JsonArray(shell.ProjectSentences.Select(s => (JsonNode)s).ToArray());
        // Without an opened variant the report's project section is left as it was.
        if (m == null || m.Open == null) return shell.Part ?? part;

        // the report's project section is rewritten from the variant's own project
        report["project_original"] = (JsonNode)report["project"]?.DeepClone();
        report["project"] = ProjectJson(m.Open);
        v["variant_of"] = SoloProject.VariantOf(m.Open.Part);
        v["folder"] = m.Open.Folder;
        var np = m.Open.Part;
        v["studies"] = new JsonArray(Studies.All(np.Doc).Select(s => (JsonNode)(s.Id + ": " + s.Name)).ToArray());
        v["runs"] = new JsonArray(Studies.Runs(np.Doc).Select(r => (JsonNode)$"{r.N}: {r.Label} · {r.PartHash}").ToArray());
        // the variant is its own project, with a new id
        Check("the variant opens in the window as its own project", ReferenceEquals(shell.Part, np) && np.ProjectId != part.ProjectId, null);

        // the set-up and part fingerprints of the original and the variant
        var fp = new JsonObject();
        v["fingerprints"] = fp;
        fp["setup_original"] = orig_setup;
        fp["part_original"] = orig_part;
        string new_setup = Steps.Hash(np.Doc);
        string new_part = Steps.PartHash(np.Doc);
        fp["setup_variant"] = new_setup;
        fp["part_variant"] = new_part;
        fp["same_setup"] = Steps.SameStored(orig_setup, new_setup);
        fp["same_part"] = Steps.SameStored(orig_part, new_part);

        // losing a boundary changes the set-up's fingerprint, moving it to another
        // face changes it too, and putting it back gives the same one as before
        string probe = np.OwnersOf("Calsavel").Where(o => o.Contains(".f")).OrderBy(o => o, StringComparer.Ordinal).FirstOrDefault();
        if (probe != null)
        {
            // The values are copied before the removal below so they can be written back; beforeT
            // is null when there are no attribute types.
            var before = np.Attributes(probe, "Calsavel").ToDictionary(kv => kv.Key, kv => kv.Value);
            var beforeT = np.AttributeTypes(probe, "Calsavel")?.ToDictionary(kv => kv.Key, kv => kv.Value);
            fp["probe_face"] = probe;
            // the boundary is removed:
            np.SetAttributes(probe, "Calsavel", null, null);
            fp["lost_changes_setup"] = !Steps.SameStored(new_setup, Steps.Hash(np.Doc));
            // the same boundary on another face of the same pin
            string other_pin = probe.Split('.')[0];
            // The target must be a different face of that pin with no boundary of its own; when
            // there is none, the move is skipped and the check accepts it.
            string move_to = np.Faces(other_pin).Select(f => f.Id).Where(x => x != probe && !np.HasAttributes(x, "Calsavel")).OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault();
            if (move_to != null)
            {
                np.SetAttributes(move_to, "Calsavel", before, beforeT);
                fp["moved_to"] = move_to;
                fp["moved_changes_setup"] = !Steps.SameStored(new_setup, Steps.Hash(np.Doc));
                // The moved copy is cleared before the probe is restored, so the document ends
                // with its one original boundary.
                np.SetAttributes(move_to, "Calsavel", null, null);
            }
            np.SetAttributes(probe, "Calsavel", before, beforeT);
            // put back, so the same:
            fp["restored_same"] = Steps.SameStored(new_setup, Steps.Hash(np.Doc));
            Check("a boundary lost or moved changes the set-up's fingerprint, and put back it is the same again",
                (bool)fp["lost_changes_setup"] && (move_to == null || (bool)fp["moved_changes_setup"]) && (bool)fp["restored_same"], fp.ToJsonString());
        }
        return np;
    }

    /// <summary>
    /// Reads the shape produced by BoxesJson: a "studies" array whose entries carry "fluid" and
    /// "fluid_is_airbox", and a "boxes" array. Two distinct fluids means the studies do not share
    /// one air box; export runs only when a folder is given.
    /// </summary>
    private static void TwoStudiesReopenChecks(StepPartModel part, string exportDir, CheckFn Check, JsonObject report)
    {
        // after a reopen the part carries both studies, each with its own air box
        var bx = new JsonObject();
        report["two_studies"] = bx;
        bx["boxes"] = BoxesJson(part);
        var ss = bx["boxes"]["studies"].AsArray();
        Check("reopened: two studies, two air boxes, each its own", ss.Count == 2
            && bx["boxes"]["boxes"].AsArray().Count == 2
            && ss.Select(s => (string)s["fluid"]).Distinct().Count() == 2
            && ss.All(s => (bool)s["fluid_is_airbox"]), bx["boxes"].ToJsonString());
        if (exportDir != null) ExportEach(part, exportDir, bx, Check);
    }

    private static void SuggestChecks(ShellForm shell, CheckFn Check, JsonObject report)
    {
        var s = new JsonObject();
        report["suggest"] = s;
        // with Suggest switched off, its entry must open nothing
        if (SoloFree.NoSuggest)
        {
            // Every modal window the entry opens is counted and cancelled; the check passes only
            // at zero, and the rest of the section is skipped.
            int opened = 0;
            var modalSaved = Ui.TestModal;
            Ui.TestModal = f => { opened++; return DialogResult.Cancel; };
            try { shell.OpenSuggest(); } finally { Ui.TestModal = modalSaved; }
            s["removed_for_launch"] = true;
            Check("Suggest is removed for launch: its entry opens nothing", opened == 0, opened + " window(s)");
            return;
        }
        var ss = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(ss, "--suggest-text");
        string suggestText = i >= 0 && i + 1 < ss.Length ? ss[i + 1] : "M12f self-test suggestion";
        s["api"] = Licence.Api;
        s["outbox"] = Suggest.Outbox;
        s["outbox_before"] = Suggest.OutboxCount();
        // the outbox is flushed first only when asked on the command line
        if (ss.Contains("--suggest-flush"))
        {
            // The flush runs on a pool thread and this thread blocks until it ends.
            Task.Run(Suggest.FlushOutbox).GetAwaiter().GetResult();
            s["outbox_after_flush"] = Suggest.OutboxCount();
        }
        // Violations collected from here on are reported in the finally block.
        NoScreenGuard.Install();
        var modalPrior = Ui.TestModal; var modelessPrior = Ui.TestModeless;
        var modeless = new List<string>();
        Ui.TestModeless = f => modeless.Add(f.Text);
        var boxes = new JsonArray();
        string step = "empty";
        // The hook works through the value of "step": "empty" presses OK with nothing typed;
        // "text" types and sends; any later call adds a picture and waits for the render.
        Ui.TestModal = f =>
        {
            var b = new JsonObject();
            boxes.Add(b);
            // every control's text
            var texts = new ConcurrentBag<string>();
            void T(Control c)
            {
                c.Invoke((MethodInvoker)delegate
                {
                    // Check boxes give "check:True" or "check:False", so their state can be
                    // searched with the other texts.
                    texts.Add(c is CheckBox ? "check:" + ((CheckBox)c).Checked : c.Text);
                    foreach (Control k in c.Controls) T(k);
                });
            }
            T(f);
            b["texts"] = new JsonArray(texts.Where(x => x.Length > 0).Select(x => (JsonNode)x).ToArray());
            // The "result" recorded here is what the check at the end expects to be "None",
            // meaning the box stayed open; the texts read again after OK must hold the message
            // about what is missing.
            if (step == "empty") { Drive.FindButton(f, "OK").PerformClick(); b["result"] = f.DialogResult.ToString(); texts.Clear(); T(f); b["after"] = new JsonArray(texts.Where(x => x.Length > 0).Select(x => (JsonNode)x).ToArray()); return DialogResult.OK; }
            // Find(...)[0] throws when no "ch" control exists; the pattern gives false when it is
            // not a CheckBox.
            b["picture_ticked"] = f.Controls.Find("ch", true)[0] is CheckBox cb && cb.Checked;
            b["guest_names_gone"] = texts.Any(x => x.Contains("Your name", StringComparison.OrdinalIgnoreCase) || x.Contains("Your email", StringComparison.OrdinalIgnoreCase) || x == "check:False");
            b["email_requested"] = texts.Contains("Reply to me by email.");
            if (step == "text") { Drive.FindTextBox(f, f.Controls[0]).Text = suggestText; Drive.FindButton(f, "Send").PerformClick(); b["result"] = f.DialogResult.ToString(); step = "picture"; return DialogResult.OK; }
            // The picture steps run for any call once "step" is neither "empty" nor "text".
            Control p = f.Controls.Find("pic", true)[0];
            RenderBox.RenderWaitSeconds = 5;
            Drive.FindButton(f, "Add a picture of what is open in Calsavel...").PerformClick();
            b["pic_texts"] = new JsonArray(p.Controls.OfType<Control>().Select(c => (JsonNode)c.Text).ToArray());
            step = "onscreen";
            // The callback acts once: it checks "step", moves it on and clears itself before any
            // later render can fire it again.
            Ui.RenderDone = () => { if (step != "onscreen") return; step = "back"; Drive.FindButton(f, "Back").PerformClick(); b["back"] = f.DialogResult.ToString(); f.Close(); Ui.RenderDone = null; };
            Drive.FindButton(p, "Show another part").PerformClick();
            return DialogResult.OK;
        };
        Ui.TestScript = new Queue<string>();
        Ui.TestLog.Clear();
        try
        {
            Drive.Pump(3);
            // no Explore window opens by itself at start
            s["explore_at_start"] = new JsonObject { ["windows"] = new JsonArray(modeless.Select(t => (JsonNode)t).ToArray()) };
            Check("Explore does not open by itself at start", !modeless.Any(t => t.Contains("Explore")), s["explore_at_start"].ToJsonString());
            // The first call meets the "empty" step; the outbox count is taken just before the
            // second call, which sends.
            shell.OpenSuggest();
            step = "text";
            int outboxBefore = Suggest.OutboxCount();
            shell.OpenSuggest();
            s["boxes"] = boxes;
            s["notices"] = new JsonArray(Ui.TestLog.Select(x => (JsonNode)x).ToArray());
            s["outbox_after"] = Suggest.OutboxCount();
            s["outbox_files"] = new JsonArray((Directory.Exists(Suggest.Outbox) ? Directory.GetFiles(Suggest.Outbox, "*.json") : new string[0]).Select(p => (JsonNode)p).ToArray());
            // Only the "empty" step sets "after", so this reads the first box, or "" when no box
            // opened.
            string asked = boxes.Count > 0 ? boxes[0]["after"]?.ToJsonString() ?? "" : "";
            Check("Send with nothing typed says what is missing (the box stays open)", asked.Contains("Type your suggestion first.") && (string)boxes[0]["result"] == "None", asked);
            Check("the picture is not ticked by itself (parts can be confidential)", boxes.All(b => (bool?)b["picture_ticked"] != true), null);
            Check("no other program is named in the box", boxes.All(b => !b["texts"].ToJsonString().Contains("Inven" + "tor")), boxes.ToJsonString());
            // The last logged notice is taken as the box's final message.
            string said = Ui.TestLog.LastOrDefault() ?? "";
            s["said"] = said;
            // the box says what became of the suggestion: sent, or held in the outbox
            bool sent = said.Contains("Sent, thank you."), kept = said.Contains("Not sent yet") && said.Contains(Suggest.Outbox);
            s["sent"] = sent; s["kept"] = kept;
            // "Sent" must leave the outbox count unchanged; "kept" must add exactly one file.
            Check("the box says what became of the suggestion: sent, or saved in the outbox (where) until Calsavel is connected",
                (sent && Suggest.OutboxCount() == outboxBefore) || (kept && Suggest.OutboxCount() == outboxBefore + 1), said);
        }
        finally
        {
            // The hooks are restored and the screen check runs even when a check above throws.
            Ui.TestModal = modalPrior;
            Ui.TestModeless = modelessPrior;
            Ui.TestScript = null;
            var vv = NoScreenGuard.Violations.ToList();
            s["no_screen_violations"] = new JsonArray(vv.Select(x => (JsonNode)x).ToArray());
            Check("nothing was shown on the desk", vv.Count == 0, string.Join(" | ", vv));
        }
    }
}
