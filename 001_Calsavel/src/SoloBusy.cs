using System.Diagnostics;
using System.Runtime.InteropServices;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// The add-in says it is busy while it is. A slow operation shows the wait cursor, a status line, and a
/// line in the log, and the clicks queued against it are dropped once it returns.
/// </summary>
public static class SoloBusy
{
    /// <summary>How long an operation may take before the clicks made during it are dropped.</summary>
    public const int DropClicksAfterMs = 400;

    // Every status line shown, when a test collects them.
    internal static List<string>? Said = null;

    /// <summary>
    /// 0x0201–0x0209 are the client-area button messages and 0x00A1–0x00A9 the non-client ones.
    /// Mouse moves (0x0200) and the wheel (0x020A) fall outside both ranges and are kept.
    /// </summary>
    private const uint
        WM_LBUTTONDOWN = 0x0201, WM_MBUTTONDBLCLK = 0x0209,
        WM_NCLBUTTONDOWN = 0x00A1, WM_NCMBUTTONDBLCLK = 0x00A9,
        PM_REMOVE = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int x, y; }

    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG m, IntPtr hWnd, uint min, uint max, uint remove);

    /// <summary>
    /// Shows the wait cursor and a status line. Disposing the result restores them, logs a slow
    /// operation and drops the clicks made during a long one.
    /// </summary>
    public static IDisposable Show(PartDocument? doc, string line)
    {
        var was = System.Windows.Forms.Cursor.Current;
        // A cursor failure is ignored so the status line is still shown.
        try { System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor; } catch { }
        var say = "Calsavel: " + line;
        try
        {
            Said?.Add(say);
            if (doc != null) doc.App.StatusBarText = say;
        }
        catch (Exception e) { Log.Write("busy: " + e.Message); }
        // The cursor is captured before the wait cursor was set. The stopwatch starts here, after
        // the status line.
        return new End(doc, was, line);
    }

    private sealed class End : IDisposable
    {
        private readonly PartDocument? doc;
        private readonly System.Windows.Forms.Cursor was;
        private readonly string line;
        private bool done;
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public End(PartDocument? doc, System.Windows.Forms.Cursor was, string line)
        { this.doc = doc; this.was = was; this.line = line; }

        public void Dispose()
        {
            // A second Dispose does nothing, so the cursor is not restored twice and clicks are
            // not dropped twice.
            if (done) return;
            done = true;
            try { System.Windows.Forms.Cursor.Current = was ?? System.Windows.Forms.Cursors.Default; } catch { }
            try { if (doc != null) doc.App.StatusBarText = ""; } catch { }
            // Logging starts at 300 ms and dropping at 400 ms, so a 350 ms operation is logged but
            // its clicks are kept.
            if (clock.ElapsedMilliseconds >= 300)
                Log.Write($"busy: \"{line}\" took {clock.ElapsedMilliseconds} ms");
            if (clock.ElapsedMilliseconds >= DropClicksAfterMs) DropClicks();
        }
    }

    /// <summary>
    /// Drops every mouse-button message still queued to this thread, so the clicks that arrived during
    /// the operation are not dispatched after it.
    /// </summary>
    public static int DropClicks()
    {
        int n = 0;
        try
        {
            // A zero hWnd takes messages for any window of this thread. The second peek runs only
            // when the first finds nothing, so each pass removes one message. The cap of 1000
            // bounds the loop.
            while (n < 1000 &&
                   (PeekMessage(out _, IntPtr.Zero, WM_LBUTTONDOWN, WM_MBUTTONDBLCLK, PM_REMOVE) ||
                    PeekMessage(out _, IntPtr.Zero, WM_NCLBUTTONDOWN, WM_NCMBUTTONDBLCLK, PM_REMOVE))) n++;
        }
        catch (Exception e) { Log.Write("busy: the clicks could not be dropped: " + e.Message); }
        if (n > 0) Log.Write($"busy: {n} click message(s) made while the window was busy dropped");
        return n;
    }
}
