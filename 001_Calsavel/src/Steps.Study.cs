/*
 * Builds the run-time wording for a study's mesh and run rows. It estimates how long a run takes
 * until its result is seen, including the one-minute result overhead, and whether a steady run
 * that warms may run on. It offers a likely time when that falls clearly below the maximum. Rows
 * get a short note with a "?" mark, and the longer explanation sits in a tooltip held per label in
 * a weak table. MeshRow and RunRow fill rows through these helpers, and MeshRow may first
 * re-estimate on the mesh already made.
 */
using Calsavel.CadShape;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Run-time wording for the study: how long a run takes until the result is
/// seen, when a warming part may run on, and the settle-the-air option.
/// </summary>
public static class SoloRunTime {
    /// <summary>
    /// A warming run may go up to three times the iteration count; settling the air multiplies the
    /// likely time by 1.75.
    /// </summary>
    public const int WarmingFactor = 3;
    public const double ResultMinutes = 1d;
    public const string Includes = "incl. pictures and report";
    public const string SettleText = "Run until the air flow has settled too (about 75 % longer)";
    public const double SettleFactor = 1.75;
    public const int SettleMinIterations = 3000;
    public const string Mark = "  ?";

    // Notes' explanations, one tooltip per label, gone with the label.
    private static readonly ConditionalWeakTable<Label, ToolTip> tips = new();

    /// <summary>A steady run whose heat conducts and whose solids carry power
    /// may go on while the part is still warming.</summary>
    public static bool MayGoOn(Study st, SimSettings sim)
    {
        // Transient runs never go on: only a steady run with heat on, conduction, and at least one
        // solid whose stored power is above zero qualifies. A body that cannot be read counts as
        // zero power.
        if (sim == null || sim.Transient || st == null)
        {
            return false;
        }
        if (st.Flow?.HeatOn != true || !st.Flow.Conduction)
        {
            return false;
        }
        return st.Solids.Any(b => (Store.ReadBody(b)?.PowerW ?? 0d) > 0d);
    }

    public static (bool, double, int) WarmingMost(Study st, SimSettings sim, string level,
        Job.Estimate full, int? typed, long madeCells)
    {
        // When going on does not apply, the plain estimate is returned unchanged, or zeros if
        // there is none.
        if (full == null || full.Transient || !MayGoOn(st, sim))
        {
            return (false, full != null ? full.Minutes : 0d, full != null ? full.Iterations : 0);
        }
        // The iteration count is raised only for this estimate and restored in finally, even if
        // Job.Make throws. Example: 1000 iterations and nothing typed estimates 3000.
        int kept = sim.Iterations;
        try
        {
            sim.Iterations = WarmingFactor * (typed ?? kept);
            Job.Estimate most = Job.Make(st, sim, level, false, null, null);
            // A known cell count from the made mesh rescales the estimate, just as in MeshRow.
            if (madeCells > 0L)
            {
                SoloCells.OnMesh(most, madeCells);
            }
            return (true, most.Minutes, most.Iterations);
        }
        finally
        {
            sim.Iterations = kept;
        }
    }

    public static string WarmingWords(Job.Estimate full, int mostIterations, double likelyMinutes)
    {
        // A negative likely time leaves the "likely" part out; RunRow passes -1 for that.
        return Fmt.F(full.Iterations, "N0")
            + " iterations; if the part is still warming the run goes on by itself, up to "
            + Fmt.F(mostIterations, "N0")
            + (likelyMinutes >= 0d ? " · likely " + Fmt.About(likelyMinutes) : "")
            + " · stops when converged";
    }

    public static double ToResult(double solveMinutes) => solveMinutes + ResultMinutes;

    public static bool SettleOffered(Study st, SimSettings sim)
    {
        return sim != null && !sim.Transient && StillAir.Is(st);
    }

    public static bool Settles(Study st, SimSettings sim)
    {
        return sim != null && sim.SettleAir && SettleOffered(st, sim);
    }

    public static double LikelyMinutes(Job.Estimate e, bool settle)
    {
        // A missing or non-positive likely estimate yields 0, which SaysLikely then rejects.
        if (e == null || e.LikelyMinutes <= 0d)
        {
            return 0d;
        }
        if (!settle)
        {
            return e.LikelyMinutes;
        }
        // Settling lengthens the likely time but never past the maximum: likely 10 and maximum 15
        // give min(15, 17.5) = 15.
        return Math.Min(e.Minutes, SettleFactor * e.LikelyMinutes);
    }

    public static bool SaysLikely(Job.Estimate e, double likelyMinutes)
    {
        // A likely time is only worth showing when it is at most 85 % of the maximum: with 20
        // minutes, up to 17.
        return !e.Transient && likelyMinutes > 0d && likelyMinutes <= 0.85 * e.Minutes;
    }

    internal static void MeshRow(Card.Row r, Job.Estimate e, Study st, SimSettings sim)
    {
        MeshRow(r, e, st, sim, null, null, null);
    }

