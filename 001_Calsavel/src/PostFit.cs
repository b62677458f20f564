namespace Calsavel;

// The results window's size and its divider: the size asked for, within the screen, and the
// divider kept inside its panels at its share of the width.
internal static class PostFit
{
    static Rectangle Work => Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
    public static Size Want(int w, int h) => new(Math.Min(w, Work.Width), Math.Min(h, Work.Height));
    public static Size Min(int w, int h) => Want(w, h);
    // A divider outside its panels' minimum sizes is put back inside them.
    public static void Mend(SplitContainer s)
    {
        int max = s.Width - s.SplitterWidth - s.Panel2MinSize;
        if (max <= s.Panel1MinSize) return;
        int d = Math.Max(s.Panel1MinSize, Math.Min(max, s.SplitterDistance));
        if (d != s.SplitterDistance) s.SplitterDistance = d;
    }
    // The divider at its share of the width.
    public static void Split(SplitContainer s, int width, double frac)
    {
        if (width <= s.SplitterWidth || frac <= 0 || frac >= 1) return;
        try { s.SplitterDistance = (int)(frac * (width - s.SplitterWidth)); Mend(s); } catch { }
    }
    // After a layout change the divider stays where it is, inside its panels.
    public static void Keep(SplitContainer s) { try { Mend(s); } catch { } }
}
