using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>One assumption a step rests on.</summary>
public sealed class Assumption
{
    public string Id { get; init; }
    public string Category { get; init; }
    public string Weight { get; init; }
    public string Text { get; init; }
    public string What { get; init; }
    public string Is { get; init; }
    public string Unit { get; init; }
    public string Source { get; init; }
    public string When { get; init; }
    public string Action { get; init; }
    public IReadOnlyList<string> Where { get; init; } = Array.Empty<string>();

    /// <summary>0 = may change the answer, 1 = check it still holds, 2 = for the record.</summary>
    public int WeightRank => Assumptions.WeightRank(Weight);
    public bool Known => Assumptions.Registry.ContainsKey(Id);
    public int Index { get; init; }

    /// <summary>The value, where it came from and what it concerns, in one line.</summary>
    public string ValueLine()
    {
        // Example: Is "5", Unit "mm", What "gap" gives "gap: 5 mm", then " · " and the source
        // words.
        var value = string.IsNullOrWhiteSpace(Is) ? null : Is + (string.IsNullOrWhiteSpace(Unit) ? "" : " " + Unit);
        var what = string.IsNullOrWhiteSpace(What) ? value : value is null ? What : What + ": " + value;
        var src = Assumptions.SourceWords(Source);
        var line = what is null ? src : src is null ? what : what + " · " + src;
        // Where ["A", "B"] appends "concerns A, B". With every other part empty the line starts
        // with "concerns", and with nothing at all it is null.
        if (Where.Count > 0) line = (line is null ? "" : line + " · ") + "concerns " + string.Join(", ", Where);
        return line;
    }

    /// <summary>Key that compares two assumptions by value, unit and source.</summary>
    public string ValueKey => Is + "|" + Unit + "|" + Source + "|" + string.Join("/", Where);
}

/// <summary>
/// The assumptions a run rests on, with their counts by weight.
/// </summary>
public sealed class AssumptionList
{
    public int Version { get; init; }
    public int Skipped { get; init; }
    /// <summary>Entries, in the order they were produced.</summary>
    public List<Assumption> Entries { get; init; } = new();

    /// <summary>
    /// A weight ranked outside 0 to 2 is counted in Count but in none of these three, so they can
    /// sum to less than Count.
    /// </summary>
    public int MayChange => Entries.Count(e => e.WeightRank == 0);
    public int Check => Entries.Count(e => e.WeightRank == 1);
    public int Info => Entries.Count(e => e.WeightRank == 2);
    public int Count => Entries.Count;

    /// <summary>
    /// The heading line: "Rests on N assumptions", and as a second line how many
    /// may change the answer, or null when none may.
    /// </summary>
    public (string LineOne, string LineTwo) Line()
    {
        var lineTwo = MayChange > 0 ? $"{MayChange} may change the answer" : null;
        // With a count of 1 the line reads "Rests on 1 assumption".
        return ($"Rests on {Count} assumption{(Count == 1 ? "" : "s")}", lineTwo);
    }

    /// <summary>
    /// Up to <paramref name="max"/> of the entries that may change the answer,
    /// and how many more of those there are.
    /// </summary>
    public (List<Assumption> Shown, int More) Heavy(int max = 2)
    {
        var heavy = Entries.Where(e => e.WeightRank == 0).ToList();
        // With 5 heavy entries and max 2, two are shown and More is 3. When max covers them all,
        // More is 0.
        return (heavy.Take(max).ToList(), Math.Max(0, heavy.Count - max));
    }
}
