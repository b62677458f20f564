using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>
    /// A run's results kept in the project. A finished run's small files are copied into the
    /// project's home with the rest of the work, under <b>runs</b>, and opening it shows its results
    /// and pictures and the quality check and the report when the PC that solved it is not at hand.
    ///
    /// <para><b>Kept, when the run finishes</b> (<see cref="Keep"/>). The small files are put into
    /// the project as the run finishes, from the PC that still has them. The 3D data, the mesh view
    /// and the surface pressure table are left on the PC that made them.</para>
    ///
    /// <para><b>When it is not on this PC</b> (<see cref="Fallback"/>). The copy is used only when
    /// the run's own files are not on this PC. Anything that needs the case or the solver again is
    /// refused, each saying that the run's own files are not on this PC and that Run again is.</para>
    ///
    /// <para><b>None of it can take the save away.</b> The copying is best effort returning null,
    /// and the 2 MB file cap and the 4 MB total give up and leave a run's large files behind rather
    /// than grow the project.</para>
    /// </summary>
    public static class SoloRunCopies
    {
        /// <summary>No copied file above this.</summary>
        public const long MaxFileBytes = 2 * 1024 * 1024;
        /// <summary>The most one run may add to the project file.</summary>
        public const long MaxCopyBytes = 4 * 1024 * 1024;

        public const string RunsFolder = "runs";
        /// <summary>The study's own settings, kept beside the run when done from its <c>.study.json</c> file.</summary>
        public const string StudyFile = "study.json";
        /// <summary>
        /// Only this file's presence makes a folder a copy (IsCopy). Keep writes it after the other
        /// files but before summary.json, so a folder can be a copy while still lacking the summary
        /// that Fallback and Relative require.
        /// </summary>
        const string MarkFile = "copied-results.json";

        /// <summary>
        /// What was taken off the model's run list, by run: one key per run, kept with the part.
        /// </summary>
        public const string OffSet = "Solo.RunsOff";
        public const string RunAgainText = "Run again";
        /// <summary>
        /// When nothing is assigned, Run again does nothing.
        /// </summary>
        public static Action<PartDocument> RunAgain;

        /// <summary>Whether the folder is a project copy of a run (it holds the copy's mark).</summary>
        public static bool IsCopy(string folder)
        {
            // An empty path, or one that cannot be checked, is not a copy.
            try { return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, MarkFile)); }
            catch { return false; }
        }

        /// <summary>
        /// The paths under the project home; <b>null</b> when the home is not known.
        /// </summary>
        static string Root(PartDocument doc)
        {
            // Null here makes every copy path null, so nothing is copied or used.
            try { var f = SoloProject.FolderOf(doc?.Part); return string.IsNullOrEmpty(f) ? null : Path.Combine(f, RunsFolder); }
            catch { return null; }
        }

        public static string CopyOf(PartDocument doc, string studyDir, string runFolder)
        {
            var root = Root(doc);
            if (root == null || string.IsNullOrEmpty(studyDir) || string.IsNullOrEmpty(runFolder)) return null;
            // Only the run folder's last name is kept. The trailing separator is trimmed so
            // GetFileName does not return "". For example, "...\Study 1\Run 3\" becomes
            // runs\<studyDir>\Run 3.
            var folder = Path.GetFileName(runFolder.TrimEnd('\\', '/'));
            return Path.Combine(root, studyDir, folder);
        }

        /// <summary>
        /// Takes a run's place, when the run behind it is not on this PC. Absence of a place or of a
        /// copy changes nothing.
        /// </summary>
        public static RunInfo Fallback(PartDocument doc, RunInfo r, string studyDir)
        {
            try
            {
                // A missing study, a missing run folder, or a run that is already a copy leaves r
                // as it is.
                if (r == null || studyDir == null || string.IsNullOrEmpty(r.RunFolder) || IsCopy(r.RunFolder)) return r;
                var copy = CopyOf(doc, studyDir, r.RunFolder);
                // A copy counts as kept only once its summary.json is there. Keep copies that file
                // last, so a copy that was cut short is not used in place of the run.
                bool kept = copy != null && File.Exists(Path.Combine(copy, "summary.json"));
                // When the job folder and the run folder are the same place, the job check reuses
                // the run check instead of reading job.json.
                bool homeIsSide = !string.IsNullOrEmpty(r.JobFolder)
                    && string.Equals(Full(r.JobFolder), Full(r.RunFolder), StringComparison.OrdinalIgnoreCase);
                bool runFolder = Directory.Exists(r.RunFolder);
                bool jobFolder = !string.IsNullOrEmpty(r.JobFolder) && Directory.Exists(r.JobFolder);
                // When a kept copy exists, the run's own run.json is paired with the copy's.
                // Without one, it is checked against this RunInfo's job and submit time.
                bool runIsThis = runFolder && ThisRun(r, kept ? copy : null);
                bool jobIsThis = jobFolder && (homeIsSide ? runIsThis : ThisJob(r.JobFolder, kept ? copy : null));

                // a folder at this run's place that holds another run's files is not this run:
                // say so plainly, once, with the folder
                if ((runFolder && !runIsThis) || (jobFolder && !jobIsThis))
                    Once("another set's folder at this run's place is not this run: " + (runFolder && !runIsThis ? r.RunFolder : r.JobFolder));
                // Without a kept copy, only folders that hold another run are swapped for the
                // copy's place, even though nothing may exist there yet. A run's own missing
                // folders are left as they are.
                if (!kept)
                {
                    // no kept results: another run's folder still gives way to the copy's place
                    if (copy != null && runFolder && !runIsThis) r.RunFolder = copy;
                    if (copy != null && jobFolder && !jobIsThis) r.JobFolder = copy;
                    return r;
                }
                // With a kept copy, a missing run folder or one holding another run is replaced.
                // The RunInfo is changed in place, and the same object is returned.
                if (!runIsThis) r.RunFolder = copy;
                // An empty job folder also points at the copy, so steps that read the job find the
                // copy's files.
                if (!jobIsThis || string.IsNullOrEmpty(r.JobFolder)) r.JobFolder = copy;
            }
            catch { }
            // An exception partway through can return r with only RunFolder already changed.
            return r;
        }

        static void Once(string line)
        {
            // Each distinct line is written to the log once while the program runs.
            lock (said) if (!said.Add(line)) return;
            Log.Write("results copy: " + line);
        }

        static string Full(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');

        /// <summary>The last part of a job folder's path, by which two runs' jobs are paired.</summary>
        internal static string JobName(string p) => Path.GetFileName((p ?? "").TrimEnd('\\', '/'));

        /// <summary>
        /// The same check asks about the same pair of files again and again, re-reading both files'
        /// JSON each: so the answer is kept, keyed by both paths with their modified times, which
        /// covers each change to either file, and by what else the check depends on.
        /// </summary>
        static bool Cached(string a, string b, Func<bool> check, string extra = null)
        {
            // With no second file, its part of the key is 0. A rewrite of either file changes its
            // ticks and so misses the cache.
            string key = a + "|" + File.GetLastWriteTimeUtc(a).Ticks + "|" + b + "|" + (b == null ? 0 : File.GetLastWriteTimeUtc(b).Ticks) + "|" + extra;
            // The check runs outside the lock, so two threads may compute the same key at once.
            // Both store the same answer.
            lock (same) if (same.TryGetValue(key, out bool v)) return v;
            bool r = check();
            lock (same)
            {
                // Past 2000 answers the whole cache is dropped at once, which keeps its size
                // bounded at the cost of re-reading files.
                if (same.Count > 2000) same.Clear();
                same[key] = r;
            }
            return r;
        }

        /// <summary>
        /// The run is the same one the copy keeps, not another run at the same place. With a copy,
        /// the run's own <c>run.json</c> is paired with the copy's by <b>job</b> and by <b>submit
        /// time</b>; a copy without a <c>run.json</c> is trusted. Without a copy, the run's
        /// <c>run.json</c> must name the same job folder and a submit time within 120 seconds of the
        /// run's. Trusted, when the file cannot be read.
        /// </summary>
        static bool ThisRun(RunInfo r, string copy)
        {
            string home = Path.Combine(r.RunFolder, "run.json");
            if (copy != null)
            {
                var stamp = Path.Combine(copy, "run.json");
                // A copy with no run.json passes. A copy with one fails when the run's own
                // run.json is missing.
                return File.Exists(stamp)
                    ? File.Exists(home) && Cached(home, stamp, () => SameRun(r.RunFolder, copy))
                    : true;
            }
            // A run folder without run.json cannot be told apart from this run, so it passes.
            if (!File.Exists(home)) return true;
            return Cached(home, null, () =>
            {
                try
                {
                    var j = JsonNode.Parse(File.ReadAllText(home));
                    // Job names are compared only when the run has a job folder apart from its run
                    // folder. A null JobFolder falls back to RunFolder and skips the comparison.
                    if (!string.Equals(Full(r.JobFolder ?? r.RunFolder), Full(r.RunFolder), StringComparison.OrdinalIgnoreCase))
                    {
                        // two runs on this PC can keep the same job folder name (Study 1\Run 1 and
                        // Study 2\Run 1 are both L1_001) - say whether the same one wrote this run
                        if (!string.IsNullOrEmpty((string)j?["job_folder"]) && !string.IsNullOrEmpty(r.JobFolder)
                            && !string.Equals(JobName((string)j["job_folder"]), JobName(r.JobFolder), StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                    var a = Utc((string)j?["submitted_utc"]);
                    var b = Utc(r.Submitted);
                    // Submit times pass within 120 seconds either way. For example, 10:00:00
                    // against 10:01:59 is 119 s and passes, while 10:02:01 is 121 s and does not.
                    // A time that is missing or cannot be parsed passes.
                    return a == null || b == null || Math.Abs((a.Value - b.Value).TotalSeconds) <= 120;
                }
                catch { return true; } // unreadable: pairing is not proven otherwise, and the old rule stands
            }, (r.JobFolder ?? "") + "|" + r.Submitted);
        }

        static bool ThisJob(string job, string copy)
        {
            if (copy == null) return true;
            string mine = Path.Combine(job, "job.json"), theirs = Path.Combine(copy, "job.json");
            // A copy without job.json gives nothing to compare against and passes. If the copy has
            // one and the job folder does not, the job folder fails.
            if (!File.Exists(theirs)) return true;
            if (!File.Exists(mine)) return false;
            // reads two files per helper call, and the helper runs for every run row of a screen
            return Cached(mine, theirs, () =>
            {
                try
                {
                    DateTime? a = Utc((string)JsonNode.Parse(File.ReadAllText(mine))?["created_utc"]),
                              b = Utc((string)JsonNode.Parse(File.ReadAllText(theirs))?["created_utc"]);
                    // Creation times must be equal exactly, with no tolerance as in ThisRun. A
                    // missing or unparsable time passes.
                    return a == null || b == null || a == b;
                }
                catch { return true; } // cannot be read: the job number itself is all there is to go by
            });
        }

        /// <summary>
        /// A time with no zone is taken as UTC, and one with an offset is converted to UTC. Text
        /// that does not parse gives null, which every caller lets pass.
        /// </summary>
        static DateTime? Utc(string s)
            => DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTime?)null;

        /// <summary>
        /// The copy's path, relative to the project home, for links and the history's portable paths -
        /// null when the project is not known or no copy exists.
        /// </summary>
        public static string Relative(PartDocument doc, string studyDir, string runFolder)
        {
            try
            {
                string c = CopyOf(doc, studyDir, runFolder);
                if (c == null || !File.Exists(Path.Combine(c, "summary.json"))) return null;
                // The path is taken from the project folder, one level above runs, so it begins
                // with runs\.
                return Path.GetRelativePath(Path.GetDirectoryName(Root(doc)), c);
            }
            catch { return null; }
        }

        /// <summary>
        /// The small files that are copied: the top-level files first, then the data, then the
        /// pictures, smallest first within each, as long as they fit under the budget.
        /// </summary>
        public static List<string> Copied(string runFolder, long budget = MaxCopyBytes)
        {
            // Top-level files rank 0, other folders 1, and pictures 2.
            int Rank(string rel)
            {
                if (rel.StartsWith("pictures", StringComparison.OrdinalIgnoreCase)) return 2;
                // Relative paths use backslashes here, so any separator means the file is in a
                // subfolder.
                return rel.Contains('\\') ? 1 : 0;
            }
            var all = new List<string>();
            if (string.IsNullOrEmpty(runFolder) || !Directory.Exists(runFolder)) return all;
            foreach (var file in Directory.GetFiles(runFolder, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(runFolder, file);
                // WhyKept is the only rule for what may be copied. The LeftOut table is not
                // consulted here.
                if (WhyKept(rel) == null) continue;
                long len; try { len = new FileInfo(file).Length; } catch { continue; }
                // Files over 2 MB are dropped before the budget is considered, so they never count
                // toward the 4 MB.
                if (len <= MaxFileBytes) all.Add(rel);
            }
            long spent = 0; var kept = new List<string>();
            // Smaller ranks come first: top-level files, then other folders, then pictures, each
            // smallest first. The fill is greedy. A file that does not fit is skipped while later,
            // smaller ones can still fit: with 3.5 MB spent of 4, a 0.8 MB file is passed over and
            // a later 0.3 MB one is taken.
            foreach (var rel in all.OrderBy(Rank).ThenBy(x => new FileInfo(Path.Combine(runFolder, x)).Length))
            {
                long len = new FileInfo(Path.Combine(runFolder, rel)).Length;
                if (spent + len <= budget) { spent += len; kept.Add(rel); }
            }
            return kept;
        }

        /// <summary>
        /// The setting screen's file beside a job folder, when 5 Run made one: next to it, named the
        /// folder's name plus <c>.study.json</c>.
        /// </summary>
        public static string JobStudyFile(string jobFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(jobFolder)) return null;
                // The trailing separator is trimmed so the name follows the folder. For example,
                // ...\L1_001\ gives ...\L1_001.study.json.
                string f = Full(jobFolder) + ".study.json";
                return File.Exists(f) ? f : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Why a file would be in the project copy, and what reads it there - null when the file is
        /// not copied. The one list behind the copy itself.
        /// </summary>
        public static string WhyKept(string rel)
        {
            // Forward slashes are made backslashes first, so both separators match. Null becomes
            // "", which matches nothing and returns null.
            rel = (rel ?? "").Replace('/', '\\');
            string name = Path.GetFileName(rel), folder = Path.GetDirectoryName(rel) ?? "";
            if (folder.Length == 0)
                switch (name.ToLowerInvariant())
                {
                    case "summary.json": return "the numbers and the verdict (the tree's row, 6 Post-processing, Compare, the report)";
                    case "job.json": return "the run as sent: its status and clock, the mesh it ran on, its settings (the tree's row, the run window, the report)";
                    case "run.json": return "which run it is: study, number, level, job (the same-run check, a run found again)";
                    case "solo-run.json": return "the run's fingerprints (\"on an earlier version of the part\")";
                    case "results.html": return "the results page a person opens";
                    case "quality.html": return "6 Post-processing's Check page";
                    case "read me.txt": return "what the folder holds, for a person";
                    case "measurements.json": return "the run's measured values (Measure, Compare, the report)";
                }
            // Only .png files directly under pictures are copied. Nested folders under pictures do
            // not match.
            if (folder.Equals("pictures", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return "the report's figures and the results page's pictures";
            if (folder.Equals("data", StringComparison.OrdinalIgnoreCase))
                switch (name.ToLowerInvariant())
                {
                    case "force coefficients per iteration.dat": return "the report's convergence chart (Cd per iteration)";
                    case "forces per iteration.dat": return "Compare's band for Cd";
                    case "quality.json": return "6 Post-processing's Check and the run window's line on its own mesh";
                    case "mesh report.json": return "the mesh's cell count (the tree's row, the run window)";
                    case "progress.json": return "the run's iterations, its start-up and why it stopped (the tree's row, the run window, its chart)";
                    case "job.json": return "the job as the runner wrote it beside its results (the fluid when the top job.json lacks it: a liquid's units; the report)";
                }
            return null;
        }

        /// <summary>
        /// A results file of a run folder: under its <c>results</c> folder, or where a project copy
        /// keeps it.
        /// </summary>
        public static string Res(string folder, string name)
        {
            // A folder that is not a copy, including null, reads from its results subfolder.
            if (!IsCopy(folder)) return Path.Combine(folder ?? "", "results", name);
            switch (name.ToLowerInvariant())
            {
                case "summary.json": return Path.Combine(folder, "summary.json");
                // The copy keeps the mesh report under a different name than the results folder
                // does. Every other name maps straight into data.
                case "mesh_report.json": return Path.Combine(folder, "data", "Mesh report.json");
                default: return Path.Combine(folder, "data", name);
            }
        }

        /// <summary>
        /// The mesh report of the job a run was meshed by: the copy's own when the job folder is a
        /// copy, else the mesh job's beside the job folder.
        /// </summary>
        public static string MeshReportOf(string jobFolder, string meshJob)
        {
            if (IsCopy(jobFolder)) return Path.Combine(jobFolder, "data", "Mesh report.json");
            // The mesh job is a sibling of the job folder. For example, job D:\jobs\L1_001 with
            // mesh job M1 gives D:\jobs\M1\results\mesh_report.json.
            return Path.Combine(Path.GetDirectoryName((jobFolder ?? "").TrimEnd('\\', '/')) ?? "", meshJob ?? "", "results", "mesh_report.json");
        }

        static readonly HashSet<string> said = new();
        static readonly Dictionary<string, bool> same = new(StringComparer.OrdinalIgnoreCase);
        static readonly string[] Axes = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };

        /// <summary>
        /// Copies a finished run's small results into the part's results folder; <paramref name="made"/>
        /// is set when files were written, the copy being new or completed from its job.
        /// </summary>
        public static string Keep(PartDocument doc, RunInfo r, string studyDir)
            => Keep(doc, r, studyDir, out _);

        public static string Keep(PartDocument doc, RunInfo r, string studyDir, out bool made)
        {
            made = false;
            try
            {
                // A copy is never copied again. A run without its own folder on this PC has
                // nothing to keep.
                if (r == null || string.IsNullOrEmpty(r.RunFolder) || !Directory.Exists(r.RunFolder) || IsCopy(r.RunFolder))
                    return null;
                string src = Path.Combine(r.RunFolder, "summary.json");
                // A run with no summary.json has not finished, and nothing is copied.
                if (!File.Exists(src)) return null;
                string dst = CopyOf(doc, studyDir, r.RunFolder);
                if (dst == null) return null;
                if (Directory.Exists(dst))
                {
                    // the copy at this place is of another run: the copy stays as it was
                    if (!SameRun(r.RunFolder, dst)) { Once(dst + " holds another run; nothing copied"); return null; }
                    // already a copy of this run: refresh it only when finished again
                    var old = File.Exists(Path.Combine(dst, "summary.json")) ? File.GetLastWriteTimeUtc(Path.Combine(dst, "summary.json")) : DateTime.MinValue;
                    // The copy is redone in full only when the run's summary is newer than the
                    // copy's. Otherwise it is only topped up.
                    if (File.Exists(Path.Combine(dst, "summary.json")) && old >= File.GetLastWriteTimeUtc(src))
                    {
                        // a copy made without the run's progress is completed from its job
                        if (!File.Exists(Path.Combine(dst, "data", "progress.json"))
                            && JobSide(r, dst, MaxCopyBytes - Size(dst)) > 0) { made = true; Log.Write($"results copy: completed {dst} from its job"); }
                        Views(r.RunFolder, dst); // the tree root's view files can come later too
                        return dst;
                    }
                }
                Directory.CreateDirectory(dst);
                long left = MaxCopyBytes;
                // Job-side files come out of the budget first. For example, 1.5 MB from the job
                // leaves 2.5 MB for the run's own files.
                left -= JobSide(r, dst, left);
                var files = Copied(r.RunFolder, left);
                // summary.json is held back here because it is written last. It is copied
                // regardless of the budget.
                foreach (var rel in files.Where(x => !x.Equals("summary.json", StringComparison.OrdinalIgnoreCase)))
                {
                    var to = Path.Combine(dst, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // A redone copy overwrites files of the same name. Files of an earlier copy
                    // that are not in this list stay.
                    File.Copy(Path.Combine(r.RunFolder, rel), to, true);
                }
                // left behind is reported in the log, not silently dropped
                var skipped = Directory.GetFiles(r.RunFolder, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(r.RunFolder, f))
                    .Where(x => WhyKept(x) != null && !files.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
                // the mark that makes the folder a copy, with the run's own story for a person
                File.WriteAllText(Path.Combine(dst, MarkFile), new JsonObject
                {
                    ["from"] = r.RunFolder, ["job"] = r.JobFolder,
                    ["copied_utc"] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture),
                    ["rule"] = $"the files read from a copy, each up to {MaxFileBytes / (1024 * 1024)} MB, {MaxCopyBytes / (1024 * 1024)} MB in all; not the 3D data, the mesh view, the surface pressure table, the run log",
                    ["left_out_over_the_limit"] = skipped.Count == 0 ? null : new JsonArray(skipped.Select(x => (JsonNode)x).ToArray()),
                }.ToJsonString());
                // last, so an interrupted copy leaves the old summary and the next pass completes it
                File.Copy(src, Path.Combine(dst, "summary.json"), true);
                // The view files sit outside the copy folder and do not count toward the budget.
                Views(r.RunFolder, dst);
                made = true;
                Log.Write($"results copy: {files.Count + 1} files of {Path.GetFileName(r.RunFolder)} into {dst}"
                    + (skipped.Count > 0 ? $"; over {MaxCopyBytes / (1024 * 1024)} MB, left out: {string.Join(", ", skipped)}" : ""));
                return dst;
            }
            catch (Exception e) { Log.Write("results copy: " + e.Message); return null; }
        }

        static long Size(string dir)
        {
            try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
            catch { return 0; }
        }

        /// <summary>
        /// The job folder's small files the copy needs beside the run's own: the progress ledger the
        /// chart reads, the mesh job's report when the run has none of its own, the study's settings
        /// and <c>solo_up.json</c> - each within the file cap and the budget. Returns the bytes copied.
        /// </summary>
        static long JobSide(RunInfo r, string dst, long budget)
        {
            long done = 0;
            void Put(string src, string to)
            {
                try
                {
                    if (src == null || !File.Exists(src)) return;
                    long len = new FileInfo(src).Length;
                    // A file over the cap or the budget is logged once and skipped. Later, smaller
                    // files may still be copied.
                    if (len > MaxFileBytes || done + len > budget) { Once(to + ": over the limit, not copied"); return; }
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(src, to, true);
                    done += len;
                }
                catch (Exception e) { Log.Write("results copy: " + e.Message); }
            }

            if (string.IsNullOrEmpty(r.JobFolder) || !Directory.Exists(r.JobFolder)) return done;
            Put(Path.Combine(r.JobFolder, "results", "progress.json"), Path.Combine(dst, "data", "progress.json"));
            // The mesh job's report is fetched only when the run folder has none of its own.
            if (!File.Exists(Path.Combine(r.RunFolder, "data", "Mesh report.json")))
                try
                {
                    var meshJob = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(r.JobFolder, "job.json")))?["mesh_job"];
                    if (!string.IsNullOrEmpty(meshJob))
                        Put(MeshReportOf(r.JobFolder, meshJob), Path.Combine(dst, "data", "Mesh report.json"));
                }
                catch { }
            // Each name is copied only when a file of that name sits in the job folder.
            foreach (var d in new[] { "unsteady", "converged" })
            {
                string s = Path.Combine(r.JobFolder, d), t = Path.Combine(dst, d);
                Put(s, t);
            }
            Put(JobStudyFile(r.JobFolder), Path.Combine(dst, StudyFile));
            Put(Path.Combine(r.JobFolder, "solo_up.json"), Path.Combine(dst, "solo_up.json"));
            return done;
        }

        /// <summary>
        /// The tree root's view and measurement files beside the run folder, copied beside the copy
        /// when they are newer there, so the copy has them when this PC opens it.
        /// </summary>
        static void Views(string runFolder, string dst)
        {
            foreach (var name in new[] { "Calsavel views.json", "Calsavel measurements.json" })
                try
                {
                    // Both files live one level up, beside the run folder and beside the copy
                    // folder.
                    string from = Path.Combine(Path.GetDirectoryName(runFolder), name),
                           to = Path.Combine(Path.GetDirectoryName(dst), name);
                    // The copy is taken only when it is at most 2 MB and newer than the one beside
                    // the copy. Newer edits there are not overwritten.
                    if (File.Exists(from) && new FileInfo(from).Length <= MaxFileBytes
                        && (!File.Exists(to) || File.GetLastWriteTimeUtc(to) < File.GetLastWriteTimeUtc(from)))
                        File.Copy(from, to, true);
                }
                catch (Exception e) { Log.Write("results copy, views: " + e.Message); }
        }

        /// <summary>
        /// Whether the copy folder <paramref name="b"/> keeps the run of folder <paramref name="a"/>:
        /// both <c>run.json</c>s name the same job and the same submit time. A copy folder without a
        /// <c>run.json</c> passes only when it is empty; a file that cannot be read does not pass.
        /// </summary>
        internal static bool SameRun(string a, string b)
        {
            string Job(JsonNode r) => Path.GetFileName(((string)r?["job_folder"] ?? "").TrimEnd('\\', '/'));
            try
            {
                // A missing or unreadable run.json on the run's side throws and so fails the
                // check.
                var new_ = JsonNode.Parse(File.ReadAllText(Path.Combine(a, "run.json")));
                string copyFile = Path.Combine(b, "run.json");
                // A copy folder with no run.json passes only when it is empty, as it is just after
                // Keep creates it.
                if (!File.Exists(copyFile))
                    return !Directory.EnumerateFileSystemEntries(b).Any();
                var old = JsonNode.Parse(File.ReadAllText(copyFile));
                // The submit times are compared as exact strings, not parsed or given ThisRun's
                // 120-second tolerance. The job is compared by its last path part only and
                // case-sensitively.
                return Job(new_) == Job(old) && (string)new_?["submitted_utc"] == (string)old?["submitted_utc"];
            }
            catch { return false; }
        }

        public static string NeedsCaseLine(string what)
            => what + " needs this run's solver files, which are not on this PC.";

        /// <summary>
        /// Stops a step that needs the case when the run's job folder is a project copy. The refusal
        /// is a stop, not a question, and says where the case is and that Run again is. <c>true</c>
        /// when the step must not run.
        /// </summary>
        public static bool RefusedFromCopy(PartDocument doc, string jobFolder, string what)
        {
            // Only a copy is refused. Missing or other folders are left to the step itself.
            if (!IsCopy(jobFolder)) return false;
            Log.Write($"refused from a copy: {what} ({jobFolder})");
            Ui.Refuse(what, new SoloRefusal.Short
            {
                Line = NeedsCaseLine(what),
                FixText = RunAgainText,
                Fix = () => { try { RunAgain?.Invoke(doc); } catch (Exception e) { Log.Write("run again: " + e.Message); } },
                Why = what + " works on the run's own case (its mesh and its last flow), which stays on the PC that solved it. This project holds the run's small results only (the numbers, the verdict, the pictures):\n" + jobFolder
                    + "\n\nRun again opens 5 Run for a new run of this study.",
            }, null);
            return true;
        }

        /// <summary>The run's place on the part's own list: the study's folder and the run's.</summary>
        static string OffKey(string studyDir, string runFolder)
            => studyDir + "\\" + Path.GetFileName((runFolder ?? "").TrimEnd('\\', '/'));

        /// <summary>
        /// Takes a run off this model's own list (see <see cref="OffSet"/>). The job folder and the
        /// copies are <b>not deleted</b>.
        /// </summary>
        public static void TakenOff(IPartModel part, string studyDir, string runFolder)
        {
            try
            {
                if (part == null || string.IsNullOrEmpty(studyDir) || string.IsNullOrEmpty(runFolder)) return;
                // The stored dictionary is copied before it is changed, and the whole set is
                // written back.
                var bag = part.Attributes("", OffSet) is { } old ? new Dictionary<string, string>(old) : new();
                // Taking the same run off again only replaces its time.
                bag[OffKey(studyDir, runFolder)] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
                part.SetAttributes("", OffSet, bag, null);
            }
            catch (Exception e) { Log.Write("run taken off: " + e.Message); }
        }

        public static bool IsTakenOff(IPartModel part, string studyDir, string runFolder)
        {
            try { return part?.Attributes("", OffSet) is { } bag && bag.ContainsKey(OffKey(studyDir, runFolder)); }
            catch { return false; }
        }

        /// <summary>
        /// The copy that stands in for its run: the run's own folder when it is one, or the copy at
        /// its place in the project.
        /// </summary>
        public static string ExistingCopy(PartDocument doc, string studyDir, RunInfo r)
        {
            try
            {
                if (r == null || string.IsNullOrEmpty(r.RunFolder)) return null;
                // A run whose folder is already a copy is its own copy.
                if (IsCopy(r.RunFolder)) return r.RunFolder;
                string c = CopyOf(doc, studyDir, r.RunFolder);
                // Unlike Fallback and Relative, this does not require summary.json, so a copy cut
                // short is still returned.
                return c != null && Directory.Exists(c) && IsCopy(c) ? c : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The project's studies, set up again from the runs they hold when this part has none:
        /// each study is put back from its newest run's own settings file (<c>StudyIO.ApplyAsync</c>).
        /// Returns the line to show, or null when nothing was set up.
        /// </summary>
        public static async Task<string> SetUpAgainAsync(StepPartModel part)
        {
            try
            {
                var doc = part.Doc;
                // The studies are set up again only when the part has none and the project is not
                // an existing one.
                if (Studies.HasAny(doc) || (SoloProject.Of(part)?.Existing ?? false)) return null;
                string root = Studies.ResultsRoot(doc);
                // The results root must carry the part marker, so folders not made for this part
                // are not read as studies.
                if (!Directory.Exists(root) || !File.Exists(Path.Combine(root, ".calsavel-part.json"))) return null;
                var done = new List<string>();
                foreach (var sd in Directory.GetDirectories(root))
                {
                    // Only subfolders with a readable run.json count. They are ordered by run
                    // number, where a missing number counts as 0, and equal numbers keep directory
                    // order.
                    var runs = Directory.GetDirectories(sd)
                        .Select(rd => (rd, run: Read(Path.Combine(rd, "run.json"))))
                        .Where(x => x.run != null).OrderBy(x => (int?)x.run["run"] ?? 0).ToList();
                    if (runs.Count == 0) continue;
                    var (newest, rj) = runs[^1];
                    // the study's own settings file beside its job comes first; the run keeps a
                    // copy of it for when the job's is missing
                    string f = JobStudyFile((string)rj["job_folder"]) ?? (File.Exists(Path.Combine(newest, StudyFile)) ? Path.Combine(newest, StudyFile) : null);
                    if (f == null) continue;
                    var study = JsonNode.Parse(File.ReadAllText(f)) as JsonObject;
                    if (study == null) continue;
                    // The settings are pointed at this part's step, whatever step they were saved
                    // from.
                    study["step"] = part.Path;
                    var issues = await StudyIO.ApplyAsync(part, study);
                    string name = (string)study["run"]?["study"] ?? Path.GetFileName(sd);
                    // A study that applied with issues is logged and left out of the line shown.
                    if (issues.Count > 0) { Log.Write("set up again: " + name + ": " + string.Join("; ", issues)); continue; }
                    AsTheRunHadIt(part, newest, study, name);
                    done.Add(name + " (Run " + ((int?)rj["run"] ?? runs.Count) + ")");
                }
                if (done.Count == 0) return null;
                string line = done.Count == 1
                    ? "Set up again from its run's own files: " + done[0] + "."
                    : "Set up again from their runs' own files: " + string.Join(", ", done) + ".";
                Log.Write("open: " + line);
                return line;
            }
            catch (Exception e) { Log.Write("set up again: " + e.Message); return null; }
        }

        /// <summary>
        /// After a study is set up again, tries to make the part's setup match the newest run's own
        /// <c>geometry_hash</c>, so the run does not say "on an earlier version of the part": the up
        /// axis, the run settings and the results wanted are tried in each combination, and the part's
        /// own setup is put back when none matches. A run with no recorded geometry is fingerprinted
        /// with the setup made from its own files.
        /// </summary>
        static void AsTheRunHadIt(StepPartModel part, string runFolder, JsonObject study, string name)
        {
            try
            {
                var doc = part.Doc;
                // The run's recorded fingerprint of the part. When it is absent, nothing is tried.
                string h = (string)Read(Path.Combine(runFolder, "solo-run.json"))?["geometry_hash"];
                if (h == null)
                {
                    // an older run that never recorded geometry: it is fingerprinted with the
                    // setup made again from its own files
                    madeFrom[Key(runFolder)] = (Steps.Hash(doc), Steps.PartHash(doc));
                    Log.Write("set up again: " + name + ": its run has no record; fingerprinted with the set-up made from its own files");
                    return;
                }
                // The run already matches the part's own setup, so nothing is changed.
                if (Steps.SameSetup(doc, h)) return; // the run describes the part's own setting already
                string up = study["up"] is JsonValue uv && uv.TryGetValue<string>(out var u) ? u : null;
                FlowSettings flow0 = Store.ReadFlow(doc);
                SimSettings sim0 = Store.ReadSim(doc);
                ResultsWanted rw0 = Store.ReadResults(doc);
                var before = Study.Analyse(doc);
                string h0 = before.UpAxis, axis0 = part.UpAxis, source0 = part.UpSource;
                void Restore()
                {
                    if (flow0 != null) Store.WriteFlow(doc, flow0);
                    // A set that was absent before is removed again rather than written as empty.
                    if (sim0 != null) Store.WriteSim(doc, sim0);
                    else Drop(doc, "Calsavel.Study");
                    if (rw0 != null) Store.WriteResults(doc, rw0);
                    else Drop(doc, "Calsavel.Results");
                    // The up axis is set back only when a pass changed it.
                    if (part.UpAxis != axis0 || part.UpSource != source0) part.SetUp(axis0, source0);
                }
                // only where the user axis the part holds is the run's: an auto axis is the part's
                // own call, not a stored setting
                bool axis = part.UpSource != "user" || part.UpAxis == up;
                bool flow = up != null && Axes.Contains(up) && flow0 is { UpSet: true } && flow0.Up == up
                    && !flow0.AirBox && before.Type == FlowType.ExternalBox && h0 == up && axis;
                // The run settings are a candidate for dropping only when they equal a fresh
                // SimSettings.
                bool sim = sim0 != null && SameSim(sim0, new SimSettings());
                var want = Steps.AllGoals(before);
                // The results wanted are a candidate for dropping only when they equal every goal
                // the analysis offers.
                bool results = rw0 != null && rw0.Forces == want.Forces && rw0.PressureDrop == want.PressureDrop
                    && rw0.Pictures == want.Pictures && rw0.Video == want.Video && rw0.Report == want.Report;
                if (!flow && !sim && !results)
                {
                    // none of the settings can be put back as the run had it: the part keeps its own
                    Log.Write("set up again: " + name + ": the set-up made again is not the one its run recorded");
                    return;
                }
                using (part.Edit("set up as the run had it"))
                {
                    // m runs from 1 to 7, with bit 1 for flow, 2 for run settings and 4 for
                    // results. For example, m = 5 tries flow and results together. Combinations
                    // that need a setting that is not a candidate are skipped.
                    for (int m = 1; m < 8; m++) // each combination of the three settings, one bit each
                    {
                        bool wantFlow = (m & 1) != 0, wantSim = (m & 2) != 0, wantRes = (m & 4) != 0;
                        if (wantFlow && !flow || wantSim && !sim || wantRes && !results) continue;
                        // the flow setting is tried with each axis in turn, the part's own setup put
                        // back before each pass
                        string saved = wantFlow ? up : null;
                        // With flow, all six axes are tried, one per pass. Without it there is a
                        // single pass.
                        foreach (string pass in wantFlow ? Axes : new[] { (string)null })
                        {
                            Restore();
                            if (wantFlow)
                            {
                                part.SetUp(saved, "user");
                                // The part's axis is set to the run's up as the user's, and the
                                // flow's own up is left unset.
                                var f = Store.ReadFlow(doc); f.Up = pass; f.UpSet = false; Store.WriteFlow(doc, f);
                            }
                            if (wantSim) Drop(doc, "Calsavel.Study");
                            if (wantRes) Drop(doc, "Calsavel.Results");
                            // A match must also keep the up axis the analysis found before, not
                            // just the fingerprint.
                            if (!Steps.SameSetup(doc, h) || Study.Analyse(doc).UpAxis != h0) continue;
                            Log.Write("set up again: " + name + ": stored as its run had it"
                                + (wantFlow ? " (up " + up + " the part's)" : "") + (wantSim ? " (the run settings its defaults)" : "")
                                + (wantRes ? " (the results wanted their defaults)" : ""));
                            // Returning here keeps the matching setup inside the edit.
                            return;
                        }
                    }
                    // No combination matched, so the part's setup from before is put back within
                    // the same edit.
                    Restore(); // the part's own set-up again, as before this attempt
                }
                Log.Write("set up again: " + name + ": the set-up made again is not the one its run recorded");
            }
            catch (Exception e) { Log.Write("set up again, as the run had it: " + e.Message); }
        }

        static bool SameSim(SimSettings a, SimSettings b)
            => a.Transient == b.Transient && a.Iterations == b.Iterations && a.EndTime == b.EndTime
            && a.Turbulence == b.Turbulence && a.StopTol == b.StopTol && a.RefArea == b.RefArea
            && a.Layers == b.Layers && a.YPlus == b.YPlus && a.SettleAir == b.SettleAir;

        static void Drop(PartDocument doc, string set)
        {
            string n = Store.Key(set, Studies.ActiveId(doc));
            // A set that is not stored is left alone.
            if (doc.AttributeSets.NameIsUsed[n]) doc.AttributeSets[n].Delete();
        }

        static string Key(string folder)
        {
            // Paths are compared in full form without a trailing separator. A path that cannot be
            // resolved is used as given, and null becomes "".
            try { return Path.GetFullPath(folder).TrimEnd('\\', '/'); } catch { return folder ?? ""; }
        }

        /// <summary>What a study's run was made with, recorded when it was set up again.</summary>
        internal static (string geometry, string part)? MadeFrom(string runFolder)
            => runFolder != null && madeFrom.TryGetValue(Key(runFolder), out var v) ? v : null;

        static readonly Dictionary<string, (string geometry, string part)> madeFrom = new(StringComparer.OrdinalIgnoreCase);

        static JsonObject Read(string f)
        {
            try { return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null; }
            catch { return null; }
        }

        /// <summary>
        /// The results of a run whose 3D is not on this PC say so where its 3D would be, with one way
        /// back: Run again.
        /// </summary>
        public static string No3dLine(RunInfo r)
            => "The 3D results of " + (r?.Label ?? "this run") + " are not on this PC.";

        /// <summary>The placeholder the results tab shows where the 3D view would be.</summary>
        public static void ShowNo3d(Control host, PartDocument doc, RunInfo r)
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            // Mnemonics are off so that an & in a run's label shows as typed.
            p.Controls.Add(new Label { Text = No3dLine(r), AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false, Margin = new Padding(0, 0, 0, Ui.Px(8)) });
            var b = new Button { Text = RunAgainText, AutoSize = true, UseMnemonic = false };
            b.Click += (_, __) => { try { RunAgain?.Invoke(doc); } catch (Exception e) { Log.Write("run again: " + e.Message); } };
            p.Controls.Add(b);
            host.Controls.Add(p);
        }

        /// <summary>
        /// What the project copy does not keep, and why. The 3D data, the mesh view, the surface
        /// pressure table and the run log stay on the PC that solved the run.
        /// </summary>
        public static readonly (string File, string Why)[] LeftOut =
        {
            (@"view3d\", "the 3D data (20 to 40 MB): the 3D view needs the run again"),
            (@"data\mesh_*, data\cut_tris.bin", "the run's mesh for the mesh view"),
            (@"data\Surface pressure.csv", "the pressure on every surface face for Excel (1 to 2 MB): nothing in the program reads it"),
            (@"data\Moments per iteration.dat", "the moment comes from summary.json"),
            (@"data\Run log.txt", "read only from the job folder, when a run failed"),
            (@"data\OpenFOAM case (where it is).txt", "names the case on the PC that solved it"),
            (@"data\quality_probe.json", "read by the quality check while the run's case exists"),
            (@"data\Duct report.json", "its numbers are in summary.json"),
            (@"any other file", "nothing reads it from a copy"),
        };
    }
}
