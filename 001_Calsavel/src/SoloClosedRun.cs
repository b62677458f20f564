using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Calsavel;

public static class SoloClosedRun
{
    public const string Key = "closed_by_user";
    public const string MeshLine =
        "Calsavel was closed while this mesh was being made, so the meshing ended there.";
    public const string TreeWords = "ended when Calsavel was closed";
    public const string StepLine =
        "Calsavel was closed while the last run was going on, so the run ended there; run again";

    /// <summary>Mark a run that Calsavel ended on the way out as stopped - what stopped it was
    /// Calsavel being closed, never the work or its settings.</summary>
    public static void Mark(string dir)
    {
        var path = Path.Combine(dir, "job.json");
        Exception? last = null;
        // Up to ten tries 50 ms apart, about half a second, in case the file is briefly held;
        // after that the run is only logged and nothing is thrown.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                // job.json is tiny, so read and replace it whole.
                var job = System.Text.Json.Nodes.JsonNode.Parse(RunState.ReadShared(path))
                          as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
                var now = DateTime.UtcNow.ToString("u");
                job["status"] = "stopped";
                job[Key] = true;
                job["closed_line"] =
                    "Calsavel was closed while this run was going on, so the run ended there.";
                // Left in place, an earlier failure's error and fix would still show beside the
                // stopped status.
                foreach (var stale in new[] { "error", "why", "fix", "failed_utc" })
                    job.Remove(stale);
                job["stopped_utc"] = now;
                job["ended_utc"] = now;
                // The new content goes to a side file first and then replaces job.json, so a write
                // that fails leaves the old record whole.
                var next = path + ".closed.tmp";
                File.WriteAllText(next, job.ToJsonString(new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }), new UTF8Encoding(false));
                File.Move(next, path, true);
                return;
            }
            catch (Exception e)
            {
                last = e;
                System.Threading.Thread.Sleep(50);
            }
        }
        Log.Write($"closed run: {dir} could not be marked: {last?.Message}");
    }

    /// <summary>Show a run Calsavel ended on the way out the way it was left - "Calsavel was closed while
    /// this run was going on, so the run ended there" - instead of calling it failed.</summary>
    public static void Read(RunState? r, System.Text.Json.JsonElement root)
    {
        if (r is null || root.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;
        var written = root.TryGetProperty(Key, out var v)
                      && v.ValueKind == System.Text.Json.JsonValueKind.True;
        // Runs put down first had no such marker, so a failure with the line Quit used to write still
        // reads as the close it was.
        var line = root.TryGetProperty("error", out var e)
                   && e.ValueKind == System.Text.Json.JsonValueKind.String
                   ? e.GetString()
                   : null;
        // Only a failure whose error is word for word the old close sentence counts; every other
        // failure stays failed.
        var legacy = r.Status == "failed" && line == "Calsavel was closed while this run was going on, so the run ended there.";
        if (!((written && r.Status == "stopped") || legacy))
            return;
        r.Status = "stopped";
        // A mesh gets its own sentence; Is accepts only these two.
        r.Message = r.IsMesh ? MeshLine : "Calsavel was closed while this run was going on, so the run ended there.";
    }

    /// <summary>
    /// Matches the exact sentences Read sets, so any change to those words has to be made here too,
    /// or closed runs stop being recognised.
    /// </summary>
    public static bool Is(RunState? r) =>
        r is not null && r.Status == "stopped"
        && (r.Message == "Calsavel was closed while this run was going on, so the run ended there." || r.Message == MeshLine);

    /// <summary>Calsavel ended this run on the way out, according to the run's own record.</summary>
    public static bool IsFolder(string? folder)
    {
        // Any failure reading the record counts as not closed.
        try { return !string.IsNullOrEmpty(folder) && Is(RunState.Read(folder)); }
        catch { return false; }
    }

    /// <summary>The one plain line a run Calsavel ended on the way out was ended on. Null for any
    /// other run.</summary>
    public static string? Line(RunState? r)
    {
        if (Is(r))
            return r!.Message;
        // No run ever started, or only the mesh was queued, when Calsavel was closed: the same words.
        if (r is not null && r.Status == "cancelled")
        {
            var line = r.Line;
            if (line is not null && line.StartsWith("Cancelled before it started"))
                return line;
        }
        return null;
    }
}
