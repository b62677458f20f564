using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// The free build's mark: written into a job's job.json (trial, beta, free)
/// and into a report request's trial.json, from the licence and plan state.
/// </summary>
public static class SoloTrialMark
{
    /// <summary>The one wording of the mark.</summary>
    public const string FreeMark = "Made with Calsavel CFD (free)";

    /// <summary>
    /// The test seam: when set, Now() returns its answer instead of reading the
    /// licence.
    /// </summary>
    public static Func<(bool trial, bool beta)>? TestState;

    /// <summary>
    /// Trial (and not beta), and beta - from the seam when it is set, else from
    /// the licence; (false, false) when the licence cannot be read.
    /// </summary>
    public static (bool trial, bool beta) Now()
    {
        // A set seam wins outright, and the licence is never read, so tests do not depend on the
        // machine's licence.
        if (TestState != null) return TestState.Invoke();
        try
        {
            var beta = Licence.BetaActive;
            // Beta outranks trial: a beta licence reports trial false even when the licence is
            // also a trial.
            return (Licence.IsTrial && !beta, beta);
        }
        catch { return (false, false); }
    }

    /// <summary>Whether the free mark applies now: a free plan outside the beta.</summary>
    public static bool FreeNow() => SoloPlan.IsFree && !Now().beta;

    /// <summary>Writes the mark into the job folder's job.json when it differs; never throws.</summary>
    public static void IntoJob(string jobDir)
    {
        try
        {
            var p = Path.Combine(jobDir, "job.json");
            // A missing file or a root that is not an object means nothing to mark; unreadable
            // JSON throws into the catch and is logged.
            if (!File.Exists(p) || JsonNode.Parse(File.ReadAllText(p)) is not JsonObject j)
                return;
            var beta = Now().beta;
            var free = FreeNow();
            // Kept so that a "free" key left from an earlier free plan can be removed once the
            // mark no longer applies.
            var had = j.ContainsKey("free");
            // already marked as it should be: leave the file alone
            if ((bool?)j["trial"] == false && (bool?)j["beta"] == beta && free == had
                && (!free || (bool?)j["free"] == true))
                return;
            var set = new System.Collections.Generic.List<(string Key, JsonNode? Json)>
            {
                ("trial", false), ("beta", beta),
            };
            if (free) set.Add(("free", true));
            // "trial" is always written false; "free" is removed only when it was there and no
            // longer applies, and is otherwise added or left out.
            SoloJobText.Set(p, set, !free && had ? new[] { "free" } : null);
        }
        catch (Exception e) { Log.Write("trial mark (job): " + e.Message); }
    }

    /// <summary>Writes trial.json into the report request folder; never throws.</summary>
    public static void WriteForReport(string requestDir)
    {
        try
        {
            // Same values as the job mark, always rewritten, so a stale trial.json from an earlier
            // request is replaced.
            File.WriteAllText(Path.Combine(requestDir, "trial.json"),
                new JsonObject { ["trial"] = false, ["beta"] = Now().beta, ["free"] = FreeNow() }.ToJsonString());
        }
        catch (Exception e) { Log.Write("trial mark (report): " + e.Message); }
    }
}
