using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;

namespace Calsavel;

/// <summary>Where a panel stands over the document window, and the place
/// the person left it in, kept across runs.</summary>
public static partial class PanelPlace
{
    /// <summary>The window, the tree and the view, on the screen. Null when
    /// there is no layout to place by.</summary>
    public static Func<(Rectangle Window, Rectangle Tree, Rectangle View)?>? Layout;

    /// <summary>The height of a strip at the view's top that panels keep
    /// below. Zero or less means none.</summary>
    public static Func<int>? StripToCome;

    /// <summary>The app's DPI for a control; the control's own DPI when
    /// unset.</summary>
    public static Func<Control, int>? Dpi;

    /// <summary>The work area a place must keep, by the window: the
    /// window's screen's working area by default.</summary>
    public static Func<Rectangle, Rectangle> Work = window => Screen.FromRectangle(window).WorkingArea;

    /// <summary>The part of the screen a control may use, where it is
    /// known.</summary>
    public static Func<Control, Rectangle?>? UiWork;

    /// <summary>Where the panels' places are kept.</summary>
    public static Func<string> File = () => SoloPaths.Under("panels.json");

    /// <summary>The index of the place over the tree in the try list.</summary>
    private const int OverTheTree = 3;

    /// <summary>How many moves and sizes of a panel the log is told after it
    /// was placed; also the margin at 100 %.</summary>
    internal const int FollowLines = 12;

    /// <summary>Panels that place themselves, while their condition holds.</summary>
    private static readonly ConditionalWeakTable<Form, Func<bool>> selfPlaced = new();

    /// <summary>The layout as panels see it: the view starts below a strip
    /// still to come at its top.</summary>
    public static (Rectangle Window, Rectangle Tree, Rectangle View)? ForPanels()
    {
        // Without a layout there is nothing to place by, and the strip hook is never asked.
        var l = Layout?.Invoke();
        if (l == null) return null;
        var strip = StripToCome?.Invoke() ?? 0;
        if (strip <= 0) return l;
        var (window, tree, view) = l.Value;
        // The view's top moves down by the strip but never past its bottom. With a view from 100
        // to 600, a strip of 40 gives a top of 140; a strip of 900 gives 600, an empty view.
        return (window, tree,
                Rectangle.FromLTRB(view.Left, Math.Min(view.Bottom, view.Top + strip), view.Right, view.Bottom));
    }

    /// <summary>
    /// The Dpi hook wins over the control's own DeviceDpi.
    /// </summary>
    public static int DpiOf(Control c) => Dpi?.Invoke(c) ?? c.DeviceDpi;

    /// <summary>Marks a panel as placing itself while <paramref name="when"/>
    /// holds.</summary>
    public static void SelfPlaced(Form f, Func<bool> when) => selfPlaced.AddOrUpdate(f, when);

    public static bool PlacesItself(Form f)
    {
        try
        {
            // A self-placed panel counts only while a layout exists, and a condition that throws
            // counts as false.
            return f != null && Layout != null && selfPlaced.TryGetValue(f, out var when) && when();
        }
        catch { return false; }
    }

    /// <summary>The gap a panel keeps from the edges it is placed by.</summary>
    public static int Margin => Ui.Px(FollowLines);

