/*
 * Estimates mesh cell counts and run times for a flow study and submits mesh-only or solver jobs
 * into the jobs root folder. Make measures the study's geometry once, bisects a base cell scale
 * until the raw count just meets the fineness target, adds cells for thin parts, a still air box,
 * the Rounded setting and refinement bodies, then turns the total into minutes from a
 * per-cell-iteration cost and an iteration count. Submit runs its memory, room and licence checks,
 * then calls SubmitSpent, which writes the job and, for solver runs, a run.json and a run record.
 * Other helpers read job.json, summary.json and mesh_report.json in the job folders to find
 * running jobs, measured mesh rates and typical iteration counts. Static caches (likelyIt,
 * stillSeen, meshRate) are shared across the whole process.
 */
using Calsavel.CadShape;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Calsavel
{
    public static class Job
    {
        public static readonly (string Level, double Factor)[] Fineness =
            {
                ("Draft", 1.6), ("Standard", 1.0), ("Fine", 0.7)
            };

        /// <summary>
        /// Named cell-count targets used by TargetCells, LevelFor and LevelText; a level string not
        /// found here is parsed as a typed count instead.
        /// </summary>
        public static readonly (string Level, long Cells)[] Marks =
            {
                ("Draft", 100000), ("Standard", 500000), ("Fine", 2000000)
            };

        /// <summary>
        /// Cache of LikelyIterations results per flow type, reused until SoloRates reports that
        /// type stale.
        /// </summary>
        static readonly Dictionary<FlowType, int> likelyIt = new();
        public static int ThinOverride = -1;       // test runs: 0 or 1 to try the §8.7 settings
        /// <summary>
        /// Cap on extra thin-part levels: 2 unless ThinOverride is 0 or more; a value of 0 switches
        /// Thin off entirely.
        /// </summary>
        public static int ThinMax =>
            ThinOverride >= 0 ? ThinOverride : 2;
        /// <summary>
        /// Requested levels are clamped to 1..3 and added to lv0 - 1, with a floor of 1. Example:
        /// lv0 4 with 5 requested gives 4 - 1 + 3 = 6; with 0 requested gives 4 - 1 + 1 = 4.
        /// </summary>
        public static int RefineLevel(int lv0, int levels) =>
            Math.Max(1, lv0 - 1 + Math.Max(1, Math.Min(3, levels)));
        /// <summary>
        /// Extra cells from refinement bodies, counted only for external box studies. For each
        /// body, or only the one given, its volume is filled at the refined size and at the coarse
        /// size, and 55% of the difference is counted. A body's level comes from the refine map
        /// when it has an entry, else from its stored RefineLevels, else 1.
        /// </summary>
        public static long RefineCells(Study st, double cellM, int lv0, SurfaceBody only = null,
                                        IDictionary<SurfaceBody, int> refine = null)
        {
            if (st == null || st.Type != FlowType.ExternalBox || cellM <= 0) return 0;
            double frac = 0;
            foreach (var b in st.Refine)
            {
                if (only != null && !ReferenceEquals(b, only)) continue;
                double vol = 0;
                // A body whose volume can't be read counts as zero volume and adds nothing.
                try { vol = GeoCache.Volume(b) / 1e6; } catch { }
                int lv = refine != null && refine.TryGetValue(b, out int rv)
                    ? rv : (Store.ReadBody(b)?.RefineLevels ?? 1);
                // Example: cellM 0.08, lv0 4, one level requested gives fine = 0.08 / 16 = 0.005
                // and coarse = 0.08 / 8 = 0.01. A body of 1e-3 m³ then gives 8000 - 1000 = 7000
                // cells, and 0.55 × 7000 = 3850 are added.
                double fine = cellM / (1 << RefineLevel(lv0, lv));
                double coarse = cellM / (1 << Math.Max(0, lv0 - 1));   // what §3 would do anyway
                // The Max(0, …) keeps a body whose refined size is no finer than the coarse one
                // from subtracting cells.
                frac += 0.55 * Math.Max(0, vol / (fine * fine * fine) - vol / (coarse * coarse * coarse));
            }
            // Capped at 1e9 before the cast to long.
            return (long)Math.Min(frac, 1e9);
        }
        /// <summary>
        /// Wall distance of the first cell for a target y+, from a turbulent flat-plate estimate.
        /// The chord is the largest bounding-box side over all solids, divided by 100 as box
        /// extents are elsewhere in this file. Returns 0 when any input is missing or not positive.
        /// </summary>
        public static double FirstLayerM(Study st, double yPlus)
        {
            if (st == null || yPlus <= 0 || st.InletVelocity <= 0 || st.Solids.Count == 0) return 0;
            double chord = 0;
            try
            { foreach (var b in st.Solids)
              { var bb = b.RangeBox;
                chord = Math.Max(chord, Math.Max(bb.MaxPoint.X - bb.MinPoint.X,
                    Math.Max(bb.MaxPoint.Y - bb.MinPoint.Y, bb.MaxPoint.Z - bb.MinPoint.Z)) / 100.0); } }
            catch { }
            if (chord <= 0) return 0;
            var (_, _, nu, _) = Fluid(st);
            // Reynolds number floored at 1000. Example: V 10, chord 1, nu 1.5e-5 gives Re ≈ 6.7e5,
            // cf ≈ 0.0038, u_tau ≈ 0.44, so y+ 30 gives about 1.0e-3 m.
            double re = Math.Max(1e3, st.InletVelocity * chord / nu);
            double cf = 0.026 / Math.Pow(re, 1.0/7);           // turbulent flat-plate skin friction
            double utau = st.InletVelocity * Math.Sqrt(cf / 2);
            return yPlus * nu / utau;
        }
        /// <summary>
        /// Multiplies Make's transient step coefficient when thin parts exist but get no thin
        /// levels. Traced through Make: a spanning laminar body gives 1.75 × 0.78 ≈ 1.37, a
        /// spanning turbulent one 2.3 × 0.48 ≈ 1.10, and a non-spanning one 4.2 × 1.14 ≈ 4.8.
        /// </summary>
        static double EdgeK(bool flat, bool laminar)
            => flat ? (laminar ? 1.37 / 1.75 : 0.55 / 1.15)   // slab wake §3.3 vs laminar wake
                    : 1.2 / 1.05;                             // a ring, §3.4
        /// <summary>
        /// Thin-part refinement applies only to external box studies that have solids, and only
        /// while ThinMax is above zero.
        /// </summary>
        static bool Thin(Study st) => st is { Type: FlowType.ExternalBox }
            && st.Solids.Count > 0 && ThinMax > 0;
        /// <summary>
        /// Extra levels for the thinnest feature, judged against the cell size at the given level
        /// (cellM / 2^level). Returns 0 when the feature is not below SmallLimit or anything
        /// throws.
        /// </summary>
        public static int ThinLevels(Study st, double cellM, int level)
        {
            if (!Thin(st) || cellM <= 0) return 0;
            try
            {
                var (t, _) = Feature.Thinnest(st.Solids);
                if (t <= 0 || t >= Feature.SmallLimit(st.Solids)) return 0;
                return Feature.LevelsFor(t, cellM / (1 << level), ThinMax);
            }
            catch { return 0; }
        }
        /// <summary>
        /// Feature.ExtraCells at the given level's cell size, scaled by ThinCal; returns 0 on any
        /// error.
        /// </summary>
        public static long ThinCells(Study st, double cellM, int level)
        {
            if (!Thin(st) || cellM <= 0) return 0;
            try { return (long)(ThinCal * Feature.ExtraCells(st.Solids, cellM / (1 << level), ThinMax)); }
            catch { return 0; }
        }

        /// <summary>
        /// Extra cells when the study's air box is marked Still. The solids' total surface area,
        /// volume and a thickness are measured once per cache key. A surface spacing h0 that
        /// spreads 35% of the domain cells over that area is then shrunk for thin parts, and the
        /// count grows only when the spacing actually shrinks.
        /// </summary>
        public static long StillCells(Study st, double cellM)
        {
            try
            {
                SurfaceBody b = AirBox.Of(st);
                if (b == null || (AirBox.Read(b)?.Still != true) || st.Solids.Count == 0 || cellM <= 0) return 0;
                // The key joins the file name, geometry version and solid names, so any edit to
                // these causes a fresh measure.
                string key = st.Doc.FullFileName + "|" + st.Doc.ComponentDefinition.ModelGeometryVersion + "|"
                    + string.Join(",", st.Solids.Select(x => x.Name));
                if (!stillSeen.TryGetValue(key, out var meas))
                {
                    double a = 0, v = 0, thin = 1e9;
                    foreach (var s in st.Solids)
                    { double area = 0; foreach (Face f in s.Faces) area += f.Evaluator.Area;
                      // Area and volume are scaled by 1e-4 and 1e-6, in step with the /100 used
                      // for lengths. 2V/A approximates a plate's thickness because both faces
                      // count: a 1 m × 1 m × 0.01 plate gives 2 × 0.01 / 2.04 ≈ 0.0098.
                      double vol = s.Volume[0.01]; a += area * 1e-4; v += vol * 1e-6;
                      if (area > 0) thin = Math.Min(thin, 2 * (vol * 1e-6) / (area * 1e-4)); }
                    // The cache is emptied once it holds more than 50 keys, so it stays bounded.
                    if (stillSeen.Count > 50) stillSeen.Clear();
                    stillSeen[key] = meas = (a, v, thin);
                }
                double Af = meas.area, Vs = meas.vol;
                if (Af <= 0) return 0;
                double Vdom = Box(new[] { b }).vol;
                // The domain cell count is floored at 20000.
                double cells = Math.Max(20000.0, Vdom / (cellM * cellM * cellM));
                // Example: Af 1 m² with 1e6 cells gives h0 = √(5 / 350000) ≈ 0.0038. A thickness
                // of 0.005 limits h to 0.002, so delta = 6 / 4e-6 - 350000 = 1.15e6, and Vs 0.005
                // adds 0.005 / 8e-9 = 625000.
                double h0 = Math.Sqrt(5 * Af / (0.35 * cells));
                double h = h0;
                // A thickness below 1e8 means at least one solid had a face area; without one it
                // stays at the 1e9 start value.
                if (meas.thin < 1e8 && h > meas.thin / 2.5)            // §16.2 thin-part limit
                    h = Math.Max(meas.thin / 2.5, h / 3);
                // When the thin limit does not shrink the spacing, the still box adds no cells.
                if (h >= h0 * 0.999) return 0;
                double delta = 6 * Af / (h * h) - 0.35 * cells;        // created cells minus cells removed
                double near = Vs / (h * h * h);
                return (long)Math.Max(0.0, delta + near);
            }
            catch { return 0; }
        }
        /// <summary>
        /// Base refinement level used across the estimate: 4 for an external box study that has an
        /// air box, 3 otherwise.
        /// </summary>
        public static int LevelOf(Study st)
            => st is { Type: FlowType.ExternalBox } && AirBox.Of(st) != null ? 4 : 3;
        /// <summary>
        /// Rounds to 1, 2, 5 or 10 times a power of ten. Example: 0.37 gives mag 0.1 and f 3.7, so
        /// 0.5; 0.8 gives f 8, so 1.0.
        /// </summary>
        static double Nice(double x)
        {
            double mag = Math.Pow(10, Math.Floor(Math.Log10(x)));
            double f = x / mag;
            return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * mag;
        }
        /// <summary>
        /// Only inlets with a set temperature count; null when none has one.
        /// </summary>
        public static double? InletTemp(Study st)
        {
            var s = st.Inlets.Where(p => p.TempC.HasValue).ToList();
            if (s.Count == 0) return null;
            // Weighted by InletWeight, roughly volume flow. Example: 0.01 m² at 2 m/s and 20 °C with 0.02
            // m² at 1 m/s and 40 °C give equal weights, so 30 °C.
            return s.Sum(p => p.TempC.Value * InletWeight(p)) / s.Sum(InletWeight);
        }
        /// <summary>
        /// Updates the stored flow settings so density and viscosity match the weighted inlet
        /// temperature. It stops when no inlet has a temperature or the current temperature already
        /// matches within 1e-6. Errors are logged and not rethrown.
        /// </summary>
        public static void FluidFromInlets(PartDocument doc)
        {
            try
            {
                var st = Study.Analyse(doc);
                if (InletTemp(st) is not double tc) return;               // nothing known about the inlet air
                var fl = Store.ReadFlow(doc) ?? new FlowSettings();
                var (medium, rho0, nu0, tCur) = Fluid(st);
                SoloLibrary.Fluid lib = SoloLibrary.FromMedium(medium);
                // Library fluids take their properties at the inlet temperature and at the stored
                // pressure for gases, or 101325 Pa for liquids; the write is skipped when the
                // temperature is outside the fluid's range.
                if (lib != null)                                          // every named fluid, not just §9.5's three
                {
                    if (!SoloLibrary.InRange(lib, tc) || Math.Abs(tCur - tc) < 1e-6) return;
                    double p = lib.IsGas ? SoloFluid.PressureOf(fl) : 101325;
                    var (rho, _, nu) = SoloLibrary.Props(lib, tc, p);
                    fl.Medium = SoloFluid.Name(lib.Name, tc, p); fl.Rho = rho; fl.Nu = nu; fl.TempC = tc;
                    fl.PressurePa = p; fl.MediumSet = true;
                    Store.WriteFlow(doc, fl);
                    return;
                }
                // Other media use SoloFluid.Props on the medium's base name. When there is no base
                // name, the current rho and nu are kept and only the temperature changes.
                if (Math.Abs(tCur - tc) < 1e-6) return;                   // already matching
                string baseName = Medium.Base(medium);
                double press = SoloFluid.PressureOf(fl);
                (double, double)? dry = baseName != null ? SoloFluid.Props(baseName, tc, press) : null;
                // At the default pressure the name carries only the temperature suffix; otherwise
                // SoloFluid.Name builds it from both temperature and pressure.
                fl.Medium = baseName != null
                    ? (SoloFluid.IsDefault(press) ? baseName + " (" + Fmt.F(tc, "0.#") + " °C)" : SoloFluid.Name(baseName, tc, press))
                    : medium;
                if (dry.HasValue) { fl.Rho = dry.Value.Item1; fl.Nu = dry.Value.Item2; }
                else { fl.Rho = rho0; fl.Nu = nu0; }
                fl.TempC = tc; fl.MediumSet = true;
                Store.WriteFlow(doc, fl);
            }
            catch (System.Exception ex) { Log.Write("fluid from inlets: " + ex.Message); }
        }
        /// <summary>
        /// A tag on the fluid body wins only while the flow settings are not marked MediumSet and
        /// the tag names a medium; otherwise the flow settings supply all four values.
        /// </summary>
        public static (string medium, double rho, double nu, double tempC) Fluid(Study st)
        {
            var tag = st.Fluid != null && !st.Flow.MediumSet ? Store.ReadBody(st.Fluid) : null;
            return tag != null && !string.IsNullOrEmpty(tag.Medium) ? (tag.Medium, tag.Rho, tag.Nu, tag.TempC)
                : (st.Flow.Medium, st.Flow.Rho, st.Flow.Nu, st.Flow.TempC);
        }
        /// <summary>
        /// Maps inlet patch names to speed and turbulence values for inlets that have a face with
        /// its own turbulence. The first such face per inlet is used, and a repeated patch name
        /// keeps the last inlet.
        /// </summary>
        static Dictionary<string, object> TurbInlets(Study st)
        {
            var d = new Dictionary<string, object>();
            foreach (var p in st.Inlets)
            {
                var t = p.Faces.Select(Roles.Read).FirstOrDefault(x => x != null && x.TurbOwn);
                if (t != null) d[p.Patch] = new { p.Speed, t.TurbI, t.TurbL };
            }
            return d;
        }

        /// <summary>
        /// Cell size in cm divided by 40, or by 80 when Rounded, and by 2^Level, floored at 1e-4.
        /// Example: CellM 0.08 at level 3 gives 8 / 40 / 8 = 0.025; a null estimate gives 1e-4.
        /// </summary>
        public static double MinTolCm(Estimate est) =>
            Math.Max(1e-4, (est?.CellM ?? 0) * 100 / ((est != null && est.Rounded) ? 80 : 40) / (1 << (est?.Level ?? 3)));
        /// <summary>
        /// Submits a mesh-only job at the level and records it as the document's mesh job,
        /// returning the job folder.
        /// </summary>
        public static string SubmitMesh(PartDocument doc, Study st, string level)
        {
            var sim = Store.ReadSim(doc) ?? new SimSettings();
            var est = Make(st, sim, level);
            var cur = Steps.CurrentMesh(doc, level);
            var prevMesh = Store.ReadMeshJob(doc);
            string prevInput = prevMesh.job, beforeFolder = prevMesh.hash, oldLevel = prevMesh.level;
            // The previous record is read and judged before Submit and WriteMeshJob run, so it is
            // kept as the previous mesh only if one existed and the current mesh state was "ok" or
            // "other".
            bool keepPrev = prevInput != null && (cur.state == "ok" || cur.state == "other");
            var state = Submit(doc, st, sim, Steps.AllGoals(st), est, meshOnly: true);
            if (keepPrev) Store.WritePrevMesh(doc, prevInput, beforeFolder, oldLevel);
            Store.WriteMeshJob(doc, state.Folder, Steps.MeshHash(doc, level), level);
            return state.Folder;
        }
        /// <summary>
        /// Runs the memory, room and licence checks first, then takes a spent run id for solver
        /// runs. If SubmitSpent throws before it sets submitted, the id is refunded and the
        /// exception rethrown.
        /// </summary>
        public static JobState Submit(PartDocument doc, Study st, SimSettings sim, ResultsWanted rw, Estimate est,
                                      bool meshOnly = false, string restartFrom = null, object verify = null,
                                      object sweep = null, string meshFrom = null, object param = null)
        {
            // The reuse flag holds for solver runs that restart, take an explicit mesh, or are
            // non-parameter runs whose current mesh for this fineness is "ok".
            SoloMemory.BeforeRun(doc, st, sim, est, !meshOnly &&
                (restartFrom != null || meshFrom != null || (param == null && est != null
                 && Steps.CurrentMesh(doc, est.Fineness).state == "ok")), meshOnly);
            Room.BeforeRun(est?.Cells ?? 0, sim?.Transient == true && !meshOnly, meshOnly);
            SoloRun.LicenceBeforeRun(!meshOnly);
            string spent = meshOnly ? null : Licence.TakeSpentRunId();
            try { return SubmitSpent(doc, st, sim, rw, est, meshOnly, restartFrom, verify, sweep, meshFrom, param, spent); }
            catch when (spent != null && !submitted)
            {
                Licence.Refund(spent); throw;
            }
            finally { submitted = false; }
        }
        /// <summary>
        /// Per-thread flag, set once SoloJob.Write returns; after that point a failure no longer
        /// refunds. Submit's finally resets it for the next call.
        /// </summary>
        [ThreadStatic] static bool submitted;
        /// <summary>
        /// Builds the job folder name under the home path from the part name, the active study, and
        /// either "mesh &lt;level&gt; &lt;time&gt;" or "run &lt;n&gt; &lt;time&gt;". It then writes
        /// the job and, for solver runs, adds a run.json and a study run record.
        /// </summary>
        static JobState SubmitSpent(PartDocument doc, Study st, SimSettings sim, ResultsWanted rw, Estimate est,
                                     bool meshOnly, string restartFrom, object verify, object sweep,
                                     string meshFrom, object param, string spent)
        {
            SoloRun.EngineBeforeRun();
            // Which study this job is for: the checked one, which §14.2's gate made sure has a name.
            string name = Studies.PartName(doc);
            // For solver runs the study name is settled here, before Studies.Active is read on the
            // next line.
            if (!meshOnly) SoloOneSource.StudyName(doc, est.Fineness, est.Quick);   // this is where its name is taken
            var study = Studies.Active(doc);
            int num = Studies.NextRunNumber(doc);
            string folder = SoloJobPath.Name(SoloPaths.Home, name, study.Name, meshOnly
                    ? $"mesh {est.Fineness} {DateTime.Now:yyyy-MM-dd HHmm}"
                    : $"run {num} {DateTime.Now:yyyy-MM-dd HHmm}", out string pathLimit);
            // A null name stops the submit: the notice shows pathLimit, and Blocked is thrown
            // before submitted is set, so Submit refunds a spent id.
            if (folder == null) { Ui.Notice("run folder", pathLimit); throw new Licence.Blocked(); }
            string id = Path.Combine(Root(), folder);
            (string job, long cells, string status) prev = meshOnly
                ? ((string)null, 0L, "none") : Steps.CurrentMesh(doc, est.Fineness);
            var runFolder = Studies.RunFolderFor(doc, study, num, est.Fineness, est.Quick);

            Work.Step("Writing the job", -1);
            // Mesh source: the explicit meshFrom, else the folder name of the current "ok" mesh
            // for a plain run. Restarts and parameter runs get none unless meshFrom is given.
            SoloJob.Write(doc, est, id, meshOnly, num, runFolder, spent, restartFrom,
                meshFrom ?? (restartFrom == null && param == null && prev.status == "ok"
                    ? Path.GetFileName(prev.job) : null),
                sweep, verify, sim, rw);
            submitted = true;
            // Mesh-only jobs create no run folder and add no run record.
            if (meshOnly) return new JobState { Folder = id, Submitted = DateTime.UtcNow.ToString("u") };

            Directory.CreateDirectory(runFolder);
            Disk.WriteAllText(Path.Combine(runFolder, "run.json"),
                JsonSerializer.Serialize(new
                {
                    study = study.Name, number = num, level = est.Fineness, quick_look = est.Quick,
                    job_folder = id, submitted_utc = DateTime.UtcNow.ToString("u"),
                }, new JsonSerializerOptions { WriteIndented = true }));
            var state = new JobState { Folder = id, Submitted = DateTime.UtcNow.ToString("u"),
                GeometryHash = Steps.Hash(doc), EstCells = est.Cells, EstMinutes = est.Minutes };
            Studies.AddRun(doc, new RunInfo { JobFolder = id, RunFolder = runFolder, Submitted = state.Submitted,
                GeometryHash = state.GeometryHash, PartHash = Steps.PartHash(doc),
                Level = est.Fineness, Quick = est.Quick, EstCells = est.Cells, EstMinutes = est.Minutes });
            return state;
        }
        /// <summary>
        /// Result of Make. Cells and Minutes can later be scaled up by OnMesh once the real mesh
        /// size is known.
        /// </summary>
        public sealed class Estimate
        {
            public double CellM; public long Cells; public double Minutes; public int Iterations;
            public int Level = 3, LevelMax = 3, Layers = 3;
            public long ThinCells;
            public bool Rounded;
            public long RoundedCells;
            public long RefineCells;
            public double FirstLayerM;
            public double LikelyMinutes;
            public bool Transient;
            public double StepS;
            public string StepWhy;
            public bool Quick;
            public string Fineness = "Standard";
            public double BgPerH = 5.0;
            public long Target;
            public SoloCells.Count Part;
            /// <summary>
            /// With a part-specific count it defers to SoloCells.ForPart. Otherwise it adds the
            /// small-parts note when ThinCells is at least 5% of Cells.
            /// </summary>
            public string LevelWords(string level)
            {
                if (Part != null) return level + ": " + SoloCells.ForPart(this);
                return ThinCells >= 0.05 * Math.Max(1L, Cells)
                    ? Job.LevelText(level) + " + finer cells around small parts: "
                      + SoloCells.About(Cells) + " for this part"
                    : Job.LevelText(level);
            }
            /// <summary>
            /// With where set, appends "on this PC" and a queue note when Busy reports a job
            /// running. One figure is shown for transient runs, when there is no likely figure, or
            /// when it is above 85% of the cap. Otherwise both figures are shown: Minutes 60 with
            /// LikelyMinutes 20 reads "likely … at most …".
            /// </summary>
            public string TimeText(bool where = true)
            {
                string at = where ? " on " + (Job.RemoteSolver() != null ? "the solver PC" : "this PC") : "";
                string waiting = where && Job.RemoteSolver() == null ? Job.Busy() : null;
                string queue = waiting != null ? " · it starts when " + waiting + " is done" : "";
                return Transient || LikelyMinutes <= 0 || LikelyMinutes > 0.85 * Minutes
                    ? Fmt.About(Minutes) + at + queue
                    : $"likely {Fmt.About(LikelyMinutes)} (most runs stop when converged) · at most {Fmt.About(Minutes)}{at}{queue}";
            }
            /// <summary>
            /// Rescales only when the real mesh is more than 1.3× the estimate; smaller meshes
            /// leave it unchanged. Example: 1e6 estimated and 1.5e6 meshed gives f = 1.5, so 40
            /// minutes become 60.
            /// </summary>
            public Estimate OnMesh(long cells)
            {
                if (Cells > 0 && cells > 1.3 * Cells)   // the mesh came out much larger than estimated
                {
                    double f = (double)cells / Cells;
                    Minutes *= f; LikelyMinutes *= f; Cells = cells;
                }
                return this;
            }
            /// <summary>
            /// Two GB per million cells.
            /// </summary>
            public double MemGB => Cells / 1e6 * 2.0;
            public bool Meshed;
        }
        /// <summary>
        /// Seconds per cell per iteration in Make's steady formula; dividing by 60 there turns it
        /// into minutes.
        /// </summary>
        const double SecPerCellIter = 1.7170586039567003e-6;
        /// <summary>
        /// Cost multipliers: the first for internal studies, the second for every other type.
        /// </summary>
        const double NativeInside = 1.05, NativeAround = 1.35;
        /// <summary>
        /// Median minutes per million cells from this machine's recent mesh jobs, refreshed after
        /// 10 minutes. meshFromRecords records whether it came from records or the default.
        /// </summary>
        static double? meshRate;
        static DateTime meshRateAt;
        static bool meshFromRecords;
        /// <summary>
        /// Floor for TargetCells, except on the free plan, where the floor is 1000.
        /// </summary>
        public const long MinCells = 20000;
        public const double ThinCal = 1.15;
        public const double RoundedShare = 0.19;
        /// <summary>
        /// Prefers this machine's own watcher file when it was updated under 3 minutes ago, or when
        /// no shared file exists. The shared file is used when the own file is missing or cannot be
        /// read.
        /// </summary>
        public static string HeartbeatFile()
        {
            string shared = Path.Combine(Root(), "_watcher.json");
            try
            {
                string own = Path.Combine(Root(), "_watcher." + Environment.MachineName.ToUpperInvariant() + ".json");
                if (!File.Exists(own)) return shared;
                using var doc = JsonDocument.Parse(RunState.ReadShared(own));
                DateTime updated = DateTime.Parse(doc.RootElement.GetProperty("updated_utc").GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return (DateTime.UtcNow - updated).TotalMinutes < 3 || !File.Exists(shared) ? own : shared;
            }
            catch { return shared; }
        }
        /// <summary>
        /// Returns null, so the checks on it in this file take the this-PC branches.
        /// </summary>
        public static string RemoteSolver() => null;
        /// <summary>
        /// Lists job folder names whose job.json was written in the last 3 days, has status
        /// "running", and names no other run_machine. Unreadable folders are skipped.
        /// </summary>
        public static List<string> RunningHere()
        {
            var running = new List<string>();
            try
            {
                if (RemoteSolver() != null) return running;
                foreach (string d in Directory.GetDirectories(Root()))
                {
                    try
                    {
                        string job = Path.Combine(d, "job.json");
                        if (!File.Exists(job)) continue;
                        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(job)).TotalDays > 3) continue;
                        using var doc = JsonDocument.Parse(RunState.ReadShared(job));
                        var root = doc.RootElement;
                        if (!root.TryGetProperty("status", out var s) || s.GetString() != "running") continue;
                        if (root.TryGetProperty("run_machine", out var m) && m.ValueKind == JsonValueKind.String
                            && !string.Equals(m.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
                        running.Add(Path.GetFileName(d));
                    }
                    catch { }
                }
            }
            catch { }
            return running;
        }
        /// <summary>
        /// Prefers SoloRates' own measurement, then the cached median rate. Example: with no
        /// records, 2e6 cells cost 2 × 4.0 × 1.5 = 12 minutes. The result is floored at 0.5.
        /// </summary>
        public static double MeshMinutes(long cells)
        {
            if (!meshRate.HasValue || (DateTime.UtcNow - meshRateAt).TotalMinutes > 10)
            {
                var rates = new List<double>();
                try
                {
                    // Only the 30 most recently written folders whose names match the mesh pattern
                    // are read.
                    foreach (string d in Directory.EnumerateDirectories(Root(), "* · mesh *")
                        .OrderByDescending(x => Directory.GetLastWriteTimeUtc(x)).Take(30))
                    {
                        try
                        {
                            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "job.json")));
                            if (!j.RootElement.TryGetProperty("machine", out var m)
                                || !string.Equals(m.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
                            var rs = RunState.Read(d);
                            if (rs.Status != "done" || rs.RunS is not > 0) continue;
                            using var r = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "results", "mesh_report.json")));
                            long mc = r.RootElement.GetProperty("cells").GetInt64();
                            // Meshes of 10000 cells or fewer are skipped so tiny runs don't skew
                            // the rate.
                            if (mc <= 10000) continue;
                            rates.Add(rs.RunS.Value / 60 / (mc / 1e6));
                        }
                        catch { }
                    }
                }
                catch { }
                // For an even count this takes the upper of the two middle values.
                rates.Sort(); meshRate = rates.Count > 0 ? rates[rates.Count / 2] : 4.0;   // no record yet: a known cautious rate
                meshRateAt = DateTime.UtcNow; meshFromRecords = rates.Count > 0;
            }
            double? measured = SoloRates.MeshMinutes(cells);                 // this PC's own measured meshing (§10.3)
            if (measured.HasValue) return Math.Max(0.5, measured.Value);
            return Math.Max(0.5, cells / 1e6 * meshRate.Value                 // no record -> assume a mesh costs half again
                * (meshFromRecords ? 1.0 : 1.5));
        }
        /// <summary>
        /// The most recently written folder that holds a job.json; null when there is none or on
        /// error.
        /// </summary>
        public static string LastJobFolder()
        {
            try
            {
                return new DirectoryInfo(Root()).GetDirectories()
                    .Where(d => File.Exists(Path.Combine(d.FullName, "job.json")))
                    .OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault()?.FullName;
            }
            catch { return null; }
        }
        public static string Root() => SoloPaths.Jobs;
        /// <summary>
        /// Deletes nothing: it writes a note named after the job into a "_forget" folder beside it,
        /// recording the machine and the time. Trailing separators are trimmed first so the name
        /// isn't empty.
        /// </summary>
        public static void Forget(string jobFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(jobFolder)) return;
                string name = Path.GetFileName(jobFolder.TrimEnd('\\', '/'));
                string parent = Path.GetDirectoryName(jobFolder.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(parent)
                    || name.StartsWith("_")) return;                 // never a folder whose name starts with _
                string note = Path.Combine(parent, "_forget");
                Directory.CreateDirectory(note);
                Disk.WriteAllText(Path.Combine(note, name + ".txt"),
                    "deleted · " + Environment.MachineName + " · " + DateTime.UtcNow.ToString("u") + "\n");
            }
            catch (Exception ex) { Log.Write("forget job: " + ex.Message); }
        }
        /// <summary>
        /// 70% of RAM at 2 GB per million cells, floored at 100000. Example: 32 GB gives 0.7 × 32 /
        /// 2 = 11.2e6.
        /// </summary>
        public static long MaxCells => Math.Max(100000, (long)(0.7 * Cpu.RamGB / 2 * 1e6));
        /// <summary>
        /// A level name maps through Marks; other text is parsed as a count. Examples: "850k" gives
        /// 850000 and "1.2M" gives 1.2e6. Unparseable text falls back to 500000, and the result is
        /// clamped between the floor and MaxCells.
        /// </summary>
        public static long TargetCells(string level)
        {
            long n = Marks.FirstOrDefault(m => m.Level == level).Cells;
            if (n == 0 && !string.IsNullOrEmpty(level))                      // a number the client typed: "1.2M", "850k"
            {
                string t = level.Trim().ToLowerInvariant();
                double mul = t.EndsWith("m") ? 1e6 : t.EndsWith("k") ? 1e3 : 1;
                if (double.TryParse(t.TrimEnd('k', 'm'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double v)) n = (long)(v * mul);
            }
            if (n == 0) n = 500000;                                   // Standard's 0.5M
            return Math.Max(SoloPlan.IsFree ? 1000 : MinCells, Math.Min(MaxCells, n));
        }
        /// <summary>
        /// Returns a level name when the clamped count is within 8% of its mark, else a label.
        /// Examples: 540000 is 40000 from 500000, so "Standard"; 300000 gives "300k"; 1.234e6 gives
        /// "1.2M".
        /// </summary>
        public static string LevelFor(long cells)
        {
            cells = Math.Max(MinCells, Math.Min(MaxCells, cells));
            foreach (var m in Marks)
                if (Math.Abs(cells - m.Cells) <= 0.08 * m.Cells) return m.Level;
            return cells < 1e6
                ? (Math.Round(cells / 10000d) * 10).ToString("0", CultureInfo.InvariantCulture) + "k"
                : (Math.Round(cells / 100000d) / 10).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }
        /// <summary>
        /// Returns -1 when the report is missing, unreadable or has no "layers" object.
        /// </summary>
        public static long LayerCellsOf(string meshJob)
        {
            // First-layer cells = per refinement zone, surface faces x layers added.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_report.json")));
                if (!doc.RootElement.TryGetProperty("layers", out var byZone) || byZone.ValueKind != JsonValueKind.Object) return -1;
                double n = 0;
                foreach (var z in byZone.EnumerateObject())
                {
                    if (z.Value.TryGetProperty("faces", out var f) && z.Value.TryGetProperty("layers", out var l))
                        n += f.GetDouble() * l.GetDouble();
                }
                return (long)n;
            }
            catch { return -1; }
        }
        /// <summary>
        /// Returns a value only when gaps.level is "few" and narrowest_m is positive; cells_across
        /// counts as 0 when it is absent.
        /// </summary>
        public static (double mm, double cells)? PassageFew(string meshJob)
        {
            // §3.4: the narrowest passage, and whether the mesh really crosses it.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_report.json")));
                if (!doc.RootElement.TryGetProperty("gaps", out var g) || g.ValueKind != JsonValueKind.Object) return null;
                if (!g.TryGetProperty("level", out var lv) || lv.ValueKind != JsonValueKind.String || lv.GetString() != "few") return null;
                if (!g.TryGetProperty("narrowest_m", out var m) || m.ValueKind != JsonValueKind.Number || m.GetDouble() <= 0) return null;
                double cells = g.TryGetProperty("cells_across", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;
                return (m.GetDouble(), cells);
            }
            catch { return null; }
        }
        /// <summary>
        /// True only when the report's gaps object holds a "refined" object; false on any read
        /// error.
        /// </summary>
        public static bool PassageRefined(string meshJob)
        {
            try   // whether the mesh already added cells around the gaps the solver treats specially (§8.1)
            {
                if (string.IsNullOrEmpty(meshJob)) return false;
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(meshJob, "results", "mesh_report.json")));
                return doc.RootElement.TryGetProperty("gaps", out var g) && g.ValueKind == JsonValueKind.Object
                    && g.TryGetProperty("refined", out var r) && r.ValueKind == JsonValueKind.Object;
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns null unless 0 &lt; layers &lt; total. K joins with a non-breaking space, so
        /// 850000 reads "850 k" and 1.25e6 reads "1.25 M".
        /// </summary>
        public static string CellsSplit(long total, long layers, bool brief = false)
        {
            string K(long n) => n < 1e6 ? Fmt.F(n / 1e3, "0") + "\u00A0k" : Fmt.F(n / 1e6, "0.0#") + "\u00A0M";
            if (layers <= 0 || layers >= total) return null;
            return brief
                ? K(total - layers) + " filling the fluid + " + K(layers) + " wall layers"
                : $"{Fmt.F(total, "N0")} = {K(total - layers)} filling the fluid (finer near small parts and edges)"
                  + $" + {K(layers)} thin cells along the walls";
        }
        public static string LevelText(string level)
            => Marks.Any(m => m.Level == level) ? level : SoloRunName.Level(level);

        /// <summary>
        /// The diameter is the smallest solid extent across the wind axis, and the frequency is 0.2
        /// V / h. Example: 10 m/s with h 0.05 gives 40 Hz. Returns (0, 0) for other study types,
        /// missing inputs or errors.
        /// </summary>
        public static (double freq, double diameter) SheddingGuess(Study st)
        {
            try
            {
                if (st == null || st.Type != FlowType.ExternalBox || st.Solids.Count == 0 || st.InletVelocity <= 0) return (0, 0);
                var (span, _) = Box(st.Solids);
                int ax = st.WindAxis();
                // When WindAxis returns -1, all three axes are compared.
                double h = (from i in Enumerable.Range(0, 3) where i != ax select span[i]).Min();
                return h > 0 ? (0.2 * st.InletVelocity / h, h) : (0, 0);   // St ~0.2
            }
            catch { return (0, 0); }
        }
        public static double SheddingEndS(Study st)
        {
            double f = SheddingGuess(st).freq;
            // Example: 40 Hz gives 25 / 24 ≈ 1.04; the "G2" string round trip rounds this to two
            // significant digits, giving 1.0 s.
            return f <= 0 ? 0 : double.Parse((25 / (0.6 * f)).ToString("G2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);  // enough for ~20-30 cycles
        }
        public static double SheddingPeriods(Study st, double t)
        {
            double f = SheddingGuess(st).freq;
            // Example: 1 s at 40 Hz gives 0.6 × 1 × 40 = 24 periods.
            return f <= 0 ? 0 : 0.6 * t * f;   // late-to-early average covers ~the last 40%, so ~0.6 x duration in periods
        }

        /// <summary>
        /// The largest extent of the fluid body, or of the solids when there is none, divided by
        /// the slowest positive inlet speed, falling back to InletVelocity. Example: 2 m at 5 m/s
        /// gives 0.4 s, so SuggestedEndS gives 8 s. Returns 1 on error.
        /// </summary>
        public static double FlowPassS(Study st)
        {
            try
            {
                double box = Box((st.Fluid != null ? new[] { st.Fluid } : st.Solids.ToArray())).span.Max();
                double spds = st.Inlets.Select(p => p.Speed).Where(v => v > 0).DefaultIfEmpty(st.InletVelocity).Min();
                return box / Math.Max(1e-6, spds);      // one flow-through
            }
            catch { return 1; }
        }
        public static double SuggestedEndS(Study st)
        {
            return double.Parse((20 * FlowPassS(st)).ToString("G2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);   // ~20 flow-throughs, rounded to two digits
        }

        public static Estimate Make(Study st, SimSettings sim, string fineness = "Standard",
                                     bool quick = false, bool? rounded = null,
                                     IDictionary<SurfaceBody, int> refine = null)
        {
            // Quick runs swap the fineness through SoloQuick.Level.
            if (quick) fineness = SoloQuick.Level(fineness);
            // Rounded applies only to external box studies. An explicit argument overrides the
            // stored setting, and quick runs never read it.
            bool r = st.Type == FlowType.ExternalBox
                     && (rounded ?? (!quick && Store.ReadRounded(st.Doc, fineness)));      // the Rounded setting
            long target = TargetCells(fineness);
            // Bisect the base cell size c so the cell count just covers the target
            var m = Measure(st, sim.Transient);
            // Geometric bisection: the raw count falls as c grows, so lo stays on the side above
            // the target. After 60 halvings of the log range, lo and hi are equal to double
            // precision.
            double lo = 0.02, hi = 50.0;
            for (int i = 0; i < 60; i++)
            {
                double mid = Math.Sqrt(lo * hi);
                if (Raw(st, mid, m).cells > target) lo = mid; else hi = mid;
            }
            double c = Math.Sqrt(lo * hi);
            // Transient runs take EndTime / 0.005 steps, a tenth of that when quick; steady quick
            // runs cap at 150 iterations.
            int it = sim.Transient ? (int)Math.Ceiling((quick ? 0.1 : 1) * sim.EndTime / 0.005) : quick ? Math.Min(150, sim.Iterations) : sim.Iterations;
            var raw = Raw(st, c, m);
            long cells = raw.cells;
            double cell = raw.cell;
            // For external boxes, the count minus the 4·Area / fine² wall skin is passed to
            // SoloCells.Apply; for other types it is 0.
            double volume = st.Type == FlowType.ExternalBox ? cells - 4.0 * m.Area / Math.Pow(cell / (1 << LevelOf(st)), 2) : 0;   // cells without the wall skin
            int thinLv = LevelOf(st);
            // Thin and still cells are added before the Rounded share, so the 19% includes them.
            long thinCells = ThinCells(st, cell, thinLv) + StillCells(st, cell);               // §8.7 + the box wall the air stops at (§16.2)
            cells += thinCells;
            long extra = r ? (long)(RoundedShare * cells) : 0;
            cells += extra;
            // The cells the refinement bodies add.
            long refCells = RefineCells(st, cell, thinLv, null, refine);
            cells += refCells;
            // Example: EndTime 2 s with a fastest inlet of 3 m/s gives spd 4.5. A 0.01 cell then
            // gives 1.5 × 2 × 4.5 / 0.01 = 1350 iterations.
            if (sim.Transient && st.Type == FlowType.Internal)   // §8.14 a few throughs is all it lives for
            {
                double spd = 1.5 * st.Inlets.Select(p => p.Speed).DefaultIfEmpty(st.InletVelocity).Max();
                it = (int)Math.Ceiling(1.5 * (quick ? 0.1 : 1) * sim.EndTime * spd / Math.Max(1e-6, cell));
            }
            string why = null;
            if (sim.Transient && st.Type == FlowType.ExternalBox && st.InletVelocity > 0)
            {
                int thin = Thin(st) ? 1 : 0;
                // With thin parts present, the finest cell is at least one level below the base
                // level, even when ThinLevels gives 0.
                double finest = cell / (1 << (thinLv + Math.Max(ThinLevels(st, cell, thinLv), thin)));
                bool spans = SpansBox(st);
                double k = spans ? (Turb.Resolve(sim.Turbulence, st) == "laminar" ? 1.75 : 2.3) : 4.2;
                if (thin > 0 && ThinLevels(st, cell, thinLv) == 0)
                    k *= EdgeK(spans, Turb.Resolve(sim.Turbulence, st) == "laminar");
                it = (int)Math.Ceiling(k * (quick ? 0.1 : 1) * sim.EndTime * st.InletVelocity / Math.Max(1e-7, finest));
                why = spans ? "the finest cells at the part" : "the thin wall cells the fluid crosses at the part's edges";
            }
            // True when any inlet's temperature differs from the fluid's; this forces the heat
            // solve and its 1.1 factor.
            bool turb = st.Type != FlowType.ExternalAuto
                && st.Inlets.Any(p => p.TempC.HasValue && Math.Abs(p.TempC.Value - SafeTemp(st)) > 1e-9);
            bool heat = (st.Flow?.HeatOn ?? false) && (st.Flow?.Conduction ?? false);   // also needs a solid to conduct into
            bool solveHeat = (st.Flow?.HeatOn ?? false) || turb;
            double factor = heat ? 1.8 : (solveHeat ? 1.1 : 1.0);
            int nested = RemoteSolver() != null ? 12 : SoloCores.Used;
            // Example: 6 cores in use gives 12 / 6 = 2, doubling the time.
            double threads = 12.0 / Math.Max(1, Math.Min(12, nested));
            double spi = cells * SecPerCellIter / 60
                         * (sim.Transient ? 1.45 : 1)             // a transient iteration costs more
                         * (st.Type == FlowType.Internal ? NativeInside : NativeAround)
                         * factor * threads;
            // External transient runs replace the steady formula with one that grows as (cells /
            // 94000)^0.27 above 94000 cells.
            if (sim.Transient && st.Type == FlowType.ExternalBox)
                spi = cells * (Turb.Resolve(sim.Turbulence, st) == "laminar" ? 1.63e-6 : 2.11e-6)
                      * Math.Pow(Math.Max(1, cells / 94000.0), 0.27)
                      * 8.0 / 12.0 / 60 * factor * threads;

            // Transient and quick runs count every iteration. Steady runs count the typical
            // auto-stop count, at least 800 when conduction is on, capped by it.
            int expected = sim.Transient || quick ? it : Math.Min(it, heat ? Math.Max(800, LikelyIterations(st.Type)) : LikelyIterations(st.Type));
            var est = new Estimate { Target = target, Rounded = r, RoundedCells = extra, RefineCells = refCells,
                     Layers = sim.Layers,
                     FirstLayerM = st.Type == FlowType.ExternalBox ? FirstLayerM(st, sim.YPlus) : 0,
                     Level = thinLv, LevelMax = thinLv + ThinLevels(st, cell, thinLv), ThinCells = thinCells,
                     CellM = cell, Cells = cells,
                     Iterations = it, Minutes = spi * it, LikelyMinutes = spi * expected, Transient = sim.Transient,
                     Fineness = fineness, Quick = quick, BgPerH = 5.0 / c,
                     StepS = why != null && it > 0 ? (quick ? 0.1 : 1.0) * sim.EndTime / it : 0, StepWhy = why };
            SoloCells.Apply(st, est, volume);   // §2.3: the rough count ALWAYS reads like the mesher, incl. the thin-part badge
            SoloRates.Apply(st, sim, est, (int)Math.Round(12 / threads));   // the count it will check itself against (§10.3)
            return est;
        }
        public static string Busy()   // the PC's one seat is taken; null if it's free to take the new job
        {
            try
            {
                if (File.Exists(SoloPaths.Under(new[] { "refs_case.json" }))) return "the run now in progress";
                foreach (var d in Directory.GetDirectories(Root()))
                {
                    string job = Path.Combine(d, "job.json");
                    if (File.Exists(job) && !(File.GetLastWriteTimeUtc(job) < DateTime.UtcNow.AddDays(-3)) // older than three days: a crashed one
                        && File.ReadAllText(job).Contains("\"status\": \"running\"")) return "the run now in progress";
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Median auto-stop iteration from the newest ten summaries of the same flow type among the
        /// job folders SoloRates lists. It is 500 when none is found, never below 300 otherwise,
        /// and cached per type.
        /// </summary>
        public static int LikelyIterations(FlowType t)
        {
            if (likelyIt.TryGetValue(t, out int hit) && !SoloRates.LikelyStale(t)) return hit;
            var stamped = new List<(DateTime when, int it)>();
            var list = new List<int>();
            try
            {
                foreach (string d in SoloRates.JobDirs(Root(), 60))
                {
                    string path = Path.Combine(d, "results", "summary.json");
                    if (!File.Exists(path)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(path));
                        if (!doc.RootElement.TryGetProperty("auto_stop", out var au)) continue;
                        if (!au.TryGetProperty("iteration", out var it)) continue;
                        using var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "job.json")));
                        if ((job.RootElement.TryGetProperty("flow_type", out var ft) ? ft.GetString() : null) != t.ToString())
                            continue;                              // only how this case class behaves, like §8.14
                        stamped.Add((File.GetLastWriteTimeUtc(path), it.GetInt32()));
                    }
                    catch { }
                }
                // The newest ten, sorted for their median.
                list = stamped.OrderByDescending(x => x.when).Take(10).Select(x => x.it).OrderBy(x => x).ToList();
            }
            catch { }
            int result = list.Count == 0 ? 500 : Math.Max(300, list[list.Count / 2]);   // no recent run of this type: keep the cap, with a floor
            // Tells SoloRates how many records backed this figure.
            SoloRates.LikelyRead(t, list.Count);
            return likelyIt[t] = result;               // the recent median; never below 300, the small studies' floor
        }

        /// <summary>
        /// Geometry readings taken once per Make and reused by each Raw call in the bisection;
        /// which fields are filled depends on the flow type.
        /// </summary>
        sealed class Measures
        {   // geometry readings taken once per bisect (volume, count), reused every iteration
            public double[] SolidSpan; public double SolidVol;                       // Tunnel: part box (m) + exact solid volume
            public double Vol, Lx, Ly, Lz, Area, Near, Far, D = 0.1;  // internal/external dims + area + the two zone volumes (m)
        }
        static readonly Dictionary<string, (double area, double vol, double thin)> stillSeen = new();

        static Measures Measure(Study st, bool transient = false)
        {
            var m = new Measures();
            if (st.Type == FlowType.ExternalAuto)       // solid bodies, not faces
            {
                var (span, vol) = Box(st.Solids);
                m.SolidSpan = span; m.SolidVol = vol;
            }
            else if (st.Type == FlowType.Internal)
            {
                // Internal studies: the diameter is the largest opening hydraulic diameter, or 0.1
                // when a fluid body exists or there are no openings. The volume is the fluid
                // body's, or 30% of the solids' box.
                m.D = st.Fluid != null ? 0.1
                    : st.Openings.Select(o => Geometry.OpeningLoop(o.Item2)?.HydraulicD ?? 0).DefaultIfEmpty(0.1).Max();
                m.Vol = st.Fluid != null ? GeoCache.Volume(st.Fluid) / 1e6 : 0.3 * Box(st.Solids).vol;
            }
            else
            {
                var ext = st.Fluid.RangeBox;
                m.Lx = (ext.MaxPoint.X - ext.MinPoint.X) / 100; m.Ly = (ext.MaxPoint.Y - ext.MinPoint.Y) / 100; m.Lz = (ext.MaxPoint.Z - ext.MinPoint.Z) / 100;
                // Each body's face area is cached in GeoCache under "area" and summed, then scaled
                // by 1e-4.
                m.Area = st.Solids.Sum(b => GeoCache.Get(b, "area", () => b.Faces.Cast<Face>().Sum(f => f.Evaluator.Area))) / 1e4;
                (m.Near, m.Far) = ZoneVolumes(st, transient);   // area + the two zone volumes; counts themselves are cut analytically per candidate
            }

            return m;
        }
        /// <summary>
        /// Cell size and count as a function of the scale c; the count falls as c³ grows, which
        /// Make's bisection relies on.
        /// </summary>
        static (long cells, double cell) Raw(Study st, double c, Measures m)
        {
            long cells;
            double cell;
            if (st.Type == FlowType.ExternalAuto)
            {
                double h = Math.Max(1e-6, m.SolidSpan[2]);
                double a = Math.Max(m.SolidSpan[0], m.SolidSpan[1]);
                cell = h / 5.0 * c;
                // Example: c = 1 with a / h = 2 gives 1.51e6 × 2 = 3.02e6 cells.
                cells = (long)(1.51e6 * Math.Max(1.0, a / h) / (c * c * c));
            }
            else if (st.Type == FlowType.Internal)
            {
                // Cell size is D / 20 × c, floored at 1e-4, and the count is 1.3 × volume / cell³.
                cell = Math.Max(1e-4, (m.D > 0 ? m.D : 0.1) / 20 * c);
                cells = (long)(1.3 * m.Vol / (cell * cell * cell));
            }
            else
            {
                // Example: a 10 m long side gives Nice(0.1) = 0.1, so the cell is 0.1 × c.
                cell = Nice(Math.Max(m.Lx, Math.Max(m.Ly, m.Lz)) / 100) * c;
                double cell3 = cell * cell * cell;
                double nomVol = m.Lx * m.Ly * m.Lz / cell3;                            // nominal outer cells, one per nominal cell of volume
                int lv = LevelOf(st);
                double fine = cell / (1 << lv);
                // The near zone lies inside the far one, so it adds only the step between them. At
                // level 4: far gets 63 extra cells per base cell and near 512 - 64 = 448 more.
                double refinedDelta = Math.Pow(8, lv - 2) - 1;        // net cells the extra levels add, per unit volume
                double zoneDelta = Math.Pow(8, lv - 1) - Math.Pow(8, lv - 2);
                cells = (long)(nomVol + m.Far / cell3 * refinedDelta + m.Near / cell3 * zoneDelta + 4.0 * m.Area / (fine * fine));
            }

            return (cells, cell);
        }
        /// <summary>
        /// Boxes around the solids' union, padded by multiples of Lc (the smallest solid extent
        /// across the flow) and stretched downstream by a wake multiple, then clipped to the fluid
        /// box.
        /// </summary>
        static (double near, double far) ZoneVolumes(Study st, bool transient = false)   // the near and far zone volumes, m³
        {
            if (st.Fluid == null || st.Solids.Count == 0) return (0, 0);
            var eb = st.Fluid.RangeBox;
            var fLo = new[] { eb.MinPoint.X / 100, eb.MinPoint.Y / 100, eb.MinPoint.Z / 100 };
            var fHi = new[] { eb.MaxPoint.X / 100, eb.MaxPoint.Y / 100, eb.MaxPoint.Z / 100 };
            var oLo = new[] { 1e30, 1e30, 1e30 };
            var oHi = new[] { -1e30, -1e30, -1e30 };
            foreach (var s in st.Solids)
            { var bb = s.RangeBox;
              double[] lo = { bb.MinPoint.X / 100, bb.MinPoint.Y / 100, bb.MinPoint.Z / 100 };
              double[] hi = { bb.MaxPoint.X / 100, bb.MaxPoint.Y / 100, bb.MaxPoint.Z / 100 };
              for (int i = 0; i < 3; i++) { oLo[i] = Math.Min(oLo[i], lo[i]); oHi[i] = Math.Max(oHi[i], hi[i]); } }
            string inletSide = st.OuterSide.FirstOrDefault(kv => Roles.Read(kv.Key)?.Role == Role.Inlet).Value;
            // The inlet side's first letter picks the axis. With no inlet side the axis is x, and
            // the wake runs toward +x.
            int ax = inletSide == null ? 0 : "xyz".IndexOf(inletSide[0]);
            double dir = inletSide != null && inletSide.EndsWith("max") ? -1 : 1;
            double Lc = Math.Max(0.001, Enumerable.Range(0, 3).Where(i => i != ax).Min(i => oHi[i] - oLo[i]));
            double vol(double pad, double wake)
            {
                double v = 1;
                for (int i = 0; i < 3; i++)
                {
                    double l = Math.Max(fLo[i], oLo[i] - pad * Lc), h = Math.Min(fHi[i], oHi[i] + pad * Lc);
                    // On the flow axis the wake length replaces the pad on the downstream side
                    // only.
                    if (i == ax) { if (dir < 0) l = Math.Max(fLo[i], oLo[i] - wake * Lc); else h = Math.Min(fHi[i], oHi[i] + wake * Lc); }
                    v *= Math.Max(0, h - l);
                }
                return v;
            }
            return transient ? (vol(1.5, 8.0), vol(3.0, 16.0)) : (vol(0.4, 2.5), vol(0.9, 4.5));   // transient/steady zone boxes
        }

        /// <summary>
        /// Compares the solids' union box with the fluid box on the two axes across the wind; 95%
        /// of a side counts as filling it.
        /// </summary>
        static bool SpansBox(Study st)                  // one body fills the box's span on two axes
        {
            try
            {
                if (st.Fluid == null || st.Solids.Count == 0) return false;
                var eb = st.Fluid.RangeBox;
                var (span, _) = Box(st.Solids);
                double[] L = { (eb.MaxPoint.X - eb.MinPoint.X) / 100, (eb.MaxPoint.Y - eb.MinPoint.Y) / 100, (eb.MaxPoint.Z - eb.MinPoint.Z) / 100 };
                int ax = st.WindAxis(); if (ax < 0) ax = 0;
                return Enumerable.Range(0, 3).Any(i => i != ax && span[i] >= 0.95 * L[i]);
            }
            catch { return false; }
        }
        /// <summary>
        /// Union bounding box of the bodies, with extents divided by 100; vol is the box volume,
        /// not the solid volume.
        /// </summary>
        static (double[] span, double vol) Box(IEnumerable<SurfaceBody> bodies)
        {
            var lo = new[] { 1e30, 1e30, 1e30 };
            var hi = new[] { -1e30, -1e30, -1e30 };
            foreach (var b in bodies)
            {
                var bb = b.RangeBox;
                double[] l = { bb.MinPoint.X, bb.MinPoint.Y, bb.MinPoint.Z };
                double[] h = { bb.MaxPoint.X, bb.MaxPoint.Y, bb.MaxPoint.Z };
                for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], l[i] / 100); hi[i] = Math.Max(hi[i], h[i] / 100); }
            }
            double[] span = { hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2] };
            return (span, span[0] * span[1] * span[2]);
        }
        /// <summary>
        /// Falls back to 20 when the fluid can't be read.
        /// </summary>
        static double SafeTemp(Study st) { try { return Fluid(st).tempC; } catch { return 20; } }

        /// <summary>
        /// Area times |speed|, each floored, so an inlet never has zero weight.
        /// </summary>
        internal static double InletWeight(Study.Port p) => Math.Max(1e-12, Math.Max(p.AreaM2, 1e-9) * Math.Max(Math.Abs(p.Speed), 1e-3));
    }
}
