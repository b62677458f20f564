using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>At most one instance of the shell per home: a second launch, a
/// double click again while Windows is still starting the first, would
/// otherwise open the same study in two shells, each with its own counter of
/// the runs, over one folder of runs. The home is where the runs are, so two
/// homes still run side by side.</summary>
public static class SoloSingle
{
    /// <summary>The process that keeps the run, held until it exits: the
    /// mutex's abandoned state after its holder dies is what the next launch
    /// takes the run over with.</summary>
    private static Mutex? running;
    private static FileStream? held;

    /// <summary>The event a second launch raises, so the first instance comes
    /// to the front.</summary>
    private static EventWaitHandle? front;

    /// <summary>Lets the first instance take the foreground when a second
    /// launch asks it to.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>The mutex name for a home: Local so two sessions of one
    /// machine do not reach into each other, hashed because the name is a
    /// path and a mutex name may not carry a backslash.</summary>
    public static string Key(string home)
    {
        // Trimmed, without a trailing separator and lower-cased, so "C:\Runs\" and "c:\runs" share
        // one key.
        string canon = (home ?? "").Trim().TrimEnd('\\', '/').ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(canon));
        // Only the first 8 bytes of the hash are used: 16 hex characters, with "-run" and "-front"
        // added by First.
        return @"Local\CalsavelCFD-" + Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>Takes the run if it is free; false when another shell on this
    /// home has it. A handle held while the shell runs, so the run is freed
    /// the moment the process is gone, clean or crashed.</summary>
    public static bool First(string home)
    {
        string key = Key(home);
        // Both launches open the same named event, so Set in the second reaches the first
        // instance's wait.
        front ??= new EventWaitHandle(false, EventResetMode.AutoReset, key + "-front");
        // created is true only when no process has this mutex open. Windows closes a dead holder's
        // handle, so the next launch creates it afresh.
        var mine = new Mutex(initiallyOwned: true, key + "-run", out bool created);
        // Mono keeps a named mutex inside its process: a lock on a file in the home, freed by the
        // system when the process ends, holds the run across processes there.
        if (created && Type.GetType("Mono.Runtime") != null)
            try { Directory.CreateDirectory(home); held = new FileStream(Path.Combine(home, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); held.Lock(0, 1); }
            catch (IOException) { held?.Dispose(); held = null; created = false; mine.ReleaseMutex(); }
        if (created)
        {
            running = mine;
            return true;
        }
        // This handle never took ownership; dropping it leaves the first instance's hold intact.
        mine.Dispose();
        // -1 lets any process take the foreground, including the first instance. Failures are
        // ignored: the launch reports false either way.
        try { AllowSetForegroundWindow(-1); } catch { }
        try { front.Set(); } catch { }
        return false;
    }

    /// <summary>Waits on the event a second launch raises, keeping the shell
    /// to the front each time; raised through the form's own BeginInvoke, so
    /// the form is only ever touched on its own thread. A background thread,
    /// ended by the process.</summary>
    public static void Listen(Form? main, Action toFront)
    {
        var ev = front;
        if (ev is null || main is null) return;
        new Thread(() =>
        {
            while (true)
            {
                // Disposing the event makes WaitOne throw, which ends the loop.
                try { ev.WaitOne(); } catch { return; }
                if (main.IsDisposed) return;
                // BeginInvoke throws once the window handle is gone; the thread then ends.
                try { main.BeginInvoke(toFront); } catch { return; }
            }
        }) { IsBackground = true, Name = "SoloSingle" }.Start();
    }

    /// <summary>Brings the shell to the front: a minimised shell -> its window
    /// back from the taskbar, and an open modal form in front of it; a form gone
    /// after its close has started -> the event taken for nothing.</summary>
    public static void ToFront(Form? main)
    {
        if (main is null || main.IsDisposed) return;
        Log.Write("a second start of Calsavel on this home: this window comes to the front");
        // Activate alone does not restore a minimised window.
        if (main.WindowState == FormWindowState.Minimized)
            main.WindowState = FormWindowState.Normal;
        main.Activate();
        // An open modal form is put over the shell so input lands there. A failure leaves the
        // shell in front.
        if (SoloSwitch.Modal is { } modal) try { Ui.Front(modal); } catch { }
    }

    internal static void ReleaseForTest()
    {
        // ReleaseMutex throws unless it is called on the thread that took the mutex; that throw is
        // swallowed and the handle still disposed.
        try { running?.ReleaseMutex(); } catch { }
        try { running?.Dispose(); } catch { }
        running = null;
        held?.Dispose(); held = null;
        try { front?.Dispose(); } catch { }
        front = null;
    }
}
