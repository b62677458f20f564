/*
 * Builds the study tree as plain Row data for the view, then converts it into TreeRow objects.
 * Model lists every study of a part document. Only the active study is expanded, through StepRows,
 * into six step rows with its run rows placed between Mesh and Run, and the next step to do is
 * marked. StepRows refills the static step-title cache Summary, clearing it when the document name
 * changes. It also sets lastRows whenever it reaches the boundary step, groups and orders the
 * boundary rows, and takes the heat rows under Fluid & flow from HeatRows. NodeOf rebuilds the
 * whole model to map a row key back to its Node, and MeshNote caches each run's mesh wording in a
 * static dictionary keyed by job folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calsavel;

/// <summary>The study tree, built as plain data for the view to render.</summary>
public sealed class StudyTree
{
    /// <summary>
    /// Picks the wording by flow type: ExternalBox is tested first, then the still-air check, and
    /// anything else gets plain "the fluid". It reads study.Fluid.Name, so the fluid must be set.
    /// </summary>
    public static string FluidRowLabel(Study study) =>
        study.Fluid.Name + " · " + (study.Type == FlowType.ExternalBox ? "the fluid around the part"
            : StillAir.Is(study) ? "the still air round the part" : "the fluid");

    /// <summary>Gathers the fluid's boundary rows (and the grouped untouched faces that all belong to it) under one
    /// line named for the fluid body. Only when there are several bodies and at least two such rows. The grouping is
    /// display-only: it writes no boundary and changes no setting.</summary>
    private static void GroupFluidRows(Row b2, Study study, bool oneBody, string sid)
    {
        // With one body, no fluid or no child list, nothing is grouped. The caller passes oneFluid
        // here, so a study whose rows name a single body keeps its rows flat.
        if (oneBody || study?.Fluid == null || b2?.Kids == null) return;
        string pre = study.Fluid.Name + " · ";
        // A row belongs to the fluid when its label starts with "<fluid> · ", or when it is an
        // untouched-faces group whose children all carry that prefix. Kids.Count > 0 is needed
        // because All is true on an empty list.
        var fluidRows = b2.Kids.Where(r => (r.Label != null && r.Label.StartsWith(pre))
            || ((r.Key.EndsWith(":untouched") || r.Key.EndsWith(":untouchedslip")) && r.Kids.Count > 0
                && r.Kids.All(k => k.Label != null && k.Label.StartsWith(pre)))).ToList();
        // A lone fluid row is left where it is; a group needs at least two rows.
        if (fluidRows.Count < 2) return;
        // The index is taken before any removal so that the group lands where the first fluid row
        // stood. Example: kids [A, F1, B, F2] give at = 1, removal leaves [A, B], and the insert
        // makes [A, group, B].
        int at = b2.Kids.IndexOf(fluidRows[0]);
        // The worst icon among the gathered rows wins, with "bad" over "warn"; otherwise a fixed
        // colour icon is used.
        string icon = fluidRows.Any(r => r.Icon == "bad") ? "bad" : fluidRows.Any(r => r.Icon == "warn") ? "warn" : "col_9E9E9E";
        var grp = new Row
        {
            Key = sid + ":fluidbody", Icon = icon, Label = FluidRowLabel(study),
            Tip = $"The fluid body and its {fluidRows.Count} boundary lines below it. Double-click a line to edit it; right-click for more.",
            Node = new Node { Kind = "legend", StudyId = sid },
        };
        // The rows are moved, not copied: they become the group's children and are then removed
        // from b2 by reference.
        grp.Kids.AddRange(fluidRows);
        foreach (var f in fluidRows) b2.Kids.Remove(f);
        b2.Kids.Insert(at, grp);
    }

    /// <summary>
    /// Gives one row per study, keyed "study:&lt;id&gt;". Only the active study gets step children
    /// and the step-status icon; other studies stay collapsed as inactive rows.
    /// </summary>
    private List<Row> Model(Calsavel.CadShape.PartDocument doc)
    {
        var tree = new List<Row>();
        string active = Studies.ActiveId(doc);
        foreach (var s in Studies.All(doc))
        {
            var row = new Row { Key = "study:" + s.Id, Icon = "study", Node = new Node { Kind = "study", StudyId = s.Id } };
            if (s.Id == active)
            {
                // Steps are evaluated only for the active study. StepRows indexes st[0] to st[5],
                // so the list must hold at least six entries.
                var st = Steps.Evaluate(doc);
                string agg = st.Any(x => x.State == "bad") ? "bad" : st.Any(x => x.State == "warn") ? "warn"
                    : st.Any(x => x.State == "sug") ? "sug" : st.All(x => x.State == "done") ? "done" : "todo";
                row.Icon = agg;
                row.Label = s.Name;
                row.Look = "active";
                row.Tip = "Active study" + SoloKind.TipOf(doc);
                (int ni, string next) = Steps.Next(st);
                var kids = StepRows(doc, s.Id, st).ToList();
                var nextRow = kids.FirstOrDefault(x => x.Node?.Step == ni + 1);
                if (nextRow != null)
                {
                    // Takes the text after the first " · " in the next-step line and cuts it at
                    // the first " (". When there is no " · ", what stays empty and the label just
                    // gets " · next".
                    int dot = next.IndexOf(" · ");
                    string what = dot > 0 ? next.Substring(dot + 3) : "";
                    var paren = what.IndexOf(" ("); if (paren > 0) what = what.Substring(0, paren);
                    // Shortens long text to about 33 characters. It breaks at the last space at or
                    // before index 33 when that space lies beyond index 10, else it cuts hard at
                    // 33, then adds "…". Example: 40 characters with the last space at 28 keep 28
                    // characters plus "…".
                    if (what.Length > 34) { int brk = what.LastIndexOf(' ', 33); what = what.Substring(0, brk > 10 ? brk : 33) + "…"; }
                    // The short text is appended only when the row label does not already contain
                    // it, so the same words are not shown twice.
                    string rest = what.Length > 0 && !nextRow.Label.Contains(what) ? " · next: " + what : " · next";
                    nextRow.Label = "▶ " + nextRow.Label + rest;
                    nextRow.Look = "next";
                    // Appends the full next-step text to any existing tip, with "Next: " reworded
                    // as "Next step: ".
                    nextRow.Tip = (nextRow.Tip != null ? nextRow.Tip + "\n" : "") + next.Replace("Next: ", "Next step: ") + "\nDouble-click to open it.";
                }
                row.Kids.AddRange(kids);
            }
            else
            {
                row.Label = s.Name;
                row.Look = "inactive";
                row.Tip = "Double-click to make this study active";
            }
            tree.Add(row);
        }
        // The "New study…" row always comes last, after all study rows.
        tree.Add(new Row { Key = "new", Label = "New study…", Icon = "add", Node = new Node { Kind = "new" } });
        return tree;
    }

    /// <summary>The mesh note of each finished run, by job folder, so its files are read once.</summary>
    private static readonly Dictionary<string, string> meshNotes = new();

    /// <summary>
    /// Builds " · own mesh" or " · on the mesh of &lt;date&gt;", adding the cell count when one is
    /// found. A job.json with a non-empty string "mesh_job" marks a shared mesh: the count then
    /// comes from "cells" in that mesh's report. Otherwise it comes from "mesh_cells" in the run's
    /// summary.json. Reading the count can fail without harm and leaves it at 0.
    /// </summary>
    private static string MeshNote(string jobFolder)
    {
        // A missing folder gives an empty note and is not cached.
        if (string.IsNullOrEmpty(jobFolder)) return "";
        if (meshNotes.TryGetValue(jobFolder, out var cached)) return cached;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(jobFolder, "job.json")));
            bool shared = doc.RootElement.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(mj.GetString());
            long n = 0;
            try
            {
                using var s = JsonDocument.Parse(File.ReadAllText(
                    shared ? SoloRunCopies.MeshReportOf(jobFolder, mj.GetString()!) : SoloRunCopies.Res(jobFolder, "summary.json")));
                if (s.RootElement.TryGetProperty(shared ? "cells" : "mesh_cells", out var c) && c.ValueKind == JsonValueKind.Number)
                    n = c.GetInt64();
            }
            catch { }
            string note = "";
            // Only an own mesh is qualified. When RunCells reports more cells in total than in the
            // flow alone, the total is shown with " with the solids"; otherwise the count is
            // labelled " in the fluid".
            if (!shared && n > 0)
            {
                /* A run that meshed the solids too counts more cells than the flow alone: the run's own
                   cell count is then the total. */
                var (boards, total, have) = RunState.RunCells(jobFolder);
                if (have && total > boards) { n = total; note = " with the solids"; }
                else if (have) note = " in the fluid";
            }
            // Fmt.Cells output has its non-breaking spaces swapped for plain ones before being put
            // into the note.
            note = (shared ? " · on the mesh of " + MeshDate(mj.GetString()!) : " · own mesh")
                 + (n > 0 ? " (" + Fmt.Cells(n).Replace("\u00A0", " ") + note + ")" : "");
            // An own-mesh note with no count is returned uncached, so a later call can pick up the
            // count once the file exists. Every other result, including "" from a failed job.json
            // read, is cached for that folder.
            if (n == 0 && !shared) return note;   // do not cache a file that had not been written yet
            return meshNotes[jobFolder] = note;
        }
        catch { return meshNotes[jobFolder] = ""; }
    }

    /// <summary>
    /// Looks for the first yyyy-mm-dd pattern in the last folder name, after trailing slashes are
    /// trimmed, and formats it as "d MMM" with the invariant culture. With no match or an invalid
    /// date it says "an earlier generate".
    /// </summary>
    private static string MeshDate(string folder)
    {
        var m = Regex.Match(Path.GetFileName(folder.TrimEnd('\\', '/')) ?? "", @"(\d{4})-(\d{2})-(\d{2})");
        return m.Success && DateTime.TryParse(m.Value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t)
            ? t.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) : "an earlier generate";
    }

    /// <summary>Each step row's title by "study:step", for the part named in SummaryDoc.</summary>
    public static readonly Dictionary<string, string> Summary = new();
    /// <summary>
    /// The document whose step titles Summary currently holds. StepRows clears Summary whenever the
    /// current document's name differs from this.
    /// </summary>
    public static string SummaryDoc;

    /// <summary>How the flow is treated, in words someone who models fluids knows.</summary>
    internal static string TreatmentWords(string k) => k == "laminar" ? "laminar flow" : "turbulent flow";

    /// <summary>The boundary rows the last build listed.</summary>
    public IReadOnlyList<BRow> BoundaryRows => lastRows;
    /// <summary>
    /// Replaced with the boundary list each time StepRows builds the Boundaries step, that is on
    /// every Build or NodeOf of a document with an active study.
    /// </summary>
    List<BRow> lastRows = new();

    /// <summary>
    /// The view gets TreeRow copies. Nodes are not carried over, so actions go back through NodeOf
    /// with the row key.
    /// </summary>
    internal List<TreeRow> Build(Calsavel.CadShape.PartDocument doc)
        => Model(doc).Select(Convert).ToList();

    /// <summary>
    /// Rebuilds the full model, which re-evaluates the steps and refreshes Summary and lastRows,
    /// then searches it depth-first with a stack. Children are pushed in order, so later siblings
    /// are visited first. With no matching key it returns null and found is false.
    /// </summary>
    internal Node NodeOf(Calsavel.CadShape.PartDocument doc, string key, out bool found)
    {
        found = false;
        var stack = new Stack<Row>(Model(doc));
        while (stack.Count > 0) { var r = stack.Pop(); if (r.Key == key) { found = true; return r.Node; } foreach (var k in r.Kids) stack.Push(k); }
        return null;
    }

    /// <summary>
    /// Copies each row recursively, dropping Node; Closed carries whether the view shows the row
    /// collapsed.
    /// </summary>
    private static TreeRow Convert(Row r) => new TreeRow
    {
        Key = r.Key, Label = r.Label, Icon = r.Icon, Look = r.Look, Tip = r.Tip, Closed = r.Closed,
        Kids = r.Kids.Select(Convert).ToList(),
    };

    /// <summary>Where a box side sorts: −X, +X, −Y, +Y, −Z, +Z; anything else last.</summary>
    internal static int SideRank(string label)
    {
        // Accepts a Unicode minus, a hyphen or a plus, optionally followed by spaces, before X, Y
        // or Z. Rank = 2 × axis index, plus 1 for "+". Examples: "+Y" gives 3, "−Z" gives 4, and a
        // label with no match gives 99.
        var m = System.Text.RegularExpressions.Regex.Match(label ?? "", @"([−\-+])\s*([XYZ])");
        return m.Success ? 2 * "XYZ".IndexOf(m.Groups[2].Value) + (m.Groups[1].Value == "+" ? 1 : 0) : 99;
    }

    /// <summary>
    /// Step rows made here also record their label in Summary under "&lt;study&gt;:&lt;step&gt;";
    /// R0 builds the same row without recording it.
    /// </summary>
    private static Row R(string sid, int step, string icon, string label)
    {
        Summary[$"{sid}:{step}"] = label;
        return R0(sid, step, icon, label);
    }

    /// <summary>
    /// Step rows are keyed "&lt;study&gt;:step&lt;n&gt;" and open that 1-based step.
    /// </summary>
    private static Row R0(string sid, int step, string icon, string label)
        => new Row { Key = $"{sid}:step{step}", Icon = icon, Label = label, Node = new Node { Kind = "step", StudyId = sid, Step = step } };

    /// <summary>
    /// What a tree row opens: a study, a step, a run, a boundary by BKey, an inner fan or screen by
    /// index, or nothing for legend rows. Rows that add a fan or screen use Run = -1.
    /// </summary>
    public sealed class Node
    {
        public string Kind, StudyId, BKey;   // kinds: study, new, step, run, bnd, legend, innerfan, innerscreen
        public int Step, Run;                // 1-based step; run number, or fan / screen index
    }

    /// <summary>
    /// A mutable build-time row. Kids starts empty so children can be added without null checks,
    /// and Key must be unique for NodeOf to find the intended row.
    /// </summary>
    private sealed class Row
    {
        public string Key, Label, Icon, Look, Tip;
        public Node Node;
        public bool Closed;
        public List<Row> Kids = new();
    }

    /// <summary>The heat rows under Fluid & flow: the checks that are not green, the solid materials, the heat
    /// sources, the ways out, the fluid coming in, the contacts and the surroundings.</summary>
    private static IEnumerable<Row> HeatRows(Calsavel.CadShape.PartDocument doc, Study study, string sid)
    {
        // Every heat row is keyed "<study>:heat:<key>" and starts closed. Without a boundary key
        // it opens step 3; with one it opens that boundary.
        Row CheckRow(string key, string icon, string label, string bkey, string tip = null)
            => new Row { Key = sid + ":heat:" + key, Icon = icon, Label = label, Tip = tip, Closed = true,
                Node = bkey == null ? new Node { Kind = "step", StudyId = sid, Step = 3 }
                                    : new Node { Kind = "bnd", StudyId = sid, BKey = bkey } };

        var fs = study.Flow;
        bool us = study.US;
        var setup = HeatSetup.Build(doc, study);
        int checkNo = 0;
        // Only the non-green checks are listed, red before the rest; OrderBy keeps the source
        // order within each colour. A red check opens the add-a-way-out boundary, while the others
        // open step 3. checkNo numbers the keys in display order.
        foreach (var (text, colour) in setup.Checks.Where(c => c.Item2 != "green").OrderBy(c => c.Item2 == "red" ? 0 : 1))
            yield return CheckRow("check" + checkNo++, colour == "red" ? "bad" : "warn", text,
                colour == "red" ? setup.AddWayOutKey : null, "From the heat set-up's checks (3 Fluid & flow shows them all).");

        // Materials are listed only when heat is conducted through solids and there is at least
        // one solid body.
        if (fs.Conduction && study.Solids.Count > 0)
        {
            // Chosen marks a body whose stored tag names a material; Guessed comes from
            // Materials.For.
            var mats = study.Solids.Select(b =>
            {
                var tag = Store.ReadBody(b);
                var (mat, guessed) = Materials.For(tag, b);
                return (Body: b, Mat: mat, Guessed: guessed, Chosen: !string.IsNullOrEmpty(tag?.Material));
            }).ToList();
            int guesses = mats.Count(x => x.Guessed);
            // Guessed bodies sort first, so double-clicking the row opens a body that still needs
            // confirming. With no guesses and all bodies sharing one material, that material's
            // name is shown.
            var mr = CheckRow("materials", guesses > 0 ? "warn" : "done",
                $"Materials · {mats.Count} solid bod{(mats.Count == 1 ? "y" : "ies")}"
                + (guesses > 0 ? $" · {guesses} only suggested: confirm {(guesses == 1 ? "it" : "them")}"
                    : mats.Select(x => x.Mat.Name).Distinct().Count() == 1 ? " · " + mats[0].Mat.Name : ""),
                "body:" + mats.OrderByDescending(x => x.Guessed).First().Body.Name,
                "Each solid body's material: its conductivity carries the heat. Double-click a body to change it.");
            // Each body's row names where its material came from, tested in order: a suggestion,
            // chosen here, its component's material, then the body's own material.
            foreach (var m in mats)
                mr.Kids.Add(CheckRow("mat:" + m.Body.Name, m.Guessed ? "warn" : "done",
                    $"{m.Body.Name} · {m.Mat.Name} · k {Fmt.SigN(m.Mat.K, 3)} W/m·K"
                    + (m.Guessed ? " · a suggestion (the STEP file names no material): confirm it"
                        : m.Chosen ? " · chosen here"
                        : Assemblies.OccurrenceOf(m.Body) != null ? " · from its component's material in the CAD model"
                        : " · from the body's material in the CAD model"),
                    "body:" + m.Body.Name));
            yield return mr;
        }

        // Heat sources are the In lines that have a row key and are not inflows ("comes in at").
        // The sun is detected by its text alone.
        var powered = setup.In.Where(l => l.RowKey != null && !l.Text.Contains("comes in at")).ToList();
        bool sun = setup.In.Any(l => l.Text.StartsWith("The sun"));
        string srcLabel = powered.Count > 0
            ? $"Heat sources · {Fmt.SigN(setup.PowerW, 3)} W from {powered.Count} source{(powered.Count == 1 ? "" : "s")}" + (sun ? " · and the sun" : "")
            : sun ? "Heat sources · the sun"
            : "Heat sources · no power set: give a body or a face the heat it makes (a face held at a temperature and warm fluid coming in heat too: they are listed below)";
        // The row opens the first powered source, else the first solid body when conducting, else
        // nothing, which leaves step 3.
        string srcKey = powered.FirstOrDefault()?.RowKey
            ?? (fs.Conduction ? study.Solids.Select(b => "body:" + b.Name).FirstOrDefault() : null);
        // The sources row shows "done" when there is power or sun, and "sug" otherwise.
        var sr = CheckRow("sources", powered.Count > 0 || sun ? "done" : "sug", srcLabel, srcKey,
            "What makes heat: a body's power (W), a face's power, flux or held temperature. Double-click a line to open it in 2 Boundaries.");
        // The children list every non-inflow In line, including those without a row key. Keys are
        // numbered by the child count at the time each is added.
        foreach (var source in setup.In.Where(l => !l.Text.Contains("comes in at")))
            sr.Kids.Add(CheckRow("src:" + sr.Kids.Count, "done", source.Text, source.RowKey));
        yield return sr;

        // Out lines are split into real ways out and hints. Hints are added after the ways as
        // "sug" children, and only real ways count toward the label.
        var ways = setup.Out.Where(l => !l.Hint).ToList();
        var hints = setup.Out.Where(l => l.Hint).ToList();
        // The label shows the count and the text before the first colon of the first two ways,
        // with " …" when there are more. No ways out makes the row "bad".
        var wr = CheckRow("out", ways.Count > 0 ? "done" : "bad",
            ways.Count > 0
                ? $"Ways out · {ways.Count}: {string.Join("; ", ways.Take(2).Select(l => l.Text.Split(':')[0]))}{(ways.Count > 2 ? " …" : "")}"
                : "Ways out · none: the heat cannot leave",
            ways.FirstOrDefault()?.RowKey ?? setup.AddWayOutKey,
            "Where the heat leaves: with the flow through an outlet, through faces to the room air, a breeze, a liquid or a held temperature.");
        foreach (var way in ways)
            wr.Kids.Add(CheckRow("out:" + wr.Kids.Count, "done", way.Text, way.RowKey));
        foreach (var hint in hints)
            wr.Kids.Add(CheckRow("out:" + wr.Kids.Count, "sug", hint.Text, hint.RowKey));
        yield return wr;

        // At most three inflow lines are shown, at top level. When an inflow has no row key, its
        // key falls back to the hash of its text.
        foreach (var inflow in setup.In.Where(l => l.Text.Contains("comes in at")).Take(3))
            yield return CheckRow("in:" + (inflow.RowKey ?? inflow.Text.GetHashCode().ToString()), "done", inflow.Text, inflow.RowKey);

        // Contacts need conduction and at least two solids. A touching pair counts as resisted
        // when its stored contact exists and has RNow > 0.
        if (fs.Conduction && study.Solids.Count > 1)
        {
            var touching = HeatSetup.Touching(study);
            var set = HeatSetup.ReadContacts(fs);
            int resisted = touching.Count(p =>
            {
                var contact = HeatSetup.Find(set, p.Item1, p.Item2);
                return contact != null && contact.RNow > 0;
            });
            yield return CheckRow("contacts", "done",
                touching.Count == 0 ? "Contacts · no solid bodies touch"
                    : $"Contacts · {touching.Count} found" + (resisted > 0 ? $" · {resisted} with a resistance (paste, pad)" : " · all perfect"),
                "contacts",
                "Where two solid bodies touch, heat passes between them: perfectly, or through paste, a pad or a typed resistance.");
        }

        // The room temperature is the stored RoomC, or else the fourth item of Job.Fluid's tuple.
        double room = fs.RoomC ?? Job.Fluid(study).Item4;
        // The surroundings row is always yielded last and opens step 3.
        yield return CheckRow("around", "done",
            "Surroundings · room " + Units.Show(Q.Temperature, room, us)
            + (setup.RoomUsers > 0 ? $" (used by {setup.RoomUsers})" : "")
            + " · gravity " + (fs.Gravity ? "on" : "off")
            + " · radiation " + (fs.Radiation ? "on" : "off")
            + (fs.LimitC is { } lim ? " · your limit " + Units.Show(Q.Temperature, lim, us) : " · no temperature limit set"),
            null,
            "The room's temperature, which way is up, radiation and your temperature limit: 3 Fluid & flow.");
    }

    /// <summary>
    /// Yields, in order, the Geometry, Boundaries, Fluid &amp; flow and Mesh rows, then one row per
    /// run, then Run and Post-processing. It is enumerated fully by Model, so its side effects on
    /// Summary and lastRows happen on every build.
    /// </summary>
    private IEnumerable<Row> StepRows(Calsavel.CadShape.PartDocument doc, string sid, List<StepStatus> st)
    {
        string docName = null;
        // A failing InternalName read leaves docName null, which then counts as a document like
        // any other for the cache check.
        try { docName = doc.InternalName; } catch { }
        if (SummaryDoc != docName) { Summary.Clear(); SummaryDoc = docName; }
        var study = Study.Analyse(doc);
        // A box side is a row of kind "side". For an ExternalBox study, patch and group rows on
        // the fluid body also count.
        bool IsBoxSide(BRow br) => br.Kind == "side"
            || (study.Type == FlowType.ExternalBox && study.Fluid != null && br.Body != null
                && br.Body.Name == study.Fluid.Name && (br.Kind == "patch" || br.Kind == "group"));
        // The body count shown is all surface bodies minus the excluded ones.
        int tri = doc.ComponentDefinition.SurfaceBodies.Count - study.Excluded.Count;
        var type = study.TypeDetected ? "say where the fluid is"
            : study.Type == FlowType.ExternalAuto ? "Calsavel builds the fluid"
            : study.Fluid != null ? SoloKind.Where(study) : "choose where the fluid is";
        string box = null;
        // When AirBox.Line throws or returns null, the geometry row falls back to the fluid
        // wording and the body count.
        try { box = AirBox.Line(study); } catch { }
        yield return R(sid, 1, st[0].State, box != null ? "Geometry · " + box
            : $"Geometry · {type}, {tri} bod{(tri == 1 ? "y" : "ies")}"
              + (study.Excluded.Count > 0 ? $" ({study.Excluded.Count} excluded)" : ""));

        /* Boundaries: one inlet, one outlet, the room around: said in a word, the detail one click away. */
        string bflow;
        // An incomplete step shows SoloRefusal's short line for its first missing item. A complete
        // ExternalAuto study shows the wind, and any other complete study shows its inlets and
        // outlets.
        if (st[1].State != "done")
            bflow = SoloRefusal.ShortLine(study, st[1].Missing.FirstOrDefault()) ?? "";
        else if (study.Type != FlowType.ExternalAuto)
        {
            // With at most one inlet and one outlet, the inlet is described by total pressure,
            // else by fan, else by velocity. Internal flow uses Speed and external flow uses
            // WindSpeed; the outlet pressure is added only when there is exactly one outlet.
            if (study.Inlets.Count() <= 1 && study.Outlets.Count() <= 1)
            {
                var pin = study.Inlets.FirstOrDefault();
                if (pin?.TotalPa != null) bflow = "complete, inlet at total " + Units.Show(Units.PressureOf(study), pin.TotalPa.Value, study.US);
                else if (study.Inlets.FirstOrDefault()?.FanCurve != null) bflow = "complete, a fan at the inlet";
                else bflow = "complete, inlet " + Units.Show(study.Type == FlowType.Internal ? Q.Speed : Q.WindSpeed, study.InletVelocity, study.US)
                             + (study.Outlets.Count() == 1 ? ", outlet " + Units.Show(Units.PressureOf(study), study.OutletPressure, study.US) : "");
            }
            else bflow = $"complete, {study.Inlets.Count()} inlet{(study.Inlets.Count() > 1 ? "s" : "")}, {study.Outlets.Count()} outlet{(study.Outlets.Count() > 1 ? "s" : "")}";
        }
        else
            bflow = "wind " + Units.Show(Q.WindSpeed, study.Flow.WindSpeed, study.US) + " " + study.Flow.WindDir + (study.Flow.Ground ? ", on the ground" : ", free stream");
        var b2 = R(sid, 2, st[1].State, "Boundaries · " + bflow);
        // The missing items go into the tip, one per line.
        if (st[1].State != "done" && st[1].Missing.Count > 0)
            b2.Tip = string.Join("\n", st[1].Missing);   // the row reads "incomplete" and says why in words
        var blist = BoundaryModel.Build(doc, study);
        lastRows = blist;
        Row bParent = null;
        // With boundary colours switched off, the map stays empty, so every colour lookup below
        // fails and the fallback icons are used.
        var bodyColours = UserSettings.Load().BoundaryColours ? BoundaryColours.Assign(blist)
            : new Dictionary<string, Color>();
        // True when the rows name at most one distinct body; rows with no body are ignored.
        bool oneFluid = blist.Select(x => x.Body?.Name).Where(x => x != null).Distinct().Count() <= 1;
        /* Untouched faces that no boundary names are gathered per parent row: plain walls (no-slip) and, apart,
           those whose default is slip / symmetry. A group is only made when it has 3 or more rows. */
        var pendingTouched = new Dictionary<Row, List<Row>>();
        // Slip / symmetry faces are kept apart from the no-slip ones, so the two kinds form
        // separate groups.
        var pendingReals = new Dictionary<Row, List<Row>>();

        var sideOrder = new Dictionary<Row, int>();   // a box side's row, to the position its name sorts in
        // Box sides and the slip-sides group are pulled to the front of the Boundaries list.
        bool LeadsOff(Row r) => sideOrder.ContainsKey(r) || r.Key.EndsWith(":untouchedslip");
        foreach (var br in blist)
        {
            string dot = br.Dot switch { "●" => "done", "○" => "sug", "!" => "warn", "✗" => "bad", _ => "todo" };
            string icon = dot;
            if (icon == "todo" && br.Tag == null && (br.TypeText ?? "").StartsWith("Wall")) icon = "col_9E9E9E";
            if (icon == "done" && bodyColours.TryGetValue(br.Key, out var bc)) icon = "col_" + (bc.ToArgb() & 0xFFFFFF).ToString("X6");
            else if (IsBoxSide(br) && br.Side != "upaxis"
                && (icon == "done" || icon == "sug" || icon == "todo"))
                icon = bodyColours.TryGetValue(br.Key, out var bx) ? "col_" + (bx.ToArgb() & 0xFFFFFF).ToString("X6") : "col_9E9E9E";
            var label = br.Label;
            // With one fluid body, the repeated "<body> · " prefix (name length + 3 characters) is
            // stripped from non-body rows.
            if (oneFluid && br.Body != null && br.Kind != "body" && label.StartsWith(br.Body.Name + " · ")) label = label.Substring(br.Body.Name.Length + 3);
            /* the row says what it is and what it is set to: "Inlet · pressure inlet, 101,325 Pa". */
            var line = label + " · " + br.TypeText.Replace(" · default", "") + (string.IsNullOrEmpty(br.ValueText) ? "" : " · " + br.ValueText);
            var bn = new Row
            {
                Key = sid + ":bnd:" + br.Key, Icon = icon, Label = line,
                Tip = "Double-click to edit; right-click for more",
                Node = new Node { Kind = "bnd", StudyId = sid, BKey = br.Key },
            };
            // The up-axis row ranks −1 so it comes first; other sides rank by SideRank.
            if (IsBoxSide(br)) sideOrder[bn] = br.Side == "upaxis" ? -1 : SideRank(br.Label);
            // Indented rows go under the last body or contacts row; anything else goes straight
            // under Boundaries.
            var kidParent = br.Indent > 0 && bParent != null ? bParent : b2;
            // Only untagged face rows that are neither body, opening nor side, and not in warn or
            // bad state, are held back for grouping; everything else is added at once.
            bool grouped = br.Tag == null && br.Kind != "body" && br.Kind != "opening" && br.Kind != "side"
                && br.Faces != null && br.Faces.Count > 0 && br.Dot != "!" && br.Dot != "✗";
            var targetGroups = (br.Default ?? "") == Roles.Info(Role.SlipSymmetry).Label ? pendingReals : pendingTouched;
            if (grouped)
            {
                if (!targetGroups.TryGetValue(kidParent, out var pend)) targetGroups[kidParent] = pend = new List<Row>();
                pend.Add(bn);
            }
            else kidParent.Kids.Add(bn);
            // The parent is updated only by a non-indented row, or when none is set. A non-body,
            // non-contacts row sets it to null, so later indented rows fall back to b2.
            if (br.Indent <= 0 || bParent == null) bParent = (br.Kind == "body" || br.Kind == "contacts") ? bn : null;
        }
        // Three or more held-back rows become one closed group row appended to their parent; fewer
        // rows are appended plainly.
        foreach (var (parent, pend) in pendingTouched)
            // no index in the id: "untouched" plus the parent key is enough
            if (pend.Count >= 3) parent.Kids.Add(new Row { Key = parent.Key + ":untouched", Icon = "col_9E9E9E", Label = $"Walls: all other faces ({pend.Count}) · no-slip",
                Tip = "The faces you have not given a type: walls where the fluid sticks (no-slip). Open the line to see them; double-click one to give it a type.",
                Node = new Node { Kind = "legend", StudyId = sid }, Kids = pend, Closed = true });
            else parent.Kids.AddRange(pend);
        foreach (var (parent, pend) in pendingReals)
            if (pend.Count >= 3) parent.Kids.Add(new Row { Key = parent.Key + ":untouchedslip", Icon = "col_9E9E9E", Label = $"Box sides not set ({pend.Count}) · {Roles.Info(Role.SlipSymmetry).Label}",
                Tip = "The outer sides of the box you have not given a type: the fluid slides along them (slip / symmetry), as on Calsavel's own box. Open the line to see them; double-click one to give it a type.",
                Node = new Node { Kind = "legend", StudyId = sid }, Kids = pend, Closed = true });
            else parent.Kids.AddRange(pend);
        /* Box sides read first, in axis order, then the rest as they came. Display-only. */
        var kids = b2.Kids.ToList();
        // Leading rows sort by rank. The slip group has no rank and gets 50, so it falls after the
        // six signed sides but before unmatched sides at 99. OrderBy is stable, so ties keep their
        // order.
        var sides = kids.Where(LeadsOff).OrderBy(r => sideOrder.TryGetValue(r, out int o) ? o : 50).ToList();
        // The list is rebuilt only when there is something to lead with; the other rows keep their
        // relative order.
        if (sides.Count > 0) { b2.Kids.Clear(); b2.Kids.AddRange(sides); b2.Kids.AddRange(kids.Where(r => !LeadsOff(r))); }
        // Fluid grouping runs after the sort, so the group takes the position of the first fluid
        // row in the sorted list.
        GroupFluidRows(b2, study, oneFluid, sid);

        /* Inner fans: a fan source on a work plane inside the part, one row each. */
        var innerFans = InnerFans.Read(doc);
        // An inner fan whose work plane is no longer found shows a warning icon. Run holds the
        // fan's index.
        for (int i = 0; i < innerFans.Count; i++)
            b2.Kids.Add(new Row { Key = $"{sid}:ifan{i}", Icon = InnerFans.PlaneOf(doc, innerFans[i]) == null ? "warn" : "col_7E57C2",
                Label = InnerFans.Line(doc, innerFans[i], study.US), Tip = "A fan inside the part on a work plane. Double-click to edit or remove it.",
                Node = new Node { Kind = "innerfan", StudyId = sid, Run = i } });
        // The add row appears only for internal flow with a fluid and at least one work plane in
        // the part.
        if (study.Type == FlowType.Internal && study.Fluid != null && doc.ComponentDefinition.WorkPlanes.Count > 0)
            b2.Kids.Add(new Row { Key = sid + ":ifanadd", Icon = "add", Label = innerFans.Count == 0 ? "+ Fan inside the part (on a work plane)…" : "+ Another fan inside…",
                Tip = "A fan where a work plane of the part cuts the flow.", Node = new Node { Kind = "innerfan", StudyId = sid, Run = -1 } });

        /* Porous screens: a filter, a perforated plate or a grille that is not drawn as a body; same two rows as the inner fan. */
        if (Edition.Porous)
        {
        var screens = InnerScreens.Read(doc);
        // True when the density is at least 500; with no Flow, the 1.2 fallback makes it false.
        bool gasFlow = (study.Flow?.Rho ?? 1.2) >= 500;
        for (int i = 0; i < screens.Count; i++)
            b2.Kids.Add(new Row { Key = $"{sid}:iscr{i}", Icon = InnerScreens.PlaneOf(doc, screens[i]) == null ? "warn" : "col_7E57C2",
                Label = InnerScreens.Line(doc, screens[i], study.US, gasFlow), Tip = "A porous screen inside the part on a work plane. Double-click to edit or remove it.",
                Node = new Node { Kind = "innerscreen", StudyId = sid, Run = i } });
        if (study.Type == FlowType.Internal && study.Fluid != null && doc.ComponentDefinition.WorkPlanes.Count > 0)
            b2.Kids.Add(new Row { Key = sid + ":iscradd", Icon = "add", Label = screens.Count == 0 ? "+ Porous screen inside the part (on a work plane)…" : "+ Another porous screen inside…",
                Tip = "A filter, a perforated plate or a grille that is not drawn as a body, where a work plane of the part cuts the flow.", Node = new Node { Kind = "innerscreen", StudyId = sid, Run = -1 } });
        }

        // The colour key is shown only when colours are on and there are boundary rows to colour.
        if (UserSettings.Load().BoundaryColours && blist.Count > 0)   // off: no faces coloured, so no key promises a colour
            b2.Kids.Add(new Row { Key = sid + ":colours", Icon = "col_1E88E5", Label = "Colour key: inlet blue · outlet orange · open green · slip violet",
                Tip = "A key, not a setting: the colours are fixed by the boundary type. Inlets blue (pale = slow, dark = fast) · outlets orange (pale = low, dark = high pressure) · open sides (far field) green · slip walls violet. The faces in the 3D view show them while the study tree is showing; Settings › Boundary colours on the faces switches them off.", Node = new Node { Kind = "legend", StudyId = sid } });
        yield return b2;

        /* Fluid & flow: the fluid, how the flow is treated and, when heat is on, how it moves. */
        var _fv = Job.Fluid(study);
        // The turbulence key comes from the stored sim settings, or from defaults when none are
        // stored.
        var kind = Turb.Key((Store.ReadSim(doc) ?? new SimSettings()).Turbulence);
        // "auto" shows the suggested treatment. A model that Turb.Replaced says is replaced when
        // heat is conducted is shown as SST with the reason; any other model is shown by its own
        // name.
        string think = kind == "auto" ? TreatmentWords(Turb.Suggest(study).Key) + " (automatic)"
            : Turb.Replaced(kind, Turb.ConductsHeat(study)) != null
                ? TreatmentWords("sst") + " (k-ω SST; " + Turb.Name(kind) + " is not used with bodies that conduct heat)"
                : TreatmentWords(kind) + " (" + Turb.Name(kind) + ")";
        string heat = ""; var fs = study.Flow;
        // The heat summary is added only for internal flow with heat on, using the part's unit
        // system.
        if (fs != null && fs.HeatOn && study.Type == FlowType.Internal)
            heat = " · heat " + (fs.Conduction ? "through the solid parts" : "on faces")
                 + (fs.Gravity ? " · gravity" : "") + (fs.Radiation ? " · radiation" : "")
                 + (fs.LimitC is { } lim ? " · limit " + Units.Show(Q.Temperature, lim, Units.US(doc)) : "")
                 + (fs.RoomC is { } rt ? " · room " + Units.Show(Q.Temperature, rt, Units.US(doc)) : "")
                 + (fs.SunOn ? " · sun " + Fmt.SigN(fs.SunG, 3) + " W/m² " + (fs.SunMode == "dir" ? "from (" + fs.SunDir + ")" : fs.SunDate + " " + fs.SunTime) : "");
        var fr = R(sid, 3, st[2].State, $"Fluid & flow · {_fv.medium} · {think}{heat}"
            + (st[2].State == "sug" ? " (suggested)" : ""));
        if (fs != null && fs.HeatOn && study.Type == FlowType.Internal)
        {
            // A failure while building the heat rows is logged rather than stopping the tree.
            try { fr.Kids.AddRange(HeatRows(doc, study, sid)); }
            catch (Exception ex) { Log.Write("heat rows: " + ex.Message); }
        }
        else if (fs != null && fs.HeatStored && !Edition.Heat)
            fr.Kids.Add(new Row { Key = sid + ":heat:kept", Icon = "warn", Closed = true,
                Label = "Heat settings kept, not simulated: heat transfer is switched off for this test session",
                Tip = "This part has heat settings. They are kept in the part; heat transfer is switched off for this test session, which simulates the flow only.",
                Node = new Node { Kind = "step", StudyId = sid, Step = 3 } });
        yield return fr;

        /* Mesh: whether it is generated, and the resolution and cell count. */
        var chosen = SoloMeshChoice.Of(doc);   // the mesh's own chosen level, else the study's
        // The mesh's own chosen level takes precedence over the level SoloMemory gives for the
        // study.
        string level = chosen?.Level ?? SoloMemory.Level(doc, study, Store.ReadSim(doc));
        var mesh = Steps.CurrentMesh(doc, level);
        // An unknown mesh state adds no words.
        string cellWords = mesh.state switch
        {
            "ok" => " · " + Fmt.Cells(mesh.cells) + " cells (generated)",
            "running" => " · generating…", "stale" => " · the next run makes a new mesh",
            "failed" => " · mesh failed", _ => "",
        };
        var msp = Job.LevelText(level);
        // A failing estimate leaves msp as the plain level text. The thin-cell (30 %) and total
        // (130 %) notes appear only when the estimate exceeds that share of the level's target
        // cell count.
        try
        {
            var airBody = AirBox.Of(study);
            if (airBody != null && (AirBox.Read(airBody)?.Still ?? false) && study.Ok)
            {
                var hb = Job.Make(study, Store.ReadSim(doc) ?? new SimSettings(), level, false, chosen?.Rounded, chosen?.Refine);
                if (hb.ThinCells > 0.30 * Job.TargetCells(level))
                    msp = Job.LevelText(level) + " · about " + Fmt.Cells(hb.Cells) + " cells: finer cells at thin fins and walls";
            }
            else if (study.Ok && study.Type != FlowType.ExternalAuto)
            {
                var est = Job.Make(study, Store.ReadSim(doc) ?? new SimSettings(), level, false, chosen?.Rounded, chosen?.Refine);
                if (est.Part != null)
                    msp = Job.LevelText(level) + " · " + SoloCells.ForPart(est);
                else if (est.Cells > 1.30 * Job.TargetCells(level))
                    msp = Job.LevelText(level) + " · about " + Fmt.Cells(est.Cells) + " cells in all";
            }
        }
        catch { }
        // A generated mesh drops the leading " · " from cellWords (Substring(3)) and swaps "
        // (generated)" for where it was made, plus a tick. Otherwise the row shows the level text,
        // the mesh state and any suggestion or plan note.
        yield return R(sid, 4, st[3].State, mesh.state == "ok"
            ? "Mesh · " + cellWords.Substring(3).Replace(" (generated)", (RunState.MadeIn(mesh.dir) is string madeIn ? " · " + madeIn : "") + " ✓")
            : "Mesh · " + msp + cellWords
              + (st[3].State == "sug" && chosen == null
                    ? " (suggested" + SoloMemory.Lowered(doc, level) + ")"
                    : chosen == null && SoloPlan.IsFree && SoloMemory.Lowered(doc, level) == " on Free" ? " (" + " on Free".Trim() + ")" : ""));

        /* Runs: one compact row each, its state worded. */
        foreach (var run in Studies.Runs(doc, sid, false))
        {
            // Each run's state is read from its job folder; unknown statuses are shown as they
            // are.
            var rs = RunState.Read(run.JobFolder);
            var mark = SoloVerdict.RunMark(rs);
            string what = rs.Status switch
            {
                "running" when rs.StopRequested => "stopping · making the pictures",
                "running" => rs.Phase == "solving" ? SoloOneSource.TreeSolving(rs) : rs.Phase == "pictures" ? "preparing the results" : rs.Phase ?? "starting",
                "queued" => "queued", "done" => SoloVerdict.RunWords(rs) ?? "done", "failed" => "failed",
                "stopped" => SoloVerdict.RunWords(rs) ?? "stopped",
                "cancelled" => "cancelled", _ => rs.Status,
            };
            if (Steps.EarlierPart(doc, run)) what += " · earlier part";
            // Only finished or stopped runs that are not closed get the mesh note.
            if (rs.Status is "done" or "stopped" && !SoloClosedRun.Is(rs)) what += MeshNote(run.JobFolder);
            yield return new Row { Key = $"{sid}:run{run.N}", Icon = mark,
                Label = run.Label + " · " + what, Node = new Node { Kind = "run", StudyId = sid, Run = run.N } };
        }
        // The runs are enumerated a second time here, only to learn whether any exist.
        var hasRun = Studies.Runs(doc, sid, false).Any();
        // With the set-up complete and a run done, the Run row becomes an "add" row for a new run;
        // otherwise it shows the first missing item.
        var rr = R(sid, 5, st[4].State == "done" && hasRun ? "add" : st[4].State,
            "Run · " + (st[4].State == "done" ? (hasRun ? "new run… (starts at 4 Mesh)" : "sent for this set-up") : st[4].Missing.FirstOrDefault() ?? ""));
        if (st[4].State == "done" && hasRun) rr.Node.Step = 4;   // with a run done, the row opens the mesh step
        yield return rr;
        var pr = R(sid, 6, st[5].State == "todo" && !hasRun ? "later" : st[5].State, "Post-processing · " + (st[5].State == "done" ? "ready" : st[5].Missing.FirstOrDefault() ?? ""));
        pr.Tip = SoloSteps.PostTip(st[5]);
        yield return pr;
    }
}
