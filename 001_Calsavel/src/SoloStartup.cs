using System.Text.Json;

namespace Calsavel;

/// <summary>A run the solver abandoned in its first iterations has been said to
/// have stopped far too early, because "stopped" only ever meant not settled; it
/// is its own case, read from the substance's own statement of it. The class now
/// lives in the substance (SoloVerdict) so the shell and the engine read the same
/// statement; these wrappers keep the shell's existing calls.</summary>
public static class SoloStartup
{
    /// <summary>The state the comparison dialog shows; the wording stays here.</summary>
    public const string Rough = "rough: stopped in the start-up";

    /// <summary>Whether the statement the substance left in the convergence
    /// summary says the run stopped in the start-up; false if it left none.</summary>
    public static bool Stopped(JsonElement cv) => SoloVerdict.StoppedInStartup(cv) == true;

    /// <summary>The band label for the dialog: the rough state where the case was
    /// recognised, the mark's own band word where it was not.</summary>
    public static string Band(JsonElement cv, string band) => Stopped(cv) ? Rough : band;

    /// <summary>Which chip a line puts the run in: a rough band gets none.</summary>
    public static string? ChipBand(string? band)
        => band is not null && band.StartsWith("rough") ? null : band;
}
