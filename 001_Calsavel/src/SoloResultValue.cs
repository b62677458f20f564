using System;
using System.IO;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// The one number a goal names, read back out of a run's own <c>summary.json</c>.
/// </summary>
public static class SoloResultValue
{
    /// <summary>The goal's value from a run's <c>summary.json</c>, or null when the run holds no such number.</summary>
    public static double? Of(JsonElement sm, string goal)
    {
        if (sm.ValueKind != JsonValueKind.Object) return null;
        // Cd: from the "all objects" force entry when there is one, else from the first entry with a drag.
        if (goal == "Cd" && sm.TryGetProperty("forces", out var fs) && fs.ValueKind == JsonValueKind.Object)
        {
            JsonElement all = default, named = default;
            foreach (var p in fs.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                if (!p.Value.TryGetProperty("drag_N", out var d) || d.ValueKind != JsonValueKind.Number) continue;
                // "all objects" wins wherever it appears, else the first entry with a numeric
                // drag_N. Entries without one are skipped even if they carry Cd.
                if (p.Name == "all objects") all = p.Value;
                else if (named.ValueKind != JsonValueKind.Object) named = p.Value;
            }
            // If the chosen entry lacks a numeric Cd the result is null. Other entries are not
            // tried.
            var o = all.ValueKind == JsonValueKind.Object ? all : named;
            if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty("Cd", out var cd)
                && cd.ValueKind == JsonValueKind.Number) return cd.GetDouble();
        }
        // Δp: pressure_drop.total_Pa.
        if (goal == "Δp" && sm.TryGetProperty("pressure_drop", out var pd)
            && pd.ValueKind == JsonValueKind.Object
            && pd.TryGetProperty("total_Pa", out var tp) && tp.ValueKind == JsonValueKind.Number)
            return tp.GetDouble();
        return null;
    }

    /// <summary>From a run's own <c>results/summary.json</c>, or null.</summary>
    public static double? OfRun(string folder, string goal)
    {
        try
        {
            var path = SoloRunCopies.Res(folder, "summary.json");
            if (!File.Exists(path)) return null;
            // A malformed file throws into the catch below and reads as null after a log line.
            using var doc = JsonDocument.Parse(RunState.ReadShared(path));
            return Of(doc.RootElement, goal);
        }
        catch (Exception e) { Log.Write("result value: " + e.Message); return null; }
    }
}