    public static Point Beside(Rectangle view, Rectangle tree, Rectangle window, Rectangle work, Size panel, int margin) => Beside(view, tree, window, work, panel, margin, out _);
    public static Point Beside(Rectangle view, Rectangle tree, Rectangle window, Rectangle work, Size panel, int margin, out string which)
    {
        // Integer halves round down: a view at Left 100 with Width 801 has its centre X at 500.
        var centre = new Point(view.Left + view.Width / 2, view.Top + view.Height / 2);
        var top = view.Top + margin;

        // The places tried, in this order.
        var tries = new[]
        {
            /* 1  */ new Point(view.Right - panel.Width - margin, top),
            /* 1b */ new Point(view.Right - panel.Width - margin,
                                Math.Min(window.Bottom, work.Bottom) - panel.Height - margin),
            /* 1c */ new Point(view.Left + view.Width / 2 + 1, top),
            /* 2  */ new Point(Math.Min(tree.Left, window.Left) + margin, top),
            /* 3  */ new Point(window.Right + margin, top),
            /* 4  */ new Point(window.Left - panel.Width - margin, top),
        };
        // The first place that keeps the view's centre free and stays inside
        // the work area; the place right of the centre only while it stays
        // inside the view.
        for (var i = 0; i < tries.Length; i++)
        {
            var r = new Rectangle(tries[i], panel);
            // Place 1c starts one pixel right of the centre, so it is skipped when the panel would
            // run past the view's right edge.
            if (i == 2 && r.Right > view.Right) continue;
            // A place must not hold the centre and must lie wholly inside the work area; the first
            // such place in try order wins.
            if (!r.Contains(centre) && work.Contains(r))
            {
                which = TryNames[i];
                return tries[i];
            }
        }

        // None fits: the place farthest from the centre, clamped.
        var best = tries[0];
        var bestDist = -1.0;
        which = "farthest";
        for (var i = 0; i < tries.Length; i++)
        {
            // Distances are measured on the clamped rectangle, since the clamped location is what
            // is returned.
            var r = Clamp(new Rectangle(tries[i], panel), work);
            // dx is zero while the centre's X lies within the rectangle's span. With a rectangle
            // from 600 to 900 and the centre at 500, dx is 100.
            var dx = Math.Max(0, Math.Max(r.Left - centre.X, centre.X - r.Right));
            var dy = Math.Max(0, Math.Max(r.Top - centre.Y, centre.Y - r.Bottom));
            // Covering the centre counts negative, by the shift needed to
            // clear it.
            var dist = r.Contains(centre)
                ? -Math.Min(Math.Min(centre.X - r.Left, r.Right - centre.X),
                            Math.Min(centre.Y - r.Top, r.Bottom - centre.Y))
                : Math.Sqrt(dx * dx + dy * dy);
            // The comparison is strict, so among equal distances the earlier place in try order
            // wins.
            if (dist > bestDist) { bestDist = dist; best = r.Location; which = "farthest: " + TryNames[i] + ", clamped"; }
        }
        return best;
    }

    /// <summary>The names Beside gives its places in the log.</summary>
    private static readonly string[] TryNames =
    {
        "1 view top right", "1b window bottom right", "1c right of the centre",
        "2 over the tree", "3 outside right", "4 outside left",
    };

    /// <summary>Whether a chosen place is the view's top right.</summary>
    public static bool AtViewTopRight(string which) => which == TryNames[0];

    /// <summary>Whether a chosen place is neither over the tree nor a
    /// fallback.</summary>
    public static bool KeepsBothFree(string which) =>
        which != null && which != TryNames[OverTheTree] && !which.StartsWith("farthest");

    /// <summary>The room right of the view's centre, below the view's top.</summary>
    public static Size Room(Rectangle view, Rectangle window, Rectangle work, int margin)
    {
        var centre = view.Left + view.Width / 2;
        // The width runs from one past the centre to the view's right edge less the margin, and is
        // capped at the work width. A view at 0 with Width 1000 and margin 12 gives 1000 - 12 -
        // 501 = 487.
        var w = Math.Min(view.Right - margin - (centre + 1), work.Width);
        var h = Math.Min(window.Bottom, work.Bottom) - margin
                - (Math.Max(view.Top, work.Top) + margin);
        // A view too narrow or too short gives zero, never a negative size.
        return new Size(Math.Max(0, w), Math.Max(0, h));
    }

    /// <summary>The most a panel may grow below the view's top.</summary>
    public static int HeightBelowSteps(Rectangle view, Rectangle work, int gap, int most) =>
        Math.Min(most, work.Bottom - gap - Math.Max(view.Top, work.Top));

    public static int HeightBelowSteps(Form f, int most)
    {
        var l = Layout?.Invoke();
        // Without a layout the caller's limit stands unchanged.
        if (l == null) return most;
        return HeightBelowSteps(l.Value.View, Ui.WorkArea(f), Ui.Px(4), most);
    }

    /// <summary>Moves a panel that stands above the view's top down to it,
    /// when it still fits in the work area there.</summary>
    public static void KeepBelowSteps(Form f)
    {
        var l = Layout?.Invoke();
        if (l == null) return;
        var work = Ui.WorkArea(f);
        var need = Math.Max(l.Value.View.Top, work.Top);
        // Only a panel standing above the view is moved, and only when its whole height fits
        // below; otherwise it stays where it is.
        if (f.Top < need && need + f.Height <= work.Bottom) f.Top = need;
    }

