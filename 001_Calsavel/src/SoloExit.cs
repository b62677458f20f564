//
// Leaving the program. The watchdog is the backstop: if the process is still there when it fires,
// it is killed rather than left for the user to End from Task Manager.
//

using System.Threading;

namespace Calsavel;

public static class SoloExit
{
    static Thread armed;

    /// <summary>Start the watchdog once. Later calls do nothing: the first clock is the one kept, so
    /// an error path arming it again cannot buy the program more time than the close did.</summary>
    public static void Arm(System.TimeSpan after)
    {
        if (armed != null) return;
        // A background thread does not keep the process alive. If the program ends first, the
        // watchdog ends with it.
        armed = new Thread(() =>
        {
            Thread.Sleep(after);
            // Logging is wrapped so a failing log cannot stop the kill.
            try { Log.Write($"the program had not ended {after.TotalSeconds:0} s after its main window closed: it is ended now"); }
            catch { }
            try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
            catch { System.Environment.FailFast("the program did not end after its main window closed"); }
        })
        { IsBackground = true, Name = "SoloExit" };
        armed.Start();
    }

    // the tests say whether something armed it, not when
    internal static bool Armed => armed != null;
}
