using Calsavel.CadShape;

namespace Calsavel;

/// <summary>Assembly lookups. The STEP reader has no assembly reader yet, so every answer is null.</summary>
public static class Assemblies
{
    /// <summary>The component document a body belongs to.</summary>
    public static PartDocument? ComponentDoc(SurfaceBody b) => null;

    /// <summary>The occurrence a body is read through.</summary>
    public static object? OccurrenceOf(SurfaceBody b) => null;

    /// <summary>The assembly of a document.</summary>
    public static object? Of(PartDocument doc) => null;
}
