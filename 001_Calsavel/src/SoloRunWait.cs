using System.Text.Json;

namespace Calsavel;

/// <summary>A queued job that nothing takes: this PC's own queue runs the jobs in its jobs folder,
/// so a job there that stays queued with no run live is noted once in the log.</summary>
public static class SoloRunWait
{
    private static readonly HashSet<string> noted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>How long a job may wait with nothing live before it is noted.</summary>
    public static readonly TimeSpan Patience = TimeSpan.FromMinutes(2);

    public static void NobodyTook(string folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !SoloRun.InJobs(folder) || SoloRun.Live != null || SoloRun.Hold) return;
            using var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "job.json")));
            if (!j.RootElement.TryGetProperty("status", out var s) || s.GetString() != "queued") return;
            var since = j.RootElement.TryGetProperty("created_utc", out var c) && DateTime.TryParse(c.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : Directory.GetCreationTimeUtc(folder);
            if (DateTime.UtcNow - since < Patience) return;
            lock (noted) if (!noted.Add(Path.GetFullPath(folder))) return;
            Log.Write($"run wait: {folder} has waited {(DateTime.UtcNow - since).TotalMinutes:0} min queued with no run live here; the queue takes it on its next turn");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }
}
