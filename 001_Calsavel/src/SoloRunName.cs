using System.Globalization;
using System.Text.RegularExpressions;

namespace Calsavel;

/// <summary>The shell's words for study meshes, where the engine words a level
/// by its count: a result is addressed by level where there is no level list,
/// and "mesh 5.5M" reads as the level a user had chosen themselves, which it
/// never was.</summary>
public static class SoloRunName
{
    /// <summary>Words built from engine wording swap the engine's "mesh N" for
    /// "mesh, level N".</summary>
    public static string InName(string shown)
        => string.IsNullOrEmpty(shown)
            ? shown
            : Regex.Replace(shown, @"\bmesh (\d+(?:\.\d+)?[kKmM])(?= |$)",
                m => "mesh, " + Level(m.Groups[1].Value));

    /// <summary>A level word from a count: "5.5M" or "16.4k" -> "level" and the
    /// cell count; anything that is not such a count -> returned unchanged.</summary>
    public static string Level(string level)
    {
        if (string.IsNullOrEmpty(level)) return level;
        // Either case of suffix is accepted, with optional space before it.
        var m = Regex.Match(level.Trim(), @"^(\d+(?:\.\d+)?)\s*([kKmM])$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
            return level;
        // The rounding absorbs floating-point error. Example: "16.4k" -> 16,400 cells, "5.5M" ->
        // 5,500,000 cells.
        long cells = (long)System.Math.Round(n *
            (char.ToLowerInvariant(m.Groups[2].Value[0]) == 'm' ? 1_000_000 : 1_000));
        return "level " + Fmt.Cells(cells);
    }
}
