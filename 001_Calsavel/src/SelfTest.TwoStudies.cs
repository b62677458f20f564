/*
 * Drives two study specs through the windows and checks the part they leave behind: one air box
 * per study, each study excluding the other's box. It also re-runs a kept variant and compares it
 * with the earlier run. BoxesJson snapshots the air boxes and each study's fluid, roles and first
 * steps as JSON. TwoStudiesChecks takes that snapshot after both drives, checks it, saves the
 * project and can hand it to ExportEach, which exports every study and then takes the snapshot
 * again to compare boxes. BoxesJson and ExportEach both switch the document's active study while
 * they walk the studies and set it back afterwards. The results go through the Check callback and
 * into the shared report object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The same drives <c>selftest.py</c> runs, against the studies the schema
/// reads — <c>Calsavel --selftest &lt;study.json&gt; &lt;exportDir&gt;</c>.</summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Returns an object with a "boxes" array and a "studies" array. Boxes are the shown bodies
    /// derived as "airbox", sorted by body number so that two snapshots of the same part compare
    /// equal.
    /// </summary>
    private static JsonObject BoxesJson(StepPartModel part)
    {
        var doc = part.Doc;
        var result = new JsonObject();
        var boxes = new JsonArray();
        result["boxes"] = boxes;
        foreach (var b in part.ShownBodies.Where(x => x.Derived == "airbox").OrderBy(x => StepPartModel.BodyNumber(x.Id)))
        {
            var body = doc.BodyById(b.Id);
            var recipe = part.Recipes.FirstOrDefault(r => r.Id == b.Id);
            // The spec is deep-cloned because a JsonNode can have only one parent, and the recipe
            // keeps its own. With no matching recipe, spec is null. With no body for the id,
            // dims_m is null.
            boxes.Add(new JsonObject { ["id"] = b.Id, ["name"] = b.Name, ["spec"] = recipe?.Spec?.DeepClone(),
                ["dims_m"] = body == null ? null : AirBox.Dims(body) });
        }
        var studies = new JsonArray();
        result["studies"] = studies;
        // Each study is made active before it is analysed and its steps evaluated. The study that
        // was active on entry is put back at the end.
        var before = Studies.ActiveId(doc);
        foreach (var s in Studies.All(doc))
        {
            Studies.SetActive(doc, s.Id);
            var study = Study.Analyse(doc);
            studies.Add(new JsonObject
            {
                ["id"] = s.Id, ["name"] = s.Name, ["type"] = study.Type.ToString(),
                ["fluid"] = study.Fluid?.Id, ["fluid_is_airbox"] = study.Fluid != null && AirBox.IsOurs(study.Fluid),
                ["roles"] = new JsonObject(doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
                    .Select(b => KeyValuePair.Create(b.Id, (JsonNode?)Store.RoleIn(b, s.Id).ToString()))),
                ["steps"] = new JsonArray(Steps.Evaluate(doc).Take(4).Select(x => (JsonNode?)x.State).ToArray())
            });
        }
        // When no study was active on entry, the last study walked stays active.
        if (before != null) Studies.SetActive(doc, before);
        return result;
    }

    /// <summary>
    /// For each study, writes its export to &lt;exportDir&gt;/&lt;id&gt;.app_study.json and asks
    /// the geometry process to build the job. It records the returned job_dir under that study's
    /// id, or null if the call fails.
    /// </summary>
    private static void ExportEach(StepPartModel part, string exportDir, JsonObject res, CheckFn Check)
    {
        var doc = part.Doc;
        var before = Studies.ActiveId(doc);
        var jobs = new JsonObject();
        res["jobs"] = jobs;
        Directory.CreateDirectory(Path.GetFullPath(exportDir));
        foreach (var s in Studies.All(doc))
        {
            Studies.SetActive(doc, s.Id);
            var file = StudyIO.Export(part, new StudyIO.Machine { Cores = 8, Run = 1, Mode = "run", ConductingBodiesSst = false });
            var studyPath = Path.Combine(Path.GetFullPath(exportDir), s.Id);
            File.WriteAllText(studyPath + ".app_study.json",
                file.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new System.Text.UTF8Encoding(false));
            try
            {
                // Blocks for up to ten minutes per study. A failure only marks that study and the
                // loop goes on to the next one.
                var report = part.Geo.CallAsync("export_job", new JsonObject { ["study"] = file, ["out"] = studyPath },
                    timeout: TimeSpan.FromMinutes(10)).GetAwaiter().GetResult()!;
                jobs[s.Id] = (string?)report["job_dir"];
            }
            catch (Exception e) { jobs[s.Id] = null; Check($"study {s.Name} exports", false, e.Message); }
        }
        if (before != null) Studies.SetActive(doc, before);
        // BoxesJson switches studies itself, so it runs after the active study is restored. Only
        // the boxes arrays are compared: res["boxes"] holds the earlier snapshot, whose own
        // "boxes" is the array.
        var after = BoxesJson(part);
        Check("after the exports the part still holds the same boxes",
            JsonNode.DeepEquals(after["boxes"], res["boxes"]?["boxes"]),
            after["boxes"]?.ToJsonString());
    }

    /// <summary>What the same two studies do through the windows alone — the Study
    /// window per variant, its boxes told apart, and the project kept.</summary>
    private static void TwoStudiesChecks(StepPartModel part, string a, string b, string? exportDir, CheckFn Check, JsonObject report)
    {
        var two = new JsonObject();
        report["two_studies"] = two;
        var drives = new JsonArray();
        two["drives"] = drives;
        // Switched off before any window is driven and not set back here.
        SoloWindows.SendJobs = false;
        foreach (var path in new[] { a, b })
        {
            var spec = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            // An optional "up" string in the spec is applied as a user setting before the spec is
            // driven.
            if (spec["up"] is JsonValue up && up.TryGetValue<string>(out var setUp)) part.SetUp(setUp, "user");
            var done = WindowDrive.Apply(part, spec);
            drives.Add(new JsonObject
            {
                ["study"] = path,
                ["problems"] = new JsonArray(done.Problems.Select(p => (JsonNode?)p).ToArray()),
                ["steps"] = new JsonArray(Drive.Steps.Select(s => (JsonNode?)s).ToArray())
            });
            Check($"the study {Path.GetFileName(path)} is set up through the windows", done.Problems.Count == 0, string.Join(" | ", done.Problems));
        }
        two["boxes"] = BoxesJson(part);
        var twoBoxes = two["boxes"]!["boxes"]!.AsArray();
        var twoStudies = two["boxes"]!["studies"]!.AsArray();
        // One fluid id per study, in study order. The indexes used below rely on this order.
        var fluids = twoStudies.Select(s => (string?)s!["fluid"]).ToList();
        Check("two studies, two air boxes in the part",
            twoStudies.Count == 2 && twoBoxes.Count == 2, two["boxes"]!.ToJsonString());
        Check("each study's fluid is its own air box",
            fluids.Count == 2 && fluids.All(f => f != null) && fluids.Distinct().Count() == 2 &&
            twoStudies.All(s => (bool)s!["fluid_is_airbox"]!), string.Join(", ", fluids));
        // Crosses the studies. Study 0 must mark study 1's fluid as Excluded and study 1 must mark
        // study 0's. With fluids [B2, B5], that reads roles["B5"] in the first entry and
        // roles["B2"] in the second.
        Check("each study leaves the other study's box out",
            twoStudies.Count == 2 && (string?)twoStudies[0]!["roles"]![fluids[1]!] == "Excluded" &&
            (string?)twoStudies[1]!["roles"]![fluids[0]!] == "Excluded", twoStudies.ToJsonString());
        SoloProject.Save(part);
        two["project"] = SoloProject.FolderOf(part);
        // Passing `two` lets ExportEach compare its fresh snapshot against two["boxes"].
        if (exportDir != null) ExportEach(part, exportDir, two, Check);
    }

    /// <summary>One variant's set-up kept in Solo/Project, the part changed,
    /// and the same variant found again, set up again, run again, and compared
    /// against the run made before — the job folders are not read after
    /// the jobs have been left; the windows are what knows the runs.</summary>
    private static void VariantChecks(StepPartModel part, string studyPath, double minutes, CheckFn Check, JsonObject report)
    {
        var res = new JsonObject();
        report["variant"] = res;
        var spec = JsonNode.Parse(File.ReadAllText(studyPath))!.AsObject();
        res["found_again"] = SoloWindows.FindRunsAgain(part);
        // With no studies in the document, the run list is empty and the check below fails.
        var runs = Studies.HasAny(part.Doc) ? Studies.Runs(part.Doc).ToList() : [];
        res["runs_before"] = new JsonArray(runs.Select(r => (JsonNode?)$"{r.N}: {r.Label}").ToArray());
        Check("the earlier variant's run is still in the study", runs.Count >= 1, $"{runs.Count} runs");
        res["steps_before"] = new JsonArray(Steps.Evaluate(part.Doc).Take(4).Select(s => (JsonNode?)(s.State + ": " + s.Line)).ToArray());
        var (reseen, reapplied) = WindowDrive.SetAgain(part, spec);
        res["set_again"] = new JsonArray(reapplied.Select(s => (JsonNode?)s).ToArray());
        res["set_again_seen"] = new JsonArray(reseen.Seen.Select(s => (JsonNode?)s).ToArray());
        Check("what was not placed is set again through 2 Boundaries", reseen.Problems.Count == 0, string.Join(" | ", reseen.Problems));
        res["steps_after_set"] = new JsonArray(Steps.Evaluate(part.Doc).Take(4).Select(s => (JsonNode?)(s.State + ": " + s.Line)).ToArray());
        // Set before RunAgain and not cleared here.
        SoloRun.Hold = true;
        var done = WindowDrive.RunAgain(part, spec);
        Check("5 Run sends the variant's run", done.Problems.Count == 0, string.Join(" | ", done.Problems));
        // Without a sent run there is nothing to follow or compare.
        if (done.Problems.Count > 0) return;
        var runDrive = RunDrive.Follow(part, "run", TimeSpan.FromMinutes(minutes));
        res["run"] = runDrive.Report;
        Check("the variant's run was followed to its end", runDrive.Problems.Count == 0, string.Join(" | ", runDrive.Problems));
        // Three rounds of a window tick and three pumps give the windows the chance to take in the
        // finished run before the run list is read.
        for (var i = 0; i < 3; i++) { SoloWindows.Tick(part); Drive.Pump(3); }
        var after = Studies.Runs(part.Doc).OrderBy(r => r.N).ToList();
        res["runs_after"] = new JsonArray(after.Select(r => (JsonNode?)new JsonObject
        { ["n"] = r.N, ["label"] = r.Label, ["job"] = r.JobFolder }).ToArray());
        // Needs the earliest and the newest run. With runs N = 1 and 3, the newest folder is
        // opened and Compare gets 1 and 3.
        if (after.Count < 2) { Check("two runs to compare", false, $"{after.Count} runs"); return; }
        var cmp = ResultsDrive.With(part, d =>
        {
            var path = d.OpenResults(after[^1].JobFolder) ?? throw new DriveFailed("the variant's results did not open: " + d.Messages.ToJsonString());
            res["results"] = d.Read(path);
            res["compare"] = d.Compare(path, after[0].N, after[^1].N);
            d.CloseAll();
            // The earlier run's results, opened and read on their own.
            var first = d.OpenResults(after[0].JobFolder);
            // The earlier run failing to open leaves first_results null without adding a problem
            // here.
            res["first_results"] = first == null ? null : d.Read(first);
            d.CloseAll();
        });
        res["problems"] = new JsonArray(cmp.Problems.Select(p => (JsonNode?)p).ToArray());
        Check("Compare opens on the earlier variant's run and this one", cmp.Problems.Count == 0, string.Join(" | ", cmp.Problems));
    }
}
