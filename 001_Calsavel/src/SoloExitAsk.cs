//
// Closing the window while a job is still working: what to say, and the one question. Does not
// close anything itself.
//

using System.Windows.Forms;

namespace Calsavel;

public static class SoloExitAsk
{
    /// <summary>What to say. The title names the whole matter, so the question and its answers
    /// read as one.</summary>
    public const string Title = "close Calsavel";
    public const string RunLine = "A run is in progress. Closing Calsavel stops it.";
    public const string MeshLine = "A mesh is being made. Closing Calsavel stops it.";
    public const string KeepRun = "Keep running";
    public const string StopRun = "Close and stop the run";
    public const string KeepMesh = "Keep meshing";
    public const string StopMesh = "Close and stop meshing";

    /// <summary>What waits with it: saying how many wait with the one running is how the user
    /// learns they will not be started.</summary>
    public static string WaitingLine(int n)
    {
        // Zero or a negative count gives null, so nothing about waiting jobs is added.
        if (n <= 0) return null;
        return n == 1 ? "1 more job is waiting; it will not be started." : $"{n} more jobs are waiting; they will not be started.";
    }

    /// <summary>The job still working, if there is one; null once it has ended. A job that cannot
    /// be known to work counts as no, so the form closes rather than the user being asked about a ghost.</summary>
    public static IRunHandle InProgress
    {
        get
        {
            try
            {
                var live = SoloRun.Live;
                return live != null && !live.HasEnded ? live : null;
            }
            catch
            {
                return null; // a job that cannot be known to work does not keep the program open
            }
        }
    }

    /// <summary>Whether to let the close go on: asks only while a job still works. "Yes" lets it go,
    /// with the closing loop stopping the job.</summary>
    public static bool Ask(IWin32Window owner)
    {
        var live = InProgress;
        if (live == null) return true;
        bool mesh = false;
        // If the job's state cannot be read, the run wording is used.
        try { mesh = RunState.Read(live.JobDir).IsMesh; }
        catch (System.Exception error) { Log.Write("close: the job in progress: " + error.Message); }
        var line = mesh ? MeshLine : RunLine;
        var stop = mesh ? StopMesh : StopRun;
        var keep = mesh ? KeepMesh : KeepRun;
        try
        {
            // If the waiting jobs cannot be counted, the question is still asked, just without
            // that sentence.
            var waiting = WaitingLine(SoloRun.Waiting().Count);
            if (waiting != null) line += " " + waiting;
        }
        catch (System.Exception error)
        {
            Log.Write("close: the jobs waiting: " + error.Message);
        }
        // The question is logged before it is shown and the answer after, so the log holds both.
        Log.Write($"close: question: {line} [{keep}] [{stop}]");
        // stop is the answer that returns true and lets the close go on. keep returns false.
        var answer = Ui.Confirm(Title, line, stop, keep, owner);
        Log.Write("close: " + (answer ? stop : keep));
        return answer;
    }
}
