/*
 * Runs self-test checks against a live shell form and part model, and holds two helpers used by
 * the session run. ShellChecks walks one part through creating a study, writing and clearing tags,
 * picking faces, and adding, renaming and deleting studies, and compares the shell's tree rows
 * with the state the add-in computes. Its steps depend on each other in order, and it ends with
 * the part back to no studies. JobMust compares path=value pairs against the last run's job.json,
 * records each value it finds in the report, and marks the job cancelled when any pair differs.
 * StepsJson turns step statuses into a JSON array.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms.Application;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace Calsavel;

internal static partial class SelfTest
{
    /// <summary>
    /// Needs a shown solid with at least two faces, so that the first and last face ids can be used
    /// as two separate tags; otherwise it records one failed check and stops.
    /// </summary>
    static void ShellChecks(Shell.ShellForm shell, StepPartModel part, CheckFn Check)
    {
        var solid = part.ShownBodies.FirstOrDefault(b => b.Solid && part.Faces(b.Id).Count >= 2);
        if (solid == null) { Check("shell checks: a solid with faces", false, "none"); return; }
        var faces = part.Faces(solid.Id);
        var first = faces[0].Id;
        var last = faces[^1].Id;
        // This snapshot is taken before any study or tag exists and is only used for the
        // fresh-part check.
        var st = ShellState.Of(part);

        // a fresh part: no study, and "New study" is the only study row — the add-in shape
        var studies = shell.Rows.Where(r => r.Key == "new" || r.Key.StartsWith("study:")).Select(r => r.Key).ToList();
        Check("a fresh part has no study (New study only)",
            part.Studies.Count == 0 && part.ActiveStudyId == null
            && studies.SequenceEqual(new[] { "new" })
            && st.Steps.All(x => x.Missing.Contains("Say where the fluid is first: choose one of the three answers in 1 Geometry.")),
            $"{part.Studies.Count} studies; rows {string.Join(",", studies)}");

        var first2 = SoloWindows.CreateStudy(part, "Study 1", FlowType.Internal);
        // The shell rows are only rebuilt by Refresh2, so each model change is followed by it
        // before rows are inspected.
        shell.Refresh2();
        Check("New study makes the first study and the tree shows it",
            part.Studies.Count == 1 && part.ActiveStudyId == first2.Id
            && shell.Rows.Any(r => r.Key == "study:" + first2.Id), $"{first2.Id} {first2.Name}");

        var changes = 0;
        // The counter is attached before the edit scope; the two writes inside one Edit must raise
        // exactly one event, which is checked below.
        part.AttributesChanged += (_, _) => changes++;
        using (part.Edit("self-test tags")) {
            Roles.Write(part, first, new Roles.Tag { Role = Role.Inlet, Value = 2.5, Kind = "speed", TempC = 35 });
            Roles.Write(part, last, Role.Outlet, 0);
        }
        var t = Roles.Read(part, first);
        // Dir is never written, so this expects Read to supply "normal" for it.
        Check("tag round-trip (Roles.Write → Roles.Read)",
            t is { Role: Role.Inlet, Value: 2.5, TempC: 35, Kind: "speed", Dir: "normal" }, t == null ? "null" : $"{t.Role} {t.Value} {t.TempC}");
        Check("one edit scope = one change event", changes == 1, $"{changes} events");
        // part.Tag gives the role as the text "Outlet", while Roles.Read gives the Role enum.
        Check("tags readable by role", part.Tag(last)?.Role == "Outlet" && part.Tags.Count == 2, null);

        // the tree agrees with the add-in on what exists
        var steps = Shell.StepsModel.Evaluate(part);
        Check("step 2 sees the inlet and outlet", steps[1].State == "sug", steps[1].State + ": " + string.Join("; ", steps[1].Missing));
        shell.Refresh2();
        var after = ShellState.Of(part);
        // Flatten searches nested rows; the step-2 row's Icon must equal the state name computed
        // for step 2.
        var s2 = shell.Rows.SelectMany(r => r.Flatten()).FirstOrDefault(r => r.Key.EndsWith(":step2"));
        var colInlet = after.Colours.TryGetValue(first, out var ci) && ci.Role == "inlet";
        var colOutlet = after.Colours.TryGetValue(last, out var co) && co.Role == "outlet";
        Check("the tree follows the tags (the add-in's state)",
            s2 != null && s2.Icon == after.Steps[1].State && colInlet && colOutlet,
            $"row {s2?.Icon} vs state {after.Steps[1].State}; colours {(colInlet ? "inlet" : ci.Role ?? "none")}/{(colOutlet ? "outlet" : co.Role ?? "none")}");

        part.ClearTag(new[] { first, last });
        Check("tags cleared", part.Tags.Count == 0 && Roles.Read(part, first) == null, null);

        // the picking handshake — a pick waits until it is answered or cancelled,
        // and only the part's own faces come back
        var pick = part.PickAsync(new PickRequest { Prompt = "Click the faces where the flow comes in", Multi = true });
        Check("pick waits with its prompt", part.PendingPick?.Prompt == "Click the faces where the flow comes in" && !pick.IsCompleted, null);
        // "b999.f1" is not one of the part's faces, so the answer must drop it and keep first and
        // last in order.
        part.AnswerPick(new[] { first, "b999.f1", last });
        Check("pick answered with the part's faces only", pick.IsCompletedSuccessfully && pick.Result.SequenceEqual(new[] { first, last }), null);
        var cancelled = part.PickAsync(new PickRequest { Prompt = "x" });
        part.CancelPick();
        Check("pick cancelled (Esc)", cancelled.IsCanceled && part.PendingPick == null, null);

        // studies, with the add-in's exact storage (setting 'Calsavel.Studies', key '', id\tname\tnote)
        var second = part.AddStudy("Second", null);
        Check("new study is active", part.ActiveStudyId == second.Id && part.Studies.Count == 2, null);
        part.RenameStudy(second.Id, "Second, renamed");
        // Assumes the study created by CreateStudy above has the id "s1".
        part.MakeActive("s1");
        var bag = part.Attributes("", "Calsavel.Studies");
        // One line per study as id, tab, name, tab, note; lines are joined by a newline with none
        // after the last, and an empty note leaves a trailing tab.
        Check("study list stored as the add-in stores it",
            bag != null && bag["list"] == "s1\tStudy 1\t\n" + second.Id + "\tSecond, renamed\t" && bag["active"] == "s1",
            bag == null ? "none" : bag["list"].Replace("\t", "\\t").Replace("\n", "\\n"));
        part.DeleteStudy(second.Id);
        Check("study deleted", part.Studies.Count == 1, null);
        part.DeleteStudy("s1");
        shell.Refresh2();
        // Deleting the last study must remove the stored setting entirely, not leave an empty
        // list.
        Check("after the last study is deleted: New study only again",
            part.Studies.Count == 0 && part.Attributes("", "Calsavel.Studies") == null
            && shell.Rows.Where(r => r.Key == "new" || r.Key.StartsWith("study:")).Select(r => r.Key).SequenceEqual(new[] { "new" }), null);

        // n_up is *assumed* until the user has said
        Check("up is assumed until the user says", part.UpAxis == "+Z" && part.UpSource == "assumed", null);
        shell.Refresh2();
    }

    // The session run's --job-must check: each path=value pair is looked up in the last
    // run's job.json by its dotted path. Numbers compare as parsed doubles; anything else
    // as the raw JSON text.
    static string JobMust(StepPartModel part, string spec, JsonObject report)
    {
        // Null when the document has no last run.
        var folder = Studies.LastRun(part.Doc)?.JobFolder;
        var check = new JsonObject { ["spec"] = spec, ["job_dir"] = folder };
        // The entry is put into the report first, so spec and job_dir are recorded even when the
        // check fails.
        report["job_must"] = check;
        if (folder == null || !File.Exists(Path.Combine(folder, "job.json")))
        {
            check["ok"] = false;
            // A non-null return is the failure message; null means every pair matched.
            return "5 Run sent no job to check.";
        }
        JsonNode? job = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
        var problems = new List<string>();
        foreach (var pair in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // eq <= 0 rejects both a pair with no '=' and one with an empty path.
            if (eq <= 0) { problems.Add("\"" + pair + "\" is not path=value"); continue; }
            var path = pair[..eq].Trim();
            var want = pair[(eq + 1)..].Trim();
            JsonNode? node = job;
            foreach (var key in path.Split('.'))
                node = node is JsonObject obj && obj.TryGetPropertyValue(key, out var child) ? child : null;
            var actualText = node?.ToJsonString() ?? "(absent)";
            // Values compare as text first, then as invariant-culture doubles: a job value 2.5
            // matches want "2.50". Text values come back quoted by ToJsonString, so a string pair
            // only matches when its value is written with its quotes.
            var same = actualText == want
                || (double.TryParse(actualText, NumberStyles.Float, CultureInfo.InvariantCulture, out var da)
                    && double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out var dw) && da == dw);
            // A path given twice keeps only the last value found.
            check[path] = actualText;
            if (!same) problems.Add($"job.json {path} is {actualText}, not {want}");
        }
        check["ok"] = problems.Count == 0;
        if (problems.Count == 0) return null;
        // Refused: mark the prepared job cancelled, the same way a cancelled run's job is retired.
        try { SoloRun.SetStatus(folder, "cancelled", "The self-test's --job-must check refused this job before the solve: " + string.Join("; ", problems)); }
        catch (Exception ex) { problems.Add("(marking it cancelled failed: " + ex.Message + ")"); }
        return string.Join("; ", problems) + " (" + folder + ")";
    }

    /// <summary>
    /// One object per step in list order, with its missing items as an array of strings.
    /// </summary>
    static JsonArray StepsJson(List<StepStatus> st)
        => new(st.Select(s => (JsonNode)new JsonObject {
            ["number"] = s.Number, ["title"] = s.Title, ["state"] = s.State,
            ["missing"] = new JsonArray(s.Missing.Select(m => (JsonNode)m).ToArray()) }).ToArray());
}
