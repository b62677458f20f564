using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// One step in the steps list: its number and title, what it asks for, its state
/// and what is still missing.
/// </summary>
public sealed class StepRow
{
    /// <summary>
    /// Number is the step's position in the steps list.
    /// </summary>
    public int Number { get; init; }
    public string Title { get; init; }
    public string Label { get; init; }
    public string State { get; init; }
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Line is the row's text that reports and tests compare.
    /// </summary>
    public string Line { get; init; }               // one line for tests and the paper trail
}