    internal static void MeshRow(Card.Row r, Job.Estimate e, Study st, SimSettings sim, string level,
        bool? rounded, IDictionary<SurfaceBody, int> refine)
    {
        // The mesh is looked at only when a level is given; the two-parameter overload passes
        // none, so neither mesh wording appears.
        long made = level != null ? OnMadeMesh(ref e, st, sim, level, rounded, refine) : 0L;
        string count = made > 0L
            ? " · on the mesh made (" + Fmt.F(made, "N0") + " cells)"
            : level != null && e.Cells > 0L
                ? " · for the " + SoloCells.About(e.Cells) + " cells counted before meshing"
                : "";
        double likely = LikelyMinutes(e, Settles(st, sim));
        // No likely time: the row shows the full time, and Explain with null clears any
        // explanation left from before.
        if (!SaysLikely(e, likely))
        {
            r.Set(Fmt.About(ToResult(e.Minutes)), null, (Color?)null,
                $"{Fmt.F(e.Iterations, "N0")} {(e.Transient ? "time steps" : "iterations")}{count} · {Includes}");
            Explain(r.Note, null);
            return;
        }
        // The mark tells the user a tooltip holds the longer reasoning.
        r.Set("likely " + Fmt.About(ToResult(likely)), null, (Color?)null,
            ShortNote(ToResult(e.Minutes), SoloRates.Range(e, st, sim, 1)) + Mark);
        Explain(r.Note, Why(count, SoloRates.LikelyWords(e, st, sim, 1)));
    }

    public static string ShortNote(double atMostMinutes, (double, double)? range)
    {
        // The spread appears only when its upper end exceeds the lower; an equal or reversed
        // range, or none, gives just the maximum.
        string spread = range is { } span && span.Item2 > span.Item1
            ? $"could be {Fmt.About(span.Item1)} to {Fmt.About(span.Item2)}; "
            : "";
        return spread + "at most " + Fmt.About(atMostMinutes);
    }

    public static string Why(string count, string likelyWords)
    {
        List<string> lines = new()
        {
            "The run stops by itself when it has converged"
                + (string.IsNullOrEmpty(count) ? "" : ", " + count.TrimStart(' ', '·').Trim()) + ".",
        };
        lines.Add("Each time is until you see the result, incl. pictures and report.");
        if (!string.IsNullOrEmpty(likelyWords))
        {
            // The words get a capital first letter, their " · " separators become sentence breaks,
            // and a final full stop is added: "a · b" turns into "A. b."
            string words = likelyWords.Trim();
            lines.Add(char.ToUpperInvariant(words[0])
                + words.Substring(1).Replace(" · ", ". ")
                + (words.EndsWith(".") ? "" : "."));
        }
        return string.Join("\n", lines);
    }

    public static void Explain(Label note, string why)
    {
        if (note == null)
        {
            return;
        }
        // A tooltip is created only when there is text to show. The weak table ties it to the
        // label, and it is disposed with the label.
        if (!tips.TryGetValue(note, out ToolTip tip))
        {
            if (why == null)
            {
                return;
            }
            tip = new SoloToolTip { AutoPopDelay = 30000, ShowAlways = true };
            tips.Add(note, tip);
            note.Disposed += (_, _) => tip.Dispose();
        }
        // Setting null clears the tooltip text. The same text goes to the accessible description
        // so screen readers get it too.
        tip.SetToolTip(note, why);
        note.AccessibleDescription = why;
    }

    internal static string WhyOf(Label note)
    {
        // Returns null both when the label never had a tooltip and when there is no label.
        if (note == null || !tips.TryGetValue(note, out ToolTip tip))
        {
            return null;
        }
        return tip.GetToolTip(note);
    }

    internal static void RunRow(Card.Row timeR, bool warms, bool likely, int nCases, Job.Estimate full,
        double likelyMin, double mostMin, int mostIt, Study st, SimSettings sim, string stepWords)
    {
        // Cases run one after another, so every time is multiplied by their count, each case
        // carrying its own result minute: 2 cases of 10 minutes show about 22.
        string cases = nCases > 1 ? $"{nCases} cases, one after the other · " : "";
        // The likely form is used only without warming; a warming run shows "up to" its most time
        // instead, with the likely time folded into the note.
        if (likely && !warms)
        {
            timeR.Set("likely " + Fmt.About(nCases * (likelyMin + ResultMinutes)), null, (Color?)null,
                ShortNote(nCases * (full.Minutes + ResultMinutes), SoloRates.Range(full, st, sim, nCases)) + Mark);
            Explain(timeR.Note, (nCases > 1 ? $"{nCases} cases, one after the other.\n" : "")
                + Why(null, SoloRates.LikelyWords(full, st, sim, nCases)));
            return;
        }
        timeR.Set(warms
                ? "up to " + Fmt.About(nCases * (mostMin + ResultMinutes))
                : Fmt.About(nCases * (full.Minutes + ResultMinutes)),
            null, (Color?)null,
            cases + (warms
                ? WarmingWords(full, mostIt, likely ? nCases * (likelyMin + ResultMinutes) : -1d)
                : full.Transient
                    ? Fmt.F(full.Iterations, "N0") + " time steps" + stepWords
                    : Fmt.F(full.Iterations, "N0") + " iterations")
            + " · " + Includes);
        Explain(timeR.Note, null);
    }

    /// <summary>Re-estimates on the mesh already made, when there is one; returns
    /// its cell count, or 0.</summary>
    internal static long OnMadeMesh(ref Job.Estimate e, Study st, SimSettings sim, string level,
        bool? rounded, IDictionary<SurfaceBody, int> refine)
    {
        try
        {
            if (st?.Doc == null)
            {
                return 0L;
            }
            // The tuple gives the mesh status and its cell count; only an "ok" mesh with cells is
            // used.
            var mesh = Steps.CurrentMesh(st.Doc, level);
            if (mesh.Item3 != "ok" || mesh.Item2 <= 0L)
            {
                return 0L;
            }
            Job.Estimate made = Job.Make(st, sim, level, false, rounded, refine);
            SoloCells.OnMesh(made, mesh.Item2);
            // e is replaced only on success; on every early return or exception the caller keeps
            // its estimate.
            e = made;
            return mesh.Item2;
        }
        catch (Exception ex)
        {
            Log.Write("4 Mesh: the made mesh's count: " + ex.Message);
            return 0L;
        }
    }
}