    /// <summary>The action that fits a panel's size before it is placed.</summary>
    private static readonly ConditionalWeakTable<Form, Action> fitters = new();

    public static void Fitter(Form f, Action fit) => fitters.AddOrUpdate(f, fit);

    /// <summary>Places a panel again, where its growth is followed.</summary>
    public static void Again(Form f)
    {
        // This does nothing for a panel never passed to PlaceOnGrowth.
        if (agains.TryGetValue(f, out var a)) a();
    }

    /// <summary>The re-placing action of each panel whose growth is
    /// followed.</summary>
    private static readonly ConditionalWeakTable<Form, Action> agains = new();

    private static Rectangle Clamp(Rectangle r, Rectangle work)
    {
        // The far edge is applied first and the near edge last, so a panel wider than the work
        // area lines up with its left edge. With work 0..1000, width 1200 and X 50, X becomes 0.
        r.X = Math.Max(work.Left, Math.Min(r.X, work.Right - r.Width));
        r.Y = Math.Max(work.Top, Math.Min(r.Y, work.Bottom - r.Height));
        return r;
    }

    public static Point? Kept(string key)
    {
        try
        {
            var p = File();
            if (!System.IO.File.Exists(p)) return null;
            var j = JsonNode.Parse(System.IO.File.ReadAllText(p)) as JsonObject;
            var a = j?[key] as JsonArray;
            // A missing file, bad JSON, a missing key, an array not of two, or a value that is not
            // an int all give null.
            return a is { Count: 2 } ? new Point((int)a[0]!, (int)a[1]!) : null;
        }
        catch { return null; }
    }

    public static void Keep(string key, Point offset100)
    {
        try
        {
            var p = File();
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // Read, change one key, write back, so the other panels' places are kept. Parsed JSON
            // that is not an object is replaced by a fresh one.
            var j = (System.IO.File.Exists(p) ? JsonNode.Parse(System.IO.File.ReadAllText(p)) : null)
                    as JsonObject ?? new JsonObject();
            j[key] = new JsonArray(offset100.X, offset100.Y);
            System.IO.File.WriteAllText(p, j.ToJsonString());
        }
        catch (Exception ex) { Log.Write("panels.json: " + ex.Message); }
    }

    public static Point? Spot(Form f, string key) => Spot(f, key, null);

    /// <summary>Where a panel should stand right now. Null while there is
    /// no layout to place by.</summary>
    private static Point? Spot(Form f, string key, string? why)
    {
        // The order is an anchored corner first, then the kept place, then Beside.
        var l = ForPanels();
        if (l == null) return null;
        // Through the fitter, when there is one: the size the panel settles
        // at must be the size the place is computed for.
        if (fitters.TryGetValue(f, out var fit)) fit();
        var (window, tree, view) = l.Value;
        var work = Work(window);
        // 144 dpi gives a factor of 1.5.
        var factor = DpiOf(f) / 96.0;
        var date = Kept(key);
        var at = $"panel place {key}{(why != null ? " (" + why + ")" : "")}: window {R(window)}, " +
            $"tree {R(tree)}, view {R(view)}, work {R(work)}, dpi {DpiOf(f)}, " +
            $"panel {f.Width}x{f.Height}";
        // A panel with an anchored top right corner keeps it.
        var corner = PanelNarrow.AnchorOf(f);
        if (corner != null)
        {
            var c = corner.Value;
            // The anchored right edge is kept, and the left edge is held inside the work area.
            var spot = new Point(Math.Max(work.Left, c.X - f.Width), c.Y);
            // Never past the work area's bottom.
            if (spot.Y + f.Height > work.Bottom) spot.Y = Math.Max(work.Top, work.Bottom - f.Height);
            Log.Write($"{at} -> {spot.X},{spot.Y} (its top-right corner {c.X},{c.Y} kept for this opening: {PanelNarrow.SessionOf(f)})");
            Follow(f, key);
            return spot;
        }
        if (date != null)
        {
            // Kept offsets are at 100 %: (40, 30) at 144 dpi stands at window + (60, 45).
            var spot = new Point(window.Left + (int)Math.Round(date.Value.X * factor),
                                 window.Top + (int)Math.Round(date.Value.Y * factor));
            // The kept place is used only while a strip at its top left, at most 200 wide and 40
            // high, still touches the work area.
            if (work.IntersectsWith(new Rectangle(spot, new Size(Math.Min(f.Width, 200), 40))))
            {
                Log.Write($"{at} -> {spot.X},{spot.Y} (the kept place {date.Value.X},{date.Value.Y} at 100 %)");
                Follow(f, key);
                // The anchor is the top-right corner, X plus the width.
                PanelNarrow.SetAnchor(f, new Point(spot.X + f.Width, spot.Y));
                return spot;
            }
        }
        var berside = Beside(view, tree, window, work, PanelNarrow.PlaceSize(f), Margin, out var chose);
        Log.Write($"{at} -> {berside.X},{berside.Y} ({chose}{(PanelNarrow.SessionOf(f) is string w ? "; this opening: " + w : "")})");
        Follow(f, key);
        PanelNarrow.SetAnchor(f, new Point(berside.X + f.Width, berside.Y));
        return berside;
    }

