/*
 * Holds one numbered step's state and missing items, and renders them either as a one-line status
 * with a symbol or as a bulleted explanation through Advice.Explain.
 */
namespace Calsavel;

public sealed class StepStatus
{
    public int Number;
    public string Title;
    /// <summary>
    /// Assigning false leaves State unchanged; only true writes "done".
    /// </summary>
    public bool Done { get => State == "done"; set { if (value) State = "done"; } }
    public string State = "todo";                               // done | sug | warn | bad | todo
    public string Dot => State switch
    {
        "done" => "●", "sug" => "○", "warn" => "!", "bad" => "✗", _ => "·",
    };
    public List<string> Missing = new();
    public string Line => $"{Number} {Title}: {Dot} " + (State == "done" ? "done" : string.Join("; ", Missing));
    public string Explained => $"{Number} {Title}: " + (Done ? "✓" : "\n" + string.Join("\n", Missing.Select(m => "   • " + Advice.Explain(m, "      "))));
}
