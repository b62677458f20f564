using System.Collections.Generic;
using System.Linq;
using Calsavel.CadShape;
using Calsavel.CadShape.Sim;

namespace Calsavel;

/// <summary>Judging the preparation steps where the engine's own list does not
/// reach.</summary>
public static class SoloSteps
{
    /// <summary>
    /// PostMark starts its line with this. ResultsReady and PostTip recognise that line by it, so
    /// all three must share one value.
    /// </summary>
    private const string Ready = "ready · ";

    /// <summary>A loaded model outside the picture's own two (SoloGuard): the
    /// boundaries step's first reason, in the step's own list; the sealing that
    /// follows inherits the blocked state in Blocked below.</summary>
    public static void Guard(Calsavel.CadShape.PartDocument? doc, StepStatus? boundaries)
    {
        // Only step-file models are checked.
        if (doc?.Part is not StepPartModel step || boundaries is null) return;
        IReadOnlyList<SoloGuard.Row> rows;
        // If the guard fails, the step keeps the engine's own judgement.
        try { rows = SoloGuard.Found(SoloGuard.For(step, null, false, null, null)); }
        catch (System.Exception ex) { Log.Write("solo steps: the guard could not look (" + ex.GetType().Name + ": " + ex.Message + ")"); return; }
        if (rows.Count == 0) return;
        // Each sentence is added once, so a repeated call does not duplicate it.
        boundaries.State = "bad";
        foreach (string s in rows.Select(r => r.Sentence))
            if (!boundaries.Missing.Contains(s)) boundaries.Missing.Add(s);
    }

    /// <summary>Downstream of a problem upstream, marked so: a run whose
    /// settings or whose wall source are not settled put both downstream
    /// steps behind, not just where the engine's own list reached.</summary>
    public static void Blocked(List<StepStatus>? st, Study? study)
    {
        // Indices 3 and 4 are the two downstream steps, so the list needs at least 5 entries.
        if (st is null || st.Count <= 4) return;
        foreach (int i in new[] { 3, 4 })
        {
            bool refused = study is not null && !study.Ok;
            // A step already bad keeps its own reason.
            if (st[i].State == "bad") continue;
            int up = Enumerable.Range(0, i)
                .Where(j => st[j].State == "bad" || (refused && st[j].State == "todo"))
                .DefaultIfEmpty(-1).First();
            string? why = null;
            if (up >= 0)
                why = $"Blocked by {up + 1} {Steps.Titles[up]}: " +
                      (SoloRefusal.ShortLine(study, st[up].Missing.FirstOrDefault()) ?? "open that step");
            else if (refused)
                why = "Blocked: " + (SoloRefusal.ShortLine(study, study!.Issues.FirstOrDefault(x => x.Blocking)?.Message)
                                     ?? "the study is not complete");
            if (why is null) continue;
            st[i].State = "later";
            // Inserted first and only once, so repeated passes do not stack the line.
            if (!st[i].Missing.Contains(why)) st[i].Missing.Insert(0, why);
        }
    }

    /// <summary>The substance's matching mark for a checked run, turned into the
    /// warn state where the run's mark is a warning. The state, the tooltip's
    /// ready line, and the detail line all agree in one place.</summary>
    public static void PostMark(List<StepStatus>? st, RunInfo? run, RunState? rs)
    {
        if (st is null || st.Count <= 5 || run is null || rs is null) return;
        var post = st[5];
        // Only a done step whose run mark is a warning changes.
        if (post.State != "done" || SoloVerdict.RunMark(rs) != "warn") return;
        post.State = "warn";
        // Example: "ready · Run 3 in the target band (settled, 7.7 %)".
        post.Missing.Add($"{Ready}Run {run.N} {Why(rs)}");
        string detail = rs.StoppedInStartup ? SoloVerdict.StartupWords(rs.ConvText) : rs.ConvText;
        if (!string.IsNullOrWhiteSpace(detail)) post.Missing.Add(detail.Trim());
    }

    /// <summary>The phrase after a passed run's "done · " -> "done · in the
    /// target band (settled, 7.7 %)" is read here as "in the target band (settled,
    /// 7.7 %)"; where the mark has no words -> the run's status in words.</summary>
    private static string Why(RunState r)
    {
        string? words = SoloVerdict.RunWords(r);
        if (words is not null)
            return words.StartsWith("done · ", System.StringComparison.Ordinal)
                ? words.Substring("done · ".Length) : words;
        return r.Status == "failed" ? "failed" : r.Status == "stopped" ? "stopped before it settled" : "not settled yet";
    }

    /// <summary>Whether the results are ready: the Post-processing mark is done,
    /// or a warning whose first line is the ready line PostMark wrote.</summary>
    public static bool ResultsReady(StepStatus? post)
        => post is not null && (post.State == "done"
            || (post.State == "warn" && post.Missing.FirstOrDefault()?.StartsWith(Ready, System.StringComparison.Ordinal) == true));

    /// <summary>The tooltip's "Ready" line from the mark's own missing lines,
    /// which PostMark above put there already read.</summary>
    public static string? PostTip(StepStatus? post)
    {
        if (post is null || post.State != "warn" || !ResultsReady(post)) return null;
        // ResultsReady has already proved the first line starts with Ready.
        string ready = post.Missing[0][Ready.Length..];
        // The search starts at 4, past the space after "Run". "Run 3 in the target band" -> run
        // "Run 3", rest "in the target band".
        int cut = ready.IndexOf(' ', 4);
        string run = cut > 0 ? ready[..cut] : ready;
        string rest = cut > 0 ? ready[(cut + 1)..] : "";
        return $"The results are ready; the mark is {run}'s own ({rest})" +
            (post.Missing.Count > 1 ? ": " + string.Join(" ", post.Missing.Skip(1)) : ".");
    }
}
