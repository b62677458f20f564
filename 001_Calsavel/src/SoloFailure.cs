namespace Calsavel;

/// <summary>Why a run failed and what to do, for the notice: the engine's own why and fix when
/// job.json gives them, otherwise read from the error and the run folder's logs.</summary>
public static class SoloFailure
{
    /// <summary>
    /// The first match wins, so order matters: a log that names both "memory" and "mesh" gives the
    /// memory reason. A match is a case-insensitive part of a word: "diverg" matches "diverged",
    /// and "licen" matches "license".
    /// </summary>
    private static readonly (string has, string why, string fix)[] Known =
    {
        ("memory", "The computer ran out of memory for this mesh.", "Choose fewer cells in 4 Mesh (Draft or Coarse), close other programs, and run again."),
        ("no space", "The disk is full.", "Free some space on the disk of the jobs folder, or delete old runs, and run again."),
        ("disk full", "The disk is full.", "Free some space on the disk of the jobs folder, or delete old runs, and run again."),
        ("diverg", "The calculation became unstable (diverged).", "Check the inlet values and the boundaries in 2 Boundaries; a finer mesh in 4 Mesh often helps."),
        ("floating point", "The calculation became unstable (a number overflowed).", "Check the inlet values and the boundaries in 2 Boundaries; a finer mesh in 4 Mesh often helps."),
        ("mesh", "The mesh could not be made.", "Check the part in 1 Geometry (closed bodies, no tiny gaps) or choose another mesh fineness in 4 Mesh."),
        ("licen", "The licence did not allow the run.", "Open Settings › Licence to check the licence."),
        ("python", "The engine could not start.", "Repair the installation (run the set-up again)."),
        ("not found", "A file the run needs is missing.", "Run the study again; if it fails again, repair the installation."),
    };

    public static (string why, string fix) Hint(string folder, string error, string why, string fix)
    {
        // The engine's own why wins, and its fix is returned as it is, even if null.
        if (!string.IsNullOrWhiteSpace(why)) return (why, fix);
        string text = (error ?? "") + "\n" + LogTail(folder);
        foreach (var k in Known)
            if (text.IndexOf(k.has, StringComparison.OrdinalIgnoreCase) >= 0) return (k.why, fix ?? k.fix);
        // Nothing matched: no why, only the engine's fix if there is one.
        return (null, fix);
    }

    /// <summary>The last lines of the run's logs, where the engine tells what went wrong.</summary>
    private static string LogTail(string folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return "";
            return string.Join("\n", Directory.GetFiles(folder, "*.log").Select(f =>
            {
                var lines = File.ReadAllLines(f);
                // The last 40 lines of each log file in the folder, joined in the order GetFiles
                // gives.
                return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 40)));
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }
}
