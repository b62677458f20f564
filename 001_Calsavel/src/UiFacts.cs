using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>The words the user reads, each in one place, so that software that reads the screen (a screen reader, a screen agent) and a sighted helper hear and see the same order, the same words.</summary>
public static class SoloTerms
{
    /// <summary>A body's name for itself, including the little suffix for the program's own air box.</summary>
    public static string BodyName(CadShape.SurfaceBody b, string named)
    {
        if (!IsHollow(b)) return AirBox.IsOurs(b) ? named + "  ·  Calsavel's own air box" : named;
        // A cavity, not a flow: its one word on every face.
        return HollowBody;
    }
    /// <summary>Whether the <see cref="CadShape.SurfaceBody.Info"/> names a body a hollow, read in one place,
    /// so that none of the places that name a body disagrees with another about what it is.</summary>
    public static bool IsHollow(CadShape.SurfaceBody? b)
    {
        // A failing Info read counts as not hollow. The match is ordinal and case-sensitive.
        try { return b?.Info?.Derived == "hollow"; } catch { return false; }
    }
    /// <summary>Its line in the body's words list: <see cref="HollowRowWords"/> for a hollow, <c>solid body</c> otherwise.</summary>
    public static string BodyRowWords(CadShape.SurfaceBody? b) =>
        IsHollow(b) ? HollowRowWords : "solid body";
    /// <summary>A hollow body's first role entry reads as a cavity instead of <c>Solid body</c>.</summary>
    public static void HollowRoleWords(CadShape.SurfaceBody? b, ComboBox? cb)
    {
        // Only an entry reading exactly "Solid body" is replaced. A second call finds HollowRole
        // there and does nothing.
        if (!IsHollow(b) || cb is null || cb.Items.Count == 0 || cb.Items[0] as string != "Solid body") return;
        // Keep the selection across the change of that one entry's text: assigning a new Items[0]
        // can clear it.
        int picked = cb.SelectedIndex;
        cb.Items[0] = HollowRole;
        if (cb.SelectedIndex != picked) cb.SelectedIndex = picked;
    }
    public const string Around = "flow around a part", IntentInside = "Flow inside a part (pressure drop, flow split)", IntentHeat = "Heat: the temperatures of a part cooled by a flow or by still air", HollowBody = "The part (the hollow in the fluid body)", HollowRole = "Carved out of the fluid", HollowRowWords = "carved out of the fluid";
    /// <summary><see cref="Around"/> as written in a title or at the start of a sentence: its first letter capitalized.</summary>
    public static string AroundTitle
    {
        // Around is a non-empty constant, so index 0 exists: "flow around a part" becomes "Flow
        // around a part".
        get { char c = char.ToUpperInvariant(Around[0]); return c + Around.Substring(1); }
    }
    public static string IntentAround { get { return AroundTitle + " (drag, lift)"; } }
}