    private static string R(Rectangle r) => $"{r.Left},{r.Top} {r.Width}x{r.Height}";

    /// <summary>How many more moves and sizes of each panel the log is
    /// told.</summary>
    private static readonly ConditionalWeakTable<Form, int[]> followed = new();

    private static void Follow(Form f, string key)
    {
        // Following a panel again only refills its count; the handlers are attached once per form.
        if (followed.TryGetValue(f, out var left)) { left[0] = FollowLines; return; }
        left = new[] { FollowLines };
        followed.Add(f, left);

        f.SizeChanged += (_, _) => Follows("size changed" + Via());
        f.LocationChanged += (_, _) => Follows("moved");

        // Moves other than the person's own drag are logged with their cause.
        var last = f.Bounds;
        // ResizeBegin and ResizeEnd bracket a drag of the frame, whether it moves or sizes the
        // panel.
        var person = false;
        var before = f.Bounds;
        f.ResizeBegin += (_, _) => { person = true; before = f.Bounds; };
        f.ResizeEnd += (_, _) =>
        {
            if (!person) return;
            person = false;
            var a = f.Bounds;
            if (a != before) Log.Write($"panel moved: {Label()} {R(before)} -> {R(a)}, by the person's drag");
            // Recording the dragged bounds keeps Check from reporting the same drag again.
            last = a;
        };
        // Check runs on every change with no count, unlike Follows. During a drag it logs nothing
        // until ResizeEnd.
        f.SizeChanged += (_, _) => Check();
        f.LocationChanged += (_, _) => Check();

        // A label that returns null falls back to the key.
        string Label() => labels.TryGetValue(f, out var label) ? label() ?? key : key;

        void Follows(string why)
        {
            if (left[0] <= 0) return;
            left[0]--;
            Log.Write($"panel {Label()} {why}: now {f.Left},{f.Top} {f.Width}x{f.Height}");
        }

        void Check()
        {
            var now = f.Bounds;
            if (now == last) return;
            if (!person) Log.Write($"panel moved: {Label()} {R(last)} -> {R(now)}, by {Reason()}");
            last = now;
        }
    }

    /// <summary>The first Calsavel frames on the stack, naming what moved a
    /// panel.</summary>
    private static string Reason()
    {
        try
        {
            // This leaves out its own frames, Follow's handlers, WndProc and NoScreenGuard frames.
            // It strips "at " and the file suffix and keeps up to four frames, innermost first.
            var frames = Environment.StackTrace.Split('\n')
                .Select(x => x.Trim())
                .Where(x => x.StartsWith("at Calsavel.") && !x.Contains("PanelPlace.Reason") && !x.Contains("<Follow>")
                            && !x.Contains("WndProc") && !x.Contains("NoScreenGuard"))
                .Select(x =>
                {
                    var cut = x.IndexOf(" in ", StringComparison.Ordinal);
                    return cut <= 0 ? x.Substring(3) : x.Substring(3, cut - 3);
                })
                .Take(4)
                .ToList();
            return frames.Count > 0 ? string.Join(" < ", frames) : "Windows (no Calsavel code on the stack)";
        }
        catch { return "?"; }
    }

