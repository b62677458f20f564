namespace Calsavel;

/// <summary>
/// The quick-first choice the mesher and the transient solver offer before the run:
/// a quick check of the set-up, then the full run.
/// </summary>
public static class SoloQuick
{
    /// <summary>
    /// The fineness of the quick run: Draft, unless the run's own fineness is already
    /// coarser than Draft.
    /// </summary>
    public static string Level(string level) =>
        string.IsNullOrEmpty(level) || Job.TargetCells(level) >= Job.TargetCells("Draft") ? "Draft" : level;

    /// <summary>An estimate is offered only when it actually saves time: the quick one faster
    /// than the run it previews.</summary>
    public static bool Offered(double quickMinutes, double runMinutes) =>
        quickMinutes > 0 && quickMinutes < runMinutes;

    /// <summary>
    /// The quick run in words: the mesh, how long it runs, and what it checks.
    /// </summary>
    public static string Words(Job.Estimate quick, bool transient, double endTime) =>
        $"{(quick?.Fineness == "Draft" ? "Draft mesh" : "the run's own mesh")}, " +
        (transient ? $"a tenth of the time ({Ui.S(0.1 * endTime)} s), then the pictures: checks the set-up"
         : "few iterations, then the pictures: checks the set-up before a long run");
}