/// <summary>A tooltip that fits its box to its text, keeps itself on screen, and refuses to show while the cursor is somewhere else.
/// <para>The tip's maximum width (<c>TTM_SETMAXTIPWIDTH</c>) is set before it is shown, and the size is measured from the same
/// words, so nothing wraps that should not. Every tooltip on the page is one.</para></summary>
[DesignerCategory("Code")]
public class SoloToolTip : ToolTip
{
    // Every adapter's tooltips, weakly held.
    static readonly List<WeakReference<SoloToolTip>> made = new List<WeakReference<SoloToolTip>>();
    static void Known(SoloToolTip t)
    {
        // Dead entries are pruned on each add, so the list grows only with live tooltips.
        lock (made) { made.RemoveAll(w => !w.TryGetTarget(out _)); made.Add(new WeakReference<SoloToolTip>(t)); }
    }
    /// <summary>The words any live tooltip shows for <paramref name="c"/>, or an empty string if none has any.</summary>
    internal static string TipOf(Control c)
    {
        // The first live tooltip with text for c wins, in the order they were made.
        lock (made)
            foreach (var w in made)
                if (w.TryGetTarget(out var t))
                    try { var s = t.GetToolTip(c); if (!string.IsNullOrEmpty(s)) return s; } catch { }
        return "";
    }
    /// <summary>
    /// Sets the tip's text for <paramref name="c"/>; the first time it gets text, relays a mouse-move at
    /// <paramref name="at"/> to the tip with <c>TTM_RELAYEVENT</c> so that it shows there.
    /// </summary>
    internal static void SetAtMouse(ToolTip tip, Control c, string text, System.Drawing.Point at)
    {
        if (tip is null || c is null) return;
        if (text is null) text = "";
        // Reading the text back first: a control that already had a tip needs nothing relayed.
        bool first = !string.IsNullOrEmpty(tip.GetToolTip(c));
        if (tip.GetToolTip(c) != text) tip.SetToolTip(c, text);
        // No relay for cleared text, or before the control has a handle: reading c.Handle would
        // create one.
        if (first || text.Length == 0 || !c.IsHandleCreated) return;
        var win = HandleOf(tip);
        if (win == IntPtr.Zero) return;
        var msg = new MSG
        {
            hwnd = c.Handle, message = 0x200 /*WM_MOUSEMOVE*/, wParam = IntPtr.Zero,
            lParam = ((at.Y & 0xffff) << 16) | (at.X & 0xffff), time = Environment.TickCount,
        };
        var screen = c.PointToScreen(at);
        msg.ptX = screen.X; msg.ptY = screen.Y;
        // Placed after the text is set, so the tip's text changes even with no display; only the
        // relay is skipped.
        if (Ui.NoScreen && !RelayWithoutScreen) return;  // no display to relay to
        // TTM_RELAYEVENT takes a pointer to a MSG, so the struct is copied to unmanaged memory.
        // SendMessage returns only after the tip has read it, so the block is freed right after,
        // even if the send throws.
        var p = Marshal.AllocHGlobal(Marshal.SizeOf<MSG>());
        try
        {
            Marshal.StructureToPtr(msg, p, false);
            SendMessage(win, TTM_RELAYEVENT, IntPtr.Zero, p);
            Relayed++;
        }
        finally { Marshal.FreeHGlobal(p); }
    }
    /// <summary>The tip's window handle, as <see cref="HandleOf"/> reads it.</summary>
    internal static nint WindowOf(ToolTip t) => HandleOf(t);
    /// <summary>Is the cursor over <paramref name="c"/> right now, as the system sees it rather than as the last mouse event said.</summary>
    internal static bool MouseOver(Control c)
    {
        try
        {
            // When the answer is unknown (no handle, no window found, or an error), this says
            // "over". A popup is cancelled only when some other window is known to be under the
            // cursor.
            if (c is null || !c.IsHandleCreated) return true;
            nint at = UnderCursor?.Invoke() ?? IntPtr.Zero;
            // IsChild counts windows nested inside the control as the control itself.
            return at == IntPtr.Zero || at == c.Handle || IsChild(c.Handle, at);
        }
        catch { return true; }
    }
    /// <summary>The window under the system cursor, or none where there is no display or the system cannot answer.</summary>
    internal static Func<nint> UnderCursor = () =>
    {
        if (Ui.NoScreen) return IntPtr.Zero;  // no display to ask
        try { var p = System.Windows.Forms.Cursor.Position; return WindowFromPoint(new POINT { X = p.X, Y = p.Y }); }
        catch { return IntPtr.Zero; }
    };
    /// <summary>
    /// Sequential layout keeps the fields in declaration order for the marshalled block the tip
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MSG { public nint hwnd; public int message; public nint wParam, lParam; public int time, ptX, ptY; }
    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int L, T, R, B; }
    /// <summary>
    /// 0x400 is WM_USER; the tooltip messages are numbered from it.
    /// </summary>
    const int TTM_RELAYEVENT = 0x400 + 7;
    const int TTM_SETMAXTIPWIDTH = 0x400 + 24;
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
    static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll", EntryPoint = "IsChild")]
    static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    static extern bool IsWindowVisible(nint h);
    /// <summary>The widest a tip may be, in the window's logical pixels, scaled the way every other measure here is.</summary>
    public const int MaxLogical = 480;
    public static int MaxPx => Ui.Px(MaxLogical);

    public SoloToolTip() { Popup += Fit; Known(this); }
    public SoloToolTip(System.ComponentModel.IContainer container) : base(container) { Popup += Fit; Known(this); }
    /// <summary>The font a tooltip is set in.</summary>
    public static Font TipFont => SystemFonts.StatusFont ?? SystemFonts.DefaultFont;
    /// <summary>The size of <paramref name="text"/> set in <paramref name="font"/>, wrapped at <paramref name="max"/>, plus the tip's padding.</summary>
    public static Size SizeFor(string text, Font font, int max)
    {
        // A height of 0 leaves height unbounded; WordBreak wraps at max, and NoPrefix shows '&' as
        // itself.
        var raw = TextRenderer.MeasureText(text, font, new Size(max, 0),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        int pad = Ui.Px(10);
        // Width is clamped because one unbreakable word can measure wider than max.
        return new Size(Math.Min(raw.Width, max) + pad, raw.Height + Ui.Px(8));
    }

    /// <summary>Whether the last popup was cancelled because the cursor had left its control.</summary>
    internal bool LastCancelled;
    internal Size LastSize;
    internal int LastMaxSent;
    /// <summary>How many tips were relayed in place of a show; a test's count that the relay worked at all.</summary>
    internal static int Relayed;
    // Relays are sent without a display only where a test asks for them.
    internal static bool RelayWithoutScreen;

    void Fit(object? sender, PopupEventArgs e)
    {
        try
        {
            if (e.AssociatedControl != null && !MouseOver(e.AssociatedControl))
            {
                e.Cancel = true;  // a request for a moment the cursor is no longer at
                LastCancelled = true; return;
            }
            LastCancelled = false;
            string? text = e.AssociatedControl != null ? GetToolTip(e.AssociatedControl) : null;
            if (string.IsNullOrEmpty(text)) return;
            int max = MaxPx;
            var win = HandleOf(this);
            // The width limit is sent before measuring, so the native tip wraps at the same width
            // SizeFor wraps at.
            if (win != IntPtr.Zero) { SendMessage(win, TTM_SETMAXTIPWIDTH, IntPtr.Zero, max); LastMaxSent = max; }
            var wanted = SizeFor(text, TipFont, max);
            e.ToolTipSize = Sized(e.ToolTipSize, wanted);
            LastSize = e.ToolTipSize;
            // Once the tip is shown, move it back inside the screen if part of it is off.
            var c = e.AssociatedControl;
            if (c != null && c.IsHandleCreated && win != IntPtr.Zero)
                c.BeginInvoke(new Action(() => KeepTipOnScreen(win)));
        }
        catch (Exception ex) { Log.Write($"tooltip: {ex.Message}"); }
    }

    /// <summary>Moves the shown tip's window back inside the screen it is on, without touching its size.</summary>
    static void KeepTipOnScreen(IntPtr win)
    {
        try
        {
            if (!IsWindowVisible(win) || !GetWindowRect(win, out RECT r)) return;
            var tip = System.Drawing.Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
            System.Drawing.Point want = OnScreen(tip, Screen.FromRectangle(tip).Bounds);
            // 0x15 is NOSIZE (1), NOZORDER (4) and NOACTIVATE (0x10), so the zero width and height
            // are ignored.
            if (want != tip.Location) SetWindowPos(win, IntPtr.Zero, want.X, want.Y, 0, 0, 0x15 /*NOSIZE|NOZORDER|NOACTIVATE*/);
        }
        catch (Exception ex) { Log.Write($"tooltip: {ex.Message}"); }
    }
    /// <summary>The tip's size: never wider than the words need, and at least as tall as they need.</summary>
    internal static Size Sized(Size windows, Size want)
    {
        // Example: Windows proposes 600×20 and the text wants 300×44, giving 300×44.
        return new Size(Math.Min(windows.Width, want.Width), Math.Max(windows.Height, want.Height));
    }
    /// <summary>The window's top-left that keeps every point of <paramref name="tip"/> inside <paramref name="screen"/>: a tip larger
    /// than the screen is anchored at the screen's top-left rather than sized to fit.</summary>
    internal static System.Drawing.Point OnScreen(System.Drawing.Rectangle tip, System.Drawing.Rectangle screen)
    {
        // Example: screen 0,0 to 1920×1080, tip at x 1800 and 300 wide gives x = max(0, min(1800,
        // 1620)) = 1620. When the tip is wider than the screen, Right - Width falls below Left,
        // and Max picks Left.
        return new System.Drawing.Point(
            Math.Max(screen.Left, Math.Min(tip.Left, screen.Right - tip.Width)),
            Math.Max(screen.Top, Math.Min(tip.Top, screen.Bottom - tip.Height)));
    }

    internal void PopupForTest(PopupEventArgs e) => Fit(this, e);

    /// <summary>The tip's window handle, reached by reflection through <c>ToolTip</c>'s <c>Handle</c> property; where that is not
    /// a handle itself, the handle field of the object it returns.</summary>
    static nint HandleOf(ToolTip t)
    {
        // Zero means no handle was found; every caller then skips its native message.
        var p = typeof(ToolTip).GetProperty("Handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var w1 = p?.GetValue(t);
        if (w1 is nint n) return n;
        if (w1 is null) return IntPtr.Zero;
        var f = w1.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).FirstOrDefault(x => x.FieldType == typeof(nint) || x.FieldType == typeof(IntPtr));
        return f != null ? (nint)f.GetValue(w1)! : IntPtr.Zero;
    }
}
