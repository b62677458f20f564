/*
 * Holds one recipe as init-only properties, with Spec kept as untyped JSON; only NotCutting may
 * stay null.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Calsavel;

public sealed class DerivedRecipe
{
    /// <summary>
    /// The null! defaults just silence nullable warnings, so whoever builds this must set these
    /// four.
    /// </summary>
    public string Id { get; init; } = null!;
    public string Kind { get; init; } = null!;
    public List<string> Openings { get; init; } = null!;
    public JsonObject Spec { get; init; } = null!;
    public List<string>? NotCutting { get; init; }
}