    /// <summary>" via Calsavel.X < Calsavel.Y" behind a size line, so a
    /// change is named by its cause.</summary>
    private static string Via()
    {
        try
        {
            var frames = Environment.StackTrace.Split('\n')
                .Select(x => x.Trim())
                .Where(x => x.StartsWith("at Calsavel.") && !x.Contains("PanelPlace")
                            && !x.Contains("WndProc") && !x.Contains("NoScreenGuard"))
                .Select(x =>
                {
                    var cut = x.IndexOf(" in ", StringComparison.Ordinal);
                    return cut <= 0 ? x.Substring(3) : x.Substring(3, cut - 3);
                })
                .Take(4)
                .ToList();
            return frames.Count > 0 ? " via " + string.Join(" < ", frames) : "";
        }
        catch { return ""; }
    }

    /// <summary>Each panel's own name in the log.</summary>
    private static readonly ConditionalWeakTable<Form, Func<string>> labels = new();

    /// <summary>Places the panel again whenever its size changes, until the
    /// person sizes it.</summary>
    public static void PlaceOnGrowth(Form f, string key, Func<bool> active, Func<string>? label = null)
    {
        if (label != null) labels.AddOrUpdate(f, label);
        var sizing = false;
        var dragged = false;
        // The fitter in Spot may resize the panel and raise SizeChanged again; busy stops that
        // from re-entering.
        var busy = false;
        f.ResizeBegin += (_, _) => sizing = true;
        // Once the person has dragged the frame, by a move or a size, growth no longer re-places
        // the panel, Again(f) included.
        f.ResizeEnd += (_, _) => { if (sizing) dragged = true; sizing = false; };
        f.SizeChanged += (_, _) => Again();
        agains.AddOrUpdate(f, Again);
        void Again()
        {
            if (busy || sizing || dragged || !f.Visible || !active()) return;
            busy = true;
            try
            {
                var p = Spot(f, key, "again, its size changed");
                // Location is set only when the place differs, so no move event fires for nothing.
                if (p != null && p.Value != f.Location)
                {
                    f.Location = p.Value;
                    Ui.KeepOnScreen(f);
                }
            }
            catch (Exception ex) { Log.Write("panel place again: " + ex.Message); /* a panel keeps its place */ }
            finally { busy = false; }
        }
    }

    /// <summary>Keeps the place the person moves a panel to, relative to the
    /// window at 100 %.</summary>
    public static void Remember(Form f, string key, Func<bool>? when = null)
    {
        f.ResizeEnd += (_, _) =>
        {
            try
            {
                var l = Layout?.Invoke();
                if (l == null || when != null && !when()) return;
                // The offset is stored at 100 %: 60, 45 px at 144 dpi is kept as 40, 30.
                var factor = 96.0 / DpiOf(f);
                Keep(key, new Point((int)Math.Round((f.Left - l.Value.Window.Left) * factor),
                                    (int)Math.Round((f.Top - l.Value.Window.Top) * factor)));
            }
            catch { /* a panel keeps its place */ }
        };
    }

    /// <summary>The attached panels with their keys.</summary>
    private static readonly ConditionalWeakTable<Form, string> attached = new();

    /// <summary>Places an attached panel now; false when it is not attached
    /// or there is no layout.</summary>
    public static bool PlaceNow(Form? f)
    {
        if (f == null || !attached.TryGetValue(f, out var key)) return false;
        var p = Spot(f, key);
        if (p == null) return false;
        f.Location = p.Value;
        Ui.KeepOnScreen(f);
        return true;
    }

    public static void Attach(Form f, string key)
    {
        attached.AddOrUpdate(f, key);

        // BeginInvoke runs this after the Shown handlers have returned.
        f.Shown += (_, _) => f.BeginInvoke(() =>
        {
            try
            {
                // After showing, so the place is computed at the panel's
                // real size.
                var p = Spot(f, key);
                if (p != null) { f.Location = p.Value; Ui.KeepOnScreen(f); }
            }
            catch { /* a panel keeps its place */ }
        });

        // Every attached panel also keeps the place it is dragged to.
        Remember(f, key);
    }
}
