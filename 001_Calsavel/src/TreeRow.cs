using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// One row of the project tree: its key, label, icon, look and tip, whether it is
/// closed, and the rows under it.
/// </summary>
public sealed class TreeRow
{
    public string Key { get; init; }
    public string Label { get; init; }
    public string Icon { get; init; }
    public string Look { get; init; }
    public string Tip { get; init; }
    public bool Closed { get; init; }
    /// <summary>
    /// Kids defaults to empty, so a leaf never needs null checks.
    /// </summary>
    public IReadOnlyList<TreeRow> Kids { get; init; } = Array.Empty<TreeRow>();

    /// <summary>This row and every row under it, depth first.</summary>
    public IEnumerable<TreeRow> Flatten() => new[] { this }.Concat(Kids.SelectMany(k => k.Flatten()));
}
