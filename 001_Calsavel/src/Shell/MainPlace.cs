// Where the main window opens: 80% of the working area of the monitor the cursor is on,
// or what window.json says it was left as on the same monitor, by name, window size
// scaled where the scale factor changed, position fitted in.
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Calsavel.Shell;

public static class MainPlace
{
    // What window.json holds: the rect, whether it was maximised, and the monitor the rect
    // was measured on, by name with its scale.
    public sealed record Saved(Rectangle Bounds, bool Maximised, string Screen, double Scale);
    public sealed record Monitor(string Name, Rectangle Work, bool Primary, double Scale);

    // The decision itself, as arithmetic on plain values: the monitors, the monitor under
    // the cursor, and what was saved in. The rect out is the normal one, paired with the
    // flag whether the window is to be maximised.
    public static (Rectangle Normal, bool Maximised, Monitor On) Decide(
        Saved? saved, IReadOnlyList<Monitor> screens, Monitor start, Size min100)
    {
        // Falls back to the first monitor, so screens must not be empty.
        Monitor primary = screens.FirstOrDefault(s => s.Primary) ?? screens[0];
        if (saved == null)
        {
            // With nothing saved, the window opens on the monitor under the cursor with the
            // default rect, maximised.
            return (Default(start, min100), true, start);
        }
        // Monitors are matched by device name, case ignored. A name that no longer appears counts
        // as a monitor that is gone.
        Monitor? on = screens.FirstOrDefault(s =>
            string.Equals(s.Name, saved.Screen, StringComparison.OrdinalIgnoreCase));
        if (on == null || !on.Work.IntersectsWith(saved.Bounds))
        {
            // The monitor is gone, or the rect would open off it: the default, maximised on
            // the primary
            return (Default(primary, min100), true, primary);
        }
        Rectangle r = saved.Bounds;
        // A scale of 0 or less in the file skips scaling, and differences under 0.001 count as
        // equal. For example, saved at 1.25 and now 1.5 gives k = 1.2, so 1000x800 becomes
        // 1200x960. X and Y are kept and Fit slides the rect in.
        if (saved.Scale > 0 && Math.Abs(saved.Scale - on.Scale) > 0.001)
        {
            // Same monitor, other scale factor: only the window size follows
            double k = on.Scale / saved.Scale;
            r = new Rectangle(r.X, r.Y, (int)Math.Round(r.Width * k), (int)Math.Round(r.Height * k));
        }
        return (Fit(r, on, min100), saved.Maximised, on);
    }

    // The default, from one monitor's own working area: 80% of it, centred, then fitted in.
    private static Rectangle Default(Monitor m, Size min100)
    {
        Rectangle w = m.Work;
        // For example, a 1920x1040 working area gives 1536x832 at an offset of 192,104. The sizes
        // are truncated.
        int cw = (int)(w.Width * 0.8), ch = (int)(w.Height * 0.8);
        return Fit(new Rectangle(w.Left + (w.Width - cw) / 2, w.Top + (w.Height - ch) / 2, cw, ch), m, min100);
    }

    // Fit in by slide, never crop: the floor first (but the monitor's own working area
    // beats it), then the position into the working area.
    public static Rectangle Fit(Rectangle r, Monitor m, Size min100)
    {
        Rectangle w = m.Work;
        // min100 is measured at 100%, so at scale 1.5 a floor of 800x600 becomes 1200x900. Capping
        // it at the working area keeps the floor from outgrowing the monitor.
        int minW = Math.Min(w.Width, (int)Math.Ceiling(min100.Width * m.Scale));
        int minH = Math.Min(w.Height, (int)Math.Ceiling(min100.Height * m.Scale));
        // Because minW is never wider than the area, the result stays within the working area.
        r.Width = Math.Max(minW, Math.Min(r.Width, w.Width));
        r.Height = Math.Max(minH, Math.Min(r.Height, w.Height));
        // The right edge is pulled in first, then the left, so a rect as wide as the area ends at
        // w.Left.
        r.X = Math.Max(w.Left, Math.Min(r.X, w.Right - r.Width));
        r.Y = Math.Max(w.Top, Math.Min(r.Y, w.Bottom - r.Height));
        return r;
    }

    // Where it lives: window.json in the app's settings directory. Replaceable, so it can
    // point elsewhere.
    public static Func<string> File = () => SoloPaths.Under("window.json");

