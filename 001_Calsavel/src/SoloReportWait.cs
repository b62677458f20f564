using System;
using System.Collections.Generic;
using System.IO;

namespace Calsavel;

/// <summary>
/// Ends a report request that no worker has taken while Solo's own queue has sat idle for
/// <see cref="Limit"/>, with the sentence <see cref="Line"/> gives.
/// </summary>
public static class SoloReportWait
{
    /// <summary>How long a request may wait on an idle queue before it is ended.</summary>
    public static TimeSpan Limit { get; set; } = TimeSpan.FromMinutes(1);

    static readonly Dictionary<string, DateTime> idleSince = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ends <paramref name="dir"/> if it has been waiting on <see cref="Limit"/> without a worker taking it; whether it did.</summary>
    public static bool NobodyTook(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            // Taken by a worker, or answered already.
            if (File.Exists(Path.Combine(dir, "taken")) || File.Exists(Path.Combine(dir, "status.json")))
            { idleSince.Remove(dir); return false; }
            // A live run, measure or report means the queue is busy. Dropping the entry restarts
            // the wait from zero once it goes idle.
            if (SoloRun.Live != null || SoloRun.LiveMeasure != null || SoloRun.ReportLive)
            { idleSince.Remove(dir); return false; }
            var now = DateTime.UtcNow;
            // The first sighting only starts the clock. A request ends no sooner than a later call
            // at least Limit after it.
            if (!idleSince.TryGetValue(dir, out var start)) { idleSince[dir] = now; return false; }
            if (now - start < Limit) return false;
            // The entry is removed before failing, so a later call on the same folder starts
            // afresh.
            idleSince.Remove(dir);
            SoloRun.FailReport(dir, Line(Limit));
            Log.Write($"solo report: nothing took {dir} within {Limit.TotalSeconds:0} s of an idle queue; ended");
            return true;
        }
        catch (Exception e) { Log.Write("report wait: " + e.Message); return false; }
    }

    /// <summary>The ended request's sentence: how long nothing had started making it.</summary>
    public static string Line(TimeSpan t)
    {
        // 45 s gives "45 seconds", 60 s "1 minute", and 90 s rounds 1.5 to even, giving "2
        // minutes".
        var span = t.TotalSeconds >= 60
            ? $"{Math.Round(t.TotalMinutes):0} minute{(Math.Round(t.TotalMinutes) == 1 ? "" : "s")}"
            : $"{t.TotalSeconds:0} seconds";
        return $"Nothing started making this report within {span}, so it was stopped. Make it again.";
    }
}
