using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

// The Free mesh cap, stated once. On Free, every mesh has at most 100,000 cells.
// The full version carries no cap.
public static class SoloFreeCells
{
    // The cap itself, the level Free aims at, the job keys and the words for
    // "Full version".
    public const long CellCap = 100000;
    /// <summary>
    /// Aims 10,000 under the cap, so an estimate that comes out a little high still leaves the mesh
    /// under 100,000 cells.
    /// </summary>
    public const long AimCells = 90000;
    public const string JobKey = "free_cell_cap";
    public const string XKey = "free_cell_x";
    public const string FullVersion = "Full version";
    public const string LevelLine = "Free meshes up to 100,000 cells: the finer levels are in the full version.";
    public const string LevelWhy =
        "On Free, every mesh has at most 100,000 cells. 4 Mesh plans for about 90,000, so that the mesh stays under the limit; the levels marked \"Full version\" need more cells for this part.\n\n" +
        "If a mesh still comes out above 100,000 cells, Calsavel makes it again with larger cells, by itself, and says so. A study is never refused after it was meshed.\n\nThe full version has no cell limit.";
    public const string CoarserLine = "Free: meshed at a coarser level to stay under 100,000 cells.";
    public const string CoarseLine = "The result is coarse: this part needs more cells than Free allows. The full version meshes it finer.";
    public const string FinerInFull = "the finer levels for numbers you report are in the full version";
    public const string TrendsOpening = "Usable for trends and comparisons: the mesh is coarser than this part needs (Free meshes at most 100,000 cells), so the numbers are not for reporting.";
    public const string OnFree = " on Free";
    // The coarsest level: 1,000 cells.
    public const long FreeMinCells = 1000;

    public static string ReportAdvice => SoloPlan.IsFree ? " · " + FinerInFull : " · use Standard for numbers you report";
    public static string LimitsValue(string full) => SoloPlan.IsFree ? "up to 100,000 cells" : full;
    public static string LimitsNote(string full) => SoloPlan.IsFree ? "Free; the finer levels are in the full version." : full;
    public static string DraftAdvice => SoloPlan.IsFree
        ? "Draft mesh: use the numbers for trends; the finer levels for numbers you report are in the full version."
        : "Draft mesh: use the numbers for trends; choose Standard or finer for numbers you report.";

    // The info text of the cells count; on Free it adds the limit, otherwise
    // the given text is returned unchanged.
    public static string InfoText(string key, string text)
    {
        if (!SoloPlan.IsFree || key != "cells") return text;
        return "The number of cells the flow was computed on. More cells: finer detail and less mesh error, but a longer run. " +
               "Free meshes up to 100,000 cells: for set-up checks, trends and comparisons; the finer levels for numbers you report are in the full version.";
    }

    /// <summary>
    /// Keyed weakly by document: an entry goes away with its document and keeps no document alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PartDocument, Tuple3> memo = new();

    // The levels from the finest down to the coarsest.
    private static readonly long[] Ladder =
        { 80000, 70000, 60000, 50000, 40000, 30000, 20000, 15000, 10000, 7000, 5000, 3000, 2000, 1000 };
    /// <summary>
    /// The implicit conversion lets AddOrUpdate take a (count, cell size, level) tuple.
    /// </summary>
    private sealed class Tuple3 { public long n0; public double cell; public string level; public static implicit operator Tuple3((long, double, string) t) => new() { n0 = t.Item1, cell = t.Item2, level = t.Item3 }; }

    // The level to use on Free: when the mesh at the aim level keeps the AIM
    // cell count, that level; otherwise the finest ladder level that keeps it,
    // or 1,000 cells when even that is over the aim. The result is remembered
    // per part document for the same count and cell size.
    public static string FreeLevel(Study st, SimSettings sim)
    {
        Job.Estimate e0;
        // On failure the aim level is returned unchecked, so a count that cannot be made never
        // blocks the study.
        try { e0 = Job.Make(st, sim ?? new SimSettings(), Job.LevelFor(AimCells), false, null); }
        catch (Exception ex) { Log.Write("plan: the Free level: " + ex.Message); return Job.LevelFor(AimCells); }
        var n0 = e0.Cells;
        // A negative count is not taken as fitting and goes on to the search.
        if (n0 >= 0 && n0 <= AimCells) return Job.LevelFor(AimCells);
        // The memo is reused only for the same aim-level count and exactly the same cell size; any
        // change to the part searches again.
        if (st.Doc != null && memo.TryGetValue(st.Doc, out var m) && m.n0 == n0 && m.cell == e0.CellM) return m.level;
        var level = Search(st, sim, n0);
        if (st.Doc != null) memo.AddOrUpdate(st.Doc, (n0, e0.CellM, level));
        return level;
    }

