using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel.Shell
{
    /// <summary>
    /// Make tool tips ignore the mouse. A tip that appears under the pointer would otherwise
    /// swallow the next click meant for the control beneath it. Every tip window on this
    /// thread is made transparent to the mouse (WS_EX_TRANSPARENT, with WS_EX_LAYERED and a
    /// fully opaque alpha, so the tip keeps its look); the windows are re-checked as the timer
    /// ticks, so a tip made later is covered too.
    /// </summary>
    internal static class TipsPassClicks
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int LWA_ALPHA = 2;

        [DllImport("user32.dll")] private static extern bool EnumThreadWindows(uint tid, EnumProc f, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        private static Timer timer;

        /// <summary>Check the app's own windows now, and keep checking while it runs.</summary>
        public static void Start()
        {
            // A second call is ignored, so only one timer ever runs.
            if (timer != null) return;
            // A Windows Forms timer ticks on the thread that made it. Apply then lists that
            // thread's windows, which is why Start has to be called on the UI thread.
            timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => Apply();
            timer.Start();
            // Run once now so tips that already exist do not wait for the first tick.
            Apply();
        }

        /// <summary>The number of tip windows made transparent to the mouse now.</summary>
        public static int Apply()
        {
            int changed = 0;
            // EnumThreadWindows visits top-level windows only; tip windows are top-level.
            EnumThreadWindows(GetCurrentThreadId(), (h, l) =>
            {
                var cls = new StringBuilder(128);
                GetClassName(h, cls, cls.Capacity);
                // Already changed windows are skipped, so changed counts only windows altered on
                // this pass. The class name is matched as a substring, ignoring case.
                if (cls.ToString().IndexOf("tooltips_class32", StringComparison.OrdinalIgnoreCase) >= 0 && !PassesClicks(h))
                {
                    // WS_EX_TRANSPARENT lets clicks through only together with WS_EX_LAYERED, and
                    // SetLayeredWindowAttributes needs the layered bit already set.
                    SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT);
                    // Alpha 255 keeps a layered tip fully opaque; without this call a layered
                    // window does not draw.
                    SetLayeredWindowAttributes(h, 0, 255, LWA_ALPHA);
                    changed++;
                }
                // Returning true keeps the enumeration going to the last window.
                return true;
            }, IntPtr.Zero);
            return changed;
        }

        /// <summary>Whether a window is already made transparent to the mouse.</summary>
        public static bool PassesClicks(IntPtr h)
        {
            int x = GetWindowLong(h, GWL_EXSTYLE);
            // Both bits are needed; a window with only one of them is set again.
            return (x & WS_EX_LAYERED) != 0 && (x & WS_EX_TRANSPARENT) != 0;
        }
    }
}
