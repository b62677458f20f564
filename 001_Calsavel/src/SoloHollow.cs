using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// A block with a hollow in it, as the air around a part: the hollow is taken as the part, made
/// by the geometry reader (<see cref="StepPartModel.HollowAsync"/>) as a solid body of its own.
/// </summary>
public static class SoloHollow
{
    /// <summary>A body with one or more hollows (voids) inside.</summary>
    public static bool IsHollowBox(SurfaceBody b)
    {
        try { return b != null && b.Info.Voids > 0 && b.Info.Derived == null; } catch { return false; }
    }

    /// <summary>For a study of the air around a part whose fluid is a hollow block, makes the
    /// hollow the part (once) and sets it solid. Returns the notice to show, or null.</summary>
    public static string Apply(IPartModel part, PartDocument doc)
    {
        if (part is not StepPartModel sp || Store.ReadFlow(doc)?.Type != FlowType.ExternalBox) return null;
        var fluids = Study.Bodies(doc).Where(b => Store.ReadBody(b)?.Role == BodyRole.Fluid).ToList();
        if (fluids.Count != 1 || !IsHollowBox(fluids[0])) return null;
        var fluid = fluids[0];
        if (sp.Bodies.Any(b => b.HollowOf == fluid.Id) || sp.Recipes.Any(r => r.Kind == "hollow" && (string)r.Spec?["of"] == fluid.Id)) return null;
        var made = Task.Run(() => sp.HollowAsync(fluid.Id)).GetAwaiter().GetResult();
        foreach (var id in made)
        {
            var b = doc.BodyById(id);
            var t = Store.ReadBody(b) ?? new BodyTag();
            t.Role = BodyRole.Solid;
            Store.WriteBody(b, t);
        }
        Log.Write($"hollow: {made.Count} bod{(made.Count == 1 ? "y" : "ies")} made from the hollow of {fluid.Name}");
        return made.Count == 0 ? $"We found no hollow to take as the part inside '{fluid.Name}'."
            : $"The hollow inside '{fluid.Name}' is taken as the part: its faces are the part's walls, and its drag and lift are measured.";
    }
}
