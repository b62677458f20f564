using System;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>Runs work synchronously while letting an optional listener follow its progress.
/// Step() reports the current step to the listener and pumps the message queue. It stops the
/// work if cancellation has been asked. Without a listener every call is a no-op.</summary>
public static class Work
{
    private static Action<string, double> sink;
    private static long lastPump;

    public static bool CancelAsked;

    public static bool Active => sink != null;

    public static string Now { get; private set; }

    /// <summary>Runs f with listener receiving the steps, restoring the previous listener afterwards.</summary>
    public static T Run<T>(Action<string, double> listener, Func<T> f)
    {
        var previous = sink;
        sink = listener;
        CancelAsked = false;
        // Lets the first Step pump at once.
        lastPump = 0;
        try
        {
            return f();
        }
        finally
        {
            sink = previous;
            Now = null;
        }
    }

    /// <summary>Yield from inside the agent. No-op without a window listening.</summary>
    public static void Step(string what, double frac = -1)
    {
        if (sink == null) return;
        Now = what;
        long t = Environment.TickCount64;
        // Steps within 80 ms of the last pump only update Now and skip the listener, message
        // pumping and cancel check, so a step at 1050 after a pump at 1000 is never shown.
        if (t - lastPump < 80) return;
        lastPump = t;
        // A throwing listener must not end the work.
        try { sink(what, frac); }
        catch { }
        Application.DoEvents();
        if (CancelAsked) throw new Canceled();
    }

    public sealed class Canceled : Exception
    {
        public Canceled() : base("Cancelled") { }
    }
}
