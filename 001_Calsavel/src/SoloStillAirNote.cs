using System.IO;
using System.Text.Json;

namespace Calsavel;

/// <summary>Wording of the note the substance writes into a still-air run's own
/// summary (still_air.air_flow_note): the shell's runs-list chip and Compare
/// dialog print it where the run's own words are printed, reading the same file
/// rather than words of their own. A run without that field prints nothing.</summary>
public static class SoloStillAirNote
{
    /// <summary>The note from a summary -> null where no still-air note is
    /// there.</summary>
    public static string? Of(JsonElement summary)
    {
        try
        {
            // A blank note counts as none.
            if (summary.ValueKind == JsonValueKind.Object &&
                summary.TryGetProperty("still_air", out var sa) && sa.ValueKind == JsonValueKind.Object &&
                sa.TryGetProperty("air_flow_note", out var note) &&
                note.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(note.GetString()))
                return note.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>" · " + the note where there is one -> "": every reader puts the
    /// note after its own field, with nothing for a run without one.</summary>
    public static string Words(JsonElement summary)
    {
        string? note = Of(summary);
        return note is null ? "" : " · " + note;
    }

    /// <summary>A run's own note from the summary.json in its results folder;
    /// no folder, no file or an unreadable one -> null.</summary>
    public static string? OfRun(RunInfo r)
    {
        try
        {
            string? dir = Studies.ResultsDir(r);
            string? path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "summary.json");
            if (path is null || !File.Exists(path)) return null;
            // The returned string is copied out of the document, so disposing it here leaves the
            // note intact.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return Of(doc.RootElement);
        }
        catch { return null; }
    }

    /// <summary>The compare dialog's one extra line of air words from its two
    /// runs: one sentence for both where they say the same, each run named where
    /// they differ, nothing where neither says anything.</summary>
    public static string CompareWords(RunInfo a, RunInfo b)
    {
        string? na = OfRun(a), nb = OfRun(b);
        if (na is null && nb is null) return "";
        // The same note on both -> one sentence. Otherwise only the runs with a note are named, A
        // first. Each sentence ends in ". " so text can follow.
        return na is not null && na == nb
            ? "Air drawn in, runs A and B: " + na + ". "
            : (na is not null ? "Air drawn in, run A: " + na + ". " : "") +
              (nb is not null ? "Air drawn in, run B: " + nb + ". " : "");
    }
}
