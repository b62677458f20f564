/*
 * Turns one simulation folder into a snapshot of its run, and words every part of that snapshot
 * for the screens. Read fills the fields from job.json, results/progress.json and, for done or
 * stopped runs, summary.json. ContinueOffset then counts iterations on from any earlier runs this
 * one continued. Queue places a queued run among the other job folders. The properties on top of
 * these fields build the status line, the stop question, a live convergence verdict, the overall
 * progress fraction and the timings. Two static members are shared across calls: a cache of
 * finished-run durations and the time a watcher restart was last tried. Most file reads swallow
 * their exceptions and leave a field at its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>What a simulation is doing right now. Read from its job.json and its results/progress.json.</summary>
    public sealed class RunState
    {
        /// <summary>
        /// Read leaves "none" when the folder is empty or missing, and sets "unknown" when job.json
        /// cannot be parsed or the folder does not answer.
        /// </summary>
        public string Status = "none";     // none, queued, running, done, stopped, failed, cancelled, unknown
        public string Folder;
        public string Phase;               // meshing, solving, pictures
        public string Message;             // why failed, or a note
        public string WatcherState;        // the watcher's heartbeat state
        public int Iteration;              // last iteration written, counted on from the runs this one continued
        public int Total;                  // iterations planned, counted on from the runs this one continued
        /// <summary>
        /// Share of the run done, from progress.json's "fraction"; null when that value is not a
        /// number. Overall caps it at 1 and Tenths floors it to tenths.
        /// </summary>
        public double? Fraction;
        /// <summary>
        /// Seconds left as progress.json reports them; null while the engine has no estimate, which
        /// the status line shows as "estimating".
        /// </summary>
        public double? EtaS;
        public int PrevIt;                 // iterations already run in the simulations this one continued; 0 when it started a case
        public int? ContinuesRun;          // the simulation number this one continued, or null

        /// <summary>
        /// True only when progress.json says may_finish_earlier and, if it also carries
        /// stop_in_reach, that flag is true as well.
        /// </summary>
        public bool MayFinishEarlier;
        public bool StopRequested;         // a stop request is waiting
        public bool CancelRequested;

        /// <summary>Queued for over a minute while no watcher has reported.</summary>
        public bool DeskOff;
        /// <summary>
        /// The raw may_finish_earlier flag, before stop_in_reach narrows it; EtaWords uses the two
        /// together to choose between "at most" and "may finish earlier".
        /// </summary>
        public bool CanStopEarly;
        /// <summary>
        /// Written as a side effect each time Line words a solving run's time left; TimedLine reads
        /// Line first and then hands this text to SoloRunWords.SoFar.
        /// </summary>
        private string lastEta;

        /// <summary>
        /// 0 until progress.json reports a stage; stages 1 to 4 select MeshWords' text and drive
        /// the meshing part of Overall.
        /// </summary>
        public int MeshStage;
        public string MeshStageName;
        public long? MeshCells;
        /// <summary>
        /// 1-based place among running and queued jobs, set by Queue; stays 0 when the folder is
        /// not found in that list.
        /// </summary>
        public int QueuePos;
        public string AheadName;
        public string AheadDetail;
        public bool Paused;
        public bool MeshKilled;
        /// <summary>
        /// Set only for a running run whose progress.json updated_utc is more than 2.5 minutes old;
        /// it also triggers a try to restart this PC's watcher.
        /// </summary>
        public bool ProgressStale;
        public long? EstimatedCells;
        /// <summary>
        /// The job name the watcher's heartbeat reports; QueueKey compares it with this folder's
        /// name to tell that the watcher is starting this run.
        /// </summary>
        public string WatcherJob;
        public bool WatcherFresh;
        public string GoalName;
        public string GoalUnit;
        /// <summary>
        /// Set when job.json's fluid density exceeds 500; it picks psi rather than inH₂O for a
        /// pressure goal shown in US units.
        /// </summary>
        public bool Liquid;
        /// <summary>
        /// From flow_type "Internal"; it only chooses the example in the swing wording (a flapping
        /// jet rather than vortex shedding).
        /// </summary>
        public bool Internal;
        public bool StopInReach;

        /// <summary>
        /// The transient fields below come from progress.json's transient_stats block and stay null
        /// or zero for steady runs.
        /// </summary>
        public bool Transient;
        public double EndTime;
        public double SimTime;
        public double? Dt;
        public double? TPass;
        public double? Passes;
        public double? PassesTotal;
        public double? AvgFrom;
        public double? TMean;
        public double? TSe95;
        public double? PassesAveraged;
        public long? StepsTotal;
        /// <summary>
        /// InStartup is true while the first passes are not yet averaged; Read then clears TMean,
        /// TSe95 and AvgFrom so that no mean is shown too early.
        /// </summary>
        public bool InStartup; public double? StartupEnd;
        public bool SolverDone;
        public bool ResLow;
        public bool ResFlat;

        /// <summary>
        /// Iterations before a steady run's key result counts; StoppedInStartup, Verdict, BandLine
        /// and StartupWarning all use this same threshold.
        /// </summary>
        public const int MinIt = 300;
        /// <summary>
        /// Half-width, as a fraction of the mean, within which a result counts as usable for
        /// trends; StartupWarning also uses it as the size of a steep recent change.
        /// </summary>
        public const double TrendsBand = 0.03;
        /// <summary>
        /// The engine's own start-up flag from summary.json; when present it overrides the local
        /// guess in StoppedInStartup.
        /// </summary>
        public bool? EngineStartup;
        public bool IsMesh;
        /// <summary>
        /// The case's stop tolerance as a fraction (0.01 means ±1 %); null or zero means the run
        /// has no self-stop, and Verdict then judges steadiness against 1 %.
        /// </summary>
        public double? StopTol;

        /// <summary>The case's own convergence stop, as written when it stopped the run. Null when the run was not stopped that way.</summary>
        public string AutoStopText;
        /// <summary>How the convergence stop was reached, from auto_stop.plateau.</summary>
        public bool AutoStopPlateau;
        /// <summary>
        /// Set only in ReadConvergence's precision branch, from summary.json's reversed_text.
        /// </summary>
        public string Reversed;

        /// <summary>The folder did not answer when it was read, so nothing here is known yet.</summary>
        public bool Pending;
        /// <summary>How settled the finished run is, from convergence in summary.json: converged, nearly, not, transient.
        /// Null for a run with no verdict.</summary>
        public string ConvGrade, ConvText, ConvShort, ConvShedding;

        /// <summary>The engine's precision level (good / trends / ...) and the liquid that would cavitate, from summary.json.</summary>
        public string PrecisionLevel;
        /// <summary>
        /// Null unless summary.json's cavitation.level is "warn". It then holds the liquid's name,
        /// or "liquid" when none is given, and turns a good or trends result into "a rough guide
        /// only".
        /// </summary>
        public string Cavitation;

        /// <summary>The verdict's preliminary flag, read from convergence and never recomputed here.</summary>
        public bool Preliminary;

        /// <summary>A transient run that could be rerun as steady, read from convergence and never recomputed here.</summary>
        public bool TransientPossible;

        /// <summary>
        /// Taken from created_utc in job.json; when that is missing, the folder's creation time is
        /// used instead.
        /// </summary>
        public DateTime? CreatedUtc;
        /// <summary>
        /// From "&lt;status&gt;_utc" in job.json (such as done_utc). Otherwise it comes from the
        /// cancel file's write time for a queued run turned cancelled, or otherwise from
        /// progress.json's updated_utc.
        /// </summary>
        public DateTime? EndedUtc;
        /// <summary>
        /// Read only for runs that are not queued; QueuedS measures the wait in the queue as this
        /// minus CreatedUtc.
        /// </summary>
        public DateTime? RunningUtc;

        /// <summary>
        /// Histories of the earlier runs this one continued, oldest first, with iterations offset
        /// so they follow on one another; ContinueOffset fills them.
        /// </summary>
        public List<double> PrevResIt = new();
        public List<double> PrevResP = new(), PrevResU = new(), PrevGoalIt = new(), PrevGoalV = new();
        public Dictionary<string, List<double>> PrevResMore = new();
        /// <summary>
        /// The current run's series. ResIt and GoalIt are shifted by PrevIt in ContinueOffset so
        /// they continue the Prev lists; ResT and GoalT fill non-numbers with 0.
        /// </summary>
        public List<double> ResIt = new(), ResP = new(), ResU = new(), GoalIt = new(), GoalV = new(), ResT = new(), GoalT = new();
        /// <summary>
        /// Iterations the engine's bands are measured over; progress.json's "window" replaces the
        /// default of 200.
        /// </summary>
        public int Window = 200;
        public Dictionary<string, List<double>> ResMore = new();
        /// <summary>
        /// Relative half-width per key result name (0.02 means ±2 %) from progress.json. When
        /// present, Verdict judges by the largest one rather than by its own goal tail.
        /// </summary>
        public Dictionary<string, double> Bands = new();
        /// <summary>
        /// Signed relative change per key result over the window; OneWay compares it with that
        /// key's band to tell a one-way drift from a swing.
        /// </summary>
        public Dictionary<string, double> Drifts = new();
        /// <summary>
        /// Times each meshing stage began, keyed by the names in progress.json; MeshStepS looks up
        /// "1", "2", "3" and "end".
        /// </summary>
        public Dictionary<string, DateTime> MeshStageUtc = new();

        /// <summary>
        /// Shown by WaitReason and returned by ReviveAndSay when this PC runs the simulations; Line
        /// repeats the same sentence inline.
        /// </summary>
        private const string HereText = "Calsavel runs simulations on this PC only while it is open. A run that stopped when Calsavel closed does not continue: 5 Run starts it again.";
        private const string AwayText = "the computer that runs the simulations has not reported for a few minutes: it may be asleep or off, or its Calsavel watcher stopped. Wake it, or start Calsavel there.";

        /// <summary>Reads a file that others may be writing or replacing at the same time. A folder that does not
        /// answer (cloud sync or network) throws instead of blocking.</summary>
        public static string ReadShared(string path)
        {
            // Checks first that the folder responds, so a stalled cloud or network folder ends in
            // an IOException that callers' catch blocks turn into defaults, rather than hanging
            // the reader.
            if (!Disk.Answers(Path.GetDirectoryName(path), 1500))
                throw new IOException("the folder does not answer (cloud sync or network): " + path);
            // Sharing ReadWrite and Delete lets the writer keep the file open, or replace or
            // delete it, while it is read here; a narrower share would fail with a sharing
            // violation whenever the engine is writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Example: CanStopEarly true, MayFinishEarlier false and s = 600 give "time left: at most
        /// ~" + Minutes(600) + " (it stops earlier once converged)". With MayFinishEarlier true,
        /// the "at most" is dropped and "(may finish earlier)" is added.
        /// </summary>
        public string EtaWords(double s) => "time left: " + (CanStopEarly && !MayFinishEarlier ? "at most " : "")
            + "~" + Minutes(s) + (MayFinishEarlier ? " (may finish earlier)" : CanStopEarly ? " (it stops earlier once converged)" : "");

        /// <summary>
        /// Non-number entries (JSON null) repeat the previous number, so the list keeps one value
        /// per iteration entry; leading non-numbers become 0. For example [1, null, 3] gives [1, 1,
        /// 3]. A non-array gives an empty list.
        /// </summary>
        private static List<double> Nums(JsonElement a)
        {
            var l = new List<double>();
            double last = 0;
            if (a.ValueKind != JsonValueKind.Array) return l;
            foreach (var e in a.EnumerateArray())
                l.Add(e.ValueKind == JsonValueKind.Number ? last = e.GetDouble() : last);
            return l;
        }

        /// <summary>The goal's name in words, or null when the file names none.</summary>
        public string GoalLabel => GoalName == "T hot" ? "the hottest rise above the room" : GoalName;

        /// <summary>
        /// True when either the live verdict says converged or summary.json's grade does; Verdict
        /// is recomputed on each call.
        /// </summary>
        public bool Settled => Verdict.Item1 == "converged" || ConvGrade == "converged";

        /// <summary>
        /// Checks only for a marker file named "converged" in the run folder.
        /// </summary>
        public bool UserStopped => File.Exists(Path.Combine(Folder ?? "", "converged"));

        /// <summary>The range of the key result over the second half of the run, in the units shown.</summary>
        public string GoalRange
        {
            get
            {
                // Needs at least 3 values. Count / 2 values are skipped, so with 7 values the last
                // 4 give the min and max.
                if (GoalV.Count < 3) return null;
                var half = GoalV.Skip(GoalV.Count / 2).ToList();
                if (GoalUS)
                    return $"{GoalLabel ?? "the key result"} {Fmt.Sig4(half.Min() * GoalK)}–{Fmt.Sig4(half.Max() * GoalK)} {GoalU}";
                return $"{GoalLabel ?? "the key result"} {Fmt.Sig4(half.Min())}–{Fmt.Sig4(half.Max())}{(GoalUnit != null ? " " + GoalUnit : "")}";
            }
        }

        /// <summary>
        /// Only Pa and K goals are converted, and only when Units.US says so for the active part;
        /// every other unit is shown as written.
        /// </summary>
        public bool GoalUS => (GoalUnit == "Pa" || GoalUnit == "K") && Units.US(Ui.ActivePart);

        /// <summary>Factor from the goal's unit to the one shown: °F steps for K, psi for a liquid's Pa, inH₂O for a gas's Pa.</summary>
        public double GoalK => !GoalUS ? 1 : GoalUnit == "K" ? 1.8 : Liquid ? 0.00014503774389728312 : 0.004014630920928231;

        /// <summary>
        /// Follows the same branches as GoalK so a converted value and its unit always match.
        /// </summary>
        public string GoalU => !GoalUS ? GoalUnit ?? "" : GoalUnit == "K" ? "°F" : Liquid ? "psi" : "inH₂O";

        /// <summary>
        /// The 1.8 factor for K has no offset, so a value converts as a temperature difference: a
        /// 10 K rise shows as 18 °F. A 300 Pa gas goal becomes 300 × GoalK, about 1.204, in inH₂O.
        /// </summary>
        public string GoalText(double v) => !GoalUS
            ? Fmt.Sig4(v) + (GoalUnit != null ? " " + GoalUnit : "")
            : Fmt.Sig4(v * GoalK) + " " + GoalU;

        public string StartupLine
        {
            get
            {
                // Null for steady runs, once the start-up is over, or while the number of passes
                // is unknown.
                if (!Transient || !InStartup || !Passes.HasValue) return null;
                string left = "";
                if (EtaS is double eta && EndTime > SimTime && TPass is double tPass)
                {
                    // Simulated time still needed to reach the start of pass 3, where averaging
                    // begins. The time left is scaled by that share of the remaining simulated
                    // time. For example, tPass 0.1, SimTime 0.15, EndTime 1.0 and eta 850 s give
                    // toGo 0.15 and 850 × 0.15 / 0.85 = 150 s.
                    double toGo = Math.Max(0, 3 * tPass - SimTime);
                    left = " (~" + Minutes(eta * toGo / (EndTime - SimTime)) + ")";
                }
                return $"Start-up: the first 2 passes are not averaged (pass {Fmt.F(Passes.Value, "0.0")} now); the mean and its ± follow from pass 3{left}.";
            }
        }

        /// <summary>
        /// Standard error as a percentage of the mean's size, for example mean 2.0 and se 0.01 give
        /// 0.5 %. It is null when either value is missing or the mean is within 1e-12 of zero.
        /// </summary>
        public double? TSePct => TMean is double mean && TSe95 is double se && Math.Abs(mean) > 1e-12
            ? 100 * se / Math.Abs(mean) : (double?)null;

        public string StopNowLine
        {
            get
            {
                // Only transient runs with a mean outside the start-up get this line; the mean and
                // its ± are both scaled by GoalK.
                if (!Transient || !TMean.HasValue) return null;
                string unit = GoalUS ? " " + GoalU : GoalUnit != null ? " " + GoalUnit : "";
                double k = GoalK;
                string from = PassesAveraged is double pa ? ", from " + Fmt.F(pa, "0.0") + " averaged passes" : "";
                // The "G3" round trip keeps 3 significant figures and turns G3's exponent form
                // back into plain digits: 1234.5 becomes "1.23E+03", then 1230, then "1230".
                string pm = TSe95 is double se
                    ? " ± " + double.Parse((se * k).ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + unit + " (95 %)"
                    : "";
                // Below 1 % of the mean the result is called good enough to stop; otherwise the
                // text says further passes narrow it. No TSePct means no verdict.
                string verdict = TSePct is double pct
                    ? pct < 1 ? ": good enough for engineering use, you can stop" : "; each further pass narrows it"
                    : "";
                return $"If you stop now: {GoalLabel ?? "the key result"} = {Fmt.Sig4(TMean.Value * k)}{unit}{pm}{from}{verdict}.";
            }
        }

        /// <summary>The iterations between upward crossings of the mean over the last 200 values, when they come regularly.</summary>
        public double? SwingPeriod
        {
            get
            {
                // Looks at up to the last 200 goal values and needs at least 60 of them.
                int n = Math.Min(GoalV.Count, 200);
                if (n < 60) return null;
                // The values and their iteration numbers are both taken from the end, so index k
                // of v and it refer to the same sample.
                var v = GoalV.Skip(GoalV.Count - n).ToList();
                var it = GoalIt.Skip(GoalIt.Count - n).ToList();
                double mean = v.Average();
                var ups = new List<double>();
                for (int k = 1; k < v.Count; k++)
                    if (v[k - 1] < mean && v[k] >= mean) ups.Add(it[k]);
                // Four crossings give three gaps, the fewest this treats as a pattern.
                if (ups.Count < 4) return null;
                var gaps = ups.Zip(ups.Skip(1), (a, b) => b - a).ToList();
                double g = gaps.Average();
                // Regular means the gaps' standard deviation is under 30 % of their mean, and the
                // mean gap is at least 4 iterations. Gaps of 40, 42 and 38 give a mean of 40 and a
                // deviation of about 1.6, so 40 is returned. The negated comparisons also reject
                // NaN.
                if (!(Math.Sqrt(gaps.Average(d => (d - g) * (d - g))) < 0.3 * g) || !(g >= 4)) return null;
                return g;
            }
        }

        /// <summary>
        /// The engine's flag wins when summary.json gave one. Otherwise it is true for a stopped
        /// steady run with between 1 and MinIt − 1 iterations.
        /// </summary>
        public bool StoppedInStartup => EngineStartup ?? (Status == "stopped" && !Transient && Iteration > 0 && Iteration < MinIt);

        /// <summary>A live steady run's verdict: (key, words), or (null, null) when there is nothing to say yet.</summary>
        public (string, string) Verdict
        {
            get
            {
                // Takes the upper of the two middle values for an even count.
                static double Med(IEnumerable<double> xs)
                {
                    var sorted = xs.OrderBy(x => x).ToList();
                    return sorted[sorted.Count / 2];
                }
                // Decades the residual fell between the median of the first and last thirds of the
                // tail, using positive values only. First-third median 1e-2 and last 1e-4 give 2.
                // Fewer than 9 positive values return 9, which is never "flat".
                static double Dec(List<double> res, int span)
                {
                    var tail = res.Skip(Math.Max(0, res.Count - span)).Where(x => x > 0).ToList();
                    if (tail.Count < 9) return 9;
                    int third = tail.Count / 3;
                    return Math.Abs(Math.Log10(Med(tail.Take(third)) / Med(tail.Skip(tail.Count - third))));
                }

                // Only a running steady solve with at least 30 residual samples and 200 iterations
                // gets a verdict; every other state returns (null, null).
                if (Status != "running" || Phase != "solving" || ResIt.Count < 30 || Iteration < 200) return (null, null);
                if (Transient) return (null, null);
                // ResIt holds samples, not every iteration, so about 150 iterations are turned
                // into a sample count. For example, 400 samples over 2,000 iterations give 30.
                // There are never fewer than 10.
                int span = Math.Max(10, ResIt.Count * 150 / Math.Max(1, Iteration));
                // Flat means both pressure and velocity residuals fell less than 0.2 decade over
                // that span while the pressure residual is still above 1e-4. Lower residuals are
                // not counted as levelled off.
                bool flat = Dec(ResP, span) < 0.2 && Dec(ResU, span) < 0.2 && ResP.Last() > 0.0001;
                double recentU = ResU.Skip(Math.Max(0, ResU.Count - 10)).Average();
                double minU = ResU.Min();
                // Diverging when the mean of the last 10 velocity residuals exceeds 30 times their
                // lowest value and 0.01. This is checked before the flat test, so it applies even
                // to residuals still falling elsewhere.
                if (recentU > 30 * minU && recentU > 0.01)
                    return ("diverging", "The residuals are rising: the solution is drifting away. Stop and check the velocities, units and the mesh.");
                // No judgement of the goal until residuals have levelled, 50 goal samples exist
                // and the start-up of MinIt iterations is past.
                if (!flat || GoalV.Count < 50) return (null, null);
                if (Iteration < MinIt) return (null, null);

                // Takes the last 100 goal values at most. The band is half their range over the
                // mean's size: mean 100, min 98 and max 102 give 0.02. A near-zero mean sets the
                // band to 1.
                var tail = GoalV.Skip(GoalV.Count - Math.Min(GoalV.Count, 100)).ToList();
                double mean = tail.Average();
                double range = tail.Max() - tail.Min();
                double band = Math.Abs(mean) > 1e-09 ? range / 2 / Math.Abs(mean) : 1;
                // The engine's bands replace this estimate with their largest value, so a steadier
                // goal cannot hide a key result that still moves.
                if (Bands.Count > 0) band = Bands.Values.Max();
                string what = GoalLabel ?? "the result";
                // Capitalises the first letter for sentence starts; GoalLabel and the fallback are
                // never empty here.
                string whatUp = char.ToUpper(what[0]) + what.Substring(1);

                double resP = ResP.Skip(Math.Max(0, ResP.Count - 5)).Average();
                double resU = ResU.Skip(Math.Max(0, ResU.Count - 5)).Average();
                double resLevel = Math.Max(resP, resU);
                double tol = StopTol > 0 ? StopTol.Value : 0;
                // The run stops itself now when its band is within the stop tolerance and the
                // residuals are low or flat; this only changes the wording of the note.
                bool stopsNow = tol > 0 && band <= tol && (ResLow || ResFlat);
                // A note about residuals is added only while they average above 1e-3 over the last
                // 5 samples.
                string note = resLevel > 0.001
                    ? ResFlat
                        ? " The residuals have stopped falling (" + SoloOneSource.Residuals(resP, resU) + "): parts of the flow not converged" + (stopsNow ? ", the key result does not, so the run stops by itself now." : ".")
                        : " The residuals are still high (" + SoloOneSource.Residuals(resP, resU) + "), so the flow field may still change a little elsewhere."
                    : "";
                // Runs without a stop tolerance (tol 0) never get this sentence.
                if (tol > 0 && band > tol)
                    note += $" It swings more than the ±{Fmt.F(tol * 100, "0.#")} % stop band, so it runs to {Fmt.F(Total, "N0")} iterations unless you stop it.";
                // The periodic-swing remark is added only when the swing is regular and wider than
                // the stop tolerance.
                if (SwingPeriod is double period && band > tol)
                    note += $" {whatUp} swings regularly, every ~{Fmt.F(period, "0")} iterations: typical of unsteady flow (or a coarse mesh); a transient run shows it for real.";
                note += " (at iteration " + Fmt.F(Iteration, "N0") + ")";

                // With engine bands the span is the engine's window; otherwise it is the number of
                // goal samples actually used.
                string over = Bands.Count > 0 ? $"the last {Window} iterations" : $"the last {tail.Count} iterations";
                // The goal's own band when the engine reported one, else the overall band.
                double goalBand = GoalName != null && Bands.TryGetValue(GoalName, out var gb) ? gb : band;
                // The key result that moves most; default (null key) when there are no bands.
                var worst = Bands.Count > 0 ? Bands.OrderByDescending(kv => kv.Value).First() : default;
                // Names another key result only when it moves more than the goal itself.
                string others = worst.Key != null && worst.Key != GoalName && worst.Value > goalBand + 1e-09
                    ? "; " + KeyName(worst.Key) + " still moves by " + Pm(worst.Value * 100) : "";
                // Without a stop tolerance, steadiness is judged against ±1 %.
                double steadyTol = StopTol > 0 ? StopTol.Value : 0.01;

                // Within ±2 %: converged, or "swinging" when it is wider than the tolerance and
                // the swing is regular.
                if (band <= 0.02)
                    return (band > steadyTol && SwingPeriod.HasValue ? "swinging" : "converged",
                        $"{whatUp} is {(band <= steadyTol ? "steady" : "nearly steady")} over {over}: {GoalText(mean)}, steady within {Pm(goalBand * 100)}{others}." + note);
                // Within the 3 % trends band the run still counts as converged, with wording that
                // it is good for trends only.
                if (band <= TrendsBand)
                    return ("converged", $"{whatUp} settles over {over} at {GoalText(mean)}, steady within {Pm(band * 100)}: usable for trends; a transient run shows whether the swing is real"
                        + (Internal ? " (e.g. a jet that flaps or a separation that pulses)." : " (e.g. vortex shedding).") + note);

                // Tests the last part of the goal history scaled to the window, with at least 60
                // samples. For example, 500 samples over 1,000 iterations with a window of 200
                // test the last 100.
                var (swings, first, last) = Oscillation(GoalV.Skip(Math.Max(0, GoalV.Count - Math.Max(60, GoalV.Count * Window / Math.Max(1, Iteration)))).ToList());
                // A regular period counts at once; irregular sign changes count only after twice
                // the window in iterations, since earlier ones may be the start-up dying out.
                bool swinging = SwingPeriod.HasValue || swings && !(Iteration < 2 * Window);
                // A worst key whose drift is at least 1.2 times its band is settling, not
                // swinging; that is reported before any swing wording.
                if (worst.Key != null && worst.Value >= band - 1e-09 && Drifts.TryGetValue(worst.Key, out var drift) && OneWay(worst.Value, drift))
                {
                    string selfStop = StopTol > 0 ? "; it stops by itself when the results hold steady" : "";
                    string why = worst.Key == "T hot" || worst.Key == "heat out" ? ": the parts are still warming up" : ": the start-up is still dying out";
                    return ("settling", $"Still settling: {KeyName(worst.Key)} is still {(drift > 0 ? "rising" : "falling")} ({(drift > 0 ? "+" : "−")}{Fmt.F(Math.Abs(drift) * 100, "0.#")} % over {over}), one way, not up and down{why}. The run goes on{selfStop}.");
                }
                // Swinging within ±5 % is wider than trends accept but not yet called unsteady
                // flow.
                if (band <= 0.05 && swinging)
                    return ("swinging", $"{whatUp} swings by ± {Fmt.F(band * 100, "0.#")} % around {GoalText(mean)} over {over}: more than the ±{Fmt.F(3.0, "0")} % a result needs to count as usable for trends, so stopped now it would read \"not settled yet\". A transient run shows whether the swing is real"
                        + (Internal ? " (e.g. a jet that flaps or a separation that pulses)." : " (e.g. vortex shedding).") + note);
                // Without a swing, a band above 3 % means the result is still settling.
                if (!swinging)
                {
                    string selfStop = StopTol > 0 ? "; it stops by itself when " + what + " holds steady" : "";
                    // With both air flow and T hot tracked, the wording names the key that moves
                    // most instead of the goal.
                    if (Bands.ContainsKey("air flow") && Bands.ContainsKey("T hot"))
                        return ("settling", $"Still settling: the results still move by ± {Fmt.F(band * 100, "0.#")} % over {over} ({KeyName(worst.Key)} moves most). The run goes on"
                            + (StopTol > 0 ? "; it stops by itself when the temperatures and the heat carried out hold steady" : "") + ".");
                    return ("settling", swings
                        ? $"Still settling: {what} moves by ± {Fmt.F(band * 100, "0.#")} % over {over}, this early in the run (iteration {Fmt.F(Iteration, "N0")}): too soon to tell a real swing from the start-up dying out. The run goes on{selfStop}."
                        : $"Still settling: {what} went from {Fmt.Sig4(first * GoalK)} to {GoalText(last)} over {over}, one way, not up and down: the start-up is still dying out. The run goes on{selfStop}.");
                }
                // A swing above ±5 % with levelled residuals is called transient flow and proposes
                // a transient run.
                if (band > 0.05)
                {
                    string name = worst.Key != null && worst.Value >= band - 1e-09 && worst.Key != GoalName ? KeyName(worst.Key) : what;
                    return ("unsteady", Internal
                        ? $"Transient flow detected: {name} keeps swinging (± {Fmt.F(band * 100, "0")} %) although the residuals have levelled off, so the flow itself probably changes in time (e.g. a jet that flaps or a separation that pulses). Switch to a transient simulation? The steady run continues meanwhile; its result would be a mean of a swinging flow."
                        : $"Transient flow detected: {name} keeps swinging (± {Fmt.F(band * 100, "0")} %) although the residuals have levelled off, so the flow itself probably changes in time (e.g. vortex shedding). Switch to a transient simulation? The steady run continues meanwhile; its result would be a mean of a swinging flow.");
                }
                // Reached by a swing of ±5 % or less that is not regular enough to call swinging
                // here.
                return (null, null);
            }
        }

        /// <summary>
        /// For example, band 0.04 and drift −0.06 give 0.06 ≥ 0.048, so the change is one way; a
        /// zero band is never one way.
        /// </summary>
        public static bool OneWay(double band, double drift) => band > 0 && Math.Abs(drift) >= 1.2 * band;

        /// <summary>Whether the values swing around their trend line (at least 4 sign changes beyond a quarter of
        /// the scatter), and the mean of their first and last thirds.</summary>
        private static (bool, double, double) Oscillation(List<double> v)
        {
            int n = v.Count;
            // Under 12 values there is no swing, and the first and last values stand for the
            // thirds' means; an empty list gives zeros.
            if (n < 12) return (false, n > 0 ? v[0] : 0, n > 0 ? v[v.Count - 1] : 0);
            // Fits a least-squares line over the sample index so that a steady drift is not
            // counted as swinging.
            double xm = (n - 1) / 2.0;
            double ym = v.Average();
            double sxy = 0, sxx = 0;
            for (int k = 0; k < n; k++)
            {
                sxy += (k - xm) * (v[k] - ym);
                sxx += (k - xm) * (k - xm);
            }
            double slope = sxx > 0 ? sxy / sxx : 0;
            // Residuals about the fitted line; the dead zone below ignores scatter smaller than a
            // quarter of their RMS.
            var rest = v.Select((y, i) => y - (ym + slope * (i - xm))).ToList();
            double rms = Math.Sqrt(rest.Average(x => x * x));
            double dead = 0.25 * rms;
            int flips = 0, side = 0;
            foreach (var d in rest)
            {
                // Values inside the dead zone keep the last side rather than resetting it, so
                // noise near the line cannot add flips.
                int s = d > dead ? 1 : d < -dead ? -1 : 0;
                if (s != 0 && side != 0 && s != side) flips++;
                if (s != 0) side = s;
            }
            // With n = 12, the thirds are the first 4 and the last 4 values.
            int third = n / 3;
            return (flips >= 4, v.Take(third).Average(), v.Skip(n - third).Average());
        }

        /// <summary>
        /// Labels in a possessive form: "flow inlet_1" becomes "inlet 1's flow". Unknown keys are
        /// returned unchanged.
        /// </summary>
        public static string Whose(string k) => k switch
        {
            "Δp" => "the pressure drop",
            "Cd" => "Cd",
            "flow total" => "the total flow",
            "air flow" => "the air drawn past the part",
            "T hot" => "the hottest temperature",
            "heat out" => "the heat carried out",
            _ => k.StartsWith("flow ") ? k.Substring(5).Replace('_', ' ') + "'s flow" : k
        };

        /// <summary>
        /// Like Whose, but reads "flow inlet_1" as "the flow through inlet 1" and has no entry for
        /// Cd, which falls through unchanged.
        /// </summary>
        private static string KeyName(string k) => k switch
        {
            "Δp" => "the pressure drop",
            "flow total" => "the total flow",
            "air flow" => "the air drawn past the part",
            "T hot" => "the hottest temperature",
            "heat out" => "the heat carried out",
            _ => k.StartsWith("flow ") ? "the flow through " + k.Substring(5).Replace('_', ' ') : k
        };

        public string BandLine
        {
            get
            {
                // Without engine bands there is no key-result line.
                if (Bands.Count == 0) return null;
                var worst = Bands.OrderByDescending(kv => kv.Value).First();
                string name = KeyName(worst.Key);
                // A run planned for MinIt iterations or fewer is judged on its last half, since it
                // never leaves the start-up.
                if (Iteration < MinIt && PrevIt == 0 && Total > 0 && Total <= MinIt)
                    return "Key result: " + name + ", judged on the last half of this short run.";
                // PrevIt 0 means a fresh case; a continued run already has its start-up behind it
                // and goes to the band line below.
                if (Iteration < MinIt && PrevIt == 0)
                    return $"Key result: {name}, judged once the start-up is over (from iteration {MinIt})"
                        + (StopTol > 0 ? "; the run stops by itself at ±" + Fmt.F(StopTol * 100, "0.#") + " %" : "") + ".";
                // Bands below 10 % show up to two decimals and larger ones whole numbers: 0.0123
                // gives "1.23" and 0.12 gives "12".
                return $"Key result: {name} is within ±{Fmt.F(worst.Value * 100, worst.Value < 0.1 ? "0.0#" : "0")} % over the last {Window} iterations"
                    + (StopTol > 0 ? " (stops at ±" + Fmt.F(StopTol * 100, "0.#") + " % once the residuals are low or have stopped falling)" : "");
            }
        }

        /// <summary>
        /// Only queued and running runs can still be stopped or cancelled.
        /// </summary>
        public bool Live => Status == "queued" || Status == "running";

        // A stop asked of a live run is re-asked when the answer comes: the run may have changed meanwhile.
        internal static Ui.LiveQuestion StopQuestion(RunState r)
        {
            // For a run that has ended, the answer only explains why there is nothing to stop. Yes
            // is null, so there is no action to confirm.
            if (r == null || !r.Live)
                return new Ui.LiveQuestion { Title = "stop simulation",
                    Text = "The run has " + (r != null && r.Status == "done" ? "finished" : r != null && r.Status == "stopped" ? "stopped" : r != null && r.Status == "cancelled" ? "been cancelled" : "ended") + (r != null && r.Iteration > 0 && !r.Transient && r.Status != "cancelled" ? " at iteration " + Fmt.F(r.Iteration, "N0") : "") + ": there is nothing to stop.",
                    Yes = null, No = "Close" };
            // A running run is stopped with a stop file and a queued run is cancelled; the
            // branches below word each case.
            bool running = r.Status == "running";
            // In the pictures phase the solver has finished, so the text warns that stopping saves
            // no time.
            if (running && r.Phase == "pictures")
            {
                return new Ui.LiveQuestion { Title = "stop simulation", Yes = "Stop", No = "Keep running",
                    Text = "The solver has finished and its result is written; Calsavel is making the pictures and the report. Stopping now does not end that sooner; a run that has not converged is then marked as stopped by you.\n\nStop anyway?" };
            }
            // Meshing or an unknown phase gives a warning of no result; solving gives the start-up
            // warning or a plain confirmation, plus the StopNowLine when there is one.
            if (running)
            {
                // Tells the user the start-up is over once a steady solve has reached MinIt.
                string solid = !r.Transient && r.Phase == "solving" && r.Iteration >= MinIt && r.Total > 0
                    ? "Iteration " + SoloOneSource.ItOf(r.Iteration, r.Total) + ": the start-up is over. " : "";
                return new Ui.LiveQuestion { Title = "stop simulation",
                    Yes = "Stop", No = "Keep running",
                    Text = r.Phase == "meshing" || r.Phase == null
                        ? "Stop now? The mesh is not finished yet, so this run will give no result."
                        : (StartupWarning(r) ?? solid + "Are you sure you want to stop this simulation? The result so far is kept.")
                          + "\n\nThe solver then finishes its current step and writes the result (usually under a minute); then the pictures and the report are made."
                          + (r.StopNowLine != null ? "\n\n" + r.StopNowLine : "") };
            }
            // Only a queued run reaches here, so the question is about cancelling.
            return new Ui.LiveQuestion { Title = "cancel simulation", Text = "Are you sure you want to cancel this queued simulation?", Yes = "Cancel run", No = "Keep" };
        }

        /// <summary>The one stop/cancel path for every screen. Re-reads live progress at the instant the question
        /// comes up and asks that answer's words. Returns true only when a request was actually written.</summary>
        public static bool RequestStopOrCancel(RunState r, IWin32Window owner = null)
        {
            if (r == null || !r.Live) return false;
            RunState last = r;       // the file said live when this button was offered; if it is gone by wording time the question is told the run ended
            // The question is re-worded from a fresh Read each time it is built. A Pending read
            // keeps the previous snapshot, so an unreachable folder does not turn the question
            // into "ended".
            if (!Ui.ConfirmLive(() => { var s = Read(r.Folder); if (!s.Pending) last = s; return StopQuestion(last); }, out _, owner)) return false;
            if (!last.Live) return false;   // the run ended while the question stood
            // The decision uses the latest snapshot: a run that started while the question was
            // open gets a stop file, not a cancel file.
            bool stop = last.Status == "running";
            // The marker file's name is the request; its text records which machine asked and the
            // UTC time.
            Disk.WriteAllText(Path.Combine(r.Folder, stop ? "stop" : "cancel"),
                $"requested by {Environment.MachineName} at {DateTime.UtcNow:u}\n");
            // Only a cancel of a queued run asks Licence for a refund; a stop does not.
            if (!stop) Licence.RefundIfQueued(r.Folder);
            return true;
        }

        /// <summary>
        /// Returns a suffix beginning " · " for the run's mesh, or "" when job.json cannot be read.
        /// </summary>
        public static string MeshOfRun(RunState r)
        {
            try
            {
                // Reads job.json with File.ReadAllText, not ReadShared, so a file being written
                // makes the whole suffix "".
                using var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.Folder, "job.json")));
                var j = job.RootElement;
                // A non-empty mesh_job means the run used a separately made mesh in a sibling
                // folder; its cell count comes from that mesh's report.
                if (j.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(mj.GetString()))
                {
                    long c = 0;
                    // A missing or unreadable mesh report leaves the count at 0, which drops the
                    // cells part of the text.
                    try { using var mr = JsonDocument.Parse(File.ReadAllText(SoloRunCopies.MeshReportOf(r.Folder, mj.GetString()))); c = mr.RootElement.GetProperty("cells").GetInt64(); } catch { }
                    return " · on the mesh " + Steps.MadeAt(Path.Combine(Path.GetDirectoryName(r.Folder), mj.GetString()))
                        + (c > 0 ? " (" + Fmt.F(c, "N0") + " cells)" : "");
                }
                // Otherwise the run made its own mesh; RunCells gives the fluid and whole-mesh
                // counts and whether solids exist.
                var (fluid, all, solids) = RunCells(r.Folder);
                // With solid regions, the solid cells are the whole count minus the fluid count.
                if (solids && fluid > 0)
                    return all > fluid
                        ? $" · on its own mesh ({Fmt.F(all, "N0")} cells: {Fmt.F(fluid, "N0")} in the fluid, {Fmt.F(all - fluid, "N0")} in the solids)"
                        : " · on its own mesh (" + Fmt.F(fluid, "N0") + " cells in the fluid)";
                // Without a summary, the cells from progress.json are used once solving began or
                // meshing reached its end.
                if (fluid == 0 && r.MeshCells is long made && (r.Phase == "solving" || r.MeshStageUtc.ContainsKey("end")))
                    fluid = made;
                if (fluid > 0)
                    return " · on its own mesh (" + Fmt.F(fluid, "N0") + " cells)";
                // job.json's estimate is shown only while a live run is still making its mesh.
                long estimate = j.TryGetProperty("estimate", out var es) && es.TryGetProperty("cells", out var ec) && ec.ValueKind == JsonValueKind.Number ? ec.GetInt64() : 0;
                return r.Live ? " · making its own mesh" + (estimate > 0 ? " (" + SoloCells.About(estimate) + ")" : "") : " · its own mesh";
            }
            catch { return ""; }
        }

        /// <summary>A run's own mesh: the fluid cells from summary.json, the whole mesh from progress.json, and
        /// whether the run has solid regions (the whole mesh is only read then).</summary>
        public static (long, long, bool) RunCells(string folder)
        {
            // Every part stays at 0 or false if its file is missing or malformed.
            long fluid = 0, all = 0;
            bool solids = false;
            try
            {
                using var summary = JsonDocument.Parse(File.ReadAllText(SoloRunCopies.Res(folder, "summary.json")));
                if (summary.RootElement.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                    fluid = mc.GetInt64();
                // True only when heat.solids holds an object whose mode is "solid".
                solids = NoValue.Obj(summary.RootElement, "heat", out var heat) && NoValue.Arr(heat, "solids", out var list)
                    && list.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object && NoValue.Str(x, "mode") == "solid");
            }
            catch { }
            // progress.json's whole-mesh count is read only when solids exist, so "all" is 0 for a
            // fluid-only run.
            if (solids)
            {
                try
                {
                    using var progress = JsonDocument.Parse(ReadShared(SoloRunCopies.Res(folder, "progress.json")));
                    if (progress.RootElement.TryGetProperty("mesh_cells", out var pc) && pc.ValueKind == JsonValueKind.Number)
                        all = pc.GetInt64();
                }
                catch { }
            }
            return (fluid, all, solids);
        }

        /// <summary>The mesh lines of a run's own mesh check (cells and worst non-orthogonality), or null for a
        /// run on a separately made mesh or with no check yet.</summary>
        public static string OwnMeshCheck(string folder)
        {
            // Any read or shape error ends in null.
            try
            {
                using var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
                var j = job.RootElement;
                // A run on a separately made mesh has no own mesh check to show.
                if (j.TryGetProperty("mesh_job", out var mj) && mj.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(mj.GetString())) return null;
                using var check = JsonDocument.Parse(File.ReadAllText(SoloRunCopies.Res(folder, "quality.json")));
                // Only the first section titled "Mesh" is used; "Cells" and "Max
                // non-orthogonality" are the only labels taken from it.
                foreach (var s in check.RootElement.GetProperty("sections").EnumerateArray())
                {
                    if (s.GetProperty("title").GetString() != "Mesh") continue;
                    var parts = new List<string>();
                    foreach (var it in s.GetProperty("items").EnumerateArray())
                    {
                        var label = it.GetProperty("label").GetString(); var v = it.GetProperty("value").GetString();
                        // The cell value is passed through SoloOneSource.Cells with the folder
                        // before it is shown.
                        if (label == "Cells") parts.Add(SoloOneSource.Cells(folder, v) + " cells");
                        else if (label == "Max non-orthogonality") parts.Add("non-orthogonality max " + v);
                    }
                    // A Mesh section without either label gives null rather than an empty
                    // sentence.
                    return parts.Count > 0 ? "Its own mesh: " + string.Join(" · ", parts) + ". The whole check is in 6 Post-processing › Check." : null;
                }
            }
            catch { }
            // Reached when quality.json has no "Mesh" section.
            return null;
        }

        /// <summary>
        /// Cancelled shares the stopped icon; "none", "unknown" and any other status show as idle.
        /// </summary>
        public string IconState => Status switch { "running" => "running", "queued" => "queued",
            "done" => "done", "failed" => "failed", "stopped" => "stopped", "cancelled" => "stopped", _ => "idle" };

        /// <summary>
        /// The 1e-9 keeps a value such as 0.7 stored as 0.69999… from flooring to 6 instead of 7.
        /// Anything other than a running run with a fraction gives 0.
        /// </summary>
        public int Tenths => Status == "running" && Fraction is double f ? (int)Math.Floor(f * 10 + 1e-9) : 0;

        /// <summary>One spoken sentence for what the run is doing now, and what its results mean if it has ended.
        /// Shared by the screens so they never disagree.</summary>
        public string Line => Status switch
        {
            "none" => "No simulation yet. Run starts one.",
            "queued" => QueueKey switch { "cancelling" => "Cancelling…",
                "deskoff" => SolvesHere() ? "Queued: Calsavel starts it on this PC while Calsavel is open." : "Queued, but the computer that runs the simulations has not reported for a few minutes.",
                "starting" => SolvesHere() ? "Starting the solver on this PC" : "Starting on the computer that runs the simulations",
                "inline" => "Queued · " + Ordinal(QueuePos) + " in line" + (AheadName != null ? $" · after {AheadName}" + (AheadDetail != null ? $" ({AheadDetail})" : "") : ""),
                "waiting" => "Queued · next in line · waiting for another simulation to finish",
                _ => SolvesHere() ? "Handing the job to Calsavel's job runner on this PC" : "Sending the job to the computer that runs the simulations" },
            "running" => CancelRequested ? "Cancelling: the run had just started, stopping it."
                : Phase == "pictures" && !ProgressStale ? "Preparing the results (3D data, numbers, pictures) · "
                    + (AutoStopIt != null ? (AutoStopPlateau ? "stopped on a plateau at iteration " : "converged at iteration ") + AutoStopIt
                       : Transient ? (StopRequested ? "stopped by you at " : "") + Fmt.Sig4(SimTime) + " s simulated"
                       : StopRequested ? "stopped by you at iteration " + Fmt.F(Iteration, "N0") : "the solver finished at iteration " + Fmt.F(Iteration, "N0"))
                : AutoStopText != null ? (AutoStopPlateau ? "Steady on a plateau: stopping and writing the result…" : "Converged: stopping and writing the result…")
                : StopRequested ? (Phase == "meshing" || Phase == null ? "Stopping: the mesh is not finished, so there will be no result."
                    : SolverDone ? "Stopping: the result is written; making the pictures and the report…"
                    : "Stopping: the solver finishes its current step and writes the result (usually under a minute), then the pictures and the report are made…")
                : Paused ? "Paused · " + (Message ?? "waiting for you: Continue or Stop")
                : ProgressStale ? "⚠ " + (SolvesHere() ? "No news from the run for a few minutes: Calsavel runs simulations on this PC only while it is open. A run that stopped when Calsavel closed does not continue: 5 Run starts it again." : "No news: the computer that runs the simulations has not reported for a few minutes: it may be asleep or off, or its Calsavel watcher stopped. Wake it, or start Calsavel there.")
                : Phase == "meshing" && MeshStage > 0 && MeshStageUtc.ContainsKey("end") ? "Running · meshing 4/4: " + MeshWords(4) + (MeshCells is long mt ? " · " + SoloCells.About(mt) + " cells" : "")
                : Phase == "meshing" ? MeshStage <= 0 ? "Running · meshing: preparing the background cells"
                    : $"Running · meshing {MeshStage}/4: {MeshWords(MeshStage)}" + (MeshCells is long mc ? " · " + SoloCells.About(mc) + (MeshStage == 1 ? " cells before the part is cut out" : " cells so far") : "")
                : Phase == "solving" && Transient && EndTime > 0
                    ? "Running · " + Fmt.Sig4(SimTime) + " of " + Fmt.Sig4(EndTime) + " s simulated (" + Fmt.F(100 * SimTime / EndTime, "0") + " %)" + (Passes is double tp && PassesTotal is double tt ? $" · {Fmt.F(tp, "0.0")} of {Fmt.F(tt, "0")} passes" : "")
                      + " · " + (lastEta = EtaS is double tet ? "time left: ~" + Minutes(tet) : "time left: estimating…")
                : Phase == "solving" && Total > 0
                    ? "Running · iteration " + Fmt.F(Iteration, "N0") + " of " + Fmt.F(Total, "N0")
                      + " · " + (lastEta = EtaS is double et ? EtaWords(et) : "time left: estimating…")
                : "Running · preparing",
            "done" => IsMesh ? "Done · the mesh is ready"
                : StoppedInStartup && !Transient ? $"Done · stopped by you at iteration {Fmt.F(Iteration, "N0")}, inside the start-up (results count from iteration {MinIt} on) · a rough value for trends, not one to report · save it or discard it"
                : UserStopped && ConvGrade != "converged" && PrecisionLevel != "good" ? $"Done · stopped by you at iteration {Fmt.F(Iteration, "N0")} · a rough result{(GoalRange is string gr ? " (" + gr + ")" : "")} · save it or discard it"
                : "Done · " + (AutoStopIt != null ? (AutoStopPlateau ? "stopped on a plateau at iteration " : "converged at iteration ") + AutoStopIt + " · " : "") + (ConvShort ?? "results ready") + " · save the results or discard them",
            "stopped" => SoloClosedRun.Line(this) ?? (File.Exists(SoloRunCopies.Res(Folder, "summary.json"))
                    ? Transient && Passes is double ps
                        ? "Stopped by you after " + Fmt.F(ps, "0.0") + " passes · " + (TSePct is double tsp ? tsp < 1 ? "good enough for engineering use" : "± " + Fmt.F(tsp, "0.#") + " % on the mean" : "a rough result") + " · save it or discard it"
                    : StoppedInStartup ? $"Stopped by you at iteration {Fmt.F(Iteration, "N0")}, inside the start-up (results count from iteration {MinIt} on) · a rough value for trends, not one to report · save it or discard it"
                    : "Stopped early · " + (ConvShort ?? "the result so far") + " · save it or discard it"
                : (MeshKilled ? "Stopped during meshing · no result" : "Stopped before solving · no result")),
            "cancelled" => Phase == "solving" || Iteration > 0 ? "Cancelled · the run was stopped; it kept no result" : "Cancelled before it started · nothing was run",
            "failed" => "Failed · " + (Message ?? "see below for why and how to fix it"),
            _ => "Status unknown"
        };

        /// <summary>
        /// Queued runs take Stage's value, and solving maps to "quality"; ended runs other than
        /// done keep their own status name.
        /// </summary>
        public string MeshStageKey => Status switch
        {
            "queued" => Stage,
            "done" => "done",
            "running" => Phase == "meshing" ? "meshing" : Phase == "solving" ? "quality" : "desk",
            _ => Status
        };

        /// <summary>Where a queued run stands: cancelling, deskoff, waiting, starting, inline or sending; null when not queued.</summary>
        public string QueueKey
        {
            get
            {
                // The checks run in order, so a pending cancel outranks every other queue state.
                if (Status != "queued") return null;
                if (CancelRequested) return "cancelling";
                // DeskOff (queued over a minute with no live heartbeat) comes before any watcher
                // state.
                if (DeskOff) return "deskoff";
                // "waiting" here needs a heartbeat state starting with "waiting" and a place of 1
                // or 0; a later place goes on to "inline".
                if (WatcherState != null && WatcherState.StartsWith("waiting") && QueuePos <= 1) return "waiting";
                // The watcher's current job matches this folder's name, so this run is the one
                // being started.
                if (WatcherJob != null && Folder != null && WatcherJob == Path.GetFileName(Folder)) return "starting";
                if (QueuePos > 1) return "inline";
                // First in line: "waiting" when the watcher says so, otherwise the job is still
                // being handed over.
                return WatcherState != null && WatcherState.StartsWith("waiting") ? "waiting" : "sending";
            }
        }

        /// <summary>One stage per run state: sent, desk, meshing, solving, pictures, done; other states carry their own name.</summary>
        public string Stage
        {
            get
            {
                switch (Status)
                {
                    // A queued run is "desk" only once the watcher is starting it; before that it
                    // is "sent".
                    case "queued":  return QueueKey == "starting" ? "desk" : "sent";
                    case "running":
                        if (Phase == "meshing") return "meshing";
                        if (Phase == "pictures") return "pictures";
                        if (Phase == "solving")
                            return (Total <= 0 || Iteration < Total) && !(Fraction >= 1) && !SolverDone ? "solving" : "pictures";
                        // A running run with no or an unknown phase counts as handed over.
                        return "desk";
                    case "done":    return "done";
                    // Failed, stopped, cancelled, none and unknown keep their own names.
                    default:        return Status;
                }
            }
        }

        /// <summary>Calsavel says what it is waiting for; <see cref="Message"/> or nothing is a pause either way.</summary>
        public string WaitReason => Paused ? Message ?? "paused: Continue or Stop"
            : ProgressStale ? (SolvesHere() ? HereText : AwayText)
            : Status != "queued" ? null
            : QueueKey switch { "cancelling" => null, "deskoff" => SolvesHere() ? HereText : AwayText,
                "starting" => "the computer is starting the job",
                "inline" => "waiting for the computer: " + Ordinal(QueuePos) + " in line",
                "waiting" => WatcherState.StartsWith("waiting: reference") ? "the computer is finishing a reference run's current case first (it can take a while), then starts this one" : "waiting for the computer: another simulation is running",
                _ => "sending the job to the computer that runs it" };

        /// <summary>The overall bar: sent 2 %, handed over 4 %, meshing 5..30 % (a mesh-only job 5..93 %),
        /// solving by its fraction, pictures 97 %, and 100 % only when the run is done.</summary>
        public double Overall => Stage switch
        {
            "sent" => 0.02,
            "desk" => 0.04,
            "meshing" => !IsMesh ? 0.05 + 0.25 * Math.Max(0, MeshStage) / 3.0
                : MeshStageUtc.ContainsKey("end") ? 0.93
                : 0.05 + 0.75 * Math.Max(0, MeshStage - 1) / 3.0 + (MeshStage > 0 ? 0.15 : 0),
            "solving" => Math.Min(1.0, Fraction ?? 0),
            "pictures" => 0.97,
            "done" => 1.0,
            _ => 0
        };

        /// <summary>
        /// Stage 4 is also shown by Line when meshing reports an "end" time; any other number reads
        /// "preparing".
        /// </summary>
        public static string MeshWords(int stage) => stage switch
        {
            1 => "filling the fluid region with cells",
            2 => "fitting the cells near the part's surface",
            3 => "adding thin cells along the walls",
            4 => "checking the mesh quality and preparing its view",
            _ => "preparing"
        };

        /// <summary>
        /// Fills the summary fields for a done or stopped run; any read or parse error leaves them
        /// as they were.
        /// </summary>
        private void ReadConvergence()
        {
            try
            {
                // SoloRunCopies.Res gives the path of the results file; no summary means nothing
                // to add.
                var f = SoloRunCopies.Res(Folder, "summary.json");
                if (!File.Exists(f)) return;
                using var doc = JsonDocument.Parse(ReadShared(f));
                // The end condition's words, saved the moment it stopped the run.
                if (doc.RootElement.TryGetProperty("auto_stop", out var a) && a.ValueKind == JsonValueKind.Object && a.TryGetProperty("text", out var stopText))
                {
                    // Overwrites the auto_stop text read earlier from progress.json with the one
                    // in summary.json.
                    AutoStopText = stopText.GetString();
                    AutoStopPlateau = a.TryGetProperty("plateau", out var plateau) && plateau.ValueKind == JsonValueKind.True;
                }
                // A shedding frequency, with St when given, is put before the short verdict.
                var prefix = doc.RootElement.TryGetProperty("shedding", out var sh)
                    && sh.ValueKind == JsonValueKind.Object
                    && sh.TryGetProperty("f_Hz", out var fh) && fh.ValueKind == JsonValueKind.Number
                    ? "vortices shed " + Fmt.Sig4(fh.GetDouble()) + " times per second"
                      + (sh.TryGetProperty("St", out var st) && st.ValueKind == JsonValueKind.Number ? " (St " + Fmt.SigN(st.GetDouble(), 3) + ")" : "")
                    : null;
                // S and N return null when a key is missing or of another type, so no optional
                // field can throw.
                static string S(JsonElement o, string k)
                    => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                static double? N(JsonElement o, string k)
                    => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
                // Without a convergence object the short text is only the shedding note, or null.
                if (!NoValue.Obj(doc.RootElement, "convergence", out var c)) { ConvShort = prefix; return; }
                ConvGrade = S(c, "grade"); ConvText = S(c, "text"); ConvShedding = S(c, "shedding");
                TransientPossible = c.TryGetProperty("transient_possible", out var tp) && tp.ValueKind == JsonValueKind.True;
                Preliminary = c.TryGetProperty("preliminary", out var pl) && pl.ValueKind == JsonValueKind.True;
                // Same wording as GoalLabel, but taken from the summary's own goal name.
                string what = S(c, "goal") == "T hot" ? "the hottest rise above the room" : S(c, "goal") ?? "the result";
                double? swing = N(c, "swing_pct");
                var p = c.TryGetProperty("precision", out var pr) && pr.ValueKind == JsonValueKind.Object ? NoValue.Str(pr, "level") : null;
                // Set before the StoppedInStartup test below, because that property reads
                // EngineStartup first.
                EngineStartup = SoloVerdict.StoppedInStartup(c);
                PrecisionLevel = p;
                // Cavitation is set before the precision branch that words a cavitating result as
                // a rough guide.
                Cavitation = doc.RootElement.TryGetProperty("cavitation", out var cav) && cav.ValueKind == JsonValueKind.Object
                    && cav.TryGetProperty("level", out var cl) && cl.ValueKind == JsonValueKind.String && cl.GetString() == "warn"
                    ? (cav.TryGetProperty("liquid", out var cq) && cq.ValueKind == JsonValueKind.String ? cq.GetString() : "liquid")
                    : null;
                // A run stopped in its start-up gets the rough-value text, whatever its precision
                // or grade.
                if (StoppedInStartup) { ConvShort = "a rough value: stopped in the start-up"; return; }
                // With a precision level, that level words the result; the grade switch below is
                // used only without one.
                if (p != null)
                {
                    string extra = "";
                    if (doc.RootElement.TryGetProperty("reversed_text", out var rt) && rt.ValueKind == JsonValueKind.String) Reversed = rt.GetString();
                    // A marker file named "unsteady" adds "unsteady flow, mean values" unless the
                    // grade is converged. Cavitation overrides good or trends, and other levels
                    // take SoloVerdict's short text or "not settled yet".
                    ConvShort = (File.Exists(Path.Combine(Folder ?? "", "unsteady")) && ConvGrade != "converged" ? "unsteady flow, mean values · " : "")
                        + (Cavitation != null && (p == "good" || p == "trends") ? "a rough guide only: the " + Cavitation + " would cavitate in the real part" + extra
                        : p == "good" ? "good enough for engineering use" + extra : p == "trends" ? "usable for trends" + extra
                        : (SoloVerdict.Short(ConvText) ?? "not settled yet") + extra);
                    // The shedding note is put before the precision text.
                    if (prefix != null) ConvShort = prefix + " · " + ConvShort;
                    return;
                }
                // Without a precision level the grade alone words the result, and a swing above 5
                // % is quoted for "not". Other grades leave null.
                ConvShort = ConvGrade switch
                {
                    "converged" => "converged",
                    "nearly" => swing.HasValue ? "nearly converged: " + what + " still changes by " + Pm(swing.Value) : "nearly converged",
                    "not" => swing.HasValue && swing > 5 ? $"not converged: {what} still changes by ±{Fmt.F(swing, "0")} %" : "not converged: the residuals are still high",
                    "transient" => "transient run",
                    _ => null
                };
                // Here the shedding note replaces the grade text rather than being put before it.
                if (prefix != null) ConvShort = prefix;
            }
            catch { }
        }

        /// <summary>
        /// The iteration at which the case's own stop ended the run, as SoloOneSource words it;
        /// null when there is none.
        /// </summary>
        private string AutoStopIt => SoloOneSource.StopIt(this);

        /// <summary>
        /// 1, 2 and 3 get their own suffixes; every other number gets "th".
        /// </summary>
        private static string Ordinal(int n) => n == 1 ? "1st" : n == 2 ? "2nd" : n == 3 ? "3rd" : n + "th";

        public static string Pm(double pct) => SoloSteady.Pct(pct);

        /// <summary>
        /// Under 90 s the value is rounded to tens of seconds and never shows below 1 s. 44 gives
        /// "40 s", 85 rounds half to even into "80 s", and 4 gives "1 s". From 90 s the value goes
        /// to Fmt.Dur in minutes.
        /// </summary>
        public static string Minutes(double s)
            => s >= 90 ? Fmt.Dur(s / 60) : Fmt.F(Math.Max(1, Math.Round(s / 10) * 10), "0") + " s";

        /// <summary>Seconds the run waited in the queue, when that was 5 minutes or more.</summary>
        public double? QueuedS => RunningUtc is DateTime a && CreatedUtc is DateTime b && (a - b).TotalSeconds >= 300
            ? (a - b).TotalSeconds : (double?)null;

        /// <summary>
        /// Reads an ISO-style time as UTC in the invariant culture. It returns null for a
        /// non-object, a missing or non-string key, or text that does not parse.
        /// </summary>
        private static DateTime? Utc(JsonElement o, string key)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var s) && s.ValueKind == JsonValueKind.String
               && DateTime.TryParse(s.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

        /// <summary>Seconds since the run was created: to its end, or to now while it is still live.</summary>
        public double? ElapsedS => CreatedUtc == null ? null
            : (Live ? DateTime.UtcNow : EndedUtc ?? (DateTime?)null) is DateTime end
              ? Math.Max(0, (end - CreatedUtc.Value).TotalSeconds) : (double?)null;

        /// <summary>Seconds of the run without a long wait in the queue.</summary>
        public double? RunS => ElapsedS is double e
            ? (QueuedS is double q && e > q ? e - q : e) : (double?)null;

        public static string Clock(double s)
        {
            // Floors to whole seconds and treats negative values as 0.
            long t = (long)Math.Max(0, Math.Floor(s));
            // 3720 s gives "1 h 02 min" and 3600 s gives "1 h"; 125 s gives "2 min 5 s" and 120 s
            // gives "2 min". Below a minute only seconds are shown.
            return t >= 3600 ? $"{t / 3600} h {t / 60 % 60:00} min".Replace(" 00 min", "")
                : t >= 60    ? $"{t / 60} min {t % 60} s".Replace(" 0 s", "")
                             : $"{t} s";
        }

        /// <summary>How long meshing stage <paramref name="i"/> lasted, in seconds: from when it began to when
        /// the next one began (after stage 3, to the end of meshing).</summary>
        public double? MeshStepS(int i)
        {
            // Null when the stage has no recorded start.
            if (!MeshStageUtc.TryGetValue(i.ToString(CultureInfo.InvariantCulture), out var a)) return null;
            // Stages 1 and 2 end when the next stage begins, and stage 3 ends at "end". With no
            // end time the duration is unknown.
            if (!MeshStageUtc.TryGetValue(i < 3 ? (i + 1).ToString(CultureInfo.InvariantCulture) : "end", out var b)) return null;
            // Clamped at 0 so clock skew between writers cannot give a negative duration.
            return Math.Max(0, (b - a).TotalSeconds);
        }
        /// <summary>
        /// Durations under 5 s are not given exactly.
        /// </summary>
        public static string StepClock(double s) => s < 5 ? "under 5 s" : Clock(s);

        /// <summary><see cref="Line"/> with how long the run has taken (and waited in the queue).</summary>
        public string TimedLine
        {
            get
            {
                // Line is read first because its wording also sets lastEta, which the live branch
                // passes on.
                string line = Line;
                // No creation time, or an ended run with no end time, gives the plain line.
                if (ElapsedS is not double total) return line;
                // A queue wait is mentioned only when it was 5 minutes or more and shorter than
                // the whole elapsed time.
                string queued = QueuedS is double q && total > q ? " (after " + Clock(q) + " in the queue)" : "";
                // The time shown excludes the queue wait when that wait is mentioned.
                string took = Clock(queued != "" ? total - QueuedS.Value : total);
                if (Live) return SoloRunWords.SoFar(line, lastEta, took + " so far" + queued);
                // Substring(7) drops the leading "Done · ", and the lines below drop "Failed · "
                // (9 characters) and "Stopped early · " (16) the same way.
                if (Status == "done" && line.StartsWith("Done · ")) return "Done in " + took + queued + " · " + line.Substring(7);
                if (Status == "failed" && line.StartsWith("Failed · ")) return "Failed after " + took + queued + " · " + line.Substring(9);
                if (Status == "cancelled")
                    return line.StartsWith("Cancelled before it started") ? line : line.Replace("Cancelled · ", "Cancelled after " + took + " · ");
                if (Status == "stopped")
                    return line.StartsWith("Stopped early · ") ? "Stopped early after " + took + " · " + line.Substring(16) : line + " · ran " + took;
                return line;
            }
        }

        /// <summary>
        /// Keys ignore case so that the same folder spelt differently shares one entry; the lock
        /// below guards it.
        /// </summary>
        private static readonly Dictionary<string, string> madeIn = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long the run this folder holds took; null when it did not finish or has no record of when it started.</summary>
        public static string MadeIn(string folder)
        {
            // No folder means no duration.
            if (string.IsNullOrEmpty(folder)) return null;
            // One lock serialises both the cache lookup and the Read for every folder.
            lock (madeIn)
            {
                if (madeIn.TryGetValue(folder, out var c)) return c;
                var r = Read(folder);
                string text = r.Status == "done" && r.RunS is double s ? Clock(s) : null;
                // Only done runs are cached, including a null result, so a live run is read again
                // each time.
                if (r.Status == "done") madeIn[folder] = text;      // a finished copy's folder never changes what it holds
                return text;
            }
        }

        /// <summary>One live run snapshot.</summary>
        public static RunState Read(string folder) => Read(folder, false);

        /// <summary>
        /// nested stops recursion: Queue reads the job ahead with nested true, and that read skips
        /// Queue itself.
        /// </summary>
        private static RunState Read(string folder, bool nested)
        {
            var r = new RunState { Folder = folder };
            // A folder that does not answer is reported as unknown and Pending, with nothing else
            // read, so callers can keep their last snapshot.
            if (!string.IsNullOrEmpty(folder) && !Disk.Answers(folder, 1500))
            {
                r.Status = "unknown";
                r.Pending = true;
                return r;
            }
            // An empty path or missing folder returns Status "none".
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return r;
            try
            {
                // SoloRunWait.NobodyTook is called with the folder before job.json is parsed.
                SoloRunWait.NobodyTook(folder);
                using var job = JsonDocument.Parse(ReadShared(Path.Combine(folder, "job.json")));
                var j = job.RootElement;
                // A job.json without "status" gives "unknown"; a malformed file goes to the catch
                // below.
                r.Status = j.TryGetProperty("status", out var st) ? st.GetString() : "unknown";
                r.IsMesh = j.TryGetProperty("mode", out var mode) && mode.ValueKind == JsonValueKind.String && mode.GetString() == "mesh";
                r.Internal = j.TryGetProperty("flow_type", out var ft) && ft.ValueKind == JsonValueKind.String && ft.GetString() == "Internal";
                // The density check has its own try so that a bad fluid entry leaves Liquid false
                // without losing the rest of job.json.
                try
                {
                    r.Liquid = j.TryGetProperty("fluid", out var fluid) && fluid.ValueKind == JsonValueKind.Object
                        && fluid.TryGetProperty("rho", out var rho) && rho.ValueKind == JsonValueKind.Number && rho.GetDouble() > 500;
                }
                catch { }
                // A failed run's reason comes from "why", else from "error", and
                // SoloEngineWords.Say words it for the user.
                if (r.Status == "failed" && (j.TryGetProperty("why", out var why) && why.ValueKind == JsonValueKind.String || j.TryGetProperty("error", out why) && why.ValueKind == JsonValueKind.String))
                    r.Message = SoloEngineWords.Say(why.GetString());
                // SoloClosedRun reads its fields from the same job.json root; Line asks it first
                // for stopped runs.
                SoloClosedRun.Read(r, j);
                r.CreatedUtc = Utc(j, "created_utc");
                if (r.CreatedUtc == null)
                {
                    try { r.CreatedUtc = Directory.GetCreationTimeUtc(folder); } catch { }
                }
                // An ended run's end time comes from the key named after its status, such as
                // "done_utc" or "failed_utc".
                if (!r.Live) r.EndedUtc = Utc(j, r.Status + "_utc");
                if (r.Status != "queued") r.RunningUtc = Utc(j, "running_utc");
                // A queued job becomes DeskOff after 60 s without a live heartbeat; the heartbeat
                // state is read in both branches.
                if (r.Status == "queued" && j.TryGetProperty("created_utc", out var cu)
                    && DateTime.TryParse(cu.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created))
                    r.DeskOff = (DateTime.UtcNow - created).TotalSeconds > 60 && !WatcherAlive(out r.WatcherState);
                else
                    WatcherAlive(out r.WatcherState);
                // A DeskOff queue tries to restart this PC's watcher, throttled in
                // ReviveLocalWatcher.
                if (r.DeskOff) ReviveLocalWatcher();
                // The heartbeat is read again here for freshness and the job it names.
                r.WatcherFresh = WatcherAlive(out _, out r.WatcherJob);
            }
            catch { r.Status = "unknown"; }

            // The marker files written by RequestStopOrCancel are checked even when job.json could
            // not be read.
            r.StopRequested = File.Exists(Path.Combine(folder, "stop"));
            r.CancelRequested = File.Exists(Path.Combine(folder, "cancel"));
            // A queued run with a cancel file is shown as cancelled at once, before the engine
            // notices; the cancel file's write time stands in as its end time.
            if (r.Status == "queued" && r.CancelRequested)
            {
                r.Status = "cancelled";
                r.DeskOff = false;
                r.EndedUtc ??= File.GetLastWriteTimeUtc(Path.Combine(folder, "cancel"));
            }

            try
            {
                // SoloRunCopies.Res gives progress.json's path; with no such file the progress
                // fields keep their defaults.
                string pf = SoloRunCopies.Res(folder, "progress.json");
                if (File.Exists(pf))
                {
                    using var doc = JsonDocument.Parse(ReadShared(pf));
                    var p = doc.RootElement;
                    // phase, iteration, total, fraction and eta_s must be present. A missing one
                    // throws and ends the progress read, keeping only the fields set before it.
                    r.Phase = p.GetProperty("phase").GetString();
                    r.Iteration = p.GetProperty("iteration").GetInt32();
                    r.Total = p.GetProperty("total").GetInt32();
                    r.Transient = p.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.True;
                    r.EndTime = p.TryGetProperty("end_time", out var et) && et.ValueKind == JsonValueKind.Number ? et.GetDouble() : 0;
                    r.SimTime = p.TryGetProperty("time", out var tm) && tm.ValueKind == JsonValueKind.Number ? tm.GetDouble() : 0;
                    r.Fraction = p.GetProperty("fraction").ValueKind == JsonValueKind.Number ? p.GetProperty("fraction").GetDouble() : null;
                    r.EtaS = p.GetProperty("eta_s").ValueKind == JsonValueKind.Number ? p.GetProperty("eta_s").GetDouble() : null;
                    // CanStopEarly keeps the raw flag while MayFinishEarlier is narrowed by
                    // stop_in_reach when that key is present.
                    r.MayFinishEarlier = p.TryGetProperty("may_finish_earlier", out var mfe) && mfe.ValueKind == JsonValueKind.True;
                    r.CanStopEarly = r.MayFinishEarlier;
                    if (p.TryGetProperty("stop_in_reach", out var sir))
                    {
                        r.StopInReach = sir.ValueKind == JsonValueKind.True;
                        r.MayFinishEarlier = r.MayFinishEarlier && r.StopInReach;
                    }
                    // A failure reason from job.json takes precedence over progress.json's
                    // message.
                    if (p.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String && r.Message == null)
                        r.Message = SoloEngineWords.Say(msg.GetString());
                    if (p.TryGetProperty("mesh_stage", out var ms) && ms.ValueKind == JsonValueKind.Number)
                        r.MeshStage = ms.GetInt32();
                    if (p.TryGetProperty("mesh_stage_name", out var msn) && msn.ValueKind == JsonValueKind.String)
                        r.MeshStageName = msn.GetString();
                    if (p.TryGetProperty("mesh_cells", out var mc) && mc.ValueKind == JsonValueKind.Number)
                        r.MeshCells = mc.GetInt64();
                    if (p.TryGetProperty("mesh_stage_utc", out var msu) && msu.ValueKind == JsonValueKind.Object)
                    {
                        // Only entries that parse as UTC times are kept.
                        foreach (var prop in msu.EnumerateObject())
                            if (Utc(msu, prop.Name) is DateTime at) r.MeshStageUtc[prop.Name] = at;
                    }
                    // An ended run with no end time in job.json falls back to the last progress
                    // update.
                    if (!r.Live && r.Status != "none" && r.EndedUtc == null)
                        r.EndedUtc = Utc(p, "updated_utc");
                    r.Paused = p.TryGetProperty("paused", out var pa) && pa.ValueKind == JsonValueKind.True;
                    r.MeshKilled = p.TryGetProperty("mesh_killed", out var mk) && mk.ValueKind == JsonValueKind.True;
                    if (p.TryGetProperty("estimated_cells", out var ec) && ec.ValueKind == JsonValueKind.Number)
                        r.EstimatedCells = ec.GetInt64();
                    // Staleness is judged only for running runs; queued ones use DeskOff instead.
                    if (r.Status == "running" && p.TryGetProperty("updated_utc", out var up)
                        && DateTime.TryParse(up.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var updated))
                        r.ProgressStale = (DateTime.UtcNow - updated).TotalMinutes > 2.5;
                    // A stale run also tries to restart this PC's watcher.
                    if (r.ProgressStale) ReviveLocalWatcher();
                    // it, p and U must exist inside residuals. "t" fills non-numbers with 0, and
                    // the extra fields fill them with NaN so gaps do not plot as values.
                    if (p.TryGetProperty("residuals", out var res))
                    {
                        r.ResIt = Nums(res.GetProperty("it"));
                        r.ResP = Nums(res.GetProperty("p"));
                        r.ResU = Nums(res.GetProperty("U"));
                        if (res.TryGetProperty("t", out var rt))
                            r.ResT = rt.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0).ToList();
                        foreach (var name in new[] { "Ux", "Uy", "Uz", "k", "omega", "cont" })
                        {
                            if (res.TryGetProperty(name, out var more))
                                r.ResMore[name] = more.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToList();
                        }
                    }
                    // Only numeric entries are kept.
                    if (p.TryGetProperty("bands", out var bands) && bands.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in bands.EnumerateObject())
                            if (prop.Value.ValueKind == JsonValueKind.Number) r.Bands[prop.Name] = prop.Value.GetDouble();
                    }
                    if (p.TryGetProperty("drifts", out var drifts) && drifts.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in drifts.EnumerateObject())
                            if (prop.Value.ValueKind == JsonValueKind.Number) r.Drifts[prop.Name] = prop.Value.GetDouble();
                    }
                    if (p.TryGetProperty("stop_tol", out var stol) && stol.ValueKind == JsonValueKind.Number)
                        r.StopTol = stol.GetDouble();
                    // The window replaces the default of 200 used in the verdict wording.
                    if (p.TryGetProperty("window", out var win) && win.ValueKind == JsonValueKind.Number)
                        r.Window = win.GetInt32();
                    r.ResLow = p.TryGetProperty("residuals_low", out var rl) && rl.ValueKind == JsonValueKind.True;
                    r.ResFlat = p.TryGetProperty("residuals_flat", out var rf) && rf.ValueKind == JsonValueKind.True;
                    r.SolverDone = p.TryGetProperty("solver_done", out var sd) && sd.ValueKind == JsonValueKind.True;
                    // A solve that has reached its end is making its pictures.
                    if (r.Phase == "solving" && !r.IsMesh
                        && (r.SolverDone || !r.Transient && r.Total > 0 && r.Iteration >= r.Total || r.Fraction >= 1))
                        r.Phase = "pictures";
                    if (p.TryGetProperty("transient_stats", out var ts) && ts.ValueKind == JsonValueKind.Object)
                    {
                        // D returns null for a missing or non-numeric key, so each transient
                        // statistic is optional.
                        double? D(string k) => ts.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : null;
                        r.Dt = D("dt");
                        r.TPass = D("t_pass");
                        r.Passes = D("passes");
                        r.PassesTotal = D("passes_total");
                        r.AvgFrom = D("averaged_from");
                        r.TMean = D("mean");
                        r.TSe95 = D("se95");
                        r.PassesAveraged = D("passes_averaged");
                        // steps_total is read as a double and truncated to a whole number.
                        r.StepsTotal = D("steps_total") is double steps ? (long)steps : null;
                        // Without an in_startup flag, the start-up is assumed while no mean
                        // exists.
                        r.InStartup = ts.TryGetProperty("in_startup", out var ins) ? ins.ValueKind == JsonValueKind.True : !r.TMean.HasValue;
                        r.StartupEnd = D("startup_end");
                        // Clearing these hides the mean and its ± until averaging begins, so
                        // StopNowLine and TSePct return null.
                        if (r.InStartup)
                        {
                            r.TMean = null;
                            r.TSe95 = null;
                            r.AvgFrom = null;
                        }
                    }
                    // This auto_stop text is read for live runs; ReadConvergence overwrites it
                    // later from summary.json for ended ones.
                    if (p.TryGetProperty("auto_stop", out var ast) && ast.ValueKind == JsonValueKind.Object && ast.TryGetProperty("text", out var astText))
                    {
                        r.AutoStopText = astText.GetString();
                        r.AutoStopPlateau = ast.TryGetProperty("plateau", out var apl) && apl.ValueKind == JsonValueKind.True;
                    }
                    // A goal without "v" is skipped; one with "v" must also have "it", or the read
                    // stops here.
                    if (p.TryGetProperty("goal", out var goal) && goal.TryGetProperty("v", out var gv))
                    {
                        r.GoalName = goal.TryGetProperty("name", out var gn) && gn.ValueKind == JsonValueKind.String ? gn.GetString() : null;
                        r.GoalUnit = goal.TryGetProperty("unit", out var gu) && gu.ValueKind == JsonValueKind.String ? gu.GetString() : null;
                        r.GoalIt = Nums(goal.GetProperty("it"));
                        r.GoalV = Nums(gv);
                        if (goal.TryGetProperty("t", out var gt))
                            r.GoalT = gt.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 0).ToList();
                    }
                }
            }
            catch { }
            // Runs after progress.json so the iteration counts it shifts have already been read.
            ContinueOffset(r, folder);
            // The summary is read only for done and stopped runs.
            if (r.Status == "done" || r.Status == "stopped") r.ReadConvergence();
            // Only a top-level read of a queued run looks up its place in line.
            if (r.Status == "queued" && !nested) Queue(r);
            return r;
        }

        /// <summary>A steady run that continued earlier ones (restart_from, up to 12 back): counts its iterations on
        /// from theirs and gathers their residual and goal histories in the Prev lists, oldest first.</summary>
        private static void ContinueOffset(RunState r, string folder)
        {
            // Unlike Nums, non-numbers become NaN and a missing or non-array key gives an empty
            // list.
            static List<double> Series(JsonElement o, string k)
                => o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out var a) || a.ValueKind != JsonValueKind.Array
                    ? new List<double>()
                    : a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToList();

            // Transient and mesh-only jobs never add earlier iterations.
            if (r.Transient || r.IsMesh) return;
            try
            {
                int prev = 0;
                int? continues = null;
                string here = folder;
                var earlier = new List<(int It, List<double> ResIt, List<double> ResP, List<double> ResU, List<double> GoalIt, List<double> GoalV, Dictionary<string, List<double>> More)>();
                // Follows restart_from through at most 12 earlier runs, each named by a sibling
                // folder of the one before.
                for (int hop = 0; hop < 12; hop++)
                {
                    string from;
                    using (var job = JsonDocument.Parse(ReadShared(Path.Combine(here, "job.json"))))
                        from = job.RootElement.TryGetProperty("restart_from", out var rf) && rf.ValueKind == JsonValueKind.String ? rf.GetString() : null;
                    // The chain ends at a run that continued nothing, at a folder without
                    // progress.json, or at a transient run.
                    if (string.IsNullOrEmpty(from)) break;
                    string there = Path.Combine(Path.GetDirectoryName(here), from);
                    string pf = Path.Combine(there, "results", "progress.json");
                    if (!File.Exists(pf)) break;
                    using (var doc = JsonDocument.Parse(ReadShared(pf)))
                    {
                        var p = doc.RootElement;
                        if (p.TryGetProperty("transient", out var tr) && tr.ValueKind == JsonValueKind.True) break;
                        int it = p.GetProperty("iteration").GetInt32();
                        prev += it;
                        // A missing block stays a default element, which Series turns into an
                        // empty list.
                        var res = p.TryGetProperty("residuals", out var rs) ? rs : default;
                        var goal = p.TryGetProperty("goal", out var g) ? g : default;
                        var more = new Dictionary<string, List<double>>();
                        foreach (var name in new[] { "Ux", "Uy", "Uz", "k", "omega", "cont" })
                        {
                            var l = Series(res, name);
                            if (l.Count > 0) more[name] = l;
                        }
                        // earlier is filled nearest run first; it is reversed below.
                        earlier.Add((it, Series(res, "it"), Series(res, "p"), Series(res, "U"), Series(goal, "it"), Series(goal, "v"), more));
                    }
                    // Only the run this one directly continued gives ContinuesRun.
                    if (hop == 0)
                    {
                        // The number is taken from a folder name containing "· run N " followed by
                        // four digits and a dash; other names leave ContinuesRun null.
                        var m = Regex.Match(from, @"· run (\d+) \d{4}-");
                        if (m.Success) continues = int.Parse(m.Groups[1].Value);
                    }
                    here = there;
                }
                // No earlier iterations means nothing to shift.
                if (prev <= 0) return;
                r.PrevIt = prev;
                r.ContinuesRun = continues;
                // A run that has not started keeps iteration 0 and a total of 0 stays unknown, so
                // neither becomes the earlier runs' count alone.
                if (r.Iteration > 0) r.Iteration += prev;
                if (r.Total > 0) r.Total += prev;
                r.ResIt = r.ResIt.Select(x => x + prev).ToList();
                r.GoalIt = r.GoalIt.Select(x => x + prev).ToList();
                // Oldest first, so each run's history can be offset by the iterations of the runs
                // before it.
                earlier.Reverse();
                // Example: this run continued B (500 iterations), which continued A (300). Then
                // prev is 800, A keeps offset 0, B is shifted by 300, and this run's iteration 100
                // becomes 900.
                int offset = 0;
                foreach (var e in earlier)
                {
                    // Only as many samples as all three residual lists share are copied, so the
                    // Prev lists stay the same length.
                    int nRes = Math.Min(e.ResIt.Count, Math.Min(e.ResP.Count, e.ResU.Count));
                    int nGoal = Math.Min(e.GoalIt.Count, e.GoalV.Count);
                    for (int i = 0; i < nRes; i++)
                    {
                        r.PrevResIt.Add(e.ResIt[i] + offset);
                        r.PrevResP.Add(e.ResP[i]);
                        r.PrevResU.Add(e.ResU[i]);
                    }
                    // Every extra field gets one entry per copied sample, NaN where that run
                    // lacked it, so the lists line up with PrevResIt.
                    foreach (var name in new[] { "Ux", "Uy", "Uz", "k", "omega", "cont" })
                    {
                        if (!r.PrevResMore.TryGetValue(name, out var list))
                            r.PrevResMore[name] = list = new List<double>();
                        for (int i = 0; i < nRes; i++)
                            list.Add(e.More.TryGetValue(name, out var s) && i < s.Count ? s[i] : double.NaN);
                    }
                    // Goal samples are copied in pairs up to the shorter of the two lists.
                    for (int i = 0; i < nGoal; i++)
                    {
                        r.PrevGoalIt.Add(e.GoalIt[i] + offset);
                        r.PrevGoalV.Add(e.GoalV[i]);
                    }
                    offset += e.It;
                }
                // Removes extra fields that no earlier run had.
                foreach (var name in r.PrevResMore.Keys.ToList())
                    if (r.PrevResMore[name].All(double.IsNaN)) r.PrevResMore.Remove(name);
            }
            catch { }
        }

        /// <summary>A queued run's place in line among the jobs of the last 14 days (running ones first, then by
        /// creation), and what the first of them is doing.</summary>
        private static void Queue(RunState r)
        {
            try
            {
                var jobs = new List<(string Folder, string Status, string Created)>();
                // Each folder under Job.Root() is one job; a broken one is skipped by the inner
                // catch.
                foreach (var dir in Directory.GetDirectories(Job.Root()))
                {
                    try
                    {
                        string jf = Path.Combine(dir, "job.json");
                        // job.json files not written for 14 days are left out.
                        if (!File.Exists(jf) || File.GetLastWriteTimeUtc(jf) < DateTime.UtcNow.AddDays(-14)) continue;
                        using var doc = JsonDocument.Parse(ReadShared(jf));
                        string status = doc.RootElement.GetProperty("status").GetString();
                        // Counts queued jobs without a cancel file and running jobs.
                        if (status == "queued" && !File.Exists(Path.Combine(dir, "cancel")) || status == "running")
                            jobs.Add((dir, status, doc.RootElement.TryGetProperty("created_utc", out var cu) ? cu.GetString() : ""));
                    }
                    catch { }
                }
                // Running jobs come first, then by created_utc compared as text; a missing time is
                // an empty string and sorts ahead of any time.
                var order = jobs.OrderBy(x => x.Status == "running" ? 0 : 1).ThenBy(x => x.Created, StringComparer.Ordinal).ToList();
                // Full paths are compared case-insensitively so the same folder found by another
                // spelling still matches.
                int at = order.FindIndex(x => string.Equals(Path.GetFullPath(x.Folder), Path.GetFullPath(r.Folder), StringComparison.OrdinalIgnoreCase));
                // A run not in the list keeps QueuePos 0.
                if (at < 0) return;
                r.QueuePos = at + 1;
                // The text only names the first job in order, not the one directly ahead.
                if (at > 0)
                {
                    var first = order[0];
                    r.AheadName = Path.GetFileName(first.Folder);
                    // The nested read keeps it from queuing the job ahead in turn.
                    var a = Read(first.Folder, true);
                    // A transient solve shows simulated time, a steady one its iterations, and
                    // other running phases a short label.
                    r.AheadDetail = a.Status == "running" && a.Phase == "solving" && a.Transient && a.EndTime > 0
                        ? Fmt.Sig4(a.SimTime) + " of " + Fmt.Sig4(a.EndTime) + " s simulated" + (a.EtaS is double te ? ", ~" + Minutes(te) + " left" : "")
                        : a.Status == "running" && a.Phase == "solving" && a.Total > 0
                        ? "iteration " + Fmt.F(a.Iteration, "N0") + "/" + Fmt.F(a.Total, "N0") + (a.EtaS is double se ? ", " + a.EtaWords(se) : "")
                        : a.Status != "running" ? "queued"
                        : a.Phase == "pictures" ? "preparing the results (3D data, numbers, pictures)"
                        : a.Phase ?? "starting";
                }
            }
            catch { }
        }

        // When a restart of this PC's watcher was last tried: at most one every two minutes.
        private static DateTime reviveTried = DateTime.MinValue;

        /// <summary>
        /// Tries a restart and returns the words for runs on this PC.
        /// </summary>
        public static string ReviveAndSay()
        {
            ReviveLocalWatcher();
            return HereText;
        }

        /// <summary>Restarts the watcher when its heartbeat is this PC's (or there is none).</summary>
        private static void ReviveLocalWatcher()
        {
            try
            {
                // At most one try every two minutes, counted from the last try.
                if ((DateTime.UtcNow - reviveTried).TotalMinutes < 2) return;
                string machine = null;
                string hb = Job.HeartbeatFile();
                if (File.Exists(hb))
                {
                    using var doc = JsonDocument.Parse(ReadShared(hb));
                    if (doc.RootElement.TryGetProperty("machine", out var m)) machine = m.GetString();
                }
                // A heartbeat from another machine means the watcher runs there, so nothing is
                // restarted here.
                if (machine != null && !string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;
                // The time is stored before the restart call, so a call that throws still waits
                // out the two minutes.
                reviveTried = DateTime.UtcNow;
                SoloRun.NoWatcherTask();
            }
            catch (Exception e)
            {
                // A failed restart is only logged; the caller goes on.
                Log.Write("watcher restart: " + e.Message);
            }
        }

        /// <summary>Whether the simulations run on this PC: no heartbeat, or one from this machine.</summary>
        public static bool SolvesHere()
        {
            try
            {
                string hb = Job.HeartbeatFile();
                // No heartbeat file, or one without a machine name, counts as solving here.
                if (!File.Exists(hb)) return true;
                using var doc = JsonDocument.Parse(ReadShared(hb));
                // A machine name matching this PC, ignoring case, also counts as here.
                return !doc.RootElement.TryGetProperty("machine", out var m) || string.Equals(m.GetString(), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// The job named in the heartbeat is discarded.
        /// </summary>
        private static bool WatcherAlive(out string state) => WatcherAlive(out state, out _);

        /// <summary>
        /// Returns the heartbeat's freshness and its state together.
        /// </summary>
        public static (bool, string) Watcher() => (WatcherAlive(out var state), state);

        /// <summary>Whether the watcher's heartbeat is under two minutes old, with its state and current job.</summary>
        private static bool WatcherAlive(out string state, out string job)
        {
            // Both outputs are null unless the heartbeat is read.
            state = null;
            job = null;
            try
            {
                string hb = Job.HeartbeatFile();
                if (!File.Exists(hb)) return false;
                using var doc = JsonDocument.Parse(ReadShared(hb));
                // state and updated_utc must be present; a missing one or a bad time ends in
                // false, with state possibly already set.
                state = doc.RootElement.GetProperty("state").GetString();
                if (doc.RootElement.TryGetProperty("job", out var j) && j.ValueKind == JsonValueKind.String)
                    job = j.GetString();
                var updated = DateTime.Parse(doc.RootElement.GetProperty("updated_utc").GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                // Fresh means updated less than two minutes ago.
                return (DateTime.UtcNow - updated).TotalMinutes < 2;
            }
            catch { return false; }
        }

        /// <summary>The stop question's words for a steady run still in its start-up; null past it.</summary>
        private static string StartupWarning(RunState r)
        {
            // Only a steady solve still below MinIt gets this warning; other states fall back to
            // the plain question.
            if (r.Transient || r.Phase != "solving" || r.Iteration >= MinIt) return null;
            string trend = "";
            if (r.GoalV.Count >= 12)
            {
                // Compares the mean of the last quarter with the quarter before it. With 40
                // values, q is 10: values 20 to 29 against 30 to 39.
                int q = r.GoalV.Count / 4;
                double before = r.GoalV.Skip(r.GoalV.Count - 2 * q).Take(q).Average();
                double now = r.GoalV.Skip(r.GoalV.Count - q).Average();
                // Δp is named in words here because GoalLabel passes it through unchanged.
                string label = r.GoalName == "Δp" ? "The pressure drop"
                    : r.GoalLabel is string g ? char.ToUpper(g[0]) + g.Substring(1) : "The result";
                // A change of more than 3 % of the latest mean is called steep; a near-zero mean
                // gives no trend sentence.
                if (Math.Abs(now) > 1e-12 && Math.Abs(now - before) / Math.Abs(now) > TrendsBand)
                    trend = $" {label} still {(now > before ? "rises" : "falls")} steeply.";
            }
            // The iteration is worded through SoloOneSource.ItOf with the total.
            return $"Iteration {SoloOneSource.ItOf(r.Iteration, r.Total)}: the run is still in its start-up (judged from iteration {MinIt} on).{trend} Stopping now gives a rough value, not one to report. Stop anyway?";
        }
    }
}
