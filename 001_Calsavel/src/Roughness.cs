namespace Calsavel;

/// <summary>Wall roughness: the sand-grain roughness presets and their checks.</summary>
public static class Roughness
{
    public sealed record Preset(string Key, double Ks, string Label, string Note);

    /// <summary>Smooth first, your own value last; ks in metres (equivalent sand-grain roughness of pipe tables).</summary>
    public static readonly Preset[] Presets =
    {
        new("", 0, "Smooth", "no roughness, as before"),
        new("drawn", 1.5e-6, "Drawn tubing, plastic", "drawn copper, brass, glass, PVC and other plastics"),
        new("steel", 4.5e-5, "Commercial steel", "new commercial or welded steel"),
        new("galvanised", 1.5e-4, "Galvanised steel", "galvanised iron or steel"),
        new("castiron", 2.6e-4, "Cast iron", "new cast iron"),
        new("concrete", 1e-3, "Concrete", "smoothed concrete"),
        new("own", 0, "Your own value…", "type the equivalent sand-grain roughness ks"),
    };

    /// <summary>The preset's line in the list, e.g. "Commercial steel · 0.045 mm".</summary>
    public static string Line(Preset p, bool us)
        => p.Key is "" or "own" ? p.Label : p.Label + " · " + Units.Show(Q.SmallLength, p.Ks, us);

    /// <summary>The roughness of a rough wall tag, e.g. "rough · ks 0.045 mm (commercial steel)".</summary>
    public static string Text(Roles.Tag t, bool us)
    {
        var p = Presets.FirstOrDefault(x => x.Key == (t.KsPreset ?? "") && x.Key is not ("" or "own") && Math.Abs(x.Ks - t.Ks) < 1e-12);
        return "rough · ks " + Units.Show(Q.SmallLength, t.Ks, us) + (p != null ? " (" + p.Label.ToLowerInvariant() + ")" : "");
    }

    /// <summary>A warning when ks reaches past half the wall cells (<paramref name="cellM"/> on the
    /// <paramref name="level"/> mesh): the wall function counts it as at most that; null otherwise.</summary>
    public static string? Check(double ks, double cellM, bool us, string level)
    {
        if (ks <= 0 || cellM <= 0 || ks <= 0.5 * cellM) return null;
        return $"ks {Units.Show(Q.SmallLength, ks, us)} is more than half the wall cells ({Units.Show(Q.SmallLength, cellM, us)} on {level}): "
            + "the solver counts the roughness as at most half a cell there, so the friction comes out lower than a pipe table's. A coarser mesh at the wall keeps more of it.";
    }
}
