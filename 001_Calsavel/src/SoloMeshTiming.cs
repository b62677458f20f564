using System.Diagnostics;
using System.Linq;

namespace Calsavel;

/// <summary>Stage timing for the two meshes (SetupMesher, ConvertSurface), so every stage
/// is measured. Active only between Begin and End, so a direct call of either method logs
/// nothing.</summary>
public static class SoloMeshTiming
{
    /// <summary>
    /// The state is static, so only one route is timed at a time. A second Begin restarts the clock
    /// and drops the parts so far.
    /// </summary>
    private static Stopwatch clock;
    private static long last;
    private static System.Collections.Generic.List<(string what, long ms)> parts;

    /// <summary>The last route's one-line timing (logged by End).</summary>
    public static string LastLine;

    public static void Begin() { clock = Stopwatch.StartNew(); last = 0; parts = new(); }
    public static void Mark(string what)
    {
        if (clock == null) return;
        long now = clock.ElapsedMilliseconds;
        // Each part is the time since the previous mark, not since Begin.
        parts.Add((what, now - last));
        last = now;
    }
    public static void End(string route)
    {
        if (clock == null) return;
        long total = clock.ElapsedMilliseconds;
        string line = $"{route}: {total} ms: " + string.Join(" · ", parts.Select(p => $"{p.what} {p.ms}")) +
                      $" · the rest {total - last}";
        // Clearing the clock makes later Mark and End calls do nothing until the next Begin.
        clock = null;
        Log.Write(LastLine = line);
    }
}