    public static Saved? Load()
    {
        try
        {
            string p = File();
            if (!System.IO.File.Exists(p))
            {
                return null;
            }
            // A document that is not an object means nothing was saved. A missing key or a wrong
            // type throws at the casts below, is logged, and gives null, so the defaults apply.
            JsonObject? o = JsonNode.Parse(System.IO.File.ReadAllText(p)) as JsonObject;
            if (o == null)
            {
                return null;
            }
            return new Saved(
                new Rectangle((int)o["x"]!, (int)o["y"]!, (int)o["w"]!, (int)o["h"]!),
                (bool)o["max"]!, (string)o["screen"]!, (double)o["scale"]!);
        }
        catch (Exception ex)
        {
            Log.Write("window.json: " + ex.Message);
            return null;
        }
    }

    public static void Keep(Saved s)
    {
        try
        {
            string p = File();
            // Creates the settings directory on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            JsonObject o = new()
            {
                ["x"] = s.Bounds.X, ["y"] = s.Bounds.Y, ["w"] = s.Bounds.Width, ["h"] = s.Bounds.Height,
                ["max"] = s.Maximised, ["screen"] = s.Screen, ["scale"] = s.Scale,
            };
            System.IO.File.WriteAllText(p, o.ToJsonString());
        }
        catch (Exception ex)
        {
            Log.Write("window.json: " + ex.Message);
        }
    }

    // The monitor's scale factor, from its DPI
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmon, int type, out uint x, out uint y);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point p, uint flags);
    private static double ScaleOf(Screen s)
    {
        try
        {
            // The point sits one pixel inside the monitor. Flag 2 picks the nearest monitor and
            // type 0 asks for the effective DPI, and 0 back means success.
            if (GetDpiForMonitor(MonitorFromPoint(new Point(s.Bounds.Left + 1, s.Bounds.Top + 1), 2), 0, out uint x, out _) == 0 && x > 0)
            {
                // 96 DPI is scale 1.0, and 144 DPI gives 1.5.
                return x / 96.0;
            }
        }
        catch
        {
        }
        // Any failure, including a missing shcore.dll, reads as 100%.
        return 1.0;
    }

    private static Monitor Of(Screen s) => new(s.DeviceName, s.WorkingArea, s.Primary, ScaleOf(s));

    // Where the main window opens: StartPosition manual, the window placed on the normal
    // rect, and maximised where the decision says so. Load reapplies the normal rect, size
    // first, then maximised.
    public static void Attach(Form f, Size min100)
    {
        List<Monitor> all = Screen.AllScreens.Select(Of).ToList();
        Monitor start = Of(Screen.FromPoint(Cursor.Position));
        (Rectangle normal, bool max, Monitor _) = Decide(Load(), all, start, min100);
        // Without Manual, the form's start position would override the bounds set next.
        f.StartPosition = FormStartPosition.Manual;
        f.Bounds = normal;
        if (max)
        {
            f.WindowState = FormWindowState.Maximized;
        }
        // If Bounds were set while maximised, a restore would not return to that rect. Hence the
        // form goes Normal, then gets its bounds, then is maximised again.
        f.Load += (_, _) =>
        {
            bool m = f.WindowState == FormWindowState.Maximized;
            if (m)
            {
                f.WindowState = FormWindowState.Normal;
            }
            f.Bounds = normal;
            if (m)
            {
                f.WindowState = FormWindowState.Maximized;
            }
        };
        // Remembered on closing: the normal rect (RestoreBounds where the window is not
        // normal), whether it was maximised, and the monitor it is on
        f.FormClosing += (_, _) =>
        {
            // A failed save is logged and never stops the form from closing.
            try
            {
                // While maximised or minimised, Bounds is not the normal rect; RestoreBounds is. A
                // minimised window is saved as not maximised.
                Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                // The monitor is taken from the saved rect itself, so Decide's name match and
                // intersection test refer to the same monitor.
                Screen s = Screen.FromRectangle(r);
                Keep(new Saved(r, f.WindowState == FormWindowState.Maximized, s.DeviceName, ScaleOf(s)));
            }
            catch (Exception ex)
            {
                Log.Write("window.json: " + ex.Message);
            }
        };
    }
}
