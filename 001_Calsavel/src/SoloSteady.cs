using System.Text.Json;

namespace Calsavel;

/// <summary>Wording of the shell's own scale for how steady a run's result was,
/// and the goal's own band read from the run's convergence summary.</summary>
public static class SoloSteady
{
    /// <summary>The explanation the mark carries, shown on the badge's own tip and
    /// on the comparison dialog: how still the result was, nothing else.</summary>
    public const string Help =
        "How steady the result was over the run's last iterations (up to 200): it moved " +
        "by no more than this. This is steadiness, not accuracy: the error of the mesh " +
        "and of the model is not in it (Check the mesh for that). Within 1 %: good " +
        "enough for engineering use; 1 to 3 %: trends and comparisons; more than 3 %: " +
        "not settled yet.";

    /// <summary>One place that decides the value's own display figure: one
    /// decimal, halves away from zero, and never below 0.1. The chip sentence and
    /// the badge percentage both go through it, so the same case never shows two
    /// figures -> 1.12 -> 1.1.</summary>
    public static double Value(double pct)
        => pct < 0.1 ? 0.1 : (double)System.Math.Round((decimal)pct, 1, System.MidpointRounding.AwayFromZero);

    /// <summary>The percentage without the "steady" words, for where the badge
    /// does not stand -> "0.1 %".</summary>
    public static string Pct(double pct) => Fmt.F(Value(pct), "0.#") + " %";

    /// <summary>The chip clause for a run: "steady within 0.1 %", the number
    /// through <see cref="Pct"/>.</summary>
    public static string Within(double pct)
        => "steady within " + Pct(pct);

    /// <summary>The band of the run's own goal from the convergence summary's
    /// precision criteria; null where the summary does not say it.</summary>
    public static double? GoalBand(JsonElement cv)
    {
        // The goal must be a string naming a key in precision.bands_pct. Example: goal "g" with
        // bands_pct {"g": 1.0} -> 1.0.
        if (cv.ValueKind != JsonValueKind.Object ||
            !cv.TryGetProperty("goal", out var g) || g.ValueKind != JsonValueKind.String)
            return null;
        if (!cv.TryGetProperty("precision", out var p) || p.ValueKind != JsonValueKind.Object ||
            !p.TryGetProperty("bands_pct", out var bands) || bands.ValueKind != JsonValueKind.Object)
            return null;
        // A goal with no band under its name, or a band that is not a number, gives null, never a
        // default.
        if (!bands.TryGetProperty(g.GetString()!, out var band) || band.ValueKind != JsonValueKind.Number)
            return null;
        return band.GetDouble();
    }

}