    // The ladder level as a level string.
    public static string Name(long t) => t < 20000 ? $"{t / FreeMinCells}k" : Job.LevelFor(t);

    // The coarsest level when even it is over AIM; else the finest that keeps
    // AIM from 80,000 down.
    private static string Search(Study st, SimSettings sim, long n0)
    {
        // The binary search assumes the counts fall as the ladder goes from 80,000 down to 1,000.
        var lo = 0; var hi = Ladder.Length - 1;
        // Checking the coarsest level first spares the search when nothing can fit. A failed count
        // (-1) is not over, so it falls through to the search.
        if (Cells(st, sim, Name(Ladder[hi])) > AimCells) return Name(Ladder[hi]);
        // The finest level on the ladder whose count fits the aim.
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            var n = Cells(st, sim, Name(Ladder[mid]));
            // A failed count (-1) counts as not fitting and moves the search coarser. With 14
            // levels this takes about four meshing estimates.
            if (n >= 0 && n <= AimCells) hi = mid; else lo = mid + 1;
        }
        // lo equals hi here: the finest level found to fit, or the coarsest when none did.
        return Name(Ladder[lo]);
    }

    private static long Cells(Study st, SimSettings sim, string level)
    {
        // -1 stands for a count that could not be made; callers must keep it apart from real
        // counts.
        try { return Job.Make(st, sim ?? new SimSettings(), level, false, null).Cells; }
        catch (Exception ex) { Log.Write("plan: count at " + level + ": " + ex.Message); return -1; }
    }

    // Whether the mesh at a level is over the aim on Free.
    public static bool Over(Study st, SimSettings sim, string level)
    {
        // Off Free, or without a usable study or level, nothing is over.
        if (!SoloPlan.IsFree || st == null || !st.Ok || level == null) return false;
        // A failed count (-1) is never over, so such a level is kept as it is.
        return Cells(st, sim, level) > AimCells;
    }

    // A level's cap: its level unchanged, or the level to use when it is over.
    public static string Capped(Study st, SimSettings sim, string level)
        => Over(st, sim, level) ? FreeLevel(st, sim) : level;

    // A segment's note on Free: null when its mesh fits, else the cells it
    // would need in the full version.
    public static string Segment(Study st, SimSettings sim, string level)
    {
        if (!SoloPlan.IsFree || st == null || !st.Ok) return null;
        // A failed count (-1) is at most the aim, so it gives no note.
        var n0 = Cells(st, sim, level);
        // Compared with the aim, not the cap: a 95,000-cell mesh gets a note too.
        return n0 <= AimCells ? null
            : "Full version: " + SoloCells.About(n0) + " cells";
    }

    // Stamps a job's job.json with the Free cap. When the estimate's cell size
    // is larger than the job's own, the factor is written too; with a part
    // document, the cells the full version's level needs and the plan of
    // factors and counts are added.
    public static void IntoJob(string jobDir, Job.Estimate est = null, PartDocument doc = null)
    {
        if (!SoloPlan.IsFree) return;
        try
        {
            var job = Path.Combine(jobDir, "job.json");
            // Without a job.json nothing is stamped.
            if (!File.Exists(job)) return;
            // The cap is always written; the factor and the plan only when their inputs are there.
            var put = new List<(string, JsonNode)> { (JobKey, JsonValue.Create(CellCap)) };
            // Stays 0 when the job has no numeric estimate.cell_m, which leaves out both the
            // factor and the plan.
            var server = 0.0;
            // The document is disposed before SoloJobText.Set writes the same file.
            using (var jd = JsonDocument.Parse(File.ReadAllText(job)))
                if (jd.RootElement.TryGetProperty("estimate", out var e) && e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("cell_m", out var mc) && mc.ValueKind == JsonValueKind.Number) server = mc.GetDouble();
            // The factor between the estimate's cell size and the job's own.
            if (est != null && est.CellM > 0 && server > 0 && est.CellM > server * 1.000001)
                put.Add((XKey, JsonValue.Create(est.CellM / server)));
            // The cells at the full version's level, and the plan of factors.
            if (doc != null && est != null && server > 0)
            {
                // A failure here is logged, and the cap and factor are still written.
                try
                {
                    var st = Study.Analyse(doc); var sim = Store.ReadSim(doc) ?? new SimSettings();
                    var level = SoloMemory.FullLevel(doc, st, sim); // the full version's level
                    // Counted with the estimate's rounding, like every count in Plan.
                    var n0 = Job.Make(st, sim, level, false, est.Rounded).Cells;
                    put.Add((NeedsKey, JsonValue.Create(n0)));
                    put.Add((PlanKey, JsonValue.Create(Plan(st, sim, est, server))));
                }
                catch (Exception ex) { Log.Write("plan: the Free plan's counts: " + ex.Message); }
            }
            SoloJobText.Set(job, put);
            // Repeats the factor test of the write, so the log names XKey only when it was
            // written; cell_m 0.012 over 0.01 logs 1.2.
            Log.Write($"plan: Free: {JobKey} = {CellCap}" + (est != null && server > 0 && est.CellM > server * 1.000001 ? $", {XKey} = {est.CellM / server:0.###}" : "") + " in " + jobDir);
        }
        catch (Exception ex) { Log.Write("plan: the Free key (job): " + ex.Message); }
    }

    // The cell size factors (over the job's own cell size) with their cell
    // counts, from the estimate's target down by steps of 0.9 to 1,000 cells,
    // as "factor:cells" pairs.
    private static string Plan(Study st, SimSettings sim, Job.Estimate est, double server)
    {
        // Invariant digits keep "." as the decimal point, since "," and ":" separate the pairs.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Sorted by factor, so the plan reads from the job's own cell size upward.
        var steps = new SortedDictionary<double, long>();
        var d = Job.TargetCells(est.Fineness);
        for (var i = 0; i <= 14; i++)
        {
            // Each step aims at 0.9 times the cells of the one before, never under 1,000: from
            // 90,000 it goes 81,000, 72,900, … and is near 20,600 at i = 14, so the loop can end
            // without reaching 1,000.
            var c = Math.Max(FreeMinCells, (long)Math.Round(d * Math.Pow(0.9, i)));
            // Step 0 reuses the estimate instead of meshing again.
            var g = i == 0 ? est : Job.Make(st, sim, c.ToString(inv), false, est.Rounded);
            var f = Math.Round(g.CellM / server, 4);
            // Factors that round to the same four decimals keep the first, finer count; a zero
            // factor is dropped.
            if (f > 0 && !steps.ContainsKey(f)) steps[f] = g.Cells;
            // Once clamped at 1,000, further steps would only repeat it.
            if (c == FreeMinCells) break;
        }
        // Pairs look like "1.2:72900", joined by commas.
        return string.Join(",", steps.Select(kv => kv.Key.ToString("0.####", inv) + ":" + kv.Value.ToString(inv)));
    }

    // The job keys for the cells the full version's level needs and the plan.
    public const string NeedsKey = "free_needs_cells";
    public const string PlanKey = "free_cells_plan";

    // A finer mesh than Free allows: the line that says what it would need.
    public static string FinerLine(string what, long finest)
        => what + " · " + FullVersion + ": its finer mesh needs " + SoloCells.About(finest) + " cells, more than the 100,000 of Free.";
    // The same, in one sentence for the "Verify the numbers" note and its dialog.
    public static string FinerWhy(bool three, long finest)
        => (three ? "Verify ×3 runs the study on three meshes: 2.5 times fewer cells than this run, this run's, and 2.5 times more. "
                  : "Check on a finer mesh adds one run with 2.5 times the cells of this run. ")
           + "The finer mesh would have " + SoloCells.About(finest) + " cells. On Free every mesh has at most 100,000 cells, so a finer mesh than this run's is in the full version, which has no cell limit.\n\nOn Free, Check the mesh compares this run with one coarser run: it shows how much the cell size still moves the result.";
    /// <summary>
    /// The fix button's text; it shows only when a coarser action is given.
    /// </summary>
    public const string CoarserCheck = "Check the mesh (one coarser run)";

    // The finer level, turned away with a way in when it would need more than
    // the aim on Free; owner is the sender's dialog when there is one.
    public static bool RefuseFiner(string what, long finest, bool three, Action coarser, IWin32Window owner = null)
    {
        // Compared with the aim, not the cap, so 95,000 cells is refused too. False lets the
        // caller go on.
        if (!SoloPlan.IsFree || finest <= AimCells) return false;
        Log.Write($"plan: Free: {what} needs about {finest} cells: the full version's");
        // Without a coarser action the dialog offers no fix button.
        Ui.Refuse(what + " · Full version", new() { Line = FinerLine(what, finest), FixText = coarser != null ? CoarserCheck : null, Fix = coarser, Why = FinerWhy(three, finest) }, owner);
        return true;
    }

    public static string OverLine(long cells) => "Free: meshed at the coarsest level Calsavel could make for this part: " + Fmt.F(cells, "N0") + " cells.";
    public static string FellLine(long cells) => "Free: meshed at " + Fmt.F(cells, "N0") + " cells, above Free's 100,000: a coarser mesh could not be made on this PC.";

    // The Why text of a mesh that was made with larger cells on Free.
    public static string MeshWhy(long first, long cells, double x, int steps)
    {
        // A positive first count means this mesh was itself made again; otherwise its factor came
        // from another case of the study.
        var what = first > 0
            ? $"The first mesh had {Fmt.F(first, "N0")} cells, so Calsavel made the cells {Fmt.F(x, "0.0#")} times larger and meshed again"
              + (steps > 1 ? $" ({steps} times)" : "") + ": " + Fmt.F(cells, "N0") + " cells."
            : $"Another case of the same study needed larger cells, so this one is meshed the same way (cells {Fmt.F(x, "0.0#")} times larger): {Fmt.F(cells, "N0")} cells.";
        return "On Free, every mesh has at most 100,000 cells. " + what
             + "\n\nLarger cells resolve small parts, thin gaps and the flow near the walls less finely, so the numbers are rougher. The full version has no cell limit.";
    }

    // The Free note of a running job, after the wait line; the job's counts
    // are remembered once read.
    public static string RunStatusLine(string jobDir, string waitLine)
    {
        // Read again on each call, so a job.json rewritten during the run shows its latest counts.
        var rec = OfJob(jobDir);
        // Folder keys ignore case, so two spellings of one Windows path share an entry.
        if (rec != null && jobDir != null) seenJob[jobDir] = rec;
        else if (jobDir != null && seenJob.TryGetValue(jobDir, out var remembered)) rec = remembered;
        if (rec == null) return waitLine;
        var line = rec.Line;
        if (rec.Coarse) line += " The result is coarse: this part needs more cells than Free allows. The full version meshes it finer.";
        // An empty wait line gives the note alone, with no leading line break.
        return string.IsNullOrEmpty(waitLine) ? line : waitLine + "\n" + line;
    }

    public static Record Read(JsonElement root)
    {
        // No free_cap object means no Free note.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("free_cap", out var c) || c.ValueKind != JsonValueKind.Object) return null;
        // A missing or non-numeric field reads as 0.
        double D(string k) => c.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0;
        // Counts are truncated by the casts; a missing "x" reads 0, not the Record default of 1.
        var r = new Record { Cap = (long)D("cap"), X = D("x"), First = (long)D("first_cells"), Cells = (long)D("cells"), Steps = (int)D("steps"),
            Coarse = c.TryGetProperty("coarse", out var cc) && cc.ValueKind == JsonValueKind.True,
            Over = c.TryGetProperty("over", out var co) && co.ValueKind == JsonValueKind.True,
            FellBack = c.TryGetProperty("fell_back", out var cf) && cf.ValueKind == JsonValueKind.True };
        // Only a mesh that changed or stayed over gets a record; a plain mesh under the cap
        // returns null.
        return r.X > 1 || r.Over || r.Coarse || r.FellBack ? r : null;
    }
    private static Record ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Any read or parse failure is logged and returns null.
            using var jd = JsonDocument.Parse(RunState.ReadShared(path));
            return Read(jd.RootElement);
        }
        catch (Exception ex) { Log.Write("plan: reading " + path + ": " + ex.Message); return null; }
    }
    public static Record OfMesh(string meshJob) => string.IsNullOrEmpty(meshJob) ? null : ReadFile(Path.Combine(meshJob, "results", "mesh_report.json"));
    public static Record OfJob(string jobDir)
        => string.IsNullOrEmpty(jobDir) ? null : ReadFile(Path.Combine(jobDir, "job.json"));
    // The job counts read so far, by job folder.
    static readonly ConcurrentDictionary<string, Record> seenJob = new(StringComparer.OrdinalIgnoreCase);

    // Appends the Free note of a mesh, with its Why link, to a dialog grid.
    public static void AddMeshNote(TableLayoutPanel g, string meshJob, int width)
    {
        var rec = OfMesh(meshJob);
        if (rec == null) return;
        var line = rec.Line;
        if (rec.Coarse) line += " The result is coarse: this part needs more cells than Free allows. The full version meshes it finer.";
        AddNote(g, line, rec.Why, width, "Free mesh: Why?");
    }
    // One note with its Why link and the whole text in a box that opens with
    // the press.
    public static void AddNote(Control g, string line, string why, int width, string whyName)
    {
        // UseMnemonic is off so an "&" shows as written; a MaximumSize height of 0 lets the label
        // wrap at width and grow down.
        var note = new Label { Text = line, AutoSize = true, MaximumSize = new(width, 0), UseMnemonic = false, ForeColor = Card.Fair,
            Margin = new(0, Ui.Px(2), 0, Ui.Px(2)), AccessibleName = line };
        // CRLF is folded to LF first, so each break becomes exactly one Environment.NewLine, which
        // a multiline TextBox needs.
        var box = new TextBox { Text = (why ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card.Soft,
            Width = width, Height = Ui.Px(96), Visible = false, Margin = new(0, 0, 0, Ui.Px(4)), AccessibleName = "Why: the whole text" };
        var link = new LinkLabel { Text = "Why?", AutoSize = true, AccessibleName = whyName, Margin = new(0, 0, 0, Ui.Px(4)) };
        // Toggles the box; the arrow marks it open.
        link.LinkClicked += (s, e) => { box.Visible = !box.Visible; link.Text = box.Visible ? "Why? ▾" : "Why?"; };
        // The grid places note, link and box in its next cells in this order.
        g.Controls.Add(note); g.Controls.Add(link); g.Controls.Add(box);
    }

    // One run's counts: the cap, the cell size factor, the first and final
    // cell counts, the tries it took, and whether it stayed over or fell back.
    public sealed class Record
    {
        public long Cap, First, Cells;
        public int Steps;
        /// <summary>
        /// Stays 1 only for a Record made without Read.
        /// </summary>
        public double X = 1;
        public bool Coarse, Over, FellBack;
        /// <summary>
        /// A fall-back wins over "over", which wins over the plain coarser line.
        /// </summary>
        public string Line => FellBack ? FellLine(Cells) : Over ? SoloFreeCells.OverLine(Cells) : CoarserLine;
        public string Why
        {
            get
            {
                if (FellBack) return "On Free, every mesh should have at most 100,000 cells. This mesh has " + Fmt.F(Cells, "N0") + " cells. Calsavel tried twice to make a coarser one and could not on this PC, so the study runs on this mesh rather than stopping.\n\nThe full version has no cell limit.";
                if (!Over) return MeshWhy(First, Cells, X, Steps);
                // Gives "1 time" or "2 times".
                var times = Steps + (Steps == 1 ? " time" : " times");
                return "On Free, every mesh should have at most 100,000 cells. For this part Calsavel made the cells larger " + times + ", and the coarsest mesh it could make still has " + Fmt.F(Cells, "N0") + " cells. "
                     + "The study runs on it rather than stopping: small parts, thin gaps and the flow near the walls are resolved coarsely, so the numbers are rough.\n\nThe full version has no cell limit.";
            }
        }
    }
}
