using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Lays a panel's rows out in one scrolling column when its two columns fit nowhere beside the view,
/// wrapping the rows' flows and labels to the room's width, and puts everything back when the two
/// columns fit again. Every type and variant the panel switches between is measured, so one opening
/// is decided once and keeps its size.
/// </summary>
public static class PanelNarrow
{
    public const bool TwoColumnsAtBottomRight = true;

    /// <summary>The longest a fit took.</summary>
    public static long LongestFitMs;

    /// <summary>Every fit's time, for the total to set against how often one fired.</summary>
    public static long TotalFitMs;

    /// <summary>How many fits ran, for the same.</summary>
    public static int Fits;

    /// <summary>The longest a fit held this thread, taken as kernel + user thread time.</summary>
    public static long LongestFitCpuMs;

    [DllImport("kernel32.dll")]
    private static extern bool GetThreadTimes(nint thread, out long created, out long ended, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    // A key minus its own last segment is its row; a key with no segment stands for itself.
    private static string? RowOf(string? key)
    {
        if (key is null)
        {
            return null;
        }

        int at = key.LastIndexOf('|');
        // "a|b|c" gives "a|b". A key without '|', or whose only '|' is its first character, stands
        // for itself.
        return at <= 0 ? key : key.Substring(0, at);
    }

    private static void Redecide(State s, string why, Rectangle view, Rectangle tree, Rectangle window, Rectangle work, int margin)
    {
        Log.Write("panel narrow: " + why + ": the form is decided again");
        // Saved before EndSession clears the anchor and width, so Decide can reuse them.
        s.PrevAnchor = s.Anchor;
        s.PrevNarrow = s.SessionNarrow;
        s.PrevW = s.SessionW;
        EndSession(s);
        Decide(s, view, tree, window, work, margin);
    }

    // The room over the whole view: the view's width on the working area, at the room's height.
    private static Size WholeView(Rectangle view, Rectangle window, Rectangle work, int margin)
    {
        Size room = PanelPlace.Room(view, window, work, margin);
        int wide = Math.Min(view.Right, work.Right) - Math.Max(view.Left, work.Left) - 2 * margin;
        return new Size(Math.Max(0, wide), room.Height);
    }

    // Whether the two columns, placed beside the view, lie wholly on the working area.
    private static bool OnWork(Rectangle view, Rectangle tree, Rectangle window, Rectangle work, Size two, int margin)
    {
        Point at = PanelPlace.Beside(view, tree, window, work, two, margin, out _);
        return work.Contains(new Rectangle(at, two));
    }

    /// <summary>Lets the caller say which types the panel switches between, and how to show each.</summary>
    public static void Types(Form f, Func<int> count, Func<int> current, Action<int> show, Func<string>? kind = null)
    {
        if (states.TryGetValue(f, out State? s))
        {
            s.TCount = count;
            s.TCurrent = current;
            s.TShow = show;
            s.TKind = kind;
        }
    }

    // One record per key of the two columns' size at their widest and tallest, and whether every
    // layout was measured.
    private static readonly Dictionary<string, (Size wide, bool tall)> twoSizes = new();

    // One record per key and type of the tallest the rows reach, in one column or in two.
    private static readonly Dictionary<string, int> heights = new();

    /// <summary>Forgets every measured size, so the next opening measures again.</summary>
    public static void ForgetSizes()
    {
        lock (twoSizes) twoSizes.Clear();
        lock (heights) heights.Clear();
    }

    /// <summary>The top-right point this opening's form keeps; null outside an opening.</summary>
    public static Point? AnchorOf(Form f) =>
        states.TryGetValue(f, out State? s) && s.InSession ? s.Anchor : null;

    /// <summary>The size an opening places the form at: the two columns' width and tallest height when
    /// this opening keeps two columns, otherwise the form's own size.</summary>
    public static Size PlaceSize(Form f)
    {
        if (!states.TryGetValue(f, out State? s) || !s.InSession || s.SessionNarrow || s.TallestTwo <= 0)
        {
            return f.Size;
        }

        return new Size(s.SessionW > 0 ? s.SessionW : f.Width, s.TallestTwo);
    }

    /// <summary>Keeps the form's top-right point for the rest of this opening, once.</summary>
    public static void SetAnchor(Form f, Point topRight)
    {
        if (states.TryGetValue(f, out State? s) && s.InSession && s.Anchor is null)
        {
            s.Anchor = topRight;
        }
    }

    /// <summary>What this opening has decided, for its log line; null outside an opening.</summary>
    public static string? SessionOf(Form f)
    {
        return states.TryGetValue(f, out State? s) && s.InSession
            ? $"{(s.SessionNarrow ? "one column" : "two columns")}{(s.SessionWhy is null ? "" : $" ({s.SessionWhy})")}"
            : null;
    }

    /// <summary>An opening is done with: its decision is forgotten, so the next opening decides again,
    /// and the form's minimum and maximum are put back.</summary>
    private static void EndSession(State s)
    {
        if (!s.InSession)
        {
            return;
        }

        s.InSession = false;
        s.Anchor = null;
        s.SessionWhy = null;
        s.SessionW = 0;
        // Never a value TCurrent gives, not even -1 from a caller without types, so the first fit
        // of the next opening always counts as a switch.
        s.SessionType = -2;
        s.Capped = false;

        if (s.MinSet)
        {
            s.MinSet = false;
            try { s.F.MinimumSize = s.MinBefore; s.F.MaximumSize = s.MaxBefore; } catch { }
        }
    }

    /// <summary>Runs an action with the editor's layout suspended.</summary>
    private static void Held(State s, Action a)
    {
        TableLayoutPanel? ed = s.Ed();
        if (ed is null) { a(); return; }
        ed.SuspendLayout();
        try { a(); } finally { ed.ResumeLayout(true); }
    }

    /// <summary>How many types the caller offers; zero when it offers no way to show one.</summary>
    private static int TypesOf(State s)
    {
        // A caller whose count throws is treated as offering no types.
        try { return s.TShow is null ? 0 : Math.Max(0, s.TCount?.Invoke() ?? 0); }
        catch { return 0; }
    }

    /// <summary>Visits every type and every variant the panel switches between, the shown type first,
    /// and puts the shown type and variant back when the visits are done. A visit that answers true
    /// stops the rest.</summary>
    private static void EveryVariant(State s, Func<int, int, bool> each)
    {
        int types = TypesOf(s);
        int curT = -1;
        int curV = -1;
        bool moved = false;
        try { curT = s.TCurrent?.Invoke() ?? -1; curV = s.VCurrent?.Invoke() ?? -1; } catch { }
        try
        {
            // The shown type is measured first. The order is listed up front, before any TShow
            // call changes what is current. With no types there is one pass, and it reports -1 for
            // the type.
            foreach (int t in Enumerable.Range(0, Math.Max(1, types)).OrderBy(t => t == curT ? 0 : 1).ToList())
            {
                if (types > 0 && t != curT)
                {
                    Held(s, () => s.TShow!(t));
                    moved = true;
                }

                int n = 0;
                try { n = s.VShow is not null && s.VCount is not null ? s.VCount() : 0; } catch { }
                if (n <= 1)
                {
                    if (each(types > 0 ? t : -1, -1))
                    {
                        return;
                    }
                    continue;
                }

                for (int v = 0; v < n; v++)
                {
                    int vv = v;
                    Held(s, () => s.VShow!(vv));
                    // Showing any variant other than the one that was current means it has to be
                    // shown again at the end.
                    moved |= v != curV;
                    if (each(types > 0 ? t : -1, v))
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception x)
        {
            Log.Write($"panel narrow: types: {x.Message}");
        }
        finally
        {
            try
            {
                if (moved && types > 0 && curT >= 0)
                {
                    Held(s, () => s.TShow!(curT));
                }

                if (moved && curV >= 0 && s.VShow is not null)
                {
                    try { Held(s, () => s.VShow!(curV)); }
                    catch (Exception x) { Log.Write($"panel narrow: by back: {x.Message}"); }
                }
            }
            catch (Exception x) { Log.Write($"panel narrow: types back: {x.Message}"); }
        }
    }

    /// <summary>Lets the caller say which variants a panel is shown with, and how to show each.</summary>
    public static void Variants(Form f, Func<int> count, Func<int> current, Action<int> show)
    {
        if (states.TryGetValue(f, out State? s))
        {
            s.VCount = count;
            s.VCurrent = current;
            s.VShow = show;
        }
    }

    /// <summary>For a test: the scroller's height, the rows' height with their margin, and how long the
    /// last measurement of the tallest rows took; zeros when the panel is not in one column.</summary>
    public static (int sectionsAsk, int ctlH, long tallestMs) RowsForTest(Form f)
    {
        if (!states.TryGetValue(f, out State? s) || !s.Narrow || s.Scroller is null)
        {
            return (0, 0, 0);
        }

        return (s.Scroller.Height, s.Ed()!.Height + s.Ed()!.Margin.Vertical, s.TallestMs);
    }

    /// <summary>Sizes the scroller to the tallest the one-column rows reach over every variant of the open
    /// type, kept per opening and type, never taller than the room.</summary>
    private static void Tallest(State s)
    {
        if (s.Ed() is not TableLayoutPanel ed || s.Scroller is null)
        {
            return;
        }

        Stopwatch clock = Stopwatch.StartNew();

        int rows = s.RowsRoom > 0 ? s.RowsRoom : s.EdMaxH;

        // Outside an opening there is no key, so the height is measured every time and not
        // recorded.
        string? key = s.InSession && s.SessionKey is not null ? $"{s.SessionKey}|1|{s.SessionType}" : null;
        lock (heights)
        {
            if (key is not null && heights.TryGetValue(key, out int got))
            {
                // A recorded height still yields to the room: rows 900 tall in a room of 600 give
                // 600.
                s.EdMaxH = rows > 0 ? Math.Min(rows, got) : got;
                SizeScroller(s);
                s.TallestMs = clock.ElapsedMilliseconds;
                return;
            }
        }

        int Measure()
        {
            Cap(s, ed, s.EdW, rows: true, labels: true);
            return ed.GetPreferredSize(new Size(Math.Max(s.EdW, 1), 0)).Height + ed.Margin.Vertical;
        }

        int tall = Measure();
        int cur = -1;
        int n = 0;
        try { n = s.VCount?.Invoke() ?? 0; cur = s.VCurrent?.Invoke() ?? -1; } catch { }
        if (n > 1 && cur >= 0 && s.VShow is not null)
        {
            try
            {
                for (int i = 0; i < n; i++)
                {
                    if (i == cur)
                    {
                        continue;
                    }

                    int ii = i;
                    Held(s, () => s.VShow!(ii));
                    tall = Math.Max(tall, Measure());
                }
            }
            catch (Exception x) { Log.Write($"panel narrow: variants: {x.Message}"); }
            finally
            {
                try { Held(s, () => s.VShow!(cur)); } catch { }
            }
        }

        if (key is not null)
        {
            lock (heights)
            {
                heights[key] = tall;
            }
        }

        rows = s.RowsRoom > 0 ? s.RowsRoom : s.EdMaxH;
        s.EdMaxH = rows > 0 ? Math.Min(rows, tall) : tall;
        SizeScroller(s);
        s.TallestMs = clock.ElapsedMilliseconds;
        Log.Write($"panel narrow: the rows {tall} px high at their tallest of {Math.Max(1, n)} variant(s), the room {rows} px; measured in {s.TallestMs} ms");
    }

    /// <summary>Lets the caller give the key a fit reads the panel under: a fit whose key, size and
    /// activity did not change since the last does nothing.</summary>
    public static void LockKey(Form f, Func<string>? key)
    {
        if (states.TryGetValue(f, out State? s))
        {
            s.Key = key;
        }
    }

    /// <summary>Takes a form on: its root table and the editor's table, whether the panel is active, and
    /// the guard every change to the layout runs under. Call after the editor's table is built.</summary>
    public static void Attach(Form f, Func<TableLayoutPanel?> root, Func<TableLayoutPanel?> ed, Func<bool> active, Action<Action>? guard)
    {
        // Without a guard, changes to the layout run directly.
        State s = new() { F = f, Root = root, Ed = ed, Active = active, Guard = guard ?? (a => a()) };
        states.AddOrUpdate(f, s);
        // Mono's table counts the width of a control spanning n columns only when n - 1 more columns
        // follow it, so the rows' spans counted none: on Mono the rows' table gets those columns.
        if (PanelForm.Mono && ed() is TableLayoutPanel rows) rows.ColumnCount = 2 * rows.ColumnCount - 1;

        PanelPlace.Fitter(f, () =>
        {
            string? key = null;
            try { key = s.Key?.Invoke(); } catch { }
            // Nothing has changed since the last fit, so the form is left as it is.
            if (s.Fresh && f.Size == s.FitSize && key == s.LastKey && s.Active() == s.FitActive)
            {
                return;
            }

            s.FromSpot++;
            try { Fit(f); } finally { s.FromSpot--; }
        });

        void Refit()
        {
            s.Pending = false;
            if (f.IsDisposed)
            {
                return;
            }

            Fit(f);
            PanelPlace.Again(f);
        }

        void Resize()
        {
            s.Pending = false;
            if (f.IsDisposed || !s.Narrow)
            {
                return;
            }

            s.Guard(() => SizeToContent(s));
            PanelPlace.Again(f);
        }

        (ed() ?? throw new ArgumentException("PanelNarrow: attach after the rows' table is built")).SizeChanged += (o, e) =>
        {
            if (s.Busy)
            {
                return;
            }

            // The rows changed size, so the next fit from the placing code is not skipped.
            s.Fresh = false;
            if (!s.Narrow || s.Pending)
            {
                return;
            }

            // Pending folds a burst of size changes into one deferred refit. A failed BeginInvoke
            // clears it so the next change tries again.
            s.Pending = true;
            try
            {
                if (f.IsHandleCreated) f.BeginInvoke(new Action(Refit));
                else Refit();
            }
            catch { s.Pending = false; }
        };

        f.Layout += (o, e) =>
        {
            // Skipped while a fit, a sizing or a refit is under way, so the resize made in
            // response does not loop back here.
            if (!s.Narrow || s.Busy || s.Sizing || s.Pending || f.AutoSize || f.IsDisposed)
            {
                return;
            }

            Size want = Wanted(s);
            if (s.Room.Width > 0)
            {
                want = new Size(Math.Min(want.Width, s.Room.Width), Math.Min(want.Height, s.Room.Height));
            }

            // In a one-column opening the width stays what the opening first took.
            if (s.InSession && s.SessionNarrow && s.SessionW > 0)
            {
                want.Width = s.SessionW;
            }

            if (want == f.Size)
            {
                return;
            }

            s.Pending = true;
            try
            {
                if (f.IsHandleCreated) f.BeginInvoke(new Action(Resize));
                else Resize();
            }
            catch { s.Pending = false; }
        };
    }

    private static long ThreadCpuMs()
    {
        if (!GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user))
        {
            return 0;
        }

        // Thread times come in 100-nanosecond units: 25,000,000 is 2500 ms.
        return (kernel + user) / 10000;
    }

    /// <summary>Whether the form's rows are in one column.</summary>
    public static bool IsNarrow(Form f) => states.TryGetValue(f, out State? s) && s.Narrow;

    /// <summary>Lays the form's rows in two columns where they fit beside the view, in one column where
    /// they do not, and sizes the form to match.</summary>
    public static void Fit(Form f)
    {
        if (f is null || f.IsDisposed || !states.TryGetValue(f, out State? s) || s.Busy)
        {
            return;
        }

        (Rectangle, Rectangle, Rectangle)? spots = PanelPlace.ForPanels();
        bool was = s.Narrow;
        // AutoScrollPosition.Y is zero or negative, so it is negated here and given back after the
        // layout below.
        int keepY = s.Narrow && s.Scroller is not null ? -s.Scroller.AutoScrollPosition.Y : 0;
        Size before = f.Size;
        Stopwatch clock = Stopwatch.StartNew();
        Fits++;
        long cpu = ThreadCpuMs();
        string? key = null;
        try { key = s.Key?.Invoke(); } catch { }
        // The same key as the last fit, which ended in one column, keeps one column. This skips
        // the early return to two columns below and avoids flipping back and forth.
        bool hold = key is not null && key == s.LastKey && s.LastNarrow;
        s.Busy = true;
        try
        {
            s.Guard(() =>
            {
                if (spots is null || !s.Active() || s.Root() is null || s.Ed() is null)
                {
                    EndSession(s);
                    Wide(s);
                    return;
                }

                (Rectangle window, Rectangle tree, Rectangle view) = spots.Value;
                Rectangle work = PanelPlace.Work(window);
                int margin = PanelPlace.Margin;
                // A change of font size makes every recorded size stale, so the opening ends and
                // the fit below decides a new one.
                if (s.InSession && Math.Abs(f.Font.Size - s.SessionFont) > 0.01f)
                {
                    Log.Write("panel narrow: the scale changed: the form is decided again");
                    EndSession(s);
                }

                f.SuspendLayout();
                try
                {
                    // A key whose row differs from the opening's means the editor now shows
                    // another row, and that needs a new decision.
                    if (s.InSession && RowOf(key) != s.SessionRow)
                    {
                        Redecide(s, "another row in the open editor", view, tree, window, work, margin);
                        return;
                    }

                    if (s.InSession)
                    {
                        int type = -1;
                        try { type = s.TCurrent?.Invoke() ?? -1; } catch { }
                        bool switched = type != s.SessionType;
                        s.SessionType = type;
                        if (!s.SessionNarrow)
                        {
                            Wide(s);
                            Size asks = Wanted(s);
                            // When the rows outgrow what the opening was sized for, the opening is
                            // decided anew instead of clipping them.
                            if (asks.Width > s.SessionW || s.TallestTwo > 0 && asks.Height > s.TallestTwo)
                            {
                                Redecide(s, $"the rows ask for {asks.Width}x{asks.Height}, more than this opening's {s.SessionW}x{s.TallestTwo}", view, tree, window, work, margin);
                                return;
                            }

                            if (switched)
                            {
                                TwoHeight(s);
                            }
                            return;
                        }

                        // Within a one-column opening the rows are wrapped once more only on the
                        // first fit. A fit that finds them in two columns lays out one column
                        // again.
                        if (s.Narrow && s.Scroller is not null && s.Room.Width > 0)
                        {
                            if (!s.Capped)
                            {
                                Rewrap(s);
                                s.Capped = true;
                            }
                        }
                        else
                        {
                            Narrow(s, s.Room);
                        }

                        if (switched)
                        {
                            Tallest(s);
                        }
                        return;
                    }

                    // A caller that offers types gets one decision per opening. Without types,
                    // every fit weighs the shape anew.
                    if (TypesOf(s) > 0)
                    {
                        Decide(s, view, tree, window, work, margin);
                        return;
                    }

                    if (hold && s.Narrow && s.Scroller is not null && s.Room.Width > 0)
                    {
                        Rewrap(s);
                        return;
                    }

                    Wide(s);
                    TableLayoutPanel root = s.Root()!;
                    Size pref = root.GetPreferredSize(Size.Empty);
                    // The form's size if the root took its preferred size. For example, a form 600
                    // wide around a root 560 wide that prefers 700 asks for 740.
                    Size two = new(f.Width - root.Width + pref.Width, f.Height - root.Height + pref.Height);
                    PanelPlace.Beside(view, tree, window, work, two, margin, out string which);
                    if (!hold && PanelPlace.KeepsBothFree(which))
                    {
                        return;
                    }

                    Size room = PanelPlace.Room(view, window, work, margin);
                    // Below 320x240 (scaled) beside the view, two columns are kept if they lie on
                    // the working area. Otherwise the one column spreads over the whole view.
                    if (room.Width < Ui.Px(320) || room.Height < Ui.Px(240))
                    {
                        if (OnWork(view, tree, window, work, two, margin))
                        {
                            return;
                        }

                        room = WholeView(view, window, work, margin);
                        // With no room at all, the rows stay in two columns.
                        if (room.Width < 1 || room.Height < 1)
                        {
                            return;
                        }
                    }

                    Narrow(s, room);
                    Tallest(s);
                    if (!was)
                    {
                        Log.Write($"panel narrow: two columns {two.Width}x{two.Height} fit nowhere beside the view ({which}); one column in {room.Width}x{room.Height} (laid out {Wanted(s).Width} wide)");
                    }
                }
                finally
                {
                    f.ResumeLayout(true);
                    f.PerformLayout();
                }
            });

            if (s.Narrow)
            {
                s.Guard(() => SizeToContent(s));
            }
            else if (s.WasAuto)
            {
                s.Guard(() =>
                {
                    s.WasAuto = false;
                    f.AutoSize = true;
                    f.PerformLayout();
                });
            }

            if (s.Narrow && keepY > 0 && s.Scroller is not null)
            {
                s.Guard(() =>
                {
                    s.Scroller!.PerformLayout();
                    s.Scroller.AutoScrollPosition = new Point(0, keepY);
                });
            }
        }
        catch (Exception x)
        {
            Log.Write("panel narrow: " + x.Message);
        }
        finally
        {
            s.Busy = false;
        }

        if (spots is not null && s.Active())
        {
            s.LastKey = key;
            s.LastNarrow = s.Narrow;
        }

        if (key != s.LastKey)
        {
            s.LastNarrow = false;
        }

        s.LastKey = key;
        s.Fresh = !f.IsDisposed;
        s.FitSize = f.Size;
        try { s.FitActive = s.Active(); } catch { }
        LongestFitMs = Math.Max(LongestFitMs, clock.ElapsedMilliseconds);
        LongestFitCpuMs = Math.Max(LongestFitCpuMs, ThreadCpuMs() - cpu);
        TotalFitMs += clock.ElapsedMilliseconds;
        if (clock.ElapsedMilliseconds > 500)
        {
            Log.Write($"panel narrow: a fit took {clock.ElapsedMilliseconds} ms (one column {s.Narrow}, fit {Fits})");
        }

        // A fit run from the placing code leaves placing to that code. Any other fit that changed
        // the size asks for placing again.
        if (s.FromSpot == 0 && !f.IsDisposed && f.Size != before)
        {
            PanelPlace.Again(f);
        }
    }

    /// <summary>Decides an opening's shape: the two columns' size at their widest and tallest over every type
    /// and variant (kept per key), two columns where that size keeps both sides free beside the view or lies
    /// on the working area, one column otherwise.</summary>
    private static void Decide(State s, Rectangle view, Rectangle tree, Rectangle window, Rectangle work, int margin)
    {
        Form f = s.F;
        Stopwatch sw = Stopwatch.StartNew();
        Wide(s);
        TableLayoutPanel root = s.Root()!;
        Size need = PanelPlace.Room(view, window, work, margin);
        bool cramped = need.Width < Ui.Px(320) || need.Height < Ui.Px(240);
        s.SessionRow = null;
        try { s.SessionRow = RowOf(s.Key?.Invoke()); } catch { }
        string? kind = null;
        try { kind = s.TKind?.Invoke(); } catch { }

        // What the root holds beside the editor's rows.
        int beside = 0;
        try
        {
            TableLayoutPanel ed = s.Ed()!;
            // The root's height that is not the editor's rows, margin included, is part of the key
            // below.
            beside = root.GetPreferredSize(Size.Empty).Height - (ed.GetPreferredSize(Size.Empty).Height + ed.Margin.Vertical);
        }
        catch { }

        Size now = Size.Empty;
        try
        {
            Size pref = root.GetPreferredSize(Size.Empty);
            // The frame and padding around the root, added to its preferred size. A frame 16 wide
            // with no padding around a root preferring 700 gives 716.
            now = new Size(f.Width - f.ClientSize.Width + f.Padding.Horizontal + pref.Width,
                           f.Height - f.ClientSize.Height + f.Padding.Vertical + pref.Height);
        }
        catch { }

        // Sizes depend on scale, font, type kind and the rows' surroundings, so each combination
        // keeps its own record. The "now" part separates forms whose current preferred size
        // differs.
        string key = s.SessionKey = $"{PanelPlace.DpiOf(f)}|{f.Font.Size:0.###}|{Ui.Px(100)}|{kind}|beside {beside}|now {now.Width}x{now.Height}";
        (Size wide, bool tall) two;
        lock (twoSizes)
        {
            twoSizes.TryGetValue(key, out two);
        }

        bool Keeps(Size size, out string which)
        {
            PanelPlace.Beside(view, tree, window, work, size, margin, out which);
            return PanelPlace.KeepsBothFree(which);
        }

        int n = 0;
        string how = "kept from an earlier opening";
        // Measure only when the record is not complete, and is either missing or still keeps both
        // sides free. Sizes here only grow from the record, so a partial record that already fails
        // cannot pass.
        if (!two.tall && (two.wide.IsEmpty || Keeps(two.wide, out _)))
        {
            int w = two.wide.Width;
            int h = two.wide.Height;
            bool stopped = false;
            EveryVariant(s, (t, v) =>
            {
                Size pref = root.GetPreferredSize(Size.Empty);
                w = Math.Max(w, f.Width - f.ClientSize.Width + f.Padding.Horizontal + pref.Width);
                h = Math.Max(h, f.Height - f.ClientSize.Height + f.Padding.Vertical + pref.Height);
                n++;
                // The running maximum is checked after each layout, and the first one that no
                // longer keeps both sides free ends the visits. When cramped, every layout is
                // measured, because OnWork below needs the complete size.
                if (!cramped && !Keeps(new Size(w, h), out _))
                {
                    stopped = true;
                    return true;
                }
                return false;
            });
            // tall is true only when every type and variant was measured.
            two = (new Size(w, h), !stopped);
            lock (twoSizes)
            {
                twoSizes[key] = two;
            }
            how = $"{n} layouts measured{(stopped ? ", stopped early" : "")}";
        }

        long measured = sw.ElapsedMilliseconds;
        Size size = two.wide;
        string where;
        bool fits;
        if (two.tall)
        {
            fits = Keeps(size, out where);
        }
        else
        {
            // A partial size means the two columns reach at least this far and may reach more, so
            // two columns never fit beside the view here.
            fits = false;
            PanelPlace.Beside(view, tree, window, work, size, margin, out where);
        }

        s.InSession = true;
        s.SessionFont = f.Font.Size;
        s.Anchor = null;
        s.SessionType = s.TCurrent?.Invoke() ?? -1;
        long laid = 0;
        // When the room beside the view is cramped, two columns are kept if their complete size
        // lies on the working area. Otherwise the one column spreads over the whole view's width.
        if (cramped && !fits)
        {
            if (!two.tall || !OnWork(view, tree, window, work, size, margin))
            {
                Size whole = WholeView(view, window, work, margin);
                // With no room at all, the rows stay in two columns.
                if (whole.Width >= 1 && whole.Height >= 1)
                {
                    cramped = false;
                    need = whole;
                    where = $"no room right of the view's centre and two columns {size.Width}x{size.Height} not on the working area: one column over the view";
                }
            }
        }

        if (fits || cramped)
        {
            s.SessionNarrow = false;
            s.SessionW = size.Width;
            if (!s.MinSet)
            {
                s.MinBefore = f.MinimumSize;
                s.MaxBefore = f.MaximumSize;
                s.MinSet = true;
            }

            int height = f.Visible ? f.Height : 0;
            // The height ceiling only has to stay out of the way: a work area 1040 high on a
            // virtual screen 2160 high gives 4320.
            int highest = Math.Max(work.Height, SystemInformation.VirtualScreen.Height) * 2;
            // Zeroing the minimum width first lets the maximum below be set narrower than an
            // earlier, wider minimum. The minimum is then raised to the same width, so this
            // opening's width is fixed at size.Width while the height may still grow.
            f.MinimumSize = new Size(0, height);
            f.MaximumSize = new Size(size.Width, highest);
            f.MinimumSize = new Size(size.Width, height);
            s.TallestTwo = size.Height;
            TwoHeight(s);
            s.SessionWhy = $"{size.Width} wide, up to {size.Height} high for every type, {where}";
        }
        else
        {
            Stopwatch one = Stopwatch.StartNew();
            Narrow(s, need);
            Tallest(s);
            s.Capped = true;
            laid = one.ElapsedMilliseconds;
            s.SessionNarrow = true;
            s.SessionWhy = $"two columns {size.Width}x{size.Height}{(two.tall ? "" : " or more")} fit nowhere beside the view ({where}); room {need.Width}x{need.Height}";
        }

        // A redecided opening keeps the previous top-right point only for the same shape, and for
        // two columns only at the same width, so the form does not move needlessly.
        if (s.PrevAnchor is not null && s.PrevNarrow == s.SessionNarrow && (s.SessionNarrow || s.PrevW == s.SessionW))
        {
            s.Anchor = s.PrevAnchor;
        }

        s.PrevAnchor = null;
        Log.Write($"panel narrow: the form for this opening: {(s.SessionNarrow ? "one column" : "two columns")} ({s.SessionWhy}); decided in {sw.ElapsedMilliseconds} ms: {measured} ms for the two-column sizes ({how}), {laid} ms laying out one column");
    }

    /// <summary>Sets the form's minimum height to the tallest the two columns reach over every variant of
    /// the open type, kept per opening and type, never taller than the opening's tallest.</summary>
    private static void TwoHeight(State s)
    {
        Form f = s.F;
        if (s.Root() is not TableLayoutPanel root)
        {
            return;
        }

        int tall;
        int n = 0;
        int cur = -1;
        // The "|2|" part keeps two-column heights apart from the one-column heights Tallest stores
        // under "|1|" for the same opening and type.
        string? key = s.SessionKey is not null ? $"{s.SessionKey}|2|{s.SessionType}" : null;
        lock (heights)
        {
            if (key is not null && heights.TryGetValue(key, out int got))
            {
                f.MinimumSize = new Size(s.SessionW, Math.Max(0, got));
                return;
            }
        }

        int Measure() => f.Height - f.ClientSize.Height + f.Padding.Vertical + root.GetPreferredSize(Size.Empty).Height;

        tall = Measure();
        try { n = s.VCount?.Invoke() ?? 0; cur = s.VCurrent?.Invoke() ?? -1; } catch { }
        if (n > 1 && cur >= 0 && s.VShow is not null)
        {
            try
            {
                for (int i = 0; i < n; i++)
                {
                    if (i == cur)
                    {
                        continue;
                    }

                    int ii = i;
                    Held(s, () => s.VShow!(ii));
                    tall = Math.Max(tall, Measure());
                }
            }
            catch (Exception x) { Log.Write($"panel narrow: variants: {x.Message}"); }
            finally
            {
                try { Held(s, () => s.VShow!(cur)); } catch { }
            }
        }

        // Never taller than the tallest recorded for the whole opening, so the minimum never
        // forces the form past PlaceSize.
        if (s.TallestTwo > 0)
        {
            tall = Math.Min(tall, s.TallestTwo);
        }

        if (key is not null)
        {
            lock (heights)
            {
                heights[key] = tall;
            }
        }

        f.MinimumSize = new Size(s.SessionW, Math.Max(0, tall));
    }

    /// <summary>Lays the editor's rows in one column inside a scroller, wraps everything to the room's width,
    /// and sizes the scroller to what the room leaves.</summary>
    private static void Narrow(State s, Size room)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Form f = s.F;
        TableLayoutPanel root = s.Root()!;
        TableLayoutPanel ed = s.Ed()!;
        int bar = SystemInformation.GetVerticalScrollBarWidthForDpi(PanelPlace.DpiOf(f));
        s.Fixed = 0;
        s.Room = room;
        f.SuspendLayout();
        root.SuspendLayout();
        // The scroller is made once per form and reused by every later one-column layout.
        s.Scroller ??= new FlowLayoutPanel
        {
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = ed.BackColor,
        };
        Panel scroller = s.Scroller;
        scroller.SuspendLayout();
        try
        {
            OneColumn(s, ed);
            // The editor's cell and child index are recorded before it leaves the root. The
            // scroller takes that same cell and index, and Wide puts the editor back there.
            s.EdRootIndex = root.Controls.GetChildIndex(ed);
            s.EdRootCol = root.GetColumn(ed);
            s.EdRootRow = root.GetRow(ed);
            s.EdDock = ed.Dock;
            scroller.Margin = ed.Margin;
            root.Controls.Remove(ed);
            ed.Dock = DockStyle.None;
            ed.Location = Point.Empty;
            s.EdMode = ed.AutoSizeMode;
            // Inside the scroller the editor shrinks to its content, so the scroller sees the
            // rows' real height.
            ed.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            scroller.Controls.Add(ed);
            root.Controls.Add(scroller, s.EdRootCol, s.EdRootRow);
            root.Controls.SetChildIndex(scroller, s.EdRootIndex);
            s.Narrow = true;
        }
        finally
        {
            scroller.ResumeLayout(true);
            root.ResumeLayout(true);
            f.ResumeLayout(true);
        }

        long apart = clock.ElapsedMilliseconds;
        int around = f.Width - f.ClientSize.Width + f.Padding.Horizontal + root.Padding.Horizontal;
        // How far the rows' part alone runs past the room. For example, room 400, around 16,
        // scroller margin 6 and scroller 420 give 42.
        int RowsOver() => around + scroller.Margin.Horizontal + scroller.Width - room.Width;
        int beside = around + scroller.Margin.Horizontal + ed.Margin.Horizontal;
        foreach (Control c in root.Controls)
        {
            if (c != scroller)
            {
                CapAll(s, c, Math.Max(1, room.Width - around - c.Margin.Horizontal));
            }
        }

        // The rows' width leaves room for what surrounds them and a scroll bar. For example, room
        // 400, beside 30 and a bar of 17 give 353.
        s.EdW = Math.Max(1, room.Width - beside - bar);
        long wrapped = clock.ElapsedMilliseconds;
        // Wrapping one flow can move the controls after it, so the caps are applied up to three
        // times, until a pass changes nothing.
        for (int pass = 0; pass < 3; pass++)
        {
            if (Cap(s, ed, s.EdW, rows: true, labels: true) == 0)
            {
                break;
            }
        }

        scroller.PerformLayout();
        scroller.Width = Math.Max(s.EdW, ed.Width) + ed.Margin.Horizontal + bar;
        scroller.Height = Math.Max(1, ed.Height + ed.Margin.Vertical);
        f.PerformLayout();
        long passes = clock.ElapsedMilliseconds;
        int chrome = f.Height - f.ClientSize.Height + f.Padding.Vertical + root.GetPreferredSize(Size.Empty).Height - scroller.Height;
        // The scroller keeps at least Px(80) of height, however little room is left.
        s.EdMaxH = Math.Max(Ui.Px(80), room.Height - chrome);
        s.RowsRoom = s.EdMaxH;
        SizeScroller(s);
        for (int i = 0; i < 4; i++)
        {
            // The rows shrink only by what they alone overrun, however much the whole form
            // overruns.
            int over = Math.Min(Wanted(s).Width - room.Width, RowsOver());
            if (over <= 0)
            {
                break;
            }

            s.EdW = Math.Max(1, s.EdW - over);
            Cap(s, ed, s.EdW, rows: true, labels: true);
            ed.PerformLayout();
            scroller.PerformLayout();
            SizeScroller(s);
        }

        int left = Math.Min(Wanted(s).Width - room.Width, RowsOver());
        if (left > 0)
        {
            // When the rows cannot shrink further, the scroller is held at a fixed width that
            // leaves out what still overruns.
            s.Fixed = Math.Max(1, scroller.Width - left);
            SizeScroller(s);
        }

        Log.Write($"panel narrow: one column laid out in {clock.ElapsedMilliseconds} ms (taken apart {apart}, wrapped beside {wrapped - apart}, three passes {passes - wrapped}, the rest {clock.ElapsedMilliseconds - passes})");
        if (Wanted(s).Width > room.Width)
        {
            Log.Write($"panel narrow: {Wanted(s).Width} wide for a room of {room.Width}, the rows {scroller.Width} (something beside the rows does not wrap)");
        }
    }

    /// <summary>Wraps the one column again to the room it was laid out in.</summary>
    private static void Rewrap(State s)
    {
        TableLayoutPanel root = s.Root()!;
        TableLayoutPanel ed = s.Ed()!;
        int around = s.F.Width - s.F.ClientSize.Width + s.F.Padding.Horizontal + root.Padding.Horizontal;
        foreach (Control c in root.Controls)
        {
            if (c != s.Scroller)
            {
                CapAll(s, c, Math.Max(1, s.Room.Width - around - c.Margin.Horizontal));
            }
        }

        Cap(s, ed, s.EdW, rows: true, labels: true);
        ed.PerformLayout();
        s.Scroller!.PerformLayout();
        SizeScroller(s);
    }

    /// <summary>Sizes the form to what its one column asks, within the room.</summary>
    private static void SizeToContent(State s)
    {
        Form f = s.F;
        if (f.IsDisposed || s.Sizing)
        {
            return;
        }

        s.Sizing = true;
        try
        {
            if (f.AutoSize)
            {
                Size size = f.Size;
                Size min = f.MinimumSize;
                Size max = f.MaximumSize;
                // Pinning both limits to the current size keeps the form from jumping when
                // AutoSize goes off. The old limits are put back straight after, and WasAuto lets
                // a later fit in two columns turn AutoSize on again.
                f.MinimumSize = size;
                f.MaximumSize = size;
                s.WasAuto = true;
                f.AutoSize = false;
                f.MaximumSize = max;
                f.MinimumSize = min;
                if (f.Size != size)
                {
                    f.Size = size;
                }
            }

            Size want = Wanted(s);
            if (s.Room.Height > 0 && want.Height > s.Room.Height && s.Scroller is not null)
            {
                // The scroller gives up exactly the overflow, down to Px(80). For example, a form
                // 700 high in a room 600 high takes 100 off the scroller.
                s.EdMaxH = Math.Max(Ui.Px(80), s.EdMaxH - (want.Height - s.Room.Height));
                SizeScroller(s);
                want = Wanted(s);
            }

            if (s.Room.Width > 0)
            {
                want = new Size(Math.Min(want.Width, s.Room.Width), Math.Min(want.Height, s.Room.Height));
            }

            if (s.InSession && s.SessionNarrow)
            {
                if (s.SessionW <= 0)
                {
                    // The first size in a one-column opening fixes its width for the rest of the
                    // opening.
                    s.SessionW = want.Width;
                }
                want.Width = s.SessionW;
            }

            if (f.Size != want)
            {
                f.Size = want;
            }

            f.PerformLayout();
        }
        finally
        {
            s.Sizing = false;
        }
    }

    /// <summary>The form's size for its root table's preferred size.</summary>
    private static Size Wanted(State s)
    {
        Form f = s.F;
        Size pref = s.Root()!.GetPreferredSize(Size.Empty);
        return new Size(f.Width - f.ClientSize.Width + f.Padding.Horizontal + pref.Width,
                        f.Height - f.ClientSize.Height + f.Padding.Vertical + pref.Height);
    }

    /// <summary>The width the one column asks; zero when the rows are not in one column.</summary>
    public static int NarrowWidth(Form f)
    {
        if (!states.TryGetValue(f, out State? s) || !s.Narrow)
        {
            return 0;
        }

        return Wanted(s).Width;
    }

    /// <summary>The scroller's own size: the rows' width and a scroll bar, or the fixed width, at the
    /// height the room leaves.</summary>
    private static void SizeScroller(State s)
    {
        TableLayoutPanel? ed = s.Ed();
        if (s.Scroller is null || ed is null)
        {
            return;
        }

        int bar = SystemInformation.GetVerticalScrollBarWidthForDpi(PanelPlace.DpiOf(s.F));
        // Mono's table takes all the width the scroller offers, and the scroller offers at least the
        // table's own width, so it never shrinks: it is held at the rows' width or its content's.
        if (PanelForm.Mono)
        {
            s.Caps.TryAdd(ed, (ed.MaximumSize, false));
            ed.MaximumSize = Size.Empty;
            ed.MaximumSize = new Size(Math.Max(s.EdW, ed.GetPreferredSize(Size.Empty).Width), 0);
        }
        Size size = new(
            s.Fixed > 0 ? s.Fixed : Math.Max(s.EdW, ed.Width) + ed.Margin.Horizontal + bar,
            s.EdMaxH > 0 ? s.EdMaxH : ed.Height + ed.Margin.Vertical);
        if (s.Scroller.Size != size)
        {
            s.Scroller.Size = size;
        }

        s.F.PerformLayout();
    }

    /// <summary>The one column's shape: every row's label in a row of its own, the rest of the row below it,
    /// several controls in a wrapping flow. The cells are recorded so Wide puts them back.</summary>
    private static void OneColumn(State s, TableLayoutPanel ed)
    {
        s.Cells.Clear();
        s.Wrappers.Clear();
        s.RowCount = ed.RowCount;
        List<(Control C, int col, int row, int span, int ti, int at)> cells = ed.Controls.Cast<Control>()
            .Select((c, i) => (C: c, col: ed.GetColumn(c), row: ed.GetRow(c), span: ed.GetColumnSpan(c), ti: c.TabIndex, at: i))
            .ToList();
        s.Cells.AddRange(cells);
        s.ColumnCount = ed.ColumnCount;
        ed.SuspendLayout();
        try
        {
            foreach ((Control C, int col, int row, int span, int ti, int at) cell in cells)
            {
                // Spans go to 1 before the column count drops, so no control asks for a second
                // column.
                ed.SetColumnSpan(cell.C, 1);
            }

            ed.ColumnCount = 1;
            // Each old row r becomes two rows: the label at 2r and the rest at 2r+1. Old rows 0 to
            // 4 need 10 rows.
            ed.RowCount = Math.Max(ed.RowCount, 2 * (cells.Count == 0 ? 0 : cells.Max(k => k.row)) + 2);
            foreach (IGrouping<int, (Control C, int col, int row, int span, int ti, int at)> row in cells.GroupBy(k => k.row).OrderBy(g => g.Key))
            {
                List<(Control C, int col, int row, int span, int ti, int at)> inRow = row.ToList();
                // A row with a single control has no label row: that control goes on the lower row
                // alone.
                Control? label = inRow.Count > 1
                    ? inRow.Where(k => k.col == 0 && k.span == 1).Select(k => k.C).FirstOrDefault()
                    : null;
                List<Control> rest = inRow.Where(k => k.C != label).OrderBy(k => k.col).Select(k => k.C).ToList();
                if (label is not null)
                {
                    ed.SetCellPosition(label, new TableLayoutPanelCellPosition(0, 2 * row.Key));
                    ed.SetColumnSpan(label, 1);
                }

                if (rest.Count == 1)
                {
                    ed.SetCellPosition(rest[0], new TableLayoutPanelCellPosition(0, 2 * row.Key + 1));
                    ed.SetColumnSpan(rest[0], 1);
                }
                else if (rest.Count > 1)
                {
                    FlowLayoutPanel wrapper = new()
                    {
                        AutoSize = true,
                        WrapContents = true,
                        Margin = new Padding(0),
                        BackColor = ed.BackColor,
                    };
                    foreach (Control c in rest)
                    {
                        ed.Controls.Remove(c);
                        wrapper.Controls.Add(c);
                    }

                    // Several controls in a row share a wrapping flow, so the one column can wrap
                    // them to its width.
                    ed.Controls.Add(wrapper, 0, 2 * row.Key + 1);
                    ed.SetColumnSpan(wrapper, 1);
                    s.Wrappers.Add(wrapper);
                }
            }
        }
        finally
        {
            ed.ResumeLayout(true);
        }
    }

    /// <summary>Caps every left-to-right flow (wrapping it) and every auto-sized label under a control at the
    /// width, less its offset; the first caps are recorded so Wide puts them back. Returns how many changed.</summary>
    private static int Cap(State s, Control ed, int width, bool rows, bool labels)
    {
        int least = Ui.Px(120);
        int changed = 0;
        List<Control> all = All(ed).ToList();
        List<Control> held = SoloLayoutHold.Hold(ed, all);
        try
        {
            foreach (Control c in all)
            {
                // Never below Px(120). For example, a width of 353, an offset of 40 and a right
                // margin of 3 give 310.
                int most = Math.Max(least, width - OffsetIn(c, ed) - c.Margin.Right);
                if (rows && c is FlowLayoutPanel flow && flow.FlowDirection == FlowDirection.LeftToRight)
                {
                    // Only the first cap is recorded, so Wide puts back the control's own limit
                    // and wrap rather than an earlier cap.
                    if (!s.Caps.ContainsKey(c))
                    {
                        s.Caps[c] = (c.MaximumSize, flow.WrapContents);
                    }

                    flow.WrapContents = true;
                    int max = flow.MaximumSize.Width;
                    // Caps only ever narrow: a flow already capped at or below the allowed width
                    // keeps its cap.
                    if (max > 0 && max <= most)
                    {
                        continue;
                    }

                    flow.MaximumSize = new Size(most, flow.MaximumSize.Height);
                    changed++;
                    // Lays the capped flow out now so that OffsetIn sees its wrapped shape for the
                    // controls after it, then suspends it again for the rest of the pass.
                    flow.ResumeLayout(true);
                    flow.SuspendLayout();
                    continue;
                }

                if (labels && c is Label label && label.AutoSize)
                {
                    if (!s.Caps.ContainsKey(c))
                    {
                        s.Caps[c] = (c.MaximumSize, false);
                    }

                    int max = label.MaximumSize.Width;
                    if (max <= 0 || max > most)
                    {
                        label.MaximumSize = new Size(most, label.MaximumSize.Height);
                        changed++;
                    }
                }
            }
        }
        finally
        {
            // Resumes what was held in reverse order, leaving out the first entry. The editor is
            // resumed below, and lays out only when some cap changed.
            for (int i = held.Count - 1; i >= 1; i--)
            {
                try { held[i].ResumeLayout(changed > 0); } catch { }
            }

            ed.ResumeLayout(changed > 0);
        }

        return changed;
    }

    /// <summary>Caps a control beside the rows at the width, and everything under it.</summary>
    private static void CapAll(State s, Control c, int width)
    {
        int least = Ui.Px(120);
        if (c is FlowLayoutPanel flow && flow.FlowDirection == FlowDirection.LeftToRight)
        {
            if (!s.Caps.ContainsKey(c))
            {
                s.Caps[c] = (c.MaximumSize, flow.WrapContents);
            }

            flow.WrapContents = true;
            int max = flow.MaximumSize.Width;
            if (max <= 0 || max > width)
            {
                flow.MaximumSize = new Size(Math.Max(least, width), flow.MaximumSize.Height);
            }
        }
        else if (c is Label label && label.AutoSize)
        {
            if (!s.Caps.ContainsKey(c))
            {
                s.Caps[c] = (c.MaximumSize, false);
            }

            int max = label.MaximumSize.Width;
            if (max <= 0 || max > width)
            {
                label.MaximumSize = new Size(Math.Max(least, width), label.MaximumSize.Height);
            }
        }

        Cap(s, c, width, rows: true, labels: true);
    }

    // A control's left edge inside the editor, counting the scroll of the containers between.
    private static int OffsetIn(Control c, Control ed)
    {
        int x = 0;
        for (Control? p = c; p is not null && p != ed; p = p.Parent)
        {
            // A scrolled parent's AutoScrollPosition.X is zero or negative, so it moves the child
            // left. The editor's own scroll is not counted.
            x += p.Left + (p.Parent is ScrollableControl sc && p.Parent != ed ? sc.AutoScrollPosition.X : 0);
        }

        return Math.Max(0, x);
    }

    private static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls)
        {
            yield return k;
            foreach (Control d in All(k))
            {
                yield return d;
            }
        }
    }

    /// <summary>Puts the rows back in their two columns: the caps undone, the wrappers taken apart, every
    /// cell at its own place, span, tab index and child index, and the editor back in the root.</summary>
    private static void Wide(State s)
    {
        if (!s.Narrow)
        {
            return;
        }

        Form f = s.F;
        TableLayoutPanel root = s.Root()!;
        TableLayoutPanel ed = s.Ed()!;
        f.SuspendLayout();
        ed.SuspendLayout();
        try
        {
            foreach (KeyValuePair<Control, (Size max, bool wrap)> cap in s.Caps)
            {
                cap.Key.MaximumSize = cap.Value.max;
                if (cap.Key is FlowLayoutPanel flow)
                {
                    flow.WrapContents = cap.Value.wrap;
                }
            }

            s.Caps.Clear();
            foreach (FlowLayoutPanel wrapper in s.Wrappers)
            {
                foreach (Control c in wrapper.Controls.Cast<Control>().ToList())
                {
                    wrapper.Controls.Remove(c);
                }

                ed.Controls.Remove(wrapper);
                // The wrapper is emptied first, so disposing it does not dispose the rows' own
                // controls with it.
                wrapper.Dispose();
            }

            s.Wrappers.Clear();
            ed.ColumnCount = s.ColumnCount;
            foreach ((Control C, int col, int row, int span, int ti, int at) cell in s.Cells)
            {
                // Controls that were moved into a wrapper come back into the editor here, before
                // their cell is set.
                if (cell.C.Parent != ed)
                {
                    ed.Controls.Add(cell.C);
                }

                ed.SetCellPosition(cell.C, new TableLayoutPanelCellPosition(cell.col, cell.row));
                ed.SetColumnSpan(cell.C, cell.span);
                cell.C.TabIndex = cell.ti;
            }

            // Child indexes are set in ascending order of their recorded position. Each move then
            // only shifts controls at or after that position, so the ones already placed stay put.
            foreach ((Control C, int col, int row, int span, int ti, int at) cell in s.Cells.OrderBy(k => k.at))
            {
                ed.Controls.SetChildIndex(cell.C, cell.at);
            }

            s.Cells.Clear();
            ed.RowCount = s.RowCount;
            // Wide returns early unless Narrow is set, and Narrow is only set once the scroller
            // exists.
            s.Scroller!.Controls.Remove(ed);
            root.Controls.Remove(s.Scroller);
            ed.Dock = s.EdDock;
            ed.AutoSizeMode = s.EdMode;
            root.Controls.Add(ed, s.EdRootCol, s.EdRootRow);
            root.Controls.SetChildIndex(ed, s.EdRootIndex);
            s.Narrow = false;
        }
        finally
        {
            ed.ResumeLayout(true);
            f.ResumeLayout(true);
        }
    }

    /// <summary>
    /// A form's state lives only as long as the form is reachable, and the table does not keep the
    /// form alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, State> states = new();

    private sealed class State
    {
        public Form F = null!;
        public Func<TableLayoutPanel?> Root = null!;
        public Func<TableLayoutPanel?> Ed = null!;
        public Func<bool> Active = null!;
        public Action<Action> Guard = null!;
        public bool Narrow;
        public bool Busy;
        public bool Pending;
        public int EdW;
        public int EdMaxH;
        public int Fixed;

        public Panel? Scroller;
        public readonly List<(Control C, int col, int row, int span, int ti, int at)> Cells = new();
        public readonly List<FlowLayoutPanel> Wrappers = new();
        public readonly Dictionary<Control, (Size max, bool wrap)> Caps = new();
        // The editor's cell, recorded so Wide puts it back under the same coordinates.
        public int EdRootIndex;
        public int EdRootCol;
        public int EdRootRow;
        public DockStyle EdDock;
        public AutoSizeMode EdMode;
        public int RowCount;
        public int ColumnCount;
        public bool WasAuto;
        public bool Sizing;
        public Size Room;
        public long TallestMs;
        // Nonzero while a fit runs from the placing code, which then places the form itself.
        public int FromSpot;
        public Func<string>? Key;
        public Func<int>? VCount;
        public Func<int>? VCurrent;
        public Action<int>? VShow;
        public Func<int>? TCount;
        public Func<int>? TCurrent;
        public Action<int>? TShow;
        public Func<string>? TKind;
        // The last fit's key and outcome.
        public string? LastKey;
        public bool LastNarrow;
        // What the last fit left: a fit at the same size, key and activity does nothing.
        public bool Fresh;
        public bool FitActive;
        public Size FitSize;

        // What this opening was decided for.
        public bool InSession;
        public bool SessionNarrow;
        public float SessionFont;
        public Size MinBefore;
        public Size MaxBefore;
        public bool MinSet;
        public Point? Anchor;
        public string? SessionWhy;
        public string? SessionKey;
        public int SessionW;
        public int RowsRoom;
        public int TallestTwo;
        public bool Capped;
        public string? SessionRow;
        public int SessionType = -2;
        public Point? PrevAnchor;
        public bool PrevNarrow;
        public int PrevW;
    }
}
