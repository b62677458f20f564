/*
 * Keeps every window of a thread off the screen and records each attempt to show one. Install puts
 * two per-thread hooks on the calling thread. The CBT hook (Hook) vetoes visible top-level
 * creation, activation and focus changes. The call-window hook (CallHook) subclasses each new
 * top-level window with a NoShow keeper that strips later show requests. Check hides anything that
 * still became visible, and Uninstall disposes forms and destroys remaining windows before
 * unhooking. Hook handles, delegates and keepers are thread-static, while Violations, LeftOpen and
 * WindowsDisposed are shared by all threads; PartViews separately ties a view to a part model
 * weakly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel
{
    /// <summary>
    /// The screen never lights up. While this is installed on a thread, it
    /// refuses every attempt there to create a visible top-level window, or to
    /// show, activate or focus a window. Each such attempt is recorded in
    /// <see cref="Violations"/>.
    /// </summary>
    public static class NoScreenGuard
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int id, HookProc p, IntPtr mod, uint thread);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint thread, EnumProc p, IntPtr l);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>
        /// A CBT hook gets one of the HCBT codes as its code argument; the style bits are tested
        /// both on CREATESTRUCT.style and on the GetWindowLong style value.
        /// </summary>
        const int WH_CBT = 5, HCBT_CREATEWND = 3, HCBT_ACTIVATE = 5, HCBT_SETFOCUS = 9;
        const int WS_VISIBLE = 0x10000000, WS_CHILD = 0x40000000;

        /// <summary>
        /// Handle of this thread's CBT hook; Installed reports whether it is non-zero.
        /// </summary>
        [ThreadStatic] static IntPtr hook;
        /// <summary>
        /// Makes sure the ThreadException handler is added once per thread even if Install runs
        /// again.
        /// </summary>
        [ThreadStatic] static bool errorsHeard;

        /// <summary>
        /// Plain static lists, so entries from every guarded thread land in the same list and
        /// nothing here clears them.
        /// </summary>
        public static readonly List<string> Violations = new List<string>();
        public static readonly List<string> LeftOpen = new List<string>();

        private delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
        // Kept so the delegate is not collected while the hook is in.
        [ThreadStatic] static HookProc proc;

        /// <summary>
        /// Builds a window by running <paramref name="create"/>.
        /// </summary>
        internal static void Build(System.Windows.Forms.Form f, Action create)
        {
            create();
        }
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        /// <summary>
        /// Field order matches the native CREATESTRUCT, so PtrToStructure reads style at the right
        /// offset; reordering would break the creation check.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CREATESTRUCT
        {
            public IntPtr lpCreateParams, hInstance, hMenu, hwndParent;
            public int cy, cx, y, x;
            public int style;
            public IntPtr lpszName, lpszClass;
            public int dwExStyle;
        }
        /// <summary>
        /// For HCBT_CREATEWND the hook's lParam points to this, and lpcs points on to the
        /// CREATESTRUCT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CBT_CREATEWND { public IntPtr lpcs, hwndInsertAfter; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr h);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);

        [ThreadStatic] static Dictionary<IntPtr, NoShow> keepersField;
        /// <summary>
        /// Mirrors the native CWPSTRUCT order (lParam, wParam, message, hwnd) that a WH_CALLWNDPROC
        /// hook receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct CWPSTRUCT
        {
            public IntPtr lParam;
            public IntPtr wParam;
            public int message;
            public IntPtr hwnd;
        }
        /// <summary>
        /// Created lazily because an initializer on a ThreadStatic field would run only for the
        /// first thread; the map also keeps each NoShow alive while its window lives.
        /// </summary>
        private static Dictionary<IntPtr, NoShow> keepers
        {
            get { return keepersField ?? (keepersField = new Dictionary<IntPtr, NoShow>()); }
        }
        /// <summary>
        /// Runs before each message is delivered to a window on this thread. A negative code is
        /// only passed on.
        /// </summary>
        static IntPtr CallHook(int code, IntPtr w, IntPtr l)
        {
            try
            {
                if (code >= 0)
                {
                    CWPSTRUCT cw = Marshal.PtrToStructure<CWPSTRUCT>(l);
                    const int WM_CREATE = 0x1;
                    // Index -16 reads the window style; ContainsKey stops a second WM_CREATE for
                    // the same handle from subclassing it twice.
                    if (cw.message == WM_CREATE
                        && (GetWindowLong(cw.hwnd, -16) & WS_CHILD) == 0
                        && !keepers.ContainsKey(cw.hwnd))
                    {
                        // Every new top-level window gets a keeper that refuses
                        // to let it show.
                        keepers[cw.hwnd] = new NoShow(cw.hwnd);
                    }
                }
            }
            catch { }
            // Exceptions are swallowed so none crosses the native hook chain, and the message
            // always goes on to the next hook.
            return CallNextHookEx(hook2, code, w, l);
        }
        /// <summary>
        /// Turns the guard on, on this thread. Visible top-level windows are not
        /// created, and attempts to show or activate a window are refused and
        /// recorded; focus changes are refused.
        /// </summary>
        public static void Install()
        {
            // Sets the flag Require checks alongside Installed.
            Ui.NoScreen = true;

            // Errors in window handlers are recorded as violations. Heard once,
            // on this thread.
            if (!errorsHeard)
            {
                System.Windows.Forms.Application.ThreadException += (s, e) =>
                    Violations.Add("an error in a window's handler: " + e.Exception);
                errorsHeard = true;
            }

            // Hooks go in once per thread; later calls stop here after the flag and handler steps.
            if (hook != IntPtr.Zero) return;
            proc = Hook;
            // A zero module with this thread's id makes the hook local to this thread.
            hook = SetWindowsHookEx(WH_CBT, proc, IntPtr.Zero, (uint)GetCurrentThreadId());
            // Kept in a field for the same reason as proc.
            proc2 = CallHook;
            const int WH_CALLWNDPROC = 4;
            hook2 = SetWindowsHookEx(WH_CALLWNDPROC, proc2, IntPtr.Zero,
                (uint)GetCurrentThreadId());
            if (hook2 == IntPtr.Zero)
                throw new InvalidOperationException(
                    "The no-screen guard could not be installed (window hook).");
            if (hook == IntPtr.Zero)
                throw new InvalidOperationException(
                    "The no-screen guard could not be installed.");
        }
        /// <summary>
        /// Windows are torn down while the hooks are still in, so nothing shown during disposal
        /// reaches the screen; clearing both handles lets Install hook again.
        /// </summary>
        public static void Uninstall()
        {
            if (hook != IntPtr.Zero) DisposeThreadWindows();
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            if (hook2 != IntPtr.Zero) UnhookWindowsHookEx(hook2);
            hook = hook2 = IntPtr.Zero;
        }

        [ThreadStatic] static IntPtr hook2;
        [ThreadStatic] static HookProc proc2;
        public static int WindowsDisposed;

        /// <summary>
        /// Disposes every form left open on this thread, ends the thread's
        /// WinForms context and destroys whatever windows the thread still has.
        /// A form that fails to dispose is recorded in <see cref="LeftOpen"/>.
        /// Returns the number of forms disposed.
        /// </summary>
        public static int DisposeThreadWindows()
        {
            int done = 0;
            // A snapshot, since disposing removes forms from OpenForms while it is enumerated.
            // Forms owned by another thread are skipped and not counted.
            foreach (var f in System.Windows.Forms.Application.OpenForms
                .Cast<System.Windows.Forms.Form>().ToList())
            {
                try
                {
                    if (f.IsDisposed || f.InvokeRequired) continue;
                    f.Dispose();
                    done++;
                }
                catch (Exception e)
                {
                    // Example: of three open forms, one already disposed and one throwing, done
                    // ends at 1 and LeftOpen gains one entry.
                    LeftOpen.Add($"\"{f.Text}\" ({f.GetType().Name}): {e.GetType().Name}: {e.Message}");
                }
            }
            try { System.Windows.Forms.Application.ExitThread(); }
            catch (Exception e) { LeftOpen.Add("the thread's WinForms context: " + e.Message); }
            // Handles are gathered first and destroyed afterwards, so destroying cannot disturb
            // the enumeration.
            var winds = new List<IntPtr>();
            EnumThreadWindows(GetCurrentThreadId(),
                (h, _) => { winds.Add(h); return true; }, IntPtr.Zero);
            foreach (var h in winds)
                try { DestroyWindow(h); } catch { }
            // Running total across calls and threads.
            WindowsDisposed += done;
            return done;
        }

        public static void Require()
        {
            if (!Installed || !Ui.NoScreen)
                throw new InvalidOperationException(
                    "Drive needs NoScreenGuard.Install() on this thread.");
        }

        /// <summary>
        /// A non-zero return from a CBT hook blocks the operation. Example: style 0x10000000
        /// without WS_CHILD is refused, while 0x50000000 passes because the child bit is set.
        /// </summary>
        private static IntPtr Hook(int code, IntPtr w, IntPtr l)
        {
            try
            {
                if (code == HCBT_CREATEWND)
                {
                    CBT_CREATEWND cw = Marshal.PtrToStructure<CBT_CREATEWND>(l);
                    CREATESTRUCT cs = Marshal.PtrToStructure<CREATESTRUCT>(cw.lpcs);
                    if ((cs.style & WS_CHILD) == 0 && (cs.style & WS_VISIBLE) != 0)
                    {
                        Violations.Add("a visible window was about to be created");
                        return (IntPtr)1;
                    }
                    return CallNextHookEx(hook, code, w, l);
                }
                if (code == HCBT_ACTIVATE)
                {
                    // For HCBT_ACTIVATE, w is the window being activated; its title is cut to 255
                    // characters.
                    StringBuilder text = new StringBuilder(256);
                    GetWindowText(w, text, 256);
                    // What asked: the program's own methods on the stack,
                    // nearest first.
                    string asked = string.Join(" < ", new StackTrace().GetFrames()
                        .Select(f => f.GetMethod())
                        .Where(m => m?.DeclaringType?.Namespace?.StartsWith("Calsavel") == true
                            && m.DeclaringType != typeof(NoScreenGuard)).Take(6)
                        .Select(m => m.DeclaringType.Name + "." + m.Name));
                    Violations.Add($"a window was about to be activated (\"{text}\", from {asked})");
                    return (IntPtr)1; // refuse
                }
                // Focus changes are refused without a record.
                if (code == HCBT_SETFOCUS)
                    return (IntPtr)1;
            }
            catch { }
            // Every other CBT code goes on to the next hook unchanged.
            return CallNextHookEx(hook, code, w, l);
        }
        /// <summary>
        /// Hides every visible window on this thread and records each one as a
        /// violation.
        /// </summary>
        public static void Check()
        {
            // Does nothing unless the CBT hook is in; the callback returns true so enumeration
            // visits every top-level window of the thread.
            if (!Installed) return;
            const int SW_HIDE = 0;
            EnumThreadWindows(GetCurrentThreadId(), (h, _) =>
            {
                if (IsWindowVisible(h))
                {
                    StringBuilder text = new StringBuilder(256);
                    GetWindowText(h, text, 256);
                    Violations.Add($"a window was visible: \"{text}\"");
                    ShowWindow(h, SW_HIDE);
                }
                return true;
            }, IntPtr.Zero);
        }
        /// <summary>
        /// AssignHandle subclasses the window, so its messages pass through WndProc here first.
        /// </summary>
        private sealed class NoShow : System.Windows.Forms.NativeWindow
        {
            string Title
            {
                get { StringBuilder t = new StringBuilder(256); GetWindowText(Handle, t, 256); return t.ToString(); }
            }
            public NoShow(IntPtr h) { AssignHandle(h); }
            string title { get { return Title; } }
            [StructLayout(LayoutKind.Sequential)]
            struct WINDOWPOS
            {
                public IntPtr hwnd, after;
                public int x, y, cx, cy;
                public uint flags;
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // WM_NCDESTROY is a window's last message; dropping it from keepers stops the map
                // holding a dead handle, and base still runs so the subclass is released.
                if (m.Msg == 0x82 /* WM_NCDESTROY */) keepers.Remove(m.HWnd);
                // A non-zero wParam means show; returning without base swallows it, while hide
                // requests pass through.
                if (m.Msg == 0x18 /* WM_SHOWWINDOW */ && m.WParam != IntPtr.Zero)
                { NoScreenGuard.Violations.Add("window \"" + title + "\" was asked to show (refused)"); return; }
                // The flags are altered before the change takes effect and written back, so moves
                // and resizes still happen but showing does not. Example: flags 0x43 become 0x03.
                if (m.Msg == 0x46 /* WM_WINDOWPOSCHANGING */)
                {
                    WINDOWPOS wp = Marshal.PtrToStructure<WINDOWPOS>(m.LParam);
                    const uint SWP_SHOWWINDOW = 0x40;
                    if ((wp.flags & SWP_SHOWWINDOW) != 0)
                    {
                        wp.flags &= ~SWP_SHOWWINDOW;
                        Marshal.StructureToPtr(wp, m.LParam, false);
                        NoScreenGuard.Violations.Add("window \"" + title + "\" was asked to show (refused)");
                    }
                }
                base.WndProc(ref m);
            }
        }
        /// <summary>
        /// Reflects only the CBT hook of the calling thread.
        /// </summary>
        public static bool Installed { get { return hook != IntPtr.Zero; } }
    }

    /// <summary>
    /// Keeps the view of each part model alongside the model, weakly.
    /// </summary>
    public static class PartViews
    {
        /// <summary>
        /// An entry lives only while its model is reachable, and the view is kept alive by the
        /// model, not the model by the view.
        /// </summary>
        readonly static System.Runtime.CompilerServices.ConditionalWeakTable<IPartModel, IPartView> map
            = new System.Runtime.CompilerServices.ConditionalWeakTable<IPartModel, IPartView>();

        /// <summary>Sets the view of a model; a null view removes it.</summary>
        public static void Set(IPartModel part, IPartView view)
        {
            if (part == null) return;
            // Remove comes first because Add throws when the model already has an entry.
            map.Remove(part);
            if (view != null) map.Add(part, view);
        }

        /// <summary>The view of a model, or null where none is set.</summary>
        public static IPartView Of(IPartModel part)
        {
            IPartView view;
            // A null model or one with no entry yields null.
            return part != null && map.TryGetValue(part, out view) ? view : null;
        }
    }
}
