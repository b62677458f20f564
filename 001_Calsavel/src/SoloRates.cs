using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Calsavel {
/// <summary>What runs of this PC tell us about its speed, for the estimate and its wording. Two speeds live
/// there: how fast a case gets through an iteration, and how fast a mesh is made, both per cell and core and
/// read from this PC's own finished job folders. With no run of a kind on this PC yet, built-in factors stand
/// in, marked as rough.</summary>
public static class SoloRates {
    /// <summary>
    /// At most this many readings of each speed go into a median. Folders come newest first, so
    /// these are the newest.
    /// </summary>
    const int Newest = 20;

    static string projectKey;
    static readonly Dictionary<string, (DateTime, Rates)> cache =
        new Dictionary<string, (DateTime, Rates)>();

    /// <summary>
    /// Keyed by folder path, ignoring case. Forget and Follow leave these in place; a folder is
    /// parsed again only when its Stamp changes.
    /// </summary>
    static readonly Dictionary<string, (string Stamp, Record Rec)> records =
        new Dictionary<string, (string Stamp, Record Rec)>(StringComparer.OrdinalIgnoreCase);

    static readonly Dictionary<FlowType, (DateTime At, int Records)> likelyRead = new Dictionary<FlowType, (DateTime At, int Records)>();
    internal static int RecordsParsed;   // records opened

    internal static Func<IEnumerable<string>> DirsForTests;
    /// <summary>
    /// Stops a hook that itself reaches JobDirs from calling itself again. The inner call reads the
    /// disk instead.
    /// </summary>
    [ThreadStatic] static bool inHook;

    public sealed class Rates {
        public string Kind;
        public int Runs, Meshes;             // solves and meshes counted
        public double SolveSecPerCellItCore, MeshSecPerCellCore;
        public double CellsRatio = 1;        // generated over estimated cells
    }

    /// <summary>The built-in iteration speed factor on this many cores.</summary>
    public static double BuiltInFactor(int cores) => BuiltInK * Math.Pow(Math.Max(1, cores), BuiltInExp);
    public const double BuiltInK = 0.1438;
    public const double BuiltInExp = 0.4;

    /// <summary>
    /// The pad on the full minutes and on the top of the range.
    /// </summary>
    public const double SlowPc = 1.6;

    /// <summary>The iterations of a probable stop when this PC has no record of where its runs of the kind stopped.</summary>
    public const int LikelyIts = 350;

    /// <summary>
    /// Minutes per million cells on two cores, before TypicalPc. Example: 2,000,000 cells on 8
    /// cores gives 2 * 3 * 4^-0.42 * 1.2 ≈ 4.0 min.
    /// </summary>
    public const double MeshPerMillion2 = 3.0;
    public const double MeshExp = 0.42;

    /// <summary>The pad on an unmeasured estimate, marked as rough.</summary>
    public const double Margin = 1.5;

    public const double LikelyMargin = 1.0;

    /// <summary>
    /// The share of the full minutes taken as likely when the kind has no built-in speed.
    /// </summary>
    public const double LikelyRate = 0.6;

    public const double LikelyHeatSolids = 0.5;

    /// <summary>
    /// The bounds of the range, in iterations, each capped at the estimate's own count.
    /// </summary>
    public const int FewestIts = 150;

    public const int MostIts = 650;

    /// <summary>The rates of this kind, read from this PC's job folders and kept for ten minutes (half a minute
    /// when there were none).</summary>
    public static Rates For(string kind) {
        Follow();
        // A miss is cached for only half a minute, so a first finished run shows up soon. Found
        // rates are kept for ten minutes.
        lock (cache)
            if (cache.TryGetValue(kind, out var hit) && (DateTime.UtcNow - hit.Item1).TotalMinutes < (hit.Item2 == null ? 0.5 : 10))
                return hit.Item2;
        Rates rates = null;
        // A failed read is logged and cached as null, like a kind with no runs.
        try { rates = Read(JobDirs(Job.Root(), 200), kind, Environment.MachineName); }
        catch (Exception ex) { Log.Write("rates: " + ex.Message); }
        lock (cache) cache[kind] = (DateTime.UtcNow, rates);
        return rates;
    }

    /// <summary>Drops what was read, so the next readings go to the folders again.</summary>
    public static void Forget() {
        lock (cache) cache.Clear();
        lock (likelyRead) likelyRead.Clear();
    }

    /// <summary>The job folders the open project's studies name: their runs and their mesh jobs.</summary>
    public static IEnumerable<string> ProjectJobs() {
        var dirs = new List<string>();
        try {
            var part = Ui.PartOf?.Invoke() as StepPartModel;
            if (part == null || part.Studies.Count == 0 || !Studies.HasAny(part.Doc)) return dirs;
            foreach (StudyInfo study in Studies.All(part.Doc)) {
                foreach (RunInfo run in Studies.Runs(part.Doc, study.Id, false))
                    if (!string.IsNullOrEmpty(run.JobFolder)) dirs.Add(run.JobFolder);
                string meshJob = Store.ReadMeshJobOf(part.Doc, study.Id).Item1;
                if (!string.IsNullOrEmpty(meshJob)) dirs.Add(meshJob);
            }
        } catch (Exception ex) { Log.Write("rates: the project's runs: " + ex.Message); }
        return dirs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The newest job folders under the root, then the project's own ones not among them.</summary>
    public static List<string> JobDirs(string root, int take) {
        List<string> hooked = FromHook();
        if (hooked != null) return hooked;
        var dirs = new List<string>();
        try {
            if (Directory.Exists(root))
                dirs.AddRange(Directory.GetDirectories(root).OrderByDescending(x => {
                    try { return Directory.GetLastWriteTimeUtc(x); } catch { return DateTime.MinValue; }
                }).Take(take));
        } catch (Exception ex) { Log.Write("rates: " + ex.Message); }
        // Paths are compared in full form, without a trailing backslash and ignoring case, so a
        // project folder under the root is not added twice.
        var seen = new HashSet<string>(dirs.Select(d => Path.GetFullPath(d).TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        foreach (string dir in ProjectJobs())
            if (seen.Add(Path.GetFullPath(dir).TrimEnd('\\'))) dirs.Add(dir);
        return dirs;
    }

    static List<string> FromHook() {
        var hook = DirsForTests;
        if (hook == null || inHook) return null;
        inHook = true;
        // A hook that returns null yields an empty list, not a read of the disk.
        try { return (hook() ?? Enumerable.Empty<string>()).ToList(); }
        finally { inHook = false; }
    }

    /// <summary>The rates of the newest job folders under the root.</summary>
    public static SoloRates.Rates Read(string root, string kind, string machine) {
        if (!Directory.Exists(root)) return null;
        IEnumerable<string> folders = Directory.GetDirectories(root);
        return Read(folders.OrderByDescending(Directory.GetLastWriteTimeUtc).Take(200), kind, machine);
    }
    public static SoloRates.Rates Read(IEnumerable<string> dirs, string kind, string machine) {
        var solve = new List<double>(); var mesh = new List<double>(); var ratio = new List<double>();
        foreach (string dir in dirs) {
            Record rec = RecordOf(dir);
            if (rec == null || !rec.Done) continue;
            // A record with no machine counts for any machine. One naming another machine is
            // skipped.
            if (rec.Machine != null && !string.Equals(rec.Machine, machine, StringComparison.OrdinalIgnoreCase)) continue;
            // The kind must match exactly, ordinal and case-sensitive.
            if (rec.Kind != kind) continue;
            if (rec.Mode == "mesh") {
                if (mesh.Count < Newest && !double.IsNaN(rec.MeshJob)) mesh.Add(rec.MeshJob);
            } else if (rec.Mode == "run") {
                if (!double.IsNaN(rec.Solve)) solve.Add(rec.Solve);
                if (!double.IsNaN(rec.Ratio)) ratio.Add(rec.Ratio);
                if (!double.IsNaN(rec.RunMesh)) mesh.Add(rec.RunMesh);
                // The scan ends once Newest solve readings are in. Mesh readings from runs ride
                // along up to that point.
                if (solve.Count >= Newest) break;
            }
        }
        // Null only when neither speed was found. Rates may have Runs 0 and still carry mesh
        // readings.
        if (solve.Count == 0 && mesh.Count == 0) return null;
        return new Rates {
            Kind = kind,
            Runs = solve.Count,
            SolveSecPerCellItCore = solve.Count > 0 ? Median(solve) : double.NaN,
            Meshes = mesh.Count,
            MeshSecPerCellCore = mesh.Count > 0 ? Median(mesh) : double.NaN,
            CellsRatio = ratio.Count > 0 ? Math.Max(1, Median(ratio)) : 1,
        };
    }

    /// <summary>What tells whether a folder has changed: the stamps of its files, '|' between, missing ones 0,
    /// unreadable ones -1. The record caches against it, so reading again happens only after a change.</summary>
    static string Stamp(string dir) {
        long T(string p) { try { return File.Exists(p) ? File.GetLastWriteTimeUtc(p).Ticks : 0; } catch { return -1; } }
        return T(Path.Combine(dir, "job.json")) + "|" + T(Path.Combine(dir, "results", "progress.json")) + "|" +
               T(Path.Combine(dir, "results", "summary.json")) + "|" + T(Path.Combine(dir, "results", "mesh_report.json")) + "|" +
               T(Path.Combine(dir, "geom", "duct.json"));
    }

    static Record RecordOf(string dir) {
        string stamp;
        try { stamp = Stamp(dir); } catch { return null; }
        // A cached record is reused only while every stamp in the string is unchanged.
        lock (records) if (records.TryGetValue(dir, out var c) && c.Stamp == stamp) return c.Rec;
        var rec = Parse(dir);
        lock (records) records[dir] = (stamp, rec);
        return rec;
    }

    static Record Parse(string dir) {
        Interlocked.Increment(ref RecordsParsed);
        var r = new Record();
        try {
            string jobFile = Path.Combine(dir, "job.json"), progFile = Path.Combine(dir, "results", "progress.json"),
                   ductFile = Path.Combine(dir, "geom", "duct.json");
            // With no job.json the record is not Done. It is parsed again once the file appears
            // and changes the stamp.
            if (!File.Exists(jobFile)) return r;
            using var doc = JsonDocument.Parse(File.ReadAllText(jobFile));
            JsonElement job = doc.RootElement;
            r.Done = job.TryGetProperty("status", out var s) && s.GetString() == "done";
            if (!r.Done) return r;
            r.Machine = job.TryGetProperty("machine", out var mc) ? mc.GetString() : null;
            using (var duct = File.Exists(ductFile) ? JsonDocument.Parse(File.ReadAllText(ductFile)) : null)
                r.Kind = KindOf(job, duct?.RootElement);
            r.Mode = job.TryGetProperty("mode", out var mode) ? mode.GetString() : "run";
            if (r.Mode == "mesh") {
                int cores = job.TryGetProperty("cores", out var cs) && cs.TryGetInt32(out int ncs) && ncs > 0 ? ncs : 1;
                string reportPath = Path.Combine(dir, "results", "mesh_report.json");
                // Example: 120 s on 4 cores for 2,000,000 cells gives 120 * 4 / 2,000,000 =
                // 0.00024 s per cell and core. Reports under 1,000 cells are ignored.
                if (File.Exists(reportPath) && RunState.Read(dir).RunS is double s1 and > 0)
                    using (var rep = JsonDocument.Parse(File.ReadAllText(reportPath)))
                        if (rep.RootElement.TryGetProperty("cells", out var cl) && cl.TryGetDouble(out double cells) && cells >= 1000)
                            r.MeshJob = s1 * cores / cells;
                return r;
            }
            if (r.Mode != "run" || !File.Exists(progFile)) return r;
            // Only a run that made its own mesh has mesh time in it. A run using a mesh job's mesh
            // starts from a finished mesh.
            bool soloMesh = !job.TryGetProperty("mesh_job", out var mj) || mj.ValueKind != JsonValueKind.String
                  || string.IsNullOrEmpty(mj.GetString());
            using var prog = JsonDocument.Parse(File.ReadAllText(progFile));
            JsonElement p = prog.RootElement;
            int coresRun = job.TryGetProperty("cores", out var c) && c.TryGetInt32(out int nc) && nc > 0 ? nc : 1;
            double cellsRun = p.TryGetProperty("mesh_cells", out var mc2) && mc2.TryGetDouble(out double gc) ? gc : 0;
            if (cellsRun < 1000) cellsRun = CellsOfRun(dir, job);
            if (cellsRun < 1000) return r;                         // no cell count of the run to divide by
            // Example: 2 s per iteration on 8 cores over 1,000,000 cells gives 1.6e-5 s per cell,
            // iteration and core.
            if (p.TryGetProperty("seconds_per_iteration", out var sps) && sps.TryGetDouble(out double perIterCore) && perIterCore > 0)
                r.Solve = perIterCore * coresRun / cellsRun;   // to one core and one mesh cell
            if (p.TryGetProperty("estimated_cells", out var ec) && ec.TryGetDouble(out double est) && est > 0)
                r.Ratio = cellsRun / est;
            DateTime? meshStart = Utc(job, "running_utc");
            if (soloMesh && meshStart != null && p.TryGetProperty("mesh_stage_utc", out var ms)) {
                var end = Utc(ms, "end");
                // The span runs from running_utc to the mesh stage end and counts only when the
                // end comes later.
                if (end != null && end.Value > meshStart.Value)
                    r.RunMesh = (end.Value - meshStart.Value).TotalSeconds * coresRun / cellsRun;
            }
        } catch { /* an unreadable folder: nothing to add */ }
        return r;
    }

    /// <summary>A run folder's generated count, from its summary or the mesh job its case was copied from.</summary>
    internal static double CellsOfRun(string dir, JsonElement job) {
        try {
            string sumPath = Path.Combine(dir, "results", "summary.json");
            if (File.Exists(sumPath))
                using (var doc = JsonDocument.Parse(File.ReadAllText(sumPath)))
                    if (doc.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.TryGetDouble(out double cells) && cells > 0)
                        return cells;
            // The mesh job is named as a sibling folder under the same parent as the run folder.
            if (job.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(mj.GetString()))
                using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(dir), mj.GetString(), "results", "mesh_report.json"))))
                    if (doc.RootElement.TryGetProperty("cells", out var mc) && mc.TryGetDouble(out double cells) && cells > 0)
                        return cells;
        } catch { }
        return 0;
    }
    /// <summary>No probable reading has been shown for this kind in the last minute.</summary>
    public static bool LikelyStale(FlowType t) {
        Follow();
        // A reading counts as fresh for one minute.
        lock (likelyRead) return !(likelyRead.TryGetValue(t, out var at) && DateTime.UtcNow - at.At < TimeSpan.FromMinutes(1));
    }
    /// <summary>The probable reading has been shown from this many records.</summary>
    public static void LikelyRead(FlowType t, int records) {
        lock (likelyRead) likelyRead[t] = (DateTime.UtcNow, records);
    }
    /// <summary>The last probable reading of this kind came from records.</summary>
    public static bool LikelyFromRecord(FlowType t) { lock (likelyRead) return likelyRead.TryGetValue(t, out var at) && at.Records > 0; }

    /// <summary>The range a built-in estimate may fall in, from the fewest to the most iterations of our examples;
    /// null where this PC has runs of the kind, the kind was not measured or the probable stop comes from records.</summary>
    public static (double From, double To)? Range(Job.Estimate e, Study st, SimSettings sim, int cases = 1) {
        cases = Math.Max(1, cases);
        if (e == null || e.Transient || e.Minutes <= 0 || e.LikelyMinutes <= 0 || st == null) return null;
        var rates = For(KindOf(st, sim));
        if (rates != null && rates.Runs > 0) return null;             // this PC's own runs of the kind
        if (!Measured(KindOf(st, sim)) || LikelyFromRecord(st.Type)) return null;
        // After Apply, Minutes already includes SlowPc, and this takes it back out. Example: 60
        // min over 500 iterations gives 0.075 min per iteration. Low = 0.075 * 150 = 11.25 and
        // high = 0.075 * 500 * 1.6 = 60.
        double perIter = e.Minutes / (e.Iterations * SlowPc);
        double low = perIter * Math.Min(e.Iterations, FewestIts);
        double high = perIter * Math.Min(e.Iterations, MostIts) * SlowPc;
        // One minute is added at each end and the whole is scaled by the case count. Null when the
        // span is empty.
        return high > low ? (cases * (low + 1), cases * (high + 1)) : null;
    }
    /// <summary>The words naming what the probable time is based on.</summary>
    public static string LikelyWords(Job.Estimate e, Study st, SimSettings sim, int cases = 1) {
        cases = Math.Max(1, cases);
        if (e == null || e.Transient || e.Minutes <= 0 || e.LikelyMinutes <= 0) return null;
        var rates = For(KindOf(st, sim));
        bool measured = rates == null || rates.Runs == 0;   // the built-in name when there is no run of this kind yet
        if (measured && Measured(KindOf(st, sim))) {
            // Recovers the stop iteration Apply used: LikelyMinutes / Minutes = stopAt * TypicalPc
            // / (Iterations * SlowPc). So 350 gives back 350.
            int lThis = (int)Math.Round(e.Iterations * (e.LikelyMinutes / e.Minutes) * SlowPc / TypicalPc);
            double perIter2 = e.Minutes / (e.Iterations * SlowPc);
            double low = perIter2 * Math.Min(e.Iterations, FewestIts);
            double high = perIter2 * Math.Min(e.Iterations, MostIts) * SlowPc;
            string wide = (st != null && LikelyFromRecord(st.Type)) || high <= low ? ""
                : $" · could be {Fmt.About(cases * (low + 1))} to {Fmt.About(cases * (high + 1))}{(cases > 1 ? $" for the {cases} cases" : "")}: when the flow settles ({FewestIts}–{MostIts} iterations in our examples) and how fast this PC is";
            return $"likely = about {Fmt.F(lThis, "N0")} iterations ({(st != null && LikelyFromRecord(st.Type) ? "where this PC's last runs of this kind stopped" : "the middle of our examples: no run of this kind on this PC so far")}) at " +
                   "the speed we measured on these cores; this PC's own after its first run" + wide;
        }
        // Undoes the Margin and LikelyFactor that Apply put on the unmeasured figures, giving the
        // iteration count behind the likely minutes.
        int l = (int)Math.Round(e.Iterations * (e.LikelyMinutes / e.Minutes) * (measured ? Margin / LikelyFactor(KindOf(st, sim)) : 1));
        return $"likely = about {Fmt.F(l, "N0")} iterations ({(st != null && LikelyFromRecord(st.Type) ? "where this PC's last runs of this kind stopped" : "the usual stop: no run of this kind on this PC so far")}) at " +
               $"{(rates != null && rates.Runs > 0 ? $"this PC's measured speed ({rates.Runs} run{(rates.Runs == 1 ? "" : "s")})" : "the typical speed of the runs we measured")}";
    }

    /// <summary>Replaces the estimate's time figures with this PC's own rates, the cells and the core count
    /// from the estimate.</summary>
    public static void Apply(Study st, SimSettings sim, Job.Estimate e, int cores) {
        if (e == null || st == null || sim == null) return;
        // Kept per thread for MeshMinutes and MeshWords. Until Apply has run on a thread, those
        // find no kind and give none or the fallback wording.
        lastKind = KindOf(st, sim);
        lastCores = Math.Max(1, cores);
        lastCounted = e.Part != null;
        var rates = For(lastKind);
        // No run of this kind on this PC yet: the built-in speed for the kinds it was measured on.
        if ((rates == null || rates.Runs == 0) && Measured(lastKind) && e.Iterations > 0 && e.Minutes > 0) {
            // Example: BuiltInFactor(8) = 0.1438 * 8^0.4 ≈ 0.33 times the estimate's minutes per
            // iteration.
            double secPerIter = (e.Minutes / e.Iterations) * BuiltInFactor(lastCores);
            // With a record of where runs stopped, the estimate's own likely iterations stand.
            // Otherwise LikelyIts applies, capped at the full count.
            double stopAt = LikelyFromRecord(st.Type) ? e.Iterations * e.LikelyMinutes / e.Minutes : Math.Min(e.Iterations, LikelyIts);
            e.LikelyMinutes = secPerIter * stopAt * TypicalPc;
            // The full figure carries the slow-PC pad and the likely one the typical-PC pad, so
            // likely stays the smaller.
            e.Minutes = secPerIter * e.Iterations * SlowPc;
            return;
        }
        if (rates == null || rates.Runs == 0) {
            e.Minutes *= Margin;
            // Transient likely minutes get the plain margin. Steady ones are scaled by
            // LikelyFactor: 0.6, or 0.3 for heat through solids.
            e.LikelyMinutes *= e.Transient ? Margin : LikelyFactor(lastKind);
            return;
        }
        // With a counted part the cells are already generated counts, so the ratio is not applied.
        double cells = e.Cells * (e.Part != null ? 1 : rates.CellsRatio);
        // Example: 1.6e-5 * 2,000,000 cells / 8 cores / 60 ≈ 0.067 min per iteration.
        double secPerIterPC = rates.SolveSecPerCellItCore * cells / lastCores / 60.0;
        // Read before Minutes is overwritten below. The order matters.
        double likelyAsFraction = e.Minutes > 0 ? e.Iterations * e.LikelyMinutes / e.Minutes : e.Iterations;
        e.Minutes = secPerIterPC * e.Iterations;                            // everything else stands
        e.LikelyMinutes = secPerIterPC * likelyAsFraction;
    }

    /// <summary>The mesh minutes on this PC: its own rate when its runs record one; the built-in where the kind
    /// was measured; none otherwise.</summary>
    public static double? MeshMinutes(long estimatedCells) {
        var rates = lastKind == null ? null : For(lastKind);
        if (rates == null || double.IsNaN(rates.MeshSecPerCellCore))
            return lastKind != null && Measured(lastKind) ? BuiltInMeshMinutes(estimatedCells, lastCores) : null;
        return rates.MeshSecPerCellCore * estimatedCells * (lastCounted ? 1 : rates.CellsRatio) / Math.Max(1, lastCores) / 60.0;
    }

    /// <summary>What the mesh minutes are based on.</summary>
    public static string MeshWords() {
        var rates = lastKind == null ? null : For(lastKind);
        if (rates == null || rates.Meshes <= 0)
            return lastKind != null && Measured(lastKind)
                ? $"no mesh of this kind made on this PC so far: the speed we measured on {lastCores} cores"
                : "no mesh of this kind made on this PC so far: the built-in rate +50 %";
        return $"from this PC's last {rates.Meshes} mesh{(rates.Meshes == 1 ? "" : "es")} of this kind";
    }

    /// <summary>What the minutes estimate is based on.</summary>
    public static string Source(Study st, SimSettings sim) {
        var rates = For(KindOf(st, sim));
        if (rates != null && rates.Runs > 0)
            return $"from this PC's last {rates.Runs} run{(rates.Runs == 1 ? "" : "s")} of this kind";
        return Measured(KindOf(st, sim))
            ? "no finished run of this kind on this PC so far: the speed we measured on these cores; this PC's own after its first run"
            : "no finished run of this kind on this PC so far: the built-in rate +50 %";
    }

    [ThreadStatic] static string lastKind;
    [ThreadStatic] static int lastCores;
    [ThreadStatic] static bool lastCounted;

    /// <summary>The kinds the built-in speed was measured on.</summary>
    public static bool Measured(string kind) => kind == "steady flow around" || kind == "steady flow inside";

    /// <summary>The built-in mesh minutes on these cores.</summary>
    public static double BuiltInMeshMinutes(long cells, int cores) =>
        cells / 1e6 * MeshPerMillion2 * Math.Pow(Math.Max(1, cores) / 2.0, -MeshExp) * TypicalPc;

    /// <summary>
    /// The pad on likely minutes and built-in mesh minutes. SlowPc pads the full ones.
    /// </summary>
    public const double TypicalPc = 1.2;

    public static double LikelyFactor(string kind) => LikelyRate * (kind != null && kind.EndsWith("heat through solids", StringComparison.Ordinal) ? LikelyHeatSolids : 1);

    public static string KindOf(Study st, SimSettings sim) {
        string prefix = sim != null && sim.Transient ? "transient " : "steady ";
        // Heat through solids wins over inside or around. It needs heat on, conduction and at
        // least one solid.
        return prefix + ((st != null && st.Flow?.HeatOn == true && st.Flow.Conduction && st.Solids.Count > 0) ? "heat through solids"
            : st != null && st.Type == FlowType.Internal ? "flow inside" : "flow around");
    }
    public static string KindOf(JsonElement job, JsonElement? duct) {
        bool transient = job.TryGetProperty("simulate", out var sim)
                         && sim.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.True;
        // On the record side, heat needs a "heat" object with a non-empty "solids" array.
        // flow_type must be exactly "Internal".
        bool heat = duct is JsonElement d && d.TryGetProperty("heat", out var h)
                    && h.ValueKind == JsonValueKind.Object
                    && h.TryGetProperty("solids", out var s) && s.ValueKind == JsonValueKind.Array
                    && s.GetArrayLength() > 0;
        string flowType = job.TryGetProperty("flow_type", out var ft) ? ft.GetString() : null;
        return (transient ? "transient " : "steady ") + (heat ? "heat through solids"
             : flowType == "Internal" ? "flow inside" : "flow around");
    }

    /// <summary>Drops what was read when the open project changed.</summary>
    static void Follow() {
        string key = null; try { key = ((StepPartModel)Ui.PartOf?.Invoke())?.Path; } catch { }
        // Paths compare ignoring case. Having no open part counts as a key of its own.
        if (string.Equals(key, projectKey, StringComparison.OrdinalIgnoreCase)) return;
        projectKey = key;
        lock (cache) cache.Clear();
        lock (likelyRead) likelyRead.Clear();
    }

    /// <summary>
    /// Sorts the list in place. An even count averages the middle two: [1,2,3,4] gives 2.5.
    /// </summary>
    static double Median(List<double> v) { v.Sort(); return v.Count == 0 ? double.NaN : v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2; }

    static DateTime? Utc(JsonElement e, string key) {
        // A time with no zone is taken as UTC.
        return e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String &&
               DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;
    }

    /// <summary>What one job folder tells us.</summary>
    sealed class Record {
        public bool Done; public string Machine, Kind, Mode;
        public double Solve = double.NaN, Ratio = double.NaN, RunMesh = double.NaN, MeshJob = double.NaN;
    }
}
}
