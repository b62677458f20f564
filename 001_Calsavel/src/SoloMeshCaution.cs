using System.Linq;
using System.Text.Json;

namespace Calsavel;

/// <summary>The mesh level's mark on the progress page: a quick, Draft or coarser-than-
/// Standard mesh gets its word. The web half is calsavel.meshLevel; this file owns the
/// words and the call.</summary>
public static class SoloMeshCaution
{
    /// <summary>The mark of a quick or Draft mesh ("Draft"), or of one below the Standard
    /// floor ("Coarse"), else null.</summary>
    public static string Label(string level, bool quick)
    {
        // Quick and Draft are checked before the empty test, so a quick run with no level name
        // still reads "Draft".
        if (quick || level == "Draft") return "Draft";
        if (string.IsNullOrWhiteSpace(level)) return null;
        // Job.Marks must hold a "Standard" entry; First throws without one.
        long standard = Job.Marks.First(m => m.Level == "Standard").Cells;
        return Job.TargetCells(level) < standard ? "Coarse" : null;
    }

    /// <summary>The caution JS: the mark (JSON string or null), whether there is one, and
    /// whether the run is on the Free plan.</summary>
    public static string Js(RunInfo r)
    {
        string label = r == null ? null : Label(r.Level, r.Quick);
        // The serializer writes either a quoted JSON string or null. The leading guard makes the
        // call do nothing when the page script has not defined meshLevel.
        return $"calsavel.meshLevel && calsavel.meshLevel({JsonSerializer.Serialize(label)}, {(label != null ? "true" : "false")}, {(SoloPlan.IsFree ? "true" : "false")})";
    }
}
