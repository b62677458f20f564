using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Where a run's report is made from: the run's own results folder when it is this home's or a
/// project's copy, the project's existing copy of it otherwise, and when there is none, why not, in
/// Solo's own words.
/// </summary>
public static class SoloReports
{
    /// <summary>The results folder a report is made from, or null and why there is none.</summary>
    public static string? Base(PartDocument doc, RunInfo? run, out string? why)
    {
        why = null;
        var jf = run?.JobFolder;
        if (string.IsNullOrEmpty(jf)) { why = "This run has no results folder on this PC."; return null; }
        // A copy, or one of this home's jobs: the report is made beside it.
        // Otherwise the project's existing copy of the run is looked up; another home's folders are never written to.
        if (SoloRunCopies.IsCopy(jf) || SoloRun.InJobs(jf)) return jf;
        var paired = SoloRunCopies.ExistingCopy(doc, StudyDirOf(doc, run), run);
        // A project copy found through the run's study stands in for the run's own folder.
        if (paired != null) return paired;
        // The reason differs only by whether the folder looks like another home's, judged by its
        // parent's name.
        why = OtherHome(jf)
            ? "This run's results are in another Calsavel home's folder:\n" + jf +
              "\n\nCalsavel never writes into another home's folders, and this project has no copy of the run's " +
              "results to make the report with."
            : "This run's results are in a folder outside this Calsavel's home:\n" + jf +
              "\n\nA report is made only beside this home's runs or the project's copy of them, and this project has no such copy.";
        return null;
    }

    /// <summary>Whether the run's results folder is neither a copy nor one of this home's jobs.</summary>
    public static bool Elsewhere(RunInfo? run) =>
        run != null && !string.IsNullOrEmpty(run.JobFolder) &&
        !SoloRunCopies.IsCopy(run.JobFolder) && !SoloRun.InJobs(run.JobFolder);

    /// <summary>
    /// Whether a run's results folder is another Calsavel home's: its parent folder is named
    /// <c>jobs</c>.
    /// </summary>
    static bool OtherHome(string jobFolder)
    {
        // A path the Path calls reject counts as not another home's.
        try { return string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(jobFolder).TrimEnd('\\', '/'))), "jobs", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>The study folder a run belongs to, by its results folder or its run folder's name among the document's studies (the active study, failing that).</summary>
    public static string? StudyDirOf(PartDocument doc, RunInfo? run)
    {
        try
        {
            // The first study with a run sharing the results folder, or the run folder's last
            // name, wins. A null run throws once a study has runs, which ends as null.
            foreach (var s in Studies.All(doc))
                if (Studies.Runs(doc, s.Id, false).Any(x =>
                        string.Equals(x.JobFolder, run!.JobFolder, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetFileName((x.RunFolder ?? "").TrimEnd('\\')),
                            Path.GetFileName((run.RunFolder ?? "").TrimEnd('\\')), StringComparison.OrdinalIgnoreCase)))
                    return s.Dir;
            // With no match, the active study is used.
            return Studies.Active(doc).Dir;
        }
        catch { return null; }
    }

    /// <summary>Refuses the report with <paramref name="line"/> and <paramref name="why"/>, offering to run the study again.</summary>
    public static void Refuse(PartDocument doc, string why, string line, IWin32Window owner)
    {
        // Newlines are flattened so the refusal stays on one log line.
        Log.Write("report refused before a request: " + why.Replace("\n", " "));
        Ui.Refuse("make the report", new SoloRefusal.Short
        {
            Line = line, FixText = "Run again", Fix = () =>
            {
                // An unset run-again action is skipped and a failing one logged, so nothing is
                // thrown from the button.
                try { SoloRunCopies.RunAgain?.Invoke(doc); }
                catch (Exception e) { Log.Write("run again: " + e.Message); }
            },
            Why = why + "\n\nRun again opens 5 Run for a new run of this study; its report is made here.",
        }, owner);
    }
}
